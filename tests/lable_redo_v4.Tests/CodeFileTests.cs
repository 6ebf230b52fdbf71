/*
 * Checks how single code lines become GS1 parts, and how the SMB source lists and reads a local
 * folder. StoreCodes repeats the loop the theories feed. Blank lines are passed over without
 * counting. Every other line goes through CheckDataMatrix and then TryDecodeCsvCode, and a line
 * rejected by either step adds one to the wrong count. Each test instance works in its own
 * temporary folder, which Dispose deletes.
 */
using System.Text;
using lable_redo_v4.Services.CodeFiles;
using ShildConverter;

namespace lable_redo_v4.Tests;

/// <summary>
/// ЧЗ code lines read the way F_QCWindow.StoreCodes reads them (CheckDataMatrix,
/// then TryDecodeCsvCode), and code files taken from an SMB folder the way K_QCRemoteCodeLoad
/// takes them (the SMB source reads a mounted folder, here a local one). FTP and FTPS: CodeFileFtpTests.
/// </summary>
public class CodeFileTests : IDisposable
{
    const string GS = "\u001D";
    /// <summary>
    /// A fresh folder for each test, because the class is built once per test.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("codefiles-test-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The codes F_QCWindow.StoreCodes would write for these lines, and how many it skips.</summary>
    static (List<GS1_Content> codes, int wrong) StoreCodes(string[] lines, bool isCsv)
    {
        var codes = new List<GS1_Content>();
        int wrong = 0;
        foreach (string line in lines)
        {
            // Blank lines are neither codes nor errors. The trailing empty line in the first
            // theory checks that they never raise wrong.
            if (string.IsNullOrWhiteSpace(line)) continue;
            string code = BarCodes.CheckDataMatrix(line, isCsv);
            // An empty result from CheckDataMatrix already rejects the line; otherwise the decode
            // may still refuse the cleaned code.
            if (code == "" || !GS1_Content.TryDecodeCsvCode(code, out GS1_Content gs1)) { wrong++; continue; }
            codes.Add(gs1);
        }
        return (codes, wrong);
    }

    /// <summary>
    /// Cases: a quoted csv line with an escaped separator; 91 and 92 split by real GS bytes; a
    /// doubled quote inside the serial, which reads as a single quote; bracketed AIs; codes with no
    /// separator at all; and raw GS lines read as not csv. Each must give the shared GTIN and the
    /// listed 21, 91, 92 and 93 parts.
    /// </summary>
    [Theory]
    [InlineData("\"0104601234567893215abcDEF\\u001D93Ab1c\"", true, "5abcDEF", "", "", "Ab1c")]
    [InlineData("0104601234567893215abcDEF" + GS + "91ffd0" + GS + "92dGVzdA==, ", true, "5abcDEF", "ffd0", "dGVzdA==", "")]
    [InlineData("\"0104601234567893215ab\"\"cD" + GS + "93Ab1c\"", true, "5ab\"cD", "", "", "Ab1c")]
    [InlineData("(01)04601234567893(21)5abcDEF(91)ffd0(92)dGVzdA==", true, "5abcDEF", "ffd0", "dGVzdA==", "")]
    [InlineData("0104601234567893215abcDEF93Ab1c", true, "5abcDEF", "", "", "Ab1c")]
    [InlineData("0104601234567893215abcDEF91ffd092dGVzdA==93Ab1c", true, "5abcDEF", "ffd0", "dGVzdA==", "Ab1c")]
    [InlineData("0104601234567893215abcDEF" + GS + "93Ab1c", false, "5abcDEF", "", "", "Ab1c")]
    [InlineData("0104601234567893215abcDEF" + GS + "91ffd0" + GS + "92dGVzdA==", false, "5abcDEF", "ffd0", "dGVzdA==", "")]
    public void CodeLine_GivesGtinSerialAndCryptoParts(string line, bool isCsv, string serial, string key91, string tail92, string code93)
    {
        var (codes, wrong) = StoreCodes([line, ""], isCsv);

        Assert.Equal(0, wrong);
        var gs1 = Assert.Single(codes);
        Assert.Equal(LabelTestData.Gtin, gs1.s01_GTIN);
        Assert.Equal(serial, gs1.s21_SN);
        Assert.Equal(key91, gs1.s91_CriptoKey);
        Assert.Equal(tail92, gs1.s92_CriptoTail);
        Assert.Equal(code93, gs1.s93_CriptoCode);
    }

    /// <summary>
    /// Each line must count exactly once as wrong and give no code. The cases are 01 and 21 only,
    /// letters in the GTIN, bracketed 01 and 21 only, 91 with no 92 or 93, and a csv header line.
    /// </summary>
    [Theory]
    [InlineData("0104601234567893215abcDEF", true)]
    [InlineData("01046012345678AB215abcDEF93Ab1c", true)]
    [InlineData("(01)04601234567893(21)5abcDEF", true)]
    [InlineData("0104601234567893215abcDEF" + GS + "91ffd0", true)]
    [InlineData("GTIN;serial;code", true)]
    public void CodeLine_WithoutACompleteCodeIsSkipped(string line, bool isCsv)
    {
        var (codes, wrong) = StoreCodes([line], isCsv);

        Assert.Empty(codes);
        Assert.Equal(1, wrong);
    }

    [Fact]
    public void SmbSource_ListsTheFolderByMaskAndReadsAFile()
    {
        // The same three files as the FTP fixture, so the SMB listing and reading can be compared
        // with the FTP ones.
        File.WriteAllText(Path.Combine(dir, "b_codes.csv"), "\"0104601234567893215abcDEF\\u001D93Ab1c\"\r\n\"0104601234567893215abcDEG\\u001D93Ab1d\"\r\n", new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(dir, "a_codes.TXT"), "0104601234567893215abcDEH" + GS + "93Ab1e\n");
        File.WriteAllText(Path.Combine(dir, "label.png"), "x");
        // Host is empty and RemoteDirectory holds the full path. The missing-folder test instead
        // puts the folder in Host and a subfolder name in RemoteDirectory.
        var settings = new CodeFileConnectionSettings { Type = CodeFileSourceType.Smb, Host = "", RemoteDirectory = dir };
        var source = CodeFileSourceFactory.Create(settings.Type);

        // Sorted by name, with the upper-case extension kept and label.png left out.
        var files = source.ListFilesAsync(settings, CancellationToken.None).Result;
        Assert.Equal(["a_codes.TXT", "b_codes.csv"], files.Select(f => f.Name));
        settings.FileMask = "*.csv";
        var csv = Assert.Single(source.ListFilesAsync(settings, CancellationToken.None).Result);

        CodeFileContent content = source.ReadFileAsync(settings, csv, CancellationToken.None).Result;

        Assert.True(content.IsCsv);
        Assert.Equal("b_codes.csv", content.FileName);
        // Feeding the read lines through StoreCodes shows that the BOM, the quotes and the escaped
        // separator all decode to the two serials.
        var (codes, wrong) = StoreCodes(content.Lines, content.IsCsv);
        Assert.Equal(["5abcDEF", "5abcDEG"], codes.Select(c => c.s21_SN));
        Assert.Equal(0, wrong);
    }

    [Fact]
    public void SmbSource_ReportsAMissingFolder()
    {
        var settings = new CodeFileConnectionSettings { Type = CodeFileSourceType.Smb, Host = dir, RemoteDirectory = "missing" };

        // Wait wraps the failure in an AggregateException, unlike the await in the FTP test, so
        // the DirectoryNotFoundException is checked as its inner exception.
        var error = Assert.Throws<AggregateException>(() => CodeFileSourceFactory.Create(settings.Type).ListFilesAsync(settings, CancellationToken.None).Wait());

        Assert.IsType<DirectoryNotFoundException>(error.InnerException);
    }
}
