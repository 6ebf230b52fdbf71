/*
 * Builds a live preview of the selected label, saves each tab's choices, and starts label printing
 * on background threads. Each print entry point checks its input, asks PrinterDriverIP for the
 * printer's status, and may ask the user for a print mode through K_TrialPrinting. Only after all
 * of that does it set the shared _cancellationTokenSource and _activePrinter, subscribe
 * onPrintEnding to onPrintEndingEvent, start a thread and swap the print, cancel and exit buttons.
 * Cancelling signals the token and clears the active printer's buffer, while onPrintEnding
 * restores the buttons and resets the shared state. The warning helpers keep at most one printer
 * warning dialog and one overlay per PrinterWarningDialogState.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using sql_lr4;
using System.Linq;
using System.Threading;
using Printers;
using System.Threading.Tasks;
using ShildConverter;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;


namespace lable_redo_v4.Views
{
    /// <summary>
    /// Window for print in line operations.
    /// </summary>
    public partial class K_PrintInLine : Window
    {
        #region Layout Redrawing

        /// <summary>
        /// Builds a separate label for preview. It maps the selected combo box rows through the
        /// *_Copies lists to positions in mShild's arrays, adds copies of the fields that belong to
        /// that label, fills them from the selected product and a test order, and renders the
        /// result at the selected printer's dots per mm. As a side effect it records the selected
        /// product position in mParam.LastProductIndexSelected, which the conversion step below
        /// then reads.
        /// </summary>
        private void RedrawShild(ComboBox shild_list, ComboBox product_list, ComboBox printer_list, ShildImgControl imgControl)
        {
            // A combo box row maps to an entry whose index is the position in mShild.shild and
            // whose ID is the value that fields carry in ShildID. With no selection, both become
            // -1.
            int index_shild = shild_list.SelectedIndex >= 0 ? shildsList_Copies[shild_list.SelectedIndex].index : -1;
            long shild_id = shild_list.SelectedIndex >= 0 ? shildsList_Copies[shild_list.SelectedIndex].ID : -1;

            if (mParam != null)
            {
                mParam.LastProductIndexSelected = product_list.SelectedIndex >= 0 ? productsList_Copies[product_list.SelectedIndex].index : -1;
            }

            // Preparing the shild
            ShildClass newShild = index_shild >= 0 && mShild != null && mShild.shild != null ? mShild.shild[index_shild].Copy(false) : new ShildClass();

            if (mShild != null && mShild.fields != null)
            {
                // findex counts only matching fields, so they are numbered 0, 1, 2… in the order
                // they appear in mShild.fields. For example, matches at positions 3 and 7 get
                // InnerIndex 0 and 1.
                int findex = 0;
                foreach (FieldClass f in mShild.fields)
                {
                    if (f.ShildID == shild_id)
                    {
                        // Each field is copied before it is renumbered, so InnerIndex is set on
                        // the copy and not on the field stored in mShild.fields.
                        FieldClass nf = f.Copy(); nf.InnerIndex = findex++;
                        newShild.Fields.Add(nf);
                    }
                }
            }

            if (mParam != null && mShild != null && mShild.productions != null)
            {
                // With no product selected, a new ProductionClass(0L, true) stands in for the
                // product, and the order always comes from OrderClass.getTest(). The field list is
                // passed as a new List made before the call, while newShild itself is passed by
                // ref.
                ShildConverter.DataConvert.ConvertDataFromProd(ref newShild, new List<FieldClass>(newShild.Fields), mParam.LastProductIndexSelected >= 0 ? mShild.productions[mParam.LastProductIndexSelected] : new ProductionClass(0L, true), OrderClass.getTest(), 0d, mParam);
            }

            // 8 dots per mm is used when no printer is selected.
            int SpeedPPM = mShild != null && mShild.printer != null && printer_list.SelectedIndex >= 0 && printer_list.SelectedIndex < printersList_Copies.Count ? mShild.printer[printersList_Copies[printer_list.SelectedIndex].index].PPM : 8;
            // Fonts come from mShild.gfonts, or null when mShild is null.
            imgControl.RedrawShild(newShild, 0, SpeedPPM, mShild?.gfonts);
        }
        #endregion

        #region Work with SQL

        /// <summary>
        /// Saves the current selection and numbers for the open tab. Text that is not a number
        /// stops the save with a message and returns false, and values stored before that point
        /// stay changed.
        /// </summary>
        private bool StoreLoadFile()
        {
            int s = 0;

            // Each tab writes its own group of stored values: Dc for InLine, Qs for InLineQC and
            // Pp for QCFromFile. Any other value of openedWindow stores nothing and returns false.
            switch (openedWindow)
            {
                default:
                    return false;
                case Common.PrintOpenWindow.InLine:
                    // Each of the tab's combo boxes must have a selection here, because
                    // SelectedIndex is used directly as a list position.
                    mLocalStored.DcLastPrinterID = printersList_Copies[printinline_printers.SelectedIndex].ID;
                    mLocalStored.DcLastProductID = productsList_Copies[printinline_products.SelectedIndex].ID;
                    mLocalStored.DcLastShildID = shildsList_Copies[printinline_shilds.SelectedIndex].ID;
                    s = 0;
                    // int.TryParse accepts a leading sign, so "-5" passes this check and is stored
                    // as -5. On failure the method returns before s is stored.
                    if (!int.TryParse(printinline_count.Text, out s)) { Common.Common_Class.MessageBoxShow(mParent, "Количество может содержать только цифры"); return false; }
                    mLocalStored.DcLastPrintCopies = s;
                    s = 0;
                    if (!int.TryParse(printinline_bufer.Text, out s)) { Common.Common_Class.MessageBoxShow(mParent, "Количество может содержать только цифры"); return false; }
                    mLocalStored.DcLastPrinterBufferSize = s;
                    break;
                case Common.PrintOpenWindow.InLineQC:
                    mLocalStored.QsLastPrinterID = printersList_Copies[printinline_qc_printers.SelectedIndex].ID;
                    mLocalStored.QsLastProductID = productsList_Copies[printinline_qc_products.SelectedIndex].ID;
                    mLocalStored.QsLastShildID = shildsList_Copies[printinline_qc_shilds.SelectedIndex].ID;
                    s = 0;
                    if (!int.TryParse(printinline_qc_count.Text, out s)) { Common.Common_Class.MessageBoxShow(mParent, "Количество может содержать только цифры"); return false; }
                    mLocalStored.QsLastPrintCopies = s;
                    s = 0;
                    if (!int.TryParse(printinline_qc_bufer.Text, out s)) { Common.Common_Class.MessageBoxShow(mParent, "Количество может содержать только цифры"); return false; }
                    mLocalStored.QsLastPrinterBufferSize = s;
                    break;
                // The from-file tab has no copy count, so only its buffer size is saved.
                case Common.PrintOpenWindow.QCFromFile:
                    mLocalStored.PpLastPrinterID = printersList_Copies[printfromfile_qc_printers.SelectedIndex].ID;
                    mLocalStored.PpLastProductID = productsList_Copies[printfromfile_qc_products.SelectedIndex].ID;
                    mLocalStored.PpLastShildID = shildsList_Copies[printfromfile_qc_shilds.SelectedIndex].ID;
                    s = 0;
                    if (!int.TryParse(printfromfile_qc_bufer.Text, out s)) { Common.Common_Class.MessageBoxShow(mParent, "Количество может содержать только цифры"); return false; }
                    mLocalStored.PpLastPrinterBufferSize = s;
                    break;
            }
            return true;
        }
        #endregion

        #region Button Handlers

        /// <summary>
        /// Clears IsChanged before the window closes.
        /// </summary>
        private void Exit_Clicked(object sender, RoutedEventArgs args)
        {
            IsChanged = false;
            this.Close();
        }

        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            CancelCurrentPrint();
        }

        private void Cancel_Clicked_QS(object sender, RoutedEventArgs args)
        {
            CancelCurrentPrint();
        }

        /// <summary>
        /// Both cancel buttons share this path. The token is cancelled first so the print thread
        /// can see the request, and then the printer's buffer is cleared. The ?. covers the case
        /// where no print is running, because onPrintEnding sets the source to null.
        /// </summary>
        private void CancelCurrentPrint()
        {
            Common.ConsoleOut.WriteLine("ОТМЕНИТЬ!");
            _cancellationTokenSource?.Cancel();
            ClearActivePrinterBufferAsync();
        }

        /// <summary>
        /// The field is read once into a local. onPrintEnding can set _activePrinter to null, and
        /// the queued task still uses the printer captured here. The task is not awaited, so the UI
        /// thread does not wait on the printer.
        /// </summary>
        private void ClearActivePrinterBufferAsync()
        {
            var printer = _activePrinter;
            if (printer == null)
            {
                return;
            }

            Task.Run(() => ClearPrinterBuffer(printer));
        }

        /// <summary>
        /// Uses a new driver object for the printer, separate from the one the print thread uses.
        /// </summary>
        private static void ClearPrinterBuffer(PrinterClass printer)
        {
            PrinterDriverIP printerDriver = new PrinterDriverIP(printer);
            printerDriver.ClearPrinter();
        }

        #endregion

        #region Print methods

        /// <summary>
        /// Checks run in order: selections are not null, count is greater than 0, the model is
        /// known, the buffer is greater than 0, the printer answers, and a print mode is chosen.
        /// Each failure shows a message and returns before any shared state changes. The method
        /// returns once the thread has started. _shild and _product are checked here but not handed
        /// to the thread.
        /// </summary>
        private async void PrintCodes(PrinterClass _printer, ShildClass _shild, ProductionClass _product, int _count, int _buf)
        {
            if (_printer == null || _shild == null || _product == null) { Common.Common_Class.MessageBoxShow(mParent, "Не выбраны параметры для печати", "Ошибка печати"); return; }          // Check is Selected items not null

            int CountToPrint = _count; if (CountToPrint <= 0) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка ввода количества кодов", "Ошибка печати"); return; }
            // The model follows the catalog rule (PrinterModelCatalog): TSC first, ARNI uses TSC.
            bool isPrinterTsc = _printer.GetPrinterModel() == PrinterModels.TSC;
            if (_printer.GetPrinterModel() == PrinterModels.UNDEFINED) { Common.Common_Class.MessageBoxShow(mParent, "Модель принтера не определена или не поддерживается", "Ошибка печати"); return; }
            int ibuf = _buf; if (ibuf <= 0) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка размера буфера печати", "Ошибка печати"); return; }

            // Check printer
            PrinterDriverIP printer = new PrinterDriverIP(_printer.IP, _printer.Model);
            // When driver_status fails, the first answer byte is reported as Status, or -1 if
            // there are no bytes. A positive byte is reported as a printer error, and 0 or -1 as
            // no answer. Both cases close the port.
            if (!printer.driver_status(out byte[]? ans))
            {
                int driverAnswer = ans == null || ans.Length == 0 ? -1 : (int)ans[0];
                string msg = driverAnswer > 0 ? "Ошибка принтера!" : "Принтер не отвечает!";
                Common.Common_Class.MessageBoxShow(mParent, $"{msg} Status = {driverAnswer}", "Ошибка печати");
                printer.closeport(); return;
            }

            // Check is print needed
            Common.PrintModes printMode = (Common.PrintModes) _printer.PrintMode;
            // In Ask mode, the choice made in the modal K_TrialPrinting dialog replaces the mode
            // for this run only. _printer.PrintMode itself is not changed.
            if (printMode == Common.PrintModes.Ask)
            {
                K_TrialPrinting kps = new K_TrialPrinting(mParent);
                await kps.ShowDialog(mParent);
                printMode = kps.result;
                // Cancel, or a close without a choice (Escape), stops the print.
                if (printMode != Common.PrintModes.Text && printMode != Common.PrintModes.Graph) return;
            }

            // Read Settings for prints
            _cancellationTokenSource = new CancellationTokenSource();
            _activePrinter = _printer;
            // onPrintEnding removes itself when it runs, so each started run adds exactly one
            // subscription.
            onPrintEndingEvent += onPrintEnding;
            // Every model other than TSC is sent to the thread as Godex. IsBackground keeps the
            // thread from holding the process open after the app exits.
            PrintLabelsProcess = new Thread(() => PrintLabelsThread(CountToPrint, isPrinterTsc ? PrinterTypes.TSC : PrinterTypes.Godex, ibuf,
                _printer, printMode, _cancellationTokenSource.Token));
            PrintLabelsProcess.IsBackground = true;
            PrintLabelsProcess.Start();

            // The exit button stays disabled until onPrintEnding turns it back on.
            printinline_button_print.IsVisible = false;
            printinline_button_cancel.IsVisible = true;
            printinline_button_exit.IsEnabled = false;
        }

        /// <summary>
        /// Works like PrintCodes but for marking codes. The count must not exceed MaxFreeQSCount,
        /// the label must carry a GS1 DataMatrix barcode field, and the codes are read from the
        /// database on the UI thread before the print thread starts.
        /// </summary>
        private async void PrintCodesQS(PrinterClass _printer, ShildClass _shild, ProductionClass _product, int _count, int _buf)
        {
            // Check input
            if (_printer == null || _shild == null || _product == null) { Common.Common_Class.MessageBoxShow(mParent, "Не выбраны параметры для печати.", "Ошибка печати"); return; }          // Check is Selected items not null
            if (_count <= 0) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка ввода количества кодов", "Ошибка печати"); return; }
            // A count equal to MaxFreeQSCount is allowed. With MaxFreeQSCount = 100, a count of
            // 100 passes and 101 is rejected.
            if (_count > MaxFreeQSCount) { Common.Common_Class.MessageBoxShow(mParent, "Количество кодов для печати больше чем доступно.", "Ошибка печати"); return; }
            bool isPrinterTsc = _printer.GetPrinterModel() == PrinterModels.TSC;
            if (_printer.GetPrinterModel() == PrinterModels.UNDEFINED) { Common.Common_Class.MessageBoxShow(mParent, "Модель принтера не определена или не поддерживается", "Ошибка печати"); return; }
            if (_buf <= 0) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка размера буфера печати", "Ошибка параметров"); return; }

            // Check printer
            PrinterDriverIP printer = new PrinterDriverIP(_printer.IP, _printer.Model);
            if (!printer.driver_status(out byte[]? ans))
            {
                int driverAnswer = ans == null || ans.Length == 0 ? -1 : (int)ans[0];
                string msg = driverAnswer > 0 ? "Ошибка принтера!" : "Принтер не отвечает!";
                Common.Common_Class.MessageBoxShow(mParent, $"{msg} Status = {driverAnswer}", "Ошибка печати");
                printer.closeport(); return;
            }

            // Check is print needed
            Common.PrintModes printMode = (Common.PrintModes)_printer.PrintMode;
            {
                if (printMode == Common.PrintModes.Ask)
                {
                    K_TrialPrinting kps = new K_TrialPrinting(mParent);
                    await kps.ShowDialog(mParent);
                    printMode = kps.result;
                    // Cancel, or a close without a choice (Escape), stops the print.
                    if (printMode != Common.PrintModes.Text && printMode != Common.PrintModes.Graph) return;
                }
            }

            // Only barcode fields of this label whose format contains GS1 DATAMATRIX count. If
            // there are several, the last one wins. The check comes before the codes are read,
            // because reading them marks them as used.
            int DataMatrixInx = -1;
            // mShild and mShild.fields must be loaded here, because they are used without a null
            // check.
            for (int x = 0; x < mShild.fields.Count; x++)
            {
                if (mShild.fields[x].ShildID == _shild.id && mShild.fields[x].fType == FieldTypes.BarCode && mShild.fields[x].sFormat.ToUpper().Contains("GS1 DATAMATRIX")) DataMatrixInx = x;
            }
            if (DataMatrixInx < 0) { Common.Common_Class.MessageBoxShow(mParent, "Штрих-код \"GS1 Datamatrix\" на этикетке не найден.", "Ошибка печати"); return; }

            // Read Settings for prints
            _cancellationTokenSource = new CancellationTokenSource();
            _activePrinter = _printer;
            printinline_qc_progressbar.Value = 1;
            // The result is null when mSql is null or the read fails, and either case stops the
            // print with a message. The progress bar moves from 1 to 5 around the read.
            List<GS1_Content> listGS = mSql?.ReadCodesFromCripto(_product.GTIN, true, _count);
            if (listGS == null) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка получения кодов \"Честный знак\" из БД", "Ошибка печати"); return; }
            printinline_qc_progressbar.Value = 5;
            onPrintEndingEvent += onPrintEnding;
            // The QC tab's own combo boxes are handed to the thread, which is the same thread
            // method the from-file print uses.
            PrintCodesQSProcess = new Thread(() => PrintCodesQSThread(listGS, isPrinterTsc ? PrinterTypes.TSC : PrinterTypes.Godex, _buf,
                _printer, printMode, printinline_qc_shilds, printinline_qc_products, printinline_qc_printers, _cancellationTokenSource.Token));
            PrintCodesQSProcess.IsBackground = true;
            PrintCodesQSProcess.Start();

            printinline_qc_button_print.IsVisible = false;
            printinline_qc_button_cancel.IsVisible = true;
            printinline_qc_button_exit.IsEnabled = false;
        }

        /// <summary>
        /// Prints codes loaded into QSCodes instead of reading them from the database. Unlike
        /// PrintCodesQS, the DataMatrix field check runs before the printer status check.
        /// </summary>
        private async void PrintCodesQSFromFile(PrinterClass _printer, ShildClass _shild, ProductionClass _product, int _count, int _buf)
        {
            // Check input
            if (QSCodes == null || QSCodes.Length == 0) { Common.Common_Class.MessageBoxShow(mParent, "Коды не загружены.", "Ошибка печати"); return; }
            if (_printer == null || _shild == null || _product == null) { Common.Common_Class.MessageBoxShow(mParent, "Не выбраны параметры для печати.", "Ошибка печати"); return; }          // Check is Selected items not null
            bool isPrinterTsc = _printer.GetPrinterModel() == PrinterModels.TSC;
            if (_printer.GetPrinterModel() == PrinterModels.UNDEFINED) { Common.Common_Class.MessageBoxShow(mParent, "Модель принтера не определена или не поддерживается.", "Ошибка печати"); return; }
            if (_buf <= 0) { Common.Common_Class.MessageBoxShow(mParent, "Ошибка размера буфера печати", "Ошибка печати"); return; }

            // Check for shild has DataMatrix 
            printfromfile_qc_profressbar.Value = 1;
            printfromfile_qc_profressbar.Value = 5;
            int DataMatrixInx = -1;
            for (int x = 0; x < mShild.fields.Count; x++) 
                 if (mShild.fields[x].ShildID == _shild.id && mShild.fields[x].fType == FieldTypes.BarCode && mShild.fields[x].sFormat.ToUpper().Contains("GS1 DATAMATRIX")) DataMatrixInx = x;
            if (DataMatrixInx < 0) { Common.Common_Class.MessageBoxShow(mParent, "Штрих-код \"Datamatrix\" на этикетке не найден.", "Ошибка печати"); return; }

            // Check printer
            PrinterDriverIP printer = new PrinterDriverIP(_printer.IP, _printer.Model);
            if (!printer.driver_status(out byte[]? ans))
            {
                int driverAnswer = ans == null || ans.Length == 0 ? -1 : (int)ans[0];
                string msg = driverAnswer > 0 ? "Ошибка принтера!" : "Принтер не отвечает!";
                Common.Common_Class.MessageBoxShow(mParent, $"{msg} Status = {driverAnswer}", "Ошибка печати");
                printer.closeport(); return;
            }

            // Check is print needed
            Common.PrintModes printMode = (Common.PrintModes)_printer.PrintMode;
            if (printMode == Common.PrintModes.Ask)
            {
                K_TrialPrinting kps = new K_TrialPrinting(mParent);
                await kps.ShowDialog(mParent);
                printMode = kps.result;
                // Cancel, or a close without a choice (Escape), stops the print.
                if (printMode != Common.PrintModes.Text && printMode != Common.PrintModes.Graph) return;
            }

            // Read Settings for prints
            _cancellationTokenSource = new CancellationTokenSource();
            _activePrinter = _printer;

            // One GS1_Content is made from each loaded string, in file order, after every check
            // and the mode dialog have passed.
            List<GS1_Content> listGS = new List<GS1_Content>();
            foreach (string codeString in QSCodes) listGS.Add(new GS1_Content(codeString));

            onPrintEndingEvent += onPrintEnding;
            PrintCodesDirectProcess = new Thread(() => PrintCodesQSThread(listGS, isPrinterTsc ? PrinterTypes.TSC : PrinterTypes.Godex, _buf,
                _printer, printMode, printfromfile_qc_shilds, printfromfile_qc_products, printfromfile_qc_printers, _cancellationTokenSource.Token));
            PrintCodesDirectProcess.IsBackground = true;
            PrintCodesDirectProcess.Start();

            printfromfile_qc_button_print.IsVisible = false;
            printfromfile_qc_button_cancel.IsVisible = true;
            printfromfile_qc_button_exit.IsEnabled = false;
        }

        #endregion

        #region Thread Event Handlers
        /// <summary>
        /// Handles the end of any of the three prints and removes itself from onPrintEndingEvent
        /// first. The buttons on all three tabs are reset, whichever tab printed. Progress bars go
        /// back to 0 only on failure and otherwise keep their last value.
        /// </summary>
        private void onPrintEnding(bool isOk, String _log)
        {
            onPrintEndingEvent -= onPrintEnding;

            Action updateResult = () =>
            {
            printinline_button_print.IsVisible = true;
            printinline_button_cancel.IsVisible = false;
            printinline_button_exit.IsEnabled = true;
            printinline_qc_button_print.IsVisible = true;
            printinline_qc_button_cancel.IsVisible = false;
            printinline_qc_button_exit.IsEnabled = true;
            printfromfile_qc_button_print.IsVisible = true;
            printfromfile_qc_button_cancel.IsVisible = false;
            printfromfile_qc_button_exit.IsEnabled = true;
            if (!isOk) {
                printinline_progressbar.Value = 0;
                printinline_qc_progressbar.Value = 0;
                printfromfile_qc_profressbar.Value = 0;
            }
            };

            try {
                // When this is called off the UI thread, the update is queued without being
                // awaited, so the field resets below can run before the buttons change. Errors
                // raised while dispatching are ignored.
                if (!Dispatcher.UIThread.CheckAccess()) {
                    _ = Dispatcher.UIThread.InvokeAsync(updateResult);
                }
                else {
                    updateResult();
                }
            } catch {}

            // After this point, cancelling finds no token and no active printer, so it neither
            // signals nor clears anything.
            PrintLabelsProcess = null;
            PrintCodesQSProcess = null;
            PrintCodesDirectProcess = null;
            _cancellationTokenSource = null;
            _activePrinter = null;
        }

        /// <summary>
        /// Paper and pause together get the combined text, and paper alone gets the paper text.
        /// Every other status gets the pause text, including one with neither flag set.
        /// </summary>
        private static string GetPrinterWarningMessage(TSC_AdvancedStatus printerStatus)
        {
            if (printerStatus.isErrorPaper && printerStatus.isErrorPause)
            {
                return "В принтере закончились этикетки, и принтер находится на паузе.\r\n" +
                       "Установите этикетки и снимите паузу на принтере. Печать продолжится автоматически.\r\n" +
                       "Нажмите \"Отмена\" для прерывания печати.";
            }

            if (printerStatus.isErrorPaper)
            {
                return "В принтере закончились этикетки.\r\n" +
                       "Установите этикетки. Печать продолжится автоматически.\r\n" +
                       "Нажмите \"Отмена\" для прерывания печати.";
            }

            return "Принтер установлен на паузу.\r\n" +
                   "Снимите паузу на принтере. Печать продолжится автоматически.\r\n" +
                   "Нажмите \"Отмена\" для прерывания печати.";
        }
       
        /// <summary>
        /// Once the user has cancelled, this does nothing more. If the same message is already
        /// open, it also does nothing, so repeated calls with an unchanged status do not reopen the
        /// dialog. A different message first closes the open dialog and then shows the new one.
        /// ShowDialog is not awaited, so the call returns once the dialog is opened.
        /// </summary>
        private async Task ShowPrinterWarningAsync(PrinterWarningDialogState dialogState, string message)
        {
            if (dialogState.IsCancelled)
            {
                return;
            }

            if (dialogState.Dialog != null && dialogState.Message == message)
            {
                return;
            }

            if (dialogState.Dialog != null)
            {
                await ClosePrinterWarningAsync(dialogState);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var messageBox = new K_MessageBox(message, "Печать этикеток", K_MessageBox.MessageBoxButtons.Cancel, K_MessageBox.MessageBoxType.Warning);
                dialogState.Dialog = messageBox;
                dialogState.Message = message;

                // A close counts as a user cancel only if the code did not close it and the result
                // is Cancel or None. IsCancelled is OR'ed, so once it is true it stays true. The
                // programmatic-close flag is cleared so it applies to a single close.
                messageBox.Closed += (_, _) =>
                {
                    bool manualCancel = !dialogState.IsProgrammaticClose &&
                                        (messageBox.dataResult == K_MessageBox.MessageBoxResult.Cancel ||
                                         messageBox.dataResult == K_MessageBox.MessageBoxResult.None);

                    dialogState.IsCancelled |= manualCancel;
                    dialogState.IsProgrammaticClose = false;
                    dialogState.Dialog = null;
                    dialogState.Message = null;

                    if (dialogState.IsOverlayShown)
                    {
                        mParent.HideOverlay();
                        dialogState.IsOverlayShown = false;
                    }
                };

                // The overlay is shown once. If a dialog replaces another, the old dialog's Closed
                // handler has already hidden the overlay, so it is shown again here.
                if (!dialogState.IsOverlayShown)
                {
                    mParent.ShowOverlay();
                    dialogState.IsOverlayShown = true;
                }

                messageBox.ShowDialog(mParent);
            });
        }

        /// <summary>
        /// Does nothing when there is no dialog and no overlay. With a dialog open, it marks the
        /// close as programmatic and closes the dialog, leaving the Closed handler to hide the
        /// overlay. The early return keeps the overlay from being hidden twice.
        /// </summary>
        private async Task ClosePrinterWarningAsync(PrinterWarningDialogState dialogState)
        {
            if (dialogState.Dialog == null && !dialogState.IsOverlayShown)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (dialogState.Dialog != null)
                {
                    dialogState.IsProgrammaticClose = true;
                    dialogState.Dialog.Close();
                    return;
                }

                // This branch covers an overlay that is still shown with no dialog attached.
                if (dialogState.IsOverlayShown)
                {
                    mParent.HideOverlay();
                    dialogState.IsOverlayShown = false;
                }
            });
        }

        #endregion
    }
}
