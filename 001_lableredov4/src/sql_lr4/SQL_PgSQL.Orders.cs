/*
 * Reads production orders from sOrders and line states from sLines into OrderClass and
 * LineInfoClass objects, and saves an order. The public ReadOrders and UpdateOrders open their own
 * connection and give up when it is not open within CONNECTION_TIMEOUT; the private ReadOrders and
 * ReadLineData use the connection they are given. Both readers match columns by upper-cased name,
 * so the order of columns does not matter and columns without a case are ignored. UpdateOrders
 * hands the write to OrderUpdate or OrderInsert and then, on request, links the order to its
 * product through the product UUID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Задания (sOrders) и линии (sLines)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Fills the orders and lines of mDBaseInfo. A line list that fails to read becomes an
        /// empty list; the result is true only when the orders were read.
        /// </summary>
        public bool ReadOrders(ref DataBaseClass mDBaseInfo, bool isOnlyOpened)
        {
            // Any exception, including a missing connection string, ends in the catch below and
            // returns false.
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "ReadOrders");
                        return false;
                    }
                    // Zero for both ids reads every order of every line; isOnlyOpened keeps only
                    // orders with isClosed = 0.
                    mDBaseInfo.orders = ReadOrders(sqConnection, 0, 0, isOnlyOpened);
                    // A failed line read is replaced by an empty list, so lines is never null
                    // after this call.
                    mDBaseInfo.lines = ReadLineData(sqConnection, 0) ?? new List<LineInfoClass>();
                    // The lines do not affect the result; only a failed order read gives false.
                    return mDBaseInfo.orders != null;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadOrders");
                return false;
            }
        }

        /// <summary>
        /// OrderId 0 reads every order. A positive LineId keeps the orders of that line and those
        /// of no line (LineId 0). Returns null when the query fails.
        /// </summary>
        private static List<OrderClass>? ReadOrders(NpgsqlConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened)
        {
            try
            {
                // Starts with "and" because in the queries it is used with it follows a WHERE
                // clause.
                string sIsOnlyOpened = isOnlyOpened ? " and isClosed = 0 " : "";
                string squery;
                if (LineId > 0)
                {
                    squery = OrderId > 0
                        ? string.Format("SELECT * FROM sOrders where  ID = @orderId and (LineId=0 or LineId=@lineId) {0} order by id", sIsOnlyOpened)
                        : string.Format("SELECT * FROM sOrders where  (LineId=0 or LineId=@lineId) {0} order by id", sIsOnlyOpened);
                }
                else
                {
                    // Without a line filter only the order id can start a WHERE clause, so the
                    // plain listing below uses its own "where isClosed = 0" instead of
                    // sIsOnlyOpened.
                    squery = OrderId > 0
                        ? string.Format("SELECT * FROM sOrders where  ID = @orderId  {0} order by id", sIsOnlyOpened)
                        : string.Format("SELECT * FROM sOrders   {0} order by id", isOnlyOpened ? "where isClosed = 0 " : "");
                }

                NpgsqlCommand cmd = new NpgsqlCommand(squery, sqConnection);
                cmd.Parameters.AddWithValue("@orderId", OrderId);
                cmd.Parameters.AddWithValue("@lineId", LineId);
                List<OrderClass> data = new List<OrderClass>();
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;
                    while (reader.Read())
                    {
                        // Each row starts as a new OrderClass(0), and its properties are filled
                        // column by column.
                        OrderClass pc = new OrderClass(0);
                        for (int i = 0; i < fCount; i++)
                        {
                            // The upper-cased database type name goes with the value to the
                            // GetValue helpers.
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            // The try is per field: a value that cannot be converted, such as a
                            // NULL in a column read with a plain (string) cast, is logged and
                            // leaves that property at its default while the rest of the row still
                            // loads.
                            try
                            {
                                switch (fName)
                                {
                                    case "ID": pc.ID = GetValueLong(value, typeName); break;
                                    case "UNIQUEID": pc.UniqueId = GetValueGuid(value, typeName); break;
                                    case "ORDERNUM": pc.OrderNum = GetValueInt(value, typeName); break;
                                    // Of the text columns only ORDERGTIN, besides the date, is
                                    // checked for NULL first; the others rely on the per-field
                                    // catch.
                                    case "ORDERGTIN": pc.OrderGTIN = value == DBNull.Value ? "" : (string)value; break;
                                    case "ISUSE": pc.isUse = GetValueInt(value, typeName); break;
                                    case "ORDERNAME": pc.OrderName = (string)value; break;
                                    case "PRODUCTION": pc.ProductionId = GetValueLong(value, typeName); break;
                                    case "PRODUUID": pc.ProdUUId = GetValueGuid(value, typeName); break;
                                    case "SHILDID": pc.ShildId = GetValueInt(value, typeName); break;
                                    case "SHILDRESUMEID": pc.ShildResumeId = GetValueInt(value, typeName); break;
                                    case "SHILDPALLETTID": pc.ShildPallettId = GetValueInt(value, typeName); break;
                                    case "WEIGTHTOTAL": pc.WeightTotal = GetValueInt(value, typeName); break;
                                    case "WEIGTHCURRENT": pc.WeightCurrent = GetValueInt(value, typeName); break;
                                    case "WEIGTHBOX": pc.WeightBox = GetValueInt(value, typeName); break;
                                    case "WEIGHTBOXMAX": pc.WeightBoxMax = GetValueInt(value, typeName); break;
                                    case "INWORK": pc.inWork = GetValueInt(value, typeName); break;
                                    case "ISPRINT": pc.isPrint = GetValueInt(value, typeName); break;
                                    case "ISCLOSED": pc.isClosed = GetValueInt(value, typeName); break;
                                    case "ISUSESCALE": pc.isUseScale = GetValueInt(value, typeName); break;
                                    case "ISUSEPRINTERLOCAL": pc.isUsePrinterLocal = GetValueInt(value, typeName); break;
                                    case "ISUSECAMERA": pc.isUseCamera = GetValueInt(value, typeName); break;
                                    case "ITEMSINBOX": pc.ItemsInBox = GetValueInt(value, typeName); break;
                                    case "ITEMSCOUNT": pc.ItemsCount = GetValueInt(value, typeName); break;
                                    case "BOXCOUNT": pc.BoxCount = GetValueInt(value, typeName); break;
                                    case "BOXTOTAL": pc.BoxTotal = GetValueInt(value, typeName); break;
                                    case "BOXINPALLETT": pc.BoxInPalett = GetValueInt(value, typeName); break;
                                    case "LINEID": pc.LineID = GetValueInt(value, typeName); break;
                                    case "LISTLINES": pc.ListLines = (string)value; break;
                                    // A NULL date fails the cast, so both date properties keep
                                    // their defaults.
                                    case "ORDERDATE":
                                        pc.OrderDateDT = (DateTime)value;
                                        // The short date string follows the current culture.
                                        pc.OrderDate = pc.OrderDateDT.ToShortDateString();
                                        break;
                                    case "ISUSEORDERDATE": pc.isUseOrderDate = GetValueInt(value, typeName); break;
                                    case "CUSTOMER": pc.Customer = (string)value; break;
                                    case "SERIAL": pc.Serial = (string)value; break;
                                    case "FIELD1": pc.OrderField1 = (string)value; break;
                                    case "FIELD2": pc.OrderField2 = (string)value; break;
                                    case "FIELD3": pc.OrderField3 = (string)value; break;
                                    case "FIELD4": pc.OrderField4 = (string)value; break;
                                    case "FIELD5": pc.OrderField5 = (string)value; break;
                                    case "FIELD6": pc.OrderField6 = (string)value; break;
                                    case "FIELD7": pc.OrderField7 = (string)value; break;
                                    case "FIELD8": pc.OrderField8 = (string)value; break;
                                    case "FIELD9": pc.OrderField9 = (string)value; break;
                                    case "FIELD10": pc.OrderField10 = (string)value; break;
                                    case "BATCH": pc.Batch = (string)value; break;
                                    case "CUSTOMEAN13": pc.CustomEAN13 = (string)value; break;
                                    case "CUSTOMEAN128": pc.CustomEAN128 = (string)value; break;
                                    case "CUSTOMITF14": pc.CustomITF14 = (string)value; break;
                                    case "WEIGHTPALLETT": pc.WeightPallett = GetValueInt(value, typeName); break;
                                    case "ITEMSPALLETTCOUNT": pc.ItemsPalettCount = GetValueInt(value, typeName); break;
                                    case "PALLETTCOUNT": pc.PalettCount = GetValueInt(value, typeName); break;
                                    case "BOXPALLETTCOUNT": pc.BoxPallettCount = GetValueInt(value, typeName); break;
                                    case "STORLIFE": pc.StorLife = GetValueInt(value, typeName); break;
                                }
                            }
                            catch (Exception e)
                            {
                                Common.Logging.LogSqlCatch(e, "ReadOrders, field = " + fName);
                            }
                        }
                        // The row is added even when some of its fields failed to convert.
                        data.Add(pc);
                    }
                }
                return data;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadOrders");
                // null marks a failed query; an empty list means no order matched.
                return null;
            }
        }

        /// <summary>
        /// Updates the order when its ID is above zero, otherwise inserts it. With isUpdateUuids the
        /// order is then pointed at the product whose UniqueId equals its ProdUUID. Returns the
        /// order id, or -1 on a connection failure or error.
        /// </summary>
        public long UpdateOrders(OrderClass mOrder, bool isUpdateUuids)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "UpdateOrders");
                        return -1;
                    }

                    long orderId;
                    // An ID above zero means the order is already stored and is updated; otherwise
                    // it is inserted.
                    if (mOrder.ID > 0)
                    {
                        // OrderUpdate gives 1 on success, the order keeps its id.
                        orderId = OrderUpdate(mParent, mOrder, sqConnection, isUpdateUuids) > 0 ? mOrder.ID : -1;
                    }
                    else
                    {
                        // The result of OrderInsert is taken as the order id; only a value above
                        // zero goes on to the UUID step below.
                        orderId = OrderInsert(mParent, mOrder, sqConnection, isUpdateUuids);
                    }

                    if (orderId > 0 && isUpdateUuids)
                    {
                        // An order whose ProdUUID matches no product ends with Production = 0.
                        var cmd = new NpgsqlCommand("update sOrders set Production = 0 where id = @orderId and ProdUUID is not null", sqConnection);
                        // The order id is passed as a parameter, not written into the text.
                        cmd.Parameters.AddWithValue("@orderId", orderId);
                        cmd.ExecuteNonQuery();

                        // PostgreSQL's UPDATE ... FROM joins sProduction, so Production takes the
                        // id of the product whose UniqueId equals the order's ProdUUID.
                        cmd = new NpgsqlCommand(@"update sOrders o
set Production = d.id
from sProduction d
where d.UniqueId = o.ProdUUID
  and o.id = @orderId
  and o.ProdUUID is not null", sqConnection);
                        cmd.Parameters.AddWithValue("@orderId", orderId);
                        cmd.ExecuteNonQuery();
                    }
                    // The id is returned whether or not the product link was found.
                    return orderId;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: UpdateOrders");
                return -1;
            }
        }

        /// <summary>
        /// lineID 0 reads every line, otherwise only rows with that LineID. Returns null when the
        /// read fails, an empty list when no row matches.
        /// </summary>
        public static List<LineInfoClass>? ReadLineData(NpgsqlConnection sqConnection, int lineID)
        {
            // The list is made before the try, but a failure still returns null, not the rows read
            // so far.
            List<LineInfoClass> data = new List<LineInfoClass>();
            try
            {
                // The parameter is added in both cases, but only the filtered query refers to it.
                NpgsqlCommand cmd = new NpgsqlCommand(lineID != 0 ? "select * from sLines where LineID = @lineId order by id" : "select * from sLines order by id", sqConnection);
                cmd.Parameters.AddWithValue("@lineId", lineID);
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    int fCount = reader.FieldCount;
                    while (reader.Read())
                    {
                        // Each line object is built with the requested lineID, which the LINEID
                        // column then replaces when present.
                        LineInfoClass pc = new LineInfoClass(lineID);
                        for (int i = 0; i < fCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            // There is no per-field try here, so one value that cannot be
                            // converted ends the whole read and the method returns null, unlike
                            // ReadOrders.
                            switch (fName)
                            {
                                case "ID": pc.ID = GetValueLong(value, typeName); break;
                                case "LINEID": pc.LineId = GetValueInt(value, typeName); break;
                                case "INWORK": pc.inWork = GetValueInt(value, typeName); break;
                                // NULL text columns become "" instead of failing the cast.
                                case "LINESTATUS": pc.LineStatus = value == DBNull.Value ? "" : (string)value; break;
                                case "CURRENTORDERID": pc.CurrentOrderId = GetValueLong(value, typeName); break;
                                case "CURRENTBOXID": pc.CurrentBoxId = GetValueLong(value, typeName); break;
                                case "CURRENTPALLETTID":
                                // Both column spellings fill CurrentPallettId, so tables using
                                // either name load the same.
                                case "CURRENTPALLETTIDID": pc.CurrentPallettId = GetValueLong(value, typeName); break;
                                case "CURRENTBOXCNT": pc.CurrentBoxCnt = GetValueInt(value, typeName); break;
                                case "CURRENTPALLETTCNT": pc.CurrentPallettCnt = GetValueInt(value, typeName); break;
                                case "CURRENTSTAFFID": pc.CurrentStaffId = GetValueLong(value, typeName); break;
                                case "CURRENTWEIGHT": pc.CurrentWeight = GetValueInt(value, typeName); break;
                                case "CURRENTITEMSCNT": pc.CurrentItemsCnt = GetValueInt(value, typeName); break;
                                case "LINEINFO": pc.LineInfo = value == DBNull.Value ? "" : (string)value; break;
                                case "IP_ADDRESS": pc.IP_Address = value == DBNull.Value ? "" : (string)value; break;
                                case "TYPEDB": pc.TypeDB = value == DBNull.Value ? "" : (string)value; break;
                                case "DBASE": pc.DBase = value == DBNull.Value ? "" : (string)value; break;
                                case "LOGIN": pc.Login = value == DBNull.Value ? "" : (string)value; break;
                                case "PWD": pc.Pwd = value == DBNull.Value ? "" : (string)value; break;
                            }
                        }
                        // Each row is added once all its columns are read.
                        data.Add(pc);
                    }
                }
                return data;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadLineData");
            }
            return null;
        }
    }
}
