/*
 * Builds PostgreSQL connection strings from a server, database, user and password held in
 * PG_ConnectString, which can be saved to and loaded from a plain text file with one value per
 * line. SQL_PgSQL takes the configured connection string and makes the sStaff rows of one line
 * match a source staff list, matching rows by UniqueID and doing all the work in a single
 * transaction. Store and the staff sync log any exception through Common.Logging and return false
 * or a failed result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace sql_lr4
{
    [Serializable]
    public class PG_ConnectString : ICloneable
    {
        /// <summary>
        /// Static application name formatted by GetConnectionApp; it is separate from the instance
        /// field _app.
        /// </summary>
        public static string _APP = "LabelRedo4";
        public string _app = "LabelRedo4";
        /// <summary>
        /// These defaults stay in place for any value a constructor does not set.
        /// </summary>
        public string _server = "127.0.0.1";
        public string _base = "dvbase_test";
        public string _user = "sa";
        public string _pwd = "sql";

        public PG_ConnectString() { }
        /// <summary>
        /// Array elements map in order to server, database, user and password. A shorter array
        /// keeps the defaults for the missing ones, so {"db:5433","base"} keeps user "sa". Extra
        /// elements are ignored, such as the fifth "PGSQL" line that Store writes.
        /// </summary>
        public PG_ConnectString(string[] str)
        {
            if (str.Length > 0) _server = str[0];
            if (str.Length > 1) _base = str[1];
            if (str.Length > 2) _user = str[2];
            if (str.Length > 3) _pwd = str[3];
        }
        public PG_ConnectString(string str1, string str2, string str3, string str4)
        {
            _server = str1;
            _base = str2;
            _user = str3;
            _pwd = str4;
        }
        public string GetConnectionString() { return GetConnectionString(30); }
        public static string GetConnectionApp()
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 4, 0, 0);
            return $"{_APP}_V{ver.Minor}.{ver.Build}_Rev{ver.Revision}R";
        }
        /// <summary>
        /// Returns null when the file is missing or has fewer than four lines, so callers must
        /// handle a missing configuration.
        /// </summary>
        public static PG_ConnectString? Load(string filename)
        {
            if (!File.Exists(filename)) return null;
            var str = File.ReadAllLines(filename);
            if (str.Length < 4) return null;
            return new PG_ConnectString(str);
        }
        public static bool Store(string filename, PG_ConnectString sql_str)
        {
            // The trailing "PGSQL" line is not read back by Load, because the array constructor
            // only uses indices 0 to 3.
            var str = new string[] { sql_str._server, sql_str._base, sql_str._user, sql_str._pwd, "PGSQL" };
            try
            {
                File.WriteAllLines(filename, str);
                return true;
            }
            catch (Exception ex) { Common.Logging.LogSqlCatch(ex, "Store"); return false; }
        }
        /// <summary>
        /// Unlike GetConnectionString, this version lowercases the database name and never splits a
        /// port out of _server; the timeout argument is not placed in the string.
        /// </summary>
        public string GetConnectionString_old(int timeout)
        {
            return $"Host={_server};Username={_user};Password={_pwd};Database={_base.ToLower()};";
        }
        public string GetConnectionString(int timeout)
        {
            // Поддержка формата Host:Port
            var hostPort = _server.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            // "db:5433" gives Host=db and Port = 5433. If the part after the colon is not a
            // number, or there is no such part (as in "db:", where the empty entry is removed),
            // the whole _server text becomes Host.
            if (hostPort.Length > 1 && int.TryParse(hostPort[1], out var port))
            {
                return $"Host={hostPort[0]};Port = {port};Username={_user};Password={_pwd};Database={_base}";
            }
            return $"Host={_server};Username={_user};Password={_pwd};Database={_base}";
        }
        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is an immutable string, so later
        /// changes to the copy's fields leave the original unchanged.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Holds an index and two ids. The constructor sets only index, so LastId and NewId start
        /// at zero.
        /// </summary>
        private class Renum
        {
            public long index;
            public long LastId;
            public long NewId;

            public Renum(long i)
            {
                index = i;
            }
        }

        /// <summary>
        /// Makes the line's sStaff rows match sourceStaff by UniqueID. It deletes line rows that
        /// are not in the source, inserts source entries that are not on the line, and then updates
        /// every source entry. Example: source {A,B} and line {B,C} delete C, insert A and report
        /// Updated=1 for B.
        /// </summary>
        public StaffSyncResult SyncStaffForLine(List<lable_redo_v4.StaffClass> sourceStaff, long lineId)
        {
            try
            {
                var sourceGuidSet = new HashSet<Guid>();
                foreach (var staff in sourceStaff)
                {
                    // The GUIDs are checked before any connection is opened, so a Guid.Empty or
                    // repeated UniqueID fails without touching the database.
                    if (staff.UniqueId == Guid.Empty || !sourceGuidSet.Add(staff.UniqueId))
                    {
                        return StaffSyncResult.Fail("В основной БД обнаружен пустой или повторяющийся UniqueID пользователя.");
                    }
                }

                // This exception, like any other raised here, is caught by the outer catch and
                // turned into a logged failure result.
                var connString = ConnectionString?.GetConnectionString() ?? throw new InvalidOperationException("Connection string is not configured");
                using var conn = new Npgsql.NpgsqlConnection(connString);
                conn.Open();
                using var tr = conn.BeginTransaction();
                try
                {
                    var lineGuidSet = new HashSet<Guid>();
                    var lineRows = new List<long>();
                    using (var selectCmd = new Npgsql.NpgsqlCommand("SELECT id, UniqueID FROM sStaff WHERE LineID = @LineID", conn, tr))
                    {
                        selectCmd.Parameters.AddWithValue("LineID", lineId);
                        using var reader = selectCmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var id = Convert.ToInt64(reader["id"]);
                            var guid = GetGuidValue(reader["UniqueID"]);
                            if (guid == Guid.Empty)
                            {
                                // Nothing has been written yet. Returning here disposes the
                                // transaction without a Commit.
                                return StaffSyncResult.Fail("В БД линии обнаружен некорректный UniqueID пользователя.");
                            }

                            // Every GUID found on the line is recorded, including rows about to be
                            // deleted. The insert step compares against this set.
                            lineGuidSet.Add(guid);
                            if (!sourceGuidSet.Contains(guid))
                            {
                                lineRows.Add(id);
                            }
                        }
                    }

                    var deleted = 0;
                    foreach (var id in lineRows)
                    {
                        // The extra LineID condition limits each delete to the line being synced,
                        // even though the id came from that line's own query.
                        using var deleteCmd = new Npgsql.NpgsqlCommand("DELETE FROM sStaff WHERE id = @Id AND LineID = @LineID", conn, tr);
                        deleteCmd.Parameters.AddWithValue("Id", id);
                        deleteCmd.Parameters.AddWithValue("LineID", lineId);
                        deleted += deleteCmd.ExecuteNonQuery();
                    }

                    var inserted = 0;
                    foreach (var staff in sourceStaff)
                    {
                        var guid = staff.UniqueId;
                        // Only GUIDs with no existing row on this line are inserted. Existing rows
                        // are left to the update loop.
                        if (!lineGuidSet.Contains(guid))
                        {
                            using var insertCmd = new Npgsql.NpgsqlCommand("INSERT INTO sStaff (UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate) VALUES (@UniqueID, @LineID, @StaffLogin, @StaffFullName, @Comment, @pwd, @StaffPermission, @StaffId, @StaffEAN13, @StaffField1, @EnterDate, @CreateDate)", conn, tr);
                            insertCmd.Parameters.AddWithValue("UniqueID", guid);
                            insertCmd.Parameters.AddWithValue("LineID", lineId);
                            insertCmd.Parameters.AddWithValue("StaffLogin", staff.Login);
                            insertCmd.Parameters.AddWithValue("StaffFullName", staff.FullName);
                            insertCmd.Parameters.AddWithValue("Comment", staff.Comment);
                            insertCmd.Parameters.AddWithValue("pwd", staff.Password);
                            insertCmd.Parameters.AddWithValue("StaffPermission", staff.Permission);
                            insertCmd.Parameters.AddWithValue("StaffId", staff.StaffId);
                            insertCmd.Parameters.AddWithValue("StaffEAN13", staff.Ean13);
                            insertCmd.Parameters.AddWithValue("StaffField1", staff.Field1);
                            insertCmd.Parameters.AddWithValue("EnterDate", staff.EnterDate);
                            insertCmd.Parameters.AddWithValue("CreateDate", staff.CreateDate);
                            inserted += insertCmd.ExecuteNonQuery();
                        }
                    }

                    var updated = 0;
                    // The update runs for every source entry, including rows just inserted, which
                    // are rewritten with the same values. Only entries that were already on the
                    // line count toward Updated.
                    foreach (var staff in sourceStaff)
                    {
                        var guid = staff.UniqueId;
                        using var updateCmd = new Npgsql.NpgsqlCommand("UPDATE sStaff SET LineID = @LineID, StaffLogin = @StaffLogin, StaffFullName = @StaffFullName, Comment = @Comment, pwd = @pwd, StaffPermission = @StaffPermission, StaffId = @StaffId, StaffEAN13 = @StaffEAN13, StaffField1 = @StaffField1, EnterDate = @EnterDate, CreateDate = @CreateDate WHERE UniqueID = @UniqueID AND LineID = @LineID", conn, tr);
                        updateCmd.Parameters.AddWithValue("UniqueID", guid);
                        updateCmd.Parameters.AddWithValue("LineID", lineId);
                        updateCmd.Parameters.AddWithValue("StaffLogin", staff.Login);
                        updateCmd.Parameters.AddWithValue("StaffFullName", staff.FullName);
                        updateCmd.Parameters.AddWithValue("Comment", staff.Comment);
                        updateCmd.Parameters.AddWithValue("pwd", staff.Password);
                        updateCmd.Parameters.AddWithValue("StaffPermission", staff.Permission);
                        updateCmd.Parameters.AddWithValue("StaffId", staff.StaffId);
                        updateCmd.Parameters.AddWithValue("StaffEAN13", staff.Ean13);
                        updateCmd.Parameters.AddWithValue("StaffField1", staff.Field1);
                        updateCmd.Parameters.AddWithValue("EnterDate", staff.EnterDate);
                        updateCmd.Parameters.AddWithValue("CreateDate", staff.CreateDate);
                        updateCmd.ExecuteNonQuery();
                        if (lineGuidSet.Contains(guid))
                        {
                            updated++;
                        }
                    }

                    // Deletes, inserts and updates become visible together only at this commit.
                    tr.Commit();
                    return new StaffSyncResult
                    {
                        Success = true,
                        Inserted = inserted,
                        Updated = updated,
                        Deleted = deleted
                    };
                }
                catch
                {
                    // Rolling back undoes any partial changes. Rethrowing lets the outer catch log
                    // the error and return the generic failure message.
                    tr.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, nameof(SyncStaffForLine));
                return StaffSyncResult.Fail("Ошибка синхронизации списка пользователей линии.");
            }
        }
    }
}
