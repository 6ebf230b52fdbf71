namespace Common
{
    /// <summary>
    /// Print mode the print-in-line window is opened in.
    /// </summary>
    public enum PrintOpenWindow
    {
        InLine,
        InLineQC,
        QCFromFile
    }
}
