/*
 * Runs the two background print jobs of the inline-print window. One prints a requested number of
 * labels, each with new GS1 content built from the day counter. The other prints one label per
 * entry of a supplied GS1 list. Both resolve the selected label template, product and printer, and
 * open a PrinterClientIP connection to mPrinter. They then alternate between building the next
 * label's bytes, either as printer text commands or as a rendered bitmap, and an inner loop that
 * polls printer status, shows or closes the paper/pause warning and sends bytes only while the
 * printer buffer has room. Progress goes to a progress bar on the UI thread, and results are
 * reported through onPrintEndingEvent as a success flag plus a message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ShildConverter;
using Printers;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace lable_redo_v4.Views;

public partial class K_PrintInLine : Window
{
    /// <summary>
    /// Prints LebelsCount labels of the selected template and product. The connection goes to
    /// mPrinter, and printerType picks the TSC or Godex command set. At most BufferSize labels are
    /// kept queued in the printer. Every exit raises onPrintEndingEvent: true only after all labels
    /// are sent and the printer reports its buffer empty, and false on a setup, conversion, status
    /// or unexpected error or on cancellation. Most error paths also show a message box on the UI
    /// thread.
    /// </summary>
    async void PrintLabelsThread(int LebelsCount, PrinterTypes printerType, int BufferSize, PrinterClass mPrinter, Common.PrintModes printMode, CancellationToken cancellationToken)
    {
        // step is a progress marker that is updated as the loop advances and is shown as "sp=" in
        // the unknown-error message, so it tells which stage threw.
        int step = 0;
        // Only TSC and Godex are supported; any other type is rejected before any connection is
        // opened or any counter is advanced.
        if (!(printerType == PrinterTypes.TSC || printerType == PrinterTypes.Godex))
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, "Неизвестный принтер!", "Ошибка печати");
            });
            onPrintEndingEvent?.Invoke(false, "Неизвестный принтер!");
            return;
        }

        // tsc_adv holds the last status read from the printer. Between polls the loop increments
        // its LabelsInBuffer itself, so the buffer limit is still enforced while no status is
        // being read.
        TSC_AdvancedStatus tsc_adv = new TSC_AdvancedStatus();
        // Shared with ShowPrinterWarningAsync and ClosePrinterWarningAsync; a non-null Dialog
        // means the paper/pause warning is on screen, and IsCancelled records that the user chose
        // to stop from it.
        PrinterWarningDialogState printerWarningDialog = new PrinterWarningDialogState();
        // Bytes of the label waiting to be sent; it stays set until the inner loop sends it, and
        // null means every label has already been built.
        byte[] toPrintBytes = null;
        // The combo-box index selects an entry of shildsList_Copies, whose index field points into
        // mShild.shild. The bounds checks turn a missing collection, a missing combo box or no
        // selection (-1) into null instead of an exception.
        ShildClass selectedShild = mShild?.shild != null && printinline_shilds is not null && printinline_shilds.SelectedIndex >= 0 && printinline_shilds.SelectedIndex < shildsList_Copies.Count()
                        ? mShild.shild[shildsList_Copies[printinline_shilds.SelectedIndex].index]
                        : null;
        
        if (selectedShild == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка выбора этикетки!", "Ошибка печати");
            });
            onPrintEndingEvent?.Invoke(false, "Ошибка выбора этикетки!");
            return;
        }

        // Same mapping for the product: combo index into productsList_Copies, then that entry's
        // index into mShild.productions.
        ProductionClass selectedProduction = mShild?.productions != null && printinline_products is not null && printinline_products.SelectedIndex >= 0 && printinline_products.SelectedIndex < productsList_Copies.Count()
                        ? mShild.productions[productsList_Copies[printinline_products.SelectedIndex].index]
                        : null;
        
        if (selectedProduction == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка выбора продукта!", "Ошибка печати");
            });
            onPrintEndingEvent?.Invoke(false, "Ошибка выбора продукта!");
            return;
        }

        // Same mapping for the printer; selectedPrinter supplies PPM and settings for rendering,
        // while the network connection below is opened to mPrinter.
        PrinterClass selectedPrinter = mShild?.printer != null && printinline_printers is not null && printinline_printers.SelectedIndex >= 0 && printinline_printers.SelectedIndex < printersList_Copies.Count()
                        ? mShild.printer[printersList_Copies[printinline_printers.SelectedIndex].index]
                        : null;
        
        if (selectedPrinter == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка выбора принтера!", "Ошибка печати");
            });
            onPrintEndingEvent?.Invoke(false, "Ошибка выбора принтера!");
            return;
        }
        
        try
        {
            // Any stat.txt left in the working directory from an earlier run is removed before the
            // job starts.
            if (File.Exists("stat.txt"))
            {
                File.Delete("stat.txt");
            }
            // The using block disposes the printer connection on every return from inside the loop
            // as well as on normal completion or an exception.
            using (PrinterClientIP mTSC = new PrinterClientIP(mPrinter.IP, mPrinter.Model))
            {
                // StepGS counts labels actually sent to the printer, not labels built, so a label
                // built but held back by a full buffer is not counted until it goes out.
                int StepGS = 0;
                if (printerType == PrinterTypes.TSC)
                {
                    // A fixed command sequence is sent once to TSC printers before the first
                    // label; Godex printers receive nothing here.
                    byte[] testData = [0x1B, 0x21, 0x2E, 0x0D, 0x0A];
                    mTSC.sendcommand(testData);
                }

                // Each pass builds at most one label and then runs the inner loop until that label
                // is sent, or, once all are sent, for one waiting pass. The loop ends only when
                // everything is sent and the polled status shows an empty buffer.
                while (true)
                {
                    // Проверка отмены перед печатью
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation clears the printer's buffer first, so labels already queued
                        // are not printed after the job reports it was cancelled.
                        ClearPrinterBuffer(mPrinter);
                        onPrintEndingEvent?.Invoke(false, "Печать отменена.");
                        return;
                    }

                    // A new label is built only while fewer than LebelsCount have been sent; after
                    // that the loop keeps running solely to watch the buffer drain.
                    if (StepGS < LebelsCount)
                    {
                        // The shared day counter is advanced before conversion, so it also moves
                        // when the conversion later fails. For example, a counter of 41 gives this
                        // label 42 and leaves 42 in mParent.mParam.
                        GS1_Content vGS = new GS1_Content(++mParent.mParam.GlobalCountForDay);
                        // Conversion works on the result of Copy(true), not on selectedShild, so
                        // the ref output of ConvertDataFromProd for one label never replaces the
                        // selected template used for the next.
                        ShildClass tempShild = selectedShild.Copy(true);
                        string TestResult = "";
                        // Fills the label copy from mShild.fields, the selected product, a test
                        // order and the GS1 content vGS, using the shared parameters
                        // mParent.mParam.
                        DataConvert.ConvertDataFromProd(ref tempShild, mShild.fields, selectedProduction, OrderClass.getTest(), 0, mParent.mParam, vGS, out TestResult);

                        byte[] byteShild = null;
                        // Text mode sends printer commands built from the label fields; Graph mode
                        // renders the label to a bitmap and sends it as an image; any other mode
                        // ends the job.
                        switch (printMode)
                        {
                            case Common.PrintModes.Text:
                                if (printerType == PrinterTypes.TSC)
                                {
                                    string sShild;
                                    // The settings string from CreatePrinterSettings is encoded to
                                    // bytes and passed to CreatePrinterDataToPrint, which returns
                                    // the full label in toPrintBytes; the TSC version also
                                    // receives the font set mShild.gfonts.
                                    FileConvertTSC.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                    byteShild = System.Text.Encoding.Default.GetBytes(sShild);
                                    if (!FileConvertTSC.CreatePrinterDataToPrint(tempShild, selectedPrinter, byteShild, out toPrintBytes, mShild.gfonts))
                                    {
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs3).", "Ошибка печати");
                                        });
                                        onPrintEndingEvent?.Invoke(false, "Ошибка конвертации данных (qs3).");
                                        return;
                                    }
                                }
                                else
                                {
                                    string sShild;
                                    // Godex variant of the same two steps, without the font set.
                                    FileConvertGodex.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                    byteShild = System.Text.Encoding.Default.GetBytes(sShild);
                                    if (!FileConvertGodex.CreatePrinterDataToPrint(tempShild, selectedPrinter, byteShild, out toPrintBytes))
                                    {
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs3).", "Ошибка печати");
                                        });
                                        onPrintEndingEvent?.Invoke(false, "Ошибка конвертации данных (qs3).");
                                        return;
                                    }
                                }
                                break;
                            case Common.PrintModes.Graph:

                                Dispatcher.UIThread.Invoke(() => 
                                {
                                    return new ShildImgControl();
                                });
                                {
                                    // Bitmap size in dots is label size times PPM, rounded up to a
                                    // multiple of 8 so each row fills whole bytes. For example, 57
                                    // × 12 = 684 gives 684 % 8 = 4, so (85 + 1) × 8 = 688; 464
                                    // already divides by 8 and stays.
                                    int sWidth, sHeight;
                                    sWidth = tempShild.shildWidth * selectedPrinter.PPM;
                                    if (sWidth % 8 != 0)
                                    {
                                        sWidth = (sWidth / 8 + 1) * 8;
                                    }
                                    // Height is rounded up to a multiple of 8 the same way.
                                    sHeight = tempShild.shildHeight * selectedPrinter.PPM;
                                    if (sHeight % 8 != 0)
                                    {
                                        sHeight = (sHeight / 8 + 1) * 8;
                                    }
                                    // 32-bit BGRA premultiplied bitmap; the canvas below draws
                                    // into it.
                                    SKBitmap vBitmap = new SKBitmap(width: sWidth, height: sHeight, colorType: SKColorType.Bgra8888, alphaType: SKAlphaType.Premul);
                                    SKCanvas vSkCanvas = new SKCanvas(vBitmap);
                                    // The draw area uses the unrounded size, so any padding added
                                    // by the rounding stays as extra columns and rows at the right
                                    // and bottom edges.
                                    Size bPpSize = new Size(width: (double)(tempShild.shildWidth * selectedPrinter.PPM), height: (double)(tempShild.shildHeight * selectedPrinter.PPM));
                                    List<FieldPositions> fields = new List<FieldPositions>();
                                    // Draws every field of the filled label onto the canvas;
                                    // positions come back in fields through the ref parameter.
                                    ShildConverter_Class.DrawFields(tempShild, vSkCanvas, null, bPpSize, mShild.gfonts, selectedPrinter.PPM, ref fields, true);
                                    ShildBmpInfo bmp_info;
                                    // A result greater than zero is required; zero or less means
                                    // the bitmap gave no printable data and ends the job.
                                    if (DataConvert.GetByteDataFromBitmap(vBitmap, 0, out bmp_info) > 0)
                                    {
                                        if (printerType == PrinterTypes.TSC)
                                        {
                                            string sShild;
                                            FileConvertTSC.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                            // Combines the bitmap data with the TSC settings
                                            // string into the bytes for this label.
                                            if (!FileConvertTSC.CreatePrinterDataBmp(bmp_info, sShild, out toPrintBytes))
                                            {
                                                // On this path the ending event is raised inside the
                                                // UI-thread callback together with the message box.
                                                await Dispatcher.UIThread.InvokeAsync(() =>
                                                {
                                                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (dc4).", "Ошибка печати");
                                                    onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (dc4).");
                                                });
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            string sShild;
                                            FileConvertGodex.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                            // Godex counterpart, combining the same bitmap data
                                            // with the Godex settings string.
                                            if (!FileConvertGodex.CreatePrinterDataBmp(bmp_info, sShild, out toPrintBytes))
                                            {
                                                await Dispatcher.UIThread.InvokeAsync(() =>
                                                {
                                                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (dc4).", "Ошибка печати");
                                                    onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (dc4).");
                                                });
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached when bitmap extraction returned zero or less.
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (ds4).", "Ошибка печати");
                                            onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (dc4).");
                                        });
                                        return;
                                    }
                                }
                                break;
                            default:
                                // Any print mode other than Text or Graph stops the job before
                                // anything is sent for this label.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs4).", "Ошибка печати");
                                });
                                onPrintEndingEvent?.Invoke(false, "Ошибка режима печати (qs4).");
                                return;
                        }
                    }
                    else
                    {
                        // With all labels sent there is nothing to build; a null toPrintBytes
                        // makes the inner loop only wait and watch the buffer.
                        toPrintBytes = null;
                    }
                    step = 20;
                    bool isOk = false;

                    // The inner loop repeats until the buffer has room, either sending the pending
                    // label or, when none is pending, idling once. A paper/pause warning or a full
                    // buffer keeps it looping.
                    do
                    {
                        // Проверка отмены
                        step = 21;
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation is checked on every pass as well, since this loop can
                            // spin for a long time while the printer is paused or full.
                            ClearPrinterBuffer(mPrinter);
                            onPrintEndingEvent?.Invoke(false, "Печать отменена.");
                            return;
                        }

                        // bCount limits the status retries below. isOk_1 starts true, so when no
                        // poll runs this pass the previous status is reused unchanged.
                        int bCount = 0;
                        bool isOk_1 = true;
                        step = 22;
                        // Status is read only when a warning is on screen (to see whether it was
                        // resolved), when the locally counted buffer reaches BufferSize, or when
                        // all labels are sent (to watch it drain). For example, with BufferSize 3
                        // three labels are sent back to back and the fourth waits for a poll.
                        if (printerWarningDialog.Dialog is not null
                            || tsc_adv.LabelsInBuffer >= BufferSize
                            || StepGS >= LebelsCount)
                        {
                            // Up to seven queries (bCount 0 through 6) are made until one succeeds
                            // with no error reported.
                            do
                            {
                                step = 23;
                                DateTime bStart = DateTime.Now;
                                int nPPBut;
                                switch (printerType)
                                {
                                    case PrinterTypes.TSC:
                                        // Both status calls replace tsc_adv with a fresh status,
                                        // which also overwrites the locally incremented
                                        // LabelsInBuffer with the printer's own count.
                                        isOk_1 = mTSC.TSC_GetPrinterFullStatus(out tsc_adv);
                                        break;
                                    case PrinterTypes.Godex:
                                        isOk_1 = mTSC.Godex_GetPrinterFullStatus(out tsc_adv, out nPPBut);
                                        break;
                                    default:
                                        isOk_1 = false;
                                        break;
                                }
                                step = 24;
                                DateTime bEnd = DateTime.Now;
                                // The 100 ms pause applies only when the status is missing or
                                // reports errors; a failed call that still returned a clean status
                                // retries at once.
                                if (tsc_adv is null || tsc_adv.isNotErrors == false)
                                {
                                    Thread.Sleep(100);
                                }
                            } while (bCount++ < 6 && (tsc_adv is null || isOk_1 == false || tsc_adv.isNotErrors == false)); // ожидание пока контроллер определит состояние
                        }
                        step = 25;
                        // Reached after the retries or without polling at all; either way, a
                        // missing status, a failed call or an error flag ends the job.
                        if (tsc_adv is null || isOk_1 == false || tsc_adv.isNotErrors == false)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Common.Common_Class.MessageBoxShow(mParent, $"Ошибка получения статуса принтера");
                            });
                            onPrintEndingEvent?.Invoke(false, "Ошибка получения статуса принтера");
                            return;
                        }

                        step = 26;
                        //Наличие бумаги
                        if (tsc_adv.isErrorPaper || tsc_adv.isErrorPause)
                        {
                            var message = GetPrinterWarningMessage(tsc_adv);
                            await ShowPrinterWarningAsync(printerWarningDialog, message);

                            // The user chose to stop from the warning; the buffer is cleared as
                            // with token cancellation.
                            if (printerWarningDialog.IsCancelled)
                            {
                                ClearPrinterBuffer(mPrinter);
                                onPrintEndingEvent?.Invoke(false, "Печать отменена пользователем.");
                                return;
                            }
                            Thread.Sleep(100);
                        }
                        else
                        {
                            // Without paper or pause errors, a warning still on screen from an
                            // earlier pass is closed.
                            await ClosePrinterWarningAsync(printerWarningDialog);
                            step = 27;
                            // Either the printer flags its buffer as full or the counted labels
                            // reached BufferSize; wait and loop, which triggers a fresh poll.
                            if (tsc_adv.isBufferFull || tsc_adv.LabelsInBuffer >= BufferSize)
                            {
                                Thread.Sleep(100);
                            }
                            else
                            {
                                if (toPrintBytes != null)
                                {
                                    // The bytes of the first and last label are written to
                                    // print_cont.txt. The file is overwritten, so after the job it
                                    // holds the last label; with LebelsCount 1 both tests match
                                    // the same label.
                                    if (StepGS == 0 || StepGS == LebelsCount - 1)
                                    {
                                        File.WriteAllBytes("print_cont.txt", toPrintBytes);
                                    }
                                    mTSC.sendcommand(toPrintBytes);
                                    StepGS++;
                                    // Counting the sent label locally keeps the BufferSize limit
                                    // working until the next poll replaces the count.
                                    tsc_adv.LabelsInBuffer++;
                                    Thread.Sleep(20);
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                }
                                // Set when the buffer had room, whether a label was sent or there
                                // was nothing left to send; this ends the inner loop.
                                isOk = true;
                            }
                            step = 28;
                            // Progress counts labels the printer has finished: sent labels minus
                            // those still in its buffer, clamped at 0, mapped to 5..100. For
                            // example, 10 labels, 6 sent and 2 buffered give 4/10, so 5 + 38 = 43.
                            Action aT = () =>
                            {
                                int vStep = StepGS >= LebelsCount ? LebelsCount : StepGS;
                                if (tsc_adv is not null)
                                {
                                    vStep -= tsc_adv.LabelsInBuffer;
                                }
                                if (vStep <= 0)
                                {
                                    vStep = 0;
                                }
                                double vPercent = (double)vStep / (double)LebelsCount;
                                printinline_progressbar.Value = 5 + (int)(vPercent * 95);

                            };
                            // Progress is posted to the UI thread without waiting for it, so the
                            // print loop is not held up by the UI.
                            if (!Dispatcher.UIThread.CheckAccess())
                            {
                                _ = Dispatcher.UIThread.InvokeAsync(aT);
                            }
                            else
                            {
                                aT.Invoke();
                            }
                            step = 29;
                        }
                    }
                    while (!isOk);
                    step = 30;

                    // After the last send, the local buffer count is at least 1, so the loop
                    // continues; the next pass polls, and only a printer-reported count of 0 or
                    // less ends the job.
                    if (StepGS >= LebelsCount && tsc_adv.LabelsInBuffer <= 0)
                    {
                        break;
                    }
                }

                // The only success outcome, reached just after the printer reports every sent
                // label as printed.
                onPrintEndingEvent?.Invoke(true, "Печать завершена.");
            }
            step = 31;
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown from a called method is reported like a token cancellation,
            // without a message box.
            onPrintEndingEvent?.Invoke(false, "Печать отменена.");
        }
        catch (Exception ex)
        {
            // Any other exception shows its message with the last step marker, then reports a
            // generic failure.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, String.Format("Неизвестная ошибка sp={1}: {0}", ex.Message, step));
            });
            onPrintEndingEvent?.Invoke(false, "Неизвестная ошибка.");
        }
        finally
        {
            // The warning dialog is closed on every exit path, so it never stays open after the
            // job ends.
            await ClosePrinterWarningAsync(printerWarningDialog);
        }
    }
    /// <summary>
    /// Prints one label per entry of listGS, following the same build, poll and send cycle as
    /// PrintLabelsThread. The combo boxes are passed in as senders instead of read from the window.
    /// There is no up-front printer-type check: any type other than TSC takes the Godex path. A
    /// failed selection only raises onPrintEndingEvent, without a message box.
    /// </summary>
    async void PrintCodesQSThread(List<GS1_Content> listGS, PrinterTypes printerType, int BufferSize, PrinterClass mPrinter, Common.PrintModes printMode, object? sender_shilds, object? sender_prod, object? sender_print, CancellationToken cancellationToken)
    {
        TSC_AdvancedStatus tsc_adv = new TSC_AdvancedStatus();
        PrinterWarningDialogState printerWarningDialog = new PrinterWarningDialogState();
        byte[] toPrintBytes = null;
        // A sender that is not a ComboBox becomes null, which makes the matching selection below
        // null and ends the job.
        var comboBox1 = sender_shilds as ComboBox;
        var comboBox2 = sender_prod as ComboBox;
        var comboBox3 = sender_print as ComboBox;
        // Same index mapping as in PrintLabelsThread: combo index into the copy list, then that
        // entry's index into the mShild collection.
        ShildClass selectedShild = mShild?.shild != null && comboBox1 is not null && comboBox1.SelectedIndex >= 0 && comboBox1.SelectedIndex < shildsList_Copies.Count()
                        ? mShild.shild[shildsList_Copies[comboBox1.SelectedIndex].index]
                        : null;
        if (selectedShild == null) { onPrintEndingEvent?.Invoke(false, "Ошибка выбора этикетки!"); return; }

        ProductionClass selectedProduction = mShild?.productions != null && comboBox2 is not null && comboBox2.SelectedIndex >= 0 && comboBox2.SelectedIndex < productsList_Copies.Count()
                        ? mShild.productions[productsList_Copies[comboBox2.SelectedIndex].index]
                        : null;
        if (selectedProduction == null) { onPrintEndingEvent?.Invoke(false, "Ошибка выбора продукта!"); return; }

        PrinterClass selectedPrinter = mShild?.printer != null && comboBox3 is not null && comboBox3.SelectedIndex >= 0 && comboBox3.SelectedIndex < printersList_Copies.Count()
                        ? mShild.printer[printersList_Copies[comboBox3.SelectedIndex].index]
                        : null;
        if (selectedPrinter == null) { onPrintEndingEvent?.Invoke(false, "Ошибка выбора принтера!"); return; }
        try
        {
            // Any leftover stat.txt is removed before the job starts, as in PrintLabelsThread.
            if (File.Exists("stat.txt"))
            {
                File.Delete("stat.txt");
            }
            using (PrinterClientIP mTSC = new PrinterClientIP(mPrinter.IP, mPrinter.Model))
            {
                // StepGS is both the count of sent labels and the index of the next listGS entry
                // to build.
                int StepGS = 0;
                if (printerType == PrinterTypes.TSC)
                {
                    byte[] testData = [0x1B, 0x21, 0x2E, 0x0D, 0x0A];
                    mTSC.sendcommand(testData);
                }
                while (true)
                {
                    // Проверка отмены перед печатью
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Clears the printer buffer before reporting cancellation, as in
                        // PrintLabelsThread.
                        ClearPrinterBuffer(mPrinter);
                        onPrintEndingEvent?.Invoke(false, "Печать отменена.");
                        return;
                    }

                    // An empty list never builds a label; the first pass polls at once, and the
                    // job ends as soon as the printer reports an empty buffer.
                    if (StepGS < listGS.Count)
                    {
                        var vGS = listGS[StepGS];
                        // The entry receives the next day-counter value just before its label is
                        // built, so the numbers follow print order; a conversion failure still
                        // leaves the counter advanced.
                        vGS.GlobalCount = ++mParent.mParam.GlobalCountForDay;
                        // As in PrintLabelsThread, conversion works on a copy of the template, so
                        // one entry's data is never carried into the next label.
                        ShildClass tempShild = selectedShild.Copy(true);
                        string TestResult = "";
                        DataConvert.ConvertDataFromProd(ref tempShild, mShild.fields, selectedProduction, OrderClass.getTest(), 0, mParent.mParam, vGS, out TestResult);

                        byte[] byteShild = null;
                        switch (printMode)
                        {
                            case Common.PrintModes.Text:
                                // Any printer type other than TSC uses the Godex converters here.
                                if (printerType == PrinterTypes.TSC)
                                {
                                    string sShild;
                                    FileConvertTSC.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                    byteShild = System.Text.Encoding.Default.GetBytes(sShild);
                                    if (!FileConvertTSC.CreatePrinterDataToPrint(tempShild, selectedPrinter, byteShild, out toPrintBytes, mShild.gfonts))
                                    {
                                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs3).", "Ошибка печати");
                                        onPrintEndingEvent?.Invoke(false, "Ошибка конвертации данных (qs3).");
                                        return;
                                    }
                                }
                                else
                                {
                                    string sShild;
                                    FileConvertGodex.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                    byteShild = System.Text.Encoding.Default.GetBytes(sShild);
                                    if (!FileConvertGodex.CreatePrinterDataToPrint(tempShild, selectedPrinter, byteShild, out toPrintBytes))
                                    {
                                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs3).", "Ошибка печати");
                                        onPrintEndingEvent?.Invoke(false, "Ошибка конвертации данных (qs3).");
                                        return;
                                    }
                                }
                                break;

                            case Common.PrintModes.Graph:

                                Dispatcher.UIThread.Invoke(() =>
                                {
                                    return new ShildImgControl();
                                });
                                {
                                    int sWidth, sHeight;
                                    // Rounded up to a multiple of 8 as in PrintLabelsThread; for
                                    // example, 57 × 12 = 684 becomes 688.
                                    sWidth = tempShild.shildWidth * selectedPrinter.PPM;
                                    if (sWidth % 8 != 0)
                                    {
                                        sWidth = (sWidth / 8 + 1) * 8;
                                    }
                                    sHeight = tempShild.shildHeight * selectedPrinter.PPM;
                                    if (sHeight % 8 != 0)
                                    {
                                        sHeight = (sHeight / 8 + 1) * 8;
                                    }
                                    SKBitmap vBitmap = new SKBitmap(width: sWidth, height: sHeight, colorType: SKColorType.Bgra8888, alphaType: SKAlphaType.Premul);
                                    SKCanvas vSkCanvas = new SKCanvas(vBitmap);
                                    Size bPpSize = new Size(width: (double)(tempShild.shildWidth * selectedPrinter.PPM), height: (double)(tempShild.shildHeight * selectedPrinter.PPM));
                                    List<FieldPositions> fields = new List<FieldPositions>();
                                    // Renders the filled label onto the padded bitmap, using the
                                    // unrounded draw size.
                                    ShildConverter_Class.DrawFields(tempShild, vSkCanvas, null, bPpSize, mShild.gfonts, selectedPrinter.PPM, ref fields, true);
                                    ShildBmpInfo bmp_info;
                                    // The bitmap conversion must return more than zero for the
                                    // label to be sent.
                                    if (DataConvert.GetByteDataFromBitmap(vBitmap, 0, out bmp_info) > 0)
                                    {
                                        if (printerType == PrinterTypes.TSC)
                                        {
                                            string sShild;
                                            FileConvertTSC.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                            if (!FileConvertTSC.CreatePrinterDataBmp(bmp_info, sShild, out toPrintBytes))
                                            {
                                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs4).", "Ошибка печати");
                                                onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (qs4).");
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            string sShild;
                                            FileConvertGodex.CreatePrinterSettings(tempShild, selectedPrinter, false, out sShild);
                                            if (!FileConvertGodex.CreatePrinterDataBmp(bmp_info, sShild, out toPrintBytes))
                                            {
                                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs4).", "Ошибка печати");
                                                onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (qs4).");
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Common.Common_Class.MessageBoxShow(mParent, "Ошибка конвертации данных (qs4).", "Ошибка печати");
                                        onPrintEndingEvent?.Invoke(false, "Ошибка  конвертации данных печати (qs4).");
                                        return;
                                    }
                                }
                                break;
                            // Print modes other than Text and Graph end the job before anything is
                            // sent for this entry.
                            default:
                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка режима печати (qs4).", "Ошибка печати");
                                onPrintEndingEvent?.Invoke(false, "Ошибка  режима печати (qs4).");
                                return;
                        }
                    }
                    else
                    {
                        // All entries are sent; the inner loop now only waits for the printer
                        // buffer to drain.
                        toPrintBytes = null;
                    }

                    bool isOk = false;
                    do
                    {
                        // Проверка отмены
                        if (cancellationToken.IsCancellationRequested)
                        {
                            ClearPrinterBuffer(mPrinter);
                            onPrintEndingEvent?.Invoke(false, "Печать отменена.");
                            return;
                        }

                        int bCount = 0;
                        bool isOk_1 = true;
                        // Same polling rule as in PrintLabelsThread: poll only while a warning is
                        // shown, the counted buffer is at its limit, or everything is sent.
                        if (printerWarningDialog.Dialog is not null
                            || tsc_adv.LabelsInBuffer >= BufferSize
                            || StepGS >= listGS.Count)
                        {
                            // Up to seven status queries; unlike PrintLabelsThread there is no
                            // pause between attempts.
                            do
                            {
                                DateTime bStart = DateTime.Now;
                                if (printerType == PrinterTypes.TSC)
                                {
                                    isOk_1 = mTSC.TSC_GetPrinterFullStatus(out tsc_adv);
                                }
                                else
                                {
                                    isOk_1 = mTSC.Godex_GetPrinterFullStatus(out tsc_adv, out int pp);
                                }
                                DateTime bEnd = DateTime.Now;
                            } while (bCount++ < 6 && (tsc_adv is null || isOk_1 == false || tsc_adv.isNotErrors == false)); // ожидание пока контроллер определит состояние
                        }
                        // A missing status, a failed call or an error flag after the retries ends
                        // the job with a message box.
                        if (tsc_adv is null || isOk_1 == false || tsc_adv.isNotErrors == false)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Common.Common_Class.MessageBoxShow(mParent, $"Ошибка получения статуса принтера");
                            });
                            onPrintEndingEvent?.Invoke(false, "Ошибка получения статуса принтера");
                            return;
                        }

                        //Наличие бумаги
                        if (tsc_adv.isErrorPaper || tsc_adv.isErrorPause)
                        {
                            // Paper out or pause shows the warning; the open dialog forces a poll
                            // on the next pass until the condition clears or the user cancels.
                            var message = GetPrinterWarningMessage(tsc_adv);
                            await ShowPrinterWarningAsync(printerWarningDialog, message);

                            if (printerWarningDialog.IsCancelled)
                            {
                                ClearPrinterBuffer(mPrinter);
                                onPrintEndingEvent?.Invoke(false, "Печать отменена пользователем.");
                                return;
                            }
                            Thread.Sleep(100);
                        }
                        else
                        {
                            // A clean status closes any warning left open, then the buffer limit
                            // decides whether to send or wait.
                            await ClosePrinterWarningAsync(printerWarningDialog);
                            if (tsc_adv.isBufferFull || tsc_adv.LabelsInBuffer >= BufferSize)
                            {
                                Thread.Sleep(100);
                            }
                            else
                            {
                                if (toPrintBytes != null)
                                {
                                    // The first and last label bytes go to print_qs.txt, which is
                                    // overwritten, so after the job it holds the last one.
                                    if (StepGS == 0 || StepGS == listGS.Count - 1)
                                    {
                                        File.WriteAllBytes("print_qs.txt", toPrintBytes);
                                    }
                                    mTSC.sendcommand(toPrintBytes);
                                    StepGS++;
                                    // The local increment keeps the BufferSize limit in force
                                    // until the next poll replaces the count with the printer's
                                    // own.
                                    tsc_adv.LabelsInBuffer++;
                                    Thread.Sleep(20);
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                }
                                isOk = true;
                            }
                            // Same progress formula as in PrintLabelsThread. The bar updated is
                            // the from-file one when openedWindow is QCFromFile, and the inline
                            // one otherwise.
                            Action aT = () =>
                            {
                                int vStep = StepGS >= listGS.Count ? listGS.Count : StepGS;
                                if (tsc_adv is not null)
                                {
                                    vStep -= tsc_adv.LabelsInBuffer;
                                }
                                if (vStep <= 0)
                                {
                                    vStep = 0;
                                }
                                double vPercent = (double)vStep / (double)listGS.Count;
                                (openedWindow == Common.PrintOpenWindow.QCFromFile ? printfromfile_qc_profressbar : printinline_qc_progressbar).Value = 5 + (int)(vPercent * 95);

                            };
                            if (!Dispatcher.UIThread.CheckAccess())
                            {
                                _ = Dispatcher.UIThread.InvokeAsync(aT);
                            }
                            else
                            {
                                aT.Invoke();
                            }
                        }
                    }
                    while (!isOk);

                    // Finishes only when every entry has been sent and a poll reports no labels
                    // left in the printer buffer.
                    if (StepGS >= listGS.Count && tsc_adv.LabelsInBuffer <= 0)
                    {
                        break;
                    }
                }

                // Success is reported once the printer's buffer has drained after the last entry.
                onPrintEndingEvent?.Invoke(true, "Печать завершена.");
            }
        }
        catch (ThreadAbortException)
        {
            // A ThreadAbortException is reported as a user termination without a message box.
            onPrintEndingEvent?.Invoke(false, "Завершено пользователем.");
        }
        catch (Exception ex)
        {
            // Other exceptions show their message on the UI thread, then report a generic failure.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Common.Common_Class.MessageBoxShow(mParent, String.Format("Неизвестная ошибка: {0}", ex.Message));
            });
            onPrintEndingEvent?.Invoke(false, "Неизвестная ошибка.");
        }
        finally
        {
            // Closes the warning dialog on every exit, including returns from inside the loops.
            await ClosePrinterWarningAsync(printerWarningDialog);
        }
    }
}
