namespace Printers
{
    /// <summary>
    /// Command language a printer is driven with.
    /// </summary>
    public enum PrinterModels
    {
        UNDEFINED,
        TSC,
        GODEX
    }
}
