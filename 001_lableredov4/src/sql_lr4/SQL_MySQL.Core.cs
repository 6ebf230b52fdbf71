using System;
using System.Collections.Generic;
using System.Data;
using lable_redo_v4;
using MySql.Data.MySqlClient;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        MySQL_ConnectString ConnectionString;
        /// <summary>
        /// Snapshot of the last RestoreData or successful store; null until then.
        /// </summary>
        DataBaseClass mShildRestored;
        const int CONNECTION_TIMEOUT = 5000; // Таймаут в миллисекундах (5 секунд)

        private string Version = "";
        private string SQLVersion = "";
        lable_redo_v4.Views.MainWindow mParent;
        private int countprocess_glob = 0;

        public SQL_MySQL(lable_redo_v4.Views.MainWindow _parent, string serv, string db, string user, string pw)
        {
            mParent = _parent;
            ConnectionString = new MySQL_ConnectString(serv, db, user, pw);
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
        /// Runs without a transaction and reuses the caller's command, so any parameters already
        /// attached to it remain. Any exception is logged with the query and becomes false.
        /// </summary>
        private static bool MySQL_Exec(MySqlCommand sqCommand, string query)
        {
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"MySQL_Exec: {query}");
                return false;
            }
        }

        /// <summary>
        /// LAST_INSERT_ID() is kept per connection, so this must run on the connection that did
        /// the insert. 0 when nothing was inserted on it.
        /// </summary>
        private static long GetLastInsertId(MySqlConnection sqConnection)
        {
            using (var sqCommand = new MySqlCommand("SELECT LAST_INSERT_ID()", sqConnection))
            {
                return Convert.ToInt64(sqCommand.ExecuteScalar());
            }
        }

        private bool SQL_ExecTransaction(MySqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source)
        {
            return SQL_ExecTransaction(sqConnection, qparams, query, iLevel, source, out _);
        }

        /// <summary>
        /// Runs one statement in its own transaction and retries only on MySqlException (four
        /// attempts, 20 ms apart). Any other exception returns false at once. iUpdate is -1 on
        /// failure.
        /// </summary>
        private bool SQL_ExecTransaction(MySqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source, out int iUpdate)
        {
            int c = 0;
            bool bErrorCatched = false;
            do
            {
                MySqlTransaction sqTrans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (MySqlCommand sqCommand = new MySqlCommand(query, sqConnection, sqTrans))
                    {
                        if (qparams != null)
                        {
                            foreach (Sql_Pars p in qparams)
                            {
                                sqCommand.Parameters.AddWithValue(p.name, p.value);
                            }
                        }
                        iUpdate = sqCommand.ExecuteNonQuery();
                    }
                    sqTrans.Commit();
                    if (bErrorCatched)
                    {
                        Common.Logging.LogSqlCatch("Commit", $"MySQL: Step OK = \"{source}\", Cnt = {c}");
                    }
                    return true;
                }
                catch (MySqlException ex)
                {
                    Common.Logging.LogSqlCatch(ex, $"MySQL: Step RollBack = \"{source}\", Cnt = {c}");
                    sqTrans.Rollback();
                    System.Threading.Thread.Sleep(20);
                    bErrorCatched = true;
                }
                catch (Exception ex)
                {
                    Common.Logging.LogSqlCatch(ex, $"MySQL SQL_ExecTransaction:{source}:{query}");
                    iUpdate = -1;
                    return false;
                }
            } while (c++ < 3);

            iUpdate = -1; // Ошибка
            return false;
        }

        /// <summary>
        /// dataType is the reader's GetDataTypeName. Integer, decimal and bit types (TINYINT(1)
        /// arrives as bool) are converted directly; NULL gives 0; anything else goes through its
        /// text form, and text that does not parse gives 0.
        /// </summary>
        private static long GetValueLong(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return 0;
            }
            switch (dataType.ToUpper().Replace(" UNSIGNED", ""))
            {
                case "TINYINT":
                case "SMALLINT":
                case "MEDIUMINT":
                case "INT":
                case "INTEGER":
                case "BIGINT":
                case "YEAR":
                case "BIT":
                case "DECIMAL":
                case "NEWDECIMAL":
                    return Convert.ToInt64(dataValue);
                default:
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
            // As in MSSQL, a BIGINT narrows by keeping the low 32 bits.
            return unchecked((int)GetValueLong(dataValue, dataType));
        }

        /// <summary>
        /// NULL gives "".
        /// </summary>
        private static string GetValueString(object dataValue)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return "";
            }
            return string.Format("{0}", dataValue);
        }

        /// <summary>
        /// Never throws. CHAR(36) columns arrive as Guid; text is parsed; a 16-byte BINARY value is
        /// read with the layout of the Guid(byte[]) constructor. Anything else gives Guid.Empty.
        /// </summary>
        private static Guid GetValueGuid(object dataValue, string dataType)
        {
            if (dataValue == null || dataValue == DBNull.Value)
            {
                return Guid.Empty;
            }
            try
            {
                if (dataValue is Guid guid)
                {
                    return guid;
                }
                if (dataValue is byte[] dataBytes)
                {
                    return dataBytes.Length == 16 ? new Guid(dataBytes) : Guid.Empty;
                }
                return Guid.TryParse(string.Format("{0}", dataValue), out Guid dataGuid) ? dataGuid : Guid.Empty;
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"MySQL: GetValueGuid dataType = {dataType}");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Reads the first row of sVer. A missing table (empty database), no row or a read error
        /// gives false with both outputs 0.
        /// </summary>
        private static bool GetVersion(MySqlConnection sqConnection, out int version, out int revision)
        {
            try
            {
                using (var sqCommand = new MySqlCommand("select Version, Revision from sVer", sqConnection))
                using (var dataReader = sqCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        version = Convert.ToInt32(dataReader.GetValue(0));
                        revision = Convert.ToInt32(dataReader.GetValue(1));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL GetVersion");
            }
            version = revision = 0;
            return false;
        }

        /// <summary>
        /// Server version as major * 10000 + minor * 100 + patch, the way MySQL numbers its
        /// versions: "8.0.34" gives 80034, "10.11.6-MariaDB" gives 101106. -1 when it cannot be
        /// read.
        /// </summary>
        private static int GetVersionSQL(MySqlConnection sqConnection)
        {
            try
            {
                using (var sqCommand = new MySqlCommand("SELECT VERSION()", sqConnection))
                {
                    var text = string.Format("{0}", sqCommand.ExecuteScalar());
                    var parts = text.Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3 && int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor) && int.TryParse(parts[2], out int patch))
                    {
                        return major * 10000 + minor * 100 + patch;
                    }
                    Common.Logging.LogSqlCatch($"Unknown server version \"{text}\"", "MySQL GetVersionSQL");
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL GetVersionSQL");
            }
            return -1;
        }

        /// <summary>
        /// Column definition after the name: type, NULL/NOT NULL and the default, if any.
        /// </summary>
        private static string ColumnDefinition(SQL_FieldClass field)
        {
            return $"{field.fType} {field.fNull} {(field.fDefault == "" ? "" : "default " + field.fDefault)}";
        }

        /// <summary>
        /// A type with a length ("VARCHAR(255)", "CHAR(36)") is compared with COLUMN_TYPE, a bare
        /// one ("INT", "TEXT") with DATA_TYPE, so a display width such as int(11) does not count.
        /// INTEGER is the same type as INT.
        /// </summary>
        private static bool IsSameColumnType(string fType, string dataType, string columnType)
        {
            string wanted = fType.Trim().ToUpper();
            if (wanted == "INTEGER")
            {
                wanted = "INT";
            }
            return wanted == (wanted.Contains('(') ? columnType : dataType).ToUpper();
        }

        /// <summary>
        /// Creates the tables of SQL_Base_Class that are missing, adds missing columns and alters
        /// columns whose type or nullability differs (NULLs are first filled with the default when
        /// the column becomes NOT NULL). Table and column names are matched without regard to case.
        /// isUpdate becomes true whenever a change is attempted. A failed change of an existing
        /// table returns false at once; MySQL commits each DDL statement by itself, so earlier
        /// changes stay. Init queries run for a new table and, with isInit, for every table;
        /// otherwise the NoInit queries run.
        /// </summary>
        public bool CreateOrTestDB(MySqlConnection sqConnection, bool isInit, out bool isUpdate)
        {
            isUpdate = false;
            try
            {
                foreach (SQL_TableClass table in SQL_Base_Class.GetSqlTableList(SqlTypes.MySQL))
                {
                    bool isTable;
                    using (var tableCommand = new MySqlCommand("SELECT count(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND lower(TABLE_NAME) = lower(@tableName)", sqConnection))
                    {
                        tableCommand.Parameters.AddWithValue("@tableName", table.tName);
                        isTable = Convert.ToInt32(tableCommand.ExecuteScalar()) > 0;
                    }

                    var sqCommand = new MySqlCommand("", sqConnection);
                    if (isTable == false)
                    {
                        isUpdate = true;
                        bool isSucc = MySQL_Exec(sqCommand, $"CREATE TABLE {table.tName}({table.tIdentity} INT NOT NULL AUTO_INCREMENT PRIMARY KEY)");
                        Common.Logging.LogSqlCatch($"Create table {table.tName} = {isSucc}\r\n", "CreateOrTestDB");
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            // Создать новое поле
                            isSucc = MySQL_Exec(sqCommand, $"ALTER TABLE {table.tName} ADD {field.fName} {ColumnDefinition(field)}");
                            Common.Logging.LogSqlCatch($"Create field {field.fName} = {isSucc}\r\n", "CreateOrTestDB");
                        }

                        if (!isInit)
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            isSucc = MySQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch($"Create Query \"{sql}\" = {isSucc}\r\n", "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        // проверка всех типов всех полей
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            bool isfield = false;
                            string dataType = "", columnType = "";
                            bool isFieldNullable = true;
                            using (var fieldCommand = new MySqlCommand("SELECT DATA_TYPE, COLUMN_TYPE, IS_NULLABLE FROM information_schema.COLUMNS " +
                                                                       "WHERE TABLE_SCHEMA = DATABASE() AND lower(TABLE_NAME) = lower(@tableName) AND lower(COLUMN_NAME) = lower(@fieldName)", sqConnection))
                            {
                                fieldCommand.Parameters.AddWithValue("@tableName", table.tName);
                                fieldCommand.Parameters.AddWithValue("@fieldName", field.fName);
                                using (var dataReader = fieldCommand.ExecuteReader())
                                {
                                    if (dataReader.Read())
                                    {
                                        dataType = GetValueString(dataReader.GetValue(0));
                                        columnType = GetValueString(dataReader.GetValue(1));
                                        isFieldNullable = GetValueString(dataReader.GetValue(2)).ToUpper() == "YES";
                                        isfield = true;
                                    }
                                }
                            }

                            if (isfield)
                            {
                                bool wantNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");
                                if (!IsSameColumnType(field.fType, dataType, columnType) || wantNotNull == isFieldNullable)
                                {// Изменить тип поля
                                    isUpdate = true;
                                    if (wantNotNull && field.fDefault != "")
                                    {
                                        if (!SQL_ExecTransaction(sqConnection, null, $"UPDATE {table.tName} SET {field.fName} = {field.fDefault} WHERE {field.fName} IS NULL",
                                                IsolationLevel.ReadCommitted, $"CreateOrTestDB.FillDefault {table.tName}.{field.fName}"))
                                        {
                                            return false;
                                        }
                                    }
                                    // MODIFY converts the stored values; one that does not fit the
                                    // new type makes the statement fail and leaves the column as it was.
                                    bool isSucc = MySQL_Exec(sqCommand, $"ALTER TABLE {table.tName} MODIFY {field.fName} {ColumnDefinition(field)}");
                                    Common.Logging.LogSqlCatch($"Modify field {field.fName} at {table.tName} ({columnType}) = {isSucc}\r\n", "CreateOrTestDB");
                                    if (!isSucc)
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {// Создать новое поле
                                isUpdate = true;
                                bool isSucc = MySQL_Exec(sqCommand, $"ALTER TABLE {table.tName} ADD {field.fName} {ColumnDefinition(field)}");
                                Common.Logging.LogSqlCatch($"Add new field {field.fName} at {table.tName} = {isSucc}\r\n", "CreateOrTestDB");
                                if (!isSucc)
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    if (isInit)
                    {
                        foreach (string sql in table.listFieldInitQuery)
                        {
                            bool isSucc = MySQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch($"Create Query \"{sql}\" = {isSucc}\r\n", "CreateOrTestDB");
                        }
                    }
                    else
                    {
                        foreach (string sql in table.listFieldNoInitQuery)
                        {
                            bool isSucc = MySQL_Exec(sqCommand, sql);
                            Common.Logging.LogSqlCatch($"Create Query \"{sql}\" = {isSucc}\r\n", "CreateOrTestDB");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MySQL: CreateOrTestDB");
                return false;
            }
            return true;
        }
    }
}
