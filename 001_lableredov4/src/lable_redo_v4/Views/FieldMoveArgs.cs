/*
 * Routed event data carrying integer X and Y offsets for moving a field.
 */
using Avalonia.Interactivity;

namespace lable_redo_v4.Views
{
    public class FieldMoveArgs : RoutedEventArgs
    {
        public int DeltaX { get; }
        public int DeltaY { get; }
        
        public FieldMoveArgs(int _x, int _y) : base() 
        {
            DeltaX = _x;
            DeltaY = _y;
        }
    }
}
