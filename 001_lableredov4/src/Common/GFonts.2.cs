/*
 * Describes a printer font, holding its bytes and its file-based and printer-specific names, and
 * turns the bytes into SkiaSharp typefaces and Avalonia FontFamily objects. The file constructor,
 * FillTypeFace, CreateFonts and LoadFonts each build a typeface from fontData and register it in
 * the static CustomFontManager under an upper-case family name via CreateFontFamilyFromSKTypeface.
 * They then read it back into skTypeface, so the registry is process-wide state shared by all
 * instances. CreateFonts fills the built-in list from embedded assets, and GetGodexIndex and
 * FillGogexIndex map font names to a one-letter GodexName.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using lable_redo_v4;
using System.IO;
using Avalonia.Media;

namespace Common
{
    public class GFonts:ICloneable
    {
        /// <summary>
        /// Embedded font assets; entry i pairs with entry i of FontGodex in CreateFonts, so both
        /// arrays must keep the same length and order.
        /// </summary>
        private static string[] FontFiles =
            {
                "avares://lable_redo_v4/Fonts/arial.ttf"
                ,"avares://lable_redo_v4/Fonts/ariali.ttf"
                ,"avares://lable_redo_v4/Fonts/arialbd.ttf"
                ,"avares://lable_redo_v4/Fonts/arialbi.ttf"

                ,"avares://lable_redo_v4/Fonts/arialn.ttf"
                ,"avares://lable_redo_v4/Fonts/arialni.ttf"
                ,"avares://lable_redo_v4/Fonts/arialnb.ttf"
                ,"avares://lable_redo_v4/Fonts/arialnbi.ttf"

                ,"avares://lable_redo_v4/Fonts/gost.ttf"
                ,"avares://lable_redo_v4/Fonts/gostb.ttf"
                ,"avares://lable_redo_v4/Fonts/arialkz.ttf"
            };
        /// <summary>
        /// Godex letters matched to FontFiles by position, e.g. arialbd.ttf at index 2 gets "C".
        /// </summary>
        private static string[] FontGodex =
       {
                "A"
                ,"B"
                ,"C"
                ,"D"
                ,"E"
                ,"F"
                ,"G"
                ,"H"
                ,"I"
                ,"K"

                ,"L"
            };

        /// <summary>
        /// Registry from family name to typeface; registering an existing name replaces its
        /// typeface, and an unknown name gives null.
        /// </summary>
        public static class CustomFontManager
        {
            private static readonly Dictionary<string, SKTypeface> _customFonts = new();

            public static void RegisterCustomFont(string familyName, SKTypeface typeface)
            {
                _customFonts[familyName] = typeface;
            }

            public static SKTypeface? GetCustomTypeface(string familyName)
            {
                return _customFonts.TryGetValue(familyName, out var typeface) ? typeface : null;
            }
        }
        /// <summary>
        /// The id returned by Common_Class.GetFontIdByName.
        /// </summary>
        public long id;
        /// <summary>
        /// Raw font file bytes; every typeface here is built from this array.
        /// </summary>
        public byte[] fontData;
        public String FileName = "";
        public String TscName = "";
        public String FontName = "";
        public String GodexName = "";
        public int isUser = 0;
        public bool isDeleted = false;
        public bool isUpdate = false;

        /// <summary>
        /// Read back from CustomFontManager right after registering, so it holds the typeface just
        /// built; a later font registered under the same family name replaces the registry entry
        /// but not this field.
        /// </summary>
        public SKTypeface skTypeface = null;
        public FontFamily fontFamily = null;
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares fontData, skTypeface and fontFamily with
        /// the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public GFonts()
        {

        }
        /// <summary>
        /// Reads the file at fontName; FileName becomes the upper-cased file name, and TscName is
        /// set only when the file is not empty. FontName stays empty here and the registry key
        /// comes from FileName, e.g. fonts/gost.ttf gives FileName GOST.TTF and key GOST.
        /// </summary>
        public GFonts(string fontName)
        {
            FileName = Path.GetFileName(fontName).ToUpper();
            fontData = File.ReadAllBytes(fontName);
            if ((fontData?.Length??0) != 0)
            {
                TscName = FileName;
            }

            // Создайте SKTypeface из данных шрифта
            using (var stream = new SKMemoryStream(fontData))
            {
                SKTypeface typeface = SKTypeface.FromStream(stream);
                string fnS2 = Path.GetFileNameWithoutExtension(FileName).ToUpper();
                fontFamily = CreateFontFamilyFromSKTypeface(typeface, fnS2);
                skTypeface = CustomFontManager.GetCustomTypeface(fnS2);
            }
        }

        /// <summary>
        /// The FontFamily is created from the name alone; the bytes are tied to that name only
        /// through the registry entry written next.
        /// </summary>
        public static FontFamily CreateFontFamilyFromSKTypeface(SKTypeface skTypeface, string customFamilyName)
        {           

            // Создайте FontFamily с пользовательским именем
            var fontFamily = new FontFamily(customFamilyName);
            // Зарегистрируйте пользовательский шрифт
            CustomFontManager.RegisterCustomFont(customFamilyName, skTypeface);
            return fontFamily;
        }

        /// <summary>
        /// Keeps the given bytes without building a typeface; FillTypeFace or LoadFonts must run
        /// afterwards to set skTypeface and fontFamily.
        /// </summary>
        public GFonts(string fontName, byte[] _data)
        {
            FileName = Path.GetFileName(fontName).ToUpper();
            fontData = _data;
            if ((fontData?.Length ?? 0) != 0)
            {
                TscName = FileName;
            }
        }

        /// <summary>
        /// Returns null and leaves gf unchanged when gf is null or holds fewer than 10 bytes;
        /// otherwise registers under the upper-cased FileName without extension and returns the new
        /// typeface.
        /// </summary>
        public static  SKTypeface FillTypeFace(GFonts gf)
        {
            if (gf == null) return null;
           
            if (gf.fontData == null) return null;
         
            if ((gf.fontData?.Length ?? 0) < 10) return null;
           
            // Создайте SKTypeface из данных шрифта
            using (var stream = new SKMemoryStream(gf.fontData))
            {
                SKTypeface typeface = SKTypeface.FromStream(stream);
                string fnS2 = Path.GetFileNameWithoutExtension(gf.FileName).ToUpper();
                gf.fontFamily = CreateFontFamilyFromSKTypeface(typeface, fnS2);
                gf.skTypeface = CustomFontManager.GetCustomTypeface(fnS2);
            }
          
            return gf.skTypeface;
        }

        /// <summary>
        /// Clears the list, then loads each embedded asset in FontFiles order. It returns the
        /// number of fonts added, or -1 at the first failure, with the fonts loaded before it left
        /// in the list.
        /// </summary>
        public static int CreateFonts(ref List<GFonts> _fontList)
        {
            _fontList.Clear();
            int ret = 0;
            try
            {
                for (int i = 0; i < FontFiles.Length; i++)
                {
                    var fn = FontFiles[i];
                    try
                    {
                        string[] nn = fn.Split('/');
                        string nnn = nn[nn.Length - 1];

                        GFonts f = new GFonts();
                        f.FileName = nnn.ToLower();
                        f.FontName = Path.GetFileNameWithoutExtension(nnn).ToUpper();
                        f.TscName = Path.GetFileName(nnn).ToUpper();
                        f.GodexName = FontGodex[i];
                        f.fontData = Common_Class.GetAvaloniaResourceBytesSync(fn);
                        // Создайте SKTypeface из данных шрифта
                        using (var stream = new SKMemoryStream(f.fontData))
                        {
                            SKTypeface typeface = SKTypeface.FromStream(stream);
                            // This key equals FontName, the key LoadFonts uses when rebuilding the
                            // same list.
                            string fnS2 = Path.GetFileNameWithoutExtension(nnn).ToUpper();
                            f.fontFamily = CreateFontFamilyFromSKTypeface(typeface, fnS2);
                            
                            f.skTypeface = CustomFontManager.GetCustomTypeface(fnS2);
                        }

                        _fontList.Add(f);
                        
                        ret++;
                    }
                    catch
                    {
                        return -1;
                    }
                }
            }
            catch
            {
                return -1;
            }
            return ret;
        }
        /// <summary>
        /// Rebuilds typefaces for an existing list, keyed by FontName. Entries with 10 or fewer
        /// bytes are skipped but still counted, because the return value is the list size; any
        /// exception stops the loop and returns -1.
        /// </summary>
        public static int LoadFonts(ref List<GFonts> _fontList)
        {
            
            try
            {
                for (int i = 0; i < _fontList.Count; i++)
                {

                    var f = _fontList[i];
                    try
                    {
                        // Создайте SKTypeface из данных шрифта
                        if ((f.fontData?.Length ?? 0) > 10)
                        {
                            using (var stream = new SKMemoryStream(f.fontData))
                            {
                                SKTypeface typeface = SKTypeface.FromStream(stream);
                                string fnS2 = f.FontName;
                                f.fontFamily = CreateFontFamilyFromSKTypeface(typeface, fnS2);
                                f.skTypeface = CustomFontManager.GetCustomTypeface(fnS2);
                            }

                        }
                    }
                    catch
                    {
                        return -1;
                    }
                }
            }
            catch
            {
                return -1;
            }
            return _fontList.Count;
        }

        /// <summary>
        /// Typed wrapper over the shallow Clone.
        /// </summary>
        public GFonts Copy()
        {
            return (GFonts)Clone();
        }

        /// <summary>
        /// Sets each field's GogexFont from its FontName through GetGodexIndex; the result is
        /// always true.
        /// </summary>
        public static bool FillGogexIndex(ref List<lable_redo_v4.FieldClass> fields, List<GFonts> _list)
        {
            for (int j = 0; j < fields.Count; j++)
            {
                fields[j].GogexFont = GetGodexIndex(_list, fields[j].FontName);
            }
            return true;
        }
        /// <summary>
        /// Finds the first font whose name matches case-insensitively and returns the first letter
        /// of its GodexName. It falls back to 'A' when no font matches or GodexName is empty.
        /// Example: with the CreateFonts list, "ArialBD" gives 'C'.
        /// </summary>
        public static char GetGodexIndex(List<GFonts> _list, string _name)
        {
            char ret = 'A';
            for (int j = 0; j < _list.Count; j++)
            {
                if (_list[j].FontName.ToUpper() == _name.ToUpper())
                {
                    if (_list[j].GodexName.Length <= 0)
                    {
                        return 'A';
                    }
                    else return _list[j].GodexName[0];
                }
            }
            return ret;
        }
    }
}
