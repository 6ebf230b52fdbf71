/*
 * Reads and rewrites the font table sGFonts, opening a new SqlConnection for each public call.
 * Both public methods wait for the open, log and return null when it fails or anything throws, and
 * leave row parsing to ReadGFonts. StoreFonts syncs in three passes over one connection: it
 * deletes the fonts flagged deleted, deletes stored rows whose id is absent from the list, then
 * inserts or updates, and finally reads the table back. FontDeleteById has no handler of its own,
 * so a failing delete ends the whole sync through the outer catch. Commands already run stay in
 * the database, as no transaction is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Common;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Returns the fonts stored in sGFonts, or null when the database cannot be read.
        /// </summary>
        public List<GFonts>? ReadFontsFromDb()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Task.Wait(int) takes milliseconds and returns false on timeout instead of
                    // throwing, so the State check turns a timeout into null. A faulted open
                    // throws from Wait and lands in the catch.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadFontsFromDb");
                        return null;
                    }
                    return ReadGFonts(sqConnection);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadFontsFromDb");
                return null;
            }
        }

        /// <summary>
        /// Brings sGFonts in line with listFonts: fonts flagged deleted and stored fonts missing
        /// from the list are deleted, fonts with id 0 (every font when isNewDBase) are inserted,
        /// fonts flagged isUpdate are rewritten. Font data of 10 bytes or fewer counts as absent.
        /// Returns the table as read afterwards, or null on failure.
        /// </summary>
        public List<GFonts>? StoreFonts(List<GFonts> listFonts, bool isNewDBase)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Same open pattern as ReadFontsFromDb: a timeout gives null before any row is
                    // touched.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "StoreFonts");
                        return null;
                    }

                    // The stored list is read before any change, so the sync compares against the
                    // rows as they were on entry.
                    List<GFonts> listFontsBase = ReadGFonts(sqConnection);

                    if (listFonts != null)
                    {
                        foreach (GFonts font in listFonts)
                        {
                            // Only fonts that already have a stored row (id above 0) are deleted
                            // in this pass.
                            if (font.isDeleted && font.id > 0)
                            {
                                FontDeleteById(font.id, sqConnection);
                                // Both flags are cleared; with id still above 0 and isUpdate
                                // false, the last pass skips this font unless isNewDBase is set.
                                font.isUpdate = font.isDeleted = false;
                            }
                        }
                    }

                    if (listFontsBase != null)
                    {
                        // Each stored row is checked by id against every listed font. Example:
                        // stored ids 3, 5 and 8 with listed ids 3, 8 and 0 remove only row 5.
                        foreach (GFonts fontBase in listFontsBase)
                        {
                            bool isInList = false;
                            if (listFonts != null)
                            {
                                foreach (GFonts font in listFonts)
                                {
                                    if (font.id == fontBase.id) isInList = true;
                                }
                            }
                            if (!isInList)
                            {
                                // Rows the caller never loaded are removed too, so listFonts must
                                // hold the whole table and not a subset.
                                FontDeleteById(fontBase.id, sqConnection);
                            }
                        }
                    }

                    if (listFonts != null)
                    {
                        foreach (GFonts font in listFonts)
                        {
                            // Example: a 4-byte array gives isData false. An update then leaves
                            // the stored fontData as it is, and an insert omits that column.
                            bool isData = font.fontData != null && font.fontData.Length > 10;
                            string query;
                            // With isNewDBase every listed font is inserted whatever its id.
                            // font.id is not among the inserted columns.
                            if ((font.id == 0) || isNewDBase)
                            {
                                query = isData
                                    ? "INSERT INTO sGFonts (fileName, TSC_Name, Godex_Name, isUser, fontData) VALUES (@fileName, @tscName, @godexName, @isUser, @fontData)"
                                    : "INSERT INTO sGFonts (fileName, TSC_Name, Godex_Name, isUser) VALUES (@fileName, @tscName, @godexName, @isUser)";
                            }
                            else if (font.isUpdate)
                            {
                                query = isData
                                    ? "UPDATE sGFonts SET fileName = @fileName, TSC_Name = @tscName, Godex_Name = @godexName, isUser = @isUser, fontData = @fontData WHERE id = @id"
                                    : "UPDATE sGFonts SET fileName = @fileName, TSC_Name = @tscName, Godex_Name = @godexName, isUser = @isUser WHERE id = @id";
                            }
                            else
                            {
                                // A stored font that is neither new nor flagged isUpdate runs no
                                // command.
                                continue;
                            }

                            SqlCommand sql_cmnd = new SqlCommand(query, sqConnection);
                            sql_cmnd.Parameters.AddWithValue("@fileName", font.FileName ?? "");
                            sql_cmnd.Parameters.AddWithValue("@tscName", font.TscName ?? "");
                            sql_cmnd.Parameters.AddWithValue("@godexName", font.GodexName ?? "");
                            sql_cmnd.Parameters.AddWithValue("@isUser", font.isUser);
                            // @id is added for every command, but the INSERT texts do not
                            // reference it.
                            sql_cmnd.Parameters.AddWithValue("@id", font.id);
                            if (isData)
                            {
                                // SqlDbType.Image with the array length sends the bytes as one
                                // binary parameter of that size.
                                sql_cmnd.Parameters.Add("@fontData", SqlDbType.Image, font.fontData.Length).Value = font.fontData;
                            }
                            sql_cmnd.ExecuteNonQuery();
                        }
                    }

                    // Read back so the caller gets the ids the database gave the new fonts.
                    return ReadGFonts(sqConnection);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: StoreFonts");
                return null;
            }
        }

        /// <summary>
        /// No try/catch: an error reaches the caller's handler, and in StoreFonts that ends the
        /// sync.
        /// </summary>
        static void FontDeleteById(long id, SqlConnection sqConnection)
        {
            SqlCommand sql_cmnd = new SqlCommand("delete from sGFonts where id = @id", sqConnection);
            sql_cmnd.Parameters.AddWithValue("@id", id);
            sql_cmnd.ExecuteNonQuery();
        }
    }
}
