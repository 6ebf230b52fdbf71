/*
 * Builds TSPL command streams for TSC label printers as bytes: a settings header, per-field
 * drawing commands for a label layout, or a single full-label bitmap. CreatePrinterSettings
 * produces the setup lines (reset, speed, density, direction, size, gap, code page).
 * CreatePrinterDataToPrint takes bytes the caller already has, adds CLS, then one or more commands
 * per enabled field, and ends with PRINT. Fields are placed by multiplying millimetre values by
 * the printer's PPM to get dots. Text is escaped by GetTSCFormatTextConvert, and images and some
 * barcodes are rasterised and embedded as raw BITMAP data.
 */
using skPoint = SkiaSharp.SKPoint;
using shildClass = lable_redo_v4.ShildClass;
using printClass = lable_redo_v4.PrinterClass;
using System.Text;
using System;
using SkiaSharp;
using ShildConverter;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Printers
{
    /// <summary>
    /// All members are static, so the class holds no state between calls; every result comes back
    /// through out or ref parameters and a bool success flag.
    /// </summary>
    class FileConvertTSC
    {
        /// <summary>
        /// Escapes every double quote for a TSPL string but leaves the text inside
        /// &lt;q&gt;…&lt;/q&gt; regions as it was, so those quotes stay raw.
        /// </summary>
        private static string GetTSCFormatTextConvert(string str)
        {
            // The pattern is greedy and '.' does not cross a newline, so on one line a match runs
            // from the first <q> to the last </q>.
            String strRegEx = "<q>.+</q>";
            System.Text.RegularExpressions.MatchCollection queid = System.Text.RegularExpressions.Regex.Matches(str, strRegEx);
            // The escaping is applied to the whole string first; the loop below then puts the
            // matched regions back from the unescaped original.
            var convstr = str.Replace("\"", "\\[\"]");
            if (queid.Count > 0)
            {
                // Matching again on the escaped string gives the same regions with their quotes
                // escaped, in the same order as the first match set.
                System.Text.RegularExpressions.MatchCollection quedata = System.Text.RegularExpressions.Regex.Matches(convstr, strRegEx);
                // Only the pairs present in both match sets are restored, so differing counts
                // cannot index past either collection.
                int MIN_MAX = Math.Min(queid.Count, quedata.Count);

                int i;
                for (i = 0; i < MIN_MAX; i++)
                {
                    // Each escaped region is swapped back for its original text; string.Replace
                    // also changes any other identical occurrence.
                    convstr = convstr.Replace(quedata[i].Value, queid[i].Value);
                }
            }
            return convstr;
        }

        /// <summary>
        /// Prints one copy; the body after BITMAP is only the bitmap, with no extra prefix beyond
        /// strData's bytes.
        /// </summary>
        public static bool CreatePrinterDataBmp(ShildBmpInfo shildBmp, string strData, out byte[] data)
        {
            return CreatePrinterDataBmp(shildBmp, strData, out data, 1);
        }
        /// <summary>
        /// The prefix string is encoded with Encoding.Default, not the UTF-8 used by
        /// CreatePrinterDataToPrint, and becomes the start of the output.
        /// </summary>
        public static bool CreatePrinterDataBmp(ShildBmpInfo shildBmp, string strData, out byte[] data, int numOfCopy)
        {
            data = Encoding.Default.GetBytes(strData);
            return CreatePrinterDataBmp(shildBmp, ref data, numOfCopy);
        }
        /// <summary>
        /// Replaces data with prefix + "BITMAP 0,0,w,h,0," + raw bitmap bytes + CRLF + PRINT n;
        /// data must be non-null, and on a false return it is left unchanged.
        /// </summary>
        public static bool CreatePrinterDataBmp(ShildBmpInfo shildBmp, ref byte[] data, int numOfCopy)
        {
            // Without bitmap bytes there is nothing to print, so the call fails before touching
            // data.
            if (shildBmp == null || shildBmp.data == null)
            {
                return false;
            }
            // The bitmap is always placed at the label origin in overwrite mode, with its width in
            // bytes and height in dot rows.
            string sfmt1 = string.Format("BITMAP 0,0,{0},{1},0,", shildBmp.WidthBytes, shildBmp.HeigthPixels);
            string sfmt2 = string.Format("\r\nPRINT {0}\r\n", numOfCopy);
            byte[] cmd1 = Encoding.Default.GetBytes(sfmt1);
            byte[] cmd2 = Encoding.Default.GetBytes(sfmt2);
            byte[] tmp = data.ToArray();
            // Sizes the buffer for all four parts; for example a 10-byte prefix, 20-byte header,
            // 100 bitmap bytes and 12-byte trailer give 142 bytes, with the bitmap starting at
            // offset 30 and the trailer at 130.
            data = new byte[tmp.Length + cmd1.Length + shildBmp.data.Length + cmd2.Length];
            int i;
            for (i = 0; i < tmp.Length; i++)
            {
                data[i] = tmp[i];
            }
            // Each later copy starts at the running sum of the lengths of the parts before it.
            i = tmp.Length;
            for (int k = 0; k < cmd1.Length; k++)
            {
                data[k + i] = cmd1[k];
            }
            i = tmp.Length + cmd1.Length;
            for (int k = 0; k < shildBmp.data.Length; k++)
            {
                data[k + i] = shildBmp.data[k];
            }
            i = tmp.Length + cmd1.Length + shildBmp.data.Length;
            for (int k = 0; k < cmd2.Length; k++)
            {
                data[k + i] = cmd2[k];
            }
            return true;
        }

		/// <summary>
		/// Treats DataMatrix fields as GS1 and prints one copy.
		/// </summary>
		public static bool CreatePrinterDataToPrint(lable_redo_v4.ShildClass shildr, lable_redo_v4.PrinterClass printer, byte[] indata, out byte[] outdata, List<Common.GFonts> gfonts)
		{
			return CreatePrinterDataToPrint(shildr, printer, indata, out outdata, true, gfonts);
		}
		/// <summary>
		/// Prints one copy with the GS1 choice given by the caller.
		/// </summary>
		public static bool CreatePrinterDataToPrint(lable_redo_v4.ShildClass shildr, lable_redo_v4.PrinterClass printer, byte[] indata, out byte[] outdata, bool isDataMatrixGS1, List<Common.GFonts> gfonts)
		{
			return CreatePrinterDataToPrint(shildr, printer, indata, out outdata, isDataMatrixGS1, 1, gfonts);
		}

		/// <summary>
		/// Walks shildr.Fields in list order and emits commands for every field with isUse &gt; 0;
		/// on any exception it logs, sets outdata to an empty array and returns false.
		/// </summary>
		public static bool CreatePrinterDataToPrint(lable_redo_v4.ShildClass shildr, lable_redo_v4.PrinterClass printer, byte[] indata, out byte[] outdata, bool isDataMatrixGS1, int numCopy, List<Common.GFonts> gfonts)
        {
            // PPM converts millimetres to dots; for example Xmm 10 with PPM 8 gives x = 80.
            int PPM = printer.PPM;
            string sfmt;
            string sFontName;
            // UTF-8 matches the CODEPAGE UTF-8 line written by CreatePrinterSettings.
            Encoding enc = Encoding.UTF8;

            try
            {
                // indata, such as the settings header, comes first so the printer is configured
                // before the label buffer is cleared.
                List<byte> prePrint = new List<byte>(indata);
                // CLS clears the image buffer so nothing from a previous label remains before the
                // fields are drawn.
                prePrint.AddRange(enc.GetBytes("CLS\r\n"));
                foreach (var fd in shildr.Fields)
                {
                    switch (fd.fType)
                    {
                        // Text fields go through quote handling so that <q>…</q> parts become raw
                        // quotes in the TSPL string.
                        case lable_redo_v4.FieldTypes.Text:
                            if (fd.isUse > 0)
                            {
                                // The font is addressed as an uppercased TrueType file name, for
                                // example "Arial" becomes "ARIAL.TTF".
                                sFontName = string.Format("{0}.TTF", fd.FontName).ToUpper();
                                string str = GetTSCFormatTextConvert(fd.Content);
                                // Text outside the tags is wrapped in quotes and each tag becomes
                                // a quote character.
                                str = "\"" + str.Replace("<q>", "\"").Replace("</q>", "\"") + "\"";
                                // Removing doubled quotes drops the empty pieces, so content that
                                // is only "<q>x</q>" becomes ""x"" and then just x, written
                                // unquoted.
                                str = str.Replace("\"\"", "");
                                // Argument order is x, y, font, rotation = Angle, x and y scale =
                                // FontSize, alignment 2 when sFormat mentions CENTER (otherwise
                                // 0), then the content.
                                sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6}, {4}", fd.Xmm * PPM, fd.Ymm * PPM, sFontName, fd.FontSize, str, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
                                prePrint.AddRange(enc.GetBytes(sfmt + "\r\n"));
                            }
                            break;
                        case lable_redo_v4.FieldTypes.Data:
                            if (fd.isUse > 0)
                            {
                                sFontName = string.Format("{0}.TTF", fd.FontName).ToUpper();
                                // Data fields send Content inside quotes without any escaping,
                                // unlike Text and Box.
                                sfmt = string.Format(@"TEXT {0},{1},""{2}"",{5},{3},{3},{6}, ""{4}""", fd.Xmm * PPM, fd.Ymm * PPM, sFontName, fd.FontSize, fd.Content, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
                                prePrint.AddRange(enc.GetBytes(sfmt + "\r\n"));
                            }
                            break;
                        case lable_redo_v4.FieldTypes.Box:
                            if (fd.isUse > 0)
                            {
                                // Line feeds become spaces and "<br>" becomes a carriage return,
                                // so the content splits only at "<br>" or existing CR characters,
                                // one TEXT command per piece.
                                string[] vs = fd.Content.Replace('\x0a', ' ').Replace("<br>", "\r").Split('\r');
                                for (int i = 0; i < vs.Length; i++)
                                {
                                    // Each line has its quotes escaped; <q> tags are not handled
                                    // here, unlike Text fields.
                                    var str = vs[i].Replace("\"", "\\[\"]");
                                    sFontName = string.Format("{0}.TTF", fd.FontName).ToUpper();
									switch (fd.Angle)
									{
                                        case 90:
											sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6}, ""{4}""", (int)((-0.35 * fd.FontSize * i + fd.Xmm) * PPM), fd.Ymm * PPM, sFontName, fd.FontSize, str, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
											break;
                                        case 180:
											sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6}, ""{4}""", fd.Xmm * PPM, (int)((-0.35 * fd.FontSize * i + fd.Ymm) * PPM), sFontName, fd.FontSize, str, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
											break;
										case 270:
											sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6}, ""{4}""", (int)((0.35 * fd.FontSize * i + fd.Xmm) * PPM), fd.Ymm * PPM, sFontName, fd.FontSize, str, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
											break;

										default:
											sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6}, ""{4}""", fd.Xmm * PPM, (int)((0.35 * fd.FontSize * i + fd.Ymm) * PPM), sFontName, fd.FontSize, str, fd.Angle, (fd.sFormat.ToUpper().Contains("CENTER")) ? 2 : 0);
											break;
									}
                                    prePrint.AddRange(enc.GetBytes(sfmt + "\r\n"));
                                }
                            }
                            break;
                        case lable_redo_v4.FieldTypes.BarCode:
                            // The font name is computed before the isUse test because several
                            // branches below reuse it for human-readable text.
                            sFontName = string.Format("{0}.TTF", fd.FontName).ToUpper();
                            if (fd.isUse > 0)
                            {
                                // All three EAN branches emit the same BARCODE form: sFormat as
                                // the type, height Hmm in dots, readable text on, rotation Angle,
                                // narrow and wide both FontSize.
                                if (fd.sFormat.ToUpper().Contains("EAN8"))
                                {
                                    sfmt = string.Format(@"BARCODE {0},{1},""{2}"",{3},1,{6},{4},{4},""{5}""" + "\r\n", fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, fd.Content, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                                else if (fd.sFormat.ToUpper().Contains("EAN13+5"))
                                {
                                    // EAN13+5 is tested before EAN13 because a format containing
                                    // "EAN13+5" also contains "EAN13".
                                    sfmt = string.Format(@"BARCODE {0},{1},""{2}"",{3},1,{6},{4},{4},""{5}""" + "\r\n", fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, fd.Content, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                                else if (fd.sFormat.ToUpper().Contains("EAN13"))
                                {
                                    sfmt = string.Format(@"BARCODE {0},{1},""{2}"",{3},1,{6},{4},{4},""{5}""" + "\r\n", fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, fd.Content, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                                else if (fd.sFormat.ToUpper().Contains("ITF14"))
                                {
                                    // A positive Wmm makes ITF14 a native printer barcode;
                                    // otherwise the else branch below renders it to a bitmap.
                                    if (fd.Wmm > 0)
                                    {
                                        // Readable text is off and the wide bar is twice the
                                        // narrow width, for example FontSize 2 gives narrow 2 and
                                        // wide 4.
                                        sfmt = string.Format(@"BARCODE {0},{1},""{2}"",{3},0,{7},{4},{5},""{6}""" + "\r\n",
                                            fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, (fd.FontSize * 2), fd.Content, fd.Angle);
                                        prePrint.AddRange(enc.GetBytes(sfmt));
                                        // Addin > 0 adds a separate TEXT line whose scale is
                                        // Addin, taking the place of the printer's built-in
                                        // readable text.
                                        if (fd.Addin > 0)
                                        {
                                            int restsize = fd.Addin;
                                            int cdx, cdy;
                                            // The gap is a dot offset along the text direction
                                            // equal to FREE_17's length times FontSize.
                                            int gap = BarCodes_EAN.FREE_17.Length * fd.FontSize;
                                            // The text sits Hmm mm past the bars, below at 0° or
                                            // rotated to match, and is shifted along by the gap;
                                            // the mm parts are cast and multiplied by PPM, while
                                            // the gap is added as dots.
                                            switch (fd.Angle)
                                            {
                                                case 90: cdx = (int)(fd.Xmm - fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM + gap; break;
                                                case 270: cdx = (int)(fd.Xmm + fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM - gap; break;
                                                case 180: cdx = (int)(fd.Xmm) * PPM - gap; cdy = (int)(fd.Ymm - fd.Hmm) * PPM; break;
                                                default: cdx = (int)(fd.Xmm) * PPM + gap; cdy = (int)(fd.Ymm + fd.Hmm) * PPM; break;
                                            }
                                            // ITF14_AddKC supplies the string to show; an empty
                                            // result means no text line is sent.
                                            BarCodes_EAN.ITF14_AddKC(fd.Content, out string strKC);
                                            if (strKC != "")
                                            {
                                                sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6},""{4}""" + "\r\n", cdx, cdy, sFontName, restsize, strKC,fd.Angle, 0);
                                                prePrint.AddRange(enc.GetBytes(sfmt));
                                            }
                                        }
                                    }
                                    else
                                    {
										// This branch draws ITF14 as a bitmap with text drawn by
										// SkiaSharp, using a font chosen from gfonts.
										Common.GFonts fnt = null;
										// The base text size is PPM × 34.57 / 96; for example PPM
										// 8 gives about 2.88, which is then multiplied by Addin.
										double dbSize = printer.PPM * 34.57 / 96;
                                        // Font files are compared by name without extension,
                                        // ignoring case; the loop does not stop early, so the last
                                        // match in gfonts wins.
                                        if (gfonts != null)
                                        {
                                            foreach (Common.GFonts item in gfonts)
                                            {
                                                if(System.IO.Path.GetFileNameWithoutExtension( item.FontName).ToUpper() == fd.FontName.ToUpper())
                                                {
                                                    fnt = item;
                                                }
                                            }
                                        }
                                        SKBitmap skBmp = null;
                                      
                                        // When no font matches, the paint stays null and GetITF14
                                        // receives no text paint.
                                        var PrePaint = fnt == null ? null : new SKPaint()
										{
											Color = SKColors.Black,
											TextSize = (float)(dbSize) * fd.Addin,
											Typeface = fnt.skTypeface,
											IsAntialias = true
										};
									// Bar height is Hmm converted to dots; the bitmap is used only
									// when GetITF14 returns true.
									if (BarCodes_EAN.GetITF14(fd.Content, fd.FontSize, fd.Hmm * printer.PPM,
                                            true, PrePaint, out skBmp, fd.isSelected, fd.Wmm == 0))
                                        {
                                            ShildConverter.ShildBmpInfo shInfo;
                                            DataConvert.GetByteDataFromBitmap(skBmp, fd.Angle, out shInfo);
                                            // The bitmap is sent only when its byte count equals
                                            // WidthBytes × HeigthPixels, so the BITMAP header
                                            // matches the payload exactly.
                                            if (shInfo != null && shInfo.data != null && shInfo.data.Length == shInfo.WidthBytes * shInfo.HeigthPixels)
                                            {
                                                int ax, ay;
												// Positions here are in millimetres: at 90° the
												// origin moves left by Hmm, at 180° left by the
												// bitmap width and up by Hmm, at 270° up by the
												// bitmap height.
												switch (fd.Angle)
                                                {
                                                    case 90: ax = fd.Xmm - fd.Hmm; ay = fd.Ymm; break;
                                                    // The width in mm is WidthBytes × 8 dots divided by
                                                    // PPM, for example 40 bytes at PPM 8 give 320 dots,
                                                    // which is 40 mm.
                                                    case 180: ax = fd.Xmm - (int)(shInfo.WidthBytes * 8.0 / printer.PPM); ay = fd.Ymm - fd.Hmm; break;
                                                    case 270: ax = fd.Xmm; ay = fd.Ymm - (int)((double)shInfo.HeigthPixels / printer.PPM); break;
                                                    default: ax = fd.Xmm; ay = fd.Ymm; break;
                                                }
												// Negative or zero positions are clamped to 0 before
												// conversion to dots, so the bitmap never starts
												// left of or above the label origin.
												sfmt = string.Format(@"BITMAP {0},{1},{2},{3},0,", ax > 0 ? ax * PPM : 0, ay > 0 ? ay * PPM : 0, shInfo.WidthBytes, shInfo.HeigthPixels);
                                                prePrint.AddRange(enc.GetBytes(sfmt));
                                                prePrint.AddRange(shInfo.data);
                                                sfmt = "\r\n";
                                                prePrint.AddRange(enc.GetBytes(sfmt));
                                            }
                                        }
                                    }
                                }
                                else if (fd.sFormat.ToUpper().Contains("GS1 DATAMATRIX"))
                                {
                                    // getSizeDMatrix picks the symbol size, written below as both
                                    // the row and the column count.
                                    int nSize = BarCodes.getSizeDMatrix(fd.Content);
                                    // With '~' as the escape character (c126), literal tildes are
                                    // doubled, quotes escaped, and each GS (0x1D) becomes "~]".
                                    var strContent = BarCodes.ReplaceSkb(fd.Content).Replace("~", "~~").Replace("\"", "\\[\"]").Replace("\x1d", "~]");
                                    // The GS1 form prefixes "~1" and uses the escaped content; the
                                    // other form sends raw Content with none of those
                                    // replacements.
                                    sfmt = isDataMatrixGS1 ?
                                        string.Format(@"DMATRIX  {0},{1},{2},{3},c126,x{4},r{7},{5},{5},""~1{6}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.Wmm * PPM, fd.Hmm * PPM, fd.FontSize, nSize, (strContent), fd.Angle) :
                                        string.Format(@"DMATRIX  {0},{1},{2},{3},c126,x{4},r{7},{5},{5},""{6}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.Wmm * PPM, fd.Hmm * PPM, fd.FontSize, nSize, (fd.Content), fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                                else if (fd.sFormat.ToUpper().Contains("QRCODE") || fd.sFormat.ToUpper().Contains("GS1 QRCODE"))
                                {
                                    // ";(" is turned into "(" before the length is counted, so the
                                    // B-mode length matches the bytes actually sent.
                                    var strContent = fd.Content.Replace(";(", "(");
                                    // The data gets a B prefix and a 4-digit length counted in
                                    // UTF-8 bytes, for example "ABC" becomes "B0003ABC".
                                    strContent = string.Format("B{0:0000}{1}", enc.GetByteCount(strContent), strContent);
                                    // Arguments are error correction L, cell width FontSize,
                                    // manual mode M, rotation Angle, model M2 and S1; any format
                                    // containing QRCODE lands here, including the GS1 one.
                                    sfmt = string.Format(@"QRCODE  {0},{1},L,{2},M,{4},M2,S1,""{3}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.FontSize, strContent, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                                else if (fd.sFormat.ToUpper().Contains("CODE-128"))
                                {
                                    // Code 128 is sent as type "128" with readable text off, wide
                                    // bars at twice FontSize and alignment 1 before the content.
                                    sfmt = string.Format(@"BARCODE {0},{1},""128"",{3},0,{7},{4},{5},1,""{6}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, (fd.FontSize * 2), fd.Content, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                    // The optional readable line shows Content unchanged at scale
                                    // Addin, placed Hmm mm past the bars; for example Xmm 10, Ymm
                                    // 5, Hmm 12, PPM 8 at 0° give 80,136.
                                    if (fd.Addin > 0)
                                    {
                                        int restsize = fd.Addin;
                                        int cdx, cdy;
                                        // Unlike ITF14 there is no gap offset, so the text starts
                                        // in line with the barcode origin on the other axis.
                                        switch (fd.Angle)
                                        {
                                            case 90: cdx = (int)(fd.Xmm - fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM; break;
                                            case 180: cdx = (int)(fd.Xmm) * PPM; cdy = (int)(fd.Ymm - fd.Hmm) * PPM; break;
                                            case 270: cdx = (int)(fd.Xmm + fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM; break;
                                            default: cdx = (int)(fd.Xmm) * PPM; cdy = (int)(fd.Ymm + fd.Hmm) * PPM; break;
                                        }
                                        sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6},""{4}""" + "\r\n", cdx, cdy, sFontName, restsize, fd.Content,fd.Angle, 0);
                                        prePrint.AddRange(enc.GetBytes(sfmt));
                                    }
                                }
                                else if (fd.sFormat.ToUpper().Contains("GS1-128"))
                                {
                                    // ReplaceSkb prepares the content for the EAN128 type; the
                                    // readable line instead uses Content with only ";(" turned
                                    // into "(".
                                    var strContent = BarCodes.ReplaceSkb(fd.Content);
                                    sfmt = string.Format(@"BARCODE {0},{1},""EAN128"",{3},0,{7},{4},{5},1,""{6}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, (fd.FontSize * 2), strContent, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                    if (fd.Addin > 0)
                                    {
                                        int restsize = fd.Addin;
                                        int cdx, cdy;
                                        switch (fd.Angle)
                                        {
                                            case 90: cdx = (int)(fd.Xmm - fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM; break;
                                            case 180: cdx = (int)(fd.Xmm) * PPM; cdy = (int)(fd.Ymm - fd.Hmm) * PPM; break;
                                            case 270: cdx = (int)(fd.Xmm + fd.Hmm) * PPM; cdy = (int)(fd.Ymm) * PPM; break;
                                            default: cdx = (int)(fd.Xmm) * PPM; cdy = (int)(fd.Ymm + fd.Hmm) * PPM; break;
                                        }
                                        // The human-readable text keeps the parentheses and shows
                                        // ";(" as "(".
                                        sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6},""{4}""" + "\r\n", cdx, cdy, sFontName, restsize, fd.Content.Replace(";(", "("),fd.Angle, 0);
                                        prePrint.AddRange(enc.GetBytes(sfmt));
                                    }
                                }
                                else if (fd.sFormat.ToUpper().Contains("SSCC"))
                                {
                                    // SSCC is encoded as EAN128 with the "00" application
                                    // identifier prefixed to the content.
                                    string strContent = "00" + fd.Content;
                                    sfmt = string.Format(@"BARCODE {0},{1},""EAN128"",{3},0,{7},{4},{5},1,""{6}""" + "\r\n",
                                        fd.Xmm * PPM, fd.Ymm * PPM, fd.sFormat, fd.Hmm * PPM, fd.FontSize, (fd.FontSize * 2), strContent, fd.Angle);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                    if (fd.Addin > 0)
                                    {
                                        int restsize = fd.Addin;
                                        int cdx, cdy;
                                        switch (fd.Angle)
                                        {
                                            case 90: cdx = (int)(fd.Xmm - fd.Hmm) * PPM; cdy = fd.Ymm * PPM; break;
                                            case 180: cdx = fd.Xmm * PPM; cdy = (int)(fd.Ymm - fd.Hmm) * PPM; break;
                                            case 270: cdx = (int)(fd.Xmm + fd.Hmm) * PPM; cdy = fd.Ymm * PPM; break;
                                            default: cdx = fd.Xmm * PPM; cdy = (int)(fd.Ymm + fd.Hmm) * PPM; break;
                                        }
                                        // The readable line shows the identifier in parentheses,
                                        // so content 123 prints as "(00)123" while the barcode
                                        // carries "00123".
                                        sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6},""{4}""" + "\r\n", cdx, cdy, sFontName, restsize, "(00)" + fd.Content,fd.Angle, 0);
                                        prePrint.AddRange(enc.GetBytes(sfmt));
                                    }
                                }
                                else if (fd.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                {
                                    // ";(" becomes "#(" and then all parentheses are dropped, for
                                    // example "(01)12;(10)AB" becomes "0112#10AB".
                                    string strContent = fd.Content.Replace(";(", "#(").Replace("(", "").Replace(")", "");

                                    // RSS argument order is rotation Angle, pixel multiplier
                                    // FontSize, separator height 1, and segment width Hmm × 2.
                                    sfmt = string.Format(@"RSS {0},{1}, ""RSSEXP"",{4},{2},1,{5},""{3}""" + "\r\n",
                                            fd.Xmm * PPM, fd.Ymm * PPM, fd.FontSize, strContent, fd.Angle, fd.Hmm * 2);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                    if (fd.Addin > 0)
                                    {
                                        // The encoder gets the content with identifiers in
                                        // brackets, for example "[01]12[10]AB", and the same
                                        // segment width as the printed symbol.
                                        var strContent2 = fd.Content.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                                        DatabarEncoder databarEncoder
                                        = new DatabarEncoder(Symbology.DatabarExpandedStacked, strContent2, string.Empty, CompositeMode.CCA,fd.Hmm*2);
                                        // Summing the row heights of every encoded symbol gives
                                        // the stacked symbol height in modules.
                                        Collection<SymbolData> symbols = databarEncoder.EncodeData();
                                        float dbShld=0;
                                        foreach(SymbolData item in symbols )
                                        {
                                            dbShld+=item.RowHeight;
                                        }

                                        // Multiplying by the pixel multiplier gives dots, for
                                        // example 40 module rows at FontSize 3 give 120 dots, and
                                        // the text is placed that far past the symbol origin.
                                        int dbHeight =(int)(dbShld* fd.FontSize);
                                        int restsize = fd.Addin;
                                        int cdx, cdy;
                                        // dbHeight is already in dots, so it is added after the
                                        // mm-to-dot conversion of Xmm and Ymm.
                                        switch (fd.Angle)
                                        {
                                            case 90: cdx = fd.Xmm * PPM - dbHeight; cdy = fd.Ymm * PPM; break;
                                            case 180: cdx = fd.Xmm * PPM; cdy = fd.Ymm * PPM - dbHeight; break;
                                            case 270: cdx = fd.Xmm * PPM + dbHeight; cdy = fd.Ymm * PPM; break;
                                            default: cdx = fd.Xmm * PPM; cdy = fd.Ymm * PPM + dbHeight; break;
                                        }
                                        sfmt = string.Format(@"TEXT {0},{1}, ""{2}"",{5},{3},{3},{6},""{4}""" + "\r\n", cdx, cdy, sFontName, restsize, fd.Content.Replace(";(", "("), fd.Angle,0);
                                        prePrint.AddRange(enc.GetBytes(sfmt));
                                    }
                                }
                            }
                            break;
                        case lable_redo_v4.FieldTypes.Image:
                            // Fields without an image are skipped silently even when enabled.
                            if (fd.isUse > 0 && fd.image != null)
                            {
                                // The image is converted to a monochrome byte array scaled to Wmm
                                // × Hmm converted to dots and rotated by Angle.
                                ShildBmpInfo sInfo = ShildConverter.ShildConverter_Class.GetByteArrayFromBitmap(fd.image, fd.Wmm * printer.PPM,
                                    fd.Hmm * printer.PPM, fd.Angle, true);
                                if (sInfo != null && sInfo.data != null)
                                {
                                    // The BITMAP header must match the width in bytes and the
                                    // height in rows of the array that follows it directly.
                                    sfmt = string.Format(@"BITMAP {0},{1},{2},{3},0,", fd.Xmm * PPM, fd.Ymm * PPM, sInfo.WidthBytes, sInfo.HeigthPixels);
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                    prePrint.AddRange(sInfo.data);
                                    sfmt = "\r\n";
                                    prePrint.AddRange(enc.GetBytes(sfmt));
                                }
                            }
                            break;
                        case lable_redo_v4.FieldTypes.Graph:
                            if (fd.isUse > 0)
                            {
                                // BOX takes two corners in dots and line thickness FontSize; for
                                // 90° and 270° width and height swap axes, and for 90° and 180°
                                // the origin is the far corner.
                                switch (fd.Angle)
                                {
                                    case 90: sfmt = string.Format("BOX {0},{1},{2},{3},{4},0", (fd.Xmm - fd.Hmm) * PPM, fd.Ymm * PPM, fd.Xmm * PPM, (fd.Ymm + fd.Wmm) * PPM, fd.FontSize); break;
                                    case 180: sfmt = string.Format("BOX {0},{1},{2},{3},{4},0", (fd.Xmm - fd.Wmm) * PPM, (fd.Ymm - fd.Hmm) * PPM, fd.Xmm * PPM, fd.Ymm * PPM, fd.FontSize); break;
                                    case 270: sfmt = string.Format("BOX {0},{1},{2},{3},{4},0", fd.Xmm * PPM, (fd.Ymm - fd.Wmm) * PPM, (fd.Xmm + fd.Hmm) * PPM, fd.Ymm * PPM, fd.FontSize); break;
                                    // For example Xmm 10, Ymm 20, Wmm 30, Hmm 5 at PPM 8 give BOX
                                    // 80,160,320,200.
                                    default: sfmt = string.Format("BOX {0},{1},{2},{3},{4},0", fd.Xmm * PPM, fd.Ymm * PPM, (fd.Xmm + fd.Wmm) * PPM, (fd.Ymm + fd.Hmm) * PPM, fd.FontSize);break;
                                }
                                prePrint.AddRange(enc.GetBytes(sfmt + "\r\n"));
                            }
                            break;
                    }
                }
                // PRINT is added after every field so the whole buffer is printed numCopy times.
                prePrint.AddRange(enc.GetBytes(string.Format("PRINT {0}\r\n",numCopy)));
                outdata = prePrint.ToArray();
                return true;
            }
            catch (Exception e)
            {
                // Only the message is logged; the command bytes built so far are discarded.
                Common.Logging.LogCatch(e.Message, "TSC:CreatePrinterDataToPrint");
            }
            // An empty array rather than null lets callers read outdata's length without a null
            // check.
            outdata = new byte[0];
            return false;
        }
        /// <summary>
        /// Joins the lines from the array overload, each ending in CRLF; the reset line already has
        /// its own CRLF, so it is followed by an empty line.
        /// </summary>
        public static bool CreatePrinterSettings(shildClass shild, printClass printer, bool isReset, out string toPrint)
        {
            toPrint = "";
            string[] toPrints;
            if (CreatePrinterSettings(shild, printer, isReset, out toPrints))
            {
                foreach (string str in toPrints)
                {
                    // Repeated string concatenation is used here; the list holds at most eight
                    // lines.
                    toPrint += string.Format("{0}\r\n", str);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the setup commands in a fixed order: optional reset, CLS, SPEED and DENSITY when
        /// nonzero, DIRECTION, SIZE, GAP and CODEPAGE.
        /// </summary>
        public static bool CreatePrinterSettings(shildClass shild, printClass printer, bool isReset, out string[] toPrint)
        {
            string pFormat;
            List<string> lstPrint = new List<string>();
            try
            {
                // The reset sequence is sent only on request and always comes first.
                if(isReset)
                {
                    lstPrint.Add("\x1b!.\r\n");
                }

                lstPrint.Add("CLS");
                // Zero speed or density means the command is left out and the printer's current
                // setting is kept.
                if (printer.Speed != 0)
                {
                    pFormat = string.Format(@"SPEED {0}", printer.Speed);
                    lstPrint.Add(pFormat);
                }
                if (printer.Density != 0)
                {
                    pFormat = string.Format(@"DENSITY {0}", printer.Density);
                    lstPrint.Add(pFormat);
                }
                // Any nonzero Direction is sent as 1, so only the values 0 and 1 are written.
                pFormat = string.Format(@"DIRECTION {0}", printer.Direction != 0 ? 1 : 0);
                lstPrint.Add(pFormat);
                // Label size and gap are written in millimetres, with a gap offset of 0.
                pFormat = string.Format(@"SIZE {0} mm, {1} mm", shild.shildWidth, shild.shildHeight);
                lstPrint.Add(pFormat);
                pFormat = string.Format(@"GAP {0} mm, {1} mm", shild.shildGap, 0);
                lstPrint.Add(pFormat);
                // UTF-8 is set because CreatePrinterDataToPrint encodes its commands as UTF-8.
                pFormat = @"CODEPAGE UTF-8";
                lstPrint.Add(pFormat);

                toPrint = new string[lstPrint.Count];
                for (int i = 0; i < lstPrint.Count; i++)
                {
                    toPrint[i] = lstPrint[i];
                }

                return true;
            }
            catch
            {
                // On failure the caller gets one empty string instead of null.
                toPrint = new string[] { string.Empty };
                return false;
            }
        }

        /// <summary>
        /// Turns one date/time letter in data into a composite format placeholder, meant for
        /// string.Format(data, year, month, day, hour, minute, second); other letters return false
        /// and leave data unchanged.
        /// </summary>
        private static bool ReplacePartForPrint(char Key, ref string data)
        {
            string my;
            switch (Key)
            {
                case 'Y': my = "{0}"; break;
                case 'M': my = "{1:00}"; break;
                case 'D': my = "{2:00}"; break;

                case 'h': my = "{3}"; break;
                case 'm': my = "{4:00}"; break;
                case 's': my = "{5:00}"; break;

                default: return false;
            }
            // Every occurrence of the letter is replaced; for example "h:m" after 'h' and 'm'
            // becomes "{3}:{4:00}", which formats hour 9 and minute 5 as "9:05".
            data = data.Replace(Key.ToString(), my);
            return true;
        }

        /// <summary>
        /// Same letter mapping without zero padding; with isPrinterTime the placeholder is wrapped
        /// so the value is spliced into a quoted TSPL string as a concatenated expression.
        /// </summary>
        private static bool ReplacePartForPrint(char Key, ref string data, bool isPrinterTime)
        {
            string my;
            switch (Key)
            {
                case 'Y': my = "{0}"; break;
                case 'M': my = "{1}"; break;
                case 'D': my = "{2}"; break;

                case 'h': my = "{3}"; break;
                case 'm': my = "{4}"; break;
                case 's': my = "{5}"; break;

                default: return false;
            }
            // For example 'h' gives "\"+{3}+\"", so a quoted "h" becomes "" + value + "".
            if (isPrinterTime)
            {
                my = "\"+" + my + "+\"";
            }

            // A one-character class such as "[m]" matches only that letter, case-sensitively, so
            // 'm' and 'M' stay separate.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", Key));
            data = regex.Replace(data, my);
            return true;
        }
    }
}
