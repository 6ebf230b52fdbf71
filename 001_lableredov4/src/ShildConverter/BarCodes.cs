/*
 * Turns label field text into barcode bitmaps and printer-ready data strings for the formats named
 * in ListBarCodes. Bracketed GS1 application identifiers such as "(01)" or ";(21)" are rewritten
 * into plain AI digits, with the ASCII 29 group separator where a ';' came before them. The result
 * is then passed to ZXing or to the DataMatrix matrix builder, and the drawing methods return
 * bitmaps whose dark modules are navy or the selection colour. The EAN13, ITF14 and GS1 DataMatrix
 * converters fill marker letters or AI placeholders in a format string from production and label
 * data. TestForBarCodeError and the Check methods validate content beforehand, while GetSizeOf21
 * and DecodeGS1 parse scanned DataMatrix strings back into fields.
 */
using lable_redo_v4;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZXing;

namespace ShildConverter
{
    /// <summary>
    /// Holds only static members and no instance state, so the methods share nothing but the
    /// constants and the name list declared here.
    /// </summary>
    class BarCodes
    {
        const float DPI = 0.264583f;
        public const char FNC1 = 'è';
        /// <summary>
        /// ASCII 29 group separator that ends a variable-length GS1 field; the helpers below build
        /// it as a one-character string with " ".Replace(' ', GS).
        /// </summary>
        public const char GS = '\x1D';



        /// <summary>
        /// Display names of the supported barcode types. TestForBarCodeError switches on the
        /// upper-case form of each of these eleven names, so a new entry needs a matching case
        /// there or it is reported as an unknown type.
        /// </summary>
        public static string[] ListBarCodes = 
            ["EAN13",
                "GS1 DataMatrix",
                "ITF14",
                "GS1-128",
                "GS1 Databar",
                "SSCC",
                "QRCode",
                "GS1 QRCode",
                "Code-128",
                "EAN8",
                "EAN13+5"];
        /// <summary>
        /// Same character as GS, so comparing against either constant tests for the same ASCII 29
        /// separator.
        /// </summary>
        public const char BARCODE_FNC1_SYMBOL = '\x1D';

        /// <summary>
        /// Converts bracketed AIs into the form given to the GS1 Code 128 encoder: ";(NN)" becomes
        /// GS followed by the AI digits, then any remaining "(NN)" loses its brackets. The ';' pass
        /// must run first, because the bare pattern would otherwise strip the brackets and leave
        /// the ';' in the data. Example: "(01)12345678901231(10)A1;(21)X" becomes
        /// "0112345678901231" + "10A1" + GS + "21X".
        /// </summary>
        public static string ReplaceSkb(string str_in)
        {
            //find (*) & (**)
            string pattern = ";\\(\\d{2,4}\\)";
            Regex regEx = new Regex(pattern, RegexOptions.Compiled);
            MatchCollection matches = regEx.Matches(str_in);

            string str_out = str_in;

            foreach (Match m in matches)
            {
                string mv = m.Value;
                // Skips the ';' and '(' and drops the ')': for ";(3103)" (length 7) this takes
                // four characters from index 2, giving "3103".
                string mv1 = mv.Substring(2, mv.Length - 3);
                mv1 = "\x1D" + mv1;
                // String.Replace swaps every occurrence, so a field that repeats in the input is
                // rewritten on the first match and later identical matches find nothing left to
                // replace.
                str_out = str_out.Replace(mv, mv1);
            }

            //find remaining (*)
            pattern = "\\(\\d{2,4}\\)";
            regEx = new Regex(pattern, RegexOptions.Compiled);
            matches = regEx.Matches(str_out);

            foreach (Match m in matches)
            {
                string mv = m.Value;
                // Drops the opening and closing bracket, so "(01)" becomes "01".
                string mv1 = mv.Substring(1, mv.Length - 2);
                str_out = str_out.Replace(mv, mv1);
            }
            return str_out;
        }


        
        /// <summary>
        /// Encodes the bitmap as PNG at quality 100 and writes the bytes to fName. The using
        /// declarations dispose the image, the encoded data and the stream when the method returns,
        /// after SaveTo has written.
        /// </summary>
        public static void StoreBmpFile(SKBitmap bitmap, string fName)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.OpenWrite(fName);

            data.SaveTo(stream);
        }

        /// <summary>
        /// Regex.Replace callback for a bare "(NN)" match. It returns the AI digits without
        /// brackets, and a match shorter than two characters becomes an empty string.
        /// </summary>
        private static string GS1ReplaceNoGS(Match match)
        {
            var v = match.Value;
            if (v.Length < 2)
            {
                return "";
            }
            else
            {
                return v.Substring(1, v.Length-2);
            }
        }

        /// <summary>
        /// Callback for a ";(NN)" match. It drops the ';', the '(' and the closing ')' and prefixes
        /// the digits with one GS character, so ";(93)" becomes GS + "93".
        /// </summary>
        private static string GS1ReplaceWithGS(Match match)
        {
            string v = match.Value;
            if (v.Length < 3)
            {
                return "";
            }
            else
            {
                v = v.Substring(2, v.Length - 3);
                return " ".Replace(' ', GS) + v;
            }
        }

        /// <summary>
        /// Keeps the first four characters of a six-character match and returns an empty string for
        /// any other length, so "310300" gives "3103".
        /// </summary>
        private static string GS1ReplaceNumSimb(Match match)
        {
            string d = match.Value;
            if (d.Length != 6) 
            { 
                return "";
            }
            else
            {
                return d.Substring(0, d.Length - 2);
            }
        }

        /// <summary>
        /// Prefixes the matched text with "B0004".
        /// </summary>
        private static string AddB0004(Match match)
        {
            return string.Format("B0004{0}", match.Value);
        }
        /// <summary>
        /// Joins the first four characters of the match and the next fourteen with 'A' and closes
        /// the result with '!'. A match shorter than 18 characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string AddB0004_01(Match match)
        {
            return string.Format("{0}A{1}!", match.Value.Substring(0, 4), match.Value.Substring(4, 14));
        }
        /// <summary>
        /// Prefixes "B0006", then joins the first six characters and the following six with 'A' and
        /// ends with '!'. The match needs at least twelve characters.
        /// </summary>
        private static string AddB0004_3103(Match match)
        {
            return string.Format("B0006{0}A{1}!", match.Value.Substring(0, 6), match.Value.Substring(6, 6));
        }

        /// <summary>
        /// Calculates the check digit of a GS1-128 data string
        /// </summary>
        /// <param name="data">GS1-128 data without brackets</param>
        private static byte KC(string data)
        {
            // Separators and spaces are removed first, so only the digits are weighted; any other
            // character left makes int.Parse throw FormatException.
            data = data.Replace(GS, ' ').Replace(" ", "");
            int EvenSum = 0;
            int OddSum = 0;
            int sum;

            for (int i = 0; i < data.Length; i++)
            {
                int digit = int.Parse(data.Substring(i, 1));
                // Parity is counted from the left. Which of the two sums gets weight 3 is chosen
                // below from the total length, so that the rightmost digit and every second digit
                // to its left are always weighted 3.
                if (i % 2 == 0) EvenSum += digit;
                else OddSum += digit;
            }

            // Worked examples: "123" has odd length, EvenSum 1+3=4 and OddSum 2, so the total is
            // 4*3+2=14. "12" has even length, OddSum 2 and EvenSum 1, so the total is 2*3+1=7.
            if (data.Length % 2 == 0)
                sum = OddSum * 3 + EvenSum;
            else
                sum = EvenSum * 3 + OddSum;

            // The check digit brings the total up to a multiple of ten: a remainder of 4 gives 6
            // and a remainder of 7 gives 3, while a total already divisible by ten gives 0.
            sum = sum % 10;
            if (sum != 0) sum = 10 - sum;

            return (byte)sum;
        }

        /// <summary>
        /// Applies the same two bracket rewrites as ReplaceSkb through Regex callbacks and prepends
        /// one GS character, without adding a check digit.
        /// </summary>
        private static string PrepareGS1(string data)
        {
            string str_128 = " ".Replace(' ', GS);
            string pattern = ";\\(\\d{2,4}\\)";
            MatchEvaluator evalu = new MatchEvaluator(GS1ReplaceWithGS);
            data = Regex.Replace(data, pattern, evalu);

            // Runs after the ';' pass for the same reason as in ReplaceSkb: the bare pattern also
            // matches inside ";(NN)" and would leave the ';' behind.
            pattern = "\\(\\d{2,4}\\)";
            evalu = new MatchEvaluator(GS1ReplaceNoGS);
            data = Regex.Replace(data, pattern, evalu);

            return str_128 + data;
        }
        /// <summary>
        /// Overload that always prefixes the result with the GS character.
        /// </summary>
        private static string PrepareGS1_128(ref string indata)
        {
            return PrepareGS1_128(ref indata, true);
        }

        /// <summary>
        /// Prefixes a single GS character and leaves the rest of the text unchanged.
        /// </summary>
        public static string AddFNC1(string sdata)
        {
            string str_128 = " ".Replace(' ', GS);
            return str_128 + sdata;
        }

        /// <summary>
        /// Rewrites the bracketed AIs as PrepareGS1 does, then computes the KC check digit over the
        /// resulting digits and appends it. Example: "(00)12345678901234567" becomes
        /// "0012345678901234567"; its KC sum is 41*3+32=155, so the check digit is 5. The result is
        /// prefixed with GS only when isAddFNC1 is true.
        /// </summary>
        public static string PrepareGS1_128(ref string indata, bool isAddFNC1)
        {
            string str_128 = " ";
            string data = indata;

            str_128 = str_128.Replace(' ', GS);

            string pattern = ";\\(\\d{2,4}\\)";
            MatchEvaluator evalu = new MatchEvaluator(GS1ReplaceWithGS);
            data = Regex.Replace(data, pattern, evalu);

            pattern = "\\(\\d{2,4}\\)";
            evalu = new MatchEvaluator(GS1ReplaceNoGS);
            data = Regex.Replace(data, pattern, evalu);

            // KC strips GS itself, so the separators inserted above do not take part in the
            // weighted sum.
            byte kc = KC(data);

            // Through ref, the caller's string keeps its brackets and only gains the digit: the
            // example input becomes "(00)123456789012345675", which can be shown as the readable
            // text of the encoded value.
            indata = indata + kc.ToString();
            if (!isAddFNC1)
            {
                return data + kc.ToString();
            }
            else
            {
                return str_128 + data + kc.ToString();
            }


        }



        /// <summary>
        /// True when data is non-empty and every character matches \d; an empty string fails the +
        /// quantifier.
        /// </summary>
        private static bool TestForDigits(string data)
        {
            var pattern = @"^\d+$";
            var match = Regex.Match(data, pattern);
            return match.Success;
        }

        /// <summary>
        /// Создание Bitmap для GS1-128
        /// </summary>
        /// <param name="data">данные в формате "(00)123456789543219870" строки лейбла</param>
        /// <param name="Mult">растять в пикселях (необходимо для снижения ошибки квантования</param>
        /// <param name="HeightPt">высота кода в пикселях</param>
        /// <param name="textPaint">шрифт текста лейбла</param>
        /// <param name="bResult">выходной Bitmap</param>
        public static bool CreateCodeGS1_128(string data, int Mult, int HeightPt, SKPaint textPaint, out SKBitmap bResult, bool isSelected)
        {
            bResult = null;
            try
            {
                // The text width and font metrics size the caption area under the bars. With a
                // null textPaint both are zero and no caption is drawn.
                float textLen = (textPaint != null) ? textPaint.MeasureText(data) : 0.0f;
                var fontMetr = (textPaint != null) ? textPaint.FontMetrics : new SKFontMetrics();
                // Вариант ZXing
                ZXing.BarcodeWriter<SKBitmap> writer = new ZXing.BarcodeWriter<SKBitmap>();
                writer.Format = ZXing.BarcodeFormat.CODE_128;
                writer.Options = new ZXing.Common.EncodingOptions
                {
                    GS1Format = true,
                    Margin = 0,
                    Height = HeightPt,
                    NoPadding = true
                };

                data.Replace(";(", "(");
                // ReplaceSkb produces the plain AI digits and GS separators that are encoded,
                // while the caption below still shows the bracketed input.
                string data1 = ReplaceSkb(data);


                // The first encode only measures the symbol's natural width in modules. Setting
                // Width to that width times Mult and encoding again lets ZXing widen each module
                // to Mult pixels; for example, a 90-module symbol with Mult 3 is re-encoded 270
                // pixels wide.
                ZXing.Common.BitMatrix? bitMatrix = writer.Encode(data1);
                int w = bitMatrix.Width;
                writer.Options.Width = w * Mult;
                bitMatrix = writer.Encode(data1);
                // ret has exactly the matrix's width and height, so filling pix with n++ row by
                // row follows the bitmap's row-major pixel order.
                SKBitmap ret = new SKBitmap(bitMatrix.Width, bitMatrix.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKColor[] pix = ret.Pixels;
                int n = 0;
                for (int j = 0; j < bitMatrix.Height; j++)
                {
                    var line = bitMatrix.getRow(j, null);
                    for (int i = 0; i < line.Size; i++)
                    {
                        pix[n++] = line[i] ? (isSelected ? Common.GConst.SelectedColor : SKColors.Navy) : SKColors.White;
                    }
                }
                ret.Pixels = pix;

                // Caption height is Bottom minus Top; Top lies above the baseline and is negative,
                // so the difference is the full line height.
                int fontMetrLen = (textPaint != null) ? (int)(fontMetr.Bottom - fontMetr.Top) : 0;
                // The output is as wide as the wider of the bars and the caption, and tall enough
                // to hold both.
                SKBitmap ret1 = new SKBitmap((int)Math.Max(ret.Width, textLen), (ret.Height + fontMetrLen), SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKCanvas canvas = new SKCanvas(ret1);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(ret, 0, 0);
                if (textPaint != null)
                {
                    // A baseline at ret.Height - Top puts the top of the caption line right at the
                    // lower edge of the bars.
                    canvas.DrawText(data, 0, ret.Height - fontMetr.Top, textPaint);
                }

                bResult = ret1;

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged under the method name and reported as false, with
                // bResult left null.
                Common.Logging.LogCatch(ex, "CreateCodeGS1_128");
                return false;
            }
        }
        /// <summary>
        /// Создание Bitmap для CODE_128
        /// </summary>
        /// <param name="data">данные в формате "(00)123456789543219870" строки лейбла</param>
        /// <param name="Mult">растять в пикселях (необходимо для снижения ошибки квантования</param>
        /// <param name="HeightPt">высота кода в пикселях</param>
        /// <param name="textPaint">шрифт текста лейбла</param>
        /// <param name="bResult">выходной Bitmap</param>
        public static bool CreateCodeCode_128(string data, int Mult, int HeightPt, SKPaint textPaint, out SKBitmap bResult, bool isSelected)
        {
            bResult = null;
            // The caption is measured before the try block, so an exception raised here is not
            // logged by this method and reaches the caller.
            float textLen = (textPaint != null) ? textPaint.MeasureText(data) : 0.0f;
            var fontMetr = (textPaint != null) ? textPaint.FontMetrics : new SKFontMetrics();
                
                // Вариант ZXing
            try
            {
                ZXing.BarcodeWriter<SKBitmap> writer = new ZXing.BarcodeWriter<SKBitmap>();
                writer.Format = ZXing.BarcodeFormat.CODE_128;
                // GS1 mode is off and the data goes to the encoder exactly as given, without the
                // bracket rewriting of the GS1 variant.
                writer.Options = new ZXing.Common.EncodingOptions
                {
                    GS1Format = false,
                    Margin = 0,
                    Height = HeightPt,
                    NoPadding = true
                };
                // As in CreateCodeGS1_128, the first encode measures the width and the second,
                // with Width set to Mult times that width, produces the scaled bars.
                ZXing.Common.BitMatrix? bitMatrix = writer.Encode(data);
                int w = bitMatrix.Width;
                writer.Options.Width = w * Mult;
                bitMatrix = writer.Encode(data);
                SKBitmap ret = new SKBitmap(bitMatrix.Width, bitMatrix.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKColor[] pix = ret.Pixels;
                int n = 0;
                for (int j = 0; j < bitMatrix.Height; j++)
                {
                    var line = bitMatrix.getRow(j, null);
                    for (int i = 0; i < line.Size; i++)
                    {
                        pix[n++] = line[i] ? (isSelected ? Common.GConst.SelectedColor : SKColors.Navy) : SKColors.White;
                    }
                }
                ret.Pixels = pix;

                int fontMetrLen = (textPaint != null) ? (int)(fontMetr.Bottom - fontMetr.Top) : 0;
                SKBitmap ret1 = new SKBitmap((int)Math.Max(ret.Width, textLen), ret.Height + fontMetrLen, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKCanvas canvas = new SKCanvas(ret1);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(ret, 0, 0);
                if (textPaint != null)
                {
                    // The caption is the raw input text.
                    canvas.DrawText(data, 0, ret.Height - fontMetr.Top, textPaint);
                }

                bResult = ret1;
                
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "CreateCodeCode_128");
                return false;
            }
        }

        /// <summary>
        /// Draws an SSCC as GS1 Code 128. The 18 input digits get AI 00 in front, giving 20 encoded
        /// digits, and the caption shows them as "(00)" followed by the digits. Scaling, caption
        /// layout and error handling follow CreateCodeGS1_128.
        /// </summary>
        public static bool CreateCodeSSCC(string data, int Mult, int HeightPt, SKPaint textPaint, out SKBitmap bResult, bool isSelected)
        {
            bResult = null;
            try
            {
                // Вариант ZXing
                ZXing.BarcodeWriter<SKBitmap> writer = new ZXing.BarcodeWriter<SKBitmap>();
                writer.Format = ZXing.BarcodeFormat.CODE_128;
                writer.Options = new ZXing.Common.EncodingOptions
                {
                    GS1Format = true,
                    Height = HeightPt,
                    Margin = 0,
                    NoPadding = true
                };

                // Only an 18-character input is used. Any other length leaves both strings empty,
                // an empty content goes to the encoder, and any exception it throws ends in the
                // catch below with false.
                string data1 = (data.Length == 18) ? "(00)" + data : "";
                string data2 = (data.Length == 18) ? "00" + data : "";
                float textLen = (textPaint != null) ? textPaint.MeasureText(data1) : 0.0f;
                var fontMetr = (textPaint != null) ? textPaint.FontMetrics : new SKFontMetrics();

                // Данные 20-штук
                ZXing.Common.BitMatrix? bitMatrix = writer.Encode(data2);
                int w = bitMatrix.Width;
                int fontMetrLen = (textPaint != null) ? (int)(fontMetr.Bottom - fontMetr.Top) : 0;
                writer.Options.Width = w * Mult;
                bitMatrix = writer.Encode(data2);
                SKBitmap ret = new SKBitmap(bitMatrix.Width, bitMatrix.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKColor[] pix = ret.Pixels;
                int n = 0;
                for (int j = 0; j < bitMatrix.Height; j++)
                {
                    var line = bitMatrix.getRow(j, null);
                    for (int i = 0; i < line.Size; i++)
                    {
                        pix[n++] = line[i] ? (isSelected ? Common.GConst.SelectedColor : SKColors.Navy) : SKColors.White;
                    }
                }
                ret.Pixels = pix;

                SKBitmap ret1 = new SKBitmap((int)Math.Max(bitMatrix.Width, textLen), bitMatrix.Height + fontMetrLen, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKCanvas canvas = new SKCanvas(ret1);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(ret, 0, 0);
                if (textPaint != null)
                {
                    canvas.DrawText(data1, 0, ret.Height - fontMetr.Top, textPaint);
                }
                bResult = ret1;
                
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "CreateCodeSSCC");
                return false;
            }
        }


        /// <summary>
        /// Подстановка данных лейбла в строку формата GS1 DataMatrix
        /// </summary>
        /// <param name="sformat">строка формата</param>
        /// <param name="curGS1">данные лейбла обработанный</param>
        /// <param name="production">данные внутренних таблиц базы данных)</param>
        /// <param name="dWeigth">вес нетто</param>
        public static bool ConvertGS1DataMatrix(ref string sformat, GS1_Content curGS1, ProductionClass production, int dWeigth)
        {
            GS1_Content gs1_content = curGS1;
            gs1_content.s01_GTIN = production.GTIN;
            // When "(92)" or "(99)" is found beyond index 0, the two characters that follow the
            // placeholder are removed. A placeholder at index 0 is left alone because the test is
            // pos > 0.
            int pos03 = sformat.IndexOf("(92)");
            if (pos03 > 0) { sformat = sformat.Remove(pos03 + 4, 2); }

            int pos09 = sformat.IndexOf("(99)");
            if (pos09 > 0) { sformat = sformat.Remove(pos09 + 4, 2); }


            // A weight above 999999 is replaced by 0, so the six-digit {0:000000} field for (3103)
            // does not grow past six digits for large weights.
            if (dWeigth > 999999) dWeigth = 0;
            // The (17) date is the current date plus StorLife days, and (11) uses the current
            // date. Both are written as a two-digit year (Year - 2000), then month and day.
            DateTime dtNow = DateTime.Now.AddDays(production.StorLife);
            DateTime dtNow1 = DateTime.Now;

            // The GTIN is left-padded to 14 digits, so "1234567890128" becomes "01234567890128".
            // Each AI followed by ';' is replaced before the same AI without it; otherwise the
            // bare form would match first and leave the ';' behind. The '[' written instead stands
            // where the ';' was.
            sformat = sformat.Replace("(01)", "01" + gs1_content.s01_GTIN.PadLeft(14, '0'));
            // An empty serial, and likewise an empty 8005 value, is written as a single "0" after
            // its AI.
            sformat = sformat.Replace("(21);", (gs1_content.s21_SN == "") ? "210[" : "21" + gs1_content.s21_SN.Trim() + "[");
            sformat = sformat.Replace("(21)", (gs1_content.s21_SN == "") ? "210" : "21" + gs1_content.s21_SN.Trim());
            sformat = sformat.Replace("(8005);", (gs1_content.s8005 == "") ? "80050[" : "8005" + gs1_content.s8005.Trim() + "[");
            sformat = sformat.Replace("(8005)", (gs1_content.s8005 == "") ? "80050" : "8005" + gs1_content.s8005.Trim());
            sformat = sformat.Replace("(10);", "10" + gs1_content.s10_Batch.Trim() + "[");
            sformat = sformat.Replace("(10)", "10" + gs1_content.s10_Batch.Trim());
            sformat = sformat.Replace("(11)", "11" + string.Format("{0:00}{1:00}{2:00}", dtNow1.Year - 2000, dtNow1.Month, dtNow1.Day));
            sformat = sformat.Replace("(17)", "17" + string.Format("{0:00}{1:00}{2:00}", dtNow.Year - 2000, dtNow.Month, dtNow.Day));
            sformat = sformat.Replace("(3103)", "3103" + string.Format("{0:000000}", dWeigth));
            sformat = sformat.Replace("(91);", "91" + gs1_content.s91_CriptoKey + "[");
            sformat = sformat.Replace("(91)", "91" + gs1_content.s91_CriptoKey);
            sformat = sformat.Replace("(92);", "92" + gs1_content.s92_CriptoTail + "[");
            sformat = sformat.Replace("(92)", "92" + gs1_content.s92_CriptoTail);
            sformat = sformat.Replace("(93);", "93" + gs1_content.s93_CriptoCode + "[");
            sformat = sformat.Replace("(93)", "93" + gs1_content.s93_CriptoCode);
            // (37) is always written as AI 37 with the value 0.
            sformat = sformat.Replace("(37)", "370");
            // Removes a '[' left at the very end by a last field that was followed by ';', so the
            // string does not end with a separator.
            sformat = sformat.TrimEnd('[');


            // The method has no false return path; failures from the string calls propagate as
            // exceptions.
            return true;
        }

        /// <summary>
        /// Fills the same placeholders as ConvertGS1DataMatrix but escapes for a different output
        /// syntax. A separator becomes "~]" instead of '[', every '~' in a value is doubled, and
        /// every '"' becomes \["]. Unlike that method it writes "0" for an empty batch, does not
        /// cap the weight, leaves (37) alone and does not trim a trailing separator.
        /// </summary>
        public static bool ConvertGS1DataMatrixTSC(ref string sformat, GS1_Content curGS1, ProductionClass production, int dWeigth)
        {
            GS1_Content gs1_content = curGS1;
            gs1_content.s01_GTIN = production.GTIN;
            int pos03 = sformat.IndexOf("(92)");
            if (pos03 > 0) { sformat = sformat.Remove(pos03 + 4, 2); }

            int pos09 = sformat.IndexOf("(99)");
            if (pos09 > 0) { sformat = sformat.Remove(pos09 + 4, 2); }
            DateTime dtNow = DateTime.Now.AddDays(production.StorLife);
            DateTime dtNow1 = DateTime.Now;
            // An empty batch becomes "0", matching how empty serial and 8005 values are written.
            string sBatch = (gs1_content.s10_Batch == "") ? "0" : gs1_content.s10_Batch;
            sformat = sformat.Replace("(01)", "01" + gs1_content.s01_GTIN.PadLeft(14, '0'));
            // Example: the serial a~b"c becomes 21a~~b\["]c followed by ~] when the placeholder
            // had a ';'.
            sformat = sformat.Replace("(21);", 
                (gs1_content.s21_SN == "") ? "210~]" : "21" + gs1_content.s21_SN.Trim().Replace("~", "~~").Replace("\"", "\\[\"]") + "~]");
            sformat = sformat.Replace("(21)", (gs1_content.s21_SN == "") ? "210" : "21" + gs1_content.s21_SN.Trim().Replace("~", "~~").Replace("\"", "\\[\"]"));
            sformat = sformat.Replace("(8005);", 
                (gs1_content.s8005 == "") ? "80050~]" : "8005" + gs1_content.s8005.Trim().Replace("~", "~~").Replace("\"", "\\[\"]") + "~]");
            sformat = sformat.Replace("(8005)", (gs1_content.s8005 == "") ? "80050" : "8005" +
                gs1_content.s8005.Trim().Replace("~", "~~").Replace("\"", "\\[\"]"));
            sformat = sformat.Replace("(10);", "10" + sBatch + "~]");
            sformat = sformat.Replace("(10)", "10" + sBatch);
            sformat = sformat.Replace("(11)", "11" +
                string.Format("{0:00}{1:00}{2:00}", dtNow1.Year - 2000, dtNow1.Month, dtNow1.Day));
            sformat = sformat.Replace("(17)", "17" +
                string.Format("{0:00}{1:00}{2:00}", dtNow.Year - 2000, dtNow.Month, dtNow.Day));
            sformat = sformat.Replace("(3103)", "3103" + "" + string.Format("{0:000000}", dWeigth));
            sformat = sformat.Replace("(91);", "91" +
                gs1_content.s91_CriptoKey.Replace("~", "~~")
                .Replace("\"", "\\[\"]") + "~]");
            sformat = sformat.Replace("(91)", "91" +
                gs1_content.s91_CriptoKey.Replace("~", "~~")
                .Replace("\"", "\\[\"]"));
            sformat = sformat.Replace("(92);", "92" +
                gs1_content.s92_CriptoTail.Replace("~", "~~")
                .Replace("\"", "\\[\"]") + "~]");
            sformat = sformat.Replace("(92)", "92" +
                gs1_content.s92_CriptoTail.Replace("~", "~~")
                .Replace("\"", "\\[\"]"));
            sformat = sformat.Replace("(93);", "93" +
                gs1_content.s93_CriptoCode.Replace("~", "~~")
                .Replace("\"", "\\[\"]") + "~]");
            sformat = sformat.Replace("(93)", "93" +
                gs1_content.s93_CriptoCode.Replace("~", "~~")
                .Replace("\"", "\\[\"]"));


            return true;
        }

        public static string CheckDataMatrix(string initcode, bool isCSV)
        {
            var trimcode = initcode.Trim(' ', ',', '\r', '\n')
                .Replace("\\u001D", "\x1D")
                .Replace("\\u001d", "\x1D");

            // Input made only of spaces, commas and line breaks trims to nothing and is rejected.
            if (trimcode.Length == 0)
            {
                return "";
            }

            string ret = "";

            // The surrounding quotes are removed only when both the first and the last character
            // are quotes. Inner quotes are then unescaped: "" in CSV mode, \" otherwise.
            if (trimcode[0] == '"' && trimcode[trimcode.Length-1] == '"')
            {
                ret = isCSV ? trimcode.Substring(1, trimcode.Length - 2).Replace("\"\"", "\"") : trimcode.Substring(1, trimcode.Length - 2).Replace("\\\"", "\"");
            }
            else
            {
                ret = isCSV ? trimcode : trimcode.Replace("\\\"", "\"");
            }

            if (isCSV)
            {
                if (!GS1_Content.TryDecodeCsvCode(ret, out _, -1, -1, -1))
                {
                    return "";
                }
                return ret;
            }

            // GS1 DataMatrix
            string PatternDataMatrix = "^\\d{16}21[\\S]+\u001d(93\\S+|91\\S+\u001d92\\S+)$";
            var regGS1_DM = new Regex(PatternDataMatrix, RegexOptions.Compiled);
            var matchGS1_DM = regGS1_DM.Match(ret);
            if (matchGS1_DM != null && matchGS1_DM.Success)
            {
                return ret;
            }
            return "";
        }
            
        /// <summary>
        /// Renders the module matrix built by Bar_DMatrix.DataMatrix as a bitmap, drawing each
        /// module as a Mult by Mult block. A false result or a null matrix gives false. Both sides
        /// are the row count times Mult, so the matrix must have as many columns as rows.
        /// </summary>
        public static bool CreateCodeDataMatrix(ref string Data, int Mult, out SKBitmap bResult, bool isDataMatrixGS1, bool isSelected)
        {
            bResult = null;
            try
            {
                List<List<byte>> matrixNew;
                string evalution_str;
                if (! Bar_DMatrix.DataMatrix(Data, out matrixNew, out evalution_str))
                {
                    return false;
                }

                if (matrixNew == null)
                {
                    return false;
                }
                // Example: a 16-row matrix with Mult 4 gives a 64×64 bitmap of 4096 pixels.
                SKBitmap bitmap = new SKBitmap(matrixNew.Count * Mult, matrixNew.Count * Mult, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKColor[] pix = bitmap.Pixels;

                // Stops before the loop when the pixel array does not hold exactly side×side
                // entries, since the loop writes into it by a running index.
                if (pix.Length != matrixNew.Count * matrixNew.Count * Mult * Mult)
                {
                    return false;
                }
                int n = 0;
                // Each matrix row is written Mult times, and within each copy every module is
                // repeated for Mult pixels, which matches the row-major order of the scaled
                // bitmap. A module value of 0 is light; any other value is dark.
                for (int i = 0; i < matrixNew.Count; i++)
                {
                    var line = matrixNew[i];

                    for (int k = 0; k < Mult; k++)
                    {
                        for (int j = 0; j < matrixNew.Count; j++)
                        {
                            for (int l = 0; l < Mult; l++)
                            {
                                pix[n++] = (line[j] == 0) ? SKColors.White : (isSelected ? Common.GConst.SelectedColor : SKColors.Navy);
                            }
                        }
                    }

                }

                bitmap.Pixels = pix;
                bResult = bitmap;
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "CreateCodeDataMatrix");
                bResult = null;
                return false;
            }
        }


        /// <summary>
        /// Создание BitMap для QRCode
        /// </summary>
        /// <param name="inData">входные данные</param>
        /// <param name="Mult">растяжка в пикселях</param>
        /// <param name="isGS1">типа GS1</param>
        /// <param name="bResult">выходной битмап</param>
        public static bool CreateCodeQRCode(ref string inData, int Mult, bool isGS1, out SKBitmap bResult, bool isSelected)
        {
            try
            {
                bResult = null;
                // Uses the lowest error-correction level L and no margin or padding. GS1 mode
                // follows isGS1.
                ZXing.BarcodeWriter<SKBitmap> writer = new ZXing.BarcodeWriter<SKBitmap>
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new ZXing.QrCode.QrCodeEncodingOptions
                    {
                        ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.L,
                        Margin = 0,
                        DisableECI = true, // В КМ это не используем
                        GS1Format = isGS1,
                        NoPadding = true
                    }
                };


                // No Width is set, unlike the Code 128 methods, so the matrix has one cell per
                // module and the scaling by Mult is done in the loop below.
                ZXing.Common.BitMatrix? bitMatrix = writer.Encode(inData);
                SKBitmap ret = new SKBitmap(bitMatrix.Width * Mult, bitMatrix.Height * Mult, SKColorType.Bgra8888, SKAlphaType.Opaque);
                SKColor[] pix = ret.Pixels;
                int n = 0;
                // Each matrix row is emitted Mult times and each module within a row Mult times,
                // so a 21×21 matrix with Mult 5 fills a 105×105 bitmap.
                for (int j = 0; j < bitMatrix.Height; j++)
                {
                    var line = bitMatrix.getRow(j, null);
                    for (int l = 0; l < Mult; l++)
                    {
                        for (int i = 0; i < line.Size; i++)
                        {
                            for (int k = 0; k < Mult; k++)
                            {
                                pix[n++] = line[i] ? (isSelected ? Common.GConst.SelectedColor : SKColors.Navy) : SKColors.White;
                            }
                        }
                    }
                }
                ret.Pixels = pix;
                bResult = ret;

                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "CreateCodeQRCode");
                bResult = null;
                return false;
            }
        }

        /// <summary>
        /// Replaces the single run of a marker letter in the EAN13 format with value, zero-padded
        /// to the run's length. With no run, sformat is unchanged and the method returns true; two
        /// or more separate runs return false. Example: 7 in "www" gives "007", but 1234 formats as
        /// "1234", whose length is not 3, so false is returned and sformat stays as it was.
        /// </summary>
        private static bool ReplaceMarkerEan13(ref string sformat, char marker, int value)
        {
            // The marker sits in a character class, so the pattern matches one or more consecutive
            // copies of that letter.
            var reg = new Regex(string.Format("[{0}]+", marker));
            var match = reg.Matches(sformat);
            if (match.Count > 0)
            {
                if (match.Count == 1)
                {
                    // The loop body returns on its first pass, so only the one match is handled.
                    foreach (Match m in match)
                    {
                        int n = m.Value.Length;
                        string s1 = value.ToString(new string('0', n));
                        if (s1.Length != n)
                        {
                            return false;
                        }
                        else
                        {
                            sformat = reg.Replace(sformat, s1);
                        }
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        

        /// <summary>
        /// String version of the marker replacement. A value longer than the run returns false, and
        /// a shorter one is left-padded with '0': "42" in "eeee" becomes "0042", while "12345" in
        /// "eeee" fails.
        /// </summary>
        private static bool ReplaceMarkerEan13(ref string sformat, char marker, string value)
        {
            var reg = new Regex(string.Format("[{0}]+", marker), RegexOptions.Compiled);
            var match = reg.Matches(sformat);
            if (match.Count > 0)
            {
                if (match.Count == 1)
                {
                    foreach (Match m in match)
                    {
                        int n = m.Value.Length;
                        if (n < value.Length)
                        {
                            return false;
                        }
                        else
                        {
                            string s1 = (value.Length < n) ? value.PadLeft(n, '0') : value;
                            if (s1.Length != n)
                            {
                                return false;
                            }
                            else
                            {
                                sformat = reg.Replace(sformat, s1);
                            }
                        }
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        


        /// <summary>
        /// Replaces the whole format with GTIN digits, not only the marker letters, using the first
        /// of 'g', 't' or 'e' found in sformat. For 'g', value must be exactly 14 characters and
        /// characters 1 to 12 are kept, dropping the first and the last, so "01234567890128" gives
        /// "123456789012". For 't', value2 is padded to 14 and cut the same way; for 'e', value3 is
        /// padded to 12 and used whole. With none of these letters nothing changes and true is
        /// returned.
        /// </summary>
        private static bool ReplaceMarker(ref string sformat, string value, string value2, string value3)
        {
            if (sformat.Contains('g'))
            {
                // EAN13
                if (value.Length != 14)
                {
                    return false;
                }
                else
                {
                    sformat = value.Substring(1, 12);
                    return true;
                }
            }
            else if (sformat.Contains('t'))
            {
                // ITF14
                if (value2.Length > 14)
                {
                    return false;
                }
                if (value2.Length < 14)
                {
                    value2 = value2.PadLeft(14, '0');
                }
                sformat = value2.Substring(1, 12);

                return true;
            }
            else if (sformat.Contains('e'))
            {
                // EAN13 + 010...
                if (value3.Length > 12)
                {
                    return false;
                }
                if (value3.Length < 12)
                {
                    value3 = value3.PadLeft(12, '0');
                }
                sformat = value3;
                return true;
            }
            return true;
        }
        /// <summary>
        /// Formats the current date plus day days as the year modulo 100 followed by a two-digit
        /// month and day.
        /// </summary>
        public static string GetDateGS1Now(int day)
        {
            var dt = DateTime.Now.AddDays(day);
            return string.Format("{0}{1:00}{2:00}",
                dt.Year % 100, dt.Month, dt.Day);
        }

        /// <summary>
        /// Tells why a barcode field could not be drawn: the content is checked the way the
        /// generator of its format (DrawBarCodeField) takes it. "" means no error was found.
        /// </summary>
        public static string TestForBarCodeError(string sFormat, string content)
        {
            // A null content counts as empty, so null and whitespace-only content both get the
            // no-data message.
            string data = content ?? "";
            if (data.Trim() == "")
                return "Нет данных для штрих-кода";
            try
            {
                // Type names are compared in upper case, so any casing of a ListBarCodes entry
                // selects the same check.
                switch ((sFormat ?? "").ToUpper())
                {
                    // The 12 digits for EAN13 match the 12-character format that ConvertEAN13
                    // produces, 13 for ITF14 matches ConvertITF14's output, and 18 for SSCC is the
                    // only length CreateCodeSSCC encodes. EAN13+5 needs 17 digits and EAN8 needs
                    // seven.
                    case "EAN13":
                        return TestDigitCount(sFormat, data, 12);
                    case "EAN13+5":
                        return TestDigitCount(sFormat, data, 17);
                    case "EAN8":
                        return TestDigitCount(sFormat, data, 7);
                    case "ITF14":
                        return TestDigitCount(sFormat, data, 13);
                    case "SSCC":
                        return TestDigitCount(sFormat, data, 18);
                    case "GS1 DATAMATRIX":
                        // DataMatrix content is checked by running the same matrix builder used
                        // for drawing, and its evaluation text is reported on failure.
                        return Bar_DMatrix.DataMatrix(data, out _, out string eval) ? "" : $"Штрих-код {sFormat}: {eval}";
                    case "GS1 DATABAR":
                        // The Databar encoder takes AIs in square brackets: ";(" and "(" become
                        // '[' and ')' becomes ']', so "(01)123;(21)X" turns into "[01]123[21]X".
                        // The encoded result is discarded, and only an exception counts as an
                        // error.
                        string text = data.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                        new DatabarEncoder(Symbology.DatabarExpandedStacked, text, string.Empty, CompositeMode.CCA, 22).EncodeData();
                        return "";
                    case "QRCODE":
                    case "GS1 QRCODE":
                        // QR content is test-encoded with the same error-correction, ECI and GS1
                        // settings as CreateCodeQRCode. A thrown exception is turned into a
                        // message by the catch below.
                        new ZXing.BarcodeWriterGeneric
                        {
                            Format = BarcodeFormat.QR_CODE,
                            Options = new ZXing.QrCode.QrCodeEncodingOptions
                            {
                                ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.L,
                                DisableECI = true,
                                GS1Format = sFormat.ToUpper() == "GS1 QRCODE"
                            }
                        }.Encode(data);
                        return "";
                    case "GS1-128":
                    case "CODE-128":
                        // Both Code 128 variants are tried without GS1 mode. GS1-128 content first
                        // goes through ReplaceSkb, so brackets and ';' are removed as in
                        // CreateCodeGS1_128.
                        new ZXing.BarcodeWriterGeneric
                        {
                            Format = BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions { GS1Format = false }
                        }.Encode(sFormat.ToUpper() == "GS1-128" ? ReplaceSkb(data) : data);
                        return "";
                    default:
                        return $"Неизвестный тип штрих-кода: {sFormat}";
                }
            }
            catch (Exception ex)
            {
                // Any exception from an encoder becomes a message with the format name and the
                // exception text, so encoder failures do not leave this method.
                return $"Штрих-код {sFormat}: {ex.Message}";
            }
        }

        /// <summary>
        /// Passes only when data has exactly count characters and all of them are digits; for
        /// example, "123" for EAN8 fails with the expected count and the received text in the
        /// message.
        /// </summary>
        private static string TestDigitCount(string sFormat, string data, int count)
        {
            if (data.Length == count && TestForDigits(data))
                return "";
            return $"Штрих-код {sFormat}: нужно {count} цифр, получено \"{data}\"";
        }

        /// <summary>
        /// Проверяет, являются ли входные данные кодом GS1-128
        /// </summary>
        /// <param name="sdata">входные данные</param>
        public static bool CheckForGS1(string sdata)
        {
            if (string.IsNullOrWhiteSpace(sdata))
                return false;
            string data = sdata.Trim();
            // Each match is an AI in brackets followed by everything up to the next '('. The input
            // counts as GS1 only when the matches cover every character: "(01)123(21)abc" gives
            // two 7-character matches totalling 14, its full length, while "x(01)1" leaves the 'x'
            // uncovered, 6 of 7.
            const string PatternGS1 = "\\(\\d{2,4}\\)[^\\(]*";
            var matches = Regex.Matches(data, PatternGS1, RegexOptions.Compiled);
            if (matches.Count == 0)
            {
                return false;
            }
            else
            {
                int len = 0;
                foreach (Match m in matches)
                {
                    len += m.Value.Length;
                }
                return (len == data.Length);
            }
        }
        /// <summary>
        /// Проверяет, являются ли входные данные кодом EAN13
        /// </summary>
        /// <param name="sdata">входные данные</param>
        /// <param name="isOnlyDigits">проверка на только цифры или еще есть коды последовательностей</param>
        public static bool CheckForEAN13(string sdata, bool isOnlyDigits)
        {
            // Digit mode accepts 12 or 13 digits. Marker mode accepts exactly 12 characters drawn
            // from the digits and the letters c, b, w, r, d, p, g and t.
            const string PatternEAN13 = "^\\d{12}\\d?$";
            const string PatternEAN13R = "^[0-9cbwrdpgt]{12}$";
            var matches = Regex.Matches(sdata, (isOnlyDigits) ? PatternEAN13 : PatternEAN13R, RegexOptions.Compiled);
            return (matches.Count > 0);
        }

        /// <summary>
        /// When isConvert is set, each '~' is doubled and each double quote becomes ~n034. The
        /// doubling must run first, or the '~' of every inserted ~n034 would be doubled too.
        /// </summary>
        private static string ConvertForPrint(string data, bool isConvert)
        {
            if (!isConvert)
            {
                return data;
            }
            return data.Replace("~", "~~").Replace("\"", "~n034");
        }
        /// <summary>
        /// Преобразование штрих-кода указанного типа в формат печати EAN13
        /// </summary>
        public static bool ConvertEAN13(ref string sformat, int r, int p, int d, int w, int c, string gtin, string gtin2, string EanOrder)
        {
            // Both GTINs may have at most 14 characters and are left-padded with zeros to 14, so a
            // 13-digit GTIN gains one leading '0'.
            if (gtin.Length > 14)
            {
                return false;
            }
            if (gtin.Length < 14)
            {
                gtin = gtin.PadLeft(14, '0');
            }
            if (gtin2.Length > 14)
            {
                return false;
            }
            if (gtin2.Length < 14)
            {
                gtin2 = gtin2.PadLeft(14, '0');
            }
            // The format must be exactly 12 characters of digits and marker letters; anything else
            // returns false without changes.
            var reg = new Regex("^[0-9cwrdpgte]{12}$");
            if (reg.Matches(sformat).Count > 0)
            {
                // A negative r, p, d, w or c, or an empty EanOrder, skips that marker. The results
                // are combined with &=, so every later replacement still runs after a failure and
                // false is returned at the end. Markers are filled in the order w, e, r, d, c, p.
                bool res = true;
                if (w >= 0)
                {
                    res = ReplaceMarkerEan13(ref sformat, 'w', w);
                }
                if (EanOrder != "")
                {
                    res &= ReplaceMarkerEan13(ref sformat, 'e', EanOrder);
                }
                if (r >= 0)
                {
                    res &= ReplaceMarkerEan13(ref sformat, 'r', r);
                }
                if (d >= 0)
                {
                    res &= ReplaceMarkerEan13(ref sformat, 'd', d);
                }
                if (c >= 0)
                {
                    res &= ReplaceMarkerEan13(ref sformat, 'c', c);
                }
                if (p >= 0)
                {
                    res &= ReplaceMarkerEan13(ref sformat, 'p', p);
                }
                // gtin and gtin2 were padded to 14 characters above, so this condition holds and
                // ReplaceMarker always runs.
                if (gtin != "" || gtin2 != "")
                {
                    res &= ReplaceMarker(ref sformat, gtin, gtin2, "");
                }
                if (!res)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Конвертация в формат печати ITF14
        /// </summary>
        /// <param name="sformat">строка для преобразования</param>
        /// <param name="gtin">GTIN производства</param>
        public static bool ConvertITF14(ref string sformat, string gtin)
        {
            // sformat must be a single character, which stays as the first character of the
            // result.
            if (sformat.Length != 1)
            {
                return false;
            }
            gtin = gtin.Trim(' ');
            // Leading zeros are stripped, and the GTIN is then made exactly 12 characters: shorter
            // values are left-padded and longer ones keep their first 12. "01234567890128" trims
            // to 13 characters and is cut to "123456789012", giving a 13-character result.
            gtin = gtin.TrimStart('0');
            if (gtin.Length < 12)
            {
                gtin = gtin.PadLeft(12, '0');
            }
            if (gtin.Length > 12)
            {
                gtin = gtin.Substring(0, 12);
            }
            sformat = sformat + gtin;
            return true;
        }

        /// <summary>
        /// Turns a 12-character EAN13 format into an expression string. An all-digit format is
        /// returned in quotes; otherwise trailing 'w' markers are removed and replaced by a
        /// FORMAT$(idta, ...) call whose mask has one '0' per removed character. Example:
        /// "123456789www" gives "\"123456789\" + FORMAT$(idta, \"000\")". Input that fails the
        /// length check or the digits-then-markers pattern returns "".
        /// </summary>
        public static string ConvertBarToFormatEAN13(string sformat)
        {
            if (sformat.Length != 12)
            {
                return "";
            }
            var reg = new Regex("^[0-9]*[r,p,d,c,w,g]*$");
            if (reg.Matches(sformat).Count > 0)
            {
                var reg0 = new Regex("^[0-9]*$");
                if (reg0.Matches(sformat).Count > 0)
                {
                    return $"\"{sformat}\"";
                }
                // convert
                var reg1 = new Regex("[w]*$");
                // The regex matches only at the end of the string, so only trailing 'w' characters
                // are removed.
                string incode = reg1.Replace(sformat, "");
                string skb_2854 = new string('0', 12 - incode.Length);
                return $"\"{incode}\" + FORMAT$(idta, \"{skb_2854}\")";
            }
            return "";
        }

        /// <summary>
        /// Определение размера кода в точках
        /// </summary>
        public static int getSizeDMatrix(string sData)
        {
            // Overload that treats the data as numeric.
            return getSizeDMatrix(sData, true);
        }
        /// <summary>
        /// Расчитывает оптимальный размер DataMatrix по длине входной строки
        /// </summary>
        /// <param name="sData">строка с данными</param>
        /// <param name="isNumeric">Только цифровые коды или смешанные</param>
        public static int getSizeDMatrix(string sData, bool isNumeric)
        {
            // Brackets are not counted, and one is added to the length before the lookup.
            // "(01)12345678901234" leaves 16 characters, so len01 is 17, which gives 16 in numeric
            // mode (the <= 24 step) and 18 in mixed mode (the <= 25 step).
            int len01 = sData.Replace("(", "").Replace(")", "").Length + 1;
            // Each branch walks ascending capacity limits and returns the first size whose limit
            // is not below len01. The numeric limits are larger than the mixed ones for the same
            // size.
            if (isNumeric)
            {
                // Сколько цифр может влезть
                if (len01 <= 6)
                {
                    return 10;
                }
                else if (len01 <= 10)
                {
                    return 12;
                }
                else if (len01 <= 16)
                {
                    return 14;
                }
                else if (len01 <= 24)
                {
                    return 16;
                }
                else if (len01 <= 36)
                {
                    return 18;
                }
                else if (len01 <= 44)
                {
                    return 20;
                }
                else if (len01 <= 60)
                {
                    return 22;
                }
                else if (len01 <= 72)
                {
                    return 24;
                }
                else if (len01 <= 88)
                {
                    return 26;
                }
                else if (len01 <= 124)
                {
                    return 32;
                }
                else if (len01 <= 172)
                {
                    return 36;
                }
                else if (len01 <= 228)
                {
                    return 40;
                }
                else if (len01 <= 288)
                {
                    return 44;
                }
                else if (len01 <= 348)
                {
                    return 48;
                }
                else if (len01 <= 408)
                {
                    return 52;
                }
                else if (len01 <= 560)
                {
                    return 64;
                }
                else if (len01 <= 736)
                {
                    return 72;
                }
                else if (len01 <= 912)
                {
                    return 80;
                }
                else if (len01 <= 1152)
                {
                    return 88;
                }
                else if (len01 <= 1392)
                {
                    return 96;
                }
                else if (len01 <= 1632)
                {
                    return 104;
                }
                else if (len01 <= 2100)
                {
                    return 120;
                }
                else if (len01 <= 2608)
                {
                    return 132;
                }
                else if (len01 <= 3116)
                {
                    return 144;
                }
                else
                {
                    // -1 means the data exceeds the largest size in this table, 144.
                    return -1;
                }
            }
            else
            {
                // Сколько букв может влезть
                if (len01 <= 3)
                {
                    return 10;
                }
                else if (len01 <= 6)
                {
                    return 12;
                }
                else if (len01 <= 10)
                {
                    return 14;
                }
                else if (len01 <= 16)
                {
                    return 16;
                }
                else if (len01 <= 25)
                {
                    return 18;
                }
                else if (len01 <= 31)
                {
                    return 20;
                }
                else if (len01 <= 43)
                {
                    return 22;
                }
                else if (len01 <= 52)
                {
                    return 24;
                }
                else if (len01 <= 64)
                {
                    return 26;
                }
                else if (len01 <= 91)
                {
                    return 32;
                }
                else if (len01 <= 127)
                {
                    return 36;
                }
                else if (len01 <= 169)
                {
                    return 40;
                }
                else if (len01 <= 214)
                {
                    return 44;
                }
                else if (len01 <= 259)
                {
                    return 48;
                }
                else if (len01 <= 304)
                {
                    return 52;
                }
                else if (len01 <= 418)
                {
                    return 64;
                }
                else if (len01 <= 550)
                {
                    return 72;
                }
                else if (len01 <= 682)
                {
                    return 80;
                }
                else if (len01 <= 862)
                {
                    return 88;
                }
                else if (len01 <= 1042)
                {
                    return 96;
                }
                else if (len01 <= 1222)
                {
                    return 104;
                }
                else if (len01 <= 1573)
                {
                    return 120;
                }
                else if (len01 <= 1954)
                {
                    return 132;
                }
                else if (len01 <= 2335)
                {
                    return 144;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Estimates where AI 93 starts in a batch of codes that carry no separator. For each code
        /// longer than 18 characters it finds the first "93" after index 18, counts how often each
        /// offset from 0 to 99 occurs, and returns the most frequent offset plus 18. Ties go to the
        /// smaller offset because only a strictly larger count replaces the best, and with no hits
        /// the result is 18. If most codes have "93" at index 31, the result is 31.
        /// </summary>
        public static int GetSizeOf21(List<DMatrixClass> codes)
        {
            List<int> lst = new List<int>();
            foreach (var code in codes)
            {
                if (code.Code.Length > 18)
                {
                    int pos = code.Code.Substring(18).IndexOf("93");
                    lst.Add(pos);
                }
            }
            int[] pos1 = new int[100];
            foreach (var l in lst)
            {
                // An offset of -1 (no "93" found) or an offset of 100 or more is not counted.
                if (l >= 0 && l < 100)
                {
                    pos1[l]++;
                }
            }
            int cnt = 0;
            int cnt_cnt = 0;
            for (int i = 0; i < 100; i++)
            {
                if (cnt < pos1[i])
                {
                    cnt = pos1[i];
                    cnt_cnt = i;
                }
            }
            // Adding 18 turns the offset back into an index in the full code, the form that
            // DecodeGS1(sdata, pos93) takes for inserting the separator.
            return cnt_cnt + 18;
        }

        /// <summary>
        /// Same estimate as the DMatrixClass overload, computed over plain code strings.
        /// </summary>
        public static int GetSizeOf21(List<string> codes)
        {
            List<int> lst = new List<int>();
            foreach (var code in codes)
            {
                if (code.Length > 18)
                {
                    int pos = code.Substring(18).IndexOf("93");
                    lst.Add(pos);
                }
            }
            int[] pos1 = new int[100];
            foreach (var l in lst)
            {
                if (l >= 0 && l < 100)
                {
                    pos1[l]++;
                }
            }
            int cnt = 0;
            int cnt_cnt = 0;
            for (int i = 0; i < 100; i++)
            {
                if (cnt < pos1[i])
                {
                    cnt = pos1[i];
                    cnt_cnt = i;
                }
            }
            return cnt_cnt + 18;
        }

        /// <summary>
        /// Декодирование GS1 DataMatrix кодов
        /// </summary>
        /// <param name="sdata">входная строка</param>
        /// <param name="pos93">позиция символа 29, если <0 - вывод 29 отсутсвует</param>
        /// <returns>объект кодированных данных</returns>
        public static GS1_Content DecodeGS1(string sdata, int pos93)
        {
            // The GS is inserted only when pos93 is above 0, lies inside the string and points at
            // a '9'; otherwise the string is decoded unchanged.
            if (pos93 <= 0 || sdata.Length <= pos93 || sdata[pos93] != '9')
            {
                return DecodeGS1(sdata);
            }
            else
            {
                // Example: with pos93 at 31, the "01" + GTIN + "21" + serial part is cut off
                // before index 31, so the serial ends where the "93" field begins.
                string sdata2 = sdata.Substring(0, pos93) + "\x1D" + sdata.Substring(pos93);
                return DecodeGS1(sdata2);
            }
        }

        /// <summary>
        /// Декодирование GS1 DataMatrix кодов
        /// </summary>
        /// <param name="sdata">входная строка</param>
        public static GS1_Content DecodeGS1(string sdata)
        {
            GS1_Content gs1 = new GS1_Content();
            // Each GS-separated group is parsed from left to right. Fixed-length fields (01 with
            // 14 digits, 11 and 17 with 6) consume only their length, and parsing continues in the
            // same group. Variable fields 21, 10, 37, 93 and 99 take the rest of the group, and an
            // unknown AI or a fixed field that is too short discards the rest of the group.
            string[] sl = sdata.Split(new char[] { '\x1D' });

            foreach (var s in sl)
            {
                string tmp = s;
                // Two or fewer remaining characters cannot hold an AI plus data and are ignored.
                while (tmp.Length > 2)
                {
                    string ai = tmp.Substring(0, 2);
                    switch (ai)
                    {
                        case "01":
                            if (tmp.Length < 16)
                            {
                                tmp = "";
                            }
                            else
                            {
                                // Example: "0112345678901231" + "21ABC" in one group sets the
                                // GTIN, leaves "21ABC" and then reads the serial "ABC".
                                gs1.s01_GTIN = tmp.Substring(2, 14);
                                tmp = tmp.Substring(16, tmp.Length - 16);
                            }
                            break;
                        case "21":
                            gs1.s21_SN = tmp.Substring(2, tmp.Length - 2);
                            tmp = "";
                            break;
                        case "10":
                            gs1.s10_Batch = tmp.Substring(2, tmp.Length - 2);
                            tmp = "";
                            break;
                        case "37":
                            gs1.s37_Qnt = tmp.Substring(2, tmp.Length - 2);
                            tmp = "";
                            break;
                        case "93":
                            gs1.s93_CriptoCode = tmp.Substring(2, tmp.Length - 2);
                            tmp = "";
                            break;
                        case "99":
                            gs1.s99_User = tmp.Substring(2, tmp.Length - 2);
                            tmp = "";
                            break;
                        case "11":
                            if (tmp.Length < 8)
                            {
                                tmp = "";
                            }
                            else
                            {
                                gs1.s11_ProdDay = tmp.Substring(2, 6);
                                tmp = tmp.Substring(8, tmp.Length - 8);
                            }
                            break;
                        case "17":
                            if (tmp.Length < 8)
                            {
                                tmp = "";
                            }
                            else
                            {
                                gs1.s17_LifeDay = tmp.Substring(2, 6);
                                tmp = tmp.Substring(8, tmp.Length - 8);
                            }
                            break;
                        // Only 3103 and 3102 set the weight; the loop skips 10 characters for
                        // either of them. Both branches take six digits, and 3102 gets a trailing
                        // '0' (grams), so "3102" + "001234" stores "0012340". Any other 31xx
                        // leaves the earlier weight text in place.
                        case "31":
                            if (tmp.Length < 10) { tmp = ""; }
                            else
                            {
                                if (tmp.Substring(2, 2) == "03")
                                {
                                    gs1.s3103_Wegth = tmp.Substring(4, 6);
                                }
                                else if (tmp.Substring(2, 2) == "02")
                                {
                                    gs1.s3103_Wegth = tmp.Substring(4, 6) + "0";
                                }
                                tmp = tmp.Substring(10, tmp.Length - 10);
                            }

                            // Weight is recomputed after every 31 field; when the stored weight
                            // text does not parse as an integer, Weight becomes -1.
                            int W;
                            if (int.TryParse(gs1.s3103_Wegth, out W))
                            {
                                gs1.Weight = W;
                            }
                            else
                            {
                                gs1.Weight = -1;
                            }
                            
                            break;
                        default:
                            tmp = "";
                            break;
                    }
                }
            }

            return gs1;
        }
    }
}
