/*
 * Handles the GS1 part of the field format dialog. A quality-choice combo box presets and locks
 * the application-identifier check boxes, and each check box toggles a marker in the shared
 * Markers array. The check box order in getCheckBoxes matches the Markers positions and the
 * indexes in CheckBox_Changed, so box i drives Markers[i]. RedrawMarkersList syncs each
 * Markers[i].isUsed with its box, edits markersListCopy to match, and repaints format_gs1_content
 * from that list. The up/down buttons reorder that list and the marker buttons rename entries in
 * it. CheckProcessingEnable stops check box events raised by this code from running the handler
 * again.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4.Views;

public partial class K_FieldFormatSettings : Window
{
    void QC_Changed(object sender, SelectionChangedEventArgs e)
    {
        // FillInfoGS1 runs only while isFilled is false, and its argument is true for every choice
        // except index 3.
        if (!isFilled) { FillInfoGS1(format_gs1_qc.SelectedIndex != 3); }

        // Choices 0 and 1 force a fixed set of identifiers and disable the boxes so the user can't
        // change them; choices 2 and 3 enable them again.
        if (format_gs1_qc.SelectedIndex == 0)
        {
            // Preset 0 selects 01, 21 and 93 and clears 02, 91 and 92; every other box keeps its
            // current state.
            format_gs1_01_checkbox.IsChecked = true;
            format_gs1_21_checkbox.IsChecked = true;
            format_gs1_93_checkbox.IsChecked = true;

            format_gs1_02_checkbox.IsChecked = false;
            format_gs1_91_checkbox.IsChecked = false;
            format_gs1_92_checkbox.IsChecked = false;

            // Only the boxes in this array, plus 98 and 99 below, get disabled.
            CheckBox[] checkBoxes = new CheckBox[]
            {
            format_gs1_93_checkbox, format_gs1_92_checkbox, format_gs1_91_checkbox, format_gs1_37_checkbox,
            format_gs1_17_checkbox, format_gs1_11_checkbox, format_gs1_21_checkbox, format_gs1_10_checkbox,
            format_gs1_02_checkbox, format_gs1_01_checkbox
            };

            format_gs1_99_checkbox.IsEnabled = format_gs1_98_checkbox.IsEnabled = false;
            foreach (CheckBox checkbox in checkBoxes)
            {
                checkbox.IsEnabled = false;
            }

        }
        else if (format_gs1_qc.SelectedIndex == 1)
        {
            // Preset 1 selects 01, 21, 91 and 92 and clears 02 and 93.
            format_gs1_01_checkbox.IsChecked = true;
            format_gs1_21_checkbox.IsChecked = true;
            format_gs1_91_checkbox.IsChecked = true;
            format_gs1_92_checkbox.IsChecked = true;

            format_gs1_02_checkbox.IsChecked = false;
            format_gs1_93_checkbox.IsChecked = false;

            CheckBox[] checkBoxes = new CheckBox[]
            {
            format_gs1_93_checkbox, format_gs1_92_checkbox, format_gs1_91_checkbox, format_gs1_37_checkbox,
            format_gs1_17_checkbox, format_gs1_11_checkbox, format_gs1_21_checkbox, format_gs1_10_checkbox,
            format_gs1_02_checkbox, format_gs1_01_checkbox
            };

            format_gs1_99_checkbox.IsEnabled = format_gs1_98_checkbox.IsEnabled = false;
            foreach (CheckBox checkbox in checkBoxes)
            {
                checkbox.IsEnabled = false;
            }
        }
        else if (format_gs1_qc.SelectedIndex == 2 || format_gs1_qc.SelectedIndex == 3)
        {
            // For choices 2 and 3 the same boxes are enabled again so identifiers can be picked
            // freely; their checked state is left as it is.
            CheckBox[] checkBoxes = new CheckBox[]
           {
               format_gs1_93_checkbox, format_gs1_92_checkbox, format_gs1_91_checkbox, format_gs1_37_checkbox,
               format_gs1_17_checkbox, format_gs1_11_checkbox, format_gs1_21_checkbox, format_gs1_10_checkbox,
               format_gs1_02_checkbox, format_gs1_01_checkbox
           };

            format_gs1_99_checkbox.IsEnabled = format_gs1_98_checkbox.IsEnabled = true;
            foreach (CheckBox checkbox in checkBoxes)
            {
                checkbox.IsEnabled = true;
            }
        }

        // The no-check option is hidden only for choice 3.
        format_gs1_nocheck.IsVisible = format_gs1_qc.SelectedIndex != 3;
    }

    void CheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked further down raises this handler again; the flag makes those nested
        // calls return at once, and it is only restored after the redraw.
        if (!CheckProcessingEnable) { return; }

        int index = -1;
        CheckBox checkBox = sender as CheckBox;
        if (checkBox is null) { return; }

        // Maps the sender's name to its Markers position; these numbers must match the order in
        // getCheckBoxes. An unknown name leaves index at -1, and the method then returns.
        switch (checkBox.Name)
        {
            case "format_gs1_01_checkbox": index = 0; break;
            case "format_gs1_02_checkbox": index = 1; break;
            case "format_gs1_10_checkbox": index = 2; break;
            case "format_gs1_21_checkbox": index = 3; break;
            case "format_gs1_11_checkbox": index = 4; break;
            case "format_gs1_17_checkbox": index = 5; break;
            case "format_gs1_310x_checkbox": index = 6; break;
            case "format_gs1_8005_checkbox": index = 7; break;
            case "format_gs1_37_checkbox": index = 8; break;
            case "format_gs1_91_checkbox": index = 9; break;
            case "format_gs1_92_checkbox": index = 10; break;
            case "format_gs1_93_checkbox": index = 11; break;
            case "format_gs1_98_checkbox": index = 12; break;
            case "format_gs1_99_checkbox": index = 13; break;
        }

        if (Markers == null || index < 0 || index > Markers.Count()) { return; }

        CheckProcessingEnable = false;
        // Boxes 01 and 02 exclude each other: checking one clears the other. For example, ticking
        // 02 while 01 is ticked unticks 01 before the redraw.
        if (index == 0)
        {
            if (checkBox.IsChecked == true)
            {
                if (format_gs1_02_checkbox.IsChecked == true)
                {
                    format_gs1_02_checkbox.IsChecked = false;
                }
            }
        }
        if (index == 1)
        {
            if (checkBox.IsChecked == true)
            {
                if (format_gs1_01_checkbox.IsChecked == true)
                {
                    format_gs1_01_checkbox.IsChecked = false;
                }
            }
        }

        RedrawMarkersList();
        CheckProcessingEnable = true;
    }

    /// <summary>
    /// Builds a new array in which position i is the box for Markers[i]. RedrawMarkersList depends
    /// on this order, so a new box must go at its matching Markers position.
    /// </summary>
    CheckBox[] getCheckBoxes()
    {
        CheckBox[] checkBoxes = new CheckBox[]
        {
            format_gs1_01_checkbox, format_gs1_02_checkbox, format_gs1_10_checkbox, format_gs1_21_checkbox,
            format_gs1_11_checkbox, format_gs1_17_checkbox, format_gs1_310x_checkbox, format_gs1_8005_checkbox,
            format_gs1_37_checkbox, format_gs1_91_checkbox, format_gs1_92_checkbox, format_gs1_93_checkbox,
            format_gs1_98_checkbox, format_gs1_99_checkbox
        };

        return checkBoxes;
    }

    void RedrawMarkersList()
    {
        CheckBox[] checkBoxes = getCheckBoxes();

        List<int> uncheckIDs = new List<int>();
        List<int> checkIDs = new List<int>();

        if (Markers == null) { return; }

        // Only boxes whose state differs from Markers[i].isUsed are recorded, so a call with no
        // changes just repaints the list.
        for (int i = 0; i < checkBoxes.Length; i++)
        {
            if (checkBoxes[i].IsChecked == false && Markers[i].isUsed)
            {
                Markers[i].isUsed = false;
                uncheckIDs.Add(i);
            }
            if (checkBoxes[i].IsChecked == true && !Markers[i].isUsed)
            {
                Markers[i].isUsed = true;
                checkIDs.Add(i);
            }
        }

        if (uncheckIDs.Count > 0)
        {
            // Walks backward so that RemoveAt doesn't shift entries that have not been visited
            // yet.
            for (int i = markersListCopy.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < uncheckIDs.Count; j++)
                {
                    if (markersListCopy[i].index == uncheckIDs[j])
                    {
                        markersListCopy.RemoveAt(i);
                        break;
                    }
                }
            }

        }
        if (checkIDs.Count > 0)
        {
            for (int i = 0; i < checkIDs.Count; i++)
            {
                int id = checkIDs[i];

                Markers_ListCopy list = new Markers_ListCopy();
                // Entries for ids 2, 3 and 9 and up end in exactly one semicolon, because TrimEnd
                // first drops all trailing ones; a name such as "X;;" becomes "X;".
                list.Name = Markers[id].Code + Markers[id].Content;
                if (id == 2 || id == 3 || id >= 9)
                {
                    list.Name = list.Name.TrimEnd(';') + ";";
                }
                list.index = id;

                // The new entry goes in before the first entry, searching from the top, whose sort
                // order is greater than its own. If there is none, it is appended. Entries the
                // user has moved keep their places.
                int insertIndex = markersListCopy.FindIndex(m => GetMarkerSortOrder(m.index) > GetMarkerSortOrder(id));
                if (insertIndex < 0)
                {
                    markersListCopy.Add(list);
                }
                else
                {
                    markersListCopy.Insert(insertIndex, list);
                }
            }
        }

        // The list box is rebuilt from markersListCopy each time. Callers that want to keep a
        // selection set it again after this call.
        format_gs1_content.Items.Clear();
        foreach (Markers_ListCopy markers_ListCopy in markersListCopy)
        {
            format_gs1_content.Items.Add(markers_ListCopy.Name);
        }
    }

    async void Marker_10_Clicked(object sender, RoutedEventArgs args)
    {
        // Opens a nested text-format dialog for marker 10 (Markers[2]) filled with its current
        // content and waits until it closes; the returned result then replaces that content.
        int BaseIndex = 2;
        K_FieldFormatSettings format_settings = new K_FieldFormatSettings(mParent, "TEXT", Markers[BaseIndex].Content);
        await format_settings.ShowDialog(this);

        Markers[BaseIndex].Content = format_settings.result;

        for (int i = 0; i < markersListCopy.Count; i++)
        {
            if (markersListCopy[i].index == BaseIndex)
            {
                // The entry's name is rebuilt and cut to one trailing semicolon. Because isUsed is
                // unchanged, the following redraw only repaints the list.
                markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content + ";";
                markersListCopy[i].Name = markersListCopy[i]?.Name?.TrimEnd(';') + ";";
                break;
            }
        }

        RedrawMarkersList();
    }

    async void Marker_21_Clicked(object sender, RoutedEventArgs args)
    {
        // Same flow for marker 21 at Markers[3]; here a semicolon is appended to the name without
        // trimming.
        int BaseIndex = 3;
        K_FieldFormatSettings format_settings = new K_FieldFormatSettings(mParent, "TEXT", Markers[BaseIndex].Content);
        await format_settings.ShowDialog(this);

        Markers[BaseIndex].Content = format_settings.result;

        for (int i = 0; i < markersListCopy.Count; i++)
        {
            if (markersListCopy[i].index == BaseIndex)
            {
                markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content + ";";
                break;
            }
        }

        RedrawMarkersList();
    }

    async void Marker_99_Clicked(object sender, RoutedEventArgs args)
    {
        // Same flow for marker 99 at Markers[13].
        int BaseIndex = 13;
        K_FieldFormatSettings format_settings = new K_FieldFormatSettings(mParent, "TEXT", Markers[BaseIndex].Content);
        await format_settings.ShowDialog(this);

        Markers[BaseIndex].Content = format_settings.result;

        for (int i = 0; i < markersListCopy.Count; i++)
        {
            if (markersListCopy[i].index == BaseIndex)
            {
                markersListCopy[i].Name = Markers[BaseIndex].Code + Markers[BaseIndex].Content + ";";
                break;
            }
        }

        RedrawMarkersList();
    }

    void FormatDatamatrixUp_Clicked(object sender, RoutedEventArgs args)
    {
        // List box positions equal markersListCopy positions, since the box is filled from that
        // list in order. Nothing happens for the top entry or when nothing is selected (-1).
        int index = format_gs1_content.SelectedIndex;
        if (index < 1)
        {
            return;
        }

        // Swaps the selected entry with the one above it.
        var temp = markersListCopy[index - 1];
        markersListCopy[index - 1] = markersListCopy[index];
        markersListCopy[index] = temp;

        RedrawMarkersList();
        // The selection follows the moved entry.
        format_gs1_content.SelectedIndex = index - 1;
    }

    void FormatDatamatrixDown_Clicked(object sender, RoutedEventArgs args)
    {
        int index = format_gs1_content.SelectedIndex;
        // Returns for the last entry and when nothing is selected, so index + 1 always stays
        // inside the list.
        if (index < 0 || index >= format_gs1_content.Items.Count - 1)
        {
            return;
        }

        var temp = markersListCopy[index + 1];
        markersListCopy[index + 1] = markersListCopy[index];
        markersListCopy[index] = temp;

        RedrawMarkersList();
        format_gs1_content.SelectedIndex = index + 1;
    }

    /// <summary>
    /// Hides all five format panels; none of them is shown again here.
    /// </summary>
    void CloseAll()
    {
        format_text.IsVisible = false;
        format_datatime.IsVisible = false;
        format_gs1.IsVisible = false;
        format_ean.IsVisible = false;
        format_itf14.IsVisible = false;
    }
}
