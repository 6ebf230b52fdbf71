/*
 * Opens and describes a PostgreSQL database for the application: it runs single statements, reads
 * the stored structure version and the server version, and makes the live schema match the table
 * list from SQL_Base_Class. PgSQL_Exec runs schema statements on one reused command without a
 * transaction, while SQL_ExecTransaction wraps each statement in its own transaction and retries
 * server errors. The GetValue helpers turn raw reader values into long, int or Guid, using the
 * PostgreSQL type name to pick the cast. CreateOrTestDB leans on NormalizePgType to decide whether
 * a column type really differs. Every failure is logged through Common.Logging and reported as
 * false, 0, -1 or Guid.Empty rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using lable_redo_v4;
using lable_redo_v4.Views;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Подключение к БД PostgreSQL, версии и структура БД
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Built once in the constructor from server, database, user and password.
        /// </summary>
        PG_ConnectString? ConnectionString;
        /// <summary>
        /// Snapshot taken after the last successful RestoreData or StoreData; null until then.
        /// </summary>
        DataBaseClass? mShildRestored;
        const int CONNECTION_TIMEOUT = 5000; // Таймаут в миллисекундах (5 секунд)

        /// <summary>
        /// Starts empty and is only handed out by GetDBVersion here.
        /// </summary>
        private string Version = "";
        /// <summary>
        /// Filled by UpdateServerVersion as "major.minor"; stays "" until a readable server version
        /// arrives.
        /// </summary>
        private string SQLVersion = "";
        /// <summary>
        /// Reason of the last refused StoreData, "" when it saved or failed for another reason.
        /// </summary>
        public string LastStoreError { get; private set; } = "";
        MainWindow mParent;
        private int countprocess_glob = 0;

        /// <summary>
        /// Only stores the owner window and the connection parts; no connection is opened here.
        /// </summary>
        public SQL_PgSQL(MainWindow _parent, string serv, string db, string user, string pw)
        {
            mParent = _parent;
            ConnectionString = new PG_ConnectString(serv, db, user, pw);
        }

        public string GetDBVersion()
        {
            return Version;
        }

        public string GetServerVersion()
        {
            return SQLVersion;
        }

        /// <summary>
        /// Runs without a transaction on the caller's command, so parameters already attached to it
        /// remain. Any exception is logged with the query and becomes false.
        /// </summary>
        private static bool PgSQL_Exec(NpgsqlCommand sqCommand, string query)
        {
            try
            {
                // Overwriting CommandText lets CreateOrTestDB push many different statements
                // through one command object.
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"PgSQL_Exec: {query}");
                return false;
            }
        }

        /// <summary>
        /// For callers that only need success and not the number of affected rows.
        /// </summary>
        private bool SQL_ExecTransaction(NpgsqlConnection sqConnection, List<Sql_Pars>? qparams, string query, IsolationLevel iLevel, string source)
        {
            return SQL_ExecTransaction(sqConnection, qparams, query, iLevel, source, out _);
        }

        /// <summary>
        /// Runs one statement in its own transaction. A server error rolls back and is tried again,
        /// four attempts in all with 20 ms between them; any other exception gives false at once.
        /// iUpdate is the row count of the statement, -1 on failure.
        /// </summary>
        private bool SQL_ExecTransaction(NpgsqlConnection sqConnection, List<Sql_Pars>? qparams, string query, IsolationLevel iLevel, string source, out int iUpdate)
        {
            // Attempt counter; the loop test c++ < 3 lets c run 0, 1, 2, 3, so the body runs at
            // most four times and the log's Cnt shows which attempt failed.
            int c = 0;
            bool bErrorCatched = false;
            do
            {
                // A fresh transaction each attempt, because the previous one was rolled back.
                NpgsqlTransaction sqTrans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (NpgsqlCommand sqCommand = new NpgsqlCommand(query, sqConnection, sqTrans))
                    {
                        if (qparams != null)
                        {
                            foreach (Sql_Pars p in qparams)
                            {
                                // A null value is sent as DBNull.Value so the parameter reaches
                                // the server as SQL NULL.
                                sqCommand.Parameters.AddWithValue(p.name, p.value ?? DBNull.Value);
                            }
                        }
                        iUpdate = sqCommand.ExecuteNonQuery();
                    }
                    sqTrans.Commit();
                    // A success is logged only when it follows a retry, so the log pairs each
                    // rollback with its later commit.
                    if (bErrorCatched)
                    {
                        Common.Logging.LogSqlCatch("Commit", $"PgSQL: Step OK = \"{source}\", Cnt = {c}");
                    }
                    return true;
                }
                catch (NpgsqlException ex)
                {
                    Common.Logging.LogSqlCatch(ex, $"PgSQL: Step RollBack = \"{source}\", Cnt = {c}");
                    try
                    {
                        // Rollback must succeed before another attempt; if it throws, the loop
                        // ends at once with false.
                        sqTrans.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        Common.Logging.LogSqlCatch(exRollback, $"PgSQL: RollBack = \"{source}\"");
                        iUpdate = -1;
                        return false;
                    }
                    // Short pause before the next attempt, e.g. to let a conflicting transaction
                    // finish.
                    System.Threading.Thread.Sleep(20);
                    bErrorCatched = true;
                }
                catch (Exception ex)
                {
                    Common.Logging.LogSqlCatch(ex, $"PgSQL SQL_ExecTransaction:{source}:{query}");
                    iUpdate = -1;
                    return false;
                }
            } while (c++ < 3);

            // Reached only after four server errors, each rolled back successfully.
            iUpdate = -1; // Ошибка
            return false;
        }

        /// <summary>
        /// dataType is the upper-cased PostgreSQL type name from GetDataTypeName ("INTEGER",
        /// "BIGINT", ...). NULL gives 0; other types go through their text, and text that does not
        /// parse gives 0.
        /// </summary>
        private static long GetValueLong(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return 0;
            }
            // Upper-cased again, so callers may pass the name in either case.
            switch (dataType.ToUpper())
            {
                case "INTEGER":
                    return (int)dataValue;
                case "BIGINT":
                    return (long)dataValue;
                case "SMALLINT":
                    return (short)dataValue;
                default:
                    // Other types go through text: a NUMERIC 42 becomes "42" and then 42, while
                    // 42.5 gives "42.5", fails to parse and falls through to 0.
                    if (long.TryParse(string.Format("{0}", dataValue), out long val))
                    {
                        return val;
                    }
                    break;
            }
            return 0;
        }

        private static int GetValueInt(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return 0;
            }
            switch (dataType.ToUpper())
            {
                case "INTEGER":
                    return (int)dataValue;
                case "BIGINT":
                    return (int)(long)dataValue;
                case "SMALLINT":
                    return (short)dataValue;
                case "BOOLEAN":
                    // A boolean becomes 1 or 0, so flags stored as BOOLEAN can be read as int.
                    return (bool)dataValue ? 1 : 0;
                default:
                    // Same text fallback as GetValueLong: text "7" gives 7, "abc" gives 0.
                    if (int.TryParse(string.Format("{0}", dataValue), out int val))
                    {
                        return val;
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// A uuid column arrives as Guid. NULL, unparsable text or a byte array that is not 16
        /// bytes long give Guid.Empty.
        /// </summary>
        private static Guid GetValueGuid(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return Guid.Empty;
            }
            // The catch turns any unexpected failure into Guid.Empty and logs the type name it was
            // given.
            try
            {
                if (dataValue is Guid guidValue)
                {
                    return guidValue;
                }
                if (dataValue is byte[] dataBytes)
                {
                    return dataBytes.Length == 16 ? new Guid(dataBytes) : Guid.Empty;
                }
                // Text in a form Guid.TryParse accepts becomes a Guid; anything else becomes
                // Guid.Empty.
                return Guid.TryParse(dataValue.ToString(), out Guid dataGuid) ? dataGuid : Guid.Empty;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"PgSQL: GetValueGuid dataType = {dataType}");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Used where the column type is unknown; the empty type name only appears in the error
        /// log.
        /// </summary>
        private static Guid GetGuidValue(object value)
        {
            return GetValueGuid(value, "");
        }

        /// <summary>
        /// Version of the stored structure from sVer. With several rows the highest version counts.
        /// A missing table or an empty one gives false with both outputs 0.
        /// </summary>
        private static bool GetVersion(NpgsqlConnection sqConnection, out int version, out int revision)
        {
            try
            {
                // Sorting by Version then Revision, both descending, with limit 1 returns the
                // highest pair, e.g. rows (2,5) and (3,1) give 3 and 1.
                using (NpgsqlCommand sqCommand = new NpgsqlCommand("select Version, Revision from sVer order by Version desc, Revision desc limit 1", sqConnection))
                using (NpgsqlDataReader dataReader = sqCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        // GetDataTypeName reports lower-case names such as "integer", upper-cased
                        // here to hit GetValueInt's cases.
                        version = GetValueInt(dataReader.GetValue(0), dataReader.GetDataTypeName(0).ToUpper());
                        revision = GetValueInt(dataReader.GetValue(1), dataReader.GetDataTypeName(1).ToUpper());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PgSQL GetVersion");
            }
            // Reached both when the query throws and when sVer has no rows.
            version = revision = 0;
            return false;
        }

        /// <summary>
        /// Server version as major * 10000 + minor (150004 for 15.4), -1 when it cannot be read.
        /// </summary>
        private static int GetVersionSQL(NpgsqlConnection sqConnection)
        {
            try
            {
                using (NpgsqlCommand sqCommand = new NpgsqlCommand("SHOW server_version_num", sqConnection))
                {
                    // SHOW returns text, so the value is formatted and parsed; "150004" gives
                    // 150004, and a null or non-numeric result falls through to -1.
                    if (int.TryParse(string.Format("{0}", sqCommand.ExecuteScalar()), out int val))
                    {
                        return val;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PgSQL GetVersionSQL");
            }
            return -1;
        }

        /// <summary>
        /// 150004 gives "15.4". A negative value leaves SQLVersion unchanged.
        /// </summary>
        private void UpdateServerVersion(int versionServer)
        {
            if (versionServer >= 0)
            {
                // The integer division gives the major part and the remainder the minor part:
                // 150004 / 10000 = 15 and 150004 % 10000 = 4.
                SQLVersion = $"{versionServer / 10000}.{versionServer % 10000}";
            }
        }

        /// <summary>
        /// Brings the database in line with SQL_Base_Class.GetSqlTableList: creates missing tables
        /// and columns, changes column types and nullability that differ from the list. PostgreSQL
        /// keeps unquoted names in lower case, so names are compared that way. isUpdate reports
        /// whether anything had to change. A failed table or column creation is only logged; a
        /// failed type or nullability change returns false at once.
        /// </summary>
        public bool CreateOrTestDB(NpgsqlConnection sqConnection, bool isInit, out bool isUpdate)
        {
            isUpdate = false;
            try
            {
                // Each table of the list is handled in turn; an exception in any query ends the
                // whole pass through the outer catch.
                foreach (SQL_TableClass table in SQL_Base_Class.GetSqlTableList(SqlTypes.PgSQL))
                {
                    // Looked up only in the current schema and by lower-cased name, so a list name
                    // like "Labels" matches the stored "labels".
                    var sqCommand = new NpgsqlCommand("SELECT count(*) FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = lower(@tableName)", sqConnection);
                    sqCommand.Parameters.AddWithValue("@tableName", table.tName);
                    // count(*) comes back as bigint, hence Convert.ToInt64 rather than a cast to
                    // int.
                    bool isTable = Convert.ToInt64(sqCommand.ExecuteScalar()) > 0;
                    // An empty command reused by every PgSQL_Exec call below for this table.
                    sqCommand = new NpgsqlCommand("", sqConnection);

                    if (!isTable)
                    {
                        isUpdate = true;
                        // The table starts with only its identity key column; every list column is
                        // then added by ALTER TABLE like an ordinary new column.
                        bool isSucc = PgSQL_Exec(sqCommand, string.Format("CREATE TABLE {0}({1} INTEGER PRIMARY KEY generated always as identity NOT NULL)", table.tName, table.tIdentity));
                        Common.Logging.LogSqlCatch(string.Format("Create table {0} = {1}\r\n", table.tName, isSucc), "CreateOrTestDB");
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            // E.g. field Qty with type INTEGER, fNull "NOT NULL" and default 0
                            // gives "ALTER TABLE T ADD Qty INTEGER NOT NULL  default 0".
                            isSucc = PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                                                            table.tName,
                                                                            field.fName,
                                                                            field.fType,
                                                                            field.fNull,
                                                                            field.fDefault == "" ? "" : "default " + field.fDefault));
                            Common.Logging.LogSqlCatch(string.Format("Create field {0} = {1}\r\n", field.fName, isSucc), "CreateOrTestDB");
                        }
                        // A new table gets its init queries once, whatever isInit says.
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            isSucc = PgSQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                        // A new table skips the column checks and the isInit/no-init queries
                        // below, since it was just built from the list.
                        continue;
                    }

                    // проверка всех полей
                    foreach (SQL_FieldClass field in table.listFields)
                    {
                        // to_regclass gives NULL for an unknown table, so no row is returned;
                        // attnum > 0 excludes system columns and attisdropped excludes dropped
                        // ones. The row holds the server's type spelling and whether NULL is
                        // allowed.
                        var fieldCommand = new NpgsqlCommand("SELECT format_type(a.atttypid, a.atttypmod), NOT a.attnotnull FROM pg_attribute a " +
                                                             "WHERE a.attrelid = to_regclass(lower(@tableName)) AND a.attname = lower(@fieldName) AND a.attnum > 0 AND NOT a.attisdropped", sqConnection);
                        fieldCommand.Parameters.AddWithValue("@tableName", table.tName);
                        fieldCommand.Parameters.AddWithValue("@fieldName", field.fName);
                        bool isField = false;
                        string fType = "";
                        bool isFieldNullable = true;
                        // The reader is closed before any ALTER runs on the same connection, as
                        // Npgsql allows only one open reader per connection.
                        using (var dataReader = fieldCommand.ExecuteReader())
                        {
                            if (dataReader.Read())
                            {
                                fType = (string)dataReader.GetValue(0);
                                isFieldNullable = (bool)dataReader.GetValue(1);
                                isField = true;
                            }
                        }

                        // A missing column is added with the list's full definition, so its type
                        // and nullability need no further check.
                        if (!isField)
                        {// Создать новое поле
                            isUpdate = true;
                            bool isSucc = PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                                                                 table.tName,
                                                                                 field.fName,
                                                                                 field.fType,
                                                                                 field.fNull,
                                                                                 field.fDefault == "" ? "" : "default " + field.fDefault));
                            Common.Logging.LogSqlCatch(string.Format("Add new field {1} at {0} = {2}\r\n", table.tName, field.fName, isSucc), "CreateOrTestDB");
                            continue;
                        }

                        // Both spellings are normalized first: list "VARCHAR(50)" and server
                        // "character varying(50)" both become "VARCHAR(50)", so nothing changes.
                        if (NormalizePgType(field.fType) != NormalizePgType(fType))
                        {// Изменить тип поля: старый default может не привестись к новому типу
                            isUpdate = true;
                            // The && chain stops at the first failed step; the USING cast converts
                            // the existing values, e.g. "USING Qty::BIGINT", and the default is
                            // put back only when the list has one.
                            bool isSucc = PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ALTER COLUMN {1} DROP DEFAULT", table.tName, field.fName))
                                && PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ALTER COLUMN {1} TYPE {2} USING {1}::{2}", table.tName, field.fName, field.fType))
                                && (field.fDefault == "" || PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ALTER COLUMN {1} SET DEFAULT {2}", table.tName, field.fName, field.fDefault)));
                            Common.Logging.LogSqlCatch(string.Format("Change type {0}.{1} {2} -> {3} = {4}\r\n", table.tName, field.fName, fType, field.fType, isSucc), "CreateOrTestDB");
                            if (!isSucc)
                            {
                                return false;
                            }
                        }

                        // isFieldNullable is true for a nullable column, so equality means a
                        // mismatch: the list wants NOT NULL on a nullable column, or allows NULL
                        // on a NOT NULL column.
                        bool wantNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");
                        if (wantNotNull == isFieldNullable)
                        {
                            isUpdate = true;
                            bool isSucc;
                            if (wantNotNull)
                            {
                                // Rows holding NULL get the default first, or SET NOT NULL fails.
                                isSucc = (field.fDefault == "" || PgSQL_Exec(sqCommand, string.Format("UPDATE {0} SET {1} = {2} WHERE {1} IS NULL", table.tName, field.fName, field.fDefault)))
                                    && PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ALTER COLUMN {1} SET NOT NULL", table.tName, field.fName));
                            }
                            else
                            {
                                // Dropping NOT NULL needs no data change, since existing values
                                // all satisfy a nullable column.
                                isSucc = PgSQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ALTER COLUMN {1} DROP NOT NULL", table.tName, field.fName));
                            }
                            if (!isSucc)
                            {
                                return false;
                            }
                        }
                    }

                    // For tables that already existed, isInit picks which query list runs;
                    // failures of these queries are only logged and do not stop the pass.
                    if (isInit)
                    {
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            bool isSucc = PgSQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        foreach (string sql in table.listFieldNoInitQuery)
                        {
                            bool isSucc = PgSQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // isUpdate may already be true here, since changes made before the exception are
                // not undone.
                Common.Logging.LogSqlCatch(ex, "PgSQL: CreateOrTestDB");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Brings a type name to one spelling, so the list's "INT", "VARCHAR(50)" or "TIMESTAMP"
        /// match the server's "integer", "character varying(50)" or "timestamp without time zone".
        /// </summary>
        private static string NormalizePgType(string typeName)
        {
            // Trims, upper-cases and collapses runs of whitespace, so "character  varying" becomes
            // "CHARACTER VARYING".
            string t = System.Text.RegularExpressions.Regex.Replace((typeName ?? "").Trim().ToUpper(), @"\s+", " ");
            // Removes spacing around type arguments: "NUMERIC (10, 2)" becomes "NUMERIC(10,2)".
            t = t.Replace(" (", "(").Replace(", ", ",");
            // "CHARACTER VARYING" is replaced before "CHARACTER"; the other order would leave
            // "CHAR VARYING", which matches nothing.
            t = t.Replace("CHARACTER VARYING", "VARCHAR").Replace("CHARACTER", "CHAR")
                 .Replace("TIMESTAMP WITHOUT TIME ZONE", "TIMESTAMP").Replace("TIMESTAMP WITH TIME ZONE", "TIMESTAMPTZ")
                 .Replace("TIME WITHOUT TIME ZONE", "TIME").Replace("DOUBLE PRECISION", "FLOAT8").Replace("DECIMAL", "NUMERIC");
            // Maps the remaining aliases to one name; only exact whole names match, so "INT4(10)"
            // or any name with arguments passes through unchanged.
            switch (t)
            {
                case "INT":
                case "INT4":
                // A serial column is stored as integer, so SERIAL and BIGSERIAL in the list must
                // compare equal to INTEGER and BIGINT from the server.
                case "SERIAL":
                    return "INTEGER";
                case "INT8":
                case "BIGSERIAL":
                    return "BIGINT";
                case "INT2":
                    return "SMALLINT";
                case "BOOL":
                    return "BOOLEAN";
                case "FLOAT4":
                    return "REAL";
                case "CHAR":
                    // A bare CHAR has length 1 and the server reports it as character(1), which
                    // the replacements above turn into CHAR(1).
                    return "CHAR(1)";
            }
            return t;
        }
    }
}
