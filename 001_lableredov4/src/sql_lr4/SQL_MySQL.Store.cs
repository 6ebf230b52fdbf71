/*
 * Reads the MySQL label database's schema version, checks whether the current account may write to
 * it, and stores a whole project (printers, productions, labels, fields and their images) into it.
 * Each public method opens its own connection from ConnectionString, waits at most
 * CONNECTION_TIMEOUT for it, and reports failures through Logging; the save paths post message
 * boxes to the UI thread. The snapshot mShildRestored, filled by RestoreData, is state shared by
 * the methods: isDBChanged compares against it, StoreData diffs the project against it to choose
 * deletes, updates and inserts and replaces it only after a commit. StoreNewData suits an empty or
 * 5.40 database and reads the data back at the end, while StoreData needs a prior read so that ids
 * and snapshot agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        /// <summary>
        /// Returns -1 on a connection or version-read failure, 0 when the schema is older than
        /// 5.40, 1 at exactly 5.40, and 2 when newer.
        /// </summary>
        public int CheckVersion()
        {
            // The try covers building, opening and querying, so any exception, including one from
            // the connection string, becomes -1 instead of reaching the caller.
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Wait with a timeout returns without throwing while the open is still
                    // pending, so the State check below is what catches a timeout; a faulted open
                    // throws an AggregateException that the catch turns into -1.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        // GetConnectionLog is logged here rather than the full connection string.
                        Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "CheckVersion");
                        return -1;
                    }

                    // A false from GetVersion ends in the same -1 as a connection failure, so a
                    // caller cannot tell the two apart from the return value alone.
                    if (GetVersion(sqConnection, out int verNow, out int revNow))
                    {
                        // && binds tighter than ||, so this reads as verNow below 5, or verNow 5
                        // with revNow below 40. For example 4.99 and 5.39 give 0, 5.40 gives 1,
                        // and 5.41 or 6.0 give 2.
                        if ((verNow < 5) || (verNow == 5) && (revNow < 40))
                        {
                            return 0; // Нужно обновить
                        }
                        if ((verNow == 5) && (revNow == 40))
                        {
                            return 1;
                        }
                        return 2;
                    }
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: CheckVersion");
                return -1;
            }
        }

        /// <summary>
        /// Read mode only needs the database to open. Write mode also refuses a read-only server
        /// and, when the structure exists, tries an empty update, delete and insert on sVer inside
        /// a transaction that is rolled back, so a missing privilege ends up in message.
        /// </summary>
        public bool TestPermissions(bool isWriteMode, out string message)
        {
            // Set to empty first so that every successful return carries an empty message and only
            // failure paths fill it.
            message = "";

            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        message = "Ошибка подключения к MySQL.";
                        Logging.LogSqlCatch(message, "MySQL: TestPermissions");
                        return false;
                    }

                    // Read mode stops after a successful open; none of the write probes below run.
                    if (!isWriteMode)
                    {
                        return true;
                    }

                    // @@read_only is the MySQL server variable that is non-zero when the server
                    // refuses writes; the check runs before any table is touched.
                    using (MySqlCommand readOnlyCommand = new MySqlCommand("SELECT @@read_only", sqConnection))
                    {
                        if (Convert.ToInt32(readOnlyCommand.ExecuteScalar()) != 0)
                        {
                            message = "Сервер MySQL открыт только для чтения.";
                            return false;
                        }
                    }

                    // The name is compared through lower() on both sides, so the lookup finds sVer
                    // in the current DATABASE() whatever case the server stored it in; the name is
                    // passed as a parameter.
                    using (MySqlCommand tableCommand = new MySqlCommand("SELECT count(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND lower(TABLE_NAME) = lower(@tableName)", sqConnection))
                    {
                        tableCommand.Parameters.AddWithValue("@tableName", "sVer");
                        // With no sVer table the structure does not exist yet, so write mode
                        // succeeds here without any DML probe on the table.
                        if (Convert.ToInt32(tableCommand.ExecuteScalar()) == 0)
                        {
                            return true;
                        }
                    }

                    // Each statement matches no rows because of WHERE 1 = 0, but the server still
                    // checks UPDATE, DELETE, INSERT and SELECT rights on sVer; a denied right
                    // throws, and the catch puts the server's text into message.
                    using (MySqlTransaction transaction = sqConnection.BeginTransaction())
                    using (MySqlCommand command = new MySqlCommand("", sqConnection, transaction))
                    {
                        command.CommandText = "UPDATE sVer SET Version = Version WHERE 1 = 0";
                        command.ExecuteNonQuery();

                        command.CommandText = "DELETE FROM sVer WHERE 1 = 0";
                        command.ExecuteNonQuery();

                        // INSERT ... SELECT from the same table needs both INSERT and SELECT on
                        // sVer, and the false condition makes the selected set empty, so no row is
                        // added.
                        command.CommandText = "INSERT INTO sVer (Version, Revision) SELECT Version, Revision FROM sVer WHERE 1 = 0";
                        command.ExecuteNonQuery();

                        // The rollback runs only after all three probes passed; when one throws,
                        // disposing the transaction discards it instead.
                        transaction.Rollback();
                    }
                }

                // Reached only in write mode after the server was writable and all three probes on
                // an existing sVer passed.
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logging.LogSqlCatch(ex, "MySQL: TestPermissions");
                return false;
            }
        }

        /// <summary>
        /// Runs CreateOrTestDB on a fresh connection. isInit is false, so an existing sVer is only
        /// raised to 5.40, never lowered. Any failure is shown to the user and gives false.
        /// </summary>
        public bool CheckDB()
        {
            // Any exception after the open, including one thrown inside CreateOrTestDB, is logged
            // and its text shown to the user.
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "CheckDB");
                        return false;
                    }

                    // The out value of CreateOrTestDB is discarded; only its boolean decides
                    // success here.
                    if (!CreateOrTestDB(sqConnection, false, out _))
                    {
                        // MessageBoxShow is called directly here, while StoreNewData and StoreData
                        // post their boxes through Dispatcher.UIThread.InvokeAsync.
                        Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: CheckDB");
                Common_Class.MessageBoxShow(mParent, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a snapshot exists and printers, productions, shild and fields all
        /// match it element by element in the same order. Null lists on either side are replaced
        /// with empty lists.
        /// </summary>
        public bool isDBChanged(DataBaseClass mShild)
        {
            // Null lists are replaced on the argument before the snapshot check, so even a call
            // that returns false can change mShild.
            if (mShild.printer == null) mShild.printer = new List<PrinterClass>();
            // Without a snapshot nothing can be matched, so the result is false.
            if (mShildRestored == null) return false;
            if (mShildRestored.printer == null) mShildRestored.printer = new List<PrinterClass>();
            // Comparison is by position, so the same printers in another order give false: [A, B]
            // against a snapshot of [B, A] fails at index 0.
            if (mShild.printer.Count != mShildRestored.printer.Count) return false;
            for (int i = 0; i < mShild.printer.Count; i++)
            {
                if (mShild.printer[i].Compare(mShildRestored.printer[i]) == false) return false;
            }

            // Productions, labels and fields are checked the same way; the first mismatch in any
            // list ends the method with false.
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
        /// Returns the snapshot field itself rather than a copy, so a caller that edits it changes
        /// what isDBChanged and StoreData compare against.
        /// </summary>
        public DataBaseClass getRestoredDB()
        {
            return mShildRestored;
        }

        /// <summary>
        /// Writes the whole project into an empty database (the structure is created first) or
        /// one at 5.40, remapping printer and label ids, then reads it back so mShild carries the
        /// new ids.
        /// </summary>
        public bool StoreNewData(ref DataBaseClass mShild)
        {
            // A null project returns false before any connection is opened.
            if (mShild == null) return false;

            // Each Renum records the id a printer or label had in the project (LastId) and the id
            // the database gave it (NewId); the two lists translate references between rows.
            var listPrinterId = new List<Renum>();
            var listShildId = new List<Renum>();

            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "StoreNewData");
                        return false;
                    }

                    // A readable version other than exactly 5.40 refuses the store; when
                    // GetVersion fails, the structure is built with CreateOrTestDB (isInit true)
                    // and the store goes on.
                    if (GetVersion(sqConnection, out int version, out int revision))
                    {
                        if (!(version == 5 && revision == 40))
                        {
                            // InvokeAsync posts the box without waiting, so the method can return
                            // false before the user sees the message.
                            Dispatcher.UIThread.InvokeAsync(() =>
                                Common_Class.MessageBoxShow(mParent, "Версия БД не поддерживается. Обновите БД или сохраните проект в новую БД.", "Ошибка БД")
                            );
                            return false;
                        }
                    }
                    else
                    {
                        if (!CreateOrTestDB(sqConnection, true, out _))
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                                Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД")
                            );
                            return false;
                        }
                    }

                    //printer
                    if (mShild.printer != null)
                    {
                        // Printers go first because labels point at them. Each insert's returned
                        // id replaces the project id; a negative id is set back to 0 and ends the
                        // whole store with false.
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            Renum idRenum = new Renum(i);
                            // The old id must be taken before the insert overwrites it, or the
                            // label remapping below would have nothing to match.
                            idRenum.LastId = mShild.printer[i].id;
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
                            // A label whose printer is not in the table gets PrinterID 0. Example:
                            // printer 7 inserted as 12 turns PrinterID 7 into 12, while PrinterID
                            // 9 with no printer 9 becomes 0. When several entries share a LastId,
                            // the last one wins.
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

                        // Labels are remapped in a separate loop before any label insert, so every
                        // ShildInsert writes the database printer id.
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
                        // Field-to-label references can be translated only here, after listShildId
                        // was filled by the label inserts.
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
                        // A production holds three label references (ShildID, ShildResumeID,
                        // ShildPalletID), each translated through the same table; any that finds
                        // no match becomes 0, e.g. ShildResumeID 0 stays 0 unless some label had
                        // old id 0.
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

                    //fields
                    if (mShild.fields != null)
                    {
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            // The image row is written first and its returned id stored in Addin,
                            // so the following FieldInsert stores the link to the image; an image
                            // field with no image keeps its Addin.
                            if (mShild.fields[i].fType == FieldTypes.Image && mShild.fields[i].image != null)
                            {
                                mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                            }
                            // FieldInsert's returned id is not stored in the project here; the
                            // RestoreData at the end reloads the fields with their database ids.
                            FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                        }
                    }

                    //productions
                    if (mShild.productions != null)
                    {
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // Productions are inserted last, after their label references were
                            // rewritten above, and their returned ids are likewise not kept.
                            ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                        }
                    }

                    // StoreFonts receives only the font list and true; the connection opened here
                    // is not passed to it.
                    if (mShild.gfonts != null)
                    {
                        StoreFonts(mShild.gfonts, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: StoreNewData");
                // The box is posted to the UI thread and the method returns false right away.
                Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, ex.Message));
                return false;
            }

            // RestoreData also takes the snapshot that isDBChanged compares against.
            mShild = RestoreData();
            // mShild is replaced through ref with what was read back, so a failed read makes the
            // call return false even though the rows were written.
            return mShild != null;
        }

        /// <summary>
        /// Saves the differences between mShild and the snapshot of the last RestoreData in one
        /// transaction: printers, productions, labels, then fields, deletions first. An older
        /// structure (4.x, 5.0-5.39) is upgraded only with isForcedUpdate. Productions and fields
        /// write only their changed columns; without overwriteConflicts a row changed by someone
        /// else since the snapshot stops the save with the conflict in the result, and nothing is
        /// committed.
        /// </summary>
        public DatabaseSaveResult StoreData(ref DataBaseClass mShild, bool isForcedUpdate, bool overwriteConflicts)
        {
            // ProductionUpdate and FieldUpdate may write conflict details into this object; it is
            // returned as is when one of them reports a conflict.
            DatabaseSaveResult saveResult = new DatabaseSaveResult();
            // Ids handed out by inserts are cleared again when the transaction is not committed.
            List<Action> undoInserts = new List<Action>();
            // The finally block reads this flag to decide whether the id changes made during the
            // save must be undone.
            bool committed = false;
            // All eight lists must exist, in the project and in the snapshot of the last
            // RestoreData, because the diff below walks both; otherwise the save fails before
            // connecting.
            if (mShild?.printer == null || mShild.productions == null || mShild.shild == null || mShild.fields == null ||
                mShildRestored?.printer == null || mShildRestored.productions == null || mShildRestored.shild == null || mShildRestored.fields == null)
            {
                return DatabaseSaveResult.Fail("Проект не был полностью прочитан из БД.");
            }
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MySQL: {ConnectionString.GetConnectionLog()}", "StoreData");
                        return DatabaseSaveResult.Fail("Ошибка подключения к MySQL.");
                    }

                    // Versions outside the two upgrade ranges, including 5.40 itself and any newer
                    // one, go straight to the data save.
                    if (GetVersion(sqConnection, out int verNow, out int revNow)) //Проверка версии БД
                    {
                        if ((verNow == 4) || ((verNow == 5) && (revNow < 40)))
                        {
                            // Эту ветку может проходить только администратор! Обычные пользователи
                            // Не должны уметь менять структуру базы!
                            if (!isForcedUpdate) return DatabaseSaveResult.Fail("Необходимо обновить структуру БД перед сохранением.");
                            // MySQL commits DDL at once, so the structure is changed before the
                            // data transaction starts.
                            if (!CreateOrTestDB(sqConnection, true, out _))
                            {
                                Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД"));
                                return DatabaseSaveResult.Fail("Ошибка создания структуры БД.");
                            }

                            Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, $"Структура БД обновлена до версии {5}.{40}.", "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success));
                            // The version is read again after the upgrade so the Version property
                            // shows the new structure; the return value is not checked.
                            GetVersion(sqConnection, out verNow, out revNow);
                            Version = $"V{verNow}.{revNow}";
                        }
                    }
                    else
                    {
                        // Unlike StoreNewData, a failed version read does not create the structure
                        // here; the save is refused.
                        Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, "Ошибка БД", "Ошибка БД"));
                        return DatabaseSaveResult.Fail("Ошибка получения версии БД.");
                    }

                    // Commands of the helpers carry no transaction of their own; on a MySQL
                    // connection they run inside this one. Leaving the using without Commit rolls
                    // everything back.
                    using (MySqlTransaction transaction = sqConnection.BeginTransaction())
                    {
                        // Удаление устаревших данных в таблице принтеров
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            // A printer with id 0 is new in the project and is matched by Name to
                            // a snapshot row, taking its id and forcing an update: a new "P1"
                            // meets snapshot "P1" with id 5 and becomes id 5 with isUpdate true. A
                            // known id is updated only when Compare reports a difference.
                            mShild.printer[i].isUpdate = false;
                            if (mShild.printer[i].id == 0)
                            {
                                foreach (PrinterClass printNow in mShildRestored.printer)
                                {
                                    if (mShild.printer[i].Name == printNow.Name)
                                    {
                                        mShild.printer[i].id = printNow.id;
                                        mShild.printer[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (PrinterClass printNow in mShildRestored.printer)
                                {
                                    if (mShild.printer[i].id == printNow.id)
                                    {
                                        mShild.printer[i].isUpdate = !mShild.printer[i].Compare(printNow);
                                    }
                                }
                            }

                            // Printers flagged as deleted are removed in this pass, before the
                            // insert and update pass below.
                            if (mShild.printer[i].isDeleted)
                            {
                                PrinterDelete(mParent, mShild.printer[i].id, sqConnection);
                            }
                        }

                        // Snapshot printers whose id no longer appears in the project list are
                        // deleted too, which covers printers dropped from the list instead of
                        // flagged.
                        foreach (PrinterClass printNow in mShildRestored.printer)
                        {
                            if (printNow.GetIdIndex(mShild.printer) < 0)
                            {
                                PrinterDelete(mParent, printNow.id, sqConnection);
                            }
                        }

                        // Создание новых и изменение существующих записей в таблице принтеров
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            // A positive id means the row exists and is written only when isUpdate
                            // is set; any other id leads to an insert unless the printer is
                            // flagged deleted.
                            if (mShild.printer[i].id > 0)
                            {
                                if (mShild.printer[i].isUpdate) PrinterUpdate(mParent, mShild.printer[i], sqConnection);
                            }
                            else
                            {
                                if (!mShild.printer[i].isDeleted)
                                {
                                    mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                                    PrinterClass printerNew = mShild.printer[i];
                                    // Registered after the insert so that, if nothing is
                                    // committed, the printer goes back to id 0 and the next save
                                    // inserts it again instead of assuming a row that the rollback
                                    // removed.
                                    undoInserts.Add(() => printerNew.id = 0);
                                    if (mShild.printer[i].id < 0)
                                    {
                                        mShild.printer[i].id = 0;
                                        // Returning inside the transaction's using disposes it
                                        // without Commit, so the work done so far is rolled back
                                        // and the finally undoes the ids.
                                        return DatabaseSaveResult.Fail("Не удалось создать принтер.");
                                    }
                                }
                            }
                        }

                        // Удаление устаревших данных в таблице Production
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // Productions follow the printer pattern with the ID property: a new
                            // one is matched by Name to the snapshot, a known one is updated when
                            // Compare finds a difference.
                            mShild.productions[i].isUpdate = false;
                            if (mShild.productions[i].ID == 0)
                            {
                                foreach (ProductionClass prodNow in mShildRestored.productions)
                                {
                                    if (mShild.productions[i].Name == prodNow.Name)
                                    {
                                        mShild.productions[i].ID = prodNow.ID;
                                        mShild.productions[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (ProductionClass prodNow in mShildRestored.productions)
                                {
                                    if (mShild.productions[i].ID == prodNow.ID)
                                    {
                                        mShild.productions[i].isUpdate = !mShild.productions[i].Compare(prodNow);
                                    }
                                }
                            }

                            if (mShild.productions[i].isDeleted)
                            {
                                ProductionDelete(mParent, mShild.productions[i].ID, sqConnection);
                            }
                        }

                        // Snapshot productions missing from the project list are deleted.
                        foreach (ProductionClass prodNow in mShildRestored.productions)
                        {
                            if (prodNow.GetIdIndex(mShild.productions) < 0)
                            {
                                ProductionDelete(mParent, prodNow.ID, sqConnection);
                            }
                        }

                        // Создание новых и изменение существующих записей в таблице Production
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            if (mShild.productions[i].ID > 0)
                            {
                                if (mShild.productions[i].isUpdate)
                                {
                                    // The snapshot row with the same ID is the baseline
                                    // ProductionUpdate uses for writing changed columns and
                                    // spotting conflicts; it stays null if none matches.
                                    ProductionClass prod = null;
                                    foreach (ProductionClass prodNow in mShildRestored.productions)
                                    {
                                        if (prodNow.ID == mShild.productions[i].ID)
                                        {
                                            prod = prodNow;
                                        }
                                    }
                                    // A negative result is a failure, 0 a conflict recorded in
                                    // saveResult, and a positive value lets the save go on.
                                    int res = ProductionUpdate(mParent, mShild.productions[i], sqConnection, prod, overwriteConflicts, saveResult);
                                    if (res < 0)
                                    {
                                        return DatabaseSaveResult.Fail("Не удалось сохранить продукцию.");
                                    }
                                    if (res == 0)
                                    {
                                        // The conflict result goes back without Commit, so nothing
                                        // is saved; Success is set only after a commit, at the
                                        // end.
                                        return saveResult;
                                    }
                                }
                            }
                            else
                            {
                                if (!mShild.productions[i].isDeleted)
                                {
                                    mShild.productions[i].ID = ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                                    ProductionClass prodNew = mShild.productions[i];
                                    undoInserts.Add(() => prodNew.ID = 0);
                                    if (mShild.productions[i].ID < 0)
                                    {
                                        mShild.productions[i].ID = 0;
                                        return DatabaseSaveResult.Fail("Не удалось создать продукцию.");
                                    }
                                }
                            }
                        }

                        // Удаление устаревших данных в таблице этикеток
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            // Labels are matched by shildName when new and by Compare when known,
                            // then removed when flagged or missing from the project.
                            mShild.shild[i].isUpdate = false;
                            if (mShild.shild[i].id == 0)
                            {
                                foreach (ShildClass shildNow in mShildRestored.shild)
                                {
                                    if (mShild.shild[i].shildName == shildNow.shildName)
                                    {
                                        mShild.shild[i].id = shildNow.id;
                                        mShild.shild[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (ShildClass shildNow in mShildRestored.shild)
                                {
                                    if (mShild.shild[i].id == shildNow.id)
                                    {
                                        mShild.shild[i].isUpdate = !mShild.shild[i].Compare(shildNow);
                                    }
                                }
                            }

                            if (mShild.shild[i].isDeleted)
                            {
                                ShildDelete(mParent, mShild.shild[i].id, sqConnection);
                            }
                        }

                        foreach (ShildClass shildNow in mShildRestored.shild)
                        {
                            if (shildNow.GetIdIndex(mShild.shild) < 0)
                            {
                                ShildDelete(mParent, shildNow.id, sqConnection);
                            }
                        }

                        // Создание новых и изменение существующих записей в таблице этикеток
                        for (int i = 0; i < mShild.shild.Count; i++)
                        {
                            // A label flagged deleted never takes the update branch, and its else
                            // branch inserts nothing for it either.
                            if (mShild.shild[i].id > 0 && !mShild.shild[i].isDeleted)
                            {
                                if (mShild.shild[i].isUpdate)
                                {
                                    ShildUpdate(mParent, mShild.shild[i], sqConnection, false);
                                }
                            }
                            else
                            {
                                if (!mShild.shild[i].isDeleted)
                                {
                                    mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection, false);
                                    ShildClass shildNew = mShild.shild[i];
                                    undoInserts.Add(() => shildNew.id = 0);
                                    if (mShild.shild[i].id < 0)
                                    {
                                        mShild.shild[i].id = 0;
                                        return DatabaseSaveResult.Fail("Не удалось создать этикетку.");
                                    }
                                    else
                                    {
                                        // Создание полей для новых этикеток на лету
                                        if (mShild.shild[i].Fields.Count > 0)
                                        {
                                            // Fields of a newly inserted label that have neither
                                            // id nor label id are bound to the new label id and
                                            // appended to mShild.fields, so the field pass below
                                            // inserts them with the others.
                                            foreach (FieldClass fieldFX in mShild.shild[i].Fields)
                                            {
                                                if ((fieldFX.id == 0) && (fieldFX.ShildID == 0))
                                                {
                                                    fieldFX.ShildID = mShild.shild[i].id;
                                                    mShild.fields.Add(fieldFX);
                                                    // The list and field are captured for the undo,
                                                    // which removes the field again and clears its
                                                    // ShildID, so a failed save followed by a retry does
                                                    // not add it twice.
                                                    List<FieldClass> shildFields = mShild.fields;
                                                    FieldClass fieldAdded = fieldFX;
                                                    undoInserts.Add(() => { fieldAdded.ShildID = 0; shildFields.Remove(fieldAdded); });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Удаление устаревших данных в таблице полей
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            // Fields have no name matching: id 0 means new. isImageUpdate is taken
                            // from CompareImage separately, so the image bytes are rewritten only
                            // when they differ from the snapshot.
                            mShild.fields[i].isUpdate = false;
                            if (mShild.fields[i].id != 0)
                            {
                                foreach (FieldClass fieldNow in mShildRestored.fields)
                                {
                                    if (mShild.fields[i].id == fieldNow.id)
                                    {
                                        mShild.fields[i].isUpdate = !mShild.fields[i].Compare(fieldNow);
                                        mShild.fields[i].isImageUpdate = !mShild.fields[i].CompareImage(fieldNow);
                                    }
                                }
                            }
                            // Deleting an image field first deletes the image row its Addin points
                            // at, when it has one.
                            if (mShild.fields[i].isDeleted)
                            {
                                if (mShild.fields[i].fType == FieldTypes.Image)
                                {
                                    if (mShild.fields[i].Addin > 0)
                                    {
                                        ImageDelete(mShild.fields[i].Addin, sqConnection);
                                    }
                                }
                                FieldDelete(mParent, mShild.fields[i].id, sqConnection);
                            }
                        }

                        // Snapshot fields gone from the project are deleted the same way, image
                        // row included.
                        foreach (FieldClass fieldNow in mShildRestored.fields)
                        {
                            if (fieldNow.GetIdIndex(mShild.fields) < 0)
                            {
                                if (fieldNow.fType == FieldTypes.Image)
                                {
                                    if (fieldNow.Addin > 0)
                                    {
                                        ImageDelete(fieldNow.Addin, sqConnection);
                                    }
                                }
                                FieldDelete(mParent, fieldNow.id, sqConnection);
                            }
                        }

                        // Создание новых и изменение существующих записей в таблице полей
                        for (int i = 0; i < mShild.fields.Count; i++)
                        {
                            if (mShild.fields[i].id > 0 && !mShild.fields[i].isDeleted)
                            {
                                if (mShild.fields[i].isUpdate)
                                {
                                    // For an image field the image is written before the field
                                    // row: an existing one (Addin above 0) only when isImageUpdate
                                    // is set, otherwise a new row is inserted when there is a name
                                    // and data. An image change therefore reaches the database
                                    // only if Compare also reports the field as changed.
                                    if (mShild.fields[i].fType == FieldTypes.Image)
                                    {
                                        if (mShild.fields[i].Addin > 0)
                                        {
                                            if (mShild.fields[i].isImageUpdate)
                                            {
                                                ImageUpdate(mParent, sqConnection, mShild.fields[i].imageName, mShild.fields[i].image, mShild.fields[i].Addin);
                                            }
                                        }
                                        else
                                        {
                                            if ((mShild.fields[i].imageName != "") && (mShild.fields[i].image != null))
                                            {
                                                mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                                                FieldClass imageFieldUpd = mShild.fields[i];
                                                // Undo clears Addin so an uncommitted save does not
                                                // leave the field pointing at a rolled-back image
                                                // row.
                                                undoInserts.Add(() => imageFieldUpd.Addin = 0);
                                            }
                                        }
                                    }
                                    // The snapshot field with the same id is the baseline for
                                    // FieldUpdate's changed-column write and conflict check.
                                    FieldClass fieldClass = null;
                                    foreach (FieldClass fieldNow in mShildRestored.fields)
                                    {
                                        if (fieldNow.id == mShild.fields[i].id)
                                        {
                                            fieldClass = fieldNow;
                                        }
                                    }
                                    // Results follow ProductionUpdate: below 0 fails the save, 0
                                    // returns saveResult with the conflict, above 0 goes on.
                                    int resty = FieldUpdate(mParent, mShild.fields[i], sqConnection, fieldClass, overwriteConflicts, saveResult);
                                    if (resty < 0)
                                    {
                                        return DatabaseSaveResult.Fail("Не удалось сохранить поле этикетки.");
                                    }
                                    if (resty == 0)
                                    {
                                        return saveResult;
                                    }
                                }
                            }
                            else
                            {
                                if (!mShild.fields[i].isDeleted)
                                {
                                    // A new image field gets its image row first so that
                                    // FieldInsert writes the returned Addin.
                                    if (mShild.fields[i].fType == FieldTypes.Image)
                                    {
                                        if ((mShild.fields[i].imageName != "") && (mShild.fields[i].image != null))
                                        {
                                            mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                                            FieldClass imageFieldNew = mShild.fields[i];
                                            undoInserts.Add(() => imageFieldNew.Addin = 0);
                                        }
                                    }
                                    mShild.fields[i].id = FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                                    FieldClass fieldNew = mShild.fields[i];
                                    // The undo is registered even when the insert returned a
                                    // negative id, which is then reset to 0 just below anyway.
                                    undoInserts.Add(() => fieldNew.id = 0);
                                    if (mShild.fields[i].id < 0)
                                    {
                                        mShild.fields[i].id = 0;
                                        return DatabaseSaveResult.Fail("Не удалось создать поле этикетки.");
                                    }
                                }
                            }
                        }
                        // The flag is set right after Commit, so if Commit itself throws, the flag
                        // stays false and the undo actions still run.
                        transaction.Commit();
                        committed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: StoreData");
                Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, ex.Message));
                return DatabaseSaveResult.Fail(ex.Message);
            }
            finally
            {
                // The finally runs on every exit, including early returns and exceptions inside
                // the using, so every unsaved outcome clears the ids handed out and removes the
                // added fields, in the order they were registered.
                if (!committed)
                {
                    foreach (Action undo in undoInserts) undo();
                }
            }
            // The snapshot is refreshed only after a committed save.
            mShildRestored = DataBaseClass.Copy(mShild);
            // Success is set only on this path; every other return leaves it unset.
            saveResult.Success = true;
            return saveResult;
        }
    }
}
