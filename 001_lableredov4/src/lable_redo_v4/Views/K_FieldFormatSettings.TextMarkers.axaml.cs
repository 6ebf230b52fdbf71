/*
 * Builds the field-format settings window and the picker that inserts text markers into a field.
 * The constructor sizes the window from the primary screen and centres it over the parent window.
 * It also resets the type-specific controls and wires the marker filter checkboxes. FillInfoText
 * later loads the markers allowed for one apply mode into _textMarkersBase. Each checkbox change
 * then rebuilds the combo from that list through RefreshTextMarkerCombo. While _textSortSync is
 * set, the rebuild is skipped, so programmatic checkbox changes do not trigger it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace lable_redo_v4.Views;
public partial class K_FieldFormatSettings: Window
{
    public string result="";
    public string Field_format_type = "";
    public string Field_Content;
    public MainWindow? mParent;
    public MarkerList.Marker[]? Markers;
    private List<Markers_ListCopy>markersListCopy = new List<Markers_ListCopy>();
    private Common.FieldMarkers.MarkerApply _currentTextApply;
    private List<Common.FieldMarkers.Marker> _textMarkersBase = new();
    private bool _textSortSync;
    private bool CheckProcessingEnable = true;

    public K_FieldFormatSettings(MainWindow _parent,string _field_format_type, string _field_content)
    { Field_format_type = _field_format_type;
        Field_Content = _field_content;
        mParent = _parent;
        // The {3,2} value is replaced at once by the per-type size. X and Y are divisors of the
        // screen size, so a 1920x1080 screen with X=3, Y=2 gives a 640x540 window.
        WindowSize window_Size_Pro = new WindowSize { X=3, Y=2 };
        window_Size_Pro=FieldFormat_WindowSize(Field_format_type);
        InitializeComponent();
        // This runs before FillInfoText, while _textMarkersBase is still the empty list. Any
        // refresh at this point would only bind an empty list.
        InitTextMarkerSortUi();
        this.Owner = mParent;
        // Целевой монитор — основной
        var primaryScreen = this.Screens.Primary;
        if (primaryScreen != null)
        {
            // Получаем физические размеры монитора
            var screenBounds = primaryScreen.Bounds;

            // Устанавливаем размеры окна через логические пиксели
            double width_ = screenBounds.Width / window_Size_Pro.X;
            double height_ = screenBounds.Height / window_Size_Pro.Y;
            this.Width = width_;
            this.Height = height_;

            // Центрируем окно относительно родителя
            this.Position = new PixelPoint(
                (int)(mParent.Position.X + (mParent.Bounds.Width - width_) / 2),
                (int)(mParent.Position.Y + (mParent.Bounds.Height - height_) / 2)
            );
        }
        else
        {
            // Запасной вариант: использовать масштаб родителя
            var parentScreen = mParent.Screens.ScreenFromWindow(mParent);
            // When the parent's screen cannot be found, scaling defaults to 1.0. The current Width
            // and Height are then used unchanged.
            double scale = parentScreen?.Scaling ?? 1.0;

            // Размеры в физических пикселях
            int physicalWidth = (int)(Width * scale);
            int physicalHeight = (int)(Height * scale);

            // Центрируем относительно родителя
            Position = new PixelPoint(
                (int)(mParent.Position.X + (mParent.Bounds.Width - physicalWidth * scale) / 2),
                (int)(mParent.Position.Y + (mParent.Bounds.Height - physicalHeight * scale) / 2)
            );
        }
        // The copy list and the GS1 item collection are emptied before the type-specific setup
        // runs, so that setup starts from empty collections.
        markersListCopy .Clear();
        format_gs1_content.Items.Clear();
        CloseAll();
        FieldFormat_Show(Field_format_type);

        // These two marker strings are the only choices offered by this combo.
        format_ean13p5.ItemsSource = new[]
    {
        "&дата&",
        "&годен&"
    };
        this.EnableEscapeClose(mParent, false);

    }
    private bool isFilled = false;
    /// <summary>
    /// Stores the apply mode and keeps only the markers that GetMarkerApply returns for it from the
    /// global marker table. It then binds the combo and finally shows the current field content in
    /// the text box.
    /// </summary>
    private void FillInfoText(Common.FieldMarkers.MarkerApply apply)
    {
        _currentTextApply = apply;
        _textMarkersBase = Common.FieldMarkers.Marker.GetMarkerApply(Common.FieldMarkers.Markers.ToList(), apply);
        // Each item is shown by its description, or an empty string when the item is null.
        // Template recycling is turned off by the false argument.
        format_text_marker.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Common.FieldMarkers.Marker>((m, _) =>
            new TextBlock { Text = m?.description ?? "" },
            false);
        RefreshTextMarkerCombo();
        format_text_content.Text = Field_Content;
    }

    private void InitTextMarkerSortUi()
    {
        foreach (var chk in new[]
                 {
                     format_text_sort_prod, format_text_sort_task, format_text_sort_user, format_text_sort_weight,
                     format_text_sort_count, format_text_sort_date, format_text_sort_qs, format_text_sort_other
                 })
        {
            // Checked and Unchecked both go to the same handler, so any toggle re-filters the
            // list.
            chk.Checked += TextSortCheckChanged;
            chk.Unchecked += TextSortCheckChanged;
        }

        // The flag stays raised while all eight boxes are cleared, so TextSortCheckChanged returns
        // early and no refresh runs.
        _textSortSync = true;
        format_text_sort_prod.IsChecked = false;
        format_text_sort_task.IsChecked = false;
        format_text_sort_user.IsChecked = false;
        format_text_sort_weight.IsChecked = false;
        format_text_sort_count.IsChecked = false;
        format_text_sort_date.IsChecked = false;
        format_text_sort_qs.IsChecked = false;
        format_text_sort_other.IsChecked = false;
        _textSortSync = false;
    }

    private void TextSortCheckChanged(object? sender, RoutedEventArgs e)
    {
        if (_textSortSync)
            return;
        RefreshTextMarkerCombo();
    }

    /// <summary>
    /// Returns null when no box is checked, and RefreshTextMarkerCombo treats that as "no filter".
    /// With nothing ticked every marker is listed, not none.
    /// </summary>
    private HashSet<Common.FieldMarkers.MarkerSource>? GetSelectedTextSources()
    {
        var set = new HashSet<Common.FieldMarkers.MarkerSource>();
        if (format_text_sort_prod.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Production);
        if (format_text_sort_task.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Order);
        if (format_text_sort_user.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Staff);
        if (format_text_sort_weight.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Weigth);
        if (format_text_sort_count.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Counts);
        if (format_text_sort_date.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Data);
        if (format_text_sort_qs.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.QS);
        if (format_text_sort_other.IsChecked == true)
            set.Add(Common.FieldMarkers.MarkerSource.Unknown);

        if (set.Count == 0)
            return null;
        return set;
    }

    private int GetSourceOrder(Common.FieldMarkers.MarkerSource s)
    {
        // Sets the group order in the combo. QS (60) comes before Data (70), and Unknown or any
        // unlisted source falls to the end at 999.
        return s switch
        {
            Common.FieldMarkers.MarkerSource.Production => 10,
            Common.FieldMarkers.MarkerSource.Order => 20,
            Common.FieldMarkers.MarkerSource.Staff => 30,
            Common.FieldMarkers.MarkerSource.Weigth => 40,
            Common.FieldMarkers.MarkerSource.Counts => 50,
            Common.FieldMarkers.MarkerSource.QS => 60,
            Common.FieldMarkers.MarkerSource.Data => 70,
            Common.FieldMarkers.MarkerSource.Unknown => 999,
            _ => 999
        };
    }

    private void RefreshTextMarkerCombo()
    {
        if (_textMarkersBase == null || format_text_marker == null)
            return;

        // The selection is captured before ItemsSource is replaced, because the new list holds
        // different item objects.
        var selectedBefore = format_text_marker.SelectedItem as Common.FieldMarkers.Marker;
        var sources = GetSelectedTextSources();

        IEnumerable<Common.FieldMarkers.Marker> q = _textMarkersBase;
        if (sources != null)
            q = q.Where(m => sources.Contains(m.Source));

        // Markers are grouped by source rank, then sorted by description ignoring case. For
        // example, a Production marker "b" (10) comes before an Order marker "a" (20).
        var list = q.OrderBy(m => GetSourceOrder(m.Source))
            .ThenBy(m => m.description, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        format_text_marker.ItemsSource = list;

        if (selectedBefore != null)
        {
            // The previous item is matched by source, value and description rather than by
            // reference, so an equal marker in the new list is reselected.
            var match = list.FirstOrDefault(m =>
                m.Source == selectedBefore.Source &&
                m.value == selectedBefore.value &&
                m.description == selectedBefore.description);
            // If the old marker was filtered out, the first item is chosen instead. If the list is
            // empty, the selection becomes null.
            format_text_marker.SelectedItem = match ?? list.FirstOrDefault();
        }
        else if (list.Count > 0 && format_text_marker.SelectedIndex < 0)
        {
            // With no previous selection, the first item is selected only when the combo currently
            // has no selection at all.
            format_text_marker.SelectedIndex = 0;
        }
    }

    /// <summary>Порядок для сортировки списка маркеров.</summary>
    private int GetMarkerSortOrder(int markerIndex)
    {
        // Indexes 0, 1, 3, 9, 10 and 11 get fixed ranks 10 to 60. Every other index gets 100 plus
        // itself, for example 2 gives 102, so all six listed indexes sort ahead of the rest.
        return markerIndex switch
        {
            0 => 10,
            1 => 20,
            3 => 30,
            9 => 40,
            10 => 50,
            11 => 60,
            _ => 100 + markerIndex
        };
    }
}
