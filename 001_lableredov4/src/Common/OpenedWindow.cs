namespace Common
{
    /// <summary>
    /// Panel currently shown in the main window.
    /// </summary>
    public enum OpenedWindow
    {
        wNone,
        wPrint,
        wLable,
        wProduct,
        wTask,
        wQS,
        wDB,
        wInit
    }
}
