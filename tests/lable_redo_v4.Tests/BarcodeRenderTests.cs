using lable_redo_v4.Views;
using ShildConverter;
using SkiaSharp;
using ZXing;

namespace lable_redo_v4.Tests;

/// <summary>
/// The label preview as F_LableWindow.RedrawShild fills it (ConvertDataFromProd with the
/// test order) and ShildImgControl.Render draws it (DrawGrid, then DrawFields on the screen
/// scale), read back with ZXing; and the render-error message of BarCodes.TestForBarCodeError.
/// </summary>
public class BarcodeRenderTests
{
    const int CanvasWidth = 1200, CanvasHeight = 900;

    /// <summary>Draws the label the way ShildImgControl.Render does and returns the canvas pixels.</summary>
    static SKBitmap RenderPreview(DataBaseClass db, ShildClass shild, out List<FieldPositions> positions)
    {
        var bitmap = new SKBitmap(CanvasWidth, CanvasHeight);
        using var canvas = new SKCanvas(bitmap);
        var selected = new SKBitmap(CanvasWidth, CanvasHeight);
        using var canvasSelected = new SKCanvas(selected);
        var size = new Avalonia.Size(CanvasWidth, CanvasHeight);
        canvas.Clear(SKColors.White);
        ShildConverter_Class.DrawGrid(canvas, size, shild);
        positions = new List<FieldPositions>();
        ShildConverter_Class.DrawFields(shild, canvas, canvasSelected, size, db.gfonts, 8, ref positions, false);
        return bitmap;
    }

    /// <summary>The label with one barcode field, filled as RedrawShild fills it.</summary>
    static ShildClass PreviewLabel(DataBaseClass db, FieldClass field)
    {
        ShildClass shild = db.shild[0].Copy(false);
        shild.Fields.Add(field);
        DataConvert.ConvertDataFromProd(ref shild, new List<FieldClass>(shild.Fields), db.productions[0], OrderClass.getTest(), 0.0, new Settings(), null, out _, out _);
        return shild;
    }

    [Theory]
    [InlineData("GS1 DATAMATRIX", "(01)(21);(93)", BarcodeFormat.DATA_MATRIX, "\u001D0104601234567893" + "21gRU65hfc\u001D" + "93efgh", "]d2")]
    [InlineData("EAN13", "&gtin&", BarcodeFormat.EAN_13, "4601234567893", "]E0")]
    [InlineData("EAN8", "1234567", BarcodeFormat.EAN_8, "12345670", "]E4")]
    [InlineData("CODE-128", "LOT-&plu&", BarcodeFormat.CODE_128, "LOT-123", "]C0")]
    [InlineData("GS1-128", "(01)&gtin&;(10)12", BarcodeFormat.CODE_128, "0104601234567893\u001D" + "1012", "]C1")]
    [InlineData("SSCC", "04601234567890001", BarcodeFormat.CODE_128, "00046012345678900010", "]C1")]
    [InlineData("ITF14", "1", BarcodeFormat.ITF, "14601234567890", "]I0")]
    [InlineData("QRCODE", "PLU &plu&", BarcodeFormat.QR_CODE, "PLU 123", "]Q1")]
    [InlineData("GS1 QRCODE", "(01)&gtin&:14(10)L7", BarcodeFormat.QR_CODE, "0104601234567893" + "10L7", "]Q3")]
    [InlineData("GS1 DATABAR", "(01)&gtin&:14(3103)&вес&:6", BarcodeFormat.RSS_EXPANDED, "(01)04601234567893(3103)000000", "]e0")]
    public void Preview_DrawsEachBarcodeReadably(string format, string content, BarcodeFormat zxingFormat, string expected, string symbology)
    {
        var db = LabelTestData.Project("127.0.0.1", "TSC");
        var field = new FieldClass(FieldTypes.BarCode, 1) { id = 9, Xmm = 2, Ymm = 6, Wmm = 0, Hmm = 10, FontSize = 2, Addin = 0, sFormat = format, Content = content, InnerIndex = 0 };

        var bitmap = RenderPreview(db, PreviewLabel(db, field), out var positions);

        // The scanner is aimed at the code: its place on the preview with a margin of white.
        var area = Assert.Single(positions).FieldArea;
        int x = (int)area.X - 20, y = (int)area.Y - 20, w = Math.Min((int)area.Width + 40, CanvasWidth - x), h = (int)area.Height + 40;
        var code = LabelTestData.Crop(LabelTestData.GrayFromBitmap(bitmap), CanvasWidth, x, y, w, h);
        var result = LabelTestData.Decode(code, w, h, zxingFormat);
        Assert.NotNull(result);
        Assert.Equal(expected, result.Text);
        Assert.Equal(symbology, result.ResultMetadata[ResultMetadataType.SYMBOLOGY_IDENTIFIER]);
    }

    /// <summary>
    /// ShildImgControl asks TestForBarCodeError only when the selected barcode got no place on the
    /// preview, so the message must be empty exactly for the contents that the preview draws.
    /// </summary>
    [Theory]
    [InlineData("EAN13", "460123456789")]
    [InlineData("EAN13", "46012345")]
    [InlineData("EAN13", "46012345678A")]
    [InlineData("EAN13+5", "46012345678912345")]
    [InlineData("EAN8", "123456")]
    [InlineData("ITF14", "146012345678")]
    [InlineData("SSCC", "046012345678900018")]
    [InlineData("SSCC", "0460123")]
    [InlineData("GS1 DATAMATRIX", "0104601234567893")]
    [InlineData("GS1 DATAMATRIX", "01046012345678932Ж")]
    [InlineData("GS1 DATAMATRIX", "")]
    [InlineData("CODE-128", "Код")]
    [InlineData("GS1-128", "(01)04601234567893")]
    [InlineData("QRCODE", "Привет")]
    [InlineData("PDF417", "123")]
    public void TestForBarCodeError_IsEmptyExactlyWhenThePreviewDrawsTheCode(string format, string content)
    {
        var db = LabelTestData.Project("127.0.0.1", "TSC");
        ShildClass shild = db.shild[0].Copy(false);
        shild.Fields.Add(new FieldClass(FieldTypes.BarCode, 1) { Xmm = 2, Ymm = 2, Hmm = 10, FontSize = 2, sFormat = format, Content = content });

        RenderPreview(db, shild, out var positions);
        string error = BarCodes.TestForBarCodeError(format, content);

        Assert.Equal(positions.Count == 1, error == "");
    }
}
