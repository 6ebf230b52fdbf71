/*
 * Reads, writes and deletes production data in an MSSQL database: font records in sGFonts, and
 * per-order rows in DMatrix, sReject, sBoxes and sPallett. Each public entry method opens its own
 * connection and waits up to CONNECTION_TIMEOUT for it. If the connection does not open, or an
 * exception occurs, the method logs through Common.Logging.LogSqlCatch and returns a sentinel such
 * as -1 or null. The per-table Get and Delete helpers work on a connection the caller has already
 * opened. They accept an order key that is either a Guid or an int. DeleteFullResults and
 * GetFullResults run those four helpers in sequence on one connection. WriteResultProcess builds a
 * single multi-row DMatrix insert and hands it to SQL_ExecTransaction.
 */
using Avalonia.Controls.Shapes;
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Returns -1 when the connection fails or any exception is caught. If an existing row
        /// matches on file name, TSC name or Godex name, it returns that positive count and inserts
        /// nothing. It returns 0 when exactly one row is inserted and -2 for any other affected
        /// count. The file name is lower-cased and both printer names are upper-cased, in the
        /// duplicate check and in the insert alike, so stored values and lookups use the same case.
        /// </summary>
        public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    //Пытаемся деть таймаут, чтобы не возвышал много где в случае чего!
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    // Task.Wait with an int argument gives up after that many milliseconds without
                    // cancelling the open. This state check is what turns a slow or failed open
                    // into the -1 result instead of running commands on a closed connection.
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                        {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "InsertFont");
                        return -1;
                    }
                    // LIKE is used without added wildcards, so a plain name behaves as an equality
                    // test. A name that contains % or _ is matched as a pattern instead. A row
                    // counts if any one of the three names matches.
                    string check = "select count(id) from sGFonts where fileName like @fileName or TSC_Name like @tscName or Godex_Name like @godexName ";
                    SqlCommand checkCommand = new SqlCommand(check, sqConnection);
                    checkCommand.Parameters.AddWithValue("@fileName", FontFile.ToLower());
                    checkCommand.Parameters.AddWithValue("@tscName", FontTscName.ToUpper());
                    checkCommand.Parameters.AddWithValue("@godexName", FontGodexName.ToUpper());
                    using (SqlDataReader reader0 = checkCommand.ExecuteReader())
                    {
                        // COUNT always yields exactly one row, and SQL Server types it as int, so
                        // the direct (int) cast of the boxed value holds. For example, if the file
                        // name matches one row and the TSC name matches another, the result is 2
                        // and the method returns 2.
                        if (reader0.HasRows) if (reader0.Read())
                            {
                                int iCountResult = (int)reader0.GetValue(0);
                                if (iCountResult > 0) return iCountResult;
                            }
                    }
                    // Only the isUser flag is written into the SQL text, as a literal 1 or 0. The
                    // names and the font bytes go in as parameters.
                    SqlCommand myCommand = new SqlCommand(String.Format("INSERT INTO sGFonts(fileName, TSC_Name, Godex_Name,isUser,fontData ) values(@fileName,@tscName,@godexName,{0}, @Myfontdata)",
                    isUser ? 1 : 0), sqConnection);
                    myCommand.Parameters.AddWithValue("@fileName", FontFile.ToLower());
                    myCommand.Parameters.AddWithValue("@tscName", FontTscName.ToUpper());
                    myCommand.Parameters.AddWithValue("@godexName", FontGodexName.ToUpper());
                    // The Image parameter is sized from data.Length. A null data array therefore
                    // throws here, and the outer catch turns that into -1.
                    myCommand.Parameters.Add("@Myfontdata", SqlDbType.Image, data.Length);
                    myCommand.Parameters["@Myfontdata"].Value = data;
                    // ExecuteNonQuery reports the affected row count. A single-row insert that
                    // succeeds gives 1, which maps to 0.
                    return myCommand.ExecuteNonQuery() == 1 ? 0 : -2;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "InsertFont");
                return -1;
            }

        }
        /// <summary>
        /// Deletes every sGFonts row whose TSC_Name matches the upper-cased argument. It returns
        /// the number of rows removed, which is 0 when nothing matched, or -1 on a connection
        /// failure or exception.
        /// </summary>
        public int DeleteFont(string TSCFontFile)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return -1;
                    }
                    SqlCommand myCommand = new SqlCommand("delete from sGFonts where  TSC_Name like @tscName", sqConnection);
                    myCommand.Parameters.AddWithValue("@tscName", TSCFontFile.ToUpper());
                    return myCommand.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteFont");
                return -1;
            }
        }
        /// <summary>
        /// Fetches four counts for an order in one round trip and returns null on failure. UNION
        /// would drop duplicate rows, but the leading tag column 1 to 4 makes every row distinct.
        /// All four counts therefore arrive, even when several are equal.
        /// </summary>
        public ResultCounter_Class GetResultCounters(Guid orderId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return null;
                    }
                    SqlCommand SqCommand = new SqlCommand($@"select 1,count(id)  from DMatrix where OrderUUId =@ouid union
                                 select 2,count(id)  from sReject where OrderUUId =@ouid union
                                 select 3,count(id) from sBoxes where OrderUUId = @ouid union
                                 select 4,count(id)  from sPallett where OrderUUId = @ouid ", sqConnection);
                    // Here the Guid key is sent as a parameter and matched against the OrderUUId
                    // column of each table.
                    SqCommand.Parameters.AddWithValue("@ouid", orderId);
                    using (SqlDataReader Reader = SqCommand.ExecuteReader())
                    {
                        ResultCounter_Class ResultClass = new ResultCounter_Class();
                        while (Reader.Read())
                        {

                            // Both columns go through GetValueInt together with their upper-cased
                            // SQL type name, so the tag and the count are converted the same way
                            // whatever integer type the server reports.
                            int cName = GetValueInt(Reader.GetValue(0), Reader.GetDataTypeName(0).ToUpper());
                            int cv = GetValueInt(Reader.GetValue(1), Reader.GetDataTypeName(1).ToUpper());

                            // The tag decides which counter receives the value. For example, the
                            // row (3, 12) sets Boxes to 12. A tag outside 1 to 4 is ignored, and a
                            // counter with no row keeps whatever value ResultCounter_Class starts
                            // with.
                            switch (cName)
                            {
                                case 1: ResultClass.Result = cv; break; //Results
                                case 2: ResultClass.Reject = cv; break; //Rejects
                                case 3: ResultClass.Boxes = cv; break;  //Boxes
                                case 4: ResultClass.Palletts = cv; break; //Palletts
                            }
                        }
                        return ResultClass;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "GetResultCounters");
                return null;
            }
        }
        /// <summary>
        /// Works like the Guid overload, but matches the OrderId column. The integer is written
        /// straight into the SQL text rather than passed as a parameter.
        /// </summary>
        public ResultCounter_Class GetResultCounters(int orderId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    //Пытаемся деть таймаут, чтобы не возвышал много где в случае чего!
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return null;
                    }
                    SqlCommand SqCommand = new SqlCommand($@"select 1,count(id)  from DMatrix where OrderId ={orderId} union
                                 select 2,count(id)  from sReject where OrderId ={orderId} union
                                 select 3,count(id) from sBoxes where OrderId = {orderId} union
                                 select 4,count(id)  from sPallett where OrderId = {orderId} ", sqConnection);

                    using (SqlDataReader Reader = SqCommand.ExecuteReader())
                    {
                        ResultCounter_Class ResultClass = new ResultCounter_Class();
                        while (Reader.Read())
                        {

                            int cName = GetValueInt(Reader.GetValue(0), Reader.GetDataTypeName(0).ToUpper());
                            int cv = GetValueInt(Reader.GetValue(1), Reader.GetDataTypeName(1).ToUpper());

                            switch (cName)
                            {
                                case 1: ResultClass.Result = cv; break; //Results
                                case 2: ResultClass.Reject = cv; break; //Rejects
                                case 3: ResultClass.Boxes = cv; break;  //Boxes
                                case 4: ResultClass.Palletts = cv; break; //Palletts
                            }
                        }
                        return ResultClass;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "GetResultCounters");
                return null;
            }
        }

        /// <summary>
        /// Deletes all result rows for an order: DMatrix, then sReject, sBoxes and sPallett, all on
        /// one connection. The key must be a Guid or an int, otherwise the first helper returns -1.
        /// </summary>
        public int DeleteFullResults(object OrderId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFullResults");
                        return -1;
                    }
                    // The four deletes are separate statements with no enclosing transaction. If a
                    // later step returns -1, rows removed by earlier steps stay removed. On
                    // success the counts add up, for example 100 + 3 + 10 + 1 = 114.
                    int iresult = 0;
                    int idm = DeleteFullDMatrix(sqConnection, OrderId);
                    if (idm < 0) return -1;
                    else iresult += idm;
                    int irj = DeleteFullsRejects(sqConnection, OrderId);
                    if (irj < 0) return -1;
                    else iresult += irj;
                    int ibox = DeleteFullsBoxes(sqConnection, OrderId);
                    if (ibox < 0) return -1;
                    else iresult += ibox;
                    int ipall = DeleteFullsPallett(sqConnection, OrderId);
                    if (ipall < 0) return -1;
                    else iresult += ipall;
                    return iresult;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullResults");
                return -1;
            }
        }
        /// <summary>
        /// Loads all four result lists for an order on one connection. A helper that returns null,
        /// because of an unsupported key type or a query error, is replaced by an empty list. A key
        /// such as a string therefore yields an object holding four empty lists, not null. Only a
        /// connection failure or an exception at this level returns null.
        /// </summary>
        public FullResults_Class GetFullResults(object OrderId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "GetFullResults");
                        return null;
                    }
                    FullResults_Class FClass = new FullResults_Class()
                    {
                        listResults = GetFullDMatrix(sqConnection, OrderId) ?? new List<Results>(),
                        listRejects = GetFullsRejects(sqConnection, OrderId) ?? new List<Rejecting>(),
                        listBoxes = GetFullsBoxes(sqConnection, OrderId) ?? new List<ResultBox>(),
                        listPallett = GetFullsPallett(sqConnection, OrderId) ?? new List<ResultPallett>()
                    };

                    return FClass;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullResults");
                return null;
            }
        }

        /// <summary>
        /// Uses the caller's open connection and does not close it. It returns the number of
        /// DMatrix rows removed, or -1 when the key type is unsupported or the command throws. It
        /// deletes rows whatever their isdeleted flag, whereas GetFullDMatrix reads only rows with
        /// isdeleted = 0.
        /// </summary>
        public int DeleteFullDMatrix(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return -1;
            try
            {
                // The key type picks both the column and how the value travels. A Guid is matched
                // on OrderUUID through @ouuid, and an int is matched on OrderID as a literal in
                // the text.
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"delete DMatrix where OrderUUID = @ouuid" : $@"delete DMatrix where OrderID =  {((int)valueId)}", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                return SqCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullDMatrix");
                return -1;
            }
        }

       /// <summary>
       /// Returns the order's DMatrix rows that are not flagged deleted, or null for an unsupported
       /// key or a query error. It uses select * and maps each column by its upper-cased name.
       /// Column order therefore does not matter: unknown columns are skipped, and columns that are
       /// absent leave the Results defaults.
       /// </summary>
       public List<Results> GetFullDMatrix(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return null;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ?  $@"select * from DMatrix where OrderUUID = @ouuid and isdeleted =0"  :  $@"select * from DMatrix where OrderID =  {((int)valueId)}  and isdeleted =0",sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                using (SqlDataReader Reader = SqCommand.ExecuteReader())
                {
                    List<Results> FullDMatrix = new List<Results>();
                    // FieldCount is read once, since every row of one reader has the same columns.
                    int iCountFields = Reader.FieldCount;
                    while (Reader.Read())
                    {
                        Results Result = new Results();
                        for (int i = 0; i < iCountFields; i++)
                            {
                            // The upper-cased SQL type name is what GetValueInt and GetValueGuid
                            // receive to decide how to convert the raw value.
                            string sType = Reader.GetDataTypeName(i).ToUpper();
                            object cv = Reader.GetValue(i);
                            string cName = Reader.GetName(i).ToUpper();
                            // Each field has its own try. A failing cast, such as a NULL DATEWORK
                            // arriving as DBNull and cast to string, is logged with the column
                            // name and leaves only that property at its default. The row is still
                            // added.
                            try
                            {
                                switch (cName)
                                {
                                    case "ID": Result.ID = GetValueInt(cv, sType); break;
                                    case "LINEID": Result.LineId = GetValueInt(cv, sType); break;
                                    case "PROD": Result.ProdId = GetValueInt(cv, sType); break;
                                    case "CRIPTO": Result.CriptoId = GetValueInt(cv, sType); break;
                                    case "BOX": Result.BoxID = GetValueInt(cv, sType); break;
                                    case "BOXNUM": Result.BoxNum = GetValueInt(cv, sType); break;
                                    case "PALLETT": Result.PallettID = GetValueInt(cv, sType); break;
                                    case "PALLETTNUM": Result.PallettNum = GetValueInt(cv, sType); break;
                                    // Text and date columns are cast directly, not converted
                                    // through a helper. A NULL or a different type in these
                                    // columns therefore lands in the per-field catch.
                                    case "DATEWORK": Result.DateWork = (string)cv; break;
                                    case "CODE": Result.CameraData = (string)cv; break;
                                    case "WEIGHT": Result.Weight = GetValueInt(cv, sType); break;
                                    case "ISREAD": Result.isRead = GetValueInt(cv, sType); break;
                                    case "ISCLOSED": Result.isClosed = GetValueInt(cv, sType); break;
                                    case "ISERROR": Result.isError = GetValueInt(cv, sType); break;
                                    case "ISDELETED": Result.isDeleted = GetValueInt(cv, sType); break;
                                    case "ORDERID": Result.OrderId = GetValueInt(cv, sType); break;
                                    case "CODEDATE": Result.createDate = (DateTime)cv; break;
                                    // ORDERUUID goes through GetValueGuid with its type name,
                                    // matching how the integer columns use GetValueInt.
                                    case "ORDERUUID": Result.OrderUUID = GetValueGuid(cv, sType); break;
                                    case "REALWEIGHT": Result.RealWeight = GetValueInt(cv, sType); break;
                                    case "ISPRINTED": Result.isPrinted = GetValueInt(cv, sType); break;
                                    case "ISUPLOAD": Result.isUpload = GetValueInt(cv, sType); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullDMatrix, Field = " + cName);
                            }
                        }
                        // The row is added after all columns are processed, even if some fields
                        // failed.
                        FullDMatrix.Add(Result);
                    }
                    return FullDMatrix;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullDMatrix");
                return null;
            }
        }

        /// <summary>
        /// Removes every sReject row for the order, returning the affected count or -1. The key
        /// rules are the same as for DeleteFullDMatrix.
        /// </summary>
        public int DeleteFullsRejects(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return -1;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"Delete sReject where OrderUUID = @ouuid" : $@"Delete sReject where OrderID =  {((int)valueId)}", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                return SqCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "PgSQL: DeleteFullsRejects");
                return -1;
            }
        }
        /// <summary>
        /// Unlike the DMatrix and box/pallet readers, this query has no status filter, so every
        /// reject for the order is returned. The result is null for an unsupported key or a query
        /// error.
        /// </summary>
        public List<Rejecting> GetFullsRejects(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return null;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"select * from sReject where OrderUUID = @ouuid" : $@"select * from sReject where OrderID =  {((int)valueId)}", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                using (SqlDataReader Reader = SqCommand.ExecuteReader())
                {
                    List<Rejecting> FullDMatrix = new List<Rejecting>();
                    int iCountFields = Reader.FieldCount;
                    while (Reader.Read())
                    {
                        Rejecting Result = new Rejecting();
                        for (int i = 0; i < iCountFields; i++)
                        {
                            string sType = Reader.GetDataTypeName(i).ToUpper();
                            object cv = Reader.GetValue(i);
                            string cName = Reader.GetName(i).ToUpper();
                            try
                            {
                                switch (cName)
                                {
                                    case "ID": Result.ID = GetValueInt(cv, sType); break;
                                    case "LINEID": Result.LineId = GetValueInt(cv, sType); break;
                                    // The PRODUCTIONID column feeds ProdId here, while the other
                                    // tables use PROD or PRODID. The case labels must match each
                                    // table's actual column names.
                                    case "PRODUCTIONID": Result.ProdId = GetValueInt(cv, sType); break;
                                    case "ORDERID": Result.OrderId = GetValueInt(cv, sType); break;
                                    // DATEWORK is read as text into WorkDate, and REJECTDATE is
                                    // read as a DateTime into CurrDate. Both are direct casts
                                    // caught per field.
                                    case "DATEWORK": Result.WorkDate = (string)cv; break;
                                    case "REJECTCODE": Result.ErrorCode = GetValueInt(cv, sType); break;
                                    case "ISREAD": Result.isRead = GetValueInt(cv, sType); break;
                                    case "ISCLOSED": Result.isClosed = GetValueInt(cv, sType); break;
                                    case "ISPRINTED": Result.isPrinted = GetValueInt(cv, sType); break;
                                    case "WEIGHT": Result.outWeigth = GetValueInt(cv, sType); break;
                                    case "CODE": Result.Code = (string)cv; break;
                                    case "REJECTDATE": Result.CurrDate = (DateTime)cv; break;

                                    case "ISUPLOAD": Result.isUpload = GetValueInt(cv, sType); break;
                                    case "ORDERUUID": Result.OrderUUID = GetValueGuid(cv, sType); break;

                                }
                            }
                            catch (Exception ex)
                            {
                                // The log tag includes the failing column so a single bad field
                                // can be traced without losing the row.
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects, Field = " + cName);
                            }
                        }
                        FullDMatrix.Add(Result);
                    }
                    return FullDMatrix;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects");
                return null;
            }
        }
        /// <summary>
        /// Deletes every box row for the order, including rows with isused = 0. GetFullsBoxes, by
        /// contrast, returns only rows with isused = 1. It returns the affected count or -1.
        /// </summary>
        public int DeleteFullsBoxes(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return -1;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"Delete sBoxes where OrderUUID = @ouuid" : $@"Delete sBoxes where OrderID =  {((int)valueId)}", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                return SqCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsRejects");
                return -1;
            }
        }
        /// <summary>
        /// Returns only boxes with isused = 1 for the order, mapped by column name. The result is
        /// null for an unsupported key or a query error.
        /// </summary>
        public List<ResultBox> GetFullsBoxes(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return null;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"select * from sBoxes where OrderUUID = @ouuid and isused =1" : $@"select * from sBoxes where OrderID =  {((int)valueId)}  and isused =1", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                using (SqlDataReader Reader = SqCommand.ExecuteReader())
                {
                    List<ResultBox> FullDMatrix = new List<ResultBox>();
                    int iCountFields = Reader.FieldCount;
                    while (Reader.Read())
                    {
                        ResultBox Result = new ResultBox();
                        for (int i = 0; i < iCountFields; i++)
                        {
                            string sType = Reader.GetDataTypeName(i).ToUpper();
                            object cv = Reader.GetValue(i);
                            string cName = Reader.GetName(i).ToUpper();
                            try
                            {
                                switch (cName)
                                {
                                    case "ID": Result.ID = GetValueInt(cv, sType); break;
                                    case "ORDERID": Result.OrderId = GetValueInt(cv, sType); break;
                                    case "LINEID": Result.LineId = GetValueInt(cv, sType); break;
                                    case "PRODID": Result.ProdId = GetValueInt(cv, sType); break;
                                    case "BOXNUM": Result.BoxNum = GetValueInt(cv, sType); break;
                                    // The box weight comes from the column named WEIGTHBOX, and
                                    // QUANTITY fills itemsCount. A label that differs from the
                                    // real column name is simply never matched.
                                    case "WEIGTHBOX": Result.Weigth = GetValueInt(cv, sType); break;
                                    case "QUANTITY": Result.itemsCount = GetValueInt(cv, sType); break;
                                    case "PALLETTID": Result.PallettId = GetValueInt(cv, sType); break;
                                    case "PALLETTNUM": Result.PallettNum = GetValueInt(cv, sType); break;
                                    case "ISCLOSED": Result.isClosed = GetValueInt(cv, sType); break;
                                    case "ISPRINTED": Result.isPrinted = GetValueInt(cv, sType); break;
                                    case "ISUSED": Result.isUsed = GetValueInt(cv, sType); break;
                                    // BOXDATE and CREATEDATE are cast straight to DateTime. A NULL
                                    // in either is logged by the per-field catch and leaves the
                                    // default DateTime.
                                    case "BOXDATE": Result.DateWork = (DateTime)cv; break;
                                    case "CREATEDATE": Result.rDate = (DateTime)cv; break;
                                    case "ISUPLOAD": Result.isUpload = GetValueInt(cv, sType); break;
                                    case "ORDERUUID": Result.OrderUUID = GetValueGuid(cv, sType); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsBoxes, Field = " + cName);
                            }
                        }
                        FullDMatrix.Add(Result);
                    }
                    return FullDMatrix;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsBoxes");
                return null;
            }
        }


        /// <summary>
        /// Deletes every pallet row for the order whatever its isused value, returning the affected
        /// count or -1. The key rules are the same as for the other delete helpers.
        /// </summary>
        public int DeleteFullsPallett(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return -1;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"Delete sPallett where OrderUUID = @ouuid" : $@"Delete sPallett where OrderID =  {((int)valueId)}", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                return SqCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullsPallett");
                return -1;
            }
        }
        /// <summary>
        /// Returns only pallets with isused = 1 for the order. It is null for an unsupported key or
        /// a query error, and GetFullResults swaps that null for an empty list.
        /// </summary>
        public List<ResultPallett> GetFullsPallett(SqlConnection sqConnection, object valueId)
        {
            if (!(valueId is Guid) && !(valueId is int)) return null;
            try
            {
                SqlCommand SqCommand = new SqlCommand((valueId is Guid) ? $@"select * from sPallett where OrderUUID = @ouuid and isused =1" : $@"select * from sPallett where OrderID =  {((int)valueId)}  and isused =1", sqConnection);
                if (valueId is Guid) SqCommand.Parameters.AddWithValue("@ouuid", ((Guid)valueId));
                using (SqlDataReader Reader = SqCommand.ExecuteReader())
                {
                    List<ResultPallett> FullDMatrix = new List<ResultPallett>();
                    int iCountFields = Reader.FieldCount;
                    while (Reader.Read())
                    {
                        ResultPallett Result = new ResultPallett();
                        for (int i = 0; i < iCountFields; i++)
                        {
                            string sType = Reader.GetDataTypeName(i).ToUpper();
                            object cv = Reader.GetValue(i);
                            string cName = Reader.GetName(i).ToUpper();
                            try
                            {
                                switch (cName)
                                {
                                    case "ID": Result.ID = GetValueInt(cv, sType); break;
                                    case "LINEID": Result.LineId = GetValueInt(cv, sType); break;

                                    case "ORDERID":Result.OrderId = GetValueInt(cv, sType); break;
                                    case "PRODID": Result.ProdId = GetValueInt(cv, sType); break;
                                    case "PALLETTNUM": Result.PallettNum = GetValueInt(cv, sType); break;
                                    case "WEIGHT": Result.Weigth = GetValueInt(cv, sType); break;
                                    // ITEMSCOUNT and BOXCOUNT hold the pallet's item and box
                                    // totals. WEIGHT fills Weigth.
                                    case "ITEMSCOUNT": Result.ItemsCount = GetValueInt(cv, sType); break;
                                    case "BOXCOUNT": Result.BoxCount = GetValueInt(cv, sType); break;
                                    case "ISCLOSED": Result.isClosed = GetValueInt(cv, sType); break;
                                    case "ISPRINTED": Result.isPrinted = GetValueInt(cv, sType); break;
                                    case "ISUSED": Result.isUsed = GetValueInt(cv, sType); break;
                                    case "PALLETTDATE": Result.DateWork = (DateTime)cv; break;
                                    case "CREATEDATE": Result.rDate = (DateTime)cv; break;

                                    case "ISUPLOAD": Result.isUpload = GetValueInt(cv, sType); break;
                                    case "ORDERUUID": Result.OrderUUID = GetValueGuid(cv, sType); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsPallett, Field = " + cName);
                            }
                        }
                        FullDMatrix.Add(Result);
                    }
                    return FullDMatrix;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullsPallett");
                return null;
            }
        }
    
           /// <summary>
           /// Inserts a batch of results into DMatrix in one statement. It returns -7 for a null or
           /// empty list, -1 if the connection is not open after the wait, and -2 if opening
           /// throws. It returns -4 when SQL_ExecTransaction reports failure, -3 when building or
           /// running the insert throws, and 1 on success.
           /// </summary>
           public int WriteResultProcess(Settings mParam, List<Results> results)
        {
            // The post-increment hands each call its own task number for the log lines. It runs
            // before the empty-list check, so rejected calls also use up a number.
            int iTask =  countprocess_glob++;
            int iResult = 0;
            int iError = 0;
            if ((results == null) || (results.Count == 0)) return -7;
            using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                try
                {
                    //Пытаемся деть таймаут, чтобы не возвышал много где в случае чего!
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "WriteResultProcess");
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    Common.Logging.LogSqlCatch(ex, "WriteResultProcess Connect Error");
                    return -2;
                }
                try
                {
                    // iError is set to 1 before the query is built and appears in the failure log
                    // entries.
                    iError = 1;
                    String sqlQuery = "";
                    // cntQury numbers the parameters per row, so row 0 uses @dateWork0, @dmCode0
                    // and @rsoruuid0, row 1 uses @dateWork1, and so on. These names must stay
                    // unique within the single statement.
                    int cntQury = 0;
                    List<Sql_Pars> ListPars = new List<Sql_Pars>();
                    foreach (var rs in results)
                    {
                        // Numeric fields are written into the text, while code, order UUID and
                        // work date go in as parameters. Box, Pallett, isClosed and isDeleted are
                        // written as 0 and isRead as 1, and DateProduction receives GlobalIndex.
                        // The Weight column takes RealWeight when it is nonzero, otherwise Weight.
                        // For example, RealWeight 480 with Weight 500 stores 480, while RealWeight
                        // 0 with Weight 500 stores 500. The RealWeight column always receives
                        // Weight.
                        sqlQuery += $@"({rs.LineId},{rs.ProdId},{rs.OrderId},{0},@dateWork{cntQury},{rs.GlobalIndex},@dmCode{cntQury},1,0,0, {(rs.RealWeight != 0 ? rs.RealWeight : rs.Weight)}, {0}, {rs.BoxNum}, {rs.PallettNum}, {rs.CriptoId}, {rs.isPrinted}, {rs.Weight}, @rsoruuid{cntQury}),";
                        ListPars.Add(new Sql_Pars($"@dmCode{cntQury}", rs.CameraData));
                        ListPars.Add(new Sql_Pars($"@rsoruuid{cntQury}", rs.OrderUUID));
                        // A null DateWork is sent as an empty string.
                        ListPars.Add(new Sql_Pars($"@dateWork{cntQury}", rs.DateWork ?? ""));
                        cntQury++;
                    }
                    // Each tuple ends with a comma, so the last one is trimmed. Two results
                    // produce "(...),(...)".
                    sqlQuery = sqlQuery.TrimEnd(',');
                   


                    // The column list must keep the same order as the values in each tuple above.
                    // Reordering either one alone would put values into the wrong columns.
                    String sqlq = $@"insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , 
                    isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted, RealWeight, OrderUUID ) values {sqlQuery}";

                    // The whole batch runs as one statement at ReadUncommitted through
                    // SQL_ExecTransaction, with the collected parameters. A false result is logged
                    // with the task number and ends the call with -4.
                    if (!SQL_ExecTransaction(sqConnection, ListPars, sqlq,IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                    {
                        Common.Logging.LogSqlCatch("SQL_ExecMultiQueryTransaction error", $"Error WriteResultProcess_3 = {iError}, Cnt = {iTask}");
                        return -4;
                    }
                    iResult = 1;
                }
                catch (Exception ex)
                {
                    Common.Logging.LogSqlCatch(ex, $"Error WriteResultProcess_2 = {iError}, Cnt = {iTask}");
                    return -3;
                }
            }
            // Only a run that got past the transaction reaches this line with iResult set to 1.
            return iResult;
        }
    }
}
