/*
 * Loads a stored field format string into the editor panel for its type, then turns the edited
 * panel back into a format string. FieldFormat_Show picks the panel from the type name and calls
 * the matching FillInfo method. For GS1 and DATAMATRIX, the content is split into "(nn)" pieces
 * held in markersListCopy and shown in format_gs1_content. The selection handlers rewrite those
 * pieces and Store_Clicked joins them again. The Markers array, created by FillInfoGS1, holds the
 * known codes with their current contents and is shared with the handlers. Store_Clicked validates
 * by type, copies a non-empty result into Field_Content and closes the window, while
 * Cancel_Clicked empties result first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using ShildConverter;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static Common.Common_Class;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        /// <summary>
        /// Rebuilds all GS1 state from Field_Content: the Markers table, the checkboxes, the GTIN
        /// and weight choices, and the ordered list of pieces. isQs gives the (21) entry a content
        /// of its own; FieldFormat_Show passes true for DATAMATRIX and false for GS1. isFilled is
        /// true only while this method runs.
        /// </summary>
        private void FillInfoGS1(bool isQs)
        {
            isFilled = true;
            markersListCopy.Clear();
            format_gs1_content.Items.Clear();
            // Positions in this array matter. Index 0 and 1 take the GTIN choice, index 6 takes
            // the weight choice, and index 2, 3 and 9 or above get a trailing ';' further down.
            Markers = new MarkerList.Marker[]
                            {
                                new MarkerList.Marker("(01)"),    // 0
                                new MarkerList.Marker("(02)"),    // 1
                                new MarkerList.Marker("(10)"),    // 2
                                new MarkerList.Marker("(21)",isQs?"&серия_чз&;":""),  // 3
                                new MarkerList.Marker("(11)","&ггммдд&"),    // 4
                                new MarkerList.Marker("(17)","&годен&"),    // 5
                                new MarkerList.Marker("(3103)"), // 6
                                new MarkerList.Marker("(8005)","&код_мрц&"),  // 7
                                new MarkerList.Marker("(37)","&колво&;"),    // 8
                                new MarkerList.Marker("(91)","&код91&;"),    // 9
                                new MarkerList.Marker("(92)","&код92&;"),    // 10
                                new MarkerList.Marker("(93)","&код93&;"),    // 11
                                new MarkerList.Marker("(98)","&короб_id&;"), // 12
                                new MarkerList.Marker("(99)")    // 13
                            };
            // The lookahead splits before each "(" and keeps the parenthesis.
            // "(01)&gtin&:14(21)&серия_чз&;" gives "", "(01)&gtin&:14" and "(21)&серия_чз&;". A
            // "(" inside a value also starts a new piece.
            string[] fields = Regex.Split(Field_Content, @"(?=\()");
            // Each checkbox and its isUsed flag only say whether some piece starts with that exact
            // code. A "(3102)" piece therefore leaves the (3103) box unchecked.
            format_gs1_01_checkbox.IsChecked = (Markers[0]).isUsed = fields.Any(p => p.StartsWith("(01)"));
            format_gs1_02_checkbox.IsChecked = (Markers[1]).isUsed = fields.Any(p => p.StartsWith("(02)"));
            format_gs1_10_checkbox.IsChecked = (Markers[2]).isUsed = fields.Any(p => p.StartsWith("(10)"));
            format_gs1_21_checkbox.IsChecked = (Markers[3]).isUsed = fields.Any(p => p.StartsWith("(21)"));
            format_gs1_11_checkbox.IsChecked = (Markers[4]).isUsed = fields.Any(p => p.StartsWith("(11)"));
            format_gs1_17_checkbox.IsChecked = (Markers[5]).isUsed = fields.Any(p => p.StartsWith("(17)"));
            format_gs1_310x_checkbox.IsChecked = (Markers[6]).isUsed = fields.Any(p => p.StartsWith("(3103)"));

            format_gs1_37_checkbox.IsChecked = (Markers[8]).isUsed = fields.Any(p => p.StartsWith("(37)"));
            format_gs1_91_checkbox.IsChecked = (Markers[9]).isUsed = fields.Any(p => p.StartsWith("(91)"));
            format_gs1_92_checkbox.IsChecked = (Markers[10]).isUsed = fields.Any(p => p.StartsWith("(92)"));
            format_gs1_93_checkbox.IsChecked = (Markers[11]).isUsed = fields.Any(p => p.StartsWith("(93)"));
            format_gs1_98_checkbox.IsChecked = (Markers[12]).isUsed = fields.Any(p => p.StartsWith("(98)"));
            format_gs1_99_checkbox.IsChecked = (Markers[13]).isUsed = fields.Any(p => p.StartsWith("(99)"));

            // The GTIN combo is refilled with three fixed choices before the match below, so a
            // stored value outside these three leaves it unselected.
            format_gs1_01.Items.Clear();
            format_gs1_01.Items.Add("&gtin&:14");

            format_gs1_01.Items.Add("&gtin2&:14");
            format_gs1_01.Items.Add("&gtin_заказа&:14");

            // This strips the leading "(nn)" code and one trailing ";". For example,
            // "(01)&gtin&:14" becomes "&gtin&:14". Every field is searched, not only the (01) one.
            string[] cleanedStrings = fields.Select(p => Regex.Replace(p, @"^\(\d+\)|;$", "").Trim())
                        .ToArray();
            // Picks the first choice found in any cleaned piece. It stores that choice as the
            // content of (01) if (01) is used, otherwise as the content of (02), even when (02) is
            // absent too.
            foreach (var item in format_gs1_01.Items)
            {
                string itemText = item?.ToString();
                // Contains is used rather than equality, so a piece with other text around the
                // marker still matches.
                if (itemText != null && cleanedStrings != null && cleanedStrings.Any(p => p?.Contains(itemText) ?? false))
                {
                    format_gs1_01.SelectedItem = item;
                    MarkerList.Marker marker = Markers[0].isUsed? Markers[0] : Markers[1];
                    if (marker != null)
                    {
                        marker.Content = itemText;
                    }
                    break;
                }
            }
            // Index 3 of format_gs1_qc shows the (21) button and hides the text box and the
            // no-check box. Every other index shows the fixed "&серия_чз&" text instead.
            if (format_gs1_qc.SelectedIndex != 3)
            {
                format_gs1_21_button.IsVisible = false;
                format_gs1_21_text.IsVisible = true;
                format_gs1_21_text.Text = "&серия_чз&";
                format_gs1_nocheck.IsVisible = true;
            }
            else
            {
                format_gs1_21_button.IsVisible = true;
                format_gs1_21_text.IsVisible = false;
                format_gs1_21_text.Text = "";
                format_gs1_nocheck.IsVisible = false;
            }

            // These boxes get fixed marker text and are not filled from Field_Content.
            format_gs1_11.Text = "&ггммдд&";
            format_gs1_17.Text = "&годен&";

            // Uses the same first-match rule as for GTIN, but the match always goes to Markers[6],
            // the (3103) entry.
            format_gs1_310x.Items.Clear();
            format_gs1_310x.Items.Add("&вес&:6");
            format_gs1_310x.Items.Add("&вес01&:6");
            format_gs1_310x.Items.Add("&вес02&:6");
            foreach (var item in format_gs1_310x.Items)
            {
                string itemText = item?.ToString();
                if (itemText != null && cleanedStrings != null && cleanedStrings.Any(p => p?.Contains(itemText) ?? false))
                {
                    format_gs1_310x.SelectedItem = item;
                    Markers[6].Content = itemText;
                    break;
                }
            }
            format_gs1_8005.Text = "&код_мрц&";
            format_gs1_8005.IsEnabled = false;
            format_gs1_37.Text = "&колво&";
            format_gs1_91.Text = "&код91&";
            format_gs1_92.Text = "&код92&";
            format_gs1_93.Text = "&код93&";
            format_gs1_98.Text = "&короб_id&";

            // Both are cleared again because the list is rebuilt from the split pieces. Pieces for
            // which Markers_ListCopy.Load returns null are skipped.
            markersListCopy.Clear();
            format_gs1_content.Items.Clear();
            foreach (string field in fields)
            {
                var v = Markers_ListCopy.Load(field);
                if (v != null)
                {
                    markersListCopy.Add(v);
                }
            }
            // Matches each loaded piece to a Markers index by its first four characters, taking
            // the first hit. For example, "(3103)&вес&:6" compares as "(310" and gets index 6, and
            // a "(8005)" piece gets index 7.
            for (int i=0; i<markersListCopy.Count; i++)
            {
                for(int j=0;j<Markers.Count();j++)
                {
                    if(markersListCopy[i] != null && markersListCopy[i].Name != null)
                    {
                        if (markersListCopy[i]?.Name?.Substring(0, 4) == Markers[j].Code.Substring(0, 4))
                        {
                            markersListCopy[i].index = j;
                            // Entries for (10), (21) and index 9 onward, that is (91) to (99), end
                            // with exactly one ';'. "(21)&серия_чз&" and "(21)&серия_чз&;;" both
                            // become "(21)&серия_чз&;".
                            if (j == 2 || j == 3 || j >= 9)
                                markersListCopy[i].Name = markersListCopy[i]?.Name?.TrimEnd(';') + ";";
                            break;
                        }
                    }
                }                
            }
            // The list is reordered by GetMarkerSortOrder of each index, and format_gs1_content is
            // filled in that order, so Store_Clicked later joins the pieces in sorted rather than
            // stored order.
            markersListCopy = markersListCopy.OrderBy(m => GetMarkerSortOrder(m.index)).ToList();
            foreach (var item in markersListCopy)
            {
                format_gs1_content.Items.Add(item.Name);
            }
            isFilled = false;
        }
        /// <summary>
        /// Maps the 12-character pattern back to one checked option. For EAN13+5 the first 12
        /// characters are the pattern and the rest is the add-on prefix. For example,
        /// "gggggggggggg12345" checks format_ean_gtin and puts "12345" into format_ean13p5.
        /// </summary>
        private void FillInfoEAN(bool isEan13p5)
        {
            // All options are cleared first, so a pattern that matches no case leaves none
            // checked.
            format_ean_246.IsChecked = false;
            format_ean_66prefix.IsChecked = false;
            format_ean_66plu.IsChecked = false;
            format_ean_dopean.IsChecked = false;
            format_ean_gtin.IsChecked = false;
			format_ean_dopgtin.IsChecked = false;
			format_ean_dopean_weight.IsChecked = false;

			string fields = "";
            if(isEan13p5)
            {
                // Content of 12 characters or fewer is used whole as the pattern, and the prefix
                // box is emptied.
                fields = Field_Content.Length > 12 ? Field_Content.Substring(0, 12) : Field_Content;
                format_ean13p5_text.IsEnabled = format_ean13p5.IsEnabled = true;
                format_ean13p5.Text = Field_Content.Length > 12? Field_Content.Substring(12): "";
            }
            else
            {
                fields = Field_Content;
                format_ean13p5_text.IsEnabled = format_ean13p5.IsEnabled = false;
			}

            switch (fields)
            {
                case "rrppppwwwwww":
                    format_ean_246.IsChecked = true;
                    break;
                case "ppppppwwwwww":
                    format_ean_66plu.IsChecked = true;
                    break;
                case "rrrrrrwwwwww":
                    format_ean_66prefix.IsChecked = true;
                    break;
                case "gggggggggggg":
                    format_ean_gtin.IsChecked = true;
                    break;
                case "eeeeeeeeeeee":
                    format_ean_dopean.IsChecked = true;
                    break;
                case "tttttttttttt":
                    format_ean_dopgtin.IsChecked = true;
                    break;
                case "eeeeeewwwwww":
                    format_ean_dopean_weight.IsChecked = true;
                    break;
            }
        }
        /// <summary>
        /// Restores the ITF14 prefix digit that Store_Clicked saves as SelectedIndex + 1, so a
        /// first character '3' selects index 2. Null or empty content falls back to '1' and index
        /// 0, and a non-digit also keeps the default 1. A '0' gives 0, which leaves the selection
        /// untouched.
        /// </summary>
        private void FillInfoITF()
        {
            int prefix = 1;
            char firstChar = Field_Content != null && Field_Content.Length > 0 ? Field_Content[0] : '1';
            if (Char.IsDigit(firstChar))
            {
                prefix = firstChar - '0';
            }
            if (prefix > 0 && prefix < 10)
            {
                format_itf14_prefix.SelectedIndex = prefix - 1;
            }
        }
        private void TextAddMarker_Clicked(object sender, RoutedEventArgs args)
        {
            // Returns when nothing is selected or the selected item is of another type.
            if (format_text_marker.SelectedItem is not FieldMarkers.Marker selectedMarker) return;

            // The marker's value is appended at the end of the text, not at the caret.
            format_text_content.Text += selectedMarker.value;

            if (!string.IsNullOrWhiteSpace(format_text_sign_count.Text))
            {
                // The length suffix is added only when the count parses as an integer. Otherwise
                // the marker is appended without ":n". For example, "&gtin&" with 14 gives
                // "&gtin&:14".
                if (!int.TryParse(format_text_sign_count.Text, out _)) return;

                format_text_content.Text += ":" + format_text_sign_count.Text;
            }
        }
        private void TextClearMarker_Clicked(object sender, RoutedEventArgs args)
        {
            format_text_content.Text = "";
        }
        /// <summary>
        /// Returns an X and Y pair for each format type. Types not listed, including an unknown
        /// name, keep the default 3 and 2.
        /// </summary>
        private WindowSize FieldFormat_WindowSize(string _field_format_type)
        {
            WindowSize _ws = new WindowSize
            {
                X = 3,
                Y = 2
            };
            switch (_field_format_type)
            {
                case "TEXT":
                case "SSCC":
                case "EAN8":
                    _ws.X = 2.5;
                    _ws.Y = 4;
                    break;
                case "DATATIME":
                    _ws.X = 3;
                    _ws.Y = 4;
                    break;
                case "DATAMATRIX":
                    _ws.X = 2;
                    _ws.Y = 1.3;
                    break;
                case "GS1":
                    _ws.X = 2;
                    _ws.Y = 1.3;
                    break;
                case "EAN13":
                case "EAN13+5":
                    _ws.X = 3;
                    _ws.Y = 1.3;
                    break;
                case "ITF14":
                    _ws.X = 4;
                    _ws.Y = 5;
                    break;
            }
            return _ws;
        }
        /// <summary>
        /// Shows the panel for the type and loads its current content. EAN8 presets the sign count
        /// to 7 before filling the text panel. For DATAMATRIX, CheckCSType runs after FillInfoGS1
        /// because it reads the format_gs1_content items that the fill creates. For GS1 the qc
        /// choice is set to 3 and locked after the fill.
        /// </summary>
        private void FieldFormat_Show(string _field_format_type)
        {
            switch (_field_format_type)
            {
                case "TEXT":
                case "SSCC":
                    format_text.IsVisible = true;
                    FillInfoText(FieldMarkers.MarkerApply.Text);
                    break;
                case "EAN8":
                    format_text.IsVisible = true;
                    format_text_sign_count.Text = "7";
                    FillInfoText(FieldMarkers.MarkerApply.Ean8);
                    break;
                case "DATATIME":
                    format_datatime.IsVisible = true;
                    break;
                case "DATAMATRIX":
                    format_gs1.IsVisible = true;
                    format_gs1_nocheck.IsVisible = true;
                    format_gs1_qc.IsEnabled = true;
                    FillInfoGS1(true);
                    CheckCSType();
                    break;
                case "GS1":
                    format_gs1.IsVisible = true;
                    format_gs1_nocheck.IsVisible = false;
                    FillInfoGS1(false);
                    format_gs1_qc.SelectedIndex = 3;
                    format_gs1_qc.IsEnabled = false;
                    break;
                case "EAN13":
                    format_ean.IsVisible = true;
                    FillInfoEAN(false);
                    break;
                case "EAN13+5":
                    format_ean.IsVisible = true;
                    FillInfoEAN(true);
                    break;
                case "ITF14":
                    format_itf14.IsVisible = true;
                    FillInfoITF();
                    break;
            }
        }
        /// <summary>
        /// Chooses format_gs1_qc from the leading codes of the listed items. Items starting (01),
        /// (21), (91), (92) give index 1, while (01), (10) give index 3.
        /// </summary>
        private void CheckCSType()
        {
            // Получаем список строк из format_gs1_content.Items с проверкой на null
            List<string> content = format_gs1_content.Items
                .OfType<object>()
                .Select(item => item?.ToString() ?? "")
                .Select(text => Regex.Match(text, @"^\(\d+\)"))
                .Where(match => match.Success)
                .Select(match => match.Value)
                .ToList();

            // Items without a leading "(digits)" are dropped before these tests, so a list made
            // only of such items counts as empty and gives index 0.
            bool isEmpty = content.Count == 0;
            bool matchesPattern1 = content.Count >= 3 && content[0] == "(01)" && content[1] == "(21)" && content[2] == "(93)";
            bool matchesPattern2 = content.Count >= 4 && content[0] == "(01)" && content[1] == "(21)" && content[2] == "(91)" && content[3] == "(92)";

            bool conditionF = content.Contains("(21)") || content.Contains("(91)") ||
                              content.Contains("(92)") || content.Contains("(93)");

            // The tests run in priority order. Empty content or (01)(21)(93) at the start gives 0.
            // (01)(21)(91)(92) gives 1. Any other use of (21), (91), (92) or (93) gives 2.
            // Everything else gives 3.
            if (matchesPattern1 || isEmpty)
            {
                format_gs1_qc.SelectedIndex = 0;
            }
            else if (matchesPattern2)
            {
                format_gs1_qc.SelectedIndex = 1;
            }
            else if (conditionF)
            {
                format_gs1_qc.SelectedIndex = 2;
            }
            else
            {
                format_gs1_qc.SelectedIndex = 3;
            }
        }

        /// <summary>
        /// Builds result for the current type, writes it to Field_Content only if it is non-empty,
        /// then closes. Every early return after a message box keeps the window open and leaves
        /// Field_Content unchanged.
        /// </summary>
        private void Store_Clicked(object sender, RoutedEventArgs args)
        {
            string _tmp;
            switch (Field_format_type)
            {
                case "TEXT":
                    result = format_text_content.Text != null ? format_text_content.Text : "";
                    break;
                case "SSCC":
                    result = format_text_content.Text != null ? format_text_content.Text : "";
                    if (result == "")
                    {
                        // An empty SSCC text falls back to this fixed template.
                        result = "1&gsp&:9&номер&:3&короб&:4";
                    }
                    break;
                case "DATATIME":
                    _tmp = "";
                    // Each dropdown index maps to one format string. No selection, or an index
                    // above 5, leaves result empty, so Field_Content keeps its old value.
                    switch (format_datatime_marker.SelectedIndex)
                    {
                        case 0:
                            _tmp = "D-M-Y";
                            break;
                        case 1:
                            _tmp = "D-M-y";
                            break;
                        case 2:
                            _tmp = "D-M-Y h:m";
                            break;
                        case 3:
                            _tmp = "D-M-Y h:m:s";
                            break;
                        case 4:
                            _tmp = "&ддмм&";
                            break;
                        case 5:
                            _tmp = "&ммдд&";
                            break;
                    }
                    result = _tmp;
                    break;
                case "DATAMATRIX":
                    _tmp = "";
                    // These checks run only when format_gs1_nocheck is not ticked and the qc
                    // choice is not 3. Otherwise the pieces are joined without validation.
                    if (format_gs1_nocheck.IsChecked != true &&
                        format_gs1_qc.SelectedIndex != 3)
                    {
                        if (format_gs1_01.SelectedIndex == -1)
                        {
                            MessageBoxShow(mParent, "Выберите формат значения GTIN", "Ошибка формата ЧЗ");
                            return;
                        }
                        if (format_gs1_310x_checkbox.IsChecked == true && format_gs1_310x.SelectedIndex == -1)
                        {
                            MessageBoxShow(mParent, "Выберите формат значения (310x) Веса нетто", "Ошибка формата ЧЗ");
                            return;
                        }
                        // Получаем список найденных маркеров (01), (21), (93), (91), (92)
                        List<string> foundMarkers = markersListCopy?
                            .Select(m => Regex.Match(m?.Name ?? "", @"^\(\d+\)"))
                            .Where(m => m.Success)
                            .Select(m => m.Value)
                            .ToList() ?? new List<string>();

                        // Проверяем, соответствуют ли найденные маркеры одной из нужных комбинаций
                        bool isValidFormat =
                            (foundMarkers.Count >= 2 && foundMarkers[0] == "(01)" && foundMarkers[1] == "(21)") &&
                            ((foundMarkers.Count == 2) || // (01)(21)
                            (foundMarkers.Count >= 3 && foundMarkers[2] == "(93)") || // (01)(21)(93)
                            (foundMarkers.Count >= 4 && foundMarkers[2] == "(91)" && foundMarkers[3] == "(92)")); // (01)(21)(91)(92)

                        // The codes are checked in the current order of markersListCopy.
                        // (01)(21)(10) fails because the count is 3, the third code is not (93)
                        // and there is no fourth code.
                        if (!isValidFormat)
                        {
                            MessageBoxShow(mParent, "Первые маркеры должны быть: (01)(21), (01)(21)(93) или (01)(21)(91)(92)", "Ошибка формата ЧЗ");
                            return;
                        }
                    }

                    // Pieces are joined in list order, and every trailing ';' at the end is
                    // removed. "(01)&gtin&:14" and "(21)&серия_чз&;" give
                    // "(01)&gtin&:14(21)&серия_чз&", which FillInfoGS1 can split again before each
                    // "(".
                    foreach (var man in markersListCopy)
                    {
                        _tmp += man.Name;
                    }
                    result = _tmp.TrimEnd(';');
                    break;
                case "GS1":
                    _tmp = "";
                    // GS1 is joined the same way but never validated.
                    foreach (var man in markersListCopy)
                    {
                        _tmp += man.Name;
                    }
                    result = _tmp.TrimEnd(';');
                    break;
                case "EAN13":
                    _tmp = "";
                    // The first checked option in this order wins. With none checked, result is
                    // empty and Field_Content is left as it was.
                    if (format_ean_246.IsChecked == true)
                    {
                        _tmp = "rrppppwwwwww";
                    }
                    else if (format_ean_66plu.IsChecked == true)
                    {
                        _tmp = "ppppppwwwwww";
                    }
                    else if (format_ean_66prefix.IsChecked == true)
                    {
                        _tmp = "rrrrrrwwwwww";
                    }
                    else if (format_ean_gtin.IsChecked == true)
                    {
                        _tmp = "gggggggggggg";
                    }
                    else if (format_ean_dopean.IsChecked == true)
                    {
                        _tmp = "eeeeeeeeeeee";
                    }
                    else if (format_ean_dopean_weight.IsChecked == true)
                    {
                        _tmp = "eeeeeewwwwww";
                    }
					else if (format_ean_dopgtin.IsChecked == true)
					{
						_tmp = "tttttttttttt";
					}
					result = _tmp;
                    break;
                case "EAN13+5":
				{
					string checkBoxMode = "";
					if (format_ean_246.IsChecked == true)
						checkBoxMode = "rrppppwwwwww";
					else if (format_ean_66plu.IsChecked == true)
						checkBoxMode = "ppppppwwwwww";
					else if (format_ean_66prefix.IsChecked == true)
						checkBoxMode = "rrrrrrwwwwww";
					else if (format_ean_gtin.IsChecked == true)
						checkBoxMode = "gggggggggggg";
					else if (format_ean_dopean.IsChecked == true)
						checkBoxMode = "eeeeeeeeeeee";
					else if (format_ean_dopean_weight.IsChecked == true)
						checkBoxMode = "eeeeeewwwwww";
					else if (format_ean_dopgtin.IsChecked == true)
						checkBoxMode = "tttttttttttt";
					// With no option chosen, nothing is stored but the window still closes.
					if (checkBoxMode == "")
					{
						result = "";
						break;
					}

					string prefix = format_ean13p5.Text?.Trim() ?? "";
					if (string.IsNullOrEmpty(prefix))
					{
						MessageBoxShow(mParent, "Заполните префикс кода");
						return;
					}
					// The prefix must be "&дата&", "&годен&" or exactly five digits. "12345"
					// passes, while "1234" or "1234a" shows the message and keeps the window open.
					bool isValidPrefix = prefix == "&дата&" || prefix == "&годен&" || (prefix.Length == 5 && prefix.All(char.IsDigit));
					if (!isValidPrefix)
					{
						MessageBoxShow(mParent, "Префикс кода должен содержать &дата&, &годен& или 5 цифр");
						return;
					}
					// For example, "rrppppwwwwww12345" is produced, the form that FillInfoEAN
					// splits after 12 characters.
					result = checkBoxMode + prefix;
                    break;
				}
				case "EAN8":
				{
					result = format_text_content.Text ?? "";
					if (string.IsNullOrWhiteSpace(result))
						break;
					string error;
					// Markers are expanded with newly made production, order and GS1 objects only
					// to measure the length. The stored result is the unexpanded text.
					string eanResult = DataConvert.ReplaceMarkerWithLength(result, new ProductionClass(0), new OrderClass(), new GS1_Content(), 0, "EAN8", PrintTarget.Local, false, out error);
					string truncated = (eanResult ?? "").Trim();
					// This message does not return, so control leaves the switch, stores result
					// and closes.
					if (truncated.Length != 7)
					{
						MessageBoxShow(mParent, "EAN8 должен содержать 7 знаков!");
					}
					break;
				}
				case "ITF14":
                    // Stores the prefix digit as SelectedIndex + 1, so index 2 gives "3". With no
                    // selection, result is not set here.
                    if (format_itf14_prefix.SelectedIndex != -1)
                    {
                        int prefix = format_itf14_prefix.SelectedIndex + 1;
                        result = prefix.ToString();
                    }
                    break;
            }
            // An empty or null result leaves Field_Content unchanged.
            if (result != null && result != "")
            {
				Field_Content = result;
			}

			Close();
        }

        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            // result is emptied so that it holds no format once the window closes, and
            // Field_Content is not touched.
            result = "";
            Close();
        }

        /// <summary>
        /// Returns until FillInfoGS1 has created Markers. The chosen GTIN becomes the content of
        /// both (01) and (02), and then only the first listed entry that starts with either code is
        /// rewritten. For example, choosing "&amp;gtin2&amp;:14" turns "(01)&amp;gtin&amp;:14" into
        /// "(01)&amp;gtin2&amp;:14".
        /// </summary>
        private void Format_Gs_01_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (Markers == null)
            {
                return;
            }
            // No selection yields empty content, so the rewritten entry keeps only its code.
            string content = format_gs1_01.SelectedIndex >= 0 ? format_gs1_01.SelectedItem.ToString() : "";
            Markers[0].Content = Markers[1].Content = content;
            for (int i=0;i<markersListCopy.Count;i++)
            {
                if(markersListCopy[i]?.Name?.Substring(0, 4) == "(01)")
                {
                    markersListCopy[i].Name = Markers[0].Code + Markers[0].Content;
                    break;
                }
                else if (markersListCopy[i]?.Name?.Substring(0, 4) == "(02)")
                {
                    markersListCopy[i].Name = Markers[1].Code + Markers[1].Content;
                    break;
                }
            }
            RedrawMarkersList();
        }

        /// <summary>
        /// Updates the weight piece. The four-character compare with "(310" matches any (310x)
        /// entry, and the rewritten entry takes the code held in Markers[6], which is built from
        /// "(3103)".
        /// </summary>
        private void Format_Gs_31_Changed(object sender, SelectionChangedEventArgs args)
        {
            string content = format_gs1_310x.SelectedIndex >= 0 ? format_gs1_310x.SelectedItem.ToString() : "";
            Markers[6].Content = content;
            for (int i = 0; i < markersListCopy.Count; i++)
            {
                if (markersListCopy[i]?.Name?.Substring(0, 4) == "(310")
                {
                    markersListCopy[i].Name = Markers[6].Code + Markers[6].Content;
                    break;
                }
            }
            RedrawMarkersList();
        }
    }
}
