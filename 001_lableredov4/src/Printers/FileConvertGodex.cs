/*
 * Turns a label layout and printer settings into printer command streams. CreatePrinterSettings
 * builds a text header: an optional buffer clear, then label size, density, speed, copy count and
 * fixed setup lines, ending with ^L. CreatePrinterDataBmp appends a whole bitmap as G rows.
 * CreatePrinterDataToPrint walks the label's fields and appends one command per text line,
 * rectangle, barcode, caption or image, then closes with an E line. Each byte builder copies the
 * bytes it is given first and appends after them, so one output can feed the next call; millimetre
 * positions become printer units by multiplying by the printer's PPM.
 */
using ShildConverter;
using System;
using static ShildConverter.BarCodes_EAN;
using System.Linq;
using lable_redo_v4;
using System.Collections.Generic;

namespace Printers
{

    /// <summary>
    /// Only static methods with no fields, so no state is shared between calls. The caller joins
    /// the header and body outputs itself.
    /// </summary>
    internal class FileConvertGodex
    {
        /// <summary>
        /// Shortcut for a full header with one copy. It forwards with isFullSettings true and
        /// numCopy 1.
        /// </summary>
        public static bool CreatePrinterSettings(ShildClass shild, PrinterClass printer, bool isReset, out string toPrint)
        {
            return CreatePrinterSettings(shild, printer, out toPrint,  isReset, true,1);
        }
        /// <summary>
        /// Same as the shortcut above but with a caller-chosen copy count, still building the full
        /// header.
        /// </summary>
        public static bool CreatePrinterSettings(ShildClass shild, PrinterClass printer, bool isReset, out string toPrint, int numCopy)
        {
            return CreatePrinterSettings(shild, printer, out toPrint, isReset, true, numCopy);
        }
        /// <summary>
        /// In this overload the out parameter is third, before isReset, unlike in the two
        /// shortcuts. The result depends only on the two flags: with both false the string is
        /// empty. Nothing is validated, so zero or negative label sizes are written as they are.
        /// </summary>
        public static bool CreatePrinterSettings(ShildClass shild, PrinterClass printer,  out string toPrint,bool isReset, bool isFullSettings, int numCopy)
        {
            // The out string must be assigned before any append. Starting from empty lets the two
            // blocks below be added independently of each other.
            toPrint = "";
            if (isReset)
            {
                // The buffer clear comes first, so it reaches the printer before any setting in
                // the same stream.
                toPrint += "~S,BUFCLR\r\n";
            }


            if (isFullSettings)
            {
                // Label height and gap are taken straight from the layout: height 40 and gap 3
                // give "^Q40,3".
                toPrint += string.Format("^Q{0},{1}\r\n", shild.shildHeight, shild.shildGap);
                // The label width is sent unconverted, like the height and gap.
                toPrint += string.Format("^W{0}\r\n", shild.shildWidth);
                // The density and speed lines are left out when the value is zero or negative, so
                // the printer keeps whatever it already has.
                if (printer.Density > 0)
                {
                    // The 00 format pads to two digits: density 8 becomes "^H08", while 12 stays
                    // "^H12".
                    toPrint += string.Format("^H{0:00}\r\n", printer.Density);
                }
                if (printer.Speed > 0)
                {
                    toPrint += string.Format("^S{0}\r\n", printer.Speed);
                }
                // The copy count goes out unchecked. The shortcuts send 1, and zero or negative
                // values are written as given.
                toPrint += string.Format("^P{0}\r\n", numCopy);
                toPrint += "^C1\r\n";
  
                // These setup lines are the same on every call; none of their values come from the
                // label or the printer.
                toPrint += "^XSETBAR,ADDWHITE,0\r\n";
                toPrint += "^XSET,CODEPAGE,16\r\n";
                toPrint += "^XSET,UNICODE,2\r\n";
                // ^L is always the last header line. Field commands built by
                // CreatePrinterDataToPrint follow after it when this header's bytes are passed in
                // as their input.
                toPrint += "^L\r\n";
            }

            // There is no failure path, so the result is always true.
            return true;
        }

        /// <summary>
        /// Convenience overload that encodes the text prefix with Encoding.Default and forwards it
        /// as the starting bytes.
        /// </summary>
        public static bool CreatePrinterDataBmp(ShildBmpInfo shildBmp, string strData, out byte[] data)
        {
            data = System.Text.Encoding.Default.GetBytes(strData);
            // The same variable is passed in and out. The callee holds its own reference to the
            // prefix array, so the prefix is still read correctly; on failure the caller's data
            // ends up null.
            return CreatePrinterDataBmp(shildBmp, data, out data);
        }
        /// <summary>
        /// Appends a raw monochrome bitmap block after initdata. It returns false with outData null
        /// when the bitmap or its data is missing. initdata must not be null, and data must hold at
        /// least WidthBytes * HeigthPixels bytes, or the index below throws; nothing here catches
        /// that.
        /// </summary>
        public static bool CreatePrinterDataBmp(ShildBmpInfo shildBmp, byte[] initdata, out byte[] outData)
        {
            if (shildBmp == null || shildBmp.data==null)
            {
                outData = null;
                return false;
            }

            string startRawImage = String.Format("~G\r\n", shildBmp.WidthBytes, shildBmp.HeigthPixels);
            // The block closes with a line break and an E line.
            string endRawImage = "\r\nE\r\n";
            byte[] byteStart = System.Text.Encoding.Default.GetBytes(startRawImage);
            byte[] byteEnd = System.Text.Encoding.Default.GetBytes(endRawImage);

            // ToArray copies initdata, so the caller's array is left untouched and the output
            // always starts with exactly those bytes.
            byte[] totalInNow = initdata.ToArray();
            // Bytes are collected in a list because the output grows row by row; the list becomes
            // the result array at the end.
            List<byte> lbCached = new List<byte>();

            outData = new byte[totalInNow.Length + byteStart.Length + shildBmp.data.Length + byteEnd.Length];
            for (int i = 0; i < totalInNow.Length; i++)
            {
                lbCached.Add(totalInNow[i]);
            }

            // The image-start line comes right after the prefix and before the first pixel row.
            for (int i = 0; i < byteStart.Length; i++)
            {
                lbCached.Add(byteStart[i]);
            }
            // Each pixel row becomes one line: 'G', a width byte, the row's bytes, then CR LF. A
            // 2-byte-wide, 3-row image gives three lines of 5 bytes each.
            for (int i = 0; i < shildBmp.HeigthPixels; i++)
            {

                lbCached.Add((byte)'G');
                // The width is written as one raw byte, so only its low 8 bits survive: 300 would
                // go out as 44. Widths up to 255 bytes fit.
                lbCached.Add((byte)shildBmp.WidthBytes);
                for (int j = 0; j < shildBmp.WidthBytes; j++)
                {
                    // data is read row-major, so byte j of row i sits at j + i * WidthBytes; in a
                    // 4-byte-wide image, row 2 byte 1 is index 9. Each byte is bit-inverted, 0x0F
                    // becoming 0xF0, so the printer receives the opposite polarity from the source
                    // array.
                    byte outByte = (byte)~shildBmp.data[j + i * shildBmp.WidthBytes];
                    lbCached.Add(outByte);
                }
                // The CR LF ending each row is raw bytes, not encoded text.
                lbCached.Add((byte)'\r');
                lbCached.Add((byte)'\n');
            }
            for (int i = 0; i < byteEnd.Length; i++)
            {
                lbCached.Add(byteEnd[i]);
            }
            outData = lbCached.ToArray();

            // Success means only that a bitmap with data was present; nothing about the printer is
            // checked.
            return true;

        }
        /// <summary>
        /// Shortcut that passes isDataMatrixGS1 as true.
        /// </summary>
        public static bool CreatePrinterDataToPrint(ShildClass shildr, PrinterClass printer, byte[] inData, out byte[] outdata) 
        {
            return CreatePrinterDataToPrint(shildr, printer, inData, out outdata, true);
        }

        /// <summary>
        /// Appends one or more commands per used field to indata, then "E\r\n", and returns true.
        /// Fields are written in the order of shildr.Fields, and positions are Xmm/Ymm times PPM:
        /// 10 mm at PPM 8 gives 80. Any exception inside the try, such as a null Content or sFormat
        /// on a used field, throws away everything built so far. The call then yields an empty
        /// array and false.
        /// </summary>
        public static bool CreatePrinterDataToPrint(ShildClass shildr, PrinterClass printer, byte[] indata, out byte[] outdata, bool isDataMatrixGS1)
        {
            int PPM = printer.PPM;
            // Barcode lines, captions and image headers use UTF-8, as do Text/Data lines. Box
            // lines, rectangles and the final E line use Encoding.Default, so non-ASCII box text
            // depends on the platform's default code page.
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            try
            {

                string dataTex = "";
                // The list starts as a copy of indata, so the incoming bytes lead the output
                // unchanged. A null indata throws here, inside the try, and ends in false with an
                // empty array.
                List<byte> dataByte = new List<byte>(indata);

                // Every case in the switch below writes nothing unless isUse is above zero. Field
                // types not listed produce no output.
                foreach (FieldClass field in shildr.Fields)
                {

                    // Rotation code shared by the text, box and barcode commands: 90 maps to 1,
                    // 180 to 2, 270 to 3. Every other angle, including 45 or -90, falls back to 0.
                    int Direction;
                    switch (field.Angle)
                    {
                        case 90:
                            Direction = 1;
                            break;
                        case 180:
                            Direction = 2;
                            break;
                        case 270:
                            Direction = 3;
                            break;

                        default:
                            Direction = 0;
                            break;
                    }


                    switch (field.fType)
                    {
                        case FieldTypes.Text:
                        case FieldTypes.Data:
                            // Text and Data fields produce the same single AT line, with the
                            // content as given.
                            if (field.isUse > 0)
                            {
                                // Glyph size in printer units from FontSize: FontSize 14 at PPM 8
                                // gives 14*8*10/28 = 40. Integer division drops the remainder, so
                                // FontSize 10 at PPM 8 gives 28 rather than 28.57.
                                int writeLen = field.FontSize * printer.PPM * 10 / 28;
                                // Both size slots receive writeLen. After the rotation digit comes
                                // P2 when sFormat contains CENTER in any case, and P1 otherwise.
                                // Quotes in the content are not rewritten here, unlike in box
                                // lines.
                                dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                            field.GogexFont,
                                                                            field.Xmm * PPM,
                                                                            field.Ymm * PPM,
                                                                            writeLen,
                                                                            writeLen,
                                                                            Direction,
                                                                            field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                            field.Content
                                                                            );
                                dataByte.AddRange(System.Text.Encoding.UTF8.GetBytes(dataTex));
                            }
                            break;

                        case FieldTypes.Box:
                            if (field.isUse > 0)
                            {
                                int writeLen = field.FontSize * printer.PPM * 10 / 28;
                                // Splits the box text into lines. Newlines become spaces, and only
                                // "<br>" starts a new line: "A<br>B" gives "A" and "B". "A\r\nB"
                                // gives "A" and " B", because the \r splits and the \n has already
                                // turned into a space. Empty content gives one empty line, which
                                // is still sent.
                                string[] boxLines = field.Content.Replace('\n', ' ').Replace("<br>", "\r").Split('\r');


                                for (int orderLineInBox = 0; orderLineInBox < boxLines.Length; orderLineInBox++)
                                {
                                    // Double quotes in each line are rewritten to the \["] form
                                    // before formatting; all other characters pass through
                                    // unchanged.
                                    string strLine = boxLines[orderLineInBox].Replace("\"", "\\[\"]");


                                    switch (field.Angle)
                                    {
                                        case 90:
                                            // The (int) cast drops the fraction after multiplying
                                            // by PPM, so 95.6 becomes 95 and -3.2 becomes -3.
                                            dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                  field.GogexFont,
                                                                                  (int)((-0.35 * field.FontSize * orderLineInBox + field.Xmm) * PPM),
                                                                                  (field.Ymm) * PPM,
                                                                                  writeLen,
                                                                                  writeLen,
                                                                                  Direction,
                                                                                  field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                  strLine
                                                                                  );
                                            break;
                                        case 180:

                                            dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                  field.GogexFont,
                                                                                  field.Xmm * PPM,
                                                                                  (int)((-0.35 * field.FontSize * orderLineInBox + field.Ymm) * PPM),
                                                                                  writeLen,
                                                                                  writeLen,
                                                                                  Direction,
                                                                                  field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                  strLine
                                                                                  );
                                            break;
                                        case 270:
                                            dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                  field.GogexFont,
                                                                                  (int)((0.35 * field.FontSize * orderLineInBox + field.Xmm) * PPM),
                                                                                  (field.Ymm) * PPM,
                                                                                  writeLen,
                                                                                  writeLen,
                                                                                  Direction,
                                                                                  field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                  strLine
                                                                                  );
                                            break;
                                        default:
                                            dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                  field.GogexFont,
                                                                                  field.Xmm * PPM,
                                                                                  (int)((0.35 * field.FontSize * orderLineInBox + field.Ymm) * PPM),
                                                                                  writeLen,
                                                                                  writeLen,
                                                                                  Direction,
                                                                                  field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                  strLine
                                                                                  );
                                            break;

                                    }
                                    // Each line is appended as soon as it is formatted, so the
                                    // lines reach the stream in split order.
                                    dataByte.AddRange(System.Text.Encoding.Default.GetBytes(dataTex));
                                }
                            }
                            break;
                        case FieldTypes.Graph:
                            if (field.isUse > 0)
                            {
                                // The rectangle is sent as two corners, built from the anchor
                                // Xmm/Ymm and the size Wmm by Hmm; at 90 and 270 the width and
                                // height swap axes. FontSize fills both trailing slots. With Xmm
                                // 10, Ymm 5, Wmm 20, Hmm 8 and PPM 8, the default case sends
                                // R80,40,240,104.
                                switch (field.Angle)
                                {

                                    case 90:
                                        // At 90 the box runs back along X by Hmm and forward along
                                        // Y by Wmm: the same numbers give R16,40,80,200.
                                        dataTex = string.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                                                        (field.Xmm - field.Hmm) * PPM,
                                                                                        field.Ymm * PPM,
                                                                                        field.Xmm * PPM,
                                                                                        (field.Ymm + field.Wmm) * PPM,
                                                                                        field.FontSize);
                                        break;
                                    case 180:
                                        // At 180 the anchor is the far corner and the box spans
                                        // back by both sizes: R-80,-24,80,40 for the same numbers.
                                        // Negative coordinates are sent as they are.
                                        dataTex = string.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                                                        (field.Xmm - field.Wmm) * PPM,
                                                                                        (field.Ymm - field.Hmm) * PPM,
                                                                                        field.Xmm * PPM,
                                                                                        field.Ymm * PPM,
                                                                                        field.FontSize);
                                        break;
                                    case 270:
                                        // At 270 the box runs back along Y by Wmm and forward
                                        // along X by Hmm, giving R80,-120,144,40 for the same
                                        // numbers.
                                        dataTex = string.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                                                        field.Xmm * PPM,
                                                                                        (field.Ymm - field.Wmm) * PPM,
                                                                                        (field.Xmm + field.Hmm) * PPM,
                                                                                        field.Ymm * PPM,
                                                                                        field.FontSize);
                                        break;

                                    default:
                                        dataTex = string.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                                                        field.Xmm * PPM,
                                                                                        field.Ymm * PPM,
                                                                                        (field.Xmm + field.Wmm) * PPM,
                                                                                        (field.Ymm + field.Hmm) * PPM,
                                                                                        field.FontSize);
                                        break;
                                }

                                // Rectangles go out with Encoding.Default; they contain only
                                // digits, letters and commas.
                                dataByte.AddRange(System.Text.Encoding.Default.GetBytes(dataTex));
                            }
                            break;

                        case FieldTypes.BarCode:
                            if (field.isUse > 0)
                            {

                                // content_AI is filled only in the ITF14 caption branch.
                                string content_AI;
                                // The barcode kind is found by substring tests on the upper-cased
                                // sFormat, and the first match wins. EAN13+5 must be tested before
                                // EAN13, because "EAN13+5" also contains "EAN13" and would
                                // otherwise go out as a plain EAN13. A format that matches none of
                                // the tests emits nothing.
                                if (field.sFormat.ToUpper().Contains("EAN8"))
                                {
                                    // EAN8, EAN13+5 and EAN13 share one layout: FontSize fills two
                                    // slots ({2} twice), then Hmm*PPM, the rotation code and the
                                    // content as given. No length or check-digit test is made
                                    // here.
                                    dataTex = string.Format("BB,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                                                     field.Xmm * PPM,
                                                                                     field.Ymm * PPM,
                                                                                     field.FontSize,
                                                                                     field.Hmm * PPM,
                                                                                     Direction,
                                                                                     field.Content
                                                                                     );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                                else if (field.sFormat.ToUpper().Contains("EAN13+5") )
                                {
                                    dataTex = string.Format("BG,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                                   field.Xmm * PPM,
                                                                   field.Ymm * PPM,
                                                                   field.FontSize,
                                                                   field.Hmm * PPM,
                                                                   Direction,
                                                                   field.Content
                                                                   );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                                else if (field.sFormat.ToUpper().Contains("EAN13"))
                                {
                                    dataTex = string.Format("BE,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                                   field.Xmm * PPM,
                                                                   field.Ymm * PPM,
                                                                   field.FontSize,
                                                                   field.Hmm * PPM,
                                                                   Direction,
                                                                   field.Content
                                                                   );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                               
                                else if (field.sFormat.ToUpper().Contains("ITF14"))
                                {
                                    // Bar height in printer units, shortened by 10 * FontSize when
                                    // Wmm is above zero. With Hmm 20, PPM 8 and FontSize 3 that is
                                    // 160 - 30 = 130, or 160 when Wmm is 0.
                                    int hRecalc = field.Hmm * PPM - (field.Wmm > 0 ? 10 * field.FontSize : 0);

                                    // When the height comes out zero or negative, the whole field
                                    // is dropped, caption included, with no error.
                                    if (hRecalc > 0)
                                    {
                                        // Argument {7} sits before B and {6} at the end. FontSize
                                        // and FontSize*2+1 fill the width slots (3 gives 3 and 7),
                                        // and "4" is appended to the content. When Wmm is above
                                        // zero, {7} is a control character followed by digits
                                        // instead of "00000".
                                        dataTex = string.Format("BT2,{0},{1},{2},{3},{4},{5}B{7},0,{6}\r\n",
                                                                    field.Xmm * PPM,
                                                                    field.Ymm * PPM,
                                                                    field.FontSize,
                                                                    field.FontSize * 2+1,
                                                                    hRecalc,
                                                                    Direction,
                                                                    field.Content+"4",
                                                                    field.Wmm > 0 ? $"{(char)0x02}0515" : "00000"
                                                                    );
                                        dataByte.AddRange(encoding.GetBytes(dataTex));
                                        // The caption is added only when Addin is above zero. Its
                                        // size follows the same *10/28 rule as text: Addin 7 at
                                        // PPM 8 gives 20.
                                        if (field.Addin > 0)
                                        {
                                            int fAddIn = field.Addin * printer.PPM * 10 / 28;
                                            int fAddInXpos;
                                            int fAddInYpos;
                                            // With Wmm above zero, the caption is moved
                                            // FREE_17.Length * FontSize dots along the bar
                                            // direction. With Wmm at zero it starts at the code's
                                            // own anchor.
                                            int widthClear = field.Wmm > 0 ? FREE_17.Length * field.FontSize : 0;
                                            // heightClear stays zero, so it adds or removes
                                            // nothing in any direction.
                                            int heightClear = 0;
                                            // The caption sits one bar height (Hmm) from the
                                            // anchor: +Y for code 0, -X for 1, -Y for 2, +X for 3,
                                            // shifted by widthClear along the other axis. For code
                                            // 0 with Xmm 10, Ymm 5, Hmm 20, PPM 8 and Wmm 0, that
                                            // is (80, 200).
                                            switch (Direction)
                                            {
                                                
                                                default:
                                                    fAddInXpos = field.Xmm * PPM + widthClear;
                                                    fAddInYpos = (field.Ymm + field.Hmm) * PPM - heightClear;
                                                    break;
                                                case 1:
                                                    fAddInXpos = (field.Xmm - field.Hmm) * PPM + heightClear;
                                                    fAddInYpos = field.Ymm * PPM + widthClear;
                                                    break;
                                                case 2:
                                                    fAddInXpos = field.Xmm * PPM - widthClear;
                                                    fAddInYpos = (field.Ymm - field.Hmm) * PPM + heightClear;
                                                    break;
                                                case 3:
                                                    fAddInXpos = (field.Xmm + field.Hmm) * PPM - heightClear;
                                                    fAddInYpos = field.Ymm * PPM - widthClear;
                                                    break;
                                            }


                                            // ITF14_AddKC fills content_AI from the content. An
                                            // empty result suppresses the caption line.
                                            ITF14_AddKC(field.Content, out content_AI);
                                            if (content_AI != "")
                                            {
                                                dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                        field.GogexFont,
                                                                                        fAddInXpos,
                                                                                        fAddInYpos,
                                                                                        fAddIn,
                                                                                        fAddIn,
                                                                                        Direction,
                                                                                        field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                        content_AI
                                                                                        );
                                                dataByte.AddRange(encoding.GetBytes(dataTex));
                                            }
                                        }
                                    }
                                }
                                else if (field.sFormat.ToUpper().Contains("GS1 DATAMATRIX") )
                                {
                                    // The field's own Content is overwritten, so the object keeps
                                    // the converted text after the call. ";(" becomes the ASCII
                                    // group separator 0x1D and all round brackets are removed:
                                    // "(01)123;(10)AB" becomes "01123", GS, "10AB".
                                    field.Content = field.Content.Replace(";(", "\x1D").Replace("(", "").Replace(")", "");
                                    // Unlike Direction, this maps any angle other than 0, 90 or
                                    // 180 to 3, so an angle of 45 rotates as 270 here.
                                    int dir = field.Angle == 0 ? 0 : field.Angle == 90 ? 1 : field.Angle == 180 ? 2 : 3;
                                 // The argument order is shuffled: {5} (rotation) comes before {3}
                                 // (length), and the data follows a lone CR. The length is
                                 // Content.Length in UTF-16 characters, counted after the
                                 // conversion, so the separator counts as one.
                                 dataTex = string.Format("XRB{0},{1},{2},{5},{3}\r{4}\r\n",
                                                                field.Xmm * PPM,
                                                                field.Ymm * PPM,
                                                                field.FontSize,
                                                                field.Content.Length,
                                                                field.Content,
                                                                dir
                                                                );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                                else if (field.sFormat.ToUpper().Contains("QRCODE")|| field.sFormat.ToUpper().Contains("GS1 QRCODE"))
                                {
                                    // Only ";(" is reduced to "("; all other brackets stay in the
                                    // data: "(01)123;(10)AB" becomes "(01)123(10)AB".
                                    string dContent = field.Content.Replace(";(", "(");


                                    // Same angle mapping as the DataMatrix branch: any angle other
                                    // than 0, 90 or 180 becomes 3.
                                    int dir = field.Angle == 0 ? 0 : field.Angle == 90 ? 1 : field.Angle == 180 ? 2 : 3;
                                    // The length sent is a count of encoded bytes. FontSize is used
                                    // as the module size.
                                    dataTex = string.Format("W{0},{1},5,2,L,0,{2},{3},{5}\r{4}\r\n",
                                                                    field.Xmm * PPM,
                                                                    field.Ymm * PPM,
                                                                    field.FontSize,
                                                                    encoding.GetByteCount(dContent),
                                                                    dContent,
                                                                    dir
                                                                    );
                                    // With non-ASCII data the byte count exceeds the character
                                    // count: "Ж1" is 2 characters but 3 bytes.
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                                else if (field.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                {

                                    // ";(" becomes "#(" and then all round brackets are removed,
                                    // so "(01)123;(10)AB" is sent as "01123#10AB".
                                    string dContent = field.Content.Replace(";(", "#(").Replace("(", "").Replace(")", "");

                                    // The fourth slot is Hmm*2 with no PPM scaling; the rotation
                                    // code sits sixth and the data comes last.
                                    dataTex = string.Format("B56,{0},{1},{2},{5},0,{4},0,{3}\r\n",
                                                field.Xmm * PPM,
                                                field.Ymm * PPM,
                                                field.FontSize,
                                                dContent,
                                                Direction,
                                                field.Hmm*2
                                                );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));

                                    // The caption is added only when Addin is above zero.
                                    if (field.Addin > 0)
                                    {
                                        // The caption is offset by the symbol's height, so the
                                        // data is encoded again here only to sum its rows.
                                        // Brackets become square for the encoder: "(01)123;(10)AB"
                                        // gives "[01]123[10]AB".
                                        string dataDatabraAdd = field.Content.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                                        DatabarEncoder databarEnc = new DatabarEncoder(Symbology.DatabarExpandedStacked, dataDatabraAdd, string.Empty, CompositeMode.CCA, field.Hmm*2);
                                        System.Collections.ObjectModel.Collection<SymbolData> codeRows = databarEnc.EncodeData();
                                        float codeHeight = 0;
                                        // The height is the sum of all row heights times FontSize.
                                        // Rows totalling 20 at FontSize 3 give 60 printer units,
                                        // and the (int) cast drops any fraction.
                                        foreach (SymbolData row in codeRows)
                                        {
                                            codeHeight += row.RowHeight;
                                        }
                                        int dataBarHeight= (int)(codeHeight * field.FontSize);

                             

                                        int fAddIn = field.Addin * printer.PPM * 10 / 28;
                                        int fAddInXpos;
                                        int fAddInYpos;
                                        // The caption sits dataBarHeight from the anchor: +Y for
                                        // code 0, -X for 1, -Y for 2, +X for 3. It shows the raw
                                        // Content, brackets and semicolons included.
                                        switch (Direction)
                                        {

                                            default:
                                                fAddInXpos = field.Xmm * PPM;
                                                fAddInYpos = (field.Ymm) * PPM + dataBarHeight;
                                                break;
                                            case 1:
                                                fAddInXpos = (field.Xmm) * PPM - dataBarHeight;
                                                fAddInYpos = field.Ymm * PPM;
                                                break;
                                            case 2:
                                                fAddInXpos = field.Xmm * PPM;
                                                fAddInYpos = (field.Ymm ) * PPM - dataBarHeight;
                                                break;
                                            case 3:
                                                fAddInXpos = (field.Xmm ) * PPM +dataBarHeight;
                                                fAddInYpos = field.Ymm * PPM;
                                                break;
                                        }
                                        dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                                   field.GogexFont,
                                                                                   fAddInXpos,
                                                                                   fAddInYpos,
                                                                                   fAddIn,
                                                                                   fAddIn,
                                                                                   Direction,
                                                                                   field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                                   field.Content
                                                                                   );
                                        dataByte.AddRange(encoding.GetBytes(dataTex));
                                    }



                                }
                                else if (field.sFormat.ToUpper().Contains("GS1-128"))
                                {
                                    // The barcode gets the result of BarCodes.ReplaceSkb, while
                                    // the caption below prints the unchanged Content.
                                    string field_content = BarCodes.ReplaceSkb(field.Content);
                                    // GS1-128, SSCC and CODE-128 share this layout: FontSize and
                                    // FontSize*2 fill two slots, then Hmm*PPM, the rotation code,
                                    // 0 and the data last.
                                    dataTex = string.Format("BU,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                                   field.Xmm * PPM,
                                                                   field.Ymm * PPM,
                                                                   field.sFormat,
                                                                   field.Hmm * PPM,
                                                                   field.FontSize,
                                                                   field.FontSize * 2,
                                                                   field_content,
                                                                   Direction
                                                                   );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));

                                    // In this branch the caption line is emitted even when Addin
                                    // is zero, in which case its size is 0.
                                    int fAddIn = field.Addin * printer.PPM * 10 / 28;
                                    int fAddInXpos;
                                    int fAddInYpos;
                                    // The caption sits one bar height from the anchor: +Y for code
                                    // 0, -X for 1, -Y for 2, +X for 3. With Xmm 10, Ymm 5, Hmm 20
                                    // and PPM 8, code 0 gives (80, 200).
                                    switch (Direction)
                                    {

                                        default:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm + field.Hmm) * PPM;
                                            break;
                                        case 1:
                                            fAddInXpos = (field.Xmm - field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                        case 2:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm - field.Hmm) * PPM;
                                            break;
                                        case 3:
                                            fAddInXpos = (field.Xmm + field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                    }
                                    dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                               field.GogexFont,
                                                                               fAddInXpos,
                                                                               fAddInYpos,
                                                                               fAddIn,
                                                                               fAddIn,
                                                                               Direction,
                                                                               field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                               field.Content
                                                                               );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                                else if (field.sFormat.ToUpper().Contains("SSCC"))
                                {
                                    // SSCC data gets "00" in front, so "123456789012345678" is
                                    // sent as "00123456789012345678". The caption shows "(00)"
                                    // before the content.
                                    string dataContent = "00"+field.Content;
                                    dataTex = string.Format("BU,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                                   field.Xmm * PPM,
                                                                   field.Ymm * PPM,
                                                                   field.sFormat,
                                                                   field.Hmm * PPM,
                                                                   field.FontSize,
                                                                   field.FontSize * 2,
                                                                   dataContent,
                                                                   Direction
                                                                   );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));

                                    // As with GS1-128, the SSCC caption is sent whatever Addin is.
                                    int fAddIn = field.Addin * printer.PPM * 10 / 28;
                                    int fAddInXpos;
                                    int fAddInYpos;
                                    switch (Direction)
                                    {

                                        default:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm + field.Hmm) * PPM;
                                            break;
                                        case 1:
                                            fAddInXpos = (field.Xmm - field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                        case 2:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm - field.Hmm) * PPM;
                                            break;
                                        case 3:
                                            fAddInXpos = (field.Xmm + field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                    }

                                    dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                               field.GogexFont,
                                                                               fAddInXpos,
                                                                               fAddInYpos,
                                                                               fAddIn,
                                                                               fAddIn,
                                                                               Direction,
                                                                               field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                               "(00)"+field.Content
                                                                               );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }

                                else   if (field.sFormat.ToUpper().Contains("CODE-128"))
                                {
                                    // Same layout as GS1-128, but with BQ and the content sent
                                    // unchanged.
                                    dataTex = string.Format("BQ,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                                 field.Xmm * PPM,
                                                                 field.Ymm * PPM,
                                                                 field.sFormat,
                                                                 field.Hmm * PPM,
                                                                 field.FontSize,
                                                                 field.FontSize * 2,
                                                                 field.Content,
                                                                 Direction
                                                                 );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));

                                    // Here too the caption is sent whatever Addin is, and it sits
                                    // where the GS1-128 caption would.
                                    int fAddIn = field.Addin * printer.PPM * 10 / 28;
                                    int fAddInXpos;
                                    int fAddInYpos;
                                    switch (Direction)
                                    {

                                        default:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm + field.Hmm) * PPM;
                                            break;
                                        case 1:
                                            fAddInXpos = (field.Xmm - field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                        case 2:
                                            fAddInXpos = field.Xmm * PPM;
                                            fAddInYpos = (field.Ymm - field.Hmm) * PPM;
                                            break;
                                        case 3:
                                            fAddInXpos = (field.Xmm + field.Hmm) * PPM;
                                            fAddInYpos = field.Ymm * PPM;
                                            break;
                                    }
                                    dataTex = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n",
                                                                               field.GogexFont,
                                                                               fAddInXpos,
                                                                               fAddInYpos,
                                                                               fAddIn,
                                                                               fAddIn,
                                                                               Direction,
                                                                               field.sFormat.ToUpper().Contains("CENTER") ? "P2" : "P1",
                                                                               field.Content
                                                                               );
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                }
                            }
                            break;

                        case FieldTypes.Image:
                            if (field.isUse > 0 && field.image != null)
                            {
                                // The bitmap is requested at Wmm by Hmm in printer units, with
                                // Angle passed on: Wmm 20 and Hmm 10 at PPM 8 ask for 160 by 80. A
                                // null result or missing data skips the field without error.
                                ShildBmpInfo shildBmp = ShildConverter_Class.GetByteArrayFromBitmap(field.image, field.Wmm * printer.PPM, (field.Hmm)*printer.PPM, field.Angle, true);
                                if (shildBmp != null && shildBmp.data != null)
                                {
                                    // The header ends with a lone CR, and the pixel bytes follow
                                    // raw with no per-row framing, unlike the G rows of
                                    // CreatePrinterDataBmp.
                                    dataTex = string.Format("Q{0},{1},{2},{3}\r",
                                                                               field.Xmm*PPM,
                                                                     field.Ymm*PPM,
                                                                               shildBmp.WidthBytes,
                                                                               shildBmp.HeigthPixels);
                                    dataByte.AddRange(encoding.GetBytes(dataTex));
                                    // Exactly WidthBytes*HeigthPixels bytes are sent, each
                                    // bit-inverted as in CreatePrinterDataBmp. A shorter data
                                    // array throws and fails the whole call.
                                    for (int i = 0; i < shildBmp.WidthBytes * shildBmp.HeigthPixels; i++)
                                    {
                                        byte outByte = (byte)~shildBmp.data[i];
                                        dataByte.Add(outByte);
                                    }
                                    // The line break after the pixel data keeps the next field's
                                    // command on its own line.
                                    dataTex = "\r\n";
                                    dataByte.AddRange(encoding.GetBytes(dataTex));

                                }
                            }
                            break;
                    }

                }
                // The closing E line is added after all fields, even when no field produced any
                // output.
                dataByte.AddRange(System.Text.Encoding.Default.GetBytes("E\r\n"));

                outdata = dataByte.ToArray();
                return true;
            }
            catch
            {

            }
            // Reached only through the catch, after the loop has thrown; every byte built before
            // the exception is dropped.
            outdata = new byte[0];
            return false;
        }
    }
}
