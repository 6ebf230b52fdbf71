/*
 * Renders a label and its fields onto SkiaSharp canvases, either scaled into a preview area or at
 * printer resolution, and records a hit box for each drawn field. GetShildFromBase pulls a label
 * and its fields out of the base, and DrawFields then sends each field to a type-specific Draw
 * method. That method computes a scale from the canvas size, draws under a temporary rotation and
 * appends a FieldPositions entry to the shared list. DrawFields must run first, because it fills
 * the point sizes that the other methods read. WrapText inserts the <br> breaks that DrawBoxField
 * later splits on. GetByteArrayFromBitmap and RotateBitmap prepare bitmaps for drawing and
 * printing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ShildConverter
{
    public class ShildConverter_Class
    {
        /// <summary>
        /// Offset of the label origin inside the preview canvas; it is only added when not drawing
        /// at real size. The grid ticks and ruler lines are drawn in the band between 0 and this
        /// offset.
        /// </summary>
        private const int StartX_G = 30;
        private const int StartY_G = 30;

        /// <summary>
        /// Получение шилда по его ID
        /// </summary>
        /// <param name="mShild">Весь список шилдов</param>
        /// <param name="shildId">ID шилда</param>
        /// <returns></returns>
        public static lable_redo_v4.ShildClass GetShildFromBase(DataBaseClass mShild, int shildId)
        {
            // Сначала получаем шилд
            lable_redo_v4.ShildClass dataShild = null;
            // Linear search over the base; the first label whose id matches wins, and later
            // duplicates are ignored.
            if (mShild != null)
                if (mShild.shild != null)
                    foreach (lable_redo_v4.ShildClass sh in mShild.shild)
                        if (sh.id == shildId)
                        {
                            // The result gets a fresh Fields list holding a Copy of each base
                            // field whose ShildID matches, so adding to or removing from it leaves
                            // the base list as it was.
                            dataShild = sh.Copy(false);
                            dataShild.Fields = new List<lable_redo_v4.FieldClass>();
                            if (mShild.fields != null)
                                foreach (lable_redo_v4.FieldClass fl in mShild.fields)
                                    if (fl.ShildID == shildId)
                                        dataShild.Fields.Add(fl.Copy());

                            // An id that is not found, or a null base or label list, yields a new
                            // default ShildClass rather than null, so callers never get null back.
                            return dataShild;
                        }
            // Если шилда нет то возвращаем пустой класс
            return new lable_redo_v4.ShildClass();
        }

        /// <summary>
        /// Основная функция отрисовки шилда. На вход приходят поля шилда и отдельного интерфейса.
        /// </summary>
        /// <param name="mDataShild">Шилд, который отрисовывается</param>
        /// <param name="skCanvas">Отрисовка на обычном интерфейсе</param>
        /// <param name="skCanvasSelectad">Отрисовка выделенных полей</param>
        /// <param name="ShildSizePt">Размер интерфейса для отрисовки</param>
        /// <param name="gfonts">Шрифты для полей</param>
        /// <param name="SelectedPrinterPPM">Принтер, выбранный для отрисовки</param>
        /// <param name="fieldsPositions">Позиция полей</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawFields(ShildClass mDataShild, SKCanvas skCanvas, SKCanvas skCanvasSelectad, Avalonia.Size ShildSizePt, List<GFonts> gfonts,
            int SelectedPrinterPPM, ref List<FieldPositions> fieldsPositions, bool isRealSize)
        {
            //Сначала рассчитываем размер шилда в точках при отрисовке
            mDataShild.shildHeightPt = mDataShild.shildHeight * SelectedPrinterPPM;
            // Point sizes are physical size times printer dots per unit (for example 100 × 8 =
            // 800). They must be set before any Draw method runs, because those methods read
            // shildWidthPt and shildHeightPt when scaling for the preview.
            mDataShild.shildWidthPt = mDataShild.shildWidth * SelectedPrinterPPM;
            // Becomes true only when a field is selected and a separate selection canvas was
            // passed in.
            bool isThereSelected = false;

            //Получаем каждое поле по порядку и отрисовываем в зависимости от типа
            fieldsPositions.Clear();
            // Positions are appended in the order of Fields. A field whose draw method returns
            // early (no font, no image, unknown barcode format) adds no entry, so list indexes
            // need not match field indexes; use InnerIndex instead.
            foreach (FieldClass fl in mDataShild.Fields)
            {
                // With no selection canvas, selected fields are drawn on the main canvas and do
                // not count toward the result.
                if (fl.isSelected)
                    if (skCanvasSelectad != null)
                        isThereSelected = true;

                // Each case routes a selected field to the selection canvas when one exists, so
                // selected fields can be layered separately from the rest.
                switch (fl.fType)
                {
                    //Статичная картинка
                    case FieldTypes.Graph:
                        // Graph fields are outlines whose stroke width comes from FontSize.
                        DrawGraphShild(fl.isSelected && skCanvasSelectad != null ? skCanvasSelectad : skCanvas, ShildSizePt, mDataShild, fl, ref fieldsPositions, isRealSize);
                        break;

                    //Все обычные поля, как текст, дата и Data матрица
                    case FieldTypes.Text:
                    case FieldTypes.Data:
                        DrawTextField(fl.isSelected && skCanvasSelectad != null ? skCanvasSelectad : skCanvas, ShildSizePt, mDataShild, fl, gfonts, ref fieldsPositions, isRealSize);
                        break;

                    //Все обычные рамки
                    case FieldTypes.Box:
                        DrawBoxField(fl.isSelected && skCanvasSelectad != null ? skCanvasSelectad : skCanvas, ShildSizePt, mDataShild, fl, gfonts, ref fieldsPositions, isRealSize);
                        break;

                    //Рисунки
                    case FieldTypes.Image:
                        DrawImageField(fl.isSelected && skCanvasSelectad != null ? skCanvasSelectad : skCanvas, ShildSizePt, mDataShild, fl, SelectedPrinterPPM, ref fieldsPositions, isRealSize);
                        break;

                    //Все типы штриХкодов
                    case FieldTypes.BarCode:
                        DrawBarCodeField(fl.isSelected && skCanvasSelectad != null ? skCanvasSelectad : skCanvas, ShildSizePt, mDataShild, fl, SelectedPrinterPPM, gfonts, ref fieldsPositions, isRealSize);
                        break;

                    // Unknown field types are skipped silently and record no position.
                    default:
                        continue;
                }
            }
            // Tells the caller whether the selection canvas received anything.
            return isThereSelected;
        }

        /// <summary>
        /// Отрисовка сетки для помощи
        /// </summary>
        /// <param name="context">На скалированном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса</param>
        /// <param name="mShild">Шилд</param>
        public static bool DrawGrid(SKCanvas context, Avalonia.Size CanvasSize, ShildClass mShild)
        {
            //Временная точка
            int y;

            //Максимально возможное увеличение для поля
            var cfc = Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);

            double cfcForPrinterResolution = Math.Min((CanvasSize.Width -  50) / mShild.shildWidthPt, (CanvasSize.Height - 50) / mShild.shildHeightPt);

            //Размер точки в мм
            var coefMm = cfc * 25.4 / 96;

            //Размер щилда в точках интерфейса
            var X = (int)(cfc * mShild.shildWidth);
            // Label size in canvas units, truncated to int, used to size the ruler lines and the
            // outline.
            var Y = (int)(cfc * mShild.shildHeight);

            //Цвета и краски для отрисовки на экране
            var paintTools = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = SKColors.LightGray,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };

            // Navy thin stroke for the ruler ticks along the top and left edges.
            var paintMarks = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };

            // Thicker stroke used only for the label outline.
            var paintMarksShild = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 3
            };
            //Рисуем поля
            //Около линий одним цветом, а большие маркеры по линии - другим. Также у линий на 10 и 50 мм увеличиваем размер линий
            for (var x = 0; x < mShild.shildWidth + 1; x++)
            {
                // One vertical line per unit of shildWidth, including both edges, running from the
                // canvas top down to the label's bottom edge.
                var p1 = new SKPoint((int)(cfc * x + StartX_G), 0);
                var p2 = new SKPoint((int)(cfc * x + StartX_G), StartY_G + Y);
                context.DrawLine(p1, p2, paintTools);

                // Tick length depends on the index: every 10th line reaches y=10, every 5th
                // reaches 5, the rest 3. For example, x=15 gives 5 and x=20 gives 10.
                SKPoint p3 = (x % 10 == 0) ? new SKPoint(p2.X, 10) : (x % 5) == 0 ? new SKPoint(p2.X, 5) : new SKPoint(p2.X, 3);
                context.DrawLine(p1, p3, paintMarks);
            }

            for (var x = 0; x < mShild.shildHeight + 1; x++)
            {
                // Horizontal lines follow the same pattern. Both offsets are 30, so the label's
                // top edge sits at y=30.
                y = StartX_G + (int)((x) * cfc);
                var p1 = new SKPoint(0, y);
                var p2 = new SKPoint(StartY_G + X, y);
                context.DrawLine(p1, p2, paintTools);

                // Left-edge ticks use the same 10/5/3 rule as the top ruler.
                SKPoint p3 = (x % 10 == 0) ? new SKPoint(10, p2.Y) : (x % 5) == 0 ? new SKPoint(5, p2.Y) : new SKPoint(3, p2.Y);
                context.DrawLine(p1, p3, paintMarks);
            }
            //Ну и в конце концов вырисываем сам шилд.
            context.DrawRoundRect(new SKRect(StartX_G, StartY_G, X + StartX_G, Y + StartY_G), 10, 10, paintMarksShild);

            // Always returns true; nothing in the grid drawing reports failure.
            return true;
        }

        /// <summary>
        /// Получение коэффициента максимально возможного увеличения для шилда
        /// </summary>
        /// <param name="CanvasSize">Размер интерфейса</param>
        /// <param name="mShild">Шилд</param>
        /// <returns></returns>
        public static double GetCfc(Avalonia.Size CanvasSize, lable_redo_v4.ShildClass mShild)
        {
            //Максимально возможное увеличение для поля
            return Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);
        }

        /// <summary>
        /// Поле для статичной картинки
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="fl">Поле, для которого отрисовывается шилд</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawGraphShild(SKCanvas context, Avalonia.Size CanvasSize, lable_redo_v4.ShildClass mShild, lable_redo_v4.FieldClass fl,
            ref List<FieldPositions> fPositions, bool isRealSize)
        {
            // Preview scale is the smaller of the two fits after holding back 50 units per side.
            // For example, canvas 850×650 and label 100×40 give min(800/100, 600/40) = min(8, 15)
            // = 8. At real size the scale is width-only, so the canvas is expected to match the
            // label's aspect ratio.
            var cfc = 0d;
            if (!isRealSize)
                cfc = Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);
            else
                cfc = (CanvasSize.Width) / mShild.shildWidth;

            // At real size the stroke is left at FontSize points; in the preview it is shrunk by
            // the same fit applied to the point sizes.
            double cfcForPrinterResolution = 1;
            if (!isRealSize)
                cfcForPrinterResolution = Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt, (CanvasSize.Height - 50) / mShild.shildHeightPt);

            var coefMm = cfc * 25.4 / 96;

            var X = mShild.shildWidth;
            var Y = mShild.shildHeight;

            //Вычисляем точки начала рисунка по х и у
            var x = isRealSize ? cfc * fl.Xmm : cfc * fl.Xmm + StartX_G;
            var y = isRealSize ? cfc * fl.Ymm : cfc * fl.Ymm + StartY_G;

            //Вычисляем rect для рисунка
            var sRect = new SKRect((float)x, (float)y,
                                (float)(x + cfc * fl.Wmm),
                                (float)(y + cfc * fl.Hmm));

            //Коэффициент линии
            var fSize = cfcForPrinterResolution * fl.FontSize;
            // Stroke width is FontSize times the preview factor and never below 1. For example,
            // label 800×320 points in an 850×650 canvas gives min(800/800, 600/320) = 1, so
            // FontSize 3 gives a 3-unit stroke.
            if (fSize < 1)
                fSize = 1;

            //Получение страндартных параметров прорисовки
            var paintMarks = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = fl.isSelected ? GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)fSize
            };

            //Рисование рамки
            context.Save();
            // Rotation pivots on the rectangle's top-left corner; Save and Restore keep it from
            // leaking into the fields drawn after this one.
            context.RotateDegrees((float)fl.Angle, sRect.Left, sRect.Top);
            context.DrawRect(sRect, paintMarks);
            context.Restore();

            FieldPositions fPoints;
            // The hit box is the axis-aligned extent of the rotated rectangle. Because the y axis
            // points down, a positive rotation swings the shape clockwise around the pivot.
            switch (fl.Angle)
            {
                case 90:
                    // At 90 degrees the shape swings to the left of the pivot and below it: x runs
                    // from Left−Height to Left, and width and height swap.
                    fPoints = new FieldPositions(fl.InnerIndex, new(sRect.Left - sRect.Height, sRect.Top, sRect.Height, sRect.Width));
                    break;
                // At 270 degrees the shape lies to the right of the pivot and above it: y runs
                // from Top−Width to Top.
                case 270:
                    fPoints = new FieldPositions(fl.InnerIndex, new(sRect.Left, sRect.Top - sRect.Width, sRect.Height, sRect.Width));
                    break;
                case 180:
                    fPoints = new FieldPositions(fl.InnerIndex, new(sRect.Left - sRect.Width, sRect.Top - sRect.Height, sRect.Width, sRect.Height));
                    break;
                // 0 degrees and any angle other than 90, 180 or 270 record the unrotated
                // rectangle, even though the drawing itself is rotated.
                default:
                    fPoints = new FieldPositions(fl.InnerIndex, new(sRect.Left, sRect.Top, sRect.Width, sRect.Height));
                    break;
            }

            fPositions.Add(fPoints);

            return true;
        }

        /// <summary>
        /// Поле для текстовой информации
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="fl">Поле, для которого отрисовывается шилд</param>
        /// <param name="gfonts">Шрифты для полей</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawTextField(SKCanvas context, Avalonia.Size CanvasSize, lable_redo_v4.ShildClass mShild, lable_redo_v4.FieldClass fl,
            List<GFonts> gfonts, ref List<FieldPositions> fPositions, bool isRealSize)
        {
            // Расчет масштаба
            var cfc = isRealSize
                ? CanvasSize.Width / mShild.shildWidth
                : Math.Min((CanvasSize.Width - 50) / mShild.shildWidth, (CanvasSize.Height - 50) / mShild.shildHeight);

            if (!isRealSize)
                Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt, (CanvasSize.Height - 50) / mShild.shildHeightPt);

            // Масштабирующий коэффициент для размера шрифта
            var scaleFactor = cfc * 34.57 / 96;

            // Рассчитываем координаты текста
            var x = isRealSize ? cfc * fl.Xmm : cfc * fl.Xmm + StartX_G;
            var y = isRealSize ? cfc * fl.Ymm : cfc * fl.Ymm + StartY_G;
            // Font lookup compares the file name without extension, case-insensitively. If several
            // fonts match, the last one wins.
            GFonts curFont = null;
            if (gfonts != null)
                foreach (GFonts font in gfonts)
                    if (Path.GetFileNameWithoutExtension(font.FontName).ToUpper() == fl.FontName.ToUpper())
                        curFont = font;

            // Without a matching font nothing is drawn and no position is recorded, and the caller
            // sees false.
            if (curFont == null)
                return false;

            // Настраиваем параметры рисования текста
            var paintMarks = new SKPaint
            {
                Color = fl.isSelected ? GConst.SelectedColor : SKColors.Navy,
                TextSize = (float)scaleFactor * fl.FontSize, // Масштаб текста
                Typeface = curFont.skTypeface,
                IsAntialias = true
            };

            // Рассчитываем ширину текста
            var textWidthPixels = paintMarks.MeasureText(fl.Content);

            // Получаем метрики шрифта
            var fontMetrics = paintMarks.FontMetrics;

            // Any sFormat containing CENTER, in any case, switches to horizontal centring about x.
            var isCenter = fl.sFormat.ToUpper().Contains("CENTER");

            // Точка начала текста
            var p = new SKPoint((float)x, (float)(y - fontMetrics.Top));
            // FontMetrics.Top is negative (above the baseline), so y − Top puts the glyph tops at
            // y. For example, Top = −12 moves the baseline to y+12. Centring then shifts left by
            // half the measured width, so x becomes the text's midpoint.
            if (isCenter)
                p = new SKPoint((float)(x - textWidthPixels / 2), (float)(y - fontMetrics.Top));

            context.Save();
            // The pivot is the text's top-left corner, or its top-centre when centred; p.Y + Top
            // recovers the original y.
            context.RotateDegrees(fl.Angle, isCenter ? p.X + textWidthPixels / 2 : p.X, p.Y + fontMetrics.Top);
            context.DrawText(fl.Content, p, paintMarks);
            context.Restore();

            // Height runs from the top of the tallest glyph to the bottom of the deepest
            // descender, not just one line's ascent.
            var textHeight = fontMetrics.Bottom - fontMetrics.Top;

            FieldPositions fPoints;
            // The recorded box swaps width and height for 90 and 270 degrees and is offset by the
            // text's width or height, depending on which side of the pivot the rotated text falls.
            if (isCenter)
            {
                switch (fl.Angle)
                {
                    case 90:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X + textWidthPixels / 2 - textHeight, p.Y + fontMetrics.Bottom - textWidthPixels / 2 - textHeight, textHeight, textWidthPixels));
                        break;
                    case 270:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X - textHeight + textWidthPixels / 2 + textHeight, p.Y + fontMetrics.Bottom - textWidthPixels / 2 - textHeight, textHeight, textWidthPixels));
                        break;
                    case 180:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X, p.Y + fontMetrics.Top - textHeight, textWidthPixels, textHeight));
                        break;
                    default:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X, p.Y + fontMetrics.Top, textWidthPixels, textHeight));
                        break;
                }
            }
            else
            {
                switch (fl.Angle)
                {
                    case 90:
                        // For left-aligned text at 90 degrees, the box is shifted left by the text
                        // height (Bottom − Top) from the pivot.
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X - fontMetrics.Bottom + fontMetrics.Top, p.Y + fontMetrics.Top, textHeight, textWidthPixels));
                        break;
                    case 270:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X, p.Y + fontMetrics.Top - textWidthPixels, textHeight, textWidthPixels));
                        break;
                    case 180:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X - textWidthPixels, p.Y + fontMetrics.Top * 2 - fontMetrics.Bottom, textWidthPixels, textHeight));
                        break;
                    default:
                        fPoints = new FieldPositions(fl.InnerIndex, new(p.X, p.Y + fontMetrics.Top, textWidthPixels, textHeight));
                        break;
                }
            }

            fPositions.Add(fPoints);

            return true;
        }

        /// <summary>
        /// Поле для рамок
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="fl">Поле, для которого отрисовывается шилд</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawBoxField(SKCanvas context, Avalonia.Size CanvasSize, lable_redo_v4.ShildClass mShild, lable_redo_v4.FieldClass fl, List<GFonts> gfonts,
            ref List<FieldPositions> fPositions, bool isRealSize)
        {
            // Same scale rule as the other fields: a fit with a 50-unit margin for the preview,
            // width-only at real size.
            var cfc = 0d;
            if (!isRealSize)
                cfc = Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);
            else
                cfc = CanvasSize.Width / mShild.shildWidth;

            if (!isRealSize)
                Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt,
                (CanvasSize.Height - 50) / mShild.shildHeightPt);

            var X = mShild.shildWidth;
            var Y = mShild.shildHeight;

            var x = isRealSize ? cfc * fl.Xmm : cfc * fl.Xmm + StartX_G;
            var y = isRealSize ? cfc * fl.Ymm : cfc * fl.Ymm + StartY_G;

            // Box text also needs a font from gfonts; without one it returns false before drawing.
            GFonts curFont = null;
            if (gfonts != null)
                foreach (GFonts font in gfonts)
                    if (Path.GetFileNameWithoutExtension(font.FontName).ToUpper() == fl.FontName.ToUpper())
                        curFont = font;

            if (curFont == null)
                return false;

            // Text size is FontSize times cfc × 34.57 / 96. For example, cfc 8 gives about 2.88
            // per FontSize unit, so FontSize 10 draws at roughly 28.8.
            var fSize = cfc * 34.57 / 96;

            var paintMarks = new SKPaint
            {
                Color = fl.isSelected ? GConst.SelectedColor : SKColors.Navy,
                TextSize = (float)fSize * fl.FontSize,
                Typeface = curFont.skTypeface,
                IsAntialias = true
            };

            var mets = paintMarks.FontMetrics;

            // Plain newlines become spaces and only <br> starts a new line, the form WrapText
            // produces. Any \r already in the content also splits a line.
            var texts = fl.Content.Replace('\n', ' ').Replace("<br>", "\r").Split('\r');

            context.Save();
            // All lines rotate together about (x, y), so a multi-line block turns as one piece.
            context.RotateDegrees((float)fl.Angle, (float)x, (float)y);
            for (var i = 0; i < texts.Length; i++)
            {
                var dPoint = new SKPoint((float)x, (float)(0.35 * fl.FontSize * i * cfc + y - mets.Top));
                // In centred mode each line is centred on x on its own, so lines of different
                // widths stay symmetric.
                if (fl.sFormat.ToUpper().Contains("CENTER"))
                {
                    var textWidth = paintMarks.MeasureText(texts[i]);
                    context.DrawText(texts[i], new SKPoint((dPoint.X - textWidth / 2), dPoint.Y), paintMarks);
                }
                else
                    context.DrawText(texts[i], dPoint, paintMarks);
            }
            context.Restore();

            var textWidthPixels = 0d;
            var textHeightPixels = 0d;

            // Измеряем каждую строку текста
            var fontMetrics = paintMarks.FontMetrics;
            // For the hit box each line is counted as Descent − Ascent tall, which can differ from
            // the 0.35-based step used when drawing.
            var lineHeight = fontMetrics.Descent - fontMetrics.Ascent; // Высота строки 

            // Box width is the widest line; box height is the line count times lineHeight.
            foreach (var text in texts)
            {
                var textWidth = paintMarks.MeasureText(text); // Ширина текущей строки
                if (textWidth > textWidthPixels)
                    textWidthPixels = textWidth;

                textHeightPixels += lineHeight;
            }

            SKRect shapeRect;
            // In centred mode the measured rectangle is centred on (x, y) both ways; otherwise (x,
            // y) is its top-left corner.
            if (fl.sFormat.ToUpper().Contains("CENTER"))
                shapeRect = new SKRect((float)(x - textWidthPixels / 2), (float)(y - textHeightPixels / 2), (float)(x + textWidthPixels / 2), (float)(y + textHeightPixels / 2));
            else
                shapeRect = new SKRect((float)x, (float)y, (float)(x + textWidthPixels), (float)(y + textHeightPixels));

            FieldPositions fPoints;
            // Same rotation handling as the other fields. The centred cases add half-width and
            // half-height offsets because the pivot (x, y) sits mid-block rather than at a corner.
            switch (fl.Angle)
            {
                case 90:
                    if (fl.sFormat.ToUpper().Contains("CENTER"))
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left - shapeRect.Height + shapeRect.Width / 2, shapeRect.Top - shapeRect.Width / 2 + shapeRect.Height / 2, shapeRect.Height, shapeRect.Width));
                    else
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left - shapeRect.Height, shapeRect.Top, shapeRect.Height, shapeRect.Width));
                    break;
                case 270:
                    if (fl.sFormat.ToUpper().Contains("CENTER"))
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left + shapeRect.Height / 2, shapeRect.Top - shapeRect.Width / 2 + shapeRect.Height / 2, shapeRect.Height, shapeRect.Width));
                    else
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left, shapeRect.Top - shapeRect.Width, shapeRect.Height, shapeRect.Width));
                    break;
                case 180:
                    if (fl.sFormat.ToUpper().Contains("CENTER"))
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left, (shapeRect.Top - shapeRect.Height / 2), shapeRect.Width, shapeRect.Height));
                    else
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left - shapeRect.Width, (shapeRect.Top - shapeRect.Height), shapeRect.Width, shapeRect.Height));
                    break;
                default:
                    if (fl.sFormat.ToUpper().Contains("CENTER"))
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left, (shapeRect.Top + shapeRect.Height / 2), shapeRect.Width, shapeRect.Height));
                    else
                        fPoints = new FieldPositions(fl.InnerIndex, new(shapeRect.Left, shapeRect.Top, shapeRect.Width, shapeRect.Height));
                    break;
            }

            fPositions.Add(fPoints);

            return true;
        }

        /// <summary>
        /// Получение битмапа для передачи на примтер (bitmap шилда передается только в таком виде)
        /// </summary>
        /// <param name="imageData">Картинка</param>
        /// <param name="Xpt">Размер в точках</param>
        /// <param name="Ypt">Размер в точках</param>
        /// <param name="Angle">Поворот картинки перед отрисовкой</param>
        public static ShildBmpInfo GetByteArrayFromBitmap(byte[] imageData, int Xpt, int Ypt, int Angle, bool isInverse)
        {
            // Null input gives null. Otherwise the bytes are decoded into a bitmap with
            // SKBitmap.Decode.
            if (imageData == null) return null;
            SKBitmap original = SKBitmap.Decode(imageData);

            SKBitmap resource;
            // When both target sizes are 0 the decoded bitmap is used at its own size; otherwise
            // it is resampled to exactly Xpt × Ypt with high-quality filtering.
            if (Xpt == 0 && Ypt == 0)
                resource = original;
            else
            {
                resource = new SKBitmap(Xpt, Ypt);
                original.ScalePixels(resource, SKFilterQuality.High);
            }

            // The converter reports a byte count and fills bmpInfo through the out parameter. A
            // count of zero or less turns into a null result, so callers only have to test for
            // null.
            var resultBytes = DataConvert.GetByteDataFromBitmap(resource, Angle, out ShildBmpInfo bmpInfo);
            if (resultBytes <= 0)
                return null;

            return bmpInfo;
        }

        /// <summary>
        /// Обтекание перенос слов по границе поля
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="gfonts">Шрифты для полей</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        /// <param name="content">Изначальный текст</param>
        /// <param name="FontName">Шрифт</param>
        /// <param name="isSelected">Выделен или нет</param>
        /// <param name="FontSize">Размер шрифта</param>
        public static string WrapText(SKCanvas context, Avalonia.Size CanvasSize, lable_redo_v4.ShildClass mShild, List<GFonts> gfonts,
            bool isRealSize, string content, int Wmm, int Ymm, int Xmm, string FontName, bool isSelected, int FontSize)
        {
            // Existing <br> breaks are removed and all whitespace runs collapse to single spaces,
            // so wrapping always starts from one flat line.
            string text = System.Text.RegularExpressions.Regex.Replace(content, "<br>", " ");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();

            double maxWidthMm = Wmm;
            // Empty text or a width of zero or less returns the normalised text unwrapped.
            if (string.IsNullOrEmpty(text) || maxWidthMm <= 0)
                return text;

            if (maxWidthMm <= 0)
                return text;

            // The words are split on the single spaces left after normalising.
            var lines = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                return text;

            // Определяем масштабирование и настройки шрифта
            double cfc = isRealSize
                ? CanvasSize.Width / mShild.shildWidth
                : Math.Min((CanvasSize.Width - 50) / mShild.shildWidth, (CanvasSize.Height - 50) / mShild.shildHeight);
            if (!isRealSize)
                Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt, (CanvasSize.Height - 50) / mShild.shildHeightPt);

            GFonts curFont = null;
            // The font scale uses the same factor as the drawing methods, so a wrapped line
            // measured here matches how DrawBoxField sizes it.
            double fSize = cfc * 34.57 / 96;

            if (gfonts != null)
            {
                foreach (var font in gfonts)
                {
                    // Same case-insensitive match on the file name without extension; with no
                    // match, the normalised text is returned unwrapped.
                    if (Path.GetFileNameWithoutExtension(font.FontName).ToUpper() == FontName.ToUpper())
                    {
                        curFont = font;
                    }
                }
            }

            if (curFont == null)
                return text;

            var paintMarks = new SKPaint
            {
                Color = isSelected ? GConst.SelectedColor : SKColors.Navy,
                TextSize = (float)fSize * (float)FontSize,
                Typeface = curFont.skTypeface,
                IsAntialias = true
            };

            // Параметры ширины поля в пикселях
            var sb = new System.Text.StringBuilder();
            // Greedy wrap: the first word always opens the first line, even when it alone is wider
            // than the limit.
            var currentLine = new System.Text.StringBuilder(lines[0]);
            float currentWidth = paintMarks.MeasureText(lines[0]);
            // The limit is the field width in canvas units. For example, Wmm 30 and cfc 8 give
            // 240.
            double maxWidthPixels = (double)Wmm * (double)cfc;

            // Перебираем слова
            for (int i = 1; i < lines.Length; i++)
            {
                string nextWord = lines[i];
                // Each following word is measured together with its leading space so the running
                // width includes the gap.
                float nextWordWidth = paintMarks.MeasureText(" " + nextWord);

                // Если следующее слово помещается в строку
                if (currentWidth + nextWordWidth <= maxWidthPixels)
                {
                    // A word is appended only if it fits. For example, a running width of 200 plus
                    // " word" at 50 gives 250 > 240, so the word moves to a new line.
                    currentLine.Append(" " + nextWord);
                    currentWidth += nextWordWidth;
                }
                else
                {
                    // Завершаем текущую строку и начинаем новую
                    sb.Append(currentLine.ToString() + "<br>");
                    // An over-wide word still gets a line of its own and is never split.
                    currentLine = new System.Text.StringBuilder(nextWord);
                    currentWidth = paintMarks.MeasureText(nextWord);
                }
            }

            // The last open line is appended without a trailing <br>.
            sb.Append(currentLine.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Поле для рисунков
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="fl">Поле, для которого отрисовывается шилд</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawImageField(SKCanvas context, Avalonia.Size CanvasSize, ShildClass mShild, FieldClass fl, int PPM,
            ref List<FieldPositions> fPositions, bool isRealSize)
        {
            // Same scale rule as the other fields: a fit with a 50-unit margin for the preview,
            // width-only at real size.
            var cfc = 0d;
            if (!isRealSize)
                cfc = Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);
            else
                cfc = CanvasSize.Width / mShild.shildWidth;
            if (!isRealSize)
                Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt,
                (CanvasSize.Height - 50) / mShild.shildHeightPt);

            var fSize = cfc * 34.57 / 96;
            var X = mShild.shildWidth;
            var Y = mShild.shildHeight;

            // Рассчитываем координаты рисунка
            var x = isRealSize ? cfc * fl.Xmm : cfc * fl.Xmm + StartX_G;
            var y = isRealSize ? cfc * fl.Ymm : cfc * fl.Ymm + StartY_G;

            // Fields with no image bytes draw nothing, record no position and return false.
            if (fl.image == null)
                return false;

            try
            {
                // The bitmap is rotated in pixels before drawing, so unlike the other fields no
                // canvas rotation is applied here. RotateBitmap returns null for angles other than
                // 0, 90, 180 and 270.
                SKBitmap loadedBitmap = RotateBitmap(SKBitmap.Decode(fl.image), fl.Angle, fl.isSelected);

                if (loadedBitmap == null)
                    return false;

                int wm; int hm;
                // Wmm and Hmm describe the unrotated image, so for 90 and 270 they are swapped
                // onto the rotated bitmap. A zero size falls back to pixels ÷ PPM in integer
                // division. For example, a 400×200 bitmap rotated 90 degrees becomes 200×400, and
                // with PPM 8 that gives wm = 25 and hm = 50.
                if (fl.Angle == 90 || fl.Angle == 270) {
                    hm = fl.Wmm == 0 ? loadedBitmap.Height / PPM : fl.Wmm;
                    wm = fl.Hmm == 0 ? loadedBitmap.Width / PPM : fl.Hmm;
                }
                else {
                    wm = fl.Wmm == 0 ? loadedBitmap.Width / PPM : fl.Wmm;
                    hm = fl.Hmm == 0 ? loadedBitmap.Height / PPM : fl.Hmm;
                }

                var RectPicture = new SKRect((float)x, (float)y,
                                    (float)(x + cfc * wm),
                                    (float)(y + cfc * hm));

                // The image is stretched into the computed rectangle, and that same rectangle
                // becomes the hit box.
                context.DrawBitmap(loadedBitmap, RectPicture, null);
                FieldPositions fPoints = new FieldPositions(fl.InnerIndex,  new(RectPicture.Left, RectPicture.Top, RectPicture.Width, RectPicture.Height));
                fPositions.Add(fPoints);
            }
            catch (Exception ex)
            {
                // A decoding or drawing failure, including division by a PPM of 0, is logged and
                // reported as false with no position recorded.
                Common.Logging.LogCatch(ex, "DrawImageField");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Поворот картинки
        /// </summary>
        /// <param name="original">Картинка</param>
        /// <param name="degrees">Угол поворота</param>
        /// <param name="isSelected">Получить или не получить рамку</param>
        public static SKBitmap RotateBitmap(SKBitmap original, int degrees, bool isSelected)
        {
            int outputWidth, outputHeight;
            // Only right angles are supported; 90 and 270 swap the output width and height.
            switch (degrees)
            {
                case 0:
                case 180:
                    outputWidth = original.Width;
                    outputHeight = original.Height;
                    break;
                case 90:
                case 270:
                    outputHeight = original.Width;
                    outputWidth = original.Height;
                    break;
                default:
                    return null;
            }

            // The new bitmap is cleared to transparent so the corners outside the rotated image
            // stay empty.
            var outputBitmap = new SKBitmap(outputWidth, outputHeight);

            using (var canvas = new SKCanvas(outputBitmap))
            {
                canvas.Clear(SKColors.Transparent);

                // Центрируем и вращаем
                canvas.Translate(outputWidth / 2, outputHeight / 2);
                // Move to the output centre, rotate, then move back by half the original size, so
                // the image stays centred whatever the angle.
                canvas.RotateDegrees(degrees);
                // The original is drawn at (0, 0) in this rotated frame.
                canvas.Translate(-original.Width / 2, -original.Height / 2);

                // Рисуем картинку
                canvas.DrawBitmap(original, 0, 0);

                // The selection border is drawn in the rotated frame, so it outlines the image
                // itself.
                if (isSelected)
                {
                    var paintMarksShild = new SKPaint
                    {
                        TextSize = 64.0f,
                        IsAntialias = true,
                        Color = SKColors.YellowGreen,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = Math.Min(outputWidth, outputHeight) / 5f
                    };

                    // The stroke is a fifth of the shorter side (200×100 gives 20) and is centred
                    // on the edge, so half of it falls outside the bitmap and is clipped.
                    canvas.DrawRect(0, 0, original.Width, original.Height, paintMarksShild);
                }
            }

            return outputBitmap;
        }

        /// <summary>
        /// Поле для штриХкодов
        /// </summary>
        /// <param name="context">Отрисовка на обычном интерфейсе</param>
        /// <param name="CanvasSize">Размер интерфейса для отрисовки</param>
        /// <param name="mShild">Шилд, который отрисовывается</param>
        /// <param name="fl">Поле, для которого отрисовывается шилд</param>
        /// <param name="isRealSize">Отрисовка в реальном разрешении принтера (штриХкод не может нормально отрисонванться в любом другом)</param>
        public static bool DrawBarCodeField(SKCanvas context, Avalonia.Size CanvasSize, ShildClass mShild, FieldClass fl, int PPM, List<GFonts> gfonts, ref List<FieldPositions> fPositions, bool isRealSize)
        {
            // At real size the scale is PPM itself rather than canvas width over label width, and
            // the bitmap is drawn 1:1 in printer points. In the preview the bitmap is shrunk by
            // the same factor used for the point sizes.
            var cfc = isRealSize ? PPM :
                Math.Min((CanvasSize.Width - 50) / mShild.shildWidth,
                (CanvasSize.Height - 50) / mShild.shildHeight);
            var cfcForPrinterResolution = isRealSize ? 1 : Math.Min((CanvasSize.Width - 50) / mShild.shildWidthPt,
                (CanvasSize.Height - 50) / mShild.shildHeightPt);

            var X = mShild.shildWidth;
            var Y = mShild.shildHeight;

            // Position uses the same scale, plus the preview offset when not at real size.
            var xp = isRealSize ? cfc * fl.Xmm : cfc * fl.Xmm + StartX_G;
            var yp = isRealSize ? cfc * fl.Ymm : cfc * fl.Ymm + StartY_G;
            var p = new SKPoint((float)xp, (float)yp);

            // Human-readable text font comes from the field's FontName. When it is missing,
            // paintMarks stays null and is passed on as null to the generators that take it.
            GFonts curFont = null;
            if (gfonts != null)
                foreach (GFonts font in gfonts)
                    if (Path.GetFileNameWithoutExtension(font.FontName).ToUpper() == fl.FontName.ToUpper())
                        curFont = font;

            // Text size depends only on PPM and Addin, not on the preview scale, because the
            // barcode bitmap is built in printer points.
            var fSize = PPM * 34.57 / 96;
            SKPaint paintMarks = curFont == null ? null : new()
            {
                Color = fl.isSelected ? GConst.SelectedColor : SKColors.Navy,
                TextSize = (float)fSize * fl.Addin,
                Typeface = curFont.skTypeface,
                IsAntialias = true
            };

            // Файлы шрифтов для отдельных типов кодов
            SKTypeface curFont2 = null;
            // This lookup compares the whole FontName, not the name without extension as the other
            // lookups do; it feeds only the EAN generators.
            if (gfonts != null)
                foreach (GFonts font in gfonts)
                    if (font.FontName.ToUpper() == "ARIALNB")
                        curFont2 = font.skTypeface;

            SKBitmap loadedBitmap = null;

            // sFormat is matched exactly after upper-casing; anything unlisted returns false
            // without drawing.
            switch (fl.sFormat.ToUpper())
            {
                case "QRCODE":
                    // Content is passed by ref, so the QR and DataMatrix generators can change the
                    // field's stored content.
                    BarCodes.CreateCodeQRCode(ref fl.Content, fl.FontSize, false, out loadedBitmap, fl.isSelected);
                    break;

                case "GS1 QRCODE":
                    BarCodes.CreateCodeQRCode(ref fl.Content, fl.FontSize, true, out loadedBitmap, fl.isSelected);
                    break;

                case "GS1 DATAMATRIX":
                    BarCodes.CreateCodeDataMatrix(ref fl.Content, fl.FontSize, out loadedBitmap, true, fl.isSelected);
                    break;

                case "EAN13":
                    // Bar height is passed in printer points as Hmm × PPM; FontSize goes to the
                    // generator unchanged.
                    BarCodes_EAN.GetEAN13(fl.Content, fl.FontSize, fl.Hmm * PPM, true, curFont2, out loadedBitmap, fl.isSelected);
                    break;

                case "EAN13+5":
                    BarCodes_EAN.GetEAN13p5(fl.Content, fl.FontSize, fl.Hmm * PPM, true, curFont2, out loadedBitmap, fl.isSelected);
                    break;

                case "EAN8":
                    BarCodes_EAN.GetEAN8(fl.Content, fl.FontSize, fl.Hmm * PPM, true, curFont2, out loadedBitmap, fl.isSelected);
                    break;

                case "GS1-128":
                    BarCodes.CreateCodeGS1_128(fl.Content, fl.FontSize, fl.Hmm * PPM, paintMarks, out loadedBitmap, fl.isSelected);
                    break;

                case "ITF14":
                    BarCodes_EAN.GetITF14(fl.Content, fl.FontSize, fl.Hmm * PPM, true, paintMarks, out loadedBitmap, fl.isSelected, fl.Wmm > 0);
                    break;

                case "GS1 DATABAR":
                    // DataBar alone receives Hmm without multiplying by PPM.
                    Databar.GetDatabar(fl.Content, fl.FontSize, fl.Hmm, paintMarks, out loadedBitmap, fl.isSelected);
                    break;

                case "SSCC":
                    BarCodes.CreateCodeSSCC(fl.Content, fl.FontSize, fl.Hmm * PPM, paintMarks, out loadedBitmap, fl.isSelected);
                    break;

                case "CODE-128":
                    BarCodes.CreateCodeCode_128(fl.Content, fl.FontSize, fl.Hmm * PPM, paintMarks, out loadedBitmap, fl.isSelected);
                    break;

                default:
                    return false;
            }

            // A null or empty bitmap still returns true, but no position is recorded.
            if (loadedBitmap != null)
                if (!loadedBitmap.IsEmpty)
                {
                    // The drawn size is the bitmap's pixel size times the preview factor (factor 1
                    // at real size).
                    var RectPicture = new SKRect(p.X, p.Y,
                                (float)(cfcForPrinterResolution * loadedBitmap.Width + p.X),
                                (float)(cfcForPrinterResolution * loadedBitmap.Height + p.Y));

                    context.Save();
                    // Rotation pivots on the top-left corner, and the hit boxes below use the same
                    // 90/180/270 rules as graph fields.
                    context.RotateDegrees((float)fl.Angle, p.X, p.Y);
                    context.DrawBitmap(loadedBitmap, RectPicture);
                    context.Restore();

                    FieldPositions fPoints;
                    switch (fl.Angle)
                    {
                        case 90:
                            fPoints = new FieldPositions(fl.InnerIndex, new(RectPicture.Left - RectPicture.Height, RectPicture.Top ,RectPicture.Height, RectPicture.Width));
                            break;
                        case 270:
                            fPoints = new FieldPositions(fl.InnerIndex, new(RectPicture.Left, RectPicture.Top - RectPicture.Width, RectPicture.Height, RectPicture.Width ));
                            break;
                        case 180:
                            fPoints = new FieldPositions(fl.InnerIndex, new(RectPicture.Left - RectPicture.Width, RectPicture.Top - RectPicture.Height, RectPicture.Width, RectPicture.Height ));
                            break;
                        default:
                            fPoints = new FieldPositions(fl.InnerIndex, new(RectPicture.Left, RectPicture.Top, RectPicture.Width, RectPicture.Height));
                            break;
                    }

                    fPositions.Add(fPoints);
                    return true;
                }

            return true;
        }
    }
}
