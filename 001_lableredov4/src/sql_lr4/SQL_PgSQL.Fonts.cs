/*
 * Reads and saves the printer fonts kept in sGFonts. Each public method opens its own connection
 * from ConnectionString, waits at most CONNECTION_TIMEOUT for it, and returns null when the
 * connection does not open or any step throws. StoreFonts works in a fixed order: it reads the
 * stored rows, deletes flagged fonts, deletes stored fonts that are no longer in the list, inserts
 * or rewrites the rest, and reads the table back. FontDelete has no catch of its own, so its
 * errors end StoreFonts through its catch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace sql_lr4
{
    /// <summary>
    /// Шрифты (sGFonts)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Returns the whole font table, or null when the connection does not open or the read
        /// fails.
        /// </summary>
        public List<Common.GFonts>? ReadFontsFromDb()
        {
            try
            {
                // A missing connection string throws here and ends in the catch below, which
                // returns null.
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // Wait returns without throwing when the timeout passes, so the state check
                    // below catches a connection that has not opened; if the open itself fails,
                    // Wait throws instead.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "ReadFontsFromDb");
                        return null;
                    }
                    return ReadGFonts(sqConnection);
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReadFontsFromDb");
                return null;
            }
        }

        /// <summary>
        /// Brings sGFonts in line with listFonts: fonts marked deleted and stored fonts whose id is
        /// missing from the list are deleted, fonts with id 0 (every font with isNewDBase) are
        /// inserted, fonts with isUpdate are rewritten. Font data of 10 bytes or fewer is not
        /// written. Returns the table as read back, or null when a step fails; steps done before
        /// stay done.
        /// </summary>
        public List<Common.GFonts>? StoreFonts(List<Common.GFonts> listFonts, bool isNewDBase)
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
                        Common.Logging.LogSqlCatch("Connection error,", "StoreFonts");
                        return null;
                    }

                    // Read before any change, so the deletes below compare against the rows on entry.
                    var listFontsBase = ReadGFonts(sqConnection);

                    if (listFonts != null)
                    {
                        foreach (var gFont in listFonts)
                        {
                            // Only fonts already stored (id above 0) can be deleted here.
                            if (gFont.isDeleted && gFont.id > 0)
                            {
                                FontDelete(sqConnection, gFont.id);
                                // Clearing isUpdate keeps the later pass from rewriting the row
                                // just removed, unless isNewDBase forces every font to be
                                // inserted.
                                gFont.isUpdate = gFont.isDeleted = false;
                            }
                        }
                    }

                    if (listFontsBase != null)
                    {
                        foreach (var baseFont in listFontsBase)
                        {
                            // A null list removes every stored font. Example: stored ids 1, 2 and
                            // 3 and a list with ids 1, 3 and 0 delete id 2.
                            if (listFonts == null || !listFonts.Exists(font => font.id == baseFont.id))
                            {
                                FontDelete(sqConnection, baseFont.id);
                            }
                        }
                    }

                    if (listFonts != null)
                    {
                        foreach (var gFont in listFonts)
                        {
                            // Data of 10 bytes or fewer is treated as no data, so the fontData
                            // column is left out of the statement.
                            bool isData = gFont.fontData != null && gFont.fontData.Length > 10;
                            NpgsqlCommand cmd;
                            // With isNewDBase every font is inserted whatever its id; the id is
                            // never written, so the table gives each row a new one.
                            if ((gFont.id == 0) | isNewDBase)
                            {
                                cmd = new NpgsqlCommand(isData
                                    ? "INSERT INTO sGFonts (fileName, TSC_Name, Godex_Name, isUser, fontData) VALUES (@fileName, @tscName, @godexName, @isUser, @fontData)"
                                    : "INSERT INTO sGFonts (fileName, TSC_Name, Godex_Name, isUser) VALUES (@fileName, @tscName, @godexName, @isUser)", sqConnection);
                            }
                            else if (gFont.isUpdate)
                            {
                                cmd = new NpgsqlCommand(isData
                                    ? "UPDATE sGFonts SET fileName = @fileName, TSC_Name = @tscName, Godex_Name = @godexName, isUser = @isUser, fontData = @fontData WHERE id = @id"
                                    : "UPDATE sGFonts SET fileName = @fileName, TSC_Name = @tscName, Godex_Name = @godexName, isUser = @isUser WHERE id = @id", sqConnection);
                                cmd.Parameters.AddWithValue("@id", gFont.id);
                            }
                            else
                            {
                                // Fonts that are neither new nor marked for update are left as
                                // stored.
                                continue;
                            }
                            // Null names are stored as "".
                            cmd.Parameters.AddWithValue("@fileName", gFont.FileName ?? "");
                            cmd.Parameters.AddWithValue("@tscName", gFont.TscName ?? "");
                            cmd.Parameters.AddWithValue("@godexName", gFont.GodexName ?? "");
                            cmd.Parameters.AddWithValue("@isUser", gFont.isUser);
                            if (isData)
                            {
                                // The null-forgiving operator rests on isData, which already
                                // checked fontData for null.
                                cmd.Parameters.Add("@fontData", NpgsqlDbType.Bytea).Value = gFont.fontData!;
                            }
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Read back so the caller gets the ids given to new fonts.
                    return ReadGFonts(sqConnection);
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: StoreFonts");
                return null;
            }
        }

        private static void FontDelete(NpgsqlConnection sqConnection, long id)
        {
            var cmd = new NpgsqlCommand("delete from sGFonts where id = @id", sqConnection);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }
}
