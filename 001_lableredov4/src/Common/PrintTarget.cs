namespace Common
{
    /// <summary>
    /// Where the converted marker content is used.
    /// </summary>
    public enum PrintTarget
    {
        Local
    }
}
