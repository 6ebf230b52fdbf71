namespace sql_lr4;

using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using Common;
using lable_redo_v4;

/// <summary>
/// КЛАСС для работы с СУБД MySQL
/// </summary>
internal partial class SQL_MySQL
{
    /// <summary> Метод. Возвращает счетчики </summary>
    public ResultCounter_Class? GetResultCounters(int orderId)
    {
        // The missing-connection-string check sits inside the try, so its
        // InvalidOperationException is caught below, logged, and turned into a null result instead
        // of reaching the caller.
        try
        {
            var connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
            {
                throw new InvalidOperationException("Connection string is not configured");
            }

            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                // Task.Wait with a timeout returns false instead of throwing when time runs out,
                // so the State check below is what detects a connection that did not open in time;
                // an open that faults throws here and lands in the catch.
                connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (connection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: GetResultCounters");
                    return null;
                }

                // Four counts come back in one round trip, and the constant first column tags
                // which table each row belongs to because union rows carry no table name; for
                // order 7 with 120 codes and 3 rejects the rows include (1,120) and (2,3), in no
                // guaranteed order.
                var cmd = $@"select 1,count(id)  from DMatrix where OrderId ={orderId} union
                                 select 2,count(id)  from sReject where OrderId ={orderId} union
                                 select 3,count(id) from sBoxes where OrderId = {orderId} union
                                 select 4,count(id)  from sPallett where OrderId = {orderId} ";

                using (MySqlDataReader mySQL = new MySqlCommand(cmd, connection).ExecuteReader())
                {
                    // Any counter whose tag does not come back keeps the default value
                    // ResultCounter_Class gives it.
                    var result_class = new ResultCounter_Class();
                    while (mySQL.Read())
                    {
                        int? gIndex = GetValueInt(mySQL.GetValue(0), mySQL.GetDataTypeName(0).ToUpper());
                        int? mValue = GetValueInt(mySQL.GetValue(1), mySQL.GetDataTypeName(1).ToUpper());

                        // The switch matches on the tag, not on row position, so row order does
                        // not matter and unknown tags are ignored; a null from GetValueInt would
                        // make the (int) cast throw, and the outer catch would then return null
                        // for the whole call.
                        switch (gIndex)
                        {
                            case 1: result_class.Result = (int)mValue; break;
                            case 2: result_class.Reject = (int)mValue; break;
                            case 3: result_class.Boxes = (int)mValue; break;
                            case 4: result_class.Palletts = (int)mValue; break;
                        }
                    }
                    return result_class;
                }
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetResultCounters");
            return null;
        }
    }

    /// <summary> Метод. удаляет результаты заказа</summary>
    public int DeleteFullResults(object OrderId)
    {
        // As in GetResultCounters, a missing connection string is caught here and reported as -1
        // rather than thrown.
        try
        {
            var connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
            {
                throw new InvalidOperationException("Connection string is not configured");
            }

            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (connection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: DeleteFullResults");
                    return -1;
                }

                // The total is the sum of rows removed from all four tables, e.g. 120 codes + 3
                // rejects + 10 boxes + 2 pallets gives 135.
                int RowAffected = 0;
                // Deletes run in the order DMatrix, sReject, sBoxes, sPallett as separate
                // statements with no transaction opened in this method, so a -1 partway stops the
                // chain but leaves the earlier tables already cleared; an OrderId that is neither
                // int nor Guid fails at the first helper, so nothing is deleted.
                var res = DeleteFullDMatrix(connection, OrderId);

                if (res < 0) return -1;
                else RowAffected += res;

                res = DeleteFullsRejects(connection, OrderId);
                if (res < 0) return -1;
                else RowAffected += res;
                res = DeleteFullsBoxes(connection, OrderId);
                if (res < 0) return -1;
                else RowAffected += res;
                res = DeleteFullsPallett(connection, OrderId);
                if (res < 0) return -1;
                else RowAffected += res;

                return RowAffected;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MSSQL: DeleteFullResults");
            return -1;
        }
    }

    /// <summary> Метод. Возвращает полные результаты</summary>
    public FullResults_Class? GetFullResults(object OrderId)
    {
        try
        {
            var connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
            {
                throw new InvalidOperationException("Connection string is not configured");
            }

            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (connection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: GetFullResults");
                    return null;
                }

                // The helpers share this connection sequentially, each disposing its reader before
                // the next query starts, which a MySQL connection needs because it allows one open
                // reader at a time; ?? replaces a helper's null with an empty list so an opened
                // connection always yields four non-null lists.
                return new FullResults_Class
                {
                    listResults = GetFullDMatrix(connection, OrderId) ?? new List<Results>(),
                    listRejects = GetFullsRejects(connection, OrderId) ?? new List<Rejecting>(),
                    listBoxes = GetFullsBoxes(connection, OrderId) ?? new List<ResultBox>(),
                    listPallett = GetFullsPallett(connection, OrderId) ?? new List<ResultPallett>()
                };
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetFullResults");
            return null;
        }
    }

    #region DMatrix
    /// <summary> Метод. удаляет результаты заказа валидации из DMatrix</summary>
    public int DeleteFullDMatrix(MySqlConnection sqConnection, object valueId)
    {
        // Only a boxed int or Guid is accepted, so a key of another numeric type such as long
        // returns -1, the failure value DeleteFullResults checks for.
        if (!(valueId is int || valueId is Guid)) return -1;

        try
        {
            // A Guid key is bound as the @ouuid parameter while an int key is written into the
            // text. The delete removes every row of the order, including rows flagged isdeleted,
            // which GetFullDMatrix would skip.
            var cmd = new MySqlCommand((valueId is Guid) ? "delete from DMatrix where OrderUUID = @ouuid" : $"delete from DMatrix where OrderID =  {(int)valueId}", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }

            // ExecuteNonQuery returns the affected row count; an order with no codes gives 0,
            // which callers treat as success.
            int RowCount = cmd.ExecuteNonQuery();
            return RowCount;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MSSQL: DeleteFullDMatrix");
            return -1;
        }
    }
    /// <summary> Метод. Возвращает полные результаты убранные в DMatrix</summary>
    public List<Results>? GetFullDMatrix(MySqlConnection sqConnection, object valueId)
    {
        // A key of any other type yields null, which GetFullResults turns into an empty list.
        if (!(valueId is int || valueId is Guid)) return null;

        try
        {
            // Only rows with isdeleted = 0 are returned, so soft-deleted codes never appear in
            // full results.
            var cmd = new MySqlCommand((valueId is Guid)
            ? "select * from DMatrix where OrderUUID = @ouuid and isdeleted =0"
            : $"select * from DMatrix where OrderID =  {(int)valueId}  and isdeleted =0", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }

            using (MySqlDataReader mySQL = cmd.ExecuteReader())
            {
                List<Results> listResults = new List<Results>();
                // Columns come from select *, so each row is walked by index and mapped by name;
                // columns the switch does not know are ignored, and columns the table lacks leave
                // the matching property at its default.
                var FieldCount = mySQL.FieldCount;
                while (mySQL.Read())
                {
                    var record = new Results();
                    for (int i = 0; i < FieldCount; i++)
                    {
                        string fieldType = mySQL.GetDataTypeName(i).ToUpper();
                        object value = mySQL.GetValue(i);
                        // Upper-casing the name makes the mapping independent of how the schema
                        // cases its column names.
                        string fieldName = mySQL.GetName(i).ToUpper();
                        // The per-field try means one bad value, such as a NULL CODEDATE that
                        // cannot be cast to DateTime, is logged with its column name and skipped
                        // while the rest of the record is still filled.
                        try
                        {
                            switch (fieldName)
                            {
                                // Several column names differ from the properties (PROD to ProdId,
                                // CRIPTO to CriptoId, CODE to CameraData); WriteResultProcess
                                // writes the same pairs in the other direction.
                                case "ID": record.ID = GetValueInt(value, fieldType); break;
                                case "LINEID": record.LineId = GetValueInt(value, fieldType); break;
                                case "PROD": record.ProdId = GetValueInt(value, fieldType); break;
                                case "CRIPTO": record.CriptoId = GetValueInt(value, fieldType); break;
                                case "BOX": record.BoxID = GetValueInt(value, fieldType); break;
                                case "BOXNUM": record.BoxNum = GetValueInt(value, fieldType); break;
                                case "PALLETT": record.PallettID = GetValueInt(value, fieldType); break;
                                case "PALLETTNUM": record.PallettNum = GetValueInt(value, fieldType); break;
                                case "DATEWORK": record.DateWork = GetValueString(value); break;
                                case "CODE": record.CameraData = GetValueString(value); break;
                                case "WEIGHT": record.Weight = GetValueInt(value, fieldType); break;
                                case "ISREAD": record.isRead = GetValueInt(value, fieldType); break;
                                case "ISCLOSED": record.isClosed = GetValueInt(value, fieldType); break;
                                case "ISERROR": record.isError = GetValueInt(value, fieldType); break;
                                case "ISDELETED": record.isDeleted = GetValueInt(value, fieldType); break;
                                case "ORDERID": record.OrderId = GetValueInt(value, fieldType); break;
                                // CODEDATE is cast directly rather than through a helper, so it
                                // must hold a non-null DATETIME or the field is skipped by the
                                // catch below.
                                case "CODEDATE": record.createDate = (DateTime)value; break;
                                case "ORDERUUID": record.OrderUUID = GetValueGuid(value, fieldType); break;
                                case "REALWEIGHT": record.RealWeight = GetValueInt(value, fieldType); break;
                                case "ISPRINTED": record.isPrinted = GetValueInt(value, fieldType); break;
                                case "ISUPLOAD": record.isUpload = GetValueInt(value, fieldType); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Logging.LogSqlCatch(ex, "MySQL: GetFullDMatrix, Field = " + fieldName);
                        }
                    }
                    // The record is added even if some of its fields failed to map.
                    listResults.Add(record);
                }
                return listResults;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetFullDMatrix");
            // A failure of the query or reader discards any rows read so far and returns null.
            return null;
        }
    }
    #endregion
    #region sReject
    /// <summary> Метод. удаляет результаты заказа бракеража из sReject</summary>
    public int DeleteFullsRejects(MySqlConnection sqConnection, object valueId)
    {
        // Same key rule and -1 convention as DeleteFullDMatrix, applied to reject rows.
        if (!(valueId is int || valueId is Guid)) return -1;

        try
        {
            // All reject rows of the order are removed; sReject has no soft-delete filter in this
            // file.
            var cmd = new MySqlCommand((valueId is Guid) ? "Delete from sReject where OrderUUID = @ouuid" : $"Delete from sReject where OrderID =  {(int)valueId}", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            int RowCount = cmd.ExecuteNonQuery();
            return RowCount;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: DeleteFullsRejects");
            return -1;
        }
    }
    /// <summary> Метод. Возвращает полные результаты бракеража из sReject</summary>
    public List<Rejecting>? GetFullsRejects(MySqlConnection sqConnection, object valueId)
    {
        if (!(valueId is int || valueId is Guid)) return null;

        try
        {
            // Unlike the DMatrix, sBoxes and sPallett readers, this query applies no status
            // filter, so every reject row of the order is returned.
            var cmd = new MySqlCommand((valueId is Guid) ? "select * from sReject where OrderUUID = @ouuid" : $"select * from sReject where OrderID =  {(int)valueId}", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            using (MySqlDataReader mySQL = cmd.ExecuteReader())
            {
                List<Rejecting> listResults = new List<Rejecting>();
                var FieldCount = mySQL.FieldCount;
                while (mySQL.Read())
                {
                    var record = new Rejecting();
                    for (int i = 0; i < FieldCount; i++)
                    {
                        string fieldType = mySQL.GetDataTypeName(i).ToUpper();
                        object value = mySQL.GetValue(i);
                        string fieldName = mySQL.GetName(i).ToUpper();

                        try
                        {
                            switch (fieldName)
                            {
                                case "ID": record.ID = GetValueInt(value, fieldType); break;
                                case "LINEID": record.LineId = GetValueInt(value, fieldType); break;
                                // In sReject the product column is PRODUCTIONID, not PROD as in
                                // DMatrix, matching the ProductionId column WriteRejectProcess
                                // inserts; WEIGHT maps to outWeigth and REJECTCODE to ErrorCode.
                                case "PRODUCTIONID": record.ProdId = GetValueInt(value, fieldType); break;
                                case "ORDERID": record.OrderId = GetValueInt(value, fieldType); break;
                                case "DATEWORK": record.WorkDate = GetValueString(value); break;
                                case "REJECTCODE": record.ErrorCode = GetValueInt(value, fieldType); break;
                                case "ISREAD": record.isRead = GetValueInt(value, fieldType); break;
                                case "ISCLOSED": record.isClosed = GetValueInt(value, fieldType); break;
                                case "ISPRINTED": record.isPrinted = GetValueInt(value, fieldType); break;
                                case "WEIGHT": record.outWeigth = GetValueInt(value, fieldType); break;
                                case "CODE": record.Code = GetValueString(value); break;
                                // REJECTDATE is cast directly, so a NULL there is logged and
                                // leaves CurrDate at its default.
                                case "REJECTDATE": record.CurrDate = (DateTime)value; break;
                                case "ISUPLOAD": record.isUpload = GetValueInt(value, fieldType); break;
                                case "ORDERUUID": record.OrderUUID = GetValueGuid(value, fieldType); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Logging.LogSqlCatch(ex, "MySQL: GetFullsRejects, Field = " + fieldName);
                        }
                    }
                    listResults.Add(record);
                }
                return listResults;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetFullsRejects");
            return null;
        }
    }
    #endregion
    #region sBox
    /// <summary> Метод. удаляет результаты заказа из sBoxes</summary>
    public int DeleteFullsBoxes(MySqlConnection sqConnection, object valueId)
    {
        if (!(valueId is int || valueId is Guid)) return -1;

        try
        {
            // Every box of the order is deleted regardless of isused, while GetFullsBoxes returns
            // only rows with isused = 1.
            var cmd = new MySqlCommand((valueId is Guid) ? "Delete from sBoxes where OrderUUID = @ouuid" : $"Delete from sBoxes where OrderID =  {(int)valueId}", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            int RowCount = cmd.ExecuteNonQuery();
            return RowCount;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects");
            return -1;
        }
    }
    /// <summary> Метод. Возвращает полные результаты из sBoxes</summary>
    public List<ResultBox>? GetFullsBoxes(MySqlConnection sqConnection, object valueId)
    {
        if (!(valueId is int || valueId is Guid)) return null;

        try
        {
            // Only boxes with isused = 1 are returned.
            var cmd = new MySqlCommand((valueId is Guid)
            ? "select * from sBoxes where OrderUUID = @ouuid and isused =1"
            : $"select * from sBoxes where OrderID =  {(int)valueId}  and isused =1", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            using (MySqlDataReader mySQL = cmd.ExecuteReader())
            {
                List<ResultBox> listResults = new List<ResultBox>();
                var FieldCount = mySQL.FieldCount;
                while (mySQL.Read())
                {
                    var record = new ResultBox();
                    for (int i = 0; i < FieldCount; i++)
                    {
                        string fieldType = mySQL.GetDataTypeName(i).ToUpper();
                        object value = mySQL.GetValue(i);
                        string fieldName = mySQL.GetName(i).ToUpper();
                        try
                        {
                            switch (fieldName)
                            {
                                case "ID": record.ID = GetValueInt(value, fieldType); break;
                                case "ORDERID": record.OrderId = GetValueInt(value, fieldType); break;
                                case "LINEID": record.LineId = GetValueInt(value, fieldType); break;
                                case "PRODID": record.ProdId = GetValueInt(value, fieldType); break;
                                case "BOXNUM": record.BoxNum = GetValueInt(value, fieldType); break;
                                // The weight column is spelled WEIGTHBOX, the same name
                                // WriteResultBoxProcess writes and updates; QUANTITY fills
                                // itemsCount.
                                case "WEIGTHBOX": record.Weigth = GetValueInt(value, fieldType); break;
                                case "QUANTITY": record.itemsCount = GetValueInt(value, fieldType); break;
                                case "PALLETTID": record.PallettId = GetValueInt(value, fieldType); break;
                                case "PALLETTNUM": record.PallettNum = GetValueInt(value, fieldType); break;
                                case "ISCLOSED": record.isClosed = GetValueInt(value, fieldType); break;
                                case "ISPRINTED": record.isPrinted = GetValueInt(value, fieldType); break;
                                case "ISUSED": record.isUsed = GetValueInt(value, fieldType); break;
                                // BOXDATE fills DateWork and CREATEDATE fills rDate, both by
                                // direct cast, so a NULL in either is logged and skipped.
                                case "BOXDATE": record.DateWork = (DateTime)value; break;
                                case "CREATEDATE": record.rDate = (DateTime)value; break;
                                case "ISUPLOAD": record.isUpload = GetValueInt(value, fieldType); break;
                                case "ORDERUUID": record.OrderUUID = GetValueGuid(value, fieldType); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Logging.LogSqlCatch(ex, "MySQL: GetFullsBoxes, Field = " + fieldName);
                        }
                    }
                    listResults.Add(record);
                }
                return listResults;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetFullsBoxes");
            return null;
        }
    }
    #endregion
    #region sPallett
    /// <summary> Метод. удаляет результаты заказа из sPallett</summary>
    public int DeleteFullsPallett(MySqlConnection sqConnection, object valueId)
    {
        if (!(valueId is int || valueId is Guid)) return -1;

        try
        {
            // Every pallet row of the order is deleted regardless of isused; this is the last step
            // of DeleteFullResults.
            var cmd = new MySqlCommand((valueId is Guid) ? "Delete from sPallett where OrderUUID = @ouuid" : $"Delete from sPallett where OrderID =  {(int)valueId}", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            int RowCount = cmd.ExecuteNonQuery();
            return RowCount;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MSSQL: DeleteFullsPallett");
            return -1;
        }
    }
    /// <summary> Метод. Возвращает полные результаты из sPallett</summary>
    public List<ResultPallett>? GetFullsPallett(MySqlConnection sqConnection, object valueId)
    {
        if (!(valueId is int || valueId is Guid)) return null;

        try
        {
            // Only pallets with isused = 1 are returned, the same filter the box reader uses.
            var cmd = new MySqlCommand((valueId is Guid)
            ? "select * from sPallett where OrderUUID = @ouuid and isused =1"
            : $"select * from sPallett where OrderID =  {(int)valueId}  and isused =1", sqConnection);
            if (valueId is Guid)
            {
                cmd.Parameters.AddWithValue("@ouuid", (Guid)valueId);
            }
            using (MySqlDataReader mySQL = cmd.ExecuteReader())
            {
                List<ResultPallett> listResults = new List<ResultPallett>();
                var FieldCount = mySQL.FieldCount;
                while (mySQL.Read())
                {
                    var record = new ResultPallett();
                    for (int i = 0; i < FieldCount; i++)
                    {
                        string fieldType = mySQL.GetDataTypeName(i).ToUpper();
                        object value = mySQL.GetValue(i);
                        string fieldName = mySQL.GetName(i).ToUpper();
                        try
                        {
                            switch (fieldName)
                            {
                                case "ID": record.ID = GetValueInt(value, fieldType); break;
                                case "LINEID": record.LineId = GetValueInt(value, fieldType); break;
                                case "ORDERID": record.OrderId = GetValueInt(value, fieldType); break;
                                case "PRODID": record.ProdId = GetValueInt(value, fieldType); break;
                                case "PALLETTNUM": record.PallettNum = GetValueInt(value, fieldType); break;
                                case "WEIGHT": record.Weigth = GetValueInt(value, fieldType); break;
                                // Pallets carry their own ITEMSCOUNT and BOXCOUNT columns, read as
                                // stored rather than derived from the box rows.
                                case "ITEMSCOUNT": record.ItemsCount = GetValueInt(value, fieldType); break;
                                case "BOXCOUNT": record.BoxCount = GetValueInt(value, fieldType); break;
                                case "ISCLOSED": record.isClosed = GetValueInt(value, fieldType); break;
                                case "ISPRINTED": record.isPrinted = GetValueInt(value, fieldType); break;
                                case "ISUSED": record.isUsed = GetValueInt(value, fieldType); break;
                                // PALLETTDATE and CREATEDATE are cast directly, like the box
                                // dates.
                                case "PALLETTDATE": record.DateWork = (DateTime)value; break;
                                case "CREATEDATE": record.rDate = (DateTime)value; break;
                                case "ISUPLOAD": record.isUpload = GetValueInt(value, fieldType); break;
                                case "ORDERUUID": record.OrderUUID = GetValueGuid(value, fieldType); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Logging.LogSqlCatch(ex, "MySQL: GetFullsPallett, Field = " + fieldName);
                        }
                    }
                    listResults.Add(record);
                }
                return listResults;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "MySQL: GetFullsPallett");
            return null;
        }
    }
    #endregion
    #region Запись и чтение в базу. Основой метод чтения
    /// <summary>  Метод. Запись в DMatrix  и в базу группы принетых кодов</summary>
    public int WriteResultProcess(Settings mParam, List<Results> results)
    {
        // The post-increment hands this call the current shared counter value as a sequence number
        // that appears only in log messages; if countprocess_glob is 4, this call logs Cnt = 4 and
        // the next call gets 5.
        int countprocess = countprocess_glob++;
        int ret = 0;
        // Null or empty input returns -7 before any connection is attempted; the connection-string
        // check below sits outside the try, so here its InvalidOperationException does reach the
        // caller.
        if (results == null || results.Count == 0) return -7;
        var connectionString = ConnectionString?.GetConnectionString();
        if (connectionString == null)
        {
            throw new InvalidOperationException("Connection string is not configured");
        }
        var connetionStr = connectionString;
        try
        {
            using (MySqlConnection sqConnection = new MySqlConnection(connetionStr))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: GetResultCounters");
                    return -1;
                }
                // ret becomes 1 once the connection is open, so the error logs show whether a
                // failure happened before or after opening.
                ret = 1;
                string cmd = "";
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();
                foreach (var item in results)
                {
                    // Each result adds one value tuple, with numbers written inline and DateWork,
                    // CameraData and OrderUUID bound through numbered parameters so every row's
                    // placeholders are distinct. Box, Pallett, isClosed and isDeleted are written
                    // as 0 and isRead as 1, and GlobalIndex fills DateProduction. The Weight
                    // column gets RealWeight when it is non-zero and the RealWeight column gets
                    // Weight, so Weight 500 and RealWeight 512 store 512 and 500, while RealWeight
                    // 0 stores 500 in both.
                    cmd += $"({item.LineId},{item.ProdId},{item.OrderId},{0},@dateWork{i},{item.GlobalIndex},@dmCode{i},1,0,0, {(item.RealWeight != 0 ? item.RealWeight : item.Weight)}, {0}, {item.BoxNum}, {item.PallettNum}, {item.CriptoId}, {item.isPrinted}, {item.Weight},@orderuuid{i} ),";
                    pars.Add(new Sql_Pars($"@dateWork{i}", item.DateWork));
                    pars.Add(new Sql_Pars($"@dmCode{i}", item.CameraData));
                    pars.Add(new Sql_Pars($"@orderuuid{i}", item.OrderUUID));
                    i++;
                }
                // Removes the comma after the last tuple; the list is non-empty, so at least one
                // tuple remains.
                cmd = cmd.TrimEnd(',');
                // The 18 columns must stay in the same order as the 18 values in each tuple built
                // above.
                var scmd = $"insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted, RealWeight, OrderUUID ) values {cmd}";
                // The whole batch goes through one SQL_ExecTransaction call at ReadUncommitted.
                // Results: 1 on success (not a row count), -1 if the connection did not open, -3
                // on an exception, -4 if the transaction reports failure and -7 for empty input.
                if (!SQL_ExecTransaction(sqConnection, pars, scmd, IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                {
                    Logging.LogSqlCatch("SQL_ExecMultiQueryTransaction error", $"Error WriteResultProcess_3 = {ret}, Cnt = {countprocess}");
                    return -4;
                }
            }
            return 1;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, $"Error WriteResultProcess_2 = {ret}, Cnt = {countprocess}");
            return -3;
        }
    }
    /// <summary>  Метод. Запись в sReject, в базу группы принетых несоответствий</summary>
    public int WriteRejectProcess(Settings mParam, List<Rejecting> rejectings)
    {
        string cmd;
        int RowAffected = 0;
        // Empty or null input returns -7 without connecting, and a missing connection string
        // throws to the caller as in WriteResultProcess.
        if (rejectings == null || rejectings.Count == 0) return -7;
        var connectionString = ConnectionString?.GetConnectionString();
        if (connectionString == null)
        {
            throw new InvalidOperationException("Connection string is not configured");
        }
        var connetionStr = connectionString;

        try
        {
            using (MySqlConnection sqConnection = new MySqlConnection(connetionStr))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: GetResultCounters");
                    return -1;
                }
                string cmd1 = "";
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();
                foreach (var item in rejectings)
                {
                    // Tuple order maps ProdId to ProductionId, ErrorCode to RejectCode, outWeigth
                    // to Weight and writes isClosed as 0, while WorkDate, Code and OrderUUID go
                    // through numbered parameters.
                    cmd1 += $"({item.LineId},{item.ProdId},{item.OrderId},@workDate{i},{item.ErrorCode},0,{item.outWeigth},@code{i}, {item.isPrinted},@orderuuid{i} ),";
                    pars.Add(new Sql_Pars($"@workDate{i}", item.WorkDate));
                    pars.Add(new Sql_Pars($"@code{i}", item.Code));
                    pars.Add(new Sql_Pars($"@orderuuid{i}", item.OrderUUID));
                    i++;
                }
                cmd1 = cmd1.TrimEnd(',');
                cmd = $"insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted, orderUuid) values {cmd1}";
                // This overload reports the row count through its out argument, and that count
                // becomes the method's result.
                SQL_ExecTransaction(sqConnection, pars, cmd, IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)", out RowAffected);
                return RowAffected;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "WriteRejectingInfo");
        }
        // Reached only after an exception, giving the same -1 as a connection that did not open.
        return -1;
    }
    /// <summary>  Метод. Запись в sBoxes, в базу группы коробов</summary>
    public int WriteResultBoxProcess(Settings mParam, List<ResultBox> resultBoxes, bool onlyInsert)
    {
        string cmd;
        int RowAffected = 0;
        // Empty or null input returns -7 before connecting.
        if (resultBoxes == null || resultBoxes.Count == 0) return -7;
        var connectionString = ConnectionString?.GetConnectionString();
        if (connectionString == null)
        {
            throw new InvalidOperationException("Connection string is not configured");
        }
        var connetionStr = connectionString;
        try
        {
            using (MySqlConnection sqConnection = new MySqlConnection(connetionStr))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: GetResultCounters");
                    return -1;
                }
                string cmd1 = "";
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();
                foreach (var item in resultBoxes)
                {
                    // Boxes that already have an ID are updated in place unless onlyInsert is set;
                    // with onlyInsert true every box is inserted even if its ID is non-zero.
                    if (item.ID != 0 && !onlyInsert)
                    {
                        // Each update is its own SQL_ExecTransaction call and stamps BoxDate with
                        // the server's now(); the first failed update returns -8, leaving earlier
                        // updates applied and no inserts made.
                        cmd = $" Update  sBoxes set WeigthBox = {item.Weigth} ,Quantity={item.itemsCount},isClosed = {item.isClosed} , isPrinted = {item.isPrinted}, BoxDate= now() where id = {item.ID}";
                        if (!SQL_ExecTransaction(sqConnection, null, cmd, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (1)"))
                        {
                            return -8;
                        }
                    }
                    else
                    {
                        // i counts only inserted boxes, so the @orderuuid parameter names stay
                        // consecutive even when updates are mixed in; BoxDate is set by now()
                        // rather than from the item.
                        cmd1 += $"( {item.LineId}, {item.ProdId}, {item.OrderId},{item.BoxNum}, {item.PallettNum}, {item.Weigth}, {item.itemsCount}, {item.isClosed},{item.isPrinted}, now(), @orderuuid{i}),";
                        pars.Add(new Sql_Pars($"@orderuuid{i}", item.OrderUUID));
                        i++;
                    }
                }
                cmd1 = cmd1.TrimEnd(',');
                // When every box was an update, nothing is collected and the insert is skipped.
                if (cmd1 != "")
                {
                    cmd = $" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate, OrderUUID) values  {cmd1}";
                    // All new boxes go in one multi-row insert; its failure returns -9 after any
                    // updates above have already been applied.
                    if (!SQL_ExecTransaction(sqConnection, pars, cmd, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)"))
                    {
                        return -9;
                    }
                }
                // RowAffected is not assigned after its initialisation, so success returns 0,
                // while failures return -1, -7, -8 or -9.
                return RowAffected;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "WriteResultBoxProcess (3)");
        }
        return -1;
    }
    #endregion
}
