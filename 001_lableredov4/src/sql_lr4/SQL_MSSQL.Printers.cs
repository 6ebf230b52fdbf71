/*
 * Reads, deletes, updates and inserts rows of the sPrinter table, mapping its columns to and from
 * PrinterClass fields, and adds column defaults to the sProduction table. Every method works on
 * the SqlConnection the caller passes in. Failures are caught and logged through Common.Logging,
 * then reported as null, -1 or false; the write methods also show the error text in a message box
 * on mParent. PrinterInsert runs its INSERT and then a separate IDENT_CURRENT query on the same
 * connection to learn the new id, so those two steps must stay in that order.
 */
using System;
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using System.IO;
using lable_redo_v4.Views;
using Common;
using System.Collections.Generic;
using System.Net;
using System.Data;
using Avalonia.Threading;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Builds one PrinterClass per row, in id order. A failed query returns null, while a table
        /// with no rows returns an empty list, so callers can tell the two apart.
        /// </summary>
        private static List<PrinterClass> ReadPrinters(SqlConnection sqConnection)
        {
            List<PrinterClass> sprinter = new List<PrinterClass>();
            try
            {
                SqlCommand cmd = new SqlCommand(string.Format("SELECT * FROM sPrinter  order by id"), sqConnection);
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    // The column count is read once because every row of the result has the same
                    // shape.
                    int colCount = sqlReader.FieldCount;
                    while (sqlReader.Read())
                    {
                        PrinterClass mPRinter = new PrinterClass();
                        for (int i = 0; i < colCount; i++)
                        {
                            // Column names and type names are upper-cased, so matching ignores the
                            // case used in the schema. Columns with names not listed in the switch
                            // are skipped.
                            string fldType = sqlReader.GetDataTypeName(i).ToUpper();
                            object o = sqlReader.GetValue(i);
                            string fldName = sqlReader.GetName(i).ToUpper();
                            // Each column has its own try, so one bad value only leaves that field
                            // at its default and the row is still added. For example, a DBNull in
                            // PRINTERNAME makes the (string) cast throw, and that error is logged.
                            try
                            {
                                switch (fldName)
                                {
                                    case ("ID"):
                                        {
                                            mPRinter.id = GetValueLong(o, fldType);
                                            break;
                                        }
                                    case ("ISUSE"):
                                        {
                                            mPRinter.isUse = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("PRINTERNAME"):
                                        {
                                            mPRinter.Name = (string)o;
                                            break;
                                        }
                                    case ("PRINTERMODEL"):
                                        {
                                            mPRinter.Model = (string)o;
                                            break;
                                        }
                                    case ("PRINTERIP"):
                                        {
                                            mPRinter.IP = (string)o;
                                            break;
                                        }
                                    case ("RESOLUTION"):
                                        {
                                            // The RESOLUTION column is stored in PPM.
                                            mPRinter.PPM = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("SPEED"):
                                        {
                                            mPRinter.Speed = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("DENSITY"):
                                        {
                                            mPRinter.Density = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("DIRECTION"):
                                        {
                                            mPRinter.Direction = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("LINEID"):
                                        {
                                            mPRinter.LineID = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("ACTION"):
                                        {
                                            // The ACTION column becomes PrintMode. Values above 2
                                            // are reset to 0, so 5 becomes 0, while negative
                                            // values are kept as read.
                                            mPRinter.PrintMode = GetValueInt(o, fldType);
                                            if (mPRinter.PrintMode > 2)
                                            {
                                                mPRinter.PrintMode = 0;
                                            }
                                            break;
                                        }
                                }
                            }
                            catch (Exception e)
                            {
                                Common.Logging.LogSqlCatch(e, "MSSQL: ReadPrinters get data");
                            }
                        }
                        sprinter.Add(mPRinter);
                    }
                }
                return sprinter;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ReadPrinters");
                return null;
            }
        }

        /// <summary>
        /// Returns the number of rows deleted, which is 0 when no row has that id. On error it
        /// logs, shows the message and returns -1.
        /// </summary>
        static int PrinterDelete(MainWindow mParent,long Index, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                // The id is a long, so it is formatted straight into the command text.
                sc.CommandText = string.Format("delete from sPrinter where id = {0}", Index);
                return sc.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterDelete");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        static int PrinterUpdate(MainWindow mParent, PrinterClass sprinter, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                // Numeric fields are formatted inline through the placeholders {1} and {4} to {8},
                // {10} and {11}. For example, LineID 3 and PrintMode 1 produce "LineID = 3" and
                // "Action =1". Placeholders {0}, {2}, {3} and {9} never appear in the text; the
                // three string fields are sent as parameters instead.
                sc.CommandText = string.Format("update sPrinter set printerName=@printerName,LineID = {1}, printerModel=@printerModel , PrinterIP = @printerIP,resolution={4} , Speed={5} , Density={6} , Direction ={7}, Action ={8},  isUse={10} where id = {11} ",
                    sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse, sprinter.id);
                // A null string field is stored as an empty string rather than causing an error.
                sc.Parameters.AddWithValue("@printerName", (object)sprinter.Name ?? "");
                sc.Parameters.AddWithValue("@printerModel", (object)sprinter.Model ?? "");
                sc.Parameters.AddWithValue("@printerIP", (object)sprinter.IP ?? "");
                // Returns the number of rows updated, which is 0 when the id is not found.
                return sc.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterUpdate");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Returns the id of the new row, or -1 if the insert fails or the id cannot be read back.
        /// </summary>
        static long PrinterInsert(MainWindow mParent, PrinterClass sprinter, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                // Uses the same placeholder scheme as PrinterUpdate, but leaves out id because it
                // is read back afterwards.
                sc.CommandText = string.Format("insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action ,  isUse) values  (@printerName ,{1},@printerModel, @printerIP,{4}, {5},{6},{7},{8},{10}) ",
                    sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse);
                sc.Parameters.AddWithValue("@printerName", (object)sprinter.Name ?? "");
                sc.Parameters.AddWithValue("@printerModel", (object)sprinter.Model ?? "");
                sc.Parameters.AddWithValue("@printerIP", (object)sprinter.IP ?? "");
                sc.ExecuteNonQuery();
                // IDENT_CURRENT('sPrinter') returns the last identity value generated for the
                // table, converted to INT, and then read as a long.
                sc = new SqlCommand("SELECT CONVERT(INT, IDENT_CURRENT('sPrinter'))", sqConnection);
                using (SqlDataReader sqlReader = sc.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        string fldType = sqlReader.GetDataTypeName(0).ToUpper();
                        object o = sqlReader.GetValue(0);
                        return GetValueLong(o, fldType);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterInsert");
                // The message box is shown only when the code runs on the Avalonia UI thread. On
                // other threads the error is only logged.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, e.Message);
                }
            }
            // Also reached when the identity query returns no row.
            return -1;
        }

        /// <summary>
        /// Gives every sProduction column a default value: 0 for int columns and '' for all other
        /// types. For a column Qty of type int, the statement is "alter table sProduction ADD
        /// DEFAULT 0 FOR Qty". Returns true once all statements have been issued, or false if an
        /// exception reaches this method.
        /// </summary>
        static bool ProductionCorrectTable(MainWindow mParent, SqlConnection sqConnection)
        {
            List<string> FildNames = new List<string>();
            List<string> FildTypes = new List<string>();
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                sc.CommandText = "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sProduction' ORDER BY ORDINAL_POSITION";
                // The reader is disposed before the loop below reuses sc on the same connection.
                // The connection cannot run another command while this reader is still open.
                using (SqlDataReader sqlReader = sc.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        FildNames.Add((string)sqlReader.GetValue(0));
                        FildTypes.Add((string)sqlReader.GetValue(1));
                    }
                }
                // FildNames and FildTypes are filled together, so the same index refers to the
                // same column in both lists.
                for (int i = 0; i < FildNames.Count; i++)
                {
                    string s = "";
                    if (FildTypes[i].ToUpper() == "INT")
                    {
                        s = string.Format("alter table sProduction ADD DEFAULT 0 FOR {0}", FildNames[i]);
                    }
                    else
                    {
                        s = string.Format("alter table sProduction ADD DEFAULT '' FOR {0}", FildNames[i]);
                    }
                    // The same SqlCommand object is reused to run each ALTER statement.
                    SQL_Exec(sc, s);
                }
                return true;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ProductionCorrectTable");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return false;
        }
    }
}
