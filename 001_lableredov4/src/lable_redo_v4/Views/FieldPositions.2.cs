/*
 * Pairs a field id with its rectangle. The one-argument constructor leaves FieldArea as a default,
 * all-zero Rect.
 */
using Avalonia;

namespace lable_redo_v4.Views
{
    public class FieldPositions
    {
        public int FieldId;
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
}
