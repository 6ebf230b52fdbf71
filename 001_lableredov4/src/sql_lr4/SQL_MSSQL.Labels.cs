/*
 * Loads and saves label-printing data in SQL Server tables: orders (sOrders), production lines
 * (sLines), shilds (sShilds), their fields (sFields) and fonts (sGFonts). Each reader runs a
 * SELECT and walks every column of every row, matching the upper-cased column name in a switch and
 * converting values through the shared GetValueLong, GetValueInt, GetValueGuid and GetBytes
 * helpers. Because of this, column order does not matter and columns without a case are ignored.
 * The writers first read the table's column list from information_schema, then issue one UPDATE
 * per known column. ShildInsert adds a row holding only the name, takes its identity value and
 * passes the rest to ShildUpdate. ShildCorrectTable and FieldCorrectTable add column defaults so
 * that such partial inserts can succeed.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using Common;
using lable_redo_v4;
using Avalonia.Threading;
using System.Data.Common;
using Views = lable_redo_v4.Views;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        /// <summary>
        /// Returns orders as OrderClass objects sorted by id. OrderId above 0 narrows the result to
        /// that one id. LineId above 0 keeps rows whose LineId is that line or 0, so rows with
        /// LineId 0 are returned for every line. isOnlyOpened keeps only rows with isClosed = 0.
        /// </summary>
        static List<OrderClass> ReadOrders(SqlConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened)
        {
            // The filter starts with "and" because it is appended after an existing WHERE
            // condition. The branch with no other condition builds its own "where" form instead.
            string sIsOnlyOpened = isOnlyOpened ? " and isClosed = 0 " : "";
            string squery;
            // Example: LineId 3, OrderId 0, isOnlyOpened true gives "SELECT * FROM sOrders where
            // (LineId=0 or LineId=3) and isClosed = 0 order by id". With OrderId 12 the query also
            // requires ID = 12.
            if (LineId > 0)
            {
                if (OrderId <= 0)
                    squery = string.Format("SELECT * FROM sOrders where  (LineId=0 or LineId={0}) {1} order by id", LineId, sIsOnlyOpened);
                else
                    squery = string.Format("SELECT * FROM sOrders where  ID = {0} and (LineId=0 or LineId={1}) {2} order by id", OrderId, LineId, sIsOnlyOpened);
            }
            else
            {
                // With no line filter, both OrderId and isOnlyOpened at or below 0 and false
                // select every order. The open-only case needs its own "where" here, because no
                // other condition comes before it.
                if (OrderId <= 0)
                    squery = string.Format("SELECT * FROM sOrders   {1} order by id", LineId, isOnlyOpened ? "where isClosed = 0 " : "");
                else
                    squery = string.Format("SELECT * FROM sOrders where  ID = {0}  {1} order by id", OrderId, sIsOnlyOpened);
            }

            // This method has no outer try, so a failure to run the query or read rows goes to the
            // caller instead of being logged here.
            SqlCommand sql_cmnd = new SqlCommand(squery, sqConnection);
            List<OrderClass> data = new List<OrderClass>();
            using (SqlDataReader reader = sql_cmnd.ExecuteReader())
            {
                int fCount = reader.FieldCount;

                while (reader.Read())
                {
                    // A new object is made for each row. Any property whose column is missing or
                    // fails to convert keeps the value the constructor gave it.
                    OrderClass pc = new OrderClass(0);

                    for (int i = 0; i < fCount; i++)
                    {
                        // The SQL type name is handed to the GetValue helpers along with the raw
                        // value, so they can pick the conversion for the column's actual type.
                        string typeName = reader.GetDataTypeName(i).ToUpper();
                        object value = reader.GetValue(i);
                        // Upper-casing the column name makes matching case-insensitive. Each case
                        // label must equal the column name in upper case, spelling included.
                        string fName = reader.GetName(i).ToUpper();
                        // This try covers one column only, so one bad value is logged and the
                        // remaining columns of the same row are still read.
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    pc.ID = GetValueLong(value, typeName);
                                    break;
                                case "UNIQUEID":
                                    pc.UniqueId = GetValueGuid(value, typeName);
                                    break;
                                case "ORDERNUM":
                                    pc.OrderNum = GetValueInt(value, typeName);
                                    break;
                                case "ORDERGTIN":
                                    // ORDERGTIN maps a database NULL to an empty string. The other
                                    // text columns cast directly, and a NULL there throws
                                    // InvalidCastException, which the catch below logs while the
                                    // property keeps its default.
                                    pc.OrderGTIN = value == DBNull.Value ? "" : (string)value;
                                    break;
                                case "ISUSE":
                                    pc.isUse = GetValueInt(value, typeName);
                                    break;
                                case "ORDERNAME":
                                    pc.OrderName = (string)value;
                                    break;

                                case "PRODUCTION":
                                    pc.ProductionId = GetValueLong(value, typeName);
                                    break;
                                case "PRODUUID":
                                    pc.ProdUUId = GetValueGuid(value, typeName);
                                    break;

                                case "SHILDID":
                                    pc.ShildId = GetValueInt(value, typeName);
                                    break;
                                case "SHILDRESUMEID":
                                    pc.ShildResumeId = GetValueInt(value, typeName);
                                    break;
                                case "SHILDPALLETTID":
                                    pc.ShildPallettId = GetValueInt(value, typeName);
                                    break;

                                case "WEIGTHTOTAL":
                                    pc.WeightTotal = GetValueInt(value, typeName);
                                    break;
                                case "WEIGTHCURRENT":
                                    pc.WeightCurrent = GetValueInt(value, typeName);
                                    break;
                                case "WEIGTHBOX":
                                    pc.WeightBox = GetValueInt(value, typeName);
                                    break;
                                case "WEIGHTBOXMAX":
                                    pc.WeightBoxMax = GetValueInt(value, typeName);
                                    break;

                                case "INWORK":
                                    pc.inWork = GetValueInt(value, typeName);
                                    break;
                                case "ISPRINT":
                                    pc.isPrint = GetValueInt(value, typeName);
                                    break;
                                case "ISCLOSED":
                                    pc.isClosed = GetValueInt(value, typeName);
                                    break;
                                case "ISUSESCALE":
                                    pc.isUseScale = GetValueInt(value, typeName);
                                    break;
                                case "ISUSEPRINTERLOCAL":
                                    pc.isUsePrinterLocal = GetValueInt(value, typeName);
                                    break;
                                case "ISUSECAMERA":
                                    pc.isUseCamera = GetValueInt(value, typeName);
                                    break;

                                case "ITEMSINBOX":
                                    pc.ItemsInBox = GetValueInt(value, typeName);
                                    break;
                                case "ITEMSCOUNT":
                                    pc.ItemsCount = GetValueInt(value, typeName);
                                    break;
                                case "BOXCOUNT":
                                    pc.BoxCount = GetValueInt(value, typeName);
                                    break;
                                case "BOXTOTAL":
                                    pc.BoxTotal = GetValueInt(value, typeName);
                                    break;
                                case "BOXINPALLETT":
                                    pc.BoxInPalett = GetValueInt(value, typeName);
                                    break;

                                case "LINEID":
                                    pc.LineID = GetValueInt(value, typeName);
                                    break;
                                case "LISTLINES":
                                    pc.ListLines = (string)value;
                                    break;
                                case "ORDERDATE":
                                    // The date is kept twice: as a DateTime, and as a short date
                                    // string formatted by the current thread culture.
                                    pc.OrderDateDT = (DateTime)value;
                                    pc.OrderDate = pc.OrderDateDT.ToShortDateString();
                                    break;
                                case "ISUSEORDERDATE":
                                    pc.isUseOrderDate = GetValueInt(value, typeName);
                                    break;

                                case "CUSTOMER":
                                    pc.Customer = (string)value;
                                    break;
                                case "SERIAL":
                                    pc.Serial = (string)value;
                                    break;
                                case "FIELD1":
                                    pc.OrderField1 = (string)value;
                                    break;
                                case "FIELD2":
                                    pc.OrderField2 = (string)value;
                                    break;
                                case "FIELD3":
                                    pc.OrderField3 = (string)value;
                                    break;
                                case "FIELD4":
                                    pc.OrderField4 = (string)value;
                                    break;
                                case "FIELD5":
                                    pc.OrderField5 = (string)value;
                                    break;

                                case "FIELD6":
                                    pc.OrderField6 = (string)value;
                                    break;
                                case "FIELD7":
                                    pc.OrderField7 = (string)value;
                                    break;
                                case "FIELD8":
                                    pc.OrderField8 = (string)value;
                                    break;
                                case "FIELD9":
                                    pc.OrderField9 = (string)value;
                                    break;
                                case "FIELD10":
                                    pc.OrderField10 = (string)value;
                                    break;

                                case "BATCH":
                                    pc.Batch = (string)value;
                                    break;

                                case "CUSTOMEAN13":
                                    pc.CustomEAN13 = (string)value;
                                    break;
                                case "CUSTOMEAN128":
                                    pc.CustomEAN128 = (string)value;
                                    break;
                                case "CUSTOMITF14":
                                    pc.CustomITF14 = (string)value;
                                    break;

                                case "WEIGHTPALLETT":
                                    pc.WeightPallett = GetValueInt(value, typeName);
                                    break;
                                case "ITEMSPALLETTCOUNT":
                                    pc.ItemsPalettCount = GetValueInt(value, typeName);
                                    break;
                                case "PALLETTCOUNT":
                                    pc.PalettCount = GetValueInt(value, typeName);
                                    break;
                                case "BOXPALLETTCOUNT":
                                    pc.BoxPallettCount = GetValueInt(value, typeName);
                                    break;
                                case "STORLIFE":
                                    pc.StorLife = GetValueInt(value, typeName);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log tag names the method, so failures from different columns all
                            // appear under "ReadOrders".
                            Logging.LogSqlCatch(ex, "ReadOrders");
                        }
                    }

                    // The row is added even when some of its columns failed to convert.
                    data.Add(pc);
                }
            }

            // No matching rows gives an empty list, never null.
            return data;
        }

        /// <summary>
        /// Returns sLines rows as LineInfoClass objects. lineID 0 returns every line, and any other
        /// value returns rows whose LineID equals it. Any exception is logged and the method
        /// returns null, so callers must tell null (failure) apart from an empty list (no rows).
        /// </summary>
        public static List<LineInfoClass> ReadLineData(SqlConnection sqConnection, int lineID)
        {
            List<LineInfoClass> data = new();
            try
            {
                // The id is formatted into the query text. Example: lineID 2 gives "select * from
                // sLines where LineID=2".
                string squery = lineID != 0 ? string.Format("select * from sLines where LineID={0}", lineID) :
                                     string.Format("select * from sLines");

                SqlCommand sql_cmnd = new SqlCommand(squery, sqConnection);

                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        // The constructor gets the requested lineID, which is 0 when all lines are
                        // read. The LINEID column then sets the real value.
                        LineInfoClass pc = new LineInfoClass(lineID);

                        for (int i = 0; i < fCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            // No per-column try here: one failed conversion or cast of a NULL
                            // leaves the whole read and returns null.
                            switch (fName)
                            {
                                case "ID":
                                    pc.ID = GetValueLong(value, typeName);
                                    break;
                                case "LINEID":
                                    pc.LineId = GetValueInt(value, typeName);
                                    break;
                                case "INWORK":
                                    pc.inWork = GetValueInt(value, typeName);
                                    break;

                                case "LINESTATUS":
                                    pc.LineStatus = (string)value;
                                    break;

                                case "CURRENTORDERID":
                                    pc.CurrentOrderId = GetValueLong(value, typeName);
                                    break;
                                case "CURRENTBOXID":
                                    pc.CurrentBoxId = GetValueLong(value, typeName);
                                    break;
                                // CURRENTPALLETT and CURRENTPALLETTID both write CurrentPallettId.
                                // If a table has both columns, the one later in column order wins.
                                case "CURRENTPALLETT":
                                    pc.CurrentPallettId = GetValueLong(value, typeName);
                                    break;

                                case "CURRENTBOXCNT":
                                    pc.CurrentBoxCnt = GetValueInt(value, typeName);
                                    break;

                                case "CURRENTPALLETTID":
                                    pc.CurrentPallettId = GetValueLong(value, typeName);
                                    break;
                                case "CURRENTPALLETTCNT":
                                    pc.CurrentPallettCnt = GetValueInt(value, typeName);
                                    break;

                                case "CURRENTSTAFFID":
                                    pc.CurrentStaffId = GetValueLong(value, typeName);
                                    break;

                                case "CURRENTWEIGHT":
                                    pc.CurrentWeight = GetValueInt(value, typeName);
                                    break;
                                case "CURRENTITEMSCNT":
                                    pc.CurrentItemsCnt = GetValueInt(value, typeName);
                                    break;

                                case "LINEINFO":
                                    pc.LineInfo = (string)value;
                                    break;

                                // Address and database connection details for the line are read as
                                // plain strings. A NULL in any of them throws and ends the read.
                                case "IP_ADDRESS":
                                    pc.IP_Address = (string)value;
                                    break;

                                case "TYPEDB":
                                    pc.TypeDB = (string)value;
                                    break;
                                case "DBASE":
                                    pc.DBase = (string)value;
                                    break;
                                case "LOGIN":
                                    pc.Login = (string)value;
                                    break;
                                case "PWD":
                                    pc.Pwd = (string)value;
                                    break;
                            }
                        }

                        data.Add(pc);
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "ReadLineData");
            }

            // Reached only through the catch above.
            return null;
        }

        /// <summary>
        /// Adds a default constraint to every sShilds column so that an INSERT naming only
        /// ShildName can fill the other columns. Returns true once every ALTER has been passed to
        /// SQL_Exec. Returns false, after logging and showing the message, if reading the schema or
        /// any step throws.
        /// </summary>
        static bool ShildCorrectTable(Views.MainWindow mParent, SqlConnection sqConnection)
        {
            List<string> lFields = new List<string>();
            List<string> lTypeF = new List<string>();
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                // Column names and types are read in table order. DATA_TYPE gives the bare type
                // name used in the checks below.
                sql_cmnd.CommandText = "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sShilds' ORDER BY ORDINAL_POSITION";

                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        // All names are collected, and the reader is disposed before any ALTER
                        // runs, because the same command and connection are reused for those
                        // statements.
                        lFields.Add((string)reader.GetValue(0));
                        lTypeF.Add((string)reader.GetValue(1));
                    }
                }

                for (int i = 0; i < lFields.Count; i++)
                {
                    string cmd = "";
                    // DATA_TYPE holds the type name alone, such as "int", so the comparison is
                    // done in upper case. Only int gets default 0 and uniqueidentifier gets
                    // NEWID(). Every other type, bigint included, gets an empty-string default.
                    if (lTypeF[i].ToUpper() == "INT")
                    {
                        // Example: an int column SizeXmm gives "alter table sShilds ADD DEFAULT 0
                        // FOR SizeXmm". The id column is included in the loop too.
                        cmd = string.Format("alter table sShilds ADD DEFAULT 0 FOR {0}", lFields[i]);
                    }
                    else if (lTypeF[i].ToUpper() == "UNIQUEIDENTIFIER")
                    {
                        cmd = string.Format("alter table sShilds ADD DEFAULT NEWID() FOR {0}", lFields[i]);
                    }
                    else
                    {
                        cmd = string.Format("alter table sShilds ADD DEFAULT '' FOR {0}", lFields[i]);
                    }
                    // SQL_Exec is called with the command already bound to this connection, so it
                    // reuses the same command for every ALTER.
                    SQL_Exec(sql_cmnd, cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ShildCorrectTable");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns every sShilds row as ShildClass, ordered by id. A column that fails to convert
        /// is logged and skipped. A failure of the query itself returns null, while an empty table
        /// gives an empty list.
        /// </summary>
        static List<ShildClass> ReadShilds(SqlConnection sqConnection)
        {
            try
            {
                string squery = string.Format("SELECT * FROM sShilds order by id");
                SqlCommand sql_cmnd = new SqlCommand(squery, sqConnection);
                List<ShildClass> data = new List<ShildClass>();
                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        ShildClass pc = new ShildClass();

                        for (int i = 0; i < fCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "ID":
                                        pc.id = GetValueLong(value, typeName);
                                        break;
                                    case "UNIQUEID":
                                        pc.UniqueId = GetValueGuid(value, typeName);
                                        break;
                                    case "ISUSE":
                                        pc.isUse = GetValueInt(value, typeName);
                                        break;
                                    case "SHILDNAME":
                                        pc.shildName = (string)value;
                                        break;
                                    // Size columns map to width and height: SIZEXMM to shildWidth,
                                    // SIZEYMM to shildHeight. They are read as integers.
                                    case "SIZEXMM":
                                        pc.shildWidth = GetValueInt(value, typeName);
                                        break;
                                    case "SIZEYMM":
                                        pc.shildHeight = GetValueInt(value, typeName);
                                        break;
                                    case "GAP":
                                        pc.shildGap = GetValueInt(value, typeName);
                                        break;
                                    case "PRINTERID":
                                        pc.PrinterID = GetValueInt(value, typeName);
                                        break;
                                }
                            }
                            catch (Exception exp)
                            {
                                Logging.LogSqlCatch(exp, "MSSQL: ReadShilds");
                            }
                        }

                        data.Add(pc);
                    }
                }

                return data;
            }
            catch (Exception exp)
            {
                Logging.LogSqlCatch(exp, "MSSQL: ReadShilds ExecuteReader");
                // null here means the query failed. Callers get an empty list when the table
                // simply has no rows.
                return null;
            }
        }

        /// <summary>
        /// Returns all fonts in sGFonts with their file data. After all rows are read, it builds a
        /// typeface for each font. Failures on a single column are logged per value. Any failure
        /// outside the row loop, typeface creation included, returns null.
        /// </summary>
        static List<GFonts> ReadGFonts(SqlConnection sqConnection)
        {
            try
            {
                string squery = string.Format("SELECT * FROM sGFonts");
                SqlCommand sql_cmnd = new SqlCommand(squery, sqConnection);
                List<GFonts> data = new List<GFonts>();
                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        Common.GFonts pc = new Common.GFonts();

                        for (int i = 0; i < fCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "ID":
                                        pc.id = GetValueLong(value, typeName);
                                        break;
                                    case "FILENAME":
                                        pc.FileName = (string)value;
                                        // FontName comes from the file name, not from a column.
                                        // Example: "Arial.ttf" gives "ARIAL". A NULL FILENAME
                                        // throws on the cast and leaves both names unset.
                                        pc.FontName = Path.GetFileNameWithoutExtension(pc.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        pc.TscName = (string)value;
                                        break;
                                    case "GODEX_NAME":
                                        pc.GodexName = (string)value;
                                        break;
                                    case "ISUSER":
                                        pc.isUser = GetValueInt(value, typeName);
                                        break;
                                    case "FONTDATA":
                                        // The column index is passed so GetBytes can read the
                                        // binary font data from the reader directly.
                                        pc.fontData = GetBytes(reader, i, "FONTDATA");
                                        break;
                                }
                            }
                            catch (Exception exp)
                            {
                                Logging.LogSqlCatch(exp, "MSSQL: ReadGFonts get data");
                            }
                        }
                        data.Add(pc);
                    }
                }

                // Typefaces are built only after the reader is closed and every font row has been
                // loaded, using each font's fontData.
                for (int i = 0; i < data.Count; i++)
                {
                    // This runs inside the outer try, so one font that fails here makes the whole
                    // method return null.
                    data[i].skTypeface = Common.GFonts.FillTypeFace(data[i]);
                }

                return data;
            }
            catch (Exception exp)
            {
                Logging.LogSqlCatch(exp, "MSSQL: ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Deletes one sShilds row by id. Returns the affected row count: 0 when no row has that
        /// id, 1 normally. Returns -1 after logging and showing the error.
        /// </summary>
        static int ShildDelete(Views.MainWindow mParent, long Index, SqlConnection sqConnection)
        {
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                // The id is a long, so it is formatted into the statement as a number.
                sql_cmnd.CommandText = string.Format("delete from sShilds where id = {0}", Index);
                return sql_cmnd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ShildDelete");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Creates a shild row and returns its new id. The INSERT names only ShildName, and
        /// ShildUpdate then writes the other columns, with the uuid written only when isUpdateUuid
        /// is true. Returns -1 if the insert fails, and 0 if no identity value came back.
        /// </summary>
        static long ShildInsert(Views.MainWindow mParent, ShildClass sdata, SqlConnection sqConnection, bool isUpdateUuid)
        {
            long ret = 0;
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                // Only the name is inserted. The other columns must accept NULL or have defaults,
                // which is what ShildCorrectTable adds.
                sql_cmnd.CommandText = "insert into sShilds (ShildName) values (@shildName) ";
                // A null name becomes an empty string, because AddWithValue with a null value
                // sends no value for the parameter.
                sql_cmnd.Parameters.AddWithValue("@shildName", sdata.shildName ?? "");
                sql_cmnd.ExecuteNonQuery();

                // @@IDENTITY returns the last identity value generated on this connection's
                // session, so inserts by other clients do not affect it. CONVERT to BIGINT makes the
                // column type fixed for GetValueLong.
                sql_cmnd = new SqlCommand("SELECT  CONVERT(BIGINT,@@IDENTITY)", sqConnection);
                using (SqlDataReader indata = sql_cmnd.ExecuteReader())
                {
                    if (indata.Read())
                    {
                        string typeName = indata.GetDataTypeName(0).ToUpper();
                        ret = GetValueLong(indata.GetValue(0), typeName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ShildInsert");

                // The Yes/No prompt appears only when this runs on the Avalonia UI thread. On any
                // other thread the method logs the error and returns -1 without offering repair.
                if (Dispatcher.UIThread.CheckAccess() && Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки, попробовать исправить ошибку?", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.YesNo, Views.K_MessageBox.MessageBoxType.Error) == Views.K_MessageBox.MessageBoxResult.Yes)
                {
                    // A successful repair does not retry the insert. The user is told to save
                    // again, and -1 is still returned.
                    if (ShildCorrectTable(mParent, sqConnection))
                    {
                        Common_Class.MessageBoxShow(mParent, "БД возможно, исправлена. Повторите сохранение.", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.Ok, Views.K_MessageBox.MessageBoxType.Information);
                    }
                    else
                    {
                        Common_Class.MessageBoxShow(mParent, "Ошибка восстановления БД.", "Ошибка БД");
                    }
                }
                return -1;
            }
            try
            {
                // If @@IDENTITY returned no row, ret stays 0. No update is made, and 0 is
                // returned instead of an id.
                if (ret > 0)
                {
                    sdata.id = ret;
                    // The returned id is stored in sdata first, because ShildUpdate uses pc.id in
                    // every WHERE clause. ShildUpdate's own return value is not used.
                    ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return ret;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ShildInsert");
                // Only the update path reaches this catch, so the row may already exist by the
                // time -1 is returned.
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Writes the ShildClass values into the sShilds row whose id is pc.id. Only columns that
        /// exist in the table and have a case below get an UPDATE, one statement per column.
        /// UniqueID is written only when isUpdateUuid is true. Errors are logged and shown in a
        /// message box.
        /// </summary>
        static int ShildUpdate(Views.MainWindow mParent, ShildClass pc, SqlConnection sqConnection, bool isUpdateUuid)
        {
            string cmd = "";
            long index = pc.id;
            // Placeholders: {0} is the column name, {1} is the row id and {2} is a numeric value.
            // Example: "update sShilds set SizeXmm = 100 where id = 7". Text values use
            // formatString, which binds @value instead.
            string formatDigit = "update sShilds set {0} = {2} where id = {1}";
            string formatString = "update sShilds set {0} = @value where id = {1}";

            List<string> lFields = new List<string>();
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                // Reading the column list first means a property whose column is missing from the
                // table is skipped instead of causing an UPDATE error.
                sql_cmnd.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sShilds' ORDER BY ORDINAL_POSITION";

                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        lFields.Add((string)reader.GetValue(0));
                    }
                }

                // The column name is used as the schema returns it, and only the comparison is
                // upper-cased.
                foreach (string f in lFields)
                {
                    cmd = "";
                    // sValue stays null for numeric columns, and the null is used below to decide
                    // whether @value is bound.
                    string sValue = null;
                    switch (f.ToUpper())
                    {
                        case "ISUSE":
                            cmd = string.Format(formatDigit, f, index, pc.isUse);
                            break;
                        case "SHILDNAME":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.shildName ?? "";
                            break;
                        case "SIZEXMM":
                            cmd = string.Format(formatDigit, f, index, pc.shildWidth);
                            break;
                        case "SIZEYMM":
                            cmd = string.Format(formatDigit, f, index, pc.shildHeight);
                            break;
                        case "GAP":
                            cmd = string.Format(formatDigit, f, index, pc.shildGap);
                            break;
                        case "PRINTERID":
                            cmd = string.Format(formatDigit, f, index, pc.PrinterID);
                            break;
                    }

                    if (cmd != "")
                    {
                        sql_cmnd.CommandText = cmd;
                        // Parameters are cleared on each pass because the command object is
                        // reused, so the previous column's @value does not carry over.
                        sql_cmnd.Parameters.Clear();
                        if (sValue != null)
                            sql_cmnd.Parameters.AddWithValue("@value", sValue);
                        sql_cmnd.ExecuteNonQuery();
                    }
                }

                if (isUpdateUuid)
                {
                    // A fresh command is used for the uuid so that parameters left over from the
                    // loop cannot affect it. Without isUpdateUuid the UniqueID column keeps
                    // whatever value the insert gave it.
                    cmd = string.Format("Update sShilds set UniqueID = @uniqueId where id = {0}", index);
                    sql_cmnd = new SqlCommand(cmd, sqConnection);
                    sql_cmnd.Parameters.AddWithValue("@uniqueId", pc.UniqueId);

                    sql_cmnd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                Logging.LogSqlCatch(exp, "MSSQL: ShildUpdate");
                Common_Class.MessageBoxShow(mParent, exp.Message);
            }
            return -1;
        }

        /// <summary>
        /// Writes a LineInfoClass back to sLines column by column, in the same way as ShildUpdate.
        /// Returns true when every statement has run, and false after logging and showing the error
        /// if any statement throws.
        /// </summary>
        static bool LineUpdate(Views.MainWindow mParent, LineInfoClass pc, SqlConnection sqConnection)
        {
            // Rows are matched on the table's id column (pc.ID), not on LineId. LineId is itself
            // one of the columns written below.
            long index = pc.ID;
            string formatDigit = "update sLines set {0} = {2} where id = {1}";
            string formatString = "update sLines set {0} = @value where id = {1}";

            List<string> lFields = new List<string>();
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                sql_cmnd.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sLines' ORDER BY ORDINAL_POSITION";

                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        lFields.Add((string)reader.GetValue(0));
                    }
                }

                foreach (string f in lFields)
                {
                    string cmd = "";
                    string sValue = null;
                    switch (f.ToUpper())
                    {
                        case "LINEID":
                            // Example: LineId 4 on row id 1 gives "update sLines set LineID = 4
                            // where id = 1", with the column name as the schema spells it.
                            cmd = string.Format(formatDigit, f, index, pc.LineId);
                            break;
                        case "INWORK":
                            cmd = string.Format(formatDigit, f, index, pc.inWork);
                            break;

                        case "LINESTATUS":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.LineStatus ?? "";
                            break;

                        case "CURRENTORDERID":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentOrderId);
                            break;
                        case "CURRENTBOXID":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentBoxId);
                            break;
                        case "CURRENTBOXCNT":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentBoxCnt);
                            break;
                        case "CURRENTPALLETTID":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentPallettId);
                            break;
                        case "CURRENTPALLETTCNT":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentPallettCnt);
                            break;


                        // CURRENTSTAFFID and CURRENTPALLETT are read by ReadLineData but have no
                        // case here, so this method never writes them.
                        case "CURRENTWEIGHT":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentWeight);
                            break;
                        case "CURRENTITEMSCNT":
                            cmd = string.Format(formatDigit, f, index, pc.CurrentItemsCnt);
                            break;

                        case "LINEINFO":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.LineInfo ?? "";
                            break;

                        // Connection details are bound as @value parameters like every text
                        // column, and a null becomes an empty string.
                        case "IP_ADDRESS":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.IP_Address ?? "";
                            break;

                        case "TYPEDB":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.TypeDB ?? "";
                            break;

                        case "DBASE":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.DBase ?? "";
                            break;

                        case "LOGIN":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.Login ?? "";
                            break;

                        case "PWD":
                            cmd = string.Format(formatString, f, index);
                            sValue = pc.Pwd ?? "";
                            break;



                    }

                    if (cmd != "")
                    {
                        sql_cmnd.CommandText = cmd;
                        // Clearing is needed because the same command carries @value from one
                        // column to the next.
                        sql_cmnd.Parameters.Clear();
                        if (sValue != null)
                            sql_cmnd.Parameters.AddWithValue("@value", sValue);
                        sql_cmnd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exp)
            {
                Logging.LogSqlCatch(exp, "MSSQL: LineUpdate");
                Common_Class.MessageBoxShow(mParent, exp.Message);
            }
            return false;
        }

        /// <summary>
        /// Adds defaults to every sFields column: 0 for int and an empty string for every other
        /// type, uniqueidentifier included. Returns true when the loop finishes, and false after
        /// logging and showing the error if any step throws.
        /// </summary>
        static bool FieldCorrectTable(Views.MainWindow mParent, SqlConnection sqConnection)
        {
            List<string> lFields = new List<string>();
            List<string> lTypeF = new List<string>();
            SqlCommand sql_cmnd = new SqlCommand();
            try
            {
                sql_cmnd.Connection = sqConnection;
                sql_cmnd.CommandText = "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sFields' ORDER BY ORDINAL_POSITION";

                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        // The reader is fully drained and disposed before the ALTER statements
                        // reuse the command.
                        lFields.Add((string)reader.GetValue(0));
                        lTypeF.Add((string)reader.GetValue(1));
                    }
                }

                for (int i = 0; i < lFields.Count; i++)
                {
                    string cmd = "";
                    if (lTypeF[i].ToUpper() == "INT")
                    {
                        cmd = string.Format("alter table sFields ADD DEFAULT 0 FOR {0}", lFields[i]);
                    }
                    else
                    {
                        cmd = string.Format("alter table sFields ADD DEFAULT '' FOR {0}", lFields[i]);
                    }
                    // Each statement goes through SQL_Exec on the shared command, one column at a
                    // time in table order.
                    SQL_Exec(sql_cmnd, cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: FieldCorrectTable");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns every sFields row as FieldClass, ordered by id. Image fields then have their
        /// image loaded. Per-column conversion failures are logged and skipped, and any other
        /// failure returns null.
        /// </summary>
        static List<FieldClass> ReadFields(SqlConnection sqConnection)
        {
            try
            {
                string squery = string.Format("SELECT * FROM sFields order by id");
                SqlCommand sql_cmnd = new SqlCommand(squery, sqConnection);
                List<FieldClass> data = new List<FieldClass>();
                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        FieldClass pc = new FieldClass();

                        for (int i = 0; i < fCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "ID":
                                        pc.id = GetValueLong(value, typeName);
                                        break;
                                    case "UNIQUEID":
                                        pc.UniqueId = GetValueGuid(value, typeName);
                                        break;
                                    case "SHILDNUM":
                                        // SHILDNUM holds the id of the shild the field belongs to,
                                        // and SHILDUUID holds that shild's uuid.
                                        pc.ShildID = GetValueLong(value, typeName);
                                        break;
                                    case "SHILDUUID":
                                        pc.ShildUUID = GetValueGuid(value, typeName);
                                        break;
                                    case "ISUSE":
                                        pc.isUse = GetValueInt(value, typeName);
                                        break;
                                    case "TYPE":
                                        // The stored integer is cast straight to FieldTypes, so a
                                        // number with no named member still gives an enum value
                                        // without error.
                                        pc.fType = (FieldTypes)GetValueInt(value, typeName);
                                        break;
                                    case "ADDIN":
                                        pc.Addin = GetValueInt(value, typeName);
                                        break;
                                    case "FIELDNAME":
                                        pc.Name = (string)value;
                                        break;
                                    case "X":
                                        // X, Y, W and H are read into the millimetre properties as
                                        // integers.
                                        pc.Xmm = GetValueInt(value, typeName);
                                        break;
                                    case "Y":
                                        pc.Ymm = GetValueInt(value, typeName);
                                        break;
                                    case "W":
                                        pc.Wmm = GetValueInt(value, typeName);
                                        break;
                                    case "H":
                                        pc.Hmm = GetValueInt(value, typeName);
                                        break;
                                    case "ANGLE":
                                        pc.Angle = GetValueInt(value, typeName);
                                        break;
                                    case "SFORMAT":
                                        pc.sFormat = (string)value;
                                        break;
                                    case "SFONTSIZE":
                                        pc.FontSize = GetValueInt(value, typeName);
                                        break;
                                    case "SFONTNAME":
                                        pc.FontName = (string)value;
                                        break;
                                    case "CONTENT":
                                        pc.Content = (string)value;
                                        break;
                                }
                            }
                            catch (Exception exp)
                            {
                                Logging.LogSqlCatch(exp, "MSSQL: ReadFields get data");
                            }
                        }
                        data.Add(pc);
                    }
                }
                // Images are loaded only after the reader is disposed, so ReadImage can run its
                // own command on the same connection.
                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i].fType == FieldTypes.Image && data[i].Addin > 0)
                    {
                        // For an Image field, Addin is the image id passed to ReadImage. ReadImage
                        // fills image and ImageUUID through out parameters and returns the name.
                        // Fields with Addin 0 or below get no image.
                        data[i].imageName = ReadImage(sqConnection, data[i].Addin, out data[i].image, out data[i].ImageUUID);
                    }
                }

                return data;
            }
            catch (Exception exp)
            {
                Logging.LogSqlCatch(exp, "MSSQL: ReadFields");
                return null;
            }
        }

    }
}
