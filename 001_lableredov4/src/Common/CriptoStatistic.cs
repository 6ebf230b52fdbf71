/*
 * Plain holder for five integer counters, with no behaviour.
 */
namespace Common
{
    public class CriptoStatistic
    {
        public int All;
        public int Used;
        public int Checked;
        public int Free;
        public int NeedToUpload;
    }
}
