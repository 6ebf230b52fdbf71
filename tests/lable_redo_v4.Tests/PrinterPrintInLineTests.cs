using System.Text;
using Common;
using Printers;
using ZXing;

namespace lable_redo_v4.Tests;

/// <summary>
/// Print in line to a printer stand-in, through the calls K_PrintInLine makes
/// (its window needs a display), and the printer status and buffer clearing they rest on.
/// </summary>
public class PrinterPrintInLineTests : IDisposable
{
    readonly List<PrinterStandIn> printers = new();

    PrinterStandIn StandIn(bool tsc, int drainMs = 30)
    {
        var p = new PrinterStandIn(tsc, drainMs);
        printers.Add(p);
        return p;
    }

    public void Dispose()
    {
        foreach (var p in printers) p.Dispose();
        File.Delete("opport.txt");
    }

    /// <summary>
    /// K_PrintInLine.PrintCodes (PrintCodesQSFromFile for ЧЗ codes) checks the printer with
    /// driver_status, then PrintLabelsThread (PrintCodesQSThread) sends the reset (TSC), builds
    /// each label, sends it while the printer's buffer has room, polls the status when the buffer
    /// is full or everything is sent, and ends when the printer reports an empty buffer. A paper
    /// or pause warning, where the window waits for the user, ends it here.
    /// </summary>
    static string PrintInLine(DataBaseClass db, PrinterClass printer, int count, int bufferSize, PrintModes mode, Settings param, CancellationToken token, List<GS1_Content>? codes = null)
    {
        // PrintCodesQSThread prints one label per code of its list, PrintLabelsThread count labels.
        if (codes != null) count = codes.Count;
        bool isTsc = printer.Model.ToUpper().Contains("TSC");
        var driver = new PrinterDriverIP(printer.IP, printer.Model);
        if (!driver.driver_status(out byte[]? ans))
        {
            driver.closeport();
            // No answer (null or empty) maps to -1 and "Принтер не отвечает!". A positive first
            // byte, such as 4 for a TSC out of paper, maps to "Ошибка принтера!".
            return (ans == null || ans.Length == 0 ? -1 : ans[0]) > 0 ? "Ошибка принтера!" : "Принтер не отвечает!";
        }
        using var client = new PrinterClientIP(printer.IP, printer.Model);
        if (isTsc) client.sendcommand([0x1B, 0x21, 0x2E, 0x0D, 0x0A]);
        var status = new TSC_AdvancedStatus();
        int sent = 0;
        while (true)
        {
            if (token.IsCancellationRequested)
            {
                // Cancelling clears the printer through a separate driver connection, so labels
                // already sent are dropped.
                new PrinterDriverIP(printer).ClearPrinter();
                return "Печать отменена.";
            }
            byte[]? label = null;
            if (sent < count)
            {
                GS1_Content gs1 = codes?[sent] ?? new GS1_Content(0);
                // Each built label advances the day's global count, so five labels leave
                // GlobalCountForDay at 5.
                gs1.GlobalCount = ++param.GlobalCountForDay;
                label = LabelTestData.PrintJob(db, printer, mode, gs1, param);
            }
            bool isOk = false;
            do
            {
                bool ok = true;
                // Between polls the loop trusts its own LabelsInBuffer, raised for each send. Once
                // all labels are sent, every pass polls until the printer reports the buffer
                // drained.
                if (status.LabelsInBuffer >= bufferSize || sent >= count)
                {
                    int tries = 0;
                    // At most seven status requests, because tries++ < 6 stops after the attempt
                    // made at tries 6. The loop sleeps 100 ms after each one that returns no
                    // status or an error.
                    do
                    {
                        ok = isTsc ? client.TSC_GetPrinterFullStatus(out status) : client.Godex_GetPrinterFullStatus(out status, out _);
                        if (status is null || !status.isNotErrors) Thread.Sleep(100);
                    } while (tries++ < 6 && (status is null || !ok || !status.isNotErrors));
                }
                // ok stays true when no poll was made, so the previous status is reused.
                if (status is null || !ok || !status.isNotErrors) return "Ошибка получения статуса принтера";
                if (status.isErrorPaper || status.isErrorPause) return "Предупреждение принтера";
                // A full buffer only waits 100 ms. The next pass polls again, because the count is
                // still at or above bufferSize.
                if (status.isBufferFull || status.LabelsInBuffer >= bufferSize)
                    Thread.Sleep(100);
                else
                {
                    if (label != null)
                    {
                        client.sendcommand(label);
                        sent++;
                        status.LabelsInBuffer++;
                        Thread.Sleep(20);
                    }
                    else Thread.Sleep(100);
                    isOk = true;
                }
            } while (!isOk);
            // Ends only when every label has been sent and the printer itself reports an empty
            // buffer.
            if (sent >= count && status.LabelsInBuffer <= 0) return "Печать завершена.";
        }
    }

    [Theory]
    [InlineData("TSC TE200", PrintModes.Text)]
    [InlineData("TSC TE200", PrintModes.Graph)]
    [InlineData("GODEX G500", PrintModes.Text)]
    [InlineData("GODEX G500", PrintModes.Graph)]
    public void PrintInLine_PrintsEveryLabelAndWaitsForTheBufferToEmpty(string model, PrintModes mode)
    {
        bool isTsc = model.StartsWith("TSC");
        var printer = StandIn(isTsc);
        var db = LabelTestData.Project(printer.IP, model);
        var param = new Settings();

        string result = PrintInLine(db, db.printer[0], 5, 2, mode, param, CancellationToken.None);

        Assert.Equal("Печать завершена.", result);
        Assert.Equal(5, printer.Printed);
        Assert.Equal(0, printer.InBuffer);
        Assert.Equal(5, param.GlobalCountForDay);
        var lines = printer.Lines;
        if (isTsc)
        {
            Assert.Equal("<clear>", lines[0]);
            Assert.Contains("SIZE 58 mm, 40 mm", lines);
            Assert.Equal(5, lines.Count(l => l == "PRINT 1"));
        }
        else
        {
            Assert.Contains("^Q40,3", lines);
            Assert.Equal(5, lines.Count(l => l == "E"));
        }
        if (mode == PrintModes.Text)
        {
            Assert.Contains(lines, l => l.Contains("Молоко 3,2%"));
            Assert.Contains(lines, l => l.Contains(isTsc ? "\"EAN13\"" : "BE,") && l.Contains("460123456789"));
            Assert.Contains(lines, l => l.Contains("LOT-123"));
            return;
        }
        // Graphic mode: the page bitmap the printer got carries readable codes.
        Assert.Equal(58, printer.BitmapWidthBytes);
        Assert.Equal(320, printer.BitmapHeight);
        var gray = LabelTestData.GrayFromBits(printer.Bitmap, 58, 320, setBitIsWhite: isTsc);
        Assert.Equal("4601234567893", LabelTestData.Decode(gray, 464, 320, BarcodeFormat.EAN_13)?.Text);
        Assert.Equal("LOT-123", LabelTestData.Decode(gray, 464, 320, BarcodeFormat.CODE_128)?.Text);
        // ZXing gives the leading FNC1 of a GS1 DataMatrix as GS too.
        var dataMatrix = LabelTestData.Crop(gray, 464, 280, 0, 184, 140);
        Assert.Equal("\x1D" + "01" + LabelTestData.Gtin + "2105test21\x1D" + "93test", LabelTestData.Decode(dataMatrix, 184, 140, BarcodeFormat.DATA_MATRIX)?.Text);
    }

    /// <summary>
    /// PrintFromFile_OpenFileClicked keeps the CSV lines CheckDataMatrix accepts, and
    /// PrintCodesQSFromFile prints one label per code with the code in its DataMatrix.
    /// </summary>
    [Theory]
    [InlineData("TSC", PrintModes.Text)]
    [InlineData("GODEX", PrintModes.Graph)]
    public void PrintCodesFromFile_PutsEachCodeIntoTheDataMatrixOfItsLabel(string model, PrintModes mode)
    {
        var printer = StandIn(model == "TSC");
        var db = LabelTestData.Project(printer.IP, model);
        // Only the two quoted code lines survive CheckDataMatrix. The empty line and "not a code"
        // give "" and are filtered out.
        string[] file = ["\"0104601234567893215abcDEF\\u001D93Ab1c\"", "", "not a code", "\"0104601234567893215abcDEG\\u001D93Ab1d\""];
        var codes = file.Select(line => ShildConverter.BarCodes.CheckDataMatrix(line, true)).Where(code => code != "").ToList();

        // count 0 is overridden by the two codes, so one label is printed per code.
        string result = PrintInLine(db, db.printer[0], 0, 5, mode, new Settings(), CancellationToken.None, codes.Select(c => new GS1_Content(c)).ToList());

        Assert.Equal("Печать завершена.", result);
        Assert.Equal(2, printer.Printed);
        if (mode == PrintModes.Text)
        {
            var dataMatrix = printer.Lines.Where(l => l.StartsWith("DMATRIX")).ToList();
            Assert.Equal(2, dataMatrix.Count);
            // In the TSC DMATRIX command the code is expected to start with ~1 and to have ~]
            // where the separator before AI 93 was.
            Assert.EndsWith(",\"~10104601234567893215abcDEF~]93Ab1c\"", dataMatrix[0]);
            Assert.EndsWith(",\"~10104601234567893215abcDEG~]93Ab1d\"", dataMatrix[1]);
            return;
        }
        var gray = LabelTestData.Crop(LabelTestData.GrayFromBits(printer.Bitmap, 58, 320, setBitIsWhite: false), 464, 280, 0, 184, 140);
        Assert.Equal("\x1D" + codes[1], LabelTestData.Decode(gray, 184, 140, ZXing.BarcodeFormat.DATA_MATRIX)?.Text);
    }

    [Theory]
    [InlineData("TSC")]
    [InlineData("GODEX")]
    public void Cancel_ClearsTheLabelsWaitingInThePrinter(string model)
    {
        // A slow printer: the labels sent wait in its buffer when the user cancels.
        var printer = StandIn(model == "TSC", drainMs: 60000);
        var db = LabelTestData.Project(printer.IP, model);
        var param = new Settings();
        using var cancel = new CancellationTokenSource();
        var run = Task.Run(() => PrintInLine(db, db.printer[0], 50, 50, PrintModes.Text, param, cancel.Token));
        // Waits up to 200 × 20 ms for at least three labels to arrive before cancelling.
        for (int i = 0; i < 200 && printer.InBuffer < 3; i++) Thread.Sleep(20);
        Assert.True(printer.InBuffer >= 3);
        cancel.Cancel();
        // K_PrintInLine.CancelCurrentPrint clears the buffer at once as well, on its own connection.
        new PrinterDriverIP(db.printer[0]).ClearPrinter();

        Assert.Equal("Печать отменена.", run.Result);
        Assert.Equal(0, printer.InBuffer);
        // Fewer than 50 labels were built, so cancellation stopped the loop before it finished.
        Assert.True(param.GlobalCountForDay < 50);
    }

    [Theory]
    [InlineData("TSC", false, false, true, 0)]
    [InlineData("TSC", true, false, false, 4)]
    [InlineData("TSC", false, true, false, 16)]
    [InlineData("GODEX", false, false, true, 0)]
    [InlineData("GODEX", true, false, false, 1)]
    public void DriverStatus_IsReadyOnlyWhenThePrinterReportsNoError(string model, bool paperOut, bool paused, bool ready, int code)
    {
        // Expected first status bytes: TSC 4 for paper out and 16 for pause, Godex 1 for paper
        // out, and 0 when ready.
        var printer = StandIn(model == "TSC");
        printer.PaperOut = paperOut;
        printer.Paused = paused;

        var driver = new PrinterDriverIP(printer.IP, model);

        Assert.Equal(ready, driver.driver_status(out byte[]? ans));
        Assert.Equal(code, ans![0]);
    }

    [Theory]
    [InlineData("TSC")]
    [InlineData("GODEX")]
    public void DriverStatus_ReportsNoAnswerWhenNoPrinterListens(string model)
    {
        var driver = new PrinterDriverIP("127.91.251.1", model);

        Assert.False(driver.driver_status(out byte[]? ans));
        Assert.Null(ans);
        using var client = new PrinterClientIP("127.91.251.1", model);
        Assert.False(model == "TSC" ? client.TSC_GetPrinterFullStatus(out _) : client.Godex_GetPrinterFullStatus(out _, out _));
    }

    [Theory]
    [InlineData("TSC", false, false)]
    [InlineData("TSC", true, false)]
    [InlineData("TSC", false, true)]
    [InlineData("GODEX", false, false)]
    [InlineData("GODEX", true, false)]
    public void FullStatus_ReadsLabelsInBufferPaperOutAndPause(string model, bool paperOut, bool paused)
    {
        bool isTsc = model == "TSC";
        // With a slow drain, the three labels sent below are still buffered when the status is
        // read, so LabelsInBuffer is 3.
        var printer = StandIn(isTsc, drainMs: 60000);
        printer.Paused = paused;
        printer.PaperOut = paperOut;
        using var client = new PrinterClientIP(printer.IP, model);
        string label = isTsc ? "PRINT 1\r\n" : "^P1\r\nE\r\n";
        for (int i = 0; i < 3; i++) client.sendcommand(Encoding.ASCII.GetBytes(label));

        TSC_AdvancedStatus status;
        bool ok = isTsc ? client.TSC_GetPrinterFullStatus(out status) : client.Godex_GetPrinterFullStatus(out status, out _);

        Assert.True(ok);
        Assert.NotNull(status);
        // Paper out and pause still count as a readable status. isNotErrors stays true and only
        // the flags change.
        Assert.True(status.isNotErrors);
        Assert.Equal(3, status.LabelsInBuffer);
        Assert.Equal(paperOut, status.isErrorPaper);
        Assert.Equal(paused, status.isErrorPause);
    }
}
