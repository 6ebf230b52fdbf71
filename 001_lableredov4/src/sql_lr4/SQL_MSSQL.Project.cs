/*
 * Provides the SQL Server side of the label program: database version and permission checks,
 * saving the whole label data model, reading and writing orders and lines, and reloading every
 * table into memory. Each public instance method opens its own connection from ConnectionString,
 * waits up to CONNECTION_TIMEOUT for it, and logs failures through Logging.LogSqlCatch instead of
 * throwing. RestoreData and a successful StoreData store a copy of the loaded or saved model in
 * mShildRestored. StoreData compares the caller's model against that copy to decide which rows to
 * delete, update or insert, so a RestoreData call should come before the first save. Version and
 * SQLVersion are set as text from the version numbers read from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using lable_redo_v4;
using lable_redo_v4.Views;
using System.IO;
using Avalonia.Media.Imaging;
using System.Net;
using Avalonia.Threading;
using Common;
using System.Transactions;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        /// <summary>
        /// Sorts the schema version into a code: 0 means older than 5.40 and needs an upgrade, 1
        /// means exactly 5.40, 2 means newer, and -1 means no connection, an unreadable version or
        /// an exception. For example 4.90 and 5.39 give 0, 5.40 gives 1, and 5.41 or 6.0 give 2.
        /// </summary>
        public int CheckVersion()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Wait returns after the timeout even if opening has not finished, so the
                    // State test below is what turns a slow or failed open into the -1 result.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "TestDataBase");
                        return -1;
                    }

                    int verNow, revNow;
                    if (GetVersion(sqConnection, out verNow, out revNow))
                    {
                        // && binds tighter than ||, so this reads as "major below 5, or major 5
                        // with revision below 40".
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
                Logging.LogSqlCatch(ex, "MSSQL: CheckVersion");
                return -1;
            }
        }

        /// <summary>
        /// Reports whether the current login can use this database, and in write mode whether the
        /// database accepts changes. On success message stays empty. On failure it holds a Russian
        /// text for the user or the exception message, and false is returned.
        /// </summary>
        public bool TestPermissions(bool isWriteMode, out string message)
        {
            message = "";

            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString() ?? throw new InvalidOperationException("Connection string is not configured")))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        message = "Ошибка подключения к MSSQL.";
                        Logging.LogSqlCatch(message, "MSSQL: TestPermissions");
                        return false;
                    }

                    // HAS_PERMS_BY_NAME returns 1 only when the caller holds CONNECT on the
                    // current database; any other value stops the check with a permission message.
                    using (SqlCommand connectCommand = new SqlCommand("SELECT HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONNECT')", sqConnection))
                    {
                        if (Convert.ToInt32(connectCommand.ExecuteScalar()) != 1)
                        {
                            message = "Нет права CONNECT к базе MSSQL.";
                            return false;
                        }
                    }

                    if (isWriteMode)
                    {
                        // DATABASEPROPERTYEX reports READ_WRITE or READ_ONLY; a null result
                        // becomes an empty string, which fails the case-insensitive comparison and
                        // is treated as read-only.
                        using (SqlCommand writableCommand = new SqlCommand("SELECT DATABASEPROPERTYEX(DB_NAME(), 'Updateability')", sqConnection))
                        {
                            var updateability = Convert.ToString(writableCommand.ExecuteScalar()) ?? "";
                            if (!string.Equals(updateability, "READ_WRITE", StringComparison.OrdinalIgnoreCase))
                            {
                                message = "База MSSQL открыта только для чтения.";
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logging.LogSqlCatch(ex, "MSSQL: TestPermissions");
                return false;
            }
        }

        /// <summary>
        /// Proves in practice that the login may create, fill, change and drop tables. It runs each
        /// kind of statement against a throwaway table inside a transaction that is always rolled
        /// back. The first statement that fails throws, its text goes into message, and false is
        /// returned.
        /// </summary>
        public bool TestCreatePermissions(out string message)
        {
            message = "";

            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString() ?? throw new InvalidOperationException("Connection string is not configured")))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        message = "Ошибка подключения к MSSQL.";
                        Logging.LogSqlCatch(message, "MSSQL: TestCreatePermissions");
                        return false;
                    }

                    using (SqlCommand connectCommand = new SqlCommand("SELECT HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONNECT')", sqConnection))
                    {
                        if (Convert.ToInt32(connectCommand.ExecuteScalar()) != 1)
                        {
                            message = "Нет права CONNECT к базе MSSQL.";
                            return false;
                        }
                    }

                    string schema;
                    // SCHEMA_NAME() with no argument gives the caller's default schema; COALESCE
                    // and the ?? fallback both fall back to dbo when nothing is returned.
                    using (SqlCommand schemaCommand = new SqlCommand("SELECT COALESCE(SCHEMA_NAME(), 'dbo')", sqConnection))
                    {
                        schema = Convert.ToString(schemaCommand.ExecuteScalar()) ?? "dbo";
                    }

                    // Inside square brackets a closing bracket must be doubled, so a schema named
                    // a]b is written as [a]]b] and cannot end the identifier early.
                    var escapedSchema = schema.Replace("]", "]]");
                    // The N format gives 32 hex digits with no hyphens, so every run uses a fresh
                    // table name that cannot clash with a real table or with another client
                    // running the same test.
                    var tableName = $"__lr4_perm_test_{Guid.NewGuid():N}";
                    var fullTableName = $"[{escapedSchema}].[{tableName}]";

                    // All six statements share this one transaction, so the table and its row
                    // exist only inside it and are never seen by other sessions.
                    using (var transaction = sqConnection.BeginTransaction())
                    using (var command = new SqlCommand("", sqConnection, transaction))
                    {
                        command.CommandText = $"CREATE TABLE {fullTableName} (id INT NOT NULL PRIMARY KEY, value INT NOT NULL)";
                        command.ExecuteNonQuery();

                        command.CommandText = $"INSERT INTO {fullTableName} (id, value) VALUES (1, 1)";
                        command.ExecuteNonQuery();

                        command.CommandText = $"UPDATE {fullTableName} SET value = 2 WHERE id = 1";
                        command.ExecuteNonQuery();

                        command.CommandText = $"ALTER TABLE {fullTableName} ADD extra INT NULL";
                        command.ExecuteNonQuery();

                        command.CommandText = $"DELETE FROM {fullTableName} WHERE id = 1";
                        command.ExecuteNonQuery();

                        command.CommandText = $"DROP TABLE {fullTableName}";
                        command.ExecuteNonQuery();

                        // The rollback undoes the CREATE, DML and DROP together; reaching this
                        // line means every statement was allowed, which is all the method needs to
                        // know.
                        transaction.Rollback();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logging.LogSqlCatch(ex, "MSSQL: TestCreatePermissions");
                return false;
            }
        }

        /// <summary>
        /// Makes sure the database structure exists or is current by calling CreateOrTestDB on a
        /// fresh connection. Any failure or exception is shown in a message box right away, and
        /// false is returned.
        /// </summary>
        public bool CheckDB()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "TestDataBase");
                        return false;
                    }

                    bool isNew;
                    if (!CreateOrTestDB(sqConnection, true, out isNew))
                    {
                        Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: CheckDB");
                Common_Class.MessageBoxShow(mParent, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves the in-memory model in four passes, in the order printers, productions, labels and
        /// fields. Each pass first matches the caller's items against the mShildRestored copy, then
        /// deletes what was removed, then updates changed rows and inserts new ones. All writes
        /// happen inside one TransactionScope, so any early return leaves nothing committed. New
        /// ids written into the caller's objects are reset by the undo list in that case. After a
        /// commit, the saved model becomes the new mShildRestored copy.
        /// </summary>
        public DatabaseSaveResult StoreData(
            ref DataBaseClass mShild,
            bool isForcedUpdate,
            bool overwriteConflicts)
        {
            DatabaseSaveResult saveResult = new DatabaseSaveResult();
            // Ids handed out by inserts are cleared again when the transaction is not committed.
            List<Action> undoInserts = new List<Action>();
            // Set only after the scope has been disposed following Complete; the finally block
            // relies on it to decide whether in-memory ids must be rolled back.
            bool committed = false;
            try
            {
                // Every return inside this block happens before Complete is called, so disposing
                // the scope leaves the ambient transaction uncommitted. Async flow is enabled so
                // the ambient transaction is not lost across the awaited open.
                using (TransactionScope transcation =
                    new TransactionScope(TransactionScopeOption.Required,
                        TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                    {
                        sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqConnection.State != System.Data.ConnectionState.Open)
                        {
                            Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "StoreData");
                            // Returning here still passes through the finally block, but no
                            // inserts have been recorded yet, so nothing needs undoing.
                            return DatabaseSaveResult.Fail("Ошибка подключения к MSSQL.");
                        }

                        int verNow, revNow;
                        if (GetVersion(sqConnection, out verNow, out revNow)) //Проверка версии БД
                        {
                            // Only major version 4 and major version 5 below revision 40 enter the
                            // upgrade branch. isForcedUpdate must be true, otherwise the save is
                            // refused before any data is touched.
                            if ((verNow == 4) || ((verNow == 5) && (revNow < 40)))
                            {
                                // Эту ветку может проходить только администратор! Обычные пользователи
                                // Не должны уметь менять структуру базы!
                                if (!isForcedUpdate) return DatabaseSaveResult.Fail("Необходимо обновить структуру БД перед сохранением.");
                                bool isNew;
                                if (!CreateOrTestDB(sqConnection, true, out isNew))
                                {
                                    Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД"));
                                    return DatabaseSaveResult.Fail("Ошибка создания структуры БД.");
                                }

                                // The message box is queued on the Avalonia UI thread without
                                // being awaited, so the save goes on while the user sees the
                                // notice.
                                Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, $"Структура БД обновлена до версии {5}.{40}.", "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success));
                                // The version is read again so that Version reports what the
                                // database holds after CreateOrTestDB, not the number read before
                                // the upgrade.
                                GetVersion(sqConnection, out verNow, out revNow);
                                Version = $"V{verNow}.{revNow}";
                            }
                        }
                        else
                        {
                            Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, "Ошибка БД", "Ошибка БД"));
                            return DatabaseSaveResult.Fail("Ошибка получения версии БД.");
                        }

                        // STORE DATA

                        // Удаление устаревших данных в таблице принтеров
                        for (int i = 0; i < mShild.printer.Count; i++)
                        {
                            // isUpdate is recalculated on every save. A printer with id 0 has
                            // never been saved by this model, so it is matched against the copy by
                            // Name. If a row with the same name exists, the printer takes over
                            // that id and is forced into an update instead of a duplicate insert.
                            // With several matching names the loop does not stop, so the last
                            // match wins.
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
                                        // For a known id the row is rewritten only when Compare
                                        // reports a difference from the copy taken at the last
                                        // restore or save.
                                        mShild.printer[i].isUpdate = !mShild.printer[i].Compare(printNow);
                                    }
                                }
                            }

                            // Удаление устаревших данных из таблицы принтеров
                            if (mShild.printer[i].isDeleted)
                            {
                                // Printers the user marked as deleted are removed from the table
                                // here. They stay in the list, and the insert pass below skips
                                // them because of isDeleted.
                                PrinterDelete(mParent, mShild.printer[i].id, sqConnection);
                            }
                        }

                        // Printers present in the copy that GetIdIndex cannot find in the current
                        // list were dropped from the model altogether, so their rows are deleted
                        // as well.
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
                            // An id above zero means an existing row, which is written only if
                            // flagged. Any other id means a new printer, which is inserted unless
                            // it is marked deleted. PrinterInsert returns the new id, or a
                            // negative value on failure.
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
                                    // The undo action is recorded before the failure test. If a
                                    // later step fails, the printer's id returns to 0 and the next
                                    // save inserts it again rather than pointing at a row that was
                                    // rolled back.
                                    undoInserts.Add(() => printerNew.id = 0);
                                    if (mShild.printer[i].id < 0)
                                    {
                                        mShild.printer[i].id = 0;
                                        return DatabaseSaveResult.Fail("Не удалось создать принтер.");
                                    }
                                }
                            }

                        }

                        // Удаление устаревших данных в таблице Production
                        for (int i = 0; i < mShild.productions.Count; i++)
                        {
                            // Productions follow the same pattern as printers, keyed by ID and
                            // matched by Name when the ID is still 0.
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

                            // Удаление устаревших данных
                            if (mShild.productions[i].isDeleted)
                            {
                                ProductionDelete(mParent, mShild.productions[i].ID, sqConnection);
                            }
                        }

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
                                    // The row from the copy is handed to ProductionUpdate along
                                    // with overwriteConflicts and saveResult. With duplicate IDs
                                    // the last match in the copy is the one passed.
                                    ProductionClass prod = null;
                                    foreach (ProductionClass prodNow in mShildRestored.productions)
                                    {
                                        if (prodNow.ID == mShild.productions[i].ID)
                                        {
                                            prod = prodNow;
                                        }
                                    }
                                    // ProductionUpdate reports through its result: negative is a
                                    // failure, zero stops the save and returns saveResult as that
                                    // call left it, and positive lets the loop go on.
                                    int res = ProductionUpdate(mParent, mShild.productions[i], sqConnection, false, prod, overwriteConflicts, saveResult);
                                    if (res < 0)
                                    {
                                        return DatabaseSaveResult.Fail("Не удалось сохранить продукцию.");
                                    }
                                    if (res == 0)
                                    {
                                        // Returning here skips Complete, so every earlier write in
                                        // this save is discarded together with the undo of new
                                        // ids.
                                        return saveResult;
                                    }
                                }
                            }
                            else
                            {
                                if (!mShild.productions[i].isDeleted)
                                {
                                    // The false argument is passed through unchanged to
                                    // ProductionInsert. A negative return marks a failed insert
                                    // and aborts the whole save.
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
                            // Labels are matched by shildName when their id is 0 and by id
                            // otherwise, the same way as printers and productions.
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

                            // Удаление устаревших данных из таблицы этикеток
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
                            // A deleted label never reaches the update or insert calls. A label
                            // that is not deleted and has no positive id is treated as new.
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
                                            // Fields attached to a just-inserted label cannot know
                                            // its id beforehand. Each field with id 0 and ShildID
                                            // 0 gets the new label id and is added to
                                            // mShild.fields, so the field passes below insert it
                                            // in the same transaction.
                                            foreach (FieldClass fieldFX in mShild.shild[i].Fields)
                                            {
                                                if ((fieldFX.id == 0) && (fieldFX.ShildID == 0))
                                                {
                                                    fieldFX.ShildID = mShild.shild[i].id;
                                                    mShild.fields.Add(fieldFX);
                                                    List<FieldClass> shildFields = mShild.fields;
                                                    FieldClass fieldAdded = fieldFX;
                                                    // If the save later fails, the field is taken out of
                                                    // mShild.fields again and its ShildID reset, so a
                                                    // retry attaches it once more instead of adding a
                                                    // second copy.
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
                            // Fields with id 0 are not looked up in the copy, not even by name, so
                            // they are always inserted by the pass below. Known fields compare
                            // data and image separately so that an image row is rewritten only
                            // when the picture itself changed.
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
                            if (mShild.fields[i].isDeleted)
                            {
                                // For an image field, Addin holds the id of its image row. That
                                // row is deleted first and then the field itself.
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

                        // Fields from the copy that no longer appear in the current list are
                        // removed the same way, image row first.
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
                                    // An image field that already owns an image row (Addin above
                                    // zero) has that row rewritten only when CompareImage found a
                                    // difference. One without an image row gets a new one if a
                                    // name and image data are present, and Addin then stores the
                                    // returned id, cast to int.
                                    if (mShild.fields[i].fType == FieldTypes.Image)
                                    {
                                        if (mShild.fields[i].Addin > 0)
                                        {
                                            if (mShild.fields[i].isImageUpdate)
                                            {
                                                ImageUpdate(
                                                    mParent,
                                                    sqConnection,
                                                    mShild.fields[i].imageName,
                                                    mShild.fields[i].image,
                                                    mShild.fields[i].ImageUUID,
                                                    mShild.fields[i].Addin);
                                            }
                                        }
                                        else
                                        {
                                            if ((mShild.fields[i].imageName != "") && (mShild.fields[i].image != null))
                                            {
                                                mShild.fields[i].Addin = (int)ImageInsert(
                                                    mParent,
                                                    sqConnection,
                                                    mShild.fields[i].imageName, Guid.Empty,
                                                    mShild.fields[i].image);
                                                FieldClass imageFieldUpd = mShild.fields[i];
                                                // On rollback, Addin goes back to 0 because the
                                                // image row it points to will not exist.
                                                undoInserts.Add(() => imageFieldUpd.Addin = 0);
                                            }
                                        }
                                    }
                                    // The matching field from the copy is passed to FieldUpdate,
                                    // which returns results in the same scheme as
                                    // ProductionUpdate: negative fails, zero stops and returns
                                    // saveResult, positive goes on.
                                    FieldClass fieldClass = null;

                                    foreach (FieldClass fieldNow in mShildRestored.fields)
                                    {
                                        if (fieldNow.id == mShild.fields[i].id)
                                        {
                                            fieldClass = fieldNow;
                                        }
                                    }
                                    int resty = FieldUpdate(mParent, mShild.fields[i], sqConnection, false, fieldClass, overwriteConflicts, saveResult);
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
                                    if (mShild.fields[i].fType == FieldTypes.Image)
                                    {
                                        // A new image field stores its picture first, so Addin
                                        // already holds the image row id when FieldInsert writes
                                        // the field.
                                        if ((mShild.fields[i].imageName != "") && (mShild.fields[i].image != null))
                                        {
                                            mShild.fields[i].Addin = (int)ImageInsert(
                                                mParent,
                                                sqConnection,
                                                mShild.fields[i].imageName,
                                                Guid.Empty,
                                                mShild.fields[i].image);
                                            FieldClass imageFieldNew = mShild.fields[i];
                                            undoInserts.Add(() => imageFieldNew.Addin = 0);
                                        }
                                    }
                                    // A negative id from FieldInsert aborts the save; the undo
                                    // action recorded next also resets the id if a later step
                                    // fails.
                                    mShild.fields[i].id = FieldInsert(mParent, mShild.fields[i], sqConnection, false);
                                    FieldClass fieldNew = mShild.fields[i];
                                    undoInserts.Add(() => fieldNew.id = 0);
                                    if (mShild.fields[i].id < 0)
                                    {
                                        mShild.fields[i].id = 0;
                                        return DatabaseSaveResult.Fail("Не удалось создать поле этикетки.");
                                    }
                                }
                            }
                        }
                        // Complete is reached only when every pass has finished without an early
                        // return; the commit happens when the scope is disposed at the end of the
                        // using block.
                        transcation.Complete();
                    }
                }
                // Only here is the save known to be committed, so the in-memory ids are kept.
                committed = true;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: StoreData");
                // The error is logged, shown on the UI thread without waiting, and returned to the
                // caller; the finally block still runs and resets the ids.
                Dispatcher.UIThread.InvokeAsync(() => Common_Class.MessageBoxShow(mParent, ex.Message));
                return DatabaseSaveResult.Fail(ex.Message);
            }
            finally
            {
                // Runs for every early return and every exception. Each recorded action resets an
                // id, Addin or field-list entry, so the model matches the rolled-back database
                // again.
                if (!committed)
                {
                    foreach (Action undo in undoInserts) undo();
                }
            }
            // The committed model becomes the baseline for the next save, so unchanged rows are
            // not written again and removed rows are detected against what was just saved.
            mShildRestored = DataBaseClass.Copy(mShild);
            saveResult.Success = true;
            return saveResult;
        }

        /// <summary>
        /// Loads orders and lines into the given model on one connection. A null line list becomes
        /// an empty list. The result depends only on whether the orders were read, so a model with
        /// orders but no lines still counts as success.
        /// </summary>
        public bool ReadOrders(ref DataBaseClass mDBaseInfo, bool isOnlyOpened)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadOrders");
                        return false;
                    }
                    mDBaseInfo.orders = ReadOrders(sqConnection, 0, 0, isOnlyOpened);
                    mDBaseInfo.lines = ReadLineData(sqConnection, 0);
                    if (mDBaseInfo.lines == null) mDBaseInfo.lines = new List<LineInfoClass>();
                    return (mDBaseInfo.orders != null);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadOrders");
                return false;
            }
        }

        /// <summary>
        /// Updates an order with a positive ID, otherwise inserts it. It returns the value from
        /// OrderUpdate or OrderInsert, or -1 on a connection failure or an exception. With
        /// isUpdateUuids set and a positive result, the order's production link is rebuilt from its
        /// ProdUUID.
        /// </summary>
        public long UpdateOrders(OrderClass mOrder, bool isUpdateUuids)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "UpdateOrders");
                        return -1;
                    }

                    if (mOrder.ID > 0)
                    {
                        long ret = OrderUpdate(mParent, mOrder, sqConnection, isUpdateUuids);

                        // Важная логика: После обновления/добавления заказа, нужно для всех заказов проверить наличие в них
                        // ссылок на производства, если указан UUID производства по которому можно ссылку сделать.
                        if (ret > 0 & isUpdateUuids)
                        {
                            // The link is cleared first so that an order whose ProdUUID no longer
                            // matches any production ends with Production = 0 instead of keeping
                            // an old id. The value returned by OrderUpdate serves as the order id
                            // here.
                            SqlCommand comm = new SqlCommand("update sOrders set Production = 0 where id = @orderId and ProdUUID is not null", sqConnection);
                            comm.Parameters.AddWithValue("@orderId", ret);
                            comm.ExecuteNonQuery();

                            // Sets the link to the id of the production whose UniqueId equals the
                            // order's ProdUUID. Orders without a ProdUUID are left alone by both
                            // statements.
                            SqlCommand comm2 = new SqlCommand(@"update o
set o.Production = d.id
from sOrders o
join sProduction d on d.UniqueId = o.ProdUUID
where o.id = @orderId
  and o.ProdUUID is not null", sqConnection);
                            comm2.Parameters.AddWithValue("@orderId", ret);
                            comm2.ExecuteNonQuery();
                        }
                        return ret;
                    }

                    // Any order whose ID is not positive reaches this point and is inserted; the
                    // returned value is then used as the new order id for the same relinking.
                    long ret2 = OrderInsert(mParent, mOrder, sqConnection, isUpdateUuids);

                    // Важная логика: После обновления/добавления заказа, нужно для всех заказов проверить наличие в них
                    // ссылок на производства, если указан UUID производства по которому можно ссылку сделать.
                    if (ret2 > 0 & isUpdateUuids)
                    {

                        SqlCommand comm = new SqlCommand("update sOrders set Production = 0 where id = @orderId and ProdUUID is not null", sqConnection);
                        comm.Parameters.AddWithValue("@orderId", ret2);
                        comm.ExecuteNonQuery();

                        SqlCommand comm2 = new SqlCommand(@"update o
set o.Production = d.id
from sOrders o
join sProduction d on d.UniqueId = o.ProdUUID
where o.id = @orderId
  and o.ProdUUID is not null", sqConnection);
                        comm2.Parameters.AddWithValue("@orderId", ret2);
                        comm2.ExecuteNonQuery();
                    }
                    return ret2;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: UpdateOrders");
            }
            return -1;
        }

        /// <summary>
        /// Deletes one order, and its results too when isDeleteResults is set. An id of zero or
        /// less returns false without touching the database; true means the delete calls ran
        /// without throwing.
        /// </summary>
        public bool DeleteOrder(long OrderId, bool isDeleteResults)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteOrder");
                        return false;
                    }
                    if (OrderId > 0)
                    {
                        OrderDelete(mParent, OrderId, sqConnection);
                        if (isDeleteResults)
                        {
                            OrderDeleteResults(mParent, OrderId, sqConnection);
                        }
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: DeleteOrder");
                return false;
            }
        }

        /// <summary>
        /// Returns all lines, or null when the connection cannot be opened or an exception occurs,
        /// so callers must tell null apart from an empty list.
        /// </summary>
        public List<LineInfoClass> ReadLines()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadLines");
                        return null;
                    }
                    return ReadLineData(sqConnection, 0);
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadLines");
                return null;
            }
        }

        /// <summary>
        /// Reads every table into a new model on one connection and stores a copy as
        /// mShildRestored, the baseline for StoreData. It returns null on failure. ErrMessage is
        /// filled only when the connection cannot be opened; an exception leaves it empty and only
        /// the log records the step reached.
        /// </summary>
        public DataBaseClass RestoreData(out string ErrMessage)
        {
            // stepI records the last step reached; the catch block adds it to the log label, so a
            // logged failure shows how far loading got.
            int stepI = 0;
            ErrMessage = "";
            try
            {
                DataBaseClass mShild = new DataBaseClass();
                stepI = 11;
                ConnectionString.GetConnectionString();
                stepI = 12;
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // SecurityProtocol is a static setting of ServicePointManager, so this applies
                    // to the whole process, not just this connection.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        ErrMessage = "Ошибка соединения";
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "RestoreData");
                        return null;
                    }

                    stepI = 1;
                    int verNow, revNow;
                    GetVersion(sqConnection, out verNow, out revNow);
                    Version = $"V{verNow}.{revNow}";
                    // The same two variables are reused, so the database schema version must be
                    // turned into text before the server version overwrites them.
                    GetServerVersion(sqConnection, out verNow, out revNow);
                    SQLVersion = $"V{verNow}.{revNow}";

                    stepI = 2;
                    mShild.printer = ReadPrinters(sqConnection);
                    mShild.productions = ReadProduction(sqConnection);
                    mShild.shild = ReadShilds(sqConnection);
                    mShild.fields = ReadFields(sqConnection);
                    mShild.gfonts = ReadGFonts(sqConnection);

                    stepI = 3;
                    // When the database holds no fonts, the list is filled by GFonts.LoadFonts so
                    // that the fields always have a font list to be linked against.
                    if ((mShild.gfonts == null) || (mShild.gfonts.Count == 0))
                    {
                        mShild.gfonts = new List<GFonts>();
                        GFonts.LoadFonts(ref mShild.gfonts);
                    }

                    stepI = 4;
                    // Runs after the fonts are settled, so the fields are linked against the list
                    // that will actually be returned.
                    GFonts.FillGogexIndex(ref mShild.fields, mShild.gfonts);
                }
                if (mShild != null)
                {
                    mShildRestored = DataBaseClass.Copy(mShild);
                }
                else
                {
                    mShildRestored = null;
                }
                return mShild;
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "RestoreData " + stepI.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads a binary column in 2048-byte chunks and joins them into one array. For example a
        /// 5000-byte value takes reads of 2048, 2048 and 904 bytes, and the fourth read returns 0
        /// and ends the loop. Any error is logged with Location and yields null.
        /// </summary>
        static byte[] GetBytes(SqlDataReader reader, int index, string Location)
        {
            byte[] buffer = new byte[2048];
            long bytesRead;
            long fieldOffset = 0;
            var stream = new MemoryStream();
            try
            {
                // fieldOffset moves forward by the bytes actually read, so a short last chunk is
                // copied without padding.
                while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, (int)bytesRead);
                    fieldOffset += bytesRead;
                }
                // ToArray copies the data before the finally block disposes the stream, so the
                // array stays valid.
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: GetBytes from " + Location);
                return null;
            }
            finally
            {
                if (stream != null) stream.Dispose();
            }
        }

        /// <summary>
        /// Reads the single version row into a DB_Version_Class on the caller's connection. It
        /// returns null when sVer has no rows or the query fails.
        /// </summary>
        public static DB_Version_Class ReadVersion(SqlConnection sqConnection)
        {
            try
            {
                DB_Version_Class ret;

                string Sql = $"SELECT * FROM sVer";
                SqlCommand sqCommand = new SqlCommand(Sql, sqConnection);
                using (sqCommand)
                {
                    var rdr = sqCommand.ExecuteReader();
                    using (rdr)
                    {
                        int Columns = rdr.FieldCount;
                        // Only the first row is used; any further rows are ignored.
                        if (rdr.Read())
                        {
                            ret = new DB_Version_Class();
                            for (int i = 0; i < Columns; i++)
                            {
                                // Column names and type names are upper-cased so that ID, Version
                                // and Revision are found whatever their case in the table. Columns
                                // with other names are skipped.
                                var tp = rdr.GetDataTypeName(i).ToUpper();
                                object obj = rdr.GetValue(i);
                                string name = rdr.GetName(i).ToUpper();
                                try
                                {
                                    switch (name)
                                    {
                                        case "ID":
                                            ret.ID = GetValueLong(obj, tp);
                                            break;
                                        case "VERSION":
                                            ret.Version = GetValueInt(obj, tp);
                                            break;
                                        case "REVISION":
                                            ret.Revision = GetValueInt(obj, tp);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A column that cannot be converted is logged and left unset,
                                    // and the remaining columns are still read, so a partly filled
                                    // object can be returned.
                                    Logging.LogSqlCatch(ex, "MSSQL: ReadVersion get version");
                                }
                            }
                            return ret;
                        }
                    }
                    // Reached when the reader has no row at all.
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: ReadVersion");
                return null;
            }
        }
    }
}
