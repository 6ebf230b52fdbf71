/*
 * Keeps the sCripto table of marking codes in PostgreSQL through Npgsql: it counts codes by state,
 * reserves free codes, copies one order's free codes into another, marks codes used, deletes codes
 * and thins out duplicates. Every public method that reaches the database opens its own connection
 * and waits for it up to CONNECTION_TIMEOUT. On failure it logs and returns a sentinel (null, -1,
 * -2 or false) instead of throwing. A code's state lives in the integer columns isUsed, isCheck,
 * isSend and isEnable, with CodeDate and CodeLife deciding expiry. isUsed also carries a caller's
 * marker value during reservation and the value -7 in the duplicate cleanup.
 * ReadFreeCriptoCodesForOrder returns the columns WriteCriptoCodesForOrder reads and the id that
 * MarkCriptoCodesAsUsed needs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Коды ЧЗ (sCripto)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        // Codes with CodeLife NULL or 0 never expire, others stay valid CodeLife days after CodeDate.
        private const string CriptoNotExpired = "(coalesce(CodeLife, 0) = 0 or CodeDate + make_interval(days => CodeLife) >= now())";

        /// <summary>
        /// Counts codes with uuid = 0 for one GTIN (LIKE pattern), or for every GTIN when GTIN is "".
        /// With OrderId the codes of no order are counted together with that order's codes. The
        /// states overlap, so All is not the sum of the others; only Free leaves out expired codes.
        /// Returns null when the connection fails or the query throws.
        /// </summary>
        public Common.CriptoStatistic? GetCriptoStatistic(string GTIN, long OrderId)
        {
            try
            {
                // When the connection string is not set, the throw lands in the catch below, so
                // the caller gets the usual null instead of an exception; the other methods repeat
                // this pattern.
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // Wait stops waiting after CONNECTION_TIMEOUT without cancelling the open, so
                    // the State check is what turns a slow open into a logged null; an open that
                    // faults makes Wait throw, and the catch handles that instead.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "GetCriptoStatistic");
                        return null;
                    }

                    // Worked: GTIN "" with OrderId 0 leaves just "uuid = 0"; GTIN "4600%" with
                    // OrderId 12 gives "uuid = 0 and GTIN like @gtin and (OrderId = 0 or OrderId =
                    // @orderId)". The same text goes into all five branches, so every counter
                    // looks at the same rows.
                    string where = "uuid = 0" + (GTIN == "" ? "" : " and GTIN like @gtin") + (OrderId > 0 ? " and (OrderId = 0 or OrderId = @orderId)" : "");
                    // Each union branch yields one (count, label) row, so a single round trip
                    // fills all five counters. Free also applies the expiry test: a code dated 10
                    // days ago with CodeLife 30 is still counted, but with CodeLife 5 it is not.
                    // ToUpload wants codes that are used, checked and enabled but not yet sent.
                    var cmd = new NpgsqlCommand(
                        $"select count(id), 'All' from sCripto where {where} " +
                        $"union all select count(id), 'Used' from sCripto where {where} and isUsed = 1 " +
                        $"union all select count(id), 'Checked' from sCripto where {where} and isCheck = 1 " +
                        $"union all select count(id), 'Free' from sCripto where {where} and isUsed = 0 and isCheck = 0 and isEnable = 1 and {CriptoNotExpired} " +
                        $"union all select count(id), 'ToUpload' from sCripto where {where} and isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0",
                        sqConnection);
                    cmd.Parameters.AddWithValue("@gtin", GTIN ?? "");
                    cmd.Parameters.AddWithValue("@orderId", OrderId);

                    var cInfo = new Common.CriptoStatistic();
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // count() comes back as a PostgreSQL bigint, so it is read as a long
                            // through GetValueLong and then narrowed to int.
                            int cnt = (int)GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper());
                            // Labels are matched upper-cased; an unknown label would be skipped
                            // and leave its counter at the default of a new CriptoStatistic.
                            switch (((string)reader.GetValue(1)).ToUpper())
                            {
                                case "ALL": cInfo.All = cnt; break;
                                case "USED": cInfo.Used = cnt; break;
                                case "CHECKED": cInfo.Checked = cnt; break;
                                case "FREE": cInfo.Free = cnt; break;
                                case "TOUPLOAD": cInfo.NeedToUpload = cnt; break;
                            }
                        }
                    }
                    return cInfo;
                }
            }
            catch (Exception e)
            {
                // Query errors and connection failures both end in null, so a caller cannot tell
                // them apart from the result alone.
                Common.Logging.LogSqlCatch(e, "PgSQL: GetCriptoStatistic");
                return null;
            }
        }

        /// <summary>
        /// Not read-only: the returned codes stay marked as used. Returns null on a connection
        /// failure or error.
        /// </summary>
        public List<GS1_Content>? ReadCodesFromCripto(string GTIN, bool isUsed, int Count, int Marker)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "ReadCodesFromCripto");
                        return null;
                    }
                    // The reservation runs on this open connection. An empty list means nothing
                    // matched; only null signals a failure.
                    return GetCriptoCodes(sqConnection, GTIN, Count, Marker);
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadCodesFromCripto");
                return null;
            }
        }

        /// <summary>
        /// Reserves up to count free, unchecked, unsent, enabled and unexpired codes, oldest
        /// CodeDate first: they are tagged with marker, read back by it and then set to 1. marker
        /// must be a value no other row holds.
        /// </summary>
        private static List<GS1_Content> GetCriptoCodes(NpgsqlConnection sqConnection, string GTIN, int count, int marker)
        {
            List<GS1_Content> res = new List<GS1_Content>();
            // Step one tags the chosen rows with marker instead of 1, so step two can read back
            // exactly this batch. Worked: count 3 with five eligible rows tags the three with the
            // oldest CodeDate, and ties go to the lower id. GTIN works as a LIKE pattern here as
            // well.
            var cmd = new NpgsqlCommand("update sCripto set isUsed = @marker where id in (select id from sCripto where " +
                                        $"GTIN like @gtin and isUsed = 0 and isCheck = 0 and isSend = 0 and isEnable = 1 and {CriptoNotExpired} " +
                                        "order by CodeDate, id limit @count)", sqConnection);
            cmd.Parameters.AddWithValue("@marker", marker);
            cmd.Parameters.AddWithValue("@gtin", GTIN ?? "");
            // PostgreSQL rejects a negative LIMIT, so a negative count is clamped to 0, which tags
            // nothing and returns an empty list.
            cmd.Parameters.AddWithValue("@count", Math.Max(count, 0));
            // With no rows tagged there is nothing to read back or release, so the empty list
            // returns without the other two statements.
            if (cmd.ExecuteNonQuery() == 0) return res;

            // This uses the same ordering as the update, so the list comes out oldest-first.
            cmd = new NpgsqlCommand("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93 from sCripto where isUsed = @marker order by CodeDate, id", sqConnection);
            cmd.Parameters.AddWithValue("@marker", marker);
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The objects report isUsed = 0 and isCheck = 0, the state the rows had before
                    // the reservation, although the rows themselves end with isUsed = 1. CriptoID
                    // carries the row id.
                    res.Add(new GS1_Content
                    {
                        CriptoEn = true,
                        CriptoID = GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper()),
                        s01_GTIN = Convert.ToString(reader.GetValue(1)) ?? "",
                        s21_SN = Convert.ToString(reader.GetValue(2)) ?? "",
                        s91_CriptoKey = Convert.ToString(reader.GetValue(3)) ?? "",
                        s92_CriptoTail = Convert.ToString(reader.GetValue(4)) ?? "",
                        s93_CriptoCode = Convert.ToString(reader.GetValue(5)) ?? "",
                        isCheck = 0,
                        isUsed = 0
                    });
                }
            }

            // Теперь помечаем выбранные коды как использованные, чтобы они не были выданы повторно
            cmd = new NpgsqlCommand("update sCripto set isUsed = 1 where isUsed = @marker", sqConnection);
            cmd.Parameters.AddWithValue("@marker", marker);
            // Each of the three statements commits on its own. Once this one runs, no row keeps
            // the marker value.
            cmd.ExecuteNonQuery();
            return res;
        }

        public int GetFreeCriptoCountForOrder(long orderId)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "GetFreeCriptoCountForOrder");
                        return -1;
                    }

                    // Counts every row of the order with isUsed = 0, whatever its isCheck,
                    // isEnable or expiry. This is the same filter ReadFreeCriptoCodesForOrder
                    // uses, so on an unchanged table the count equals the number of rows that
                    // method returns.
                    var cmd = new NpgsqlCommand("select count(id) from sCripto where OrderId = @orderId and isUsed = 0", sqConnection);
                    cmd.Parameters.AddWithValue("@orderId", orderId);
                    object? res = cmd.ExecuteScalar();
                    // count() always yields a row, so null is only a fallback to 0. Failure is
                    // marked by -1, which no count can be.
                    return res == null ? 0 : Convert.ToInt32(res);
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: GetFreeCriptoCountForOrder");
                return -1;
            }
        }

        /// <summary>
        /// The free codes of the order, oldest CodeDate first; null on failure.
        /// </summary>
        public DataTable? ReadFreeCriptoCodesForOrder(long orderId)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "ReadFreeCriptoCodesForOrder");
                        return null;
                    }

                    // Leaving OrderId and LineId in the output is harmless for the copy, because
                    // WriteCriptoCodesForOrder replaces them with its own targets.
                    string sql = """
                        select id, PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005,
                        CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate
                        from sCripto
                        where OrderId = @orderId and isUsed = 0
                        order by CodeDate, id
                        """;
                    DataTable dataTable = new DataTable("sCripto");
                    using (var da = new NpgsqlDataAdapter(sql, sqConnection))
                    {
                        // The adapter built its SelectCommand from sql and sqConnection, so the
                        // parameter is bound there before Fill runs it and creates the columns in
                        // dataTable.
                        da.SelectCommand!.Parameters.AddWithValue("@orderId", orderId);
                        da.Fill(dataTable);
                    }
                    return dataTable;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadFreeCriptoCodesForOrder");
                return null;
            }
        }

        /// <summary>
        /// Copies the rows (columns as from ReadFreeCriptoCodesForOrder) into targetOrderId on
        /// lineId as free codes, all in one transaction. A code already in the target order is
        /// skipped. progress gets the number of rows done. A null or empty table writes nothing and
        /// counts as success.
        /// </summary>
        public bool WriteCriptoCodesForOrder(DataTable criptoTable, long targetOrderId, Guid targetOrderUuid, int lineId, Action<int>? progress = null)
        {
            // Returns before any connection is opened, so an empty copy cannot fail.
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "WriteCriptoCodesForOrder");
                        return false;
                    }

                    // A single transaction covers all inserts. If any row throws, the rollback
                    // below removes every row this call already inserted, so the target order gets
                    // all rows or none.
                    using (NpgsqlTransaction transaction = sqConnection.BeginTransaction())
                    {
                        try
                        {
                            int total = criptoTable.Rows.Count;
                            int done = 0;
                            foreach (DataRow row in criptoTable.Rows)
                            {
                                // The not-exists guard runs inside the same transaction and sees
                                // rows inserted earlier in this loop, so two identical rows in
                                // criptoTable produce one insert. A match needs the target order
                                // and all five code columns equal. isUsed is written as 0 whatever
                                // the source row holds.
                                using var insertCmd = new NpgsqlCommand(
                                    """
                                    insert into sCripto (PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005, CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate)
                                    select @plu, @lineId, @orderId, @orderUuid, @gtin, @serial, @c91, @c92, @c93, @c8005, @codeType, @codeLife, @uuid, 0, @isCheck, @isSend, @isEnable, @codeDate
                                    where not exists (
                                    select 1 from sCripto
                                    where OrderId = @orderId and GTIN = @gtin and Serial = @serial and CRIPTO91 = @c91 and CRIPTO92 = @c92 and CRIPTO93 = @c93)
                                    """,
                                    sqConnection,
                                    transaction);

                                // Null columns fall back to 0 or "", isEnable to 1 and CodeDate to now.
                                insertCmd.Parameters.AddWithValue("@plu", CriptoInt(row, "PLU", 0));
                                // lineId, targetOrderId and targetOrderUuid replace the source
                                // row's LineId, OrderId and OrderUUId, which are never read.
                                insertCmd.Parameters.AddWithValue("@lineId", lineId);
                                insertCmd.Parameters.AddWithValue("@orderId", targetOrderId);
                                insertCmd.Parameters.AddWithValue("@orderUuid", targetOrderUuid);
                                insertCmd.Parameters.AddWithValue("@gtin", CriptoText(row, "GTIN"));
                                insertCmd.Parameters.AddWithValue("@serial", CriptoText(row, "Serial"));
                                insertCmd.Parameters.AddWithValue("@c91", CriptoText(row, "CRIPTO91"));
                                insertCmd.Parameters.AddWithValue("@c92", CriptoText(row, "CRIPTO92"));
                                insertCmd.Parameters.AddWithValue("@c93", CriptoText(row, "CRIPTO93"));
                                insertCmd.Parameters.AddWithValue("@c8005", CriptoText(row, "CRIPTO8005"));
                                insertCmd.Parameters.AddWithValue("@codeType", CriptoInt(row, "CodeType", 0));
                                insertCmd.Parameters.AddWithValue("@codeLife", CriptoInt(row, "CodeLife", 0));
                                // uuid is copied unchanged, so copies of rows whose uuid is not 0
                                // stay outside GetCriptoStatistic's counts.
                                insertCmd.Parameters.AddWithValue("@uuid", CriptoInt(row, "uuid", 0));
                                insertCmd.Parameters.AddWithValue("@isCheck", CriptoInt(row, "isCheck", 0));
                                insertCmd.Parameters.AddWithValue("@isSend", CriptoInt(row, "isSend", 0));
                                insertCmd.Parameters.AddWithValue("@isEnable", CriptoInt(row, "isEnable", 1));
                                // A DateTime is kept, and a string is parsed with the current
                                // culture's rules. Anything else, DBNull included, becomes the
                                // current local time. A missing column, here or in the helpers,
                                // throws and rolls back the whole copy.
                                insertCmd.Parameters.AddWithValue("@codeDate", row["CodeDate"] switch
                                {
                                    DateTime date => date,
                                    string text when DateTime.TryParse(text, out DateTime parsed) => parsed,
                                    _ => DateTime.Now
                                });
                                insertCmd.ExecuteNonQuery();

                                // Worked: with total 1000 the step is 10, so progress gets 1, 10,
                                // 20 … 1000; with total 50 the step 0 is raised to 1 and every row
                                // is reported.
                                done++;
                                // The first row, the last one and about every 1% in between.
                                if (progress != null && (done == 1 || done == total || done % Math.Max(1, total / 100) == 0))
                                    progress(done);
                            }

                            // The commit runs only after the last row. If it throws, the catch
                            // below still runs and reports false.
                            transaction.Commit();
                            return true;
                        }
                        catch (Exception e)
                        {
                            // Undoes every insert of this call. If the rollback itself throws, the
                            // outer catch logs it and still returns false.
                            transaction.Rollback();
                            Common.Logging.LogSqlCatch(e, "PgSQL: WriteCriptoCodesForOrder transaction");
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: WriteCriptoCodesForOrder");
                return false;
            }
        }

        /// <summary>
        /// DBNull gives nullValue. Any other value goes through Convert.ToInt32, so a long, a
        /// decimal or a numeric string is accepted, while non-numeric text throws FormatException
        /// and fails the whole copy.
        /// </summary>
        private static int CriptoInt(DataRow row, string column, int nullValue)
        {
            return row[column] == DBNull.Value ? nullValue : Convert.ToInt32(row[column]);
        }

        /// <summary>
        /// DBNull becomes an empty string, and any other value becomes its string form, so the
        /// insert never receives a null text parameter.
        /// </summary>
        private static string CriptoText(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? "" : Convert.ToString(row[column]) ?? "";
        }

        /// <summary>
        /// Marks each row used by id while it is still free. Stops with false at the first row that
        /// is already used or gone; rows before it stay marked.
        /// </summary>
        public bool MarkCriptoCodesAsUsed(DataTable criptoTable)
        {
            if (criptoTable == null || criptoTable.Rows.Count == 0)
            {
                return true;
            }

            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "MarkCriptoCodesAsUsed");
                        return false;
                    }

                    // Each update commits by itself, with no transaction around the loop.
                    foreach (DataRow row in criptoTable.Rows)
                    {
                        using var updateCmd = new NpgsqlCommand("update sCripto set isUsed = 1 where id = @id and isUsed = 0", sqConnection);
                        // Convert.ToInt64 accepts whatever numeric type the id column holds. A
                        // DBNull id throws, and the method returns false.
                        updateCmd.Parameters.AddWithValue("@id", Convert.ToInt64(row["id"]));
                        // The isUsed = 0 condition makes the update a claim: a row taken or
                        // deleted in the meantime changes zero rows and ends the loop. Worked:
                        // with three rows where the second is already used, the first is marked,
                        // false is returned and the third is untouched.
                        if (updateCmd.ExecuteNonQuery() != 1)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: MarkCriptoCodesAsUsed");
                return false;
            }
        }

        /// <summary>
        /// prodId takes precedence over orderId; with both at 0 or below the whole table is cleared
        /// (only used codes with isUsedOnly). Returns the rows deleted, or -1 on failure.
        /// </summary>
        public int DeleteCriptoCodesFromDB(bool isUsedOnly, long prodId, long orderId)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteCriptoCodesFromDB");
                        return -1;
                    }

                    // Worked: prodId 5 with orderId 9 uses only the GTIN clause. The production
                    // row's Gtin serves as a LIKE pattern. If no sProduction row has that id, the
                    // subquery yields null, nothing matches and 0 is returned.
                    string where = prodId > 0 ? "GTIN like (select Gtin from sProduction where id = @prodId)"
                        : orderId > 0 ? "OrderId = @orderId"
                        : "true";
                    // The "true" branch keeps the statement valid when only the isUsed filter, or
                    // no filter at all, is appended.
                    var cmd = new NpgsqlCommand($"delete from sCripto where {where}{(isUsedOnly ? " and isUsed = 1" : "")}", sqConnection);
                    cmd.Parameters.AddWithValue("@prodId", prodId);
                    cmd.Parameters.AddWithValue("@orderId", orderId);
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: DeleteCriptoCodesFromDB");
                return -1;
            }
        }

        /// <summary>
        /// Finds codes stored more than once (same GTIN, serial and the three crypto parts) among
        /// the rows the filters leave. A group holding isUsed = -7 rows is thinned among those rows,
        /// any other group among its free rows (isUsed &lt;= 0); one copy stays when all copies are
        /// of that kind. Returns the number of rows deleted, or that would be deleted when
        /// isRealDelete is false; -1 when the connection fails, -2 on an error, which is shown.
        /// </summary>
        public int DeleteDoubleCodes(bool isNotUse, bool isNotChecked, bool isRealDelete)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteDoubleCodes");
                        return -1;
                    }

                    // This filter narrows only the grouping query. In the delete below, only
                    // isNotChecked adds its condition again; the isUsed part there comes from each
                    // group's kind.
                    string sqlUsage = "";
                    if (isNotUse & isNotChecked)
                    {
                        sqlUsage = "where isUsed <= 0 and isCheck = 0 ";
                    }
                    else if (isNotUse)
                    {
                        sqlUsage = "where isUsed <= 0";
                    }
                    else if (isNotChecked)
                    {
                        sqlUsage = "where isCheck = 0";
                    }

                    // Each entry holds one duplicated code, whether its group has -7 rows, whether
                    // every candidate row goes, and how many rows that comes to.
                    var replicas = new List<(GS1_Content crp, bool discarded, bool deleteEvery, int delEntries)>();
                    // Per group it reads the total copies, the copies with isUsed = -7, the copies
                    // with any other isUsed, and the copies with isUsed <= 0, which also include
                    // the -7 ones. Only groups with more than one copy among the filtered rows
                    // come back.
                    var cmd = new NpgsqlCommand("select GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, count(GTIN), " +
                                                "sum(case when isUsed = -7 then 1 else 0 end), " +
                                                "sum(case when isUsed <> -7 then 1 else 0 end), " +
                                                "sum(case when isUsed <= 0 then 1 else 0 end) " +
                                                $"from sCripto {sqlUsage} group by GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93 having count(GTIN) > 1", sqConnection);
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            GS1_Content crptoRepl = new()
                            {
                                s01_GTIN = (string)reader.GetValue(0),
                                s21_SN = (string)reader.GetValue(1),
                                s91_CriptoKey = (string)reader.GetValue(2),
                                s92_CriptoTail = (string)reader.GetValue(3),
                                s93_CriptoCode = (string)reader.GetValue(4)
                            };
                            int repCount = Convert.ToInt32(reader.GetValue(5));
                            int isUsedM = Convert.ToInt32(reader.GetValue(6));
                            int isUsedDelete = Convert.ToInt32(reader.GetValue(7));
                            int isAvail = Convert.ToInt32(reader.GetValue(8));

                            // Worked: copies with isUsed -7, 0, 1 give isUsedM 1 and isUsedDelete
                            // 2, so the single -7 copy goes. Copies 0, 0, 1 give isAvail 2, below
                            // repCount 3, so both free copies go and the used one stays. Copies 0,
                            // 0 or -7, -7 lose one and keep one.
                            bool discard = isUsedM > 0;
                            bool deleteEvery;
                            int entriesToDel;
                            if (discard)
                            {
                                deleteEvery = isUsedDelete > 0;
                                entriesToDel = deleteEvery ? isUsedM : Math.Max(isUsedM - 1, 0);
                            }
                            else
                            {
                                deleteEvery = repCount > isAvail;
                                entriesToDel = deleteEvery ? isAvail : Math.Max(isAvail - 1, 0);
                            }
                            // A group whose count works out to zero needs no delete and is left
                            // out of both the dry-run sum and the delete loop.
                            if (entriesToDel > 0)
                            {
                                replicas.Add((crptoRepl, discard, deleteEvery, entriesToDel));
                            }
                        }
                    }

                    // The dry run reports the planned total and leaves the table as it is.
                    if (!isRealDelete)
                    {
                        return replicas.Sum(x => x.delEntries);
                    }

                    int delCount = 0;
                    foreach ((GS1_Content crp, bool discard, bool everyDelete, int entriesToDel) in replicas)
                    {
                        // isNotChecked is applied again so that checked copies, already left out
                        // of the counts, are not deleted either.
                        string selectors = (discard ? "isUsed = -7" : "isUsed <= 0") + (isNotChecked ? " and isCheck = 0" : "");
                        string match = "GTIN = @gtin and Serial = @serial and CRIPTO91 = @s91 and CRIPTO92 = @s92 and CRIPTO93 = @s93";
                        // Without everyDelete the lowest ids go, so the copy with the highest id stays.
                        cmd = new NpgsqlCommand(everyDelete
                            ? $"delete from sCripto where {selectors} and {match}"
                            : $"delete from sCripto where id in (select id from sCripto where {selectors} and {match} order by id limit @count)", sqConnection);
                        cmd.Parameters.AddWithValue("@gtin", crp.s01_GTIN);
                        cmd.Parameters.AddWithValue("@serial", crp.s21_SN);
                        cmd.Parameters.AddWithValue("@s91", crp.s91_CriptoKey);
                        cmd.Parameters.AddWithValue("@s92", crp.s92_CriptoTail);
                        cmd.Parameters.AddWithValue("@s93", crp.s93_CriptoCode);
                        cmd.Parameters.AddWithValue("@count", entriesToDel);
                        // The total counts rows actually deleted, so it can differ from a dry-run
                        // figure if the table changed in between.
                        delCount += cmd.ExecuteNonQuery();
                    }
                    return delCount;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: DeleteDoubleCodes");
                // Unlike the other methods, this one also shows the error to the user through
                // mParent. The -2 keeps it apart from the -1 of a failed connection.
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return -2;
            }
        }
    }
}
