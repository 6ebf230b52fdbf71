namespace Printers
{
    /// <summary>
    /// Printer family the print threads convert labels for.
    /// </summary>
    public enum PrinterTypes
    {
        TSC,
        Godex
    }
}
