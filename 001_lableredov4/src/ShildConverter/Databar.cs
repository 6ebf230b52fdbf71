/*
 * Renders the data as a DataBar Expanded Stacked symbol in CCA composite mode, scaling each module
 * to mult pixels, and can add a readable caption underneath. The encoder returns symbol rows.
 * Their summed heights and widest row size the bar bitmap, which is then copied into a larger
 * bitmap that also holds the text.
 */
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ShildConverter
{
    internal class Databar
    {
        public static bool GetDatabar(string sData, int mult, int _segments, SKPaint textPaint, out SKBitmap bResult, bool isSelected)
        {
            SKBitmap sKBitmap = null;
            SKCanvas canvas = null;
            try
            {
                // Turns parenthesised and ";("-separated identifiers into square brackets for the
                // encoder. For example, "(01)123;(10)AB" becomes "[01]123[10]AB".
                string text = sData.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                DatabarEncoder encoder = new DatabarEncoder(Symbology.DatabarExpandedStacked, text, string.Empty, CompositeMode.CCA, _segments * 2);
                Collection<SymbolData> list = encoder.EncodeData();
                float height = 0;
                int width = 0;
                int i;
                i = 0;
                // The height is the sum of all row heights, and i ends as the largest RowCount,
                // which is the bitmap width in modules before scaling.
                foreach (var symData in list)
                {
                    height += symData.RowHeight;
                    if (symData.RowCount > i) i = symData.RowCount;
                }
                SKPaint paint = new SKPaint()
                {
                    TextSize = 64.0f,
                    IsAntialias = true,
                    Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                    Style = SKPaintStyle.Fill,
                    StrokeWidth = 1,
                };
                // Despite its name, width holds the truncated total height and sets the bitmap's
                // pixel height.
                width = (int)height;
                sKBitmap = new SKBitmap(i * mult, width * mult, false);
                canvas = new SKCanvas(sKBitmap);
                canvas.Clear(SKColors.Transparent);
                int Startx, Starty;
                Startx = 0;
                Starty = 0;
                foreach (var sym in list)
                {
                    Startx = 0;
                    var rr = sym.GetRowData();
                    // Each module j spans mult pixel columns, so with mult 2, module 3 covers
                    // columns 6 and 7. Lines sit at x + 0.5 so a one-pixel stroke fills exactly
                    // one column. Only modules whose value is above zero are drawn.
                    for (int j = 0; j < sym.RowCount; j++)
                    {
                        for (int k = 0; k < mult; k++)
                        {
                            SKPoint p1 = new SKPoint(Startx + 0.5f, Starty);
                            SKPoint p2 = new SKPoint(Startx + 0.5f, Starty + (int)sym.RowHeight * mult);
                            if (rr[j] > 0) canvas.DrawLine(p1, p2, paint);
                            Startx++;
                        }
                    }
                    // Rows stack downward, and each one advances by its truncated height times
                    // mult.
                    Starty += (int)sym.RowHeight * mult;
                }
                var sText = sData.Replace(";(", "(");
                // Измерение ширины и высоты текста
                var textWidth = textPaint?.MeasureText(sText) ?? 0;
                var fontMetrics = textPaint?.FontMetrics ?? default;
                var textHeight = (int)((textPaint != null) ? fontMetrics.Bottom - fontMetrics.Top : 0);
                // Создание нового Bitmap с учетом размера текста
                var resultBitmap = new SKBitmap((int)Math.Max(sKBitmap.Width, textWidth), sKBitmap.Height + textHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
                // Рисуем текст под databar'ом
                canvas.Dispose();
                canvas = new SKCanvas(resultBitmap);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(sKBitmap, 0, 0); // Сначала рисуем databar
                // FontMetrics.Top is negative, so the baseline lands below the bar by the ascent,
                // which puts the caption's top at the bar's bottom edge.
                if (textPaint != null) canvas.DrawText(sText, new SKPoint(0, sKBitmap.Height - fontMetrics.Top), textPaint);
                bResult = resultBitmap;
                return true;
            }
            catch (Exception e)
            {
                // On failure the caller gets an empty bitmap and false rather than an exception.
                Common.Logging.LogCatch(e, "GetDatabar");
                bResult = new SKBitmap(0, 0, false);
                return false;
            }
            finally
            {
                // Only the intermediate bar bitmap and the canvas are released here; the result
                // bitmap goes back to the caller.
                canvas?.Dispose();
                sKBitmap?.Dispose();
            }
        }
    }
}
