using System.Text;
using Common;
using SkiaSharp;

namespace lable_redo_v4.Tests;

/// <summary>
/// A label converted to TSPL (FileConvertTSC) or EZPL (FileConvertGodex) in text mode,
/// through the calls the print threads make (LabelTestData.PrintJob): the commands for text with
/// quotes, a text area of two lines, a turned frame, an image with its raw bits and a QR code.
/// </summary>
public class LabelConvertTests
{
    /// <summary>16×8 dots: the left half black, the right half white.</summary>
    static byte[] HalfBlackPng()
    {
        using var bmp = new SKBitmap(16, 8);
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++) bmp.SetPixel(x, y, x < 8 ? SKColors.Black : SKColors.White);
        using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    static int IndexOf(byte[] data, string header)
    {
        byte[] h = Encoding.ASCII.GetBytes(header);
        for (int i = 0; i + h.Length <= data.Length; i++)
            if (data.AsSpan(i, h.Length).SequenceEqual(h)) return i + h.Length;
        return -1;
    }

    [Theory]
    [InlineData("TSC",
        "TEXT 16,24, \"ARIAL.TTF\",0,12,12,0, \"Сыр \\[\"]Ламбер\\[\"]\"",
        "TEXT 16,80, \"ARIAL.TTF\",0,10,10,0, \"Строка 1\"|TEXT 16,108, \"ARIAL.TTF\",0,10,10,0, \"Строка 2\"",
        "BOX 288,40,320,120,2,0", "BITMAP 240,240,2,8,0,", 0x00,
        "QRCODE  16,160,L,4,M,0,M2,S1,\"B0006Сыр\"")]
    [InlineData("GODEX",
        "ATA,16,24,34,34,0,0P1,0,0,Сыр \"Ламбер\"",
        "ATA,16,80,28,28,0,0P1,0,0,Строка 1|ATA,16,108,28,28,0,0P1,0,0,Строка 2",
        "R288,40,320,120,2,2", "Q240,240,2,8\r", 0xFF,
        "W16,160,5,2,L,0,4,6,0\rСыр")]
    public void TextMode_WritesTheCommandOfEachFieldType(string model, string text, string box, string frame, string imageHeader, int leftByte, string qrCode)
    {
        var db = LabelTestData.Project("127.0.0.1", model);
        db.fields.Clear();
        db.fields.Add(new FieldClass(FieldTypes.Text, 1) { Xmm = 2, Ymm = 3, FontSize = 12, Content = "Сыр \"Ламбер\"" });
        db.fields.Add(new FieldClass(FieldTypes.Box, 1) { Xmm = 2, Ymm = 10, FontSize = 10, Content = "Строка 1<br>Строка 2" });
        db.fields.Add(new FieldClass(FieldTypes.Graph, 1) { Xmm = 40, Ymm = 5, Wmm = 10, Hmm = 4, FontSize = 2, Angle = 90 });
        db.fields.Add(new FieldClass(FieldTypes.Image, 1) { Xmm = 30, Ymm = 30, Wmm = 2, Hmm = 1, image = HalfBlackPng() });
        db.fields.Add(new FieldClass(FieldTypes.BarCode, 1) { Xmm = 2, Ymm = 20, FontSize = 4, sFormat = "QRCODE", Content = "Сыр" });
        GFonts.FillGogexIndex(ref db.fields, db.gfonts);

        byte[] job = LabelTestData.PrintJob(db, db.printer[0], PrintModes.Text, new GS1_Content(1), new Settings());

        var lines = Encoding.UTF8.GetString(job).Split("\r\n");
        Assert.Contains(text, lines);
        Assert.Equal(box.Split('|'), lines.Where(l => l.Contains("Строка")));
        Assert.Contains(frame, lines);
        // The QR data's length counts its UTF-8 bytes: "Сыр" is 6.
        Assert.Contains(qrCode, lines);
        int image = IndexOf(job, imageHeader);
        Assert.True(image > 0);
        // Rows of 2 bytes, MSB first: TSC sends a set bit for white, Godex the bits inverted.
        for (int row = 0; row < 8; row++)
        {
            Assert.Equal(leftByte, job[image + 2 * row]);
            Assert.Equal(0xFF - leftByte, job[image + 2 * row + 1]);
        }
        Assert.Equal(model == "TSC" ? "PRINT 1" : "E", lines[^2]);
    }
}
