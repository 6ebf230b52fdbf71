/*
 * Writes one label field to sFields column by column, and reads, inserts, rewrites and deletes
 * rows of sImage, which hold image bytes. FieldUpdate asks information_schema for the column names
 * of sfields in table order, maps each name to a property of the FieldClass, and sends one UPDATE
 * for each mapped column; columns with no mapping are not written. Each image helper runs one
 * parameterized statement on the connection the caller passes in, and none of them opens or closes
 * it. ReadImage, ImageInsert and ImageUpdate signal failure with "" or -1 rather than an
 * exception, unless failFast is set where it exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lable_redo_v4.Views;
using Npgsql;
using NpgsqlTypes;

namespace sql_lr4
{
    /// <summary>
    /// Поля этикеток (sFields) и их изображения (sImage)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Same column-by-column scheme as ShildUpdate for sFields. With isUpdateUuid the UniqueID,
        /// ShildUUID and ImageUUID columns are written as well. Returns 1 once the column list is
        /// read and -1 after a shown error; failFast rethrows.
        /// </summary>
        static int FieldUpdate(MainWindow mParent, lable_redo_v4.FieldClass pc, NpgsqlConnection sqConnection, bool isUpdateUuid, bool failFast = false)
        {
            // Holds the value for the current column; null means the column has no mapping, so no
            // UPDATE is sent for it.
            object? kk_val = null;
            long ix = pc.id;

            // Базовый шаблон: значение и id идут параметрами
            string a_str_value = "update sFields set {0} = @value where id = @id";

            List<string> fieldList = new();
            // One command object serves both the schema query and every column update, so its text
            // and parameters are replaced on each use.
            NpgsqlCommand sqCommand = new();

            try
            {
                sqCommand.Connection = sqConnection;
                // Получим названия и последовательность всех полей записи
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sfields' ORDER BY ORDINAL_POSITION";
                // The using block closes the reader before the loop below reuses the command,
                // because a connection with an open reader cannot run another command.
                using (var reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                        fieldList.Add(reader.GetValue(0)!.ToString()!);
                }

                foreach (string s in fieldList)
                {
                    try
                    {
                        // Reset on every pass so that a value left from the previous column is
                        // never written into an unmapped one.
                        kk_val = null;
                        // Names are upper-cased before matching, so the lower-case names
                        // PostgreSQL stores for unquoted identifiers (for example "shildnum")
                        // still hit these cases.
                        switch (s.ToUpper())
                        {
                            case "SHILDNUM":
                                kk_val = pc.ShildID;
                                break;
                            case "ISUSE":
                                kk_val = pc.isUse;
                                break;
                            case "TYPE":
                                // The field type is stored as its integer value.
                                kk_val = (int)pc.fType;
                                break;
                            case "ADDIN":
                                kk_val = pc.Addin;
                                break;
                            case "FIELDNAME":
                                // Interpolation turns a null Name into "", so the text columns are
                                // always written, never skipped.
                                kk_val = $"{pc.Name}";
                                break;
                            case "X":
                                kk_val = pc.Xmm;
                                break;
                            case "Y":
                                kk_val = pc.Ymm;
                                break;
                            case "W":
                                kk_val = pc.Wmm;
                                break;
                            case "H":
                                kk_val = pc.Hmm;
                                break;
                            case "ANGLE":
                                kk_val = pc.Angle;
                                break;
                            case "SFORMAT":
                                kk_val = $"{pc.sFormat}";
                                break;
                            case "SFONTSIZE":
                                kk_val = pc.FontSize;
                                break;
                            case "SFONTNAME":
                                kk_val = $"{pc.FontName}";
                                break;
                            case "CONTENT":
                                kk_val = $"{pc.Content}";
                                break;
                        }
                        // Columns with no case here, such as id and the UUID columns, stay
                        // untouched in this loop.
                        if (kk_val != null)
                        {
                            // The column name goes into the SQL text because an identifier cannot
                            // be a parameter; for "X" this gives "update sFields set X = @value
                            // where id = @id".
                            sqCommand.CommandText = string.Format(a_str_value, s);
                            // Needed because the command is reused; without it, @value and @id
                            // would be added again on every column.
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@value", kk_val);
                            sqCommand.Parameters.AddWithValue("@id", ix);
                            sqCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exception)
                    {
                        // With failFast the first failing column ends the loop, leaving the
                        // columns before it already written, and the outer catch rethrows it.
                        if (failFast)
                        {
                            throw;
                        }
                        // Otherwise the error is logged and the next column is tried; the method
                        // still returns 1.
                        Common.Logging.LogSqlCatch(exception, "FieldUpdate, field = " + s);
                    }
                }

                if (isUpdateUuid)
                {
                    // A fresh command replaces the reused one, so the parameters of the last
                    // column update do not carry over.
                    sqCommand = new NpgsqlCommand("Update sFields set UniqueID = @uniqueId, ShildUUID = @shildUuid, ImageUUID = @imageUuid where id = @id", sqConnection);
                    sqCommand.Parameters.AddWithValue("@uniqueId", pc.UniqueId);
                    sqCommand.Parameters.AddWithValue("@shildUuid", pc.ShildUUID);
                    sqCommand.Parameters.AddWithValue("@imageUuid", pc.ImageUUID);
                    sqCommand.Parameters.AddWithValue("@id", ix);
                    sqCommand.ExecuteNonQuery();
                }

                // Reached even when some columns failed and were only logged.
                return 1;
            }
            catch (Exception e)
            {
                // The outer catch covers the schema query and the UUID update.
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "FieldUpdate");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Loads one sImage row. Returns its file name, or "" when no row matches or the read fails;
        /// b_image is then null and uuid Guid.Empty.
        /// </summary>
        private static string ReadImage(NpgsqlConnection sqConnection, int dbIndex, out byte[] b_image, out Guid uuid)
        {
            string imageName = "";
            b_image = null;
            uuid = Guid.Empty;
            try
            {
                var sqCommand = new NpgsqlCommand("select fileName, UniqueId, imgData from sImage where id = @id", sqConnection);
                sqCommand.Parameters.AddWithValue("@id", dbIndex);
                using (var reader = sqCommand.ExecuteReader())
                {
                    // Only the first matching row is read.
                    if (reader.Read())
                    {
                        imageName = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        // GetValueGuid gets the raw value together with the upper-cased type name,
                        // as in the other readers of this class.
                        uuid = GetValueGuid(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper());
                        // A NULL imgData leaves b_image null even though the row exists.
                        b_image = reader.IsDBNull(2) ? null : (byte[])reader.GetValue(2);
                    }
                }
                // A missing row also returns "" with the out values at their defaults, so callers
                // cannot tell it apart from a failure.
                return imageName;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ReadImage");
                // Reset again because the failure may come after uuid or b_image were already set
                // from the row.
                b_image = null;
                uuid = Guid.Empty;
            }
            return "";
        }

        /// <summary>
        /// Stores the file name part and the bytes and returns the new id, -1 on error. With an
        /// empty imageUUID the UniqueId column keeps the default of the table. failFast hands the
        /// error to the caller.
        /// </summary>
        private static int ImageInsert(MainWindow mParent, NpgsqlConnection sqConnection, string fImageName, Guid imageUUID, byte[] image, bool failFast = false)
        {
            try
            {
                var sqCommand = new NpgsqlCommand
                {
                    Connection = sqConnection,
                    CommandText = imageUUID == Guid.Empty
                        ? "INSERT INTO sImage (fileName, imgData) VALUES (@fileName, @image) RETURNING id"
                        : "INSERT INTO sImage (fileName, UniqueId, imgData) VALUES (@fileName, @uuid, @image) RETURNING id"
                };
                // Only the file name part is stored: "/img/logo.png" becomes "logo.png", and a
                // null name becomes "".
                sqCommand.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName ?? "") ?? "");
                if (imageUUID != Guid.Empty)
                {
                    sqCommand.Parameters.AddWithValue("@uuid", imageUUID);
                }
                // The bytes are sent with an explicit bytea type.
                sqCommand.Parameters.Add("@image", NpgsqlDbType.Bytea).Value = image;
                // RETURNING id makes ExecuteScalar yield the id of the new row.
                return Convert.ToInt32(sqCommand.ExecuteScalar());
            }
            catch (Exception e)
            {
                if (failFast)
                {
                    throw;
                }
                Common.Logging.LogSqlCatch(e, "ImageInsert");
                // The message box is shown only on the UI thread; called from another thread, the
                // error is only logged.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    Common.Common_Class.MessageBoxShow(mParent, e.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Rewrites the name and bytes of image picID in place. Returns picID, or -1 on error.
        /// </summary>
        private static int ImageUpdate(MainWindow mParent, NpgsqlConnection sqConnection, string fImageName, byte[] image, int picID)
        {
            try
            {
                var sqCommand = new NpgsqlCommand("update sImage set fileName = @fileName, imgData = @image where id = @id", sqConnection);
                sqCommand.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName ?? "") ?? "");
                sqCommand.Parameters.Add("@image", NpgsqlDbType.Bytea).Value = image;
                sqCommand.Parameters.AddWithValue("@id", picID);
                // The number of affected rows is not checked, so an id with no row still returns
                // picID.
                sqCommand.ExecuteNonQuery();
                return picID;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ImageUpdate");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// True only when a row was removed; errors are logged, not shown.
        /// </summary>
        private static bool ImageDelete(int dbIndex, NpgsqlConnection sqConnection)
        {
            try
            {
                var sqCommand = new NpgsqlCommand("delete from sImage where id = @id", sqConnection);
                sqCommand.Parameters.AddWithValue("@id", dbIndex);
                // ExecuteNonQuery gives the number of deleted rows; zero means no row had that id.
                return sqCommand.ExecuteNonQuery() > 0;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "ImageDelete");
            }
            return false;
        }
    }
}
