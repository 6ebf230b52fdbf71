/*
 * Routed event data carrying the integer index of the selected field.
 */
using Avalonia.Interactivity;

namespace lable_redo_v4.Views
{
    public class FieldSelectArgs : RoutedEventArgs
    {
        public int Index { get; }
        
        public FieldSelectArgs(int _index) : base() 
        {
            Index = _index;
        }
    }
}
