/*
 * Persists printer, product and order records to MySQL over a connection the caller supplies, as
 * part of the partial SQL_MySQL class. Text values travel as command parameters, while numbers and
 * ids are formatted into the SQL text. Products and orders are inserted in two steps. First a
 * minimal row is inserted and its id is fetched with GetLastInsertId on the same connection; then
 * the matching update method fills the other columns. Order deletion opens its own connection,
 * removes the order and, on request, its dependent rows, then clears that order from any line
 * still pointing at it. Failures are logged and usually shown in a message box, and the methods
 * return -1, false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Data;
using Avalonia;
using lable_redo_v4;
using Views = lable_redo_v4.Views;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        /// <summary>
        /// Updates the sPrinter row chosen by sprinter.id and returns ExecuteNonQuery's row count,
        /// or -1 after logging and showing the error. The caller must already have opened
        /// sqConnection.
        /// </summary>
        private static int PrinterUpdate(Views.MainWindow mParent, PrinterClass sprinter, MySqlConnection sqConnection)
        {
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                // Placeholders pick arguments by position, so only the numbers are inlined: {1}
                // LineID, {4} PPM, {5} to {8} Speed, Density, Direction and PrintMode, {10} isUse
                // and {11} id. For LineID 2 and id 7 the text holds "LineID = 2" and "where id =
                // 7". Name, model and IP are sent as parameters below instead.
                command.CommandText = string.Format("update sPrinter set printerName=@name,LineID = {1}, printerModel=@model , PrinterIP = @ip,resolution={4} , Speed={5} , Density={6} , Direction ={7}, Action ={8},  isUse={10} where id = {11} ",
                    sprinter.Name, sprinter.LineID, sprinter.Model ,sprinter.IP, sprinter.PPM , sprinter.Speed, sprinter.Density, sprinter.Direction , sprinter.PrintMode, 0 , sprinter.isUse ,sprinter.id);
                // A null text becomes an empty string, so each parameter always carries a value.
                command.Parameters.AddWithValue("@name", sprinter.Name ?? "");
                command.Parameters.AddWithValue("@model", sprinter.Model ?? "");
                command.Parameters.AddWithValue("@ip", sprinter.IP ?? "");
                // A count of 0 means no printer had that id.
                return command.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PrinterUpdate");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Inserts a printer and returns the new row id reported by GetLastInsertId, or -1 on
        /// failure.
        /// </summary>
        private static long PrinterInsert(Views.MainWindow mParent, PrinterClass sprinter, MySqlConnection sqConnection)
        {
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                // Uses the same positional scheme as PrinterUpdate: {1} LineID, {4} PPM, {5} to
                // {8} Speed, Density, Direction and PrintMode, {10} isUse. Text columns use @name,
                // @model and @ip.
                command.CommandText = string.Format("insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action ,  isUse) values" +
                                                           "  (@name ,{1},@model, @ip,{4}, {5},{6},{7},{8}, {10})",
                    sprinter.Name , sprinter.LineID, sprinter.Model,sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction , sprinter.PrintMode, 0, sprinter.isUse); 
                command.Parameters.AddWithValue("@name", sprinter.Name ?? "");
                command.Parameters.AddWithValue("@model", sprinter.Model ?? "");
                command.Parameters.AddWithValue("@ip", sprinter.IP ?? "");
                command.ExecuteNonQuery();
                // The id is read on the same connection right after the insert, before any other
                // statement runs on it.
                return GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PrinterInsert");
                // The message box appears only on the Avalonia UI thread; a call from another
                // thread just logs the error.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                }
                
            }
            return -1;
        }
        /// <summary>
        /// Reads every sProduction row, in id order, into ProductionClass objects. An empty table
        /// gives an empty list; a failed query gives null.
        /// </summary>
        private static List<ProductionClass> ReadProduction(MySqlConnection sqConnection)
        {
            try
            {
                var query = new MySqlCommand(String.Format("SELECT * FROM sProduction " +
                                                                    " order by id"), sqConnection);
                List<ProductionClass> list = new List<ProductionClass>();
                using (var reader = query.ExecuteReader())
                {
                    var cntf = reader.FieldCount;
                    while (reader.Read())
                    {
                        ProductionClass line = new ProductionClass(0);
                        // Columns are matched by their upper-cased name, so table column order
                        // does not matter, and a column with no case below is ignored.
                        for (int i = 0; i < cntf; i++)
                        {
                            // The database type name is passed with the raw value so the GetValue
                            // helpers can convert according to the column type.
                            string dType = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fieldname = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldname)
                                {
                                    // Several columns fill properties with other names: SHILDNUM
                                    // goes to ShildID, DAYSOFOUT to StorLife, PREF to Prefix,
                                    // SERTNAME to SerName and CAMERAPOSITION to ParametrGroup.
                                    // Keep these pairs in step when renaming either side.
                                    case "ID": line.ID = GetValueLong(value, dType); break;
                                    case "UNIQUEID": line.UniqueId = GetValueGuid(value, dType); break;
                                    case "SHILDNUM": line.ShildID = GetValueLong(value, dType); break;
                                    case "SHILDRESUMEID": line.ShildResumeID = GetValueLong(value, dType); break;
                                    case "SHILDPALLETID": line.ShildPalletID = GetValueLong(value, dType); break;
                                    case "SHILDBOTTOMID": line.ShildBottomID = GetValueLong(value, dType); break;
                                    case "SHILDUUID": line.ShildUUID = GetValueGuid(value, dType); break;
                                    case "SHILDRESUMEUUID": line.ShildResumeUUID = GetValueGuid(value, dType); break;
                                    case "SHILDPALLETUUID": line.ShildPalletUUID = GetValueGuid(value, dType); break;
                                    case "SHILDBOTTOMUUID": line.ShildBottomUUID = GetValueGuid(value, dType); break;
                                    case "ISUSE": line.isUse = GetValueInt(value, dType); break;
                                    case "PRODNAME": line.Name = GetValueString(value); break;
                                    case "COMPOUND": line.Compound = GetValueString(value); break;
                                    case "COMMENT": line.Comment = GetValueString(value); break;
                                    case "PRICE": line.Price = GetValueInt(value, dType); break;
                                    case "TARE": line.Tare = GetValueInt(value, dType); break;
                                    case "BOXTARE": line.BoxTare = GetValueInt(value, dType); break;
                                    case "PLU": line.PLU = GetValueInt(value, dType); break;
                                    case "DAYSOFOUT": line.StorLife = GetValueInt(value, dType); break;
                                    case "PREF": line.Prefix = GetValueInt(value, dType); break;
                                    case "GTIN": line.GTIN = GetValueString(value); break;
                                    case "GTIN_2": line.GTIN_2 = GetValueString(value); break;
                                    case "NAMEFORSHILD": line.NameForShild = GetValueString(value); break;
                                    case "SERTDATE": line.SertDate = GetValueString(value); break;
                                    case "SERTNAME": line.SerName = GetValueString(value); break;
                                    case "SERTNUM": line.SertNum = GetValueString(value); break;
                                    case "TNVD": line.Tnvd = GetValueString(value); break;
                                    case "VSD": line.VSD = GetValueString(value); break;
                                    case "CODE1C": line.Code1C = GetValueString(value); break;
                                    case "ISUSEQS": line.isUseQS = GetValueInt(value, dType); break;
                                    case "ISUSEUUID": line.isUseUuid = GetValueInt(value, dType); break;
                                    case "WINMAX": line.WinMax = GetValueInt(value, dType); break;
                                    case "WINMIN": line.WinMin = GetValueInt(value, dType); break;
                                    case "FIXWEIGHT": line.FixWeight = GetValueInt(value, dType); break;
                                    case "FIXBOXWEIGHT": line.FixBoxWeight = GetValueInt(value, dType); break;
                                    case "FIELD1": line.Field1 = GetValueString(value); break;
                                    case "FIELD2": line.Field2 = GetValueString(value); break;
                                    case "FIELD3": line.Field3 = GetValueString(value); break;
                                    case "FIELD4": line.Field4 = GetValueString(value); break;
                                    case "FIELD5": line.Field5 = GetValueString(value); break;
                                    case "FIELD6": line.Field6 = GetValueString(value); break;
                                    case "FIELD7": line.Field7 = GetValueString(value); break;
                                    case "FIELD8": line.Field8 = GetValueString(value); break;
                                    case "FIELD9": line.Field9 = GetValueString(value); break;
                                    case "FIELD10": line.Field10 = GetValueString(value); break;
                                    case "FIELD11": line.Field11 = GetValueString(value); break;
                                    case "FIELD12": line.Field12 = GetValueString(value); break;
                                    case "FIELD13": line.Field13 = GetValueString(value); break;
                                    case "FIELD14": line.Field14 = GetValueString(value); break;
                                    case "FIELD15": line.Field15 = GetValueString(value); break;
                                    case "LINEID": line.LineId = GetValueInt(value, dType); break;
                                    case "ISSTATICMEASURE": line.isStaticWeigth = GetValueInt(value, dType); break;
                                    case "INN": line.INN = GetValueString(value); break;
                                    case "GSP": line.GSP = GetValueString(value); break;
                                    case "ISNOTCHECKBARCODE": line.isNotCheckBarCode = GetValueInt(value, dType); break;
                                    case "CAMERAPOSITION": line.ParametrGroup = GetValueInt(value, dType); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed conversion is logged with the column name and the loop
                                // goes on. That property keeps what the ProductionClass(0)
                                // constructor set, and the row is still added.
                                Common.Logging.LogSqlCatch(ex, "ReadProduction, field = " + fieldname);
                            }
                        }
                        list.Add(line);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadProduction");
                // Null, not an empty list, tells callers that the read itself failed.
                return null;
            }
        }
        /// <summary>
        /// Deletes one product by id and returns the rows removed: 0 when no row has that id, -1 on
        /// error.
        /// </summary>
        private static int ProductionDelete(Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = string.Format("delete from sProduction where id = {0}",Index);
                return command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionDelete");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Passes the window held in the instance's mParent field as the message box owner.
        /// </summary>
        public bool DeleteOrder(long OrderId, bool isDeleteResults)
        {
            return DeleteOrder(mParent, OrderId, isDeleteResults);
        }
        /// <summary>
        /// Opens its own connection from the configured connection string, deletes the order and
        /// optionally its results, then disposes the connection. Returns false for a non-positive
        /// id, a connection that will not open, or an escaped exception. Otherwise it returns true,
        /// whatever the helper deletions report.
        /// </summary>
        public bool DeleteOrder(Views.MainWindow mParent, long OrderId, bool isDeleteResults)
        {
            try
            {
                DataBaseClass dataBaseClass = new DataBaseClass();
                // A missing connection string throws here, and the catch below turns it into a
                // logged false.
                string connString = this.ConnectionString?.GetConnectionString() ?? throw new InvalidOperationException("Connection string is not configured");
                using (var connection = new MySqlConnection(connString))
                {
                    
                    // Waits at most CONNECTION_TIMEOUT milliseconds for the open. A timeout only
                    // shows up as a state other than Open, which the check below handles.
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteOrder");
                        return false;
                    }
                    // Ids of 0 or below are rejected without touching the database.
                    if (OrderId > 0)
                    {
                        // The order row is removed first; its results follow only when
                        // isDeleteResults is set.
                        OrderDelete(mParent, OrderId, connection);
                        if (isDeleteResults)
                        {
                            OrderDeleteResults(mParent, OrderId, connection);
                        }
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteOrder");
                return false;
            }
        }
        /// <summary>
        /// Deletes the sOrders row with this id. Returns true when at least one row was removed,
        /// false when none matched or an error was logged and shown.
        /// </summary>
        private static bool OrderDelete(Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = string.Format("delete from sOrders where id = {0}", Index);
                return command.ExecuteNonQuery()>0;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderDelete");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Removes everything tied to an order, one table at a time on the same command, then
        /// resets any production line still set to that order. The statements run separately with
        /// no transaction, so an error stops the rest and leaves earlier deletions in place.
        /// </summary>
        private static bool OrderDeleteResults(Views.MainWindow mParent, long Index, MySqlConnection sqConnection)
        {
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = string.Format("delete from sResults where Orderid = {0}", Index);
                command.ExecuteNonQuery();                
                command.CommandText = string.Format("delete from sReject where Orderid = {0}", Index);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("delete from DMatrix where Orderid = {0}", Index);
                command.ExecuteNonQuery();
                // Box codes are found through a subquery on sBoxes, so they must go before the
                // boxes. If sBoxes were cleared first, the subquery would match nothing and the
                // codes would remain.
                command.CommandText = string.Format("delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {0})", Index);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("delete from sBoxes where Orderid = {0}", Index);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("delete from sPallett where Orderid = {0}", Index);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("delete from sCripto where Orderid = {0}", Index);
                command.ExecuteNonQuery();
                // All lines are read so any still pointing at the deleted order can be cleared; a
                // null result is treated as an error.
                List<LineInfoClass> lines = ReadLineData(sqConnection, 0);
                if (lines == null)
                {
                    // Lands in the catch below, which logs it and shows the message.
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }
                foreach (LineInfoClass line in lines)
                {
                    // Only lines whose current order is this one are reset. Their box, pallet and
                    // weight counters are zeroed, and each line is written back with LineUpdate.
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
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Creates an order in two steps: insert a row holding only ORDERNUM and fetch its id, then
        /// let OrderUpdate write every other column. Returns the new id, 0 if no id came back, or
        /// -1 on failure.
        /// </summary>
        private static long OrderInsert(Views.MainWindow mParent, OrderClass sdata, MySqlConnection sqConnection, bool isUpdateUuids)
        {
            long orderid = 0;
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = string.Format("insert into sOrders (ORDERNUM)" +
                                                           " values ({0})", sdata.OrderNum);
                command.ExecuteNonQuery();
                orderid = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                // If the first step fails, an error box is shown and -1 is returned at once, so no
                // update is tried.
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления задания.", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.YesNo, Views.K_MessageBox.MessageBoxType.Error);
                Common.Logging.LogSqlCatch(ex, "OrderInsert");
                return -1;
            }
            try
            {
                if (orderid > 0)
                {
                    // The new id is written back into sdata, so the caller's object carries it and
                    // OrderUpdate targets the new row.
                    sdata.ID = orderid;
                    OrderUpdate(mParent, sdata, sqConnection, isUpdateUuids);
                }
                return orderid;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderInsert: update");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Follows OrderInsert's two-step pattern for products: insert a row with only ProdName,
        /// fetch its id, then let ProductionUpdate fill the rest. Returns the new id, 0 if no id
        /// came back, or -1 on failure.
        /// </summary>
        private static long ProductionInsert(Views.MainWindow mParent, ProductionClass sdata, MySqlConnection sqConnection, bool isUpdateUuid)
        {
            long orderid = 0;
            var command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                command.CommandText = "insert into sProduction (ProdName)" +
                                                           " values (@name)";
                command.Parameters.AddWithValue("@name", sdata.Name ?? "");
                command.ExecuteNonQuery();
                orderid = GetLastInsertId(sqConnection);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionInsert");
                // As in PrinterInsert, the error box appears only on the UI thread.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления товара.", "Ошибка БД", Views.K_MessageBox.MessageBoxButtons.YesNo, Views.K_MessageBox.MessageBoxType.Error , true);
                }
                return -1;
            }
            try
            {
                if (orderid > 0)
                {
                    sdata.ID = orderid;
                    // ID is set before the update so ProductionUpdate works on the row just
                    // inserted.
                    ProductionUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return orderid;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ProductionInsert: update");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Writes an order's fields to its sOrders row, one statement per column, covering only
        /// columns the table actually has, then stamps CreateDate. Returns 1 when all of this
        /// completes, -1 on failure.
        /// </summary>
        private static long OrderUpdate(Views.MainWindow mParent, OrderClass pc, MySqlConnection sqConnection, bool isUpdateUuids)
        {
            string strF = "";
            long id = pc.ID;
            bool prodUuidIsHaveToUpdate = false;
            bool uniqueIdIsHaveToUpdate = false;
            // There are three statement shapes. Numbers are inlined as {2}, text goes through the
            // @value parameter, and the date is written as a quoted year-month-day literal.
            string formatPattern = "update sOrders set {0} = {2} where id = {1}";
            string formatPatternTxt = "update sOrders set {0} = @value where id = {1}";
            // {3:00} and {4:00} pad month and day to two digits, so month 3 and day 5 become 03
            // and 05.
            string formatPatternDateTime = "update sOrders set {0} = '{2}-{3:00}-{4:00}' where id = {1}";
            string textValue = null;
            // Local helper that stores the text in the captured textValue and returns the
            // parameterised statement. The loop then sees a non-null textValue and adds @value.
            string TextUpdate(string name, object value)
            {
                textValue = Convert.ToString(value);
                return string.Format(formatPatternTxt, name, id);
            }
            List<string> fieldNames = new List<string>();
            MySqlCommand command = new MySqlCommand();
            try
            {
                command.Connection = sqConnection;
                // Column names come from information_schema, so a column absent from the table is
                // never updated, and a new column needs a case below before it is written.
                command.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sorders' ORDER BY ORDINAL_POSITION";
                using (var reader1 = command.ExecuteReader())
                {
                    while (reader1.Read())
                    {
                        fieldNames.Add((string)reader1.GetValue(0));
                    }
                }
                foreach (string fieldName in fieldNames)
                {
                    try
                    {
                        // Both are reset for each column so a statement or text value from the
                        // previous column cannot carry over.
                        strF = "";
                        textValue = null;
                        switch (fieldName.ToUpper())
                        {
                            case "ORDERNUM": strF = string.Format(formatPattern, fieldName, id, pc.OrderNum); break;
                            case "ISUSE": strF = string.Format(formatPattern, fieldName, id, pc.isUse); break;
                            case "ORDERNAME": strF = TextUpdate(fieldName, pc.OrderName); break;
                            case "PRODUCTION": strF = string.Format(formatPattern, fieldName, id, pc.ProductionId); break;
                            case "WEIGTHTOTAL": strF = string.Format(formatPattern, fieldName, id, pc.WeightTotal); break;
                            case "WEIGTHBOX": strF = string.Format(formatPattern, fieldName, id, pc.WeightBox); break;
                            case "ISPRINT": strF = string.Format(formatPattern, fieldName, id, pc.isPrint); break;
                            case "ISCLOSED": strF = string.Format(formatPattern, fieldName, id, pc.isClosed); break;
                            case "ISUSESCALE": strF = string.Format(formatPattern, fieldName, id, pc.isUseScale); break;
                            case "ISUSEPRINTERLOCAL": strF = string.Format(formatPattern, fieldName, id, pc.isUsePrinterLocal); break;
                            case "ISUSECAMERA": strF = string.Format(formatPattern, fieldName, id, pc.isUseCamera); break;
                            case "ITEMSINBOX": strF = string.Format(formatPattern, fieldName, id, pc.ItemsInBox); break;
                            case "BOXTOTAL": strF = string.Format(formatPattern, fieldName, id, pc.BoxTotal); break;
                            case "BOXINPALLETT": strF = string.Format(formatPattern, fieldName, id, pc.BoxInPalett); break;
                            case "LINEID": strF = string.Format(formatPattern, fieldName, id, pc.LineID); break;
                            case "LISTLINES": strF = TextUpdate(fieldName, pc.ListLines); break;
                            case "ORDERDATE":
                                strF = string.Format(formatPatternDateTime, fieldName, id,
                                                                            pc.OrderDateDT.Year,
                                                                            pc.OrderDateDT.Month,
                                                                            pc.OrderDateDT.Day);
                                break;
                            case "ISUSEORDERDATE": strF = string.Format(formatPattern, fieldName, id, pc.isUseOrderDate); break;
                            case "CUSTOMER": strF = TextUpdate(fieldName, pc.Customer); break;
                            case "SERIAL": strF = TextUpdate(fieldName, pc.Serial); break;
                            case "FIELD1": strF = TextUpdate(fieldName, pc.OrderField1); break;
                            case "FIELD2": strF = TextUpdate(fieldName, pc.OrderField2); break;
                            case "FIELD3": strF = TextUpdate(fieldName, pc.OrderField3); break;
                            case "FIELD4": strF = TextUpdate(fieldName, pc.OrderField4); break;
                            case "FIELD5": strF = TextUpdate(fieldName, pc.OrderField5); break;
                            case "FIELD6": strF = TextUpdate(fieldName, pc.OrderField6); break;
                            case "FIELD7": strF = TextUpdate(fieldName, pc.OrderField7); break;
                            case "FIELD8": strF = TextUpdate(fieldName, pc.OrderField8); break;
                            case "FIELD9": strF = TextUpdate(fieldName, pc.OrderField9); break;
                            case "FIELD10": strF = TextUpdate(fieldName, pc.OrderField10); break;
                            case "BATCH": strF = TextUpdate(fieldName, pc.Batch); break;
                            case "CUSTOMEAN13": strF = TextUpdate(fieldName, pc.CustomEAN13); break;
                            case "CUSTOMEAN128": strF = TextUpdate(fieldName, pc.CustomEAN128); break;
                            case "CUSTOMITF14": strF = TextUpdate(fieldName, pc.CustomITF14); break;
                            case "STORLIFE": strF = string.Format(formatPattern, fieldName, id, pc.StorLife); break;
                            // The UUID columns are not written inside the loop; these flags only
                            // record that the columns exist, for the final statement.
                            case "PRODUUID": prodUuidIsHaveToUpdate = true; break;
                            case "UNIQUEID": uniqueIdIsHaveToUpdate = true; break;
                        }
                        if (strF != "")
                        {
                            command.CommandText = strF;
                            // Parameters are cleared before each statement, so @value is added at
                            // most once and only for text columns.
                            command.Parameters.Clear();
                            if (textValue != null)
                            {
                                command.Parameters.AddWithValue("@value", textValue);
                            }
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing column is logged and skipped, and the remaining columns are
                        // still updated.
                        Common.Logging.LogSqlCatch(ex, "OrderUpdate, field = " + fieldName);
                    }
                }
                command.Parameters.Clear();
                // UUIDs are written only when the caller asks and the table has both PRODUUID and
                // UNIQUEID. Both branches set CreateDate to the server's now().
                if (isUpdateUuids && prodUuidIsHaveToUpdate & uniqueIdIsHaveToUpdate)
                {
                    strF = string.Format("update sOrders set CreateDate = now(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {0}", id);
                    command.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    command.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                }
                else
                {
                    strF = string.Format("update sOrders set CreateDate = now() where id = {0}", id);
                }
                command.CommandText = strF;
                command.ExecuteNonQuery();
                return 1;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "OrderUpdate");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            // Reached when reading the column list or the final statement fails.
            return -1;
        }
    }
}
