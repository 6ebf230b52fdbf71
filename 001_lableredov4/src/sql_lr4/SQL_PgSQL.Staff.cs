/*
 * Reads and saves the users of production lines in the sStaff table. ReadStaffForLine turns rows
 * into StaffClass objects and accepts their changes, which gives UpdateStaff a baseline of
 * original values. UpdateStaff writes deletions, then updates, then inserts in one transaction,
 * guarding deletes and updates with original-value checks built from StaffEditableColumns. When a
 * guarded statement touches no row, StaffLoginInDb runs on the same connection and transaction to
 * tell a changed row from a vanished one. The caller's list is changed only after a successful
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Пользователи линий (sStaff)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        private static readonly string[] StaffEditableColumns =
        {
            "LineID",
            "StaffLogin",
            "StaffFullName",
            "Comment",
            "pwd",
            "StaffPermission",
            "StaffId",
            "StaffEAN13",
            "StaffField1"
        };

        /// <summary>
        /// The users of the line together with those of no line (LineID 0); every user when lineId
        /// is below 0. Returns null on error or when a row has no UniqueID.
        /// </summary>
        public List<StaffClass>? ReadStaffForLine(long lineId)
        {
            try
            {
                var result = new List<StaffClass>();
                // A missing connection string throws here, and the catch below turns that into a
                // null result.
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var connection = new NpgsqlConnection(connStr))
                {
                    connection.Open();
                    // For example, lineId 3 selects rows with LineID 0 or 3, while lineId -1
                    // selects every row; both are sorted by id.
                    using (var command = new NpgsqlCommand(
                               "SELECT UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate FROM sStaff" +
                               (lineId < 0 ? "" : " WHERE LineID = 0 OR LineID = @LineID") + " ORDER BY id",
                               connection))
                    {
                        command.Parameters.AddWithValue("@LineID", lineId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var uniqueId = GetGuidValue(reader["UniqueID"]);
                                // A single row with an empty UniqueID discards every row read so
                                // far, because the method returns null instead of a partial list.
                                if (uniqueId == Guid.Empty)
                                {
                                    return null;
                                }

                                // Casting with "as DateTime?" turns DBNull into null, so a missing
                                // EnterDate or CreateDate becomes the current local time.
                                var staff = new StaffClass
                                {
                                    UniqueId = uniqueId,
                                    LineId = Convert.ToInt32(reader["LineID"]),
                                    Login = Convert.ToString(reader["StaffLogin"]) ?? "",
                                    FullName = Convert.ToString(reader["StaffFullName"]) ?? "",
                                    Comment = Convert.ToString(reader["Comment"]) ?? "",
                                    Password = Convert.ToString(reader["pwd"]) ?? "",
                                    Permission = Convert.ToInt32(reader["StaffPermission"]),
                                    StaffId = Convert.ToInt32(reader["StaffId"]),
                                    Ean13 = Convert.ToString(reader["StaffEAN13"]) ?? "",
                                    Field1 = Convert.ToString(reader["StaffField1"]) ?? "",
                                    EnterDate = reader["EnterDate"] as DateTime? ?? DateTime.Now,
                                    CreateDate = reader["CreateDate"] as DateTime? ?? DateTime.Now
                                };
                                // Accepting changes marks the loaded values as original, so an
                                // unedited user yields no changed fields in UpdateStaff.
                                staff.AcceptChanges();
                                result.Add(staff);
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadStaffForLine");
                return null;
            }
        }

        /// <summary>
        /// Deletes, updates and inserts the users in one transaction. Unless overwriteConflicts is
        /// set, a deleted or changed user must still hold its original values; the first user that
        /// does not rolls everything back and comes back as a conflict.
        /// </summary>
        public Common.DatabaseSaveResult UpdateStaff(List<StaffClass> staff, bool overwriteConflicts)
        {
            var result = new Common.DatabaseSaveResult();
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var connection = new NpgsqlConnection(connStr))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        // A user that is both new and deleted never reached the database, so all
                        // three loops skip it and the RemoveAll after the commit drops it.
                        foreach (var item in staff.Where(item => item.IsDeleted && !item.IsNew))
                        {
                            // IS NOT DISTINCT FROM makes NULL match NULL. A plain "=" would reject
                            // any row whose original value was null.
                            var concurrencyClause = overwriteConflicts
                                ? ""
                                : " AND " + string.Join(" AND ", StaffEditableColumns.Select(column => $"{column} IS NOT DISTINCT FROM @Old{column}"));
                            using (var command = new NpgsqlCommand($"DELETE FROM sStaff WHERE UniqueID = @UniqueID{concurrencyClause}", connection, transaction))
                            {
                                command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                                if (!overwriteConflicts)
                                {
                                    foreach (var column in StaffEditableColumns)
                                    {
                                        command.Parameters.AddWithValue($"@Old{column}", item.GetOriginalValue(column));
                                    }
                                }
                                // The existence query runs only when nothing was deleted. A row
                                // that is already gone counts as deleted, not as a conflict. A row
                                // that is still there failed the value check, meaning someone else
                                // changed it.
                                if (command.ExecuteNonQuery() == 0 && StaffLoginInDb(connection, transaction, item.UniqueId) != null)
                                {
                                    result.Conflicts.Add(new Common.DatabaseSaveConflict
                                    {
                                        RecordId = item.UniqueId,
                                        RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "",
                                        Fields = { "Запись пользователя" }
                                    });
                                    // Rolling back undoes the deletes made earlier in this call,
                                    // so a conflict leaves the table exactly as it was.
                                    transaction.Rollback();
                                    return result;
                                }
                            }
                        }

                        foreach (var item in staff.Where(item => !item.IsNew && !item.IsDeleted))
                        {
                            // Only the changed columns are set and checked. Concurrent edits to
                            // other columns of the same user therefore do not conflict. For
                            // example, changing only Comment checks Comment alone.
                            var changedFields = item.GetChangedFields();
                            if (changedFields.Count == 0)
                            {
                                continue;
                            }

                            var assignments = string.Join(", ", changedFields.Select(column => $"{column} = @New{column}"));
                            var concurrencyClause = overwriteConflicts
                                ? ""
                                : " AND " + string.Join(" AND ", changedFields.Select(column => $"{column} IS NOT DISTINCT FROM @Old{column}"));
                            using (var command = new NpgsqlCommand($"UPDATE sStaff SET {assignments} WHERE UniqueID = @UniqueID{concurrencyClause}", connection, transaction))
                            {
                                command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                                foreach (var column in changedFields)
                                {
                                    command.Parameters.AddWithValue($"@New{column}", item.GetCurrentValue(column));
                                    if (!overwriteConflicts)
                                    {
                                        command.Parameters.AddWithValue($"@Old{column}", item.GetOriginalValue(column));
                                    }
                                }

                                // Zero rows means either the user no longer exists or a checked
                                // column holds another value. The IsDeleted test below tells the
                                // two cases apart.
                                if (command.ExecuteNonQuery() == 0)
                                {
                                    result.Conflicts.Add(new Common.DatabaseSaveConflict
                                    {
                                        RecordId = item.UniqueId,
                                        RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "",
                                        IsDeleted = StaffLoginInDb(connection, transaction, item.UniqueId) == null
                                    });
                                    // The index ^1 refers to the conflict added just above. Its
                                    // Fields list names the columns this save tried to change.
                                    result.Conflicts[^1].Fields.AddRange(changedFields);
                                    transaction.Rollback();
                                    return result;
                                }
                            }
                        }

                        // Inserts carry no concurrency check. A failing insert, such as one with a
                        // duplicate UniqueID, goes to the catch. The transaction is then disposed
                        // without Commit, so nothing from this call is kept.
                        foreach (var item in staff.Where(item => item.IsNew && !item.IsDeleted))
                        {
                            using (var command = new NpgsqlCommand(
                                       "INSERT INTO sStaff (UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate) " +
                                       "VALUES (@UniqueID, @LineID, @StaffLogin, @StaffFullName, @Comment, @pwd, @StaffPermission, @StaffId, @StaffEAN13, @StaffField1, @EnterDate, @CreateDate)",
                                       connection,
                                       transaction))
                            {
                                command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                                foreach (var column in StaffEditableColumns)
                                {
                                    // The parameters are named "@" plus the column name to match
                                    // the literal VALUES list.
                                    command.Parameters.AddWithValue($"@{column}", item.GetCurrentValue(column));
                                }
                                command.Parameters.AddWithValue("@EnterDate", item.EnterDate);
                                command.Parameters.AddWithValue("@CreateDate", item.CreateDate);
                                command.ExecuteNonQuery();
                            }
                        }

                        // The commit comes before any change to the list. After a conflict or an
                        // error, the caller's users keep their flags and original values, so the
                        // save can be retried.
                        transaction.Commit();
                        staff.RemoveAll(item => item.IsDeleted);
                        foreach (var item in staff)
                        {
                            item.AcceptChanges();
                        }
                        result.Success = true;
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: UpdateStaff");
                // Conflicts collected before the exception are lost. The caller receives only the
                // failure message.
                return Common.DatabaseSaveResult.Fail("Не удалось сохранить пользователей в БД.");
            }
        }

        /// <summary>
        /// The result is null when no row has this UniqueID. A row whose StaffLogin is NULL returns
        /// DBNull, which still counts as existing in both callers.
        /// </summary>
        private static object? StaffLoginInDb(NpgsqlConnection connection, NpgsqlTransaction transaction, Guid uniqueId)
        {
            using var command = new NpgsqlCommand("SELECT StaffLogin FROM sStaff WHERE UniqueID = @UniqueID", connection, transaction);
            command.Parameters.AddWithValue("@UniqueID", uniqueId);
            return command.ExecuteScalar();
        }
    }
}
