/*
 * Turns label templates into printable content. ConvertDataFromProd copies each field of one label
 * and fills it by field type and barcode format, calling ReplaceMarkerWithLength, which cuts GS1
 * (AI) blocks out with GetSeparatedMarkersGs1, resolves &name&:n markers through
 * ReplaceLocalMarker and ReplaceMarker, and fills bare AIs through ReplaceEmptyMarker. A non-empty
 * barcode type gives raw integer values, while an empty one gives decimals and fallback
 * descriptions. GetDataStringToPrint expands date templates, and GetByteDataFromBitmap packs a
 * bitmap into padded 1-bit rows at four rotations. The product's lastGs1Databar and the passed
 * GS1_Content are shared state that these calls read and write.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ShildConverter
{
    /// <summary>
    /// Every member is static, so nothing is kept between calls except what is written into the
    /// passed product, GS1 content, field lists and label objects.
    /// </summary>
    class DataConvert
    {
       
        /// <summary>
        /// Replaces every occurrence of one format letter in data with the composite-format slot
        /// that GetDataStringToPrint later fills: slot 0 is year mod 100, 1 month, 2 day, 3 hour, 4
        /// minute, 5 second, 6 day of year, 7 day of week and 8 week of year. Y prepends a literal
        /// 20 to the two-digit year. With isRealData false, the month, day, minute and second slots
        /// drop the :00 padding because the preview arguments are words. Any other letter returns
        /// false and leaves data untouched.
        /// </summary>
        static bool ReplacePartForPrint(char Key, ref string data, bool isRealData)
        {

            string value = "";
            switch (Key)
            {
                case 'Y': value = "20{0:00}"; break;
                case 'y': value = "{0:00}"; break;
                case 'M': value = (isRealData ? "{1:00}" : "{1}"); break;
                case 'D': value = (isRealData ? "{2:00}" : "{2}"); break;
                case 'h': value = "{3}"; break;
                case 'm': value = (isRealData ? "{4:00}" : "{4}"); break;
                case 's': value = (isRealData ? "{5:00}" : "{5}"); break;
                case 'G': value = "{6}"; break;
                case 'W': value = "{7}"; break;
                case 'L': value = "{8}"; break;
                default: return false;
            }
            // Every occurrence is replaced, including letters inside literal words of the
            // template, so a template word such as "Made" would also have its M turned into a
            // slot.
            data = data.Replace(Key.ToString(), value);
            return true;
        }

        /// <summary>
        /// Formats the current local date with zero padding, as 4-2-2 digits year-month-day when
        /// YearFirst is set and as day-month-year otherwise; day 7 of month 3 gives ...-03-07 or
        /// 07-03-....
        /// </summary>
        public static string GetDateTextNow(bool YearFirst)
        {
            DateTime now = DateTime.Now;

            int d = now.Day;
            int m = now.Month;
            int y = now.Year;
            if (YearFirst)
                return string.Format("{0:0000}-{1:00}-{2:00}", y, m, d);
            else
                return string.Format("{0:00}-{1:00}-{2:0000}", d, m, y);
        }

        /// <summary>
        /// Packs the bitmap at 1 bit per pixel, most significant bit first. A 1 stands for pure
        /// white or any zero-alpha pixel, and a 0 for every other colour, so near-white counts as
        /// dark. Each output row is padded with 1 bits to a whole byte. For 90 and 270 the output
        /// rows follow bitmap columns, so row length comes from the height. Returns the byte count,
        /// -1 for a null bitmap, or 0 after a logged exception.
        /// </summary>
        public static int GetByteDataFromBitmap(SKBitmap bmp, int Angle, out ShildBmpInfo shildBMP)
        {
            if (bmp == null)
            {
                shildBMP = null;
                return -1;
            }
            // The instance is created before any work, so the out value is set on every path past
            // the null check.
            shildBMP = new ShildBmpInfo();
            try
            {
                // Pixels is row-major, so the pixel at row i and column j sits at i * Width + j;
                // the 0 and 180 cases walk it sequentially instead of computing that index.
                var col = bmp.Pixels;
                // c is the read position in col, a the write position in ba, data the byte being
                // built and ic the number of bits already shifted into it.
                int c = 0;
                int l;
                int a = 0, wb;
                byte data = 0;
                int ic = 0;
                byte[] ba;
                switch (Angle)
                {
                    case 90:
                    case 270:
                        // wb is the pad needed to reach a multiple of 8: a 10-pixel line gives wb
                        // 6, so each output row takes 16 bits (2 bytes), while a 16-pixel line
                        // gives wb 0.
                        l = bmp.Height; wb = l % 8;
                        if (wb != 0) wb = 8 - wb;
                        // One byte per 8 padded bits over all output rows; for 90 and 270 there
                        // are Width rows of Height pixels, so Height 10 and Width 20 give (10 + 6)
                        // * 20 / 8 = 40 bytes.
                        ba = new byte[((l + wb) * bmp.Width) / 8];
                        break;
                    default:
                        l = bmp.Width; wb = l % 8;
                        if (wb != 0) wb = 8 - wb;
                        ba = new byte[((l + wb) * bmp.Height) / 8];
                        break;
                }

                switch (Angle)
                {
                    case 0:
                        {
                            // Reads top to bottom and left to right; the wb padding bits follow
                            // each row's pixels.
                            for (int i = 0; i < bmp.Height; i++)
                            {
                                for (int j = 0; j < l + wb; j++)
                                {
                                    bool isWhite;
                                    if (j < l)
                                    {
                                        isWhite = (col[c] == SKColors.White || col[c] == SKColors.Transparent || col[c].Alpha == 0);
                                        c++;
                                    }
                                    else isWhite = true;
                                    // Shifts the buffered bits left and sets the new low bit for
                                    // white, so the first pixel of each group of 8 ends up as the
                                    // byte's top bit.
                                    data = isWhite ? (byte)((data << 1) + 1) : (byte)(data << 1);
                                    // A full byte is flushed and the accumulator reset; because
                                    // rows are padded to multiples of 8, a byte never spans two
                                    // output rows.
                                    if (++ic >= 8)
                                    {
                                        ba[a++] = data;
                                        data = 0;
                                        ic = 0;
                                    }
                                }
                            }
                        }
                        break;
                    case 180:
                        {
                            // Reading from the last pixel backwards reverses both the row order
                            // and the pixel order within each row, which turns the image by 180
                            // degrees.
                            c = col.Length - 1;
                            for (int i = bmp.Height - 1; i >= 0; i--)
                            {
                                // j counts down from the padded end, so in this case the padding
                                // bits come first in each output row, before the reversed pixels.
                                for (int j = l + wb - 1; j >= 0; j--)
                                {
                                    bool isWhite;
                                    // The extra range checks treat any position outside the pixel
                                    // data as white instead of reading past the array.
                                    if (j < l && j >=0 && c >=0) {
                                        isWhite = (col[c] == SKColors.White || col[c] == SKColors.Transparent || col[c].Alpha == 0);
                                        c--;
                                    }
                                    else isWhite = true;
                                    data = isWhite ? (byte)((data << 1) + 1) : (byte)(data << 1);
                                    if (++ic >= 8)
                                    {
                                        ba[a++] = data;
                                        data = 0;
                                        ic = 0;
                                    }
                                }
                            }
                        }
                        break;
                    case 270:
                        {
                            // Output rows are bitmap columns taken right to left, each read top to
                            // bottom with the padding at the end.
                            for (int j = bmp.Width - 1; j >= 0; j--)
                            {
                                for (int i = 0; i < l + wb; i++)
                                {
                                    bool isWhite;
                                    if (i < l)
                                    {
                                        try
                                        {
                                            // An index outside the pixel array is logged and that
                                            // pixel is taken as dark.
                                            isWhite = (col[i * bmp.Width + j] == SKColors.White || col[i * bmp.Width + j] == SKColors.Transparent || col[i * bmp.Width + j].Alpha == 0);
                                        }
                                        catch (Exception ex)
                                        {
                                            Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                            isWhite = false;
                                        }
                                    }
                                    else isWhite = true;
                                    data = isWhite ? (byte)((data << 1) + 1) : (byte)(data << 1);
                                    if (++ic >= 8)
                                    {
                                        try
                                        {
                                            ba[a++] = data;
                                            data = 0;
                                            ic = 0;
                                        }
                                        catch (Exception ex)
                                        {
                                            Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                            isWhite = false;
                                        }
                                    }
                                }
                            }

                        }
                        break;
                    case 90:
                        {
                            // Output rows are bitmap columns taken left to right, each read bottom
                            // to top; because i counts down from the padded length, the padding
                            // bits lead each row.
                            for (int j = 0; j < bmp.Width; j++)
                            {
                                for (int i = l + wb - 1; i >= 0; i--)
                                {
                                    bool isWhite;
                                    if (i < l)
                                    {
                                        try
                                        {
                                            isWhite = (col[i * bmp.Width + j] == SKColors.White || col[i * bmp.Width + j] == SKColors.Transparent || col[i * bmp.Width + j].Alpha == 0);
                                        }
                                        catch(Exception ex)
                                        {
                                            Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                            isWhite = false;
                                        }
                                    }
                                    else isWhite = true;
                                    data = isWhite ? (byte)((data << 1) + 1) : (byte)(data << 1);
                                    if (++ic >= 8)
                                    {
                                        try
                                        {
                                            ba[a++] = data;
                                            data = 0;
                                            ic = 0;
                                        }
                                        catch (Exception ex)
                                        {
                                            Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                                            isWhite = false;
                                        }
                                    }
                                }
                            }
                            
                        }
                        break;
                }
                // WidthBytes is the padded row length in bytes and HeigthPixels the number of
                // output rows, so their product equals the returned length.
                shildBMP.WidthBytes = (l + wb) / 8;
                shildBMP.HeigthPixels = (Angle==90 || Angle == 270) ? bmp.Width : bmp.Height;
                shildBMP.data = ba;
                return ba.Length;
            }
            catch (Exception ex)
            {
                // On failure shildBMP stays the partly filled instance created above, and the
                // caller gets 0 rather than -1.
                Common.Logging.LogCatch(ex, "GetByteDataFromBitmap");
                return 0;
            }
        }


        /// <summary>
        /// Real-data form of the four-argument overload, filling the slots with date numbers.
        /// </summary>
        public static string GetDataStringToPrint(DateTime dt, string sdata, int dayOff)
        {
            return GetDataStringToPrint(dt, sdata, dayOff, true);
        }

        /// <summary>
        /// Expands a date template for dt shifted by dayOff days. The Cyrillic day-month shortcuts
        /// are rewritten first, then each letter in chars becomes a format slot, and String.Format
        /// fills the slots with date numbers or, with isRealData false, with Russian preview words.
        /// The template must hold no other braces, because String.Format would reject or consume
        /// them. For example, "D.M" on day 5 of month 3 gives "05.03".
        /// </summary>
        public static string GetDataStringToPrint(DateTime dt, string sdata, int dayOff, bool isRealData)
        {
            char[] chars = new[] { 'D', 'M', 'Y', 'y', 'h', 'm', 's', 'G', 'W', 'L' };
            // The offset is applied before the week number and all slots are taken, so every part
            // describes the shifted date.
            dt = dt.AddDays(dayOff);
            // The shortcuts are handled before the letter pass; their Cyrillic text is not touched
            // by it, and the slots they leave contain no Latin letters for it to rewrite.
            sdata = sdata.Replace("&ддмм&", (isRealData? "{2:00}{1:00}":"{2}{1}"));
            sdata = sdata.Replace("&ммдд&", (isRealData ? "{1:00}{2:00}" : "{1}{2}"));
            int week = 1;
            // The week is computed only when an L is still present after the shortcut rewrite. It
            // uses the current culture's calendar, week rule and first day of week, so the same
            // date can get different weeks under different culture settings.
            if (sdata.Contains("L"))
            {
                DateTimeFormatInfo dfi = DateTimeFormatInfo.CurrentInfo;
                week = dfi.Calendar.GetWeekOfYear(dt, dfi.CalendarWeekRule, dfi.FirstDayOfWeek);
            }
            // The order of letters does not matter, because each replacement inserts only digits,
            // braces and colons, none of which is a later key letter.
            for (int i = 0; i < chars.Length; i++)
            {
                ReplacePartForPrint(chars[i], ref sdata, isRealData);
            }
            // Day of week is the enum value with Sunday as 0, and the hour is unpadded in both
            // modes; week stays 1 when no L was present, but no slot then uses it.
            if (isRealData)
                return String.Format(sdata, dt.Year % 100, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.DayOfYear, (int)dt.DayOfWeek, week);
            else
                return String.Format(sdata, "Год", "Месяц", "День", "Час", "Минуты", "Секунды", "День_года", "День недели", "Неделя года");
        }

        /// <summary>
        /// Rebuilds shild.Fields from copies of those entries in fields whose ShildID equals
        /// shild.id, keeping their order. On an exception it logs and returns false, and
        /// shild.Fields keeps whatever copies were added before the failure.
        /// </summary>
        public static bool CopyFieldsFromShild(ref lable_redo_v4.ShildClass shild, List<lable_redo_v4.FieldClass> fields)
        {
            try
            {
                shild.Fields.Clear();
                foreach (lable_redo_v4.FieldClass field in fields)
                {
                    if(field.ShildID == shild.id) shild.Fields.Add(field.Copy());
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
        /// Shortest form: no incoming GS1 content and no error report, though a false result still
        /// means a field failed.
        /// </summary>
        public static bool ConvertDataFromProd(ref lable_redo_v4.ShildClass shild, List<lable_redo_v4.FieldClass> fields, lable_redo_v4.ProductionClass prod, lable_redo_v4.OrderClass ord, double dWeigth, lable_redo_v4.Settings _settings)
        {
            return ConvertDataFromProd(ref shild, fields, prod, ord, dWeigth, _settings, null, out _);
        }

        /// <summary>
        /// Same as the full form but discards the failing field's inner index.
        /// </summary>
        public static bool ConvertDataFromProd(ref lable_redo_v4.ShildClass shild, List<lable_redo_v4.FieldClass> fields, lable_redo_v4.ProductionClass prod, lable_redo_v4.OrderClass ord, double dWeigth1, lable_redo_v4.Settings _settings, lable_redo_v4.GS1_Content gs1_in, out string errorLog)
        {
            return ConvertDataFromProd(ref shild, fields, prod, ord, dWeigth1, _settings, gs1_in, out errorLog, out _);
        }

        /// <summary>
        /// Fills shild.Fields with processed copies of every field in fields that belongs to this
        /// label, resolving markers by field type and barcode format. A barcode field whose markers
        /// fail is left out. The error kept is the first one, unless a later failing field is
        /// selected, which then takes over. The method returns false with that message and the
        /// field's InnerIndex, while the successful fields stay in shild.Fields. An exception in
        /// one field is logged and that field skipped without marking an error.
        /// </summary>
        public static bool ConvertDataFromProd(ref lable_redo_v4.ShildClass shild, List<lable_redo_v4.FieldClass> fields, lable_redo_v4.ProductionClass prod, lable_redo_v4.OrderClass ord, double dWeigth1, lable_redo_v4.Settings _settings, lable_redo_v4.GS1_Content gs1_in, out string errorLog, out int errorFieldInnerIndex)
        {
            // Without caller content a new GS1_Content(true) is used. The DataMatrix, GS1-128, QR
            // and DataBar branches share this one instance, while the other branches get a fresh
            // one that carries only GlobalCount.
            lable_redo_v4.GS1_Content gs1 = (gs1_in != null) ? gs1_in : new lable_redo_v4.GS1_Content(true);
            string data = "";
            // On success errorLog ends empty and errorFieldInnerIndex stays -1.
            errorLog = "";
            errorFieldInnerIndex = -1;
            bool hasError = false;
            string firstErrorLog = "";
            int firstErrorFieldInnerIndex = -1;
            lable_redo_v4.FieldClass field;
            // The check runs before Fields.Clear, so an invalid call leaves the label untouched.
            // fields itself and every entry's sFormat and Content must be non-null, because the
            // scan below runs outside any try.
            if (prod == null || shild == null || shild.Fields == null) return false;
            shild.Fields.Clear();
            // Cleared so that a &databar& marker never reads the DataBar text of an earlier call.
            prod.lastGs1Databar = "";
            int databarFieldIndex = -1;
            int databarMarkerIndex = -1;
            // Records the last DataBar field and the last field using the &databar& marker on this
            // label.
            for (int r = 0; r < fields.Count; r++)
            {
                if (fields[r].sFormat.ToUpper().Contains("GS1 DATABAR") && fields[r].ShildID == shild.id)
                    databarFieldIndex = r;
                if (fields[r].Content.Contains("&databar&") && fields[r].ShildID == shild.id)
                    databarMarkerIndex = r;
            }
            // The marker field is moved to the end of the caller's list, with id set to 0, so it
            // is processed after the DataBar field has stored prod.lastGs1Databar. This changes
            // the passed list itself, and later calls see the new order.
            if (databarFieldIndex >= 0 && databarMarkerIndex >= 0 && databarFieldIndex > databarMarkerIndex)
            {
                field = fields[databarMarkerIndex];
                fields.RemoveAt(databarMarkerIndex);
                field.id = 0;
                fields.Add(field);
            }
            foreach (lable_redo_v4.FieldClass field_old in fields)
            {
                try
                {
                    // Each field starts with no error, so a failed marker of an earlier text
                    // field is not read as this field's error.
                    errorLog = "";
                    // Fields of other labels fall through with no output and no error.
                    if (field_old.ShildID == shild.id)
                        switch (field_old.fType)
                        {
                            case lable_redo_v4.FieldTypes.Text:
                                // Text fields are resolved in text mode (empty barcode type), so
                                // numbers get decimals and empty markers may get a fallback
                                // description. A marker error here only sets errorLog, which the
                                // next field resets, so text fields never make the call fail.
                                data = (field_old.Content != "") ? ReplaceMarkerWithLength(field_old.Content, prod, ord, new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "", Common.PrintTarget.Local, false, out errorLog) : "";
                                field = field_old.Copy();
                                // <br> tags are stripped only for Text; Box keeps them.
                                field.Content = data.Replace("<br>", "");
                                shild.Fields.Add(field);
                                break;
                            case lable_redo_v4.FieldTypes.Box:
                                data = (field_old.Content != "") ? ReplaceMarkerWithLength(field_old.Content, prod, ord, new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "", Common.PrintTarget.Local, false, out errorLog) : "";
                                field = field_old.Copy();
                                field.Content = data;
                                shild.Fields.Add(field);
                                break;
                            case lable_redo_v4.FieldTypes.BarCode:
                                // Format checks are substring tests on the upper-cased format, so
                                // their order matters: EAN13+5 is tested before plain EAN13 and
                                // GS1 QRCODE before QRCODE, otherwise the shorter name would
                                // capture them.
                                if (field_old.sFormat.ToUpper().Contains("EAN8"))
                                {
                                    field = field_old.Copy();
                                    // EAN8 markers are resolved only when the content holds an &;
                                    // literal content is used as it is, without validation.
                                    field.Content = (field_old.Content.Contains('&')) ?
                                        ReplaceMarkerWithLength(field_old.Content, prod, ord, new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "EAN8", Common.PrintTarget.Local, false, out errorLog)
                                        : field_old.Content;
                                    if (errorLog != "")
                                    {
                                        // The first failure is kept unless this failing field is
                                        // selected, which lets a selected field's error take
                                        // precedence; the field itself is then skipped.
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    shild.Fields.Add(field);
                                }
                                else
                                   if (field_old.sFormat.ToUpper().Contains("EAN13+5"))
                                {
                                    // An & within the first 12 characters selects the marker path.
                                    // Otherwise the first 12 characters are a fixed EAN-13 body
                                    // and the rest is the 5-digit add-on.
                                    if (field_old.Content.Substring(0, Math.Min(12, field_old.Content.Length)).Contains('&'))
                                    {
                                        field = field_old.Copy();
                                        field.Content = (field_old.Content.Contains('&')) ?
                                            ReplaceMarkerWithLength(field_old.Content, prod, ord, new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "EAN13+5", Common.PrintTarget.Local, false, out errorLog)
                                            : field_old.Content;
                                        // The marker result must be exactly 17 digits: 12 for the
                                        // EAN-13 body without its check digit plus 5 for the
                                        // add-on.
                                        if (errorLog != "" || field.Content.Length != 17 || !System.Text.RegularExpressions.Regex.IsMatch(field.Content, "^[0-9]+$"))
                                        {
                                            // Without a marker error, a wrong length or a
                                            // non-digit still fails, with a length message.
                                            errorLog = errorLog != "" ? errorLog : "Маркерный EAN13+5 должен формировать 17 цифр.";
                                            if (!hasError || field_old.isSelected)
                                            {
                                                firstErrorLog = errorLog;
                                                firstErrorFieldInnerIndex = field_old.InnerIndex;
                                            }
                                            hasError = true;
                                            continue;
                                        }
                                        shild.Fields.Add(field);
                                    }
                                    else
                                    {
                                        data = (field_old.Content.Length >= 12) ? field_old.Content.Substring(0, 12) : field_old.Content;
                                        // ConvertEAN13 gets the product values, with FixWeight *
                                        // Price / 1000 as the sixth argument; FixWeight 1250 and
                                        // Price 25000 give 31250.
                                        if (prod != null && BarCodes.ConvertEAN13(ref data, prod.Prefix, prod.PLU, prod.Price,
                                            prod.FixWeight, prod.FixWeight * (prod.Price) / 1000
                                            , prod.GTIN, prod.GTIN_2, "1"))

                                        {
                                            // The add-on is whatever follows the first 12
                                            // characters, or 00000 when nothing follows; only the
                                            // exact texts &годен& and &дата& are expanded.
                                            string addKey = (field_old.Content.Length > 12) ? field_old.Content.Substring(12) : "00000";
                                            if (addKey == "&годен&")
                                            {
                                                // Gives the date StorLife days after the current
                                                // clock, as a 3-digit day of year plus a 2-digit
                                                // year; day 65 of a year ending in 24 gives 06524.
                                                var date2 = DateTime.Now.AddDays((double)prod.StorLife);
                                                addKey = string.Format("{0:000}{1:00}", date2.DayOfYear, date2.Year % 100);
                                            }

                                            if (addKey == "&дата&")
                                            {
                                                var dt = DateTime.Now;
                                                addKey = string.Format("{0:000}{1:00}", dt.DayOfYear, dt.Year % 100);
                                            }
                                            field = field_old.Copy();
                                            field.Content = data + addKey;
                                            shild.Fields.Add(field);
                                        }
                                        else
                                        {
                                            // When ConvertEAN13 returns false, data as it stands
                                            // after the call gets a zero add-on.
                                            field = field_old.Copy();
                                            field.Content = data + "00000";
                                            shild.Fields.Add(field);
                                        }
                                    }
                                }
                                else
                                    if (field_old.sFormat.ToUpper().Contains("EAN13"))
                                {
                                    field = field_old.Copy();
                                    // Marker EAN-13 content must resolve to exactly 12 digits,
                                    // because the check digit is not part of the content.
                                    if (field_old.Content.Contains('&'))
                                    {
                                        field.Content = ReplaceMarkerWithLength(field_old.Content, prod, ord, new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "EAN13", Common.PrintTarget.Local, false, out errorLog);
                                        if (errorLog != "" || field.Content.Length != 12 || !System.Text.RegularExpressions.Regex.IsMatch(field.Content, "^[0-9]+$"))
                                        {
                                            errorLog = errorLog != "" ? errorLog : "Маркерный EAN13 должен формировать 12 цифр.";
                                            if (!hasError || field_old.isSelected)
                                            {
                                                firstErrorLog = errorLog;
                                                firstErrorFieldInnerIndex = field_old.InnerIndex;
                                            }
                                            hasError = true;
                                            continue;
                                        }
                                        shild.Fields.Add(field);
                                    }
                                    else if (prod != null && BarCodes.ConvertEAN13(ref field.Content, prod.Prefix, prod.PLU, prod.Price,
                                        prod.FixWeight, prod.FixWeight * (prod.Price) / 1000
                                        , prod.GTIN, prod.GTIN_2, "1"))
                                    {
                                        // Literal content converted by ConvertEAN13 must also end
                                        // up as 12 digits; when ConvertEAN13 returns false, the
                                        // field is added as that call left it, with no check.
                                        if (field.Content.Length != 12 || !System.Text.RegularExpressions.Regex.IsMatch(field.Content, "^[0-9]+$"))
                                        {
                                            errorLog = "EAN13 должен содержать ровно 12 цифр без контрольной цифры.";
                                            if (!hasError || field_old.isSelected)
                                            {
                                                firstErrorLog = errorLog;
                                                firstErrorFieldInnerIndex = field_old.InnerIndex;
                                            }
                                            hasError = true;
                                            continue;
                                        }
                                        shild.Fields.Add(field);
                                    }
                                    else shild.Fields.Add(field);
                                }
                                else if (field_old.sFormat.ToUpper().Contains("GS1 DATAMATRIX"))
                                {

                                    // A complete GS1 string supplied in gs1.FullContent is used
                                    // verbatim with no marker resolved. Otherwise the template is
                                    // built with separators turned into GS characters, writing
                                    // into the shared gs1.
                                    data = (gs1.FullContent == "") ? ReplaceMarkerWithLength(field_old.Content, prod, ord, gs1, prod.FixWeight, "GS1 DATAMATRIX", Common.PrintTarget.Local, true, out errorLog) : gs1.FullContent;
                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    field = field_old.Copy();
                                    field.Content = data;
                                    shild.Fields.Add(field);
                                }
                                else if (field_old.sFormat.ToUpper().Contains("ITF14"))
                                {
                                    field = field_old.Copy();
                                    // The field is added only when ConvertITF14 succeeds from the
                                    // product GTIN; on failure it is left out without an error.
                                    if (prod!=null && BarCodes.ConvertITF14(ref field.Content,
                                    prod.GTIN))
                                    {
                                        shild.Fields.Add(field);
                                    }
                                }
                                else if (field_old.sFormat.ToUpper().Contains("GS1-128"))
                                {
                                    // GS1-128 keeps its ; separators, because isRemoveSkb is
                                    // false.
                                    data = ReplaceMarkerWithLength(field_old.Content, prod, ord, gs1, prod.FixWeight, "GS1-128", Common.PrintTarget.Local, false, out errorLog);
                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    field = field_old.Copy();
                                    field.Content = data;
                                    shild.Fields.Add(field);
                                }
                                else
                                      if (field_old.sFormat.ToUpper().Contains("GS1 QRCODE")
                                      || field_old.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                {
                                    // QR codes get GS separators, while DataBar keeps ;
                                    // separators; both are resolved in GS1-128 barcode mode with
                                    // the shared gs1.
                                    data = ReplaceMarkerWithLength(field_old.Content, prod, ord,
                                        gs1, prod.FixWeight, "GS1-128", Common.PrintTarget.Local, (field_old.sFormat.ToUpper().Contains("GS1 DATABAR")? false : true), out errorLog);
                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    field = field_old.Copy();
                                    field.Content = data;
                                    shild.Fields.Add(field);
                                    if (prod != null && field_old.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                    {
                                        // Dropping each ; that stands before an AI parenthesis
                                        // leaves plain (AI)value text for later &databar& markers,
                                        // so (10)A1;(21)B2 becomes (10)A1(21)B2.
                                        prod.lastGs1Databar = field.Content.Replace(";(", "(");
                                    }
                                }
                                else
                                      if (field_old.sFormat.ToUpper().Contains("QRCODE"))
                                {
                                    // Plain QR codes are resolved like GS1 QR codes, and
                                    // isRemoveSkb is true here because DataBar formats are taken
                                    // by the branch above.
                                    data = ReplaceMarkerWithLength(field_old.Content, prod, ord,
                                        gs1, prod.FixWeight, "GS1-128", Common.PrintTarget.Local, (field_old.sFormat.ToUpper().Contains("GS1 DATABAR") ? false : true), out errorLog);

                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    field = field_old.Copy();
                                    // Content that CheckForGS1 recognises as GS1 switches the copy
                                    // to the GS1 QRCODE format.
                                    if (BarCodes.CheckForGS1(field_old.Content))
                                        field.sFormat = "GS1 QRCODE";
                                    field.Content = data;
                                    shild.Fields.Add(field);
                                    if (prod != null && field_old.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                    {
                                        prod.lastGs1Databar = field.Content.Replace(";(", "(");
                                    }
                                }
                                else
                                      if (field_old.sFormat.ToUpper().Contains("CODE-128"))
                                {
                                    field = field_old.Copy();
                                    // Code 128 takes raw barcode-mode values and a fresh
                                    // GS1_Content.
                                    field.Content = ReplaceMarkerWithLength(field.Content, prod, ord,
                                        new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "CODE-128", Common.PrintTarget.Local, false, out errorLog);
                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    shild.Fields.Add(field);
                                }
                                else
                                    if (field_old.sFormat.ToUpper().Contains("SSCC"))
                                {
                                    // SSCC content is resolved in CODE-128 barcode mode before its
                                    // length is examined.
                                    field = field_old.Copy();
                                    field.Content = ReplaceMarkerWithLength(field.Content, prod, ord,
                                        new lable_redo_v4.GS1_Content(gs1.GlobalCount), prod.FixWeight, "CODE-128", Common.PrintTarget.Local, false, out errorLog);
                                    if (errorLog != "")
                                    {
                                        if (!hasError || field_old.isSelected)
                                        {
                                            firstErrorLog = errorLog;
                                            firstErrorFieldInnerIndex = field_old.InnerIndex;
                                        }
                                        hasError = true;
                                        continue;
                                    }
                                    // A 17-character body goes through BarCodes_EAN.SSCC_AddKC,
                                    // and the content becomes its out value when the call returns
                                    // non-null, otherwise empty. Exactly 18 characters are kept.
                                    // Any other length clears the content, yet the field is still
                                    // added without an error.
                                    switch (field.Content.Length)
                                    {
                                        case 17:
                                            string log1;
                                            field.Content = BarCodes_EAN.SSCC_AddKC(field.Content, out log1) != null ? log1 : "";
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
                                    // Barcode formats not matched above are copied unchanged, with
                                    // no marker resolution.
                                    field = field_old.Copy();
                                    shild.Fields.Add(field);
                                }
                                break;
                            // Image fields carry no markers and are copied as they are; Graph
                            // fields below are handled the same way.
                            case lable_redo_v4.FieldTypes.Image:
                                field = field_old.Copy();
                                shild.Fields.Add(field);
                                break;
                            case lable_redo_v4.FieldTypes.Data:
                                string str;
                                // A Data field with a non-empty format not containing ORDER DATE
                                // is dated StorLife days ahead, while an empty format or ORDER
                                // DATE uses today. Either way the date comes from the current
                                // clock, not prod.WorkDate.
                                int dayOffset = prod != null && field_old.sFormat != null
                                    && field_old.sFormat != "" && !field_old.sFormat.ToUpper().Contains("ORDER DATE")
                                      ? prod.StorLife : 0;
                                str = GetDataStringToPrint(DateTime.Now, field_old.Content, dayOffset);
                                field = field_old.Copy();
                                field.Content = str;
                                shild.Fields.Add(field);
                                break;
                            case lable_redo_v4.FieldTypes.Graph:
                                field = field_old.Copy();
                                shild.Fields.Add(field);
                                break;
                        }
                }
                catch (Exception ex)
                {
                    // The field that threw is skipped and hasError is not set, so this alone does
                    // not make the call return false.
                    Common.Logging.LogCatch(ex, "ConvertDataFromProd");
                }
            }
            // errorLog was overwritten for each field, so the kept error and its index are
            // restored here.
            if (hasError)
            {
                errorLog = firstErrorLog;
                errorFieldInnerIndex = firstErrorFieldInnerIndex;
                return false;
            }
            return true;
        }

        public static bool TestForBMP(string fname)
        {
            return TestForBMP(File.ReadAllBytes(fname));
        }

        public static bool TestForBMP(byte[] btf)
        {
            return false;
        }

        public static byte[] GetImageData(string fName)
        {
            return null;
        }

        public static byte[] RotateBMP(byte[] data, int Angle, int ic)
        {
            return null;
        }

        /// <summary>
        /// Reports the image size in pixels. Any exception, such as one from a null image, is
        /// logged and yields 0 by 0 and false.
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
                widthPt = 0; heightPt = 0;
                return false;
            }
        }


        /// <summary>
        /// Lists every &amp;name&amp; marker in a template, with any :number suffixes, in order; it
        /// returns null rather than an empty array when there is none. "Lot &amp;партия&amp;:6
        /// &amp;plu&amp;" gives "&amp;партия&amp;:6" and "&amp;plu&amp;", and a name may hold any
        /// character except &amp;.
        /// </summary>
        public static string[] GetSeparatedMarkers(string sformat)
        {
            string fullRegExpr = @"\&[^\&]+\&(\:\d+)*";
            Regex regex = new Regex(fullRegExpr, RegexOptions.Compiled);
            MatchCollection match = regex.Matches(sformat);
            if(match.Count == 0) return null;
            List<string> values = new List<string>();
            foreach(Match item in match)
            {
               values.Add(item.Value);
            }
            return values.ToArray();
        }
        /// <summary>
        /// Resolves all markers in a template. The template is cut into GS1 blocks, each an (AI)
        /// plus its text up to the next parenthesis, or taken whole when it has none. In blocks
        /// with &amp;markers&amp; each marker is replaced in turn, and blocks without markers are
        /// filled by ReplaceEmptyMarker. If any marker fails, the whole result is empty and
        /// errorLog names the last failing marker.
        /// </summary>
        public static string ReplaceMarkerWithLength(string sformat, lable_redo_v4.ProductionClass mProd, lable_redo_v4.OrderClass order, lable_redo_v4.GS1_Content gs1, int iWeight, string sBarCode, Common.PrintTarget target, bool isRemoveSkb, out string errorLog){
            errorLog = "";
            // Any non-empty barcode type selects barcode mode, which gives raw integer values and
            // writes an empty value as one space.
            var isBarCode = sBarCode != "";
            string[] blocks = GetSeparatedMarkersGs1(sformat);
            // When blocks are found, text before the first AI parenthesis belongs to no block and
            // stays in the result unchanged.
            if(blocks == null || blocks.Length == 0)
            {
                blocks = new string[] { sformat };
            }
            var resString = sformat;
            // Cleared by any failed marker, not only &m10&, and one failure empties the whole
            // result.
            var IsCalculatedModulo10 = true;

            foreach (var blockItem in blocks)
            {
                string fullRegExpr = @"\&[^\&]+\&(\:\d+)*";
                Regex regex = new Regex(fullRegExpr, RegexOptions.Compiled);
                MatchCollection match = regex.Matches(blockItem);
                if (match.Count > 0)
                {
                    string val1 = blockItem;
                    string val2 = blockItem;
                    // With isRemoveSkb the block first goes through BarCodes.ReplaceSkb, and its ;
                    // separators become the ASCII group separator 0x1D that GS1 uses to end
                    // variable-length fields.
                    if (isRemoveSkb)
                    {
                        val1 = BarCodes.ReplaceSkb(val1);
                        val1 = val1.Replace(';', '\u001d');
                        val2 = val1;
                    }
                    foreach (Match item in match)
                    {
                        string testRes;
                        bool isMarkerOk;
                        // &m10& is computed over the block as substituted so far, with the marker
                        // text removed. Markers before it already hold their values while those
                        // after it are still raw text, and a failed computation counts as a marker
                        // error.
                        if (item.Value.StartsWith("&m10&"))
                        {
                            if (BarCodes_EAN.TryGetModulo10(val2.Replace(item.Value, ""), out int bm10))
                            {
                                isMarkerOk = true;
                                testRes = bm10.ToString();
                            }
                            else
                            {
                                isMarkerOk = false;
                                testRes = "";
                            }
                        }
                        else
                            isMarkerOk = ReplaceLocalMarker(item.Value, prod: mProd, order: order, gs1: gs1, iWeight: iWeight,
                            sBarCode: sBarCode, target: target, out testRes);
                        if (!isMarkerOk) 
                            errorLog = String.Format("Ошибка маркера \"{0}\"", item.Value);
                        IsCalculatedModulo10 &= isMarkerOk;
                        // In barcode mode an empty but valid value is written as one space; text
                        // mode leaves it empty.
                        if (isBarCode && testRes == "") testRes = " ";
                        
                        // Replace substitutes every occurrence, so a marker used twice in one
                        // block is resolved once and both copies get the value.
                        val2 = val2.Replace(item.Value, testRes);
                    }
                    // Every copy of this block in the result is replaced, so repeated identical
                    // blocks all get the first one's values and later iterations find nothing left
                    // to replace.
                    resString = resString.Replace(blockItem, val2);
                }
                else // this part exist if marker not written with wrap '&'
                {

                    // The bool result is not checked, because ReplaceEmptyMarker returns true on
                    // every path.
                    ReplaceEmptyMarker(blockItem, mProd, gs1, iWeight, isBarCode, isRemoveSkb, out string newGs1WithSkb);
                    resString = resString.Replace(blockItem, newGs1WithSkb);
                }
            }
            if (!IsCalculatedModulo10) return "";
            return resString;
        }
        /// <summary>
        /// Keeps a block that already carries its own value: an (AI) of 2 to 4 digits, a non-empty
        /// payload and an optional trailing ;. With isReplaceSkb the parentheses are dropped and
        /// the ; becomes 0x1D, so (10)A1; gives 10A1 followed by GS; otherwise the block comes back
        /// unchanged. It returns false, leaving the caller to fill the AI, when the payload is
        /// empty or the block does not start with an AI.
        /// </summary>
        private static bool TryKeepFixedGs1Value(string value, bool isReplaceSkb, out string sResult)
        {
            sResult = "";
            var gs1Match = System.Text.RegularExpressions.Regex.Match(value, @"^(\(\d{2,4}\))(.*?)(;?)$");
            if (!gs1Match.Success) return false;

            string aiText = gs1Match.Groups[1].Value;
            string payloadText = gs1Match.Groups[2].Value;
            bool hasSkbSeparator = gs1Match.Groups[3].Value == ";";

            if (string.IsNullOrEmpty(payloadText)) return false;

            string aiDigits = aiText.Trim(new char[] { '(', ')' });
            sResult = (isReplaceSkb ? aiDigits : aiText) + payloadText;
            if (hasSkbSeparator)
                sResult += isReplaceSkb ? '\u001d' : ';';
            return true;
        }

        /// <summary>
        /// Fills a block that has an AI but no value, using the product, weight and GS1 content.
        /// The first matching AI in the order 01, 21, 31, 93, 11, 17 decides, and an unknown AI is
        /// returned as it is. Blocks with their own value are kept through TryKeepFixedGs1Value. A
        /// trailing ; is restored, as 0x1D when isReplaceSkb is set.
        /// </summary>
        private static bool ReplaceEmptyMarker(string value, lable_redo_v4.ProductionClass prod, lable_redo_v4.GS1_Content gs1, int iWeight, bool isBarCode, bool isReplaceSkb, out string sResult)
        {
            if (TryKeepFixedGs1Value(value, isReplaceSkb, out sResult)) return true;

            // Recorded before the replacement, which would otherwise drop the separator.
            bool hasSkbMarker = value.Length > 1 && value[value.Length - 1] == ';';
            // A missing gs1 gets a local empty instance, so the fixed values written below reach
            // the caller only when gs1 was passed in.
            if (gs1 == null) gs1 = new lable_redo_v4.GS1_Content();

            if (prod != null && value.Contains("(01)"))
            {
                // The GTIN is padded to 14 digits, so 4601234567893 becomes 04601234567893.
                sResult = isReplaceSkb ? "01" + prod.GTIN.PadLeft(14, '0') : "(01)" + prod.GTIN.PadLeft(14, '0');
            }
            else if (value.Contains("(21)")) { 
                // An empty serial is set to a fixed text on the passed GS1_Content, so later uses
                // of it, such as the &серия_чз& marker, see that text too.
                if (gs1.s21_SN == "") gs1.s21_SN = "05test21";
                sResult = isReplaceSkb ? sResult = "21" + gs1.s21_SN : sResult = "(21)" + gs1.s21_SN; 
            }
            else if (value.Contains("(31"))
            {
                // Any AI starting with 31 is written as 3103 with the weight in 6 digits, so
                // iWeight 1250 gives 3103001250.
                sResult = isReplaceSkb ? String.Format("3103{0:000000}", iWeight) : String.Format("(3103){0:000000}", iWeight);
            }
            else if (value.Contains("(93)")) {
                // An empty crypto code is likewise set to fixed text on the passed GS1_Content.
                if (gs1.s93_CriptoCode == "") gs1.s93_CriptoCode = "test";
                sResult = isReplaceSkb ? "93" + gs1.s93_CriptoCode : "(93)" + gs1.s93_CriptoCode;
            }
            else if (prod != null && value.Contains("(11)"))
            {
                // AI 11 is the production date, taken from prod.WorkDate as YYMMDD.
                DateTime dt = prod.WorkDate;
                sResult = isReplaceSkb ? string.Format("11{0:00}{1:00}{2:00}", (dt.Year % 100), dt.Month, dt.Day) : string.Format("(11){0:00}{1:00}{2:00}", (dt.Year % 100), dt.Month, dt.Day);
            }
            else if (prod != null && value.Contains("(17)"))
            {
                // AI 17 is WorkDate plus StorLife days, also as YYMMDD.
                DateTime date2 = prod.WorkDate.AddDays((double)prod.StorLife);
                sResult = isReplaceSkb ? string.Format("17{0:00}{1:00}{2:00}", (date2.Year % 100), date2.Month, date2.Day) : string.Format("(17){0:00}{1:00}{2:00}", (date2.Year % 100), date2.Month, date2.Day);
            }
            else sResult = value;
            // TrimEnd stops the ; being doubled when the final else returned the value with its
            // separator still attached.
            if(hasSkbMarker)
            {
                if(isReplaceSkb)
                    sResult = sResult.TrimEnd(';') + '\u001d';
                else
                    sResult = sResult.TrimEnd(';') + ';';
            }
            return true;
        }
        /// <summary>
        /// Splits a marker such as &amp;plu&amp;:5 into its name and minimum length 5 and passes
        /// them to ReplaceMarker. A non-numeric length, or a missing product or GS1 content, fails
        /// with an empty value, while an empty marker succeeds with an empty value. Only the first
        /// number after the name is used.
        /// </summary>
        private static bool ReplaceLocalMarker(string value, lable_redo_v4.ProductionClass prod, lable_redo_v4.OrderClass order, lable_redo_v4.GS1_Content gs1, int iWeight, string sBarCode, Common.PrintTarget target, out string sResult)
        {
            if (value == "")
            {
                sResult = ""; return true;
            }
            int MinCount = 0;
            // RemoveEmptyEntries makes a bare trailing colon, as in &plu&:, mean no length.
            string[] MarkerInfo = value.Split(new char[] {':'},
                StringSplitOptions.RemoveEmptyEntries);
            if (MarkerInfo.Length > 1)
            {
                if (!Int32.TryParse(MarkerInfo[1], out MinCount))
                {
                    sResult = "";
                    return false;
                }
            }
            
            if (prod != null && gs1!=null) return ReplaceMarker(MarkerInfo[0], MinCount, prod, order, iWeight, gs1, sBarCode, target, out sResult);
            else
            {
                sResult = ""; return false;
            }
        }

        /// <summary>
        /// Resolves one marker name to text. Every test is an independent Contains on the name, so
        /// the last match wins, and the &amp; delimiters keep names such as &amp;годен&amp; and
        /// &amp;годен_дд&amp; apart. A non-empty BarCodeType gives integer values, while an empty
        /// one gives decimals in the current culture's format. MinCount then pads the result with
        /// zeros, and a longer result fails. mProd must be non-null, because WorkDate is read
        /// first.
        /// </summary>
        public static bool ReplaceMarker(string marker, int MinCount, lable_redo_v4.ProductionClass mProd, lable_redo_v4.OrderClass order, int Weight, lable_redo_v4.GS1_Content gs1, string BarCodeType, Common.PrintTarget printTarget,  out string sResult)
        {
            sResult = "";
            DateTime dt = mProd.WorkDate;
            // dt is prod.WorkDate and dt2 is StorLife days later; every date marker below uses one
            // of these, never the current clock.
            DateTime dt2 = dt.AddDays(mProd.StorLife);
            bool isBarCode = (BarCodeType != "");
            if (isBarCode)
            {
                // Barcode-mode weights are integers: Weight 1257 gives 1257 for &вес&, 125 for
                // &вес02& and 12 for &вес01&, by integer division.
                if (marker.Contains("&вес_г&")) sResult = String.Format(@"{0}", Weight);
                if (marker.Contains("&вес&")) sResult = String.Format(@"{0}", Weight);
                if (marker.Contains("&вес02&")) sResult = String.Format(@"{0}", Weight / 10);
                if (marker.Contains("&вес01&")) sResult = String.Format(@"{0}", Weight / 100);
                if (marker.Contains("&нетто&")) sResult = String.Format(@"{0}", Weight);
                // In barcode mode this marker writes year, month, day (YYMMDD), the reverse of the
                // text-mode order below.
                if (marker.Contains("&ddmmyy&")) sResult = String.Format("{2:00}{1:00}{0:00}", dt.Day, dt.Month, dt.Year % 100);
                if (marker.Contains("&годен&")) {
                    // For an EAN13+5 add-on of length 5, dt2 is written as day of year plus year,
                    // such as 06524; otherwise it is written as YYMMDD.
                    if (BarCodeType == "EAN13+5" && MinCount == 5)
                        sResult = String.Format("{0:000}{1:00}", dt2.DayOfYear, dt2.Year % 100);
                    else
                        sResult = String.Format("{2:00}{1:00}{0:00}", dt2.Day, dt2.Month, dt2.Year % 100);
                }
            }
            else
            {
                if (marker.Contains("&вес_г&")) sResult = String.Format(@"{0}", Weight);
                // Text-mode weights are divided by 1000 and rounded to 3, 2 or 1 decimals, so
                // Weight 1257 gives 1.257, 1.26 and 1.3, with the current culture's decimal
                // separator.
                if (marker.Contains("&вес&")) sResult =  String.Format(@"{0:0.000}", Weight / 1000.0);
                if (marker.Contains("&вес02&")) sResult =  String.Format(@"{0:0.00}", Weight / 1000.0);
                if (marker.Contains("&вес01&")) sResult =  String.Format(@"{0:0.0}", Weight / 1000.0);
                if (marker.Contains("&нетто&")) sResult =  String.Format(@"{0:0.000}", Weight / 1000.0);
                if (marker.Contains("&ddmmyy&")) sResult = String.Format("{0:00}{1:00}{2:00}", dt.Day, dt.Month, dt.Year % 100);
                // Text mode gives StorLife as a plain number instead of a date.
                if (marker.Contains("&годен&")) sResult = string.Format("{0}", mProd.StorLife.ToString());
            }
            if (isBarCode)
            {
                // &брутто& is Weight plus Tare; text mode divides by 1000, so 1250 and 150 give
                // 1.400.
                if (marker.Contains("&брутто&")) sResult = String.Format(@"{0}", Weight + mProd.Tare);
            }
            else
            {
                if (marker.Contains("&брутто&")) sResult = String.Format(@"{0:0.000}", (Weight + mProd.Tare) / 1000.0);
            }
            if (marker.Contains("&короб&")) sResult = String.Format(@"{0}", 0);
            if (marker.Contains("&колво&")) sResult = String.Format(@"{0}", 0);
            if (marker.Contains("&паллет&")) sResult = String.Format(@"{0}", 0);
            // Order markers dereference order, so order must be non-null whenever one of them is
            // in the template.
            if (marker.Contains("&заказ&")) sResult = String.Format(@"{0}", order.OrderName);
            if (marker.Contains("&номер&")) sResult = String.Format(@"{0}", order.OrderNum);
            if (marker.Contains("&items&")) sResult = String.Format(@"{0}", 1);
            if (isBarCode)
            {
                // The value is Price * Weight / 1000, truncated to an integer in barcode mode;
                // text mode divides by 100000 and shows 2 decimals, so Price 25000 and Weight 1250
                // give 31250 and 312.50.
                if (marker.Contains("&стоим&")) sResult = String.Format(@"{0}", (int)(((double)mProd.Price * (double)Weight) / 1000.0f));
            }
            else
            {
                if (marker.Contains("&стоим&")) sResult = String.Format(@"{0:0.00}", ((double)mProd.Price * (double)Weight) / 100000.0f);
            }
            if (marker.Contains("&наименование&")) sResult = String.Format(@"{0}", mProd.NameForShild);
            if (marker.Contains("&состав&")) sResult = String.Format(@"{0}", mProd.Compound);
            if (isBarCode)
            {
                if (marker.Contains("&цена&")) sResult = String.Format(@"{0}", mProd.Price);
            }
            else
            {
                // Text mode divides the price by 100 and shows 2 decimals, so 25000 gives 250.00.
                if (marker.Contains("&цена&")) sResult = String.Format(@"{0:0.00}", mProd.Price / 100.0);
            }
            if (isBarCode)
            {
                if (marker.Contains("&тара&")) sResult = String.Format(@"{0}", mProd.Tare);
            }
            else
            {
                // Text mode divides tare by 1000 with 3 decimals, so 150 gives 0.150; box tare
                // below follows the same rule.
                if (marker.Contains("&тара&")) sResult = String.Format(@"{0:0.000}", mProd.Tare / 1000.0);
            }
            if (isBarCode)
            {
                if (marker.Contains("&таракороб&")) sResult = String.Format(@"{0}", mProd.BoxTare);
            }
            else
            {
                if (marker.Contains("&таракороб&")) sResult = String.Format(@"{0:0.000}", mProd.BoxTare / 1000.0);
            }
            if (BarCodeType.ToUpper().Contains("EAN13"))
            {

                // EAN-13 needs 12 digits. A longer GTIN keeps the 12 characters before its last
                // (check) digit, so "04601234567893" and "4601234567893" give "460123456789". A
                // shorter one is padded with zeros.
                if (marker.Contains("&gtin&")) sResult = String.Format(@"{0}", mProd.GTIN.Length > 12 ? mProd.GTIN.Substring(mProd.GTIN.Length - 13, 12) : mProd.GTIN.PadLeft(12, '0'));
                if (marker.Contains("&gtin2&")) sResult = String.Format(@"{0}", mProd.GTIN_2.Length > 12 ? mProd.GTIN_2.Substring(mProd.GTIN_2.Length - 13, 12) : mProd.GTIN_2.PadLeft(12, '0'));
                // The order GTIN and custom EAN-13 markers are matched by equality, unlike the
                // Contains tests elsewhere, and the custom EAN-13 text is used as it is, without
                // the 12-digit cut.
                if (marker == "&gtin_заказа&")
                    sResult = order.OrderGTIN.Length > 12 ? order.OrderGTIN.Substring(order.OrderGTIN.Length - 13, 12) : order.OrderGTIN.PadLeft(12, '0');
                else
                if (marker == "&ean13_заказа&")
                    sResult = order.CustomEAN13;
            }
            else
            {
                // Outside EAN-13 the GTINs are used in full, without cutting or padding.
                if (marker.Contains("&gtin&")) sResult = String.Format(@"{0}", mProd.GTIN.ToString());
                if (marker.Contains("&gtin2&")) sResult = String.Format(@"{0}", mProd.GTIN_2.ToString());
                if (marker == "&gtin_заказа&")
                    sResult = order.OrderGTIN;
                else
                if (marker == "&ean13_заказа&")
                    sResult = order.CustomEAN13;
            }
            // The plain date markers use dt and the годен_ ones use dt2; day of year 65 in a year
            // ending in 24 gives 06524 for &дддгг&.
            if (marker.Contains("&ддмм&")) sResult = String.Format("{0:00}{1:00}", dt.Day, dt.Month);
            if (marker.Contains("&ммдд&")) sResult = String.Format("{0:00}{1:00}", dt.Month, dt.Day);
            if (marker.Contains("&дддгг&")) sResult = String.Format("{0:000}{1:00}", dt.DayOfYear, dt.Year % 100);
            if (marker.Contains("&ддммгг&")) sResult = String.Format("{0:00}{1:00}{2:00}", dt.Day, dt.Month, dt.Year % 100);
            if (marker.Contains("&ггммдд&")) sResult = String.Format("{2:00}{1:00}{0:00}", dt.Day, dt.Month, dt.Year % 100);
            if (marker.Contains("&годен_дддгг&")) sResult = String.Format("{0:000}{1:00}", dt2.DayOfYear, dt2.Year % 100);
            if (marker.Contains("&годен_ддммгг&")) sResult = String.Format("{0:00}{1:00}{2:00}", dt2.Day, dt2.Month, dt2.Year % 100);
            if (marker.Contains("&годен_ггммдд&")) sResult = String.Format("{2:00}{1:00}{0:00}", dt2.Day, dt2.Month, dt2.Year % 100);
            if (marker.Contains("&годен_дд&")) sResult = mProd.StorLife.ToString();

            if (marker.Contains("&plu&")) sResult = String.Format(@"{0}", mProd.PLU.ToString());
            if (marker.Contains("&1c_code&")) sResult = String.Format(@"{0}", mProd.Code1C);
            if (marker.Contains("&линия&")) sResult = String.Format(@"{0}", mProd.LineId);
            if (marker.Contains("&партия&")) sResult = String.Format(@"{0}", order.Batch);
            if (marker.Contains("&заказчик&")) sResult = String.Format(@"{0}", order.Customer);
            if (marker.Contains("&серия&")) sResult = String.Format(@"{0}", order.Serial);
            if (marker.Contains("&поле1&")) sResult = String.Format(@"{0}", mProd.Field1);
            if (marker.Contains("&поле2&")) sResult = String.Format(@"{0}", mProd.Field2);
            if (marker.Contains("&поле3&")) sResult = String.Format(@"{0}", mProd.Field3);
            if (marker.Contains("&поле4&")) sResult = String.Format(@"{0}", mProd.Field4);
            if (marker.Contains("&поле5&")) sResult = String.Format(@"{0}", mProd.Field5);
            if (marker.Contains("&поле6&")) sResult = String.Format(@"{0}", mProd.Field6);
            if (marker.Contains("&поле7&")) sResult = String.Format(@"{0}", mProd.Field7);
            if (marker.Contains("&поле8&")) sResult = String.Format(@"{0}", mProd.Field8);
            if (marker.Contains("&поле9&")) sResult = String.Format(@"{0}", mProd.Field9);
            if (marker.Contains("&поле10&")) sResult = String.Format(@"{0}", mProd.Field10);
            if (marker.Contains("&поле11&")) sResult = String.Format(@"{0}", mProd.Field11);
            if (marker.Contains("&поле12&")) sResult = String.Format(@"{0}", mProd.Field12);
            if (marker.Contains("&поле13&")) sResult = String.Format(@"{0}", mProd.Field13);
            if (marker.Contains("&поле14&")) sResult = String.Format(@"{0}", mProd.Field14);
            if (marker.Contains("&поле15&")) sResult = String.Format(@"{0}", mProd.Field15);
            if (marker.Contains("&полезаказа1&")) sResult = String.Format(@"{0}", order.OrderField1);
            if (marker.Contains("&полезаказа2&")) sResult = String.Format(@"{0}", order.OrderField2);
            if (marker.Contains("&полезаказа3&")) sResult = String.Format(@"{0}", order.OrderField3);
            if (marker.Contains("&полезаказа4&")) sResult = String.Format(@"{0}", order.OrderField4);
            if (marker.Contains("&полезаказа5&")) sResult = String.Format(@"{0}", order.OrderField5);
            if (marker.Contains("&полезаказа6&")) sResult = String.Format(@"{0}", order.OrderField6);
            if (marker.Contains("&полезаказа7&")) sResult = String.Format(@"{0}", order.OrderField7);
            if (marker.Contains("&полезаказа8&")) sResult = String.Format(@"{0}", order.OrderField8);
            if (marker.Contains("&полезаказа9&")) sResult = String.Format(@"{0}", order.OrderField9);
            if (marker.Contains("&полезаказа10&")) sResult = String.Format(@"{0}", order.OrderField10);
            if (marker.Contains("&логин&")) sResult = String.Format(@"{0}", "Логин");
            if (marker.Contains("&логин_id&")) sResult = String.Format(@"{0}", 0);
            if (marker.Contains("&полелогина1&")) sResult = String.Format(@"{0}", "поле логина");
            // These read the values held on gs1, which ReplaceEmptyMarker may have set to fixed
            // text earlier in the same template.
            if (marker.Contains("&серия_чз&")) sResult = String.Format(@"{0}", gs1.s21_SN);
            if (marker.Contains("&код91&")) sResult = String.Format("{0}", gs1.s91_CriptoKey);
            if (marker.Contains("&код92&")) sResult = String.Format("{0}", gs1.s92_CriptoTail);
            if (marker.Contains("&код93&")) sResult = String.Format("{0}", gs1.s93_CriptoCode);
            if (marker.Contains("&uid&")) sResult = String.Format(@"{0}", 0);
            // For &gsp& the length truncates to the first MinCount characters instead of failing,
            // so GSP 123456789 with :4 gives 1234.
            string gsp = (MinCount > 0 && mProd.GSP.Length >= MinCount) ? mProd.GSP.Substring(0, MinCount) : mProd.GSP;
            if (marker.Contains("&gsp&")) sResult = String.Format(@"{0}", gsp);
            // For &измер1& the length keeps the last MinCount digits of GlobalCount, so 12345 with
            // :3 gives 345.
            if (marker.Contains("&измер1&"))
            {
                sResult = String.Format(@"{0}", gs1.GlobalCount);
                if(MinCount > 0 && sResult.Length > MinCount) sResult = sResult.Substring(sResult.Length - MinCount);
            }
            if (marker.Contains("&измер2&")) sResult = String.Format(@"{0}", 0);
            if (marker.Contains("&короб_id&")) sResult = String.Format(@"{0}", 0);
            // Reads the DataBar text stored by a DataBar field processed earlier;
            // ConvertDataFromProd clears it at the start of each call.
            if (marker.Contains("&databar&")) sResult = String.Format(@"{0}", mProd.lastGs1Databar);
            // ReplaceMarkerWithLength computes &m10& before it reaches this method, so arriving
            // here by any other route makes it fail.
            if (marker.Contains("&m10&"))
            {
                return false;
            }
            // In text mode an empty result is replaced by the marker's description; this happens
            // before the length check, so a long description can fail a :n marker.
            sResult = ApplyDefaultTextMarkerValue(marker, sResult, isBarCode);
            // A result longer than MinCount fails with an empty value, and a shorter one is padded
            // with zeros, so PLU 42 with :5 gives 00042.
            if (MinCount > 0 && sResult.Length > MinCount)
            {
                sResult = "";
                return false;
            }
            if (MinCount > 0) sResult = sResult.PadLeft(MinCount, '0');
            return true;
        }

        /// <summary>
        /// Barcode mode and non-blank values pass through unchanged. Otherwise the marker is looked
        /// up in Common.FieldMarkers.Markers by value, ignoring case, and its description is
        /// returned; when none matches, the blank value stays.
        /// </summary>
        private static string ApplyDefaultTextMarkerValue(string marker, string currentValue, bool isBarCode)
        {
            if (isBarCode || !string.IsNullOrWhiteSpace(currentValue))
                return currentValue;

            var fallback = Common.FieldMarkers.Markers.FirstOrDefault(x =>
                string.Equals(x.value, marker, StringComparison.OrdinalIgnoreCase));
            return fallback?.description ?? currentValue;
        }

        /// <summary>
        /// Splits a GS1 template into blocks, each an AI of 2 to 4 digits in parentheses plus
        /// everything up to the next opening parenthesis. (01)04601234567893(21)A1;(93)x gives
        /// three blocks, the middle one keeping its ;. A payload cannot itself contain (, and the
        /// method returns null when no AI is found.
        /// </summary>
        public static string[] GetSeparatedMarkersGs1(string format)
        {
            string fullRegExpr = @"\(\d{2,4}\)[^\(]*";
            Regex regex = new Regex(fullRegExpr, RegexOptions.Compiled);
            MatchCollection match = regex.Matches(format);
            if (match.Count == 0) return null;
            string[] vals = new string[match.Count];
            for (int i = 0; i < match.Count; i++) { vals[i] = match[i].Value; }
            return vals;
        }
        /// <summary>
        /// Reads one of the editable product text fields by exact marker name. Any other marker, or
        /// a marker with a :n suffix, gives an empty string, as does an empty field, so the two
        /// cases cannot be told apart.
        /// </summary>
        public static string GetMarkervalue(string marker, lable_redo_v4.ProductionClass mProd)
        {
            if (marker == "&поле1&") return mProd.Field1;
            if (marker == "&поле2&") return mProd.Field2;
            if (marker == "&поле3&") return mProd.Field3;
            if (marker == "&поле4&") return mProd.Field4;
            if (marker == "&поле5&") return mProd.Field5;
            if (marker == "&поле6&") return mProd.Field6;
            if (marker == "&поле7&") return mProd.Field7;
            if (marker == "&поле8&") return mProd.Field8;
            if (marker == "&поле9&") return mProd.Field9;
            if (marker == "&поле10&") return mProd.Field10;
            if (marker == "&поле11&") return mProd.Field11;
            if (marker == "&поле12&") return mProd.Field12;
            if (marker == "&поле13&") return mProd.Field13;
            if (marker == "&поле14&") return mProd.Field14;
            if (marker == "&поле15&") return mProd.Field15;
            if (marker == "&наименование&") return mProd.NameForShild;
            if (marker == "&состав&") return mProd.Compound;
            if (marker == "&1c_code&") return mProd.Code1C;
            return "";
        }
        /// <summary>
        /// Writes the same set of fields that GetMarkervalue reads, and returns false without
        /// changing anything for any other marker.
        /// </summary>
        public static bool SetMarkervalue(string marker, ref lable_redo_v4.ProductionClass mProd, string value)
        {
            if (marker == "&поле1&") { mProd.Field1 = value; return true; }
            if (marker == "&поле2&") { mProd.Field2 = value; return true; }
            if (marker == "&поле3&") { mProd.Field3 = value; return true; }
            if (marker == "&поле4&") { mProd.Field4 = value; return true; }
            if (marker == "&поле5&") { mProd.Field5 = value; return true; }
            if (marker == "&поле6&") { mProd.Field6 = value; return true; }
            if (marker == "&поле7&") { mProd.Field7 = value; return true; }
            if (marker == "&поле8&") { mProd.Field8 = value; return true; }
            if (marker == "&поле9&") { mProd.Field9 = value; return true; }
            if (marker == "&поле10&") { mProd.Field10 = value; return true; }
            if (marker == "&поле11&") { mProd.Field11 = value; return true; }
            if (marker == "&поле12&") { mProd.Field12 = value; return true; }
            if (marker == "&поле13&") { mProd.Field13 = value; return true; }
            if (marker == "&поле14&") { mProd.Field14 = value; return true; }
            if (marker == "&поле15&") { mProd.Field15 = value; return true; }
            if (marker == "&наименование&") { mProd.NameForShild = value; return true; }
            if (marker == "&состав&") { mProd.Compound = value; return true; }
            if (marker == "&1c_code&") { mProd.Code1C = value; return true; }
            return false;
        }
    }
}
