/*
 * Uploads fonts through PrinterDriverIP to a PrinterStandIn listener at printer.IP and checks the
 * listener's Files against the original font bytes. Every call builds a new PrinterDriverIP for
 * the same PrinterClass. Stored uploads may show up only after a call returns, so lists are polled
 * until they reach the expected count. TSC entries are bare file names; Godex entries carry the
 * slot letter before a colon.
 */
using System.Net.Sockets;
using Common;
using Printers;

namespace lable_redo_v4.Tests;

/// <summary>
/// The PrinterDriverIP calls K_InstallFonts makes to upload fonts to a TSC or Godex
/// printer, list and delete them there, and to write a load file.
/// </summary>
public class PrinterFontTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("fonts-test-").FullName;
    readonly GFonts arial = LabelTestData.Font("arial.ttf", "A");
    readonly GFonts arialBold = LabelTestData.Font("arialbd.ttf", "C");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>K_InstallFonts polls the printer's list until the uploaded fonts show up.</summary>
    static List<string> ListUntil(Func<List<string>?> list, int count)
    {
        List<string>? names = null;
        // Tries up to 50 times, 50 ms apart, about 2.5 s in all. If the count never matches, it
        // returns the last list it got, sorted, so the assertion reports what was really there.
        for (int i = 0; i < 50 && (names = list())?.Count != count; i++) Thread.Sleep(50);
        return names!.Order().ToList();
    }

    [Fact]
    public void Tsc_UploadOneAndAll_ListThem_DeleteThem()
    {
        using var printer = new PrinterStandIn(tsc: true);
        var model = new PrinterClass { IP = printer.IP, Model = "TSC TE200" };

        // The font goes under its TscName, and the stored bytes must equal the font file exactly.
        Assert.True(new PrinterDriverIP(model).TscDownloadBmp(arial.fontData!, arial.TscName));
        Assert.Equal(["ARIAL.TTF"], ListUntil(new PrinterDriverIP(model).getFileListTsc, 1));
        Assert.Equal(arial.fontData, printer.Files["ARIAL.TTF"]);

        Assert.True(new PrinterDriverIP(model).TscDownloadTTF([arial, arialBold]));
        Assert.Equal(["ARIAL.TTF", "ARIALBD.TTF"], ListUntil(new PrinterDriverIP(model).getFileListTsc, 2));

        // An empty name removes every font from the TSC listener.
        Assert.True(new PrinterDriverIP(model).deleteTtfTsc(""));
        Assert.Empty(ListUntil(new PrinterDriverIP(model).getFileListTsc, 0));
    }

    [Fact]
    public void Godex_UploadOneAndAll_ListThem_DeleteThem()
    {
        using var printer = new PrinterStandIn(tsc: false);
        var model = new PrinterClass { IP = printer.IP, Model = "GODEX G500" };

        Assert.True(new PrinterDriverIP(model).GodexDownloadFont(arial.fontData!, 'A', arial.FontName, true));
        Assert.Equal(["A:ARIAL.TTF"], ListUntil(new PrinterDriverIP(model).getFontListGodex, 1));
        Assert.Equal(arial.fontData, printer.Files["A:ARIAL.TTF"]);

        Assert.True(new PrinterDriverIP(model).GodexDownloadTTF([arial, arialBold]));
        Assert.Equal(["A:ARIAL.TTF", "C:ARIALBD.TTF"], ListUntil(new PrinterDriverIP(model).getFontListGodex, 2));

        // Deleting slot C leaves slot A, and an empty slot then removes the rest.
        Assert.True(new PrinterDriverIP(model).deleteTtfGodex("C"));
        Assert.Equal(["A:ARIAL.TTF"], ListUntil(new PrinterDriverIP(model).getFontListGodex, 1));
        Assert.True(new PrinterDriverIP(model).deleteTtfGodex(""));
        // Polls Files directly, since no font list is read after the last delete.
        for (int i = 0; i < 50 && printer.Files.Count > 0; i++) Thread.Sleep(50);
        Assert.Empty(printer.Files);
    }

    /// <summary>A load file, sent to the printer as it is, stores the font there.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LoadFile_SentToThePrinter_StoresTheFont(bool tsc)
    {
        using var printer = new PrinterStandIn(tsc);
        // The static overloads write the upload to this file instead of sending it.
        string file = Path.Combine(dir, tsc ? "arial.prn" : "arial.gdx");

        Assert.True(tsc
            ? PrinterDriverIP.TscDownloadbmp(arial.fontData!, arial.TscName, file)
            : PrinterDriverIP.GodexDownloadFont(arial.fontData!, 'A', arial.FontName, file));
        // The file's bytes go to port 9100 unchanged, so the font is stored only if the file holds
        // the whole upload.
        using (var client = new TcpClient(printer.IP, 9100))
            client.GetStream().Write(File.ReadAllBytes(file));
        // Waits up to 100 times 20 ms for the first stored file.
        for (int i = 0; i < 100 && printer.Files.Count == 0; i++) Thread.Sleep(20);

        Assert.Equal(arial.fontData, printer.Files[tsc ? "ARIAL.TTF" : "A:ARIAL.TTF"]);
    }
}
