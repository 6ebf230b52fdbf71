/*
 * Writes and reads rows of the sProduction, sShilds, sLines, sGFonts and sFields tables over a
 * caller-supplied open MySqlConnection, mapping between column values and the program's data
 * objects. The update methods all work the same way: they read the table's column list from
 * information_schema, then send one UPDATE per recognised column, so a table column with no
 * matching case is left untouched. The read methods run SELECT *, match each column by its
 * upper-cased name and fill a new object per row, logging a bad column and still keeping the row.
 * The insert methods create a row holding only a name, take its new id, then call the matching
 * update method to fill the other columns. Errors are logged through LogSqlCatch; some paths also
 * show a message box over the given main window and return -1, null or false.
 */
using Avalonia.Controls;
using Common;
using lable_redo_v4;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static lable_redo_v4.Common.Common_Class;
using static Common.Logging;
using static lable_redo_v4.IniParser;
using static lable_redo_v4.Views.K_MessageBox;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        #region Shilds
        /// <summary>
        /// Copies every recognised property of pc into the sProduction row whose id is pc.ID, one
        /// column per statement, and optionally rewrites the UUID columns. Returns 1 once the
        /// column loop finishes, even if single columns failed, because each failure is caught
        /// inside the loop; returns -1 only when the column list query or the UUID update throws.
        /// </summary>
        static int ProductionUpdate(lable_redo_v4.Views.MainWindow mParent, ProductionClass pc, MySqlConnection sqConnection, bool isUpdateUUID)
        {
            var Index = pc.ID;
            string sql = "";
            // Placeholders are {0} = column, {1} = id, {2} = value, so the value is written
            // straight into the SQL text. For example, column PRICE, id 7 and Price 12 give
            // "update sProduction set PRICE = 12 where id = 7".
            string template = "update sProduction set {0} = {2} where id = {1}";
            // Text columns go through the @value parameter instead of being formatted into the
            // statement. Only the column name and id are substituted.
            string template2 = "update sProduction set {0} = @value where id = {1}";
            var fieldsItems = new List<string>();

            // One command object serves the column query, every per-column UPDATE and the
            // FormatText helper, which captures it. Its parameter collection is therefore shared
            // state that must be reset for each column.
            MySqlCommand sqCommand1 = new MySqlCommand();

            // Adds the value as the @value parameter on the shared command and returns the
            // statement text without the value. Convert.ToString turns a null value into an empty
            // string, so a null text property is stored as "" rather than NULL.
            string FormatText(string textTemplate, string field, long id, object value)
            {
                sqCommand1.Parameters.AddWithValue("@value", Convert.ToString(value));
                return string.Format(textTemplate, field, id);
            }

            try
            {

                sqCommand1.Connection = sqConnection;
                // The column names come from the live table schema in ordinal order. A column
                // missing from the table is never written, and a table column with no case below
                // is skipped.
                sqCommand1.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sproduction' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    while (dr.Read())
                        fieldsItems.Add((string)dr.GetValue(0));
                }

                // Each column is sent as its own UPDATE, so a row with N recognised columns costs
                // N round trips, all on sqConnection.
                foreach (var item in fieldsItems)
                {
                    // The inner try isolates each column, so one failing value does not stop the
                    // remaining columns from being written.
                    try
                    {
                        sql = "";
                        // Clearing first keeps exactly one @value on the command. Otherwise the
                        // previous text column's parameter would still be attached when the next
                        // one is added.
                        sqCommand1.Parameters.Clear();
                        // Matching is done on the upper-cased column name. Columns such as ID or
                        // UNIQUEID have no case, leave sql empty and are skipped by the check
                        // below.
                        switch (item.ToUpper())
                        {
                            case "SHILDNUM":
                                sql = string.Format(template, item, Index, pc.ShildID);
                                break;
                            case "ISUSE":
                                sql = string.Format(template, item, Index, pc.isUse);
                                break;
                            case "PRODNAME":
                                sql = FormatText(template2, item, Index, pc.Name);
                                break;
                            case "COMPOUND":
                                sql = FormatText(template2, item, Index, pc.Compound);
                                break;
                            case "COMMENT":
                                sql = FormatText(template2, item, Index, pc.Comment);
                                break;
                            case "PRICE":
                                sql = string.Format(template, item, Index, pc.Price);
                                break;
                            case "TARE":
                                sql = string.Format(template, item, Index, pc.Tare);
                                break;
                            case "BOXTARE":
                                sql = string.Format(template, item, Index, pc.BoxTare);
                                break;
                            case "PLU":
                                sql = string.Format(template, item, Index, pc.PLU);
                                break;
                            // Several columns take a property with a different name: DAYSOFOUT is
                            // filled from StorLife, and further down SERTNAME from SerName,
                            // ISSTATICMEASURE from isStaticWeigth and CAMERAPOSITION from
                            // ParametrGroup.
                            case "DAYSOFOUT":
                                sql = string.Format(template, item, Index, pc.StorLife);
                                break;
                            case "PREF":
                                sql = string.Format(template, item, Index, pc.Prefix);
                                break;
                            case "GTIN":
                                sql = FormatText(template2, item, Index, pc.GTIN);
                                break;
                            case "GTIN_2":
                                sql = FormatText(template2, item, Index, pc.GTIN_2);
                                break;
                            case "NAMEFORSHILD":
                                sql = FormatText(template2, item, Index, pc.NameForShild);
                                break;
                            case "SERTDATE":
                                sql = FormatText(template2, item, Index, pc.SertDate);
                                break;
                            case "SERTNAME":
                                sql = FormatText(template2, item, Index, pc.SerName);
                                break;
                            case "SERTNUM":
                                sql = FormatText(template2, item, Index, pc.SertNum);
                                break;
                            case "TNVD":
                                sql = FormatText(template2, item, Index, pc.Tnvd);
                                break;
                            case "VSD":
                                sql = FormatText(template2, item, Index, pc.VSD);
                                break;
                            case "CODE1C":
                                sql = FormatText(template2, item, Index, pc.Code1C);
                                break;
                            case "ISUSEQS":
                                sql = string.Format(template, item, Index, pc.isUseQS);
                                break;
                            case "ISUSEUUID":
                                sql = string.Format(template, item, Index, pc.isUseUuid);
                                break;
                            case "SHILDRESUMEID":
                                sql = string.Format(template, item, Index, pc.ShildResumeID);
                                break;
                            case "SHILDPALLETID":
                                sql = string.Format(template, item, Index, pc.ShildPalletID);
                                break;
                            case "WINMAX":
                                sql = string.Format(template, item, Index, pc.WinMax);
                                break;
                            case "WINMIN":
                                sql = string.Format(template, item, Index, pc.WinMin);
                                break;
                            case "FIXWEIGHT":
                                sql = string.Format(template, item, Index, pc.FixWeight);
                                break;
                            case "FIXBOXWEIGHT":
                                sql = string.Format(template, item, Index, pc.FixBoxWeight);
                                break;
                            case "FIELD1":
                                sql = FormatText(template2, item, Index, pc.Field1);
                                break;
                            case "FIELD2":
                                sql = FormatText(template2, item, Index, pc.Field2);
                                break;
                            case "FIELD3":
                                sql = FormatText(template2, item, Index, pc.Field3);
                                break;
                            case "FIELD4":
                                sql = FormatText(template2, item, Index, pc.Field4);
                                break;
                            case "FIELD5":
                                sql = FormatText(template2, item, Index, pc.Field5);
                                break;
                            case "FIELD6":
                                sql = FormatText(template2, item, Index, pc.Field6);
                                break;
                            case "FIELD7":
                                sql = FormatText(template2, item, Index, pc.Field7);
                                break;
                            case "FIELD8":
                                sql = FormatText(template2, item, Index, pc.Field8);
                                break;
                            case "FIELD9":
                                sql = FormatText(template2, item, Index, pc.Field9);
                                break;
                            case "FIELD10":
                                sql = FormatText(template2, item, Index, pc.Field10);
                                break;
                            case "FIELD11":
                                sql = FormatText(template2, item, Index, pc.Field11);
                                break;
                            case "FIELD12":
                                sql = FormatText(template2, item, Index, pc.Field12);
                                break;
                            case "FIELD13":
                                sql = FormatText(template2, item, Index, pc.Field13);
                                break;
                            case "FIELD14":
                                sql = FormatText(template2, item, Index, pc.Field14);
                                break;
                            case "FIELD15":
                                sql = FormatText(template2, item, Index, pc.Field15);
                                break;
                            case "LINEID":
                                sql = string.Format(template, item, Index, pc.LineId);
                                break;
                            case "ISSTATICMEASURE":
                                sql = string.Format(template, item, Index, pc.isStaticWeigth);
                                break;
                            case "INN":
                                sql = FormatText(template2, item, Index, pc.INN);
                                break;
                            case "GSP":
                                sql = FormatText(template2, item, Index, pc.GSP);
                                break;
                            case "ISNOTCHECKBARCODE":
                                sql = string.Format(template, item, Index, pc.isNotCheckBarCode);
                                break;
                            case "CAMERAPOSITION":
                                sql = string.Format(template, item, Index, pc.ParametrGroup);
                                break;
                        }
                        // An empty sql means the column was not recognised, so no statement is run
                        // for it.
                        if (sql != "")
                        {
                            sqCommand1.CommandText = sql;
                            sqCommand1.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing column name goes into the log, and a message box is shown
                        // for every failed column. The loop then moves on to the next column.
                        LogSqlCatch(ex, "ProductionUpdate, field = " + item);
                        Common.Common_Class.MessageBoxShow(mParent,ex.Message);
                    }
                }
                // при перемещении записи, нужно обновить UUID связанных объектов
                if (isUpdateUUID)
                {
                    // All five UUID columns are set in one statement through named parameters;
                    // only the id is formatted into the text.
                    sql = String.Format(@"Update sProduction set UniqueID = @uniqueId, ShildUUID = @shilduuid,
                    ShildResumeUUID = @shildresumeuuid,ShildPalletUUID = @shildpallettuuid,ShildBottomUUID = @shildbottomuuid where id = {0}", Index);
                    // A new command replaces the shared one, so the UUID statement starts with an
                    // empty parameter collection and none of the column loop's parameters remain.
                    sqCommand1 = new MySqlCommand(sql, sqConnection);
                    sqCommand1.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand1.Parameters.AddWithValue("@shilduuid", pc.ShildUUID);
                    sqCommand1.Parameters.AddWithValue("@shildresumeuuid", pc.ShildResumeUUID);
                    sqCommand1.Parameters.AddWithValue("@shildpallettuuid", pc.ShildPalletUUID);
                    sqCommand1.Parameters.AddWithValue("@shildbottomuuid", pc.ShildBottomUUID);
                    sqCommand1.ExecuteNonQuery();
                }


                // Reached after the loop and the optional UUID update; per-column failures do not
                // change this value.
                return 1;
            }
            catch (Exception ex)
            {
                // Reached when the column list query or the UUID update throws; the caller gets
                // -1.
                LogSqlCatch(ex, "ProductionUpdate");
                Common.Common_Class.MessageBoxShow(mParent,ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Loads all sShilds rows ordered by id into ShildClass objects. Returns null if the query
        /// itself fails, so callers can tell a failed read from an empty table (an empty list).
        /// </summary>
        static List<ShildClass> ReadShilds(MySqlConnection sqConnection)
        {
            try
            {
                var sql = string.Format("SELECT * FROM sShilds  order by id");
                var sqCommand1 = new MySqlCommand(sql, sqConnection);
                var rez = new List<ShildClass>();
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    // The column count is taken once per result set, and every row is walked over
                    // the same columns.
                    var FieldCount = dr.FieldCount;
                    while (dr.Read())
                    {
                        var el = new ShildClass();
                        for (int i = 0; i < FieldCount; i++)
                        {
                            // The database type name is passed to the GetValue helpers along with
                            // the raw value; any upper-cased column name without a case below is
                            // ignored.
                            var FieldType = dr.GetDataTypeName(i).ToUpper();
                            var v = dr.GetValue(i);
                            var fieldName = dr.GetName(i).ToUpper();
                            // A conversion error on one column is logged and leaves that property
                            // at its default; the row is still added to the result.
                            try
                            {
                                switch (fieldName)
                                {
                                    case "ID":
                                        el.id = GetValueLong(v, FieldType);
                                        break;
                                    case "UNIQUEID":
                                        el.UniqueId = GetValueGuid(v, FieldType);
                                        break;
                                    case "ISUSE":
                                        el.isUse = GetValueInt(v, FieldType);
                                        break;
                                    case "SHILDNAME":
                                        el.shildName = GetValueString(v);
                                        break;
                                    case "SIZEXMM":
                                        el.shildWidth = GetValueInt(v, FieldType);
                                        break;
                                    case "SIZEYMM":
                                        el.shildHeight = GetValueInt(v, FieldType);
                                        break;
                                    case "GAP":
                                        el.shildGap = GetValueInt(v, FieldType);
                                        break;
                                    case "PRINTERID":
                                        el.PrinterID = GetValueInt(v, FieldType);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {

                                LogSqlCatch(ex, "ReadShilds, field = " + fieldName);
                            }

                        }
                        // Each row becomes one element, in the id order of the query.
                        rez.Add(el);
                    }
                }
                return rez;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ReadShilds");
                // Any failure of the query or reader discards rows already read and returns null.
                return null;
            }
        }
        /// <summary>
        /// Loads all sGFonts rows ordered by file name into GFonts objects, then builds each font's
        /// skTypeface. Returns null if the query or typeface step throws.
        /// </summary>
        static List<GFonts> ReadGFonts(MySqlConnection sqConnection)
        {
            try
            {
                var sql = string.Format("SELECT * FROM sGFonts order by filename");
                var sqCommand1 = new MySqlCommand(sql, sqConnection);
                var rez = new List<GFonts>();
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    var FieldCount = dr.FieldCount;
                    while (dr.Read())
                    {
                        var el = new GFonts();
                        for (int i = 0; i < FieldCount; i++)
                        {
                            var FieldType = dr.GetDataTypeName(i).ToUpper();
                            var v = dr.GetValue(i);
                            var fieldName = dr.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldName)
                                {
                                    case "ID":
                                        el.id = GetValueLong(v, FieldType);
                                        break;
                                    case "FILENAME":
                                        el.FileName = GetValueString(v);
                                        // FontName is derived from the file name and is not read
                                        // from a column. For example, "arial.ttf" gives "ARIAL".
                                        el.FontName = Path.GetFileNameWithoutExtension(el.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        el.TscName = GetValueString(v);
                                        break;
                                    case "GODEX_NAME":
                                        el.GodexName = GetValueString(v);
                                        break;
                                    case "ISUSER":
                                        el.isUser = GetValueInt(v, FieldType);
                                        break;
                                    case "FONTDATA":
                                        // A NULL FONTDATA becomes a null array; any other value is
                                        // cast directly to byte[].
                                        el.fontData = v != DBNull.Value ? (byte[])v : null;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogSqlCatch(ex, "ReadGFonts: field " + fieldName);
                            }

                        }
                        // Rows are collected in full before any typeface is built, so the reader
                        // is closed when FillTypeFace runs for each element.
                        rez.Add(el);
                    }
                }
                //заполняем шрифты
                for (int i = 0; i < rez.Count; i++)
                    rez[i].skTypeface = GFonts.FillTypeFace(rez[i]);

                // By this point every element has had skTypeface assigned by the loop above; an
                // exception there lands in the catch below and the whole list is lost.
                return rez;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ReadGFonts");
                return null;
            }
        }
        /// <summary>
        /// Deletes the sShilds row with the given id.
        /// </summary>
        static int ShildDelete(lable_redo_v4.Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {

            MySqlCommand sqCommand1 = new MySqlCommand();
            try
            {
                sqCommand1.Connection = sqConnection;
                sqCommand1.CommandText = string.Format("delete from sShilds where id = {0}", Index);
                // Returns the affected row count: 1 when the id existed, 0 when no row matched. -1
                // is returned after an exception has been logged and shown.
                return sqCommand1.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ShildDelete");
                Common.Common_Class.MessageBoxShow(mParent,ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Creates a sShilds row in two steps: an insert holding only the name, then ShildUpdate to
        /// fill the remaining columns. Returns the new id, or -1 if the insert fails.
        /// </summary>
        static long ShildInsert(lable_redo_v4.Views.MainWindow mParent, ShildClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {

            long rez = 0;
            string sql = "";
            MySqlCommand sqCommand1 = new MySqlCommand();
            try
            {
                // Only the name is inserted, which is enough to create the row and obtain an id
                // that the update step can target.
                sql = "insert into sShilds (ShildName) values (@shildName)";
                sqCommand1.Connection = sqConnection;
                sqCommand1.CommandText = sql;
                // A null name is stored as an empty string.
                sqCommand1.Parameters.AddWithValue("@shildName", sdata.shildName ?? "");
                sqCommand1.ExecuteNonQuery();
                // The new id is read back on the same connection right after the insert.
                rez = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ShildInsert");
                // The error dialog appears only when called on the Avalonia UI thread. From
                // another thread the failure is only logged, and the caller still gets -1.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки.", "Ошибка БД",
                        MessageBoxButtons.YesNo, MessageBoxType.Error, true);
                }
                return -1;
            }
            try
            {
                // The new id is copied into sdata so that ShildUpdate targets the new row. If rez
                // is not positive, no update runs and rez itself is returned.
                if (rez > 0)
                {
                    sdata.id = rez;
                    // ShildUpdate reports its own errors, and its result is not checked, so rez is
                    // returned even if some columns were not written.
                    ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return rez;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ShildInsert: update");
                Common.Common_Class.MessageBoxShow(mParent,ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Writes the recognised ShildClass properties into the sShilds row with id pc.id, one
        /// statement per column, with the same schema-driven loop as ProductionUpdate. Returns 1
        /// once the loop ends, -1 if the column query or UUID update throws.
        /// </summary>
        static int ShildUpdate(lable_redo_v4.Views.MainWindow mParent, ShildClass pc, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            string sql = "";
            var Index = pc.id;
            var template1 = "update sShilds set {0} = {2} where id = {1}";
            var template2 = "update sShilds set {0} = @value where id = {1}";
            var fieldsItems = new List<string>();
            MySqlCommand sqCommand1 = new MySqlCommand();

            string FormatText(string textTemplate, string field, long id, object value)
            {
                sqCommand1.Parameters.AddWithValue("@value", Convert.ToString(value));
                return string.Format(textTemplate, field, id);
            }

            try
            {
                sqCommand1.Connection = sqConnection;
                // The schema lookup uses the lower-case table name 'sshilds'; the column names it
                // returns decide which statements run.
                sqCommand1.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sshilds' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    while (dr.Read())
                        fieldsItems.Add((string)dr.GetValue(0));
                }

                foreach (var item in fieldsItems)
                {
                    try
                    {
                        sql = "";
                        // Resets the shared command's parameters so that only the current column's
                        // @value is attached.
                        sqCommand1.Parameters.Clear();
                        switch (item.ToUpper())
                        {
                            // ID and UNIQUEID have no case here, so they are never written by the
                            // loop. The UUID changes only through the isUpdateUuid branch below.
                            case "ISUSE":
                                sql = string.Format(template1, item, Index, pc.isUse);
                                break;
                            case "SHILDNAME":
                                sql = FormatText(template2, item, Index, pc.shildName);
                                break;
                            case "SIZEXMM":
                                sql = string.Format(template1, item, Index, pc.shildWidth);
                                break;
                            case "SIZEYMM":
                                sql = string.Format(template1, item, Index, pc.shildHeight);
                                break;
                            case "GAP":
                                sql = string.Format(template1, item, Index, pc.shildGap);
                                break;
                            case "PRINTERID":
                                sql = string.Format(template1, item, Index, pc.PrinterID);
                                break;
                        }
                        if (sql != "")
                        {
                            sqCommand1.CommandText = sql;
                            sqCommand1.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {

                        // Unlike ProductionUpdate, a failed column is only logged here, with no
                        // message box.
                        LogSqlCatch(ex, "ShildUpdate, field = " + item);
                    }
                }
                // при перемещении записи, нужно обновить UUID связанных объектов
                if (isUpdateUuid)
                {
                    // Only UniqueID is rewritten, through a parameter, on a new command.
                    sql = string.Format(@"Update sShilds set UniqueID = @uniqueId where id = {0}", Index);
                    sqCommand1 = new MySqlCommand(sql, sqConnection);
                    sqCommand1.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand1.ExecuteNonQuery();
                }

                return 1;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ShildUpdate");
                Common.Common_Class.MessageBoxShow(mParent,ex.Message);
            }
            return -1;
        }
        #endregion
        #region Lines
        /// <summary>
        /// Writes the recognised LineInfoClass properties into the sLines row with id pc.ID, one
        /// statement per column. Returns true once the loop ends, false only if the column list
        /// query throws.
        /// </summary>
        static bool LineUpdate(lable_redo_v4.Views.MainWindow mParent, LineInfoClass pc, MySqlConnection sqConnection)
        {
            var Index = pc.ID;
            string template = "update sLines set {0} = {2} where id = {1}";
            string template2 = "update sLines set {0} = @value where id = {1}";
            var fieldsItems = new List<string>();
            MySqlCommand sqCommand1 = new MySqlCommand();

            string FormatText(string textTemplate, string field, long id, object value)
            {
                sqCommand1.Parameters.AddWithValue("@value", Convert.ToString(value));
                return string.Format(textTemplate, field, id);
            }

            try
            {
                sqCommand1.Connection = sqConnection;
                // The column list of 'slines' decides which of the cases below actually run.
                sqCommand1.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'slines' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    while (dr.Read())
                        fieldsItems.Add((string)dr.GetValue(0));
                }

                foreach (var item in fieldsItems)
                {
                    try
                    {
                        // sql is local to each iteration here, so an unrecognised column always
                        // leaves it empty and nothing is executed.
                        string sql = "";
                        sqCommand1.Parameters.Clear();
                        switch (item.ToUpper())
                        {
                            case "LINEID":
                                sql = string.Format(template, item, Index, pc.LineId);
                                break;
                            case "INWORK":
                                sql = string.Format(template, item, Index, pc.inWork);
                                break;
                            case "LINESTATUS":
                                // LINESTATUS, LINEINFO and the connection-setting columns below
                                // are text and go through the @value parameter; the counters and
                                // ids are formatted into the statement.
                                sql = FormatText(template2, item, Index, pc.LineStatus);
                                break;
                            case "CURRENTORDERID":
                                sql = string.Format(template, item, Index, pc.CurrentOrderId);
                                break;
                            case "CURRENTBOXID":
                                sql = string.Format(template, item, Index, pc.CurrentBoxId);
                                break;
                            case "CURRENTPALLETTID":
                                sql = string.Format(template, item, Index, pc.CurrentPallettId);
                                break;
                            case "CURRENTBOXCNT":
                                sql = string.Format(template, item, Index, pc.CurrentBoxCnt);
                                break;
                            case "CURRENTPALLETTCNT":
                                sql = string.Format(template, item, Index, pc.CurrentPallettCnt);
                                break;
                            case "CURRENTWEIGHT":
                                sql = string.Format(template, item, Index, pc.CurrentWeight);
                                break;
                            case "CURRENTITEMSCNT":
                                sql = string.Format(template, item, Index, pc.CurrentItemsCnt);
                                break;
                            case "LINEINFO":
                                sql = FormatText(template2, item, Index, pc.LineInfo);
                                break;
                            case "IP_ADDRESS":
                                sql = FormatText(template2, item, Index, pc.IP_Address);
                                break;
                            case "TYPEDB":
                                sql = FormatText(template2, item, Index, pc.TypeDB);
                                break;
                            case "DBASE":
                                sql = FormatText(template2, item, Index, pc.DBase);
                                break;
                            case "LOGIN":
                                sql = FormatText(template2, item, Index, pc.Login);
                                break;
                            case "PWD":
                                sql = FormatText(template2, item, Index, pc.Pwd);
                                break;
                        }
                        if (sql != "")
                        {
                            sqCommand1.CommandText = sql;
                            sqCommand1.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {

                        // A failed column is only logged; the loop continues and the method still
                        // returns true.
                        LogSqlCatch(ex, "LineUpdate, field = " + item);
                    }
                }
                // True means the loop completed, not that every column was written.
                return true;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "LineUpdate");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }
        #endregion
        #region Fields
        /// <summary>
        /// Loads all sFields rows ordered by id into FieldClass objects, then loads image data for
        /// image fields. Returns null if the query or image loading throws.
        /// </summary>
        static List<FieldClass> ReadFields(MySqlConnection sqConnection)
        {
            try
            {
                var sql = string.Format("SELECT * FROM sFields order by id");
                var sqCommand1 = new MySqlCommand(sql, sqConnection);
                var rez = new List<FieldClass>();
                using (MySqlDataReader dr = sqCommand1.ExecuteReader())
                {
                    var FieldCount = dr.FieldCount;
                    while (dr.Read())
                    {
                        var el = new FieldClass();
                        for (int i = 0; i < FieldCount; i++)
                        {
                            var FieldType = dr.GetDataTypeName(i).ToUpper();
                            var v = dr.GetValue(i);
                            var fieldName = dr.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldName)
                                {
                                    case "ID":
                                        el.id = GetValueLong(v, FieldType);
                                        break;
                                    case "UNIQUEID":
                                        el.UniqueId = GetValueGuid(v, FieldType);
                                        break;
                                    case "SHILDNUM":
                                        el.ShildID = GetValueLong(v, FieldType);
                                        break;
                                    case "SHILDUUID":
                                        el.ShildUUID = GetValueGuid(v, FieldType);
                                        break;
                                    case "ISUSE":
                                        el.isUse = GetValueInt(v, FieldType);
                                        break;
                                    case "TYPE":
                                        // The stored integer is cast straight to FieldTypes
                                        // without checking that it names a defined member.
                                        el.fType = (FieldTypes)GetValueInt(v, FieldType);
                                        break;
                                    case "ADDIN":
                                        el.Addin = GetValueInt(v, FieldType);
                                        break;
                                    case "FIELDNAME":
                                        el.Name = GetValueString(v);
                                        break;
                                    // X, Y, W and H are read as integers into the Xmm, Ymm, Wmm
                                    // and Hmm properties.
                                    case "X":
                                        el.Xmm = GetValueInt(v, FieldType);
                                        break;
                                    case "Y":
                                        el.Ymm = GetValueInt(v, FieldType);
                                        break;
                                    case "W":
                                        el.Wmm = GetValueInt(v, FieldType);
                                        break;
                                    case "H":
                                        el.Hmm = GetValueInt(v, FieldType);
                                        break;
                                    case "ANGLE":
                                        el.Angle = GetValueInt(v, FieldType);
                                        break;
                                    case "SFORMAT":
                                        el.sFormat = GetValueString(v);
                                        break;
                                    case "SFONTSIZE":
                                        el.FontSize = GetValueInt(v, FieldType);
                                        break;
                                    case "SFONTNAME":
                                        el.FontName = GetValueString(v);
                                        break;
                                    case "CONTENT":
                                        el.Content = GetValueString(v);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad value is logged with its column name; the property keeps
                                // its default and the row is still kept.
                                LogSqlCatch(ex, "ReadFields, field = " + fieldName);
                            }
                        }
                        rez.Add(el);
                    }
                }
                // Image loading runs only after the reader is disposed, because a MySqlConnection
                // allows just one open data reader at a time and ReadImage uses the same
                // connection.
                for (int i = 0; i < rez.Count; i++)
                {
                    if (rez[i].fType == FieldTypes.Image && rez[i].Addin > 0)
                    {
                        // This runs only for Image fields whose Addin is positive. ReadImage gets
                        // the Addin value and returns the name, and its out arguments fill the
                        // element's image and ImageUUID.
                        rez[i].imageName = ReadImage(sqConnection, rez[i].Addin,
                            out rez[i].image, out rez[i].ImageUUID);
                    }
                }
                return rez;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "ReadFields");
                // Any failure, including one during image loading, returns null rather than a
                // partial list.
                return null;
            }
        }
        /// <summary>
        /// Deletes the sFields row with the given id, returning the affected row count (0 if none)
        /// or -1 after an error is logged and shown.
        /// </summary>
        static int FieldDelete(lable_redo_v4.Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {

            MySqlCommand sqCommand1 = new MySqlCommand();
            try
            {
                sqCommand1.Connection = sqConnection;
                sqCommand1.CommandText = string.Format("delete from sFields where id = {0}", Index);
                return sqCommand1.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "FieldDelete");
                Common.Common_Class.MessageBoxShow(mParent,ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Creates a sFields row in two steps: an insert holding only the field name, then
        /// FieldUpdate with the new id. Returns the new id, or -1 if the insert or the update call
        /// throws.
        /// </summary>
        static long FieldInsert(lable_redo_v4.Views.MainWindow mParent, FieldClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            long rez = 0;
            MySqlCommand sqCommand1 = new MySqlCommand();
            try
            {
                sqCommand1.Connection = sqConnection;
                // Inserting only FieldName is enough to create the row; a null Name is stored as
                // "".
                sqCommand1.CommandText = "insert into sFields (FieldName) values (@fieldName)";
                sqCommand1.Parameters.AddWithValue("@fieldName", sdata.Name ?? "");
                sqCommand1.ExecuteNonQuery();
                rez = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "FieldInsert");
                // The Yes/No dialog is shown only on the UI thread; from a background thread the
                // failure is only logged before -1 is returned.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления полей этикетки, попробовать исправить ошибку?", "Ошибка БД",
                        MessageBoxButtons.YesNo, MessageBoxType.Error);
                }
                return -1;
            }
            try
            {
                if (rez > 0)
                {
                    sdata.id = rez;
                    // For any field type other than Image, ImageUUID is set to Guid.Empty before
                    // FieldUpdate writes the row.
                    if (sdata.fType != FieldTypes.Image)
                        sdata.ImageUUID = Guid.Empty;
                    // FieldUpdate's result is not checked; rez is returned once the call completes
                    // without throwing.
                    FieldUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return rez;
            }
            catch (Exception ex)
            {

                LogSqlCatch(ex, "FieldInsert: update");
                // In contrast to ShildInsert's update step, this error message is also limited to
                // the UI thread.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }
        #endregion
    }
}
