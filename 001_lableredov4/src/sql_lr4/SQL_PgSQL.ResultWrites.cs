/*
 * Reads pallet rows and writes lists of marking results, reject codes, boxes, box barcodes and
 * pallets to PostgreSQL through Npgsql. It also moves a line's sLines.inWork state and refreshes
 * UUID links between tables. Each write method opens its own connection from ConnectionString and
 * turns its list into one multi-row INSERT. Per-row values that come from outside go in numbered
 * parameters, and SQL_ExecTransaction runs the text and parameters. The box and pallet writers
 * first send single UPDATEs for rows that already carry an ID. Errors are logged through
 * Logging.LogSqlCatch and reported as negative codes. TryBeginLineUpdate and EndLineUpdate work as
 * a pair: the first puts a line into state 10, and only a line in state 10 is moved out of it by
 * the second.
 */
namespace sql_lr4
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlTypes;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Avalonia.Logging;
    using CommunityToolkit.Mvvm.DependencyInjection;

    using Common;
    using lable_redo_v4;
    using lable_redo_v4.Views;
    using Npgsql;
    using Npgsql.Internal.Postgres;

    using SkiaSharp;

    using static Common.Common_Class;


    /// <summary>
    /// Класс описывает соединение и работу с SQL сервером
    /// </summary>

    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Выборка паллет
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="valueId">Object может быть OrderID или PlanID - Работают оба варианта</param>
        /// <returns></returns>
        public List<ResultPallett> GetFullsPallett(NpgsqlConnection sqConnection, Object valueId)
        {
            // Any other type, including null, long or a string holding an id, returns null before
            // the database is touched. Callers must pass exactly an int order id or a Guid order
            // UUID.
            if (!(valueId is Guid) && !(valueId is int)) { return null; }

            try
            {
                // A Guid filters on OrderUUID through a parameter, and an int is formatted
                // straight into the text as OrderID. Both keep only rows with isused = 1. The
                // connection is used as given and never opened here, so it must already be open.
                var Sqlquery = new NpgsqlCommand(
                    valueId is Guid ?
                    "select * from sPallett where OrderUUID = @ouuid and isused =1"
                    : $"select * from sPallett where OrderID =  {(int)valueId}  and isused =1"
                    , sqConnection);

                if (valueId is Guid)
                {
                    Sqlquery.Parameters.AddWithValue("@ouuid", (Guid)valueId);
                }

                using (var reader = Sqlquery.ExecuteReader())
                {
                    List<ResultPallett> results = new List<ResultPallett>();

                    // FieldCount is read once because every row of a single result set has the
                    // same columns.
                    int CountField = reader.FieldCount;

                    while (reader.Read())
                    {
                        ResultPallett result = new ResultPallett();

                        for (int i = 0; i < CountField; i++)
                        {
                            // The upper-cased type name travels with the raw value into
                            // GetValueInt and GetValueGuid, which do the conversion.
                            string TypeField = reader.GetDataTypeName(i).ToUpper();
                            object val = reader.GetValue(i);

                            // Names are upper-cased before matching, so PostgreSQL's lower-case
                            // folding of unquoted names (orderuuid) still hits "ORDERUUID".
                            // Columns not listed in the switch are read and ignored.
                            var NameField = reader.GetName(i).ToUpper();

                            // The try is per field. A conversion that throws is logged with the
                            // field name, and that property keeps its default. The rest of the row
                            // is still filled and added.
                            try
                            {

                                switch (NameField)
                                {

                                    case "ID": result.ID = GetValueInt(val, TypeField); break;

                                    case "LINEID": result.LineId = GetValueInt(val, TypeField); break;
                                    case "ORDERID": result.OrderId = GetValueInt(val, TypeField); break;
                                    case "PRODID": result.ProdId = GetValueInt(val, TypeField); break;
                                    case "PALLETTNUM": result.PallettNum = GetValueInt(val, TypeField); break;
                                    case "WEIGHT": result.Weigth = GetValueInt(val, TypeField); break;
                                    case "ITEMSCOUNT": result.ItemsCount = GetValueInt(val, TypeField); break;
                                    case "BOXCOUNT": result.BoxCount = GetValueInt(val, TypeField); break;

                                    case "ISCLOSED": result.isClosed = GetValueInt(val, TypeField); break;
                                    case "ISPRINTED": result.isPrinted = GetValueInt(val, TypeField); break;
                                    case "ISUSED": result.isUsed = GetValueInt(val, TypeField); break;

                                    // This is a direct cast, so a NULL date arrives as DBNull and
                                    // throws into the per-field catch. DateWork is then left at
                                    // its default.
                                    case "PALLETTDATE": result.DateWork = (DateTime)val; break;
                                    case "CREATEDATE": result.rDate = (DateTime)val; break;

                                    case "ISUPLOAD": result.isUpload = GetValueInt(val, TypeField); break;
                                    case "ORDERUUID": result.OrderUUID = GetValueGuid(val, TypeField); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.LogSqlCatch(ex, $"PgSQL: GetFullsPallett, Field = {NameField}");
                            }
                        }

                        results.Add(result);
                    }

                    // An order with no pallets gives an empty list, not null.
                    return results;
                }
            }
            catch (Exception ex)
            {
                // Any failure while building, running or reading the query returns null. Callers
                // therefore have to tell null (error) apart from an empty list (no pallets).
                Logging.LogSqlCatch(ex, "PgSQL: GetFullsPallett");
                return null;
            }
        }

        /// <summary>
        /// Запись результатов работы - КМ и ШК
        /// </summary>
        /// <param name="results"></param>
        /// <returns></returns>
        public int WriteResultProcess(Settings mParam, List<Results> results)
        {
            // Return codes: 1 on success, -7 for a null or empty list, -1 when the connection did
            // not open, -4 when the batched insert failed, -3 on an exception.
            int ResultCode; string QueryCode;

            // Счетчики внутри - для отслеживания состояния (запасной путь)
            int countprocess = countprocess_glob++;
            // Records how far the method got for the error logs: 0 means the connection was not
            // yet open, 1 means it was.
            int some_num_counter = 0;

            // Результат нулевой?
            if (results == null || results.Count == 0)
            {
                return -7;
            }

            // This throw happens before the try, so a missing connection string does not become
            // -3. The exception reaches the caller.
            string sConnection = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            try
            {
                var conn = new NpgsqlConnection(sConnection);
                using (conn)
                {
                    // Wait with a timeout returns false instead of throwing when time runs out,
                    // leaving the connection unopened; the state check below turns that into -1. A
                    // failed open makes Wait throw, which ends in the catch with -3.
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                        return -1;
                    }

                    some_num_counter = 1;

                    string FullQuery = "";
                    int SQL_pars_num = 0;
                    List<Sql_Pars> Parss = new List<Sql_Pars>();

                    foreach (var result in results)
                    {

                        // Each result adds one tuple, and the tuple's position, not the argument
                        // number, decides the column. So {4} LineId fills LineId, {0} ProdId fills
                        // Prod and the constant {5} = 0 fills Box. '{2}' writes DateWork as a
                        // quoted literal in the current culture's DateTime text, and the literals
                        // 1,0,0 fill isRead, isClosed and isDeleted. Weight takes RealWeight when
                        // it is non-zero, otherwise Weight: RealWeight 0 and Weight 500 store 500.
                        FullQuery += string.Format(
                            "({4},{0},{1},{5},'{2}',{3},@dmCode{12},1,0,0, {7}, {8}, {9}, {10}, {11}, {13}, {14},@orderuuid{12} ),"
                                , result.ProdId, result.OrderId,
                                  result.DateWork, result.GlobalIndex, result.LineId,
                                  0, result.OrderId, result.RealWeight != 0 ? result.RealWeight : result.Weight,
                                  0, result.BoxNum, result.PallettNum, result.CriptoId, SQL_pars_num,
                                  result.isPrinted, result.Weight);

                        // Code and order UUID are sent as parameters whose suffix is the row
                        // number, matching {12} in that row's tuple. The third result uses
                        // @dmCode2 and @orderuuid2.
                        Parss.Add(new Sql_Pars($"@dmCode{SQL_pars_num}", result.CameraData));
                        Parss.Add(new Sql_Pars($"@orderuuid{SQL_pars_num}", result.OrderUUID));

                        SQL_pars_num++;
                    }

                    // Drops the comma after the last tuple. The list is non-empty, so at least one
                    // tuple remains.
                    FullQuery = FullQuery.TrimEnd(',');

                    // The column list must stay in step with the tuple positions above. Adding a
                    // column means changing this list, the tuple text and the format arguments
                    // together.
                    QueryCode = string.Format(
                        "insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted, RealWeight, OrderUUID ) values {0}", FullQuery);

                    // One INSERT statement carries every row. If SQL_ExecTransaction returns false
                    // the method logs, returns -4 and tries nothing more.
                    if (!SQL_ExecTransaction(conn, Parss, QueryCode, IsolationLevel.ReadUncommitted,
                        "WriteResultProcess (1)"))
                    {
                        Logging.LogSqlCatch("SQL_ExecMultiQueryTransaction error", $"Error WriteResultProcess_3 = {some_num_counter}, Cnt = {countprocess}");
                        return -4;
                    }
                }

                // Reached only when the insert reported success.
                ResultCode = 1;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, $"Error WriteResultProcess_2 = {some_num_counter}, Cnt = {countprocess}");
                ResultCode = -3;
            }


            return ResultCode;
        }

        /// <summary>
        /// Запись бракованных кодов
        /// </summary>
        /// <param name="mParam"></param>
        /// <param name="rejectings"></param>
        /// <returns></returns>
        public int WriteRejectProcess(Settings mParam, List<Rejecting> rejectings)
        {
            string QueryCode;
            // Starts at 0 and is overwritten through the out argument of SQL_ExecTransaction
            // below.
            int countprocess = 0;

            // Результат нулевой?
            if (rejectings == null || rejectings.Count == 0)
            {
                // Return codes: -7 for a null or empty list, -1 for a connection failure or an
                // exception, otherwise the count SQL_ExecTransaction hands back.
                return -7;
            }

            // Thrown outside the try, so it reaches the caller instead of becoming -1.
            string sConnection = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            try
            {
                var conn = new NpgsqlConnection(sConnection);
                using (conn)
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                        return -1;
                    }

                    string FullQuery = "";

                    int SQL_pars_num = 0;
                    List<Sql_Pars> Parss = new List<Sql_Pars>();

                    // Перевод из формата записи - перевод из структуры для записи в запрос
                    foreach (var rejecting in rejectings)
                    {
                        // Tuple order follows the column list below: ProdId goes to ProductionId,
                        // WorkDate to DateWork as a quoted culture-formatted literal, ErrorCode to
                        // RejectCode, the literal 0 to isClosed and outWeigth to Weight.
                        FullQuery += $"({rejecting.LineId},{rejecting.ProdId},{rejecting.OrderId},'{rejecting.WorkDate}'," +
                            $"{rejecting.ErrorCode},0,{rejecting.outWeigth},@code{SQL_pars_num}, {rejecting.isPrinted}"
                            + $",@orderuuid{SQL_pars_num} ),";

                        // A null reject code is stored as an empty string. Each row gets its own
                        // @code{n} and @orderuuid{n}.
                        Parss.Add(new Sql_Pars($"@code{SQL_pars_num}", rejecting.Code ?? ""));
                        Parss.Add(new Sql_Pars($"@orderuuid{SQL_pars_num}", rejecting.OrderUUID));

                        SQL_pars_num++;
                    }
                    FullQuery = FullQuery.TrimEnd(',');

                    // запись 
                    QueryCode = string.Format("insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted, orderUuid) values {0}", FullQuery);

                    // The method's result is the count written to the out argument, not the
                    // boolean the call returns.
                    SQL_ExecTransaction(conn, Parss, QueryCode, IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)", out countprocess);
                    return countprocess;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "WriteRejectingInfo");
            }

            return -1;
        }

        /// <summary>
        /// Return codes: -7 for a null or empty list, -1 for a connection failure or an exception,
        /// -8 when an update fails, -9 when the insert fails, and 0 otherwise. countprocess is
        /// never changed from 0.
        /// </summary>
        public int WriteResultBoxProcess(Settings mParam, List<ResultBox> resultBoxes, bool onlyInsert)
        {
            string QueryCode;
            int countprocess = 0;

            if (resultBoxes == null || resultBoxes.Count == 0)
            {
                return -7;
            }

            string sConnection = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            try
            {
                var conn = new NpgsqlConnection(sConnection);
                using (conn)
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                        return -1;
                    }

                    string FullQuery = "";

                    int SQL_pars_num = 0;
                    List<Sql_Pars> Parss = new List<Sql_Pars>();


                    foreach (var resultBox in resultBoxes)
                    {
                        // Обновление данных..
                        if (resultBox.ID != 0 && !onlyInsert)
                        {
                            // Only weight, quantity, the two flags and BoxDate (set to server
                            // time) change. Line, product, order and numbering columns are left as
                            // they are. Each update is its own SQL_ExecTransaction call, sent at
                            // once and ahead of the insert.
                            QueryCode = string.Format(" Update  sBoxes set WeigthBox = {1} ,Quantity={2},isClosed = {3} , isPrinted = {4}, BoxDate= now() where id = {0}", resultBox.ID, resultBox.Weigth, resultBox.itemsCount, resultBox.isClosed, resultBox.isPrinted);

                            if (SQL_ExecTransaction(conn, null, QueryCode, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (1)"))
                            {
                                continue;
                            }
                            else
                            {
                                // The method stops at the first failed update. Updates already
                                // sent for earlier boxes are not undone here, and no insert is
                                // run.
                                return -8;
                            }
                        }

                        // Only boxes that reach here use a parameter number. For IDs [5, 0, 0]
                        // with onlyInsert false, box 5 is updated and the two new boxes use
                        // @orderuuid0 and @orderuuid1.
                        FullQuery += string.Format("( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7},{8}, now(), @orderuuid{9}),",
                                 resultBox.LineId,
                            resultBox.ProdId,
                            resultBox.OrderId,
                            resultBox.BoxNum,
                            resultBox.PallettNum,
                            resultBox.Weigth,
                            resultBox.itemsCount,
                            resultBox.isClosed,
                            resultBox.isPrinted,
                            SQL_pars_num);
                        Parss.Add(new Sql_Pars($"@orderuuid{SQL_pars_num}", resultBox.OrderUUID));
                        SQL_pars_num++;
                    }  //foreach

                    FullQuery = FullQuery.TrimEnd(',');

                    // FullQuery is empty when every box was updated, and then no insert is sent
                    // and 0 is returned.
                    if (FullQuery != "")
                    {
                        QueryCode = string.Format(" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate, OrderUUID) values  {0}", FullQuery);

                        if (!SQL_ExecTransaction(conn, Parss, QueryCode, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)"))
                        {
                            return -9;
                        }
                    }

                    return countprocess;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "WriteResultBoxProcess (3)");
            }

            return -1;
        }

        /// <summary>
        /// Return codes are -7 for a null or empty list, -1 for a connection failure or exception,
        /// -9 for a failed insert, and 0 otherwise.
        /// </summary>
        public int WriteBoxCodesProcess(Settings mParam, List<BoxBarCodes> resultBoxCodes)
        {
            string QueryCode;
            int countprocess = 0;

            if (resultBoxCodes == null || resultBoxCodes.Count == 0)
            {
                return -7;
            }

            string sConnection = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            try
            {
                var conn = new NpgsqlConnection(sConnection);
                using (conn)
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                        return -1;
                    }

                    string FullQuery = "";

                    int SQL_pars_num = 0;
                    List<Sql_Pars> Parss = new List<Sql_Pars>();

                    foreach (var resultBox in resultBoxCodes)
                    {
                        // Each box gives BoxNum, OrderId, seven barcode parameters, LineId in
                        // tenth place, then its order UUID. All parameters of one row share the
                        // suffix {3}.
                        FullQuery += string.Format("  ({0},{1},@ean13{3},@itf14{3},@gs1128{3},@gs1databar{3},@sscc{3},@qrcode{3},@code128{3},{2},@orderuuid{3}),",
                            resultBox.BoxNum, resultBox.OrderId,
                            resultBox.LineId, SQL_pars_num);

                        // Null barcodes are stored as empty strings. Each box adds eight
                        // parameters, so 10 boxes send 80.
                        Parss.Add(new Sql_Pars($"@ean13{SQL_pars_num}", resultBox.EAN13 ?? ""));
                        Parss.Add(new Sql_Pars($"@itf14{SQL_pars_num}", resultBox.ITF14 ?? ""));
                        Parss.Add(new Sql_Pars($"@gs1128{SQL_pars_num}", resultBox.GS1_128 ?? ""));
                        Parss.Add(new Sql_Pars($"@gs1databar{SQL_pars_num}", resultBox.GS1DataBar ?? ""));
                        Parss.Add(new Sql_Pars($"@sscc{SQL_pars_num}", resultBox.SSCC ?? ""));
                        Parss.Add(new Sql_Pars($"@qrcode{SQL_pars_num}", resultBox.QRCode ?? ""));
                        Parss.Add(new Sql_Pars($"@code128{SQL_pars_num}", resultBox.Code_128 ?? ""));
                        Parss.Add(new Sql_Pars($"@orderuuid{SQL_pars_num}", resultBox.OrderUUId));
                        SQL_pars_num++;

                    }  //foreach

                    FullQuery = FullQuery.TrimEnd(',');

                    if (FullQuery != "")
                    {
                        QueryCode = string.Format("insert into sBoxCodes   (BoxNum, OrderId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128, LineId, OrderUUID) values  {0}", FullQuery);

                        if (!SQL_ExecTransaction(conn, Parss, QueryCode, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)"))
                        {
                            return -9;
                        }
                    }
                    // countprocess is never changed, so success returns 0.
                    return countprocess;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "WriteBoxCodesProcess (3)");
            }

            return -1;
        }

        /// <summary>
        /// Return codes: -7 for a null or empty list, -1 for a connection failure or an exception,
        /// -9 for a failed update or a failed insert, 0 otherwise. Pallets with a non-zero ID are
        /// updated unless onlyInsert is set, as in WriteResultBoxProcess.
        /// </summary>
        public int WriteResultPallettProcess(Settings mParam, List<ResultPallett> resultPallett, bool onlyInsert)
        {
            string QueryCode;
            int countprocess = 0;

            if (resultPallett == null || resultPallett.Count == 0)
            {
                return -7;
            }

            string sConnection = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");

            try
            {
                var conn = new NpgsqlConnection(sConnection);
                using (conn)
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: GetResultCounters");
                        return -1;
                    }

                    string FullQuery = "";
                    int SQL_pars_num = 0;
                    List<Sql_Pars> Parss = new List<Sql_Pars>();

                    foreach (var resultPallet in resultPallett)
                    {
                        // Обновление данных..
                        if (resultPallet.ID != 0 && !onlyInsert)
                        {
                            // The update changes Weight, BoxCount, isClosed and PallettDate only.
                            // isPrinted is written on insert but not here.
                            QueryCode = string.Format(" Update  sPallett set Weight = {1} ,BoxCount={2},isClosed = {3} ,PallettDate= now() where id = {0}", resultPallet.ID, resultPallet.Weigth, resultPallet.BoxCount, resultPallet.isClosed);
                            if (SQL_ExecTransaction(conn, null, QueryCode, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)"))
                            {
                                continue;
                            }
                            else
                            {
                                // A failed update returns the same -9 as a failed insert. Earlier
                                // updates are not undone, and the batched insert is not run.
                                return -9;
                            }
                        }

                        // PallettDate takes server time through now(). isPrinted fills the eighth
                        // column, and the row's order UUID goes in parameter @orderuuid{8}.
                        FullQuery += string.Format("( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7}, now(),@orderuuid{8}),",
                                 resultPallet.LineId,
                            resultPallet.ProdId,
                            resultPallet.OrderId,
                            resultPallet.PallettNum,
                            resultPallet.Weigth,
                            resultPallet.BoxCount,
                            resultPallet.isClosed,
                            resultPallet.isPrinted,
                            SQL_pars_num
                                );

                        Parss.Add(new Sql_Pars($"@orderuuid{SQL_pars_num}", resultPallet.OrderUUID));
                        SQL_pars_num++;
                    }  //foreach

                    FullQuery = FullQuery.TrimEnd(',');

                    if (FullQuery != "")
                    {
                        // Skipped when every pallet was handled by an update.
                        QueryCode = string.Format(" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate, OrderUUId) values  {0}", FullQuery);
                        if (!SQL_ExecTransaction(conn, Parss, QueryCode, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)"))
                            return -9;
                    }

                    return countprocess;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "WriteResultPallettProcess");
            }

            return -1;
        }

        /// <summary>
        /// Запрос состояния линии - работает ли она сейчас.
        /// </summary>
        /// <param name="LineId"></param>
        /// <returns>-1 - Возникла ошибка или линия не найдена, иначе состояние линии
        /// </returns>
        public int GetLineWork(int LineId)
        {
            // Every call reads all lines through ReadLines, and a null list is treated as an
            // error.
            List<LineInfoClass> LineInfs = ReadLines();

            if (LineInfs == null)
            {
                return -1;
            }

            foreach (var LineInf in LineInfs)
            {
                // The first line with a matching LineId decides the result: its inWork value is
                // returned as stored.
                if (LineInf.LineId == LineId)
                {
                    return LineInf.inWork;
                }
            }

            // -1 covers both an unknown LineId and a failed read.
            return -1;
        }

        /// <summary>
        /// Группа из двух функций попытается закрыть линию (только в случае регистрации)
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public bool TryBeginLineUpdate(
            int lineId,
            string statusText,
            bool allowFailedRetry = false,
            string failedStatusText = "Ошибка обновления БД",
            bool allowInterruptedRetry = false)
        {
            // The connection-string check sits inside this try, so a missing string becomes false
            // here rather than reaching the caller.
            try
            {
                string sConnection = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var conn = new NpgsqlConnection(sConnection))
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "TryBeginLineUpdate");
                        return false;
                    }

                    // One conditional UPDATE sets inWork to 10 in three cases. From 0 always, from
                    // 11 when allowFailedRetry is set and LineStatus equals failedStatusText, and
                    // from 10 again when allowInterruptedRetry is set. The test and the change
                    // happen in one statement.
                    using (var sqlinsert = new NpgsqlCommand(
@"update sLines
set inWork = 10,
    LineStatus = @status
 where LineId = @lineId and (inWork = 0 or
     (@allowFailedRetry = 1 and inWork = 11 and LineStatus = @failedStatus) or
     (@allowInterruptedRetry = 1 and inWork = 10))", conn))
                    {
                        sqlinsert.Parameters.AddWithValue("@status", statusText ?? "");
                        sqlinsert.Parameters.AddWithValue("@lineId", lineId);
                        // The flags are sent as 1 or 0 so the SQL can compare them with 1.
                        sqlinsert.Parameters.AddWithValue("@allowFailedRetry", allowFailedRetry ? 1 : 0);
                        // failedStatusText must equal the stored LineStatus exactly, so it has to
                        // match the text EndLineUpdate wrote when it set state 11.
                        sqlinsert.Parameters.AddWithValue("@failedStatus", failedStatusText);
                        sqlinsert.Parameters.AddWithValue("@allowInterruptedRetry", allowInterruptedRetry ? 1 : 0);
                        // True only when exactly one row changed. An unknown line or a state
                        // outside the allowed cases changes 0 rows and gives false. A line at 11
                        // with status "X", allowFailedRetry true and failedStatusText "X" is moved
                        // to 10 and returns true.
                        return sqlinsert.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "TryBeginLineUpdate");
            }

            return false;
        }

        /// <summary>
        /// Поскольку линия может быть закрыта до записи кода в базу данных - то для этого и возникает эта процедура.
        /// Она только в том случае открывает линию, если данные записаны в базу данных и есть только в случае регистрации
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public bool EndLineUpdate(int lineId, string statusText)
        {
            try
            {
                string sConnection = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var conn = new NpgsqlConnection(sConnection))
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "EndLineUpdate");
                        return false;
                    }

                    // Only a line currently at inWork 10 is changed.
                    using (var sqlinsert = new NpgsqlCommand(
@"update sLines
set inWork = @newState,
    LineStatus = @status
where LineId = @lineId and inWork = 10", conn))
                    {
                        // A null or empty statusText ends the line at 0 with an empty LineStatus.
                        // Any other text ends it at 11 with that text. EndLineUpdate(3, "") gives
                        // 0; EndLineUpdate(3, "timeout") gives 11, and a later TryBeginLineUpdate
                        // with allowFailedRetry and failedStatusText "timeout" can move it back to
                        // 10.
                        sqlinsert.Parameters.AddWithValue("@newState", string.IsNullOrEmpty(statusText) ? 0 : 11);
                        sqlinsert.Parameters.AddWithValue("@status", statusText ?? "");
                        sqlinsert.Parameters.AddWithValue("@lineId", lineId);
                        // False when the line is not at 10 or does not exist, so a second
                        // EndLineUpdate for the same line returns false.
                        return sqlinsert.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "EndLineUpdate");
            }

            return false;
        }

        /// <summary>
        /// Обновление UUID связей между таблицами
        /// </summary>
        /// <param name="onlyOrder">Обновить только по Orders</param>
        /// <returns></returns>
        public bool UpdateAllUUIDs(bool onlyOrder)
        {
            // Holds the text of the statement being run, so the catch can log which one failed.
            string Query = "";

            try
            {
                string sConnection = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var conn = new NpgsqlConnection(sConnection))
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "PgSQL: UpdateAllUUIDs");
                        return false;
                    }

                    // Shields get UUIDs first, so the joins below that copy sShilds.UniqueId find
                    // every shield with a value.
                    var cmd = new NpgsqlCommand(Query = @"update sShilds set UniqueId = gen_random_uuid() where UniqueId is null", conn);
                    // For an UPDATE, ExecuteNonQuery returns the number of rows changed, which is
                    // zero or more. Database errors arrive as exceptions, not as a false result.
                    bool res = cmd.ExecuteNonQuery() >= 0;

                    // This runs even when onlyOrder is true. Each order takes the UniqueId of the
                    // production whose id equals its Production column.
                    cmd = new NpgsqlCommand(Query = @"update sOrders set ProdUUID = d.UniqueId from sProduction d where Production = d.id ", conn);
                    res &= cmd.ExecuteNonQuery() >= 0;

                    if (onlyOrder == false)
                    {
                        // All four shield links of every production are cleared before they are
                        // filled. A production whose shield id matches no sShilds row keeps the
                        // cleared value instead of an older UUID.
                        cmd = new NpgsqlCommand(Query = @"update sProduction set ShildUUID = '00000000-0000-0000-0000-000000000000', ShildResumeUUID = '00000000-0000-0000-0000-000000000000',
                     ShildPalletUUID = '00000000-0000-0000-0000-000000000000',ShildBottomUUID = '00000000-0000-0000-0000-000000000000'", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sProduction set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sProduction set ShildResumeUUID = d.UniqueId from sShilds d where ShildResumeID = d.id ", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sProduction set ShildPalletUUID = d.UniqueId from sShilds d where ShildPalletID = d.id ", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sProduction set ShildBottomUUID = d.UniqueId from sShilds d where ShildBottomID = d.id ", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sFields set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        // Only Type 6 fields take an image UUID, found through Addin. The next
                        // statement clears ImageUUID for every other type.
                        cmd = new NpgsqlCommand(Query = @"update sFields set ImageUUID = d.UniqueId from sImage d where Addin = d.id and Type=6", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;

                        cmd = new NpgsqlCommand(Query = @"update sFields set ImageUUID = '00000000-0000-0000-0000-000000000000'  where  Type<>6", conn);
                        res &= cmd.ExecuteNonQuery() >= 0;
                    }

                    return res;
                }
            }
            catch (Exception ex)
            {
                // No transaction is opened here, so statements that finished before the exception
                // stay applied. The failing statement's text is logged, and the message is also
                // shown to the user.
                Logging.LogSqlCatch(ex, $"PgSQL: UpdateAllUUIDs query = {Query}");
                Common_Class.MessageBoxShow(mParent, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Новая запись всех основных продуктов и параметров формата с UUID идентификаторами, вместо индексов
        /// </summary>
        /// <param name="_Shild"></param>
        /// <returns></returns>
        public bool UpdateProdWhithUUID(DataBaseClass _Shild)
        {
            try
            {
                string sConnection = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var conn = new NpgsqlConnection(sConnection))
                {
                    conn.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch("Connection error,", "UpdateProdWhithUUID");
                        return false;
                    }

                    // These are plain DROP TABLE statements, so a missing table throws. Everything
                    // below is then skipped and false is returned, with earlier drops already
                    // done.
                    var cmd = new NpgsqlCommand("drop table sProduction", conn); cmd.ExecuteNonQuery();
                    cmd = new NpgsqlCommand("drop table sShilds", conn); cmd.ExecuteNonQuery();
                    cmd = new NpgsqlCommand("drop table sFields", conn); cmd.ExecuteNonQuery();
                    cmd = new NpgsqlCommand("drop table sImage", conn); cmd.ExecuteNonQuery();

                    // Called on the same connection after the drops and before any insert; its out
                    // value is discarded.
                    CreateOrTestDB(conn, false, out _);

                    // Null collections are skipped. Inserts run in a fixed order: productions,
                    // then shields, then fields.
                    if (_Shild.productions != null)
                    {
                        foreach (var prod in _Shild.productions)
                        {
                            ProductionInsert(mParent, prod, conn, true, false);
                        }
                    }

                    if (_Shild.shild != null)
                    {
                        foreach (var shild in _Shild.shild)
                        {
                            ShildInsert(mParent, shild, conn, true, false);
                        }
                    }

                    if (_Shild.fields != null)
                    {
                        foreach (var field in _Shild.fields)
                        {
                            // For image fields the image is stored first through ImageInsert, with
                            // the field's ImageUUID, and then the field row is inserted.
                            if (field.fType == FieldTypes.Image)
                            {
                                ImageInsert(mParent, conn, field.imageName, field.ImageUUID, field.image, false);
                            }

                            FieldInsert(mParent, field, conn, true, false);
                        }
                    }

                    // The result of UpdateIndexByUUID on the same connection is the method's
                    // result.
                    return UpdateIndexByUUID(conn);

                }
            }
            catch (Exception ex)
            {
                // No transaction is opened here, so drops and inserts done before the exception
                // are not undone. The message is shown before the error is logged.
                Common_Class.MessageBoxShow(mParent, ex.Message);
                Logging.LogSqlCatch(ex, "UpdateProdWhithUUID");
            }

            return false;
        }
    }
}
