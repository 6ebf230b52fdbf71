/*
 * A settings window for the format of one label field. The constructor sizes the window as a
 * fraction of the primary screen, centres it on the parent window, resets the GS1 list and shows
 * the panel for the given format type. For text fields, FillInfoText loads the markers allowed for
 * one apply mode into a base list. RefreshTextMarkerCombo then rebuilds the marker combo box from
 * that list, keeping only the sources whose checkboxes are ticked and ordering by source group,
 * then description. Any checkbox change triggers that rebuild, except while _textSortSync is set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        public string result = "";
        public MainWindow mParent;
        public string Field_format_type = "";
        public string Field_Content; // Текущая выбранная строка (Текст поля)
        public MarkerList.Marker[] Markers;

        private List<Markers_ListCopy> markersListCopy = new List<Markers_ListCopy>();
        Common.FieldMarkers.MarkerApply _currentTextApply;
        /// <summary>
        /// Unfiltered markers for the current apply mode; the combo is always rebuilt from this
        /// list, so unticking a filter brings markers back.
        /// </summary>
        List<Common.FieldMarkers.Marker> _textMarkersBase = new List<Common.FieldMarkers.Marker>();
        /// <summary>
        /// While true, checkbox events skip the combo rebuild, so checkboxes can be set from code
        /// without refreshing once per box.
        /// </summary>
        private bool _textSortSync = false;
        private bool isFilled;
        private bool CheckProcessingEnable = true;

        public K_FieldFormatSettings(MainWindow _parent, string _field_format_type, string _field_content)
        {
            Field_format_type = _field_format_type;
            Field_Content = _field_content;
            mParent = _parent;
            var windowSize = new WindowSize() { X = 3, Y = 2 };
            windowSize = FieldFormat_WindowSize(Field_format_type);
            InitializeComponent();
            // Must follow InitializeComponent, because it subscribes to checkbox controls created
            // there.
            InitTextMarkerSortUi();
            this.Owner = mParent;

            var screen = Screens.Primary;
            if (screen != null)
            {
                var bounds = screen.Bounds;
                // The window takes 1/X of the screen width and 1/Y of its height; with X = 3, Y =
                // 2 on a 1920x1080 screen that is about 640 by 540.
                double width = bounds.Width / windowSize.X;
                double height = bounds.Height / windowSize.Y;
                this.Width = width;
                this.Height = height;
                // Centres on the parent: parent at X 100 with width 1000 and window width 640
                // gives 100 + (1000 - 640) / 2 = 280.
                this.Position = new Avalonia.PixelPoint(
                    (int)(mParent.Position.X + (mParent.Bounds.Width - width) / 2),
                    (int)(mParent.Position.Y + (mParent.Bounds.Height - height) / 2)
                );
            }

            // Cleared before FieldFormat_Show so the window starts with no GS1 entries.
            markersListCopy.Clear();
            format_gs1_content.Items.Clear();
            CloseAll();
            FieldFormat_Show(Field_format_type);

            // Формат ЕАН13+5
            format_ean13p5.ItemsSource = new[] { "&дата&", "&годен&" };

            this.EnableEscapeClose(mParent, false);
        }

        private void FillInfoText(Common.FieldMarkers.MarkerApply apply)
        {
            _currentTextApply = apply;
            _textMarkersBase = Common.FieldMarkers.Marker.GetMarkerApply(
                Common.FieldMarkers.Markers.ToList(), apply);

            // Each item shows the marker description, or an empty string for a null item.
            format_text_marker.ItemTemplate = new FuncDataTemplate<Common.FieldMarkers.Marker>(
                (m, _) => new TextBlock { Text = m?.description ?? "" });

            // Rebuilt before the text box is filled, so the combo reflects the current checkbox
            // filter.
            RefreshTextMarkerCombo();
            format_text_content.Text = Field_Content;
        }

        private void InitTextMarkerSortUi()
        {
            foreach (var cb in new[]
            {
                format_text_sort_prod, format_text_sort_task, format_text_sort_user,
                format_text_sort_weight, format_text_sort_count, format_text_sort_date,
                format_text_sort_qs, format_text_sort_other
            })
            {
                cb.Checked += TextSortCheckChanged;
                cb.Unchecked += TextSortCheckChanged;
            }

            // Every box is reset with the guard on, so none of these assignments rebuilds the
            // combo.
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

        private HashSet<lable_redo_v4.Common.FieldMarkers.MarkerSource>? GetSelectedTextSources()
        {
            var sel = new HashSet<lable_redo_v4.Common.FieldMarkers.MarkerSource>();
            if (format_text_sort_prod.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Production);
            if (format_text_sort_task.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Order);
            if (format_text_sort_user.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Staff);
            if (format_text_sort_weight.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Weigth);
            if (format_text_sort_count.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Counts);
            if (format_text_sort_date.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Data);
            if (format_text_sort_qs.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.QS);
            if (format_text_sort_other.IsChecked == true) sel.Add(lable_redo_v4.Common.FieldMarkers.MarkerSource.Unknown);

            // No ticked box returns null, which means no filter; an empty set would hide every
            // marker.
            return sel.Count == 0 ? null : sel;
        }

        /// <summary>
        /// Group order for the combo: Data (70) comes after QS (60). Unknown and any unmapped
        /// source get 999 and sort last.
        /// </summary>
        private int GetSourceOrder(lable_redo_v4.Common.FieldMarkers.MarkerSource s) => s switch
        {
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Production => 10,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Order => 20,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Staff => 30,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Weigth => 40,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Counts => 50,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.QS => 60,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Data => 70,
            lable_redo_v4.Common.FieldMarkers.MarkerSource.Unknown => 999,
            _ => 999
        };

        private void RefreshTextMarkerCombo()
        {
            if (_textMarkersBase == null || format_text_marker == null)
                return;

            // Taken before ItemsSource is replaced, since replacing the list can drop the
            // selection.
            var selectedBefore = format_text_marker.SelectedItem as lable_redo_v4.Common.FieldMarkers.Marker;
            var sources = GetSelectedTextSources();

            IEnumerable<lable_redo_v4.Common.FieldMarkers.Marker> query = _textMarkersBase;
            if (sources != null)
                query = query.Where(m => sources.Contains(m.Source));

            var ordered = query
                .OrderBy(m => GetSourceOrder(m.Source))
                .ThenBy(m => m.description, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            format_text_marker.ItemsSource = ordered;

            if (selectedBefore != null)
            {
                // Matched by Source, value and description rather than by reference, so an equal
                // marker in the new list is reselected.
                var same = ordered.FirstOrDefault(m =>
                    m.Source == selectedBefore.Source &&
                    m.value == selectedBefore.value &&
                    m.description == selectedBefore.description);
                // If the old marker was filtered out, the first item is taken, or null when the
                // list is empty.
                format_text_marker.SelectedItem = same ?? ordered.FirstOrDefault();
            }
            else if (ordered.Count > 0 && format_text_marker.SelectedIndex < 0)
            {
                format_text_marker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Indices 0, 1, 3, 9, 10 and 11 get fixed ranks 10 to 60. Every other index gets 100 plus
        /// itself, so index 2 gives 102 and sorts after all fixed ranks.
        /// </summary>
        private int GetMarkerSortOrder(int markerIndex)
        {
            switch (markerIndex)
            {
                case 0:
                    return 10;
                case 1:
                    return 20;
                case 3:
                    return 30;
                case 9:
                    return 40;
                case 10:
                    return 50;
                case 11:
                    return 60;
                default: // все остальное
                    return 100 + markerIndex;
            }
        }
    }
}
