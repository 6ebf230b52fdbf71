/*
 * Moves label-related records between MySQL tables and in-memory objects: product rows, label
 * (Shild) rows, line rows, label field rows and stored fonts. Readers run SELECT * and map each
 * column onto an object by its upper-cased name, so unknown columns are skipped and a column that
 * fails to convert only leaves its property at the default. Updaters first list the table's
 * columns from information_schema, then issue one UPDATE per recognized column. Numbers are
 * formatted into the statement, and text is bound through the single @val parameter that
 * BindTextValue adds. Inserts add a row holding only its name, take the new id from
 * GetLastInsertId, then let the matching update method fill the remaining columns; the database
 * methods log errors through Logging and use the caller's connection, which must already be open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lable_redo_v4;
using MySql.Data.MySqlClient;
using lable_redo_v4.Views;
using SkiaSharp;
using Avalonia.Threading;
using Common;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        #region Base SQL function
        private static string BindTextValue(MySqlCommand sqCommand, string query, string field, long id, object value)
        {
            sqCommand.Parameters.AddWithValue("@val", string.Format("{0}", value));
            return string.Format(query, field, id);
        }

        /// <summary>
        /// Writes every recognized column of the sProduction row whose id is pc.ID, one UPDATE per
        /// column, on one shared command. Each column's failure is caught, logged and shown inside
        /// the loop, so 1 is returned once the loop ends even if some columns failed. -1 comes only
        /// from a failure while listing the columns or writing the UUIDs. When isUpdateUUID is
        /// true, five UUID columns are written afterwards in one statement.
        /// </summary>
        private static int ProductionUpdate(MainWindow mParent, ProductionClass pc, MySqlConnection sqConnection,
            bool isUpdateUUID)
        {
            long ind = pc.ID;
            string myQuery = "";
            // Placeholders are {0} column, {1} id, {2} value, with the value put straight into the
            // SQL text for numeric and flag properties: with ind = 7 and pc.Price = 15, the PRICE
            // case yields "update sProduction set Price = 15 where id = 7" (column name as stored
            // in the schema).
            string query2 = "update sProduction set {0} = {2} where id = {1}";
            // Text properties leave the value to the @val parameter bound by BindTextValue; only
            // the column name and id are formatted in.
            string query3 = "update sProduction set {0} = @val where id = {1}";
            List<string> field = new List<string>();
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                // Column names come from the live schema, so the UPDATEs follow the table: a
                // property whose column is absent from the table is never written, and a table
                // column with no case below is left unchanged.
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sproduction' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Names keep the case stored in the schema; they are reused verbatim in
                        // the UPDATE text and upper-cased only for matching.
                        field.Add(((string)reader.GetValue(0)));
                    }
                }
                foreach (string fl in field)
                {
                    try
                    {
                        myQuery = "";
                        // The command is reused for every column, so the previous column's @val is
                        // dropped before a new one is bound.
                        sqCommand.Parameters.Clear();
                        switch (fl.ToUpper())
                        {
                            case "SHILDNUM": myQuery = string.Format(query2, fl, ind, pc.ShildID); break;
                            case "ISUSE": myQuery = string.Format(query2, fl, ind, pc.isUse); break;
                            case "PRODNAME": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Name); break;
                            // CAPTION is written as an empty string on every update rather than
                            // taken from pc.
                            case "CAPTION": myQuery = BindTextValue(sqCommand, query3, fl, ind, ""); break;
                            case "COMPOUND": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Compound); break;
                            case "COMMENT": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Comment); break;
                            case "PRICE": myQuery = string.Format(query2, fl, ind, pc.Price); break;
                            case "TARE": myQuery = string.Format(query2, fl, ind, pc.Tare); break;
                            case "SHRINK": myQuery = string.Format(query2, fl, ind, pc.Shrink); break;
                            case "BOXTARE": myQuery = string.Format(query2, fl, ind, pc.BoxTare); break;
                            case "PLU": myQuery = string.Format(query2, fl, ind, pc.PLU); break;
                            case "DAYSOFOUT": myQuery = string.Format(query2, fl, ind, pc.StorLife); break;
                            case "PREF": myQuery = string.Format(query2, fl, ind, pc.Prefix); break;
                            case "GTIN": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.GTIN); break;
                            case "GTIN_2": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.GTIN_2); break;
                            case "NAMEFORSHILD": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.NameForShild); break;
                            case "SERTDATE": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.SertDate); break;
                            case "SERTNAME": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.SerName); break;
                            case "SERTNUM": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.SertNum); break;
                            case "TNVD": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Tnvd); break;
                            case "VSD": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.VSD); break;
                            case "CODE1C": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Code1C); break;
                            case "ISUSEQS": myQuery = string.Format(query2, fl, ind, pc.isUseQS); break;
                            case "ISUSEUUID": myQuery = string.Format(query2, fl, ind, pc.isUseUuid); break;
                            case "SHILDRESUMEID": myQuery = string.Format(query2, fl, ind, pc.ShildResumeID); break;
                            case "SHILDPALLETID": myQuery = string.Format(query2, fl, ind, pc.ShildPalletID); break;
                            case "WINMAX": myQuery = string.Format(query2, fl, ind, pc.WinMax); break;
                            case "WINMIN": myQuery = string.Format(query2, fl, ind, pc.WinMin); break;
                            case "FIXWEIGHT": myQuery = string.Format(query2, fl, ind, pc.FixWeight); break;
                            case "FIXBOXWEIGHT": myQuery = string.Format(query2, fl, ind, pc.FixBoxWeight); break;
                            case "FIELD1": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field1); break;
                            case "FIELD2": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field2); break;
                            case "FIELD3": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field3); break;
                            case "FIELD4": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field4); break;
                            case "FIELD5": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field5); break;
                            case "FIELD6": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field6); break;
                            case "FIELD7": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field7); break;
                            case "FIELD8": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field8); break;
                            case "FIELD9": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field9); break;
                            case "FIELD10": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field10); break;
                            case "FIELD11": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field11); break;
                            case "FIELD12": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field12); break;
                            case "FIELD13": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field13); break;
                            case "FIELD14": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field14); break;
                            case "FIELD15": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Field15); break;
                            case "LINEID": myQuery = string.Format(query2, fl, ind, pc.LineId); break;
                            case "ISSTATICMEASURE": myQuery = string.Format(query2, fl, ind, pc.isStaticWeigth); break;
                            case "INN": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.INN); break;
                            case "GSP": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.GSP); break;
                            case "ISNOTCHECKBARCODE": myQuery = string.Format(query2, fl, ind, pc.isNotCheckBarCode); break;
                            // The CAMERAPOSITION column receives pc.ParametrGroup.
                            case "CAMERAPOSITION": myQuery = string.Format(query2, fl, ind, pc.ParametrGroup); break;
                        }
                        // A column with no matching case leaves myQuery empty and sends no
                        // statement.
                        if (myQuery != "")
                        {
                            sqCommand.CommandText = myQuery;
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception sqEx1)
                    {
                        // A failing column is logged and shown to the user, then the loop moves
                        // on, so one bad value doesn't stop the other columns from being written.
                        Logging.LogSqlCatch(sqEx1, "ProductionUpdate, field = " + fl);
                        Common_Class.MessageBoxShow(mParent, sqEx1.Message);
                    }
                }
                if (isUpdateUUID)
                {
                    // The UUIDs go through named parameters in a single statement; only the row id
                    // is formatted into the text.
                    myQuery = string.Format(@"Update sProduction set UniqueID = @uniqueId, ShildUUID = @shilduuid,
                    ShildResumeUUID = @shildresumeuuid,ShildPalletUUID = @shildpallettuuid,ShildBottomUUID = @shildbottomuuid where id = {0}", ind);
                    // A fresh command replaces the shared one, so the @val left from the column
                    // loop doesn't travel with this statement.
                    sqCommand = new MySqlCommand(myQuery, sqConnection);
                    sqCommand.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand.Parameters.AddWithValue("@shilduuid", pc.ShildUUID);
                    sqCommand.Parameters.AddWithValue("@shildresumeuuid", pc.ShildResumeUUID);
                    sqCommand.Parameters.AddWithValue("@shildpallettuuid", pc.ShildPalletUUID);
                    sqCommand.Parameters.AddWithValue("@shildbottomuuid", pc.ShildBottomUUID);
                    sqCommand.ExecuteNonQuery();
                }
                return 1;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ProductionUpdate"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return -1;
        }
        /// <summary>
        /// Loads every sShilds row, ordered by id, into ShildClass objects. Columns without a case
        /// are ignored. A column whose conversion throws is logged and leaves that property at its
        /// default, while the row is still added. Returns an empty list when the table has no rows
        /// and null when the query itself fails, so callers have to tell the two apart.
        /// </summary>
        private static List<ShildClass> ReadShilds(MySqlConnection sqConnection)
        {
            try
            {
                MySqlCommand sqCommand = new MySqlCommand(string.Format(@"SELECT * FROM sShilds  order by id"), sqConnection);
                List<ShildClass> res = new List<ShildClass>();
                using (MySqlDataReader packageReader = sqCommand.ExecuteReader())
                {
                    // The column count is taken once for the result set and reused for every row.
                    int fc = packageReader.FieldCount;
                    while (packageReader.Read())
                    {
                        ShildClass sc = new ShildClass();
                        for (int i = 0; i < fc; i++)
                        {
                            // For each cell, the column's type name, raw value and upper-cased
                            // name are read; the type name is passed to the GetValue helpers
                            // together with the value.
                            string t = packageReader.GetDataTypeName(i).ToUpper();
                            object v = packageReader.GetValue(i);
                            var nm = packageReader.GetName(i).ToUpper();
                            try
                            {

                                switch (nm)
                                {
                                    case "ID": sc.id = GetValueLong(v, t); break;
                                    case "UNIQUEID": sc.UniqueId = GetValueGuid(v, t); break;
                                    case "ISUSE": sc.isUse = GetValueInt(v, t); break;
                                    case "SHILDNAME": sc.shildName = GetValueString(v); break;
                                    // SIZEXMM and SIZEYMM feed shildWidth and shildHeight, and GAP
                                    // feeds shildGap.
                                    case "SIZEXMM": sc.shildWidth = GetValueInt(v, t); break;
                                    case "SIZEYMM": sc.shildHeight = GetValueInt(v, t); break;
                                    case "GAP": sc.shildGap = GetValueInt(v, t); break;
                                    case "PRINTERID": sc.PrinterID = GetValueInt(v, t); break;

                                }
                            }
                            catch (Exception sqEx1)
                            {
                                Logging.LogSqlCatch(sqEx1, "ReadShilds, field = " + nm);
                            }
                        }
                        // The row is kept whether or not some of its columns failed to convert.
                        res.Add(sc);
                    }
                }
                return res;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ReadShilds"); }
            return null;
        }

        /// <summary>
        /// Loads every sGFonts row, ordered by file name, into GFonts objects, then builds each
        /// entry's skTypeface. Per-column errors are logged and the entry is still kept; a failure
        /// of the query or the typeface step returns null.
        /// </summary>
        private static List<GFonts> ReadGFonts(MySqlConnection sqConnection)
        {
            try
            {
                MySqlCommand sqCommand = new MySqlCommand(string.Format(@"SELECT * FROM sGFonts order by filename"), sqConnection);
                var lst = new List<GFonts>();
                using (MySqlDataReader packageReader = sqCommand.ExecuteReader())
                {
                    int fc = packageReader.FieldCount;
                    while (packageReader.Read())
                    {
                        var gf = new GFonts();
                        for (int i = 0; i < fc; i++)
                        {
                            string t = packageReader.GetDataTypeName(i).ToUpper();
                            object v = packageReader.GetValue(i);
                            var nm = packageReader.GetName(i).ToUpper();
                            try
                            {
                                switch (nm)
                                {
                                    case "ID": gf.id = GetValueLong(v, t); break;
                                    case "FILENAME":
                                        gf.FileName = GetValueString(v);
                                        // FontName is derived only here from the file name:
                                        // "arial.ttf" gives "ARIAL".
                                        gf.FontName = Path.GetFileNameWithoutExtension(gf.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME": gf.TscName = GetValueString(v); break;
                                    case "GODEX_NAME": gf.GodexName = GetValueString(v); break;
                                    case "ISUSER": gf.isUser = GetValueInt(v, t); break;
                                    case "FONTDATA":
                                        // A NULL blob gives a null fontData; any other value is
                                        // cast to byte[], and a value of another type throws and
                                        // is logged by the catch below.
                                        gf.fontData = v == System.DBNull.Value ? null : (byte[])v;
                                        break;
                                }
                            }
                            catch (Exception sqEx1)
                            {
                                t = sqEx1.Message;
                                Logging.LogSqlCatch(sqEx1, "ReadGFonts: field " + nm);
                            }
                        }
                        lst.Add(gf);
                    }
                }
                // Typefaces are built once per entry after the reader is disposed and all rows are
                // collected, each from that entry's own data through GFonts.FillTypeFace.
                for (int i = 0; i < lst.Count; i++)
                {
                    lst[i].skTypeface = GFonts.FillTypeFace(lst[i]);
                }
                return lst;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ReadGFonts"); }
            return null;
        }

        /// <summary>
        /// Deletes the sShilds row with id Index and returns the number of rows removed, which is 0
        /// when no row has that id. On an exception the error is logged and shown, and -1 is
        /// returned.
        /// </summary>
        private static int ShildDelete(MainWindow mParent, long Index, MySqlConnection sqConnection)
        {
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = string.Format("delete from sShilds where id = {0}", Index);
                return sqCommand.ExecuteNonQuery();
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ShildDelete"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return -1;
        }
        /// <summary>
        /// Creates a sShilds row in two steps: an INSERT that sets only ShildName, then ShildUpdate
        /// for the other columns using the new id. The id is written back into sdata.id, so
        /// afterwards the caller's object refers to the new row. Returns the new id, or -1 when the
        /// insert or the follow-up throws; ShildUpdate reports its own errors, so its result is not
        /// checked here.
        /// </summary>
        private static long ShildInsert(MainWindow mParent, ShildClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            Int64 IDInsert = 0;
            string myQuery = "";
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                myQuery = "insert into sShilds (ShildName) values (@name)";
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = myQuery;
                sqCommand.Parameters.AddWithValue("@name", string.Format("{0}", sdata.shildName));
                sqCommand.ExecuteNonQuery();
                // The new id is read through GetLastInsertId on the same connection, directly
                // after the INSERT and before any other statement runs on it.
                IDInsert = GetLastInsertId(sqConnection);
            }
            catch (Exception sqEx)
            {
                Logging.LogSqlCatch(sqEx, "ShildInsert");
                // The message box appears only when this runs on the Avalonia UI thread; from any
                // other thread the error is only logged.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки.", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo,
                        K_MessageBox.MessageBoxType.Error, true);
                }
                // When the INSERT or the id lookup fails, the follow-up update is skipped
                // entirely.
                return -1;
            }

            try
            {
                // An id of 0 or less skips the update, and that value is returned unchanged.
                if (IDInsert > 0)
                {
                    sdata.id = IDInsert;
                    ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return IDInsert;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ShildInsert: update"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return -1;

        }
        /// <summary>
        /// Same per-column pattern as ProductionUpdate for the sShilds row pc.id, covering the use
        /// flag, name, sizes, gap and printer. A failing column is only logged, with no message
        /// box, and the loop continues. 1 is returned unless listing the columns or the UniqueID
        /// write throws.
        /// </summary>
        private static int ShildUpdate(MainWindow mParent, ShildClass pc, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            string myQuery = "";
            long ind = pc.id;
            var query2 = "update sShilds set {0} = {2} where id = {1}";
            var query3 = "update sShilds set {0} = @val where id = {1}";
            List<string> field = new List<string>();
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sshilds' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        field.Add(((string)reader.GetValue(0)));
                    }
                }
                foreach (string fl in field)
                {
                    try
                    {
                        myQuery = "";
                        sqCommand.Parameters.Clear();
                        switch (fl.ToUpper())
                        {
                            case "ISUSE": myQuery = string.Format(query2, fl, ind, pc.isUse); break;
                            case "SHILDNAME": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.shildName); break;
                            case "SIZEXMM": myQuery = string.Format(query2, fl, ind, pc.shildWidth); break;
                            case "SIZEYMM": myQuery = string.Format(query2, fl, ind, pc.shildHeight); break;
                            case "GAP": myQuery = string.Format(query2, fl, ind, pc.shildGap); break;
                            case "PRINTERID": myQuery = string.Format(query2, fl, ind, pc.PrinterID); break;
                        }
                        if (myQuery != "")
                        {
                            sqCommand.CommandText = myQuery;
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception sqEx1)
                    {
                        Logging.LogSqlCatch(sqEx1, "ShildUpdate, field = " + fl);
                    }
                }
                if (isUpdateUuid)
                {
                    // UniqueID is written only on request, with the id formatted into the text and
                    // the Guid bound as a parameter.
                    myQuery = string.Format(@"Update sShilds set UniqueID = @uniqueId where id = {0}", ind);
                    sqCommand = new MySqlCommand(myQuery, sqConnection);
                    sqCommand.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand.ExecuteNonQuery();
                }

                return 1;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ShildUpdate"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return -1;
        }


        private static bool LineUpdate(MainWindow mParent, LineInfoClass pc, MySqlConnection sqConnection)
        {
            long ind = pc.ID;
            var query2 = "update sLines set {0} = {2} where id = {1}";
            var query3 = "update sLines set {0} = @val where id = {1}";
            List<string> field = new List<string>();
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'slines' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        field.Add(((string)reader.GetValue(0)));
                    }
                }
                foreach (string fl in field)
                {
                    try
                    {
                        // myQuery is local to each pass here, so an unmatched column starts from
                        // an empty statement and sends nothing.
                        string myQuery = "";
                        sqCommand.Parameters.Clear();
                        switch (fl.ToUpper())
                        {
                            case "LINEID": myQuery = string.Format(query2, fl, ind, pc.LineId); break;
                            case "INWORK": myQuery = string.Format(query2, fl, ind, pc.inWork); break;
                            case "LINESTATUS": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.LineStatus); break;
                            case "CURRENTORDERID": myQuery = string.Format(query2, fl, ind, pc.CurrentOrderId); break;
                            case "CURRENTBOXID": myQuery = string.Format(query2, fl, ind, pc.CurrentBoxId); break;
                            case "CURRENTPALLETTID": myQuery = string.Format(query2, fl, ind, pc.CurrentPallettId); break;
                            case "CURRENTBOXCNT": myQuery = string.Format(query2, fl, ind, pc.CurrentBoxCnt); break;
                            case "CURRENTPALLETTCNT": myQuery = string.Format(query2, fl, ind, pc.CurrentPallettCnt); break;
                            case "CURRENTWEIGHT": myQuery = string.Format(query2, fl, ind, pc.CurrentWeight); break;
                            case "CURRENTITEMSCNT": myQuery = string.Format(query2, fl, ind, pc.CurrentItemsCnt); break;
                            case "LINEINFO": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.LineInfo); break;
                            case "IP_ADDRESS": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.IP_Address); break;
                            case "TYPEDB": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.TypeDB); break;
                            case "DBASE": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.DBase); break;
                            case "LOGIN": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Login); break;
                            case "PWD": myQuery = BindTextValue(sqCommand, query3, fl, ind, pc.Pwd); break;

                        }
                        if (myQuery != "")
                        {
                            sqCommand.CommandText = myQuery;
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception sqEx1)
                    {
                        Logging.LogSqlCatch(sqEx1, "LineUpdate, field = " + fl);
                    }
                }
                return true;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "LineUpdate"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return false;
        }
        /// <summary>
        /// Loads every sFields row, ordered by id, into FieldClass objects, mapping X, Y, W and H
        /// onto Xmm, Ymm, Wmm and Hmm and TYPE onto the FieldTypes enum. Image fields are then
        /// completed from their image records. As in the other readers, bad columns are logged and
        /// skipped, and a query failure returns null.
        /// </summary>
        private static List<FieldClass> ReadFields(MySqlConnection sqConnection)
        {
            try
            {
                MySqlCommand sqCommand = new MySqlCommand(string.Format("SELECT * FROM sFields order by id"), sqConnection);
                List<FieldClass> res = new List<FieldClass>();
                using (MySqlDataReader packageReader = sqCommand.ExecuteReader())
                {
                    int fc = packageReader.FieldCount;
                    while (packageReader.Read())
                    {
                        FieldClass sc = new FieldClass();
                        for (int i = 0; i < fc; i++)
                        {
                            string t = packageReader.GetDataTypeName(i).ToUpper();
                            object v = packageReader.GetValue(i);
                            var nm = packageReader.GetName(i).ToUpper();
                            try
                            {
                                switch (nm)
                                {
                                    case "ID": sc.id = GetValueLong(v, t); break;
                                    case "UNIQUEID": sc.UniqueId = GetValueGuid(v, t); break;
                                    case "SHILDNUM": sc.ShildID = GetValueLong(v, t); break;
                                    case "SHILDUUID": sc.ShildUUID = GetValueGuid(v, t); break;
                                    case "ISUSE": sc.isUse = GetValueInt(v, t); break;
                                    // The stored integer is cast directly to FieldTypes; in C# a
                                    // number with no matching enum member still casts without
                                    // error.
                                    case "TYPE": sc.fType = (FieldTypes)GetValueInt(v, t); break;
                                    case "ADDIN": sc.Addin = GetValueInt(v, t); break;
                                    case "FIELDNAME": sc.Name = GetValueString(v); break;
                                    case "X": sc.Xmm = GetValueInt(v, t); break;
                                    case "Y": sc.Ymm = GetValueInt(v, t); break;
                                    case "W": sc.Wmm = GetValueInt(v, t); break;
                                    case "H": sc.Hmm = GetValueInt(v, t); break;
                                    case "ANGLE": sc.Angle = GetValueInt(v, t); break;
                                    case "SFORMAT": sc.sFormat = GetValueString(v); break;
                                    case "SFONTSIZE": sc.FontSize = GetValueInt(v, t); break;
                                    case "SFONTNAME": sc.FontName = GetValueString(v); break;
                                    case "CONTENT": sc.Content = GetValueString(v); break;

                                }
                            }
                            catch (Exception sqEx1)
                            {
                                Logging.LogSqlCatch(sqEx1, "ReadFields, field = " + nm);
                            }
                        }
                        res.Add(sc);
                    }
                }
                // Images are loaded only after the reader is closed, because a MySqlConnection
                // allows one open data reader at a time and ReadImage is given that same
                // connection.
                for (int i = 0; i < res.Count; i++)
                {
                    // Only Image fields with a positive Addin are loaded. Addin is passed to
                    // ReadImage, whose out parameters fill the field's image and ImageUUID and
                    // whose result becomes imageName. With fType = Image and Addin = 4,
                    // ReadImage(sqConnection, 4, ...) is called; with Addin = 0 the field gets no
                    // image.
                    if (res[i].fType == FieldTypes.Image && res[i].Addin > 0)
                    {
                        res[i].imageName = ReadImage(sqConnection, res[i].Addin, out res[i].image, out res[i].ImageUUID);
                    }
                }
                return res;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "ReadFields"); }
            return null;
        }

        /// <summary>
        /// Deletes the sFields row with id Index; returns the rows affected (0 when absent), or -1
        /// after logging and showing the error.
        /// </summary>
        private static int FieldDelete(MainWindow mParent, long Index, MySqlConnection sqConnection)
        {
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = string.Format("delete from sFields where id = {0}", Index);
                return sqCommand.ExecuteNonQuery();
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "FieldDelete"); Common_Class.MessageBoxShow(mParent, sqEx.Message); }
            return -1;
        }
        /// <summary>
        /// Same two-step insert as ShildInsert, for sFields: only FieldName goes into the INSERT,
        /// then FieldUpdate writes the remaining columns for the new id, which is also stored in
        /// sdata.id. Both error paths log, show a message only on the UI thread, and return -1.
        /// </summary>
        private static long FieldInsert(MainWindow mParent, FieldClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            Int64 IDInsert = 0;
            MySqlCommand sqCommand = new MySqlCommand();
            try
            {
                sqCommand.Connection = sqConnection;
                sqCommand.CommandText = "insert into sFields (FieldName) values (@name)";
                sqCommand.Parameters.AddWithValue("@name", string.Format("{0}", sdata.Name));
                sqCommand.ExecuteNonQuery();
                IDInsert = GetLastInsertId(sqConnection);
            }
            catch (Exception sqEx)
            {
                Logging.LogSqlCatch(sqEx, "FieldInsert");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, "Ошибка добавления полей этикетки, попробовать исправить ошибку?", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo,
                        K_MessageBox.MessageBoxType.Error);
                }
                return -1;
            }

            try
            {
                if (IDInsert > 0)
                {
                    sdata.id = IDInsert;
                    // For any field type other than Image, ImageUUID is reset to Guid.Empty before
                    // FieldUpdate runs, so non-image fields reach it with an empty image
                    // reference.
                    if (sdata.fType != FieldTypes.Image)
                    {
                        sdata.ImageUUID = Guid.Empty;
                    }
                    FieldUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return IDInsert;
            }
            catch (Exception sqEx) { Logging.LogSqlCatch(sqEx, "FieldInsert: update"); if (Dispatcher.UIThread.CheckAccess()) { Common_Class.MessageBoxShow(mParent, sqEx.Message); } }
            return -1;

        }



        #endregion


    }
}
