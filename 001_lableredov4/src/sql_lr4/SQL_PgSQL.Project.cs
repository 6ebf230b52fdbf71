/*
 * Checks a PostgreSQL project database before use and writes a whole in-memory project into a
 * database. CheckVersion, TestPermissions, CheckDB and StoreNewData each open their own
 * connection, with the wait for it bounded by CONNECTION_TIMEOUT. They report failure through a
 * return value, a message text or a message box. isDBChanged compares a project with the snapshot
 * mShildRestored, which getRestoredDB hands out and RestoreData refreshes. StoreNewData inserts
 * printers, then labels, then fields and productions, and rewrites the foreign ids through
 * old-to-new Renum lists. It then stores fonts, refreshes UUIDs and reads everything back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Avalonia.Threading;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Проверки БД проекта и запись проекта в новую БД
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Returns -1 on a connection or version-read failure, 0 when the structure is older than
        /// 5.40, 1 at exactly 5.40 and 2 when newer.
        /// </summary>
        public int CheckVersion()
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // The wait gives up after CONNECTION_TIMEOUT without cancelling the open, so
                    // the state check decides. A failed open makes Wait throw, and the catch
                    // returns -1.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "PgSQL: CheckVersion");
                        return -1;
                    }

                    if (GetVersion(sqConnection, out int verNow, out int revNow))
                    {
                        // Example: 4.90 and 5.39 give 0, 5.40 gives 1, and 5.41 or 6.0 give 2.
                        if ((verNow < 5) || ((verNow == 5) && (revNow < 40)))
                        {
                            return 0; // Нужно обновить
                        }
                        if ((verNow == 5) && (revNow == 40))
                        {
                            return 1;
                        }
                        return 2;
                    }
                    // When the version cannot be read, -1 is returned, the same as a connection
                    // failure.
                    return -1;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: CheckVersion");
                return -1;
            }
        }

        /// <summary>
        /// Checks that the user may connect to the database and, with isWriteMode, that the
        /// database accepts writes. message gets the reason of a refusal.
        /// </summary>
        public bool TestPermissions(bool isWriteMode, out string message)
        {
            message = "";
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        message = "Ошибка подключения к PostgreSQL.";
                        Common.Logging.LogSqlCatch(message, "PgSQL: TestPermissions");
                        return false;
                    }

                    using (var connectCommand = new NpgsqlCommand("SELECT has_database_privilege(current_database(), 'CONNECT')", sqConnection))
                    {
                        // Only a boolean true passes; false, NULL or a non-boolean result counts
                        // as a refusal.
                        if (!(connectCommand.ExecuteScalar() is bool canConnect && canConnect))
                        {
                            message = "Нет права CONNECT к базе PostgreSQL.";
                            return false;
                        }
                    }

                    if (isWriteMode)
                    {
                        // "on" for a standby server or a database set to read only.
                        using (var writableCommand = new NpgsqlCommand("SHOW transaction_read_only", sqConnection))
                        {
                            // Anything other than "off" is a refusal, including a null result.
                            if (!string.Equals(Convert.ToString(writableCommand.ExecuteScalar()), "off", StringComparison.OrdinalIgnoreCase))
                            {
                                message = "База PostgreSQL открыта только для чтения.";
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // An exception hands its own text back as the reason.
                message = e.Message;
                Common.Logging.LogSqlCatch(e, "PgSQL: TestPermissions");
                return false;
            }
        }

        /// <summary>
        /// Runs CreateOrTestDB with isInit on a fresh connection. Any failure is shown and gives
        /// false.
        /// </summary>
        public bool CheckDB()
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
                        Common.Logging.LogSqlCatch("Connection error,", "PgSQL: CheckDB");
                        return false;
                    }

                    // The out value from CreateOrTestDB is not needed here. The error box is shown
                    // directly on the calling thread.
                    if (!CreateOrTestDB(sqConnection, true, out _))
                    {
                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: CheckDB");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a snapshot exists and printers, products, labels and fields all
        /// match it element by element in the same order. Null lists on either side become empty
        /// lists.
        /// </summary>
        public bool isDBChanged(DataBaseClass mShild)
        {
            // The method fills missing lists in both objects as a side effect. The caller's
            // printer list is filled even when no snapshot exists. Lists are compared by position,
            // so the same items in another order give false. The first mismatch ends the check.
            if (mShild.printer == null) mShild.printer = new List<PrinterClass>();
            if (mShildRestored == null) return false;
            if (mShildRestored.printer == null) mShildRestored.printer = new List<PrinterClass>();
            if (mShild.printer.Count != mShildRestored.printer.Count) return false;
            for (int i = 0; i < mShild.printer.Count; i++)
            {
                if (mShild.printer[i].Compare(mShildRestored.printer[i]) == false) return false;
            }

            if (mShild.productions == null) mShild.productions = new List<ProductionClass>();
            if (mShildRestored.productions == null) mShildRestored.productions = new List<ProductionClass>();
            if (mShild.productions.Count != mShildRestored.productions.Count) return false;
            for (int i = 0; i < mShild.productions.Count; i++)
            {
                if (mShild.productions[i].Compare(mShildRestored.productions[i]) == false) return false;
            }

            if (mShild.shild == null) mShild.shild = new List<ShildClass>();
            if (mShildRestored.shild == null) mShildRestored.shild = new List<ShildClass>();
            if (mShild.shild.Count != mShildRestored.shild.Count) return false;
            for (int i = 0; i < mShild.shild.Count; i++)
            {
                if (mShild.shild[i].Compare(mShildRestored.shild[i]) == false) return false;
            }

            if (mShild.fields == null) mShild.fields = new List<FieldClass>();
            if (mShildRestored.fields == null) mShildRestored.fields = new List<FieldClass>();
            if (mShild.fields.Count != mShildRestored.fields.Count) return false;
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                if (mShild.fields[i].Compare(mShildRestored.fields[i]) == false) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the snapshot object itself, so changes made through the result change what
        /// isDBChanged compares against.
        /// </summary>
        public DataBaseClass? getRestoredDB()
        {
            return mShildRestored;
        }

        /// <summary>
        /// Writes the whole project into an empty database (or one at version 5.40) as new rows,
        /// with printer and label references moved to the new ids, then reads it back so mShild
        /// holds the new ids. Rows written before a failure stay.
        /// </summary>
        public bool StoreNewData(ref DataBaseClass mShild)
        {
            // A null project fails before any connection is opened.
            if (mShild == null) return false;

            // Each Renum pairs an element's old id (LastId) with the id its insert returned
            // (NewId). These lists drive the reference rewrite below.
            var listPrinterId = new List<Renum>();
            var listShildId = new List<Renum>();

            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "PgSQL: StoreNewData");
                        return false;
                    }

                    // A database without a readable sVer is taken as empty and gets the structure.
                    if (GetVersion(sqConnection, out int version, out int revision))
                    {
                        // The message is posted to the UI thread without being awaited, so false
                        // is returned before the box appears.
                        if (!(version == 5 && revision == 40))
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                                Common.Common_Class.MessageBoxShow(mParent, "Версия БД не поддерживается. Обновите БД или сохраните проект в новую БД.", "Ошибка БД")
                            );
                            return false;
                        }
                    }
                    else if (!CreateOrTestDB(sqConnection, true, out _))
                    {
                        // The structure is created only when no version could be read; a readable
                        // version other than 5.40 is refused above instead.
                        Dispatcher.UIThread.InvokeAsync(() =>
                            Common.Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД")
                        );
                        return false;
                    }

                    //printer
                    if (mShild.printer != null)
                    {
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            Renum idRenum = new Renum(i);
                            idRenum.LastId = mShild.printer[i].id;
                            // PrinterInsert returns the new id, and a negative id means failure.
                            // The failed printer's id is set to 0 and the save stops. Printers
                            // inserted before it stay in the database with their new ids in
                            // mShild.
                            mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                            idRenum.NewId = mShild.printer[i].id;
                            if (mShild.printer[i].id < 0)
                            {
                                mShild.printer[i].id = 0;
                                return false;
                            }
                            listPrinterId.Add(idRenum);
                        }
                    }

                    //shild
                    if (mShild.shild != null)
                    {
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            // Example: printers with old ids 7 and 9 inserted as 1 and 2. A label
                            // with PrinterID 9 gets 2, and one with 12 gets 0. The loop does not
                            // break, so with repeated old ids the last match wins.
                            long printerId_glob = 0;
                            foreach (Renum rn in listPrinterId)
                            {
                                if (mShild.shild[i].PrinterID == rn.LastId)
                                {
                                    printerId_glob = rn.NewId;
                                }
                            }
                            mShild.shild[i].PrinterID = printerId_glob;
                        }

                        // Labels are inserted only after every PrinterID has been rewritten, so
                        // their rows carry the new printer ids.
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            Renum idRenum = new Renum(i);
                            idRenum.LastId = mShild.shild[i].id;
                            mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection, false);
                            idRenum.NewId = mShild.shild[i].id;
                            if (mShild.shild[i].id < 0)
                            {
                                mShild.shild[i].id = 0;
                                return false;
                            }
                            listShildId.Add(idRenum);
                        }
                    }

                    //fields
                    if (mShild.fields != null)
                    {
                        // Fields are only remapped here. They are inserted further down, after the
                        // productions are remapped, with the same rule that an unmatched label id
                        // becomes 0.
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            long shildId_glob = 0;
                            foreach (Renum rn in listShildId)
                            {
                                if (mShild.fields[i].ShildID == rn.LastId)
                                {
                                    shildId_glob = rn.NewId;
                                }
                            }
                            mShild.fields[i].ShildID = shildId_glob;
                        }
                    }

                    //productions
                    if (mShild.productions != null)
                    {
                        // ShildID, ShildResumeID and ShildPalletID are each remapped on their own,
                        // so a production can point at up to three different new labels.
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            long shildId_glob = 0;
                            long shildResumeId_glob = 0;
                            long shildPalletId_glob = 0;
                            foreach (Renum rn in listShildId)
                            {
                                if (mShild.productions[i].ShildID == rn.LastId)
                                {
                                    shildId_glob = rn.NewId;
                                }
                                if (mShild.productions[i].ShildResumeID == rn.LastId)
                                {
                                    shildResumeId_glob = rn.NewId;
                                }
                                if (mShild.productions[i].ShildPalletID == rn.LastId)
                                {
                                    shildPalletId_glob = rn.NewId;
                                }
                            }
                            mShild.productions[i].ShildID = shildId_glob;
                            mShild.productions[i].ShildResumeID = shildResumeId_glob;
                            mShild.productions[i].ShildPalletID = shildPalletId_glob;
                        }
                    }

                    //fields: the image row goes first, so Addin holds its id when the field is written
                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            // Only image fields with image data get an image row. Guid.Empty is
                            // passed as the image's identifier.
                            if (mShild.fields[i].fType == FieldTypes.Image && mShild.fields[i].image != null)
                            {
                                mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                            }
                            // Every field is written after all labels exist, so its rewritten
                            // ShildID refers to an inserted row.
                            FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                        }
                    }

                    //productions
                    if (mShild.productions != null)
                    {
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // Productions go last because they refer to labels through three ids.
                            ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                        }
                    }
                }

                // Fonts are stored after the connection above is closed, through StoreFonts with
                // its flag set to true.
                if (mShild.gfonts != null)
                {
                    StoreFonts(mShild.gfonts, true);
                }

                // обновление UUID во всех таблицах
                if (!UpdateAllUUIDs(false))
                {
                    // A failed UUID update is only logged; the save still counts as successful.
                    Common.Logging.LogSqlCatch("Ошибка обновления UUID", "PgSQL: StoreNewData");
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and shown in a message box on the calling thread and
                // gives false.
                Common.Logging.LogSqlCatch(e, "PgSQL: StoreNewData");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }

            // The stored data is read back so the caller's object carries the database ids;
            // RestoreData also takes the snapshot isDBChanged compares against.
            mShild = RestoreData();
            // When reading back fails, mShild becomes null and false is returned, even though the
            // rows were written.
            return mShild != null;
        }
    }
}
