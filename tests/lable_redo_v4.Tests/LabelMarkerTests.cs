/*
 * Checks how DataConvert.ConvertDataFromProd fills label fields from one sample product, order and
 * GS1_Content: text markers, date markers, EAN templates and GS1 AI strings, plus the check digits
 * from BarCodes_EAN. Each theory runs through Convert, which sets the product values the expected
 * strings depend on and converts a single field. A field whose marker does not fit either comes
 * back blank (text) or is dropped with an error message and its InnerIndex (barcodes).
 */
using ShildConverter;

namespace lable_redo_v4.Tests;

/// <summary>
/// Field contents written with K_FieldFormatSettings' markers, GS1 AIs and EAN templates,
/// filled by DataConvert.ConvertDataFromProd as the preview and the print threads call it; and the
/// check digits the codes rest on.
/// </summary>
public class LabelMarkerTests
{
    /// <summary>
    /// Group separator (0x1D) that ends a variable-length AI, such as the serial in (21), before
    /// the next AI in the GS1 DataMatrix and QR strings.
    /// </summary>
    const string GS = "\u001D";

    /// <summary>One field converted for the sample product, as the print thread converts a label.</summary>
    static FieldClass? Convert(FieldTypes type, string format, string content, GS1_Content gs1, out string error, out int errorIndex)
    {
        var db = LabelTestData.Project("127.0.0.1", "TSC");
        var prod = db.productions[0];
        // The fixed weight gives the six weight digits 001250 in the EAN13, EAN13 template and
        // GS1-128 cases.
        prod.FixWeight = 1250;
        prod.Prefix = 21;
        prod.Field1 = "Поле-1";
        prod.WorkDate = new DateTime(2025, 3, 5);
        ShildClass shild = db.shild[0].Copy(false);
        // InnerIndex 7 is what errorIndex must report when a barcode's marker fails.
        var field = new FieldClass(type, 1) { sFormat = format, Content = content, InnerIndex = 7 };
        DataConvert.ConvertDataFromProd(ref shild, [field], prod, OrderClass.getTest(), 0, new Settings(), gs1, out error, out errorIndex);
        // SingleOrDefault gives null when the converter dropped the field, which the
        // failing-marker theory relies on.
        return shild.Fields.SingleOrDefault();
    }

    /// <summary>
    /// Supplies the serial, crypto key, tail and code 93 that &amp;серия_чз&amp;, &amp;код91&amp;,
    /// &amp;код92&amp;, &amp;код93&amp; and bare AIs such as "(21)" take.
    /// </summary>
    static GS1_Content Code() => new GS1_Content(123456) { s21_SN = "5abcDEF", s91_CriptoKey = "ffd0", s92_CriptoTail = "dGVzdA==", s93_CriptoCode = "Ab1c" };

    /// <summary>
    /// Worked cases: "&amp;plu&amp;:6" pads PLU 123 to 000123. "&amp;plu&amp;:5&amp;m10&amp;" gives
    /// 00123 plus its mod-10 digit 6 (3×3+2+3×1=14, 20−14=6). "&amp;plu&amp;:2" cannot hold 123, so
    /// a text field is blanked with no error index. In SSCC, the check digit 7 is appended. In GS1
    /// DataMatrix and QR, the brackets are removed and ";" becomes GS. GS1-128 keeps both as
    /// written.
    /// </summary>
    [Theory]
    [InlineData(FieldTypes.Text, "", "&наименование& / &поле1&", "Молоко 3,2% / Поле-1")]
    [InlineData(FieldTypes.Text, "", "PLU &plu&:6", "PLU 000123")]
    [InlineData(FieldTypes.Text, "", "№ &измер1&:4", "№ 3456")]
    [InlineData(FieldTypes.Text, "", "&plu&:5&m10&", "001236")]
    [InlineData(FieldTypes.Text, "", "PLU &plu&:2", "")]
    [InlineData(FieldTypes.Box, "", "&годен_ддммгг&<br>&ддммгг&", "150325<br>050325")]
    [InlineData(FieldTypes.BarCode, "EAN13", "22&plu&:5&вес&:5", "220012301250")]
    [InlineData(FieldTypes.BarCode, "EAN13", "rrppppwwwwww", "210123001250")]
    [InlineData(FieldTypes.BarCode, "EAN13", "gggggggggggg", "460123456789")]
    [InlineData(FieldTypes.BarCode, "EAN13+5", "&gtin&&годен&:5", "46012345678907425")]
    [InlineData(FieldTypes.BarCode, "ITF14", "1", "1460123456789")]
    [InlineData(FieldTypes.BarCode, "SSCC", "10614141123456789", "106141411234567897")]
    [InlineData(FieldTypes.BarCode, "GS1 DATAMATRIX", "(01)&gtin&:14(21)&серия_чз&;(93)&код93&", "0104601234567893" + "215abcDEF" + GS + "93Ab1c")]
    [InlineData(FieldTypes.BarCode, "GS1 DATAMATRIX", "(01)&gtin&:14(21)&серия_чз&;(91)&код91&;(92)&код92&", "0104601234567893" + "215abcDEF" + GS + "91ffd0" + GS + "92dGVzdA==")]
    [InlineData(FieldTypes.BarCode, "GS1 DATAMATRIX", "(01)(21);(93)", "0104601234567893" + "215abcDEF" + GS + "93Ab1c")]
    [InlineData(FieldTypes.BarCode, "GS1-128", "(01)&gtin&:14(3103)&вес&:6(11)&ггммдд&;(10)L7", "(01)04601234567893(3103)001250(11)250305;(10)L7")]
    [InlineData(FieldTypes.BarCode, "GS1 QRCODE", "(01)&gtin&:14(17)&годен&", "0104601234567893" + "17250315")]
    public void ConvertDataFromProd_FillsMarkersAndAIs(FieldTypes type, string format, string content, string expected)
    {
        var field = Convert(type, format, content, Code(), out _, out int errorIndex);

        // -1 means no field was reported as failing, even for the blanked text case.
        Assert.Equal(-1, errorIndex);
        Assert.Equal(expected, field!.Content);
    }

    /// <summary>A code read from a ЧЗ file (PrintCodesQSThread) goes into the DataMatrix as it is.</summary>
    [Fact]
    public void ConvertDataFromProd_PrintsACodeFromAFileAsItIs()
    {
        string code = "0104601234567893215abcDEF" + GS + "93Ab1c";

        // A GS1_Content built from a whole code string overrides the template's markers, so the
        // field carries the code unchanged.
        var field = Convert(FieldTypes.BarCode, "GS1 DATAMATRIX", "(01)&gtin&:14(21)&серия_чз&;(93)&код93&", new GS1_Content(code), out _, out _);

        Assert.Equal(code, field!.Content);
    }

    /// <summary>
    /// Text markers that fail blank only their own fields: a later DataMatrix given a code from a file
    /// and an EAN8 of fixed digits are still printed, and the label counts as converted.
    /// </summary>
    [Fact]
    public void ConvertDataFromProd_AFailedTextMarkerLeavesLaterBarcodesAlone()
    {
        var db = LabelTestData.Project("127.0.0.1", "TSC");
        ShildClass shild = db.shild[0].Copy(false);
        string code = "0104601234567893215abcDEF" + GS + "93Ab1c";
        List<FieldClass> fields = [new FieldClass(FieldTypes.Text, 1) { Content = "PLU &plu&:2" },
            new FieldClass(FieldTypes.BarCode, 1) { sFormat = "GS1 DATAMATRIX", Content = "(01)(21);(93)" },
            new FieldClass(FieldTypes.Text, 1) { Content = "PLU &plu&:2" },
            new FieldClass(FieldTypes.BarCode, 1) { sFormat = "EAN8", Content = "1234567" }];

        // Returns true with an empty error even though two text markers failed. Only failing
        // barcodes report an error.
        Assert.True(DataConvert.ConvertDataFromProd(ref shild, fields, db.productions[0], OrderClass.getTest(), 0, new Settings(), new GS1_Content(code), out string error));

        Assert.Equal(["", code, "", "1234567"], shild.Fields.Select(f => f.Content));
        Assert.Equal("", error);
    }

    /// <summary>An EAN13 takes the 12 digits before the check digit of a 13-digit GTIN too.</summary>
    [Fact]
    public void ConvertDataFromProd_PutsA13DigitGtinIntoAnEan13()
    {
        var db = LabelTestData.Project("127.0.0.1", "TSC");
        var prod = db.productions[0];
        // A 13-digit GTIN with its check digit. The EAN13 field keeps only the first 12 digits,
        // and the order's GTIN gets the same treatment.
        prod.GTIN = "4601234567893";
        var order = OrderClass.getTest();
        order.OrderGTIN = "4607654321095";
        ShildClass shild = db.shild[0].Copy(false);
        List<FieldClass> fields = [new FieldClass(FieldTypes.BarCode, 1) { sFormat = "EAN13", Content = "&gtin&" },
            new FieldClass(FieldTypes.BarCode, 1) { sFormat = "EAN13", Content = "&gtin_заказа&" }];

        Assert.True(DataConvert.ConvertDataFromProd(ref shild, fields, prod, order, 0, new Settings(), null!, out _));

        Assert.Equal(["460123456789", "460765432109"], shild.Fields.Select(f => f.Content));
    }

    /// <summary>
    /// Each failure drops the field and returns the message and the field's InnerIndex (7). A
    /// marker EAN13 must give exactly 12 digits and an EAN13+5 must give 17.
    /// </summary>
    [Theory]
    [InlineData("EAN13", "&gtin&:14", "Маркерный EAN13 должен формировать 12 цифр.")]
    [InlineData("EAN13", "&plu&:2", "Ошибка маркера \"&plu&:2\"")]
    [InlineData("EAN13+5", "&gtin&&plu&", "Маркерный EAN13+5 должен формировать 17 цифр.")]
    [InlineData("GS1 DATAMATRIX", "(01)&gtin&:12(21)&серия_чз&", "Ошибка маркера \"&gtin&:12\"")]
    [InlineData("CODE-128", "LOT&plu&:1", "Ошибка маркера \"&plu&:1\"")]
    public void ConvertDataFromProd_LeavesOutABarcodeWhoseMarkersFail(string format, string content, string message)
    {
        var field = Convert(FieldTypes.BarCode, format, content, Code(), out string error, out int errorIndex);

        Assert.Null(field);
        Assert.Equal(message, error);
        Assert.Equal(7, errorIndex);
    }

    /// <summary>
    /// The GS1 mod-10 check digit, as for EAN-13 5901234123457 and the 13-digit ITF14 body.
    /// </summary>
    [Theory]
    [InlineData("590123412345", 7)]
    [InlineData("1001234500001", 7)]
    public void TryGetModulo10_GivesTheGs1CheckDigit(string digits, int check)
    {
        Assert.True(BarCodes_EAN.TryGetModulo10(digits, out int result));
        Assert.Equal(check, result);
    }

    [Theory]
    [InlineData("")]
    [InlineData("12a4")]
    public void TryGetModulo10_RefusesWhatIsNotDigits(string digits)
    {
        Assert.False(BarCodes_EAN.TryGetModulo10(digits, out _));
    }

    /// <summary>
    /// ITF14_AddKC appends the check digit only to exactly 13 digits. Twelve digits or a letter
    /// give an empty result.
    /// </summary>
    [Theory]
    [InlineData("1001234500001", "10012345000017")]
    [InlineData("146012345678", "")]
    [InlineData("14601234567a9", "")]
    public void Itf14_AddsTheCheckDigitToThirteenDigits(string digits, string expected)
    {
        BarCodes_EAN.ITF14_AddKC(digits, out string result);

        Assert.Equal(expected, result);
    }
}
