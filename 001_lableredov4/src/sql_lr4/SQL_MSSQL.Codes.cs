/*
 * Runs SQL Server queries for the sCripto code table, plus dMatrix and sLines. Each public method
 * opens its own connection. If the connection does not open within CONNECTION_TIMEOUT, the method
 * logs and returns a sentinel (-1, null or false); exceptions are logged the same way. Codes are
 * issued by GetCroptoCodes in three steps: stamp a batch with a marker value, read the stamped
 * rows, then set them to isUsed = 1. The order methods fit together: count and read an order's
 * free codes as a DataTable, copy that table into another order inside one transaction, and mark
 * the source rows used by id. The rest covers duplicate cleanup, bulk deletes, rebuilding sCripto
 * from its table description, and storing line records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using lable_redo_v4;
using lable_redo_v4.Views;
using Microsoft.Data.SqlClient;

using static Common.Common_Class;
using System.Text;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Finds groups of sCripto rows with equal GTIN, serial and the three crypto fields, then
        /// works out how many rows of each group to remove. With isRealDelete false it only returns
        /// the planned total. Otherwise it deletes and returns the number of rows actually removed.
        /// Returns -1 if the connection does not open and -2 on any exception, which is also shown
        /// to the user.
        /// </summary>
        public int DeleteDoubleCodes(bool isNotUse, bool isNotChecked, bool isRealDelete)
        {
            try
            {
                string sqlTxt;
                SqlCommand cmd;
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                // Task.Wait(int) returns false on timeout instead of throwing, so the state check
                // below is what detects a connection that did not open in time.
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {

                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteDoubleCodes");
                    return -1;
                }

                string sqlUsage = "";
                // The non-short-circuit & still gives a plain logical AND here. With neither flag
                // set, sqlUsage stays empty and the whole table is grouped.
                if (isNotUse & isNotChecked)
                {
                    sqlUsage = "where isUsed<=0 and isCheck =0 ";
                }
                else if (isNotUse)
                {
                    sqlUsage = "where isUsed<=0";
                }
                else if (isNotChecked)
                {
                    sqlUsage = "where isCheck=0";
                }

                // Each entry holds one duplicate group's key values, whether it is a -7 group,
                // whether every matching row goes, and how many rows the count step planned to
                // delete.
                List<(GS1_Content crp, bool discarded, bool deleteEvery, int delEntries)> replicas = [];

                /*
                 * Функция COUNT игнорирует NULL в выражении, то есть выбирает 
                 * все дубликаты с одинаковым GTIN, Serial и тремя криптокодами;
                 */
                sqlTxt = $"select gtin, Serial COLLATE Latin1_General_CS_AS, CRIPTO91 COLLATE Latin1_General_CS_AS, CRIPTO92 COLLATE Latin1_General_CS_AS, " +
                    $"CRIPTO93 COLLATE Latin1_General_CS_AS, count(gtin), " +
                    $"sum(case when isUsed = -7 then 1 else 0 end), " +
                    $"sum(case when isUsed <> -7 then 1 else 0 end), " + 
                    $"sum(case when isUsed <= 0 then 1 else 0 end) " +
                    $"from sCripto {sqlUsage} group by Gtin, Serial COLLATE Latin1_General_CS_AS, CRIPTO91 COLLATE Latin1_General_CS_AS, " +
                    $"CRIPTO92 COLLATE Latin1_General_CS_AS, CRIPTO93 COLLATE Latin1_General_CS_AS having count(gtin)>1 ";
                cmd = new SqlCommand(sqlTxt, sqConnection);

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.HasRows)
                    {
                        // вернуть количество удалённых дупликатов
                        return 0;
                    }
                    while (reader.Read())
                    {
                        // The (string) casts throw on a NULL key column, which ends the method
                        // through the -2 path.
                        GS1_Content crptoRepl = new()
                        {
                            s01_GTIN = (string)reader.GetValue(0),
                            s21_SN = (string)reader.GetValue(1),
                            s91_CriptoKey = (string)reader.GetValue(2),
                            s92_CriptoTail = (string)reader.GetValue(3),
                            s93_CriptoCode = (string)reader.GetValue(4)
                        };

                        int RepCount = Convert.ToInt32(reader.GetValue(5));
                        int isUsedM = Convert.ToInt32(reader.GetValue(6));
                        int isUsedDelete = Convert.ToInt32(reader.GetValue(7));
                        int isAvail = Convert.ToInt32(reader.GetValue(8));

                        // A group counts as discarded when at least one of its rows has isUsed =
                        // -7. Those rows are then the only ones targeted.
                        bool discard = isUsedM > 0;

                        bool deleteEvery;
                        int entriesToDel;
                        // Example: 2 rows at -7 and 2 rows at isUsed 1 give isUsedM 2 and
                        // isUsedDelete 2, so all 2 of the -7 rows are deleted and the others
                        // remain. With 3 rows all at -7, isUsedDelete is 0, so 2 are deleted and
                        // one is kept.
                        if (discard) {
                            deleteEvery = isUsedDelete > 0;
                            entriesToDel = deleteEvery ? isUsedM :
                                Math.Max(isUsedM - 1, 0);
                        }
                        else {
                            // Example: 3 rows with 1 used and 2 at isUsed <= 0 give RepCount 3 >
                            // isAvail 2, so both available rows go and the used one remains. With
                            // 3 rows all available, 2 go and one is kept. The WHERE filter chosen
                            // above also limits what these counts include.
                            deleteEvery = RepCount > isAvail;
                            entriesToDel = deleteEvery ? isAvail :
                                Math.Max(isAvail - 1, 0);
                        }
                        // Groups with nothing to delete are dropped, for example a group with no
                        // available rows.
                        if (entriesToDel > 0) {
                            replicas.Add((crptoRepl, discard, deleteEvery, entriesToDel));
                        }
                    }
                }

                // A dry run reports the planned total without changing the table.
                if (!isRealDelete)
                {
                    return replicas.Sum(x => x.delEntries);
                }

                int DelCount = 0;

                foreach ((GS1_Content crp, bool discar, bool everyDelete, int entriesToDel) in replicas) {
                    // The selectors repeat the conditions the counts were based on: -7 rows for
                    // discarded groups, isUsed <= 0 otherwise, plus isCheck = 0 when that flag was
                    // set.
                    string selectors = discar ? "isUsed = -7" : "isUsed <= 0";
                    if (isNotChecked) selectors += " and isCheck=0";
                    // The "delete all" form removes every row matching the key and selectors in
                    // one statement.
                    if (everyDelete) {
                        /* Удалить все записи на каждый код */
                        sqlTxt = $"delete from sCripto where {selectors} and " +
                            $"gtin = @gtin and " +
                            $"Serial = @serial COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO91 = @s91 COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO92 = @s92 COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO93 = @s93 COLLATE Latin1_General_CS_AS";
                    }
                    else {
                        /* Удалить часть записей на каждый код */
                        sqlTxt = $"delete from sCripto where id in " +
                            $"(select top({entriesToDel}) id from sCripto where {selectors} and " +
                            $"gtin = @gtin and " +
                            $"Serial = @serial COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO91 = @s91 COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO92 = @s92 COLLATE Latin1_General_CS_AS and " +
                            $"CRIPTO93 = @s93 COLLATE Latin1_General_CS_AS " +
                            $"order by id)";
                    }

                    // The partial form deletes the lowest ids first via TOP(n) ORDER BY id. When n
                    // is the count minus one, the row with the highest id survives.
                    cmd = new SqlCommand(sqlTxt, sqConnection); // инструкция SQL

                    // All five keys are bound as string parameters. The COLLATE clauses in the
                    // statement keep matching case-sensitive, the same as the grouping query.
                    SqlParameter param = new SqlParameter
                    {
                        ParameterName = "@gtin",
                        Value = crp.s01_GTIN,
                        DbType = System.Data.DbType.String,
                        Direction = ParameterDirection.Input
                    };

                    cmd.Parameters.Add(param);

                    param = new SqlParameter()
                    {
                        ParameterName = "@serial",
                        Value = crp.s21_SN,
                        DbType = DbType.String,
                        Direction = ParameterDirection.Input
                    };

                    cmd.Parameters.Add(param);

                    param = new SqlParameter
                    {
                        ParameterName = "@s91",
                        Value = crp.s91_CriptoKey,
                        DbType = DbType.String,
                        Direction = ParameterDirection.Input
                    };

                    cmd.Parameters.Add(param);

                    param = new SqlParameter
                    {
                        ParameterName = "@s92",
                        Value = crp.s92_CriptoTail,
                        DbType = DbType.String,
                        Direction = ParameterDirection.Input
                    };

                    cmd.Parameters.Add(param);

                    param = new SqlParameter
                    {
                        ParameterName = "@s93",
                        Value = crp.s93_CriptoCode,
                        DbType = DbType.String,
                        Direction = ParameterDirection.Input
                    };

                    cmd.Parameters.Add(param);

                    // ExecuteNonQuery returns the affected row count, so the total reflects real
                    // deletions and can differ from the planned figure if rows changed between the
                    // read and the deletes.
                    DelCount += cmd.ExecuteNonQuery();
                }
                return DelCount;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteDoubleCodes");
                // On failure the error is shown in a message box owned by mParent, not only
                // logged.
                MessageBoxShow(mParent, ex.Message);

                return -2;
            }
        }

        /// <summary>
        /// Returns dMatrix rows not uploaded and not deleted whose Code starts with "01" followed
        /// by the GTIN. Returns null on connection failure or exception. A null GTIN becomes "", so
        /// the pattern matches every code beginning with "01".
        /// </summary>
        public List<DMatrixClass> ReadCodesFromDMatrix(string GTIN, bool isReaded)
        {
            // isReaded - пока не используется
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadCodesFromDMatrix");
                    return null;
                }

                string sqlTxt;
                sqlTxt = "SELECT ID,Code from dMatrix where isUpload=0 and isDeleted=0 and Code like '01' + @gtin + '%'";

                SqlCommand cmd = new(sqlTxt, sqConnection); // инструкция SQL
                cmd.Parameters.AddWithValue("@gtin", GTIN ?? "");

                List<DMatrixClass> lstCodes = new List<DMatrixClass>();

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    int flds = reader.FieldCount;
                    while (reader.Read()) // построчно считываем данные
                    {
                        DMatrixClass codClass = new DMatrixClass();
                        // Columns are matched by upper-cased name rather than by position; columns
                        // with other names are ignored.
                        for (int i = 0; i < flds; i++)
                        {
                            string TypeDB = reader.GetDataTypeName(i).ToUpper();
                            object o = reader.GetValue(i);
                            string valName = reader.GetName(i).ToUpper();
                            // A failing conversion is logged per field. The row is still added,
                            // with that field left at its default.
                            try
                            {
                                switch (valName)
                                {
                                    case "ID":
                                        // The id is converted through GetValueInt, which is given
                                        // the column's database type name.
                                        codClass.id = GetValueInt(o, TypeDB);
                                        break;
                                    case "CODE":
                                        codClass.Code = (string)o;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "MSSQL: ReadCodesFromDMatrix get data");
                            }
                        }
                        lstCodes.Add(codClass);
                    }
                }
                return lstCodes;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: ReadCodesFromDMatrix");
                return null;
            }
        }

        /// <summary>
        /// Opens a connection and hands it to GetCroptoCodes. The codes returned are left marked
        /// isUsed = 1 in the table. Returns null on connection failure or exception.
        /// </summary>
        public List<GS1_Content> ReadCodesFromCripto(string GTIN, bool isUsed, int Count, int Marker)
        {
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadCodesFromCripto");
                    return null;
                }
                return GetCroptoCodes(sqConnection, GTIN, isUsed, Count, Marker);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadCodesFromCripto");
                return null;
            }
        }

        /// <summary>
        /// Counts the order's rows with isUsed = 0, returning -1 on failure. Only isUsed is
        /// checked, not the isCheck, isSend, isEnable and expiry conditions GetCroptoCodes applies,
        /// so this count can exceed what that method would issue.
        /// </summary>
        public int GetFreeCriptoCountForOrder(long orderId)
        {
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "GetFreeCriptoCountForOrder");
                    return -1;
                }

                SqlCommand cmd = new("select count(id) from sCripto where OrderId = @orderId and isUsed = 0", sqConnection);
                cmd.Parameters.AddWithValue("@orderId", orderId);
                object res = cmd.ExecuteScalar();
                // A null scalar is mapped to 0 before conversion.
                return res == null ? 0 : Convert.ToInt32(res);
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFreeCriptoCountForOrder");
                return -1;
            }
        }

        /// <summary>
        /// Loads the same rows GetFreeCriptoCountForOrder counts into a DataTable named sCripto,
        /// oldest CodeDate first and then by id. The selected column names are the ones
        /// WriteCriptoCodesForOrder reads, and id is what MarkCriptoCodesAsUsed needs.
        /// </summary>
        public System.Data.DataTable? ReadFreeCriptoCodesForOrder(long orderId)
        {
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadFreeCriptoCodesForOrder");
                    return null;
                }

                string sql = """
                    select id, PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005,
                    CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate
                    from sCripto
                    where OrderId = @orderId and isUsed = 0
                    order by CodeDate, id
                    """;

                System.Data.DataTable dataTable = new System.Data.DataTable("sCripto");
                using (SqlDataAdapter da = new SqlDataAdapter(sql, sqConnection))
                {
                    da.SelectCommand.Parameters.AddWithValue("@orderId", orderId);
                    da.Fill(dataTable);
                }

                return dataTable;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: ReadFreeCriptoCodesForOrder");
                return null;
            }
        }

        /// <summary>
        /// Copies rows into the target order, replacing LineId, OrderId and OrderUUId and resetting
        /// isUsed to 0. A null or empty table returns true without connecting. The table must
        /// contain every column read below; a missing one throws inside the transaction and gives
        /// false.
        /// </summary>
        public bool WriteCriptoCodesForOrder(System.Data.DataTable criptoTable, long targetOrderId, Guid targetOrderUuid, int lineId)
        {
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "WriteCriptoCodesForOrder");
                    return false;
                }

                // All inserts share one transaction, so either every row is written or, after an
                // exception and rollback, none are.
                using (SqlTransaction sqlTransaction = sqConnection.BeginTransaction())
                {
                    try
                    {
                        foreach (System.Data.DataRow row in criptoTable.Rows)
                        {
                            using SqlCommand insertCmd = new(
                                """
                                if not exists (
                                select 1
                                from sCripto
                                where OrderId = @orderId and GTIN = @gtin and Serial = @serial and CRIPTO91 = @c91 and CRIPTO92 = @c92 and CRIPTO93 = @c93
                                )
                                insert into sCripto (PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005, CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate)
                                values (@plu, @lineId, @orderId, @orderUuid, @gtin, @serial, @c91, @c92, @c93, @c8005, @codeType, @codeLife, @uuid, 0, @isCheck, @isSend, @isEnable, @codeDate)
                                """,
                                sqConnection,
                                sqlTransaction);

                            // Rules for DBNull values: numeric columns and uuid get 0, text
                            // columns get "", isEnable gets 1, and CodeDate gets the current local
                            // time.
                            insertCmd.Parameters.AddWithValue("@plu", row["PLU"] == DBNull.Value ? 0 : row["PLU"]);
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

                            insertCmd.ExecuteNonQuery();
                        }

                        // Commit only after the loop; an exception on any row skips this and rolls
                        // back the earlier inserts.
                        sqlTransaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        sqlTransaction.Rollback();
                        Common.Logging.LogSqlCatch(ex, "MSSQL: WriteCriptoCodesForOrder transaction");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: WriteCriptoCodesForOrder");
                return false;
            }
        }

        /// <summary>
        /// Sets isUsed = 1 for each row's id, but only where the row is still at 0. An empty or
        /// null table returns true. No transaction is used, so an early false leaves the rows
        /// before it already updated.
        /// </summary>
        public bool MarkCriptoCodesAsUsed(System.Data.DataTable criptoTable)
        {
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "MarkCriptoCodesAsUsed");
                    return false;
                }

                foreach (System.Data.DataRow row in criptoTable.Rows)
                {
                    using SqlCommand updateCmd = new("update sCripto set isUsed = 1 where id = @id and isUsed = 0", sqConnection);
                    updateCmd.Parameters.AddWithValue("@id", row["id"]);
                    // A count other than one means the id is missing or already taken, and the
                    // method stops there with false.
                    if (updateCmd.ExecuteNonQuery() != 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: MarkCriptoCodesAsUsed");
                return false;
            }
        }

        /// <summary>
        /// Issues up to CNT codes for GTINs matching the LIKE pattern, using the marker to tag this
        /// batch. The marker has to be a value no other rows hold, because step two reads every row
        /// with isUsed = marker regardless of GTIN. A marker of 0 would select every free row.
        /// </summary>
        private List<GS1_Content> GetCroptoCodes(SqlConnection sqConnection, string GTIN, bool isUsed, int CNT, int marker)
        {
            List<GS1_Content> res = new List<GS1_Content>();
            string sqlText;
            // Step one tags the CNT oldest rows by CodeDate that are free, unchecked, unsent,
            // enabled and unexpired. A NULL or 0 CodeLife never expires. CodeLife 30 keeps a code
            // eligible until 30 days after its CodeDate.
            sqlText = string.Format("update sCripto set isUsed = {0} where id in (  SELECT TOP ({1}) id  from sCripto where " +
                    "GTIN like @gtin and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1 and (isnull(CodeLife, 0) = 0 or DATEADD(day, CodeLife, CodeDate) >= GETDATE()) order by CodeDate)", marker, CNT);
            SqlCommand cmd = new(sqlText, sqConnection);
            cmd.Parameters.AddWithValue("@gtin", GTIN ?? "");
            // When nothing was tagged the result is an empty list, not null.
            if (cmd.ExecuteNonQuery() == 0) return res;

            // Step two reads back the tagged rows. GetString throws if a key column is NULL.
            sqlText = string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93  from sCripto where isUsed ={0}", marker);
            cmd = new(sqlText, sqConnection);

            using (SqlDataReader sqlReader = cmd.ExecuteReader())
            {
                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read()) // построчно считываем данные
                    {
                        // The in-memory objects report isUsed 0 and isCheck 0, although the table
                        // rows end step three at isUsed = 1.
                        GS1_Content res_criptocode = new()
                        {
                            CriptoEn = true,
                            CriptoID = sqlReader.GetInt32(0),
                            s01_GTIN = sqlReader.GetString(1),
                            s21_SN = sqlReader.GetString(2),
                            s91_CriptoKey = sqlReader.GetString(3),
                            s92_CriptoTail = sqlReader.GetString(4),
                            s93_CriptoCode = sqlReader.GetString(5),
                            isCheck = 0,
                            isUsed = 0
                        };

                        res.Add(res_criptocode);
                    }
                }
            }

            /*
             * Теперь помечаем выбранные коды как использованные,
             * чтобы они не были выданы повторно
             */
            sqlText = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", marker);
            cmd = new(sqlText, sqConnection);

            // The update's row count is not checked; the list read in step two is returned as is.
            cmd.ExecuteNonQuery();
            return res;
        }

        /// <summary>
        /// Bulk-deletes codes and returns the affected row count, or -1 on failure. prodId &gt; 0
        /// takes precedence over orderId &gt; 0; with neither set, the whole table is targeted.
        /// isUsedOnly limits deletion to isUsed = 1, so rows at 0, -7 or other values stay.
        /// </summary>
        public int DeleteCriptoCodesFromDB(bool isUsedOnly, long prodId, long orderId)
        {
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteCriptoCodesFromDB");
                    return -1;
                }

                string sqlDelCripto;
                if (prodId > 0)
                {
                    // The product's Gtin acts as a LIKE pattern. If no sProduction row has that
                    // id, the subquery yields NULL and nothing is deleted.
                    sqlDelCripto = isUsedOnly ? $"delete sCripto where isUsed=1 and GTIN like (select Gtin from sProduction where id = {prodId})" :
                        $"delete sCripto where GTIN like (select Gtin from sProduction where id = {prodId})";
                }
                else if (orderId > 0)
                {
                    sqlDelCripto = isUsedOnly ? $"delete sCripto where isUsed=1 and orderId = {orderId}" :
                        $"delete sCripto where orderId = {orderId}";
                }
                else
                {
                    sqlDelCripto = isUsedOnly ? "delete sCripto  where isUsed=1" : "delete sCripto ";
                }

                SqlCommand cmd = new(sqlDelCripto, sqConnection);
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteCriptoCodesFromDB");
                return -1;
            }
        }

        /// <summary>
        /// With isDeepClear the table itself is dropped; otherwise all of its rows are deleted and
        /// the structure kept. True means the statement ran, whatever the row count.
        /// </summary>
        public bool DropTableFromDB(string TableName, bool isDeepClear)
        {
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DropTableFromDB");

                    return false;
                }

                SqlCommand cmd = new(isDeepClear ? $"drop table {TableName}" :
                $"delete from {TableName}", sqConnection);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DropTableFromDB");
                return false;
            }
        }

        /// <summary>
        /// Drops sCripto and rebuilds it from the description returned by
        /// SQL_Base_Class.getTableCripto. First comes a table with only the identity column, then
        /// one ALTER TABLE per field. If the drop throws, for example because the table is absent,
        /// nothing is recreated and the result is false.
        /// </summary>
        public bool FlushCriptoDB()
        {
            bool res = true;
            try
            {
                using SqlConnection sqConnection = new(ConnectionString.GetConnectionString());
                
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {

                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "FlushCriptoDB");
                    return false;
                }

                SqlCommand sqCommand = new("drop table sCripto", sqConnection);
                 sqCommand.ExecuteNonQuery();
                
                SQL_TableClass tCriptoClass = SQL_Base_Class.getTableCripto(SqlTypes.MSSQL);
                string sqlTxt;
                sqlTxt = $"CREATE TABLE {tCriptoClass.tName}({tCriptoClass.tIdentity} int IDENTITY)";
                // Results are combined with &=, so one failed step makes the final result false
                // while the remaining steps still run. Each log line shows the cumulative result.
                res &= SQL_Exec(sqCommand, sqlTxt);
                Common.Logging.LogSqlCatch($"Create table {tCriptoClass.tName} = {res}\r\n", "FlushCriptoDB");

                foreach (SQL_FieldClass fld in tCriptoClass.listFields)
                {
                    res &= SQL_Exec(sqCommand, $"ALTER TABLE {tCriptoClass.tName} ADD " +
                        $"{fld.fName} {fld.fType} {fld.fNull}  {(fld.fDefault == "" ? "" : "default " + fld.fDefault)}");

                    Common.Logging.LogSqlCatch($"Add new field {fld.fName} at {tCriptoClass.tName} = {res}\r\n",
                        "FlushCriptoDB");
                }
                return res;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "FlushCriptoDB");

                return false;
            }
        }

        /// <summary>
        /// Saves a line record. An ID of 0 marks a new line: a row holding only LineId is inserted,
        /// its identity is read back into linfo.ID, and LineUpdate then writes the remaining data
        /// on the same connection.
        /// </summary>
        public bool UpdateLineInfo(LineInfoClass linfo)
        {
            try
            {
                using SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString());
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "UpdateLineInfo");
                    return false;
                }

                if (linfo.ID == 0)
                {
                    SqlCommand cmd = new(string.Format("insert into sLines (LineId) values ({0})", linfo.LineId), sqConnection);
                    cmd.ExecuteNonQuery();

                    // IDENT_CURRENT('sLines') is converted to INT in SQL so GetValueLong receives
                    // a known type name.
                    cmd = new("SELECT  CONVERT(INT,IDENT_CURRENT('sLines'))", sqConnection);
                    using SqlDataReader sqlReader = cmd.ExecuteReader();


                    // If no row is read, linfo.ID stays 0 and LineUpdate is still called.
                    if (sqlReader.Read())
                    {
                        string TypeDB = sqlReader.GetDataTypeName(0).ToUpper();
                        object o = sqlReader.GetValue(0);
                        linfo.ID = GetValueLong(o, TypeDB);
                    }
                }
                // The reader was declared inside the if block, so it is disposed before this call
                // and the connection is free for LineUpdate's commands.
                return LineUpdate(mParent, linfo, sqConnection);

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "UpdateLineInfo");
                return false;
            }
        }

        /// <summary>
        /// Deletes one sLines row by Id and returns true only if a row was removed. An Id of 0 or
        /// less returns false without running a query.
        /// </summary>
        public bool DeleteLineInfo(long Id)
        {
            try
            {
                using SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString());
                // Open is synchronous here, so a connection failure throws and reaches the catch;
                // the state check mostly covers an open that returns without error.
                sqConnection.Open();

                if (sqConnection.State != ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteLineInfo");
                    return false;
                }

                if (Id > 0)
                {
                    string sqlTxt = $"delete from sLines where Id = {Id}";
                    SqlCommand cmd = new(sqlTxt, sqConnection);
                    if (cmd.ExecuteNonQuery() > 0)
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteLineInfo");
                return false;
            }
        }
    }
}
