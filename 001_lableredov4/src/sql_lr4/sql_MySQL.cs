/*
 * Loads the label-printing configuration (printers, productions, shild records, fields and fonts)
 * from a MySQL database into a DataBaseClass snapshot, and writes single printer, production and
 * order rows back. The readers issue SELECT * and map each column by its upper-cased name through
 * a switch onto object properties, so column order does not matter and columns with no matching
 * case are ignored. The write helpers work on an already-open MySqlConnection and take the main
 * window for error dialogs; the public entry points RestoreData and DeleteOrder open their own
 * connection and pass it down. Inserts add a minimal row, fetch its id through GetLastInsertId,
 * then write the remaining columns with an update routine. Every method catches exceptions, logs
 * them through Logging.LogSqlCatch and returns null, -1 or false.
 */
using lable_redo_v4;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Common;
using Views = lable_redo_v4.Views;
using static Common.Common_Class;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        /// <summary>
        /// Opens a connection, records the version strings, reads each table into a new
        /// DataBaseClass, stores a DataBaseClass.Copy of it in mShildRestored and returns the
        /// instance it built. Returns null if the connection is not open after the wait or if
        /// anything throws.
        /// </summary>
        public DataBaseClass RestoreData()
        {
            try
            {
                DataBaseClass DbTmp = new DataBaseClass();
                // A missing connection source or a null string throws here, and the outer catch
                // turns that into a null result.
                var connString = ConnectionString?.GetConnectionString();
                if (connString == null)
                    throw new InvalidOperationException("Connection string is not configured");

                using (MySqlConnection con = new MySqlConnection(connString))
                {
                    // Wait(20000) blocks for at most 20 seconds and returns false on timeout
                    // instead of throwing, so the State check below is what catches a connection
                    // that did not open in time. A faulted open throws from Wait and ends up in
                    // the outer catch.
                    con.OpenAsync().Wait(20000);

                    if (con.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "RestoreData");
                        return null;
                    }

                    int Big;
                    int Little;
                    GetVersion(con, out Big, out Little);
                    // With Big = 4 and Little = 2 the string becomes "V4.2".
                    Version = String.Format("V{0}.{1}", Big, Little);

                    Int32 val = GetVersionSQL(con);
                    // A negative value leaves SQLVersion as it was.
                    if (val >= 0)
                    {
                        // The number is split at 10000: for example 80034 gives 80034 / 10000 = 8
                        // and 80034 % 10000 = 34, so "8.34".
                        SQLVersion = $"{val / 10000}.{val % 10000}";
                    }
                    // Each Read* helper returns null when its query fails, and that null is stored
                    // as is. A failure in one table does not stop the others from loading.
                    DbTmp.printer = ReadPrinters(con);

                    DbTmp.productions = ReadProduction(con);
                    DbTmp.shild = ReadShilds(con);
                    DbTmp.fields = ReadFields(con);
                    DbTmp.gfonts = ReadGFonts(con);
                    // When the database returns no fonts, either null or an empty list, gfonts is
                    // replaced by a new list and passed by ref to LoadFonts to be filled.
                    if ((DbTmp.gfonts == null) || (DbTmp.gfonts.Count == 0))
                    {
                        DbTmp.gfonts = new List<Common.GFonts>();
                        Common.GFonts.LoadFonts(ref DbTmp.gfonts);
                    }

                    // FillGogexIndex works on the field list, so it is skipped when ReadFields
                    // returned null.
                    if (DbTmp.fields != null)
                    {
                        Common.GFonts.FillGogexIndex(ref DbTmp.fields, DbTmp.gfonts);
                    }
                }
                // The copy is taken after the using block has closed the connection, and only on a
                // run that did not throw.
                mShildRestored = DataBaseClass.Copy(DbTmp);
                return DbTmp;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "RestoreData");
            }

            return null;
        }

        /// <summary>
        /// Reads a BLOB column in 2048-byte chunks and returns the joined bytes. It returns null
        /// for a database NULL and also after a read error, which is logged with Location. For
        /// example, a 5000-byte value is read as 2048, 2048 and 904 bytes, and the next call
        /// returns 0, which ends the loop.
        /// </summary>
        static public byte[] GetBytes(MySqlDataReader reader, int index, String Location)
        {
            if (reader.IsDBNull(index) == true) return null;
            const int CHUNK_SIZE = 2048;
            byte[] buffer = new byte[CHUNK_SIZE];
            long bytesRead;
            long fieldOffset = 0;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                try
                {
                    // fieldOffset grows by the bytes read so each call continues where the last
                    // one stopped. A return of 0 means the end of the field.
                    while ((bytesRead = ((MySqlDataReader)reader).GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
                    {
                        // bytesRead cannot exceed buffer.Length (2048), so the cast to int always
                        // fits.
                        stream.Write(buffer, 0, (int)bytesRead);
                        fieldOffset += bytesRead;
                    }
                    return stream.ToArray();
                }

                catch (Exception ex)
                {
                    Common.Logging.LogSqlCatch(ex, "MySQL GetBytes from " + Location);
                }
                finally
                {
                    stream?.Dispose();
                }
            }
            return null;

        }

        /// <summary>
        /// Builds one PrinterClass per sPrinter row, in id order. A failure in the query or the
        /// reader returns null. A failure while converting one column is logged, that property
        /// keeps its default, and the row is still added.
        /// </summary>
        static private List<PrinterClass> ReadPrinters(MySqlConnection sqConnection)
        {

            try
            {
                MySqlCommand sQLcommand = new MySqlCommand(String.Format("SELECT * FROM sPrinter  order by id"), sqConnection);

                List<PrinterClass> sPrinter = new List<PrinterClass>();

                using (MySqlDataReader sqlreader = (MySqlDataReader)sQLcommand.ExecuteReader())
                {
                    // The column count is read once and used for every row, because all rows of
                    // one result share the same columns.
                    int FieldCount = sqlreader.FieldCount;

                    while (sqlreader.Read() == true)
                    {
                        PrinterClass sp = new PrinterClass();
                        for (int i = 0; i < FieldCount; i++)
                        {
                            // The upper-cased type name goes to the GetValue* helpers along with
                            // the raw value, so the conversion can depend on the column's SQL
                            // type.
                            var ttype = sqlreader.GetDataTypeName(i).ToUpper();
                            var tval = sqlreader.GetValue(i);
                            // Upper-casing the column name lets the switch match no matter how the
                            // schema spells its case. Columns with no case are skipped silently.
                            string field = sqlreader.GetName(i).ToUpper();

                            try
                            {
                                switch (field)
                                {
                                    case "ID": sp.id = GetValueLong(tval, ttype); break;
                                    case "ISUSE": sp.isUse = GetValueInt(tval, ttype); break;
                                    case "PRINTERNAME": sp.Name = GetValueString(tval); break;
                                    case "PRINTERMODEL": sp.Model = GetValueString(tval); break;
                                    case "PRINTERIP": sp.IP = GetValueString(tval); break;
                                    case "RESOLUTION": sp.PPM = GetValueInt(tval, ttype); break;
                                    case "SPEED": sp.Speed = GetValueInt(tval, ttype); break;
                                    case "DENSITY": sp.Density = GetValueInt(tval, ttype); break;
                                    case "DIRECTION": sp.Direction = GetValueInt(tval, ttype); break;
                                    case "LINEID": sp.LineID = GetValueInt(tval, ttype); break;

                                    // Any stored value above 2 becomes 0. For example, 3 is stored
                                    // as 0 and 2 is kept.
                                    case "ACTION": sp.PrintMode = GetValueInt(tval, ttype); if (sp.PrintMode > 2) sp.PrintMode = 0; break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The column name is logged and the loop goes on to the next
                                // column of the same row.
                                Common.Logging.LogSqlCatch(ex, "ReadPrinters: field = " + field);
                            }
                        }

                        sPrinter.Add(sp);
                    }
                }

                return sPrinter;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadPrinters: field ");

            }
            return null;
        }

        /// <summary>
        /// Deletes one sPrinter row by id and returns the number of rows removed (0 when the id
        /// does not exist). On an exception it logs, shows the message in a dialog over mParent,
        /// and returns -1.
        /// </summary>
        static private int PrinterDelete(Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {

            MySqlCommand command = new MySqlCommand();

            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("delete from sPrinter where id = {0}", Index);
                return command.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "RPrinterDelete");

                Common_Class.MessageBoxShow(mParent, ex.Message);
            }

            return -1;

        }

        /// <summary>
        /// Rewrites every column of the sPrinter row whose id is sprinter.id and returns the
        /// affected-row count, or -1 after logging and showing the error.
        /// </summary>
        static private int PrinterUpdate(Views.MainWindow mParent, PrinterClass sprinter, MySqlConnection sqConnection)
        {

            MySqlCommand command = new MySqlCommand();

            try
            {
                command.Connection = sqConnection;
                // The argument list keeps positions 0 to 11 filled, but only {1}, {4} to {8}, {10}
                // and {11} appear in the text. The three string columns are bound through @name,
                // @model and @ip instead of being formatted in.
                command.CommandText = String.Format("update sPrinter set printerName=@name,LineID = {1}, printerModel=@model , PrinterIP = @ip,resolution={4} , Speed={5} , Density={6} , Direction ={7}, Action ={8},  isUse={10} where id = {11} ",
                    sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse, sprinter.id);
                // Null names, models and IPs are stored as empty strings, not as NULL.
                command.Parameters.AddWithValue("@name", sprinter.Name ?? string.Empty);
                command.Parameters.AddWithValue("@model", sprinter.Model ?? string.Empty);
                command.Parameters.AddWithValue("@ip", sprinter.IP ?? string.Empty);
                return command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PrinterUpdate");

                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;

        }
        /// <summary>
        /// Inserts a new sPrinter row and returns the id reported by GetLastInsertId, or -1 on
        /// failure. The printer's own id field is not written.
        /// </summary>
        static private long PrinterInsert(Views.MainWindow mParent, PrinterClass sprinter, MySqlConnection sqConnection)
        {
            MySqlCommand command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action ,  isUse) values  (@name ,{1},@model, @ip,{4}, {5},{6},{7},{8}, {10})",
                                        sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse);
                command.Parameters.AddWithValue("@name", sprinter.Name ?? string.Empty);
                command.Parameters.AddWithValue("@model", sprinter.Model ?? string.Empty);
                command.Parameters.AddWithValue("@ip", sprinter.IP ?? string.Empty);
                command.ExecuteNonQuery();

                // GetLastInsertId is given the same connection that ran the insert, as MySQL
                // tracks the last inserted id per connection.
                return GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PrinterInsert");
                // CheckAccess is true only on the Avalonia UI thread. When called from a
                // background thread, the error is only logged and no dialog is shown.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }

            }

            return -1;
        }

        /// <summary>
        /// Same per-column mapping as ReadPrinters, applied to sProduction: one ProductionClass(0)
        /// per row in id order, null when the query fails, and conversion errors logged per column.
        /// </summary>
        static private List<ProductionClass> ReadProduction(MySqlConnection sqConnection)
        {

            try
            {
                MySqlCommand sQLcommand = new MySqlCommand(String.Format("SELECT * FROM sProduction  order by id"), sqConnection);

                List<ProductionClass> sproducts = new List<ProductionClass>();

                using (MySqlDataReader sqlreader = (MySqlDataReader)sQLcommand.ExecuteReader())
                {
                    int FieldCount = sqlreader.FieldCount;

                    while (sqlreader.Read() == true)
                    {
                        ProductionClass sp = new ProductionClass(0);
                        for (int i = 0; i < FieldCount; i++)
                        {
                            var ttype = sqlreader.GetDataTypeName(i).ToUpper();
                            var tval = sqlreader.GetValue(i);
                            string field = sqlreader.GetName(i).ToUpper();

                            try
                            {
                                switch (field)
                                {
                                    case "ID": sp.ID = GetValueLong(tval, ttype); break;
                                    // Columns that hold UUIDs go through GetValueGuid, while the
                                    // numeric shild references use GetValueLong.
                                    case "UNIQUEID": sp.UniqueId = GetValueGuid(tval, ttype); break;
                                    case "SHILDNUM": sp.ShildID = GetValueLong(tval, ttype); break;
                                    case "SHILDRESUMEID": sp.ShildResumeID = GetValueLong(tval, ttype); break;
                                    case "SHILDPALLETID": sp.ShildPalletID = GetValueLong(tval, ttype); break;
                                    case "SHILDBOTTOMID": sp.ShildBottomID = GetValueLong(tval, ttype); break;

                                    case "SHILDUUID": sp.ShildUUID = GetValueGuid(tval, ttype); break;
                                    case "SHILDRESUMEUUID": sp.ShildResumeUUID = GetValueGuid(tval, ttype); break;
                                    case "SHILDPALLETUUID": sp.ShildPalletUUID = GetValueGuid(tval, ttype); break;
                                    case "SHILDBOTTOMUUID": sp.ShildBottomUUID = GetValueGuid(tval, ttype); break;

                                    case "ISUSE": sp.isUse = GetValueInt(tval, ttype); break;
                                    case "PRODNAME": sp.Name = GetValueString(tval); break;
                                    case "COMPOUND": sp.Compound = GetValueString(tval); break;
                                    case "COMMENT": sp.Comment = GetValueString(tval); break;
                                    case "PRICE": sp.Price = GetValueInt(tval, ttype); break;
                                    case "TARE": sp.Tare = GetValueInt(tval, ttype); break;
                                    case "SHRINK": sp.Shrink = GetValueInt(tval, ttype); break;
                                    case "BOXTARE": sp.BoxTare = GetValueInt(tval, ttype); break;
                                    case "PLU": sp.PLU = GetValueInt(tval, ttype); break;
                                    // Several columns map to properties with other names:
                                    // DAYSOFOUT to StorLife, PREF to Prefix, SERTNAME to SerName,
                                    // ISSTATICMEASURE to isStaticWeigth, CAMERAPOSITION to
                                    // ParametrGroup. Search by the column name when tracing a
                                    // value.
                                    case "DAYSOFOUT": sp.StorLife = GetValueInt(tval, ttype); break;
                                    case "PREF": sp.Prefix = GetValueInt(tval, ttype); break;
                                    case "GTIN": sp.GTIN = GetValueString(tval); break;
                                    case "GTIN_2": sp.GTIN_2 = GetValueString(tval); break;
                                    case "NAMEFORSHILD": sp.NameForShild = GetValueString(tval); break;
                                    case "SERTDATE": sp.SertDate = GetValueString(tval); break;
                                    case "SERTNAME": sp.SerName = GetValueString(tval); break;
                                    case "SERTNUM": sp.SertNum = GetValueString(tval); break;
                                    case "TNVD": sp.Tnvd = GetValueString(tval); break;
                                    case "VSD": sp.VSD = GetValueString(tval); break;
                                    case "CODE1C": sp.Code1C = GetValueString(tval); break;
                                    case "ISUSEQS": sp.isUseQS = GetValueInt(tval, ttype); break;
                                    case "ISUSEUUID": sp.isUseUuid = GetValueInt(tval, ttype); break;
                                    case "WINMAX": sp.WinMax = GetValueInt(tval, ttype); break;
                                    case "WINMIN": sp.WinMin = GetValueInt(tval, ttype); break;
                                    case "FIXWEIGHT": sp.FixWeight = GetValueInt(tval, ttype); break;
                                    case "FIXBOXWEIGHT": sp.FixBoxWeight = GetValueInt(tval, ttype); break;
                                    case "FIELD1": sp.Field1 = GetValueString(tval); break;
                                    case "FIELD2": sp.Field2 = GetValueString(tval); break;
                                    case "FIELD3": sp.Field3 = GetValueString(tval); break;
                                    case "FIELD4": sp.Field4 = GetValueString(tval); break;
                                    case "FIELD5": sp.Field5 = GetValueString(tval); break;
                                    case "FIELD6": sp.Field6 = GetValueString(tval); break;
                                    case "FIELD7": sp.Field7 = GetValueString(tval); break;
                                    case "FIELD8": sp.Field8 = GetValueString(tval); break;
                                    case "FIELD9": sp.Field9 = GetValueString(tval); break;
                                    case "FIELD10": sp.Field10 = GetValueString(tval); break;
                                    case "FIELD11": sp.Field11 = GetValueString(tval); break;
                                    case "FIELD12": sp.Field12 = GetValueString(tval); break;
                                    case "FIELD13": sp.Field13 = GetValueString(tval); break;
                                    case "FIELD14": sp.Field14 = GetValueString(tval); break;
                                    case "FIELD15": sp.Field15 = GetValueString(tval); break;
                                    case "LINEID": sp.LineId = GetValueInt(tval, ttype); break;
                                    case "ISSTATICMEASURE": sp.isStaticWeigth = GetValueInt(tval, ttype); break;
                                    case "INN": sp.INN = GetValueString(tval); break;
                                    case "GSP": sp.GSP = GetValueString(tval); break;
                                    case "ISNOTCHECKBARCODE": sp.isNotCheckBarCode = GetValueInt(tval, ttype); break;
                                    case "CAMERAPOSITION": sp.ParametrGroup = GetValueInt(tval, ttype); break;


                                }
                            }
                            catch (Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "ReadProduction, field = " + field);
                            }
                        }

                        sproducts.Add(sp);
                    }
                }

                return sproducts;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadProduction");

            }
            return null;
        }

        /// <summary>
        /// Deletes one sProduction row by id and returns the rows removed, or -1 after logging and
        /// showing the error.
        /// </summary>
        static private int ProductionDelete(Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {

            MySqlCommand command = new MySqlCommand();

            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("delete from sProduction where id = {0}", Index);
                return command.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionDelete");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }

            return -1;

        }

        /// <summary>
        /// This overload uses the instance's mParent as the owner of any error dialogs.
        /// </summary>
        public bool DeleteOrder(Int64 OrderId, bool isDeleteResults)
        {
            return DeleteOrder(mParent, OrderId, isDeleteResults);
        }
        /// <summary>
        /// Opens its own connection, deletes the sOrders row and, if isDeleteResults is set, also
        /// its dependent rows. An OrderId of zero or less returns false without changing anything.
        /// </summary>
        public bool DeleteOrder(Views.MainWindow mParent, Int64 OrderId, bool isDeleteResults)
        {
            try
            {
                DataBaseClass DbTmp = new DataBaseClass();

                var connString = ConnectionString?.GetConnectionString();
                if (connString == null)
                    throw new InvalidOperationException("Connection string is not configured");

                using (MySqlConnection con = new MySqlConnection(connString))
                {
                    // Same bounded wait as in RestoreData, but with CONNECTION_TIMEOUT. A
                    // connection that is still not open is logged and gives false.
                    con.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (con.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteOrder");
                        return false;
                    }
                    if (OrderId > 0)
                    {
                        OrderDelete(mParent, OrderId, con);

                        if (isDeleteResults)
                        {
                            OrderDeleteResults(mParent, OrderId, con);
                        }
                        // The order row is removed before its results. The result is true whenever
                        // the id is positive and the connection opened; the return values of
                        // OrderDelete and OrderDeleteResults are not checked.
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteOrder");

            }
            return false;
        }

        /// <summary>
        /// Returns true only when at least one sOrders row was removed. An exception is logged and
        /// shown, and gives false.
        /// </summary>
        static private bool OrderDelete(Views.MainWindow mParent, Int64 Index, MySqlConnection sqConnection)
        {

            MySqlCommand command = new MySqlCommand();

            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("delete from sOrders where id = {0}", Index);
                return command.ExecuteNonQuery() > 0;

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderDelete");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }

            return false;

        }

        /// <summary>
        /// Deletes every row tied to the order from the result tables, then clears any production
        /// line whose current order is this one. A single command object is reused with new
        /// CommandText for each step, so an exception in any step skips every step after it and
        /// goes to the catch.
        /// </summary>
        static private bool OrderDeleteResults(Views.MainWindow mParent, Int64 Index, MySqlConnection sqConnection)
        {

            MySqlCommand command = new MySqlCommand();

            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("delete from sResults where Orderid = {0}", Index);
                command.ExecuteNonQuery();

                command.CommandText = String.Format("delete from sReject where Orderid = {0}", Index);
                command.ExecuteNonQuery();

                command.CommandText = String.Format("delete from DMatrix where Orderid = {0}", Index);
                command.ExecuteNonQuery();

                // sBoxCodes is cleared before sBoxes because its subquery finds the box ids in
                // sBoxes. Once those rows are gone, the matching codes could no longer be found
                // this way.
                command.CommandText = String.Format("delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {0})", Index);
                command.ExecuteNonQuery();
                command.CommandText = String.Format("delete from sBoxes where Orderid = {0}", Index);
                command.ExecuteNonQuery();

                command.CommandText = String.Format("delete from sPallett where Orderid = {0}", Index);
                command.ExecuteNonQuery();

                
                command.CommandText = String.Format("delete from sCripto where Orderid = {0}", Index);
                command.ExecuteNonQuery();


                // A null line list throws, so it is logged and shown like a failed delete. Every
                // table delete above has already been executed by then.
                var desiredLines = ReadLineData(sqConnection, 0);
                if (desiredLines ==  null)
                {
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }
                foreach (var line in desiredLines)
                {
                    // Each line still pointing at the deleted order has its current order, box,
                    // pallet and weight counters set to 0 and is written back with LineUpdate on
                    // the same connection.
                    if (line.CurrentOrderId == Index)
                    {
                        line.CurrentOrderId = 0;
                        line.CurrentBoxCnt = 0;
                        line.CurrentBoxId = 0;
                        line.CurrentPallettId = 0;
                        line.CurrentPallettCnt = 0;
                        line.CurrentWeight = 0;
                        LineUpdate(mParent, line, sqConnection);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderDeleteResults");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Two-phase insert: adds an sOrders row with only ORDERNUM set, reads the new id, writes
        /// it into sdata.ID, then lets OrderUpdate fill every other column. Returns the new id, or
        /// -1 if either phase throws.
        /// </summary>
        static private Int64 OrderInsert(Views.MainWindow mParent, OrderClass sdata, MySqlConnection sqConnection, bool isUpdateUuids)
        {
            Int64 indenta = 0;
            MySqlCommand command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = String.Format("insert into sOrders (ORDERNUM) values ({0})", sdata.OrderNum);
                command.ExecuteNonQuery();

                indenta = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                // If the insert fails, a dialog is shown and -1 is returned without trying the
                // update phase.
                Common_Class.MessageBoxShow(mParent, "Ошибка добавления задания.", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.YesNo, Views.K_MessageBox.MessageBoxType.Error);

                Common.Logging.LogSqlCatch(ex, "OrderInsert");
                return -1;
            }
            try
            {
                // When the id is not positive, no update runs and that value is returned as is.
                if (indenta > 0)
                {
                    // sdata.ID must be set first, because OrderUpdate builds every WHERE clause
                    // from pc.ID.
                    sdata.ID = indenta;

                    OrderUpdate(mParent, sdata, sqConnection, isUpdateUuids);

                }

                return indenta;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderInsert: update");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Same two-phase pattern as OrderInsert for sProduction: a row with only ProdName is
        /// inserted, then ProductionUpdate writes the other columns using the id stored in
        /// sdata.ID.
        /// </summary>
        static private Int64 ProductionInsert(Views.MainWindow mParent, ProductionClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            Int64 indenta = 0;
            MySqlCommand command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = "insert into sProduction (ProdName) values (@name)";
                command.Parameters.AddWithValue("@name", sdata.Name ?? string.Empty);
                command.ExecuteNonQuery();
                indenta = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionInsert");

                // As in PrinterInsert, the error dialog is shown only on the UI thread. The log
                // entry is written on any thread.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, "Ошибка добавления товара.", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.YesNo, Views.K_MessageBox.MessageBoxType.Error, true);
                }

                return -1;
            }
            try
            {
                if (indenta > 0)
                {
                    sdata.ID = indenta;

                    ProductionUpdate(mParent, sdata, sqConnection, isUpdateUuid);

                }
                return indenta;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionInsert: update");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Reads the column list of sorders from information_schema, then runs one UPDATE per
        /// column that has a case below, so a database without some column simply skips it. A
        /// failure on one column is logged and does not stop the others. It ends by stamping
        /// CreateDate and, if asked, the UUIDs. Returns 1, or -1 if the column query or the final
        /// statement throws.
        /// </summary>
        static private Int64 OrderUpdate(Views.MainWindow mParent, OrderClass pc, MySqlConnection sqConnection, bool isUpdateUuids)
        {

            string cmd = string.Empty;
            long Id = pc.ID;
            bool isUpdProdUuid = false;
            bool isUpdUniqueid = false;
            // sqlMask writes the value into the SQL text, sqlMaskS binds it as @value, and
            // sqlDateMask writes a quoted year-month-day date with month and day padded to two
            // digits.
            string sqlMask = @"update sOrders set {0} = {2} where id = {1}";
            string sqlMaskS = @"update sOrders set {0} = @value where id = {1}";
            string sqlDateMask = @"update sOrders set {0} = '{2}-{3:00}-{4:00}' where id = {1}";
            List<string> allfields = new List<string>();

            MySqlCommand sqlcommand = new MySqlCommand();

            // Clears the parameter list before adding @value, so each per-column statement carries
            // only its own value. A null becomes an empty string, and other values are bound
            // through ToString.
            string FormatStringValue(string field, object value)
            {
                sqlcommand.Parameters.Clear();
                sqlcommand.Parameters.AddWithValue("@value", value?.ToString() ?? string.Empty);
                return string.Format(sqlMaskS, field, Id);
            }

            try
            {
                sqlcommand.Connection = sqConnection;
                // The column names come back in their table order, and the updates below run in
                // that same order.
                sqlcommand.CommandText = @"SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sorders' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader reader = (MySqlDataReader)sqlcommand.ExecuteReader())
                {
                    while (reader.Read() == true)
                    {
                        allfields.Add((string)reader.GetValue(0));
                    }
                }

                foreach (string field in allfields)
                {
                    try
                    {
                        // cmd is reset on every column, so a column with no case, or one that only
                        // sets a flag, executes nothing.
                        cmd = "";

                        switch (field.ToUpper())
                        {
                            // Numbers and flags go in as text: for ORDERNUM with Id 12 and
                            // OrderNum 345 the statement is "update sOrders set ORDERNUM = 345
                            // where id = 12".
                            case "ORDERNUM": cmd = string.Format(sqlMask, field, Id, pc.OrderNum); break;
                            case "ORDERGTIN": cmd = FormatStringValue(field, pc.OrderGTIN); break;
                            case "ISUSE": cmd = string.Format(sqlMask, field, Id, pc.isUse); break;
                            case "ORDERNAME": cmd = FormatStringValue(field, pc.OrderName); break;

                            case "PRODUCTION": cmd = string.Format(sqlMask, field, Id, pc.ProductionId); break;
                            case "SHILDID": cmd = string.Format(sqlMask, field, Id, pc.ShildId); break;
                            case "SHILDRESUMEID": cmd = string.Format(sqlMask, field, Id, pc.ShildResumeId); break;
                            case "SHILDPALLETTID": cmd = string.Format(sqlMask, field, Id, pc.ShildPallettId); break;

                            case "WEIGTHTOTAL": cmd = string.Format(sqlMask, field, Id, pc.WeightTotal); break;
                            case "WEIGTHBOX": cmd = string.Format(sqlMask, field, Id, pc.WeightBox); break;
                            case "WEIGHTBOXMAX": cmd = string.Format(sqlMask, field, Id, pc.WeightBoxMax); break;

                            case "ISPRINT": cmd = string.Format(sqlMask, field, Id, pc.isPrint); break;
                            case "ISCLOSED": cmd = string.Format(sqlMask, field, Id, pc.isClosed); break;
                            case "ISUSESCALE": cmd = string.Format(sqlMask, field, Id, pc.isUseScale); break;
                            case "ISUSEPRINTERLOCAL": cmd = string.Format(sqlMask, field, Id, pc.isUsePrinterLocal); break;
                            case "ISUSECAMERA": cmd = string.Format(sqlMask, field, Id, pc.isUseCamera); break;

                            case "ITEMSINBOX": cmd = string.Format(sqlMask, field, Id, pc.ItemsInBox); break;
                            case "BOXTOTAL": cmd = string.Format(sqlMask, field, Id, pc.BoxTotal); break;
                            case "BOXINPALLETT": cmd = string.Format(sqlMask, field, Id, pc.BoxInPalett); break;

                            case "LINEID": cmd = string.Format(sqlMask, field, Id, pc.LineID); break;
                            case "LISTLINES": cmd = FormatStringValue(field, pc.ListLines); break;

                            // Only the date part of OrderDateDT is written. The time of day is
                            // dropped.
                            case "ORDERDATE": cmd = string.Format(sqlDateMask, field, Id, pc.OrderDateDT.Year, pc.OrderDateDT.Month, pc.OrderDateDT.Day); break;
                            case "ISUSEORDERDATE": cmd = string.Format(sqlMask, field, Id, pc.isUseOrderDate); break;


                            case "CUSTOMER": cmd = FormatStringValue(field, pc.Customer); break;
                            case "SERIAL": cmd = FormatStringValue(field, pc.Serial); break;

                            case "FIELD1": cmd = FormatStringValue(field, pc.OrderField1); break;
                            case "FIELD2": cmd = FormatStringValue(field, pc.OrderField2); break;
                            case "FIELD3": cmd = FormatStringValue(field, pc.OrderField3); break;
                            case "FIELD4": cmd = FormatStringValue(field, pc.OrderField4); break;
                            case "FIELD5": cmd = FormatStringValue(field, pc.OrderField5); break;
                            case "FIELD6": cmd = FormatStringValue(field, pc.OrderField6); break;
                            case "FIELD7": cmd = FormatStringValue(field, pc.OrderField7); break;
                            case "FIELD8": cmd = FormatStringValue(field, pc.OrderField8); break;
                            case "FIELD9": cmd = FormatStringValue(field, pc.OrderField9); break;
                            case "FIELD10": cmd = FormatStringValue(field, pc.OrderField10); break;

                            case "BATCH": cmd = FormatStringValue(field, pc.Batch); break;
                            case "CUSTOMEAN13": cmd = FormatStringValue(field, pc.CustomEAN13); break;
                            case "CUSTOMEAN128": cmd = FormatStringValue(field, pc.CustomEAN128); break;
                            case "CUSTOMITF14": cmd = FormatStringValue(field, pc.CustomITF14); break;



                            case "STORLIFE": cmd = string.Format(sqlMask, field, Id, pc.StorLife); break;

                            // These two columns are not written here. They only record that the
                            // table has them, for the combined UUID update after the loop.
                            case "PRODUUID": isUpdProdUuid = true; break;
                            case "UNIQUEID": isUpdUniqueid = true; break;
                        }

                        if (cmd != "")
                        {
                            sqlcommand.CommandText = cmd;
                            sqlcommand.ExecuteNonQuery();
                        }

                    }
                    catch (Exception ex)
                    {
                        Common.Logging.LogSqlCatch(ex, "OrderUpdate, field = " + field);
                    }
                }

                // The UUIDs are written only when the caller asks for it and both ProdUUId and
                // UniqueId exist in the table. In either branch CreateDate is set to the server's
                // now().
                if (isUpdateUuids && isUpdProdUuid && isUpdUniqueid)
                {
                    cmd = string.Format("update sOrders set CreateDate = now(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {0}", Id);
                    sqlcommand.Parameters.AddWithValue("@prodId", pc.ProdUUId);

                    sqlcommand.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                }
                else
                {
                    cmd = string.Format("update sOrders set CreateDate = now() where id = {0}", Id);
                }

                sqlcommand.CommandText = cmd;
                sqlcommand.ExecuteNonQuery();
                // 1 is returned even if some per-column updates failed, since those failures were
                // only logged inside the loop.
                return 1;

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderUpdate");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

    }
}
