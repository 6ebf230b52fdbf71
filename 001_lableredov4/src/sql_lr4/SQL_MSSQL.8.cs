/*
 * Saves an in-memory DataBaseClass graph to a SQL Server database and brings that database's
 * schema into line with the MSSQL table list from SQL_Base_Class. StoreNewData opens a connection
 * and checks the sVer row. When that row cannot be read, it builds or upgrades the schema through
 * CreateOrTestDB. It then inserts printers, shilds, fields and productions, remapping their
 * cross-references to the new ids. Finally it reloads the data and keeps it in mShildRestored for
 * isDBChanged to compare against. Schema changes go through small helpers that add, convert, fill
 * and constrain columns, each statement run by SQL_ExecTransaction in its own transaction, retried
 * on SqlException. StoreNewData and CreateOrTestDB catch exceptions from the work inside their try
 * blocks, log them and return false.
 */
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using System.Collections.Generic;
using sql_lr4;
using Microsoft.Data.SqlClient;
using System;
using System.Data;


namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        string Version = "";
        string SQLVersion = "";

        MSSQL_ConnectString ConnectionString;
        /// <summary>
        /// Snapshot of the data reloaded after the last successful StoreNewData; isDBChanged
        /// compares against it and returns false while it is null.
        /// </summary>
        DataBaseClass mShildRestored = null;

        /// <summary>
        /// Milliseconds StoreNewData waits for the connection to open before checking its state.
        /// </summary>
        const int CONNECTION_TIMEOUT = 5000;
        /// <summary>
        /// Owner window for message boxes; also passed on to the insert helpers.
        /// </summary>
        lable_redo_v4.Views.MainWindow mParent;
        int countprocess_glob;

        /// <summary>
        /// Only stores the window and builds the connection settings from the four arguments;
        /// StoreNewData opens its own connection from them.
        /// </summary>
        public SQL_MSSQL(lable_redo_v4.Views.MainWindow _parent, string serv, string db, string user, string pw)
        {
            mParent = _parent;
            ConnectionString = new MSSQL_ConnectString(serv, db, user, pw);
        }
        public string GetDBVersion() { return Version; }
        public string GetServerVersion() { return SQLVersion; }

        /// <summary>
        /// Runs one statement on an existing command by swapping its CommandText, so callers can
        /// reuse one command for many statements. Errors are logged with the query text and turned
        /// into false, with no transaction and no retry.
        /// </summary>
        private static bool SQL_Exec(SqlCommand sqCommand, string query)
        {
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "MSSQL_Exec: " + query);
                return false;
            }
        }

        /// <summary>
        /// Looks up, through the sys catalog views, the name of the default constraint bound to one
        /// column and drops it, because SQL Server will not drop a column that still has one.
        /// Finding no constraint counts as success, and only the first matching name is read.
        /// </summary>
        private bool MsDropDefaultConstraint(SqlConnection sqConnection, string tableName, string columnName)
        {
            string query = string.Format(@"SELECT dc.Name FROM sys.tables t INNER JOIN sys.default_constraints dc ON t.object_id = dc.parent_object_id
            INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND c.column_id = dc.parent_column_id
            WHERE t.Name = '{0}' AND c.Name = '{1}'", tableName, columnName);

            string constraintName = "";
            using (SqlCommand sqCommand = new SqlCommand(query, sqConnection))
            using (SqlDataReader reader = sqCommand.ExecuteReader())
            {
                if (reader.HasRows && reader.Read())
                    constraintName = string.Format("{0}", reader.GetValue(0));
            }
            if (constraintName == "")
                return true;

            string sqlDrop = string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", tableName, constraintName);
            return SQL_ExecTransaction(sqConnection, null, sqlDrop, System.Data.IsolationLevel.ReadUncommitted,
                                       string.Format("MsDropDefaultConstraint {0}.{1}", tableName, columnName));
        }

        /// <summary>
        /// Runs a set-based UPDATE in id-ordered chunks so each transaction touches at most
        /// batchSize rows. Each pass takes the highest id among the next batchSize matching rows
        /// above lastId, updates the range (lastId, hi] still filtered by whereExpression, then
        /// moves lastId to hi. Example with batchSize 50000 and matching ids 1..120000: the ranges
        /// end at 50000, 100000 and 120000, then max(id) comes back NULL and the loop ends. The
        /// table needs an integer id column.
        /// </summary>
        private bool MsFillColumnByBatches(SqlConnection sqConnection, string tableName,
                                           string setExpression, string whereExpression,
                                           int batchSize, string source)
        {
            long lastId = 0;
            while (true)
            {
                object objMaxId;
                using (SqlCommand sqCommand = new SqlCommand(string.Format(
                    "SELECT max(id) FROM (SELECT TOP ({3}) id FROM {0} WHERE id > {1} AND {2} ORDER BY id) t",
                    tableName, lastId, whereExpression, batchSize), sqConnection))
                {
                    objMaxId = sqCommand.ExecuteScalar();
                }
                // max over an empty set is NULL, which ExecuteScalar returns as DBNull.Value; this
                // is the normal end of the loop.
                if (objMaxId == null || objMaxId == DBNull.Value)
                    break;

                long hi = Convert.ToInt64(objMaxId);
                string sqlUpdate = string.Format("UPDATE {0} SET {1} WHERE id > {2} AND id <= {3} AND {4}",
                    tableName, setExpression, lastId, hi, whereExpression);

                // Each batch commits on its own, so batches finished before a failure stay
                // applied.
                if (!SQL_ExecTransaction(sqConnection, null, sqlUpdate, System.Data.IsolationLevel.ReadUncommitted, source))
                    return false;

                // lastId advances even past rows the update left still matching, such as a failed
                // TRY_CONVERT, so those rows are never revisited and the loop always ends.
                lastId = hi;
            }
            return true;
        }

        /// <summary>
        /// Brings one column in line with its declared default and nullability. With a default, it
        /// first fills existing NULLs in batches, but only when NOT NULL is wanted, and then adds a
        /// DF_ constraint if the column has none. NOT NULL is applied last; without a default, the
        /// method first checks that no NULL rows remain. Example: fNull "NOT NULL" and fDefault "0"
        /// fill NULLs with 0, add DF_table_col DEFAULT 0, then alter the column to NOT NULL. An
        /// empty fDefault with a nullable fNull does nothing and returns true.
        /// </summary>
        private bool MsApplyFieldConstraints(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            string fDefault = field.fDefault ?? "";
            // A substring test, so any fNull text that contains NOT NULL, in any letter case, asks
            // for the constraint.
            bool wantNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");

            if (fDefault != "")
            {
                if (wantNotNull)
                {
                    if (!MsFillColumnByBatches(sqConnection, table.tName,
                                               string.Format("{0} = {1}", field.fName, fDefault),
                                               string.Format("{0} IS NULL", field.fName),
                                               50000, string.Format("MsApplyFieldConstraints.FillDefault {0}.{1}", table.tName, field.fName)))
                        return false;
                }

                // Counts the default constraints already on the column, so an existing one is left
                // as it is whatever its name, rather than a second one being added.
                string sqlHasDefault = string.Format(
                    @"SELECT count(*) FROM sys.default_constraints dc
                INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
                WHERE dc.parent_object_id = OBJECT_ID('{0}') AND c.name = '{1}'", table.tName, field.fName);

                int hasDefault = 0;
                using (SqlCommand sqCommand = new SqlCommand(sqlHasDefault, sqConnection))
                {
                    object o = sqCommand.ExecuteScalar();
                    if (o != null && o != DBNull.Value)
                        hasDefault = Convert.ToInt32(o);
                }
                if (hasDefault == 0)
                {
                    string constrName = string.Format("DF_{0}_{1}", table.tName, field.fName);
                    // Caps the generated name at 120 characters, keeping it within SQL Server's
                    // 128-character identifier limit.
                    if (constrName.Length > 120) constrName = constrName.Substring(0, 120);
                    string sqlAddDefault = string.Format("ALTER TABLE {0} ADD CONSTRAINT {1} DEFAULT {2} FOR {3}",
                        table.tName, constrName, fDefault, field.fName);
                    if (!SQL_ExecTransaction(sqConnection, null, sqlAddDefault, System.Data.IsolationLevel.ReadUncommitted,
                                             string.Format("MsApplyFieldConstraints.SetDefault {0}.{1}", table.tName, field.fName)))
                        return false;
                }
            }

            if (wantNotNull)
            {
                // Without a default nothing has filled the NULLs and the ALTER would fail on them,
                // so the method counts them first, logs the number and stops instead.
                if (fDefault == "")
                {
                    string sqlCheck = string.Format("SELECT count(*) FROM {0} WHERE {1} IS NULL", table.tName, field.fName);
                    long nulls = 0;
                    using (SqlCommand sqCommand = new SqlCommand(sqlCheck, sqConnection))
                    {
                        object o = sqCommand.ExecuteScalar();
                        if (o != null && o != DBNull.Value)
                            nulls = Convert.ToInt64(o);
                    }
                    if (nulls > 0)
                    {
                        Logging.LogSqlCatch(string.Format("Cannot set NOT NULL for {0}.{1}: {2} NULL rows found", table.tName, field.fName, nulls), "MsApplyFieldConstraints");
                        return false;
                    }
                }
                // ALTER COLUMN must restate the column type, which is taken from the declared
                // fType.
                string sqlSetNotNull = string.Format("ALTER TABLE {0} ALTER COLUMN {1} {2} NOT NULL",
                    table.tName, field.fName, field.fType);
                if (!SQL_ExecTransaction(sqConnection, null, sqlSetNotNull, System.Data.IsolationLevel.ReadUncommitted,
                                         string.Format("MsApplyFieldConstraints.SetNotNull {0}.{1}", table.tName, field.fName)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Changes a column's type without losing data. It adds &lt;name&gt;_tmp_mg with the new
        /// type and copies values across with TRY_CONVERT in batches. If any non-NULL value failed
        /// to convert, it stops and leaves the old column untouched. Otherwise it drops the old
        /// column's default constraint and then the column itself, and renames the temp column into
        /// place. It then reapplies the default and NOT NULL, which the nullable temp column lacks.
        /// Every step commits separately.
        /// </summary>
        private bool MsMigrateColumnType(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            string tmpCol = string.Format("{0}_tmp_mg", field.fName);

            // The COL_LENGTH guard lets a rerun after a partial failure reuse a temp column that
            // is already there.
            string sqlAdd = string.Format("IF COL_LENGTH('{0}', '{1}') IS NULL ALTER TABLE {0} ADD {1} {2} NULL", table.tName, tmpCol, field.fType);
            if (!SQL_ExecTransaction(sqConnection, null, sqlAdd, System.Data.IsolationLevel.ReadUncommitted,
                                     string.Format("MsMigrateColumnType.AddTmp {0}.{1}", table.tName, field.fName)))
                return false;

            // The filter picks only source values not yet copied; TRY_CONVERT yields NULL for a
            // value that does not convert, so such rows keep a NULL temp value.
            if (!MsFillColumnByBatches(sqConnection, table.tName,
                                       string.Format("{0} = TRY_CONVERT({1}, {2})", tmpCol, field.fType, field.fName),
                                       string.Format("{1} IS NOT NULL AND {0} IS NULL", tmpCol, field.fName),
                                       50000, string.Format("MsMigrateColumnType.FillTmp {0}.{1}", table.tName, field.fName)))
                return false;

            // A row whose source value is non-NULL but whose temp value is still NULL is a row
            // that could not be converted.
            string sqlFailCheck = string.Format("SELECT count(*) FROM {0} WHERE {1} IS NOT NULL AND {2} IS NULL",
                table.tName, field.fName, tmpCol);
            long failed = 0;
            using (SqlCommand sqCommand = new SqlCommand(sqlFailCheck, sqConnection))
            {
                object o = sqCommand.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                    failed = Convert.ToInt64(o);
            }
            if (failed > 0)
            {
                Logging.LogSqlCatch(string.Format("Type migration failed for {0}.{1}: {2} values cannot be converted to {3}",
                    table.tName, field.fName, failed, field.fType), "MsMigrateColumnType");
                return false;
            }

            if (!MsDropDefaultConstraint(sqConnection, table.tName, field.fName))
                return false;

            string sqlDropOld = string.Format("ALTER TABLE {0} DROP COLUMN {1}", table.tName, field.fName);
            if (!SQL_ExecTransaction(sqConnection, null, sqlDropOld, System.Data.IsolationLevel.ReadUncommitted,
                                     string.Format("MsMigrateColumnType.DropOld {0}.{1}", table.tName, field.fName)))
                return false;

            // sp_rename takes table.column as the old name and the bare column name as the new
            // one.
            string sqlRename = string.Format("EXEC sp_rename '{0}.{1}', '{2}', 'COLUMN'", table.tName, tmpCol, field.fName);
            if (!SQL_ExecTransaction(sqConnection, null, sqlRename, System.Data.IsolationLevel.ReadUncommitted,
                                     string.Format("MsMigrateColumnType.RenameTmp {0}.{1}", table.tName, field.fName)))
                return false;

            return MsApplyFieldConstraints(sqConnection, table, field);
        }

        /// <summary>
        /// Adds the column as NULL first, then fills and constrains it, because adding a NOT NULL
        /// column without a default to a table that has rows would fail. With no default and
        /// existing rows, MsApplyFieldConstraints finds NULLs and returns false, leaving the new
        /// column in place but nullable.
        /// </summary>
        private bool MsAddFieldSafely(SqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            string sqlAdd = string.Format("ALTER TABLE {0} ADD {1} {2} NULL", table.tName, field.fName, field.fType);
            if (!SQL_ExecTransaction(sqConnection, null, sqlAdd, System.Data.IsolationLevel.ReadUncommitted,
                                     string.Format("MsAddFieldSafely.Add {0}.{1}", table.tName, field.fName)))
                return false;

            return MsApplyFieldConstraints(sqConnection, table, field);
        }

        /// <summary>
        /// Overload for callers that do not need the affected row count.
        /// </summary>
        private bool SQL_ExecTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source)
        {
            return SQL_ExecTransaction(sqConnection, qparams, query, iLevel, source, out int iUpdate);
        }

        /// <summary>
        /// Runs one statement, with optional parameters, in a new transaction at the given
        /// isolation level, then commits it. A SqlException rolls the transaction back, waits 20 ms
        /// and retries. Errors of any other type are logged with the query and fail at once,
        /// without a retry. iUpdate receives ExecuteNonQuery's row count, or -1 on failure.
        /// </summary>
        private bool SQL_ExecTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source, out int iUpdate)
        {
            int cnt = 0;
            bool Again = false;

            // A continue inside a do-while jumps to the loop condition, so cnt is 0, 1, 2 and 3
            // across the attempts: four tries in all, logged as Cnt 0 to 3, before the loop falls
            // through to failure.
            do
            {
                SqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, sqTransaction))
                    {
                        sqCommand.CommandText = query;
                        if (qparams != null)
                        {
                            foreach (Sql_Pars sp in qparams)
                            {
                                sqCommand.Parameters.AddWithValue(sp.name, sp.value);
                            }
                        }

                        iUpdate = sqCommand.ExecuteNonQuery();
                    }

                    sqTransaction.Commit();

                    // Logs a success only after a retry, so a commit on the first try writes no
                    // log line.
                    if (Again)
                    {
                        Logging.LogSqlCatch("Commit", string.Format("MSSQL: Step OK = \"{0}\", Cnt = {1}", source, cnt));
                    }
                    return true;
                }
                catch (SqlException e)
                {
                    Logging.LogSqlCatch(e, string.Format("MSSQL: Step RollBack = \"{0}\", Cnt = {1}", source, cnt));
                    sqTransaction.Rollback();

                    System.Threading.Thread.Sleep(20);

                    Again = true;
                    continue;
                }
                catch (Exception e)
                {
                    Logging.LogSqlCatch(e, string.Format("MSSQL SQL_ExecTransaction:{0}:{1}", source, query));
                    iUpdate = -1;
                    return false;
                }
            }
            while (cnt++ < 3);

            iUpdate = -1;
            return false;
        }

        /// <summary>
        /// Converts a column value to long by its SQL type name. INT and BIGINT values are unboxed
        /// directly, so they must be exactly that boxed type. Any other type is parsed from its
        /// text, and text that does not parse, DBNull included, gives 0.
        /// </summary>
        private static long GetValueLong(object dataValue, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case ("INT"):
                    return (int)dataValue;
                case ("BIGINT"):
                    return (long)dataValue;
                default:
                    if (long.TryParse(string.Format("{0}", dataValue), out long ls))
                        return ls;
                    break;
            }
            return 0;
        }
        /// <summary>
        /// Same conversion as GetValueLong, but to int; a BIGINT value is narrowed by a cast from
        /// long.
        /// </summary>
        private static int GetValueInt(object dataValue, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case ("INT"):
                    return (int)dataValue;
                case ("BIGINT"):
                    return (int)(long)dataValue;
                default:
                    if (int.TryParse(string.Format("{0}", dataValue), out int ls))
                        return ls;
                    break;
            }
            return 0;
        }


        /// <summary>
        /// Turns a Guid, a string or a 16-byte array into a Guid. It returns Guid.Empty for null,
        /// DBNull, text that does not parse or a byte array of any other length. Values of other
        /// types go through ToString and Guid.TryParse. dataType appears only in the log message.
        /// </summary>
        private static Guid GetValueGuid(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
                return Guid.Empty;
            try
            {
                if (dataValue is Guid g)
                    return g;
                if (dataValue is string s)
                    return Guid.TryParse(s, out var g2) ? g2 : Guid.Empty;
                if (dataValue is byte[] b)
                {
                    try
                    {
                        return b.Length == 16 ? new Guid(b) : Guid.Empty;
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, "MSSQL: GetValueGuid byte[]");
                        return Guid.Empty;
                    }
                }
                return Guid.TryParse(dataValue.ToString(), out var g3) ? g3 : Guid.Empty;
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, string.Format("MSSQL: GetValueGuid dataType = {0}", dataType));
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Reads Version and Revision from the first row of sVer as int columns. It returns false
        /// with both outputs set to 0 when there is no row or the query throws, as it does when
        /// sVer does not exist. StoreNewData treats that result as a database whose schema must be
        /// built.
        /// </summary>
        private static bool GetVersion(SqlConnection sqConnection, out int version, out int revision)
        {
            string sqlQuery = "select Version, Revision from sVer";
            var sqlCommand = new SqlCommand(sqlQuery, sqConnection);

            try
            {
                using SqlDataReader reader = sqlCommand.ExecuteReader();
                if (reader.Read())
                {
                    version = reader.GetInt32(0);
                    revision = reader.GetInt32(1);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "MSSQL GetVersion");
            }
            version = revision = 0;
            return false;
        }
        /// <summary>
        /// Reads the server's major and minor product version through SERVERPROPERTY and converts
        /// each with GetValueInt, which falls back to parsing the text. It returns false with zeros
        /// when no row comes back or the query throws.
        /// </summary>
        private static bool GetServerVersion(SqlConnection sqConnection, out int version, out int revision)
        {
            string sqlQuery = "SELECT SERVERPROPERTY('ProductMajorVersion'),SERVERPROPERTY('ProductMinorVersion')";
            var sqlCommand = new SqlCommand(sqlQuery, sqConnection);

            try
            {
                using SqlDataReader reader = sqlCommand.ExecuteReader();
                if (reader.Read())
                {
                    version = GetValueInt(reader.GetValue(0), reader.GetDataTypeName(0));
                    revision = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1));
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "MSSQL GetVersion");
            }
            version = revision = 0;
            return false;
        }
        /// <summary>
        /// Compares the given data with the snapshot, list by list: printers, productions, shilds,
        /// then fields. Elements are paired by position through each class's Compare, so the same
        /// items in another order count as a mismatch. Returns true only when every list has the
        /// same count and every pair compares equal. Returns false at the first difference, or when
        /// no snapshot exists yet. Null lists are replaced with empty lists as they are reached,
        /// which changes the objects passed in.
        /// </summary>
        public bool isDBChanged(DataBaseClass mShild)
        {
            if(mShild.printer == null)
                mShild.printer = new List<PrinterClass>();
            if (mShildRestored == null)
                return false;
            if (mShildRestored.printer == null)
                mShildRestored.printer = new List<PrinterClass>();
            if (mShild.printer.Count != mShildRestored.printer.Count)
                return false;
            for (int i = 0; i < mShild.printer.Count; i++)
            {
                if (!mShild.printer[i].Compare(mShildRestored.printer[i]))
                    return false;
            }

            if (mShild.productions == null)
                mShild.productions = new List<ProductionClass>();
            if (mShildRestored.productions == null)
                mShildRestored.productions = new List<ProductionClass>();
            if (mShild.productions.Count != mShildRestored.productions.Count)
                return false;
            for (int i = 0; i < mShild.productions.Count; i++)
            {
                if (!mShild.productions[i].Compare(mShildRestored.productions[i]))
                    return false;
            }

            if (mShild.shild == null)
                mShild.shild = new List<ShildClass>();
            if (mShildRestored.shild == null)
                mShildRestored.shild = new List<ShildClass>();
            if (mShild.shild.Count != mShildRestored.shild.Count)
                return false;
            for (int i = 0; i < mShild.shild.Count; i++)
            {
                if (!mShild.shild[i].Compare(mShildRestored.shild[i]))
                    return false;
            }

            if (mShild.fields == null)
                mShild.fields = new List<FieldClass>();
            if (mShildRestored.fields == null)
                mShildRestored.fields = new List<FieldClass>();
            if (mShild.fields.Count != mShildRestored.fields.Count)
                return false;
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                if (!mShild.fields[i].Compare(mShildRestored.fields[i]))
                    return false;
            }

            return true;
        }
        public DataBaseClass getRestoredDB()
        {
            return mShildRestored;
        }
        /// <summary>
        /// Writes the whole data set to the database, then reloads it. Printers go in first so
        /// shild PrinterIDs can be remapped to their new ids. Shilds follow so field and production
        /// ShildIDs can be remapped, and only then are fields and productions inserted. On success
        /// mShild is replaced with the reloaded data. A failure returns false and may leave the
        /// caller's object with some ids already replaced.
        /// </summary>
        public bool StoreNewData(ref DataBaseClass mShild)
        {
            if (mShild == null)
                return false;
            // Old-to-new id pairs collected during the inserts, used to repoint the references
            // held by child records.
            List<Renum> printerRenums = new List<Renum>();
            List<Renum> shildRenums = new List<Renum>();
            bool resultB;


            try
            {
                using (var sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Waits at most CONNECTION_TIMEOUT ms; the state check below decides whether
                    // the open finished in time.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "StoreNewData");
                        resultB = false;
                        goto Exit;
                    }
                    // A readable sVer row must hold exactly version 5 and revision 32; when the
                    // row cannot be read, CreateOrTestDB with isInit builds or upgrades the schema
                    // instead.
                    if (GetVersion(sqConnection, out int version, out int revision))
                    {
                        if (!(version == 5 && revision == 32))
                        {
                            // InvokeAsync posts the message box to the UI thread without waiting
                            // for it, so the method returns false straight away.
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Common_Class.MessageBoxShow(
                                mParent, "Версия БД не поддерживается. Обновите БД или сохраните проект в новую БД.", "Ошибка БД");
                            });
                            resultB = false;
                            goto Exit;
                        }
                    }
                    else if (!CreateOrTestDB(sqConnection, true, out bool isUpdate))
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Common_Class.MessageBoxShow(
                            mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                        });
                        resultB = false;
                        goto Exit;
                    }

                    if (mShild.printer != null)
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            Renum rn = new Renum(i);

                            rn.LastId = mShild.printer[i].id;
                            // The insert returns the new id. A negative result means the insert
                            // failed, so the id is reset to 0 and the save stops.
                            rn.NewId = mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                            if (mShild.printer[i].id < 0)
                            {
                                mShild.printer[i].id = 0;
                                resultB = false;
                                goto Exit;
                            }
                            printerRenums.Add(rn);
                        }

                    if (mShild.shild != null)
                    {
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            long prId = 0;
                            // A PrinterID with no match among the inserted printers becomes 0; if
                            // several entries share the same old id, the last one wins.
                            foreach (Renum r in printerRenums)
                                if (mShild.shild[i].PrinterID == r.LastId)
                                    prId = r.NewId;
                            mShild.shild[i].PrinterID = prId;
                        }
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            Renum rn = new Renum(i);

                            rn.LastId = mShild.shild[i].id;
                            rn.NewId = mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection, false);
                            if (mShild.shild[i].id < 0)
                            {
                                mShild.shild[i].id = 0;
                                resultB = false;
                                goto Exit;
                            }
                            shildRenums.Add(rn);
                        }
                    }

                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            long shId = 0;
                            foreach (Renum r in shildRenums)
                                if (mShild.fields[i].ShildID == r.LastId)
                                    shId = r.NewId;
                            mShild.fields[i].ShildID = shId;
                        }
                    }

                    if (mShild.productions != null)
                    {
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // All three shild references of a production are remapped in one pass
                            // over the pairs; any reference that matches no inserted shild becomes
                            // 0.
                            long shId = 0, rshId = 0, pltId = 0;
                            foreach (Renum r in shildRenums)
                            {
                                if (mShild.productions[i].ShildID == r.LastId)
                                    shId = r.NewId;
                                if (mShild.productions[i].ShildResumeID == r.LastId)
                                    rshId = r.NewId;
                                if (mShild.productions[i].ShildPalletID == r.LastId)
                                    pltId = r.NewId;
                            }
                            mShild.productions[i].ShildID = shId;
                            mShild.productions[i].ShildResumeID = rshId;
                            mShild.productions[i].ShildPalletID = pltId;
                        }
                    }

                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            if (mShild.fields[i].fType == FieldTypes.Image && mShild.fields[i].image != null)
                            {
                                // An image field has its image stored first and keeps the returned
                                // image id in Addin, narrowed to int.
                                mShild.fields[i].Addin = (int)ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                            }
                            FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                        }
                    }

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
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "MSSQL: isDBChanged");
                Common_Class.MessageBoxShow(mParent, e.Message);
                resultB = false;
                goto Exit;
            }


            // Runs after the connection is disposed. The data is read back so that ids match the
            // database, and the snapshot for isDBChanged is taken from this reloaded data.
            mShild = RestoreData(out string SQLVersion);
            if (mShild == null)
                return false;
            mShildRestored = DataBaseClass.Copy(mShild);

            return true;

        // Shared exit for the failure paths above; resultB is set before each jump.
        Exit:
            return resultB;

        }

        /// <summary>
        /// Walks the MSSQL table list and makes the database match it. A missing table is created
        /// with its identity column and every listed field; each statement is logged, and a failure
        /// does not stop the walk. For an existing table, each field is checked in sys.columns. A
        /// different type triggers MsMigrateColumnType. A different nullability triggers
        /// MsApplyFieldConstraints or an ALTER to NULL. A missing column triggers MsAddFieldSafely.
        /// The first of these to fail returns false, and changes already committed stay. isUpdate
        /// reports whether anything was created or changed.
        /// </summary>
        public bool CreateOrTestDB(SqlConnection sqConnection, bool isInit, out bool isUpdate)
        {
            string sqlQuery;
// One command variable is reused: SQL_Exec only swaps CommandText, so whichever command was
// created last carries the DDL statements and the init queries.
SqlCommand sqlCommand;
            bool err;
            isUpdate = false;
            try
            {
                foreach (var table in SQL_Base_Class.GetSqlTableList(SqlTypes.MSSQL))
                {
                    sqlQuery = string.Format("SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}'", table.tName);
                    sqlCommand = new SqlCommand(sqlQuery, sqConnection);

                    bool tableExists = false;
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.HasRows)
                            tableExists = true;
                    }

                    if (!tableExists)
                    {
                        isUpdate = true;
                        // The table starts with only its identity column, so each listed field is
                        // added by the ALTER loop that follows.
                        sqlQuery = string.Format("CREATE TABLE {0}({1} INT IDENTITY)", table.tName, table.tIdentity);
                        err = SQL_Exec(sqlCommand, sqlQuery);

                        Logging.LogSqlCatch(string.Format("Create table {0} = {1}\r\n", table.tName, err), "CreateOrTestDB");

                        foreach (var field in table.listFields)
                        {
                            err = SQL_Exec(sqlCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                            table.tName, field.fName, field.fType, field.fNull, field.fDefault == "" ? "" : "default " + field.fDefault));
                            Logging.LogSqlCatch(string.Format("Create field {0} = {1}\r\n", field.fName, err), "CreateOrTestDB");
                        }

                        // Without isInit, a new table gets its init queries here and the no-init
                        // queries below as well, while an existing table gets only the no-init
                        // list.
                        if (!isInit)
                        foreach (string fq in table.listFieldInitQuery)
                        {
                            err = SQL_Exec(sqlCommand, fq);
                            Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", fq, err), "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        foreach (var field in table.listFields)
                        {
                            // The field name is matched with LIKE, so it is read as a pattern;
                            // only the first returned row is used.
                            sqlQuery = string.Format(@"SELECT type_name(user_type_id), max_length, is_nullable FROM sys.columns WHERE Name like '{1}'AND Object_ID = Object_ID('{0}') ", table.tName, field.fName);
                            sqlCommand = new SqlCommand(sqlQuery, sqConnection);

                            bool founded = false;
                            string foundType = "";
                            int foundMax = 0;
                            bool foundNullable = true;
                            using (SqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                if (reader.HasRows && reader.Read())
                                {
                                    foundType = (string)reader.GetValue(0);
                                    foundMax = int.Parse(string.Format("{0}", reader.GetValue(1)));
                                    // is_nullable arrives as a bit, and any non-zero value means
                                    // the column allows NULL.
                                    foundNullable = Convert.ToInt32(reader.GetValue(2)) != 0;
                                    if (foundType.ToUpper() == "NVARCHAR")
                                    {
                                        // max_length is in bytes and is -1 for MAX, and nvarchar
                                        // uses two bytes per character. So nvarchar(50) reports
                                        // 100 and is rebuilt as NVARCHAR(50), and nvarchar(max) is
                                        // rebuilt as NVARCHAR(MAX). Types other than nvarchar and
                                        // varchar keep their bare name with no length.
                                        foundType = string.Format("NVARCHAR({0})", foundMax < 0 ? "MAX" : (foundMax / 2).ToString());
                                    }
                                    else if (foundType.ToUpper() == "VARCHAR")
                                    {
                                        foundType = string.Format("VARCHAR({0})", foundMax < 0 ? "MAX" : (foundMax).ToString());
                                    }
                                    founded = true;
                                }

                            }
                            if (founded)
                            {
                                // Compared as text, ignoring case, against the rebuilt type
                                // string.
                                if (field.fType.ToUpper() != foundType.ToUpper())
                                {
                                    isUpdate = true;
                                    err = MsMigrateColumnType(sqConnection, table, field);
                                    if (!err)
                                        goto Exit;
                                }
                                else
                                {
                                    bool wantNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");
                                    bool actuallyNotNull = !foundNullable;
                                    // Reached only when the type already matches; after a type
                                    // change, MsMigrateColumnType has already applied the
                                    // constraints itself.
                                    if (wantNotNull != actuallyNotNull)
                                    {
                                        isUpdate = true;
                                        if (wantNotNull)
                                            err = MsApplyFieldConstraints(sqConnection, table, field);
                                        else
                                        {
                                            // Relaxing a column to NULL needs no data check, only
                                            // the ALTER with the type restated.
                                            string sqlSetNull = string.Format("ALTER TABLE {0} ALTER COLUMN {1} {2} NULL",
                                                                              table.tName, field.fName, field.fType);
                                            err = SQL_ExecTransaction(sqConnection, null, sqlSetNull, System.Data.IsolationLevel.ReadUncommitted,
                                                                      string.Format("CreateOrTestDB.SetNull {0}.{1}", table.tName, field.fName));
                                        }
                                        if (!err) goto Exit;
                                    }
                                }
                            }
                            else
                            {
                                isUpdate = true;
                                err = MsAddFieldSafely(sqConnection, table, field);
                                if (!err)
                                    goto Exit;
                                // Logged only on success, because a failure has already jumped to
                                // Exit.
                                Logging.LogSqlCatch(string.Format("Add new field {1} at {0} = {2}\r\n", table.tName, field.fName, err), "CreateOrTestDB");
                            }

                        }
                    }


                    // For a new table, the branch above skips the init queries when isInit is set,
                    // so with isInit they run once, here.
                    if (isInit)
                    {
                        foreach (string fq in table.listFieldInitQuery)
                        {
                            err = SQL_Exec(sqlCommand, fq);
                            Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", fq, err), "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        foreach (string fq in table.listFieldNoInitQuery)
                        {
                            err = SQL_Exec(sqlCommand, fq);
                            Logging.LogSqlCatch(string.Format("Create Query \"{0}\" = {1}\r\n", fq, err), "CreateOrTestDB");
                        }

                    }

                }

            }
            catch (Exception e)
            {
                // Any exception, including one from the reader-based checks, stops the walk and
                // returns false.
                Logging.LogSqlCatch(e, "MSSQL: CreateOrTestDB");
                err = false;
                goto Exit;
            }
            return true;

        Exit:
            return err;
        }
    }
}
