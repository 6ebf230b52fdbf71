/*
 * Reads and writes label-related rows (products, labels, lines, fields, fonts) in PostgreSQL
 * through Npgsql, all on a connection passed in by the caller. The update methods first read their
 * table's column names from information_schema in ordinal order, then send one UPDATE per column
 * they recognise: numbers are formatted straight into the SQL, and text is bound as the single
 * @value parameter. The insert methods insert only a name, read the new id back with RETURNING,
 * store it on the object and then call the matching update to fill the other columns, so the
 * update must follow the insert. The read methods select whole tables and map each column by its
 * upper-cased name through the GetValueLong, GetValueInt and GetValueGuid helpers. ReadGFonts and
 * ReadFields then make a second pass to build typefaces or load images. Errors are logged and
 * usually shown in a message box, while failFast passes them back to the caller instead.
 */
using Avalonia;
using Avalonia.Platform;
using lable_redo_v4.Views;
using Npgsql;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace sql_lr4
{
    internal partial class SQL_PgSQL
    {
        //Обновляет параметры Ведра (ProductionClass)
        static int ProductionUpdate(MainWindow mParent, lable_redo_v4.ProductionClass pc, NpgsqlConnection sqConnection, bool isUpdateUUID, bool failFast = false)
        {
            // Every statement built below ends in "where id = ix", so only this one sProduction
            // row is touched. The method returns 1 once the column loop and the optional UUID
            // update finish, and -1 when the column list or the UUID update fails without
            // failFast.
            long ix = pc.ID;
            // a_str holds the UPDATE for the current column; a_val holds its text value, and null
            // means the statement takes no parameter.
            string a_str = "";
            string? a_val = null;

            // Базовые шаблоны
            string a_str_min = "update sProduction set {0} = {2} where id = {1}";
            // Text columns keep the value out of the SQL string and bind it as @value instead, so
            // quotes and other characters in names or comments reach the column unchanged.
            string a_str_text = "update sProduction set {0} = @value where id = {1}";



            // The order of the names read from information_schema sets the order in which the
            // per-column updates run.
            List<string> prodFieldList = new(); // Метод с фиксированной последовательностью полей  
            // One command object is reused for the schema query and for every per-column update;
            // its parameters are cleared before each use.
            NpgsqlCommand sqCommand = new();

            try
            {
                // The connection must already be open; this method neither opens nor closes it.
                sqCommand.Connection = sqConnection;
                // Получим названия и последовательность всех полей записи 
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sproduction' ORDER BY ORDINAL_POSITION";
                // The reader is disposed before any update runs, because an Npgsql connection
                // cannot run a second command while a reader on it is still open.
                using (var reader = sqCommand.ExecuteReader())
                {
                    // The filter uses the lower-case 'sproduction' because PostgreSQL folds
                    // unquoted table names to lower case, and information_schema stores the folded
                    // form.
                    while (reader.Read())
                        prodFieldList.Add(reader.GetValue(0)!.ToString()!);
                }

                // Each column has its own try block, so one failing UPDATE does not stop the rest
                // unless failFast is set.
                foreach (string s in prodFieldList)
                {
                    try
                    {
                        // The reset means columns with no case below, such as id and the UUID
                        // columns, produce no statement and are skipped at the a_str check.
                        a_str = ""; // На всякый случай — искусственно затираем, если шаблон под кейс ниже отсутствует
                        a_val = null;

                        // information_schema returns lower-case names such as "shildnum", so they
                        // are upper-cased here to match the case labels.
                        switch (s.ToUpper()) // Просто, чтобы разграничить «ручной» способ формирования команды записи 
                        {
                            // The product's ShildID, the label it is linked to, is written into
                            // the shildnum column.
                            case "SHILDNUM":
                                a_str = string.Format(a_str_min, s, ix, pc.ShildID);
                                break;
                            case "ISUSE":
                                // isUse goes in as an unquoted literal, so its formatted text must
                                // be valid SQL for the column's type.
                                a_str = string.Format(a_str_min, s, ix, pc.isUse);
                                break;

                            // Далее не трогаем! Порядок полей задается скриптом создания БД!  
                            case "PRODNAME":
                                // Interpolating pc.Name turns null into an empty string, so the
                                // column gets '' rather than NULL; every $"{...}" text case below
                                // behaves the same way.
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Name}";
                                break;
                            case "CAPTION":
                                a_str = string.Format(a_str_text, s, ix);
                                // Caption gets an empty string on every update, whatever the
                                // object holds.
                                a_val = "";
                                break;
                            case "COMPOUND":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Compound}";
                                break;
                            case "COMMENT":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Comment}";
                                break;
                            case "PRICE":
                                a_str = string.Format(a_str_min, s, ix, pc.Price);
                                break;
                            case "TARE":
                                a_str = string.Format(a_str_min, s, ix, pc.Tare);
                                break;
                            case "SHRINK":
                                a_str = string.Format(a_str_min, s, ix, pc.Shrink);
                                break;
                            case "BOXTARE":
                                a_str = string.Format(a_str_min, s, ix, pc.BoxTare);
                                break;
                            case "PLU":
                                a_str = string.Format(a_str_min, s, ix, pc.PLU);
                                break;
                            case "DAYSOFOUT":
                                // The column daysofout receives StorLife.
                                a_str = string.Format(a_str_min, s, ix, pc.StorLife);
                                break;
                            case "PREF":
                                // The column pref receives Prefix.
                                a_str = string.Format(a_str_min, s, ix, pc.Prefix);
                                break;
                            case "GTIN":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.GTIN}";
                                break;
                            case "GTIN_2":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.GTIN_2}";
                                break;
                            case "NAMEFORSHILD":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.NameForShild}";
                                break;

                            case "SERTDATE":
                                a_str = string.Format(a_str_text, s, ix);
                                // SertDate is interpolated to text, so the column receives the
                                // value's string form rather than a typed date parameter.
                                a_val = $"{pc.SertDate}";
                                break;
                            case "SERTNAME":
                                a_str = string.Format(a_str_text, s, ix);
                                // The column sertname receives the property SerName.
                                a_val = $"{pc.SerName}";
                                break;
                            case "SERTNUM":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.SertNum}";
                                break;
                            case "TNVD":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Tnvd}";
                                break;
                            case "VSD":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.VSD}";
                                break;
                            case "CODE1C":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Code1C}";
                                break;
                            case "ISUSEQS":
                                // isUseQS and isUseUuid are written as unquoted literals, like the
                                // other flags.
                                a_str = string.Format(a_str_min, s, ix, pc.isUseQS);
                                break;
                            case "ISUSEUUID":
                                a_str = string.Format(a_str_min, s, ix, pc.isUseUuid);
                                break;
                            // The two extra label ids are written as numbers straight into the SQL
                            // text.
                            case "SHILDRESUMEID":
                                a_str = string.Format(a_str_min, s, ix, pc.ShildResumeID);
                                break;
                            case "SHILDPALLETID":
                                a_str = string.Format(a_str_min, s, ix, pc.ShildPalletID);
                                break;

                            // Обнаружить эти поля в формировании записи такой БД  
                            case "WINMAX":
                                // The four weight settings (WinMax, WinMin, FixWeight,
                                // FixBoxWeight) are written as literals in the same way as Price
                                // and Tare.
                                a_str = string.Format(a_str_min, s, ix, pc.WinMax);
                                break;
                            case "WINMIN":
                                a_str = string.Format(a_str_min, s, ix, pc.WinMin);
                                break;
                            case "FIXWEIGHT":
                                a_str = string.Format(a_str_min, s, ix, pc.FixWeight);
                                break;
                            case "FIXBOXWEIGHT":
                                a_str = string.Format(a_str_min, s, ix, pc.FixBoxWeight);
                                break;

                            // Field1 to Field15 fill the free text columns field1 to field15, each
                            // bound as @value.
                            case "FIELD1":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field1}";
                                break;
                            case "FIELD2":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field2}";
                                break;
                            case "FIELD3":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field3}";
                                break;
                            case "FIELD4":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field4}";
                                break;
                            case "FIELD5":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field5}";
                                break;
                            case "FIELD6":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field6}";
                                break;
                            case "FIELD7":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field7}";
                                break;
                            case "FIELD8":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field8}";
                                break;
                            case "FIELD9":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field9}";
                                break;
                            case "FIELD10":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field10}";
                                break;
                            case "FIELD11":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field11}";
                                break;
                            case "FIELD12":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field12}";
                                break;
                            case "FIELD13":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field13}";
                                break;
                            case "FIELD14":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field14}";
                                break;
                            case "FIELD15":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Field15}";
                                break;

                            case "LINEID":
                                // The product's LineId is written into its own lineid column.
                                a_str = string.Format(a_str_min, s, ix, pc.LineId);
                                break;
                            case "ISSTATICMEASURE":
                                // The column isstaticmeasure receives the property isStaticWeigth.
                                a_str = string.Format(a_str_min, s, ix, pc.isStaticWeigth);
                                break;
                            case "INN":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.INN}";
                                break;
                            case "GSP":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.GSP}";
                                break;
                            case "ISNOTCHECKBARCODE":
                                // isNotCheckBarCode is written as an unquoted literal, like the
                                // other flags.
                                a_str = string.Format(a_str_min, s, ix, pc.isNotCheckBarCode);
                                break;
                            case "CAMERAPOSITION":
                                // The column cameraposition receives ParametrGroup.
                                a_str = string.Format(a_str_min, s, ix, pc.ParametrGroup);
                                break;
                        }
                        // An empty string means no case matched this column, so no statement is
                        // sent for it.
                        if (a_str != "")
                        {
                            sqCommand.CommandText = a_str;
                            // Clearing stops an @value left over from the last text column from
                            // riding along with a numeric statement that has no placeholder.
                            sqCommand.Parameters.Clear();
                            if (a_val != null)
                            {
                                // a_val is always a string here, so Npgsql sends it as a text
                                // value.
                                sqCommand.Parameters.AddWithValue("@value", a_val);
                            }
                            // Each column costs one round trip, and no transaction is opened in
                            // this method, so columns written before a later failure keep their
                            // new values.
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exception)
                    {
                        // With failFast the exception is rethrown; the outer catch rethrows it
                        // again, so the caller gets the original exception and nothing is logged
                        // or shown.
                        if (failFast)
                        {
                            throw;
                        }
                        // Without failFast the failure is logged with the column name and shown to
                        // the user, and the loop goes on to the next column.
                        Common.Logging.LogSqlCatch(exception, "ProductionUpdate, field = " + s);
                        Common.Common_Class.MessageBoxShow(mParent, exception.Message);
                    }
                }

                // The five UUID columns are written only on request, in one statement. A failure
                // here is not caught per column; it reaches the outer catch, and the method
                // returns -1.
                if (isUpdateUUID)
                {
                    // Only the id is formatted into the text; all five UUIDs are parameters. The
                    // embedded line break and spaces are plain whitespace to PostgreSQL.
                    a_str = string.Format("Update sProduction set UniqueID = @uniqueId, ShildUUID = @shilduuid,\r\n                    ShildResumeUUID = @shildresumeuuid,ShildPalletUUID = @shildpallettuuid,ShildBottomUUID = @shildbottomuuid where id = {0}", ix);
                    // A fresh command is used here, so nothing from the loop's reused command is
                    // carried over.
                    sqCommand = new NpgsqlCommand(a_str, sqConnection);
                    sqCommand.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand.Parameters.AddWithValue("@shilduuid", pc.ShildUUID);
                    sqCommand.Parameters.AddWithValue("@shildresumeuuid", pc.ShildResumeUUID);
                    sqCommand.Parameters.AddWithValue("@shildpallettuuid", pc.ShildPalletUUID);
                    sqCommand.Parameters.AddWithValue("@shildbottomuuid", pc.ShildBottomUUID);
                    sqCommand.ExecuteNonQuery();
                }

                // The method returns 1 even if some columns failed inside the loop, since those
                // failures were already logged and shown.
                return 1;
            }
            catch (Exception exception)
            {
                // Without failFast, a failed schema query or UUID update is logged and shown, and
                // the method falls through to return -1.
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(exception, "ProductionUpdate");
                Common.Common_Class.MessageBoxShow(mParent, exception.Message);
            }

            // Если ошибка !
            return -1;
        }

        /// <summary>
        /// Loads every sShilds row, ordered by id, into ShildClass objects and returns them; it
        /// returns null if the query itself fails, so callers must check for null as well as for an
        /// empty list.
        /// </summary>
        static List<lable_redo_v4.ShildClass> ReadShilds(NpgsqlConnection sqConnection)
        {
            try
            {
                // SELECT * means the mapping below depends on column names, not on their
                // positions.
                NpgsqlCommand sqCommand = new NpgsqlCommand(string.Format("SELECT * FROM sShilds  order by id"), sqConnection);
                List<lable_redo_v4.ShildClass> wAllShilds = new List<lable_redo_v4.ShildClass>();

                using (var reader = sqCommand.ExecuteReader())
                {

                    // FieldCount is read once, because every row has the same columns.
                    int fieldCount = reader.FieldCount;
                    //Выбраны записи 
                    while (reader.Read())
                    {
                        // Новая запись 
                        lable_redo_v4.ShildClass wShild = new lable_redo_v4.ShildClass();
                        for (int i = 0; i < fieldCount; i++)
                        {
                            // The database type name is passed to the GetValue helpers along with
                            // the value, so they can convert according to the column's type.
                            string valType = reader.GetDataTypeName(i).ToUpper();
                            // A NULL column comes back as DBNull, so casts such as (string)val
                            // throw; the catch below logs this and leaves that property at its
                            // default.
                            object val = reader.GetValue(i);
                            string valName = reader.GetName(i).ToUpper();
                            try
                            {
                                // Columns with no case are ignored, so a new column in sShilds is
                                // simply not read.
                                switch (valName)
                                {
                                    case "ID":
                                        wShild.id = GetValueLong(val, valType);
                                        break;
                                    case "UNIQUEID":
                                        wShild.UniqueId = GetValueGuid(val, valType);
                                        break;
                                    case "ISUSE":
                                        wShild.isUse = GetValueInt(val, valType);
                                        break;
                                    case "SHILDNAME":
                                        wShild.shildName = (string)val;
                                        break;
                                    // SizeXmm and SizeYmm fill the label's width and height; Gap
                                    // fills the gap between labels.
                                    case "SIZEXMM":
                                        wShild.shildWidth = GetValueInt(val, valType);
                                        break;
                                    case "SIZEYMM":
                                        wShild.shildHeight = GetValueInt(val, valType);
                                        break;
                                    case "GAP":
                                        wShild.shildGap = GetValueInt(val, valType);
                                        break;
                                    case "PRINTERID":
                                        wShild.PrinterID = GetValueInt(val, valType);
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                // Only this one column is lost; the loop goes on with the next
                                // column of the same row.
                                Common.Logging.LogSqlCatch(e, "ReadShilds, field = " + valName);
                            }
                        }
                        // The row is added even if some of its columns failed to convert.
                        wAllShilds.Add(wShild);
                    }
                }
                return wAllShilds;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ReadShilds");
                // A failed query or reader gives null rather than a partial list.
                return null;
            }
        }

        /// <summary>
        /// Loads every sGFonts row, ordered by file name, then builds a SkiaSharp typeface for each
        /// font; it returns null if the query or any later step throws.
        /// </summary>
        static List<Common.GFonts> ReadGFonts(NpgsqlConnection sqConnection)
        {
            try
            {
                NpgsqlCommand sqCommand = new NpgsqlCommand(string.Format("SELECT * FROM sGFonts order by filename"), sqConnection);
                List<Common.GFonts> wAllGFonts = new List<Common.GFonts>();
                using (var reader = sqCommand.ExecuteReader())
                {

                    int fieldCount = reader.FieldCount;
                    //Выбраны записи 
                    while (reader.Read())
                    {
                        // Новая запись 
                        Common.GFonts wGFont = new Common.GFonts();

                        // Columns are matched by upper-cased name, as in ReadShilds, and unknown
                        // columns are skipped.
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string valType = reader.GetDataTypeName(i).ToUpper();
                            object val = reader.GetValue(i);
                            string valName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (valName)
                                {
                                    case "ID":
                                        wGFont.id = GetValueLong(val, valType);
                                        break;
                                    case "FILENAME":
                                        wGFont.FileName = (string)val;
                                        // FontName comes from the file name without its extension,
                                        // in upper case; for example "fonts/Arial.ttf" becomes
                                        // "ARIAL".
                                        wGFont.FontName = Path.GetFileNameWithoutExtension(wGFont.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        // TscName and GodexName are stored as text, and a NULL in
                                        // either is caught and logged for that column only.
                                        wGFont.TscName = (string)val;
                                        break;
                                    case "GODEX_NAME":
                                        wGFont.GodexName = (string)val;
                                        break;
                                    case "ISUSER":
                                        wGFont.isUser = GetValueInt(val, valType);
                                        break;
                                    case "FONTDATA":
                                        // The font file bytes are read through the reader and
                                        // column index, not through the value already fetched into
                                        // val.
                                        wGFont.fontData = GetBytes(reader, i, "FONTDATA");
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                Common.Logging.LogSqlCatch(e, "ReadGFonts: field " + valName);
                            }
                        }
                        wAllGFonts.Add(wGFont);
                    }
                }
                //Изображения шрифтов
                for (int i = 0; i < wAllGFonts.Count; i++)
                {
                    // Typefaces are built only after the reader is closed and every row is loaded,
                    // and each one is built from that font's own stored data.
                    wAllGFonts[i].skTypeface = Common.GFonts.FillTypeFace(wAllGFonts[i]);
                }
                return wAllGFonts;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ReadGFonts");
                // Any failure, including one raised while building a typeface, is logged and gives
                // null.
                return null;
            }
        }

        /// <summary>
        /// Deletes one sShilds row by id and returns the affected row count: 1 if the row existed,
        /// 0 if it did not, and -1 after logging and showing an error.
        /// </summary>
        static int ShildDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand sqCommand = new();
            try
            {
                sqCommand.Connection = sqConnection;
                // Index is a long, so formatting it into the SQL yields only digits.
                sqCommand.CommandText = string.Format("delete from sShilds where id = {0}", Index);
                return sqCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ShildDelete");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Creates a label row in two steps: an INSERT of just the name to get the new id, then
        /// ShildUpdate to write every other column. It returns the new id, 0 if no id came back, or
        /// -1 if the insert failed without failFast.
        /// </summary>
        static long ShildInsert(MainWindow mParent, lable_redo_v4.ShildClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            // id stays 0 if RETURNING yields no row; the update step is then skipped and 0 is
            // returned.
            long id = 0;
            string kk = "";
            NpgsqlCommand sqCommand = new();
            try
            {
                // Only the name is inserted; the other columns keep their table defaults until
                // ShildUpdate runs.
                kk = "insert into sShilds (ShildName) values (@name)  RETURNING id";
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = kk;
                // A null name is stored as an empty string.
                sqCommand.Parameters.AddWithValue("@name", sdata.shildName ?? "");
                using (var reader = sqCommand.ExecuteReader())
                {
                    // RETURNING id yields a single row, so only the first one is read.
                    if (reader.Read())
                    {
                        string valType = reader.GetDataTypeName(0).ToUpper();
                        id = GetValueLong(reader.GetValue(0), valType);
                    }
                }
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "ShildInsert");
                // The message box is shown only on the UI thread; on a background thread the
                // failure is just logged before -1 is returned.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    // The dialog has Yes/No buttons, but its result is not used, and -1 is
                    // returned either way.
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки.", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error, true);
                }
                return -1;
            }
            try
            {
                if (id > 0)
                {
                    // The id must be set before ShildUpdate, because every UPDATE it builds
                    // targets pc.id.
                    sdata.id = id;
                    // isUpdateUuid and failFast pass straight through, so the UUID write and the
                    // error handling follow the caller's choices.
                    int updateResult = ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid, failFast);
                    // Under failFast a non-positive update result is turned into an exception, so
                    // the caller never gets an id for a half-written row.
                    if (failFast && updateResult <= 0)
                    {
                        throw new InvalidOperationException("Не удалось обновить параметры этикетки.");
                    }
                }
                // Without failFast the id is returned even if ShildUpdate returned -1, which
                // leaves a row that has only its name set.
                return id;
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                // An exception from the update step is logged and shown, and -1 is returned even
                // though the row was already inserted.
                Common.Logging.LogSqlCatch(e, "ShildInsert: update");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Writes one ShildClass into its sShilds row column by column, as ProductionUpdate does:
        /// it returns 1 after the loop and optional UUID update, or -1 if the column list or UUID
        /// update fails without failFast.
        /// </summary>
        static int ShildUpdate(MainWindow mParent, lable_redo_v4.ShildClass pc, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            string kk = "";
            string? kk_val = null;
            // The label's id picks the row; ShildInsert sets it before calling here.
            long ix = pc.id;

            // Базовые шаблоны
            string a_str_min = "update sShilds set {0} = {2} where id = {1}";
            // Only shildname is a text column here; every other column uses the literal template
            // above.
            string a_str_text = "update sShilds set {0} = @value where id = {1}";


            List<string> prodFieldList = new(); // Метод с фиксированной последовательностью полей  
            NpgsqlCommand sqCommand = new();

            try
            {
                sqCommand.Connection = sqConnection;
                // Получим названия и последовательность всех полей записи 
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sshilds' ORDER BY ORDINAL_POSITION";
                // The column list is read fully and the reader closed before any UPDATE runs on
                // the same connection.
                using (var reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                        prodFieldList.Add(reader.GetValue(0)!.ToString()!);
                }

                foreach (string s in prodFieldList)
                {
                    try
                    {
                        // The reset makes columns without a case, such as id and uniqueid, send no
                        // statement.
                        kk = "";
                        kk_val = null;
                        switch (s.ToUpper()) // Просто, чтобы разграничить «ручной» способ формирования команды записи 
                        {
                            // Далее не трогаем! Порядок полей задается скриптом создания БД!  
                            case "ISUSE":
                                kk = string.Format(a_str_min, s, ix, pc.isUse);
                                break;
                            case "SHILDNAME":
                                kk = string.Format(a_str_text, s, ix);
                                // A null shildName is written as an empty string, not NULL.
                                kk_val = $"{pc.shildName}";
                                break;
                            case "SIZEXMM":
                                // Width, height and gap are written as literals into sizexmm,
                                // sizeymm and gap.
                                kk = string.Format(a_str_min, s, ix, pc.shildWidth);
                                break;
                            case "SIZEYMM":
                                kk = string.Format(a_str_min, s, ix, pc.shildHeight);
                                break;
                            case "GAP":
                                kk = string.Format(a_str_min, s, ix, pc.shildGap);
                                break;
                            case "PRINTERID":
                                kk = string.Format(a_str_min, s, ix, pc.PrinterID);
                                break;
                        }
                        if (kk != "")
                        {
                            sqCommand.CommandText = kk;
                            // Parameters are cleared so a prior @value is not sent with a
                            // literal-only statement.
                            sqCommand.Parameters.Clear();
                            if (kk_val != null)
                            {
                                sqCommand.Parameters.AddWithValue("@value", kk_val);
                            }
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exception)
                    {
                        if (failFast)
                        {
                            throw;
                        }
                        // A per-column failure is only logged here, with no message box, and the
                        // loop continues.
                        Common.Logging.LogSqlCatch(exception, "ShildUpdate, field = " + s);
                    }
                }

                // The UUID is written only when asked, in its own statement on a fresh command,
                // and a failure here makes the method return -1.
                if (isUpdateUuid)
                {
                    kk = string.Format("Update sShilds set UniqueID = @uniqueId where id = {0}", ix);
                    sqCommand = new NpgsqlCommand(kk, sqConnection);
                    sqCommand.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand.ExecuteNonQuery();
                }

                // The method returns 1 even if some columns failed inside the loop.
                return 1;
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "ShildUpdate");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Writes one LineInfoClass into its sLines row with the same column-by-column scheme, but
        /// it reports the outcome as true or false and has no failFast option.
        /// </summary>
        static bool LineUpdate(MainWindow mParent, lable_redo_v4.LineInfoClass pc, NpgsqlConnection sqConnection)
        {
            // The line's ID picks the sLines row for every statement below.
            long ix = pc.ID;
            string a_str = "";
            string? a_val = null;

            // Базовые шаблоны
            string a_str_min = "update sLines set {0} = {2} where id = {1}";
            string a_str_text = "update sLines set {0} = @value where id = {1}";

            List<string> prodFieldList = new(); // Метод с фиксированной последовательностью полей  
            NpgsqlCommand sqCommand = new();
            try
            {
                // The connection must already be open, as in the other update methods.
                sqCommand.Connection = sqConnection;
                // Получим названия и последовательность всех полей записи 
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'slines' ORDER BY ORDINAL_POSITION";
                using (var reader = sqCommand.ExecuteReader())
                {
                    // The column list is collected fully before the reader closes, so each UPDATE
                    // runs on a free connection.
                    while (reader.Read())
                        prodFieldList.Add(reader.GetValue(0)!.ToString()!);
                }

                foreach (string s in prodFieldList)
                {
                    try
                    {
                        // Columns without a case, such as id, send no statement.
                        a_str = ""; // На всякый случай — искусственно затираем, если шаблон под кейс ниже отсутствует
                        a_val = null;

                        switch (s.ToUpper())
                        {
                            // Далее не трогаем! Порядок полей задается скриптом создания БД!  
                            case "LINEID":
                                // LineId and inWork are written as literals.
                                a_str = string.Format(a_str_min, s, ix, pc.LineId);
                                break;
                            case "INWORK":
                                a_str = string.Format(a_str_min, s, ix, pc.inWork);
                                break;
                            case "LINESTATUS":
                                a_str = string.Format(a_str_text, s, ix);
                                // LineStatus is text and is bound as @value.
                                a_val = $"{pc.LineStatus}";
                                break;
                            case "CURRENTORDERID":
                                // The current order, box and pallet ids, and the box, pallet and
                                // item counts, are written as numeric literals.
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentOrderId);
                                break;
                            case "CURRENTBOXID":
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentBoxId);
                                break;
                            case "CURRENTPALLETTID":
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentPallettId);
                                break;
                            case "CURRENTBOXCNT":
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentBoxCnt);
                                break;
                            case "CURRENTPALLETTCNT":
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentPallettCnt);
                                break;
                            case "CURRENTWEIGHT":
                                // CurrentWeight is formatted into the SQL the same way as the
                                // counters.
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentWeight);
                                break;
                            case "CURRENTITEMSCNT":
                                a_str = string.Format(a_str_min, s, ix, pc.CurrentItemsCnt);
                                break;
                            case "LINEINFO":
                                a_str = string.Format(a_str_text, s, ix);
                                // LineInfo and the connection settings that follow are all bound
                                // as text, with null becoming an empty string.
                                a_val = $"{pc.LineInfo}";
                                break;
                            case "IP_ADDRESS":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.IP_Address}";
                                break;
                            case "TYPEDB":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.TypeDB}";
                                break;
                            case "DBASE":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.DBase}";
                                break;
                            case "LOGIN":
                                a_str = string.Format(a_str_text, s, ix);
                                a_val = $"{pc.Login}";
                                break;
                            case "PWD":
                                a_str = string.Format(a_str_text, s, ix);
                                // Pwd is stored as text through @value, like the other connection
                                // settings.
                                a_val = $"{pc.Pwd}";
                                break;
                        }
                        if (a_str != "")
                        {
                            sqCommand.CommandText = a_str;
                            // Parameters are cleared so that only text columns carry @value.
                            sqCommand.Parameters.Clear();
                            if (a_val != null)
                            {
                                sqCommand.Parameters.AddWithValue("@value", a_val);
                            }
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // A per-column failure is logged only, with no message box, and the loop
                        // continues.
                        Common.Logging.LogSqlCatch(e, "LineUpdate, field = " + s);
                    }
                }

                // The method returns true once the loop ends, even if some columns failed.
                return true;
            }
            catch (Exception e)
            {
                // Only a failure outside the loop, such as the schema query, is shown to the user
                // and gives false.
                Common.Logging.LogSqlCatch(e, "LineUpdate");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Loads every sFields row, ordered by id, into FieldClass objects, then loads the image
        /// for each image field; it returns null if the query or image pass throws.
        /// </summary>
        static List<lable_redo_v4.FieldClass> ReadFields(NpgsqlConnection sqConnection)
        {
            try
            {
                NpgsqlCommand sqCommand = new NpgsqlCommand(string.Format("SELECT * FROM sFields order by id"), sqConnection);
                List<lable_redo_v4.FieldClass> wAllFields = new List<lable_redo_v4.FieldClass>();
                using (var reader = sqCommand.ExecuteReader())
                {
                    // FieldCount is read once, because every row has the same columns.
                    int fieldCount = reader.FieldCount;
                    while (reader.Read())
                    {
                        // Текущая строка   
                        lable_redo_v4.FieldClass wField = new lable_redo_v4.FieldClass();

                        for (int i = 0; i < fieldCount; i++)
                        {
                            string valType = reader.GetDataTypeName(i).ToUpper();
                            object val = reader.GetValue(i);
                            string valName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (valName)
                                {
                                    case "ID":
                                        wField.id = GetValueLong(val, valType);
                                        break;
                                    case "UNIQUEID":
                                        wField.UniqueId = GetValueGuid(val, valType);
                                        break;
                                    case "SHILDNUM":
                                        // SHILDNUM links the field to its label's id, and
                                        // SHILDUUID to the label's UUID.
                                        wField.ShildID = GetValueLong(val, valType);
                                        break;
                                    case "SHILDUUID":
                                        wField.ShildUUID = GetValueGuid(val, valType);
                                        break;
                                    case "ISUSE":
                                        wField.isUse = GetValueInt(val, valType);
                                        break;
                                    case "TYPE":
                                        // The stored integer is cast to FieldTypes without a range
                                        // check, so a value with no named member is still kept.
                                        wField.fType = (lable_redo_v4.FieldTypes)GetValueInt(val, valType);
                                        break;
                                    case "ADDIN":
                                        // For image fields, Addin is used below as the id passed
                                        // to ReadImage.
                                        wField.Addin = GetValueInt(val, valType);
                                        break;
                                    case "FIELDNAME":
                                        wField.Name = (string)val;
                                        break;
                                    case "X":
                                        // X, Y, W and H fill the field's position and size in the
                                        // Xmm, Ymm, Wmm and Hmm properties.
                                        wField.Xmm = GetValueInt(val, valType);
                                        break;
                                    case "Y":
                                        wField.Ymm = GetValueInt(val, valType);
                                        break;
                                    case "W":
                                        wField.Wmm = GetValueInt(val, valType);
                                        break;
                                    case "H":
                                        wField.Hmm = GetValueInt(val, valType);
                                        break;
                                    case "ANGLE":
                                        wField.Angle = GetValueInt(val, valType);
                                        break;
                                    case "SFORMAT":
                                        wField.sFormat = (string)val;
                                        break;
                                    case "SFONTSIZE":
                                        wField.FontSize = GetValueInt(val, valType);
                                        break;
                                    case "SFONTNAME":
                                        // FontName is stored as text, and a NULL here is caught
                                        // and logged for this column only.
                                        wField.FontName = (string)val;
                                        break;
                                    case "CONTENT":
                                        wField.Content = (string)val;
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                // The failed column keeps its default and the next column is read.
                                Common.Logging.LogSqlCatch(e, "ReadFields, field = " + valName);
                            }
                        }
                        // The row is added even if some of its columns failed to convert.
                        wAllFields.Add(wField);
                    }
                }
                // Изображения   
                for (int i = 0; i < wAllFields.Count; i++)
                {
                    // This second pass runs after the reader is disposed, so the connection is
                    // free when ReadImage receives it; only Image fields with a positive Addin are
                    // loaded.
                    if (wAllFields[i].fType == lable_redo_v4.FieldTypes.Image && wAllFields[i].Addin > 0)
                    {
                        // ReadImage fills the image and ImageUUID through out arguments on the
                        // list element's members and returns the image's name.
                        wAllFields[i].imageName = ReadImage(sqConnection, wAllFields[i].Addin, out wAllFields[i].image, out wAllFields[i].ImageUUID);
                    }
                }
                return wAllFields;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ReadFields");
                // Any failure, including one during image loading, is logged and gives null.
                return null;
            }
        }

        /// <summary>
        /// Deletes one sFields row by id and returns the affected row count, 0 if no row matched,
        /// or -1 after logging and showing the error.
        /// </summary>
        static int FieldDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand sqCommand = new();
            try
            {
                sqCommand.Connection = sqConnection;
                // Index is a long, so only digits are formatted into the SQL.
                sqCommand.CommandText = string.Format("delete from sFields where id = {0}", Index);
                return sqCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "FieldDelete");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Creates a field row in two steps, like ShildInsert: an INSERT of just FieldName to get
        /// the id, then FieldUpdate for the other columns. It returns the id, 0 if none came back,
        /// or -1 on failure without failFast.
        /// </summary>
        static long FieldInsert(MainWindow mParent, lable_redo_v4.FieldClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            // id stays 0 if RETURNING yields no row; the update step is then skipped and 0 is
            // returned.
            long id = 0;
            NpgsqlCommand sqCommand = new();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = "insert into sFields (FieldName) values (@name)  RETURNING id";
                // A null field name is stored as an empty string.
                sqCommand.Parameters.AddWithValue("@name", sdata.Name ?? "");
                using (var reader = sqCommand.ExecuteReader())
                {
                    // Читаем результат 
                    if (reader.Read())
                    {
                        string valType = reader.GetDataTypeName(0).ToUpper();
                        id = GetValueLong(reader.GetValue(0), valType);
                    }
                }
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "FieldInsert");
                // The dialog is shown only on the UI thread; otherwise the failure is only logged
                // before -1 is returned.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления полей этикетки, попробовать исправить ошибку?", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error);
                }
                return -1;
            }
            try
            {
                if (id > 0)
                {
                    // The new id must be on the object before FieldUpdate, which uses it to pick
                    // the row.
                    sdata.id = id;
                    if (sdata.fType != lable_redo_v4.FieldTypes.Image)
                    {
                        // A field that is not an image has its ImageUUID cleared before the
                        // update, so no image UUID is written for it.
                        sdata.ImageUUID = Guid.Empty;
                    }
                    int updateResult = FieldUpdate(mParent, sdata, sqConnection, isUpdateUuid, failFast);
                    // Under failFast a non-positive update result becomes an exception instead of
                    // returning an id for a half-written row.
                    if (failFast && updateResult <= 0)
                    {
                        throw new InvalidOperationException("Не удалось обновить параметры поля этикетки.");
                    }
                }
                // Without failFast the id is returned even if FieldUpdate reported a failure.
                return id;
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "FieldInsert: update");
                // In the update step, unlike in ShildInsert, the message is shown only on the UI
                // thread; either way -1 is returned.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, e.Message);
                }
            }
            return -1;
        }
    }
}
