/*
 * Lets the user load codes for a product into the database, see counts of codes by state, delete
 * used, all or repeated codes, and open the in-line print window. The product list maps rows to
 * mShild.productions through product_list_copy. Choosing a product rebuilds the order combo from
 * mShild.orders, and the combo's selection in turn refreshes the statistic. Codes from a file or
 * from K_QCRemoteCodeLoad are parsed line by line into a DataTable and written by mSql on a worker
 * thread, with progress posted back to the UI thread. While mSql works on loads and deletes,
 * SetBusy disables the controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Common;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    public partial class F_QCWindow : UserControl
    {
        private MainWindow mParent;
        private DataBaseClass mShild;
        /// <summary>
        /// Null without a database: the statistic shows ---, and loading and deleting codes are
        /// refused with a message, while the print window can still be opened.
        /// </summary>
        private sql_lr4.SQL_Data? mSql;
        /// <summary>
        /// The owner's Settings when it has them; LastProductIndexSelected and LastCVSDirectory
        /// written here are then kept there.
        /// </summary>
        private Settings mParam;

        /// <summary>
        /// Entry i is the index in mShild.productions of list row i. Deleted products are not
        /// shown.
        /// </summary>
        private List<int> product_list_copy = new List<int>();
        /// <summary>
        /// Entry i is the index in mShild.orders of combo row i; row 0 ("Все задания") is -1.
        /// </summary>
        private List<int> order_list_copy = new List<int>();

        public F_QCWindow(MainWindow parent, DataBaseClass shild, sql_lr4.SQL_Data? sql, bool dbIsLoading)
        {
            mParent = parent;
            mShild = shild;
            mSql = sql;
            InitializeComponent();

            mParam = (mParent.mParam != null) ? mParent.mParam : new Settings();
            mParent.openedWindow = Common.OpenedWindow.wQS;

            // While the project is still loading nothing here may be changed or printed.
            qc_window_content.IsEnabled = !dbIsLoading;

            // Orders are read before the product list is filled, because selecting a product
            // builds the order combo from mShild.orders; ref lets ReadOrders assign the field
            // itself.
            mSql?.ReadOrders(ref mShild, false);
            // Selecting the remembered product cascades into the order combo and then into the
            // statistic.
            Fill_ProductList(mParam.LastProductIndexSelected);
            if (mSql == null)
                qc_status.Text = "Нет подключения к базе данных.";
        }

        // ---------------------------------------------------------------------
        //      Товары и задания
        private void Fill_ProductList(int selectIndex)
        {
            // Same mapping as the printer list: selectIndex is a position in mShild.productions,
            // and a deleted or missing one falls back to row 0.
            product_list_copy.Clear();
            qc_product_list.Items.Clear();
            int selectedRow = -1;
            if (mShild.productions != null)
            {
                for (int i = 0; i < mShild.productions.Count; i++)
                {
                    if (mShild.productions[i].isDeleted)
                        continue;
                    qc_product_list.Items.Add(mShild.productions[i].Name);
                    product_list_copy.Add(i);
                    if (i == selectIndex)
                        selectedRow = product_list_copy.Count - 1;
                }
            }
            if (selectedRow < 0 && product_list_copy.Count > 0)
                selectedRow = 0;
            qc_product_list.SelectedIndex = selectedRow;
        }

        private ProductionClass? GetSelectedProduct()
        {
            if (qc_product_list.SelectedIndex < 0 || qc_product_list.SelectedIndex >= product_list_copy.Count)
                return null;
            return mShild.productions[product_list_copy[qc_product_list.SelectedIndex]];
        }

        private OrderClass? GetSelectedOrder()
        {
            // Row 0 maps to -1 and yields null, which callers treat as no order chosen.
            if (qc_order.SelectedIndex < 0 || qc_order.SelectedIndex >= order_list_copy.Count || order_list_copy[qc_order.SelectedIndex] < 0)
                return null;
            return mShild.orders[order_list_copy[qc_order.SelectedIndex]];
        }

        private void ProductList_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            var product = GetSelectedProduct();
            if (product != null)
                mParam.LastProductIndexSelected = product_list_copy[qc_product_list.SelectedIndex];
            qc_gtin.Text = product != null ? product.GTIN : "---";

            order_list_copy.Clear();
            qc_order.Items.Clear();
            qc_order.Items.Add("Все задания");
            // Keeps order_list_copy in step with the combo, so row 0 maps to -1.
            order_list_copy.Add(-1);
            if (product != null && mShild.orders != null)
            {
                for (int i = 0; i < mShild.orders.Count; i++)
                {
                    // Orders are matched by the product's ID, so a product with ID 0 lists the
                    // orders whose ProductionId is 0.
                    if (mShild.orders[i].ProductionId != product.ID)
                        continue;
                    qc_order.Items.Add($"{mShild.orders[i].OrderNum} {mShild.orders[i].OrderName}");
                    order_list_copy.Add(i);
                }
            }
            // Selecting the first row refreshes the statistic through Order_SelectionChanged.
            qc_order.SelectedIndex = 0;
        }

        private void Order_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            UpdateStatistic();
        }

        private void UpdateStatistic_Clicked(object? sender, RoutedEventArgs args)
        {
            UpdateStatistic();
        }

        /// <summary>
        /// With an order chosen, codes bound to no order are counted together with that order's
        /// codes.
        /// </summary>
        private void UpdateStatistic()
        {
            CriptoStatistic? statistic = null;
            var product = GetSelectedProduct();
            // Without a product or database, all five fields show ---.
            if (product != null && mSql != null)
            {
                var order = GetSelectedOrder();
                // 0 is passed as order id when the first combo row is chosen.
                statistic = mSql.GetCriptoStatistic(product.GTIN, order != null ? order.ID : 0);
                // A later successful read does not clear this message from qc_status.
                if (statistic == null)
                    qc_status.Text = "Ошибка получения статистики кодов.";
            }
            qc_stat_all.Text = statistic != null ? statistic.All.ToString() : "---";
            qc_stat_used.Text = statistic != null ? statistic.Used.ToString() : "---";
            qc_stat_checked.Text = statistic != null ? statistic.Checked.ToString() : "---";
            qc_stat_free.Text = statistic != null ? statistic.Free.ToString() : "---";
            qc_stat_upload.Text = statistic != null ? statistic.NeedToUpload.ToString() : "---";
        }

        /// <summary>
        /// Guards actions that need both a database and a product; the message tells which one is
        /// missing.
        /// </summary>
        private bool CheckReady()
        {
            if (mSql == null)
            {
                Common_Class.MessageBoxShow(mParent, "Нет подключения к базе данных.");
                return false;
            }
            if (GetSelectedProduct() == null)
            {
                Common_Class.MessageBoxShow(mParent, "Не выбран товар");
                return false;
            }
            return true;
        }

        private void SetBusy(bool isBusy)
        {
            qc_product_list.IsEnabled = !isBusy;
            qc_order.IsEnabled = !isBusy;
            qc_btn_load_file.IsEnabled = !isBusy;
            qc_btn_load_remote.IsEnabled = !isBusy;
            qc_btn_delete_used.IsEnabled = !isBusy;
            qc_btn_delete_all.IsEnabled = !isBusy;
            qc_btn_delete_double.IsEnabled = !isBusy;
            // The progress bar is visible only while busy; StoreCodes sets its range.
            qc_progressbar.IsVisible = isBusy;
        }

        // ---------------------------------------------------------------------
        //      Загрузка кодов
        private async void LoadFromFile_Clicked(object? sender, RoutedEventArgs args)
        {
            if (!CheckReady())
                return;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Выбор файла кодов \"Честный знак\"";
            // Opens in the last folder used if it still exists, otherwise in the working
            // directory.
            ofd.Directory = (mParam.LastCVSDirectory != "" && Directory.Exists(mParam.LastCVSDirectory)) ? mParam.LastCVSDirectory : Directory.GetCurrentDirectory();
            ofd.Filters.Add(new FileDialogFilter() { Name = "Файл ЧЗ", Extensions = { "csv", "txt" } });

            var result = await ofd.ShowAsync(mParent);
            // A null, empty or blank result is treated as a cancelled dialog, and nothing is
            // stored.
            if (result == null || result.Length == 0 || String.IsNullOrEmpty(result[0]))
                return;
            // Remembered before reading, so the folder is kept even when the read fails.
            mParam.LastCVSDirectory = Path.GetDirectoryName(result[0]) ?? "";

            string[] lines;
            try
            {
                lines = File.ReadAllLines(result[0]);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "LoadCriptoCodesFromFile");
                Common_Class.MessageBoxShow(mParent, "Ошибка чтения файла. " + ex.Message, "Загрузка кодов \"Честный знак\"");
                return;
            }
            // isCsv is true when the lowercased extension contains "csv", so ".CSV" counts and
            // ".txt" does not.
            await StoreCodes(lines, Path.GetExtension(result[0]).ToLower().Contains("csv"), Path.GetFileName(result[0]));
        }

        private async void LoadFromServer_Clicked(object? sender, RoutedEventArgs args)
        {
            if (!CheckReady())
                return;
            var w = new K_QCRemoteCodeLoad(mParent, mParam);
            mParent.ShowOverlay();
            try { await w.ShowDialog(mParent); }
            finally { mParent.HideOverlay(); }
            // Codes are stored only when the dialog reports success and returns content.
            if (w.bResult && w.ResultContent != null)
                await StoreCodes(w.ResultContent.Lines, w.ResultContent.IsCsv, w.ResultContent.FileName);
        }

        /// <summary>
        /// Each line holds one code. Lines that are not a code with GTIN, serial and crypto part
        /// are counted and skipped. The codes are written free and enabled, bound to the chosen
        /// order, or to no order.
        /// </summary>
        private async Task StoreCodes(string[] lines, bool isCsv, string sourceName)
        {
            // Re-read here instead of passed in; with no product or database nothing is stored.
            var product = GetSelectedProduct();
            if (product == null || mSql == null)
                return;
            var order = GetSelectedOrder();

            // Rows.Add below fills these columns by position, so their order must match it: PLU,
            // then GTIN through CRIPTO8005 from the decoded code, then CodeType, CodeLife, uuid,
            // isCheck and isSend as 0, isEnable as 1, and CodeDate.
            var table = new DataTable("sCripto");
            table.Columns.Add("PLU", typeof(int));
            table.Columns.Add("GTIN", typeof(string));
            table.Columns.Add("Serial", typeof(string));
            table.Columns.Add("CRIPTO91", typeof(string));
            table.Columns.Add("CRIPTO92", typeof(string));
            table.Columns.Add("CRIPTO93", typeof(string));
            table.Columns.Add("CRIPTO8005", typeof(string));
            table.Columns.Add("CodeType", typeof(int));
            table.Columns.Add("CodeLife", typeof(int));
            table.Columns.Add("uuid", typeof(int));
            table.Columns.Add("isCheck", typeof(int));
            table.Columns.Add("isSend", typeof(int));
            table.Columns.Add("isEnable", typeof(int));
            table.Columns.Add("CodeDate", typeof(DateTime));

            int wrongLines = 0;
            // One timestamp for the whole batch, so every code from this load has the same
            // CodeDate.
            DateTime codeDate = DateTime.Now;
            foreach (string line in lines)
            {
                // Blank lines are skipped without being counted as wrong.
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                string code = ShildConverter.BarCodes.CheckDataMatrix(line, isCsv);
                // An empty result from CheckDataMatrix or a failed decode counts the line as
                // wrong.
                if (code == "" || !GS1_Content.TryDecodeCsvCode(code, out GS1_Content gs1))
                {
                    wrongLines++;
                    continue;
                }
                // PLU comes from the selected product, while the GTIN is the code's own and is not
                // compared with the product's GTIN here.
                table.Rows.Add(product.PLU, gs1.s01_GTIN, gs1.s21_SN, gs1.s91_CriptoKey, gs1.s92_CriptoTail, gs1.s93_CriptoCode, gs1.s8005, 0, 0, 0, 0, 0, 1, codeDate);
            }

            // Nothing is written when no line was recognised, and qc_status is left unchanged.
            if (table.Rows.Count == 0)
            {
                Common_Class.MessageBoxShow(mParent, $"В файле {sourceName} не найдено кодов \"Честный знак\".", "Загрузка кодов \"Честный знак\"");
                return;
            }

            SetBusy(true);
            // The bar counts rows; WriteCriptoCodesForOrder runs on a worker thread, so its
            // progress callback posts each count to the UI thread.
            qc_progressbar.Maximum = table.Rows.Count;
            qc_progressbar.Value = 0;
            qc_status.Text = $"Запись кодов из файла {sourceName}...";
            bool isOk;
            try
            {
                // Without an order, 0, Guid.Empty and 0 are passed as order id, unique id and line
                // id.
                isOk = await Task.Run(() => mSql.WriteCriptoCodesForOrder(
                    table,
                    order != null ? order.ID : 0,
                    order != null ? order.UniqueId : Guid.Empty,
                    order != null ? order.LineID : 0,
                    count => Dispatcher.UIThread.Post(() => qc_progressbar.Value = count)));
            }
            finally
            {
                // Re-enables the controls even if the write throws; an exception then leaves this
                // method without a status update.
                SetBusy(false);
            }

            // Example: 100 stored rows and 3 unrecognised lines report 100 codes read and 3 lines
            // not recognised.
            qc_status.Text = isOk
                ? $"Из файла {sourceName} прочитано кодов: {table.Rows.Count}" + (wrongLines > 0 ? $", не распознано строк: {wrongLines}." : ".")
                : "Ошибка записи кодов в БД.";
            if (isOk)
                Common_Class.MessageBoxShow(mParent, qc_status.Text, "Загрузка кодов \"Честный знак\"", MessageBoxButtons.Ok, MessageBoxType.Success);
            else
                Common_Class.MessageBoxShow(mParent, qc_status.Text, "Загрузка кодов \"Честный знак\"");
            // Refreshed so the counts include the codes just written.
            UpdateStatistic();
        }

        // ---------------------------------------------------------------------
        //      Удаление кодов
        private async void DeleteUsedCodes_Clicked(object? sender, RoutedEventArgs args)
        {
            await DeleteCodes(true);
        }

        private async void DeleteAllCodes_Clicked(object? sender, RoutedEventArgs args)
        {
            await DeleteCodes(false);
        }

        /// <summary>
        /// With an order chosen only that order's codes go, otherwise the codes with the product's
        /// GTIN. A product that is not in the database yet has nothing to select by.
        /// </summary>
        private async Task DeleteCodes(bool isUsedOnly)
        {
            if (!CheckReady())
                return;
            // The ! relies on CheckReady, which has just confirmed a selected product.
            var product = GetSelectedProduct()!;
            var order = GetSelectedOrder();
            if (order == null && product.ID <= 0)
            {
                Common_Class.MessageBoxShow(mParent, "Товар еще не сохранен в БД.");
                return;
            }
            string target = order != null ? $"задания \"{order.OrderName}\"" : $"товара \"{product.Name}\"";
            var answer = await Common_Class.MessageBoxShowAsync(mParent, isUsedOnly ? $"Удалить использованные коды {target}?" : $"Удалить все коды {target}?", "Удаление кодов", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (answer != MessageBoxResult.Yes)
                return;

            SetBusy(true);
            int deleted;
            try
            {
                // With an order, product id 0 and the order's ID are passed; without one, the
                // product's ID and order id 0.
                deleted = await Task.Run(() => mSql!.DeleteCriptoCodesFromDB(isUsedOnly, order != null ? 0 : product.ID, order != null ? order.ID : 0));
            }
            finally
            {
                SetBusy(false);
            }
            // A negative count means failure; 0 is a successful run that deleted nothing.
            qc_status.Text = deleted >= 0 ? $"Удалено кодов: {deleted}." : "Ошибка удаления кодов.";
            Common_Class.MessageBoxShow(mParent, qc_status.Text, "Удаление кодов", MessageBoxButtons.Ok, deleted >= 0 ? MessageBoxType.Information : MessageBoxType.Error);
            UpdateStatistic();
        }

        /// <summary>
        /// Covers the whole code table. Of each repeated code one copy stays, and a used copy is
        /// always kept.
        /// </summary>
        private async void DeleteDoubleCodes_Clicked(object? sender, RoutedEventArgs args)
        {
            // Only the database is needed, not a selected product, because the search is not
            // limited to one product.
            if (mSql == null)
            {
                Common_Class.MessageBoxShow(mParent, "Нет подключения к базе данных.");
                return;
            }
            SetBusy(true);
            int found;
            try
            {
                // This first call's result is used as the number of repeats found; the second
                // call, made only after the user confirms, differs just in its last argument,
                // true.
                found = await Task.Run(() => mSql.DeleteDoubleCodes(false, false, false));
            }
            finally
            {
                SetBusy(false);
            }
            // Negative means the search failed; 0 means no repeats, so no question is asked.
            if (found < 0)
            {
                Common_Class.MessageBoxShow(mParent, "Ошибка поиска повторяющихся кодов.", "Удаление кодов");
                return;
            }
            if (found == 0)
            {
                Common_Class.MessageBoxShow(mParent, "Повторяющиеся коды не найдены.", "Удаление кодов", MessageBoxButtons.Ok, MessageBoxType.Information);
                return;
            }
            var answer = await Common_Class.MessageBoxShowAsync(mParent, $"Найдено повторяющихся кодов: {found}. Удалить?", "Удаление кодов", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (answer != MessageBoxResult.Yes)
                return;

            SetBusy(true);
            int deleted;
            try
            {
                deleted = await Task.Run(() => mSql.DeleteDoubleCodes(false, false, true));
            }
            finally
            {
                SetBusy(false);
            }
            qc_status.Text = deleted >= 0 ? $"Удалено повторяющихся кодов: {deleted}." : "Ошибка удаления повторяющихся кодов.";
            Common_Class.MessageBoxShow(mParent, qc_status.Text, "Удаление кодов", MessageBoxButtons.Ok, deleted >= 0 ? MessageBoxType.Information : MessageBoxType.Error);
            UpdateStatistic();
        }

        // ---------------------------------------------------------------------
        //      Печать кодов
        private async void PrintInLineQC_Clicked(object? sender, RoutedEventArgs args)
        {
            await OpenPrintInLine(Common.PrintOpenWindow.InLineQC);
        }

        private async void PrintFromFileQC_Clicked(object? sender, RoutedEventArgs args)
        {
            await OpenPrintInLine(Common.PrintOpenWindow.QCFromFile);
        }

        private async Task OpenPrintInLine(Common.PrintOpenWindow mode)
        {
            var product = GetSelectedProduct();
            // The selected product's ID is passed to the print window, or -1 with no product
            // selected.
            var w = new K_PrintInLine(mParent, mode, LocalStored.Load(), mShild, mSql, mParam, -1, product != null ? product.ID : -1, -1);
            mParent.ShowOverlay();
            try { await w.ShowDialog(mParent); }
            finally { mParent.HideOverlay(); }
            // LocalStored is written back only when the window reports a change.
            if (w.IsChanged)
                LocalStored.Store(w.mLocalStored);
            // The statistic is reloaded after the window closes, whether or not anything changed.
            UpdateStatistic();
        }
    }
}
