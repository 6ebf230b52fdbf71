/*
 * Saves and loads the label data set (printers, products, labels, fields with their images, and
 * fonts) against a PostgreSQL database through Npgsql. RestoreData reads every table into a
 * DataBaseClass and keeps a copy in mShildRestored. StoreData later diffs the edited set against
 * that copy and deletes, updates or inserts rows table by table, in the order printers, products,
 * labels, fields. It replaces the copy only after a complete pass, so StoreData needs a successful
 * RestoreData first: a null mShildRestored makes it return false. Optional conflict checking reads
 * the live rows and hands them to the checker shared with the SQLite implementation. The row
 * helpers work on the connection passed to them, log failures through LogSqlCatch and often show
 * them in a message box to mParent.
 */
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using static Common.Logging;

namespace sql_lr4
{
    /// <summary>
    /// Работа с БДо Postgress SQL
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Сохранить данные в БД
        /// </summary>
        /// <param name="mShild">класс с данными</param>
        /// <returns></returns>
        public bool StoreData(ref DataBaseClass mShild, bool isForcedUpdate, bool overwriteConflicts = false, DatabaseSaveResult? saveResult = null)
        {
            // Cleared at the start so that a caller reading LastStoreError after a failure sees
            // only a message set by this call. Only the two version checks below set it; every
            // other failure leaves it empty.
            LastStoreError = "";
            try
            {
                // A null provider and a null string from it both lead to the exception below. The
                // outer catch turns that exception into a queued message box, a log entry and a
                // false result.
                string? connStr = ConnectionString?.GetConnectionString();
                if (connStr == null) 
                {
                    throw new InvalidOperationException("Connection string is not configured");
                }

                // The connection is disposed when the using block ends, including on every early
                // return inside it.
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // Wait with a millisecond timeout returns false instead of throwing when the
                    // open does not finish in time, so the State check that follows is what
                    // detects a timeout. An open that fails outright throws out of Wait and
                    // reaches the outer catch instead.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogSqlCatch("Connection error,", "StoreData");
                        return false;
                    }

                    // GetVersionSQL reports the server version as one integer, and a negative
                    // value is handled as a failed connection. This message box is called directly
                    // on the current thread, not through the dispatcher.
                    int VersionServer = GetVersionSQL(sqConnection);
                    if (VersionServer < 0)
                    {
                        _ = Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу БД");
                        return false;
                    }
                    // The server version is recorded before the minimum test, so it is stored even
                    // when the server is then rejected.
                    UpdateServerVersion(VersionServer);
                    // The integer is split as major * 10000 + minor. For example, 130002 gives
                    // VersionMajor 13 and VersionMinor 2, and 160000 gives 16 and 0.
                    int VersionMinor = VersionServer % 10000;
                    int VersionMajor = VersionServer / 10000;

                    // Servers below major version 13 are refused before any table is read or
                    // written.
                    if (VersionMajor < 13)
                    {
                        string versionError = $"Версия БД {VersionMajor}.{VersionMinor} меньше минимальной (13.0)";
                        LastStoreError = versionError;
                        LogSqlCatch(versionError, "PgSQL: StoreData");
                        // InvokeAsync posts the box to the Avalonia UI thread, and
                        // GetAwaiter().GetResult() blocks this thread until that posted action has
                        // run. The message is therefore queued before false is returned.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            _ = Common_Class.MessageBoxShow(mParent, versionError, "Ошибка БД");
                        }).GetAwaiter().GetResult();
                        return false;
                    }
                    // From here on, VersionMajor and VersionMinor are reused for the version of
                    // the application's table structure, which overwrites the server numbers. A
                    // false result means that version could not be read, and the else branch ends
                    // the save.
                    if (GetVersion(sqConnection, out VersionMajor, out VersionMinor))
                    {
                        // Any 4.x structure, and 5.x below 5.40, has to be upgraded before data
                        // can be saved into it.
                        if ((VersionMajor == 4) || ((VersionMajor == 5) && (VersionMinor < 40)))
                        {
                            // Without isForcedUpdate, the outdated structure is only reported and
                            // nothing is written. The caller has to call again with isForcedUpdate
                            // set to get the upgrade.
                            if(!isForcedUpdate)
                            {
                                string versionError = $"Версия БД {VersionMajor}.{VersionMinor} устарела. Сохраните проект в новую БД или выполните обновление структуры БД.";
                                LastStoreError = versionError;
                                LogSqlCatch(versionError, "PgSQL: StoreData");
                                Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    _ = Common_Class.MessageBoxShow(mParent, versionError, "Ошибка БД");
                                }).GetAwaiter().GetResult();
                                return false;
                            }
                            else
                            {
                                // CreateOrTestDB runs on the open connection with true as its
                                // second argument. A false result aborts the save before any data
                                // row is touched.
                                if (!CreateOrTestDB(sqConnection, true, out bool _))
                                {
                                    // Unlike the version errors above, the InvokeAsync result is
                                    // discarded here. The box is queued and false is returned
                                    // without waiting for it.
                                    _ = Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        _ = Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                                    });
                                    return false;
                                }
                                _ = Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The version in this message is always the fixed text 5.40,
                                    // not the numbers read back afterwards.
                                    _ = Common_Class.MessageBoxShow(mParent, $"Структура БД обновлена до версии {5}.{40}.",
                                    "Обновление БД",
                                    K_MessageBox.MessageBoxButtons.Ok,
                                    K_MessageBox.MessageBoxType.Success);
                                });
                                // The structure version is read again after the upgrade so that
                                // Version shows the new numbers. On the path without an upgrade,
                                // StoreData leaves Version unchanged.
                                _ = GetVersion(sqConnection, out VersionMajor, out VersionMinor);
                                Version = $"V{VersionMajor}.{VersionMinor}";
                            }
                        }
                    }
                    else
                    {
                        // A structure version that cannot be read is reported in a queued box, and
                        // nothing is saved.
                        _ = Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            _ = Common_Class.MessageBoxShow(mParent, "Ошибка БД", "Ошибка БД");
                        });
                        return false;
                    }
                    // определение изменений
                    if (mShild.printer == null || mShildRestored == null || mShildRestored.printer == null)
                    {
                        // A null printer list on either side, or no snapshot from RestoreData at
                        // all, stops the save before any data row changes. A forced structure
                        // upgrade above may already have run by then.
                        return false;
                    }
                    // Записи, изменённые и здесь, и другим пользователем, проверяются до записи, как в SQLite.
                    if (saveResult != null && !CheckStoreConflicts(sqConnection, mShild, overwriteConflicts, saveResult))
                    {
                        // Conflicts are checked only when the caller passes a saveResult, and that
                        // object is handed on to the checker. A false result returns before any
                        // table is written. With overwriteConflicts set, the checker may already
                        // have put deleted rows back through the RowRestore callback.
                        return false;
                    }

                    // First printer pass: each item's isUpdate is recomputed against the snapshot,
                    // and items marked deleted are removed from the database right away.
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                        // This reset makes an item that matches nothing in the snapshot end the
                        // pass with isUpdate false.
                        mShild.printer[i].isUpdate = false;
                        // A printer with id 0 has never been saved. If the snapshot holds a
                        // printer with the same Name, the new item takes over that row's id and is
                        // flagged for update instead of being inserted. The loop does not stop at
                        // the first hit, so with duplicate names the last matching snapshot entry
                        // wins.
                        if (mShild.printer[i].id == 0)  //определение новых принтеров  
                        {
                            foreach (PrinterClass prn in mShildRestored.printer)
                            {
                                if (mShild.printer[i].Name == prn.Name)
                                {
                                    mShild.printer[i].id = prn.id;
                                    mShild.printer[i].isUpdate = true;
                                }
                            }
                        }
                        else
                        {
                            foreach (PrinterClass prn in mShildRestored.printer)
                            {
                                // For a saved printer, the snapshot entry with the same id
                                // decides: isUpdate becomes true only when Compare reports a
                                // difference.
                                if (mShild.printer[i].id == prn.id)
                                {
                                    // определение изменения принтеров
                                    mShild.printer[i].isUpdate = !mShild.printer[i].Compare(prn);
                                }
                            }
                        }
                        if (mShild.printer[i].isDeleted)
                        {
                            // The delete result is ignored here. PrinterDelete logs and shows its
                            // own failures.
                            _ = PrinterDelete(mParent, mShild.printer[i].id, sqConnection);
                        }
                    }
                    foreach (PrinterClass prn in mShildRestored.printer)
                    {
                        // Snapshot printers for which GetIdIndex gives a negative result in the
                        // current list, or which carry the deleted flag in the snapshot, are
                        // deleted too. A printer already deleted in the loop above receives a
                        // second delete by the same id.
                        if (prn.GetIdIndex(mShild.printer) < 0 || prn.isDeleted)
                        {
                            _ = PrinterDelete(mParent, prn.id, sqConnection);
                        }
                    }

                    //обновление изменений
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                        // Second pass: rows that have an id are rewritten only when flagged. Rows
                        // without an id are inserted unless they are marked deleted.
                        if (mShild.printer[i].id > 0)
                        {
                            // обновление существующих принтеров
                            if (mShild.printer[i].isUpdate)
                            {
                                // The row count from PrinterUpdate is ignored, so an id that no
                                // longer exists updates nothing and raises no error.
                                _ = PrinterUpdate(mParent, mShild.printer[i], sqConnection);
                            }
                        }
                        //вставка новых принтеров
                        else if (!mShild.printer[i].isDeleted)
                        {
                            // The id from RETURNING replaces the 0, so later saves treat the
                            // printer as existing. PrinterInsert yields -1 on any failure.
                            mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                            if (mShild.printer[i].id < 0)  // обнуление если ошибка вствки
                            {
                                // On failure the id goes back to 0 and the whole save stops here.
                                // Rows written earlier in this call stay in the database, and
                                // mShildRestored is not replaced, so the next StoreData diffs
                                // against the old snapshot again.
                                mShild.printer[i].id = 0;
                                return false;
                            }
                        }
                    }

                    // определение изменений
                    if (mShild.productions == null || mShildRestored == null || mShildRestored.productions == null)
                    {
                        // Products need both lists, the same as printers. When this returns false,
                        // the printers have already been written.
                        return false;
                    }
                    // Products go through the same two passes as printers. They are matched by
                    // Name while unsaved and by ID once saved.
                    for (int i = 0; i < mShild.productions.Count; i++)
                    {
                        mShild.productions[i].isUpdate = false;
                        // An unsaved product adopts the ID of a snapshot product with the same
                        // name and is flagged for update. With duplicate names, the last match
                        // wins.
                        if (mShild.productions[i].ID == 0)  //определение новых продуктов 
                        {
                            foreach (ProductionClass prod in mShildRestored.productions)
                            {
                                if (mShild.productions[i].Name == prod.Name)
                                {
                                    mShild.productions[i].ID = prod.ID;
                                    mShild.productions[i].isUpdate = true;
                                }
                            }
                        }

                        else
                        {
                            foreach (ProductionClass prod in mShildRestored.productions)
                            {
                                if (mShild.productions[i].ID == prod.ID)
                                {
                                    // определение изменения продуктов
                                    mShild.productions[i].isUpdate = !mShild.productions[i].Compare(prod);
                                }
                            }
                        }

                        if (mShild.productions[i].isDeleted)
                        {
                            // Deleted products are removed at once. ProductionDelete reports its
                            // own failures, and its result is not checked.
                            _ = ProductionDelete(mParent, mShild.productions[i].ID, sqConnection);
                        }
                    }
                    foreach (ProductionClass prod in mShildRestored.productions)
                    {
                        // Unlike the printer pass, a snapshot product is deleted here only when it
                        // is missing from the current list. The snapshot's own deleted flag is not
                        // consulted.
                        if (prod.GetIdIndex(mShild.productions) < 0)
                        {
                            _ = ProductionDelete(mParent, prod.ID, sqConnection);
                        }
                    }
                    //обновление изменений
                    for (int i = 0; i < mShild.productions.Count; i++)
                    {
                        // Products with a positive ID are rewritten only when the first pass set
                        // isUpdate.
                        if (mShild.productions[i].ID > 0)
                        {
                            // обновление существующих продуктов
                            if (mShild.productions[i].isUpdate)
                            {
                                _ = ProductionUpdate(mParent, mShild.productions[i], sqConnection, false);
                            }
                        }
                        //вставка новых продуктов
                        else if (!mShild.productions[i].isDeleted)
                        {
                            mShild.productions[i].ID = ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                            // ProductionInsert returns the new ID or a negative value. On failure,
                            // ID is reset to 0 and the save stops with printers and earlier
                            // products already written.
                            if (mShild.productions[i].ID < 0) // обнуление если ошибка вствки
                            {
                                mShild.productions[i].ID = 0;
                                return false;
                            }
                        }
                    }

                    // определение изменений
                    if (mShild.shild == null || mShildRestored == null || mShildRestored.shild == null)
                    {
                        // Labels also need both lists. Printers and products are already stored
                        // when this returns false.
                        return false;
                    }

                    // Labels are diffed the same way as printers, except that unsaved ones are
                    // matched by shildName.
                    for (int i = 0; i < mShild.shild.Count; i++)
                    {
                        mShild.shild[i].isUpdate = false;
                        if (mShild.shild[i].id == 0)  //определение новых этикеток  
                        {
                            foreach (ShildClass shld in mShildRestored.shild)
                            {
                                if (mShild.shild[i].shildName == shld.shildName)
                                {
                                    mShild.shild[i].id = shld.id;
                                    mShild.shild[i].isUpdate = true;
                                }
                            }
                        }
                        else
                        {
                            foreach (ShildClass shld in mShildRestored.shild)
                            {
                                if (mShild.shild[i].id == shld.id)
                                {
                                    // определение изменения этикеток
                                    mShild.shild[i].isUpdate = !mShild.shild[i].Compare(shld);
                                }
                            }
                        }
                        if (mShild.shild[i].isDeleted)
                        {
                            // Deleted labels are removed immediately through ShildDelete, and the
                            // result is not checked.
                            _ = ShildDelete(mParent, mShild.shild[i].id, sqConnection);
                        }
                    }
                    foreach (ShildClass shld in mShildRestored.shild)
                    {
                        // Snapshot labels absent from the current list are deleted. As with
                        // products, the snapshot's deleted flag is not checked.
                        if (shld.GetIdIndex(mShild.shild) < 0)
                        {
                            _ = ShildDelete(mParent, shld.id, sqConnection);
                        }
                    }
                    // Update or insert pass for labels. An insert also passes the new label id
                    // down to the label's unsaved fields.
                    for (int i = 0; i < mShild.shild.Count; i++)
                    {
                        if (mShild.shild[i].id > 0)
                        {
                            if (mShild.shild[i].isUpdate)
                            {
                                _ = ShildUpdate(mParent, mShild.shild[i], sqConnection, false);
                            }
                        }
                        else if (!mShild.shild[i].isDeleted)
                        {
                            // ShildInsert returns the new id, or a negative value on failure.
                            mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection, false);
                            if (mShild.shild[i].id < 0)  // обнуление если ошибка вствки
                            {
                                mShild.shild[i].id = 0;
                                return false;
                            }
                            // Fields of a just-inserted label that have neither an id nor a label
                            // id get the new label id and are appended to the shared field list.
                            // The field passes below then insert them with the right link. If
                            // mShild.fields is null, nothing is added, and the null check below
                            // stops the save.
                            if (mShild.shild[i].Fields.Count > 0)
                            {
                                foreach (FieldClass fld in mShild.shild[i].Fields)
                                {
                                    if (fld.id == 0 && fld.ShildID == 0)
                                    {
                                        fld.ShildID = mShild.shild[i].id;
                                        mShild.fields?.Add(fld);
                                    }
                                }
                            }
                        }
                    }

                    // определение изменений
                    if (mShild.fields == null || mShildRestored == null || mShildRestored.fields == null)
                    {
                        // A missing field list on either side ends the save here, after printers,
                        // products and labels have been written.
                        return false;
                    }

                    // First field pass. Only saved fields (id not 0) are compared, against the
                    // snapshot field with the same id. Fields with id 0 are left for insertion.
                    for (int i = 0; i < mShild.fields.Count; i++)
                    {
                        // Only isUpdate is reset here. isImageUpdate is set only when a snapshot
                        // match is found, so for a field without a match it keeps its previous
                        // value.
                        mShild.fields[i].isUpdate = false;
                        if (mShild.fields[i].id != 0)  // определение изменённых полей
                        {
                            foreach (FieldClass fld in mShildRestored.fields)
                            {
                                if (mShild.fields[i].id == fld.id)
                                {
                                    // определение изменения полей
                                    mShild.fields[i].isUpdate = !mShild.fields[i].Compare(fld);
                                    // Image content is compared separately from the other
                                    // properties, so a field can be flagged for update while its
                                    // image row is left untouched.
                                    mShild.fields[i].isImageUpdate = !mShild.fields[i].CompareImage(fld);
                                }
                            }
                        }

                        if (mShild.fields[i].isDeleted)
                        {
                            // A deleted image field first drops its image row, whose id is held in
                            // Addin, and then its own row. The image therefore goes before the
                            // field that points at it.
                            if (mShild.fields[i].fType == FieldTypes.Image && (mShild.fields[i].Addin > 0))
                            {
                                _ = ImageDelete(mShild.fields[i].Addin, sqConnection);
                            }

                            _ = FieldDelete(mParent, mShild.fields[i].id, sqConnection);
                        }
                    }
                    foreach (FieldClass fld in mShildRestored.fields)
                    {
                        // Snapshot fields missing from the current list get the same two-step
                        // delete, with the image row first when Addin is positive.
                        if (fld.GetIdIndex(mShild.fields) < 0)
                        {
                            if (fld.fType == FieldTypes.Image && (fld.Addin > 0))
                            {
                                _ = ImageDelete(fld.Addin, sqConnection);
                            }

                            _ = FieldDelete(mParent, fld.id, sqConnection);
                        }
                    }

                    //обновление изменений
                    for (int i = 0; i < mShild.fields.Count; i++)
                    {
                        // Saved fields are written only when flagged. For image fields, the image
                        // row is handled before FieldUpdate so that the field row carries the
                        // final Addin value.
                        if (mShild.fields[i].id > 0)
                        {
                            // update поля 
                            if (mShild.fields[i].isUpdate)
                            {
                                if (mShild.fields[i].fType == FieldTypes.Image)
                                {
                                    // An existing image row (Addin > 0) is overwritten only when
                                    // CompareImage found a difference. A changed field with an
                                    // unchanged image skips this step.
                                    if (mShild.fields[i].Addin > 0 && mShild.fields[i].isImageUpdate)
                                    {
                                        //update образа в db
                                        _ = ImageUpdate(mParent, sqConnection, mShild.fields[i].imageName, mShild.fields[i].image, mShild.fields[i].Addin);
                                    }
                                    // запись образа в db
                                    else
                                    if (mShild.fields[i].Addin <= 0 && mShild.fields[i].imageName != "" && mShild.fields[i].image != null)
                                    {
                                        // Otherwise, when no image row exists yet, a new one is
                                        // created if a name and bytes are present, and its id goes
                                        // into Addin.
                                        mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                                    }
                                }

                                // The field row itself is updated for every flagged field, whether
                                // it holds an image or not.
                                _ = FieldUpdate(mParent, mShild.fields[i], sqConnection, false);
                            }
                        }
                        //вставка новых полей
                        else if (!mShild.fields[i].isDeleted)
                        {

                            // For a new image field, the image row is inserted first and its id is
                            // stored in Addin before FieldInsert, so the new field row is written
                            // with the link. Without a name or bytes, Addin keeps its current
                            // value.
                            if (mShild.fields[i].fType == FieldTypes.Image && mShild.fields[i].imageName != "" && mShild.fields[i].image != null)
                            {
                                mShild.fields[i].Addin = ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                            }

                            // FieldInsert returns the new id, or a negative value on failure.
                            mShild.fields[i].id = FieldInsert(mParent, mShild.fields[i], sqConnection, false);

                            if (mShild.fields[i].id < 0)  // обнуление если ошибка вствки
                            {
                                // A failed field insert resets id to 0 and aborts, with all
                                // earlier tables of this call already written.
                                mShild.fields[i].id = 0;
                                return false;
                            }

                        }
                    }
                    // обновление UUID во всех таблицах
                    if (!UpdateAllUUIDs(false))
                    {
                        // A failure to refresh UUIDs is shown, printed and logged, but it does not
                        // change the result. The method still replaces the snapshot and returns
                        // true. This box is called directly on the current thread.
                        Common_Class.MessageBoxShow(mParent, "Ошибка обновления UUID (1)");
                        Common.ConsoleOut.WriteLine("Ошибка обновления UUID (1)");
                        LogSqlCatch("Ошибка обновления UUID (1)", "PgSQL: StoreData");
                    }


                }
            }
            catch (Exception exception)
            {
                // Any exception lands here and is queued to the UI thread as a message box without
                // waiting, then logged. That includes the configuration error above, a failed open
                // thrown from Wait, and errors from RowRestore. The snapshot stays unchanged.
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _ = Common_Class.MessageBoxShow(mParent, exception.Message);
                });
                LogSqlCatch(exception, "StoreData");
                return false;
            }
            // Only a pass with no early return gets here. The copy becomes the baseline for the
            // next StoreData and includes the ids assigned by the inserts above.
            mShildRestored = DataBaseClass.Copy(mShild);
            return true;
        }

        /// <summary>
        /// Records changed here since RestoreData are compared with the database as SQLite does:
        /// another user's changes of other fields are taken over, the same fields changed there or
        /// a deleted record are conflicts; with overwriteConflicts a deleted record is stored again.
        /// Returns false when there are conflicts.
        /// </summary>
        private bool CheckStoreConflicts(NpgsqlConnection sqConnection, DataBaseClass mShild, bool overwriteConflicts, DatabaseSaveResult saveResult)
        {
            // The null-forgiving access relies on StoreData, which calls this method only after
            // checking mShildRestored for null.
            var restored = mShildRestored!;
            // Live rows are read from the database, and a failed read is treated as an empty
            // table. The live fields get their font index filled from the snapshot's fonts, the
            // same step RestoreData applies to loaded fields.
            var dbFields = ReadFields(sqConnection) ?? new List<FieldClass>();
            Common.GFonts.FillGogexIndex(ref dbFields, restored.gfonts ?? new List<Common.GFonts>());
            // The comparison itself is shared with the SQLite implementation. It receives the
            // current set, the snapshot, the four live tables, the overwrite flag and the result
            // object, plus a callback that puts deleted rows back. This method returns whatever
            // the checker returns.
            return SQL_SQLite.CheckRecordConflicts(mShild, restored, ReadPrinters(sqConnection) ?? new List<PrinterClass>(),
                ReadProduction(sqConnection) ?? new List<ProductionClass>(), ReadShilds(sqConnection) ?? new List<ShildClass>(), dbFields,
                overwriteConflicts, saveResult, (table, id, uniqueId) =>
                {
                    // The callback receives the table name, id and UUID of a record to recreate,
                    // and inserts the bare row on this same connection.
                    RowRestore(sqConnection, table, id, uniqueId);
                    // A label brought back by its field alone is unchanged here, so the update
                    // pass would leave its row empty.
                    if (table == "sShilds")
                        _ = ShildUpdate(mParent, mShild.shild.First(p => p.id == id), sqConnection, false);
                });
        }

        /// <summary>
        /// Puts a deleted row back under its own id (and UUID, where the record has one), so that
        /// links to it stay valid; the update pass of StoreData then writes the record into it.
        /// </summary>
        private static void RowRestore(NpgsqlConnection sqConnection, string table, long id, Guid uniqueId)
        {
            // OVERRIDING SYSTEM VALUE lets PostgreSQL write an explicit value into an identity id
            // column, so the row gets back its old id. The UUID column is filled only when the
            // record has a non-empty UUID. Every other column takes its default until the update
            // pass writes the record.
            using var command = new NpgsqlCommand(uniqueId == Guid.Empty
                ? $"insert into {table} (id) overriding system value values (@id)"
                : $"insert into {table} (id, UniqueID) overriding system value values (@id, @uuid)", sqConnection);
            // The id is narrowed to int before binding, so it must lie within the 32-bit range to
            // come through unchanged.
            command.Parameters.AddWithValue("@id", (int)id);
            // @uuid is bound in both cases, even though the statement without a UUID does not
            // refer to it.
            command.Parameters.AddWithValue("@uuid", uniqueId);
            // Errors are not caught in this method.
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Считать данные из БД
        /// </summary>
        /// <returns></returns>
        public DataBaseClass? RestoreData()
        {
            try
            {
                // The result is built up first. It is returned, and its copy kept as the snapshot,
                // only if every read finishes without an exception.
                DataBaseClass mShild = new DataBaseClass();
                string? connStr = ConnectionString?.GetConnectionString();
                if (connStr == null)
                {
                    throw new InvalidOperationException("Connection string is not configured");
                }
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // This uses a fixed 20000 ms wait rather than CONNECTION_TIMEOUT. As in
                    // StoreData, a timeout shows up only in the State check.
                    sqConnection.OpenAsync().Wait(20000);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogSqlCatch("Connection error,", "RestoreData");
                        return null;
                    }
                    // The success flag of GetVersion is ignored, so Version is set even when
                    // reading the structure version failed.
                    _ = GetVersion(sqConnection, out int VersionMajor, out int VersionMinor);
                    Version = $"V{VersionMajor}.{VersionMinor}";

                    // Unlike StoreData, this method does not reject a negative server version; it
                    // only records it.
                    int VersionServer = GetVersionSQL(sqConnection);
                    UpdateServerVersion(VersionServer);

                    // Each reader returns null instead of throwing when its query fails, so any of
                    // these lists can be null. StoreData later refuses to save when its list or
                    // the snapshot's list for a table is null.
                    mShild.printer = ReadPrinters(sqConnection);
                    mShild.productions = ReadProduction(sqConnection);
                    mShild.shild = ReadShilds(sqConnection);
                    mShild.fields = ReadFields(sqConnection);
                    mShild.gfonts = ReadGFonts(sqConnection);
                    
                    // An empty or unreadable font table is replaced by a new list that LoadFonts
                    // fills, instead of leaving gfonts null or empty.
                    if(mShild.gfonts == null || mShild.gfonts.Count == 0)
                    {
                        mShild.gfonts = new List<Common.GFonts>();
                        Common.GFonts.LoadFonts(ref  mShild.gfonts);
                    }

                    // Fields get their font index filled from the font list chosen above. This
                    // step is skipped when the field table could not be read.
                    if(mShild.fields != null)
                        Common.GFonts.FillGogexIndex(ref mShild.fields , mShild.gfonts);

                }
                // The snapshot is stored only after the connection is closed and every read has
                // returned. A failed RestoreData keeps the previous snapshot.
                mShildRestored = DataBaseClass.Copy(mShild);
                return mShild;
            }
            catch (Exception exception)
            {
                // Failures, including a missing connection string, are logged and return null
                // without showing a message box.
                LogSqlCatch(exception, "RestoreData");
                return null;
            }
        }
        /// <summary>
        /// Чтение байтового массива из БД (образы изображений)
        /// </summary>
        /// <param name="reader">объект чтения БД PGSQL</param>
        /// <param name="index">индекс читаемого столбца</param>
        /// <param name="Location">Место вызова (для ошибки)</param>
        /// <returns>массив байт</returns>
        public static byte[]? GetBytes(NpgsqlDataReader reader, int index, string Location)
        {
            // The column is read in 2048-byte chunks. For example, a 5000-byte image comes back as
            // 2048, 2048 and 904 bytes, and then a 0 ends the loop.
            int bufferSize = 2048;        // Size of the BLOB buffer.
            byte[] buffer = new byte[bufferSize];   // The BLOB byte[] buffer to be filled by GetBytes.
            long retval;           // The bytes returned from GetBytes.
            long sourceOffset = 0; // The bytes returned from GetBytes.
            MemoryStream memStream = new MemoryStream();
            try
            {
                // sourceOffset advances by the count actually returned, so each call continues
                // where the previous one stopped. GetBytes reports 0 once the offset reaches the
                // end of the value.
                while ((retval = reader.GetBytes(index, sourceOffset, buffer, 0, buffer.Length)) > 0)
                {
                    memStream.Write(buffer, 0, (int)retval);
                    sourceOffset += retval;
                }
                // A zero-length value yields an empty array, not null. Null is returned only when
                // reading throws.
                return memStream.ToArray();
            }
            catch (Exception exception)
            {
                LogSqlCatch(exception, "PgSql GetBytes from " + Location);
                return null;
            }
            finally
            {
                // ToArray has already copied the data out, so disposing the stream afterwards does
                // not affect the returned array.
                memStream?.Dispose();
            }
        }

        /// <summary>
        /// Чтение таблицы принтеров
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static List<PrinterClass>? ReadPrinters(NpgsqlConnection sqConnection)
        {
            try
            {
                // All columns are fetched and matched by name below, so extra columns are ignored
                // and missing ones leave their defaults. Rows arrive in ascending id order.
                NpgsqlCommand command = new NpgsqlCommand($"SELECT * FROM sPrinter  order by id");
                command.Connection = sqConnection;
                List<PrinterClass> mPrinters = new List<PrinterClass>();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    int fCount = reader.FieldCount;
                    while (reader.Read())
                    {
                        PrinterClass prn = new PrinterClass();
                        for (int i = 0; i < fCount; i++)
                        {
                            // Names and type names are upper-cased, so the switch cases match
                            // regardless of the letter case PostgreSQL reports. The type name is
                            // what GetValueLong and GetValueInt receive.
                            string colType = reader.GetDataTypeName(i).ToUpper();
                            object colVal = reader.GetValue(i);
                            string colName = reader.GetName(i).ToUpper();
                            // Each column has its own try block. One bad value, such as a NULL
                            // text column whose DBNull cannot be cast to string, is logged and
                            // skipped while the rest of the row is still read.
                            try
                            {
                                switch (colName)
                                {
                                    case "ID":
                                        prn.id = GetValueLong(colVal, colType);
                                        break;

                                    case "ISUSE":
                                        prn.isUse = GetValueInt(colVal, colType);
                                        break;

                                    case "PRINTERNAME":
                                        prn.Name = (string)colVal;
                                        break;

                                    case "PRINTERMODEL":
                                        prn.Model = (string)colVal;
                                        break;

                                    case "PRINTERIP":
                                        prn.IP = (string)colVal;
                                        break;

                                    case "RESOLUTION":
                                        prn.PPM = GetValueInt(colVal, colType);
                                        break;

                                    case "SPEED":
                                        prn.Speed = GetValueInt(colVal, colType);
                                        break;

                                    case "DENSITY":
                                        prn.Density = GetValueInt(colVal, colType);
                                        break;

                                    case "DIRECTION":
                                        prn.Direction = GetValueInt(colVal, colType);
                                        break;

                                    case "LINEID":
                                        prn.LineID = GetValueInt(colVal, colType);
                                        break;
                                    case "ACTION":
                                        prn.PrintMode = GetValueInt(colVal, colType);
                                        // Print modes above 2 are reset on read: a stored 3 or
                                        // larger becomes 0.
                                        if (prn.PrintMode > 2) prn.PrintMode = 0;
                                        break;
                                }
                            }
                            catch (Exception exception)
                            {
                                LogSqlCatch(exception, "ReadPrinters: field = " + colName);
                            }
                        }
                        // A row is added even when some of its columns failed to convert.
                        mPrinters.Add(prn);
                    }
                }
                return mPrinters;
            }
            catch (Exception exception)
            {
                LogSqlCatch(exception, "ReadPrinters: field ");
                // Only a failure of the query itself lands here, and it discards the whole list by
                // returning null.
                return null;
            }
        }
        /// <summary>
        /// Удалить row в таблице принтеров
        /// </summary>
        /// <param name="mParent"></param>
        /// <param name="Index"></param>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static int PrinterDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            try
            {
                command.Connection = sqConnection;
                // The id is written straight into the SQL text. As a long, it can only contribute
                // digits and a sign. The method returns the number of rows removed, or -1 after an
                // error has been logged and shown.
                command.CommandText = $"delete from sPrinter where id = {Index}";
                return command.ExecuteNonQuery();
            }
            catch (Exception Exception)
            {
                LogSqlCatch(Exception, "RPrinterDelete");
                _ = Common_Class.MessageBoxShow(mParent, Exception.Message);
            }
            return -1;
        }
        /// <summary>
        /// Обновить row в таблице принтеров, нет блока sprinter.id > 0
        /// </summary>
        /// <param name="mParent"></param>
        /// <param name="sprinter"></param>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static int PrinterUpdate(MainWindow mParent, PrinterClass sprinter, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            try
            {
                command.Connection = sqConnection;
                // Numeric settings are formatted into the SQL text, while the three strings go
                // through parameters and a null is sent as an empty string.
                command.CommandText = $"update sPrinter set printerName=@printerName,LineID = {sprinter.LineID}, printerModel=@printerModel , PrinterIP = @printerIP,resolution={sprinter.PPM} , Speed={sprinter.Speed} , Density={sprinter.Density} , Direction ={sprinter.Direction}, Action ={sprinter.PrintMode},  isUse={sprinter.isUse}" +
                    $" where id = {sprinter.id} ";
                command.Parameters.AddWithValue("@printerName", sprinter.Name ?? "");
                command.Parameters.AddWithValue("@printerModel", sprinter.Model ?? "");
                command.Parameters.AddWithValue("@printerIP", sprinter.IP ?? "");
                // Returns the number of rows changed, which is 0 when no row has that id, or -1
                // after a logged error.
                return command.ExecuteNonQuery();
            }
            catch (Exception Exception)
            {
                LogSqlCatch(Exception, "PrinterUpdate");
                _ = Common_Class.MessageBoxShow(mParent, Exception.Message);
            }
            return -1;
        }

        /// <summary>
        /// Вставить row в таблицу принтеров
        /// </summary>
        /// <param name="mParent"></param>
        /// <param name="sprinter"></param>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static long PrinterInsert(MainWindow mParent, PrinterClass sprinter, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand command = new NpgsqlCommand();

            try
            {
                command.Connection = sqConnection;
                // RETURNING id makes the insert produce a one-row result, which is read through a
                // data reader instead of ExecuteNonQuery.
                command.CommandText = $"insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action ,  isUse) " +
                    $"values  (@printerName ,{sprinter.LineID},@printerModel, @printerIP,{sprinter.PPM}, {sprinter.Speed},{sprinter.Density},{sprinter.Direction},{sprinter.PrintMode}, {sprinter.isUse}) RETURNING id";
                command.Parameters.AddWithValue("@printerName", sprinter.Name ?? "");
                command.Parameters.AddWithValue("@printerModel", sprinter.Model ?? "");
                command.Parameters.AddWithValue("@printerIP", sprinter.IP ?? "");
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string colType = reader.GetDataTypeName(0).ToUpper();
                        // The generated id is converted to long by GetValueLong, using the
                        // column's reported type name.
                        return GetValueLong(reader.GetValue(0), colType);
                    }
                }
            }
            catch (Exception exception)
            {
                LogSqlCatch(exception, "PrinterInsert");
                // The error box is shown only when this already runs on the UI thread. From any
                // other thread, the error is only logged.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    _ = Common_Class.MessageBoxShow(mParent, exception.Message);
                }
            }
            // -1 covers both a thrown error and an insert that returned no row.
            return -1;
        }

        /// <summary>
        /// Чтение таблицы продуктов
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static List<ProductionClass>? ReadProduction(NpgsqlConnection sqConnection)
        {
            try
            {
                // Products are read the same way as printers: every column, in ascending id order,
                // matched by upper-cased name with a separate try block per column.
                NpgsqlCommand command = new NpgsqlCommand($"SELECT * FROM sProduction  order by id");
                command.Connection = sqConnection;
                List<ProductionClass> mProduction = new List<ProductionClass>();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    int fCount = reader.FieldCount;
                    while (reader.Read())
                    {
                        ProductionClass prn = new ProductionClass(0);
                        for (int i = 0; i < fCount; i++)
                        {
                            string colType = reader.GetDataTypeName(i).ToUpper();
                            object colVal = reader.GetValue(i);
                            string colName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (colName)
                                {
                                    case "ID":
                                        prn.ID = GetValueLong(colVal, colType);
                                        break;
                                    case "UNIQUEID":
                                        // UUID columns go through GetValueGuid, and a product's
                                        // label ids and label UUIDs are read from separate
                                        // columns.
                                        prn.UniqueId = GetValueGuid(colVal, colType);
                                        break;
                                    case "SHILDNUM":
                                        prn.ShildID = GetValueLong(colVal, colType);
                                        break;
                                    case "SHILDRESUMEID":
                                        prn.ShildResumeID = GetValueLong(colVal, colType);
                                        break;
                                    case "SHILDPALLETID":
                                        prn.ShildPalletID = GetValueLong(colVal, colType);
                                        break;
                                    case "SHILDBOTTOMID":
                                        prn.ShildBottomID = GetValueLong(colVal, colType);
                                        break;
                                    case "SHILDUUID":
                                        prn.ShildUUID = GetValueGuid(colVal, colType);
                                        break;
                                    case "SHILDRESUMEUUID":
                                        prn.ShildResumeUUID = GetValueGuid(colVal, colType);
                                        break;
                                    case "SHILDPALLETUUID":
                                        prn.ShildPalletUUID = GetValueGuid(colVal, colType);
                                        break;
                                    case "SHILDBOTTOMUUID":
                                        prn.ShildBottomUUID = GetValueGuid(colVal, colType);
                                        break;
                                    case "ISUSE":
                                        prn.isUse = GetValueInt(colVal, colType);
                                        break;

                                    case "PRODNAME":
                                        prn.Name = (string)colVal;
                                        break;


                                    case "COMPOUND":
                                        prn.Compound = (string)colVal;
                                        break;


                                    case "COMMENT":
                                        prn.Comment = (string)colVal;
                                        break;

                                    case "PRICE":
                                        prn.Price = GetValueInt(colVal, colType);
                                        break;

                                    case "TARE":
                                        prn.Tare = GetValueInt(colVal, colType);
                                        break;

                                    case "BOXTARE":
                                        prn.BoxTare = GetValueInt(colVal, colType);
                                        break;

                                    case "PLU":
                                        prn.PLU = GetValueInt(colVal, colType);
                                        break;

                                    // Several columns map to properties with other names:
                                    // DAYSOFOUT to StorLife, PREF to Prefix, SERTNAME to SerName,
                                    // ISSTATICMEASURE to isStaticWeigth and CAMERAPOSITION to
                                    // ParametrGroup.
                                    case "DAYSOFOUT":
                                        prn.StorLife = GetValueInt(colVal, colType);
                                        break;

                                    case "PREF":
                                        prn.Prefix = GetValueInt(colVal, colType);
                                        break;

                                    case "GTIN":
                                        prn.GTIN = (string)colVal;
                                        break;
                                    case "GTIN_2":
                                        prn.GTIN_2 = (string)colVal;
                                        break;

                                    case "NAMEFORSHILD":
                                        prn.NameForShild = (string)colVal;
                                        break;

                                    case "SERTDATE":
                                        prn.SertDate = (string)colVal;
                                        break;

                                    case "SERTNAME":
                                        prn.SerName = (string)colVal;
                                        break;

                                    case "SERTNUM":
                                        prn.SertNum = (string)colVal;
                                        break;

                                    case "TNVD":
                                        prn.Tnvd = (string)colVal;
                                        break;

                                    case "VSD":
                                        prn.VSD = (string)colVal;
                                        break;

                                    case "CODE1C":
                                        prn.Code1C = (string)colVal;
                                        break;

                                    case "ISUSEQS":
                                        prn.isUseQS = GetValueInt(colVal, colType);
                                        break;

                                    case "ISUSEUUID":
                                        prn.isUseUuid = GetValueInt(colVal, colType);
                                        break;

                                    case "WINMAX":
                                        prn.WinMax = GetValueInt(colVal, colType);
                                        break;

                                    case "WINMIN":
                                        prn.WinMin = GetValueInt(colVal, colType);
                                        break;

                                    case "FIXWEIGHT":
                                        prn.FixWeight = GetValueInt(colVal, colType);
                                        break;

                                    case "FIXBOXWEIGHT":
                                        prn.FixBoxWeight = GetValueInt(colVal, colType);
                                        break;

                                    case "FIELD1":
                                        prn.Field1 = (string)colVal;
                                        break;

                                    case "FIELD2":
                                        prn.Field2 = (string)colVal;
                                        break;

                                    case "FIELD3":
                                        prn.Field3 = (string)colVal;
                                        break;

                                    case "FIELD4":
                                        prn.Field4 = (string)colVal;
                                        break;

                                    case "FIELD5":
                                        prn.Field5 = (string)colVal;
                                        break;

                                    case "FIELD6":
                                        prn.Field6 = (string)colVal;
                                        break;

                                    case "FIELD7":
                                        prn.Field7 = (string)colVal;
                                        break;

                                    case "FIELD8":
                                        prn.Field8 = (string)colVal;
                                        break;

                                    case "FIELD9":
                                        prn.Field9 = (string)colVal;
                                        break;

                                    case "FIELD10":
                                        prn.Field10 = (string)colVal;
                                        break;

                                    case "FIELD11":
                                        prn.Field11 = (string)colVal;
                                        break;

                                    case "FIELD12":
                                        prn.Field12 = (string)colVal;
                                        break;

                                    case "FIELD13":
                                        prn.Field13 = (string)colVal;
                                        break;

                                    case "FIELD14":
                                        prn.Field14 = (string)colVal;
                                        break;

                                    case "FIELD15":
                                        prn.Field15 = (string)colVal;
                                        break;
                                    case "LINEID":
                                        prn.LineId = GetValueInt(colVal, colType);
                                        break;
                                    case "ISSTATICMEASURE":
                                        prn.isStaticWeigth = GetValueInt(colVal, colType);
                                        break;
                                    case "INN":
                                        prn.INN = (string)colVal;
                                        break;
                                    case "GSP":
                                        prn.GSP = (string)colVal;
                                        break;
                                    case "ISNOTCHECKBARCODE":
                                        prn.isNotCheckBarCode = GetValueInt(colVal, colType);
                                        break;
                                    case "CAMERAPOSITION":
                                        prn.ParametrGroup = GetValueInt(colVal, colType);
                                        break;
                                    // Unknown columns are ignored, as in ReadPrinters.
                                    default: 
                                        break;
                                    }
                            }
                            catch (Exception exception)
                            {
                                // A failed column is logged with its name, and the product keeps
                                // that property's default.
                                LogSqlCatch(exception, "ReadProduction, field = " + colName);
                            }
                        }
                        mProduction.Add(prn);
                    }
                }
                return mProduction;
            }
            catch (Exception exception)
            {
                LogSqlCatch(exception, "ReadProduction");
                // A failing query returns null, which makes a following StoreData stop at its
                // product check.
                return null;
            }
        }
        /// <summary>
        /// Удаление row таблицы продуктов
        /// </summary>
        /// <param name="mParent"></param>
        /// <param name="Index"></param>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static int ProductionDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            try
            {
                command.Connection = sqConnection;
                // The id is formatted into the SQL text. Returns the number of rows removed, or -1
                // after the error has been logged and shown.
                command.CommandText = $"delete from sProduction where id = {Index}";
                return command.ExecuteNonQuery();
            }
            catch (Exception Exception)
            {
                LogSqlCatch(Exception, "ProductionDelete");
                _ = Common_Class.MessageBoxShow(mParent, Exception.Message);
            }
            return -1;
        }
        /// <summary>
        /// Удаление информации ордера и результатов
        /// </summary>
        /// <param name="mParent">Главное окно родитель</param>
        /// <param name="OrderId">Номер ордера</param>
        /// <param name="isDeleteResults">Удалять ли результаты (таблица sScales)</param>
        /// <returns></returns>
        public bool DeleteOrder(MainWindow mParent, long OrderId, bool isDeleteResults)
        {
            try
            {
                _ = new DataBaseClass();
                string? connStr = ConnectionString?.GetConnectionString();
                if (connStr == null)
                {
                    throw new InvalidOperationException("Connection string is not configured");
                }
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(connStr))
                {
                    // This method opens its own connection with the CONNECTION_TIMEOUT wait,
                    // independent of StoreData and without any version check.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogSqlCatch("Connection error,", "DeleteOrder");
                        return false;
                    }
                    // Only positive order ids are acted on. An id of 0 or below returns false
                    // without touching the database.
                    if (OrderId > 0)
                    {
                        // The result of OrderDelete is ignored, so true is returned even when no
                        // order row had that id or the delete failed. Results are removed through
                        // OrderDeleteResults only when isDeleteResults is set.
                        OrderDelete(mParent, OrderId, sqConnection);
                        if (isDeleteResults)
                        {
                            _ = OrderDeleteResults(mParent, OrderId, sqConnection);
                        }
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception exception)
            {
                // Errors here are logged without a message box. OrderDelete shows its own errors.
                LogSqlCatch(exception, "DeleteOrder");
                return false;
            }
        }

        /// <summary>
        /// Удалить строку из таблицы ордеров
        /// </summary>
        /// <param name="mParent"></param>
        /// <param name="Index"></param>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        private static bool OrderDelete(MainWindow mParent, long Index, NpgsqlConnection sqConnection)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            try
            {
                command.Connection = sqConnection;
                // The order id is formatted straight into the SQL text, in the same way as the
                // other delete helpers.
                command.CommandText = $"delete from sOrders where id = {Index}";
                // Returns true when at least one row was deleted. Both a missing id and a logged
                // error give false.
                return command.ExecuteNonQuery() > 0;
            }
            catch (Exception Exception)
            {
                LogSqlCatch(Exception, "OrderDelete");
                _ = Common_Class.MessageBoxShow(mParent, Exception.Message);
            }
            return false;
        }

    }
}
