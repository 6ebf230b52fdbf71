using System;
using System.Collections.Generic;
using System.Text;
using ZXing.Datamatrix.Encoder;

namespace ShildConverter
{
    /// <summary>
    /// Modules of a square GS1 DataMatrix (ECC 200). The data are written in ASCII encodation:
    /// FNC1 first, digit pairs in one codeword each, and every GS (U+001D) or '[' as FNC1, the
    /// GS1 field separator. ZXing supplies the symbol sizes, error correction and module
    /// placement.
    /// </summary>
    public static class Bar_DMatrix
    {
        const char FNC1 = (char)232;
        const char PAD = (char)129;
        const char UpperShift = (char)235;

        /// <summary>
        /// modules holds the rows, 1 for a dark module, with no quiet zone. eval is the symbol
        /// size, for example "24x24", or the error text when the data do not fit.
        /// </summary>
        public static bool DataMatrix(string data, out List<List<byte>> modules, out string eval)
        {
            modules = null;
            eval = "";
            try
            {
                if (string.IsNullOrEmpty(data))
                    throw new ArgumentException("Нет данных для DataMatrix");
                var codewords = new StringBuilder();
                codewords.Append(FNC1);
                for (int i = 0; i < data.Length; i++)
                {
                    char c = data[i];
                    if (char.IsAsciiDigit(c) && i + 1 < data.Length && char.IsAsciiDigit(data[i + 1]))
                    {
                        codewords.Append((char)(130 + (c - '0') * 10 + (data[i + 1] - '0')));
                        i++;
                    }
                    else if (c == '\u001D' || c == '[')
                        codewords.Append(FNC1);
                    else if (c < 128)
                        codewords.Append((char)(c + 1));
                    else if (c < 256)
                    {
                        codewords.Append(UpperShift);
                        codewords.Append((char)(c - 128 + 1));
                    }
                    else
                        throw new ArgumentException($"Символ '{c}' нельзя закодировать в DataMatrix");
                }

                SymbolInfo symbol = SymbolInfo.lookup(codewords.Length, SymbolShapeHint.FORCE_SQUARE, null, null, true);
                int capacity = 0;
                for (int block = 1; block <= symbol.getInterleavedBlockCount(); block++)
                    capacity += symbol.getDataLengthForInterleavedBlock(block);
                // Padding: 129 once, then the 253-state randomised pad value of each position.
                if (codewords.Length < capacity) codewords.Append(PAD);
                while (codewords.Length < capacity)
                {
                    int pad = 129 + (149 * (codewords.Length + 1)) % 253 + 1;
                    codewords.Append((char)(pad <= 254 ? pad : pad - 254));
                }

                var placement = new DefaultPlacement(ErrorCorrection.encodeECC200(codewords.ToString(), symbol),
                    symbol.getSymbolDataWidth(), symbol.getSymbolDataHeight());
                placement.place();

                // Each data region gets its finder: a solid left and bottom edge, alternating
                // top and right edges.
                int width = symbol.getSymbolWidth();
                var rows = new List<List<byte>>();
                for (int y = 0; y < symbol.getSymbolDataHeight(); y++)
                {
                    if (y % symbol.matrixHeight == 0)
                    {
                        var top = new List<byte>(width);
                        for (int x = 0; x < width; x++) top.Add(x % 2 == 0 ? (byte)1 : (byte)0);
                        rows.Add(top);
                    }
                    var row = new List<byte>(width);
                    for (int x = 0; x < symbol.getSymbolDataWidth(); x++)
                    {
                        if (x % symbol.matrixWidth == 0) row.Add(1);
                        row.Add(placement.getBit(x, y) ? (byte)1 : (byte)0);
                        if (x % symbol.matrixWidth == symbol.matrixWidth - 1) row.Add(y % 2 == 0 ? (byte)1 : (byte)0);
                    }
                    rows.Add(row);
                    if (y % symbol.matrixHeight == symbol.matrixHeight - 1)
                    {
                        var bottom = new List<byte>(width);
                        for (int x = 0; x < width; x++) bottom.Add(1);
                        rows.Add(bottom);
                    }
                }

                modules = rows;
                eval = $"{width}x{symbol.getSymbolHeight()}";
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "Bar_DMatrix.DataMatrix");
                eval = ex.Message;
                return false;
            }
        }
    }
}
