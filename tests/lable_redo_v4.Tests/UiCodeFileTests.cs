using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Common;
using lable_redo_v4.Services.CodeFiles;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>
/// From the main window: ЧЗ codes loaded from a local CSV file and from an SMB
/// folder (a local one) into the database through F_QCWindow, and printed from a CSV file through
/// K_PrintInLine to a printer stand-in.
/// </summary>
[Collection(UiCollection.Name)]
public class UiCodeFileTests : UiSession
{
    const string Gtin = "04600000000017";

    /// <summary>Two codes with key and tail, the first one twice, and a line that is no code.</summary>
    static readonly string[] CodeLines =
    [
        "GTIN;serial;code",
        $"(01){Gtin}(21)SNa(91)ffd0(92)dGVzdA==",
        $"(01){Gtin}(21)SNb(91)ffd1(92)dGVzdB==",
        $"(01){Gtin}(21)SNa(91)ffd0(92)dGVzdA==",
    ];

    async Task<(MainWindow main, string slf, F_QCWindow qc)> OpenCodes(Action<sql_lr4.SQL_Data, DataBaseClass>? thenStore = null)
    {
        var (main, slf) = await OpenSavedProject(thenStore: thenStore);
        Click(Named<Button>(main, "qc_icon_button"));
        var qc = await Panel<F_QCWindow>(main);
        Assert.Equal("0", Named<TextBlock>(qc, "qc_stat_all").Text);
        return (main, slf, qc);
    }

    /// <summary>The codes were stored once each, free, with their key and tail, and the panel counts them.</summary>
    static void AssertStored(F_QCWindow qc, string slf)
    {
        Assert.Equal(["2", "0", "2"], new[] { "qc_stat_all", "qc_stat_used", "qc_stat_free" }.Select(n => Named<TextBlock>(qc, n).Text));
        var codes = new sql_lr4.SQL_Data(null!, slf).ReadCodesFromCripto(Gtin, true, 10)!;
        Assert.Equal(["SNa ffd0 dGVzdA==", "SNb ffd1 dGVzdB=="],
            codes.Select(c => $"{c.s21_SN} {c.s91_CriptoKey} {c.s92_CriptoTail}").Order());
    }

    /// <summary>The panel, opened straight after the project, lists the project's order, and the codes are bound to it.</summary>
    [AvaloniaFact]
    public async Task LoadCodesFromFile_StoresEachCodeOnceForTheOrderAndSkipsJunk()
    {
        long orderId = 0;
        var (main, slf, qc) = await OpenCodes((sql, project) =>
            orderId = sql.UpdateOrders(new OrderClass(0) { OrderNum = 1, OrderName = "Заказ 1", LineID = 7, ProductionId = project.productions[0].ID }, false));
        string csv = Path.Combine(Dir, "codes.csv");
        File.WriteAllLines(csv, CodeLines);

        var orders = Named<ComboBox>(qc, "qc_order");
        Assert.Equal(["Все задания", "1 Заказ 1"], orders.Items);
        orders.SelectedIndex = 1;
        PickFileInOldDialog(main, csv);
        Click(qc, "Загрузить коды из файла");
        await MessageBox(main, "Из файла codes.csv прочитано кодов: 3, не распознано строк: 1.");

        AssertStored(qc, slf);
        using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + slf);
        db.Open();
        using var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select distinct OrderId || ' ' || LineId from sCripto", db);
        Assert.Equal($"{orderId} 7", cmd.ExecuteScalar());
    }

    /// <summary>
    /// The SMB source on a mounted (here local) folder: the list shows the code files by the mask,
    /// the chosen one is loaded, and the connection is remembered for the next time.
    /// </summary>
    [AvaloniaFact]
    public async Task LoadCodesFromSmbFolder_ListsChoosesAndStoresTheFile()
    {
        var (main, slf, qc) = await OpenCodes();
        string share = Directory.CreateDirectory(Path.Combine(Dir, "share")).FullName;
        File.WriteAllLines(Path.Combine(share, "codes.csv"), CodeLines, new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(share, "label.png"), "x");

        Click(qc, "Загрузить коды с сервера");
        var remote = await Dialog<K_QCRemoteCodeLoad>(main);
        Named<ComboBox>(remote, "remote_type").SelectedIndex = 3;
        Assert.False(Named<TextBox>(remote, "remote_user").IsEnabled);
        // Neither a path nor a folder: refused before anything is read.
        Click(remote, "Получить список файлов");
        Click(await MessageBox(main, "Укажите UNC-путь или смонтированную папку SMB."), "ОК");

        Named<TextBox>(remote, "remote_directory").Text = share;
        Click(remote, "Получить список файлов");
        var files = Named<ListBox>(remote, "remote_files");
        await WaitUntil(() => files.Items.Count == 1, "files listed");
        Assert.Equal("Найдено файлов: 1", Named<TextBlock>(remote, "remote_status").Text);
        Assert.False(Named<Button>(remote, "remote_load_button").IsEnabled);
        files.SelectedIndex = 0;
        Click(remote, "Загрузить выбранный файл");
        await MessageBox(main, "Из файла codes.csv прочитано кодов: 3, не распознано строк: 1.");

        Assert.False(remote.IsVisible);
        AssertStored(qc, slf);
        Assert.True(Settings.RestoreCFGFile(null!, out var cfg));
        var stored = cfg.LastCodeFileConnection;
        Assert.Equal((CodeFileSourceType.Smb, share), (stored.Type, stored.RemoteDirectory));
    }

    /// <summary>
    /// "Печать ЧЗ из файла" of the print panel: the codes of the file chosen through the search
    /// button, each in its own label's DataMatrix, in file order; a line that is no code is left out.
    /// </summary>
    [AvaloniaFact]
    public async Task PrintCodesFromFile_PrintsOneLabelPerCode()
    {
        using var printer = new PrinterStandIn(tsc: true);
        var (main, _) = await OpenSavedProject(p =>
        {
            (p.printer[0].IP, p.printer[0].Model, p.printer[0].PrintMode) = (printer.IP, "TSC", (int)PrintModes.Text);
            p.fields.Add(new FieldClass(FieldTypes.BarCode, 0) { Xmm = 30, Ymm = 2, FontSize = 4, sFormat = "GS1 DATAMATRIX", Content = "(01)(21);(93)" });
        });
        string csv = Path.Combine(Dir, "print.csv");
        File.WriteAllLines(csv, ["serial;code", .. new[] { "P1", "P2", "P3" }.Select(s => $"\"01{Gtin}21{s}\\u001D93Ab{s}\"")]);

        Click(await Panel<F_PrintWindow>(main), "Печать ЧЗ из файла");
        var w = await Dialog<K_PrintInLine>(main);
        // A chosen file that is gone by the time it is read is reported.
        PickFileInOldDialog(w, csv + ".gone");
        Click(Named<Button>(w, "storeDB_search"));
        Click(await MessageBox(main, "Ошибка чтения файла."), "ОК");
        PickFileInOldDialog(w, csv);
        Click(Named<Button>(w, "storeDB_search"));
        await WaitUntil(() => Named<TextBox>(w, "printfromfile_qc_available").Text == "3", "codes read");
        Assert.Equal(csv, Named<TextBox>(w, "printfromfile_qc_filename").Text);
        Named<ComboBox>(w, "printfromfile_qc_products").SelectedIndex = 0;
        Named<ComboBox>(w, "printfromfile_qc_printers").SelectedIndex = 0;
        Assert.Equal("Этикетка 1", Named<ComboBox>(w, "printfromfile_qc_shilds").SelectedItem);
        Named<TextBox>(w, "printfromfile_qc_bufer").Text = "5";

        Click(Named<Button>(w, "printfromfile_qc_button_print"));
        var progress = Named<ProgressBar>(w, "printfromfile_qc_profressbar");
        await WaitUntil(() => Named<Button>(w, "printfromfile_qc_button_print").IsVisible && progress.Value == 100, "print finished");

        var printed = printer.Lines.Where(l => l.StartsWith("DMATRIX")).Select(l => Regex.Match(l, $"\"~101{Gtin}21(P\\d)~]93Ab(P\\d)\"").Groups).ToList();
        Assert.Equal(["P1", "P2", "P3"], printed.Select(g => g[1].Value));
        Assert.Equal(["P1", "P2", "P3"], printed.Select(g => g[2].Value));
        Click(w, "Выход");
        await WaitUntil(() => !w.IsVisible, "print window closed");
    }
}
