/*
 * A dialog, owned by the main window, that offers four actions for the one production line whose
 * LineID it was given: pushing product and label reference data to that line's PostgreSQL
 * database, syncing staff, and opening the order upload and download windows. The reference sync
 * is a chain of checks and Yes/No prompts run on the UI thread, with each blocking database call
 * moved to Task.Run. Any failed or declined step shows a message and returns false, so the window
 * stays open; only a finished sync closes it. The main window, DataBaseClass, SQL_Data and
 * Settings given to the constructor are passed on unchanged to the child order windows.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Common;
using sql_lr4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lable_redo_v4.Views
{
    public partial class K_SynkLines : Window
    {
        private MainWindow mParent;
        /// <summary>
        /// Matched against LineInfoClass.LineId in mShild.lines to find the target line's
        /// connection data; it is also passed to the child order windows.
        /// </summary>
        private long LineID;
        /// <summary>
        /// Source of the line list and of the reference data that PrepareReferenceSnapshot copies
        /// for sending.
        /// </summary>
        private DataBaseClass mShild;
        /// <summary>
        /// Connection used for the snapshot, the reference update and the staff sync; the line's
        /// own database gets a separate SQL_Data built per sync.
        /// </summary>
        private SQL_Data mSql;
        private Settings mParam;
        /// <summary>
        /// Set before awaiting the upload dialog and cleared after it, so a second click while that
        /// dialog is open returns at once.
        /// </summary>
        private bool IsOrderUpload_opn;
        /// <summary>
        /// Same re-entry guard as IsOrderUpload_opn, for the download dialog.
        /// </summary>
        private bool IsOrderDownload_opn;

        public K_SynkLines(MainWindow _parent, long _lineID, DataBaseClass _shild, SQL_Data _sql, Settings _param)
        {
            mParent = _parent;
            LineID = _lineID;
            mShild = _shild;
            mSql = _sql;
            mParam = _param;
            InitializeComponent();
            Owner = _parent;

            // Sizes the window to a quarter of the primary screen's width and half its height,
            // then centers it over the parent. For example, a 1920x1080 screen gives 480x540, and
            // a parent at X=100 with width 1200 puts this window at X = 100 + (1200-480)/2 = 460.
            Avalonia.Platform.Screen scr = Screens.Primary;
            // With no primary screen reported, the size and position from the markup are kept.
            if (scr != null)
            {
                var bounds = scr.Bounds;

                double clientWidth = bounds.Width / 4;
                double clientHeight = bounds.Height / 2;

                Width = clientWidth;
                Height = clientHeight;




                Position = new Avalonia.PixelPoint((int)((_parent.Position.X + (_parent.Bounds.Width - clientWidth) / 2)),
                                      (int)((_parent.Position.Y + (_parent.Bounds.Height - clientHeight) / 2)));
            }
            this.EnableEscapeClose(mParent);
        }

        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            Close();
        }
        /// <summary>
        /// As an async void handler, it must catch everything itself. This includes an exception
        /// from the background update, which UpdateExternalDB rethrows after the progress window
        /// closes. The window closes only when UpdateExternalDB returns true.
        /// </summary>
        private async void UpdateExternalDB_Clicked(object sender, RoutedEventArgs args)
        {
            try
            {
                if (await UpdateExternalDB())
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "K_SynkLines.UpdateExternalDB_Clicked");
                // A single generic message covers every exception, whether from a database call,
                // the snapshot or the line connection.
                await new K_MessageBox("Не удалось выполнить синхронизацию. Проверьте параметры подключения и доступность БД линии.",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                // Records whether each window's root has a locally set Cursor, its current Cursor,
                // and how many descendant input elements carry a local cursor value.
                Logging.LogCatch("После исключения: mainRootLocal=" + mParent.IsSet(Avalonia.Input.InputElement.CursorProperty)
                                 + ", mainRootCursor=" + mParent.Cursor
                                 + ", mainLocalChildren=" + mParent.GetVisualDescendants().OfType<Avalonia.Input.InputElement>().Count(e => e.IsSet(Avalonia.Input.InputElement.CursorProperty))
                                 + "; syncRootLocal=" + this.IsSet(Avalonia.Input.InputElement.CursorProperty)
                                 + ", syncRootCursor=" + Cursor
                                 + ", syncLocalChildren=" + this.GetVisualDescendants().OfType<Avalonia.Input.InputElement>().Count(e => e.IsSet(Avalonia.Input.InputElement.CursorProperty)),
                                 "K_SynkLines.CursorState");
            }
        }

        /// <summary>
        /// Runs the whole reference sync step by step: checks, line lookup, snapshot, line state,
        /// schema version, font decision, then the update behind a progress window. It returns true
        /// only after the update reports success and the final message is shown.
        /// </summary>
        private async Task<bool> UpdateExternalDB()
        {
            ConsoleOut.WriteLine("UpdateExternalDB_Clicked");
            // Both the source data and the main connection are required, though the message names
            // only mShild.
            if (mShild == null || mSql == null)
            {
                await new K_MessageBox("Ошибка БД (mShild==null)",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);

                ConsoleOut.WriteLine("Ошибка БД (mShild==null)");
                return false;
            }
            // Any answer other than Yes, including closing the box, cancels before anything is
            // read or written.
            K_MessageBox confirmation = new K_MessageBox("Обновить списки продуктов и этикеток на внешнем устройстве? Индексы таблиц могут быть измененны.",
                                                 "Синхронизация БД",
                                                 K_MessageBox.MessageBoxButtons.YesNo,
                                                 K_MessageBox.MessageBoxType.Question);
            await confirmation.ShowDialog(this);

            if (confirmation.dataResult != K_MessageBox.MessageBoxResult.Yes)
            {
                ConsoleOut.WriteLine("Отменено");
                return false;
            }

            if (mShild.lines == null)
            {
                await new K_MessageBox("Список линий не загружен",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // Linear search; the first line with a matching LineId is used.
            LineInfoClass lineInfo = null;
            foreach (LineInfoClass line in mShild.lines)
            {
                if (line.LineId == LineID)
                {
                    lineInfo = line;
                    break;
                }
            }

            if (lineInfo == null)
            {
                await new K_MessageBox("Номер линии не найден в списке",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // TypeDB is compared case-insensitively with "PGSQL". Other database types are refused
            // because the line connection below is always created as SqlTypes.PgSQL.
            if (!String.Equals(lineInfo.TypeDB, "PGSQL", StringComparison.OrdinalIgnoreCase))
            {
                await new K_MessageBox("Синхронизация справочников поддерживает только PostgreSQL линии.",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // Builds the snapshot off the UI thread and returns the result together with the out
            // snapshot as a tuple.
            var prepareResult = await Task.Run(() =>
            {
                DataBaseClass snapshot;
                var result = mSql.PrepareReferenceSnapshot(mShild, out snapshot);
                return (result, snapshot);
            });
            // A successful result still fails here if no snapshot came back; the result's
            // ErrorMessage is shown either way.
            if (!prepareResult.result.Success || prepareResult.snapshot == null)
            {
                await new K_MessageBox(prepareResult.result.ErrorMessage,
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }
            // From here on only this snapshot is used for counting and sending; mShild is not read
            // again.
            DataBaseClass snapshot2 = prepareResult.snapshot;

            // Connects to the line's own database using the address, credentials and lowercased
            // database name from its LineInfoClass entry.
            SQL_Data extSql = new SQL_Data(mParent,
                                           lineInfo.IP_Address,
                                           lineInfo.DBase.ToLower(),
                                           lineInfo.Login,
                                           lineInfo.Pwd,
                                           SqlTypes.PgSQL);
            // The line's work state decides the next step: 1 refuses, 10 asks whether to continue,
            // and 0 and 11 go on without asking. A negative value is reported as a read failure,
            // and any other value as an unknown state.
            int lineWork = await Task.Run(() =>
            {
                return extSql.GetLineWork(lineInfo.LineId);
            });
            if (lineWork == 1)
            {
                await new K_MessageBox("Линия в работе. Синхронизация невозможна.",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // Passed to UpdateLineReferenceData; it becomes true only after the user confirms
            // continuing from state 10.
            bool allowInterruptedRetry = false;
            if (lineWork == 10)
            {
                K_MessageBox interruptedWarning = new K_MessageBox(
                    "Установлен флаг обновления, продолжить?",
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.YesNo,
                    K_MessageBox.MessageBoxType.Warning);
                await interruptedWarning.ShowDialog(this);
                if (interruptedWarning.dataResult != K_MessageBox.MessageBoxResult.Yes)
                {
                    return false;
                }
                allowInterruptedRetry = true;
            }
            else if (lineWork != 0 && lineWork != 11)
            {
                string stateMessage = lineWork < 0
                    ? "Не удалось прочитать состояние линии в конечной БД."
                    : "Неизвестное состояние линии: " + lineWork + ". Синхронизация невозможна.";
                await new K_MessageBox(stateMessage,
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // Version codes: a negative value means the version could not be read, 2 means the
            // line database is newer, and 0 means it is outdated. Any other value, such as 1,
            // proceeds without a schema update.
            int dbVersion = await Task.Run(() =>
            {
                return extSql.CheckVersion();
            });
            if (dbVersion < 0 || dbVersion == 2)
            {
                await new K_MessageBox(dbVersion == 2
                                           ? "Версия БД линии новее версии программы."
                                           : "Не удалось прочитать версию БД линии.",
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                return false;
            }

            // Only state 0 offers a schema update, and declining it abandons the whole sync.
            bool updateTargetSchema = dbVersion == 0;
            if (updateTargetSchema)
            {
                K_MessageBox schemaConfirmation = new K_MessageBox(
                    "Версия БД линии устарела. Обновить структуру БД и продолжить синхронизацию?",
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.YesNo,
                    K_MessageBox.MessageBoxType.Question);
                await schemaConfirmation.ShowDialog(this);
                if (schemaConfirmation.dataResult != K_MessageBox.MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // Fonts are considered only when the snapshot holds at least one. If the schema is
            // being updated, the user is asked directly without reading the target's fonts.
            // Otherwise the two font sets are compared and the user is asked only if they differ.
            bool isUpdateFonts = false;
            if (snapshot2.gfonts != null && snapshot2.gfonts.Count > 0)
            {
                if (updateTargetSchema)
                {
                    K_MessageBox fontConfirmation = new K_MessageBox("После обновления структуры БД линии также обновить шрифты?",
                                                         "Синхронизация БД",
                                                         K_MessageBox.MessageBoxButtons.YesNo,
                                                         K_MessageBox.MessageBoxType.Question);
                    await fontConfirmation.ShowDialog(this);
                    isUpdateFonts = fontConfirmation.dataResult == K_MessageBox.MessageBoxResult.Yes;
                }
                else
                {
                    // A null result from the line database aborts the whole sync, not just the
                    // font step.
                    var existedFonts = await Task.Run(() =>
                    {
                        return extSql.ReadFontsFromDb();
                    });
                    if (existedFonts == null)
                    {
                        await new K_MessageBox("Не удалось прочитать шрифты БД линии.",
                                               "Синхронизация БД",
                                               K_MessageBox.MessageBoxButtons.Ok,
                                               K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                        return false;
                    }

                    // Each non-deleted font becomes a case-insensitive key of its trimmed
                    // FileName, TscName and GodexName plus its data length. For example,
                    // "arial.ttf ", "A", "B" with 1024 bytes gives "arial.ttf|A|B|1024". Fonts
                    // whose names match and whose content differs only at equal length compare as
                    // equal, and duplicates collapse into one key.
                    var sourceSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in snapshot2.gfonts)
                    {
                        if (f.isDeleted)
                            continue;
                        sourceSet.Add(f.FileName.Trim() + "|" + f.TscName.Trim() + "|" + f.GodexName.Trim() + "|" + (f.fontData?.Length ?? 0));
                    }

                    var targetSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in existedFonts)
                    {
                        if (f.isDeleted)
                            continue;
                        targetSet.Add(f.FileName.Trim() + "|" + f.TscName.Trim() + "|" + f.GodexName.Trim() + "|" + (f.fontData?.Length ?? 0));
                    }

                    // When the sets match, isUpdateFonts stays false and no question is asked.
                    if (!sourceSet.SetEquals(targetSet))
                    {
                        K_MessageBox fontUpdateConfirmation = new K_MessageBox("Обнаружены отличия в списке шрифтов на внешнем устройстве. Обновить шрифты?",
                                                               "Синхронизация БД",
                                                               K_MessageBox.MessageBoxButtons.YesNo,
                                                               K_MessageBox.MessageBoxType.Question);
                        await fontUpdateConfirmation.ShowDialog(this);
                        isUpdateFonts = fontUpdateConfirmation.dataResult == K_MessageBox.MessageBoxResult.Yes;
                    }
                }
            }

            // Images are counted once per distinct ImageUUID among image fields that have a loaded
            // image, and fonts are counted only when they will be updated. For example, 3 shild,
            // 10 productions, 40 fields, 2 distinct images and 5 fonts give a total of 60.
            int imageCount = snapshot2.fields
                ?.Where(field => field.fType == FieldTypes.Image && field.image != null)
                .Select(field => field.ImageUUID)
                .Distinct()
                .Count() ?? 0;
            int fontCount = isUpdateFonts
                ? snapshot2.gfonts?.Count(font => !font.isDeleted) ?? 0
                : 0;
            int progressTotal = (snapshot2.shild?.Count ?? 0)
                              + (snapshot2.productions?.Count ?? 0)
                              + (snapshot2.fields?.Count ?? 0)
                              + imageCount
                              + fontCount;

            L_SyncProgress progressWindow = new L_SyncProgress("Синхронизация продуктов и этикеток", progressTotal);
            // Preset to a failure, so if the Opened handler never assigns a result, the check
            // after the dialog shows this message.
            ReferenceSyncResult result = ReferenceSyncResult.Fail("Синхронизация не запущена.");
            Exception operationError = null;

            // The update starts from Opened, so the progress window is on screen before work
            // begins. SetProgress is handed to the background update as its progress callback.
            progressWindow.Opened += async (sender, args) =>
            {
                try
                {
                    result = await Task.Run(() =>
                    {
                        return mSql.UpdateLineReferenceData(snapshot2,
                                                           lineInfo,
                                                           isUpdateFonts,
                                                           updateTargetSchema,
                                                           allowInterruptedRetry,
                                                           progressWindow.SetProgress);
                    });
                }
                catch (Exception ex)
                {
                    // Stored rather than thrown, because the handler is async void and nobody
                    // awaits it. It is rethrown once ShowDialog returns.
                    operationError = ex;
                }
                finally
                {
                    // Runs after success, a failed result or an exception alike. The ShowDialog
                    // await below resumes only once the progress window has closed.
                    progressWindow.Finish();
                }
            };

            // Awaiting an empty Render-priority dispatch lets queued work at that priority or
            // higher run before the modal dialog opens.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            await progressWindow.ShowDialog(this);

            if (operationError != null)
            {
                // Propagates to UpdateExternalDB_Clicked, which logs it and shows the generic
                // failure message.
                throw operationError;
            }
            if (!result.Success)
            {
                await new K_MessageBox(result.ErrorMessage,
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Error).ShowDialog(this);
                // Logs the same cursor-state details as the exception path.
                Logging.LogCatch("После ошибки: mainRootLocal=" + mParent.IsSet(Avalonia.Input.InputElement.CursorProperty)
                                 + ", mainRootCursor=" + mParent.Cursor
                                 + ", mainLocalChildren=" + mParent.GetVisualDescendants().OfType<Avalonia.Input.InputElement>().Count(e => e.IsSet(Avalonia.Input.InputElement.CursorProperty))
                                 + "; syncRootLocal=" + this.IsSet(Avalonia.Input.InputElement.CursorProperty)
                                 + ", syncRootCursor=" + Cursor
                                 + ", syncLocalChildren=" + this.GetVisualDescendants().OfType<Avalonia.Input.InputElement>().Count(e => e.IsSet(Avalonia.Input.InputElement.CursorProperty)),
                                 "K_SynkLines.CursorState");
                ConsoleOut.WriteLine(result.ErrorMessage);
                return false;
            }

            // The printer-font reminder is added to whichever final message is shown, but only
            // when the update reports that fonts were changed.
            string fontNotice = result.IsFontsUpdated
                ? Environment.NewLine + Environment.NewLine + "Шрифты в целевой БД изменены, для корректной печати неободимо обновить шрифты в принтерах."
                : "";
            // Orders that could not be relinked are listed one per line. The sync still counts as
            // done and returns true, so the window closes.
            if (result.MissingOrders.Count > 0)
            {
                await new K_MessageBox("Справочники обновлены, но часть заказов не удалось перепривязать к продуктам:" +
                                       Environment.NewLine + Environment.NewLine +
                                       string.Join(Environment.NewLine, result.MissingOrders) +
                                       fontNotice,
                                       "Синхронизация БД",
                                       K_MessageBox.MessageBoxButtons.Ok,
                                       K_MessageBox.MessageBoxType.Warning).ShowDialog(this);
            }
            else
            {
                Common_Class.MessageBoxShow(mParent,
                                            "Синхронизация БД выполнена успешно" + fontNotice,
                                            "Синхронизация БД",
                                            K_MessageBox.MessageBoxButtons.Ok,
                                            K_MessageBox.MessageBoxType.Success);
            }
            return true;
        }

        /// <summary>
        /// The upload dialog is owned by the main window rather than this one. When it returns,
        /// this window closes too.
        /// </summary>
        private async void OrderUpload_Clicked(object sender, RoutedEventArgs args)
        {
            if (IsOrderUpload_opn)
            {
                return;
            }
            K_SendTasksData window = new K_SendTasksData(mParent,
                                                              LineID,
                                                              mShild,
                                                              mSql,
                                                              mParam);
            IsOrderUpload_opn = true;
            await window.ShowDialog(mParent);
            IsOrderUpload_opn = false;
            Close();
        }

        /// <summary>
        /// Staff sync does nothing if the line list is not loaded. Unlike the reference sync, it
        /// never closes this window.
        /// </summary>
        private async void SyncStaff_Clicked(object sender, RoutedEventArgs args)
        {
            if (mShild?.lines == null)
            {
                return;
            }
            // The first line with a matching LineId is used.
            LineInfoClass lineInfo = mShild.lines.Find(line => line.LineId == LineID);
            if (lineInfo == null)
            {
                Common_Class.MessageBoxShow(mParent, "Номер линии не найден в списке", "Синхронизация пользователей");
                return;
            }
            // Proceeds only on Yes, since the sync can delete users from the line.
            if (await Common_Class.MessageBoxShowAsync(mParent,
                                                       "Синхронизировать список пользователей с линией? " +
                                                       "Пользователи, отсутствующие в основной БД, будут удалены с линии.",
                                                       "Синхронизация пользователей",
                                                       K_MessageBox.MessageBoxButtons.YesNo,
                                                       K_MessageBox.MessageBoxType.Question,
                                                       true) != K_MessageBox.MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                StaffSyncResult result;
                // Both windows show a wait cursor until the using block ends, which happens before
                // any result message and also when the sync throws.
                using (CursorHelper.SetWaitCursor(this))
                using (CursorHelper.SetWaitCursor(mParent))
                {
                    // Yields at Render priority so the wait cursor can be drawn before the
                    // blocking sync starts on a background thread.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                    result = await Task.Run(() => mSql.SyncLineStaff(lineInfo));
                }
                // A failed result shows its own ErrorMessage; an exception is handled separately
                // by the catch below.
                if (!result.Success)
                {
                    Common_Class.MessageBoxShow(mParent,
                                                result.ErrorMessage,
                                                "Синхронизация пользователей",
                                                K_MessageBox.MessageBoxButtons.Ok,
                                                K_MessageBox.MessageBoxType.Error);
                    return;
                }
                // Reports the inserted, updated and deleted counts returned by SyncLineStaff.
                Common_Class.MessageBoxShow(mParent,
                                            $"Синхронизация пользователей выполнена успешно. " +
                                            $"Добавлено: {result.Inserted}; обновлено: {result.Updated}; удалено: {result.Deleted}.",
                                            "Синхронизация пользователей",
                                            K_MessageBox.MessageBoxButtons.Ok,
                                            K_MessageBox.MessageBoxType.Success);
            }
            catch (Exception ex)
            {
                // Any exception, whether from finding the line, the sync itself or the cursor
                // helpers, is logged and reported with one generic message.
                Logging.LogCatch(ex, "K_SynkLines.SyncStaff_Clicked");
                await Common_Class.MessageBoxShowAsync(mParent,
                                                       "Не удалось синхронизировать пользователей с линией.",
                                                       "Синхронизация пользователей",
                                                       K_MessageBox.MessageBoxButtons.Ok,
                                                       K_MessageBox.MessageBoxType.Error,
                                                       true);
            }
        }

        /// <summary>
        /// Mirrors OrderUpload_Clicked: a flag-guarded download dialog owned by the main window,
        /// after which this window closes.
        /// </summary>
        private async void DownloadResults_Clicked(object sender, RoutedEventArgs args)
        {
            if (IsOrderDownload_opn)
            {
                return;
            }

            K_GetTasksData window = new K_GetTasksData(mParent,
                                                       LineID,
                                                       mShild,
                                                       mSql,
                                                       mParam);
            IsOrderDownload_opn = true;
            await window.ShowDialog(mParent);
            IsOrderDownload_opn = false;

            Close();
        }
    }
}
