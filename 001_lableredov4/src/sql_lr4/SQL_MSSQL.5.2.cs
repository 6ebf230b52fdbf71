/*
 * Reads, deletes and bulk-writes the per-order production records kept in SQL Server: scanned
 * codes (DMatrix), rejects (sReject), boxes (sBoxes), box barcodes (sBoxCodes) and pallets
 * (sPallett), plus a check of the database structure. The Get and Delete methods work on a
 * connection the caller has already opened. They take an order key that is either a Guid, matched
 * against OrderUUID through a parameter, or an int, matched against OrderID and written into the
 * text; any other key type is refused before a query is built. The Write methods open their own
 * connection from ConnectionString, build multi-row insert text whose string and Guid values
 * travel as numbered Sql_Pars parameters, and pass it to SQL_ExecTransaction. Box and pallet
 * writes can also issue per-row updates. Failures come back as negative status codes or null and
 * go to Common.Logging rather than being thrown.
 */
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;


using Common;
using static sql_lr4.SQL_Methods;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        #region DMatrix Globally

        /// <summary>
        /// Removes every DMatrix row of one order, including rows already flagged isDeleted, and
        /// returns the row count from ExecuteNonQuery. A result of -1 means either an unsupported
        /// key type or a caught exception, so the value alone cannot tell those two apart. The
        /// caller owns sqConnection and must open it first; this method neither opens nor closes
        /// it.
        /// </summary>
        public int DeleteFullDMatrix(SqlConnection sqConnection, object valueId)
        {
            // Only a boxed Guid or int gets past this check; a long, a string or null returns -1
            // without touching the database, because the casts below assume exactly these two
            // types.
            if ((!(valueId is Guid))&&(!(valueId is int)))
            {
                return -1;
            }
            try
            {
                // The Guid branch keeps the key in the @ouuid parameter, while the int branch
                // formats the number into the text. For example, valueId 42 gives "delete DMatrix
                // where OrderID =  42". The parameter is therefore added only when the Guid text,
                // which names it, was chosen.
                string strQuery = valueId is Guid ? "delete DMatrix where OrderUUID = @ouuid" : $"delete DMatrix where OrderID =  {(int)valueId}";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
                return sqlCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // Errors such as a closed connection or a missing table are logged and become -1,
                // the same value as a rejected key type.
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullDMatrix");
                return -1;
            }
        }
        /// <summary>
        /// Loads the DMatrix rows of one order that are not soft-deleted, one Results object per
        /// row. It returns null for an unsupported key type or when the query itself fails, and an
        /// empty list when the order simply has no matching rows, so callers must treat null and
        /// empty differently.
        /// </summary>
        public List<lable_redo_v4.Results> GetFullDMatrix(SqlConnection sqConnection, object valueId)
        {
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return null;
            }
            try
            {
                // The isdeleted = 0 filter hides soft-deleted codes here, although
                // DeleteFullDMatrix removes them along with the rest; the key is handled as in
                // DeleteFullDMatrix.
                string strQuery = valueId is Guid ? "select * from DMatrix where OrderUUID = @ouuid and isdeleted =0" : $"select * from DMatrix where OrderID =  {(int)valueId}" + "  and isdeleted =0";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);

                // The using block disposes the reader even on the early return from inside it,
                // which frees the connection for the next command.
                using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                {
                    var listResult = new List<Results>();
                    // FieldCount is read once, because every row of the same select * result has
                    // the same columns.
                    int fieldCount = dataReader.FieldCount;
                    while (dataReader.Read())
                    {
                        var item = new Results();
                        for (int i = 0; i < fieldCount; i++)
                        {
                            // Column names and type names are upper-cased so the switch matches
                            // however the columns are cased in the table. The type name is passed
                            // with the raw value to GetValueInt and GetValueGuid.
                            string typeData = dataReader.GetDataTypeName(i).ToUpper();
                            object valueFromDB = dataReader.GetValue(i);
                            string keyName = dataReader.GetName(i).ToUpper();
                            // This per-column try means a value that fails to convert only costs
                            // that one property. An example is DBNull reaching the direct (string)
                            // or (DateTime) casts, which throws InvalidCastException. The failure
                            // is logged with the column name, the property keeps its default, and
                            // the row is still added.
                            try
                            {
                                // Columns missing from this list are skipped silently, so extra
                                // table columns do not disturb the load. Several names differ from
                                // the properties they fill: PROD goes to ProdId, CRIPTO to
                                // CriptoId, CODE to CameraData and CODEDATE to createDate.
                                switch (keyName)
                                {
                                    case "ID":
                                        item.ID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "LINEID":
                                        item.LineId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PROD":
                                        item.ProdId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "CRIPTO":
                                        item.CriptoId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "BOX":
                                        item.BoxID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "BOXNUM":
                                        item.BoxNum = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PALLETT":
                                        item.PallettID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PALLETTNUM":
                                        item.PallettNum = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "DATEWORK":
                                        // DATEWORK is cast to string, so this mapping expects a
                                        // text column. CODEDATE further down is cast to DateTime
                                        // instead.
                                        item.DateWork = (string)valueFromDB;
                                        break;
                                    case "CODE":
                                        item.CameraData = (string)valueFromDB;
                                        break;
                                    case "WEIGHT":
                                        item.Weight = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISREAD":
                                        item.isRead = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISCLOSED":
                                        item.isClosed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISERROR":
                                        item.isError = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISDELETED":
                                        item.isDeleted = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERID":
                                        item.OrderId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "CODEDATE":
                                        item.createDate = (DateTime)valueFromDB;
                                        break;
                                    case "ORDERUUID":
                                        item.OrderUUID = GetValueGuid(valueFromDB, typeData);
                                        break;
                                    case "REALWEIGHT":
                                        item.RealWeight = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISPRINTED":
                                        item.isPrinted = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISUPLOAD":
                                        item.isUpload = GetValueInt(valueFromDB, typeData);
                                        break;
                                }
                            }
                            catch(Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullDMatrix, Field = "+keyName);
                            }
                        }
                        // The row is added after all its columns are processed, even if some of
                        // them failed and kept default values.
                        listResult.Add(item);
                    }
                    return listResult;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullDMatrix");
                return null;
            }
        }
        #endregion
        #region Rejectings

        /// <summary>
        /// Removes every sReject row of one order and returns the affected row count, or -1 for an
        /// unsupported key type or a caught exception. As with the other Delete methods, the caller
        /// supplies an open connection and keeps ownership of it.
        /// </summary>
        public int DeleteFullsRejects(SqlConnection sqConnection, object valueId)
        {
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return -1;
            }
            try
            {
                // An int key is written into the text, for example valueId 7 gives "Delete sReject
                // where OrderID =  7". A Guid key goes through @ouuid, which is added only for
                // that branch.
                string strQuery = valueId is Guid ? "Delete sReject where OrderUUID = @ouuid" : $"Delete sReject where OrderID =  {(int)valueId}";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
                return sqlCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PgSQL: DeleteFullsRejects");
                return -1;
            }
        }

        /// <summary>
        /// Loads every sReject row of one order into Rejecting objects. Unlike the DMatrix, box and
        /// pallet readers, it applies no flag filter. It returns null on a bad key type or a query
        /// failure, and an empty list when there are no rejects.
        /// </summary>
        public List<Rejecting> GetFullsRejects(SqlConnection sqConnection, object valueId)
        {
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return null;
            }
            try
            {
                string strQuery = valueId is Guid ? "select * from sReject where OrderUUID = @ouuid" : $"select * from sReject where OrderID =  {(int)valueId}";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);

                using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                {
                    var listResult = new List<Rejecting>();
                    int fieldCount = dataReader.FieldCount;
                    while (dataReader.Read())
                    {
                        var item = new Rejecting();
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string typeData = dataReader.GetDataTypeName(i).ToUpper();
                            object valueFromDB = dataReader.GetValue(i);
                            string keyName = dataReader.GetName(i).ToUpper();
                            try
                            {
                                // Unknown columns are ignored. The names here match the columns
                                // WriteRejectProcess inserts: PRODUCTIONID goes to ProdId,
                                // REJECTCODE to ErrorCode, WEIGHT to outWeigth, DATEWORK (read as
                                // a string) to WorkDate, and REJECTDATE (read as DateTime) to
                                // CurrDate.
                                switch (keyName)
                                {
                                    case "ID":
                                        item.ID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "LINEID":
                                        item.LineId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PRODUCTIONID":
                                        item.ProdId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERID":
                                        item.OrderId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "DATEWORK":
                                        item.WorkDate = (string)valueFromDB;
                                        break;
                                    case "REJECTCODE":
                                        item.ErrorCode = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISREAD":
                                        item.isRead = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISCLOSED":
                                        item.isClosed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISPRINTED":
                                        item.isPrinted = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "WEIGHT":
                                        item.outWeigth = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "CODE":
                                        item.Code = (string)valueFromDB;
                                        break;
                                    case "REJECTDATE":
                                        item.CurrDate = (DateTime)valueFromDB;
                                        break;
                                    case "ISUPLOAD":
                                        item.isUpload = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERUUID":
                                        item.OrderUUID = GetValueGuid(valueFromDB, typeData);
                                        break;
                                }
                            }
                            catch(Exception ex)
                            {
                                // A column that fails to convert is logged with its name and left
                                // at its default value; the reject is still added to the list.
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects, Field = " + keyName);
                            }
                        }
                        listResult.Add(item);
                    }
                    return listResult;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects");
                return null;
            }
        }
        #endregion
        #region ReultsBoxes
        
        /// <summary>
        /// Removes every sBoxes row of one order, whether or not it is flagged isused, and returns
        /// the affected row count. It returns -1 for an unsupported key type or a caught exception.
        /// </summary>
        public int DeleteFullsBoxes(SqlConnection sqConnection, object valueId)
        {
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return -1;
            }
            try
            {
                string strQuery = valueId is Guid ? "Delete sBoxes where OrderUUID = @ouuid" : $"Delete sBoxes where OrderID =  {(int)valueId}";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
                return sqlCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects");
                return -1;
            }
        }

        /*   Получение информации о ящиках
         */
        public List<ResultBox> GetFullsBoxes(SqlConnection sqConnection, object valueId)
        {
            // Returns null for anything but a Guid or int key, the same way the other readers do,
            // so a null result also covers this case.
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return null;
            }
            try
            {
                // Only boxes with isused = 1 are returned, so rows that DeleteFullsBoxes would
                // still remove do not appear here.
                string strQuery = valueId is Guid ? "select * from sBoxes where OrderUUID = @ouuid and isused =1" : $"select * from sBoxes where OrderID =  {(int)valueId}" + "  and isused =1";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);

                using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                {
                    var listResult = new List<ResultBox>();
                    int fieldCount = dataReader.FieldCount;
                    while (dataReader.Read())
                    {
                        var item = new ResultBox();
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string typeData = dataReader.GetDataTypeName(i).ToUpper();
                            object valueFromDB = dataReader.GetValue(i);
                            string keyName = dataReader.GetName(i).ToUpper();
                            try
                            {
                                // Columns are matched by upper-cased name, and unlisted ones are
                                // ignored. WEIGTHBOX goes to Weigth, QUANTITY to itemsCount,
                                // BOXDATE to DateWork and CREATEDATE to rDate; both dates are read
                                // as DateTime, not as text.
                                switch (keyName)
                                {
                                    case "ID":
                                        item.ID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERID":
                                        item.OrderId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "LINEID":
                                        item.LineId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PRODID":
                                        item.ProdId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "BOXNUM":
                                        item.BoxNum = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "WEIGTHBOX":
                                        item.Weigth = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "QUANTITY":
                                        item.itemsCount = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PALLETTID":
                                        item.PallettId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PALLETTNUM":
                                        item.PallettNum = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISCLOSED":
                                        item.isClosed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISPRINTED":
                                        item.isPrinted = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISUSED":
                                        item.isUsed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "BOXDATE":
                                        // BOXDATE is the column that WriteResultBoxProcess sets to
                                        // the server's GetDate() on both insert and update.
                                        item.DateWork = (DateTime)valueFromDB;
                                        break;
                                    case "CREATEDATE":
                                        item.rDate = (DateTime)valueFromDB;
                                        break;
                                    case "ISUPLOAD":
                                        item.isUpload = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERUUID":
                                        item.OrderUUID = GetValueGuid(valueFromDB, typeData);
                                        break;
                                }
                            }
                            catch(Exception ex)
                            {
                                // A failed column is logged with its name; the box is kept with
                                // that property at its default value.
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsBoxes, Field = " + keyName);
                            }
                        }
                        listResult.Add(item);
                    }
                    return listResult;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsBoxes");
                return null;
            }
        }
        #endregion
        #region Pallett

        /* Удаление паллет по заданию
   */
        public int DeleteFullsPallett(SqlConnection sqConnection, object valueId)
        {
            // Uses the `is not` pattern, which accepts and refuses exactly the same key types as
            // the negated `is` checks in the other methods.
            if ((valueId is not Guid) && (valueId is not int))
            {
                return -1;
            }
            try
            {
                // The key is handled as in the other Delete methods. Every sPallett row of the
                // order goes, whatever its isused flag, and the result is the row count from
                // ExecuteNonQuery.
                string strQuery = valueId is Guid ? "Delete sPallett where OrderUUID = @ouuid" : $"Delete sPallett where OrderID =  {(int)valueId}";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);
                return sqlCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullsPallett");
                return -1;
            }
        }
        /* Информация о паллетах
         */
        public List<ResultPallett> GetFullsPallett(SqlConnection sqConnection, object valueId)
        {
            // Loads the in-use pallets of one order into ResultPallett objects. It returns null on
            // an unsupported key type or a query failure, and an empty list when the order has no
            // used pallets.
            if ((!(valueId is Guid)) && (!(valueId is int)))
            {
                return null;
            }
            try
            {
                // The isused = 1 filter mirrors GetFullsBoxes, so pallets flagged as unused are
                // left out.
                string strQuery = valueId is Guid ? "select * from sPallett where OrderUUID = @ouuid and isused =1" : $"select * from sPallett where OrderID =  {(int)valueId}" + "  and isused =1";
                var sqlCommand = new SqlCommand(strQuery, sqConnection);
                if (valueId is Guid) sqlCommand.Parameters.AddWithValue("@ouuid", (Guid)valueId);

                using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                {
                    var listResult = new List<ResultPallett>();
                    int fieldCount = dataReader.FieldCount;
                    while (dataReader.Read())
                    {
                        var item = new ResultPallett();
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string typeData = dataReader.GetDataTypeName(i).ToUpper();
                            object valueFromDB = dataReader.GetValue(i);
                            string keyName = dataReader.GetName(i).ToUpper();
                            try
                            {
                                switch (keyName)
                                {
                                    case "ID":
                                        item.ID = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "LINEID":
                                        item.LineId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERID":
                                        item.OrderId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PRODID":
                                        item.ProdId = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "PALLETTNUM":
                                        item.PallettNum = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "WEIGHT":
                                        item.Weigth = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ITEMSCOUNT":
                                        item.ItemsCount = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "BOXCOUNT":
                                        item.BoxCount = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISCLOSED":
                                        item.isClosed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISPRINTED":
                                        item.isPrinted = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ISUSED":
                                        item.isUsed = GetValueInt(valueFromDB, typeData);
                                        break;
                                    // PALLETTDATE and CREATEDATE both write DateWork. When a row
                                    // has both columns, the one that comes later in the select *
                                    // column order decides the value kept.
                                    case "PALLETTDATE":
                                        item.DateWork = (DateTime)valueFromDB;
                                        break;
                                    case "CREATEDATE":
                                        item.DateWork = (DateTime)valueFromDB;
                                        break;
                                    case "ISUPLOAD":
                                        item.isUpload = GetValueInt(valueFromDB, typeData);
                                        break;
                                    case "ORDERUUID":
                                        item.OrderUUID = GetValueGuid(valueFromDB, typeData);
                                        break;
                                }
                            }
                            catch(Exception ex)
                            {
                                // A failed column is logged with its name and leaves its default
                                // value; the pallet is still returned.
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsPallett, Field = " + keyName);
                            }
                        }
                        listResult.Add(item);
                    }
                    return listResult;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsPallett");
                return null;
            }
        }

        #endregion

        #region Запись результатов обработки сканера
        /*Запись результатов в таблицу DMatrix */
        public int WriteResultProcess(Settings mParam, List<Results> results)
        {
            // Writes a batch of scan results to DMatrix as a single multi-row insert. It returns 1
            // on success, -7 for a null or empty list, -1 if the connection is not open after the
            // wait, -2 if opening throws, -4 if the transaction reports failure, and -3 for other
            // exceptions. The postfix ++ gives count the value the shared counter had before this
            // call. It is bumped even for empty input and is used only to tag log lines.
            int count = countprocess_glob++;
            int cntError=0;
            if (results == null || results.Count == 0)
                return -7;
            // The using declaration sits at method scope, so the connection is disposed on every
            // return path below, including the early error returns.
            using var sqlConnection = new SqlConnection(ConnectionString.GetConnectionString());
            try
            {
                // Wait(CONNECTION_TIMEOUT) blocks for at most that many milliseconds. If the open
                // has not completed by then, the state is not Open and the method returns -1
                // instead of waiting longer.
                sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultProcess");
                    return -1;
                }
            }
            catch (Exception ex)     {Logging.LogSqlCatch(ex, "WriteResultProcess Connect Error");  return -2;}
            try
            {

                // cntError appears only in the log messages, where it marks how far the method got
                // when a failure is logged.
                cntError = 1;
                string rows_insert = "";
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();

                // Создаем параметризованное выражение CSV
                foreach (var item in results)
                {
                    // Each result adds one value tuple whose order follows the column list below.
                    // Box, isClosed, isDeleted and Pallett get 0, isRead gets 1 and DateProduction
                    // gets GlobalIndex. The Weight column gets RealWeight when it is nonzero,
                    // otherwise Weight, and the RealWeight column gets item.Weight. For example,
                    // Weight 500 and RealWeight 0 store 500 in both. Weight 500 and RealWeight 480
                    // store 480 in Weight and 500 in RealWeight.
                    rows_insert += $"({item.LineId},{item.ProdId},{item.OrderId},{0},@dmDate{i},{item.GlobalIndex}," +
                                   $"@dmCode{i}" +
                                   $",1,0,0, {(item.RealWeight != 0 ? item.RealWeight : item.Weight)}, {0}, {item.BoxNum}, {item.PallettNum}, " +
                                   $"{item.CriptoId}, {item.isPrinted}, {item.Weight}" + $", @rsoruuid{i}" + "),";
                    // Parameter names carry the row index, so @dmDate0 and @dmDate1 never clash
                    // inside the one statement. A null DateWork is sent as an empty string;
                    // CameraData and OrderUUID are passed as they are.
                    pars.Add(new Sql_Pars($"@dmDate{i}", item.DateWork ?? ""));
                    pars.Add(new Sql_Pars($"@dmCode{i}", item.CameraData));
                    pars.Add(new Sql_Pars($"@rsoruuid{i}", item.OrderUUID));
                    i++;
                }
                // Every row text ends with a comma, so the last one is trimmed. For example,
                // "(...),(...)," becomes "(...),(...)", which gives valid VALUES syntax.
                rows_insert = rows_insert.TrimEnd(',');
                string strQuery = $"insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted, RealWeight, OrderUUID ) values {rows_insert}";

                // The whole batch runs through one SQL_ExecTransaction call at ReadUncommitted. A
                // false result is logged with the stage marker and call number, and the method
                // returns -4.
                if (!SQL_ExecTransaction(sqlConnection, pars, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                { Logging.LogSqlCatch("SQL_ExecMultiQueryTransaction error", string.Format("Error WriteResultProcess_3 = {0}, Cnt = {1}", cntError, count));
                    return -4;
                }
                return 1;

            }
            catch (Exception ex) { Logging.LogSqlCatch(ex, string.Format("Error WriteResultProcess_2 = {0}, Cnt = {1}", cntError, count));  return -3; }
        }

        /// <summary>
        /// Writes a batch of rejects to sReject as one multi-row insert on its own connection. It
        /// returns -7 for null or empty input and -1 when the connection is not open or an
        /// exception is caught. Otherwise it returns the count that the out-parameter overload of
        /// SQL_ExecTransaction sets; that call's own result is not checked, so this count is the
        /// only outcome reported.
        /// </summary>
        public int WriteRejectProcess(Settings mParam, List<Rejecting> rejectings)
        {
            string strQuery;
            int cnt = 0;
            if (rejectings == null || rejectings.Count == 0)
                return -7;
            try
            {
                // The connection is created inside the try, so an exception while opening lands in
                // the catch below and also ends in -1.
                using var sqlConnection = new SqlConnection(ConnectionString.GetConnectionString());
                sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteRejectingInfo");
                    return -1;
                }
                string rows_insert = "";
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();
                // Создаем параметризованное выражение CSV
                foreach (var item in rejectings)
                {
                    // Each tuple follows the column list below: isClosed is always written as 0,
                    // Weight gets outWeigth and RejectCode gets ErrorCode. The date, code and
                    // order UUID go as parameters numbered by row, for example @rjdate1, @rjcode1
                    // and @rjouuid1 for the second reject.
                    rows_insert += $"({item.LineId},{item.ProdId},{item.OrderId},@rjdate{i},{item.ErrorCode},0,{item.outWeigth},@rjcode{i}, {item.isPrinted}," +
                                                                                $"@rjouuid{i} ),";
                    // Null WorkDate and Code values are sent as empty strings instead of being
                    // left null.
                    pars.Add(new Sql_Pars($"@rjdate{i}", item.WorkDate ?? ""));
                    pars.Add(new Sql_Pars($"@rjcode{i}", item.Code ?? ""));
                    pars.Add(new Sql_Pars($"@rjouuid{i}", item.OrderUUID));
                    i++;
                }
                // The trailing comma of the last tuple is removed; the list is non-empty at this
                // point, so at least one tuple remains.
                rows_insert = rows_insert.TrimEnd(',');
                strQuery = $"insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted, OrderUUID) values {rows_insert}";
                SQL_ExecTransaction(sqlConnection, pars, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)",out cnt);
                return cnt;

            }
            catch (Exception ex)  { Logging.LogSqlCatch(ex, "WriteRejectingInfo"); }
            return -1;
        }



        #endregion

        #region Запись ящиков
        /* Обновление ящиков и занесение в таблицу */
        public int WriteResultBoxProcess(Settings mParam, List<ResultBox> resultBoxes, bool onlyInsert)
        {
            // Saves boxes by splitting them into in-place updates and one batched insert. It
            // returns 0 on success, because cnt is never changed, and -7 for empty input. It
            // returns -1 when the connection is not open or an exception is caught, and -9 when an
            // update or the insert transaction fails.
            int cnt = 0;
            string strQuery = "";
            if (resultBoxes == null || resultBoxes.Count == 0)
                return -7;
            try
            {
                {
                    // The extra braces bound the using declaration, so the connection is disposed
                    // when this block is left by any return.
                    using var sqlConnection = new SqlConnection(ConnectionString.GetConnectionString());
                    sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultBoxProcess");
                        return -1;
                    }
                    string rows_insert = "";
                    int i = 0;
                    List<Sql_Pars> pars = new List<Sql_Pars>();
                    foreach (var item in resultBoxes)
                    {
                        // A box that already has a database ID is updated unless onlyInsert is
                        // set. For example, ID 15 with onlyInsert false updates row 15, and the
                        // same box with onlyInsert true is inserted as a new row. A box with ID 0
                        // is always inserted.
                        if (item.ID != 0 && (!onlyInsert))
                        {
                            // Each update runs at once as its own transaction with no parameters
                            // and stamps BoxDate with the server time. Updates already executed
                            // are not undone here if a later update or the insert fails.
                            strQuery = $" Update  sBoxes set WeigthBox = {item.Weigth} ,Quantity={item.itemsCount},isClosed = {item.isClosed} , isPrinted = {item.isPrinted}, BoxDate= GetDate() where id = {item.ID}";
                            if (!SQL_ExecTransaction(sqlConnection, null, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (1)"))
                                return -9;
                        }
                        else
                        {
                            // Only inserted boxes advance i, so parameter names stay consecutive
                            // among them. For example, boxes [update, insert, insert] produce
                            // @bouuid0 and @bouuid1. The number values are written into the text,
                            // and BoxDate comes from getDate().
                            rows_insert += $"( {item.LineId}, {item.ProdId}, {item.OrderId},{item.BoxNum}, {item.PallettNum}, {item.Weigth}, {item.itemsCount}, {item.isClosed}, {item.isPrinted}, getDate(), @bouuid{i}),";
                            pars.Add(new Sql_Pars($"@bouuid{i}", item.OrderUUID));
                            i++;

                        }
                    }
                    rows_insert = rows_insert.TrimEnd(',');
                    // When every box was handled as an update, no tuples remain and the insert is
                    // skipped.
                    if (rows_insert != "")
                    {

                        strQuery = $" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate, OrderUUId) values  {rows_insert}";
                        if (!SQL_ExecTransaction(sqlConnection, pars, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (4)"))
                        { return -9; }

                    }

                    return cnt;
                }
            }
            catch (Exception ex) { Logging.LogSqlCatch(ex,"WriteResultBoxProcess (3)"); }
            return -1;
        }

        /// <summary>
        /// Inserts the barcode sets of a list of boxes into sBoxCodes as one multi-row statement on
        /// its own connection. It returns -7 for empty input and -1 when the connection is not open
        /// or an exception is caught. Otherwise it returns 0 whatever SQL_ExecTransaction reports,
        /// because cnt is never changed and the insert result is not checked.
        /// </summary>
        public int WriteBoxCodesProcess(Settings mParam,List<BoxBarCodes> resultBoxCodes)
        {
            int cnt = 0;
            string strQuery;
            if (resultBoxCodes == null || resultBoxCodes.Count == 0)
                return -7;
            try   
            {
                {
                    using var sqlConnection = new SqlConnection(ConnectionString.GetConnectionString());
                    sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultBoxProcess");
                        return -1;
                    }
                    string rows_insert = "";
                    int i = 0;
                    List<Sql_Pars> pars = new List<Sql_Pars>();
                    foreach (var item in resultBoxCodes)
                    {
                        // Each row uses eight parameters sharing the row index. For row 0 these
                        // are @bcEan13_0 through @bcCode128_0 plus @orderuuid0; "@orderuuid"+i
                        // builds the same form as the interpolated names. BoxNum, OrderId and
                        // LineId are written into the text as numbers.
                        rows_insert += $"  ({item.BoxNum},{item.OrderId},@bcEan13_{i},@bcItf14_{i},@bcGs1128_{i},@bcGs1DataBar_{i},@bcSscc_{i},@bcQr_{i},@bcCode128_{i},{item.LineId},  " +
                            "@orderuuid"+i+"),";
                        // Each missing barcode is sent as an empty string, so the columns receive
                        // "" rather than null; the order UUID is passed unchanged.
                        pars.Add(new Sql_Pars($"@bcEan13_{i}", item.EAN13 ?? ""));
                        pars.Add(new Sql_Pars($"@bcItf14_{i}", item.ITF14 ?? ""));
                        pars.Add(new Sql_Pars($"@bcGs1128_{i}", item.GS1_128 ?? ""));
                        pars.Add(new Sql_Pars($"@bcGs1DataBar_{i}", item.GS1DataBar ?? ""));
                        pars.Add(new Sql_Pars($"@bcSscc_{i}", item.SSCC ?? ""));
                        pars.Add(new Sql_Pars($"@bcQr_{i}", item.QRCode ?? ""));
                        pars.Add(new Sql_Pars($"@bcCode128_{i}", item.Code_128 ?? ""));
                        pars.Add(new Sql_Pars($"@orderuuid{i}",item.OrderUUId));
                        i++;
                    }
                    rows_insert = rows_insert.TrimEnd(',');
                    if (rows_insert != "")
                    {
                        strQuery = $"insert into sBoxCodes   (BoxNum, OrderId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128, LineId, OrderUUID) values  {rows_insert}";
                        SQL_ExecTransaction(sqlConnection, pars, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)");
                    }
                    return cnt;
                }
            }
            catch (Exception ex) { Logging.LogSqlCatch(ex, "WriteBoxCodesProcess (3)"); }
            return -1;
        }

        /// <summary>
        /// Saves pallets using the same update-or-insert split as WriteResultBoxProcess. It returns
        /// 0 on success and -7 for empty input, -1 for a closed connection or a caught exception,
        /// -10 when an update fails and -11 when the batched insert fails.
        /// </summary>
        public int WriteResultPallettProcess(Settings mParam, List<ResultPallett> resultPallett, bool onlyInsert)

        {
            string strQuery;
            int cnt = 0;
            if (resultPallett == null || resultPallett.Count == 0)
                return -7;
            try
            {
                {
                    using var sqlConnection = new SqlConnection(ConnectionString.GetConnectionString());
                    sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultPallettProcess");
                        return -1;
                    }
                    string rows_insert = "";
                    int i = 0;
                    List<Sql_Pars> pars = new List<Sql_Pars>(); 
                    foreach (var item in resultPallett)
                    {
                        // A pallet with a nonzero ID is updated in place unless onlyInsert forces
                        // a new row; a pallet with ID 0 is always inserted.
                        if (item.ID != 0 && !onlyInsert)
                        {
                            // The update writes Weight, BoxCount, isClosed, isPrinted and a
                            // server-side PallettDate; ItemsCount is not written by either the
                            // update or the insert.
                            strQuery = $" Update  sPallett set Weight = {item.Weigth} ,BoxCount={item.BoxCount},isClosed = {item.isClosed} ,isPrinted = {item.isPrinted}, PallettDate= GetDate() where id = {item.ID}";
                            if (!SQL_ExecTransaction(sqlConnection, null, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)"))
                                return -10;
                        }
                        else
                        {
                            // Only inserted pallets advance i, so the @orderuuid names stay
                            // consecutive among them. The remaining values are written into the
                            // text, and PallettDate comes from getDate().
                            rows_insert += $"( {item.LineId}, {item.ProdId}, {item.OrderId},{item.PallettNum}, {item.Weigth}, {item.BoxCount}, {item.isClosed}, {item.isPrinted}, getDate(),@orderuuid{i}),";
                            pars.Add(new Sql_Pars($"@orderuuid{i}", item.OrderUUID));
                            i++;
                        }

                    }
                    rows_insert = rows_insert.TrimEnd(',');
                    if (rows_insert != "")
                    {
                        strQuery = $" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate, OrderUUID) values  {rows_insert}";
                        // An insert failure is reported on the console as well as through the code
                        // -11; the earlier per-row updates stay as they were executed.
                        if (!SQL_ExecTransaction(sqlConnection, pars, strQuery, System.Data.IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)"))
                        { Common.ConsoleOut.WriteLine($"Error insert pallett transaction"); return -11; }


                    }
                    return cnt;
                }
            }
            catch (Exception ex) { Logging.LogSqlCatch(ex, "WriteResultPallettProcess"); }
            return -1;
        }

        #endregion

        #region Methods
        /*Проверка на существование, либо создание структуры БД*/
        public bool CheckDB0(SQL_Info DBInfo)
        {
            // Connects with the server, database, user and password in DBInfo rather than the
            // shared ConnectionString, then has CreateOrTestDB check or build the structure. It
            // returns true only when the connection opened, CreateOrTestDB succeeded and it
            // reported a new structure. False therefore covers an existing, unchanged structure as
            // well as every failure path.
            bool newStructure = false;
            try
            {
                MSSQL_ConnectString ConnectionStringCustom = new(DBInfo.DBServer, DBInfo.DBFile, DBInfo.DBUser, DBInfo.DBPWD);
                using (var sqlConnection = new SqlConnection(ConnectionStringCustom.GetConnectionString(4)))
                {
                    // If the open does not finish within CONNECTION_TIMEOUT milliseconds, the
                    // method returns false without logging or showing anything.
                    sqlConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                        return false;
                    // A false result from CreateOrTestDB shows a message box to the user through
                    // mParent and ends with false, whatever newStructure was set to.
                    if (!CreateOrTestDB(sqlConnection, true, out newStructure))
                    {
                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка преобразования структуры БД.", "Ошибка БД");
                        return false;
                    }
                    return newStructure;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are both logged and shown to the user with their message, and then
                // fall through to return false.
                Logging.LogSqlCatch(ex, "MSSQL: CheckDB0");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
            }
            return false;
        }
        #endregion

    }
}
