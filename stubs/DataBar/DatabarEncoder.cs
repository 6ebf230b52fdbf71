// Stand-in for the GS1 DataBar encoder library that no package serves. The label program uses it
// for the DataBar preview (ShildConverter.Databar) and to place the caption under a DataBar the
// printer draws (FileConvertTSC, FileConvertGodex). It makes GS1 DataBar Expanded Stacked
// (ISO/IEC 24724) from bracketed GS1 data such as "[01]04601234567890[17]260101[10]TEST".
// Data are compacted with encoding method "1" (data starting with AI 01) or "00"; the shorter
// methods for (01)9…(310x/320x/392x/393x) are not used, so such symbols can come out a little
// longer than a printer's own encoder makes them. Composite (CC-A) parts are not encoded.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace ShildConverter
{
    public class DatabarEncoder
    {
        const char FNC1 = '\u001D';
        const float DataRowHeight = 34;
        const float SeparatorHeight = 1;

        const int Numeric = 0;
        const int Alpha = 1;
        const int IsoIec = 2;

        // Symbol character groups (ISO/IEC 24724 table 12).
        static readonly int[] GSum = { 0, 348, 1388, 2948, 3988 };
        static readonly int[] TEven = { 4, 20, 52, 104, 204 };
        static readonly int[] ModulesOdd = { 12, 10, 8, 6, 4 };
        static readonly int[] ModulesEven = { 5, 7, 9, 11, 13 };
        static readonly int[] WidestOdd = { 7, 5, 4, 3, 1 };
        static readonly int[] WidestEven = { 2, 4, 5, 6, 8 };

        // Finder patterns A1, A2, B1, B2, C1, C2, D1, D2, E1, E2, F1, F2 as element widths.
        static readonly int[][] FinderPatterns =
        {
            new[] { 1, 8, 4, 1, 1 }, new[] { 1, 1, 4, 8, 1 }, new[] { 3, 6, 4, 1, 1 }, new[] { 1, 1, 4, 6, 3 },
            new[] { 3, 4, 6, 1, 1 }, new[] { 1, 1, 6, 4, 3 }, new[] { 3, 2, 8, 1, 1 }, new[] { 1, 1, 8, 2, 3 },
            new[] { 2, 6, 5, 1, 1 }, new[] { 1, 1, 5, 6, 2 }, new[] { 2, 2, 9, 1, 1 }, new[] { 1, 1, 9, 2, 2 }
        };

        // Finder sequences for 2 to 11 finders; the numbers count FinderPatterns from 1.
        static readonly int[][] FinderSequences =
        {
            new[] { 1, 2 },
            new[] { 1, 4, 3 },
            new[] { 1, 6, 3, 8 },
            new[] { 1, 10, 3, 8, 5 },
            new[] { 1, 10, 3, 8, 7, 12 },
            new[] { 1, 10, 3, 8, 9, 12, 11 },
            new[] { 1, 2, 3, 4, 5, 6, 7, 8 },
            new[] { 1, 2, 3, 4, 5, 6, 7, 10, 9 },
            new[] { 1, 2, 3, 4, 5, 6, 7, 10, 11, 12 },
            new[] { 1, 2, 3, 4, 5, 8, 7, 10, 9, 12, 11 }
        };

        // AIs (by their first two digits) whose data have a fixed length, so no FNC1 follows them.
        static readonly string[] PredefinedLength =
        {
            "00", "01", "02", "03", "04", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20",
            "23", "31", "32", "33", "34", "35", "36", "41"
        };

        const string IsoSpecials = "!\"%&'()*+,-./:;<=>?_ ";

        readonly string message;
        readonly string compositeMessage;
        readonly int segments;

        /// <summary>
        /// segments is the number of symbol characters per row, even, from 2 to 22; other values
        /// are brought into that range.
        /// </summary>
        public DatabarEncoder(Symbology symbology, string barcodeMessage, string compositeMessage, CompositeMode compositeMode, int segments)
        {
            message = barcodeMessage ?? "";
            this.compositeMessage = compositeMessage ?? "";
            this.segments = Math.Max(2, Math.Min(22, segments)) & ~1;
        }

        /// <summary>
        /// Module rows from top to bottom: data rows (height 34) and, between them, the three
        /// separator rows (height 1). Throws ArgumentException for data that cannot be encoded.
        /// </summary>
        public Collection<SymbolData> EncodeData()
        {
            if (compositeMessage != "")
                throw new NotSupportedException("Композитная часть GS1 DataBar не поддерживается");

            string bits = BinaryString(ReduceGS1(message, out bool isGtinFirst), isGtinFirst);

            int dataChars = bits.Length / 12;
            int[][] widths = new int[dataChars][];
            for (int i = 0; i < dataChars; i++)
                widths[i] = CharWidths(Convert.ToInt32(bits.Substring(i * 12, 12), 2));

            int symbolChars = dataChars + 1;
            int finders = (symbolChars + 1) / 2;
            int[] sequence = FinderSequences[finders - 2];

            // Check character: weighted sum of the element widths. A character's weights depend on
            // the finder it stands next to and on its side of that finder.
            int checksum = 0;
            for (int i = 0; i < dataChars; i++)
            {
                int position = i + 1;
                int finder = sequence[position / 2];
                int weightRow = finder == 1 ? 0 : 2 * (finder - 1) - 1 + position % 2;
                for (int j = 0; j < 8; j++)
                    checksum += widths[i][j] * Weight(weightRow * 8 + j);
            }
            int[] checkWidths = CharWidths(211 * (symbolChars - 4) + checksum % 211);

            // A block is a pair: left character, finder, right character (reversed). The last
            // block has no right character when the character count is odd.
            var blocks = new List<int[]>();
            for (int b = 0; b < finders; b++)
            {
                var block = new List<int>();
                block.AddRange(b == 0 ? checkWidths : widths[2 * b - 1]);
                block.AddRange(FinderPatterns[sequence[b] - 1]);
                if (2 * b < dataChars)
                    block.AddRange(widths[2 * b].Reverse());
                blocks.Add(block.ToArray());
            }

            return Stack(blocks);
        }

        /// <summary>
        /// "[01]0460...[10]AB[21]X" gives "010460...10AB" + FNC1 + "21X": an FNC1 follows every
        /// variable-length field that is not the last.
        /// </summary>
        static string ReduceGS1(string text, out bool isGtinFirst)
        {
            isGtinFirst = false;
            if (text == "" || text[0] != '[')
                throw new ArgumentException($"Данные GS1 DataBar должны начинаться с AI: \"{text}\"");

            var result = new StringBuilder();
            bool needFnc1 = false;
            int pos = 0;
            while (pos < text.Length)
            {
                int close = text.IndexOf(']', pos);
                if (text[pos] != '[' || close < 0)
                    throw new ArgumentException($"Ошибка AI в данных GS1 DataBar: \"{text}\"");
                string ai = text.Substring(pos + 1, close - pos - 1);
                if (ai.Length < 2 || ai.Length > 4 || !ai.All(char.IsAsciiDigit))
                    throw new ArgumentException($"Неверный AI ({ai}) в данных GS1 DataBar");
                int next = text.IndexOf('[', close + 1);
                if (next < 0) next = text.Length;
                string data = text.Substring(close + 1, next - close - 1);
                if (data == "")
                    throw new ArgumentException($"Нет данных для AI ({ai}) в GS1 DataBar");

                if (pos == 0)
                    isGtinFirst = ai == "01" && data.Length == 14 && data.All(char.IsAsciiDigit);
                if (needFnc1) result.Append(FNC1);
                result.Append(ai).Append(data);
                needFnc1 = !PredefinedLength.Contains(ai.Substring(0, 2));
                pos = next;
            }
            return result.ToString();
        }

        /// <summary>
        /// Linkage flag, encoding method, variable length field, data and padding, cut into
        /// 12-bit symbol characters later.
        /// </summary>
        static string BinaryString(string reduced, bool isGtinFirst)
        {
            // No composite part, so the linkage flag is 0.
            var bits = new StringBuilder("0");
            string general;
            int lengthField;
            if (isGtinFirst)
            {
                // Method "1": the GTIN's first digit in 4 bits and the next 12 digits in groups of
                // three; its check digit is left out (the reader computes it).
                bits.Append('1');
                lengthField = bits.Length;
                bits.Append("00");
                AppendBits(bits, reduced[2] - '0', 4);
                for (int g = 0; g < 4; g++)
                    AppendBits(bits, int.Parse(reduced.Substring(3 + 3 * g, 3)), 10);
                general = reduced.Substring(16);
            }
            else
            {
                bits.Append("00");
                lengthField = bits.Length;
                bits.Append("00");
                general = reduced;
            }

            bool endsNumeric = EncodeGeneral(bits, general);

            int remainder = Remainder(bits.Length);
            if (remainder > 0)
            {
                var pad = new StringBuilder(general != "" && endsNumeric ? "0000" : "");
                while (pad.Length < remainder) pad.Append("00100");
                bits.Append(pad.ToString(0, remainder));
            }
            if (bits.Length > 252)
                throw new ArgumentException("Слишком много данных для GS1 DataBar");

            int symbolChars = bits.Length / 12 + 1;
            bits[lengthField] = (symbolChars & 1) == 1 ? '1' : '0';
            bits[lengthField + 1] = symbolChars > 14 ? '1' : '0';
            return bits.ToString();
        }

        /// <summary>
        /// General purpose field in numeric, alphanumeric and ISO/IEC 646 modes. Returns true when
        /// it ends in numeric mode.
        /// </summary>
        static bool EncodeGeneral(StringBuilder bits, string s)
        {
            int mode = Numeric;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                switch (mode)
                {
                    case Numeric:
                        if (i + 1 < s.Length && IsNumericChar(c) && IsNumericChar(s[i + 1]) && !(c == FNC1 && s[i + 1] == FNC1))
                        {
                            AppendBits(bits, 11 * NumericValue(c) + NumericValue(s[i + 1]) + 8, 7);
                            i += 2;
                        }
                        else if (i == s.Length - 1 && char.IsAsciiDigit(c))
                        {
                            // A last single digit takes 4 bits when 4 to 6 bits are left before
                            // the end of the symbol character, otherwise it is paired with FNC1.
                            int remainder = Remainder(bits.Length);
                            if (remainder >= 4 && remainder <= 6)
                                AppendBits(bits, c - '0' + 1, 4);
                            else
                                AppendBits(bits, 11 * (c - '0') + 10 + 8, 7);
                            i++;
                        }
                        else
                        {
                            bits.Append("0000");
                            mode = Alpha;
                        }
                        break;

                    case Alpha:
                        // FNC1 is always followed by an AI, so it goes out in numeric mode,
                        // paired with the AI's first digit. (Readers differ on whether FNC1 in
                        // the other modes switches to numeric; this form reads the same in all.)
                        if (c == FNC1 || IsNumericRun(s, i))
                        {
                            bits.Append("000");
                            mode = Numeric;
                        }
                        else if (IsAlphaChar(c))
                        {
                            AppendAlpha(bits, c);
                            i++;
                        }
                        else
                        {
                            bits.Append("00100");
                            mode = IsoIec;
                        }
                        break;

                    default:
                        if (c == FNC1 || IsNumericRun(s, i))
                        {
                            bits.Append("000");
                            mode = Numeric;
                        }
                        else if (IsAlphaRun(s, i))
                        {
                            bits.Append("00100");
                            mode = Alpha;
                        }
                        else if (char.IsAsciiDigit(c))
                        {
                            AppendBits(bits, c - '0' + 5, 5);
                            i++;
                        }
                        else if (char.IsAsciiLetterUpper(c))
                        {
                            AppendBits(bits, c - 'A' + 64, 7);
                            i++;
                        }
                        else if (char.IsAsciiLetterLower(c))
                        {
                            AppendBits(bits, c - 'a' + 90, 7);
                            i++;
                        }
                        else if (IsoSpecials.IndexOf(c) >= 0)
                        {
                            AppendBits(bits, IsoSpecials.IndexOf(c) + 232, 8);
                            i++;
                        }
                        else
                            throw new ArgumentException($"Символ '{c}' нельзя закодировать в GS1 DataBar");
                        break;
                }
            }
            return mode == Numeric;
        }

        static void AppendAlpha(StringBuilder bits, char c)
        {
            if (char.IsAsciiDigit(c))
                AppendBits(bits, c - '0' + 5, 5);
            else if (char.IsAsciiLetterUpper(c))
                AppendBits(bits, c - 'A' + 32, 6);
            else
                AppendBits(bits, "*,-./".IndexOf(c) + 58, 6);
        }

        static bool IsNumericChar(char c)
        {
            return char.IsAsciiDigit(c) || c == FNC1;
        }

        static int NumericValue(char c)
        {
            return c == FNC1 ? 10 : c - '0';
        }

        static bool IsAlphaChar(char c)
        {
            return char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c) || "*,-./".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Digits worth a switch to numeric mode: six in a row, or four up to the end.
        /// </summary>
        static bool IsNumericRun(string s, int i)
        {
            int count = 0;
            while (i + count < s.Length && IsNumericChar(s[i + count])) count++;
            return count >= 6 || (count >= 4 && i + count == s.Length);
        }

        /// <summary>
        /// Characters worth a switch from ISO/IEC 646 to alphanumeric mode: ten in a row, or five
        /// up to the end.
        /// </summary>
        static bool IsAlphaRun(string s, int i)
        {
            int count = 0;
            while (i + count < s.Length && IsAlphaChar(s[i + count])) count++;
            return count >= 10 || (count >= 5 && i + count == s.Length);
        }

        /// <summary>
        /// Bits still to fill: up to the next 12-bit boundary, and at least up to 36 bits, the
        /// shortest symbol.
        /// </summary>
        static int Remainder(int length)
        {
            if (length < 36) return 36 - length;
            int remainder = 12 - length % 12;
            return remainder == 12 ? 0 : remainder;
        }

        static void AppendBits(StringBuilder bits, int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
                bits.Append(((value >> i) & 1) == 1 ? '1' : '0');
        }

        /// <summary>
        /// Checksum weight k is 3^k modulo 211.
        /// </summary>
        static int Weight(int k)
        {
            int weight = 1;
            for (int i = 0; i < k; i++) weight = weight * 3 % 211;
            return weight;
        }

        /// <summary>
        /// Eight element widths of a symbol character value (0..4095 for data), odd elements
        /// first: bar, space, bar, ... as read towards the finder.
        /// </summary>
        static int[] CharWidths(int value)
        {
            int group = value <= 347 ? 0 : value <= 1387 ? 1 : value <= 2947 ? 2 : value <= 3987 ? 3 : 4;
            int vOdd = (value - GSum[group]) / TEven[group];
            int vEven = (value - GSum[group]) % TEven[group];
            int[] odd = RssWidths(vOdd, ModulesOdd[group], 4, WidestOdd[group], false);
            int[] even = RssWidths(vEven, ModulesEven[group], 4, WidestEven[group], true);
            return new[] { odd[0], even[0], odd[1], even[1], odd[2], even[2], odd[3], even[3] };
        }

        /// <summary>
        /// Element widths for a value (ISO/IEC 24724 annex B): n modules in the given number of
        /// elements, none wider than maxWidth; without noNarrow at least one element is narrow.
        /// </summary>
        static int[] RssWidths(int val, int n, int elements, int maxWidth, bool noNarrow)
        {
            int[] widths = new int[elements];
            int narrowMask = 0;
            int bar;
            for (bar = 0; bar < elements - 1; bar++)
            {
                int elmWidth;
                int subVal = 0;
                for (elmWidth = 1, narrowMask |= 1 << bar; ; elmWidth++, narrowMask &= ~(1 << bar))
                {
                    subVal = Combins(n - elmWidth - 1, elements - bar - 2);
                    if (!noNarrow && narrowMask == 0 && n - elmWidth - (elements - bar - 1) >= elements - bar - 1)
                        subVal -= Combins(n - elmWidth - (elements - bar), elements - bar - 2);
                    if (elements - bar - 1 > 1)
                    {
                        int lessVal = 0;
                        for (int mxwElement = n - elmWidth - (elements - bar - 2); mxwElement > maxWidth; mxwElement--)
                            lessVal += Combins(n - elmWidth - mxwElement - 1, elements - bar - 3);
                        subVal -= lessVal * (elements - 1 - bar);
                    }
                    else if (n - elmWidth > maxWidth)
                    {
                        subVal--;
                    }
                    val -= subVal;
                    if (val < 0) break;
                }
                val += subVal;
                n -= elmWidth;
                widths[bar] = elmWidth;
            }
            widths[bar] = n;
            return widths;
        }

        static int Combins(int n, int r)
        {
            int minDenom, maxDenom;
            if (n - r > r)
            {
                minDenom = r;
                maxDenom = n - r;
            }
            else
            {
                minDenom = n - r;
                maxDenom = r;
            }
            int val = 1;
            int j = 1;
            for (int i = n; i > maxDenom; i--)
            {
                val *= i;
                if (j <= minDenom)
                {
                    val /= j;
                    j++;
                }
            }
            for (; j <= minDenom; j++) val /= j;
            return val;
        }

        /// <summary>
        /// Lays the blocks out segments / 2 to a row. Odd rows read left to right; with an even
        /// number of blocks per row the even rows are mirrored, except a short last row with an
        /// odd number of blocks, which starts with a 2-module space instead. Between two rows go a
        /// separator under the upper row, an alternating middle separator and a separator over the
        /// lower row.
        /// </summary>
        Collection<SymbolData> Stack(List<int[]> blocks)
        {
            int perRow = segments / 2;
            int rowCount = (blocks.Count + perRow - 1) / perRow;

            var rows = new List<bool[]>();
            var finderStarts = new List<List<int>>();
            var directions = new List<bool>();
            for (int r = 1; r <= rowCount; r++)
            {
                int first = (r - 1) * perRow;
                int count = Math.Min(perRow, blocks.Count - first);
                bool special = r == rowCount && count < perRow && r % 2 == 0 && perRow % 2 == 0 && count % 2 == 1;
                bool leftToRight = perRow % 2 == 1 || r % 2 == 1 || special;

                var content = new List<int>();
                var finderElements = new List<int>();
                for (int b = first; b < first + count; b++)
                {
                    finderElements.Add(content.Count + 8);
                    content.AddRange(blocks[b]);
                }
                // In the one-row symbol element 0 (the guard) is a space and the block b starts at
                // element 2 + 21 * b; a row keeps those colours, mirrored or not.
                int firstElement = 2 + 21 * first;
                bool dark = leftToRight ? firstElement % 2 == 1 : (firstElement + content.Count - 1) % 2 == 1;
                if (!leftToRight)
                {
                    content.Reverse();
                    finderElements = finderElements.Select(f => content.Count - f - 5).ToList();
                }

                var elements = new List<int> { special ? 2 : 1, 1 };
                elements.AddRange(content);
                elements.Add(1);
                elements.Add(1);

                var modules = new List<bool>();
                var elementStarts = new List<int>();
                foreach (int elementWidth in elements)
                {
                    elementStarts.Add(modules.Count);
                    for (int w = 0; w < elementWidth; w++) modules.Add(dark);
                    dark = !dark;
                }
                rows.Add(modules.ToArray());
                finderStarts.Add(finderElements.Select(f => elementStarts[f + 2]).ToList());
                directions.Add(leftToRight);
            }

            int width = rows.Max(row => row.Length);
            var result = new Collection<SymbolData>();
            for (int r = 0; r < rowCount; r++)
            {
                if (r > 0)
                {
                    result.Add(ToSymbolData(Separator(rows[r - 1], finderStarts[r - 1], directions[r - 1], width), SeparatorHeight));
                    var middle = new bool[width];
                    for (int j = 5; j < 49 * perRow && j < width; j += 2) middle[j] = true;
                    result.Add(ToSymbolData(middle, SeparatorHeight));
                    result.Add(ToSymbolData(Separator(rows[r], finderStarts[r], directions[r], width), SeparatorHeight));
                }
                var row = new bool[width];
                Array.Copy(rows[r], row, rows[r].Length);
                result.Add(ToSymbolData(row, DataRowHeight));
            }
            return result;
        }

        /// <summary>
        /// The complement of a row without its first and last four modules. Over the light
        /// elements of each finder the modules alternate, starting dark, in the row's reading
        /// direction.
        /// </summary>
        static bool[] Separator(bool[] row, List<int> finders, bool leftToRight, int width)
        {
            var separator = new bool[width];
            for (int j = 4; j < row.Length - 4; j++) separator[j] = !row[j];
            foreach (int start in finders)
            {
                if (leftToRight)
                {
                    for (int pos = start - 1; pos < start + 14; pos++)
                        if (!row[pos - 1] && !row[pos] && separator[pos - 1]) separator[pos] = false;
                }
                else
                {
                    for (int pos = start + 15; pos > start; pos--)
                        if (!row[pos + 1] && !row[pos] && separator[pos + 1]) separator[pos] = false;
                }
            }
            return separator;
        }

        static SymbolData ToSymbolData(bool[] modules, float height)
        {
            return new SymbolData(modules.Select(m => m ? (byte)1 : (byte)0).ToArray(), height);
        }
    }
}
