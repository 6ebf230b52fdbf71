/*
 * Fills the content of ShildClass fields from product, order and GS1 data, and packs bitmaps into
 * one-bit-per-pixel byte rows. ConvertDataFromProd copies each field whose ShildID matches the
 * shild, routes it by fType and sFormat, and resolves its text through ReplaceMarkerWithLength.
 * That method splits the text into GS1 AI segments with GetSeparatedMarkersGs1, fills bare AIs in
 * ReplaceEmptyMarker, and resolves &name&:n markers through ReplaceLocalMarker and ReplaceMarker;
 * date fields go through GetDataStringToPrint instead. State passes only through the objects
 * handed in: the GS1_Content that marker replacement reads and fills, and prod.lastGs1Databar,
 * which a DataBar field writes and the &databar& marker reads. That is why an &databar& field is
 * first moved after the DataBar field. GetByteDataFromBitmap stands apart, rotating and packing an
 * SKBitmap into a ShildBmpInfo.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using lable_redo_v4;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace ShildConverter
    {
    /// <summary>
    /// Holds only static methods and no fields, so each call works on its arguments alone; any
    /// shared state lives in the ProductionClass and GS1_Content objects the caller passes in.
    /// </summary>
    class DataConvert
        {
        /// <summary>
        /// Turns one letter key into a composite-format placeholder whose index matches the
        /// argument order of the String.Format calls in GetDataStringToPrint: 0 year mod 100, 1
        /// month, 2 day, 3 hour, 4 minute, 5 second, 6 day of year, 7 day of week, 8 week. Every
        /// occurrence of the letter is replaced, including letters inside literal words of the
        /// pattern. Any other key returns false and leaves data untouched.
        /// </summary>
        private static bool ReplacePartForPrint(char Key, ref string data, bool isRealData)
            {
            string s = "";
            switch(Key)
                {
                case 'Y':
                    // 'Y' writes a literal 20 in front of the two-digit year, so a year whose
                    // remainder mod 100 is 7 prints as 2007, while 'y' prints 07.
                    s = "20{0:00}";
                    break;
                case 'y':
                    s = "{0:00}";
                    break;
                case 'M':
                    // Month, day, minute and second are zero-padded only in real-data mode; in
                    // preview mode the argument is a caption word, so the bare placeholder is
                    // used.
                    s = isRealData ? "{1:00}": "{1}" ;
                    break;
                case 'D':
                    s = isRealData ? "{2:00}": "{2}" ;
                    break;
                case 'h':
                    // The hour is never padded, so 7 o'clock prints as 7 in both modes.
                    s = "{3}";
                    break;
                case 'm':
                    s = isRealData ? "{4:00}": "{4}";
                    break;
                case 's':
                    s = isRealData ? "{5:00}": "{5}";
                    break;
                case 'G':
                    s = "{6}";
                    break;
                case 'W':
                    s = "{7}";
                    break;
                case 'L':
                    s = "{8}";
                    break;
                default:
                    return false;
                }
            // The inserted text holds only digits, braces and colons, so no later key in the
            // caller's loop can match inside a placeholder that is already inserted.
            data = data.Replace(Key.ToString(), s);
            return true;
            }

        /// <summary>
        /// Formats today's local date either as year-month-day or as day-month-year, with a
        /// four-digit year and two-digit day and month; day 5 of month 3 gives 05-03 in the
        /// day-first form.
        /// </summary>
        public static string GetDateTextNow(bool YearFirst)
            {
            DateTime dt = DateTime.Now;
            int d = dt.Day;
            int m = dt.Month;
            int y = dt.Year;
            if(YearFirst)
                {
                return String.Format("{0:0000}-{1:00}-{2:00}",y, m, d);
                }
            else
                {
                return String.Format("{0:00}-{1:00}-{2:0000}", d, m, y);
                }
            }

        /// <summary>
        /// Packs the bitmap into one bit per pixel, most significant bit first, rotated by Angle,
        /// with each output row padded to whole bytes. A pixel becomes 1 when it is exactly white,
        /// exactly transparent or has zero alpha, and 0 otherwise; padding bits are 1. It returns
        /// the byte count and fills shildBMP. A null bitmap returns -1 with shildBMP null, and an
        /// exception returns 0, leaving shildBMP partly filled.
        /// </summary>
        public static int GetByteDataFromBitmap(SKBitmap bmp, Int32 Angle, out ShildBmpInfo shildBMP)
            {
            if(bmp == null)
                { shildBMP = null; return -1; }
            shildBMP = new ShildBmpInfo();

            try
                {
                // Pixels is row-major, so the pixel at row r and column c sits at r * Width + c;
                // the 90 and 270 cases index it that way.
                SKColor[] colors = bmp.Pixels;
                int indexInColorMap = 0;
                int indexInFlashData = 0;
                int needsPixel = 0;
                byte currentByte = 0;
                int widthPxl = 0;
                int addByte = 0;
                byte[] flashData;

                // For 90 and 270 each output row is a source column, so the row length comes from
                // the height. For padding, a length of 13 gives 13 % 8 = 5, then addByte 3, for 16
                // bits or 2 bytes per row; a length that is already a multiple of 8 gets no
                // padding.
                if(Angle == 90 || Angle == 270)
                    {
                    widthPxl = bmp.Height;
                    addByte = widthPxl % 8;
                    if(addByte != 0)
                        addByte = 8 - addByte;
                    // The size is the padded row bits times the number of output rows, divided by
                    // 8. A bitmap 13 wide and 20 high at 90 degrees gives rows of 20 + 4 = 24 bits
                    // (3 bytes) and 13 rows, which is 39 bytes.
                    flashData = new byte[(widthPxl + addByte) * bmp.Width / 8];
                    }
                else
                    {
                    widthPxl = bmp.Width;
                    addByte = widthPxl % 8;
                    if(addByte != 0)
                        addByte = 8 - addByte;
                    flashData = new byte[(widthPxl + addByte) * bmp.Height / 8];
                    }

                // Only 0, 90, 180 and 270 are handled; any other Angle leaves flashData all zero,
                // sized from the unrotated width and height.
                switch(Angle)
                    {
                    // Rows run top to bottom and pixels left to right, with each row followed by
                    // its padding bits; indexInColorMap walks Pixels in order and skips nothing.
                    case 0:
                        {
                        for(int i = 0; i < bmp.Height; i++)
                            {
                            for(int j = 0; j < widthPxl + addByte; j++)
                                {
                                bool bw;

                                if(j < widthPxl)
                                    {
                                    // Only pure white or zero-alpha counts as 1, so near-white
                                    // pixels such as light grey become 0.
                                    bw = colors[indexInColorMap] == SKColors.White || colors[indexInColorMap] == SKColors.Transparent || colors[indexInColorMap].Alpha == 0;
                                    indexInColorMap++;
                                    }
                                else
                                    {
                                    bw = true;
                                    }

                                // Each pixel bit is shifted in from the right, so after 8 pixels
                                // the first one sits in bit 7. For example white, black, then six
                                // whites give 10111111, which is 0xBF.
                                currentByte = bw ? (byte)((currentByte << 1) + 1) : (byte)((currentByte << 1));
                                // needsPixel counts the bits in the current byte. A byte is
                                // flushed after exactly 8 bits, and because every padded row is a
                                // multiple of 8 bits, a byte never spans two rows.
                                if(++needsPixel >= 8)
                                    {
                                    flashData[indexInFlashData++] = currentByte;
                                    currentByte = 0;
                                    needsPixel = 0;
                                    }
                                }
                            }
                        break;
                        }
                    // Reads Pixels from the last element backwards, so output row 0 is the bottom
                    // source row mirrored right to left. Because j counts down from the padded
                    // length, the addByte padding bits come first in each output row rather than
                    // last.
                    case 180:
                        {
                        indexInColorMap = colors.Length - 1;
                        for(int i = (int)bmp.Height - 1; i >= 0; i--)
                            {
                            for(int j = widthPxl + addByte - 1; j >= 0; j--)
                                {
                                bool bw;
                                if(j < widthPxl && j >= 0 && indexInColorMap >= 0)
                                    {
                                    bw = colors[indexInColorMap] == SKColors.White || colors[indexInColorMap] == SKColors.Transparent || colors[indexInColorMap].Alpha == 0;
                                    indexInColorMap--;
                                    }
                                else
                                    {
                                    bw = true;
                                    }

                                currentByte = bw ? (byte)((currentByte << 1) + 1) : (byte)((currentByte << 1));
                                if(++needsPixel >= 8)
                                    {
                                    flashData[indexInFlashData++] = currentByte;
                                    currentByte = 0;
                                    needsPixel = 0;
                                    }
                                }
                            }
                        break;
                        }
                    // Output rows are source columns taken from the rightmost column to the
                    // leftmost, each read from source row 0 downwards, with padding at the end of
                    // the row.
                    case 270:
                        {
                        for(int i = (int)bmp.Width - 1; i >= 0; i--)
                            {
                            for(int j = 0; j < widthPxl + addByte; j++)
                                {
                                bool bw;

                                if(j < widthPxl)
                                    {
                                    try
                                        {
                                        // j is the source row and i the source column. An
                                        // out-of-range index is logged and that pixel is written
                                        // as 0, so one bad read does not abort the whole
                                        // conversion.
                                        bw = colors[j * bmp.Width + i] == SKColors.White || colors[j * bmp.Width + i] == SKColors.Transparent || colors[j * bmp.Width + i].Alpha == 0;
                                        }
                                    catch(Exception ex)
                                        {
                                        Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                        bw = false;
                                        }
                                    }
                                else
                                    {
                                    bw = true;
                                    }

                                currentByte = bw ? (byte)((currentByte << 1) + 1) : (byte)((currentByte << 1));
                                if(++needsPixel >= 8)
                                    {
                                    try
                                        {
                                        flashData[indexInFlashData++] = currentByte;
                                        currentByte = 0;
                                        needsPixel = 0;
                                        }
                                    catch(Exception ex)
                                        {
                                        Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                        bw = false;
                                        }
                                    }
                                }
                            }
                        break;
                        }
                    // Output rows are source columns from left to right, each read from the bottom
                    // source row upwards; since j starts at the padded length, padding bits come
                    // first.
                    case 90:
                        {
                        for(int i = 0; i < bmp.Width; i++)
                            {
                            for(int j = (int)widthPxl + addByte - 1; j >= 0; j--)
                                {
                                bool bw;

                                if(j < widthPxl)
                                    {
                                    try
                                        {
                                        bw = colors[j * bmp.Width + i] == SKColors.White || colors[j * bmp.Width + i] == SKColors.Transparent || colors[j * bmp.Width + i].Alpha == 0;
                                        }
                                    catch(Exception ex)
                                        {
                                        Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                        bw = false;
                                        }
                                    }
                                else
                                    {
                                    bw = true;
                                    }

                                currentByte = bw ? (byte)((currentByte << 1) + 1) : (byte)((currentByte << 1));
                                if(++needsPixel >= 8)
                                    {
                                    try
                                        {
                                        flashData[indexInFlashData++] = currentByte;
                                        currentByte = 0;
                                        needsPixel = 0;
                                        }
                                    catch(Exception ex)
                                        {
                                        Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                        bw = false;
                                        }
                                    }
                                }
                            }
                        break;
                        }
                    }
                // WidthBytes is the padded row length in bytes and HeigthPixels the number of
                // output rows, so WidthBytes * HeigthPixels equals flashData.Length for every
                // Angle.
                shildBMP.WidthBytes = ((int)widthPxl + addByte) / 8;
                shildBMP.HeigthPixels = Angle is 90 or 270 ? bmp.Width : bmp.Height;
                shildBMP.data = flashData;

                return flashData.Length;
                }
            catch(Exception ex)
                {
                Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                return 0;
                }
            }

        /// <summary>
        /// Real-data overload: placeholders receive the actual date parts rather than caption
        /// words.
        /// </summary>
        public static string GetDataStringToPrint(DateTime dt, string sdata, int dayOff)
            {
            return GetDataStringToPrint(dt, sdata, dayOff, true);
            }

        /// <summary>
        /// Turns a date pattern built from letter keys into text for dt shifted by dayOff days.
        /// With isRealData the date parts are formatted as numbers; otherwise each part is replaced
        /// by a fixed caption word for preview. For example, "D.M.Y" becomes
        /// "{2:00}.{1:00}.20{0:00}", and day 5 of month 3 then prints as "05.03.20" followed by the
        /// two-digit year. Any brace already in sdata makes String.Format throw a FormatException.
        /// </summary>
        public static string GetDataStringToPrint(DateTime dt, string sdata, int dayOff, bool isRealData)
            {

            // Upper-case M is the month and lower-case m the minute, as the mapping in
            // ReplacePartForPrint shows.
            char[] ckeys = { 'D', 'M', 'Y', 'y', 'h', 'm', 's', 'G', 'W','L' };
            dt = dt.AddDays(dayOff);
            // The composite markers are expanded before the single-letter pass, and their Cyrillic
            // letters differ from the Latin keys, so the two passes do not collide. They give day
            // and month, or month and day, with no separator.
            sdata = sdata.Replace("&ддмм&", isRealData ? "{2:00}{1:00}" : "{2}{1}");
            sdata = sdata.Replace("&ммдд&", isRealData ? "{1:00}{2:00}" : "{1}{2}");
            int week = 1;
            // The week number is computed only when a literal L is present, using the current
            // culture's calendar, week rule and first weekday; otherwise argument 8 stays 1.
            if(sdata.Contains("L"))
                {
                System.Globalization.DateTimeFormatInfo dfi = System.Globalization.DateTimeFormatInfo.CurrentInfo;
                week = dfi.Calendar.GetWeekOfYear(dt, dfi.CalendarWeekRule, dfi.FirstDayOfWeek);
                }
            for(int i = 0; i < ckeys.Length; i++)
                {
                ReplacePartForPrint(ckeys[i], ref sdata, isRealData);
                }
            if(isRealData)
                {
                // The year is passed as Year % 100, and the day of week as the DayOfWeek number,
                // where Sunday is 0.
                return String.Format(sdata, dt.Year % 100, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.DayOfYear, (int)dt.DayOfWeek, week);
                }

            return String.Format(sdata, "Год", "Месяц", "День", "Час", "Минуты", "Секунды", "День_года", "День недели", "Неделя года");
            }

        /// <summary>
        /// Replaces shild.Fields with copies of the fields whose ShildID equals shild.id, keeping
        /// their order. On an exception the error is logged and false is returned, and shild.Fields
        /// holds whatever was copied before the failure.
        /// </summary>
        public static bool CopyFieldsFromShild(ref ShildClass shild, List<FieldClass> fields)
            {
            try
                {
                shild.Fields.Clear();
                foreach(FieldClass f in fields)
                    {
                    if(f.ShildID == shild.id)
                        {
                        shild.Fields.Add(f.Copy());
                        }

                    }
                }
            catch(Exception ex)
                {
                Common.Logging.LogCatch(ex, "CopyFieldsFromShild");
                return false;
                }

            return true;
            }

        /// <summary>
        /// Convenience overload: it passes no GS1 content, so a new GS1_Content(true) is created,
        /// and it discards the error text.
        /// </summary>
        public static bool ConvertDataFromProd(ref ShildClass shild, List<FieldClass> fields, ProductionClass prod, OrderClass ord, double dWeigth, Settings _settings)
            {
            string S = "";
            return ConvertDataFromProd(ref shild, fields, prod, ord, dWeigth, _settings, null, out S);
            }

        /// <summary>
        /// Rebuilds shild.Fields from the fields whose ShildID matches shild.id, filling each
        /// copy's Content according to fType and sFormat. It returns false only when prod, shild or
        /// shild.Fields is null. Exceptions on a single field are logged and that field is left
        /// out, yet the result is still true. errorLog holds the value from the last
        /// ReplaceMarkerWithLength call, since each call resets it.
        /// </summary>
        public static bool ConvertDataFromProd(ref ShildClass shild, List<FieldClass> fields, ProductionClass prod, OrderClass ord, double dWeigth1, Settings _settings, GS1_Content gs1_in, out string errorLog)
            {
            // gs1 is shared by the GS1 DataMatrix, GS1-128, GS1 QR/DataBar and QR branches, so
            // values written into it while one field is resolved are seen by later fields; the
            // other branches pass a fresh GS1_Content that carries only GlobalCount.
            GS1_Content gs1 = gs1_in != null ? gs1_in : new GS1_Content(true);
            string mvalue = "";
            errorLog = "";
            if(prod == null || shild == null || shild.Fields == null)
                {
                return false;
                }
            // Because lastGs1Databar is cleared here, an &databar& marker can only see a value set
            // by a DataBar field earlier in this same call.
            shild.Fields.Clear();
            prod.lastGs1Databar = "";
            FieldClass field;

            //Контроль полей GS1 Databar и &databar& (чтобы было сначала GS1 Databar, а потом &databar&)
            int nGs1 = -1;
            int nDatabarMarker = -1;
            // fields is read here outside any try, so a null list throws to the caller. When
            // several fields match, the last matching index wins for both searches.
            for(int j = 0; j < fields.Count; j++)
                {
                if(fields[j].sFormat.ToUpper().Contains("GS1 DATABAR") && fields[j].ShildID == shild.id)
                    nGs1 = j;
                if(fields[j].Content.Contains("&databar&") && fields[j].ShildID == shild.id)
                    nDatabarMarker = j;
                }
            // When the DataBar field comes after the &databar& field, the marker field is moved to
            // the end of the caller's list with its id reset to 0. The loop below then fills
            // prod.lastGs1Databar before the marker reads it. The list the caller passed in is
            // changed.
            if(nGs1 >= 0 && nDatabarMarker >= 0 && nGs1 > nDatabarMarker)
                {
                field = fields[nDatabarMarker];
                fields.RemoveAt(nDatabarMarker);
                field.id = 0;
                fields.Add(field);
                }

            // The weight for every field and marker comes from prod.FixWeight.
            int weigth = prod.FixWeight;

            foreach(FieldClass f in fields)
                {
                try
                    {
                    if(f.ShildID != shild.id)
                        {
                        continue;
                        }
                    switch(f.fType)
                        {
                        case FieldTypes.Text:
                            // Empty content stays empty without marker processing. Other content
                            // has its markers replaced in text mode (no barcode type), and any
                            // <br> tags are removed from the result.
                            mvalue = f.Content == "" ? "" : ReplaceMarkerWithLength(f.Content, prod, ord, new GS1_Content(gs1.GlobalCount), weigth, "", Common.PrintTarget.Local, false, out errorLog);
                            field = f.Copy();
                            field.Content = mvalue.Replace("<br>", "");
                            shild.Fields.Add(field);
                            break;
                        case FieldTypes.Box:
                            // Same as text, but <br> tags are kept.
                            mvalue = f.Content == "" ? "" : ReplaceMarkerWithLength(f.Content, prod, ord, new GS1_Content(gs1.GlobalCount), weigth, "", Common.PrintTarget.Local, false, out errorLog);
                            field = f.Copy();
                            field.Content = mvalue;
                            shild.Fields.Add(field);
                            break;
                        case FieldTypes.BarCode:
                            // The order of the format checks matters: EAN13+5 comes before EAN13,
                            // and GS1 QRCODE before QRCODE, because Contains would otherwise let
                            // the shorter name match the longer format first.
                            if(f.sFormat.ToUpper().Contains("EAN8"))
                                {
                                mvalue = f.Content == "" ? "" : ReplaceMarkerWithLength(f.Content, prod, ord, new GS1_Content(gs1.GlobalCount), weigth, "EAN8", Common.PrintTarget.Local, false, out errorLog);
                                field = f.Copy();
                                field.Content = mvalue;
                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("EAN13+5"))
                                {
                                // The first 12 characters go through BarCodes.ConvertEAN13
                                // together with price, weight and cost (weight * price / 1000); if
                                // that call fails, the field is left out of the result.
                                mvalue = f.Content.Length >= 12 ? f.Content.Substring(0, 12) : f.Content;
                                if(prod == null || !BarCodes.ConvertEAN13(ref mvalue, prod.Prefix, prod.PLU, prod.Price, weigth, weigth * prod.Price / 1000, prod.GTIN, prod.GTIN_2, "1"))
                                    {
                                    break;
                                    }

                                string sEndEAN13p5;
                                // The remaining content is the 5-character add-on, defaulting to
                                // 00000. &годен& becomes the day of year plus the two-digit year
                                // of now plus StorLife days, so day 45 of a year ending 26 gives
                                // 04526; &дата& does the same for today.
                                sEndEAN13p5 = f.Content.Length > 12 ? f.Content.Substring(12) : "00000";
                                if(sEndEAN13p5 == "&годен&")
                                    {
                                    DateTime dt = DateTime.Now.AddDays(prod.StorLife);
                                    sEndEAN13p5 = String.Format("{0:000}{1:00}", dt.DayOfYear, dt.Year % 100);
                                    }
                                if(sEndEAN13p5 == "&дата&")
                                    {
                                    DateTime dt = DateTime.Now;
                                    sEndEAN13p5 = String.Format("{0:000}{1:00}", dt.DayOfYear, dt.Year % 100);
                                    }
                                // Any other add-on is forced to exactly 5 characters: "123"
                                // becomes "00123" and "1234567" becomes "12345".
                                if(sEndEAN13p5.Length != 5)
                                    {
                                    sEndEAN13p5 = sEndEAN13p5.Length > 5 ? sEndEAN13p5.Substring(0, 5) : sEndEAN13p5.PadLeft(5, '0');
                                    }

                                field = f.Copy();
                                field.Content = mvalue + sEndEAN13p5;
                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("EAN13"))
                                {
                                field = f.Copy();
                                // ConvertEAN13 rewrites the copy's Content in place; on failure
                                // the field is left out.
                                if(prod == null || !BarCodes.ConvertEAN13(ref field.Content, prod.Prefix, prod.PLU, prod.Price, weigth, weigth * prod.Price / 1000, prod.GTIN, prod.GTIN_2, "1"))
                                    {
                                    break;
                                    }

                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("GS1 DATAMATRIX"))
                                {
                                // A non-empty gs1.FullContent is used as is, and the field's own
                                // Content is then ignored. Otherwise markers are replaced with
                                // separator conversion on, using the shared gs1.
                                mvalue = gs1.FullContent == "" ? ReplaceMarkerWithLength(f.Content, prod, ord, gs1, weigth, "GS1 DATAMATRIX", Common.PrintTarget.Local, true, out errorLog) : gs1.FullContent;
                                field = f.Copy();
                                field.Content = mvalue;
                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("ITF14"))
                                {
                                FieldClass itf14 = f.Copy();
                                // The copy's Content is rewritten by BarCodes.ConvertITF14 from
                                // the product GTIN; on failure the field is left out.
                                if(prod == null || !BarCodes.ConvertITF14(ref itf14.Content, prod.GTIN))
                                    {
                                    break;
                                    }

                                shild.Fields.Add(itf14);
                                }
                            else if(f.sFormat.ToUpper().Contains("GS1-128"))
                                {

                                // GS1-128 keeps its parentheses and ';' characters, because
                                // separator conversion is off.
                                mvalue = ReplaceMarkerWithLength(f.Content, prod, ord, gs1, weigth, "GS1-128", Common.PrintTarget.Local, false, out errorLog);
                                field = f.Copy();
                                field.Content = mvalue;
                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("GS1 QRCODE") || f.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                {
                                // DataBar content keeps its parentheses and ';' characters, while
                                // GS1 QR content has them converted. The DataBar result, with each
                                // ";(" joined to "(", is stored in prod.lastGs1Databar for later
                                // &databar& markers; for example "(01)1;(10)AB" is stored as
                                // "(01)1(10)AB".
                                mvalue = ReplaceMarkerWithLength(f.Content, prod, ord, gs1, weigth, "GS1-128", Common.PrintTarget.Local, !f.sFormat.ToUpper().Contains("GS1 DATABAR"), out errorLog);
                                field = f.Copy();
                                field.Content = mvalue;
                                shild.Fields.Add(field);
                                if(prod != null && f.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                    {
                                    prod.lastGs1Databar = field.Content.Replace(";(", "(");
                                    }
                                }
                            else if(f.sFormat.ToUpper().Contains("QRCODE"))
                                {
                                mvalue = ReplaceMarkerWithLength(f.Content, prod, ord, gs1, weigth, "GS1-128", Common.PrintTarget.Local, !f.sFormat.ToUpper().Contains("GS1 DATABAR"), out errorLog);
                                field = f.Copy();
                                // A plain QR field whose template passes BarCodes.CheckForGS1 is
                                // retagged as GS1 QRCODE on the copy only; the template keeps its
                                // format.
                                if(BarCodes.CheckForGS1(f.Content))
                                    {
                                    field.sFormat = "GS1 QRCODE";
                                    }

                                field.Content = mvalue;
                                shild.Fields.Add(field);
                                if(prod != null && f.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                    {
                                    prod.lastGs1Databar = field.Content.Replace(";(", "(");
                                    }
                                }
                            else if(f.sFormat.ToUpper().Contains("CODE-128"))
                                {
                                field = f.Copy();
                                // Resolved in barcode mode, so any marker that yields empty text
                                // becomes a single space.
                                field.Content = ReplaceMarkerWithLength(field.Content, prod, ord, new GS1_Content(gs1.GlobalCount), weigth, "CODE-128", Common.PrintTarget.Local, false, out errorLog);
                                shild.Fields.Add(field);
                                }
                            else if(f.sFormat.ToUpper().Contains("SSCC"))
                                {
                                string skc_sscc;
                                field = f.Copy();
                                // Content is resolved like CODE-128, then its length decides the
                                // outcome. 17 characters are replaced by the out value of
                                // BarCodes_EAN.SSCC_AddKC, or by empty text when that call returns
                                // null; 18 characters are kept; any other length is blanked. The
                                // field is added even when it is empty.
                                field.Content = ReplaceMarkerWithLength(field.Content, prod, ord, new GS1_Content(gs1.GlobalCount), weigth, "CODE-128", Common.PrintTarget.Local, false, out errorLog);
                                switch(field.Content.Length)
                                    {
                                    case 17:
                                        field.Content = (BarCodes_EAN.SSCC_AddKC(field.Content, out skc_sscc) != null) ? skc_sscc : "";
                                        break;
                                    case 18:
                                        break;
                                    default:
                                        field.Content = "";
                                        break;

                                    }

                                shild.Fields.Add(field);
                                }
                            else
                                {
                                // Barcode formats not matched above are copied with their Content
                                // unchanged.
                                field = f.Copy();
                                shild.Fields.Add(field);
                                }

                            break;
                        case FieldTypes.Image:
                            field = f.Copy();
                            shild.Fields.Add(field);
                            break;
                        case FieldTypes.Data:
                            String s;
                            // Date fields are shifted forward by StorLife days unless sFormat is
                            // empty or mentions ORDER DATE. The base is the current time, not
                            // prod.WorkDate.
                            int add_d = (prod == null || f.sFormat == "" || f.sFormat.ToUpper().Contains("ORDER DATE")) ? 0 : prod.StorLife;
                            s = GetDataStringToPrint(DateTime.Now, f.Content, add_d);
                            field = f.Copy();
                            field.Content = s;
                            shild.Fields.Add(field);
                            break;
                        case FieldTypes.Graph:
                            field = f.Copy();
                            shild.Fields.Add(field);
                            break;
                        // Field types not listed here are not copied, so they are dropped from
                        // shild.Fields.
                        default:
                            break;
                        }

                    }
                catch(Exception ex)
                    {
                    Common.Logging.LogCatch(ex, "ConvertDataFromProd");
                    }

                }
            return true;
            }

        /// <summary>
        /// Опередение, что формат данных потока bmp
        /// </summary>
        /// <param name="fname">путь к проверяемому файлу</param>
        public static bool TestForBMP(string fname)
            {
            // Reads the whole file into memory; exceptions from File.ReadAllBytes reach the
            // caller.
            return TestForBMP(System.IO.File.ReadAllBytes(fname));
            }

        public static bool TestForBMP(Byte[] btf)
            {
            return false;
            }

        public static byte[] GetImageData(string fName)
            {
            return null;
            }

        public static byte[] RotateBMP(Byte[] data, int Angle, int ic)
            {
           
            return null;
            }

        /// <summary>
        /// Reports the image's pixel dimensions. Any exception, for instance from a null image, is
        /// logged and yields 0 by 0 with false.
        /// </summary>
        public static bool GetBMPFileInfo(Avalonia.Media.Imaging.Bitmap image, out int widthPt, out int heightPt)
            {
            try
                {
                widthPt = image.PixelSize.Width;
                heightPt = image.PixelSize.Height;
                return true;
                }
            catch(Exception ex)
                {
                Common.Logging.LogCatch(ex, "GetBMPFileInfo");
                widthPt = 0;
                heightPt = 0;
                return false;
                }
            }

        /// <summary>
        /// Разделение сложного формата на подстроки по типу: "&xxx&&ccc:5&"
        /// </summary>
        /// <param name="sformat">входная строка для разделения</param>
        /// <returns>разделенные строки в массиве, если подстрок нет - null</returns>
        public static string[] GetSeparatedMarkers(string sformat)
            {
            // Matches an &-delimited name followed by any number of :digits suffixes, in document
            // order. In "L&партия&:6x" the single match is "&партия&:6", and the surrounding text
            // is not returned.
            string patternLocal = @"\&[^\&]+\&(\:\d+)*";
            MatchCollection localMatchs = Regex.Matches(sformat, patternLocal);
            if(localMatchs.Count == 0)
                {
                return null;
                }

            List<string> slist = new List<string>();
            foreach(Match LM in localMatchs)
                {
                slist.Add(LM.Value);
                }

            return slist.ToArray();
            }

        /// <summary>
        /// Resolves every marker in sformat. The string is cut into GS1 segments at each
        /// parenthesised AI: segments that contain &amp;markers&amp; have each marker replaced
        /// through ReplaceLocalMarker, and the rest go to ReplaceEmptyMarker. If any marker fails,
        /// the whole result is empty and errorLog names the last failing marker. When sBarCode is
        /// non-empty, empty marker values become a space.
        /// </summary>
        public static string ReplaceMarkerWithLength(string sformat, ProductionClass mProd, OrderClass order, GS1_Content gs1, int iWeight, string sBarCode, Common.PrintTarget target, bool isRemoveSkb, out string errorLog)
            {
            errorLog = "";
            bool isBarCode = !(sBarCode == "");

            string[] separatedMarkers = GetSeparatedMarkersGs1(sformat);
            // Without any parenthesised AI the whole string is one segment. Text before the first
            // AI belongs to no segment and stays in resString as written.
            if(separatedMarkers == null || separatedMarkers.Length == 0)
                {
                separatedMarkers = new string[1] { sformat };
                }
            string resString = sformat;
            bool isReplaced = true;
            foreach(string mstr in separatedMarkers)
                {
                string patternLocal = @"\&[^\&]+\&(\:\d+)*";
                MatchCollection localMatchs = Regex.Matches(mstr, patternLocal);
                // For example, "(10)&партия&;(3103)" gives a marker segment "(10)&партия&;",
                // handled here, and a bare segment "(3103)", handled in the else branch.
                if(localMatchs.Count > 0)
                    {
                    string sLocalRes = mstr;
                    // With isRemoveSkb the segment is rewritten in resString through
                    // BarCodes.ReplaceSkb, and each ';' becomes the ASCII group separator 0x1D,
                    // before the marker values are substituted into it.
                    if(isRemoveSkb)
                        {
                        sLocalRes = BarCodes.ReplaceSkb(sLocalRes);
                        sLocalRes = sLocalRes.Replace(';', '\x001d');
                        resString = resString.Replace(mstr, sLocalRes);
                        }

                    foreach(Match LM in localMatchs)
                        {
                        string sInsert;
                        bool iiii = ReplaceLocalMarker(LM.Value, mProd, order, gs1, iWeight, sBarCode, target, out sInsert);
                        if(!iiii)
                            {
                            errorLog = $"Ошибка маркера \"{LM.Value}\"";
                            }

                        isReplaced &= iiii;
                        // Barcode content never receives an empty marker value; a single space is
                        // inserted instead.
                        if(isBarCode && sInsert == "")
                            {
                            sInsert = " ";
                            }

                        // string.Replace swaps every occurrence, so a marker that appears twice is
                        // resolved once and both copies get the same value.
                        resString = resString.Replace(LM.Value, sInsert);
                        }
                    }
                else
                    {
                    string sLocalRes;
                    // A segment without markers, such as "(3103)" or "(10)ABC;", gets a fixed or
                    // computed AI value; the bool result is ignored. With weight 250, "(3103)"
                    // becomes "(3103)000250".
                    _ = ReplaceEmptyMarker(mstr, mProd, gs1, iWeight, isBarCode, isRemoveSkb,out sLocalRes);
                    resString = resString.Replace(mstr, sLocalRes);
                    }
                }

            // One failed marker, such as an over-long value for a :length, discards all the work
            // and turns the whole field empty.
            if(!isReplaced)
                {
                return "";
                }

            return resString;
            }

        /// <summary>
        /// Accepts a segment made of one AI of 2 to 4 digits in parentheses, a non-empty payload
        /// and an optional trailing ';', and keeps the payload as typed. With isReplaceSkb the
        /// parentheses are dropped and ';' becomes 0x1D, so "(10)AB12;" gives "10AB12" followed by
        /// 0x1D. A bare AI such as "(01)" or "(01);" has an empty payload and returns false, so
        /// ReplaceEmptyMarker can fill it.
        /// </summary>
        private static bool TryKeepFixedGs1Value(string value, bool isReplaceSkb, out string sResult)
            {
            sResult = "";
            // The lazy payload group lets the optional third group capture a final semicolon
            // instead of leaving it in the payload.
            Match fixedGs1Match = Regex.Match(value, @"^(\(\d{2,4}\))(.*?)(;?)$");
            if(!fixedGs1Match.Success)
                {
                return false;
                }

            var ai = fixedGs1Match.Groups[1].Value;
            var payload = fixedGs1Match.Groups[2].Value;
            bool hasTrailingSeparator = fixedGs1Match.Groups[3].Value == ";";

            if(string.IsNullOrEmpty(payload))
                {
                return false;
                }

            var pureAi = ai.Trim(new char[] { '(', ')' });
            sResult = (isReplaceSkb ? pureAi : ai) + payload;
            if(hasTrailingSeparator)
                {
                sResult += isReplaceSkb ? "\x001d" : ";";
                }

            return true;
            }

        /// <summary>
        /// Fills a bare AI from data. (01) takes the GTIN padded to 14 digits; (21) and (93) come
        /// from gs1; any (31 AI becomes (3103) with the weight; (11) is the production date and
        /// (17) the production date plus StorLife days, both as yymmdd. The checks use Contains and
        /// run in that order, so the first match wins. Unknown segments pass through unchanged, and
        /// the method always returns true.
        /// </summary>
        private static bool ReplaceEmptyMarker(string value, ProductionClass prod, GS1_Content gs1, int iWeight, bool isBarCode, bool isReplaceSkb, out string sResult)
            {
            // A segment that already has a payload is kept, so only bare AIs are filled
            // automatically; "(01)" followed by digits is left exactly as typed.
            if(TryKeepFixedGs1Value(value, isReplaceSkb, out sResult))
                {
                return true;
                }

            // A trailing ';' is noted so the separator can be added back after replacement; a
            // value that is only ";" does not count.
            bool hasTrailingSeparator = value.Length > 1 && value[value.Length - 1] == ';';
            if(gs1 == null)
                {
                // A null gs1 is replaced by a local object, so the values written into it below
                // are not seen by the caller.
                gs1 = new GS1_Content();
                }

            if(prod != null && value.Contains("(01)"))
                {
                sResult = isReplaceSkb ? "01" + prod.GTIN.PadLeft(14, '0') : "(01)" + prod.GTIN.PadLeft(14, '0');
                }
            else if(value.Contains("(21)"))
                {
                // An empty serial is filled with a fixed value that is stored back into gs1. When
                // gs1 is the shared object from ConvertDataFromProd, later fields in the same call
                // read that value too.
                if(gs1.s21_SN == "")
                    {
                    gs1.s21_SN = "05test21";
                    }
                sResult = isReplaceSkb ? "21" + gs1.s21_SN : "(21)" + gs1.s21_SN;
                }
            else if(value.Contains("(31"))
                {
                // Every 31xx AI is written as 3103 with the weight zero-padded to 6 digits: weight
                // 250 gives (3103)000250. A weight above 999999 gives more than 6 digits.
                sResult = isReplaceSkb ? $"3103{iWeight:000000}" : $"(3103){iWeight:000000}";
                }
            else if(value.Contains("(93)"))
                {
                if(gs1.s93_CriptoCode == "")
                    {
                    gs1.s93_CriptoCode = "test";
                    }
                sResult = isReplaceSkb ? "93" + gs1.s93_CriptoCode : "(93)" + gs1.s93_CriptoCode;
                }
            else if(prod != null && value.Contains("(11)"))
                {
                DateTime prINdate = prod.WorkDate;
                // (11) writes WorkDate as yymmdd: day 9 of month 4 in a year ending 26 gives
                // 260409.
                sResult = isReplaceSkb ? $"11{prINdate.Year % 100:00}{prINdate.Month:00}{prINdate.Day:00}" : $"(11){prINdate.Year % 100:00}{prINdate.Month:00}{prINdate.Day:00}";
                }
            else if(prod != null && value.Contains("(17)"))
                {
                DateTime prINdate = prod.WorkDate.AddDays(prod.StorLife);
                sResult = isReplaceSkb ? $"17{prINdate.Year % 100:00}{prINdate.Month:00}{prINdate.Day:00}" : $"(17){prINdate.Year % 100:00}{prINdate.Month:00}{prINdate.Day:00}";
                }
            else
                {
                sResult = value;
                }

            // The segment's own ';', which is present when the value passed through unchanged, is
            // trimmed, and exactly one separator is added back, either ';' or 0x1D.
            if(hasTrailingSeparator)
                {
                if(isReplaceSkb)
                    {
                    sResult = sResult.TrimEnd(';') + "\x001d";
                    }
                else
                    {
                    sResult = sResult.TrimEnd(';') + ";";
                    }
                }
            return true;
            }

        /// <summary>
        /// Splits "&amp;name&amp;:n" into the name and the minimum length n, then calls
        /// ReplaceMarker. It returns false with empty text when n does not parse, for example when
        /// it overflows int, or when prod or gs1 is null. An empty marker yields empty text and
        /// succeeds.
        /// </summary>
        private static bool ReplaceLocalMarker(string value, ProductionClass prod, OrderClass order, GS1_Content gs1, int iWeight, string sBarCode, Common.PrintTarget target, out string sResult)
            {
            if(value == "")
                {
                sResult = "";
                return true;
                }
            int minLength = 0;
            // A colon inside the marker name also splits here; the piece after it still ends with
            // '&', so it fails to parse and the marker fails.
            string[] lmParams = value.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if(lmParams.Length > 1)
                {
                if(!Int32.TryParse(lmParams[1], out minLength))
                    {
                    sResult = "";
                    return false;
                    }
                }
            if(prod != null && gs1 != null)
                {
                return ReplaceMarker(lmParams[0], minLength, prod, order, iWeight, gs1, sBarCode, target, out sResult);
                }
            else
                {
                sResult = "";
                return false;
                }
            }

        /// <summary>
        /// Resolves one marker name from product, order and gs1 data. Each check is an independent
        /// if using Contains, so when the string holds several names the last matching check wins,
        /// and a name matching none leaves the result empty. With a barcode type, numbers are raw
        /// integers; without one, weights and tare are divided by 1000 and prices by 100, then
        /// formatted with the current culture's decimal separator. A positive MinCount then forces
        /// an exact length.
        /// </summary>
        public static bool ReplaceMarker(string marker, int MinCount, ProductionClass mProd, OrderClass order, int Weight, GS1_Content gs1, string BarCodeType, Common.PrintTarget printTarget, out string sResult)
            {
            sResult = "";
            // dexp is WorkDate plus StorLife days and feeds every expiry marker.
            DateTime dprod = mProd.WorkDate;
            DateTime dexp = dprod.AddDays(mProd.StorLife);
            bool isBarCode = BarCodeType != "";

            if(isBarCode)
                {
                // Barcode weights are integers: weight 1234 gives 1234, then 123 for &вес02& and
                // 12 for &вес01&, using integer division.
                if(marker.Contains("&вес&"))
                    {
                    sResult = String.Format("{0}", Weight);
                    }

                if(marker.Contains("&вес02&"))
                    {
                    sResult = String.Format("{0}", Weight / 10);
                    }

                if(marker.Contains("&вес01&"))
                    {
                    sResult = String.Format("{0}", Weight / 100);
                    }

                if(marker.Contains("&нетто&"))
                    {
                    sResult = String.Format("{0}", Weight);
                    }

                // In barcode mode the format places the arguments as year, month, day: day 9 of
                // month 4 in a year ending 26 gives 260409, while text mode gives 090426.
                if(marker.Contains("&ddmmyy&"))
                    {
                    sResult = String.Format("{2:00}{1:00}{0:00}", dprod.Day, dprod.Month, dprod.Year % 100);
                    }

                // In barcode mode, &годен& gives the day of year plus the year (such as 04526)
                // only for EAN13+5 with length 5; otherwise it gives the expiry date as yymmdd. In
                // text mode it gives the shelf life in days.
                if(marker.Contains("&годен&"))
                    {
                    if(BarCodeType == "EAN13+5" && MinCount == 5)
                        {
                        sResult = String.Format("{0:000}{1:00}", dexp.DayOfYear, dexp.Year % 100);
                        }
                    else
                        {
                        sResult = String.Format("{2:00}{1:00}{0:00}", (dexp).Day, (dexp).Month, (dexp).Year % 100);
                        }

                    }
                }
            else
                {
                if(marker.Contains("&вес&"))
                    {
                    // Text weights are Weight / 1000 with three, two or one decimals: 1234 gives
                    // 1.234, 1.23 and 1.2.
                    sResult = String.Format("{0:0.000}", Weight / 1000.0);
                    }

                if(marker.Contains("&вес02&"))
                    {
                    sResult = String.Format("{0:0.00}", Weight / 1000.0);
                    }

                if(marker.Contains("&вес01&"))
                    {
                    sResult = String.Format("{0:0.0}", Weight / 1000.0);
                    }

                if(marker.Contains("&нетто&"))
                    {
                    sResult = String.Format("{0:0.000}", Weight / 1000.0);
                    }

                if(marker.Contains("&ddmmyy&"))
                    {
                    sResult = String.Format("{0:00}{1:00}{2:00}", dprod.Day, dprod.Month, dprod.Year % 100);
                    }

                if(marker.Contains("&годен&"))
                    {
                    sResult = String.Format("{0}", mProd.StorLife.ToString());
                    }
                }

            if(isBarCode)
                {
                // Gross adds mProd.Tare to the weight before formatting, raw in barcode mode and
                // divided by 1000 in text mode.
                if(marker.Contains("&брутто&"))
                    {
                    sResult = String.Format("{0}", Weight + mProd.Tare);
                    }
                }
            else
                {
                if(marker.Contains("&брутто&"))
                    {
                    sResult = String.Format("{0:0.000}", (Weight + mProd.Tare) / 1000.0);
                    }
                }

            // &короб&, &колво& and &паллет& always give 0.
            if(marker.Contains("&короб&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&колво&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&паллет&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&заказ&"))
                {
                // Order markers read from order; a null order throws a NullReferenceException
                // here, which ConvertDataFromProd logs before leaving that field out.
                sResult = String.Format("{0}", order.OrderName);
                }

            if(marker.Contains("&номер&"))
                {
                sResult = String.Format("{0}", order.OrderNum);
                }

            if(isBarCode)
                {
                if(marker.Contains("&стоим&"))
                    {
                    // Cost in barcode mode is price * weight / 1000, truncated: price 12990 and
                    // weight 1234 give 16029. Text mode divides by 100000 instead, giving 160.30.
                    sResult = String.Format("{0}", (int)((double)mProd.Price * Weight / 1000.0));
                    }
                }
            else
                {
                if(marker.Contains("&стоим&"))
                    {
                    sResult = String.Format("{0:0.00}", (double)mProd.Price * Weight / 100000.0);
                    }
                }

            if(marker.Contains("&наименование&"))
                {
                sResult = String.Format("{0}", mProd.NameForShild);
                }

            if(marker.Contains("&состав&"))
                {
                sResult = String.Format("{0}", mProd.Compound);
                }

            if(isBarCode)
                {
                if(marker.Contains("&цена&"))
                    {
                    sResult = String.Format("{0}", mProd.Price);
                    }
                }
            else
                {
                if(marker.Contains("&цена&"))
                    {
                    // The text price is Price / 100 with two decimals: 12990 gives 129.90.
                    sResult = String.Format("{0:0.00}", mProd.Price / 100.0);
                    }
                }

            if(isBarCode)
                {
                if(marker.Contains("&тара&"))
                    {
                    sResult = String.Format("{0}", mProd.Tare);
                    }
                }
            else
                {
                if(marker.Contains("&тара&"))
                    {
                    sResult = String.Format("{0:0.000}", mProd.Tare / 1000.0);
                    }
                }

            if(isBarCode)
                {
                if(marker.Contains("&таракороб&"))
                    {
                    sResult = String.Format("{0}", mProd.BoxTare);
                    }
                }
            else
                {
                if(marker.Contains("&таракороб&"))
                    {
                    sResult = String.Format("{0:0.000}", mProd.BoxTare / 1000.0);
                    }
                }

            if(BarCodeType.ToUpper().Contains("EAN13"))
                {
                if(marker.Contains("&gtin&"))
                    {
                    // EAN-13 needs 12 digits. A GTIN longer than 12 keeps the 12 characters before
                    // its last one. For example, "04601234567890" gives "460123456789". A
                    // shorter one is padded with zeros on the left.
                    sResult = String.Format("{0}", mProd.GTIN.Length > 12 ? mProd.GTIN.Substring(mProd.GTIN.Length - 13, 12) : mProd.GTIN.PadLeft(12, '0'));
                    }

                if(marker.Contains("&gtin2&"))
                    {
                    sResult = String.Format("{0}", mProd.GTIN_2.Length > 12 ? mProd.GTIN_2.Substring(mProd.GTIN_2.Length - 13, 12) : mProd.GTIN_2.PadLeft(12, '0'));
                    }

                if(marker.Contains("&gtin_заказа&"))
                    {
                    // &gtin_заказа& is always zeros: 12 with an EAN13 type and 13 otherwise.
                    sResult = String.Format("{0}", "000000000000");
                    }

                }
            else
                {
                if(marker.Contains("&gtin&"))
                    {
                    // Outside EAN13 types, GTINs are inserted unchanged at any length.
                    sResult = String.Format("{0}", mProd.GTIN.ToString());
                    }

                if(marker.Contains("&gtin2&"))
                    {
                    sResult = String.Format("{0}", mProd.GTIN_2.ToString());
                    }

                if(marker.Contains("&gtin_заказа&"))
                    {
                    sResult = String.Format("0{0}", "000000000000");
                    }

                }

            if(marker.Contains("&ддмм&"))
                {
                sResult = String.Format("{0:00}{1:00}", dprod.Day, dprod.Month);
                }

            if(marker.Contains("&ммдд&"))
                {
                sResult = String.Format("{0:00}{1:00}", dprod.Month, dprod.Day);
                }

            if(marker.Contains("&дддгг&"))
                {
                // Day of year in 3 digits followed by the year in 2: day 45 of a year ending 26
                // gives 04526. The neighbouring production-date markers use WorkDate in the orders
                // their names show.
                sResult = String.Format("{0:000}{1:00}", dprod.DayOfYear, dprod.Year % 100);
                }

            if(marker.Contains("&ддммгг&"))
                {
                sResult = String.Format("{0:00}{1:00}{2:00}", dprod.Day, dprod.Month, dprod.Year % 100);
                }

            if(marker.Contains("&ггммдд&"))
                {
                sResult = String.Format("{2:00}{1:00}{0:00}", dprod.Day, dprod.Month, dprod.Year % 100);
                }

            if(marker.Contains("&годен_дддгг&"))
                {
                // The expiry markers below repeat the production-date formats, computed from dexp.
                sResult = String.Format("{0:000}{1:00}", dexp.DayOfYear, dexp.Year % 100);
                }

            if(marker.Contains("&годен_ддммгг&"))
                {
                sResult = String.Format("{0:00}{1:00}{2:00}", (dexp).Day, (dexp).Month, (dexp).Year % 100);
                }

            if(marker.Contains("&годен_ггммдд&"))
                {
                sResult = String.Format("{2:00}{1:00}{0:00}", (dexp).Day, (dexp).Month, (dexp).Year % 100);
                }

            if(marker.Contains("&годен_дд&"))
                {
                sResult = String.Format("{0}", mProd.StorLife.ToString());
                }

            if(marker.Contains("&plu&"))
                {
                sResult = String.Format("{0}", mProd.PLU.ToString());
                }

            if(marker.Contains("&линия&"))
                {
                sResult = String.Format("{0}", mProd.LineId);
                }

            if(marker.Contains("&партия&"))
                {
                sResult = String.Format("{0}", order.Batch);
                }

            if(marker.Contains("&заказчик&"))
                {
                sResult = String.Format("{0}", order.Customer);
                }

            if(marker.Contains("&серия&"))
                {
                sResult = String.Format("{0}", order.Serial);
                }

            if(marker.Contains("&поле1&"))
                {
                sResult = String.Format("{0}", mProd.Field1);
                }

            if(marker.Contains("&поле2&"))
                {
                sResult = String.Format("{0}", mProd.Field2);
                }

            if(marker.Contains("&поле3&"))
                {
                sResult = String.Format("{0}", mProd.Field3);
                }

            if(marker.Contains("&поле4&"))
                {
                sResult = String.Format("{0}", mProd.Field4);
                }

            if(marker.Contains("&поле5&"))
                {
                sResult = String.Format("{0}", mProd.Field5);
                }

            if(marker.Contains("&поле6&"))
                {
                sResult = String.Format("{0}", mProd.Field6);
                }

            if(marker.Contains("&поле7&"))
                {
                sResult = String.Format("{0}", mProd.Field7);
                }

            if(marker.Contains("&поле8&"))
                {
                sResult = String.Format("{0}", mProd.Field8);
                }

            if(marker.Contains("&поле9&"))
                {
                sResult = String.Format("{0}", mProd.Field9);
                }

            if(marker.Contains("&поле10&"))
                {
                sResult = String.Format("{0}", mProd.Field10);
                }

            if(marker.Contains("&поле11&"))
                {
                sResult = String.Format("{0}", mProd.Field11);
                }

            if(marker.Contains("&поле12&"))
                {
                sResult = String.Format("{0}", mProd.Field12);
                }

            if(marker.Contains("&поле13&"))
                {
                sResult = String.Format("{0}", mProd.Field13);
                }

            if(marker.Contains("&поле14&"))
                {
                sResult = String.Format("{0}", mProd.Field14);
                }

            if(marker.Contains("&поле15&"))
                {
                sResult = String.Format("{0}", mProd.Field15);
                }

            if(marker.Contains("&полезаказа1&"))
                {
                sResult = String.Format("{0}", order.OrderField1);
                }

            if(marker.Contains("&полезаказа2&"))
                {
                sResult = String.Format("{0}", order.OrderField2);
                }

            if(marker.Contains("&полезаказа3&"))
                {
                sResult = String.Format("{0}", order.OrderField3);
                }

            if(marker.Contains("&полезаказа4&"))
                {
                sResult = String.Format("{0}", order.OrderField4);
                }

            if(marker.Contains("&полезаказа5&"))
                {
                sResult = String.Format("{0}", order.OrderField5);
                }

            if(marker.Contains("&полезаказа6&"))
                {
                sResult = String.Format("{0}", order.OrderField6);
                }

            if(marker.Contains("&полезаказа7&"))
                {
                sResult = String.Format("{0}", order.OrderField7);
                }

            if(marker.Contains("&полезаказа8&"))
                {
                sResult = String.Format("{0}", order.OrderField8);
                }

            if(marker.Contains("&полезаказа9&"))
                {
                sResult = String.Format("{0}", order.OrderField9);
                }

            if(marker.Contains("&полезаказа10&"))
                {
                sResult = String.Format("{0}", order.OrderField10);
                }

            if(marker.Contains("&логин&"))
                {
                // &логин& and &полелогина1& give fixed words, and &логин_id& gives 0.
                sResult = String.Format("{0}", "Логин");
                }

            if(marker.Contains("&логин_id&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&полелогина1&"))
                {
                sResult = String.Format("{0}", "поле логина");
                }

            if(marker.Contains("&серия_чз&"))
                {
                // The GS1 markers read the gs1 fields as they are now; ReplaceEmptyMarker may
                // already have filled s21_SN or s93_CriptoCode in an earlier segment or field when
                // gs1 is shared.
                sResult = String.Format("{0}", gs1.s21_SN);
                }

            if(marker.Contains("&код91&"))
                {
                sResult = String.Format("{0}", gs1.s91_CriptoKey);
                }

            if(marker.Contains("&код92&"))
                {
                sResult = String.Format("{0}", gs1.s92_CriptoTail);
                }

            if(marker.Contains("&код93&"))
                {
                sResult = String.Format("{0}", gs1.s93_CriptoCode);
                }

            if(marker.Contains("&uid&"))
                {
                sResult = String.Format("{0}", 0);
                }

            // &gsp& is cut to its first MinCount characters when it is long enough, so it never
            // fails the length check below: GSP "ABCDEFG" with :4 gives "ABCD", and "AB" with :4
            // is padded to "00AB".
            string gspstr = (MinCount > 0 && mProd.GSP.Length >= MinCount) ? mProd.GSP.Substring(0, MinCount) : mProd.GSP;
            if(marker.Contains("&gsp&"))
                {
                sResult = String.Format("{0}", gspstr);
                }

            if(marker.Contains("&измер1&"))
                {
                // &измер1& keeps the last MinCount characters of GlobalCount: 12345 with :3 gives
                // 345.
                sResult = String.Format("{0}",gs1.GlobalCount);
                if (MinCount > 0  && sResult.Length > MinCount)
                    sResult = sResult.Substring(sResult.Length - MinCount);
                }

            if(marker.Contains("&измер2&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&короб_id&"))
                {
                sResult = String.Format("{0}", 0);
                }

            if(marker.Contains("&databar&"))
                {
                sResult = String.Format("{0}", mProd.lastGs1Databar);
                }

            // In text mode an empty or blank result becomes the marker's description. This happens
            // before the length check, so a long description can fail it.
            sResult = ApplyDefaultTextMarkerValue(marker, sResult, isBarCode);

            // MinCount sets an exact length: &партия&:6 with batch A12 gives 000A12, while batch
            // 1234567 fails, which empties the caller's whole field.
            if(MinCount > 0 && sResult.Length > MinCount)
                {
                //слишком длинная строка не подходит под требуемый формат
                sResult = "";
                return false;
                }

            else if(MinCount > 0)
                {
                sResult = sResult.PadLeft(MinCount, '0');
                }

            return true;
            }

        /// <summary>
        /// Looks up the full marker string, without its :n suffix, ordinally and ignoring case.
        /// Barcode mode, a non-blank value or a marker with no entry all return currentValue
        /// unchanged.
        /// </summary>
        private static string ApplyDefaultTextMarkerValue(string marker, string currentValue, bool isBarCode)
            {
            if(isBarCode || !string.IsNullOrWhiteSpace(currentValue))
                {
                return currentValue;
                }

            var markerInfo = Common.FieldMarkers.Markers.FirstOrDefault(x => string.Equals(x.value, marker, StringComparison.OrdinalIgnoreCase));
            return markerInfo?.description ?? currentValue;
            }
        /// <summary>
        /// Разделение сложного формата с префиксом на подстроки вида : "(ccc)xxxx"
        /// </summary>
        /// <param name="format">входная строка для разделения</param>
        /// <returns>разделенные строки в массиве, если подстрок нет - null</returns>
        public static string[] GetSeparatedMarkersGs1(string format)
            {
            // Each match starts at a parenthesised AI of 2 to 4 digits and runs up to the next
            // '('. "(01)&gtin&(10)&партия&;" gives "(01)&gtin&" and "(10)&партия&;". A '(' inside
            // data ends the segment, and text after it that is not an AI belongs to no segment.
            string pattern = @"\(\d{2,4}\)[^\(]*";
            MatchCollection substrings = Regex.Matches(format, pattern);
            if(substrings.Count == 0)
                {
                return null;
                }
            else
                {
                string[] result = new string[substrings.Count];
                for(int i = 0; i < substrings.Count; i++)
                    {
                    result[i] = substrings[i].Value;
                    }
                return result;
                }
            }
        /// <summary>
        /// Exact, case-sensitive lookup of 17 product markers (поле1 to поле15, наименование and
        /// состав); any other marker gives empty text. A null mProd throws only when one of these
        /// names matches.
        /// </summary>
        public static string GetMarkervalue(string marker, ProductionClass mProd)
            {
            if(marker == "&поле1&")
                return mProd.Field1;
            if(marker == "&поле2&")
                return mProd.Field2;
            if(marker == "&поле3&")
                return mProd.Field3;
            if(marker == "&поле4&")
                return mProd.Field4;
            if(marker == "&поле5&")
                return mProd.Field5;
            if(marker == "&поле6&")
                return mProd.Field6;
            if(marker == "&поле7&")
                return mProd.Field7;
            if(marker == "&поле8&")
                return mProd.Field8;
            if(marker == "&поле9&")
                return mProd.Field9;
            if(marker == "&поле10&")
                return mProd.Field10;
            if(marker == "&поле11&")
                return mProd.Field11;
            if(marker == "&поле12&")
                return mProd.Field12;
            if(marker == "&поле13&")
                return mProd.Field13;
            if(marker == "&поле14&")
                return mProd.Field14;
            if(marker == "&поле15&")
                return mProd.Field15;
            if(marker == "&наименование&")
                return mProd.NameForShild;
            if(marker == "&состав&")
                return mProd.Compound;
            return "";

            }
        /// <summary>
        /// Mirrors GetMarkervalue: for the same 17 names it writes value into the matching product
        /// member and returns true; for any other marker it changes nothing and returns false.
        /// </summary>
        public static bool SetMarkervalue(string marker, ref ProductionClass mProd, string value)
            {
            if(marker == "&поле1&")
                {
                mProd.Field1 = value; return true;
                }
            if(marker == "&поле2&")
                {
                mProd.Field2 = value; return true;
                }
            if(marker == "&поле3&")
                {
                mProd.Field3 = value; return true;
                }
            if(marker == "&поле4&")
                {
                mProd.Field4 = value; return true;
                }
            if(marker == "&поле5&")
                {
                mProd.Field5 = value; return true;
                }
            if(marker == "&поле6&")
                {
                mProd.Field6 = value; return true;
                }
            if(marker == "&поле7&")
                {
                mProd.Field7 = value; return true;
                }
            if(marker == "&поле8&")
                {
                mProd.Field8 = value; return true;
                }
            if(marker == "&поле9&")
                {
                mProd.Field9 = value; return true;
                }
            if(marker == "&поле10&")
                {
                mProd.Field10 = value; return true;
                }
            if(marker == "&поле11&")
                {
                mProd.Field11 = value; return true;
                }
            if(marker == "&поле12&")
                {
                mProd.Field12 = value; return true;
                }
            if(marker == "&поле13&")
                {
                mProd.Field13 = value; return true;
                }
            if(marker == "&поле14&")
                {
                mProd.Field14 = value; return true;
                }
            if(marker == "&поле15&")
                {
                mProd.Field15 = value; return true;
                }
            if(marker == "&наименование&")
                {
                mProd.NameForShild = value; return true;
                }
            if(marker == "&состав&")
                {
                mProd.Compound = value; return true;
                }
            return false;
            }

        }

    }
