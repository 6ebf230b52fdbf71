/*
 * Reads and writes the production database over Npgsql. It covers the sLines table of lines, the
 * sGFonts table of fonts, and four per-order result tables: DMatrix, sReject, sBoxes and sPallett.
 * Each public entry point builds its own connection from ConnectionString and checks that it
 * reached the Open state. On failure it logs through Logging.LogSqlCatch and returns a sentinel
 * (false, -1 or null) instead of throwing. The per-table helpers take a connection that is already
 * open and an order key that is either a Guid, bound as a parameter against OrderUUID, or an int,
 * written into the SQL against OrderID. DeleteFullResults and GetFullResults run those helpers one
 * after another on one shared connection.
 */
using System.Net.NetworkInformation;
using lable_redo_v4;
using NpgsqlTypes;
using ReactiveUI;
using sql_lr4.Common;
using static System.Net.WebRequestMethods;
using static lable_redo_v4.WorkProperty.WorkSettings;

namespace sql_lr4;

internal partial class SQL_PgSQL
{
    #region Таблица линий sLines

    /// <summary>
    /// Saves a line. When linfo.ID is 0, it first inserts an sLines row holding only LineId and
    /// copies the generated key back into linfo.ID. In every case it then passes mParent, the
    /// filled object and the open connection to LineUpdate, whose result is the return value. It
    /// returns false when the connection does not open or anything throws.
    /// </summary>
    public bool UpdateLineInfo(LineInfoClass linfo)
    {
        try
        {
            // The connection string is fetched again on every call. A missing provider and a null
            // string both lead to the exception below, which the catch turns into a false result.
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            // Task.Wait with a timeout returns after CONNECTION_TIMEOUT milliseconds even if the
            // open has not finished. The wait does not prove the connection is usable; the state
            // check below decides whether work continues.
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            // Any state other than Open, including Connecting after a timed-out wait, makes the
            // method log and report failure without touching any table.
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(UpdateLineInfo));
                return false;
            }

            // An ID of 0 marks a line that has no row yet. Any other value is treated as an
            // existing row and goes straight to LineUpdate.
            if (linfo.ID == 0)
            {
                //создаем новую линию
                var strCommand = $"insert into sLines (LineId) values ({linfo.LineId}) RETURNING ID";
                // RETURNING ID makes the insert produce a one-row result set, so the new key is
                // read with a reader rather than ExecuteNonQuery. The using var scope ends with
                // this if block, so the reader is closed before LineUpdate reuses the connection.
                // Npgsql allows only one open reader per connection.
                using var dataReader = new Npgsql.NpgsqlCommand(strCommand, sqConnection)
                    .ExecuteReader(System.Data.CommandBehavior.Default);

                // If no row comes back, linfo.ID stays 0 and LineUpdate still runs with that
                // value.
                if (dataReader.Read())
                {
                    // The database type name is upper-cased and passed with the raw value, so
                    // GetValueLong can convert according to the column type. Every reader in this
                    // class follows the same value-plus-type-name pattern.
                    var currType = dataReader.GetDataTypeName(0).ToUpper();
                    var value = dataReader.GetValue(0);
                    linfo.ID = GetValueLong(value, currType);
                }
            }
            // The ! operator asserts that mParent is set. If it is null, the resulting exception
            // lands in the catch and the method returns false.
            return LineUpdate(mParent!, linfo, sqConnection);
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(UpdateLineInfo));
            return false;
        }
    }

    /// <summary>
    /// Deletes one sLines row by id. It returns true only when at least one row was removed. An id
    /// of 0 or below returns false without running any statement.
    /// </summary>
    public bool DeleteLineInfo(long Id)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            // This entry point opens synchronously with Open, so it waits as long as the
            // connection's own timeout allows rather than CONNECTION_TIMEOUT. A failure to open
            // throws into the catch.
            sqConnection.Open();
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(DeleteLineInfo));
                return false;
            }

            if (Id > 0)
            {
                // ExecuteNonQuery returns the number of affected rows, so a result of 0 (no row
                // with that id) makes the method return false.
                return new Npgsql.NpgsqlCommand($"delete from sLines where id = {Id}", sqConnection).ExecuteNonQuery() >
                       0;
            }

            return false;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(DeleteLineInfo));
            return false;
        }
    }

    /// <summary>
    /// Loads the lines by opening a connection and delegating to ReadLineData with 0 as its second
    /// argument. A null result means the connection failed or something threw, as opposed to
    /// whatever ReadLineData returns for an empty table.
    /// </summary>
    public List<LineInfoClass>? ReadLines()
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(ReadLines));
                return null;
            }

            // read from lines
            return ReadLineData(sqConnection, 0);
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(ReadLines));
            return null;
        }
    }

    #endregion

    #region Таблица шрифтов

    /// <summary>
    /// Adds a font to sGFonts unless a matching one is already stored. The return value is the
    /// number of matching rows when any exist (nothing is inserted), 0 after a new insert, and -1
    /// on failure. For example, a call with "Arial.ttf" when a row already has fileName "arial.ttf"
    /// returns 1 and leaves the table unchanged.
    /// </summary>
    public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(InsertFont));
                return -1;
            }

            // The three conditions are joined with or, so a match on any one of the file name, TSC
            // name or Godex name blocks the insert. Because like is used, % and _ inside a given
            // name act as wildcards.
            var strQuery =
                "select count(id) from sGFonts where fileName like @filename or TSC_Name like @tscname or Godex_Name like @godexname ";
            var queryCommand = new Npgsql.NpgsqlCommand(strQuery, sqConnection);
            // Names are normalized before both the check and the insert: the file name is
            // lower-cased and the printer font names are upper-cased. Stored rows therefore share
            // the casing that later lookups use.
            queryCommand.Parameters.AddWithValue("@filename", FontFile.ToLower());
            queryCommand.Parameters.AddWithValue("@tscname", FontTscName.ToUpper());
            queryCommand.Parameters.AddWithValue("@godexname", FontGodexName.ToUpper());
            using (var dataReader = queryCommand.ExecuteReader(System.Data.CommandBehavior.Default))
            {
                // count always yields one row. A count of 0 falls through to the insert, and any
                // positive count is returned as-is.
                if (dataReader.HasRows)
                    if (dataReader.Read())
                    {
                        // count returns a bigint in PostgreSQL, and Convert.ToInt32 narrows it. A
                        // value above int.MaxValue would throw into the catch and give -1.
                        var res = Convert.ToInt32(dataReader.GetValue(0));
                        if (res > 0)
                            return res;
                    }
            }

            // isUser is written into the SQL text as 1 or 0, while the names and the font bytes
            // travel as parameters.
            var strSql =
                $"INSERT INTO sGFonts(fileName, TSC_Name, Godex_Name,isUser, fontData) values(@filename,@tscname,@godexname,{(isUser ? 1 : 0)}, @fontdata)";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            sqlCommand.Parameters.AddWithValue("@filename", FontFile.ToLower());
            sqlCommand.Parameters.AddWithValue("@tscname", FontTscName.ToUpper());
            sqlCommand.Parameters.AddWithValue("@godexname", FontGodexName.ToUpper());
            // The bytes are bound explicitly as bytea, with the size set to data.Length. A null
            // data array throws on that length access, and the method returns -1.
            sqlCommand.Parameters.Add("@fontdata", NpgsqlDbType.Bytea, data.Length).Value = data;
            sqlCommand.ExecuteNonQuery();
            // 0 signals a fresh insert. It cannot be confused with the duplicate path, which only
            // returns counts of 1 or more.
            return 0;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(InsertFont));
            return -1;
        }
    }

    /// <summary>
    /// Deletes fonts whose TSC_Name matches the upper-cased argument. It returns the number of
    /// deleted rows, 0 when nothing matched, or -1 on failure. Because like is used, wildcard
    /// characters in the argument can remove several rows at once.
    /// </summary>
    public int DeleteFont(string TSCFontFile)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(DeleteFont));
                return -1;
            }

            var strSql = "delete from sGFonts where  TSC_Name like @tscname";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            sqlCommand.Parameters.AddWithValue("@tscname", TSCFontFile.ToUpper());
            return sqlCommand.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(DeleteFont));
            return -1;
        }
    }

    #endregion

    #region Полная очистка данных

    /// <summary>
    /// Counts the rows stored for one order, given by Guid, in DMatrix, sReject, sBoxes and
    /// sPallett. It returns null when the connection does not open or the query fails; otherwise it
    /// returns a filled ResultCounter_Class.
    /// </summary>
    public ResultCounter_Class? GetResultCounters(Guid orderId)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqlConnection = new Npgsql.NpgsqlConnection(connStr);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", nameof(DeleteFont));
                return null;
            }

            // Each select carries a tag 1 to 4 in its first column, so every result row says which
            // table its count belongs to, and rows may arrive in any order. A plain union drops
            // identical rows, but the differing tags keep all four rows distinct. The single @ouid
            // parameter is used by all four selects.
            var selectCmd = $"select 1,count(id)  from DMatrix where OrderUUId =@ouid union\r\n" +
                            $"select 2,count(id)  from sReject where OrderUUId =@ouid union\r\n" +
                            $"select 3,count(id) from sBoxes where OrderUUId = @ouid union\r\n" +
                            $"select 4,count(id)  from sPallett where OrderUUId = @ouid ";
            var selectCommand = new Npgsql.NpgsqlCommand(selectCmd, sqlConnection);
            // The Guid is bound with AddWithValue, which Npgsql sends as a uuid value.
            selectCommand.Parameters.AddWithValue("@ouid", orderId);

            using var dataReader = selectCommand
                .ExecuteReader(System.Data.CommandBehavior.Default);
            // Counters start from the defaults of ResultCounter_Class. Only tags that actually
            // appear in the result overwrite them.
            ResultCounter_Class result = new();
            while (dataReader.Read())
            {
                var currType = dataReader.GetDataTypeName(0).ToUpper();
                var value = dataReader.GetValue(0);
                // Both columns go through GetValueInt with their type names, because count
                // produces bigint rather than int.
                var eventType = GetValueInt(value, currType);

                currType = dataReader.GetDataTypeName(1).ToUpper();
                value = dataReader.GetValue(1);
                var eventCount = GetValueInt(value, currType);

                // Example: a result row (3, 12) sets Boxes to 12. A tag outside 1 to 4 matches no
                // case and is ignored.
                switch (eventType)
                {
                    case 1:
                        result.Result = eventCount;
                        break;
                    case 2:
                        result.Reject = eventCount;
                        break;
                    case 3:
                        result.Boxes = eventCount;
                        break;
                    case 4:
                        result.Palletts = eventCount;
                        break;
                }
            }

            return result;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, nameof(GetResultCounters));
            return null;
        }
    }


    /// <summary>
    /// Same counting as the Guid overload, but matched on the integer OrderId columns. The id is
    /// formatted into the SQL text instead of being bound as a parameter.
    /// </summary>
    public ResultCounter_Class? GetResultCounters(int orderId)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqlConnection = new Npgsql.NpgsqlConnection(connStr);
            sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", $"PgSQL: {nameof(GetResultCounters)}");
                return null;
            }

            // The same tag-per-select union as the Guid version. The numeric id is repeated in
            // each of the four selects.
            var selectCmd = $"select 1,count(id)  from DMatrix where OrderId = {orderId} union\r\n" +
                            $"select 2,count(id)  from sReject where OrderId = {orderId} union\r\n" +
                            $"select 3,count(id) from sBoxes where OrderId = {orderId} union\r\n" +
                            $"select 4,count(id)  from sPallett where OrderId = {orderId} ";
            using var dataReader = new Npgsql.NpgsqlCommand(selectCmd, sqlConnection)
                .ExecuteReader(System.Data.CommandBehavior.Default);

            ResultCounter_Class result = new();
            while (dataReader.Read())
            {
                var currType = dataReader.GetDataTypeName(0).ToUpper();
                var value = dataReader.GetValue(0);
                var eventType = GetValueInt(value, currType);

                currType = dataReader.GetDataTypeName(1).ToUpper();
                value = dataReader.GetValue(1);
                var eventCount = GetValueInt(value, currType);

                switch (eventType)
                {
                    case 1:
                        result.Result = eventCount;
                        break;
                    case 2:
                        result.Reject = eventCount;
                        break;
                    case 3:
                        result.Boxes = eventCount;
                        break;
                    case 4:
                        result.Palletts = eventCount;
                        break;
                }
            }

            return result;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetResultCounters)}");
            return null;
        }
    }

    /// <summary>
    /// Deletes everything stored for one order from DMatrix, sReject, sBoxes and sPallett, in that
    /// order, on one connection, and returns the total rows removed. OrderId must be a boxed Guid
    /// or int; any other type makes the first helper return -1. Each helper's delete commits on its
    /// own, so a later failure returns -1 while earlier tables stay emptied. Example: 100 codes, 2
    /// rejects, 10 boxes and 1 pallet give 113.
    /// </summary>
    public int DeleteFullResults(object OrderId)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", $"PgSQL: {nameof(DeleteFullResults)}");
                return -1;
            }

            // ret collects the per-table counts. A helper result below zero means that table
            // failed, and the method stops at once.
            var ret = 0;
            var currCount = DeleteFullDMatrix(sqConnection, OrderId);
            if (currCount < 0)
                return -1;
            ret += currCount;

            currCount = DeleteFullsRejects(sqConnection, OrderId);
            if (currCount < 0)
                return -1;
            ret += currCount;

            currCount = DeleteFullsBoxes(sqConnection, OrderId);
            if (currCount < 0)
                return -1;
            ret += currCount;

            currCount = DeleteFullsPallett(sqConnection, OrderId);
            if (currCount < 0)
                return -1;
            ret += currCount;

            return ret;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"MSSQL: {nameof(DeleteFullResults)}");
            return -1;
        }
    }


    /// <summary>
    /// Reads all four record lists for one order, one after another, on one connection. A helper
    /// that returns null (wrong key type or a query error) is replaced by an empty list, so callers
    /// cannot tell a failed table from an empty one. A null result from this method only means the
    /// connection did not open or something outside the helpers threw.
    /// </summary>
    public FullResults_Class? GetFullResults(object OrderId)
    {
        try
        {
            var connStr = ConnectionString?.GetConnectionString();
            if (connStr == null)
                throw new InvalidOperationException("Connection string is not configured");

            using var sqConnection = new Npgsql.NpgsqlConnection(connStr);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", $"PgSQL: {nameof(GetFullResults)}");
                return null;
            }

            // The helpers run in initializer order. Each one disposes its reader before returning,
            // which leaves the connection free for the next query.
            return new FullResults_Class()
            {
                listResults = GetFullDMatrix(sqConnection, OrderId) ?? new List<Results>(),
                listRejects = GetFullsRejects(sqConnection, OrderId) ?? new List<Rejecting>(),
                listBoxes = GetFullsBoxes(sqConnection, OrderId) ?? new List<ResultBox>(),
                listPallett = GetFullsPallett(sqConnection, OrderId) ?? new List<ResultPallett>()
            };
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullResults)}");
            return null;
        }
    }


    /// <summary>
    /// Удаление всех результатов сканирования из ДМатрикса
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public int DeleteFullDMatrix(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        // Only a boxed Guid or int is accepted. Values such as a long, a string or null return -1
        // without any query, which DeleteFullResults treats as a failure.
        if (valueId is not (Guid or int))
            return -1;
        try
        {
            // A Guid matches OrderUUID through the bound @ouuid parameter. An int is cast and
            // written into the text against OrderID.
            var strSql = valueId is Guid
                ? "delete from DMatrix where OrderUUID = @ouuid"
                : $"delete from DMatrix where OrderID =  {(int)valueId}";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            // Returns the deleted row count, 0 when the order has no codes. Unlike GetFullDMatrix,
            // this delete does not filter on isdeleted, so rows already flagged as deleted are
            // removed too.
            return sqlCommand.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"MSSQL: {nameof(DeleteFullDMatrix)}");
            return -1;
        }
    }

    /// <summary>
    /// Получить список маркировок ДМатрикса
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public List<Results>? GetFullDMatrix(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        // A key that is neither Guid nor int gives null rather than an empty list. GetFullResults
        // substitutes an empty list for it.
        if (valueId is not (Guid or int))
            return null;
        try
        {
            // Only rows with isdeleted = 0 are returned. select * means every table column is
            // fetched and then matched by name below.
            var strSql = valueId is Guid
                ? "select * from DMatrix where OrderUUID = @ouuid and isdeleted =0"
                : $"select * from DMatrix where OrderID =  {(int)valueId}  and isdeleted =0";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            using var dataReader = sqlCommand
                .ExecuteReader(System.Data.CommandBehavior.Default);
            var retList = new List<Results>();
            // Despite its name, rowCount holds the number of columns. It is read once because
            // every row of a select * has the same shape.
            var rowCount = dataReader.FieldCount;
            while (dataReader.Read())
            {
                var retResults = new Results();
                // Columns are matched by upper-cased name, so their order in the table does not
                // matter. Columns with no case are skipped, and fields with no column keep the
                // defaults of Results.
                for (var i = 0; i < rowCount; i++)
                {
                    var currType = dataReader.GetDataTypeName(i).ToUpper();
                    var value = dataReader.GetValue(i);
                    var nameCol = dataReader.GetName(i).ToUpper();
                    // The per-column try keeps one bad value from losing the row. For example, a
                    // null DATEWORK arrives as DBNull, and the string cast throws. The error is
                    // logged with the column name, DateWork stays at its default, and the
                    // remaining columns are still read.
                    try
                    {
                        switch (nameCol)
                        {
                            case "ID":
                                retResults.ID = GetValueInt(value, currType);
                                break;
                            case "LINEID":
                                retResults.LineId = GetValueInt(value, currType);
                                break;
                            case "PROD":
                                retResults.ProdId = GetValueInt(value, currType);
                                break;
                            case "CRIPTO":
                                retResults.CriptoId = GetValueInt(value, currType);
                                break;
                            case "BOX":
                                retResults.BoxID = GetValueInt(value, currType);
                                break;
                            case "BOXNUM":
                                retResults.BoxNum = GetValueInt(value, currType);
                                break;
                            case "PALLETT":
                                retResults.PallettID = GetValueInt(value, currType);
                                break;
                            case "PALLETTNUM":
                                retResults.PallettNum = GetValueInt(value, currType);
                                break;
                            case "DATEWORK":
                                // DATEWORK and CODE are cast directly to string, so they must come
                                // back as text. CODEDATE below must come back as a DateTime.
                                retResults.DateWork = (string)value;
                                break;
                            case "CODE":
                                retResults.CameraData = (string)value;
                                break;
                            case "WEIGHT":
                                retResults.Weight = GetValueInt(value, currType);
                                break;
                            case "ISREAD":
                                retResults.isRead = GetValueInt(value, currType);
                                break;
                            case "ISCLOSED":
                                retResults.isClosed = GetValueInt(value, currType);
                                break;
                            case "ISERROR":
                                retResults.isError = GetValueInt(value, currType);
                                break;
                            case "ISDELETED":
                                retResults.isDeleted = GetValueInt(value, currType);
                                break;
                            case "ORDERID":
                                retResults.OrderId = GetValueInt(value, currType);
                                break;
                            case "CODEDATE":
                                retResults.createDate = (DateTime)value;
                                break;
                            case "ORDERUUID":
                                retResults.OrderUUID = GetValueGuid(value, currType);
                                break;
                            case "REALWEIGHT":
                                retResults.RealWeight = GetValueInt(value, currType);
                                break;
                            case "ISPRINTED":
                                retResults.isPrinted = GetValueInt(value, currType);
                                break;
                            case "ISUPLOAD":
                                retResults.isUpload = GetValueInt(value, currType);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullDMatrix)}, Field = {nameCol}");
                    }
                }

                // The row is added even if some of its columns failed to convert.
                retList.Add(retResults);
            }

            return retList;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullDMatrix)}");
            // A failure of the query itself discards any rows already read and returns null.
            return null;
        }
    }

    /// <summary>
    /// Удаление всех результатов сканирования из sReject
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public int DeleteFullsRejects(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return -1;
        try
        {
            var strSql = valueId is Guid
                ? "Delete from sReject where OrderUUID = @ouuid"
                : $"Delete from sReject where OrderID =  {(int)valueId}";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            return sqlCommand.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(DeleteFullsRejects)}");
            return -1;
        }
    }

    /// <summary>
    /// получить список брака
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public List<Rejecting>? GetFullsRejects(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return null;
        try
        {
            var strSql = valueId is Guid
                ? "select * from sReject where OrderUUID = @ouuid"
                : $"select * from sReject where OrderID =  {(int)valueId}";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            using var dataReader = sqlCommand
                .ExecuteReader(System.Data.CommandBehavior.Default);
            var retList = new List<Rejecting>();
            var rowCount = dataReader.FieldCount;
            while (dataReader.Read())
            {
                var retResults = new Rejecting();
                // Rejects use their own column names: PRODUCTIONID for the product, REJECTCODE for
                // ErrorCode, REJECTDATE for the timestamp and WEIGHT for outWeigth. A column
                // renamed in the table silently stops filling its field.
                for (var i = 0; i < rowCount; i++)
                {
                    var currType = dataReader.GetDataTypeName(i).ToUpper();
                    var value = dataReader.GetValue(i);
                    var nameCol = dataReader.GetName(i).ToUpper();
                    try
                    {
                        switch (nameCol)
                        {
                            case "ID":
                                retResults.ID = GetValueInt(value, currType);
                                break;
                            case "LINEID":
                                retResults.LineId = GetValueInt(value, currType);
                                break;
                            case "PRODUCTIONID":
                                retResults.ProdId = GetValueInt(value, currType);
                                break;
                            case "ORDERID":
                                retResults.OrderId = GetValueInt(value, currType);
                                break;
                            case "DATEWORK":
                                retResults.WorkDate = (string)value;
                                break;
                            case "REJECTCODE":
                                retResults.ErrorCode = GetValueInt(value, currType);
                                break;
                            case "ISREAD":
                                retResults.isRead = GetValueInt(value, currType);
                                break;
                            case "ISCLOSED":
                                retResults.isClosed = GetValueInt(value, currType);
                                break;
                            case "ISPRINTED":
                                retResults.isPrinted = GetValueInt(value, currType);
                                break;
                            case "WEIGHT":
                                retResults.outWeigth = GetValueInt(value, currType);
                                break;
                            case "CODE":
                                retResults.Code = (string)value;
                                break;
                            case "REJECTDATE":
                                retResults.CurrDate = (DateTime)value;
                                break;
                            case "ISUPLOAD":
                                retResults.isUpload = GetValueInt(value, currType);
                                break;
                            case "ORDERUUID":
                                retResults.OrderUUID = GetValueGuid(value, currType);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsRejects)}, Field = {nameCol}");
                    }
                }

                // As with the codes, a reject whose fields partly failed is still kept in the
                // list.
                retList.Add(retResults);
            }

            return retList;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsRejects)}");
            return null;
        }
    }

    /// <summary>
    /// Удаление всех результатов сканирования из sBoxes
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public int DeleteFullsBoxes(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return -1;
        try
        {
            var strSql = valueId is Guid
                ? "Delete from sBoxes where OrderUUID = @ouuid"
                : $"Delete from sBoxes where OrderID =  {(int)valueId}";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            return sqlCommand.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"MSSQL: {nameof(GetFullsRejects)}");
            return -1;
        }
    }

    /// <summary>
    /// Получить список aggregate КОРОБОК
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public List<ResultBox>? GetFullsBoxes(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return null;
        try
        {
            // Only boxes with isused = 1 are read.
            var strSql = valueId is Guid
                ? "select * from sBoxes where OrderUUID = @ouuid and isused =1"
                : $"select * from sBoxes where OrderID =  {(int)valueId}  and isused =1";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            using var dataReader = sqlCommand
                .ExecuteReader(System.Data.CommandBehavior.Default);
            var retList = new List<ResultBox>();
            var rowCount = dataReader.FieldCount;
            while (dataReader.Read())
            {
                var retResults = new ResultBox();
                for (var i = 0; i < rowCount; i++)
                {
                    var currType = dataReader.GetDataTypeName(i).ToUpper();
                    var value = dataReader.GetValue(i);
                    var nameCol = dataReader.GetName(i).ToUpper();
                    try
                    {
                        switch (nameCol)
                        {
                            case "ID":
                                retResults.ID = GetValueInt(value, currType);
                                break;
                            case "ORDERID":
                                retResults.OrderId = GetValueInt(value, currType);
                                break;
                            case "LINEID":
                                retResults.LineId = GetValueInt(value, currType);
                                break;
                            case "PRODID":
                                retResults.ProdId = GetValueInt(value, currType);
                                break;
                            case "BOXNUM":
                                retResults.BoxNum = GetValueInt(value, currType);
                                break;
                            // The weight column is matched as WEIGTHBOX and the item count as
                            // QUANTITY. A different spelling in the table leaves Weigth or
                            // itemsCount at its default without any log entry, because unmatched
                            // names are simply skipped.
                            case "WEIGTHBOX":
                                retResults.Weigth = GetValueInt(value, currType);
                                break;
                            case "QUANTITY":
                                retResults.itemsCount = GetValueInt(value, currType);
                                break;
                            case "PALLETTID":
                                retResults.PallettId = GetValueInt(value, currType);
                                break;
                            case "PALLETTNUM":
                                retResults.PallettNum = GetValueInt(value, currType);
                                break;
                            case "ISCLOSED":
                                retResults.isClosed = GetValueInt(value, currType);
                                break;
                            case "ISPRINTED":
                                retResults.isPrinted = GetValueInt(value, currType);
                                break;
                            case "ISUSED":
                                retResults.isUsed = GetValueInt(value, currType);
                                break;
                            // BOXDATE fills DateWork and CREATEDATE fills rDate, both by direct
                            // DateTime cast. A null in either is logged and leaves that field at
                            // its default.
                            case "BOXDATE":
                                retResults.DateWork = (DateTime)value;
                                break;
                            case "CREATEDATE":
                                retResults.rDate = (DateTime)value;
                                break;
                            case "ISUPLOAD":
                                retResults.isUpload = GetValueInt(value, currType);
                                break;
                            case "ORDERUUID":
                                retResults.OrderUUID = GetValueGuid(value, currType);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsBoxes)}, Field = {nameCol}");
                    }
                }

                retList.Add(retResults);
            }

            return retList;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsBoxes)}");
            return null;
        }
    }

    /// <summary>
    /// Удаление всех результатов сканирования из sPallett
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public int DeleteFullsPallett(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return -1;
        try
        {
            var strSql = valueId is Guid
                ? "Delete from sPallett where OrderUUID = @ouuid"
                : $"Delete from sPallett where OrderID =  {(int)valueId}";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            return sqlCommand.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"MSSQL: {nameof(DeleteFullsPallett)}");
            return -1;
        }
    }

    /// <summary>
    /// Получить список aggregate Палет
    /// </summary>
    /// <param name="sqConnection"></param>
    /// <param name="valueId">Может быть номером Id и Guid </param>
    /// <returns></returns>
    public List<ResultPallett>? GetFullsPallett(Npgsql.NpgsqlConnection sqConnection, object valueId)
    {
        if (valueId is not (Guid or int))
            return null;
        try
        {
            // Only pallets with isused = 1 are read.
            var strSql = valueId is Guid
                ? "select * from sPallett where OrderUUID = @ouuid and isused =1"
                : $"select * from sPallett where OrderID =  {(int)valueId}  and isused =1";
            var sqlCommand = new Npgsql.NpgsqlCommand(strSql, sqConnection);
            if (valueId is Guid)
                sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            using var dataReader = sqlCommand
                .ExecuteReader(System.Data.CommandBehavior.Default);
            var retList = new List<ResultPallett>();
            var rowCount = dataReader.FieldCount;
            while (dataReader.Read())
            {
                var retResults = new ResultPallett();
                for (var i = 0; i < rowCount; i++)
                {
                    var currType = dataReader.GetDataTypeName(i).ToUpper();
                    var value = dataReader.GetValue(i);
                    var nameCol = dataReader.GetName(i).ToUpper();
                    try
                    {
                        switch (nameCol)
                        {
                            case "ID":
                                retResults.ID = GetValueInt(value, currType);
                                break;
                            case "LINEID":
                                retResults.LineId = GetValueInt(value, currType);
                                break;
                            case "ORDERID":
                                retResults.OrderId = GetValueInt(value, currType);
                                break;
                            case "PRODID":
                                retResults.ProdId = GetValueInt(value, currType);
                                break;
                            case "PALLETTNUM":
                                retResults.PallettNum = GetValueInt(value, currType);
                                break;
                            case "WEIGHT":
                                retResults.Weigth = GetValueInt(value, currType);
                                break;
                            case "ITEMSCOUNT":
                                retResults.ItemsCount = GetValueInt(value, currType);
                                break;
                            case "BOXCOUNT":
                                retResults.BoxCount = GetValueInt(value, currType);
                                break;
                            case "ISCLOSED":
                                retResults.isClosed = GetValueInt(value, currType);
                                break;
                            case "ISPRINTED":
                                retResults.isPrinted = GetValueInt(value, currType);
                                break;
                            case "ISUSED":
                                retResults.isUsed = GetValueInt(value, currType);
                                break;
                            // PALLETTDATE and CREATEDATE both write DateWork. Whichever of the two
                            // comes later in the select * column order is the value that remains.
                            case "PALLETTDATE":
                                retResults.DateWork = (DateTime)value;
                                break;
                            case "CREATEDATE":
                                retResults.DateWork = (DateTime)value;
                                break;
                            case "ISUPLOAD":
                                retResults.isUpload = GetValueInt(value, currType);
                                break;
                            case "ORDERUUID":
                                retResults.OrderUUID = GetValueGuid(value, currType);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsPallett)}, Field = {nameCol}");
                    }
                }

                // Each pallet row is added after all its columns have been tried, including those
                // whose conversion was logged as failed.
                retList.Add(retResults);
            }

            return retList;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, $"PgSQL: {nameof(GetFullsPallett)}");
            return null;
        }
    }

    #endregion
}
