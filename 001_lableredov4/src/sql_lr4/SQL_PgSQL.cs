using Avalonia.Controls;
using lable_redo_v4.Views;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using static lable_redo_v4.Views.K_MessageBox;
using Avalonia.Threading;
using Npgsql;

namespace sql_lr4
{
    internal partial class SQL_PgSQL
    {

        private static List<lable_redo_v4.ProductionClass> ReadProduction(NpgsqlConnection sqConnection)
        {
            try
            {
                NpgsqlCommand cmd = new NpgsqlCommand($"SELECT * FROM sProduction  order by id", sqConnection);
                List<lable_redo_v4.ProductionClass> list = new List<lable_redo_v4.ProductionClass>();
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    int fieldcount = sqlReader.FieldCount;

                    while (sqlReader.Read())
                    {
                        lable_redo_v4.ProductionClass p = new lable_redo_v4.ProductionClass(0L);
                        string? strFieldType;
                        for (int i = 0; i < fieldcount; i++)
                        {
                            strFieldType = sqlReader.GetDataTypeName(i).ToUpper();
                            object o = sqlReader.GetValue(i);
                            string? strField = sqlReader.GetName(i).ToUpper();
                            try
                            {
                                // Columns are matched by upper-cased name, so column order does
                                // not matter and unknown columns are ignored.
                                switch (strField)
                                {
                                    case "ID": p.ID = GetValueLong(o, strFieldType); break;
                                    case "UNIQUEID": p.UniqueId = GetValueGuid(o, strFieldType); break;
                                    case "SHILDNUM": p.ShildID = GetValueLong(o, strFieldType); break;
                                    case "SHILDRESUMEID": p.ShildResumeID = GetValueLong(o, strFieldType); break;
                                    case "SHILDPALLETID": p.ShildPalletID = GetValueLong(o, strFieldType); break;
                                    case "SHILDBOTTOMID": p.ShildBottomID = GetValueLong(o, strFieldType); break;
                                    case "SHILDUUID": p.ShildUUID = GetValueGuid(o, strFieldType); break;
                                    case "SHILDRESUMEUUID": p.ShildResumeUUID = GetValueGuid(o, strFieldType); break;
                                    case "SHILDPALLETUUID": p.ShildPalletUUID = GetValueGuid(o, strFieldType); break;
                                    case "SHILDBOTTOMUUID": p.ShildBottomUUID = GetValueGuid(o, strFieldType); break;
                                    case "ISUSE": p.isUse = GetValueInt(o, strFieldType); break;
                                    // A NULL column arrives as DBNull and the string cast throws.
                                    // The per-field catch logs it and the property keeps the value
                                    // from the ProductionClass constructor.
                                    case "PRODNAME": p.Name = (string)o; break;
                                    case "COMPOUND": p.Compound = (string)o; break;
                                    case "COMMENT": p.Comment = (string)o; break;
                                    case "PRICE": p.Price = GetValueInt(o, strFieldType); break;
                                    case "TARE": p.Tare = GetValueInt(o, strFieldType); break;
                                    case "SHRINK": p.Shrink = GetValueInt(o, strFieldType); break;
                                    case "BOXTARE": p.BoxTare = GetValueInt(o, strFieldType); break;
                                    case "PLU": p.PLU = GetValueInt(o, strFieldType); break;
                                    case "DAYSOFOUT": p.StorLife = GetValueInt(o, strFieldType); break;
                                    case "PREF": p.Prefix = GetValueInt(o, strFieldType); break;
                                    case "GTIN": p.GTIN = (string)o; break;
                                    case "GTIN_2": p.GTIN_2 = (string)o; break;
                                    case "NAMEFORSHILD": p.NameForShild = (string)o; break;
                                    case "SERTDATE": p.SertDate = (string)o; break;
                                    case "SERTNAME": p.SerName = (string)o; break;
                                    case "SERTNUM": p.SertNum = (string)o; break;
                                    case "TNVD": p.Tnvd = (string)o; break;
                                    case "VSD": p.VSD = (string)o; break;
                                    case "CODE1C": p.Code1C = (string)o; break;
                                    case "ISUSEQS": p.isUseQS = GetValueInt(o, strFieldType); break;
                                    case "ISUSEUUID": p.isUseUuid = GetValueInt(o, strFieldType); break;
                                    case "WINMAX": p.WinMax = GetValueInt(o, strFieldType); break;
                                    case "WINMIN": p.WinMin = GetValueInt(o, strFieldType); break;
                                    case "FIXWEIGHT": p.FixWeight = GetValueInt(o, strFieldType); break;
                                    case "FIXBOXWEIGHT": p.FixBoxWeight = GetValueInt(o, strFieldType); break;
                                    case "FIELD1": p.Field1 = (string)o; break;
                                    case "FIELD2": p.Field2 = (string)o; break;
                                    case "FIELD3": p.Field3 = (string)o; break;
                                    case "FIELD4": p.Field4 = (string)o; break;
                                    case "FIELD5": p.Field5 = (string)o; break;
                                    case "FIELD6": p.Field6 = (string)o; break;
                                    case "FIELD7": p.Field7 = (string)o; break;
                                    case "FIELD8": p.Field8 = (string)o; break;
                                    case "FIELD9": p.Field9 = (string)o; break;
                                    case "FIELD10": p.Field10 = (string)o; break;
                                    case "FIELD11": p.Field11 = (string)o; break;
                                    case "FIELD12": p.Field12 = (string)o; break;
                                    case "FIELD13": p.Field13 = (string)o; break;
                                    case "FIELD14": p.Field14 = (string)o; break;
                                    case "FIELD15": p.Field15 = (string)o; break;
                                    case "LINEID": p.LineId = GetValueInt(o, strFieldType); break;
                                    case "ISSTATICMEASURE": p.isStaticWeigth = GetValueInt(o, strFieldType); break;
                                    case "INN": p.INN = (string)o; break;
                                    case "GSP": p.GSP = (string)o; break;
                                    case "ISNOTCHECKBARCODE": p.isNotCheckBarCode = GetValueInt(o, strFieldType); break;
                                    case "CAMERAPOSITION": p.ParametrGroup = GetValueInt(o, strFieldType); break;
                                }

                            }
                            catch (Exception e) { Common.Logging.LogSqlCatch(e, "ReadProduction, field = " + strField); }
                        }
                        // Each row is added even if some of its fields failed to convert.
                        list.Add(p);
                    }
                }
                return list;
            }
            catch (Exception e) { Common.Logging.LogSqlCatch(e, "ReadProduction"); }
            // Any failure outside the per-field handling, including in the query itself, gives
            // null and not an empty list.
            return null;
        }

        private static int ProductionDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {
                cmd.Connection = sqConnection;
                cmd.CommandText = $"delete from sProduction where id = {Index}";
                // Gives the number of deleted rows, 0 when the id does not exist. -1 means the
                // error was logged and shown to the user.
                return cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ProductionDelete");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        //Удаление заказа
        public Boolean DeleteOrder(MainWindow mParent, long OrderId, bool isDeleteResults)
        {
            try
            {
                lable_redo_v4.DataBaseClass db = new lable_redo_v4.DataBaseClass();


                string? connectionString = ConnectionString?.GetConnectionString();
                if (connectionString == null)
                {
                    throw new InvalidOperationException("Connection string is not configured");
                }

                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connectionString))
                {
                    // Waits at most CONNECTION_TIMEOUT for the open. The state check below treats
                    // a connection still opening after that as a failure.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteOrder");
                        return false;
                    }
                    // An order id of zero or less touches nothing and reports false. Any positive
                    // id reports true whatever the deletes below returned.
                    if (OrderId > 0)
                    {
                        // The result of deleting the order row is not checked, so the results are
                        // removed even when no sOrders row matched.
                        OrderDelete(mParent, OrderId, sqConnection);
                        if (isDeleteResults)
                        {
                            OrderDeleteResults(mParent, OrderId, sqConnection);
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "DeleteOrder");
                return false;
            }
        }


        //Удалить запись из таблицы заказов
        private static Boolean OrderDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {
                cmd.Connection = sqConnection;
                cmd.CommandText = $"delete from sOrders where id = {Index}";
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "OrderDelete");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes everything produced for the order (results, rejects, codes, boxes, pallets,
        /// sCripto rows) and resets the lines that were running it.
        /// </summary>
        private static Boolean OrderDeleteResults(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {

                cmd.Connection = sqConnection;
                // Each delete runs on its own. An exception in any step skips the remaining steps
                // and the lines reset, and the deletes already done stay done.
                cmd.CommandText = $"delete from sResults where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sReject where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from DMatrix where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                // Box codes are found through the sBoxes rows of the order, so this must run
                // before sBoxes is cleared; with the boxes gone first, the subquery would match
                // nothing and the codes would stay.
                cmd.CommandText = $"delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {Index})";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sBoxes where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sPallett where Orderid = {Index}";
                cmd.ExecuteNonQuery();

                cmd.CommandText = $"delete from sCripto where Orderid = {Index}";
                cmd.ExecuteNonQuery();

                // Lines whose current order is being removed are reset below. A null list stops
                // the method here, after all of the deletes above have already run.
                List<lable_redo_v4.LineInfoClass>? locLines = ReadLineData(sqConnection, 0);
                if (locLines == null)
                {
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }
                foreach (lable_redo_v4.LineInfoClass line in locLines)
                {
                    // The line's box, pallet and weight counters belong to the deleted order. They
                    // are zeroed together with the order id, so the line does not go on counting
                    // against removed boxes and pallets.
                    if (line.CurrentOrderId == Index)
                    {
                        line.CurrentOrderId = 0;
                        line.CurrentBoxCnt = 0; line.CurrentBoxId = 0;
                        line.CurrentPallettId = 0; line.CurrentPallettCnt = 0;
                        line.CurrentWeight = 0;
                        LineUpdate(mParent, line, sqConnection);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "OrderDeleteResults");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }

            return false;
        }


        //создаем данные в таблице заказов (INSERT)
        private static long OrderInsert(MainWindow mParent, lable_redo_v4.OrderClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuids)
        {
            long iret = 0;
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {
                cmd.Connection = sqConnection;
                // Only the order number is inserted. Every other column is filled by OrderUpdate
                // using the new id.
                cmd.CommandText = $"insert into sOrders (ORDERNUM) values ({sdata.OrderNum})  RETURNING id ";
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        string? strFieldType = sqlReader.GetDataTypeName(0).ToUpper();
                        iret = GetValueLong(sqlReader.GetValue(0), strFieldType);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления задания.", "Ошибка БД",
                                MessageBoxButtons.YesNo, MessageBoxType.Error);
                Common.Logging.LogSqlCatch(e, "OrderInsert");
                return -1;
            }
            try
            {
                // If the insert returned no row, iret stays 0 and that is returned without running
                // the update.
                if (iret > 0)
                {
                    sdata.ID = iret;
                    OrderUpdate(mParent, sdata, sqConnection, isUpdateUuids);
                }
                return iret;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "OrderInsert: update");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }


        /// <summary>
        /// Inserts a row holding only the name, then writes every other field through
        /// ProductionUpdate. Returns the new id, 0 if no id came back, or -1 on a handled failure.
        /// </summary>
        private static long ProductionInsert(MainWindow mParent, lable_redo_v4.ProductionClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            long iret = 0;
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {
                cmd.Connection = sqConnection;
                cmd.CommandText = $"insert into sProduction (ProdName) values (@name)  RETURNING id";
                // A null name is sent as an empty string so the insert has a value for ProdName.
                cmd.Parameters.AddWithValue("@name", sdata.Name ?? "");
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        string? strFieldType = sqlReader.GetDataTypeName(0).ToUpper();
                        iret = GetValueLong(sqlReader.GetValue(0), strFieldType);
                    }
                }
            }
            catch (Exception e)
            {
                // With failFast the caller gets the exception and no log entry or message box is
                // made here.
                if (failFast)
                {
                    throw;
                }

                Common.Logging.LogSqlCatch(e, "ProductionInsert");

                // The error box is shown only on the UI thread. A background caller gets just the
                // log entry and -1.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления товара.", "Ошибка БД",
                        MessageBoxButtons.YesNo, MessageBoxType.Error, true);
                }
                return -1;
            }
            try
            {
                if (iret > 0)
                {
                    sdata.ID = iret;
                    long rc = ProductionUpdate(mParent, sdata, sqConnection, isUpdateUuid, failFast);
                    // A zero or negative result from the update turns into an exception only with
                    // failFast. Otherwise the new id is returned even though the other columns
                    // were not written.
                    if (rc <= 0 && failFast)
                    {
                        throw new InvalidOperationException("Не удалось обновить параметры продукта.");
                    }
                }

                return iret;
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "ProductionInsert: update");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }


        /// <summary>
        /// Convert.ToString turns null into an empty string, so a missing text value is stored as
        /// '' and not as SQL NULL.
        /// </summary>
        private static string ToSqlText(object? value)
        {
            return Convert.ToString(value) ?? "";
        }

        private static long OrderUpdate(MainWindow mParent, lable_redo_v4.OrderClass pc, NpgsqlConnection sqConnection, bool isUpdateUuids)
        {
            string Command = "";
            string? textValue = null;
            long id = pc.ID;
            Boolean isUpdateProd = false;
            Boolean isUpdateUnique = false;

            // {0} is the column, {1} the order id and {2} the value embedded in the text. Text
            // columns go through cStrN and the @text parameter.
            string cStr = "update sOrders set {0} = {2} where id = {1}";
            string cStrN = "update sOrders set {0} = @text where id = {1}";
            // The date goes in as text with zero-padded month and day, so month 3 and day 5 become
            // 03 and 05.
            string cStrDate = "update sOrders set {0} = '{2}-{3:00}-{4:00}' where id = {1}";

            List<string> fl = new List<string>();
            NpgsqlCommand cmd = new NpgsqlCommand();

            try
            {
                //структура таблицы
                cmd.Connection = sqConnection;
                // The update is driven by the live column list, so only columns that exist in this
                // database get written. PostgreSQL folds unquoted table names to lower case, hence
                // 'sorders'.
                cmd.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sorders' ORDER BY ORDINAL_POSITION";
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        fl.Add((string)sqlReader.GetValue(0));
                    }
                }


                // One UPDATE per column. A column that is not in the switch is left untouched, and
                // a failure on one column is logged and the loop goes on with the next.
                foreach (string s in fl)
                {
                    try
                    {
                        // Reset per column so a command or text value from the previous column is
                        // never run again.
                        Command = "";
                        textValue = null;
                        switch (s.ToUpper())
                        {
                            case "ORDERNUM": Command = string.Format(cStr, s, id, pc.OrderNum); break;
                            case "ORDERGTIN": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderGTIN); break;
                            case "ISUSE": Command = string.Format(cStr, s, id, pc.isUse); break;
                            case "ORDERNAME": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderName); break;
                            case "PRODUCTION": Command = string.Format(cStr, s, id, pc.ProductionId); break;
                            case "SHILDID": Command = string.Format(cStr, s, id, pc.ShildId); break;
                            case "SHILDRESUMEID": Command = string.Format(cStr, s, id, pc.ShildResumeId); break;
                            case "SHILDPALLETTID": Command = string.Format(cStr, s, id, pc.ShildPallettId); break;
                            case "WEIGTHTOTAL": Command = string.Format(cStr, s, id, pc.WeightTotal); break;
                            case "WEIGTHBOX": Command = string.Format(cStr, s, id, pc.WeightBox); break;
                            case "WEIGHTBOXMAX": Command = string.Format(cStr, s, id, pc.WeightBoxMax); break;
                            case "ISPRINT": Command = string.Format(cStr, s, id, pc.isPrint); break;
                            case "ISCLOSED": Command = string.Format(cStr, s, id, pc.isClosed); break;
                            case "ISUSESCALE": Command = string.Format(cStr, s, id, pc.isUseScale); break;
                            case "ISUSEPRINTERLOCAL": Command = string.Format(cStr, s, id, pc.isUsePrinterLocal); break;
                            case "ISUSECAMERA": Command = string.Format(cStr, s, id, pc.isUseCamera); break;
                            case "ITEMSINBOX": Command = string.Format(cStr, s, id, pc.ItemsInBox); break;
                            case "BOXTOTAL": Command = string.Format(cStr, s, id, pc.BoxTotal); break;
                            case "BOXINPALLETT": Command = string.Format(cStr, s, id, pc.BoxInPalett); break;
                            case "LINEID": Command = string.Format(cStr, s, id, pc.LineID); break;
                            case "LISTLINES": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.ListLines); break;
                            case "ORDERDATE": Command = string.Format(cStrDate, s, id, pc.OrderDateDT.Year, pc.OrderDateDT.Month, pc.OrderDateDT.Day); break;
                            case "ISUSEORDERDATE": Command = string.Format(cStr, s, id, pc.isUseOrderDate); break;
                            case "CUSTOMER": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.Customer); break;
                            case "SERIAL": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.Serial); break;
                            case "FIELD1": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField1); break;
                            case "FIELD2": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField2); break;
                            case "FIELD3": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField3); break;
                            case "FIELD4": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField4); break;
                            case "FIELD5": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField5); break;
                            case "FIELD6": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField6); break;
                            case "FIELD7": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField7); break;
                            case "FIELD8": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField8); break;
                            case "FIELD9": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField9); break;
                            case "FIELD10": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.OrderField10); break;
                            case "BATCH": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.Batch); break;
                            case "CUSTOMEAN13": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.CustomEAN13); break;
                            case "CUSTOMEAN128": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.CustomEAN128); break;
                            case "CUSTOMITF14": Command = string.Format(cStrN, s, id); textValue = ToSqlText(pc.CustomITF14); break;
                            case "STORLIFE": Command = string.Format(cStr, s, id, pc.StorLife); break;
                            // PRODUUID and UNIQUEID only record that the columns exist. They are
                            // written together in the final statement below.
                            case "PRODUUID": isUpdateProd = true; break;    //работаем через параметры
                            case "UNIQUEID": isUpdateUnique = true; break;  //работаем через параметры
                            default: break;
                        }

                        if (Command != "")
                        {
                            // Clearing the parameters each time keeps the @text value of an
                            // earlier text column off the command for a numeric column.
                            cmd.Parameters.Clear();
                            if (textValue != null)
                            {
                                cmd.Parameters.AddWithValue("@text", textValue);
                            }
                            cmd.CommandText = Command;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        Common.Logging.LogSqlCatch(e, "OrderUpdate, field = " + s);
                    }
                }

                cmd.Parameters.Clear();
                // The UUIDs are written only when the caller asks for it and both columns exist.
                // CreateDate is set to now() on every call, so a plain update also refreshes it.
                if (isUpdateUuids && isUpdateProd && isUpdateUnique)
                {
                    Command = $"update sOrders set CreateDate = now(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {id}";
                    //добавляем параметры
                    cmd.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    cmd.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                }
                else
                {
                    // Without the UUID columns only the creation time is refreshed.
                    Command = $"update sOrders set CreateDate = now() where id = {id}";
                }

                cmd.CommandText = Command;
                cmd.ExecuteNonQuery();
                // Returns 1 even when single columns failed inside the loop, because those
                // failures are only logged.
                return 1;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "OrderUpdate");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

    }
}
