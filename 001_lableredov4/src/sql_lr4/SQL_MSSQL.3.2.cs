using Avalonia.Threading;
using Common;
using lable_redo_v4;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.SqlClient;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Writes every known column of one sOrders row, one UPDATE per column, then stamps
        /// CreateDate. Returns 1 on success, or -1 after logging and showing the error.
        /// </summary>
        private static int OrderUpdate(lable_redo_v4.Views.MainWindow mParent, OrderClass pc, SqlConnection sqConnection, bool isUpdateUUID) {
            long id = pc.ID;
            bool contUUID = false;
            bool contGuidUid = false;
            // sqlcomT puts the value straight into the text ({2}) and is used for the numeric and
            // flag fields. sqlcomS sends the value as @val and is used for every text field.
            string sqlcomT = "update sOrders set {0} = {2} where id = {1}";
            string sqlcomS = "update sOrders set {0} = @val where id = {1}";
            // Style 120 reads the literal as yyyy-mm-dd. Month and day are zero-padded by
            // {3:00}/{4:00}, so month 3 and day 5 become "03" and "05". The time of day is
            // dropped.
            string sqlcomDT = "update sOrders set {0} = Convert(Date,'{2}-{3:00}-{4:00}',120) where id = {1}";
            string comS = "";
            string valS = null;
            var arrColNames = new List<string>();
            try {
                var sqlGetCol = new SqlCommand();
                sqlGetCol.Connection = sqConnection;
                // The column list comes from the live schema, so only columns that exist in this
                // database are written. Columns not handled by the switch below are left
                // untouched.
                sqlGetCol.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sOrders' ORDER BY ORDINAL_POSITION";
                using (SqlDataReader reader = sqlGetCol.ExecuteReader()) {
                    while (reader.Read()) {
                        arrColNames.Add((string)reader.GetValue(0));
                    }
                }
                foreach(string colNm in arrColNames) {
                    comS = "";
                    valS = null;
                    switch (colNm.ToUpper()) {
                        case "ORDERNUM":
                            comS = string.Format(sqlcomT, colNm, id, pc.OrderNum);
                            break;
                        case "ISUSE":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUse);
                            break;
                        case "ORDERNAME":
                            comS = string.Format(sqlcomS, colNm, id);
                            // Null text is stored as an empty string, so a text column is never
                            // set to NULL from here.
                            valS = pc.OrderName ?? "";
                            break;
                        case "PRODUCTION":
                            comS = string.Format(sqlcomT, colNm, id, pc.ProductionId);
                            break;
                        case "WEIGTHTOTAL":
                            comS = string.Format(sqlcomT, colNm, id, pc.WeightTotal);
                            break;
                        case "BOXTOTAL":
                            comS = string.Format(sqlcomT, colNm, id, pc.BoxTotal);
                            break;
                        case "WEIGTHBOX":
                            comS = string.Format(sqlcomT, colNm, id, pc.WeightBox);
                            break;
                        case "ISPRINT":
                            comS = string.Format(sqlcomT, colNm, id, pc.isPrint);
                            break;
                        case "ISCLOSED":
                            comS = string.Format(sqlcomT, colNm, id, pc.isClosed);
                            break;
                        case "ISUSESCALE":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUseScale);
                            break;
                        case "ISUSEPRINTERLOCAL":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUsePrinterLocal);
                            break;
                        case "ISUSECAMERA":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUseCamera);
                            break;
                        case "ITEMSINBOX":
                            comS = string.Format(sqlcomT, colNm, id, pc.ItemsInBox);
                            break;
                        case "BOXINPALLETT":
                            comS = string.Format(sqlcomT, colNm, id, pc.BoxInPalett);
                            break;
                        case "LINEID":
                            comS = string.Format(sqlcomT, colNm, id, pc.LineID);
                            break;
                        case "LISTLINES":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.ListLines ?? "";
                            break;
                        case "ORDERDATE":
                            comS = string.Format(sqlcomDT, colNm, id,
                                pc.OrderDateDT.Year, pc.OrderDateDT.Month, pc.OrderDateDT.Day);
                            break;
                        case "ISUSEORDERDATE":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUseOrderDate);
                            break;
                        case "CUSTOMER":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.Customer ?? "";
                            break;
                        case "SERIAL":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.Serial ?? "";
                            break;
                        case "FIELD1":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField1 ?? "";
                            break;
                        case "FIELD2":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField2 ?? "";
                            break;
                        case "FIELD3":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField3 ?? "";
                            break;
                        case "FIELD4":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField4 ?? "";
                            break;
                        case "FIELD5":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField5 ?? "";
                            break;
                        case "FIELD6":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField6 ?? "";
                            break;
                        case "FIELD7":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField7 ?? "";
                            break;
                        case "FIELD8":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField8 ?? "";
                            break;
                        case "FIELD9":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField9 ?? "";
                            break;
                        case "FIELD10":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderField10 ?? "";
                            break;
                        case "BATCH":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.Batch ?? "";
                            break;
                        case "CUSTOMEAN13":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.CustomEAN13 ?? "";
                            break;
                        case "CUSTOMEAN128":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.CustomEAN128 ?? "";
                            break;
                        case "CUSTOMITF14":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.CustomITF14 ?? "";
                            break;
                        case "STORLIFE":
                            comS = string.Format(sqlcomT, colNm, id, pc.StorLife);
                            break;
                        case "PRODUUID":
                            // These two are not written in the loop. The flags only record that
                            // both columns exist, so the combined UUID update below can run.
                            contUUID = true;
                            break;
                        case "UNIQUEID":
                            contGuidUid = true;
                            break;
                    }
                    // comS is reset to "" for each column, so columns the switch does not handle
                    // issue no command.
                    if(comS != "") {
                        sqlGetCol.CommandText = comS;
                        // The same command object is reused for every column. Clearing the
                        // parameters first stops a @val from an earlier text column from being
                        // left on a numeric UPDATE, or being added a second time.
                        sqlGetCol.Parameters.Clear();
                        if (valS != null)
                            sqlGetCol.Parameters.AddWithValue("@val", valS);
                        sqlGetCol.ExecuteNonQuery();
                    }
                }
                // Clears the last @val so the final UPDATE carries only its own parameters.
                sqlGetCol.Parameters.Clear();

                // ProdUUId and UniqueId are written only when the caller asks for it and both
                // columns exist. CreateDate is set to the server time in both branches.
                if (isUpdateUUID & contUUID & contGuidUid) {
                    comS = string.Format("update sOrders set CreateDate = GetDate(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {0}", id);
                    sqlGetCol.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    sqlGetCol.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                } else {
                    comS = string.Format("update sOrders set CreateDate = GetDate() where id = {0}", id);
                }
                
                sqlGetCol.CommandText = comS;
                sqlGetCol.ExecuteNonQuery();
                return 1;
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: OrderUpdate");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;

        }

        /// <summary>
        /// Returns the sOrders rows in id order. OrderId &lt;= 0 means all orders, and LineId &lt;=
        /// 0 means any line. The query and reader are not wrapped in a try, so connection or SQL
        /// errors reach the caller.
        /// </summary>
        private static List<OrderClass> ReadOrders(SqlConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened) {
            string OpenedS = "";
            if (isOnlyOpened)
                OpenedS = " and isClosed = 0 ";
            string sComText;
            // For a given line, orders with LineId 0 are included as well as those bound to that
            // line.
            if (LineId > 0) {
                if (OrderId <= 0)
                    sComText = string.Format("SELECT * FROM sOrders where  (LineId=0 or LineId={0}) {1} order by id", LineId, OpenedS);
                else
                    sComText = string.Format("SELECT * FROM sOrders where  ID = {0} and (LineId=0 or LineId={1}) {2} order by id", OrderId, LineId, OpenedS);
            }
            else {
                // With no line filter there is no "where" yet. The closed filter is written with
                // its own "where" here instead of OpenedS, which begins with "and".
                if (OrderId <= 0)
                    sComText = string.Format("SELECT * FROM sOrders   {1} order by id", LineId,
                        isOnlyOpened ? "where isClosed = 0 " : "");
                else
                    sComText = string.Format("SELECT * FROM sOrders where  ID = {0}  {1} order by id", OrderId, OpenedS);
            }


            SqlCommand command = new SqlCommand(sComText, sqConnection);
            var arrOrders = new List<OrderClass>();

            using (SqlDataReader reader = command.ExecuteReader()) {
                int fieldCount = reader.FieldCount;

                while (reader.Read()) {
                    OrderClass newProd = new OrderClass(0);

                    for (int x = 0; x < fieldCount; x++) {
                        // Names and type names are upper-cased, so column matching ignores case.
                        // Unknown columns are skipped.
                        string dtypestr = reader.GetDataTypeName(x).ToUpper();
                        object xObj = reader.GetValue(x);
                        string swName = reader.GetName(x).ToUpper();

                        // Each field has its own try. A value that fails to convert, such as a
                        // DBNull cast to string or DateTime, is logged and leaves that property at
                        // its default, and the rest of the row is still read.
                        try {
                            switch (swName) {
                                case "ID":
                                    newProd.ID = GetValueLong(xObj, dtypestr);
                                    break;
                                case "UNIQUEID":
                                    newProd.UniqueId = GetValueGuid(xObj, dtypestr);
                                    break;
                                case "ORDERNUM":
                                    newProd.OrderNum = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISUSE":
                                    newProd.isUse = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ORDERNAME":
                                    newProd.OrderName = (string)xObj;
                                    break;
                                case "PRODUCTION":
                                    newProd.ProductionId = GetValueLong(xObj, dtypestr);
                                    break;
                                case "PRODUUID":
                                    newProd.ProdUUId = GetValueGuid(xObj, dtypestr);
                                    break;
                                case "WEIGTHTOTAL":
                                    newProd.WeightTotal = GetValueInt(xObj, dtypestr);
                                    break;
                                case "WEIGTHCURRENT":
                                    newProd.WeightCurrent = GetValueInt(xObj, dtypestr);
                                    break;
                                case "WEIGTHBOX":
                                    newProd.WeightBox = GetValueInt(xObj, dtypestr);
                                    break;
                                case "INWORK":
                                    newProd.inWork = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISPRINT":
                                    newProd.isPrint = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISCLOSED":
                                    newProd.isClosed = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISUSESCALE":
                                    newProd.isUseScale = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISUSEPRINTERLOCAL":
                                    newProd.isUsePrinterLocal = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ISUSECAMERA":
                                    newProd.isUseCamera = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ITEMSINBOX":
                                    newProd.ItemsInBox = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ITEMSCOUNT":
                                    newProd.ItemsCount = GetValueInt(xObj, dtypestr);
                                    break;
                                case "BOXCOUNT":
                                    newProd.BoxCount = GetValueInt(xObj, dtypestr);
                                    break;
                                case "BOXTOTAL":
                                    newProd.BoxTotal = GetValueInt(xObj, dtypestr);
                                    break;
                                case "BOXINPALLETT":
                                    newProd.BoxInPalett = GetValueInt(xObj, dtypestr);
                                    break;
                                case "LINEID":
                                    newProd.LineID = GetValueInt(xObj, dtypestr);
                                    break;
                                case "LISTLINES":
                                    newProd.ListLines = (string)xObj;
                                    break;
                                case "ORDERDATE":
                                    newProd.OrderDateDT = (DateTime)xObj;
                                    // The display text uses the current culture's short date
                                    // format.
                                    newProd.OrderDate = newProd.OrderDateDT.ToShortDateString();
                                    break;
                                case "ISUSEORDERDATE":
                                    newProd.isUseOrderDate = GetValueInt(xObj, dtypestr);
                                    break;
                                case "CUSTOMER":
                                    newProd.Customer = (string)xObj;
                                    break;
                                case "SERIAL":
                                    newProd.Serial = (string)xObj;
                                    break;
                                case "FIELD1":
                                    newProd.OrderField1 = (string)xObj;
                                    break;
                                case "FIELD2":
                                    newProd.OrderField2 = (string)xObj;
                                    break;
                                case "FIELD3":
                                    newProd.OrderField3 = (string)xObj;
                                    break;
                                case "FIELD4":
                                    newProd.OrderField4 = (string)xObj;
                                    break;
                                case "FIELD5":
                                    newProd.OrderField5 = (string)xObj;
                                    break;
                                case "FIELD6":
                                    newProd.OrderField6 = (string)xObj;
                                    break;
                                case "FIELD7":
                                    newProd.OrderField7 = (string)xObj;
                                    break;
                                case "FIELD8":
                                    newProd.OrderField8 = (string)xObj;
                                    break;
                                case "FIELD9":
                                    newProd.OrderField9 = (string)xObj;
                                    break;
                                case "FIELD10":
                                    newProd.OrderField10 = (string)xObj;
                                    break;
                                case "BATCH":
                                    newProd.Batch = (string)xObj;
                                    break;
                                case "CUSTOMEAN13":
                                    newProd.CustomEAN13 = (string)xObj;
                                    break;
                                case "CUSTOMEAN128":
                                    newProd.CustomEAN128 = (string)xObj;
                                    break;
                                case "CUSTOMITF14":
                                    newProd.CustomITF14 = (string)xObj;
                                    break;
                                case "WEIGHTPALLETT":
                                    newProd.WeightPallett = GetValueInt(xObj, dtypestr);
                                    break;
                                case "ITEMSPALLETTCOUNT":
                                    newProd.ItemsPalettCount = GetValueInt(xObj, dtypestr);
                                    break;
                                case "PALLETTCOUNT":
                                    newProd.PalettCount = GetValueInt(xObj, dtypestr);
                                    break;
                                case "BOXPALLETTCOUNT":
                                    newProd.BoxPallettCount = GetValueInt(xObj, dtypestr);
                                    break;
                                case "STORLIFE":
                                    newProd.StorLife = GetValueInt(xObj, dtypestr);
                                    break;
                            }
                        }
                        catch (System.Exception e) {
                            Logging.LogSqlCatch(e, "ReadOrders");
                        }
                    }
                    arrOrders.Add(newProd);
                }
            }
            return arrOrders;
        }

        /// <summary>
        /// lineID 0 reads every line. Otherwise it reads only rows with that LineID. Returns null,
        /// not an empty list, when anything fails.
        /// </summary>
        public static List<LineInfoClass> ReadLineData(SqlConnection sqConnection, int lineID) {
            var arrProducts = new List<LineInfoClass>();
            string sComText;
            if (lineID != 0) {
                sComText = string.Format("select * from sLines where LineID={0}", lineID);
            } else {
                sComText = string.Format("select * from sLines");
            }
            try {
                SqlCommand command = new SqlCommand(sComText, sqConnection);

                using (SqlDataReader reader = command.ExecuteReader()) {
                    int fieldCount = reader.FieldCount;

                    while (reader.Read()) {
                        // The constructor gets the requested lineID, which is 0 when reading all
                        // lines. A LINEID column in the row overwrites it.
                        LineInfoClass newProd = new LineInfoClass(lineID);

                        for (int x = 0; x < fieldCount; x++) {
                            string dtypestr = reader.GetDataTypeName(x).ToUpper();
                            object xObj = reader.GetValue(x);
                            string swName = reader.GetName(x).ToUpper();
                            // There is no per-field try here, unlike ReadOrders. One value that
                            // fails to convert, such as a NULL text column, aborts the whole read,
                            // and the method returns null.
                            switch (swName) {
                                case "ID":
                                    newProd.ID = GetValueLong(xObj, dtypestr);
                                    break;
                                case "LINEID":
                                    newProd.LineId = GetValueInt(xObj, dtypestr);
                                    break;
                                case "INWORK":
                                    newProd.inWork = GetValueInt(xObj, dtypestr);
                                    break;
                                case "LINESTATUS":
                                    newProd.LineStatus = (string)xObj;
                                    break;
                                case "CURRENTORDERID":
                                    newProd.CurrentOrderId = GetValueLong(xObj, dtypestr);
                                    break;
                                case "CURRENTBOXID":
                                    newProd.CurrentBoxId = GetValueLong(xObj, dtypestr);
                                    break;
                                // Both CURRENTPALLETT and CURRENTPALLETTID fill CurrentPallettId.
                                // When both columns exist, the one later in column order wins.
                                case "CURRENTPALLETT":
                                    newProd.CurrentPallettId = GetValueLong(xObj, dtypestr);
                                    break;
                                case "CURRENTBOXCNT":
                                    newProd.CurrentBoxCnt = GetValueInt(xObj, dtypestr);
                                    break;
                                case "CURRENTPALLETTID":
                                    newProd.CurrentPallettId = GetValueLong(xObj, dtypestr);
                                    break;
                                case "CURRENTPALLETTCNT":
                                    newProd.CurrentPallettCnt = GetValueInt(xObj, dtypestr);
                                    break;
                                case "CURRENTSTAFFID":
                                    newProd.CurrentStaffId = GetValueLong(xObj, dtypestr);
                                    break;
                                case "CURRENTWEIGHT":
                                    newProd.CurrentWeight = GetValueInt(xObj, dtypestr);
                                    break;
                                case "CURRENTITEMSCNT":
                                    newProd.CurrentItemsCnt = GetValueInt(xObj, dtypestr);
                                    break;
                                case "LINEINFO":
                                    newProd.LineInfo = (string)xObj;
                                    break;
                                case "IP_ADDRESS":
                                    newProd.IP_Address = (string)xObj;
                                    break;
                                case "TYPEDB":
                                    newProd.TypeDB = (string)xObj;
                                    break;
                                case "DBASE":
                                    newProd.DBase = (string)xObj;
                                    break;
                                case "LOGIN":
                                    newProd.Login = (string)xObj;
                                    break;
                                case "PWD":
                                    newProd.Pwd = (string)xObj;
                                    break;
                            }
                        }
                        arrProducts.Add(newProd);
                    }
                }
                return arrProducts;
            } catch (Exception e) {
                Logging.LogSqlCatch(e, "ReadLineData");
            }
            return null;
        }

        /// <summary>
        /// Adds a default to every sShilds column. A column of type INT gets 0. Every other type,
        /// including other numeric types, gets an empty string. Returns false after showing the
        /// error if the column list cannot be read.
        /// </summary>
        static bool ShildCorrectTable(lable_redo_v4.Views.MainWindow mParent, SqlConnection sqConnection) {
            var arrColNames = new List<string>();
            var arrColTypes = new List<string>();
            try {
                var sqlGetCol = new SqlCommand();
                sqlGetCol.Connection = sqConnection;
                sqlGetCol.CommandText = "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sShilds' ORDER BY ORDINAL_POSITION";
                using (SqlDataReader reader = sqlGetCol.ExecuteReader()) {
                    while (reader.Read()) {
                        arrColNames.Add((string)reader.GetValue(0));
                        arrColTypes.Add((string)reader.GetValue(1));
                    }
                }
                for (int i = 0; i < arrColNames.Count; i++) {
                    string sqlCom = "";
                    if(arrColTypes[i].ToUpper() == "INT") {
                        sqlCom = string.Format("alter table sShilds ADD DEFAULT 0 FOR {0}", arrColNames[i]);
                    } else {
                        sqlCom = string.Format("alter table sShilds ADD DEFAULT '' FOR {0}", arrColNames[i]);
                    }
                    // Each ALTER goes through SQL_Exec on the shared command, one per column, in
                    // column order.
                    SQL_Exec(sqlGetCol, sqlCom);
                }
                return true;
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ShildCorrectTable");
                Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }
        }

        //====================    Shilds   ======================
        static List<ShildClass> ReadShilds(SqlConnection sqConnection) {
            string sComText;
            sComText = string.Format("SELECT * FROM sShilds order by id");

            try {
                SqlCommand command = new SqlCommand(sComText, sqConnection);
                var arrShilds = new List<ShildClass>();

                using (SqlDataReader reader = command.ExecuteReader()) {
                    int fieldCount = reader.FieldCount;

                    while (reader.Read()) {
                        ShildClass newProd = new ShildClass();

                        for (int x = 0; x < fieldCount; x++) {
                            string dtypestr = reader.GetDataTypeName(x).ToUpper();
                            object xObj = reader.GetValue(x);
                            string swName = reader.GetName(x).ToUpper();
                            try {
                                switch (swName) {
                                    case "ID":
                                        newProd.id = GetValueLong(xObj, dtypestr);
                                        break;
                                    case "UNIQUEID":
                                        newProd.UniqueId = GetValueGuid(xObj, dtypestr);
                                        break;
                                    case "ISUSE":
                                        newProd.isUse = GetValueInt(xObj, dtypestr);
                                        break;
                                    case "SHILDNAME":
                                        newProd.shildName = (string)xObj;
                                        break;
                                    case "SIZEXMM":
                                        newProd.shildWidth = GetValueInt(xObj, dtypestr);
                                        break;
                                    case "SIZEYMM":
                                        newProd.shildHeight = GetValueInt(xObj, dtypestr);
                                        break;
                                    case "GAP":
                                        newProd.shildGap = GetValueInt(xObj, dtypestr);
                                        break;
                                    case "PRINTERID":
                                        newProd.PrinterID = GetValueInt(xObj, dtypestr);
                                        break;
                                }
                            } catch (System.Exception e) {
                                Logging.LogSqlCatch(e, "MSSQL: ReadShilds");
                            }
                        }
                        arrShilds.Add(newProd);
                    }
                }
                return arrShilds;
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ReadShilds ExecuteReader");
                return null;
            }
        }

        //====================    GFonts   ======================
        static List<GFonts> ReadGFonts(SqlConnection sqConnection) {
            string sComText;
            sComText = string.Format("SELECT * FROM sGFonts");

            try {
                SqlCommand command = new SqlCommand(sComText, sqConnection);
                var arrGFonts = new List<GFonts>();

                using (SqlDataReader reader = command.ExecuteReader()) {
                    int fieldCount = reader.FieldCount;

                    while (reader.Read()) {
                        GFonts newProd = new GFonts();

                        for (int x = 0; x < fieldCount; x++) {
                            string dtypestr = reader.GetDataTypeName(x).ToUpper();
                            object xObj = reader.GetValue(x);
                            string swName = reader.GetName(x).ToUpper();
                            try {
                                switch (swName) {
                                    case "ID":
                                        newProd.id = GetValueLong(xObj, dtypestr);
                                        break;
                                    case "FILENAME":
                                        newProd.FileName = (string)xObj;
                                        // FontName is the upper-cased file name without its
                                        // extension, so "Arial.ttf" gives "ARIAL". It depends on
                                        // FILENAME holding a non-null string.
                                        newProd.FontName = Path.GetFileNameWithoutExtension(newProd.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        newProd.TscName = (string)xObj;
                                        break;
                                    case "GODEX_NAME":
                                        newProd.GodexName = (string)xObj;
                                        break;
                                    case "ISUSER":
                                        newProd.isUser = GetValueInt(xObj, dtypestr);
                                        break;
                                    case "FONTDATA":
                                        // Font data is read through GetBytes with the reader and
                                        // column index, not from xObj.
                                        newProd.fontData = GetBytes(reader, x, "FONTDATA");
                                        break;
                                }
                            } catch (System.Exception e) {
                                Logging.LogSqlCatch(e, "MSSQL: ReadGFonts get data");
                            }

                        }
                        arrGFonts.Add(newProd);
                    }
                }
                // Typefaces are built only after the reader is closed and every row is loaded. A
                // font whose field reads failed still reaches FillTypeFace with whatever was
                // filled.
                for (int i = 0; i < arrGFonts.Count; i++) {
                    arrGFonts[i].skTypeface = GFonts.FillTypeFace(arrGFonts[i]);
                }
                return arrGFonts;
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Returns the number of rows deleted, which is 0 when no template has that id, or -1 on
        /// error.
        /// </summary>
        static int ShildDelete(lable_redo_v4.Views.MainWindow mParent, long Index, SqlConnection sqConnection) {
            var sqlGetCol = new SqlCommand();
            try {
                sqlGetCol.Connection = sqConnection;
                sqlGetCol.CommandText = string.Format("delete from sShilds where id = {0}",
                    Index);
                return sqlGetCol.ExecuteNonQuery();
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ShildDelete");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Creates a template in two steps. The first inserts a row with only ShildName. Then
        /// ShildUpdate writes every other field to the new id. Returns the new id, -1 on failure,
        /// or 0 when no id could be read.
        /// </summary>
        static long ShildInsert(lable_redo_v4.Views.MainWindow mParent, ShildClass sdata, SqlConnection sqConnection, bool isUpdateUuid) {
            long newId = 0;
            SqlCommand sqlGetCol = new SqlCommand();

            try {
                sqlGetCol.Connection = sqConnection;
                // Only the name is supplied, so every other column must accept its default. That
                // is why the repair offered below adds defaults to all columns.
                sqlGetCol.CommandText = "insert into sShilds (ShildName) values (@shildName) ";
                sqlGetCol.Parameters.AddWithValue("@shildName", sdata.shildName ?? "");
                sqlGetCol.ExecuteNonQuery();
                // Reads the last identity value generated for sShilds and converts it to BIGINT,
                // so GetValueLong receives a bigint.
                sqlGetCol = new SqlCommand("SELECT  CONVERT(BIGINT,IDENT_CURRENT('sShilds'))", sqConnection);

                using (SqlDataReader newIdR = sqlGetCol.ExecuteReader()) {
                    if (newIdR.Read()) {
                        string dtypestr = newIdR.GetDataTypeName(0).ToUpper();
                        newId = GetValueLong(newIdR.GetValue(0), dtypestr);
                    }
                }
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ShildInsert");
                // The Yes/No prompt and repair run only on the UI thread. On any other thread the
                // failure is only logged, and -1 is returned.
                if(Dispatcher.UIThread.CheckAccess()) 
                if (Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки, попробовать исправить ошибку?",
                    "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.YesNo, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Error) == lable_redo_v4.Views.K_MessageBox.MessageBoxResult.Yes) {
                    if (ShildCorrectTable(mParent, sqConnection)) {
                        // The repair does not retry the insert. The user is asked to save again.
                        Common_Class.MessageBoxShow(mParent, "БД возможно, исправлена. Повторите сохранение.",
                            "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.Ok, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Information);
                    } else {
                        Common_Class.MessageBoxShow(mParent, "Ошибка восстановления БД.", "Ошибка БД");
                    }
                }
                return -1;
            }
            try {
                // The remaining fields and the optional UniqueId are written only when a positive
                // id was read.
                if (newId > 0) {
                    sdata.id = newId;
                    // The result of ShildUpdate is not checked. It shows its own message on error,
                    // and the new id is still returned.
                    ShildUpdate(mParent, sdata, sqConnection, isUpdateUuid);
                }
                return newId;
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ShildInsert");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        static int ShildUpdate(lable_redo_v4.Views.MainWindow mParent, ShildClass pc, SqlConnection sqConnection, bool isUpdateUuid) {
            string comS = "";
            string valS = null;
            long id = pc.id;
            string sqlcomT = "update sShilds set {0} = {2} where id = {1}";
            string sqlcomS = "update sShilds set {0} = @val where id = {1}";
            var arrColNames = new List<string>();
            SqlCommand sqlGetCol = new SqlCommand();
            
            try {
                sqlGetCol.Connection = sqConnection;
                // As in OrderUpdate, only columns present in the live schema are written.
                sqlGetCol.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sShilds' ORDER BY ORDINAL_POSITION";
                using (SqlDataReader reader = sqlGetCol.ExecuteReader()) {
                    while (reader.Read()) {
                        arrColNames.Add((string)reader.GetValue(0));
                    }
                }
                foreach (string colNm in arrColNames) {
                    comS = "";
                    valS = null;
                    switch (colNm.ToUpper()) {
                        case "ISUSE":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUse);
                            break;
                        case "SHILDNAME":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.shildName ?? "";
                            break;
                        case "SIZEXMM":
                            comS = string.Format(sqlcomT, colNm, id, pc.shildWidth);
                            break;
                        case "SIZEYMM":
                            comS = string.Format(sqlcomT, colNm, id, pc.shildHeight);
                            break;
                        case "GAP":
                            comS = string.Format(sqlcomT, colNm, id, pc.shildGap);
                            break;
                        case "PRINTERID":
                            comS = string.Format(sqlcomT, colNm, id, pc.PrinterID);
                            break;
                    }
                    if (comS != "") {
                        sqlGetCol.CommandText = comS;
                        // The shared command's parameters are cleared before each column, for the
                        // same reason as in OrderUpdate.
                        sqlGetCol.Parameters.Clear();
                        if (valS != null)
                            sqlGetCol.Parameters.AddWithValue("@val", valS);
                        sqlGetCol.ExecuteNonQuery();
                    }
                }
                // UniqueID is written only on request, for example from ShildInsert. It uses a
                // fresh command, so no parameter from the loop carries over.
                if (isUpdateUuid){
                    comS = string.Format("Update sShilds set UniqueID = @uniqueId where id = {0}", id);
                    sqlGetCol = new SqlCommand(comS, sqConnection);
                    sqlGetCol.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqlGetCol.ExecuteNonQuery();
                }
            } catch (System.Exception e) {
                Logging.LogSqlCatch(e, "MSSQL: ShildUpdate");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }
    }
}
