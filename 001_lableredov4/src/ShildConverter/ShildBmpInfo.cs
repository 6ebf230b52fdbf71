namespace ShildConverter
{
    /// <summary>
    /// One-bit bitmap packed in rows: WidthBytes bytes per row, HeigthPixels rows.
    /// </summary>
    public class ShildBmpInfo
    {
        public int WidthBytes;
        public int HeigthPixels;
        public byte[] data;
    }
}
