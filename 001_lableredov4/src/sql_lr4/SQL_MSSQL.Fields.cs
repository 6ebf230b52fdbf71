using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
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
        /// Column values of a label field keyed by upper-case column name. SHILDNUM holds ShildID,
        /// TYPE the FieldTypes number.
        /// </summary>
        static Dictionary<string, object> FieldColumnValues(FieldClass pc)
        {
            return new Dictionary<string, object>
            {
                ["SHILDNUM"] = pc.ShildID,
                ["ISUSE"] = pc.isUse,
                ["TYPE"] = (int)pc.fType,
                ["ADDIN"] = pc.Addin,
                ["FIELDNAME"] = pc.Name ?? "",
                ["X"] = pc.Xmm,
                ["Y"] = pc.Ymm,
                ["W"] = pc.Wmm,
                ["H"] = pc.Hmm,
                ["ANGLE"] = pc.Angle,
                ["SFORMAT"] = pc.sFormat ?? "",
                ["SFONTSIZE"] = pc.FontSize,
                ["SFONTNAME"] = pc.FontName ?? "",
                ["CONTENT"] = pc.Content ?? ""
            };
        }

        /// <summary>
        /// Returns the number of rows deleted, 0 when no field has this id, or -1 on error.
        /// </summary>
        static int FieldDelete(MainWindow mParent, long Index, SqlConnection sqConnection)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("delete from sFields where id = @id", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@id", Index);
                return sql_cmnd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: FieldDelete");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Inserts a row holding only FieldName, then writes every other column through FieldUpdate.
        /// Image fields need their image row first, so that Addin already holds its id. Returns the
        /// new id, or -1 on failure.
        /// </summary>
        static long FieldInsert(MainWindow mParent, FieldClass sdata, SqlConnection sqConnection, bool isUpdateUuid)
        {
            long ret = 0;
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("insert into sFields (FieldName) values (@fieldName); SELECT CONVERT(BIGINT, SCOPE_IDENTITY())", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@fieldName", sdata.Name ?? "");
                object newId = sql_cmnd.ExecuteScalar();
                if (newId != null && newId != DBNull.Value)
                {
                    ret = Convert.ToInt64(newId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: FieldInsert");

                // As in ShildInsert: on the UI thread the user may let FieldCorrectTable add column
                // defaults. Either way -1 is returned and the save has to be repeated.
                if (Dispatcher.UIThread.CheckAccess() && Common_Class.MessageBoxShow(mParent, "Ошибка добавления полей этикетки, попробовать исправить ошибку?", "Ошибка БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Error) == K_MessageBox.MessageBoxResult.Yes)
                {
                    if (FieldCorrectTable(mParent, sqConnection))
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

            if (ret <= 0)
            {
                return -1;
            }
            sdata.id = ret;
            return FieldUpdate(mParent, sdata, sqConnection, isUpdateUuid) > 0 ? ret : -1;
        }

        /// <summary>
        /// Writes every mapped column of the field row pc.id, then, when asked, its UniqueId,
        /// ShildUUID and ImageUUID. Returns 1, or -1 on error.
        /// </summary>
        static int FieldUpdate(MainWindow mParent, FieldClass pc, SqlConnection sqConnection, bool isUpdateUuid)
        {
            try
            {
                WriteColumns(sqConnection, "sFields", pc.id, FieldColumnValues(pc));
                if (isUpdateUuid)
                {
                    FieldUpdateUuids(pc, sqConnection);
                }
                return 1;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: FieldUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Saves a field edited since the snapshot copy original: only the columns that differ from
        /// it are written. Returns 1 when saved, 0 on a conflict (recorded in saveResult), -1 on
        /// error. Without a snapshot copy every column is written.
        /// </summary>
        static int FieldUpdate(MainWindow mParent, FieldClass pc, SqlConnection sqConnection, bool isUpdateUuid,
            FieldClass original, bool overwriteConflicts, DatabaseSaveResult saveResult)
        {
            if (original == null)
            {
                return FieldUpdate(mParent, pc, sqConnection, isUpdateUuid);
            }
            try
            {
                int res = WriteChangedColumns(sqConnection, "sFields", pc.id, FieldColumnValues(pc), FieldColumnValues(original),
                    overwriteConflicts, saveResult, "Поле этикетки", original.Name, pc.UniqueId);
                if (res > 0 && isUpdateUuid)
                {
                    FieldUpdateUuids(pc, sqConnection);
                }
                return res;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: FieldUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        static void FieldUpdateUuids(FieldClass pc, SqlConnection sqConnection)
        {
            SqlCommand sql_cmnd = new SqlCommand("update sFields set UniqueID = @uniqueId, ShildUUID = @shildUuid, ImageUUID = @imageUuid where id = @id", sqConnection);
            sql_cmnd.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
            sql_cmnd.Parameters.AddWithValue("@shildUuid", pc.ShildUUID);
            sql_cmnd.Parameters.AddWithValue("@imageUuid", pc.ImageUUID);
            sql_cmnd.Parameters.AddWithValue("@id", pc.id);
            sql_cmnd.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads one sImage row. Returns its file name, or "" when no row has this id or the read
        /// fails; b_image is then null and uuid Guid.Empty.
        /// </summary>
        static string ReadImage(SqlConnection sqConnection, int dbIndex, out byte[] b_image, out Guid uuid)
        {
            string fileName = "";
            b_image = null;
            uuid = Guid.Empty;
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("select * from sImage where id = @id", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@id", dbIndex);
                using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string typeName = reader.GetDataTypeName(i).ToUpper();
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "FILENAME":
                                        fileName = (string)reader.GetValue(i);
                                        break;
                                    case "UNIQUEID":
                                        uuid = GetValueGuid(reader.GetValue(i), typeName);
                                        break;
                                    case "IMGDATA":
                                        b_image = reader.IsDBNull(i) ? null : GetBytes(reader, i, "IMGDATA");
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.LogSqlCatch(ex, "MSSQL: ReadImage, field = " + fName);
                            }
                        }
                    }
                }
                return fileName;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadImage");
                uuid = Guid.Empty;
            }
            return "";
        }

        /// <summary>
        /// Stores the file name part and the image data; an empty imageUUID leaves UniqueId to the
        /// table default. Returns the new sImage id, or -1 on failure.
        /// </summary>
        static long ImageInsert(MainWindow mParent, SqlConnection sqConnection, string fImageName, Guid imageUUID, byte[] image)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand(imageUUID == Guid.Empty
                    ? "insert into sImage (fileName, imgData) values (@fileName, @image); SELECT CONVERT(BIGINT, SCOPE_IDENTITY())"
                    : "insert into sImage (fileName, UniqueId, imgData) values (@fileName, @uuid, @image); SELECT CONVERT(BIGINT, SCOPE_IDENTITY())",
                    sqConnection);
                sql_cmnd.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
                if (imageUUID != Guid.Empty)
                {
                    sql_cmnd.Parameters.AddWithValue("@uuid", imageUUID);
                }
                sql_cmnd.Parameters.Add("@image", SqlDbType.Image, image.Length).Value = image;
                object newId = sql_cmnd.ExecuteScalar();
                if (newId != null && newId != DBNull.Value)
                {
                    return Convert.ToInt64(newId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ImageInsert");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Rewrites the name and data of image picID; a non-empty imageUUID is written too. Returns
        /// picID, or -1 on error.
        /// </summary>
        static int ImageUpdate(MainWindow mParent, SqlConnection sqConnection, string fImageName, byte[] image, Guid imageUUID, int picID)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand(imageUUID == Guid.Empty
                    ? "update sImage set fileName = @fileName, imgData = @image where id = @id"
                    : "update sImage set fileName = @fileName, imgData = @image, UniqueId = @uuid where id = @id",
                    sqConnection);
                sql_cmnd.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
                if (imageUUID != Guid.Empty)
                {
                    sql_cmnd.Parameters.AddWithValue("@uuid", imageUUID);
                }
                sql_cmnd.Parameters.Add("@image", SqlDbType.Image, image.Length).Value = image;
                sql_cmnd.Parameters.AddWithValue("@id", picID);
                sql_cmnd.ExecuteNonQuery();
                return picID;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ImageUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns true only when a row was removed; errors are logged.
        /// </summary>
        static bool ImageDelete(int dbIndex, SqlConnection sqConnection)
        {
            try
            {
                SqlCommand sql_cmnd = new SqlCommand("delete from sImage where id = @id", sqConnection);
                sql_cmnd.Parameters.AddWithValue("@id", dbIndex);
                return sql_cmnd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ImageDelete");
            }
            return false;
        }
    }
}
