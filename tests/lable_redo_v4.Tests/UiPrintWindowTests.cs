/*
 * Opens a saved SQLite project from the main window and drives the print panel, its
 * streaming-print dialog, the font dialog and the code panel. Each print test uses a
 * PrinterStandIn that records the lines and files it receives and reports its buffer.
 * OpenWithPrinter points the project's single printer at it before the project is stored. Results
 * are checked on the PrinterStandIn, in the dialogs and in the stored file, which is read back
 * through a separate SQL_Data.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Common;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>
/// From the main window: printer parameters in F_PrintWindow, print
/// in line through K_PrintInLine to a printer stand-in, fonts through K_InstallFonts, and the ЧЗ
/// code panel F_QCWindow.
/// </summary>
[Collection(UiCollection.Name)]
public class UiPrintWindowTests : UiSession
{
    /// <summary>The saved project with its printer at the stand-in, of the given model and print mode.</summary>
    Task<(MainWindow main, string slf)> OpenWithPrinter(PrinterStandIn printer, string model, PrintModes mode,
        Action<DataBaseClass>? fill = null, Action<sql_lr4.SQL_Data, DataBaseClass>? thenStore = null) =>
        OpenSavedProject(p =>
        {
            (p.printer[0].IP, p.printer[0].Model, p.printer[0].PrintMode) = (printer.IP, model, (int)mode);
            // fill runs after the printer fields are set, so it can add fields or fonts to the
            // project before it is written.
            fill?.Invoke(p);
        }, thenStore);

    /// <summary>"Поточная печать" of the print panel with the project's product, printer and label chosen.</summary>
    static async Task<K_PrintInLine> PrintInLine(MainWindow main, string count, string buffer)
    {
        // The dialog opens from the print panel, and index 0 of each list picks the project's
        // single product and printer. The label list must then show "Этикетка 1" on its own. Count
        // and buffer are left as text, so callers can pass values that are not numbers.
        Click(await Panel<F_PrintWindow>(main), "Поточная печать");
        var w = await Dialog<K_PrintInLine>(main);
        Named<ComboBox>(w, "printinline_products").SelectedIndex = 0;
        Named<ComboBox>(w, "printinline_printers").SelectedIndex = 0;
        Assert.Equal("Этикетка 1", Named<ComboBox>(w, "printinline_shilds").SelectedItem);
        Named<TextBox>(w, "printinline_count").Text = count;
        Named<TextBox>(w, "printinline_bufer").Text = buffer;
        return w;
    }

    [AvaloniaFact]
    public async Task PrinterParametersAreSavedToTheDatabase()
    {
        var (main, slf) = await OpenSavedProject();
        var print = await Panel<F_PrintWindow>(main);
        // The list entry shows the printer's name followed by its model in brackets.
        Assert.Equal("Принтер 1 [TSC TE200]", Assert.Single(Named<ListBox>(print, "printer_list").Items));

        // The printer is reached by IP address only.
        Named<TextBox>(print, "printer_ip").Text = "printer.local";
        Click(print, "Сохранить");
        // A host name is refused with a message box, and nothing is stored.
        Click(await MessageBox(main, "Неверный IP адрес принтера!"), "ОК");

        Named<TextBox>(print, "printer_ip").Text = "127.0.0.5";
        // GODEX offers density up to 19 (TSC up to 15) and speed up to 10.
        Named<ComboBox>(print, "printer_model").SelectedIndex = 1;
        Named<ComboBox>(print, "printer_mode").SelectedIndex = 2;
        Named<ComboBox>(print, "printer_speed").SelectedIndex = 5;
        // Indexes turn into stored values as traced by the assertion below: model index 1 becomes
        // GODEX and mode index 2 is stored as 2. Speed index 5 is stored as 6 and density index 17
        // as 18, so both lists begin at 1.
        Named<ComboBox>(print, "printer_density").SelectedIndex = 17;
        Click(print, "Сохранить");

        // The list is refilled once the database has the printer.
        await WaitUntil(() => Equals(Named<ListBox>(print, "printer_list").Items[0], "Принтер 1 [GODEX]"), "printer saved");
        // The file is read only after the list shows GODEX; that change is the sign that the save
        // has reached the database.
        var stored = Stored(slf).printer[0];
        Assert.Equal(("127.0.0.5", "GODEX", 2, 6, 18), (stored.IP, stored.Model, stored.PrintMode, stored.Speed, stored.Density));
    }

    /// <summary>
    /// Another copy of the program changed the printer's IP and density: "Да" writes only what was
    /// changed in this window, "Нет" shows the database's values instead.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PrinterChangedElsewhere_AsksWhetherToOverwrite(bool overwrite)
    {
        var (main, slf) = await OpenSavedProject();
        var print = await Panel<F_PrintWindow>(main);
        // A second SQL_Data on the same file plays the other copy of the program. It writes the
        // new IP and density through UpdatePrinterParameters, giving the printer values both
        // before and after the change.
        var other = new sql_lr4.SQL_Data(null!, slf);
        var theirs = other.RestoreData(out _)!.printer[0];
        var changed = theirs.Copy();
        (changed.IP, changed.Density) = ("127.0.0.7", 3);
        Assert.True(other.UpdatePrinterParameters(theirs, changed).Success);

        // Only the IP is changed in this window, so density 3 from the other copy survives in both
        // branches.
        Named<TextBox>(print, "printer_ip").Text = "127.0.0.8";
        Click(print, "Сохранить");
        Click(await MessageBox(main, "Параметры принтера были изменены в другом экземпляре программы"), overwrite ? "Да" : "Нет");

        if (overwrite)
            await WaitUntil(() => Stored(slf).printer[0].IP == "127.0.0.8", "printer overwritten");
        else
        {
            Click(await MessageBox(main, "Подставлены актуальные значения из БД"), "ОК");
            Assert.Equal("127.0.0.7", Named<TextBox>(print, "printer_ip").Text);
            Assert.Equal("3", Named<ComboBox>(print, "printer_density").SelectedItem);
        }
        var stored = Stored(slf).printer[0];
        Assert.Equal((overwrite ? "127.0.0.8" : "127.0.0.7", 3), (stored.IP, stored.Density));
    }

    /// <summary>TSC and Godex printers report their buffer in their own ways.</summary>
    [AvaloniaTheory]
    [InlineData("TSC", "PRINT 1")]
    [InlineData("GODEX", "E")]
    public async Task PrintInLine_PrintsTheCountAndEndsWhenThePrinterIsEmpty(string model, string labelEnd)
    {
        // The PrinterStandIn answers in TSC form only when the model is TSC. Otherwise it answers
        // in GODEX form, to match what the program sends for each model.
        using var printer = new PrinterStandIn(tsc: model == "TSC");
        var (main, _) = await OpenWithPrinter(printer, model, PrintModes.Text);
        // The day counter is read before printing, so the rise after printing can be checked.
        int dayCount = main.mParam.GlobalCountForDay;
        var w = await PrintInLine(main, "3", "2");

        Click(w, "Печать");
        var progress = Named<ProgressBar>(w, "printinline_progressbar");
        // The run counts as finished only when the print button is shown again and the progress
        // bar reaches 100.
        await WaitUntil(() => Named<Button>(w, "printinline_button_print").IsVisible && progress.Value == 100, "print finished");

        Assert.Equal((3, 0), (printer.Printed, printer.InBuffer));
        var lines = printer.Lines;
        // Each label ends with a model-specific line: "PRINT 1" for TSC and "E" for GODEX. That
        // line appears three times for a count of 3, and the text field's quoted text appears once
        // per label.
        Assert.Equal(3, lines.Count(l => l == labelEnd));
        Assert.Equal(3, lines.Count(l => l.Contains("Текст 'с кавычкой'")));
        // The day counter rises by exactly the number of labels printed: dayCount + 3.
        Assert.Equal(dayCount + 3, main.mParam.GlobalCountForDay);
        Click(w, "Выход");
        await WaitUntil(() => !w.IsVisible, "print window closed");
    }

    [AvaloniaFact]
    public async Task PrintInLine_CountThatIsNotANumberPrintsNothing()
    {
        using var printer = new PrinterStandIn(tsc: true);
        var (main, _) = await OpenWithPrinter(printer, "TSC", PrintModes.Text);
        // "3x" fails the digits-only check, and this happens before anything is sent.
        var w = await PrintInLine(main, "3x", "5");

        Click(w, "Печать");
        Click(await MessageBox(main, "Количество может содержать только цифры"), "ОК");
        // The print button stays shown, so no run was started.
        Assert.True(Named<Button>(w, "printinline_button_print").IsVisible);
        Assert.Empty(printer.Lines);
    }

    [AvaloniaFact]
    public async Task PrintInLine_CancelStopsSendingAndClearsThePrinterBuffer()
    {
        // A printer that prints nothing during the test: the labels sent wait in its buffer.
        using var printer = new PrinterStandIn(tsc: true, drainMs: 60000);
        var (main, _) = await OpenWithPrinter(printer, "TSC", PrintModes.Text);
        var w = await PrintInLine(main, "20", "5");

        Click(w, "Печать");
        await WaitUntil(() => printer.InBuffer == 5, "buffer filled");
        Click(w, "Отмена");
        await WaitUntil(() => Named<Button>(w, "printinline_button_print").IsVisible, "print stopped");
        // The clearing reaches the printer on a connection of its own.
        await WaitUntil(() => printer.InBuffer == 0, "buffer cleared");
        // Only 5 of the 20 labels were ever sent; cancelling stopped the rest.
        Assert.Equal(5, printer.Lines.Count(l => l == "PRINT 1"));
        // The progress bar goes back to 0 after the cancel.
        Assert.Equal(0, Named<ProgressBar>(w, "printinline_progressbar").Value);
    }

    /// <summary>
    /// Paper out while printing: a warning waits for the user and closes by itself once paper is
    /// back; its Отмена stops the print and clears the printer's buffer.
    /// </summary>
    [AvaloniaFact]
    public async Task PrintInLine_WarnsWhenPaperRunsOut()
    {
        using var printer = new PrinterStandIn(tsc: true, drainMs: 60000);
        var (main, _) = await OpenWithPrinter(printer, "TSC", PrintModes.Text);
        var w = await PrintInLine(main, "4", "2");
        Click(w, "Печать");
        await WaitUntil(() => printer.InBuffer == 2, "buffer filled");

        // Paper is reported out while 2 of the 4 labels wait in the buffer. The warning then
        // closes on its own once the PrinterStandIn reports paper again.
        printer.PaperOut = true;
        var warning = await MessageBox(main, "В принтере закончились этикетки");
        printer.PaperOut = false;
        await WaitUntil(() => !warning.IsVisible, "warning closed");

        // A second paper-out warning is answered with Отмена this time.
        printer.PaperOut = true;
        Click(await MessageBox(main, "В принтере закончились этикетки"), "Отмена");
        await WaitUntil(() => Named<Button>(w, "printinline_button_print").IsVisible, "print stopped");
        // The clearing reaches the printer on a connection of its own.
        await WaitUntil(() => printer.InBuffer == 0, "buffer cleared");
        // Only the 2 labels that filled the buffer were sent; the other 2 never were.
        Assert.Equal(2, printer.Lines.Count(l => l == "PRINT 1"));
    }

    /// <summary>Printer mode Ask: K_TrialPrinting chooses the output; its Cancel sends nothing.</summary>
    [AvaloniaFact]
    public async Task PrintInLine_AsksForTheOutputWhenThePrinterModeIsAsk()
    {
        using var printer = new PrinterStandIn(tsc: true);
        var (main, _) = await OpenWithPrinter(printer, "TSC", PrintModes.Ask);
        var w = await PrintInLine(main, "1", "5");

        Click(w, "Печать");
        // The first attempt is cancelled in K_TrialPrinting. The check below waits until no dialog
        // of that kind is visible.
        Click(await Dialog<K_TrialPrinting>(main), "Отменить");
        await WaitUntil(() => !OpenWindows(main).OfType<K_TrialPrinting>().Any(t => t.IsVisible), "choice closed");
        Assert.True(Named<Button>(w, "printinline_button_print").IsVisible);
        Assert.Empty(printer.Lines);

        Click(w, "Печать");
        // On the second attempt "Графический формат" is chosen. That label arrives as a BITMAP
        // command with no TEXT commands, so it is sent as a picture.
        Click(await Dialog<K_TrialPrinting>(main), "Графический формат");
        await WaitUntil(() => printer.Printed == 1 && Named<Button>(w, "printinline_button_print").IsVisible, "label printed");
        Assert.Contains(printer.Lines, l => l.StartsWith("BITMAP 0,0,"));
        Assert.DoesNotContain(printer.Lines, l => l.StartsWith("TEXT "));
    }

    /// <summary>
    /// "Поточная печать ЧЗ" from the ЧЗ panel takes free codes of the product from the database
    /// into the label's DataMatrix; the codes printed count as used.
    /// </summary>
    [AvaloniaFact]
    public async Task PrintInLineQC_PrintsFreeCodesFromTheDatabaseAndMarksThemUsed()
    {
        using var printer = new PrinterStandIn(tsc: true);
        // fill adds a GS1 DATAMATRIX field whose content lists application identifiers (01), (21)
        // and (93). thenStore writes three codes, SN1 to SN3, for the first product.
        var (main, slf) = await OpenWithPrinter(printer, "TSC", PrintModes.Text,
            p => p.fields.Add(new FieldClass(FieldTypes.BarCode, 0) { Xmm = 30, Ymm = 2, FontSize = 4, sFormat = "GS1 DATAMATRIX", Content = "(01)(21);(93)" }),
            (sql, p) => Assert.True(sql.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(p.productions[0], "SN1", "SN2", "SN3"), 0, Guid.Empty, 0)));
        Click(Named<Button>(main, "qc_icon_button"));
        var qc = await Panel<F_QCWindow>(main);
        // Before printing, the panel counts three codes free and none used.
        Assert.Equal(("3", "0"), (Named<TextBlock>(qc, "qc_stat_free").Text, Named<TextBlock>(qc, "qc_stat_used").Text));

        Click(qc, "Поточная печать ЧЗ");
        var w = await Dialog<K_PrintInLine>(main);
        Assert.Equal("3", Named<TextBox>(w, "printinline_qc_available").Text);
        Named<ComboBox>(w, "printinline_qc_printers").SelectedIndex = 0;
        // More codes than are free: refused before any is taken.
        Named<TextBox>(w, "printinline_qc_count").Text = "4";
        Click(w, "Печать");
        Click(await MessageBox(main, "Количество кодов для печати больше чем доступно."), "ОК");
        Assert.Equal(0, new sql_lr4.SQL_Data(null!, slf).GetCriptoStatistic("04600000000017", 0)!.Used);

        // A count of 2 fits, and printing goes ahead.
        Named<TextBox>(w, "printinline_qc_count").Text = "2";
        Click(w, "Печать");
        var progress = Named<ProgressBar>(w, "printinline_qc_progressbar");
        await WaitUntil(() => Named<Button>(w, "printinline_qc_button_print").IsVisible && progress.Value == 100, "print finished");
        Click(w, "Выход");

        // The panel refreshes after the dialog closes: used becomes 2 and free becomes 1.
        await WaitUntil(() => Named<TextBlock>(qc, "qc_stat_used").Text == "2", "statistic updated");
        Assert.Equal("1", Named<TextBlock>(qc, "qc_stat_free").Text);
        // The serial that follows "21" is pulled out of each DMATRIX line; two different serials
        // must appear.
        var printed = printer.Lines.Where(l => l.StartsWith("DMATRIX")).Select(l => Regex.Match(l, "21(SN\\d)").Groups[1].Value).ToList();
        Assert.Equal(2, printed.Distinct().Count(s => s != ""));
        // Exactly one free code is left in the database, and its serial must not be among those
        // printed.
        var left = Assert.Single(new sql_lr4.SQL_Data(null!, slf).ReadCodesFromCripto("04600000000017", true, 5)!);
        Assert.DoesNotContain(left.s21_SN, printed);
    }

    [AvaloniaTheory]
    [InlineData("TSC", "ARIAL.TTF")]
    [InlineData("GODEX", "A:ARIAL.TTF")]
    public async Task Fonts_UploadOneFontToThePrinterAndListIt(string model, string listed)
    {
        using var printer = new PrinterStandIn(tsc: model == "TSC");
        // The project holds one font, arial.ttf. The printer keeps it under a name that depends on
        // the model: "ARIAL.TTF" on TSC and "A:ARIAL.TTF" on GODEX.
        var (main, _) = await OpenWithPrinter(printer, model, PrintModes.Text, p => p.gfonts.Add(LabelTestData.Font("arial.ttf", "A")));
        Click(await Panel<F_PrintWindow>(main), "Шрифты");
        var fonts = await Dialog<K_InstallFonts>(main);
        // The project lacks most of the program's standard fonts.
        Click(await MessageBox(main, "Необходимые шрифты не найдены"), "ОК");
        // The dialog lists the project's font in upper case, and it is the only entry.
        Assert.Equal("ARIAL.TTF", Assert.Single(Named<ListBox>(fonts, "installfonts_fonts_list").Items));

        Click(fonts, "Загрузить шрифт в принтер");
        await MessageBox(main, "Загрузка шрифта завершена");
        // The printer stores the font once it has read all of it.
        await WaitUntil(() => printer.Files.ContainsKey(listed), "font stored");
        // The bytes stored by the printer must equal the project's font data.
        Assert.Equal(LabelTestData.Font("arial.ttf", "A").fontData, printer.Files[listed]);

        Click(fonts, "Список загруженных шрифтов");
        var list = await MessageBox(main, "Всего найдено шрифтов: 1");
        // The font listing numbers each entry; the single font appears as "1: " followed by its
        // stored name.
        Assert.Contains("1: " + listed, Named<TextBlock>(list, "msg_text").Text);
        Click(list, "ОК");
        Click(fonts, "Выход");
        await WaitUntil(() => !fonts.IsVisible, "font window closed");
    }

    [AvaloniaFact]
    public async Task QCPanel_ShowsTheStatisticAndDeletesUsedAndDoubleCodes()
    {
        // SN1 is written and read once before the other codes are written. SN3 is then written a
        // second time with 5 as its second argument, which makes it a duplicate.
        var (main, _) = await OpenSavedProject(thenStore: (sql, p) =>
        {
            var product = p.productions[0];
            Assert.True(sql.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(product, "SN1"), 0, Guid.Empty, 0));
            Assert.Single(sql.ReadCodesFromCripto(product.GTIN, true, 1)!);
            Assert.True(sql.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(product, "SN2", "SN3"), 0, Guid.Empty, 0));
            // SN3 loaded once more, for an order.
            Assert.True(sql.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(product, "SN3"), 5, Guid.Empty, 0));
        });
        Click(Named<Button>(main, "qc_icon_button"));
        var qc = await Panel<F_QCWindow>(main);
        string[] Statistic() => new[] { "qc_stat_all", "qc_stat_used", "qc_stat_free" }.Select(n => Named<TextBlock>(qc, n).Text!).ToArray();
        Assert.Equal("04600000000017", Named<TextBlock>(qc, "qc_gtin").Text);
        // Four codes in all are SN1, SN2, SN3 and SN3 again; one is counted used and three free.
        Assert.Equal(["4", "1", "3"], Statistic());

        Click(qc, "Удалить использованные коды");
        Click(await MessageBox(main, "Удалить использованные коды товара \"Товар 1\"?"), "Да");
        Click(await MessageBox(main, "Удалено кодов: 1."), "ОК");
        // Deleting used codes removes one, which gives 3, 0 and 3.
        Assert.Equal(["3", "0", "3"], Statistic());

        Click(qc, "Удалить повторяющиеся коды");
        Click(await MessageBox(main, "Найдено повторяющихся кодов: 1. Удалить?"), "Да");
        Click(await MessageBox(main, "Удалено повторяющихся кодов: 1."), "ОК");
        // Deleting the repeated SN3 leaves 2 codes, both of them free.
        Assert.Equal(["2", "0", "2"], Statistic());
    }
}
