/*
 * Holds one mutable static colour, green by default, for highlighting selected items.
 */
using System.Text.Json.Serialization;
using lable_redo_v4;
using SkiaSharp;

namespace Common
{
    public class GConst
    {
        public static SKColor SelectedColor = SKColors.Green;
    }
}
