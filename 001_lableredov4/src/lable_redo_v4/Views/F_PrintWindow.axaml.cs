/*
 * Lets the user manage the project's printers and open the print and font windows. The list shows
 * the entries of mShild.printer that are not flagged isDeleted, and printer_list_copy maps each
 * shown row back to its position in mShild.printer. Every add, delete or save rebuilds the list
 * through Fill_PrinterList, which reselects a printer, and selecting a row copies that printer
 * into the editor fields. Saving checks the editor values and fills a copy of the printer. A
 * printer already stored in the database is written through mSql first, with a save conflict
 * settled by the user, and only then does the copy replace the entry in mShild.printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    public partial class F_PrintWindow : UserControl
    {
        /// <summary>
        /// Owner window: it receives openedWindow, may supply mParam, and provides the overlay and
        /// the parent for message boxes and dialogs.
        /// </summary>
        private MainWindow mParent;
        /// <summary>
        /// Project data whose printer list this control edits in place; saves replace entries, and
        /// deletes remove or flag them.
        /// </summary>
        private DataBaseClass mShild;
        /// <summary>
        /// Null without a database connection; new printers then get ids below 0, and saving only
        /// changes mShild.
        /// </summary>
        private sql_lr4.SQL_Data? mSql;
        /// <summary>
        /// When the owner has Settings, these are the same object, so LastPrinterIndexSelected
        /// written here is kept there; otherwise a new Settings is used by this control alone.
        /// </summary>
        private Settings mParam;

        /// <summary>
        /// Runs parallel to printer_list.Items: entry i is the index in mShild.printer of list row
        /// i. Deleted printers are not shown.
        /// </summary>
        private List<int> printer_list_copy = new List<int>();

        public F_PrintWindow(MainWindow _parent, DataBaseClass _shild, sql_lr4.SQL_Data? _sql, bool dbIsLoading)
        {
            mParent = _parent;
            mShild = _shild;
            mSql = _sql;
            // Must run before any named control such as printer_model or printer_list is touched
            // below.
            InitializeComponent();

            mParam = (mParent.mParam != null) ? mParent.mParam : new Settings();
            mParent.openedWindow = Common.OpenedWindow.wPrint;

            // The model combo is filled once, in catalog order, so its SelectedIndex is also an
            // index into SupportedModels; Fill_PrinterParams, PrinterModel_SelectionChanged and
            // SavePrinter_Clicked rely on this.
            foreach (var model in PrinterModelCatalog.SupportedModels)
                printer_model.Items.Add(model.Name);

            // While the project is still loading nothing here may be changed or printed.
            print_window_content.IsEnabled = !dbIsLoading;

            // Reselects the printer chosen last time; if that position is gone or deleted,
            // Fill_PrinterList falls back to the first shown printer.
            Fill_PrinterList(mParam.LastPrinterIndexSelected);
        }

        // ---------------------------------------------------------------------
        //      Список принтеров
        private void Fill_PrinterList(int selectIndex)
        {
            // selectIndex is a position in mShild.printer, not a list row. Example: printers [A, B
            // deleted, C] with selectIndex 2 give rows A and C, printer_list_copy [0, 2], and row
            // 1 selected.
            printer_list_copy.Clear();
            printer_list.Items.Clear();
            int selectedRow = -1;
            if (mShild.printer != null)
            {
                for (int i = 0; i < mShild.printer.Count; i++)
                {
                    if (mShild.printer[i].isDeleted)
                        continue;
                    printer_list.Items.Add(PrinterModelCatalog.GetDisplayName(mShild.printer[i].Name, mShild.printer[i].Model));
                    printer_list_copy.Add(i);
                    if (i == selectIndex)
                        selectedRow = printer_list_copy.Count - 1;
                }
            }
            // With no printers shown, selectedRow stays -1 and the editor panel is hidden.
            if (selectedRow < 0 && printer_list_copy.Count > 0)
                selectedRow = 0;
            // printer_list_copy is complete before this point, so PrinterList_SelectionChanged,
            // raised by the selection change, can map the new row.
            printer_list.SelectedIndex = selectedRow;
            printer_param_menu.IsVisible = selectedRow >= 0;
        }

        /// <summary>
        /// Returns -1 when nothing is selected or the row lies outside printer_list_copy; otherwise
        /// the position in mShild.printer.
        /// </summary>
        private int GetSelectedPrinterIndex()
        {
            if (printer_list.SelectedIndex < 0 || printer_list.SelectedIndex >= printer_list_copy.Count)
                return -1;
            return printer_list_copy[printer_list.SelectedIndex];
        }

        private void PrinterList_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            int index = GetSelectedPrinterIndex();
            printer_param_menu.IsVisible = index >= 0;
            if (index < 0)
                return;
            // Stored as a position in mShild.printer; the constructor later hands it to
            // Fill_PrinterList.
            mParam.LastPrinterIndexSelected = index;
            Fill_PrinterParams(mShild.printer[index]);
        }

        private void Fill_PrinterParams(PrinterClass printer)
        {
            printer_name.Text = printer.Name;
            printer_ip.Text = printer.IP;
            int modelIndex = -1;
            // The stored model name is resolved through the catalog, and that definition is then
            // found by reference in SupportedModels; with no match, modelIndex stays -1 and no
            // model is selected.
            var definition = PrinterModelCatalog.Get(printer.Model);
            for (int i = 0; i < PrinterModelCatalog.SupportedModels.Count; i++)
            {
                if (PrinterModelCatalog.SupportedModels[i] == definition)
                    modelIndex = i;
            }
            // If this changes the model row, PrinterModel_SelectionChanged refills speed and
            // density from the combos; the Fill_SpeedDensity call after it then sets this
            // printer's own values, so the order matters.
            printer_model.SelectedIndex = modelIndex;
            Fill_SpeedDensity(definition, printer.Speed, printer.Density);
            // Values outside 0..2 are shown as mode 0.
            printer_mode.SelectedIndex = (printer.PrintMode >= 0 && printer.PrintMode <= 2) ? printer.PrintMode : 0;
            printer_ppm.Text = printer.PPM.ToString();
            // Any nonzero Direction selects the second item.
            printer_direction.SelectedIndex = printer.Direction != 0 ? 1 : 0;
        }

        /// <summary>
        /// Offers 1..maximum of the model; a value above the maximum is cut to it, and 0 (not set)
        /// leaves nothing selected.
        /// </summary>
        private void Fill_SpeedDensity(PrinterModelDefinition definition, int speed, int density)
        {
            printer_speed.Items.Clear();
            for (int i = 1; i <= definition.MaxSpeed; i++)
                printer_speed.Items.Add(i.ToString());
            // Example with MaxSpeed 5: speed 7 is cut to 5 and selects index 4; speed 3 selects
            // index 2; speed 0 or below gives index -1, so nothing is selected.
            printer_speed.SelectedIndex = Math.Max(Math.Min(speed, definition.MaxSpeed), 0) - 1;

            printer_density.Items.Clear();
            for (int i = 1; i <= definition.MaxDensity; i++)
                printer_density.Items.Add(i.ToString());
            printer_density.SelectedIndex = Math.Max(Math.Min(density, definition.MaxDensity), 0) - 1;
        }

        private void PrinterModel_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            if (printer_model.SelectedIndex < 0)
                return;
            // Carries the current choices over: SelectedIndex + 1 is the shown value, an empty
            // choice (-1 + 1 = 0) stays empty, and a value above the new model's maximum is cut to
            // it.
            Fill_SpeedDensity(PrinterModelCatalog.SupportedModels[printer_model.SelectedIndex], printer_speed.SelectedIndex + 1, printer_density.SelectedIndex + 1);
        }

        // ---------------------------------------------------------------------
        //      Добавление и удаление принтера. Изменения уходят в БД при сохранении проекта.
        private void AddPrinter_Clicked(object? sender, RoutedEventArgs args)
        {
            mShild.printer ??= new List<PrinterClass>();
            // Takes the lowest number not used by a shown printer; with numbers 1 and 3 taken, the
            // new printer gets number 2.
            int number = 1;
            while (mShild.printer.Any(p => !p.isDeleted && p.Name == $"Принтер {number}"))
                number++;
            var printer = new PrinterClass { Name = $"Принтер {number}", Model = PrinterModelCatalog.DefaultModelName };
            // As with new labels: without a database each new printer takes its own id below 0, so
            // labels keep pointing at the right one until StoreNewData relinks them by old id.
            if (mSql == null)
                printer.id = mShild.printer.Select(p => p.id).Append(0).Min() - 1;
            mShild.printer.Add(printer);
            // Count - 1 is the new printer's position, so it becomes the selected row.
            Fill_PrinterList(mShild.printer.Count - 1);
        }

        private async void DeletePrinter_Clicked(object? sender, RoutedEventArgs args)
        {
            int index = GetSelectedPrinterIndex();
            if (index < 0)
            {
                Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
                return;
            }
            var answer = await Common_Class.MessageBoxShowAsync(mParent, $"Удалить принтер \"{mShild.printer[index].Name}\"?", "Удаление принтера", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (answer != MessageBoxResult.Yes)
                return;
            // A printer that was never saved (id 0, or its own id below 0 in a project with no
            // database) has no row to delete and is simply dropped.
            if (mShild.printer[index].id <= 0)
                mShild.printer.RemoveAt(index);
            else
                mShild.printer[index].isDeleted = true;
            // -1 selects the first remaining printer, as the deleted entry is now either removed
            // or hidden.
            Fill_PrinterList(-1);
        }

        // ---------------------------------------------------------------------
        //      Сохранение параметров принтера
        private async void SavePrinter_Clicked(object? sender, RoutedEventArgs args)
        {
            int index = GetSelectedPrinterIndex();
            if (index < 0)
                return;
            PrinterClass original = mShild.printer[index];
            // The editor values go into edited; original stays in mShild.printer and is passed
            // alongside it to UpdatePrinterParameters, so an abandoned save leaves the list as it
            // was.
            PrinterClass edited = original.Copy();

            string name = printer_name.Text?.Trim() ?? "";
            if (name == "")
            {
                Common_Class.MessageBoxShow(mParent, "Название принтера не может быть пустым!");
                return;
            }
            // The name must be unique among shown printers, not counting the one being edited,
            // which matches the numbering in AddPrinter_Clicked.
            if (mShild.printer.Any(p => p != original && !p.isDeleted && p.Name == name))
            {
                Common_Class.MessageBoxShow(mParent, "Принтер с таким именем уже существует");
                return;
            }
            string ip = printer_ip.Text?.Trim() ?? "";
            // Any text that IPAddress.TryParse accepts passes, including IPv6 forms.
            if (!IPAddress.TryParse(ip, out _))
            {
                Common_Class.MessageBoxShow(mParent, "Неверный IP адрес принтера!");
                return;
            }
            if (printer_model.SelectedIndex < 0)
            {
                Common_Class.MessageBoxShow(mParent, "Не выбрана модель принтера!");
                return;
            }
            // Rejects empty, non-numeric, zero and negative values.
            if (!int.TryParse(printer_ppm.Text, out int ppm) || ppm <= 0)
            {
                Common_Class.MessageBoxShow(mParent, "Разрешение может содержать только цифры!");
                return;
            }

            edited.Name = name;
            edited.IP = ip;
            edited.Model = PrinterModelCatalog.SupportedModels[printer_model.SelectedIndex].Name;
            edited.PrintMode = printer_mode.SelectedIndex >= 0 ? printer_mode.SelectedIndex : 0;
            // With no speed or density selected, the values copied from the original are kept.
            if (printer_speed.SelectedIndex >= 0)
                edited.Speed = printer_speed.SelectedIndex + 1;
            if (printer_density.SelectedIndex >= 0)
                edited.Density = printer_density.SelectedIndex + 1;
            edited.PPM = ppm;
            edited.Direction = printer_direction.SelectedIndex > 0 ? 1 : 0;

            // A printer not yet in the database is written with the project.
            if (original.id > 0 && mSql != null)
            {
                var saveResult = await Task.Run(() => mSql.UpdatePrinterParameters(original, edited, false));
                // Only the first conflict in the result is handled.
                if (saveResult.Conflicts.Count > 0)
                {
                    var conflict = saveResult.Conflicts[0];
                    if (conflict.IsDeleted)
                    {
                        // Removed from the list by its database id instead of being flagged.
                        mShild.printer.RemoveAll(item => item.id == conflict.RecordDbId);
                        Common_Class.MessageBoxShow(mParent, "Принтер был удален в другом экземпляре программы.", "Конфликт сохранения принтера", MessageBoxButtons.Ok, MessageBoxType.Information);
                        Fill_PrinterList(-1);
                        return;
                    }
                    var answer = await Common_Class.MessageBoxShowAsync(
                        mParent,
                        $"Параметры принтера были изменены в другом экземпляре программы.{Environment.NewLine}{Environment.NewLine}Перезаписать только измененные в этом окне параметры?",
                        "Конфликт сохранения принтера",
                        MessageBoxButtons.YesNo,
                        MessageBoxType.Question);
                    // Declining drops the local edits: the printer is reloaded from the database,
                    // replaces the entry, and the list is rebuilt so the editor shows the reloaded
                    // values.
                    if (answer != MessageBoxResult.Yes)
                    {
                        var databasePrinter = await Task.Run(() => mSql.ReloadPrinterParameters(conflict.RecordDbId));
                        if (databasePrinter == null)
                        {
                            Common_Class.MessageBoxShow(mParent, "Не удалось загрузить актуальные параметры принтера из БД.", "Конфликт сохранения принтера", MessageBoxButtons.Ok, MessageBoxType.Error);
                            return;
                        }
                        mShild.printer[index] = databasePrinter;
                        Fill_PrinterList(index);
                        Common_Class.MessageBoxShow(mParent, "Сохранение отменено. Подставлены актуальные значения из БД.", "Конфликт сохранения принтера", MessageBoxButtons.Ok, MessageBoxType.Information);
                        return;
                    }
                    // Second attempt with the third argument true after the user agreed; its
                    // result goes through the same Success check below.
                    saveResult = await Task.Run(() => mSql.UpdatePrinterParameters(original, edited, true));
                }
                // Also reached when there was no conflict; after a failure mShild stays unchanged
                // and the editor keeps the user's values.
                if (!saveResult.Success)
                {
                    Common_Class.MessageBoxShow(mParent, string.IsNullOrWhiteSpace(saveResult.ErrorMessage) ? "Не удалось сохранить параметры принтера в БД." : saveResult.ErrorMessage, "Сохранение принтера", MessageBoxButtons.Ok, MessageBoxType.Error);
                    return;
                }
            }

            // The edited copy replaces the entry only here, after validation and any database
            // write have passed.
            mShild.printer[index] = edited;
            Fill_PrinterList(index);
        }

        // ---------------------------------------------------------------------
        //      Печать и шрифты
        private async void PrintInLine_Clicked(object? sender, RoutedEventArgs args)
        {
            await OpenPrintInLine(Common.PrintOpenWindow.InLine);
        }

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
            // LocalStored is loaded fresh for each window and written back only when the window
            // reports a change; -1 goes where F_QCWindow passes the selected product's ID.
            var w = new K_PrintInLine(mParent, mode, LocalStored.Load(), mShild, mSql, mParam, -1, -1, -1);
            mParent.ShowOverlay();
            // The finally hides the overlay even if showing the dialog throws.
            try { await w.ShowDialog(mParent); }
            finally { mParent.HideOverlay(); }
            if (w.IsChanged)
                LocalStored.Store(w.mLocalStored);
        }

        private async void InstallFonts_Clicked(object? sender, RoutedEventArgs args)
        {
            // The font window shows and hides the overlay itself.
            var w = new K_InstallFonts(mParent, mShild);
            await w.ShowDialog(mParent);
        }
    }
}
