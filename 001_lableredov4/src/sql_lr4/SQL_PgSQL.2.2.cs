/*
 * Reads and writes orders, products, label templates (shilds) and fonts in PostgreSQL, using a
 * connection the caller supplies and never opens or closes here. Each insert method adds a row
 * holding only one key column with RETURNING id, stores that id on the object, and then calls the
 * matching update method to write every other column. The update methods read the table's column
 * names from information_schema and send one UPDATE per column they recognise, so a column the
 * schema lacks is never touched and a column the code does not know is left alone. The read
 * methods go the other way: they map each result column by its upper-cased name through the
 * GetValueLong, GetValueInt and GetValueGuid helpers. Failures are logged with LogSqlCatch and, in
 * most paths, also shown to the user through MessageBoxShow on mParent.
 */
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.TSPL2;
using lable_redo_v4.Views;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using static System.AppContext;
using static Common.Common_Class;
using static Common.Logging;
using static Common.Main_class;
using static lable_redo_v4.OrderClass;
using static lable_redo_v4.Printer_class;
using static lable_redo_v4.StaticClass;

namespace sql_lr4
{
    internal partial class SQL_PgSQL
    {
        #region САПРОСЫ к БД ======================================================================================================
        /// <summary>
        /// Deletes every row linked to order Index from the results, reject, DMatrix, box code,
        /// box, pallet and sCripto tables, then clears the current-job fields of any line still
        /// pointing at that order. The statements run one at a time on the given connection and no
        /// transaction is opened here, so if a later delete fails, the deletes that already
        /// finished stay in place. Any exception is logged and shown, and the line updates are
        /// skipped.
        /// </summary>
        private static bool OrderDeleteResults(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            // A single command object is reused for every statement; only CommandText changes
            // between calls, and no parameters are bound because Index is formatted into the text.
            NpgsqlCommand sc = new NpgsqlCommand();

            try
            {
                sc.Connection = sqConnection;

                sc.CommandText = string.Format("delete from sResults where Orderid = {0}", Index);
                sc.ExecuteNonQuery();
                sc.CommandText = string.Format("delete from sReject where Orderid = {0}", Index);
                sc.ExecuteNonQuery();
                sc.CommandText = string.Format("delete from DMatrix where Orderid = {0}", Index);
                sc.ExecuteNonQuery();
                // This has to run before sBoxes is cleared, because its subquery finds the box ids
                // through sBoxes.OrderId; if the boxes were deleted first, the subquery would
                // return nothing and their codes would stay behind.
                sc.CommandText = string.Format("delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {0})", Index);
                sc.ExecuteNonQuery();
                sc.CommandText = string.Format("delete from sBoxes where Orderid = {0}", Index);
                sc.ExecuteNonQuery();
                sc.CommandText = string.Format("delete from sPallett where Orderid = {0}", Index);
                sc.ExecuteNonQuery();
                sc.CommandText = string.Format("delete from sCripto where Orderid = {0}", Index);
                sc.ExecuteNonQuery();

                // Loads the line records so that lines still running the deleted order can be
                // reset. A null list is turned into an exception so that it goes through the same
                // log-and-show path as a failed delete.
                List<LineInfoClass> indata = ReadLineData(sqConnection, 0);

                if (indata == null)
                {
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }

                foreach (LineInfoClass lineInfo in indata)
                {
                    // Only lines whose current order is the one being deleted are changed. Their
                    // counters and ids for the current box, pallet and weight are set to zero so
                    // that they no longer point at boxes and pallets that were just removed, and
                    // each change is saved at once with LineUpdate.
                    if (lineInfo.CurrentOrderId == Index)//если задание из удаляемого заказа
                    {
                        lineInfo.CurrentOrderId = 0;
                        lineInfo.CurrentBoxCnt = 0;
                        lineInfo.CurrentBoxId = 0;
                        lineInfo.CurrentPallettId = 0;
                        lineInfo.CurrentPallettCnt = 0;
                        lineInfo.CurrentWeight = 0;

                        LineUpdate(mParent, lineInfo, sqConnection);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "OrderDeleteResults");
                MessageBoxShow(mParent, ex.Message);
            }
            // Both the success path and the catch path end here with the same return value, so the
            // result does not say whether the deletes succeeded.
            return false;
        }

        /// <summary>
        /// Creates an order in two steps: it inserts a row with only ORDERNUM set and reads the new
        /// id back, then OrderUpdate writes every other column from sdata. It returns -1 if the
        /// insert throws, and 0 if the insert returns no row, because the update is skipped in that
        /// case. Otherwise it returns the new id. OrderNum goes straight into the SQL text, so for
        /// OrderNum = 125 the statement is "insert into sOrders (ORDERNUM) values (125) RETURNING
        /// id".
        /// </summary>
        private static long OrderInsert(MainWindow mParent, OrderClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuids)
        {
            long result = 0;
            NpgsqlCommand sq = new NpgsqlCommand();

            //заносим запись в таблицу
            try
            {
                sq.Connection = sqConnection;
                sq.CommandText = String.Format("insert into sOrders (ORDERNUM) values ({0})  RETURNING id ", sdata.OrderNum);
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    if (rdr.Read())//первый возвращенный объект    
                    {
                        // The column's type name is upper-cased and passed with the raw value, so
                        // GetValueLong can convert according to the database type of the returned
                        // id.
                        String valtype = rdr.GetDataTypeName(0).ToUpper();
                        result = GetValueLong(rdr.GetValue(0), valtype);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxShow(mParent, "Ошибка добавления задания.", "Ошибка БД",
                    K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error);

                LogSqlCatch(ex, "OrderInsert");
                // If the insert fails, the method returns before the update step, so no
                // half-filled update is tried for a row that does not exist.
                return -1;
            }
            try
            {
                // The id is stored on sdata before OrderUpdate is called, because OrderUpdate
                // takes its WHERE id from pc.ID. OrderUpdate's own result is not checked here: it
                // logs its own errors, so the new id is still returned even if some columns failed
                // to save.
                if (result > 0)
                {
                    sdata.ID = result;
                    OrderUpdate(mParent, sdata, sqConnection, isUpdateUuids);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "OrderInsert: update");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;

        }

        /// <summary>
        /// * Добавляем товар в базу
        /// </summary>
        /// <param name="mParent">родитель</param>
        /// <param name="sdata">Данные по новому товару</param>
        /// <param name="sqConnection">Соединение с БД</param>
        /// <returns>"-1" - если ошибка. Иначе - id вставленной записи</returns>
        private static long ProductionInsert(MainWindow mParent, ProductionClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid)
        {
            // Creates a product the same way OrderInsert creates an order: it inserts only
            // ProdName with RETURNING id, stores the id in sdata.ID, then ProductionUpdate writes
            // the other columns. It returns -1 if the insert throws and 0 if no id comes back.
            // Otherwise it returns the id.
            long result = 0;
            NpgsqlCommand sq = new NpgsqlCommand();

            //заносим запись в таблицу
            try
            {
                sq.Connection = sqConnection;
                sq.CommandText = "insert into sProduction (ProdName) values (@name)  RETURNING id";
                // The name is bound as a parameter rather than formatted into the text. Passing it
                // through String.Format("{0}") turns a null Name into an empty string.
                sq.Parameters.AddWithValue("@name", String.Format("{0}", sdata.Name));
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    if (rdr.Read())//первый возвращенный объект    
                    {
                        String valtype = rdr.GetDataTypeName(0).ToUpper();
                        result = GetValueLong(rdr.GetValue(0), valtype);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ProductionInsert");

                // The error dialog is shown only when the code is already on the Avalonia UI
                // thread. A call from a background thread only logs the error and returns -1.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    MessageBoxShow(mParent, "Ошибка добавления товара.", "Ошибка БД",
                        K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error, true);
                }

                return -1;
            }
            try
            {
                // The update runs only for a positive id. The result stays 0 when the reader
                // returned no row, and then the 0 is returned without an update.
                if (result > 0)
                {
                    sdata.ID = result;
                    ProductionUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ProductionInsert: update");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;

        }

        private static long OrderUpdate(MainWindow mParent, OrderClass pc, NpgsqlConnection sqConnection, bool isUpdateUuids)
        {
            String sUpd = "";
            long id = pc.ID;
            bool isProdUUid = false;
            bool isUniqueId = false;

            // Placeholders: {0} is the column name, {1} is the row id, and {2} is the value as
            // text. In sqlStrDate, {3:00} and {4:00} pad the month and day to two digits, so month
            // 3 and day 5 become 03 and 05.
            String sqlStrInt = "update sOrders set {0} = {2} where id = {1}";
            String sqlStr = "update sOrders set {0} = @val where id = {1}";
            String sqlStrDate = "update sOrders set {0} = '{2}-{3:00}-{4:00}' where id = {1}";

            List<String> sfield = new List<string>();
            NpgsqlCommand sq = new NpgsqlCommand();

            // Binds the value as @val with type Unknown and returns the UPDATE text for the
            // column. With type Unknown, PostgreSQL works out the value's type from the target
            // column, so the same helper serves text and other columns. String.Format turns a null
            // value into an empty string. Every call adds a parameter with the same name, so the
            // caller must clear Parameters before each use.
            String StrParam(String name, object value)
            {
                sq.Parameters.Add(new NpgsqlParameter("@val", NpgsqlDbType.Unknown) { Value = String.Format("{0}", value) });
                return String.Format(sqlStr, name, id);
            }

            try
            {
                sq.Connection = sqConnection;

                //получаем перечень полей
                sq.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sorders' ORDER BY ORDINAL_POSITION";
                // Column names come from information_schema for the table 'sorders'. The name is
                // lowercase because PostgreSQL stores unquoted identifiers in lowercase. Only the
                // columns listed here are updated in the loop below.
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        sfield.Add((String)rdr.GetValue(0));
                    }
                }

                // Each column is matched by its upper-cased name. A column that matches no case
                // leaves sUpd empty and runs no statement, and that includes the id column.
                foreach (String field in sfield)
                {
                    // Each column has its own try, so a bad value or a type mismatch in one column
                    // is logged, no dialog is shown, and the other columns are still written.
                    try
                    {
                        sUpd = "";
                        // The parameter list is cleared before every column because StrParam adds
                        // a new @val each time. Without the clear, a later statement would carry a
                        // duplicate or stale @val.
                        sq.Parameters.Clear();
                        switch (field.ToUpper())
                        {
                            case "ORDERNUM":
                                sUpd = String.Format(sqlStrInt, field, id, pc.OrderNum);
                                break;
                            case "ISUSE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUse);
                                break;
                            case "ORDERNAME":
                                sUpd = StrParam(field, pc.OrderName);
                                break;
                            case "PRODUCTION":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ProductionId);
                                break;
                            case "WEIGTHTOTAL":
                                sUpd = String.Format(sqlStrInt, field, id, pc.WeightTotal);
                                break;
                            case "WEIGTHBOX":
                                sUpd = String.Format(sqlStrInt, field, id, pc.WeightBox);
                                break;
                            case "ISPRINT":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isPrint);
                                break;
                            case "ISCLOSED":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isClosed);
                                break;
                            case "ISUSESCALE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUseScale);
                                break;
                            case "ISUSEPRINTERLOCAL":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUsePrinterLocal);
                                break;
                            case "ISUSECAMERA":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUseCamera);
                                break;

                            case "ITEMSINBOX":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ItemsInBox);
                                break;
                            case "BOXTOTAL":
                                sUpd = String.Format(sqlStrInt, field, id, pc.BoxTotal);
                                break;
                            case "BOXINPALLETT":
                                sUpd = String.Format(sqlStrInt, field, id, pc.BoxInPalett);
                                break;
                            case "LINEID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.LineID);
                                break;

                            case "LISTLINES":
                                sUpd = StrParam(field, pc.ListLines);
                                break;
                            case "ORDERDATE":
                                // The date is built from the parts of OrderDateDT, so any time of
                                // day is dropped and only the date is stored.
                                sUpd = String.Format(sqlStrDate, field, id, pc.OrderDateDT.Year, pc.OrderDateDT.Month, pc.OrderDateDT.Day);
                                break;
                            case "ISUSEORDERDATE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUseOrderDate);
                                break;
                            case "CUSTOMER":
                                sUpd = StrParam(field, pc.Customer);
                                break;
                            case "SERIAL":
                                sUpd = StrParam(field, pc.Serial);
                                break;

                            case "FIELD1":
                                sUpd = StrParam(field, pc.OrderField1);
                                break;
                            case "FIELD2":
                                sUpd = StrParam(field, pc.OrderField2);
                                break;
                            case "FIELD3":
                                sUpd = StrParam(field, pc.OrderField3);
                                break;
                            case "FIELD4":
                                sUpd = StrParam(field, pc.OrderField4);
                                break;
                            case "FIELD5":
                                sUpd = StrParam(field, pc.OrderField5);
                                break;
                            case "FIELD6":
                                sUpd = StrParam(field, pc.OrderField6);
                                break;
                            case "FIELD7":
                                sUpd = StrParam(field, pc.OrderField7);
                                break;
                            case "FIELD8":
                                sUpd = StrParam(field, pc.OrderField8);
                                break;
                            case "FIELD9":
                                sUpd = StrParam(field, pc.OrderField9);
                                break;
                            case "FIELD10":
                                sUpd = StrParam(field, pc.OrderField10);
                                break;

                            case "BATCH":
                                sUpd = StrParam(field, pc.Batch);
                                break;

                            case "CUSTOMEAN13":
                                sUpd = StrParam(field, pc.CustomEAN13);
                                break;
                            case "CUSTOMEAN128":
                                sUpd = StrParam(field, pc.CustomEAN128);
                                break;
                            case "CUSTOMITF14":
                                sUpd = StrParam(field, pc.CustomITF14);
                                break;

                            case "STORLIFE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.StorLife);
                                break;

                            // These two columns are not written in the loop. The loop only records
                            // that they exist in this schema, and the values are written together
                            // after the loop, if the caller asks for it.
                            case "PRODUUID":
                                isProdUUid = true;
                                break;
                            case "UNIQUEID":
                                isUniqueId = true;
                                break;
                        }
                        if (sUpd != "")
                        {
                            sq.CommandText = sUpd;
                            sq.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSqlCatch(ex, "OrderUpdate, field = " + field);
                    }

                }

                // The parameters are cleared so that a leftover @val from the last string column
                // is not sent with the final statement.
                sq.Parameters.Clear();
                // Because & is used, all three flags are always evaluated, and the UUIDs are
                // written only when the caller asked for it and both PRODUUID and UNIQUEID exist
                // in the table. In every case, each call sets CreateDate to the current server
                // time.
                if (isUpdateUuids & isProdUUid & isUniqueId)
                {
                    sUpd = string.Format("update sOrders set CreateDate = now(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {0}", id);
                    sq.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    sq.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                }
                else
                {
                    sUpd = string.Format("update sOrders set CreateDate = now() where id = {0}", id);
                }

                sq.CommandText = sUpd;
                sq.ExecuteNonQuery();

                return 1;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "OrderUpdate");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Writes the sProduction row pc.ID column by column, using the same schema-driven loop as
        /// OrderUpdate. Some column names differ from the property names: DAYSOFOUT gets StorLife,
        /// PREF gets Prefix, SHILDNUM gets ShildID, ISSTATICMEASURE gets isStaticWeigth and
        /// CAMERAPOSITION gets ParametrGroup. Unlike OrderUpdate, a failure on one column also
        /// shows a dialog, so several failing columns produce several dialogs. It returns 1 after
        /// the loop and the optional UUID statement, and -1 if the column query or the UUID
        /// statement throws.
        /// </summary>
        private static int ProductionUpdate(MainWindow mParent, ProductionClass pc, NpgsqlConnection sqConnection, bool isUpdateUUID)
        {
            long id = pc.ID;
            string sUpd = "";
            string sqlStrInt = "update sProduction set {0} = {2} where id = {1}";
            string sqlStr = "update sProduction set {0} = @val where id = {1}";
            List<string> sfield = new List<string>();
            NpgsqlCommand sq = new NpgsqlCommand();

            // Works the same as the helper in OrderUpdate: it adds @val as an Unknown-typed
            // string, turns null into an empty string, and relies on the Parameters.Clear call
            // before each column.
            string StrParam(string name, object value)
            {
                sq.Parameters.Add(new NpgsqlParameter("@val", NpgsqlDbType.Unknown) { Value = String.Format("{0}", value) });
                return String.Format(sqlStr, name, id);
            }

            try
            {
                sq.Connection = sqConnection;

                //получаем перечень полей
                sq.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sproduction' ORDER BY ORDINAL_POSITION";
                // Reads the column names of 'sproduction', in lowercase as PostgreSQL stores them,
                // in ordinal order. This list decides which of the cases below can run.
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        sfield.Add((String)rdr.GetValue(0));
                    }
                }

                foreach (string field in sfield)
                {
                    try
                    {
                        sUpd = "";
                        // Parameters are cleared before each column because StrParam always adds a
                        // parameter named @val.
                        sq.Parameters.Clear();
                        switch (field.ToUpper())
                        {
                            case "SHILDNUM":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ShildID);
                                break;
                            case "ISUSE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUse);
                                break;
                            case "PRODNAME":
                                sUpd = StrParam(field, pc.Name);
                                break;
                            case "COMPOUND":
                                sUpd = StrParam(field, pc.Compound);
                                break;
                            case "COMMENT":
                                sUpd = StrParam(field, pc.Comment);
                                break;
                            case "PRICE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.Price);
                                break;
                            case "TARE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.Tare);
                                break;
                            case "BOXTARE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.BoxTare);
                                break;

                            case "PLU":
                                sUpd = String.Format(sqlStrInt, field, id, pc.PLU);
                                break;
                            case "DAYSOFOUT":
                                sUpd = String.Format(sqlStrInt, field, id, pc.StorLife);
                                break;
                            case "PREF":
                                sUpd = String.Format(sqlStrInt, field, id, pc.Prefix);
                                break;
                            case "GTIN":
                                sUpd = StrParam(field, pc.GTIN);
                                break;
                            case "GTIN_2":
                                sUpd = StrParam(field, pc.GTIN_2);
                                break;
                            case "NAMEFORSHILD":
                                sUpd = StrParam(field, pc.NameForShild);
                                break;
                            case "SERTDATE":
                                sUpd = StrParam(field, pc.SertDate);
                                break;
                            case "SERTNAME":
                                sUpd = StrParam(field, pc.SerName);
                                break;
                            case "SERTNUM":
                                sUpd = StrParam(field, pc.SertNum);
                                break;
                            case "TNVD":
                                sUpd = StrParam(field, pc.Tnvd);
                                break;

                            case "VSD":
                                sUpd = StrParam(field, pc.VSD);
                                break;
                            case "CODE1C":
                                sUpd = StrParam(field, pc.Code1C);
                                break;

                            case "ISUSEQS":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUseQS);
                                break;
                            case "ISUSEUUID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUseUuid);
                                break;
                            case "SHILDRESUMEID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ShildResumeID);
                                break;
                            case "SHILDPALLETID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ShildPalletID);
                                break;
                            case "WINMAX":
                                sUpd = String.Format(sqlStrInt, field, id, pc.WinMax);
                                break;
                            case "WINMIN":
                                sUpd = String.Format(sqlStrInt, field, id, pc.WinMin);
                                break;
                            case "FIXWEIGHT":
                                sUpd = String.Format(sqlStrInt, field, id, pc.FixWeight);
                                break;
                            case "FIXBOXWEIGHT":
                                sUpd = String.Format(sqlStrInt, field, id, pc.FixBoxWeight);
                                break;

                            case "FIELD1":
                                sUpd = StrParam(field, pc.Field1);
                                break;
                            case "FIELD2":
                                sUpd = StrParam(field, pc.Field2);
                                break;
                            case "FIELD3":
                                sUpd = StrParam(field, pc.Field3);
                                break;
                            case "FIELD4":
                                sUpd = StrParam(field, pc.Field4);
                                break;
                            case "FIELD5":
                                sUpd = StrParam(field, pc.Field5);
                                break;
                            case "FIELD6":
                                sUpd = StrParam(field, pc.Field6);
                                break;
                            case "FIELD7":
                                sUpd = StrParam(field, pc.Field7);
                                break;
                            case "FIELD8":
                                sUpd = StrParam(field, pc.Field8);
                                break;
                            case "FIELD9":
                                sUpd = StrParam(field, pc.Field9);
                                break;
                            case "FIELD10":
                                sUpd = StrParam(field, pc.Field10);
                                break;

                            case "FIELD11":
                                sUpd = StrParam(field, pc.Field11);
                                break;
                            case "FIELD12":
                                sUpd = StrParam(field, pc.Field12);
                                break;
                            case "FIELD13":
                                sUpd = StrParam(field, pc.Field13);
                                break;
                            case "FIELD14":
                                sUpd = StrParam(field, pc.Field14);
                                break;
                            case "FIELD15":
                                sUpd = StrParam(field, pc.Field15);
                                break;

                            case "LINEID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.LineId);
                                break;
                            case "ISSTATICMEASURE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isStaticWeigth);
                                break;
                            case "INN":
                                sUpd = StrParam(field, pc.INN);
                                break;
                            case "GSP":
                                sUpd = StrParam(field, pc.GSP);
                                break;
                            case "ISNOTCHECKBARCODE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isNotCheckBarCode);
                                break;
                            case "CAMERAPOSITION":
                                sUpd = String.Format(sqlStrInt, field, id, pc.ParametrGroup);
                                break;
                        }
                        if (sUpd != "")
                        {
                            sq.CommandText = sUpd;
                            sq.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSqlCatch(ex, "ProductionUpdate, field = " + field);
                        // Here each column that fails also shows ex.Message to the user, and then
                        // the loop goes on to the next column.
                        MessageBoxShow(mParent, ex.Message);
                    }

                }
                // The UUID columns are written only when the caller asks for it. Unlike
                // OrderUpdate, this does not check that the columns exist, so a schema without
                // them makes the statement throw, and the outer catch returns -1.
                if (isUpdateUUID)
                {
                    sUpd = string.Format("Update sProduction set UniqueID = @uniqueId, ShildUUID = @shilduuid,\r\n" +
                        "                    ShildResumeUUID = @shildresumeuuid,ShildPalletUUID = @shildpallettuuid,ShildBottomUUID = @shildbottomuuid where id = {0}", id);

                    // A new command is created for this statement, so no @val parameter is left
                    // over from the column loop.
                    sq = new NpgsqlCommand(sUpd, sqConnection);
                    sq.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sq.Parameters.AddWithValue("@shilduuid", pc.ShildUUID);
                    sq.Parameters.AddWithValue("@shildresumeuuid", pc.ShildResumeUUID);
                    sq.Parameters.AddWithValue("@shildpallettuuid", pc.ShildPalletUUID);
                    sq.Parameters.AddWithValue("@shildbottomuuid", pc.ShildBottomUUID);
                    sq.ExecuteNonQuery();
                }
                return 1;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ProductionUpdate");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// * Читаем перечень шилдов
        /// </summary>
        /// <param name="sqConnection">Соединение с БД</param>
        /// <returns>список шилдов</returns>
        private static List<ShildClass> ReadShilds(NpgsqlConnection sqConnection)
        {
            try
            {
                NpgsqlCommand sq = new NpgsqlCommand(String.Format("SELECT * FROM sShilds  order by id"), sqConnection);

                List<ShildClass> shilds = new List<ShildClass>();

                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    // All rows share the same columns, so the field count is read once and reused
                    // for every row.
                    int fieldcount = rdr.FieldCount;
                    //занесли данные в структуру
                    while (rdr.Read())
                    {
                        ShildClass sdata = new ShildClass();
                        for (int i = 0; i < fieldcount; i++)
                        {
                            String valtype = rdr.GetDataTypeName(i).ToUpper();
                            object val = rdr.GetValue(i);
                            var fieldname = rdr.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldname)
                                {
                                    case "ID":
                                        sdata.id = GetValueLong(val, valtype);
                                        break;
                                    case "UNIQUEID":
                                        sdata.UniqueId = GetValueGuid(val, valtype);
                                        break;
                                    case "ISUSE":
                                        sdata.isUse = GetValueInt(val, valtype);
                                        break;
                                    case "SHILDNAME":
                                        // A NULL name makes this cast throw. The inner catch logs
                                        // the error and leaves shildName at its default.
                                        sdata.shildName = (String)val;
                                        break;
                                    case "SIZEXMM":
                                        sdata.shildWidth = GetValueInt(val, valtype);
                                        break;
                                    case "SIZEYMM":
                                        sdata.shildHeight = GetValueInt(val, valtype);
                                        break;
                                    case "GAP":
                                        sdata.shildGap = GetValueInt(val, valtype);
                                        break;
                                    case "PRINTERID":
                                        sdata.PrinterID = GetValueInt(val, valtype);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors are caught per field rather than per row, so one bad
                                // column does not lose the rest of the row.
                                LogSqlCatch(ex, "ReadShilds, field = " + fieldname);
                            }

                        }
                        shilds.Add(sdata);
                    }

                }

                return shilds;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ReadShilds");
                return null;
            }
        }

        /// <summary>
        /// * Читаем перечень шрифтов
        /// </summary>
        /// <param name="sqConnection">Соединение с БД</param>
        /// <returns>список шрифтов</returns>
        private static List<GFonts> ReadGFonts(NpgsqlConnection sqConnection)
        {
            try
            {
                NpgsqlCommand sq = new NpgsqlCommand(String.Format("SELECT * FROM sGFonts order by filename"), sqConnection);

                List<GFonts> gfonts = new List<GFonts>();

                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    int fieldcount = rdr.FieldCount;
                    //занесли данные в структуру
                    while (rdr.Read())
                    {
                        GFonts sdata = new GFonts();
                        for (int i = 0; i < fieldcount; i++)
                        {
                            String valtype = rdr.GetDataTypeName(i).ToUpper();
                            object val = rdr.GetValue(i);
                            var fieldname = rdr.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldname)
                                {
                                    case "ID":
                                        sdata.id = GetValueLong(val, valtype);
                                        break;
                                    case "FILENAME":
                                        sdata.FileName = (String)val;
                                        // FontName is derived from the file name, not read from a
                                        // column. It drops the extension and upper-cases the
                                        // result, so "arial.ttf" becomes "ARIAL".
                                        sdata.FontName = Path.GetFileNameWithoutExtension(sdata.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        sdata.TscName = (String)val;
                                        break;
                                    case "GODEX_NAME":
                                        sdata.GodexName = (String)val;
                                        break;
                                    case "ISUSER":
                                        sdata.isUser = GetValueInt(val, valtype);
                                        break;

                                    case "FONTDATA":
                                        // The binary font data is read with the GetBytes helper,
                                        // using the column index of the current row.
                                        sdata.fontData = GetBytes(rdr, i, "FONTDATA");
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogSqlCatch(ex, "ReadGFonts: field " + fieldname);
                            }

                        }
                        gfonts.Add(sdata);
                    }

                }
                // Typefaces are built in a second pass, after the reader has been disposed, from
                // the fontData and names already loaded. An exception here makes the whole method
                // return null, even though the rows were read.
                for (int i = 0; i < gfonts.Count; i++)
                {
                    gfonts[i].skTypeface = Common.GFonts.FillTypeFace(gfonts[i]);
                }
                return gfonts;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ReadGFonts");
                return null;
            }
        }
        //-----------

        /// <summary>
        /// **Удаляем запись из таблицы шилдов
        /// </summary>
        /// <param name="mParent">Владелец сообщения</param>
        /// <param name="Index">id записи</param>
        /// <returns> количество затронутых строк (не 0) или -1</returns>
        private static int ShildDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand sc = new NpgsqlCommand();

            try
            {
                sc.Connection = sqConnection;

                sc.CommandText = String.Format("delete from sShilds where id = {0}", Index);
                return sc.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ShildDelete");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// **Добавляем шилд в базу
        /// </summary>
        /// <param name="mParent">владелец</param>
        /// <param name="sdata">Данные по новому шилду</param>
        /// <param name="sqConnection">Соединение с БД</param>
        /// <returns>"-1" - если ошибка. Иначе - id вставленной записи</returns>
        private static long ShildInsert(MainWindow mParent, ShildClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid)
        {
            long result = 0;
            string strIns = "";
            NpgsqlCommand sq = new NpgsqlCommand();

            try
            {
                strIns = "insert into sShilds (ShildName) values (@name)  RETURNING id";

                sq.Connection = sqConnection;
                sq.CommandText = strIns;
                // The name is bound as a parameter, and String.Format turns a null shildName into
                // an empty string before it is sent.
                sq.Parameters.AddWithValue("@name", String.Format("{0}", sdata.shildName));
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    if (rdr.Read())//первый возвращенный объект    
                    {
                        String valtype = rdr.GetDataTypeName(0).ToUpper();
                        result = GetValueLong(rdr.GetValue(0), valtype);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ShildInsert");

                // The dialog appears only when called on the UI thread. A background caller gets
                // just the log entry and -1.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    MessageBoxShow(mParent, "Ошибка добавления этикетки.", "Ошибка БД",
                        K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error, true);
                }

                return -1;
            }
            try
            {
                // The id must be set on sdata before ShildUpdate runs, because ShildUpdate uses
                // pc.id in the WHERE clause of every statement.
                if (result > 0)
                {
                    sdata.id = result;
                    ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ShildInsert: update");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;

        }

        /// <summary>
        /// **Изменяем запись в таблице шилдов
        /// </summary>
        /// <param name="mParent">Владелец сообщения</param>
        /// <param name="pc">Содержание записи</param>
        /// <returns> 1 или -1 при ошибке</returns>
        private static int ShildUpdate(MainWindow mParent, ShildClass pc, NpgsqlConnection sqConnection, bool isUpdateUuid)
        {
            string sUpd = "";
            long id = pc.id;
            string sqlStrInt = "update sShilds set {0} = {2} where id = {1}";
            string sqlStr = "update sShilds set {0} = @val where id = {1}";
            List<string> sfield = new List<string>();
            NpgsqlCommand sq = new NpgsqlCommand();

            // Adds the string value as an Unknown-typed @val, so PostgreSQL picks the column's
            // type, and returns the UPDATE text. The Parameters.Clear call in the loop keeps only
            // one @val on each statement.
            string StrParam(string name, object value)
            {
                sq.Parameters.Add(new NpgsqlParameter("@val", NpgsqlDbType.Unknown) { Value = String.Format("{0}", value) });
                return String.Format(sqlStr, name, id);
            }

            try
            {
                sq.Connection = sqConnection;

                //получаем перечень полей
                sq.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sshilds' ORDER BY ORDINAL_POSITION";
                // The lowercase table name matches how PostgreSQL stores unquoted identifiers in
                // information_schema.
                using (NpgsqlDataReader rdr = sq.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        sfield.Add((String)rdr.GetValue(0));
                    }
                }

                foreach (string field in sfield)
                {
                    try
                    {
                        sUpd = "";
                        // Parameters are cleared for every column. Numeric columns bind nothing,
                        // and the string column adds a fresh @val through StrParam.
                        sq.Parameters.Clear();
                        switch (field.ToUpper())
                        {
                            case "ISUSE":
                                sUpd = String.Format(sqlStrInt, field, id, pc.isUse);
                                break;
                            case "SHILDNAME":
                                sUpd = StrParam(field, pc.shildName);
                                break;
                            case "SIZEXMM":
                                sUpd = String.Format(sqlStrInt, field, id, pc.shildWidth);
                                break;
                            case "SIZEYMM":
                                sUpd = String.Format(sqlStrInt, field, id, pc.shildHeight);
                                break;
                            case "GAP":
                                sUpd = String.Format(sqlStrInt, field, id, pc.shildGap);
                                break;
                            case "PRINTERID":
                                sUpd = String.Format(sqlStrInt, field, id, pc.PrinterID);
                                break;
                        }
                        if (sUpd != "")
                        {
                            sq.CommandText = sUpd;
                            sq.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSqlCatch(ex, "ShildUpdate, field = " + field);
                    }

                }
                // UniqueID is written only on request, by a new command with one parameter, so
                // nothing is left over from the loop. The code does not check that the column
                // exists first.
                if (isUpdateUuid)
                {
                    sUpd = string.Format("Update sShilds set UniqueID = @uniqueId where id = {0}", id);

                    sq = new NpgsqlCommand(sUpd, sqConnection);
                    sq.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sq.ExecuteNonQuery();
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogSqlCatch(ex, "ShildUpdate");
                MessageBoxShow(mParent, ex.Message);
            }
            return -1;
        }

        #endregion
    }
}
