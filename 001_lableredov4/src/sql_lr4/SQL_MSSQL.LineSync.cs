/*
 * Writes production results (rejects, boxes, box barcodes, pallets) from lists into the line
 * database, mostly as one multi-row insert per call. It also keeps a line's work flag and replaces
 * the reference data (productions, shields, fields, images, printers) that orders point to. Each
 * public method opens its own SqlConnection, waits up to CONNECTION_TIMEOUT for it, and returns a
 * failure value if it is not open. Reference tables are linked both by integer ids and by UUID
 * columns. UpdateAllUUIDs copies the integer links into UUID columns; the replace routines then
 * clear and reinsert rows, and UpdateIndexByUUID or UpdateReferenceIndexesByUUID turn the UUIDs
 * back into the new integer ids.
 */
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        #region Reject

        /// <summary>
        /// Inserts all rejects into sReject with one multi-row insert. Returns -7 for a null or
        /// empty list and -1 when the connection does not open or anything throws. Otherwise it
        /// returns the count SQL_ExecTransaction reports through its out parameter.
        /// </summary>
        public int WriteRejectProcess(Settings mParam, List<Rejecting> rejectings)
        {
            string query;
            int RecordCount = 0;

            if (rejectings == null || rejectings.Count == 0) { return -7; }


            try
            {
                // Disposed in the finally block below, so the early return and the normal return
                // both release it.
                SqlConnection connection = new SqlConnection(ConnectionString.GetConnectionString());
                try
                {
                    // Wait takes milliseconds. If opening has not finished by then, Wait just
                    // returns false and the state check below catches it.
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteRejectingInfo");
                        return -1;
                    }

                    string values = "";
                    int iParam = 0;
                    List<Sql_Pars> parameters = new List<Sql_Pars>();
                    foreach (var rejecting in rejectings)
                    {
                        // Ids, error code, weight and printed flag are written into the text
                        // directly. Date, code and UUID are parameters whose names carry the row
                        // index, so they stay unique across rows. isClosed is always 0 for new
                        // rejects. With two rejects the text is
                        // "(...@rjdate0...),(...@rjdate1...)," before trimming.
                        values += $@"({rejecting.LineId},{rejecting.ProdId},{rejecting.OrderId},@rjdate{iParam},{rejecting.ErrorCode},0,{rejecting.outWeigth},@rjcode{iParam}, {rejecting.isPrinted},@rjouuid{iParam} ),";

                        // The cast to object lets ?? fall back to an empty string when the
                        // property is null.
                        parameters.Add(new Sql_Pars($"@rjdate{iParam}", (object)rejecting.WorkDate ?? ""));
                        parameters.Add(new Sql_Pars($"@rjcode{iParam}", (object)rejecting.Code ?? ""));
                        parameters.Add(new Sql_Pars($"@rjouuid{iParam}", rejecting.OrderUUID));
                        iParam++;
                    }
                    // Removes only the trailing comma left by the last row.
                    values = values.TrimEnd(',');

                    query = $@"insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted, OrderUUID) values {values}";
                    // The name string passed here labels log entries for this call.
                    SQL_ExecTransaction(connection, parameters, query, IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)", out RecordCount);
                    return RecordCount;
                }
                finally { connection.Dispose(); }
            }
            catch (Exception e) { Logging.LogSqlCatch(e, "WriteRejectingInfo"); }

            return -1;
        }

        #endregion Reject

        #region BoxResult

        /// <summary>
        /// Writes box results. With onlyInsert false, boxes that already have an ID are updated one
        /// by one in sBoxes. Boxes with ID 0, or every box when onlyInsert is true, are collected
        /// into one multi-row insert. Returns -7 for empty input, -9 when any update or the insert
        /// fails, -1 on connection failure or exception, and 0 on success.
        /// </summary>
        public int WriteResultBoxProcess(Settings mParam, List<ResultBox> resultBoxes, bool onlyInsert)
        {
            int RecordCount = 0;
            string query = "";

            if (resultBoxes == null || resultBoxes.Count == 0) { return -7; }

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultBoxProcess");
                        return -1;
                    }

                    string values = "";
                    int iparam = 0;
                    List<Sql_Pars> parameters = new List<Sql_Pars>();

                    foreach (var box in resultBoxes)
                    {
                        // Each update is its own SQL_ExecTransaction call and runs before the
                        // insert. The first failure returns -9 and skips the remaining boxes and
                        // the insert.
                        if (box.ID != 0 && !onlyInsert)
                        {
                            // BoxDate is reset to the server time on every update.
                            query = $@" Update  sBoxes set WeigthBox = {box.Weigth} ,Quantity={box.itemsCount},isClosed = {box.isClosed} , isPrinted = {box.isPrinted}, BoxDate= GetDate() where id = {box.ID}";
                            if (SQL_ExecTransaction(connection, null, query, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (1)"))
                                continue;
                            else
                            {
                                return -9;
                            }
                        }

                        // Only the order UUID is a parameter. Its index counts inserted boxes
                        // only, so boxes with IDs 7, 0, 0 (onlyInsert false) give @bouuid0 and
                        // @bouuid1.
                        values += $@"( {box.LineId}, {box.ProdId}, {box.OrderId},{box.BoxNum}, {box.PallettNum}, {box.Weigth}, {box.itemsCount}, {box.isClosed}, {box.isPrinted}, getDate(), @bouuid{iparam}),";

                        parameters.Add(new Sql_Pars($"@bouuid{iparam}", box.OrderUUID));
                        iparam++;
                    }
                    values = values.TrimEnd(',');
                    // The text is empty when every box was handled as an update, and then no
                    // insert is sent.
                    if (values != "")
                    {
                        query = $@" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate, OrderUUId) values  {values}";
                        if (!SQL_ExecTransaction(connection, parameters, query, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (4)"))
                        {
                            return -9;
                        };
                    }
                    return RecordCount;
                }

            }
            catch (Exception e) { Logging.LogSqlCatch(e, "WriteResultBoxProcess (3)"); }

            return -1;
        }

        /// <summary>
        /// Inserts each box's set of barcodes into sBoxCodes in one statement, with eight
        /// parameters per row. Returns -7 for empty input, -1 on connection failure, failed insert
        /// or exception, and 0 on success.
        /// </summary>
        public int WriteBoxCodesProcess(Settings mParam, List<BoxBarCodes> resultBoxCodes)
        {
            string query;
            int RecordCount = 0;

            if (resultBoxCodes == null || resultBoxCodes.Count == 0) { return -7; }

            try
            {
                SqlConnection connection = new SqlConnection(ConnectionString.GetConnectionString());
                try
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultBoxProcess");
                        return -1;
                    }

                    string values = "";
                    int iParam = 0;
                    List<Sql_Pars> parameters = new List<Sql_Pars>();
                    foreach (var code in resultBoxCodes)
                    {
                        // Box number, order id and line id are inlined. All barcode texts and the
                        // order UUID are parameters suffixed with the row index.
                        values += $@"  ({code.BoxNum},{code.OrderId},@bcean{iParam},@bcitf{iParam},@bcgs{iParam},@bcbar{iParam},@bcsscc{iParam},@bcqr{iParam},@bccode{iParam},{code.LineId},  @orderuuid{iParam}),";

                        // A null barcode is stored as an empty string, so a row lacking some codes
                        // still inserts.
                        parameters.Add(new Sql_Pars($"@bcean{iParam}", (object)code.EAN13 ?? ""));
                        parameters.Add(new Sql_Pars($"@bcitf{iParam}", (object)code.ITF14 ?? ""));
                        parameters.Add(new Sql_Pars($"@bcgs{iParam}", (object)code.GS1_128 ?? ""));
                        parameters.Add(new Sql_Pars($"@bcbar{iParam}", (object)code.GS1DataBar ?? ""));
                        parameters.Add(new Sql_Pars($"@bcsscc{iParam}", (object)code.SSCC ?? ""));
                        parameters.Add(new Sql_Pars($"@bcqr{iParam}", (object)code.QRCode ?? ""));
                        parameters.Add(new Sql_Pars($"@bccode{iParam}", (object)code.Code_128 ?? ""));
                        parameters.Add(new Sql_Pars($"@orderuuid{iParam}", code.OrderUUId));
                        iParam++;
                    }
                    values = values.TrimEnd(',');

                    if (values != "")
                    {
                        query = $@"insert into sBoxCodes   (BoxNum, OrderId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128, LineId, OrderUUID) values  {values}";
                        if (!SQL_ExecTransaction(connection, parameters, query, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)"))
                        {
                            return -1;
                        }
                    }

                    return RecordCount;
                }
                finally { connection.Dispose(); }
            }
            catch (Exception e) { Logging.LogSqlCatch(e, "WriteBoxCodesProcess (3)"); }

            return -1;
        }

        /// <summary>
        /// Applies the same split as WriteResultBoxProcess to sPallett: existing pallets (nonzero
        /// ID, onlyInsert false) are updated one at a time, the rest are inserted together. The
        /// return codes show where it stopped: -10 after a failed update, -11 after a failed
        /// insert, -7 for empty input, -1 for connection failure or exception, and 0 on success.
        /// </summary>
        public int WriteResultPallettProcess(Settings mParam, List<ResultPallett> resultPallett, bool onlyInsert)
        {
            string query;
            int RecordCount = 0;

            if (resultPallett == null || resultPallett.Count == 0) { return -7; }


            try
            {
                SqlConnection connection = new SqlConnection(ConnectionString.GetConnectionString());
                try
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);

                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "WriteResultPallettProcess");
                        return -1;
                    }

                    string values = "";
                    int iparam = 0;
                    List<Sql_Pars> parameters = new List<Sql_Pars>();

                    foreach (var pallett in resultPallett)
                    {
                        if (pallett.ID != 0 && !onlyInsert)
                        {
                            // Overwrites weight, box count and the closed and printed flags, and
                            // sets PallettDate to the server time.
                            query = $@" Update  sPallett set Weight = {pallett.Weigth} ,BoxCount={pallett.BoxCount},isClosed = {pallett.isClosed} ,isPrinted = {pallett.isPrinted}, PallettDate= GetDate() where id = {pallett.ID}";
                            if (!SQL_ExecTransaction(connection, null, query, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)"))
                            {
                                return -10;
                            };
                            continue;
                        }

                        // As with boxes, the @orderuuid index advances only for pallets that go
                        // into the insert.
                        values += $@"( {pallett.LineId}, {pallett.ProdId}, {pallett.OrderId},{pallett.PallettNum}, {pallett.Weigth}, {pallett.BoxCount}, {pallett.isClosed}, {pallett.isPrinted}, getDate(),@orderuuid{iparam}),";

                        parameters.Add(new Sql_Pars($"@orderuuid{iparam}", pallett.OrderUUID));
                        iparam++;
                    }

                    values = values.TrimEnd(',');
                    if (values != "")
                    {
                        query = $@" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate, OrderUUID) values  {values}";
                        if (!SQL_ExecTransaction(connection, parameters, query, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)"))
                        {
                            // The failure is also written to the console before returning.
                            ConsoleOut.WriteLine("Error insert pallett transaction");
                            return -11;
                        }
                    }
                    return RecordCount;
                }
                finally { connection.Dispose(); }
            }
            catch (Exception e) { Logging.LogSqlCatch(e, "WriteResultPallettProcess"); }

            return -1;
        }

        #endregion BoxResult

        /// <summary>
        /// Checks the database described by DBInfo, not the configured one, and returns the
        /// CurrentDB value that CreateOrTestDB reports. Returns false when the connection does not
        /// open, when CreateOrTestDB fails (after a message box), or on an exception (after logging
        /// it and showing its message).
        /// </summary>
        public bool CheckDB0(SQL_Info DBInfo)
        {
            bool CurrentDB = false;

            try
            {
                // This local hides the class member of the same name, so the connection below is
                // built from DBInfo's server, database, user and password.
                MSSQL_ConnectString ConnectionString = new MSSQL_ConnectString(DBInfo.DBServer, DBInfo.DBFile, DBInfo.DBUser, DBInfo.DBPWD);

                using (SqlConnection connection = new SqlConnection(ConnectionString.GetConnectionString(4)))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        return false;
                    }

                    // This call's out value is the only way the method returns true.
                    if (!CreateOrTestDB(connection, true, out CurrentDB))
                    {
                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка преобразования структуры БД.", "Ошибка БД");
                        return false;
                    };
                }

                return CurrentDB;
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "MSSQL: CheckDB0");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }
        }
        /// <summary>
        /// Looks up a line's inWork value in the list returned by ReadLines. The first line with a
        /// matching LineId wins. -1 comes back both when the list could not be read and when no
        /// line has that id.
        /// </summary>
        public int GetLineWork(int LineId)
        {
            List<LineInfoClass> LineInfo = ReadLines();
            if (LineInfo == null)
                return -1;

            foreach (LineInfoClass Line in LineInfo)
            {
                if (Line.LineId == LineId)
                    return Line.inWork;
            }
            return -1;
        }

        /// <summary>
        /// Claims a line for work by setting inWork to 10 and the status text, but only where
        /// inWork is 0. The test and the change are one update statement, so when two callers race
        /// only one changes the row and the other gets false. It also returns false when the line
        /// does not exist, is already busy, the connection fails or anything throws.
        /// </summary>
        public bool TryBeginLineUpdate(int lineId, string statusText)
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "TryBeginLineUpdate");
                        return false;
                    }

                    const string query = "update sLines\r\n" +
                                         "set inWork = 10,\r\n" +
                                         "    LineStatus = @status\r\n" +
                                         "where LineId = @lineId and inWork = 0";
                    var command = new SqlCommand(query, connection);
                    // A null status is stored as an empty string.
                    command.Parameters.AddWithValue("@status", statusText ?? "");
                    command.Parameters.AddWithValue("@lineId", lineId);

                    // Exactly one row must change. Zero means the line is missing or its inWork
                    // was not 0.
                    return command.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "TryBeginLineUpdate");
                return false;
            }
        }

        /// <summary>
        /// Releases a line by setting inWork back to 0 with a new status, whatever inWork was
        /// before.
        /// </summary>
        public bool EndLineUpdate(int lineId, string statusText)
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "EndLineUpdate");
                        return false;
                    }

                    const string query = "update sLines\r\n" +
                                         "set inWork = 0,\r\n" +
                                         "    LineStatus = @status\r\n" +
                                         "where LineId = @lineId";
                    var command = new SqlCommand(query, connection);
                    command.Parameters.AddWithValue("@status", statusText ?? "");
                    command.Parameters.AddWithValue("@lineId", lineId);

                    // For an update, ExecuteNonQuery returns the number of affected rows, so this
                    // is true even when no line has that id. Only connection failures and
                    // exceptions give false.
                    return command.ExecuteNonQuery() >= 0;
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "EndLineUpdate");
                return false;
            }
        }

        /// <summary>
        /// Fills UUID columns from the integer links. Shields without a UniqueId get a new one, and
        /// orders take their production's UniqueId. Unless onlyOrder is set, productions also take
        /// the UUIDs of their four shields, and fields take their shield's and image's UUIDs.
        /// Returns the AND of all statement results.
        /// </summary>
        public bool UpdateAllUUIDs(bool onlyOrder)
        {
            string query = "";
            try
            {
                // The exception thrown here is caught below, so a missing connection string is
                // logged and shown like any other error.
                if (ConnectionString?.GetConnectionString() == null)
                {
                    throw new System.InvalidOperationException("Connection string is not configured");
                }

                using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "MSSQL: UpdateAllUUIDs");
                        return false;
                    }

                    // Each statement is also assigned to query so the catch block can log the one
                    // that failed. Shields get their UUIDs first because the production and field
                    // copies below read sShilds.UniqueId.
                    var command = new SqlCommand(query = "update sShilds set UniqueId = NEWID() where UniqueId is null", connection);
                    bool res = command.ExecuteNonQuery() >= 0;

                    // Orders copy whatever sProduction.UniqueId already holds; this method creates
                    // new UUIDs only for shields.
                    command = new SqlCommand(query = "update sOrders set ProdUUID = d.UniqueId from sProduction d where Production = d.id ", connection);
                    res &= command.ExecuteNonQuery() >= 0;
                    if (!onlyOrder)
                    {

                        // All four shield UUID columns are first set to one constant, so a
                        // reference that matches no shield id keeps that constant instead of an
                        // older value.
                        command = new SqlCommand(query = @"update sProduction set ShildUUID = '00000000-0000-0000-0000-000000000000', ShildResumeUUID = '00000000-0000-0000-0000-000000000000',
                     ShildPalletUUID = '00000000-0000-0000-0000-000000000000',ShildBottomUUID = '00000000-0000-0000-0000-000000000000'", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        command = new SqlCommand(query = "update sProduction set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        command = new SqlCommand(query = "update sProduction set ShildResumeUUID = d.UniqueId from sShilds d where ShildResumeID = d.id ", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        command = new SqlCommand(query = "update sProduction set ShildPalletUUID = d.UniqueId from sShilds d where ShildPalletID = d.id ", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        command = new SqlCommand(query = "update sProduction set ShildBottomUUID = d.UniqueId from sShilds d where ShildBottomID = d.id ", connection);
                        res &= command.ExecuteNonQuery() >= 0;




                        command = new SqlCommand(query = "update sFields set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        // Only fields of Type 6 take an image UUID, matched from sImage on Addin.
                        // All other fields get the constant in the next statement.
                        command = new SqlCommand(query = "update sFields set ImageUUID = d.UniqueId from sImage d where Addin = d.id and Type=6", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                        command = new SqlCommand(query = "update sFields set ImageUUID = '00000000-0000-0000-0000-000000000000'  where  Type<>6", connection);
                        res &= command.ExecuteNonQuery() >= 0;
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, string.Format("MSSQL: UpdateAllUUIDs query = {0}", query));
                // The message box is posted to the Avalonia UI thread with InvokeAsync, and the
                // method returns false without waiting for it.
                Dispatcher.UIThread.InvokeAsync(() => { Common.Common_Class.MessageBoxShow(mParent, e.Message); });
                return false;
            }
        }

        /// <summary>
        /// Replaces the line database's productions, shields, fields and images with the contents
        /// of _Shild. It drops the four tables, calls CreateOrTestDB with false, inserts the rows
        /// with their UUIDs, and relinks integer ids through UpdateIndexByUUID. These steps share
        /// one connection without a transaction. Returns the relinking result, or false on
        /// connection failure or exception.
        /// </summary>
        public bool UpdateProdWhithUUID(DataBaseClass _Shild)
        {
            try
            {
                if (ConnectionString?.GetConnectionString() == null)
                {
                    throw new System.InvalidOperationException("Connection string is not configured");
                }

                using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (connection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "UpdateProdWhithUUID");
                        return false;
                    }

                    SqlCommand command = new SqlCommand("drop table sProduction", connection);
                    command.ExecuteNonQuery();

                    command = new SqlCommand("drop table sShilds", connection);

                    command.ExecuteNonQuery();
                    command = new SqlCommand("drop table sFields", connection);

                    command.ExecuteNonQuery();
                    command = new SqlCommand("drop table sImage", connection);
                    command.ExecuteNonQuery();

                    // The out value is not used, because res is overwritten by the relinking
                    // result below.
                    CreateOrTestDB(connection, false, out bool res);

                    if (_Shild.productions != null)
                        foreach (ProductionClass Prod in _Shild.productions)
                        {
                            ProductionInsert(mParent, Prod, connection, true);
                        }

                    if (_Shild.shild != null)
                        foreach (ShildClass Shild in _Shild.shild)
                        {
                            ShildInsert(mParent, Shild, connection, true);
                        }

                    if (_Shild.fields != null)
                        foreach (FieldClass Field in _Shild.fields)
                        {
                            // An image field's picture goes into sImage before the field row, so
                            // both exist when the links are rebuilt.
                            if (Field.fType == FieldTypes.Image)
                            {
                                ImageInsert(mParent, connection, Field.imageName, Field.ImageUUID, Field.image);
                            }
                            FieldInsert(mParent, Field, connection, true);
                        }

                    // Must come after all inserts, because it finds the new rows by UUID to fill
                    // the integer id links, including each order's production.
                    res = UpdateIndexByUUID(connection);
                    return res;
                }
            }
            catch (Exception e)
            {
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                Logging.LogSqlCatch(e, "UpdateProdWhithUUID");
                return false;
            }

        }


        /// <summary>
        /// Replaces reference data inside one TransactionScope (ReadCommitted, five-minute timeout)
        /// while keeping the sOrders rows. The connection opened inside the scope takes part in it.
        /// Any early Fail return or exception leaves the scope without Complete, so disposal rolls
        /// back the deletes and inserts. On success it returns the orders whose production could
        /// not be found.
        /// </summary>
        public ReferenceSyncResult UpdateReferenceDataPreserveOrders(DataBaseClass _Shild)
        {
            try
            {
                using (TransactionScope scope = new TransactionScope(
                           TransactionScopeOption.Required,
                           new TransactionOptions
                           {
                               IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                               Timeout = TimeSpan.FromMinutes(5)
                           }))
                {
                    using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
                    {
                        connection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (connection.State != ConnectionState.Open)
                        {
                            Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "UpdateReferenceDataPreserveOrders");
                            return ReferenceSyncResult.Fail("Ошибка подключения к БД линии.");
                        }

                        // Uses delete rather than drop, so the table structure stays and the scope
                        // can undo the removal.
                        DeleteReferenceData(connection);

                        List<PrinterClass> lineprinters = ReadPrinters(connection);
                        if (lineprinters == null)
                            return ReferenceSyncResult.Fail("Ошибка чтения списка принтеров линии.");

                        // Maps PPM 8 and 12 to the id of the first line printer with that value.
                        // Printers with other PPM values are ignored.
                        Dictionary<int, long> lineprintersByPpm = new Dictionary<int, long>();
                        foreach (PrinterClass printer in lineprinters)
                        {
                            if ((printer.PPM == 8 || printer.PPM == 12) && !lineprintersByPpm.ContainsKey(printer.PPM))
                                lineprintersByPpm[printer.PPM] = printer.id;
                        }

                        // A missing 8 or 12 ppm printer is created on the line, so afterwards both
                        // allowed resolutions have a target. A failed insert (id not above 0)
                        // aborts the sync.
                        foreach (int ppm in new int[] { 8, 12 })
                        {
                            if (lineprintersByPpm.ContainsKey(ppm))
                                continue;

                            PrinterClass missingPrinter = new PrinterClass
                            {
                                Name = ppm == 8 ? "Принтер_8ppm" : "Принтер_12ppm",
                                PPM = ppm,
                                isUse = 1
                            };
                            long missingPrinterID = PrinterInsert(mParent, missingPrinter, connection);
                            if (missingPrinterID <= 0)
                                return ReferenceSyncResult.Fail($"Ошибка создания принтера {ppm} ppm в БД линии.");

                            lineprintersByPpm[ppm] = missingPrinterID;
                        }

                        // The source printer list is needed only when there are shields to insert;
                        // a null shield list skips this check.
                        if (_Shild.shild != null)
                        {
                            if (_Shild.printer == null || _Shild.printer.Count == 0)
                                return ReferenceSyncResult.Fail("В исходной БД отсутствуют принтеры для сопоставления разрешения этикеток.");

                            // When source ids repeat, the first printer's PPM is kept.
                            Dictionary<long, int> sourcePpmByPrinterID = new Dictionary<long, int>();
                            foreach (PrinterClass printer in _Shild.printer)
                            {
                                if (!sourcePpmByPrinterID.ContainsKey(printer.id))
                                    sourcePpmByPrinterID.Add(printer.id, printer.PPM);
                            }

                            // Moves each shield to the line printer with the same resolution as
                            // its source printer. For example, a shield with PrinterID 5, where
                            // source printer 5 has PPM 12 and the line's 12 ppm printer has id 3,
                            // is inserted with PrinterID 3. Any failed lookup aborts the whole
                            // sync.
                            foreach (ShildClass shildRef in _Shild.shild)
                            {
                                if (!sourcePpmByPrinterID.TryGetValue(shildRef.PrinterID, out int sourcePpm))
                                    return ReferenceSyncResult.Fail($"Для этикетки \"{shildRef.shildName}\" не найден исходный принтер.");

                                if (sourcePpm != 8 && sourcePpm != 12)
                                    return ReferenceSyncResult.Fail($"Этикетка \"{shildRef.shildName}\" использует недопустимое разрешение принтера {sourcePpm} ppm.");

                                if (!lineprintersByPpm.TryGetValue(sourcePpm, out long targetPrinterID))
                                    return ReferenceSyncResult.Fail($"Не найден целевой принтер {sourcePpm} ppm для этикетки \"{shildRef.shildName}\".");

                                // PrinterID is changed on the object that Copy(false) returns, not
                                // on shildRef.
                                ShildClass syncedShild = shildRef.Copy(false);
                                syncedShild.PrinterID = targetPrinterID;
                                ShildInsert(mParent, syncedShild, connection, true);
                            }
                        }

                        if (_Shild.productions != null)
                        {
                            foreach (ProductionClass productionRef in _Shild.productions)
                            {
                                ProductionInsert(mParent, productionRef, connection, true);
                            }
                        }

                        if (_Shild.fields != null)
                        {
                            foreach (FieldClass fieldRef in _Shild.fields)
                            {
                                // Unlike UpdateProdWhithUUID, an image field without image data
                                // gets no sImage row, but the field itself is still inserted.
                                if (fieldRef.fType == FieldTypes.Image && fieldRef.image != null)
                                {
                                    ImageInsert(mParent, connection, fieldRef.imageName, fieldRef.ImageUUID, fieldRef.image);
                                }

                                FieldInsert(mParent, fieldRef, connection, true);
                            }
                        }

                        // A false result fails the sync before orders are touched, and the scope
                        // then rolls everything back.
                        if (!UpdateReferenceIndexesByUUID(connection))
                            return ReferenceSyncResult.Fail("Ошибка восстановления внутренних связей справочников.");

                        // Orders are relinked last, after productions have their final ids.
                        // Complete is reached only if this does not throw.
                        List<string> missingOrders = RebindOrdersByProdUUID(connection);
                        scope.Complete();
                        return new ReferenceSyncResult
                        {
                            Success = true,
                            MissingOrders = missingOrders
                        };
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogSqlCatch(e, "UpdateReferenceDataPreserveOrders");
                return ReferenceSyncResult.Fail(e.Message);
            }
        }

        /// <summary>
        /// Turns UUID links back into integer ids after rows have been reinserted. Productions get
        /// their four shield ids, fields get their shield id and, for Type 6, their image id in
        /// addin, and orders get their production id. Each statement updates only rows with a
        /// matching UUID. Returns the AND of the results.
        /// </summary>
        public bool UpdateIndexByUUID(SqlConnection sqConnection)

        {
            var command = new SqlCommand("update sProduction set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID", sqConnection);
            bool res = command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sProduction set ShildResumeId= d.id from sShilds d where d.UniqueId = ShildResumeUUID", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sProduction set ShildPalletId= d.id from sShilds d where d.UniqueId = ShildPalletUUID", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sProduction set ShildBottomId= d.id from sShilds d where d.UniqueId = ShildBottomUUID", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sFields set ShildNum= d.id from sShilds d where d.UniqueId = ShildUUID", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sFields set addin= d.id from sImage d where d.UniqueId = ImageUUID and type =6", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            // Every order's production is set to 0 first, so an order whose produuid matches no
            // production ends at 0 rather than at an old id. An order that pointed to production 4
            // with produuid X moves to 9 if the new production with UniqueId X has id 9, and to 0
            // if no production has X.
            command = new SqlCommand("update sOrders set production =0 ", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            command = new SqlCommand("update sOrders set production= d.id from sProduction d where d.UniqueId = produuid", sqConnection);
            res &= command.ExecuteNonQuery() >= 0;

            return res;
        }

        /// <summary>
        /// Clears the four reference tables, in this order, on the caller's connection. Any
        /// exception passes to the caller.
        /// </summary>
        private static void DeleteReferenceData(SqlConnection sqConnection)
        {
            string[] deleteQueries = new string[]
            {
                "delete from sFields",
                "delete from sImage",
                "delete from sProduction",
                "delete from sShilds"
            };

            foreach (string deleteQuery in deleteQueries)
            {
                SqlCommand command = new SqlCommand(deleteQuery, sqConnection);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Relinks productions and fields the same way as UpdateIndexByUUID, but leaves orders to
        /// RebindOrdersByProdUUID. Returns true only if every statement returned a non-negative
        /// count.
        /// </summary>
        private static bool UpdateReferenceIndexesByUUID(SqlConnection sqConnection)
        {
            string[] queries = new string[]
            {
                "update sProduction set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID",
                "update sProduction set ShildResumeId = d.id from sShilds d where d.UniqueId = ShildResumeUUID",
                "update sProduction set ShildPalletId = d.id from sShilds d where d.UniqueId = ShildPalletUUID",
                "update sProduction set ShildBottomId = d.id from sShilds d where d.UniqueId = ShildBottomUUID",
                "update sFields set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID",
                "update sFields set Addin = d.id from sImage d where d.UniqueId = ImageUUID and Type = 6"
            };

            bool result = true;
            foreach (string query in queries)
            {
                SqlCommand command = new SqlCommand(query, sqConnection);
                result &= command.ExecuteNonQuery() >= 0;
            }

            return result;
        }

        /// <summary>
        /// Sets each order's Production to the id of the production whose UniqueId equals its
        /// ProdUUID. It then returns "OrderNum | OrderName" for every order whose ProdUUID matches
        /// no production. Unlike UpdateIndexByUUID, unmatched orders are not reset and keep their
        /// previous Production value.
        /// </summary>
        private static List<string> RebindOrdersByProdUUID(SqlConnection sqConnection)
        {
            SqlCommand clearCommand = new SqlCommand("update o\r\n" +
                                                     "set o.Production = d.id\r\n" +
                                                     "from sOrders o\r\n" +
                                                     "join sProduction d on d.UniqueId = o.ProdUUID\r\n" +
                                                     "where o.ProdUUID is not null", sqConnection);
            clearCommand.ExecuteNonQuery();

            // OrderNum is cast to nvarchar so it can be joined with the name. Orders with a null
            // ProdUUID are left out of both steps.
            SqlCommand missingOrdersCommand = new SqlCommand("select cast(o.OrderNum as nvarchar(50)) + N' | ' + o.OrderName\r\n" +
                                                             "from sOrders o\r\n" +
                                                             "where o.ProdUUID is not null\r\n" +
                                                             "and not exists (\r\n" +
                                                             "    select 1 from sProduction d where d.UniqueId = o.ProdUUID\r\n" +
                                                             ")", sqConnection);
            List<string> missingOrders = new List<string>();

            using SqlDataReader reader = missingOrdersCommand.ExecuteReader();
            while (reader.Read())
            {
                // The first column is read as a string, one entry per unmatched order, in the
                // order the reader returns them.
                missingOrders.Add((string)reader.GetValue(0));
            }

            return missingOrders;
        }

    }
}
