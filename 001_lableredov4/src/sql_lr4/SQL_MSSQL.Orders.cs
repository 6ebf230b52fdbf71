using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Inserts a row holding only OrderNum, then writes every other column through OrderUpdate.
        /// sdata.ID gets the new id. Returns the new id, or -1 on failure.
        /// </summary>
        static long OrderInsert(MainWindow mParent, OrderClass sdata, SqlConnection sqConnection, bool isUpdateUuids)
        {
            long ret = 0;
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("insert into sOrders (OrderNum) values (@orderNum); SELECT CONVERT(BIGINT, SCOPE_IDENTITY())", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@orderNum", sdata.OrderNum);
                object newId = sql_cmnd.ExecuteScalar();
                if (newId != null && newId != DBNull.Value)
                {
                    ret = Convert.ToInt64(newId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: OrderInsert");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, "Ошибка добавления задания.", "Ошибка БД");
                }
                return -1;
            }

            if (ret <= 0)
            {
                return -1;
            }
            sdata.ID = ret;
            return OrderUpdate(mParent, sdata, sqConnection, isUpdateUuids) > 0 ? ret : -1;
        }

        /// <summary>
        /// Returns true only when a row with this id was removed.
        /// </summary>
        static bool OrderDelete(MainWindow mParent, long Index, SqlConnection sqConnection)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("delete from sOrders where id = @id", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@id", Index);
                return sql_cmnd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: OrderDelete");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Removes everything produced for the order (results, rejects, codes, boxes, pallets,
        /// sCripto rows) and clears the lines still running it. Returns false when a step fails;
        /// the steps done before it stay done.
        /// </summary>
        static bool OrderDeleteResults(MainWindow mParent, long Index, SqlConnection sqConnection)
        {
            // Box codes are found through the order's sBoxes rows, so they go before the boxes.
            string[] deleteQueries =
            {
                "delete from sResults where OrderId = @orderId",
                "delete from sReject where OrderId = @orderId",
                "delete from DMatrix where OrderId = @orderId",
                "delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = @orderId)",
                "delete from sBoxes where OrderId = @orderId",
                "delete from sPallett where OrderId = @orderId",
                "delete from sCripto where OrderId = @orderId"
            };
            try
            {
                foreach (string deleteQuery in deleteQueries)
                {
                    SqlCommand sql_cmnd = new SqlCommand(deleteQuery, sqConnection);
                    sql_cmnd.Parameters.AddWithValue("@orderId", Index);
                    sql_cmnd.ExecuteNonQuery();
                }

                List<LineInfoClass> lines = ReadLineData(sqConnection, 0);
                if (lines == null)
                {
                    throw new InvalidOperationException("Удалить запись из таблицы заказов в БД: список линий пуст");
                }
                // A line still on the deleted order loses its order, box, pallet and weight
                // counters.
                foreach (LineInfoClass line in lines)
                {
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
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: OrderDeleteResults");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return false;
        }
    }
}
