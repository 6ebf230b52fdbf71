/*
 * Rewrites one sOrders row, column by column, from an OrderClass. It first reads the table's
 * column names from information_schema, then walks them in ordinal order and runs a separate
 * UPDATE for each column it recognises, reusing one SqlCommand on the caller's connection. Columns
 * it does not know are left untouched, so the same code works with older or newer table layouts. A
 * final statement stamps CreateDate and, when asked and both columns exist, writes the product and
 * unique identifiers. Success returns 1; any exception is logged, shown to the user over mParent,
 * and gives -1.
 */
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
        /// Returns 1 once every statement has run, or -1 after the first exception. Each
        /// ExecuteNonQuery commits on its own because no transaction is opened here, so updates run
        /// before a failure stay applied.
        /// </summary>
        private static int OrderUpdate(lable_redo_v4.Views.MainWindow mParent, OrderClass pc, SqlConnection sqConnection, bool isUpdateUUID) {
            long id = pc.ID;
            // These two flags become true only if the table has a ProdUUId or UniqueId column. The
            // final statement sets those columns only when both were seen.
            bool contUUID = false;
            bool contGuidUid = false;
            // The template puts the value itself into the statement text as {2}, for numeric and
            // flag properties. For example, column ItemsInBox, id 42 and value 12 give "update
            // sOrders set ItemsInBox = 12 where id = 42".
            string sqlcomT = "update sOrders set {0} = {2} where id = {1}";
            // String properties use this template and send their value as the @val parameter
            // instead of formatting it into the text.
            string sqlcomS = "update sOrders set {0} = @val where id = {1}";
            // Builds a yyyy-MM-dd literal that CONVERT style 120 parses. The {3:00} and {4:00}
            // formats pad month 3 and day 5 to 03 and 05.
            string sqlcomDT = "update sOrders set {0} = Convert(Date,'{2}-{3:00}-{4:00}',120) where id = {1}";
            // Both are reset for every column. An empty comS means "no statement", and a null valS
            // means "no @val parameter".
            string comS = "";
            string valS = null;
            var arrColNames = new List<string>();
            try {
                var sqlGetCol = new SqlCommand();
                sqlGetCol.Connection = sqConnection;
                // Reading the names at run time lets the loop match only columns that really exist
                // in this database.
                sqlGetCol.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sOrders' ORDER BY ORDINAL_POSITION";
                // The using block closes the reader before the same command and connection run the
                // updates. An open reader would block further commands on the connection unless
                // multiple active result sets are enabled.
                using (SqlDataReader reader = sqlGetCol.ExecuteReader()) {
                    while (reader.Read()) {
                        arrColNames.Add((string)reader.GetValue(0));
                    }
                }
                foreach(string colNm in arrColNames) {
                    comS = "";
                    valS = null;
                    // The upper-cased name makes matching case-insensitive, so the case labels
                    // must stay in upper case. Each label must match the database column name
                    // exactly as it stands.
                    switch (colNm.ToUpper()) {
                        case "ORDERNUM":
                            comS = string.Format(sqlcomT, colNm, id, pc.OrderNum);
                            break;
                        case "ISUSE":
                            comS = string.Format(sqlcomT, colNm, id, pc.isUse);
                            break;
                        case "ORDERNAME":
                            comS = string.Format(sqlcomS, colNm, id);
                            // A null string would leave @val without a value and make the command
                            // fail. Coalescing writes an empty string instead.
                            valS = pc.OrderName ?? "";
                            break;
                        case "PRODUCTION":
                            comS = string.Format(sqlcomT, colNm, id, pc.ProductionId);
                            break;
                        case "ORDERGTIN":
                            comS = string.Format(sqlcomS, colNm, id);
                            valS = pc.OrderGTIN ?? "";
                            break;
                        case "SHILDID":
                            comS = string.Format(sqlcomT, colNm, id, pc.ShildId);
                            break;
                        case "SHILDRESUMEID":
                            comS = string.Format(sqlcomT, colNm, id, pc.ShildResumeId);
                            break;
                        case "SHILDPALLETTID":
                            comS = string.Format(sqlcomT, colNm, id, pc.ShildPallettId);
                            break;
                        case "WEIGHTBOXMAX":
                            comS = string.Format(sqlcomT, colNm, id, pc.WeightBoxMax);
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
                            // Only the date part of OrderDateDT is written; its time of day is
                            // dropped.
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
                        // These two cases build no statement. They only record that the column
                        // exists for the final update.
                        case "PRODUUID":
                            contUUID = true;
                            break;
                        case "UNIQUEID":
                            contGuidUid = true;
                            break;
                    }
                    // Unrecognised columns, and the two identifier columns, leave comS empty and
                    // run nothing.
                    if(comS != "") {
                        sqlGetCol.CommandText = comS;
                        // The command object is shared across iterations, so the previous column's
                        // @val must be removed before it can be added again. Adding it twice would
                        // cause an error.
                        sqlGetCol.Parameters.Clear();
                        if (valS != null)
                            sqlGetCol.Parameters.AddWithValue("@val", valS);
                        sqlGetCol.ExecuteNonQuery();
                    }
                }
                // Drops any leftover @val so the closing command carries only the parameters it
                // adds itself.
                sqlGetCol.Parameters.Clear();

                // The non-short-circuit & evaluates all three flags, but the result is the same as
                // &&. The identifiers are written only when the caller requests it and both
                // columns were found.
                if (isUpdateUUID & contUUID & contGuidUid) {
                    // GetDate() takes the server's clock, not the client's, so CreateDate reflects
                    // the database host's time.
                    comS = string.Format("update sOrders set CreateDate = GetDate(), ProdUUId = @prodId, UniqueId = @uniqueid where id = {0}", id);
                    sqlGetCol.Parameters.AddWithValue("@prodId", pc.ProdUUId);
                    sqlGetCol.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                } else {
                    // Without the identifier update, CreateDate is still refreshed on every
                    // successful call.
                    comS = string.Format("update sOrders set CreateDate = GetDate() where id = {0}", id);
                }
                
                sqlGetCol.CommandText = comS;
                sqlGetCol.ExecuteNonQuery();
                // The value 1 reports success as a flag; it is not a count of rows changed, and it
                // is returned even if no row has this id.
                return 1;
            } catch (System.Exception e) {
                // The exception is logged first and then shown as a message box owned by the main
                // window. The method then falls through to return -1.
                Logging.LogSqlCatch(e, "MSSQL: OrderUpdate");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;

        }
    }
}
