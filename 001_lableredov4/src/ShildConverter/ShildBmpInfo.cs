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

        /// <summary>
        /// The bitmap as a one-bit BMP file (rows bottom-up, padded to 4 bytes; a set bit is
        /// white), the form in which TSC and Godex printers store a graphic.
        /// </summary>
        public byte[] ToBmp()
        {
            int stride = (WidthBytes + 3) / 4 * 4, size = 62 + stride * HeigthPixels;
            var bmp = new byte[size];
            void Put(int at, int value) => System.BitConverter.GetBytes(value).CopyTo(bmp, at);
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            Put(2, size); Put(10, 62);
            Put(14, 40); Put(18, WidthBytes * 8); Put(22, HeigthPixels);
            bmp[26] = 1; bmp[28] = 1;                 // one plane, one bit per pixel
            Put(34, stride * HeigthPixels); Put(46, 2);
            bmp[58] = bmp[59] = bmp[60] = 255;        // colour 0 black, colour 1 white
            for (int row = 0; row < HeigthPixels; row++)
                System.Array.Copy(data, row * WidthBytes, bmp, 62 + (HeigthPixels - 1 - row) * stride, WidthBytes);
            return bmp;
        }
    }
}
