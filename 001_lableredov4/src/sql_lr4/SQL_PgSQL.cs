/*
 * Deletes an order's dependent rows and detaches any production line still pointing at it, and
 * inserts or updates order and product rows in PostgreSQL. Each insert writes one column with
 * RETURNING id, stores the new id on the passed object, and then fills the remaining columns
 * through OrderUpdate or ProductionUpdate. OrderUpdate reads the live column list of sorders and
 * issues one UPDATE per known column, binding text values as a parameter. All methods share the
 * caller's open connection. Failures are logged and shown in a message box rather than thrown,
 * except where ProductionInsert is called with failFast.
 */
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

        /// <summary>
        /// Removes every row tied to order Index from the results, reject, matrix, box code, box,
        /// pallet and crypto tables, then resets each production line whose current order is Index.
        /// An exception at any step is logged and shown to the user, and the steps after it do not
        /// run.
        /// </summary>
        private static Boolean OrderDeleteResults(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {

                cmd.Connection = sqConnection;
                cmd.CommandText = $"delete from sResults where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sReject where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from DMatrix where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                // Box codes are found through a subquery on sBoxes, so this delete must run before
                // the sBoxes rows for the order are removed; in the other order the subquery would
                // match nothing and the codes would remain.
                cmd.CommandText = $"delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {Index})";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sBoxes where Orderid = {Index}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"delete from sPallett where Orderid = {Index}";
                cmd.ExecuteNonQuery();

                cmd.CommandText = $"delete from sCripto where Orderid = {Index}";
                cmd.ExecuteNonQuery();

                // Lines are reread from the database so the reset works on stored state. A null
                // list is raised as an error and reported by the catch below, after all the
                // deletes above have already been executed.
                List<lable_redo_v4.LineInfoClass>? locLines = ReadLineData(sqConnection, 0);
                if (locLines == null)
                {
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }
                foreach (lable_redo_v4.LineInfoClass line in locLines)
                {
                    // Box, pallet and weight counters are zeroed together with the order id, so
                    // the line keeps no reference to the removed order; each changed line is
                    // written back on its own with LineUpdate.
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
                cmd.CommandText = $"insert into sOrders (ORDERNUM) values ({sdata.OrderNum})  RETURNING id ";
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        // The column's type name is passed along with the value so GetValueLong
                        // can convert whatever integer type the id column has.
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
                // Only a positive id is stored on sdata and used for OrderUpdate, since that
                // method addresses the row by pc.ID.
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
        /// Follows the same insert-then-update pattern as OrderInsert, with the name bound as a
        /// parameter and a null name stored as an empty string. With failFast set, exceptions reach
        /// the caller instead of being logged and shown. An update result of zero or less is also
        /// turned into an exception.
        /// </summary>
        private static long ProductionInsert(MainWindow mParent, lable_redo_v4.ProductionClass sdata, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            long iret = 0;
            NpgsqlCommand cmd = new NpgsqlCommand();
            try
            {
                cmd.Connection = sqConnection;
                cmd.CommandText = $"insert into sProduction (ProdName) values (@name)  RETURNING id";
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
                if (failFast)
                {
                    throw;
                }

                Common.Logging.LogSqlCatch(e, "ProductionInsert");

                // The message box is shown only when the call is already on the Avalonia UI
                // thread. From any other thread the failure is only logged, and -1 is returned.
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


        private static string ToSqlText(object? value)
        {
            return Convert.ToString(value) ?? "";
        }

        /// <summary>
        /// Writes the fields of pc into the sOrders row whose id is pc.ID, then stamps CreateDate.
        /// Returns 1 once the final statement runs, even if some single columns failed, and -1 if
        /// the column lookup or the final statement throws.
        /// </summary>
        private static long OrderUpdate(MainWindow mParent, lable_redo_v4.OrderClass pc, NpgsqlConnection sqConnection, bool isUpdateUuids)
        {
            string Command = "";
            string? textValue = null;
            long id = pc.ID;
            Boolean isUpdateProd = false;
            Boolean isUpdateUnique = false;

            // In each template {0} is the column name and {1} the row id. In cStr, {2} is the
            // value's ToString placed straight into the SQL. cStrN binds the value as @text
            // instead. cStrDate builds a year-month-day literal with month and day padded to two
            // digits, so March 5 becomes 03 and 05.
            string cStr = "update sOrders set {0} = {2} where id = {1}";
            string cStrN = "update sOrders set {0} = @text where id = {1}";
            string cStrDate = "update sOrders set {0} = '{2}-{3:00}-{4:00}' where id = {1}";

            List<string> fl = new List<string>();
            NpgsqlCommand cmd = new NpgsqlCommand();

            try
            {
                //структура таблицы
                cmd.Connection = sqConnection;
                // The column list comes from information_schema, so only columns present in this
                // database are updated. The lowercase name sorders matches because PostgreSQL
                // folds unquoted identifiers to lowercase.
                cmd.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sorders' ORDER BY ORDINAL_POSITION";
                using (NpgsqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        fl.Add((string)sqlReader.GetValue(0));
                    }
                }


                foreach (string s in fl)
                {
                    try
                    {
                        Command = "";
                        textValue = null;
                        // Names are matched by upper-casing, so the folded lowercase names still
                        // hit these cases. A column with no case leaves Command empty and runs
                        // nothing.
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
                            // The two UUID columns are only recorded as present here. They are
                            // written together in the final statement, where both values are bound
                            // as parameters.
                            case "PRODUUID": isUpdateProd = true; break;    //работаем через параметры
                            case "UNIQUEID": isUpdateUnique = true; break;  //работаем через параметры
                            default: break;
                        }

                        // Parameters are cleared before each column so a @text value from an
                        // earlier column is never left on a statement that has no parameter.
                        if (Command != "")
                        {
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
                        // A failure on one column is logged, and the loop continues with the rest,
                        // so the row can end up partly updated.
                        Common.Logging.LogSqlCatch(e, "OrderUpdate, field = " + s);
                    }
                }

                cmd.Parameters.Clear();
                // ProdUUId and UniqueId are written only when the caller asks for it and both
                // columns exist. CreateDate is set to now() in either branch.
                if (isUpdateUuids && isUpdateProd && isUpdateUnique)
                {
                    Command = $"update sOrders set CreateDate = now(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {id}";
                    //добавляем параметры
                    cmd.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    cmd.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                }
                else
                {
                    Command = $"update sOrders set CreateDate = now() where id = {id}";
                }

                cmd.CommandText = Command;
                cmd.ExecuteNonQuery();
                // A result of 1 only means the loop and the final statement finished. Errors on
                // single columns are not reflected in it.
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
