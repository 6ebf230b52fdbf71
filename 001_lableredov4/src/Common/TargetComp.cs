/*
 * Holds a WriteLine that discards its text and fixed target-platform string constants.
 */
namespace Common
{
    
    public class ConsoleOut
    {
        public static void WriteLine(string strOut)
        {
        }
    }

    public class TargetComp
    {
        public const string Target = "LINUX";
        public const string TargetPref = "L";
    }
}
