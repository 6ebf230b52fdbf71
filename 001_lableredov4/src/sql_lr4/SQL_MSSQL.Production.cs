/*
 * Loads and saves products in sProduction, matching columns to ProductionClass by upper-case name.
 * ReadProduction fills one object per row. ProductionColumnValues builds the name-to-value map
 * that ProductionUpdate passes to WriteColumns; the snapshot overload passes it to
 * WriteChangedColumns together with a second map built from the loaded copy. ProductionInsert
 * creates a row holding only ProdName, stores the new id in the object and then calls
 * ProductionUpdate, because every later write locates the row by that id. The UUID columns are
 * outside the map and are written only by ProductionUpdateUuids. Each method works on a connection
 * the caller has already opened.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Returns null when the query fails. A bad column value only leaves that property at its
        /// default.
        /// </summary>
        static List<ProductionClass> ReadProduction(SqlConnection sqConnection)
        {
            try
            {
                // Ordering by id makes the list follow the row ids.
                SqlCommand sql_cmnd = new SqlCommand("SELECT * FROM sProduction order by id", sqConnection);
                List<ProductionClass> data = new List<ProductionClass>();
                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    // The column count is read once, because every row of one result set has the
                    // same columns.
                    int fCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        // A new object is made for each row, so no value carries over from the
                        // previous row. A property with no matching column keeps what the
                        // constructor set.
                        ProductionClass pc = new ProductionClass(0);

                        for (int i = 0; i < fCount; i++)
                        {
                            // The upper-cased SQL type name goes to the GetValue helpers together
                            // with the raw value.
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            // The try wraps a single column, so one bad value skips only that
                            // property and the rest of the row still loads.
                            try
                            {
                                switch (fName)
                                {
                                    case "ID": pc.ID = GetValueLong(value, typeName); break;
                                    case "UNIQUEID": pc.UniqueId = GetValueGuid(value, typeName); break;
                                    case "SHILDNUM": pc.ShildID = GetValueLong(value, typeName); break;
                                    case "SHILDRESUMEID": pc.ShildResumeID = GetValueLong(value, typeName); break;
                                    case "SHILDPALLETID": pc.ShildPalletID = GetValueLong(value, typeName); break;
                                    case "SHILDBOTTOMID": pc.ShildBottomID = GetValueLong(value, typeName); break;
                                    case "SHILDUUID": pc.ShildUUID = GetValueGuid(value, typeName); break;
                                    case "SHILDRESUMEUUID": pc.ShildResumeUUID = GetValueGuid(value, typeName); break;
                                    case "SHILDPALLETUUID": pc.ShildPalletUUID = GetValueGuid(value, typeName); break;
                                    case "SHILDBOTTOMUUID": pc.ShildBottomUUID = GetValueGuid(value, typeName); break;
                                    case "ISUSE": pc.isUse = GetValueInt(value, typeName); break;
                                    // This is a direct cast: a NULL column arrives as DBNull, the
                                    // cast throws InvalidCastException, and the property keeps its
                                    // constructor value.
                                    case "PRODNAME": pc.Name = (string)value; break;
                                    case "COMPOUND": pc.Compound = (string)value; break;
                                    case "COMMENT": pc.Comment = (string)value; break;
                                    case "PRICE": pc.Price = GetValueInt(value, typeName); break;
                                    case "TARE": pc.Tare = GetValueInt(value, typeName); break;
                                    case "SHRINK": pc.Shrink = GetValueInt(value, typeName); break;
                                    case "BOXTARE": pc.BoxTare = GetValueInt(value, typeName); break;
                                    case "PLU": pc.PLU = GetValueInt(value, typeName); break;
                                    // Column and property names differ here and at PREF, SERTNAME,
                                    // ISSTATICMEASURE and CAMERAPOSITION. ProductionColumnValues
                                    // uses the same column names, so renaming a column means
                                    // changing both places.
                                    case "DAYSOFOUT": pc.StorLife = GetValueInt(value, typeName); break;
                                    case "PREF": pc.Prefix = GetValueInt(value, typeName); break;
                                    case "GTIN": pc.GTIN = (string)value; break;
                                    case "GTIN_2": pc.GTIN_2 = (string)value; break;
                                    case "NAMEFORSHILD": pc.NameForShild = (string)value; break;
                                    case "SERTDATE": pc.SertDate = (string)value; break;
                                    case "SERTNAME": pc.SerName = (string)value; break;
                                    case "SERTNUM": pc.SertNum = (string)value; break;
                                    case "TNVD": pc.Tnvd = (string)value; break;
                                    case "VSD": pc.VSD = (string)value; break;
                                    case "CODE1C": pc.Code1C = (string)value; break;
                                    case "ISUSEQS": pc.isUseQS = GetValueInt(value, typeName); break;
                                    case "ISUSEUUID": pc.isUseUuid = GetValueInt(value, typeName); break;
                                    case "WINMAX": pc.WinMax = GetValueInt(value, typeName); break;
                                    case "WINMIN": pc.WinMin = GetValueInt(value, typeName); break;
                                    case "FIXWEIGHT": pc.FixWeight = GetValueInt(value, typeName); break;
                                    case "FIXBOXWEIGHT": pc.FixBoxWeight = GetValueInt(value, typeName); break;
                                    case "FIELD1": pc.Field1 = (string)value; break;
                                    case "FIELD2": pc.Field2 = (string)value; break;
                                    case "FIELD3": pc.Field3 = (string)value; break;
                                    case "FIELD4": pc.Field4 = (string)value; break;
                                    case "FIELD5": pc.Field5 = (string)value; break;
                                    case "FIELD6": pc.Field6 = (string)value; break;
                                    case "FIELD7": pc.Field7 = (string)value; break;
                                    case "FIELD8": pc.Field8 = (string)value; break;
                                    case "FIELD9": pc.Field9 = (string)value; break;
                                    case "FIELD10": pc.Field10 = (string)value; break;
                                    case "FIELD11": pc.Field11 = (string)value; break;
                                    case "FIELD12": pc.Field12 = (string)value; break;
                                    case "FIELD13": pc.Field13 = (string)value; break;
                                    case "FIELD14": pc.Field14 = (string)value; break;
                                    case "FIELD15": pc.Field15 = (string)value; break;
                                    case "LINEID": pc.LineId = GetValueInt(value, typeName); break;
                                    case "ISSTATICMEASURE": pc.isStaticWeigth = GetValueInt(value, typeName); break;
                                    case "INN": pc.INN = (string)value; break;
                                    case "GSP": pc.GSP = (string)value; break;
                                    case "ISNOTCHECKBARCODE": pc.isNotCheckBarCode = GetValueInt(value, typeName); break;
                                    // Columns not named in this switch are ignored, CAPTION among
                                    // them.
                                    case "CAMERAPOSITION": pc.ParametrGroup = GetValueInt(value, typeName); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The error is logged with the column name, and the loop moves on
                                // to the next column.
                                Logging.LogSqlCatch(ex, "MSSQL: ReadProduction, field = " + fName);
                            }
                        }

                        // The row is added even when some of its columns failed.
                        data.Add(pc);
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadProduction");
                // If the query itself fails, the rows already read are dropped and the caller gets
                // null, not a partial list.
                return null;
            }
        }

        /// <summary>
        /// Column values of a product keyed by upper-case column name. Several names differ from
        /// the properties: SHILDNUM, DAYSOFOUT, PREF, SERTNAME, ISSTATICMEASURE, CAMERAPOSITION.
        /// </summary>
        static Dictionary<string, object> ProductionColumnValues(ProductionClass pc)
        {
            // Keys must match the upper-case names ReadProduction switches on. Null strings become
            // "": with Comment null in the snapshot and "" after editing, both maps hold "" for
            // COMMENT, so no change is seen. CAPTION is always written as "". ShildBottomID and
            // the UUID columns have no key; the UUIDs go through ProductionUpdateUuids.
            return new Dictionary<string, object>
            {
                ["SHILDNUM"] = pc.ShildID,
                ["ISUSE"] = pc.isUse,
                ["PRODNAME"] = pc.Name ?? "",
                ["CAPTION"] = "",
                ["COMPOUND"] = pc.Compound ?? "",
                ["COMMENT"] = pc.Comment ?? "",
                ["PRICE"] = pc.Price,
                ["TARE"] = pc.Tare,
                ["SHRINK"] = pc.Shrink,
                ["BOXTARE"] = pc.BoxTare,
                ["PLU"] = pc.PLU,
                ["DAYSOFOUT"] = pc.StorLife,
                ["PREF"] = pc.Prefix,
                ["GTIN"] = pc.GTIN ?? "",
                ["GTIN_2"] = pc.GTIN_2 ?? "",
                ["NAMEFORSHILD"] = pc.NameForShild ?? "",
                ["SERTDATE"] = pc.SertDate ?? "",
                ["SERTNAME"] = pc.SerName ?? "",
                ["SERTNUM"] = pc.SertNum ?? "",
                ["TNVD"] = pc.Tnvd ?? "",
                ["VSD"] = pc.VSD ?? "",
                ["CODE1C"] = pc.Code1C ?? "",
                ["ISUSEQS"] = pc.isUseQS,
                ["ISUSEUUID"] = pc.isUseUuid,
                ["SHILDRESUMEID"] = pc.ShildResumeID,
                ["SHILDPALLETID"] = pc.ShildPalletID,
                ["WINMAX"] = pc.WinMax,
                ["WINMIN"] = pc.WinMin,
                ["FIXWEIGHT"] = pc.FixWeight,
                ["FIXBOXWEIGHT"] = pc.FixBoxWeight,
                ["FIELD1"] = pc.Field1 ?? "",
                ["FIELD2"] = pc.Field2 ?? "",
                ["FIELD3"] = pc.Field3 ?? "",
                ["FIELD4"] = pc.Field4 ?? "",
                ["FIELD5"] = pc.Field5 ?? "",
                ["FIELD6"] = pc.Field6 ?? "",
                ["FIELD7"] = pc.Field7 ?? "",
                ["FIELD8"] = pc.Field8 ?? "",
                ["FIELD9"] = pc.Field9 ?? "",
                ["FIELD10"] = pc.Field10 ?? "",
                ["FIELD11"] = pc.Field11 ?? "",
                ["FIELD12"] = pc.Field12 ?? "",
                ["FIELD13"] = pc.Field13 ?? "",
                ["FIELD14"] = pc.Field14 ?? "",
                ["FIELD15"] = pc.Field15 ?? "",
                ["LINEID"] = pc.LineId,
                ["ISSTATICMEASURE"] = pc.isStaticWeigth,
                ["INN"] = pc.INN ?? "",
                ["GSP"] = pc.GSP ?? "",
                ["ISNOTCHECKBARCODE"] = pc.isNotCheckBarCode,
                ["CAMERAPOSITION"] = pc.ParametrGroup
            };
        }

        /// <summary>
        /// Returns the number of rows deleted, 0 when no product has this id, or -1 on error.
        /// </summary>
        static int ProductionDelete(MainWindow mParent, long Index, SqlConnection sqConnection)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("delete from sProduction where id = @id", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@id", Index);
                // The affected-row count from ExecuteNonQuery is returned as is, so a caller can
                // tell 0 (no such id) from -1 (error).
                return sql_cmnd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ProductionDelete");
                // The message box appears only on the UI thread; from any other thread the error
                // is only logged.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Inserts a row holding only ProdName, then writes every other column through
        /// ProductionUpdate. Returns the new id, or -1 on failure.
        /// </summary>
        static long ProductionInsert(MainWindow mParent, ProductionClass sdata, SqlConnection sqConnection, bool isUpdateUuid)
        {
            long ret = 0;
            try
            {
                // The batch inserts the row and then selects SCOPE_IDENTITY(), the identity
                // created by this insert in this scope. CONVERT to BIGINT gives a value
                // Convert.ToInt64 can read, and ExecuteScalar returns it because the insert
                // produces no result set.
                SqlCommand sql_cmnd = new SqlCommand("insert into sProduction (ProdName) values (@prodName); SELECT CONVERT(BIGINT, SCOPE_IDENTITY())", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@prodName", sdata.Name ?? "");
                object newId = sql_cmnd.ExecuteScalar();
                // A NULL identity arrives as DBNull and leaves ret at 0, which is turned into -1
                // below.
                if (newId != null && newId != DBNull.Value)
                {
                    ret = Convert.ToInt64(newId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ProductionInsert");

                // As in ShildInsert: on the UI thread the user may let ProductionCorrectTable add
                // column defaults. Either way -1 is returned and the save has to be repeated.
                if (Dispatcher.UIThread.CheckAccess() && Common_Class.MessageBoxShow(mParent, "Ошибка добавления товара, попробовать исправить ошибку?", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error) == K_MessageBox.MessageBoxResult.Yes)
                {
                    // ProductionCorrectTable runs on the same connection; whatever it reports,
                    // this call still returns -1.
                    if (ProductionCorrectTable(mParent, sqConnection))
                    {
                        Common_Class.MessageBoxShow(mParent, "БД возможно, исправлена. Повторите сохранение.", "Ошибка БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                    }
                    else
                    {
                        Common_Class.MessageBoxShow(mParent, "Ошибка восстановления БД.", "Ошибка БД");
                    }
                }
                return -1;
            }

            // Both 0 and a negative value mean no usable id.
            if (ret <= 0)
            {
                return -1;
            }
            // ID must be set first, because ProductionUpdate locates the row by pc.ID.
            sdata.ID = ret;
            // If the full write fails, the row holding only ProdName stays, sdata.ID keeps the new
            // id, and -1 is returned.
            return ProductionUpdate(mParent, sdata, sqConnection, isUpdateUuid) > 0 ? ret : -1;
        }

        /// <summary>
        /// Writes every mapped column of the product row pc.ID, then, when asked, its UniqueId and
        /// label UUIDs. Returns 1, or -1 on error.
        /// </summary>
        static int ProductionUpdate(MainWindow mParent, ProductionClass pc, SqlConnection sqConnection, bool isUpdateUUID)
        {
            try
            {
                // Columns are written first and UUIDs second; if WriteColumns throws, no UUID is
                // written.
                WriteColumns(sqConnection, "sProduction", pc.ID, ProductionColumnValues(pc));
                if (isUpdateUUID)
                {
                    ProductionUpdateUuids(pc, sqConnection);
                }
                // 1 is returned once both steps finish without an exception.
                return 1;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ProductionUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Saves a product edited since the snapshot copy original: only the columns that differ
        /// from it are written. Returns 1 when saved, 0 on a conflict (recorded in saveResult), -1
        /// on error. Without a snapshot copy every column is written.
        /// </summary>
        static int ProductionUpdate(MainWindow mParent, ProductionClass pc, SqlConnection sqConnection, bool isUpdateUUID,
            ProductionClass original, bool overwriteConflicts, DatabaseSaveResult saveResult)
        {
            // A null snapshot leaves nothing to compare against, so the plain overload writes
            // every column.
            if (original == null)
            {
                return ProductionUpdate(mParent, pc, sqConnection, isUpdateUUID);
            }
            try
            {
                // Both maps come from ProductionColumnValues, so their keys match one to one.
                // Example: if only Price changed from 100 to 120, PRICE is the only key whose
                // values differ. The section name, the name as loaded and UniqueId are passed
                // along with saveResult.
                int res = WriteChangedColumns(sqConnection, "sProduction", pc.ID, ProductionColumnValues(pc), ProductionColumnValues(original),
                    overwriteConflicts, saveResult, "Продукция", original.Name, pc.UniqueId);
                // UUIDs are written only after a save that returned above 0; a conflict (0) or an
                // error leaves them untouched.
                if (res > 0 && isUpdateUUID)
                {
                    ProductionUpdateUuids(pc, sqConnection);
                }
                return res;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ProductionUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        static void ProductionUpdateUuids(ProductionClass pc, SqlConnection sqConnection)
        {
            // One statement writes the product's own UniqueID and its four label UUIDs, keyed by
            // pc.ID.
            SqlCommand sql_cmnd = new SqlCommand("update sProduction set UniqueID = @uniqueId, ShildUUID = @shildUuid, ShildResumeUUID = @shildResumeUuid, " +
                "ShildPalletUUID = @shildPalletUuid, ShildBottomUUID = @shildBottomUuid where id = @id", sqConnection);
            sql_cmnd.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
            sql_cmnd.Parameters.AddWithValue("@shildUuid", pc.ShildUUID);
            sql_cmnd.Parameters.AddWithValue("@shildResumeUuid", pc.ShildResumeUUID);
            sql_cmnd.Parameters.AddWithValue("@shildPalletUuid", pc.ShildPalletUUID);
            sql_cmnd.Parameters.AddWithValue("@shildBottomUuid", pc.ShildBottomUUID);
            sql_cmnd.Parameters.AddWithValue("@id", pc.ID);
            // No handler: an error goes to the calling ProductionUpdate, which returns -1 even
            // though the columns were already written.
            sql_cmnd.ExecuteNonQuery();
        }
    }
}
