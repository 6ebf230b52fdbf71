/*
 * Sets up one print window in one of three modes, chosen by the PrintOpenWindow tag: "Поточная
 * печать", "Поточная печать ЧЗ" and "Печать ЧЗ из файла". The constructor shows the panel and
 * buttons for that mode, sizes the window from the primary screen and centres it over the parent.
 * It then calls InputData, which fills that panel's product and printer boxes from mShild and
 * picks the starting items from the passed IDs or from the last-used values in mLocalStored. The
 * List_Copy lists link each combo box position to an index in mShild's lists. FillSildList
 * rebuilds the shild box whenever the product changes, and each print handler checks the
 * selections, calls StoreLoadFile and passes the stored copies and buffer size on to the print
 * call. OnClosing keeps the window open while any of the three print thread fields is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using lable_redo_v4;
using sql_lr4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Window = Avalonia.Controls.Window;

namespace lable_redo_v4.Views;

public partial class K_PrintInLine : Window
{
    /// <summary>
    /// Owner window, used both to centre this window and as the parent of its message boxes.
    /// </summary>
    private MainWindow mParent;
    /// <summary>
    /// The mode fixed at construction; it decides which panel InputData fills and which button
    /// handler has data to work with.
    /// </summary>
    private Common.PrintOpenWindow openedWindow;

    /// <summary>
    /// Set to true only after a print request passes the selection checks and StoreLoadFile returns
    /// true; it is public so the caller can read it after the window closes.
    /// </summary>
    public bool IsChanged = false;

    public LocalStored mLocalStored;
    private DataBaseClass? mShild;
    private sql_lr4.SQL_Data? mSql;

    private Settings mParam;

    /// <summary>
    /// Links a position in the current shild box to an index in mShild.shild. FillSildList clears
    /// and rebuilds it, so it only ever holds the shilds of the selected product.
    /// </summary>
    private List<List_Copy> shildsList_Copies = new List<List_Copy>();
    /// <summary>
    /// Filled once in InputData with index equal to the loop position, so position i in the printer
    /// box maps to mShild.printer[i].
    /// </summary>
    private List<List_Copy> printersList_Copies = new List<List_Copy>();
    /// <summary>
    /// Built the same way as the printer list: position i maps to mShild.productions[i].
    /// </summary>
    private List<List_Copy> productsList_Copies = new List<List_Copy>();

    /// <summary>
    /// OnClosing treats any non-null thread field among these three as a print in progress.
    /// </summary>
    private Thread PrintLabelsProcess;
    private Thread PrintCodesQSProcess;
    private Thread PrintCodesDirectProcess;

    private CancellationTokenSource _cancellationTokenSource;

    private PrinterClass? _activePrinter;

    /// <summary>
    /// Holds the Free count for the selected product's GTIN. It is reset to 0 before each lookup,
    /// so it stays 0 when there is no GTIN, no SQL object or no statistic.
    /// </summary>
    public int MaxFreeQSCount = 0;
    /// <summary>
    /// Codes taken from the chosen CSV file. The array is replaced on each successful read, and its
    /// length is shown as the available count.
    /// </summary>
    private string[] QSCodes;

    /// <summary>
    /// Passed-in IDs; -1 means InputData falls back to the matching last-used ID in mLocalStored.
    /// </summary>
    private long shildID;
    private long prodID;
    private long printID;

    public event PrintCodesQSEvent? onPrintEndingEvent;

    public K_PrintInLine(MainWindow _parent, Common.PrintOpenWindow _tag, LocalStored _localStored, DataBaseClass? _shild, sql_lr4.SQL_Data _sql, Settings _param, long _shildID, long _prodID, long _printID)
    {
        // Screen divisors that are used if the tag matches none of the three modes. Each mode sets
        // its own pair below.
        Double count = 3;
        Double height = 2.5;
        InitializeComponent();


        mParent = _parent;
        mShild = _shild;
        openedWindow = _tag;
        mLocalStored = _localStored;
        mSql = _sql;
        mParam = _param;
        shildID = _shildID;
        prodID = _prodID;
        printID = _printID;

        // Makes the parent the owner, which ties this window to the parent window.
        Owner = mParent;

        if (openedWindow == Common.PrintOpenWindow.InLine)
        {
            Title = "Поточная печать";

            print_in_line.IsVisible = true;
            print_in_line_qc.IsVisible = false;
            print_from_file_qc.IsVisible = false;

            printinline_button_print.IsVisible = true;
            printinline_button_cancel.IsVisible = false;

            // Example: on a 1920x1080 screen this gives 640x432; the QC mode gives 640x450 and the
            // file mode about 640x470.
            count = 3;
            height = 2.5;
        }

        if (openedWindow == Common.PrintOpenWindow.InLineQC)
        {
            Title = "Поточная печать ЧЗ";

            print_in_line.IsVisible = false;
            print_in_line_qc.IsVisible = true;
            print_from_file_qc.IsVisible = false;

            printinline_qc_button_print.IsVisible = true;
            printinline_qc_button_cancel.IsVisible = false;

            count = 3;
            height = 2.4;
        }

        if (openedWindow == Common.PrintOpenWindow.QCFromFile)
        {
            Title = "Печать ЧЗ из файла";

            print_in_line.IsVisible = false;
            print_in_line_qc.IsVisible = false;
            print_from_file_qc.IsVisible = true;

            printfromfile_qc_button_print.IsVisible = true;
            printfromfile_qc_button_cancel.IsVisible = false;

            count = 3;
            height = 2.3;
        }

        // If there is no primary screen, the window keeps its size and position from the layout.
        Screen screen = Screens.Primary;
        if (screen != null)
        {
            PixelRect rect = screen.Bounds;
            double Width = rect.Width / count;
            double Height = rect.Height / height;

            this.Width = Width;
            this.Height = Height;

            // Centres over the parent. For example, a parent at X=100 and 1200 wide with a
            // 640-wide window gives X = 100 + (1200-640)/2 = 380.
            this.Position = new PixelPoint((int)(mParent.Position.X + (mParent.Bounds.Width - Width) / 2), (int)(mParent.Position.Y + (mParent.Bounds.Height - Height) / 2));
        }

        // Must run after InitializeComponent, because it fills the named controls that the layout
        // creates.
        InputData(openedWindow);

        this.EnableEscapeClose(mParent);
    }

    /// <summary>
    /// While a print runs the window stays open; the print is stopped with "Отмена" first.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a close that comes from the window itself is blocked. Other close reasons, such as
        // the owner closing, go through even during a print.
        if (e.CloseReason == WindowCloseReason.WindowClosing && (PrintLabelsProcess != null || PrintCodesQSProcess != null || PrintCodesDirectProcess != null))
        {
            e.Cancel = true;
            Common.Common_Class.MessageBoxShow(mParent, "Идёт печать. Для прерывания нажмите \"Отмена\".", "Печать этикеток");
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Each mode reads its own set of stored values: Dc for in-line, Qs for in-line QC, Pp for
    /// file. If nothing matches an ID, that box is left with no selection.
    /// </summary>
    void InputData(Common.PrintOpenWindow _tag)
    {
        long shildIndex = -1;
        long prodIndex = -1;
        long printIndex = -1;
        switch (_tag)
        {
            case Common.PrintOpenWindow.InLine:
                // The passed ID wins over the stored one. For example, prodID=-1 with
                // DcLastProductID=12 selects the product whose ID is 12.
                prodIndex = prodID != -1 ? prodID : mLocalStored.DcLastProductID;

                    if (mShild != null)
                    {
                        if (mShild.productions != null)
                        {
                            // SelectedIndex is set inside the loop on an ID match. If two products
                            // share the ID, the later one stays selected.
                            for (int i = 0; i < mShild.productions.Count; i++)
                            {
                                productsList_Copies.Add(new List_Copy { ID = mShild.productions[i].ID, index = i, Name = mShild.productions[i].Name });
                                printinline_products.Items.Add(mShild.productions[i].Name);
                                if (mShild.productions[i].ID == prodIndex)
                                {
                                    printinline_products.SelectedIndex = i;
                                }
                            }
                        }
                    }

                printIndex = printID != -1 ? printID : mLocalStored.DcLastPrinterID;

                    if (mShild != null)
                    {
                        if (mShild.printer != null)
                        {
                            for (int i = 0; i < mShild.printer.Count; i++)
                            {
                                printersList_Copies.Add(new List_Copy { ID = mShild.printer[i].id, index = i, Name = mShild.printer[i].Name });
                                printinline_printers.Items.Add(mShild.printer[i].Name);
                                if (mShild.printer[i].id == printIndex)
                                    printinline_printers.SelectedIndex = i;
                            }
                        }
                    }
                // The stored shild ID is passed on so FillSildList can preselect it. It falls back
                // to the first shild when no shild has that ID.
                shildIndex = shildID != -1 ? shildID : mLocalStored.DcLastShildID;

                // The range check keeps an empty or unmatched product box from indexing the list.
                if (printinline_products.SelectedIndex >= 0 && printinline_products.SelectedIndex < productsList_Copies.Count)
                    FillSildList(productsList_Copies[printinline_products.SelectedIndex].index, printinline_shilds, shildIndex);

                // The copies and buffer boxes start from the last stored values, which
                // StoreLoadFile later reads back.
                printinline_count.Text = mLocalStored.DcLastPrintCopies.ToString();
                printinline_bufer.Text = mLocalStored.DcLastPrinterBufferSize.ToString();
                break;

            case Common.PrintOpenWindow.InLineQC:
                prodIndex = prodID != -1 ? prodID : mLocalStored.QsLastProductID;

                    if (mShild != null)
                    {
                        if (mShild.productions != null)
                        {
                            for (int i = 0; i < mShild.productions.Count; i++)
                            {
                                productsList_Copies.Add(new List_Copy { ID = mShild.productions[i].ID, index = i, Name = mShild.productions[i].Name });
                                printinline_qc_products.Items.Add(mShild.productions[i].Name);
                                if (mShild.productions[i].ID == prodIndex)
                                {
                                    printinline_qc_products.SelectedIndex = i;
                                }
                            }
                        }
                    }

                printIndex = printID != -1 ? printID : mLocalStored.QsLastPrinterID;
                    if (mShild != null)
                    {
                        if (mShild.printer != null)
                        {
                            for (int i = 0; i < mShild.printer.Count; i++)
                            {
                                printersList_Copies.Add(new List_Copy { ID = mShild.printer[i].id, index = i, Name = mShild.printer[i].Name });
                                printinline_qc_printers.Items.Add(mShild.printer[i].Name);
                                if (mShild.printer[i].id == printIndex)
                                    printinline_qc_printers.SelectedIndex = i;
                            }
                        }
                    }
                // When no product matched in QC mode, the shild list, copies and buffer boxes are
                // all left empty.
                if (printinline_qc_products.SelectedIndex < 0)
                    break;

                shildIndex = shildID != -1 ? shildID : mLocalStored.QsLastShildID;
                FillSildList(productsList_Copies[printinline_qc_products.SelectedIndex].index, printinline_qc_shilds, shildIndex);

                printinline_qc_count.Text = mLocalStored.QsLastPrintCopies.ToString();
                printinline_qc_bufer.Text = mLocalStored.QsLastPrinterBufferSize.ToString();
                break;


            case Common.PrintOpenWindow.QCFromFile:
                prodIndex = prodID != -1 ? prodID : mLocalStored.PpLastProductID;
                if (mShild != null)
                    {
                        if (mShild.productions != null)
                        {
                            for (int i = 0; i < mShild.productions.Count; i++)
                            {
                                productsList_Copies.Add(new List_Copy { ID = mShild.productions[i].ID, index = i, Name = mShild.productions[i].Name });
                                printfromfile_qc_products.Items.Add(mShild.productions[i].Name);
                                if (mShild.productions[i].ID == prodIndex)
                                {
                                    printfromfile_qc_products.SelectedIndex = i;
                                }
                            }
                        }
                    }

                printIndex = printID != -1 ? printID : mLocalStored.PpLastPrinterID;
                    if (mShild != null)
                    {
                        if (mShild.printer != null)
                        {
                            // The loop bound checks for null again, so a null printer list gives
                            // zero passes.
                            for (int i = 0; i < (mShild.printer == null ? 0 : mShild.printer.Count); i++)
                            {
                                printersList_Copies.Add(new List_Copy { ID = mShild.printer[i].id, index = i, Name = mShild.printer[i].Name });
                                printfromfile_qc_printers.Items.Add(mShild.printer[i].Name);
                                if (mShild.printer[i].id == printIndex)
                                    printfromfile_qc_printers.SelectedIndex = i;
                            }
                        }
                    }

                shildIndex = shildID != -1 ? shildID : mLocalStored.PpLastShildID;

                if (printfromfile_qc_products.SelectedIndex >= 0 && printfromfile_qc_products.SelectedIndex < productsList_Copies.Count)
                    FillSildList(productsList_Copies[printfromfile_qc_products.SelectedIndex].index, printfromfile_qc_shilds, shildIndex);

                // This mode fills only the buffer size.
                printfromfile_qc_bufer.Text = mLocalStored.PpLastPrinterBufferSize.ToString();
                break;
        }
    }

    /// <summary>
    /// productIndex is an index into mShild.productions. A shild is listed if its id equals the
    /// product's ShildID, ShildResumeID or ShildPalletID. Example: IDs 5, 7 and 9 against shild ids
    /// [3,5,9] list ids 5 and 9 with indexes 1 and 2; shID=9 selects position 1.
    /// </summary>
    private void FillSildList(int productIndex, ComboBox comboBox, long shID)
    {
        comboBox.Items.Clear();
        // Both the box and its map are cleared together so their positions stay the same.
        shildsList_Copies.Clear();

        if (mShild != null)
        {
            if ((mShild.productions != null) && (mShild.shild != null))
            {
                for (int i = 0; i < mShild.shild.Count; i++)
                    if ((mShild.shild[i].id == mShild.productions[productIndex].ShildID) ||
                        (mShild.shild[i].id == mShild.productions[productIndex].ShildResumeID) ||
                        (mShild.shild[i].id == mShild.productions[productIndex].ShildPalletID))
                    {
                        shildsList_Copies.Add(new List_Copy { ID = mShild.shild[i].id, index = i, Name = mShild.shild[i].shildName });
                        comboBox.Items.Add(mShild.shild[i].shildName);
                        if (mShild.shild[i].id == shID)
                            comboBox.SelectedIndex = shildsList_Copies.Count - 1;
                    }

                // When shID matches no listed shild, the first entry is selected.
                if (comboBox.SelectedIndex < 0)
                    comboBox.SelectedIndex = 0;
            }
        }
    }

    #region == PRINT_EVENTS ==

    /// <summary>
    /// Handles the in-line panel. Every combo position is bounds-checked against its map before it
    /// is used as an index.
    /// </summary>
    private void Print_Clicked(object sender, RoutedEventArgs args)
    {
        if (mShild == null)
            return;

        if (printinline_printers.SelectedIndex < 0 || printinline_printers.SelectedIndex >= printersList_Copies.Count || printinline_shilds.SelectedIndex < 0 || printinline_shilds.SelectedIndex >= shildsList_Copies.Count || printinline_products.SelectedIndex < 0 || printinline_products.SelectedIndex >= productsList_Copies.Count)
            return;
        // Runs once the selection is checked, so the entered values are saved even when the print
        // request is rejected later; IsChanged is set for the same reason.
        if (!StoreLoadFile())
            return;
        IsChanged = true;

        // Turns combo positions into indexes in mShild's printer, shild and product lists.
        int printerIndex = printersList_Copies[printinline_printers.SelectedIndex].index;
        int shildIndex = shildsList_Copies[printinline_shilds.SelectedIndex].index;
        int prodIndex = productsList_Copies[printinline_products.SelectedIndex].index;


        if (mShild.printer == null)
            return;
        if (mShild.shild == null)
            return;
        if (mShild.productions == null)
            return;

        // The copies and buffer size come from mLocalStored rather than the text boxes;
        // StoreLoadFile is called above so the stored values reflect what the operator just
        // typed.
        PrintCodes(mShild.printer[printerIndex], mShild.shild[shildIndex], mShild.productions[prodIndex], mLocalStored.DcLastPrintCopies, mLocalStored.DcLastPrinterBufferSize);
    }

    /// <summary>
    /// Same path as Print_Clicked, but it uses the QC controls, the Qs stored values and
    /// PrintCodesQS.
    /// </summary>
    private void Print_Clicked_QS(object sender, RoutedEventArgs args)
    {
        if (mShild == null)
            return;

        if (printinline_qc_printers.SelectedIndex < 0 || printinline_qc_printers.SelectedIndex >= printersList_Copies.Count || printinline_qc_shilds.SelectedIndex < 0 || printinline_qc_shilds.SelectedIndex >= shildsList_Copies.Count || printinline_qc_products.SelectedIndex < 0 || printinline_qc_products.SelectedIndex >= productsList_Copies.Count)
            return;
        if (!StoreLoadFile())
            return;
        IsChanged = true;

        int printerIndex = printersList_Copies[printinline_qc_printers.SelectedIndex].index;
        int shildIndex = shildsList_Copies[printinline_qc_shilds.SelectedIndex].index;
        int prodIndex = productsList_Copies[printinline_qc_products.SelectedIndex].index;


        if (mShild.printer == null)
            return;
        if (mShild.shild == null)
            return;
        if (mShild.productions == null)
            return;

        PrintCodesQS(mShild.printer[printerIndex], mShild.shild[shildIndex], mShild.productions[prodIndex], mLocalStored.QsLastPrintCopies, mLocalStored.QsLastPrinterBufferSize);
    }

    /// <summary>
    /// Same path for the file panel. Copies come from QsLastPrintCopies and the buffer size from
    /// PpLastPrinterBufferSize.
    /// </summary>
    private void Print_Clicked_QSFromFile(object sender, RoutedEventArgs args)
    {
        if (mShild == null)
            return;

        if (printfromfile_qc_printers.SelectedIndex < 0 || printfromfile_qc_printers.SelectedIndex >= printersList_Copies.Count || printfromfile_qc_shilds.SelectedIndex < 0 || printfromfile_qc_shilds.SelectedIndex >= shildsList_Copies.Count || printfromfile_qc_products.SelectedIndex < 0 || printfromfile_qc_products.SelectedIndex >= productsList_Copies.Count)
            return;
        if (!StoreLoadFile())
            return;
        IsChanged = true;
        int printerIndex = printersList_Copies[printfromfile_qc_printers.SelectedIndex].index;
        int shildIndex = shildsList_Copies[printfromfile_qc_shilds.SelectedIndex].index;
        int prodIndex = productsList_Copies[printfromfile_qc_products.SelectedIndex].index;


        if (mShild.printer == null)
            return;
        if (mShild.shild == null)
            return;
        if (mShild.productions == null)
            return;

        PrintCodesQSFromFile(mShild.printer[printerIndex], mShild.shild[shildIndex], mShild.productions[prodIndex], mLocalStored.QsLastPrintCopies, mLocalStored.PpLastPrinterBufferSize);
    }

    #endregion

    #region == COMBOBOXES_EVENTS ==

    /// <summary>
    /// Passes 0 as the shild ID, so the first matching shild is selected unless a shild has id 0.
    /// </summary>
    private void PrintInLine_ProductionChanged(object? sender, SelectionChangedEventArgs args)
    {
        FillSildList(productsList_Copies[printinline_products.SelectedIndex].index, printinline_shilds, 0);
    }

    /// <summary>
    /// RedrawShild gets the shild, product and printer boxes plus the preview control for the
    /// in-line panel.
    /// </summary>
    private void PrintInLine_ShildsChanged(object? sender, SelectionChangedEventArgs args)
    {
        RedrawShild(printinline_shilds, printinline_products, printinline_printers, printinline_shild_preview);
    }

    /// <summary>
    /// Rebuilds the shild list and then refreshes the count of free codes for the product's GTIN.
    /// </summary>
    private void PrintInLineQC_ProductionChanged(object? sender, SelectionChangedEventArgs args)
    {
        FillSildList(productsList_Copies[printinline_qc_products.SelectedIndex].index, printinline_qc_shilds, 0);

        if (printinline_qc_products.SelectedIndex < 0)
            return;
        int prodIndex = productsList_Copies[printinline_qc_products.SelectedIndex].index;

        if (mShild == null || mShild.productions == null)
            return;

        MaxFreeQSCount = 0;
        // The lookup is skipped when the index is out of range or the GTIN is null, so the count
        // shown stays 0.
        if ((prodIndex >= 0) && (prodIndex < (int)mShild.productions.Count()) && (mShild.productions[prodIndex].GTIN != null))
            if (mSql != null)
            {
                // The GTIN and 0 are passed to GetCriptoStatistic, and only its Free value is
                // used.
                Common.CriptoStatistic? criptoStatistic = mSql.GetCriptoStatistic(mShild.productions[prodIndex].GTIN, 0);

                if (criptoStatistic != null)
                    MaxFreeQSCount = criptoStatistic.Free;
            }
        printinline_qc_available.Text = MaxFreeQSCount.ToString();
    }

    private void PrintInLineQC_ShildsChanged(object? sender, SelectionChangedEventArgs args)
    {
        RedrawShild(printinline_qc_shilds, printinline_qc_products, printinline_qc_printers, printinline_qc_shild_preview);
    }

    /// <summary>
    /// Like the in-line handler: the shild list is rebuilt with shild ID 0, so the first match is
    /// selected.
    /// </summary>
    private void PrintFromFileQC_ProductionChanged(object? sender, SelectionChangedEventArgs args)
    {
        FillSildList(productsList_Copies[printfromfile_qc_products.SelectedIndex].index, printfromfile_qc_shilds, 0);
    }

    private void PrintFromFileQC_ShildsChanged(object? sender, SelectionChangedEventArgs args)
    {
        RedrawShild(printfromfile_qc_shilds, printfromfile_qc_products, printfromfile_qc_printers, printfromfile_qc_shild_preview);
    }

    #endregion

    /// <summary>
    /// Asynchronous handler: it waits for the file dialog without blocking the UI, then reads and
    /// filters the chosen file.
    /// </summary>
    private async void PrintFromFile_OpenFileClicked(object sender, RoutedEventArgs args)
    {
        OpenFileDialog ofd = new OpenFileDialog();
        ofd.Title = "Выбор файла для печати";
        // Opens in the last working folder if it is set and still exists, otherwise in the
        // process's current directory.
        if (mParam != null && mParam.LastWorkDir != "" && Directory.Exists(mParam.LastWorkDir))
            ofd.Directory = mParam.LastWorkDir;
        else
            ofd.Directory = Directory.GetCurrentDirectory();
        ofd.Filters.Add(new FileDialogFilter() { Name = "Файл ЧЗ", Extensions = { "csv" }, });

        var result = await ofd.ShowAsync(this);

        // A cancelled dialog or an empty first path returns without changing the file name, the
        // codes or the count.
        if (result == null)
            return;
        if (result.Length == 0)
            return;
        if (String.IsNullOrEmpty(result[0]))
            return;

        printfromfile_qc_filename.Text = result[0];

        string fileName = Path.GetFileName(result[0]);
        // Remembers the chosen file's folder so the next dialog opens there.
        if (mParam != null)
            mParam.LastWorkDir = Path.GetDirectoryName(result[0]);

        // The whole file is read at once on the UI thread; a read error is reported and ends the
        // choice.
        string[] lines;
        try
        {
            lines = File.ReadAllLines(result[0]);
        }
        catch (Exception ex)
        {
            Common.Logging.LogCatch(ex, "PrintFromFile_OpenFileClicked");
            Common.Common_Class.MessageBoxShow(mParent, "Ошибка чтения файла. " + ex.Message, "Печать ЧЗ из файла");
            return;
        }

        List<string> codes = new List<string>();
        foreach (string line in lines)
        {
            // The flag is true when the extension contains "csv". Lines for which CheckDataMatrix
            // returns an empty string are dropped; for example, 100 lines with 2 empty results
            // give 98 codes.
            string code = ShildConverter.BarCodes.CheckDataMatrix(line, Path.GetExtension(result[0]).ToLower().Contains("csv"));
            if (code != "")
                codes.Add(code);
        }

        QSCodes = codes.ToArray();
        // The available count shows how many codes passed the check, not how many lines the file
        // has.
        printfromfile_qc_available.Text = QSCodes.Length.ToString();
    }
}
