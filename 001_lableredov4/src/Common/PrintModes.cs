namespace Common
{
    /// <summary>
    /// Output mode of a printer. The numbers are stored in PrinterClass.PrintMode (loaders clamp
    /// values above 2 to Ask); Cancel is only the answer of K_TrialPrinting.
    /// </summary>
    public enum PrintModes
    {
        Ask = 0,
        Text = 1,
        Graph = 2,
        Cancel = 3
    }
}
