namespace Printers
{
    /// <summary>
    /// How a printer is reached: None when its name is not an IP address.
    /// </summary>
    public enum PrinterSelect
    {
        None,
        IP
    }
}
