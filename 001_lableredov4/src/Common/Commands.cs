namespace Common
{
    /// <summary>
    /// Commands passed to MainWindow.DataCallbackFunction.
    /// </summary>
    public enum Commands
    {
        Command_OpenProject
    }
}
