/*
 * Draws a label layout with Skia into an Avalonia control and turns mouse and arrow-key input into
 * field select and move events; a helper puts a reference-counted wait cursor on a window.
 * RedrawShild stores the data and requests a render. A full Render draws a base layer and a
 * selected-fields layer, caches both as bitmaps and records field rectangles. Pointer positions
 * are divided by the scale factor of the last full render, and drag renders only shift the cached
 * selected layer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Common;
using ShildConverter;
using SkiaSharp;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace lable_redo_v4.Views;

/// <summary>
/// Wait cursors are counted per element, so overlapping SetWaitCursor calls restore the original
/// cursor only when the last handle is disposed.
/// </summary>
public static class CursorHelper
{
    /// <summary>
    /// Per element: open handle count, whether Cursor was set locally before the first request, and
    /// that earlier value.
    /// </summary>
    private static readonly Dictionary<InputElement, (int Count, bool WasSet, Cursor OriginalValue)>
        ActiveWaitCursors = new();

    /// <summary>
    /// Only elements in the visual tree at call time are changed. The first request on an element
    /// saves its state and sets Wait; later ones only raise the count, keeping the first saved
    /// value.
    /// </summary>
    public static IDisposable SetWaitCursor(this Window window)
    {
        var topLevel = TopLevel.GetTopLevel(window) ?? (TopLevel)window;
        var appliedElements = new List<InputElement>();
        var hadOverlap = false;
        foreach (var inputElement in GetInputElements(topLevel))
        {
            appliedElements.Add(inputElement);
            if (ActiveWaitCursors.TryGetValue(inputElement, out var existing))
            {
                hadOverlap = true;
                ActiveWaitCursors[inputElement] = (existing.Count + 1, existing.WasSet, existing.OriginalValue);
                continue;
            }

            var wasSet = inputElement.IsSet(InputElement.CursorProperty);
            var originalValue = inputElement.GetValue(InputElement.CursorProperty);
            ActiveWaitCursors[inputElement] = (1, wasSet, originalValue);
            inputElement.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.Wait));
        }

        // Overlap means another handle was still active on some element; it is only logged.
        if (hadOverlap)
            Logging.LogCatch(
                $"Перекрывающиеся запросы Wait: {window.GetType().Name}, элементов: {appliedElements.Count}",
                "CursorHelper.SetWaitCursor");

        return new DisposableCursor(appliedElements);
    }

    private static IEnumerable<InputElement> GetInputElements(TopLevel topLevel)
    {
        if (topLevel is InputElement topLevelInput) yield return topLevelInput;
        foreach (var visual in topLevel.GetVisualDescendants())
            if (visual is InputElement inputElement)
                yield return inputElement;
    }

    private sealed class DisposableCursor : IDisposable
    {
        private readonly List<InputElement> _entries;
        private bool _disposed;

        public DisposableCursor(List<InputElement> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// Repeat calls do nothing. Two overlapping handles give count 2: the first Dispose drops
        /// it to 1 and Wait stays; the second removes the entry and restores the saved cursor, or
        /// clears the local value if none was set.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var inputElement in _entries)
                if (ActiveWaitCursors.TryGetValue(inputElement, out var active))
                {
                    if (active.Count > 1)
                        ActiveWaitCursors[inputElement] = (active.Count - 1, active.WasSet, active.OriginalValue);
                    else
                    {
                        ActiveWaitCursors.Remove(inputElement);
                        if (active.WasSet)
                            inputElement.SetValue(InputElement.CursorProperty, active.OriginalValue);
                        else
                            inputElement.ClearValue(InputElement.CursorProperty);
                    }
                }
        }
    }
}

public partial class ShildImgControl : UserControl
{
    /// <summary>
    /// Raised on left-button release with the drag distance, or with a one-unit step from an arrow
    /// key.
    /// </summary>
    public static readonly RoutedEvent<FieldMoveArgs> FieldMoveEndEvent =
        RoutedEvent.Register<ShildImgControl, FieldMoveArgs>(nameof(FieldMoveEndEvent),
            RoutingStrategies.Bubble);

    public static readonly RoutedEvent<FieldSelectArgs> FieldMSelectEvent =
        RoutedEvent.Register<ShildImgControl, FieldSelectArgs>(nameof(FieldMSelectEvent),
            RoutingStrategies.Bubble);

    public static StyledProperty<ShildClass> dataProperty = AvaloniaProperty.Register<ShildImgControl, ShildClass>(
        nameof(mDataShild),
        new ShildClass(), false,
        BindingMode.OneWay);

    /// <summary>
    /// Set by RedrawShild; Render compares it to decide whether a barcode error must be reported
    /// again.
    /// </summary>
    private int SelectedFieldIndex = -1;
    /// <summary>
    /// Set from outside; when not empty it is reported instead of testing the selected barcode
    /// field.
    /// </summary>
    public string BarcodeMarkerError = "";
    /// <summary>
    /// Last values sent through onBarcodeRenderError; int.MinValue makes the first full render
    /// always send.
    /// </summary>
    private int lastBarcodeErrorFieldIndex = int.MinValue;
    private string lastBarcodeErrorMessage = "";
    /// <summary>
    /// RedrawShild multiplies label width and height by this.
    /// </summary>
    private int SelectedPrinterPPM = 8;
    /// <summary>
    /// StartPoint, DeltaPoint and LastPoint hold unscaled units: canvas position divided by
    /// lastCFC, rounded.
    /// </summary>
    private Point StartPoint = new Point(0, 0);
    private Point DeltaPoint = new Point(0, 0);
    private Point LastPoint = new Point(0, 0);
    /// <summary>
    /// Stays 1 until the first full render, so earlier pointer input is taken unscaled.
    /// </summary>
    private double lastCFC = 1;
    private List<Common.GFonts> gfonts;
    private bool isLeftKeyPressed;
    private List<FieldPositions> fieldsPositions = new List<FieldPositions>();
    private Bitmap shildBitmap;
    /// <summary>
    /// Null when the last full render had no selected field, which also disables arrow-key moves.
    /// </summary>
    private Bitmap shildSelectedBitmap;
    /// <summary>
    /// Set by a drag move so the next Render reuses cached bitmaps; Render clears it.
    /// </summary>
    private bool isSelectedMove = false;

    public event EventHandler<FieldMoveArgs> onFieldMove
    {
        add => AddHandler(FieldMoveEndEvent, value);
        remove => RemoveHandler(FieldMoveEndEvent, value);
    }

    protected void onFieldMoveEndmEvent(int _x, int _y)
    {
        var args = new FieldMoveArgs(_x, _y) { RoutedEvent = FieldMoveEndEvent };
        RaiseEvent(args);
    }

    public event EventHandler<FieldSelectArgs> onFieldSelect
    {
        add => AddHandler(FieldMSelectEvent, value);
        remove => RemoveHandler(FieldMSelectEvent, value);
    }

    protected void onFieldMSelectEvent(int _index)
    {
        var args = new FieldSelectArgs(_index) { RoutedEvent = FieldMSelectEvent };
        RaiseEvent(args);
    }


    /// <summary>
    /// Lets repeated right-clicks on stacked fields cycle through them.
    /// </summary>
    private int LastPositionIndex = 0;

    private ShildClass mDataShild
    {
        get => GetValue(dataProperty);
        set => SetValue(dataProperty, value);
    }

    public event Action<int, string>? onBarcodeRenderError;

    static ShildImgControl()
    {
        AffectsRender<ShildImgControl>(dataProperty);
    }

    public ShildImgControl()
    {
        InitializeComponent();
        Focusable = true;
        MainCanvas.PointerPressed += onPointerPressed;
        MainCanvas.PointerReleased += onPointerReleased;
        MainCanvas.PointerMoved += onPointerMoved;
        KeyDown += onStepMove;
    }

    /// <summary>
    /// Label size in points, e.g. 50 by 30 at 8 PPM gives 400 by 240. A null font list keeps the
    /// previous fonts. InvalidateVisual also covers passing the same, changed ShildClass instance
    /// again.
    /// </summary>
    public void RedrawShild(ShildClass _selectedShild, int _selectedField, int _selectedPrinterPPM,
        List<GFonts> gfc)
    {
        mDataShild = _selectedShild;
        SelectedFieldIndex = _selectedField;
        if (gfc != null) gfonts = gfc;
        SelectedPrinterPPM = _selectedPrinterPPM;

        mDataShild.shildWidthPt = mDataShild.shildWidth * SelectedPrinterPPM;
        mDataShild.shildHeightPt = mDataShild.shildHeight * SelectedPrinterPPM;

        InvalidateVisual();
    }

    // Обработка нажатия кнопки мыши
    private void onPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var point = e.GetPosition(MainCanvas);
        // E.g. with lastCFC 2, a press at canvas x 100 gives 50.
        StartPoint = new Point(Math.Round(point.X / lastCFC), Math.Round(point.Y / lastCFC));
        LastPoint = new Point(StartPoint.X, StartPoint.Y);
        var properties = e.GetCurrentPoint(MainCanvas).Properties;
        switch (properties.PointerUpdateKind)
        {
            case PointerUpdateKind.LeftButtonPressed:
            {
                ConsoleOut.WriteLine("Left mouse button pressed!");
                isLeftKeyPressed = true;
                break;
            }
            case PointerUpdateKind.RightButtonPressed:
                var newPosition = new List<FieldPositions>();
                // Hit test uses the raw canvas point, not the scaled StartPoint, against
                // rectangles from the last full render.
                foreach (var fieldposition in fieldsPositions)
                    if (point.X >= fieldposition.FieldArea.Left && point.X <= fieldposition.FieldArea.Right &&
                        point.Y >= fieldposition.FieldArea.Top && point.Y <= fieldposition.FieldArea.Bottom)
                        newPosition.Add(fieldposition);

                if (newPosition.Count > 0)
                {
                    // Advances before use and wraps: with three stacked fields and the index at 0,
                    // clicks pick entries 1, 2, 0, 1; an index past a smaller hit count resets to
                    // 0.
                    if (++LastPositionIndex >= newPosition.Count) LastPositionIndex = 0;
                    onFieldMSelectEvent(newPosition[LastPositionIndex].FieldId);
                }
                else
                {
                    onFieldMSelectEvent(-1);
                }

                ConsoleOut.WriteLine("Right mouse button pressed!");
                break;
        }
    }

    // Обработка отпускания кнопки мыши
    private void onPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        var point = e.GetPosition(MainCanvas);
        // Continuing the example, release at canvas x 130 gives 65 − 50 = 15.
        DeltaPoint = new Point(Math.Round(point.X / lastCFC) - StartPoint.X,
            Math.Round(point.Y / lastCFC) - StartPoint.Y);
        ConsoleOut.WriteLine($"Mouse unclicked at X: {point.X}, Y: {point.Y}, Xmm:{DeltaPoint.X}, Ymm:{DeltaPoint.Y}");
        var properties = e.GetCurrentPoint(MainCanvas).Properties;
        switch (properties.PointerUpdateKind)
        {
            case PointerUpdateKind.LeftButtonReleased:
            {
                ConsoleOut.WriteLine("Left mouse button Released!");
                isLeftKeyPressed = false;
                // Raised on every left release, so a plain click reports 0, 0.
                onFieldMoveEndmEvent((int)DeltaPoint.X, (int)DeltaPoint.Y);
                break;
            }
            case PointerUpdateKind.RightButtonReleased:
                ConsoleOut.WriteLine("Right mouse button Released!");
                break;
        }
    }

    private void onPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (isLeftKeyPressed)
        {
            var point = e.GetPosition(MainCanvas);
            DeltaPoint = new Point(Math.Round(point.X / lastCFC) - StartPoint.X,
                Math.Round(point.Y / lastCFC) - StartPoint.Y);
            // Step since the last redraw; redrawing only when the rounded position changes skips
            // moves below one unscaled unit.
            var lSp = new Point(Math.Round(point.X / lastCFC) - LastPoint.X,
                Math.Round(point.Y / lastCFC) - LastPoint.Y);
            if (lSp.X != 0 || lSp.Y != 0)
            {
                isSelectedMove = true;
                LastPoint = new Point(Math.Round(point.X / lastCFC), Math.Round(point.Y / lastCFC));
                InvalidateVisual();
            }
        }
    }

    private void onStepMove(object? sender, KeyEventArgs e)
    {
        // Moves need a selected-fields layer from the last full render.
        if (shildSelectedBitmap == null) return;

        switch (e.Key)
        {
            case Key.Up:
                onFieldMoveEndmEvent(0, -1);
                ConsoleOut.WriteLine("Up arrow pressed");
                break;

            case Key.Down:
                onFieldMoveEndmEvent(0, 1);
                ConsoleOut.WriteLine("Down arrow pressed");
                break;

            case Key.Left:
                onFieldMoveEndmEvent(-1, 0);
                ConsoleOut.WriteLine("Left arrow pressed");
                break;

            case Key.Right:
                onFieldMoveEndmEvent(1, 0);
                ConsoleOut.WriteLine("Right arrow pressed");
                break;
        }
    }

    /// <summary>
    /// Render uses this to turn Skia snapshots into PNG bytes for Avalonia bitmaps.
    /// </summary>
    public byte[] SaveSkImageToByteArray(SKImage skImage, SKEncodedImageFormat format, int quality = 100)
    {
        using (var data = skImage.Encode(format, quality))
        using (var memoryStream = new MemoryStream())
        {
            data.SaveTo(memoryStream);
            return memoryStream.ToArray();
        }
    }


    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var canvasWidth = (int)Bounds.Width;
        var canvasHeight = (int)Bounds.Height;

        if (canvasWidth <= 0 || canvasHeight <= 0) return;
        if (isSelectedMove == false)
        {
            // The selected layer is recreated only if some field is selected.
            shildSelectedBitmap?.Dispose();
            shildSelectedBitmap = null;
            var imageInfo = new SKImageInfo(canvasWidth, canvasHeight);
            var clipRect = new Size(canvasWidth, canvasHeight);

            using (var surface = SKSurface.Create(imageInfo))
            using (var surfaceSelected = SKSurface.Create(imageInfo))
            {
                var canvas = surface.Canvas;
                var convas_sel = surfaceSelected.Canvas;
                // Recomputed from current size and data, so pointer handlers use the scale of the
                // latest full render.
                lastCFC = ShildConverter.ShildConverter_Class.GetCfc(new Size(canvasWidth, canvasHeight), mDataShild);
                // Очистка холста white
                canvas.Clear(SKColors.White);
                // Рисуем сетку
                ShildConverter.ShildConverter_Class.DrawGrid(canvas, new Size(canvasWidth, canvasHeight),
                    mDataShild);
                // Рисуем поля

                var hasSelected = ShildConverter.ShildConverter_Class.DrawFields(mDataShild, canvas, convas_sel,
                    clipRect, gfonts, SelectedPrinterPPM, ref fieldsPositions, false);

                // DrawFields got both canvases and fieldsPositions by ref; its result gates the
                // selected layer. The external marker wins; otherwise a selected barcode field
                // with no entry in fieldsPositions is tested for an error.
                var barcodeErrorMarker = BarcodeMarkerError;
                FieldClass selectedBarcodeField = null;
                foreach (var field in mDataShild.Fields)
                {
                    if (field.isSelected && field.fType == FieldTypes.BarCode)
                    {
                        selectedBarcodeField = field;
                        break;
                    }
                }

                var selectedBarcodeRendered = false;
                // Only the first selected barcode field is considered; it counts as rendered when
                // its InnerIndex matches a recorded FieldId.
                if (selectedBarcodeField != null)
                {
                    foreach (var fieldPosition in fieldsPositions)
                    {
                        if (fieldPosition.FieldId != selectedBarcodeField.InnerIndex)
                            continue;

                        selectedBarcodeRendered = true;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(barcodeErrorMarker) && selectedBarcodeField != null && !selectedBarcodeRendered)
                    barcodeErrorMarker = ShildConverter.BarCodes.TestForBarCodeError(selectedBarcodeField.sFormat,
                        selectedBarcodeField.Content);

                // Sends only when index or message changed since the last send; an empty message
                // after an error is sent too, letting handlers clear it.
                if (lastBarcodeErrorFieldIndex != SelectedFieldIndex ||
                    !string.Equals(lastBarcodeErrorMessage, barcodeErrorMarker, StringComparison.Ordinal))
                {
                    lastBarcodeErrorFieldIndex = SelectedFieldIndex;
                    lastBarcodeErrorMessage = barcodeErrorMarker;
                    // Locals keep this render's values for the queued handler, which Post runs
                    // later on the UI thread, outside Render.
                    var renderedFieldIndex = SelectedFieldIndex;
                    var renderedBarcodeError = barcodeErrorMarker;
                    Dispatcher.UIThread.Post(() => onBarcodeRenderError?.Invoke(renderedFieldIndex, renderedBarcodeError));
                }

                using (var image = surface.Snapshot())
                using (var stream = new MemoryStream(SaveSkImageToByteArray(image, SKEncodedImageFormat.Png)))
                {
                    // This bitmap stays cached for drag renders.
                    shildBitmap?.Dispose();
                    shildBitmap = new Bitmap(stream);
                    context.DrawImage(shildBitmap, new Rect(0, 0, canvasWidth, canvasHeight));
                }


                if (hasSelected)
                    using (var image = surfaceSelected.Snapshot())
                    using (var stream = new MemoryStream(SaveSkImageToByteArray(image, SKEncodedImageFormat.Png)))
                    {
                        shildSelectedBitmap = new Bitmap(stream);
                        context.DrawImage(shildSelectedBitmap, new Rect(0, 0, canvasWidth, canvasHeight));
                    }
            }
        }
        else
        {
            // Drag path without Skia work; clearing the flag makes any later invalidation without
            // a new move do a full render.
            isSelectedMove = false;
            if (shildBitmap != null)
                context.DrawImage(shildBitmap, new Rect(0, 0, canvasWidth, canvasHeight));


            if (shildSelectedBitmap != null)
            {
                // Back to canvas pixels: DeltaPoint 15 with lastCFC 2 shifts the selected layer 30
                // pixels.
                var dx = (int)(lastCFC * DeltaPoint.X);
                var dy = (int)(lastCFC * DeltaPoint.Y);
                context.DrawImage(shildSelectedBitmap, new Rect(dx, dy, canvasWidth, canvasHeight));
            }
        }
    }
}
