/*
 * Holds one font's bytes and names, and turns those bytes into an SKTypeface and an Avalonia
 * FontFamily. Each loading path loads the bytes into an SKTypeface, registers it in the nested
 * CustomFontManager under an upper-case family name, creates a FontFamily with that name, and then
 * reads the typeface back from the manager. CreateFonts fills a list from the built-in font assets
 * and assigns Godex letters by position. LoadFonts rebuilds typefaces for a list that already
 * holds bytes. GetGodexIndex and FillGogexIndex map a font name to its Godex letter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media;
using SkiaSharp;
using lable_redo_v4;

namespace Common;

public class GFonts : ICloneable
{
    public long id;
    public string FileName = "";
    public string TscName = "";
    public string FontName = "";
    public string GodexName = "";
    public byte[]? fontData;
    public int isUser;
    public bool isDeleted;
    public bool isUpdate;
    public SKTypeface? skTypeface;
    public FontFamily? fontFamily;

    /// <summary>
    /// Both arrays have 11 entries, and CreateFonts pairs entry N here with FontGodex[N], so their
    /// order must match.
    /// </summary>
    static string[] FontFiles = new string[] { "avares://lable_redo_v4/Fonts/arial.ttf", "avares://lable_redo_v4/Fonts/ariali.ttf",
                                        "avares://lable_redo_v4/Fonts/arialbd.ttf", "avares://lable_redo_v4/Fonts/arialbi.ttf",
                                        "avares://lable_redo_v4/Fonts/arialn.ttf", "avares://lable_redo_v4/Fonts/arialni.ttf",
                                        "avares://lable_redo_v4/Fonts/arialnb.ttf", "avares://lable_redo_v4/Fonts/arialnbi.ttf",
                                        "avares://lable_redo_v4/Fonts/gost.ttf", "avares://lable_redo_v4/Fonts/gostb.ttf",
                                        "avares://lable_redo_v4/Fonts/arialkz.ttf" };

    static string[] FontGodex = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "K", "L" };

    public GFonts() { }

    /// <summary>
    /// Loads a font file from disk. FileName is upper-cased, TscName is set only when bytes were
    /// read, and FontName stays empty. The typeface is registered under the upper-case file name
    /// without its extension.
    /// </summary>
    public GFonts(string fontName)
    {
        FileName = Path.GetFileName(fontName).ToUpper();
        fontData = File.ReadAllBytes(fontName);
        if (fontData != null && fontData.Length > 0)
        {
            TscName = FileName;
        }

        using var skStream = new SKMemoryStream(fontData);
        var originalSkTypeface = SKTypeface.FromStream(skStream);

        var fontFileName = Path.GetFileNameWithoutExtension(FileName).ToUpper();
        fontFamily = CreateFontFamilyFromSKTypeface(originalSkTypeface, fontFileName);
        skTypeface = CustomFontManager.GetCustomTypeface(fontFileName);
    }

    /// <summary>
    /// Registration is a side effect: the typeface is stored under customFamilyName, replacing any
    /// earlier one with that name, and the FontFamily returned carries only the name.
    /// </summary>
    public static FontFamily CreateFontFamilyFromSKTypeface(SKTypeface skTypeface, string customFamilyName)
    {
        var fontFamily = new FontFamily(customFamilyName);
        CustomFontManager.RegisterCustomFont(customFamilyName, skTypeface);
        return fontFamily;
    }

    /// <summary>
    /// Stores the name and bytes only; no typeface exists until FillTypeFace or LoadFonts runs.
    /// </summary>
    public GFonts(string fontName, byte[] _data)
    {
        FileName = Path.GetFileName(fontName).ToUpper();
        fontData = _data;
        if (fontData != null && fontData.Length > 0)
        {
            TscName = FileName;
        }
    }

    /// <summary>
    /// Восстановление SKTypeface из FontBytes
    /// </summary>
    /// <param name="gf"></param>
    /// <returns></returns>
    public static SKTypeface? FillTypeFace(GFonts gf)
    {
        // Data shorter than 10 bytes counts as no font, and null is returned without touching the
        // object.
        if (gf == null || gf.fontData == null || gf.fontData.Length < 10)
        {
            return null;
        }

        using var skStream = new SKMemoryStream(gf.fontData);
        var originalSkTypeface = SKTypeface.FromStream(skStream);

        // The registry key is the upper-case file name without its extension; for example
        // "arialbd.ttf" gives "ARIALBD".
        var fontFileName = Path.GetFileNameWithoutExtension(gf.FileName).ToUpper();
        gf.fontFamily = CreateFontFamilyFromSKTypeface(originalSkTypeface, fontFileName);
        gf.skTypeface = CustomFontManager.GetCustomTypeface(fontFileName);

        return gf.skTypeface;
    }

    /// <summary>
    /// Clears the list first, so after a failure it holds only the fonts loaded before the error.
    /// Returns the number loaded, or -1 as soon as any asset fails.
    /// </summary>
    public static int CreateFonts(ref List<GFonts> _fontList)
    {
        _fontList.Clear();

        int t = 0;

        try
        {
            foreach (var item in FontFiles)
            {
                try
                {
                    string[] S = item.Split('/');
                    var FileName = S[S.Length - 1];

                    GFonts f = new();
                    // FileName stays lower case while the other names are upper case: for
                    // ".../arialbd.ttf" this gives "arialbd.ttf", FontName "ARIALBD", TscName
                    // "ARIALBD.TTF" and GodexName "C".
                    f.FileName = FileName.ToLower();
                    f.FontName = Path.GetFileNameWithoutExtension(FileName).ToUpper();
                    f.TscName = Path.GetFileName(FileName).ToUpper();
                    f.GodexName = FontGodex[t];

                    f.fontData = Common_Class.GetAvaloniaResourceBytesSync(item);

                    using var skStream = new SKMemoryStream(f.fontData);
                    var originalSkTypeface = SKTypeface.FromStream(skStream);
                    var fontFileName = Path.GetFileNameWithoutExtension(FileName).ToUpper();
                    f.fontFamily = CreateFontFamilyFromSKTypeface(originalSkTypeface, fontFileName);
                    f.skTypeface = CustomFontManager.GetCustomTypeface(fontFileName);
                    _fontList.Add(f);
                    t++;
                }
                catch
                { return -1; }
            }

        }
        catch { return -1; }
        return t;
    }

    /// <summary>
    /// Rebuilds typefaces only for entries with more than 10 bytes, keyed by FontName. Entries
    /// without data are skipped but still count in the list size returned, and -1 means one entry
    /// threw.
    /// </summary>
    public static int LoadFonts(ref List<GFonts> _fontList)
    {
        try
        {
            for (int i = 0; i < _fontList.Count; i++)
            {

                var item = _fontList[i];
                try
                {
                    if (item.fontData != null && item.fontData.Length > 10)
                    {
                        using var skStream = new SKMemoryStream(item.fontData);
                        var originalSkTypeface = SKTypeface.FromStream(skStream);

                        var fontName = item.FontName;
                        item.fontFamily = CreateFontFamilyFromSKTypeface(originalSkTypeface, fontName);
                        item.skTypeface = CustomFontManager.GetCustomTypeface(fontName);
                    }
                }
                catch
                { return -1; }
            }

        }
        catch { return -1; }
        return _fontList.Count;
    }

    /// <summary>
    /// Заполнение команл gogex для готовых шриаток
    /// </summary>
    /// <param name="fields"></param>
    /// <param name="_list"></param>
    public static bool FillGogexIndex(ref List<FieldClass> fields, List<GFonts> _list)
    {
        // Always returns true; each field takes its letter from GetGodexIndex.
        for (int i = 0; i < fields.Count; i++)
        {
            fields[i].GogexFont = GetGodexIndex(_list, fields[i].FontName);
        }
        return true;
    }

    /// <summary>
    /// Matches FontName case-insensitively. An unknown name or an empty GodexName gives 'A', while
    /// "ARIALN" from CreateFonts gives 'E'.
    /// </summary>
    public static char GetGodexIndex(List<GFonts> _list, string _name)
    {
        char rider = 'A';

        for (int i = 0; i < _list.Count; i++)
        {
            if (_list[i].FontName.ToUpper() == _name.ToUpper())
            {
                if (_list[i].GodexName.Length > 0)
                    return _list[i].GodexName[0];
                else return 'A';
            }
        }

        return rider;
    }

    /// <summary>
    /// Shallow copy: fontData, skTypeface and fontFamily are shared with the original object.
    /// </summary>
    public object Clone()
    {
        return this.MemberwiseClone();
    }

    public GFonts Copy()
    {
        return (GFonts)Clone();
    }

    /// <summary>
    /// Static map from family name to typeface, written and read back by every loading path in
    /// GFonts; a name that was never registered yields null.
    /// </summary>
    public static class CustomFontManager
    {
        private static readonly Dictionary<string, SKTypeface> _customFonts = new Dictionary<string, SKTypeface>();

        public static void RegisterCustomFont(string familyName, SKTypeface typeface)
        {
            _customFonts[familyName] = typeface;
        }

        public static SKTypeface? GetCustomTypeface(string familyName)
        {
            if (!_customFonts.TryGetValue(familyName, out SKTypeface? typeface))
            {
                return null;
            }
            return typeface;
        }
    }
}
