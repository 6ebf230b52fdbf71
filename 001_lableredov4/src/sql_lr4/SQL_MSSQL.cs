/*
 * Keeps an application data set in sync with a SQL Server database, and creates or upgrades that
 * database's tables to match the MSSQL table definitions returned by SQL_Base_Class. StoreNewData
 * opens a connection and checks that the sVer table reports version 5.40. If that version cannot
 * be read, it builds the schema through CreateOrTestDB. It then inserts printers, shild rows,
 * fields, images, productions and fonts, carrying new database ids from parent rows into the rows
 * that reference them. Afterwards it reloads the data, keeps a copy in mShildRestored, and
 * isDBChanged compares the caller's data with that copy. Schema changes run as separate retried
 * transactions through SQL_ExecTransaction, and column type changes use a temporary-column swap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using Avalonia.Threading;
using Views = lable_redo_v4.Views;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Built once in the constructor; StoreNewData opens a fresh connection from it each time
        /// it runs.
        /// </summary>
        MSSQL_ConnectString ConnectionString;
        /// <summary>
        /// Copy of the data as reloaded after the last successful StoreNewData. It is null until
        /// then, and isDBChanged compares against it.
        /// </summary>
        DataBaseClass mShildRestored;
        /// <summary>
        /// Bounds how long StoreNewData waits on OpenAsync. If the open has not finished within
        /// 5000 ms, the connection state is not Open and the store is abandoned with a logged
        /// error.
        /// </summary>
        const int CONNECTION_TIMEOUT = 5000; // Таймаут в миллисекундах (5 секунд)

        private string Version = "";
        private string SQLVersion = "";
        /// <summary>
        /// Owner window, used for message boxes and passed on to the insert helpers.
        /// </summary>
        Views.MainWindow mParent;
        private int countprocess_glob = 0;

        /// <summary>
        /// Only records the parent and builds the connection string; no connection is opened here.
        /// </summary>
        public SQL_MSSQL(Views.MainWindow _parent, string serv, string db, string user, string pw)
        {
            mParent = _parent;
            ConnectionString = new MSSQL_ConnectString(serv, db, user, pw);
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
        /// Reuses the caller's command object by replacing its text, so any parameters already on
        /// it stay attached. Every exception is logged together with the query and turned into
        /// false. Callers in CreateOrTestDB only log that result and carry on with the next
        /// statement.
        /// </summary>
        private static bool SQL_Exec(SqlCommand sqCommand, string query)
        {
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"MSSQL_Exec: {query}");
                return false;
            }
        }
        //Remove DEFAULT constraint on column before ALTER COLUMN (type migration).
        private bool MsDropDefaultConstraint(SqlConnection sqConnection, string tableName, string columnName)
        {
            // Finds the default constraint bound to the column through the system catalog views,
            // matching by table name and column name. SQL Server refuses to drop or retype a
            // column while a default constraint is bound to it, so this must run before the column
            // is dropped.
            string sqlFind =
                @"SELECT dc.Name FROM sys.tables t INNER JOIN sys.default_constraints dc ON t.object_id = dc.parent_object_id
            INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND c.column_id = dc.parent_column_id
            WHERE t.Name = @tableName AND c.Name = @columnName";
            string constraintName = "";
            using (var cmd = new SqlCommand(sqlFind, sqConnection))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName);
                cmd.Parameters.AddWithValue("@columnName", columnName);
                using (var dataReader = cmd.ExecuteReader())
                {
                    // Only the first row is read, since a column can carry at most one default
                    // constraint.
                    if (dataReader.HasRows && dataReader.Read())
                    {
                        constraintName = string.Format("{0}", dataReader.GetValue(0));
                    }
                }
            }

            // An empty name means no default constraint exists, so there is nothing to drop and
            // the step counts as successful.
            if (constraintName == "")
            {
                return true;
            }

            // The constraint name is formatted into the statement rather than passed as a
            // parameter, because identifiers in DDL cannot be parameters. The drop runs in its own
            // retried transaction.
            var sqlUpdate = string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", tableName, constraintName);
            return SQL_ExecTransaction(sqConnection, null, sqlUpdate,
                                        System.Data.IsolationLevel.ReadUncommitted,
                string.Format("MsDropDefaultConstraint {0}.{1}", tableName, columnName));
        }

        // Batched UPDATE by id-range chunks to keep per-transaction log small.
        private bool MsFillColumnByBatches(SqlConnection sqConnection, string tableName, string setExpression,
                                            string whereExpression, int batchSize, string source)
        {
            // Walks the table by id (keyset paging): each round takes the highest id among the
            // next batchSize matching rows above lastId, then updates that id range. Example with
            // batchSize 50000 and matching ids 1..120000: the ranges are (0,50000], (50000,100000]
            // and (100000,120000]. The next lookup then finds no rows and the loop ends. Rows with
            // id 0 or below are never reached, and the table must have a column named id.
            long lastId = 0;
            while (true)
            {
                object maxObj;
                using (var cmd = new SqlCommand(string.Format(
                    "SELECT max(id) FROM (SELECT TOP ({3}) id FROM {0} WHERE id > {1} AND {2} ORDER BY id) t",
                    tableName, lastId, whereExpression, batchSize), sqConnection))
                {
                    maxObj = cmd.ExecuteScalar();
                }

                // MAX over an empty set yields NULL, which arrives as DBNull. That signals no
                // matching rows are left above lastId.
                if (maxObj == null || maxObj == System.DBNull.Value)
                {
                    break;
                }

                long batchMaxId = Convert.ToInt64(maxObj);
                // The where expression is repeated in the UPDATE, so rows inside the id range that
                // do not match it are left untouched.
                string sqlUpdate = string.Format(
                    "UPDATE {0} SET {1} WHERE id > {2} AND id <= {3} AND {4}",
                    tableName, setExpression, lastId, batchMaxId, whereExpression);

                // Each batch commits on its own. A failed batch stops the loop and returns false,
                // but batches committed before it stay applied.
                if (!SQL_ExecTransaction(sqConnection, null, sqlUpdate, System.Data.IsolationLevel.ReadUncommitted, source))
                {
                    return false;
                }

                // lastId strictly increases each round, so the loop ends even if some rows still
                // match the condition after their update.
                lastId = batchMaxId;
            }

            return true;
        }

        // Apply DEFAULT, and NOT NULL if fNull contains it, preserving existing values (COALESCE semantics).
        private bool MsApplyFieldConstraints(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            // A null default is treated as no default. The NOT NULL wish is detected by a
            // case-insensitive substring search of fNull, so both "not null" and "NOT NULL" count.
            string defaultValue = field.fDefault ?? "";
            bool wantNotNull = ((field.fNull ?? "").ToUpper()).Contains("NOT NULL");

            if (defaultValue != "")
            {
                // Existing NULLs are replaced with the default before anything else, so the later
                // ALTER COLUMN ... NOT NULL does not fail on them. The default text is inserted
                // into the SET expression as raw SQL, for example "Qty = 0".
                if (wantNotNull)
                {
                    if (!MsFillColumnByBatches(sqConnection, table.tName,
                                                string.Format("{0} = {1}", field.fName, defaultValue),
                                                string.Format("{0} IS NULL", field.fName),
                                                50000,
                                                $"MsApplyFieldConstraints.FillDefault {table.tName}.{field.fName}"))
                    {
                        return false;
                    }
                }

                // Counts default constraints already on this column. A new one is added only when
                // the count is zero, so an existing default with a different value is kept as is.
                string checkDefaultSql =
                    @"SELECT count(*) FROM sys.default_constraints dc
                INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
                WHERE dc.parent_object_id = OBJECT_ID(@tableName) AND c.name = @fieldName";
                int defaultCount = 0;
                using (var cmd = new SqlCommand(checkDefaultSql, sqConnection))
                {
                    cmd.Parameters.AddWithValue("@tableName", table.tName);
                    cmd.Parameters.AddWithValue("@fieldName", field.fName);
                    object result = cmd.ExecuteScalar();
                    if (result != null && result != System.DBNull.Value)
                    {
                        defaultCount = Convert.ToInt32(result);
                    }
                }
                if (defaultCount == 0)
                {
                    // The constraint is named DF_<table>_<field>, for example DF_Orders_Status. It
                    // is cut to 120 characters to stay under SQL Server's 128-character identifier
                    // limit.
                    string defaultName = string.Format("DF_{0}_{1}", table.tName, field.fName);
                    if (defaultName.Length > 120)
                    {
                        defaultName = defaultName.Substring(0, 120);
                    }
                    string addDefaultQuery = string.Format("ALTER TABLE {0} ADD CONSTRAINT {1} DEFAULT {2} FOR {3}",
                                                            table.tName, defaultName, defaultValue, field.fName);
                    if (!SQL_ExecTransaction(sqConnection, null, addDefaultQuery,
                                            System.Data.IsolationLevel.ReadUncommitted,
                                            string.Format("MsApplyFieldConstraints.SetDefault {0}.{1}", table.tName, field.fName)))
                    {
                        return false;
                    }
                }
            }

            // NOT NULL is applied whether or not a default was set. With a default, the NULLs were
            // already filled above.
            if (wantNotNull)
            {
                if (defaultValue == "")
                {
                    // With no default to fill them, any remaining NULL rows would make the ALTER
                    // fail. They are counted first, and the step is refused with a logged count
                    // instead.
                    string checkNullSql = string.Format("SELECT count(*) FROM {0} WHERE {1} IS NULL",
                                                        table.tName, field.fName);
                    long nullCount = 0;
                    using (var cmd = new SqlCommand(checkNullSql, sqConnection))
                    {
                        object result = cmd.ExecuteScalar();
                        if (result != null && result != System.DBNull.Value)
                        {
                            nullCount = Convert.ToInt64(result);
                        }
                    }
                    if (nullCount > 0)
                    {
                        Common.Logging.LogSqlCatch($"Cannot set NOT NULL for {table.tName}.{field.fName}: {nullCount} NULL rows found", "MsApplyFieldConstraints");
                        return false;
                    }
                }

                // ALTER COLUMN needs the full type restated, so fType from the definition is
                // repeated alongside NOT NULL.
                string alterQuery = string.Format("ALTER TABLE {0} ALTER COLUMN {1} {2} NOT NULL",
                                                    table.tName, field.fName, field.fType);
                if (!SQL_ExecTransaction(sqConnection, null, alterQuery,
                                        System.Data.IsolationLevel.ReadUncommitted,
                                        string.Format("MsApplyFieldConstraints.SetNotNull {0}.{1}", table.tName, field.fName)))
                {
                    return false;
                }
            }

            return true;
        }

        // Column-Swap: add tmp column of target type, TRY_CONVERT values, drop old column, rename tmp, enforce constraints.
        private bool MsMigrateColumnType(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            // The temporary column name is the field name plus a suffix; for example, Weight
            // becomes Weight_tmp_mg. It is added as nullable so the ADD succeeds on tables that
            // already hold rows.
            string tmpFieldName = string.Format("{0}_tmp_mg", field.fName);
            string addTmpQuery = string.Format("ALTER TABLE {0} ADD {1} {2} NULL",
                                                table.tName, tmpFieldName, field.fType);
            if (!SQL_ExecTransaction(sqConnection, null, addTmpQuery,
                                    System.Data.IsolationLevel.ReadUncommitted,
                                    string.Format("MsMigrateColumnType.AddTmp {0}.{1}", table.tName, field.fName)))
            {
                return false;
            }

            // TRY_CONVERT yields NULL instead of raising an error when a value cannot be
            // converted. The filter picks rows with a source value and an empty temporary column,
            // and the copy runs in 50000-row batches.
            if (!MsFillColumnByBatches(sqConnection, table.tName,
                                        string.Format("{0} = TRY_CONVERT({1}, {2})", tmpFieldName, field.fType, field.fName),
                                        string.Format("{1} IS NOT NULL AND {0} IS NULL", tmpFieldName, field.fName),
                                        50000,
                                        string.Format("MsMigrateColumnType.FillTmp {0}.{1}", table.tName, field.fName)))
            {
                return false;
            }

            // A row whose source is not NULL but whose temporary value is NULL failed conversion.
            // If any exist, the migration stops before the original column is dropped, so the
            // original data is left in place.
            string checkLossSql = string.Format("SELECT count(*) FROM {0} WHERE {1} IS NOT NULL AND {2} IS NULL",
                                                table.tName, field.fName, tmpFieldName);
            long lossCount = 0;
            using (var cmd = new SqlCommand(checkLossSql, sqConnection))
            {
                object result = cmd.ExecuteScalar();
                if (result != null && result != System.DBNull.Value)
                {
                    lossCount = Convert.ToInt64(result);
                }
            }
            if (lossCount > 0)
            {
                Common.Logging.LogSqlCatch(string.Format("Type migration failed for {0}.{1}: {2} values cannot be converted to {3}",
                                                            table.tName, field.fName, lossCount, field.fType), "MsMigrateColumnType");
                return false;
            }

            // The old column's default constraint must go first, or SQL Server rejects the DROP
            // COLUMN.
            if (!MsDropDefaultConstraint(sqConnection, table.tName, field.fName))
            {
                return false;
            }

            string dropOldQuery = string.Format("ALTER TABLE {0} DROP COLUMN {1}", table.tName, field.fName);
            if (!SQL_ExecTransaction(sqConnection, null, dropOldQuery,
                                    System.Data.IsolationLevel.ReadUncommitted,
                                    string.Format("MsMigrateColumnType.DropOld {0}.{1}", table.tName, field.fName)))
            {
                return false;
            }

            // sp_rename takes the quoted 'table.column' form and gives the temporary column the
            // original field name. It runs only after the old column is gone, so the names cannot
            // clash.
            string renameQuery = string.Format("EXEC sp_rename '{0}.{1}', '{2}', 'COLUMN'",
                                                table.tName, tmpFieldName, field.fName);
            if (!SQL_ExecTransaction(sqConnection, null, renameQuery,
                                    System.Data.IsolationLevel.ReadUncommitted,
                                    string.Format("MsMigrateColumnType.RenameTmp {0}.{1}", table.tName, field.fName)))
            {
                return false;
            }

            // The swapped-in column was created nullable with no default, so the definition's
            // default and NOT NULL are applied now.
            return MsApplyFieldConstraints(sqConnection, table, field);
        }

        // MSSQL-safe ADD field: each constraint in its own SQL_ExecTransaction call (MSSQL forbids multi-statement ADD).
        private bool MsAddFieldSafely(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            // The column is always added as nullable with no default, which works on non-empty
            // tables. Defaults and NOT NULL are then applied separately by
            // MsApplyFieldConstraints, which fills existing rows first.
            string addFieldQuery = string.Format("ALTER TABLE {0} ADD {1} {2} NULL",
                                                    table.tName, field.fName, field.fType);
            if (!SQL_ExecTransaction(sqConnection, null, addFieldQuery,
                                    System.Data.IsolationLevel.ReadUncommitted,
                                    string.Format("MsAddFieldSafely.Add {0}.{1}", table.tName, field.fName)))
            {
                return false;
            }
            return MsApplyFieldConstraints(sqConnection, table, field);
        }
        

        private bool SQL_ExecTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, System.Data.IsolationLevel iLevel, string source)
        {
            
            int iUpdate;
            // Convenience overload for callers that do not need the affected-row count.
            return SQL_ExecTransaction(sqConnection, qparams, query, iLevel, source, out iUpdate);
        }

        private bool SQL_ExecTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, System.Data.IsolationLevel iLevel, string source, out int iUpdate)
        {
            // The loop condition c++ < 3 lets the body run with c = 0, 1, 2 and 3, giving up to
            // four attempts. The logged Cnt shows which attempt it was.
            int c = 0;
            bool bErrorCatched = false;
            do
            {
                // Each attempt opens a new transaction at the caller's isolation level. All DDL
                // helpers in this class pass ReadUncommitted.
                SqlTransaction sqTrans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    // The command is bound to the transaction, because SqlClient rejects commands
                    // on a connection with a pending transaction unless the command's Transaction
                    // is set.
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, sqTrans))
                    {
                        sqCommand.CommandText = query;
                        // A null list means the query runs without parameters. Otherwise each name
                        // and value is added exactly as given.
                        if (qparams != null)
                        {
                            foreach (Sql_Pars p in qparams)
                            {
                                sqCommand.Parameters.AddWithValue(p.name, p.value);
                            }
                        }
                        // Rows affected as reported by ExecuteNonQuery. DDL statements report -1
                        // here.
                        iUpdate = sqCommand.ExecuteNonQuery();
                    }
                    sqTrans.Commit();
                    // Success is logged only when an earlier attempt had failed, recording which
                    // attempt finally committed.
                    if (bErrorCatched)
                    {
                        Common.Logging.LogSqlCatch("Commit", $"MSSQL: Step OK = \"{source}\", Cnt = {c}");
                    }
                    return true;
                }
                catch (SqlException ex)
                {
                    // Only SqlException triggers a retry: the transaction is rolled back and the
                    // thread pauses 20 ms before the next attempt.
                    Common.Logging.LogSqlCatch(ex, $"MSSQL: Step RollBack = \"{source}\", Cnt = {c}");
                    sqTrans.Rollback();
                    System.Threading.Thread.Sleep(20);
                    bErrorCatched = true;
                }
                catch (Exception ex)
                {
                    // Any other exception is not retried: it is logged with the query, and the
                    // method reports failure at once.
                    Common.Logging.LogSqlCatch(ex, $"MSSQL SQL_ExecTransaction:{source}:{query}");
                    iUpdate = -1;
                    return false;
                }
            } while (c++ < 3);

            // Reached only when all four attempts ended in SqlException.
            iUpdate = -1; // Ошибка
            return false;
        }

        private static long GetValueLong(object dataValue, string dataType)
        {
            // Chooses the conversion from the SQL type name. INT and BIGINT are unboxed directly,
            // so the boxed value must be exactly int or long; DBNull in those cases throws
            // InvalidCastException. Any other type goes through its text form, and text that will
            // not parse gives 0.
            switch (dataType.ToUpper())
            {
                case "INT":
                    return (int)dataValue;
                case "BIGINT":
                    return (Int64)dataValue;
                default:
                    if (Int64.TryParse(string.Format("{0}", dataValue), out Int64 val))
                    {
                        return val;
                    }
                    break;
            }
            return 0;
        }

        private static int GetValueInt(object dataValue, string dataType)
        {
            // Same scheme as GetValueLong. BIGINT is narrowed by an explicit cast, so values
            // outside the int range do not come through intact. SERVERPROPERTY returns
            // sql_variant, so the server-version reads land in the default branch and are parsed
            // from text.
            switch (dataType.ToUpper())
            {
                case "INT":
                    return (int)dataValue;
                case "BIGINT":
                    return (int)(Int64)dataValue;
                default:
                    if (int.TryParse(string.Format("{0}", dataValue), out int val))
                    {
                        return val;
                    }
                    break;
            }
            return 0;
        }

        private static Guid GetValueGuid(object dataValue, string dataType)
        {
            // Every failure path returns Guid.Empty, so callers cannot tell a missing value from
            // an unreadable one.
            if (dataValue == null || dataValue == System.DBNull.Value)
            {
                return Guid.Empty;
            }
            try
            {
                if (dataValue is Guid)
                {
                    return (Guid)dataValue;
                }

                string dataString = dataValue as string;
                if (dataString != null)
                {
                    if (Guid.TryParse(dataString, out Guid dataGuidFromString))
                    {
                        return dataGuidFromString;
                    }
                    return Guid.Empty;
                }

                // Only a 16-byte array becomes a Guid. The Guid(byte[]) constructor reads the
                // first three groups in little-endian order, the layout SQL Server uses for
                // uniqueidentifier bytes.
                if (dataValue is byte[] dataBytes)
                {
                    try
                    {
                        return dataBytes.Length == 16 ? new Guid(dataBytes) : Guid.Empty;
                    }
                    catch (Exception ex)
                    {
                        Common.Logging.LogSqlCatch(ex, "MSSQL: GetValueGuid byte[]");
                        return Guid.Empty;
                    }
                }

                // Fallback for any other type: its text form is parsed, and Empty is returned if
                // that fails.
                return Guid.TryParse(dataValue.ToString(), out Guid dataGuid) ? dataGuid : Guid.Empty;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"MSSQL: GetValueGuid dataType = {dataType}");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Reads the first row of the sVer table; both columns must be int, or GetInt32 throws. A
        /// missing table, an empty table or any error gives false with both outputs set to 0.
        /// StoreNewData treats false as a database without schema.
        /// </summary>
        private static bool GetVersion(SqlConnection sqConnection, out int version, out int revision)
        {
            string sqlQ = "select Version, Revision from sVer";
            try
            {
                SqlCommand sqCommand = new SqlCommand(sqlQ, sqConnection);
                using (var dataReader = sqCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        version = dataReader.GetInt32(0);
                        revision = dataReader.GetInt32(1);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL GetVersion");
            }
            version = revision = 0;
            return false;
        }

        private static bool GetServerVersion(SqlConnection sqConnection, out int version, out int revision)
        {
            // Asks the server for its major and minor product version. A failure is logged and
            // reported as false with zero outputs.
            string sqlQ = "SELECT SERVERPROPERTY('ProductMajorVersion'),SERVERPROPERTY('ProductMinorVersion')";
            try
            {
                SqlCommand sqCommand = new SqlCommand(sqlQ, sqConnection);
                using (var dataReader = sqCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        int val1 = GetValueInt(dataReader.GetValue(0), dataReader.GetDataTypeName(0));
                        int val2 = GetValueInt(dataReader.GetValue(1), dataReader.GetDataTypeName(1));
                        version = val1;
                        revision = val2;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL GetVersion");
            }
            version = revision = 0;
            return false;
        }

        /// <summary>
        /// Returns true only when a snapshot exists and the printer, production, shild and field
        /// lists all have equal counts and equal elements at each position. It returns false at the
        /// first difference or when there is no snapshot, and comparison depends on order. Null
        /// lists on either side are replaced with empty lists in place, so both objects are
        /// modified by the check.
        /// </summary>
        public bool isDBChanged(DataBaseClass mShild)
        {

            if (mShild.printer == null) mShild.printer = new List<PrinterClass>();
            // No store has succeeded yet, so there is nothing to compare against.
            if (mShildRestored == null) return false;
            if (mShildRestored.printer == null) mShildRestored.printer = new List<PrinterClass>();
            if (mShild.printer.Count != mShildRestored.printer.Count) return false;
            for (int i = 0; i < mShild.printer.Count; i++)
            {
                if (mShild.printer[i].Compare(mShildRestored.printer[i]) == false) return false;
            }

            if (mShild.productions == null) mShild.productions = new List<ProductionClass>();
            if (mShildRestored.productions == null) mShildRestored.productions = new List<ProductionClass>();
            if (mShild.productions.Count != mShildRestored.productions.Count) return false;
            for (int i = 0; i < mShild.productions.Count; i++)
            {
                if (mShild.productions[i].Compare(mShildRestored.productions[i]) == false) return false;
            }

            if (mShild.shild == null) mShild.shild = new List<ShildClass>();
            if (mShildRestored.shild == null) mShildRestored.shild = new List<ShildClass>();
            if (mShild.shild.Count != mShildRestored.shild.Count) return false;
            for (int i = 0; i < mShild.shild.Count; i++)
            {
                if (mShild.shild[i].Compare(mShildRestored.shild[i]) == false) return false;
            }

            if (mShild.fields == null) mShild.fields = new List<FieldClass>();
            if (mShildRestored.fields == null) mShildRestored.fields = new List<FieldClass>();
            if (mShild.fields.Count != mShildRestored.fields.Count) return false;
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                if (mShild.fields[i].Compare(mShildRestored.fields[i]) == false) return false;
            }

            return true;
        }

        public DataBaseClass getRestoredDB()
        {
            // Returns the snapshot object itself, not a copy, so changes made through it affect
            // later isDBChanged results. It is null before the first successful store.
            return mShildRestored;
        }

        /// <summary>
        /// The data is passed by ref because, on success, the caller's object is replaced by data
        /// reloaded from the database, carrying the new ids. Inserts run one by one without an
        /// enclosing transaction. If a printer or shild insert fails, rows already written stay in
        /// the database, and the caller's data is left holding a mix of old and new ids.
        /// </summary>
        public bool StoreNewData(ref DataBaseClass mShild)
        {
            if (mShild == null) return false;

            var listPrinterId = new List<Renum>();
            new List<Renum>();
            var listShildId = new List<Renum>();
            new List<Renum>();

            try 
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Waits at most CONNECTION_TIMEOUT for the open. If the open faults, Wait
                    // throws an AggregateException, which is handled by the outer catch.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}","StoreNewData");
                        return false;
                    }

                    if (GetVersion(sqConnection, out int version, out int revision))
                    {
                        // Only schema version 5 revision 40 is accepted; any other readable
                        // version stops the store before anything is written.
                        if (!(version == 5 && revision == 40)) 
                        {
                            // The message box is posted to the UI thread without waiting, so the
                            // method returns false right away.
                            Dispatcher.UIThread.InvokeAsync(() =>
                                Common.Common_Class.MessageBoxShow(mParent, "Версия БД не поддерживается. Обновите БД или сохраните проект в новую БД.", "Ошибка БД")
                            );
                            return false;
                        }
                    }
                    else
                    {
                        // An unreadable version, such as a missing sVer table, is treated as an
                        // empty database. The full schema is created with isInit set to true.
                        if (!CreateOrTestDB(sqConnection,true,out _)) 
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД")
                            );
                            return false;
                        }
                    }

                    //printer
                    if (mShild.printer != null)
                    {
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            // Renum records the list index, the id the printer had before, and the
                            // id returned by the insert. This mapping is used below to rewrite
                            // references from shild rows.
                            Renum idRenum = new Renum(i);
                            idRenum.LastId = mShild.printer[i].id;
                            mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                            idRenum.NewId = mShild.printer[i].id;
                            // A negative id marks a failed insert. The id is reset to 0 and the
                            // whole store stops.
                            if (mShild.printer[i].id < 0)
                            {
                                mShild.printer[i].id = 0;
                                return false;
                            }
                            listPrinterId.Add(idRenum);
                        }
                    }

                    //shild
                    if (mShild.shild != null)
                    {
                        //Reindex PrinterId
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            // Each shild's PrinterID is rewritten to the new id of the printer
                            // whose old id matches it. For example, a printer stored with old id 7
                            // and now saved as 12 turns a PrinterID of 7 into 12. An id with no
                            // match becomes 0, and if several old ids are equal the last match
                            // wins.
                            long printerId_glob = 0;
                            foreach (Renum rn in listPrinterId)
                            {
                                if (mShild.shild[i].PrinterID == rn.LastId)
                                {
                                    printerId_glob = rn.NewId;
                                }
                            }
                            mShild.shild[i].PrinterID = printerId_glob;
                        }

                        // Shild rows are inserted only after their PrinterID is rewritten, so the
                        // stored rows point at the new printer rows. Their own old-to-new ids are
                        // collected for the fields and productions.
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            Renum idRenum = new Renum(i);
                            idRenum.LastId = mShild.shild[i].id;
                            mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection, false);
                            idRenum.NewId = mShild.shild[i].id;
                            if (mShild.shild[i].id < 0)
                            {
                                mShild.shild[i].id = 0;
                                return false;
                            }
                            listShildId.Add(idRenum);
                        }
                    }

                    //fields
                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            // Field references are rewritten only after all shild rows are
                            // inserted, when the mapping is complete. Unmatched references become
                            // 0.
                            long shildId_glob = 0;
                            foreach (Renum rn in listShildId)
                            {
                                if (mShild.fields[i].ShildID == rn.LastId)
                                {
                                    shildId_glob = rn.NewId;
                                }
                            }
                            mShild.fields[i].ShildID = shildId_glob;
                        }
                    }

                    //productions
                    if (mShild.productions != null)
                    {
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // The three shild references of a production are remapped separately
                            // against the same list. Any reference equal to a recorded old id,
                            // including 0, takes that shild's new id; the rest become 0.
                            long shildId_glob = 0;
                            long shildResumeId_glob = 0;
                            long shildPalletId_glob = 0;
                            foreach (Renum rn in listShildId)
                            {
                                if (mShild.productions[i].ShildID == rn.LastId)
                                {
                                    shildId_glob = rn.NewId;
                                }
                                if (mShild.productions[i].ShildResumeID == rn.LastId)
                                {
                                    shildResumeId_glob = rn.NewId;
                                }
                                if (mShild.productions[i].ShildPalletID == rn.LastId)
                                {
                                    shildPalletId_glob = rn.NewId;
                                }
                            }
                            mShild.productions[i].ShildID = shildId_glob;
                            mShild.productions[i].ShildResumeID = shildResumeId_glob;
                            mShild.productions[i].ShildPalletID = shildPalletId_glob;
                        }
                    }

                    //fields
                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            // An image field's picture is inserted first, and the returned value,
                            // cast to int, is stored in Addin. This way the field row is written
                            // already pointing at its image.
                            if (mShild.fields[i].fType == FieldTypes.Image && mShild.fields[i].image != null)
                            {
                                mShild.fields[i].Addin = (int)ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                            }
                            // Results of the field and production inserts are not checked, so the
                            // store goes on past them.
                            FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                        }
                    }

                    //productions
                    if (mShild.productions != null)
                    {
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                        }
                    }

                    if (mShild.gfonts != null)
                    {
                        StoreFonts(mShild.gfonts, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while writing is logged, its message is shown to the user
                // directly, and the store reports failure without reloading.
                Common.Logging.LogSqlCatch(ex, "MSSQL: isDBChanged");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                return false;
            }

            // Runs after the connection is closed. The caller's data is reloaded from the
            // database, and a copy becomes the snapshot for isDBChanged; a failed reload gives
            // false.
            mShild = RestoreData(out _);
            if (mShild == null) return false;
            mShildRestored = DataBaseClass.Copy(mShild);
            return true;
        }

        public bool CreateOrTestDB(SqlConnection sqConnection, bool isInit, out bool isUpdate)
        {
            // isUpdate turns true as soon as any table, column, type or nullability change is
            // attempted. It can stay true even when the method later returns false.
            isUpdate = false;
            try
            {
                foreach (SQL_TableClass table in SQL_Base_Class.GetSqlTableList(SqlTypes.MSSQL))
                {
                    // Each table is looked up by name in INFORMATION_SCHEMA.TABLES; any returned
                    // row means it exists.
                    var sqlQ = "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName";
                    var sqCommand = new SqlCommand(sqlQ, sqConnection);
                    sqCommand.Parameters.AddWithValue("@tableName", table.tName);
                    bool isTable = false;
                    
                        using (var dataReader = sqCommand.ExecuteReader())
                        {
                            if (dataReader.HasRows)
                            {
                                isTable = true;
                            }
                        }
                    

                    if (isTable == false)
                    {
                        isUpdate = true;
                        // A missing table is first created with only its identity column, named by
                        // tIdentity. The defined fields are then added one statement each.
                        sqlQ = string.Format("CREATE TABLE {0}({1} INT IDENTITY)", table.tName, table.tIdentity);
                        bool isSucc = SQL_Exec(sqCommand, sqlQ);
                        Common.Logging.LogSqlCatch(string.Format("Create table {0} = {1}\r\n", table.tName, isSucc), "CreateOrTestDB");
                        // On a freshly created, empty table, each field is added in one statement
                        // with its nullability and, when fDefault is not empty, its default.
                        // Failures are only logged.
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            // Создать новое поле
                            isSucc = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", 
                                                                                        table.tName, 
                                                                                        field.fName, 
                                                                                        field.fType, 
                                                                                        field.fNull, 
                                                                                        field.fDefault == "" ? "": "default " + field.fDefault));
                            Common.Logging.LogSqlCatch(string.Format("Create field {0} = {1}\r\n", field.fName, isSucc), "CreateOrTestDB");
                        }

                        // In non-init mode a new table runs its init queries here. The no-init
                        // queries then also run at the end, so a new table gets both lists.
                        if (!isInit)
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            isSucc = SQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        // проверка всех типов всех полей
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            // Reads the current type name, its max_length in bytes and the
                            // nullable flag for the column. They are turned into the same form as
                            // the definition's fType for comparison.
                            sqlQ = "SELECT type_name(user_type_id), max_length, is_nullable FROM sys.columns WHERE Name like @fieldName " +
                                                    "AND Object_ID = Object_ID(@tableName) ";
                            sqCommand = new SqlCommand(sqlQ, sqConnection);
                            sqCommand.Parameters.AddWithValue("@tableName", table.tName);
                            sqCommand.Parameters.AddWithValue("@fieldName", field.fName);
                            bool isfield = false;
                            string fType = "";
                            int len = 0; bool isFieldNullable = true;
                            using (var dataReader = sqCommand.ExecuteReader())
                            {
                                if (dataReader.HasRows)
                                { 
                                    if (dataReader.Read())
                                    {
                                        fType = (string)dataReader.GetValue(0);
                                        // A max_length of -1 means a MAX column.
                                        len = int.Parse($"{dataReader.GetValue(1)}");
                                        isFieldNullable = Convert.ToInt32(dataReader.GetValue(2)) != 0;
                                        if (fType.ToUpper() == "NVARCHAR")
                                        {
                                            string lenStr;
                                            if (len < 0)
                                            {
                                                lenStr = "MAX";
                                            }
                                            else
                                            {
                                                // NVARCHAR stores two bytes per character, so a
                                                // max_length of 100 becomes NVARCHAR(50), and -1
                                                // becomes NVARCHAR(MAX).
                                                len /= 2;
                                                lenStr = len.ToString();
                                            }
                                            fType = string.Format("NVARCHAR({0})", lenStr);
                                        }
                                        else if (fType.ToUpper() == "VARCHAR")
                                        {
                                            // VARCHAR uses one byte per character, so a max_length
                                            // of 40 becomes VARCHAR(40). Other types are compared
                                            // by their bare type name only.
                                            fType = string.Format("VARCHAR({0})", len >= 0 ? len.ToString() : "MAX");
                                        }
                                        isfield = true;
                                    }
                                }
                            }

                            if (isfield)
                            {// проверка типа поля
                                // The comparison ignores case. Any difference triggers the column
                                // swap, and a failed migration stops the whole schema check with
                                // false.
                                if (field.fType.ToUpper() != fType.ToUpper())
                                {// Изменить тип поля (safe migration for MSSQL)
                                    isUpdate = true;
                                    bool isSucc = MsMigrateColumnType(sqConnection, table, field);
                                    if (!isSucc)
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    // protect against repeated ALTER on already-migrated rows
                                    bool wantNotNull = ((field.fNull ?? "").ToUpper()).Contains("NOT NULL");
                                    // isNullNow is true when the column currently allows NULL, so
                                    // equality with wantNotNull means a mismatch. For example,
                                    // fNull "NOT NULL" on a nullable column gives true == true and
                                    // tightens it. fNull "NULL" on a NOT NULL column gives false
                                    // == false and relaxes it.
                                    bool isNullNow = isFieldNullable;

                                    // only enter ALTER branch when the desired nullability differs from the current one
                                    if (wantNotNull == isNullNow)
                                    {
                                        isUpdate = true;
                                        bool isSucc;
                                        if (wantNotNull)
                                        {
                                            // Tightening goes through MsApplyFieldConstraints,
                                            // which fills NULLs from the default or refuses if
                                            // NULLs remain with no default. It also adds a default
                                            // constraint when the column has none.
                                            isSucc = MsApplyFieldConstraints(sqConnection, table, field);
                                        }
                                        else
                                        {
                                            // Relaxing only restates the type with NULL; existing
                                            // data and default constraints are untouched.
                                            string setNullQuery = string.Format("ALTER TABLE {0} ALTER COLUMN {1} {2} NULL",
                                                                                table.tName, field.fName, field.fType);
                                            isSucc = SQL_ExecTransaction(sqConnection, null, setNullQuery,
                                                                        System.Data.IsolationLevel.ReadUncommitted,
                                                                        string.Format("CreateOrTestDB.SetNull {0}.{1}", table.tName, field.fName));
                                        }
                                        if (!isSucc)
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                            else
                            {// Создать новое поле
                                // A column missing from an existing table is added as nullable
                                // first, and its constraints are applied afterwards.
                                isUpdate = true;
                                bool isSucc = MsAddFieldSafely(sqConnection, table, field);
                                if (!isSucc)
                                {
                                    return false;
                                }
                                Common.Logging.LogSqlCatch(string.Format("Add new field {1} at {0} = {2}\r\n", table.tName, field.fName, isSucc), "CreateOrTestDB");
                            }
                        }
                    }

                    // In init mode every table, new or existing, runs its init queries. Otherwise
                    // its no-init queries run. Outcomes are only logged.
                    if (isInit)
                    {
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            bool isSucc = SQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        foreach (string sql in table.listFieldNoInitQuery)
                        {
                            bool isSucc = SQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", sql, isSucc), "CreateOrTestDB");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed catalog query, ends the check with false, and
                // tables after the failing one are not examined.
                Common.Logging.LogSqlCatch(ex, "MSSQL: CreateOrTestDB");
                return false;
            }
            return true;
        }
    }
}
