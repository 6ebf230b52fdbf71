/*
 * Lists one line's open orders from the local database, lets the user tick some, and sends them to
 * that line's PostgreSQL database. FillOrdersToSend builds the list and stores filtered copies in
 * orderSnapshot; SendData_Clicked works only from that snapshot. Before any write,
 * SendData_Clicked checks the source version, restores a reference snapshot, checks the target
 * line's version and status, and validates the selected orders' UUIDs. It may also ask whether to
 * move free ЧЗ codes. The writes run on a background thread behind a progress window, between
 * TryBeginLineUpdate and EndLineUpdate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using lable_redo_v4.ViewModels;
using Common;
using sql_lr4;

namespace lable_redo_v4.Views;

public partial class K_SendTasksData : Window
{
    /// <summary>
    /// Display rows built by FillOrdersToSend, one per snapshot order. The list is cleared on each
    /// fill and then wrapped in a new ObservableCollection for the view model.
    /// </summary>
    private readonly List<K_UnloadTasksViewModel.UnloadOrderData> listDataOrders = [];
    private MainWindow mParent;

    private long LineID;

    private DataBaseClass mShild;
    private SQL_Data mSql;
    private Settings mParam;
    /// <summary>
    /// Copies of the orders shown to the user. It stays null when reading fails, and
    /// SendData_Clicked then refuses to send.
    /// </summary>
    private List<OrderClass> orderSnapshot;

    public K_SendTasksData(MainWindow _parent, long _lineID, DataBaseClass _shild, SQL_Data _sql, Settings _param)
    {
        mParent = _parent;
        LineID = _lineID;
        mShild = _shild;
        mSql = _sql;
        mParam = _param;

        // The view model has to be set before FillOrdersToSend runs, because that method pushes
        // its rows into DataContext.
        InitializeComponent();
        DataContext = new K_UnloadTasksViewModel();

        Owner = _parent;
        // Makes the window 2/3 of the primary screen's width and half its height, centred on the
        // parent. On a 1920×1080 screen with the parent at X=0 and 1920 wide, this gives 1280×540
        // at X=320.
        var sc = Screens.Primary;
        if (sc != null)
        {
            var b = sc.Bounds; // размеры и позиция в пикселях.
            var w = b.Width / 1.5;
            var h = b.Height / 2;
            Width = w;
            Height = h;
            Position = new Avalonia.PixelPoint(
                (int)(_parent.Position.X + (_parent.Bounds.Width - w) / 2),
                (int)(_parent.Position.Y + (_parent.Bounds.Height - h) / 2));
        }

        unload_heading.Text = "Отправить данные на линию № " + LineID;
        FillOrdersToSend();
        this.EnableEscapeClose(mParent);
    }

    private void FillOrdersToSend()
    {
        // Cleared first so that every early return leaves no stale snapshot for SendData_Clicked.
        orderSnapshot = null;
        if (mShild?.orders == null)
            return;

        listDataOrders.Clear();

        var readOrders = false;
        // ReadOrders refreshes mShild through ref. Without an SQL object, readOrders stays false
        // and the user gets the database error.
        if (mSql != null)
            readOrders = mSql.ReadOrders(ref mShild, false);
        var orders = mShild?.orders;
        if (!readOrders || orders == null)
        {
            Logging.LogCatch($"Не удалось прочитать задания для выбора на линии {LineID}",
                "SendTasksData.FillOrdersToSend");
            Common.Common_Class.MessageBoxShow(mParent, "Ошибка БД!");
            return;
        }

        // Keeps only orders for this line that are neither closed nor in work, and stores each
        // through Copy().
        orderSnapshot = orders
            .Where(order => order.LineID == LineID && order.isClosed == 0 && order.inWork == 0)
            .Select(order => order.Copy())
            .ToList();
        foreach (var order in orderSnapshot)
        {
            var productName = "";
            // The product name is taken from the last production whose ID matches. It stays empty
            // when none matches.
            if (mShild is { productions: not null })
                foreach (var prod in mShild.productions)
                    if (prod.ID == order.ProductionId)
                        productName = prod.Name;

            // A count of zero or below shows as a blank cell rather than a number.
            var freeCriptoAmount = mSql != null ? mSql.GetFreeCriptoCountForOrder(order.ID) : 0;
            listDataOrders.Add(new K_UnloadTasksViewModel.UnloadOrderData(
                order.ID,
                order.OrderNum,
                order.OrderName,
                productName,
                freeCriptoAmount > 0 ? freeCriptoAmount.ToString() : ""));
        }

        // Replacing the whole collection rebinds the view to the new rows.
        if (DataContext is K_UnloadTasksViewModel viewModel)
            viewModel.Orders = new System.Collections.ObjectModel.ObservableCollection<K_UnloadTasksViewModel.UnloadOrderData>(listDataOrders);
    }

    private void Cancel_Clicked(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private async void SendData_Clicked(object sender, RoutedEventArgs args)
    {
        if (mShild == null || orderSnapshot == null)
        {
            Common_Class.MessageBoxShow(mParent, "Задания не заданы");
            return;
        }

        if (DataContext is not K_UnloadTasksViewModel vm)
            return;

        // Reads the Unload flag of each row. The HashSet collapses duplicate IDs, so Count equals
        // the number of distinct selected orders.
        var selectedIds = new HashSet<long>();
        foreach (var order in vm.Orders ?? [])
            if (order.Unload)
                selectedIds.Add(order.ID);

        if (selectedIds.Count == 0)
        {
            Common_Class.MessageBoxShow(mParent, "Выберите задания для отправки.");
            return;
        }

        if (mSql == null)
        {
            Common_Class.MessageBoxShow(mParent, "Не задана БД");
            return;
        }

        // The source database must report exactly 1. Any other value stops the send before
        // anything else is read.
        var shLine = await Task.Run(() => mSql.CheckVersion()); // Если БД не совместима, то отправлять нечего. "2"
        if (shLine != 1)
        {
            Common_Class.MessageBoxShow(mParent, "Версия исходной БД не соответствует программе.");
            return;
        }

        // Снимок локальных справочников читается только из БД.
        var sourceRead = await Task.Run(() =>
        {
            var readError = "";
            return (mSql.RestoreData(out readError), readError);
        });
        var errorMessage = sourceRead.Item2;
        var newShild = sourceRead.Item1;
        if (newShild == null)
        {
            Common_Class.MessageBoxShow(mParent, $"Не удалось прочитать исходную БД: {errorMessage}");
            return;
        }

        // Сначала фиксируем только выбранные задания. Их состав проверяется до записи в линию.
        newShild.orders = OrderClass.CopyList(orderSnapshot);
        var taskSnapshot = await Task.Run(() => mSql.PrepareTaskSnapshot(newShild, selectedIds));
        if (!taskSnapshot.Success)
        {
            // For example, with IDs 3 and 5 selected and only 3 in the snapshot, the log reads
            // "выбраны ID=[3, 5] … отсутствуют ID=[5]".
            var selectedIdsText = string.Join(", ", selectedIds.OrderBy(id => id));
            var missingIdsText = string.Join(", ",
                selectedIds.Except(newShild.orders.Select(order => order.ID)).OrderBy(id => id));
            Logging.LogCatch(
                $"{taskSnapshot.ErrorMessage} Линия={LineID}; выбраны ID=[{selectedIdsText}]; " +
                $"в снимке заданий={newShild.orders.Count}; отсутствуют ID=[{missingIdsText}]",
                "SendTasksData.PrepareTaskSnapshot");
            Common_Class.MessageBoxShow(mParent, taskSnapshot.ErrorMessage);
            return;
        }

        // With no line list, the method returns without any message.
        if (mShild.lines == null)
        {
            return;
        }
        var LineInfo = new LineInfoClass(0);
        var selectedLine = mShild.lines.FirstOrDefault(l => l.LineId == LineID);
        if (selectedLine != null)
            LineInfo = selectedLine;
        else
        {
            Common_Class.MessageBoxShow(mParent, "Номер линии не найден в списке");
            return;
        }

        // A listed line whose LineId is zero or negative is rejected in the same way as a missing
        // line.
        if (LineInfo.LineId <= 0)
        {
            Common_Class.MessageBoxShow(mParent, "Номер линии не найден в списке");
            return;
        }

        if (!string.Equals(LineInfo.TypeDB, "PGSQL", StringComparison.OrdinalIgnoreCase))
        {
            Common_Class.MessageBoxShow(mParent, "Отправка заданий поддерживает только PostgreSQL линии.");
            return;
        }

        ConsoleOut.WriteLine("Start DB: " + LineInfo.TypeDB);
        // The database name is lower-cased before the connection to the line is built.
        var extSQL = new SQL_Data(mParent, LineInfo.IP_Address, LineInfo.DBase.ToLower(),
            LineInfo.Login, LineInfo.Pwd, SqlTypes.PgSQL);

        var isVerOk = await Task.Run(() => extSQL.CheckVersion()); // Проверка версии БД
        // A negative result or 2 counts as a connection failure. Zero means the target schema
        // needs updating (see updateTargetSchema), and any other value carries on.
        if (isVerOk is < 0 or 2)
        {
            Common_Class.MessageBoxShow(mParent, "Ошибка подключения к БД");
            ConsoleOut.WriteLine("Ошибка подключения к БД");
            return;
        }

        var LineWork = await Task.Run(() => extSQL.GetLineWork(LineInfo.LineId));
        if (LineWork < 0)
        {
            Common_Class.MessageBoxShow(mParent, "Линия не найдена в БД");
            ConsoleOut.WriteLine("Линия не найдена в БД");
            return;
        }
        // Любой иной статус означает активную выполнение или прерванную синхронизацию.
        if (LineWork is not (0 or 11))
        {
            var statusMessage = LineWork == 10
                ? "На линии inWork=10: синхронизация выполняется или была прервана. Проверьте состояние линии перед повтором."
                : $"Линия занята (inWork={LineWork}). Отправка заданий невозможна.";
            Logging.LogCatch($"Отправка заданий заблокирована: LineId={LineInfo.LineId}, inWork={LineWork}", "SendTasksData.LineState");
            Common_Class.MessageBoxShow(mParent, statusMessage);
            ConsoleOut.WriteLine(statusMessage);
            return;
        }

        var updateTargetSchema = isVerOk == 0;
        // Updating the schema needs an explicit Yes. Any other answer aborts before the line is
        // touched.
        if (updateTargetSchema)
        {
            var schemaConfirmation = await Common_Class.MessageBoxShowAsync(
                mParent,
                "Требуется обновление БД на устройстве. Продолжить?",
                "Синхронизация БД",
                K_MessageBox.MessageBoxButtons.YesNo,
                K_MessageBox.MessageBoxType.Question);
            if (schemaConfirmation != K_MessageBox.MessageBoxResult.Yes)
            {
                Common_Class.MessageBoxShow(
                    mParent,
                    "Прервано пользователем.",
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.Ok,
                    K_MessageBox.MessageBoxType.Information);
                return;
            }
        }

        if (newShild.orders == null || newShild.shild == null)
        {
            Common_Class.MessageBoxShow(mParent, "Не удалось прочитать задания или этикетки источника.");
            return;
        }

        // Конечный список формируется только из заданий, выбранных пользователем.
        var newOrders = newShild.orders.Where(order => selectedIds.Contains(order.ID)).ToList();
        if (newOrders.Count != selectedIds.Count
            || newOrders.Any(order => order.UniqueId == System.Guid.Empty)
            || newOrders.Select(order => order.UniqueId).Distinct().Count() != newOrders.Count)
        {
            var selectedIdsText = string.Join(", ", selectedIds.OrderBy(id => id));
            var orderUuids = newOrders.Select(order => order.UniqueId).Distinct().Count();
            Logging.LogCatch(
                $"Неверный состав выбранных заданий: линия={LineID}; выбраны ID=[{selectedIdsText}]; найдено={newOrders.Count}; UUID={orderUuids}",
                "SendTasksData.ValidateSelectedOrders");
            Common_Class.MessageBoxShow(mParent, "Выбранные задания не найдены или имеют повторяющиеся UUID.");
            return;
        }

        // Maps each label's id to its UUID. The sync loop uses it to turn an order's label IDs
        // into GUIDs.
        var labelUuidsById = newShild.shild.ToDictionary(label => label.id, label => label.UniqueId);
        var isTransferCripto = false;
        List<string> freeCriptoOrders = [];
        // Counts are read one order at a time. A negative count for any order aborts the whole
        // send.
        foreach (var ord in newOrders)
        {
            var freeCriptoAmount = await Task.Run(() => mSql.GetFreeCriptoCountForOrder(ord.ID));
            if (freeCriptoAmount < 0)
            {
                Common_Class.MessageBoxShow(mParent, "Не удалось прочитать коды ЧЗ исходной БД.");
                return;
            }

            if (freeCriptoAmount > 0)
            {
                freeCriptoOrders.Add($"{ord.OrderName} — {freeCriptoAmount}");
            }
        }

        // The user is asked only when some order has free codes. Answering No sends the orders
        // without codes.
        if (freeCriptoOrders.Count > 0)
        {
            var confirmationText = "Для выбранных заданий найдены свободные коды ЧЗ:\n" +
                                   string.Join("\n", freeCriptoOrders) +
                                   "\n\nПеренести эти коды на линию?" +
                                   "\nПосле успешного переноса в основной БД они будут помечены как использованные.";
            var confirmation = await Common_Class.MessageBoxShowAsync(
                mParent,
                confirmationText,
                "Выгрузка заданий",
                K_MessageBox.MessageBoxButtons.YesNo,
                K_MessageBox.MessageBoxType.Question);
            isTransferCripto = confirmation == K_MessageBox.MessageBoxResult.Yes;
        }

        // All codes are read before the progress window opens. A null table for any order aborts
        // the send with nothing written to the line.
        var codesByOrder = new Dictionary<long, DataTable>();
        if (isTransferCripto)
            foreach (var order in newOrders)
            {
                DataTable codes = await Task.Run(() => mSql.ReadFreeCriptoCodesForOrder(order.ID));
                if (codes == null)
                {
                    Common_Class.MessageBoxShow(
                        mParent,
                        $"Не удалось прочитать коды ЧЗ задания {order.OrderName}");
                    return;
                }

                codesByOrder.Add(order.ID, codes);
            }

        var codesTotal = codesByOrder.Values.Sum(table => table.Rows.Count);
        // One step per order plus one per code. For example, 3 orders with 100 and 50 codes give
        // 153 steps.
        var progressTotal = newOrders.Count + codesTotal;
        var progressWindow = new L_SyncProgress("Синхронизация заданий", progressTotal);
        Exception syncError = null;
        var transferredCodes = false;

        // Runs the transfer once the progress window opens. The handler is async void, so errors
        // are kept in syncError for the caller, and Finish runs whether or not the transfer
        // failed.
        async void SyncProgressWindow_Opened(object sender, System.EventArgs e)
        {
            try
            {
                await Task.Run(() =>
                {
                    // Claims the line for the update. If the claim fails, nothing else is written.
                    if (!extSQL.TryBeginLineUpdate((int)LineID, "Задания", true, "Ошибка заданий", false))
                        throw new InvalidOperationException(
                            "Линия занята или требует повторной синхронизации справочников.");

                    // Decides which final status EndLineUpdate records: an empty string after a
                    // full pass, otherwise "Ошибка заданий".
                    var updateFinished = false;
                    try
                    {
                    // The schema is updated only when the user confirmed it, and this happens
                    // before any order is written.
                    if (updateTargetSchema)
                        if (!extSQL.CheckDB())
                            throw new InvalidOperationException("Не удалось обновить структуру БД линии.");

                    var completedSteps = 0;
                    var processedOrders = 0;
                    foreach (var ord in newOrders)
                    {
                        // One GUID per label slot (main, resume, pallet). A slot with an ID of
                        // zero or below keeps Guid.Empty, and a positive ID missing from
                        // labelUuidsById aborts the transfer.
                        var guids = new System.Guid[3];
                        int[] labelIds = [ord.ShildId, ord.ShildResumeId, ord.ShildPallettId];
                        for (var i = 0; i < labelIds.Length; i++)
                        {
                            if (labelIds[i] <= 0)
                                continue;

                            if (!labelUuidsById.TryGetValue(labelIds[i], out guids[i]))
                                throw new InvalidOperationException(
                                    $"Не найдена этикетка задания {ord.OrderName}");
                        }

                        // The returned remote order ID is what the codes are attached to on the
                        // line.
                        var remoteOrderId = extSQL.SyncOrderForLine(ord, guids, (int)LineID);
                        processedOrders++;
                        completedSteps++;
                        progressWindow.SetProgress(
                            completedSteps,
                            $"Синхронизация задания {processedOrders} из {newOrders.Count}");
                        if (!codesByOrder.TryGetValue(ord.ID, out var codes) || codes.Rows.Count == 0)
                            continue;

                        // Fixes the base for the progress callback. For example, with 2 steps done
                        // and the callback at 40 codes, progress shows 42.
                        var completedBeforeCodes = completedSteps;
                        if (!extSQL.WriteCriptoCodesForOrder(
                                codes,
                                remoteOrderId,
                                ord.UniqueId,
                                (int)LineID,
                                count => progressWindow.SetProgress(
                                    completedBeforeCodes + count,
                                    $"Синхронизация кода ЧЗ {count} из {codes.Rows.Count}")))
                            throw new InvalidOperationException(
                                $"Не удалось перенести коды ЧЗ задания {ord.OrderName}");
                        // Codes are marked as used in the source only after they were written to
                        // the line. If marking fails, the message says the codes are on the line
                        // but not marked.
                        if (!mSql.MarkCriptoCodesAsUsed(codes))
                            throw new InvalidOperationException(
                                $"Коды задания '{ord.OrderName}' записаны на линию, но не отмечены в исходной БД.");

                        // Set once any order's codes are both written and marked. It picks the
                        // wording of the success message.
                        transferredCodes = true;
                        completedSteps += codes.Rows.Count;
                    }

                    updateFinished = true;
                    }
                    finally
                    {
                        // Runs on success and on exception alike. If EndLineUpdate fails, its
                        // exception replaces whatever was thrown earlier.
                        if (!extSQL.EndLineUpdate((int)LineID, updateFinished ? "" : "Ошибка заданий"))
                            throw new InvalidOperationException(
                                "Не удалось установить итоговый статус линии.");
                    }
                });
            }
            catch (System.Exception ex)
            {
                Logging.LogCatch(ex, "SendTasksData");
                syncError = ex;
            }
            finally
            {
                progressWindow.Finish();
            }
        }
        // Subscribed before ShowDialog, so the transfer starts only when the window opens.
        progressWindow.Opened += SyncProgressWindow_Opened;

        // Окно прогресса должно получить реальный кадр до запуска синхронной передачи.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        await progressWindow.ShowDialog(this);
        // After the dialog returns, syncError decides the outcome. The error is shown modally over
        // this window, and the selection is kept.
        if (syncError != null)
        {
            await new K_MessageBox(syncError.Message, "Выгрузка заданий",
                    K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error)
                .ShowDialog(this);
            return;
        }

        // Clears all ticks after a successful send.
        vm.SelectAll = false;
        Common_Class.MessageBoxShow(mParent,
            transferredCodes ? "Выгрузка заданий и кодов ЧЗ произведена успешно" : "Выгрузка заданий произведена успешно",
            "Выгрузка",
            K_MessageBox.MessageBoxButtons.Ok,
            K_MessageBox.MessageBoxType.Success);
    }
}
