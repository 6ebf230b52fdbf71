/*
 * Supplies an editable list of production lines, each with a use flag, a number and a description,
 * seeded with two sample entries.
 */
using ReactiveUI;
using System.Collections.ObjectModel;

namespace lable_redo_v4.ViewModels;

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
        Lines = new ObservableCollection<LineData>
        {
            new(1, "Тестовая линия"),
            new(2, "f,hfkdjhfs")
        };
    }

    /// <summary>
    /// These are plain auto-properties with no change notification, so edits made in code do not
    /// refresh bound views. IsUse starts as false.
    /// </summary>
    public class LineData
    {
        public bool IsUse { get; set; }
        public int Number { get; set; }
        public string Discribtion { get; set; }

        public LineData(int _number, string _discrib)
        {
            IsUse = false;
            Number = _number;
            Discribtion = _discrib;
        }
    }
}
