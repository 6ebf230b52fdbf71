/*
 * Reads, copies and claims crypto codes in the sCripto table, and each method opens its own MySQL
 * connection. A code is free while isUsed is 0. The count and read methods see only the free codes
 * of one order. The write method copies a table of codes into another order as free codes, and the
 * mark method flips codes to used one id at a time. A table from ReadFreeCriptoCodesForOrder
 * carries every column that the write and mark methods look up by name, so it can be passed to
 * either. Failures are logged through Common.Logging and reported by the return value rather than
 * thrown.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        public int GetFreeCriptoCountForOrder(long orderId)
        {
            try
            {
                using MySqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                // Wait gives up after CONNECTION_TIMEOUT without throwing and leaves the
                // connection not Open, which the check below turns into -1. An open that fails
                // with an error surfaces from Wait as an exception and lands in the catch.
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "GetFreeCriptoCountForOrder");
                    // -1 marks a failure, so a caller can tell it apart from a real count of 0.
                    return -1;
                }

                using MySqlCommand cmd = new("select count(id) from sCripto where OrderId = @orderId and isUsed = 0", sqConnection);
                cmd.Parameters.AddWithValue("@orderId", orderId);
                object res = cmd.ExecuteScalar();
                // count() always yields exactly one row, so the null branch only guards
                // ExecuteScalar itself. A count beyond int range would throw in Convert.ToInt32
                // and end in the catch as -1.
                return res == null ? 0 : Convert.ToInt32(res);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL: GetFreeCriptoCountForOrder");
                return -1;
            }
        }

        public DataTable? ReadFreeCriptoCodesForOrder(long orderId)
        {
            try
            {
                using MySqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "ReadFreeCriptoCodesForOrder");
                    return null;
                }

                // The earliest CodeDate comes first, with id breaking ties between equal dates.
                // The method returns null on failure and an empty table when the order has no free
                // codes, so callers can tell the two apart.
                string sql = """
                    select id, PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005,
                    CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate
                    from sCripto
                    where OrderId = @orderId and isUsed = 0
                    order by CodeDate, id
                    """;

                DataTable dataTable = new DataTable("sCripto");
                using (MySqlDataAdapter da = new MySqlDataAdapter(sql, sqConnection))
                {
                    da.SelectCommand.Parameters.AddWithValue("@orderId", orderId);
                    da.Fill(dataTable);
                }

                return dataTable;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL: ReadFreeCriptoCodesForOrder");
                return null;
            }
        }

        /// <summary>
        /// Copies rows into targetOrderId on lineId as free codes, with isUsed always 0; the source
        /// line and order are replaced. All rows commit together. A row whose GTIN, serial and
        /// three crypto parts already exist in the target order is skipped. progress gets the
        /// number of rows handled so far. A null or empty table counts as success.
        /// </summary>
        public bool WriteCriptoCodesForOrder(DataTable criptoTable, long targetOrderId, Guid targetOrderUuid, int lineId, Action<int>? progress)
        {
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                using MySqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "WriteCriptoCodesForOrder");
                    return false;
                }

                using (MySqlTransaction sqlTransaction = sqConnection.BeginTransaction())
                {
                    try
                    {
                        int count = 0;
                        // Each row gets its own command in the shared transaction. A row that
                        // lacks any of the named columns throws from the indexer, which rolls back
                        // every row inserted before it.
                        foreach (DataRow row in criptoTable.Rows)
                        {
                            using MySqlCommand insertCmd = new(
                                """
                                insert into sCripto (PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005, CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate)
                                select @plu, @lineId, @orderId, @orderUuid, @gtin, @serial, @c91, @c92, @c93, @c8005, @codeType, @codeLife, @uuid, 0, @isCheck, @isSend, @isEnable, @codeDate
                                from dual
                                where not exists (
                                select 1
                                from sCripto
                                where OrderId = @orderId and GTIN = @gtin and Serial = @serial and CRIPTO91 = @c91 and CRIPTO92 = @c92 and CRIPTO93 = @c93
                                )
                                """,
                                sqConnection,
                                sqlTransaction);

                            // DBNull is replaced before binding: text columns get an empty string,
                            // numeric ones 0, isEnable 1 and CodeDate the current local time. The
                            // replaced values also feed the NOT EXISTS check, so a source NULL
                            // serial is compared as an empty string.
                            insertCmd.Parameters.AddWithValue("@plu", row["PLU"] == DBNull.Value ? 0 : row["PLU"]);
                            // LineId, OrderId and OrderUUId come from the arguments and never from
                            // the row; this is what moves the codes to the target order.
                            insertCmd.Parameters.AddWithValue("@lineId", lineId);
                            insertCmd.Parameters.AddWithValue("@orderId", targetOrderId);
                            insertCmd.Parameters.AddWithValue("@orderUuid", targetOrderUuid);
                            insertCmd.Parameters.AddWithValue("@gtin", row["GTIN"] == DBNull.Value ? "" : row["GTIN"]);
                            insertCmd.Parameters.AddWithValue("@serial", row["Serial"] == DBNull.Value ? "" : row["Serial"]);
                            insertCmd.Parameters.AddWithValue("@c91", row["CRIPTO91"] == DBNull.Value ? "" : row["CRIPTO91"]);
                            insertCmd.Parameters.AddWithValue("@c92", row["CRIPTO92"] == DBNull.Value ? "" : row["CRIPTO92"]);
                            insertCmd.Parameters.AddWithValue("@c93", row["CRIPTO93"] == DBNull.Value ? "" : row["CRIPTO93"]);
                            insertCmd.Parameters.AddWithValue("@c8005", row["CRIPTO8005"] == DBNull.Value ? "" : row["CRIPTO8005"]);
                            insertCmd.Parameters.AddWithValue("@codeType", row["CodeType"] == DBNull.Value ? 0 : row["CodeType"]);
                            insertCmd.Parameters.AddWithValue("@codeLife", row["CodeLife"] == DBNull.Value ? 0 : row["CodeLife"]);
                            insertCmd.Parameters.AddWithValue("@uuid", row["uuid"] == DBNull.Value ? 0 : row["uuid"]);
                            insertCmd.Parameters.AddWithValue("@isCheck", row["isCheck"] == DBNull.Value ? 0 : row["isCheck"]);
                            insertCmd.Parameters.AddWithValue("@isSend", row["isSend"] == DBNull.Value ? 0 : row["isSend"]);
                            insertCmd.Parameters.AddWithValue("@isEnable", row["isEnable"] == DBNull.Value ? 1 : row["isEnable"]);
                            insertCmd.Parameters.AddWithValue("@codeDate", row["CodeDate"] == DBNull.Value ? DateTime.Now : row["CodeDate"]);

                            // Zero affected rows here means the NOT EXISTS check found a
                            // duplicate. That is not an error, and the loop goes on to the next
                            // row.
                            insertCmd.ExecuteNonQuery();
                            progress?.Invoke(++count);
                        }

                        sqlTransaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // The rollback runs before logging, so no row from this call stays in the
                        // table when false is returned.
                        sqlTransaction.Rollback();
                        Common.Logging.LogSqlCatch(ex, "MySQL: WriteCriptoCodesForOrder transaction");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the transaction block, such as an exception while
                // opening the connection or from BeginTransaction.
                Common.Logging.LogSqlCatch(ex, "MySQL: WriteCriptoCodesForOrder");
                return false;
            }
        }

        /// <summary>
        /// Marks each row used by id, but only while it is still free. It stops with false at the
        /// first row that is already used or gone; rows before it stay marked.
        /// </summary>
        public bool MarkCriptoCodesAsUsed(DataTable criptoTable)
        {
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                using MySqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "MarkCriptoCodesAsUsed");
                    return false;
                }

                // No transaction is opened here, so each update commits on its own.
                foreach (DataRow row in criptoTable.Rows)
                {
                    using MySqlCommand updateCmd = new("update sCripto set isUsed = 1 where id = @id and isUsed = 0", sqConnection);
                    // The row must carry an id column, as tables from ReadFreeCriptoCodesForOrder
                    // do. A missing column throws and ends in the catch with false.
                    updateCmd.Parameters.AddWithValue("@id", row["id"]);
                    if (updateCmd.ExecuteNonQuery() != 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL: MarkCriptoCodesAsUsed");
                return false;
            }
        }
    }
}
