/*
 * Avalonia user control for managing production lines stored in the database: it lists them, edits
 * and saves their parameters, adds and deletes lines, shows a line's live status, and opens the
 * account settings and line synchronisation dialogs. Fill_LineList reloads mShild.lines from mSql
 * and rebuilds linesList_Copies in step with the items of line_list, so both lists share one
 * index. Selecting a line fills the edit fields by database ID, and saving writes the fields back
 * into mShild.lines and mSql before rebuilding the list. The suppressFieldChangeTracking flag
 * stops MarkIfChanged from highlighting fields while code, rather than the user, fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using sql_lr4;
using Common;
using System.Threading.Tasks;
using static lable_redo_v4.Views.K_MessageBox;
using static Common.Common_Class;

namespace lable_redo_v4.Views
{
    public partial class F_IntegrationWindow : UserControl
    {
        private MainWindow mParent;
        /// <summary>
        /// Holds the lines and orders this control shows and edits; Fill_LineList,
        /// UpdateStatus_Clicked and RefreshOrdersCache replace its lists.
        /// </summary>
        private DataBaseClass? mShild;
        private Settings mParam;
        private SQL_Data? mSql;

        /// <summary>
        /// While true, MarkIfChanged does nothing, so fields filled by CleanParametrs and
        /// FillParametrs are not highlighted as user edits.
        /// </summary>
        bool suppressFieldChangeTracking;

        /// <summary>
        /// Item i describes item i of line_list; List_Copy.index is the position of that line in
        /// mShild.lines at the time of the last Fill_LineList call.
        /// </summary>
        List<List_Copy> linesList_Copies = new List<List_Copy>();

        public F_IntegrationWindow(MainWindow _parent, DataBaseClass? _shild, SQL_Data? _sql)
        {
            mParent = _parent;
            mShild = _shild;
            mSql = _sql;
            InitializeComponent();


            // Falls back to default settings when the parent has none, so mParam is not null after
            // this line.
            mParam = (mParent.mParam != null) ? mParent.mParam : new Settings();

            if (mParam != null)
            {
                mParent.openedWindow = Common.OpenedWindow.wInit;
            }

            // -1 means no line is preselected while the list is built.
            Fill_LineList(-1);

            // Loads orders now so the status panel can resolve a line's current order name without
            // another read.
            RefreshOrdersCache();

            // Only warns about duplicate line numbers; nothing is blocked or changed.
            CheckUnic_LineID();

            line_param_menu.IsVisible = false;

            // The order of these items is a mapping used elsewhere: 0 means no line database, 1 is
            // MSSQL and 2 is PgSQL, as GetDbTypeSelectedIndex and SaveLineInfo_Clicked assume.
            line_db_type.Items.Add("Нет");
            line_db_type.Items.Add("MSSQL");
            line_db_type.Items.Add("PgSQL");

            line_list.SelectedIndex = 0;

            if (mShild != null && mShild.lines != null)
            {
                if (linesList_Copies.Count > 0)
                {
                    // The change handlers are attached once, here, and only when a first line
                    // exists. Each handler looks up the selected line when the event fires, so it
                    // still compares against the right stored values after the selection or the
                    // list changes.
                    if (line_list.SelectedIndex >= 0 && line_list.SelectedIndex < mShild.lines.Count)
                    {
                        // Compares the field with the stored value of the selected line, reached
                        // through List_Copy.index; with no selection it compares against an empty
                        // string.
                        line_id.TextChanged += delegate { MarkIfChanged(line_id, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].LineId : "")); };
                        line_name.TextChanged += delegate { MarkIfChanged(line_name, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].LineInfo : "")); };
                        line_ip.TextChanged += delegate { MarkIfChanged(line_ip, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].IP_Address : "")); };
                        line_db_type.SelectionChanged += delegate
                        {
                            // The combo box is compared by index, using the same index mapping
                            // FillParametrs uses, or -1 when nothing is selected.
                            MarkIfChanged
                                (line_db_type, ((line_list.SelectedIndex >= 0) ? GetDbTypeSelectedIndex(mShild.lines[linesList_Copies[line_list.SelectedIndex].index]) : -1));
                        };
                        line_db_name.TextChanged += delegate { MarkIfChanged(line_db_name, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].DBase : "")); };
                        line_login.TextChanged += delegate { MarkIfChanged(line_login, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].Login : "")); };
                        line_pwd.TextChanged += delegate { MarkIfChanged(line_pwd, ((line_list.SelectedIndex >= 0) ? mShild.lines[linesList_Copies[line_list.SelectedIndex].index].Pwd : "")); };
                    }
                    else
                    {
                        Common.ConsoleOut.WriteLine("Ошибка: неверный индекс линии.");
                    }
                }
            }
        }
        /// <summary>
        /// Dims the main window while the modal dialog is open; the finally block removes the
        /// overlay even if the dialog throws.
        /// </summary>
        private async void AccountSettings_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            L_AccountSettings newWindow = new L_AccountSettings(mParent, mShild, mSql);
            mParent.ShowOverlay();
            try { await newWindow.ShowDialog(mParent); }
            finally { mParent.HideOverlay(); }
        }


        /// <summary>
        /// Проверка номеров линий на уникальность
        /// </summary>
        void CheckUnic_LineID()
        {
            // Compares every ordered pair of lines, so a duplicate is found twice. Example:
            // LineIds 1, 2, 2 match at (1,2) and (2,1), and the message is still shown once.
            bool unic = true;

            if (mShild == null || mShild.lines == null) { return; }

            //Сравниваем каждую линию со всеми остальными
            for (int i = 0; i < mShild.lines.Count; i++)
            {
                for (int j = 0; j < mShild.lines.Count; j++)
                {
                    if (i != j && mShild.lines[i].LineId == mShild.lines[j].LineId) { unic = false; }
                }
            }

            if (!unic)
            {
                Common.Common_Class.MessageBoxShow
                    (mParent, "В базе данных есть линии с одинаковыми ID. Это может вызвать ошибки при работе с линиями. Укажите им разные ID или удалите повторяющиеся линии");

            }
        }


        /// <summary>
        /// Заполнение списка линий
        /// </summary>
        void Fill_LineList(long selectedLineId)
        {
            // Both collections are cleared together so their indices stay aligned with each other.
            linesList_Copies.Clear();

            line_list.Items.Clear();

            if (mSql != null && mShild != null)
            {
                // The cached lines are replaced only when the read returns a list, so a failed
                // read keeps the previous lines.
                var refreshedLines = mSql.ReadLineInfo();
                if (refreshedLines != null)
                {
                    mShild.lines = refreshedLines;
                }
            }

            if (mShild?.lines == null) { return; }

            // selectedLineId is matched against LineId, the user-visible line number, not the
            // database ID. Because items are added in mShild.lines order, i is also the list index
            // to select.
            for (int i = 0; i < mShild.lines.Count; i++)
            {
                var newList = new List_Copy();
                newList.ID = mShild.lines[i].ID;
                newList.LineId = mShild.lines[i].LineId;
                newList.index = i;
                newList.Discribtion = mShild.lines[i].LineInfo;

                linesList_Copies.Add(newList);

                // Item text has the form "Линия №3. " followed by the line description.
                line_list.Items.Add("Линия №" + mShild.lines[i].LineId.ToString() + ". " + mShild.lines[i].LineInfo);

                if (selectedLineId != -1 && mShild.lines[i].LineId == selectedLineId)
                {
                    line_list.SelectedIndex = i;
                }
            }
        }



        /// <summary>
        /// Заполняем поля параметров линии 
        /// </summary>
        private void LineList_SelectionChange(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // The index is -1 after Items.Clear during a reload or when nothing is selected; in
            // that case the fields, the status and the parameter panel are all cleared.
            int index = line_list.SelectedIndex;
            if (index == -1 || index >= linesList_Copies.Count)
            {
                CleanParametrs();
                ClearStatus();
                line_param_menu.IsVisible = false;
                return;
            }

            var selectedLineCopy = linesList_Copies[index];
            // Fields are filled by database ID rather than list position, so a line whose number
            // was edited is still found.
            FillParametrs(selectedLineCopy.ID);
            line_param_menu.IsVisible = true;
            ClearStatus();
            // The status panel is shown with placeholders; live values appear only after
            // UpdateStatus_Clicked.
            line_status_menu.IsVisible = true;
            ResetFieldColors();
        }

        /// <summary>
        /// Saves and restores the previous flag instead of setting it to false, so when
        /// FillParametrs calls this method, suppression stays on until FillParametrs finishes.
        /// </summary>
        private void CleanParametrs()
        {
            bool previousSuppression = suppressFieldChangeTracking;
            suppressFieldChangeTracking = true;
            try
            {
                line_id.Text = "";
                line_db_type.SelectedIndex = -1;
                line_ip.Text = "";
                line_name.Text = "";
                line_db_name.Text = "";
                line_login.Text = "";
                line_pwd.Text = "";
            }
            finally
            {
                suppressFieldChangeTracking = previousSuppression;
            }
        }

        /// <summary>
        /// Looks up the line by database ID. If it is not found, the method returns with the fields
        /// left empty from CleanParametrs.
        /// </summary>
        void FillParametrs(long lineID)
        {
            bool previousSuppression = suppressFieldChangeTracking;
            suppressFieldChangeTracking = true;
            try
            {
                CleanParametrs();

                int index = -1;   // порядковый номер линии в БД

                if (mShild == null || mShild.lines == null) { return; }

                for (int i = 0; i < mShild.lines.Count; i++)
                {
                    if (lineID == mShild.lines[i].ID)
                    {
                        index = i;
                        break;
                    }
                }

                if (index == -1) { return; }

                line_id.Text = mShild.lines[index].LineId.ToString();
                line_ip.Text = mShild.lines[index].IP_Address.ToString();
                line_name.Text = mShild.lines[index].LineInfo.ToString();

                line_db_type.SelectedIndex = GetDbTypeSelectedIndex(mShild.lines[index]);

                // Database name, login and password are filled only when the line has a database
                // name; otherwise they stay blank.
                if (mShild.lines[index].DBase != "")
                {
                    line_db_name.Text = mShild.lines[index].DBase;
                    line_login.Text = mShild.lines[index].Login;
                    line_pwd.Text = mShild.lines[index].Pwd;
                }
            }
            finally
            {
                suppressFieldChangeTracking = previousSuppression;
            }
        }

        /// <summary>
        /// Shows stored counters for the line with the given database ID, or placeholders when the
        /// line is missing.
        /// </summary>
        void FillStatus(long lineID)
        {
            int index = -1;   // порядковый номер линии в БД

            if (mShild == null || mShild.lines == null)
            {
                ClearStatus();
                return;
            }

            for (int i = 0; i < mShild.lines.Count; i++)
            {
                if (lineID == mShild.lines[i].ID)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0 || index >= mShild.lines.Count)
            {
                ClearStatus();
                return;
            }

            line_param_menu.IsVisible = true;
            line_status_menu.IsVisible = true;

            var currentLine = mShild.lines[index];

            // A line without a database type, address and database name shows the no-connection
            // text instead of its stored counters.
            if (!IsLineConnectionConfigured(currentLine))
            {
                ShowNoConnectionStatus();
                return;
            }

            line_status_inwork.Text = GetLineStateText(currentLine.inWork);
            line_status_weight.Text = currentLine.CurrentWeight.ToString();
            line_status_items.Text = currentLine.CurrentItemsCnt.ToString();
            line_status_box.Text = currentLine.CurrentBoxCnt.ToString();
            line_status_pallet.Text = currentLine.CurrentPallettCnt.ToString();
            line_status_order.Text = GetCurrentOrderName(currentLine);
        }

        /// <summary>
        /// Rereads lines and orders, reselects the same line, tests its own database connection and
        /// then fills the status panel. The button is disabled for the whole run and re-enabled in
        /// finally, even on the early returns.
        /// </summary>
        private async void UpdateStatus_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            if (line_list.SelectedIndex < 0 || line_list.SelectedIndex >= linesList_Copies.Count)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Не выбрана линия");
                return;
            }

            if (mSql == null || mShild == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Нет подключения к базе данных");
                return;
            }

            var refreshButton = sender as Button;
            var selectedLineCopy = linesList_Copies[line_list.SelectedIndex];

            try
            {
                if (refreshButton != null)
                {
                    refreshButton.IsEnabled = false;
                }

                List<LineInfoClass>? refreshedLines = null;
                List<OrderClass>? refreshedOrders = null;
                // Both reads run off the UI thread; the results come back through the captured
                // locals and are applied only after the await.
                await Task.Run(() =>
                {
                    refreshedLines = mSql.ReadLineInfo();

                    // Orders are read into a temporary object so a failed read leaves
                    // mShild.orders unchanged.
                    DataBaseClass tempOrders = new DataBaseClass();
                    if (mSql.ReadOrders(ref tempOrders, false))
                    {
                        refreshedOrders = tempOrders.orders;
                    }
                });

                if (refreshedLines == null)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Не удалось обновить статус оборудования");
                    return;
                }

                mShild.lines = refreshedLines;

                if (refreshedOrders != null)
                {
                    mShild.orders = refreshedOrders;
                }

                // Reselects by line number. Fill_LineList also rereads the lines from the
                // database.
                Fill_LineList(selectedLineCopy.LineId);

                // If no line with the old number exists any more, the selection falls back to
                // matching the database ID.
                if (line_list.SelectedIndex < 0)
                {
                    for (int i = 0; i < linesList_Copies.Count; i++)
                    {
                        if (linesList_Copies[i].ID == selectedLineCopy.ID)
                        {
                            line_list.SelectedIndex = i;
                            break;
                        }
                    }
                }

                if (line_list.SelectedIndex >= 0 && line_list.SelectedIndex < linesList_Copies.Count)
                {
                    var currentLineCopy = linesList_Copies[line_list.SelectedIndex];
                    FillParametrs(currentLineCopy.ID);
                    if (TryGetLineById(currentLineCopy.ID, out var currentLine))
                    {
                        // The connection test opens a separate connection and can block, so it
                        // also runs off the UI thread. If it fails, the status shows no connection
                        // and the method returns before ResetFieldColors.
                        var canConnectToPgLine = await Task.Run(() => HasLineConnection(currentLine));
                        if (!canConnectToPgLine)
                        {
                            ShowNoConnectionStatus();
                            return;
                        }
                    }
                    // Reached when the line is found and reachable, or when TryGetLineById fails;
                    // in the latter case FillStatus clears the status.
                    FillStatus(currentLineCopy.ID);
                }

                ResetFieldColors();
                Common.ConsoleOut.WriteLine("Статус линии обновлен");
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "UpdateStatus_Clicked");
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка обновления статуса линии");
            }
            finally
            {
                if (refreshButton != null)
                {
                    refreshButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Добавление новой линии
        /// </summary>
        private void AddLine_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            // Proposes the smallest line number from 1 upward that no line uses. Each match
            // increments the candidate and restarts the scan. Example: LineIds 1, 2, 4 give 3.
            bool unic = true;

            int index = 1;   // Предлагаемый номер Id линии

            do      // предлагает уникальный номер линии
            {
                unic = true;

                if (mShild != null)
                {
                    if (mShild.lines != null)
                    {
                        foreach (var line in mShild.lines)
                        {
                            if (line.LineId == index)
                            {
                                index++;
                                unic = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no line data at all, no line is added.
                    return;
                }

            } while (!unic);

            var newLine = new LineInfoClass(0);
            newLine.LineId = index;
            // The line is added locally first. When mSql exists it is also saved, and the list is
            // reloaded with the new number selected.
            mShild.lines?.Add(newLine);

            if (mSql != null)
            {
                mSql.UpdateLineInfo(newLine);
                Fill_LineList(index);
            }
        }

        /// <summary>
        /// Удаление линии
        /// </summary>
        private async void DeleteLine_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            // Deletion needs both a selected line and a database.
            if (line_list.SelectedIndex < 0 || line_list.SelectedIndex >= linesList_Copies.Count) { return; }

            if (mSql == null) { return; }

            if (await Common.Common_Class.MessageBoxShowAsync(mParent, "Удалить линию " + line_list.SelectedItem?.ToString() + "?", "Удаление линии",
                K_MessageBox.MessageBoxButtons.YesNo, 
                K_MessageBox.MessageBoxType.Question, true) == K_MessageBox.MessageBoxResult.Yes)
            {
                // The selection is read again after the await, because it can change while the
                // confirmation dialog is open.
                int selectedIndex = line_list.SelectedIndex;
                if (selectedIndex < 0 || selectedIndex >= linesList_Copies.Count)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Не выбрана линия");
                    return;
                }

                var selectedLineCopy = linesList_Copies[selectedIndex];
                // Deletes by database ID and then reloads the list with no line preselected.
                mSql.DeleteLineInfo(selectedLineCopy.ID);

                Fill_LineList(-1);
            }
        }

        private void DbType_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs args)
        {
            // Index 0 ("Нет") or no selection means the line has no database, so its connection
            // fields are disabled and greyed out.
            if (line_db_type.SelectedIndex == -1 || line_db_type.SelectedIndex == 0)
            {
                line_login.IsEnabled = false;
                line_pwd.IsEnabled = false;
                line_db_name.IsEnabled = false;

                line_db_name.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
                line_login.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
                line_pwd.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
            }
            else
            {
                line_login.IsEnabled = true;
                line_pwd.IsEnabled = true;
                line_db_name.IsEnabled = true;

                line_db_name.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
                line_login.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
                line_pwd.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
            }
        }

        /// <summary>
        /// Сохранение параметров линии
        /// </summary>
        private void SaveLineInfo_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            if (line_list.SelectedIndex < 0 || line_list.SelectedIndex >= linesList_Copies.Count)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Не выбрана линия");
                return;
            }

            // This is the position in mShild.lines recorded by the last Fill_LineList call, not
            // the list index.
            int selectedIndex = linesList_Copies[line_list.SelectedIndex].index;

            if (mShild != null && mShild.lines != null)
            {
                if (selectedIndex < 0 || selectedIndex >= mShild.lines.Count)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Не выбрана линия");
                    return;
                }
            }

            // Validation order: the ID must be non-empty, then an integer, then nonzero, then
            // unique among the other lines. The first failure shows a message and saves nothing.
            if (string.IsNullOrWhiteSpace(line_id.Text))
            {
                Common.Common_Class.MessageBoxShow(mParent, "ID линии должен быть заполнен", "Ошибка сохранения линии");
                return;
            }

            if (!int.TryParse(line_id.Text, out int newLineId))
            {
                Common.Common_Class.MessageBoxShow(mParent, "ID линии должен быть числом", "Ошибка сохранения линии");
                return;
            }

            if (newLineId == 0)
            {
                Common.Common_Class.MessageBoxShow(mParent, "ID линии не может быть 0", "Ошибка сохранения линии");
                return;
            }

            if (mShild == null || mShild.lines == null) { return; }

            // The edited line itself is skipped. Example: with LineIds 1, 2, 3, changing the
            // second line to 3 fails at i=2, while keeping it at 2 passes.
            for (int i = 0; i < mShild.lines.Count; i++)
            {
                if (i != selectedIndex && mShild.lines[i].LineId == newLineId)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "ID линии должен быть уникальным", "Ошибка сохранения линии");
                    return;
                }
            }

            int displayedLineId = newLineId;

            mShild.lines[selectedIndex].LineId = newLineId;
            mShild.lines[selectedIndex].IP_Address = line_ip.Text ?? "";
            mShild.lines[selectedIndex].LineInfo = line_name.Text ?? "";

            // Choosing no database clears every database setting, including its type.
            if (line_db_type.SelectedIndex == -1 || line_db_type.SelectedIndex == 0)
            {
                mShild.lines[selectedIndex].DBase = "";
                mShild.lines[selectedIndex].Login = "";
                mShild.lines[selectedIndex].Pwd = "";
                mShild.lines[selectedIndex].TypeDB = "";
            }
            else
            {
                // The type is stored upper-case ("PGSQL" although the list shows "PgSQL"); the
                // readers compare after ToUpper.
                mShild.lines[selectedIndex].TypeDB = (line_db_type.SelectedIndex == 1) ? "MSSQL" : "PGSQL";
                mShild.lines[selectedIndex].Login = line_login.Text ?? "";
                mShild.lines[selectedIndex].DBase = line_db_name.Text ?? "";
                mShild.lines[selectedIndex].Pwd = line_pwd.Text ?? "";
            }

            // The change is written to the database and the list reloaded only when mSql exists;
            // otherwise only the cached line is changed.
            if (mSql != null)
            {
                mSql.UpdateLineInfo(mShild.lines[selectedIndex]);
                Fill_LineList(displayedLineId);
            }

            ResetFieldColors();
            Common.Common_Class.MessageBoxShow(mParent, "Линия №" + displayedLineId.ToString() + " сохранена", "Сохранение линии",
                K_MessageBox.MessageBoxButtons.Ok,
                K_MessageBox.MessageBoxType.Success);
        }

        /// <summary>
        /// Removes every style class from the edit fields, which also drops the change
        /// highlighting.
        /// </summary>
        void ResetFieldColors()
        {
            line_id.Classes.Clear();
            line_name.Classes.Clear();
            line_ip.Classes.Clear();
            line_db_type.Classes.Clear();
            line_login.Classes.Clear();
            line_db_name.Classes.Clear();
            line_pwd.Classes.Clear();
        }

        /// <summary>
        /// Highlights a field whose value differs from the stored one. A text box compares strings.
        /// A combo box is highlighted only when the stored value is an int that differs from its
        /// SelectedIndex; otherwise its classes are cleared.
        /// </summary>
        void MarkIfChanged(Control control, object? originalValue)
        {
            if (suppressFieldChangeTracking) { return; }

            switch (control)
            {
                case TextBox textBox:
                    if (textBox.Text != originalValue?.ToString())
                        textBox.Classes.Add("tb-red");
                    else
                        textBox.Classes.Clear();

                    break;

                case ComboBox comboBox:
                    if (originalValue is int intValue && comboBox.SelectedIndex != intValue)
                        comboBox.Classes.Add("cb-red");
                    else
                        comboBox.Classes.Clear();

                    break;
            }
        }

        /// <summary>
        /// "---" is the placeholder shown for every unknown status value.
        /// </summary>
        void ClearStatus()
        {
            line_status_inwork.Text = "---";
            line_status_order.Text = "---";
            line_status_weight.Text = "---";
            line_status_items.Text = "---";
            line_status_box.Text = "---";
            line_status_pallet.Text = "---";
        }

        /// <summary>
        /// Used when a line has no connection settings or its database cannot be reached.
        /// </summary>
        void ShowNoConnectionStatus()
        {
            line_status_inwork.Text = "Нет подключения к линии";
            line_status_order.Text = "---";
            line_status_weight.Text = "---";
            line_status_items.Text = "---";
            line_status_box.Text = "---";
            line_status_pallet.Text = "---";
        }

        /// <summary>
        /// ReadOrders receives mShild by reference. When the read fails or throws and no orders
        /// exist yet, an empty list is set so later order lookups see a list.
        /// </summary>
        void RefreshOrdersCache()
        {
            if (mSql == null || mShild == null) { return; }

            try
            {
                if (!mSql.ReadOrders(ref mShild, false) && mShild.orders == null)
                {
                    mShild.orders = new List<OrderClass>();
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "RefreshOrdersCache");
                if (mShild.orders == null)
                {
                    mShild.orders = new List<OrderClass>();
                }
            }
        }

        /// <summary>
        /// Maps the line state code to text; any other code is shown as a number, for example 5
        /// becomes "код 5".
        /// </summary>
        static string GetLineStateText(int inWorkStatus)
        {
            switch (inWorkStatus)
            {
                case 0:
                    return "остановлено";
                case 1:
                    return "в работе";
                case 10:
                    return "обновление БД";
                case 11:
                    return "ошибка обновления БД";
                default:
                    return $"код {inWorkStatus}";
            }
        }

        /// <summary>
        /// Returns 0 when either the database name or the type is blank. Otherwise it matches the
        /// type ignoring case: "PgSQL" with database "prod" gives 2.
        /// </summary>
        static int GetDbTypeSelectedIndex(LineInfoClass currentLine)
        {
            if (string.IsNullOrWhiteSpace(currentLine.DBase) || string.IsNullOrWhiteSpace(currentLine.TypeDB))
            {
                return 0;
            }

            return currentLine.TypeDB.ToUpper() switch
            {
                "MSSQL" => 1,
                "PGSQL" => 2,
                _ => 0
            };
        }

        /// <summary>
        /// Unlike GetDbTypeSelectedIndex, this method ignores the database name and looks only at
        /// the type text.
        /// </summary>
        static SqlTypes GetLineSqlType(LineInfoClass currentLine)
        {
            return currentLine.TypeDB.ToUpper() switch
            {
                "MSSQL" => SqlTypes.MSSQL,
                "PGSQL" => SqlTypes.PgSQL,
                _ => SqlTypes.None
            };
        }

        /// <summary>
        /// Login and password may be blank; only the type, address and database name are required.
        /// </summary>
        static bool IsLineConnectionConfigured(LineInfoClass currentLine)
        {
            return GetLineSqlType(currentLine) != SqlTypes.None &&
                   !string.IsNullOrWhiteSpace(currentLine.IP_Address) &&
                   !string.IsNullOrWhiteSpace(currentLine.DBase);
        }

        /// <summary>
        /// Opens a separate connection to the line's own database, using a lower-cased database
        /// name. A CheckVersion result of 0 or more counts as reachable, and any exception is
        /// logged and counts as unreachable.
        /// </summary>
        bool HasLineConnection(LineInfoClass currentLine)
        {
            if (!IsLineConnectionConfigured(currentLine)) {
                return false;
            }

            try
            {
                SQL_Data sqlData = new SQL_Data(mParent, currentLine.IP_Address, currentLine.DBase.ToLower(), currentLine.Login, currentLine.Pwd, GetLineSqlType(currentLine));
                return sqlData.CheckVersion() >= 0;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "HasLineConnection");
                return false;
            }
        }

        bool TryGetLineById(long lineId, out LineInfoClass lineInfo)
        {
            // The out value is never null. Success depends only on a nonzero ID, so a result whose
            // ID is 0 counts as not found.
            lineInfo = mShild?.lines?.FirstOrDefault(line => line.ID == lineId) ?? new LineInfoClass(0);
            return lineInfo.ID != 0;
        }

        /// <summary>
        /// Picks the line's order in this order: the order whose ID equals CurrentOrderId, then the
        /// open orders of this line number. It then names the order by OrderName, by OrderNum, or
        /// by ID.
        /// </summary>
        string GetCurrentOrderName(LineInfoClass currentLine)
        {
            if (mShild?.orders == null || mShild.orders.Count == 0) { return "---"; }

            OrderClass? currentOrder = null;
            if (currentLine.CurrentOrderId > 0)
            {
                currentOrder = mShild.orders.FirstOrDefault(ord => ord.ID == currentLine.CurrentOrderId);
            }

            if (currentOrder == null)
            {
                // Sorting puts in-work orders first, then in-use orders, then the highest ID.
                // Orders are matched by LineID against the line number, not the database ID.
                var activeOrders = mShild.orders
                    .Where(ord => ord.LineID == currentLine.LineId && ord.isClosed == 0)
                    .OrderByDescending(ord => ord.inWork)
                    .ThenByDescending(ord => ord.isUse)
                    .ThenByDescending(ord => ord.ID)
                    .ToList();

                // Example: open orders A (inWork 0, isUse 1, ID 7) and B (inWork 0, isUse 0, ID 9)
                // sort as A, B. Neither is in work, so A is chosen as in use. If none is in work
                // or in use, no order is chosen.
                if (activeOrders.Count == 1)
                {
                    currentOrder = activeOrders[0];
                }
                else
                {
                    currentOrder = activeOrders.FirstOrDefault(ord => ord.inWork != 0) ??
                                   activeOrders.FirstOrDefault(ord => ord.isUse != 0);
                }
            }

            if (currentOrder == null)
            {
                // An order ID that is set but not among the cached orders is still shown as its
                // raw ID.
                return currentLine.CurrentOrderId > 0 ? $"ID {currentLine.CurrentOrderId}" : "---";
            }

            if (!string.IsNullOrWhiteSpace(currentOrder.OrderName))
            {
                return currentOrder.OrderName;
            }

            if (currentOrder.OrderNum > 0)
            {
                return $"Заказ №{currentOrder.OrderNum}";
            }

            return $"ID {currentOrder.ID}";
        }

        /// <summary>
        /// Opens the synchronisation dialog for the selected line after three checks: the line
        /// exists, it uses PostgreSQL, and it is not the database currently open. Any exception is
        /// reported as a failure to connect to the line's database.
        /// </summary>
        private async void SyncLines_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            try
            {
                if (line_list.SelectedIndex < 0 || line_list.SelectedIndex >= linesList_Copies.Count || mSql == null) { return; }

                // The line is looked up by its line number, which is also what the dialog
                // receives.
                long selectedLineID = linesList_Copies[line_list.SelectedIndex].LineId;
                var selectedLine = mShild?.lines?.FirstOrDefault(line => line.LineId == selectedLineID);
                if (selectedLine == null)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Номер линии не найден в списке",
                        "Синхронизация БД", MessageBoxButtons.Ok, MessageBoxType.Error);
                    return;
                }

                SqlTypes sourceDbType = GetLineSqlType(selectedLine);
                if (sourceDbType != SqlTypes.PgSQL)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Синхронизация справочников поддерживает только PostgreSQL линии.",
                        "Синхронизация БД", MessageBoxButtons.Ok, MessageBoxType.Error);
                    return;
                }

                SQL_Info? currentSql = mSql.sqlInfo;
                // Server and database names are compared ignoring case and surrounding spaces, so
                // "Srv " and "srv" count as the same server.
                if (currentSql != null && currentSql.DBType == sourceDbType &&
                    string.Equals(currentSql.DBServer.Trim(), selectedLine.IP_Address.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(currentSql.DBFile.Trim(), selectedLine.DBase.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Нельзя синхронизировать текущую открытую БД с самой собой",
                        "Синхронизация БД", MessageBoxButtons.Ok, MessageBoxType.Error);
                    return;
                }

                K_SynkLines newWindow = new K_SynkLines(mParent, selectedLineID, mShild, mSql, mParam);
                mParent.ShowOverlay();
                try { await newWindow.ShowDialog(mParent); }
                finally { mParent.HideOverlay(); }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "F_IntegrationWindow.SyncLines_Clicked");
                await Common.Common_Class.MessageBoxShowAsync(mParent, "Не удалось подключиться к БД линии. Проверьте адрес, параметры подключения и доступность сервера.",
                    "Синхронизация БД", MessageBoxButtons.Ok, MessageBoxType.Error, true);
            }
        }

        /// <summary>
        /// A snapshot of one list entry. ID is the database key, LineId is the visible number, and
        /// index is the position in mShild.lines, valid until the next Fill_LineList call.
        /// </summary>
        private class List_Copy
        {
            public long ID { get; set; }
            public int LineId { get; set; }
            public int index { get; set; }
            public string Discribtion { get; set; }
        }
    }
}
