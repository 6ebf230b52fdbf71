using Common;
using SkiaSharp;
using ZXing;

namespace lable_redo_v4.Tests;

/// <summary>
/// A small project as the screens hold it (DataBaseClass): one 58×40 mm label with text, a GS1
/// DataMatrix, an EAN-13, a Code 128 and a frame, one product and fonts read from the program's
/// Fonts folder. Also reads barcodes back from gray pixels with ZXing.
/// </summary>
static class LabelTestData
{
    public const string Gtin = "04601234567893";

    static string? fontsDir;

    /// <summary>The program's Fonts folder, found upwards from the test output folder.</summary>
    public static string FontsDir => fontsDir ??= FindFontsDir();

    static string FindFontsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "001_lableredov4", "Fonts");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("001_lableredov4/Fonts");
    }

    /// <summary>A font as the project stores it (GFonts.CreateFonts names it the same way).</summary>
    public static GFonts Font(string file, string godexSlot)
    {
        var font = new GFonts(Path.Combine(FontsDir, file));
        font.FontName = Path.GetFileNameWithoutExtension(file).ToUpper();
        font.GodexName = godexSlot;
        return font;
    }

    public static DataBaseClass Project(string ip, string model)
    {
        var db = new DataBaseClass();
        db.gfonts.Add(Font("arial.ttf", "A"));
        db.gfonts.Add(Font("arialnb.ttf", "G"));
        db.printer.Add(new PrinterClass { id = 1, Name = "P1", IP = ip, Model = model, PPM = 8, Speed = 4, Density = 10 });
        db.productions.Add(new ProductionClass(1) { ID = 1, Name = "Молоко", NameForShild = "Молоко 3,2%", GTIN = Gtin, PLU = 123, StorLife = 10 });
        db.shild.Add(new ShildClass { id = 1, shildName = "L1", shildWidth = 58, shildHeight = 40, shildGap = 3, PrinterID = 1 });
        db.fields.Add(new FieldClass(FieldTypes.Text, 1) { id = 1, Xmm = 2, Ymm = 1, FontSize = 10, Content = "&наименование&" });
        db.fields.Add(new FieldClass(FieldTypes.BarCode, 1) { id = 2, Xmm = 38, Ymm = 2, FontSize = 4, sFormat = "GS1 DATAMATRIX", Content = "(01)(21);(93)" });
        db.fields.Add(new FieldClass(FieldTypes.BarCode, 1) { id = 3, Xmm = 4, Ymm = 8, Hmm = 10, FontSize = 2, sFormat = "EAN13", Content = "&gtin&" });
        db.fields.Add(new FieldClass(FieldTypes.BarCode, 1) { id = 4, Xmm = 4, Ymm = 26, Hmm = 8, FontSize = 2, Addin = 0, sFormat = "CODE-128", Content = "LOT-&plu&" });
        db.fields.Add(new FieldClass(FieldTypes.Graph, 1) { id = 5, Xmm = 40, Ymm = 26, Wmm = 14, Hmm = 10, FontSize = 2 });
        for (int i = 0; i < db.fields.Count; i++) db.fields[i].InnerIndex = i;
        GFonts.FillGogexIndex(ref db.fields, db.gfonts);
        return db;
    }

    /// <summary>
    /// One label's printer bytes, built by the calls K_PrintInLine's print threads make for it:
    /// the layout copy filled by ConvertDataFromProd, then FileConvertTSC / FileConvertGodex in
    /// text mode, or DrawFields at printer size + GetByteDataFromBitmap in graphic mode.
    /// </summary>
    public static byte[] PrintJob(DataBaseClass db, PrinterClass printer, PrintModes mode, GS1_Content gs1, Settings param)
    {
        bool isTsc = printer.Model.ToUpper().Contains("TSC");
        ShildClass tempShild = db.shild[0].Copy(true);
        ShildConverter.DataConvert.ConvertDataFromProd(ref tempShild, db.fields, db.productions[0], OrderClass.getTest(), 0, param, gs1, out _);
        byte[] toPrint;
        string settings;
        if (mode == PrintModes.Text)
        {
            if (isTsc)
            {
                Printers.FileConvertTSC.CreatePrinterSettings(tempShild, printer, false, out settings);
                Assert.True(Printers.FileConvertTSC.CreatePrinterDataToPrint(tempShild, printer, System.Text.Encoding.Default.GetBytes(settings), out toPrint, db.gfonts));
            }
            else
            {
                Printers.FileConvertGodex.CreatePrinterSettings(tempShild, printer, false, out settings);
                Assert.True(Printers.FileConvertGodex.CreatePrinterDataToPrint(tempShild, printer, System.Text.Encoding.Default.GetBytes(settings), out toPrint));
            }
            return toPrint;
        }
        int w = (tempShild.shildWidth * printer.PPM + 7) / 8 * 8, h = (tempShild.shildHeight * printer.PPM + 7) / 8 * 8;
        var bitmap = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        var canvas = new SKCanvas(bitmap);
        var positions = new List<lable_redo_v4.Views.FieldPositions>();
        ShildConverter.ShildConverter_Class.DrawFields(tempShild, canvas, null, new Avalonia.Size(tempShild.shildWidth * printer.PPM, tempShild.shildHeight * printer.PPM), db.gfonts, printer.PPM, ref positions, true);
        Assert.True(ShildConverter.DataConvert.GetByteDataFromBitmap(bitmap, 0, out var info) > 0);
        if (isTsc)
        {
            Printers.FileConvertTSC.CreatePrinterSettings(tempShild, printer, false, out settings);
            Assert.True(Printers.FileConvertTSC.CreatePrinterDataBmp(info, settings, out toPrint));
        }
        else
        {
            Printers.FileConvertGodex.CreatePrinterSettings(tempShild, printer, false, out settings);
            Assert.True(Printers.FileConvertGodex.CreatePrinterDataBmp(info, settings, out toPrint));
        }
        return toPrint;
    }

    /// <summary>Gray levels of a 1-bit printer bitmap (rows of WidthBytes, set bit = white unless inverted).</summary>
    public static byte[] GrayFromBits(byte[] data, int widthBytes, int height, bool setBitIsWhite)
    {
        var gray = new byte[widthBytes * 8 * height];
        for (int i = 0; i < gray.Length; i++)
        {
            bool bit = (data[i / 8] & (0x80 >> (i % 8))) != 0;
            gray[i] = bit == setBitIsWhite ? (byte)255 : (byte)0;
        }
        return gray;
    }

    /// <summary>
    /// A rendered bitmap seen as a scanner sees it: dark pixels black, light ones (the preview's
    /// light gray grid too) and transparent ones white.
    /// </summary>
    public static byte[] GrayFromBitmap(SKBitmap bmp)
    {
        var gray = new byte[bmp.Width * bmp.Height];
        var pixels = bmp.Pixels;
        for (int i = 0; i < gray.Length; i++)
        {
            var p = pixels[i];
            gray[i] = p.Alpha == 0 || p.Red + p.Green + p.Blue >= 3 * 128 ? (byte)255 : (byte)0;
        }
        return gray;
    }

    /// <summary>The w×h part of a gray image that starts at (x, y).</summary>
    public static byte[] Crop(byte[] gray, int width, int x, int y, int w, int h)
    {
        var part = new byte[w * h];
        for (int row = 0; row < h; row++) Array.Copy(gray, (y + row) * width + x, part, row * w, w);
        return part;
    }

    /// <summary>Reads one barcode of the given format from gray pixels, or null.</summary>
    public static Result? Decode(byte[] gray, int width, int height, BarcodeFormat format)
    {
        var reader = new BarcodeReaderGeneric();
        reader.Options.TryHarder = true;
        reader.Options.PossibleFormats = new List<BarcodeFormat> { format };
        return reader.Decode(new RGBLuminanceSource(gray, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
    }
}
