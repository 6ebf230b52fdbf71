/*
 * Keeps a set of checkboxes named after GS1 codes in step with `Markers`, a table of entries each
 * holding `Code`, `Content` and an `isUsed` flag, and with `markersListCopy`, the ordered list of
 * chosen entries shown in `format_gs1_content`. `QC_Changed` applies a preset for the chosen mode,
 * `CheckBox_Changed` reacts to single ticks, and both end up in `RedrawMarkersList`, which updates
 * the flags, the ordered list and the list box. The `Marker_*_Clicked` handlers edit one entry's
 * content in a nested settings window, and the up/down handlers reorder the list. Position `i` in
 * `getCheckBoxes`, the index chosen in `CheckBox_Changed` and `Markers[i]` must all refer to the
 * same entry.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        private void QC_Changed(object sender, SelectionChangedEventArgs e)
        {
            // `FillInfoGS1` is called only while `isFilled` is false, and its argument is false
            // only for mode 3.
            if (!isFilled)
            {
                FillInfoGS1(!(format_gs1_qc.SelectedIndex == 3));
            }
            // Modes 0 and 1 tick a fixed set of codes and lock the checkboxes in the chain below.
            // Modes 2 and 3 unlock them, and any other index leaves both ticks and locks as they
            // are.
            if (format_gs1_qc.SelectedIndex == 0)
            {
                format_gs1_01_checkbox.IsChecked = true;
                format_gs1_21_checkbox.IsChecked = true;
                format_gs1_93_checkbox.IsChecked = true;
                format_gs1_02_checkbox.IsChecked = false;
                format_gs1_91_checkbox.IsChecked = false;
                format_gs1_92_checkbox.IsChecked = false;
                format_gs1_98_checkbox.IsEnabled = format_gs1_99_checkbox.IsEnabled = format_gs1_93_checkbox.IsEnabled = format_gs1_92_checkbox.IsEnabled = format_gs1_91_checkbox.IsEnabled = format_gs1_37_checkbox.IsEnabled = format_gs1_17_checkbox.IsEnabled = format_gs1_11_checkbox.IsEnabled = format_gs1_21_checkbox.IsEnabled = format_gs1_10_checkbox.IsEnabled = format_gs1_02_checkbox.IsEnabled = format_gs1_01_checkbox.IsEnabled = false;
            }
            else if (format_gs1_qc.SelectedIndex == 1)
            {
                format_gs1_01_checkbox.IsChecked = true;
                format_gs1_21_checkbox.IsChecked = true;
                format_gs1_91_checkbox.IsChecked = true;
                format_gs1_92_checkbox.IsChecked = true;
                format_gs1_02_checkbox.IsChecked = false;
                format_gs1_93_checkbox.IsChecked = false;
                format_gs1_98_checkbox.IsEnabled = format_gs1_99_checkbox.IsEnabled = format_gs1_93_checkbox.IsEnabled = format_gs1_92_checkbox.IsEnabled = format_gs1_91_checkbox.IsEnabled = format_gs1_37_checkbox.IsEnabled = format_gs1_17_checkbox.IsEnabled = format_gs1_11_checkbox.IsEnabled = format_gs1_21_checkbox.IsEnabled = format_gs1_10_checkbox.IsEnabled = format_gs1_02_checkbox.IsEnabled = format_gs1_01_checkbox.IsEnabled = false;
            }
            else if (format_gs1_qc.SelectedIndex == 2 || format_gs1_qc.SelectedIndex == 3)
            {
                format_gs1_98_checkbox.IsEnabled = format_gs1_99_checkbox.IsEnabled = format_gs1_93_checkbox.IsEnabled = format_gs1_92_checkbox.IsEnabled = format_gs1_91_checkbox.IsEnabled = format_gs1_37_checkbox.IsEnabled = format_gs1_17_checkbox.IsEnabled = format_gs1_11_checkbox.IsEnabled = format_gs1_21_checkbox.IsEnabled = format_gs1_10_checkbox.IsEnabled = format_gs1_02_checkbox.IsEnabled = format_gs1_01_checkbox.IsEnabled = true;
            }
            // The `format_gs1_nocheck` control is hidden only in mode 3.
            format_gs1_nocheck.IsVisible = !(format_gs1_qc.SelectedIndex == 3);
        }
        /// <summary>
        /// Maps the sender's name to its position in `getCheckBoxes`. It also keeps 01 and 02
        /// mutually exclusive. Example: with 02 ticked, ticking 01 gives index 0, then 02 is
        /// unticked, and the redraw removes entry 1 and adds entry 0.
        /// </summary>
        private void CheckBox_Changed(object? sender, RoutedEventArgs e)
        {
            // Guard flag: while it is false, checkbox changes made by this handler itself are
            // ignored, so unticking 01 or 02 below does not re-enter it.
            if (!CheckProcessingEnable)
                return;
            // Stays -1 for a name not in the switch, which makes the handler return below.
            int index = -1;
            var targetCheckBox = sender as CheckBox;
            if (targetCheckBox == null)
                return;
            var name = targetCheckBox.Name;
            switch (name)
            {
                case "format_gs1_01_checkbox":
                    index = 0;
                    break;
                case "format_gs1_02_checkbox":
                    index = 1;
                    break;
                case "format_gs1_10_checkbox":
                    index = 2;
                    break;
                case "format_gs1_21_checkbox":
                    index = 3;
                    break;
                case "format_gs1_11_checkbox":
                    index = 4;
                    break;
                case "format_gs1_17_checkbox":
                    index = 5;
                    break;
                case "format_gs1_310x_checkbox":
                    index = 6;
                    break;
                case "format_gs1_8005_checkbox":
                    index = 7;
                    break;
                case "format_gs1_37_checkbox":
                    index = 8;
                    break;
                case "format_gs1_91_checkbox":
                    index = 9;
                    break;
                case "format_gs1_92_checkbox":
                    index = 10;
                    break;
                case "format_gs1_93_checkbox":
                    index = 11;
                    break;
                case "format_gs1_98_checkbox":
                    index = 12;
                    break;
                case "format_gs1_99_checkbox":
                    index = 13;
                    break;
            }
            if (Markers == null || index < 0 || index > Markers.Count())
                return;
            // Cleared for the duration of the programmatic changes and the redraw, then restored.
            CheckProcessingEnable = false;
            if (index == 0 && targetCheckBox.IsChecked == true && format_gs1_02_checkbox.IsChecked == true)
            {
                format_gs1_02_checkbox.IsChecked = false;
            }
            if (index == 1 && targetCheckBox.IsChecked == true && format_gs1_01_checkbox.IsChecked == true)
            {
                format_gs1_01_checkbox.IsChecked = false;
            }
            RedrawMarkersList();
            CheckProcessingEnable = true;
        }
        /// <summary>
        /// The order of this array defines the index used for `Markers` and for the switch in
        /// `CheckBox_Changed`.
        /// </summary>
        private CheckBox[] getCheckBoxes()
        {
            var checkBoxes = new[]
                {
                    format_gs1_01_checkbox, format_gs1_02_checkbox, format_gs1_10_checkbox, format_gs1_21_checkbox,
                    format_gs1_11_checkbox, format_gs1_17_checkbox, format_gs1_310x_checkbox, format_gs1_8005_checkbox,
                    format_gs1_37_checkbox, format_gs1_91_checkbox, format_gs1_92_checkbox, format_gs1_93_checkbox,
                    format_gs1_98_checkbox, format_gs1_99_checkbox
                 };
            return checkBoxes;
        }

        /// <summary>
        /// First compares each checkbox with its entry's `isUsed` flag and collects the entries to
        /// drop and to add. It then edits `markersListCopy` and finally rebuilds the list box from
        /// the entry names. When no flag changed, as after an up/down swap, only the list box is
        /// rebuilt, so a manual order is kept.
        /// </summary>
        private void RedrawMarkersList()
        {
            var checkBoxes = getCheckBoxes();
            List<int> removList = new List<int>();
            List<int> addList = new List<int>();
            if (Markers == null)
                return;
            // Indexes `Markers` up to 13, so `Markers` needs at least as many entries as there are
            // checkboxes.
            for (int i = 0; i < checkBoxes.Length; i++)
            {
                if (checkBoxes[i].IsChecked == false && Markers[i].isUsed == true)
                {
                    Markers[i].isUsed = false;
                    removList.Add(i);
                }
                if (checkBoxes[i].IsChecked == true && Markers[i].isUsed == false)
                {
                    Markers[i].isUsed = true;
                    addList.Add(i);
                }
            }
            if (removList.Count > 0)
            {
                // Walks backwards so that `RemoveAt` does not shift entries that have not been
                // checked yet.
                for (int i = markersListCopy.Count - 1; i >= 0; i--)
                {
                    for (int j = 0; j < removList.Count; j++) {
                        if (markersListCopy[i].index == removList[j])
                        {
                            markersListCopy.RemoveAt(i);
                            break;
                        } 
                    }
                }
            }
            if (addList.Count > 0)
            {
                for (int i = 0; i < addList.Count; i++)
                {
                    int target = addList[i];
                    Markers_ListCopy item = new Markers_ListCopy();
                    // For entries 2, 3 and 9 and above, `TrimEnd` strips every trailing ';' and
                    // one is appended. Example: content "ABC;;" gives a name ending in "ABC;".
                    item.Name = Markers[target].Code + Markers[target].Content;
                    if (target == 2 || target == 3 || target >= 9) {
                        item.Name = item.Name.TrimEnd(';') + ";";
                    }
                    item.index = target;
                    // Inserts before the first entry whose `GetMarkerSortOrder` key is greater
                    // than the new one's, or appends if none is. Entries with an equal key
                    // therefore go after the existing ones.
                    var pos = markersListCopy.FindIndex(m => GetMarkerSortOrder(m.index) > GetMarkerSortOrder(target));
                    if (pos < 0)
                    {
                        markersListCopy.Add(item);
                    }
                    else
                    {
                        markersListCopy.Insert(pos, item);
                    }
                }
            }
            // `Items.Clear` drops the selection, which is why the up/down handlers set it again
            // afterwards.
            format_gs1_content.Items.Clear();
            foreach (var m in markersListCopy)
                format_gs1_content.Items.Add(m.Name);
        }
        /// <summary>
        /// Opens a nested settings window in "TEXT" mode seeded with entry 2's content and waits
        /// for it to close. It then stores the result and refreshes the displayed name if entry 2
        /// is currently in the list. If the entry is not in the list, only `Markers` changes, and
        /// the new content is used when the entry is later added.
        /// </summary>
        private async void Marker_10_Clicked(object? sender, RoutedEventArgs args)
        {
            int BaseIndex = 2;// Индекс строки в справочнике информации по ГС1 
            var WindowFieldFormatSettings = new K_FieldFormatSettings(this.mParent, "TEXT", Markers[BaseIndex].Content); 
            await WindowFieldFormatSettings.ShowDialog(this); // ожидаем закрытия окна настроек формата поля
            Markers[BaseIndex].Content = WindowFieldFormatSettings.result; // получаем результат от окне настроек формата
            for (int i = 0; i < markersListCopy.Count; i++)
            {
                if (markersListCopy[i].index == BaseIndex) {  // Нашли
                    markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content  + ";";
                    // Trims all trailing ';' and appends one, so the name always ends with exactly
                    // one.
                    markersListCopy[i].Name = markersListCopy[i]?.Name?.TrimEnd(';') + ";";
                    break;
                }
            }
            RedrawMarkersList();
        }
        /// <summary>
        /// Same flow as `Marker_10_Clicked`, but for entry 3.
        /// </summary>
        private async void Marker_21_Clicked(object? sender, RoutedEventArgs args)
        {

            int BaseIndex = 3;// Индекс строки в справочнике информации по ГС1 
            var WindowFieldFormatSettings = new K_FieldFormatSettings(this.mParent, "TEXT", Markers[BaseIndex].Content);
            await WindowFieldFormatSettings.ShowDialog(this); // ожидаем закрытия окна настроек формата поля
            Markers[BaseIndex].Content = WindowFieldFormatSettings.result; // получаем результат от окне настроек формата
            for (int i = 0; i < markersListCopy.Count; i++)
            {
                if (markersListCopy[i].index == BaseIndex) {  // Нашли
                    // Unlike the handler for entry 2, the name gets ';' appended with no trim, so
                    // content that already ends in ';' keeps both.
                    markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content + ";";
                    break;
                }
            }
            RedrawMarkersList(); 
        }
        /// <summary>
        /// Same flow as `Marker_21_Clicked`, but for entry 13.
        /// </summary>
        private async void Marker_99_Clicked(object? sender, RoutedEventArgs args)
        {

            int BaseIndex = 13;// Индекс строки в справочнике информации по ГС1 
            var WindowFieldFormatSettings = new K_FieldFormatSettings(this.mParent, "TEXT", Markers[BaseIndex].Content);
            await WindowFieldFormatSettings.ShowDialog(this); // ожидаем закрытия окна настроек формата поля
            Markers[BaseIndex].Content = WindowFieldFormatSettings.result; // получаем результат от окне настроек формата
            for (int i = 0; i < markersListCopy.Count; i++)
            {
                if (markersListCopy[i].index == BaseIndex) {  // Нашли
                    markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content + ";";
                    break;
                }
            }
            RedrawMarkersList(); 
        }
        /// <summary>
        /// Swaps the selected entry with the one above it and keeps it selected. An index below 1
        /// covers both no selection (-1) and the top row.
        /// </summary>
        private void FormatDatamatrixUp_Clicked(object? sender, RoutedEventArgs args)
        {
            int index = format_gs1_content.SelectedIndex;
            if (index < 1) 
                return;
            var m = markersListCopy[index-1];
            markersListCopy[index-1] = markersListCopy[index];
            markersListCopy[index] = m;
            // No checkbox changed, so this only relists the swapped order.
            RedrawMarkersList();
            this.format_gs1_content.SelectedIndex = index - 1;
        }
        /// <summary>
        /// Swaps the selected entry with the one below it. Nothing happens when there is no
        /// selection or the last row is selected.
        /// </summary>
        private void FormatDatamatrixDown_Clicked(object? sender, RoutedEventArgs args)
        {
            int index = format_gs1_content.SelectedIndex;
            if (index < 0 || index >= format_gs1_content.Items.Count - 1) 
                return;
            var m = markersListCopy[index + 1];
            markersListCopy[index + 1] = markersListCopy[index];
            markersListCopy[index] = m;
            RedrawMarkersList();
            this.format_gs1_content.SelectedIndex = index + 1;
        }
        /// <summary>
        /// Hides all five format panels.
        /// </summary>
        private void CloseAll()
        {
            format_text.IsVisible = false;
            format_datatime.IsVisible = false;
            format_gs1.IsVisible = false;
            format_ean.IsVisible = false;
            format_itf14.IsVisible = false;
        }
    }
}
