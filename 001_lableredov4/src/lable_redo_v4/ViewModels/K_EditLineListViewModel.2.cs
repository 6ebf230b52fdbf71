/*
 * Backs a line-list editor with an observable Lines collection, which the constructor fills with
 * two fixed entries. Each LineData holds a number, a description and an IsUse flag.
 */
using ReactiveUI;
using System.Collections.ObjectModel;

namespace lable_redo_v4.ViewModels
{
    public class K_EditLineListViewModel : ReactiveObject
    {
        private ObservableCollection<LineData> _lines;
        public ObservableCollection<LineData> Lines
        {
            get => _lines;
            set => this.RaiseAndSetIfChanged(ref _lines, value);
        }
        
        public K_EditLineListViewModel()
        {
            Lines = new ObservableCollection<LineData>()
            {
                new LineData(1, "Тестовая линия"),
                new LineData(2, "f,hfkdjhfs")
            };
        }
        
        public class LineData
        {
            public bool IsUse { get; set; }
            public int Number { get; set; }
            public string Discribtion { get; set; }
            
            /// <summary>
            /// Only the number and the description are taken. IsUse always starts false and can be
            /// changed later through its setter.
            /// </summary>
            public LineData(int _number, string _discrib)
            {
                IsUse = false;
                Number = _number;
                Discribtion = _discrib;
            }
        }
    }
}
