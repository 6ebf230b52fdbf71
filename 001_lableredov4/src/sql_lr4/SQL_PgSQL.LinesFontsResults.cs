/*
 * Reads and writes the PostgreSQL tables behind production lines, printer fonts and per-order
 * results, and rebuilds the sCripto table from a schema description. Each public entry method
 * opens its own NpgsqlConnection from ConnectionString, waits up to CONNECTION_TIMEOUT for it to
 * open, checks its state, and turns any exception into a logged failure value (false, -1 or null).
 * The per-table Delete/Get helpers instead take an already open connection and an order key that
 * must be a boxed Guid or int. DeleteFullResults and GetFullResults run those helpers in sequence
 * over one shared connection. Row readers match columns by upper-cased name, so column order does
 * not matter and columns with no case are skipped.
 */
using Avalonia.Threading;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;

namespace sql_lr4;

partial class SQL_PgSQL
{
    /// <summary>
    /// Drops sCripto and recreates it from the description returned by getTableCripto. It first
    /// creates a table holding only the identity primary key column, then adds one column per field
    /// with a separate ALTER TABLE. It returns true only when the CREATE and every ALTER reported
    /// true through PgSQL_Exec; a connection failure or any exception gives false.
    /// </summary>
    public bool FlushCriptoDB()
    {
        try
        {
            // Создадим класс подключения
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            using var sqlConnection = new NpgsqlConnection(connectionString);
            // Task.Wait(int) blocks for at most that many milliseconds and returns false on
            // timeout instead of throwing, so the state check below is what catches a connection
            // that did not open in time. A failed open surfaces as an exception from Wait and ends
            // in the catch block.
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "FlushCriptoDB");
                return false;
            }

            var cipt_delcmd = new NpgsqlCommand("drop table sCripto", sqlConnection);
            // If the drop throws, for example because the table does not exist, control jumps to
            // the catch block and the method returns false without recreating anything.
            cipt_delcmd.ExecuteNonQuery();

            var ts = SQL_Base_Class.getTableCripto(SqlTypes.PgSQL);

            string sql = string.Format("CREATE TABLE {0}({1} INTEGER PRIMARY KEY generated always as identity NOT NULL)", ts.tName, ts.tIdentity);
            // The command object from the drop, already bound to the open connection, is handed to
            // PgSQL_Exec again together with each new statement text.
            var res = PgSQL_Exec(cipt_delcmd, sql);
            Common.Logging.LogSqlCatch(string.Format("Create table {0} = {1}\r\n", ts.tName, res), "FlushCriptoDB");

            foreach (SQL_FieldClass fc in ts.listFields)
            {
                // Example: a field with type varchar(100), null spec NULL and an empty default
                // yields "ALTER TABLE <table> ADD <name> varchar(100) NULL  ", while a default of
                // 0 appends "default 0". Because &= on bool does not short-circuit, every
                // remaining field is still attempted after one fails, but the result stays false.
                res &= PgSQL_Exec(cipt_delcmd, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", ts.tName, fc.fName, fc.fType, fc.fNull, fc.fDefault == "" ? "" : "default " + fc.fDefault));
                // The logged value is the running combined result so far, not the outcome of this
                // single field.
                Common.Logging.LogSqlCatch(string.Format("Create field {0} = {1}\r\n", fc.fName, res), "FlushCriptoDB");
            }
            return res;

        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "FlushCriptoDB");
            return false;
        }
    }

    /// <summary>
    /// For a record whose ID is 0, inserts a row carrying only LineId and writes the generated ID
    /// back into linfo before the update. LineUpdate then fills in the rest over the same open
    /// connection and supplies the return value, and any exception it throws is logged here. If the
    /// insert returns no row, ID stays 0 and LineUpdate still runs.
    /// </summary>
    public bool UpdateLineInfo(lable_redo_v4.LineInfoClass linfo)
    {
        try
        {
            // Создадим класс подключения
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);

            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "UpdateLineInfo");
                return false;
            }

            // An ID of 0 marks a line that has no row in sLines yet.
            if (linfo.ID == 0)  // Если новая запись, то создадим с keyId
            {
                // Вставляем запись
                var sqr_ins = new NpgsqlCommand(
                  string.Format("insert into sLines (LineId) values ({0}) RETURNING ID", linfo.LineId),
                  sqlConnection);
                using (var sr_ins = sqr_ins.ExecuteReader())
                {
                    if (sr_ins.Read())
                    {
                        // The upper-cased database type name travels with the raw value so
                        // GetValueLong can take the column type into account when producing the
                        // long ID.
                        string sc2 = sr_ins.GetDataTypeName(0).ToUpper();
                        var value = sr_ins.GetValue(0);
                        linfo.ID = GetValueLong(value, sc2);
                    }
                }
            }
            return LineUpdate(mParent, linfo, sqlConnection);
        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "UpdateLineInfo");
            return false;
        }
    }

    /// <summary>
    /// Удаление Линии Id
    /// </summary>
    /// <param name="Id"></param>
    /// <returns></returns>
    public bool DeleteLineInfo(long Id)
    {
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            using (var sqlConnection = new NpgsqlConnection(connectionString))
            {

                // This method uses the synchronous Open, which throws on failure; that exception
                // is caught below, so the state check is only a second guard here.
                sqlConnection.Open();
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    Common.Logging.LogSqlCatch("Connection error,", "DeleteLineInfo");
                    return false;
                }
                // An Id of zero or below returns false without running any statement, although the
                // connection has already been opened.
                if (Id > 0)
                {


                    var sqr_del = new NpgsqlCommand(
                        string.Format("delete from sLines where id = {0}", Id), sqlConnection);

                    // The result is true only when at least one row was removed, so an id with no
                    // matching row gives false.
                    return sqr_del.ExecuteNonQuery() > 0;


                }
                else { return false; }
            }
        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "DeleteLineInfo");
            return false;
        }

    }

    /// <summary>
    /// Прочитать все записи из sLines
    /// </summary>
    /// <returns>Список линий из table sLines</returns>
        public List<lable_redo_v4.LineInfoClass>? ReadLines()
    {

        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "ReadLines");
                return null;
            }
            // A null result from this method means the connection failed to open or an exception
            // was thrown.
            return ReadLineData(sqlConnection, 0);
        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "ReadLines");
            return null;
        }
    }

    /// <summary>
    /// Вставка шрифта в БД
    /// </summary>
    /// <param name="FontFile">Файл шрифта </param>
    /// <param name="FontTscName">Имя шрифта для TSC (зависимо от размера)</param>
    /// <param name="FontGodexName">Имя шрифта для Godex (зависимо от размера)</param>
    /// <param name="data">данные шрифта</param>
    /// <param name="isUser">Пользовательский шрифт or default </param>
    /// <returns></returns>
    public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser)
    {
        // The return value follows a three-way rule: -1 means the connection or a statement
        // failed, a positive number means that many rows already share one of the names and
        // nothing was inserted, and 0 means the font row was inserted.
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "InsertFont");
                return -1;
            }
            // A row counts as a duplicate when any one of the three names matches. The file name
            // is lower-cased and the printer names upper-cased both here and on insert, so stored
            // and searched values always have the same case. With no % or _ in the input, LIKE
            // acts as an exact match.
            var strSelectCount =
                    "select count(id) from sGFonts where fileName like @fileName or TSC_Name like @tscName or Godex_Name like @godexName ";
            var sqr_cnt = new NpgsqlCommand(strSelectCount, sqlConnection);
            sqr_cnt.Parameters.AddWithValue("@fileName", FontFile.ToLower());
            sqr_cnt.Parameters.AddWithValue("@tscName", FontTscName.ToUpper());
            sqr_cnt.Parameters.AddWithValue("@godexName", FontGodexName.ToUpper());
            using (var reader = sqr_cnt.ExecuteReader())
            {
                if (reader.HasRows && reader.Read())
                {
                    int cnt = Convert.ToInt32(reader.GetValue(0));
                    if (cnt > 0)
                    {
                        // Example: if a stored font already has the same TSC name, cnt is 1 and
                        // the method returns 1 without inserting.
                        return cnt;
                    }
                }
            }

            // The isUser flag is written into the statement text as the literal 1 or 0, while the
            // names and the data go in as parameters.
            var sqr_ins = new NpgsqlCommand(
                string.Format("INSERT INTO sGFonts(fileName, TSC_Name, Godex_Name,isUser, fontData) values(@fileName,@tscName,@godexName,{0}, @fontdata)",
                isUser ? 1 : 0),
                sqlConnection);
            sqr_ins.Parameters.AddWithValue("@fileName", FontFile.ToLower());
            sqr_ins.Parameters.AddWithValue("@tscName", FontTscName.ToUpper());
            sqr_ins.Parameters.AddWithValue("@godexName", FontGodexName.ToUpper());

            //Параметры биты лег записи
            var p_dataScancode = sqr_ins.Parameters.Add("@fontdata", NpgsqlDbType.Bytea, data.Length);
            // The bytea parameter is sized to the array length. A null array makes data.Length
            // throw, which is caught and returns -1.
            p_dataScancode.Value = data;
            sqr_ins.ExecuteNonQuery();


            return 0;
        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "InsertFont");
            return -1;

        }
    }

    /// <summary>
    /// Deletes every font row whose TSC_Name matches the upper-cased argument. It returns the
    /// number of rows removed, 0 when nothing matched, or -1 when the connection or the statement
    /// failed.
    /// </summary>
    public int DeleteFont(string TSCFontFile)
    {
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "DeleteFont");
                return -1;
            }

            var sqr_del = new NpgsqlCommand(
                "delete from sGFonts where  TSC_Name like @tscName",
                sqlConnection);
            sqr_del.Parameters.AddWithValue("@tscName", TSCFontFile.ToUpper());
            return sqr_del.ExecuteNonQuery();

        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "DeleteFont");
            return -1;

        }
    }

    /// <summary>
    /// Получить счётчики записей по Гуиду заказа
    /// </summary>
    /// <param name="orderId"></param>
    /// <returns></returns>
    public lable_redo_v4.ResultCounter_Class GetResultCounters(Guid orderId)
    {
        // Counts the rows of one order in four tables using a single query. On connection failure
        // or an exception it returns null even though the return type is not marked nullable, so
        // callers must still check for null.
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "DeleteFont");
                return null!;
            }

            // Each UNION branch tags its count with 1 to 4 because UNION gives no row order, and
            // the tag is what tells the counts apart. The distinct tags also keep UNION's
            // duplicate removal from merging two counts. Formatting "@ouid" into all four places
            // lets one bound parameter serve every branch.
            var strSelectCount = string.Format(
                @"select 1,count(id)  from DMatrix where OrderUUId ={0} union
                                 select 2,count(id)  from sReject where OrderUUId ={0} union
                                 select 3,count(id) from sBoxes where OrderUUId = {0} union
                                 select 4,count(id)  from sPallett where OrderUUId = {0} ",
                "@ouid");
            var sqcmd = new NpgsqlCommand(strSelectCount, sqlConnection);
            sqcmd.Parameters.AddWithValue("@ouid", orderId);
            using (var reader = sqcmd.ExecuteReader())
            {
                // Counters for which no row came back keep whatever default ResultCounter_Class
                // gives them.
                lable_redo_v4.ResultCounter_Class rcc = new();
                while (reader.Read())
                {
                    // Example: a row (3, 12) sets Boxes to 12; a tag outside 1 to 4 changes
                    // nothing.
                    var cntType = GetValueInt(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper());
                    var cntValue = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper());
                    switch (cntType)
                    {
                        case 1: rcc.Result = cntValue; break;
                        case 2: rcc.Reject = cntValue; break;
                        case 3: rcc.Boxes = cntValue; break;
                        case 4: rcc.Palletts = cntValue; break;
                    }
                }
                return rcc;
            }

        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "GetResultCounters");
            return null!;
        }
    }

    /// <summary>
    /// Получить счётчики записей по Id заказа
    /// </summary>
    /// <param name="orderId"></param>
    /// <returns></returns>
    public lable_redo_v4.ResultCounter_Class? GetResultCounters(int orderId)
    {
        // Works like the Guid overload but filters on the integer OrderId column, with the number
        // written straight into the query text instead of bound as a parameter.
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                return null;
            }
            string sqls =
                string.Format(
                @"select 1,count(id)  from DMatrix where OrderId ={0} union
                                 select 2,count(id)  from sReject where OrderId ={0} union
                                 select 3,count(id) from sBoxes where OrderId = {0} union
                                 select 4,count(id)  from sPallett where OrderId = {0} ",
                orderId);

            var sqcmd = new NpgsqlCommand(sqls, sqlConnection);
            using (var reader = sqcmd.ExecuteReader())
            {
                lable_redo_v4.ResultCounter_Class rcc = new();
                while (reader.Read())
                {
                    var cntType = GetValueInt(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper());
                    var cntValue = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper());
                    switch (cntType)
                    {
                        case 1: rcc.Result = cntValue; break;
                        case 2: rcc.Reject = cntValue; break;
                        case 3: rcc.Boxes = cntValue; break;
                        case 4: rcc.Palletts = cntValue; break;
                    }
                }
                return rcc;
            }

        }
        catch (Exception e)
        {
            Common.Logging.LogSqlCatch(e, "PgSQL: GetResultCounters");
            return null;
        }
    }


    /// <summary>
    /// Deletes every result row of an order from DMatrix, sReject, sBoxes and sPallett, in that
    /// order, over one connection. It returns the total of rows removed, for example 120 + 3 + 10 +
    /// 1 = 134. It stops at the first helper that returns a negative value and returns -1;
    /// deletions already done stay in place, because no transaction is opened here. A key that is
    /// neither Guid nor int makes the first helper return -1.
    /// </summary>
    public int DeleteFullResults(object OrderId)
    {
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");
            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "PgSQL: DeleteFullResults");
                return -1;
            }

            int dRes = 0;
            var cdRes = DeleteFullDMatrix(sqlConnection, OrderId);
            if (cdRes < 0)
            {
                return -1;
            }

            dRes += cdRes;
            cdRes = DeleteFullsRejects(sqlConnection, OrderId);
            if (cdRes < 0)
            {
                return -1;
            }

            dRes += cdRes;
            cdRes = DeleteFullsBoxes(sqlConnection, OrderId);
            if (cdRes < 0)
            {
                return -1;
            }

            dRes += cdRes;
            cdRes = DeleteFullsPallett(sqlConnection, OrderId);
            if (cdRes < 0)
            {
                return -1;
            }

            dRes += cdRes;
            return dRes;
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "MSSQL: DeleteFullResults");
            return -1;
        }
    }

    /// <summary>
    /// Gathers all results of an order into one object over a single connection. A helper that
    /// returns null, because of a wrong key type or a query exception, is replaced by an empty
    /// list. A failure in one table therefore shows up as an empty list, and null comes back only
    /// when the connection fails or an exception escapes the helpers.
    /// </summary>
    public lable_redo_v4.FullResults_Class? GetFullResults(object OrderId)
    {
        try
        {
            var connectionString = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");
            // Создадим класс подключения
            using var sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Common.Logging.LogSqlCatch("Connection error,", "PgSQL: GetFullResults");
                return null;
            }

            return new lable_redo_v4.FullResults_Class
            {
                listResults = GetFullDMatrix(sqlConnection, OrderId) ?? new(),
                listRejects = GetFullsRejects(sqlConnection, OrderId) ?? new(),
                listBoxes = GetFullsBoxes(sqlConnection, OrderId) ?? new(),
                listPallett = GetFullsPallett(sqlConnection, OrderId) ?? new()
            };
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "PgSQL: GetFullResults");
            return null;
        }
    }


    /// <summary>
    /// Deletes the DMatrix rows of one order and returns the number of rows affected, or -1 when
    /// the key has the wrong type or the statement throws. It expects the caller to pass an open
    /// connection and does not close it.
    /// </summary>
    public int DeleteFullDMatrix(NpgsqlConnection sqConnection, object valueId)
    {
        // Only a boxed Guid or int passes this check; a boxed long 5, for example, returns -1
        // without touching the database.
        if (valueId is not Guid and not int)
        {
            return -1;
        }

        try
        {
            // A Guid key is matched on OrderUUID through a bound parameter, while an int key is
            // written into the text and matched on OrderID.
            var sqr_del = new NpgsqlCommand(
                                valueId is Guid
                                    ? "delete from DMatrix where OrderUUID = @ouuid"
                                    : string.Format("delete from DMatrix where OrderID =  {0}", (int)valueId),
                                sqConnection);

            if (valueId is Guid value)
            {
                sqr_del.Parameters.AddWithValue("@ouuid", value);
            }
            return sqr_del.ExecuteNonQuery();
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "MSSQL: DeleteFullDMatrix");
            return -1;
        }
    }

    /// <summary>
    /// Reads the DMatrix rows of one order, keeping only rows with isdeleted = 0, into Results
    /// objects. It returns null when the key type is wrong or the query itself throws.
    /// </summary>
    public List<lable_redo_v4.Results>? GetFullDMatrix(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return null;
        }

        try
        {
            var sqr_sel = new NpgsqlCommand(
                                valueId is Guid
                                    ? "select * from DMatrix where OrderUUID = @ouuid and isdeleted =0"
                                    : string.Format("select * from DMatrix where OrderID =  {0}  and isdeleted =0", (int)valueId),
                                sqConnection);
            if (valueId is Guid guidValue)
            {
                sqr_sel.Parameters.AddWithValue("@ouuid", guidValue);
            }
            using var reader = sqr_sel.ExecuteReader();
            List<lable_redo_v4.Results> list = new();
            // The column count is read once because it is the same for every row of the result.
            int FieldCount = reader.FieldCount;
            while (reader.Read())
            {
                var r = new lable_redo_v4.Results();
                for (int i = 0; i < FieldCount; i++)
                {
                    string sc = reader.GetDataTypeName(i).ToUpper();
                    var value = reader.GetValue(i);
                    // PostgreSQL folds unquoted column names to lower case, and upper-casing them
                    // here makes the match against the case labels independent of that folding.
                    var qq = reader.GetName(i).ToUpper();
                    // Each field is converted inside its own try, so a value that cannot be cast,
                    // such as a DBNull in a text column cast to string, is logged and leaves that
                    // one property at its default while the row is still added.
                    try
                    {
                        switch (qq)
                        {
                            case "ID": r.ID = GetValueInt(value, sc); break;
                            case "LINEID": r.LineId = GetValueInt(value, sc); break;
                            // Column names and property names differ in places: PROD fills ProdId,
                            // CRIPTO fills CriptoId and, further down, CODE fills CameraData.
                            case "PROD": r.ProdId = GetValueInt(value, sc); break;
                            case "CRIPTO": r.CriptoId = GetValueInt(value, sc); break;
                            case "BOX": r.BoxID = GetValueInt(value, sc); break;
                            case "BOXNUM": r.BoxNum = GetValueInt(value, sc); break;
                            case "PALLETT": r.PallettID = GetValueInt(value, sc); break;
                            case "PALLETTNUM": r.PallettNum = GetValueInt(value, sc); break;
                            // DATEWORK is cast straight to string here, so the column must come
                            // back as text; in sBoxes the date column is read as DateTime instead.
                            case "DATEWORK": r.DateWork = (string)value; break;
                            case "CODE": r.CameraData = (string)value; break;
                            case "WEIGHT": r.Weight = GetValueInt(value, sc); break;
                            case "ISREAD": r.isRead = GetValueInt(value, sc); break;
                            case "ISCLOSED": r.isClosed = GetValueInt(value, sc); break;
                            case "ISERROR": r.isError = GetValueInt(value, sc); break;
                            case "ISDELETED": r.isDeleted = GetValueInt(value, sc); break;
                            case "ORDERID": r.OrderId = GetValueInt(value, sc); break;
                            // The direct cast needs CODEDATE to arrive as a DateTime, which
                            // requires a timestamp-type column.
                            case "CODEDATE": r.createDate = (DateTime)value; break;
                            case "ORDERUUID": r.OrderUUID = GetValueGuid(value, sc); break;
                            case "REALWEIGHT": r.RealWeight = GetValueInt(value, sc); break;
                            case "ISPRINTED": r.isPrinted = GetValueInt(value, sc); break;
                            case "ISUPLOAD": r.isUpload = GetValueInt(value, sc); break;
                        }
                    }
                    catch (Exception e)
                    {
                        Common.Logging.LogSqlCatch(e, "PgSQL: GetFullDMatrix, Field = " + qq);
                    }
                }
                list.Add(r);
            }
            return list;
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "PgSQL: GetFullDMatrix");
            return null;
        }
    }

    /// <summary>
    /// Deletes the sReject rows of one order and returns the rows affected, or -1 on a wrong key
    /// type or an exception. It follows the same Guid-or-int key rule as the DMatrix delete.
    /// </summary>
    public int DeleteFullsRejects(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return -1;
        }

        try
        {
            var sqr_del = new NpgsqlCommand(
                                valueId is Guid
                                    ? "Delete from sReject where OrderUUID = @ouuid"
                                    : string.Format("Delete from sReject where OrderID =  {0}", (int)valueId),
                                sqConnection);
            if (valueId is Guid value)
            {
                sqr_del.Parameters.AddWithValue("@ouuid", value);
            }
            return sqr_del.ExecuteNonQuery();
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "PgSQL: DeleteFullsRejects");
            return -1;
        }
    }

    /// <summary>
    /// Reads every sReject row of one order into Rejecting objects. Unlike the DMatrix and sBoxes
    /// readers it applies no extra flag filter. It returns null when the key type is wrong or the
    /// query throws.
    /// </summary>
    public List<lable_redo_v4.Rejecting>? GetFullsRejects(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return null;
        }

        try
        {
            var sqr_sel = new NpgsqlCommand(
                                valueId is Guid
                                    ? "select * from sReject where OrderUUID = @ouuid"
                                    : string.Format("select * from sReject where OrderID =  {0}", (int)valueId),
                                sqConnection);
            if (valueId is Guid guidValue)
            {
                sqr_sel.Parameters.AddWithValue("@ouuid", guidValue);
            }
            using var reader = sqr_sel.ExecuteReader();
            List<lable_redo_v4.Rejecting> list = new();
            int FieldCount = reader.FieldCount;
            while (reader.Read())
            {
                var r = new lable_redo_v4.Rejecting();
                for (int i = 0; i < FieldCount; i++)
                {
                    string sc = reader.GetDataTypeName(i).ToUpper();
                    var value = reader.GetValue(i);
                    var qq = reader.GetName(i).ToUpper();
                    try
                    {
                        switch (qq)
                        {
                            case "ID": r.ID = GetValueInt(value, sc); break;
                            case "LINEID": r.LineId = GetValueInt(value, sc); break;
                            // The mapping again differs from the property names: PRODUCTIONID
                            // fills ProdId, REJECTCODE fills ErrorCode, WEIGHT fills outWeigth and
                            // REJECTDATE fills CurrDate.
                            case "PRODUCTIONID": r.ProdId = GetValueInt(value, sc); break;
                            case "ORDERID": r.OrderId = GetValueInt(value, sc); break;
                            case "DATEWORK": r.WorkDate = (string)value; break;
                            case "REJECTCODE": r.ErrorCode = GetValueInt(value, sc); break;
                            case "ISREAD": r.isRead = GetValueInt(value, sc); break;
                            case "ISCLOSED": r.isClosed = GetValueInt(value, sc); break;
                            case "ISPRINTED": r.isPrinted = GetValueInt(value, sc); break;
                            case "WEIGHT": r.outWeigth = GetValueInt(value, sc); break;
                            case "CODE": r.Code = (string)value; break;
                            case "REJECTDATE": r.CurrDate = (DateTime)value; break;
                            case "ISUPLOAD": r.isUpload = GetValueInt(value, sc); break;
                            case "ORDERUUID": r.OrderUUID = GetValueGuid(value, sc); break;
                        }
                    }
                    catch (Exception e)
                    {
                        Common.Logging.LogSqlCatch(e, "PgSQL: GetFullsRejects, Field = " + qq);
                    }
                }
                list.Add(r);
            }
            return list;
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "PgSQL: GetFullsRejects");
            return null;
        }
    }

    /// <summary>
    /// Deletes the sBoxes rows of one order and returns the rows affected, or -1 on a wrong key
    /// type or an exception; DeleteFullResults calls it third.
    /// </summary>
    public int DeleteFullsBoxes(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return -1;
        }

        try
        {
            var sqr_del = new NpgsqlCommand(
                                valueId is Guid
                                    ? "Delete from sBoxes where OrderUUID = @ouuid"
                                    : string.Format("Delete from sBoxes where OrderID =  {0}", (int)valueId),
                                sqConnection);
            if (valueId is Guid value)
            {
                sqr_del.Parameters.AddWithValue("@ouuid", value);
            }
            return sqr_del.ExecuteNonQuery();
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "MSSQL: GetFullsRejects");
            return -1;
        }
    }

    /// <summary>
    /// Reads the sBoxes rows of one order that have isused = 1 into ResultBox objects, and returns
    /// null when the key type is wrong or the query throws.
    /// </summary>
    public List<lable_redo_v4.ResultBox>? GetFullsBoxes(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return null;
        }

        try
        {
            var sqr_sel = new NpgsqlCommand(
                                valueId is Guid
                                    ? "select * from sBoxes where OrderUUID = @ouuid and isused =1"
                                    : string.Format("select * from sBoxes where OrderID =  {0}  and isused =1", (int)valueId),
                                sqConnection);
            if (valueId is Guid guidValue)
            {
                sqr_sel.Parameters.AddWithValue("@ouuid", guidValue);
            }
            using var reader = sqr_sel.ExecuteReader();
            List<lable_redo_v4.ResultBox> list = new();
            int FieldCount = reader.FieldCount;
            while (reader.Read())
            {
                var r = new lable_redo_v4.ResultBox();
                for (int i = 0; i < FieldCount; i++)
                {
                    string sc = reader.GetDataTypeName(i).ToUpper();
                    var value = reader.GetValue(i);
                    var qq = reader.GetName(i).ToUpper();
                    try
                    {
                        switch (qq)
                        {
                            case "ID": r.ID = GetValueInt(value, sc); break;
                            case "ORDERID": r.OrderId = GetValueInt(value, sc); break;
                            case "LINEID": r.LineId = GetValueInt(value, sc); break;
                            case "PRODID": r.ProdId = GetValueInt(value, sc); break;
                            case "BOXNUM": r.BoxNum = GetValueInt(value, sc); break;
                            // The column is matched under the spelling WEIGTHBOX, so a column
                            // named differently would be skipped silently. QUANTITY fills
                            // itemsCount.
                            case "WEIGTHBOX": r.Weigth = GetValueInt(value, sc); break;
                            case "QUANTITY": r.itemsCount = GetValueInt(value, sc); break;
                            case "PALLETTID": r.PallettId = GetValueInt(value, sc); break;
                            case "PALLETTNUM": r.PallettNum = GetValueInt(value, sc); break;
                            case "ISCLOSED": r.isClosed = GetValueInt(value, sc); break;
                            case "ISPRINTED": r.isPrinted = GetValueInt(value, sc); break;
                            case "ISUSED": r.isUsed = GetValueInt(value, sc); break;
                            // Both date columns here are cast to DateTime, so a NULL in either one
                            // is logged and leaves that property at its default.
                            case "BOXDATE": r.DateWork = (DateTime)value; break;
                            case "CREATEDATE": r.rDate = (DateTime)value; break;
                            case "ISUPLOAD": r.isUpload = GetValueInt(value, sc); break;
                            case "ORDERUUID": r.OrderUUID = GetValueGuid(value, sc); break;
                        }
                    }
                    catch (Exception e)
                    {
                        Common.Logging.LogSqlCatch(e, "PgSQL: GetFullsBoxes, Field = " + qq);
                    }
                }
                list.Add(r);
            }
            return list;
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "PgSQL: GetFullsBoxes");
            return null;
        }

    }

    /// <summary>
    /// Deletes the sPallett rows of one order. It is the last step of DeleteFullResults and returns
    /// the rows affected, or -1 on a wrong key type or an exception.
    /// </summary>
    public int DeleteFullsPallett(NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not Guid and not int)
        {
            return -1;
        }

        try
        {
            var sqr_del = new NpgsqlCommand(
                                valueId is Guid
                                    ? "Delete from sPallett where OrderUUID = @ouuid"
                                    : string.Format("Delete from sPallett where OrderID =  {0}", (int)valueId),
                                sqConnection);
            if (valueId is Guid value)
            {
                sqr_del.Parameters.AddWithValue("@ouuid", value);
            }
            return sqr_del.ExecuteNonQuery();
        }
        catch (Exception e)
        {

            Common.Logging.LogSqlCatch(e, "MSSQL: DeleteFullsPallett");
            return -1;
        }
    }



}
