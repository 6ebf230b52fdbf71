/*
 * Routed-event arguments for a field move offset and a selected field index, plus a record pairing
 * a field id with its on-screen rectangle.
 */
using Avalonia;
using Avalonia.Interactivity;
using System;

namespace lable_redo_v4.Views;

public class FieldMoveArgs : RoutedEventArgs
{
    public int DeltaX { get; }
    public int DeltaY { get; }

    public FieldMoveArgs(int _x, int _y)
    {
        DeltaX = _x;
        DeltaY = _y;
    }
}

public class FieldSelectArgs : RoutedEventArgs
{
    public int Index { get; }

    public FieldSelectArgs(int _index)
    {
        Index = _index;
    }
}

public class FieldPositions
{
    public int FieldId;
    /// <summary>
    /// Left at its zero default by the id-only constructor.
    /// </summary>
    public Rect FieldArea;

    public FieldPositions(int id)
    {
        FieldId = id;
    }

    public FieldPositions(int id, Rect fa)
    {
        FieldId = id;
        FieldArea = fa;
    }
}
