/*
 * Fills one format tab of the window from Field_Content and, on Store, builds a new format string
 * from that tab into result. FieldFormat_Show chooses the tab by type name and calls the matching
 * Fill method. For GS1 and DataMatrix content, FillInfoGS1 splits the string into coded pieces,
 * sets the checkboxes and combo boxes, and rebuilds markersListCopy as a sorted list. That list is
 * shared: Format_Gs_01_Changed rewrites entries in it, and Store_Clicked concatenates it into the
 * result. Store writes a non-empty result back to Field_Content, while Cancel clears result; both
 * then close the window.
 */
using System.Data.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using lable_redo_v4.Common;
using System.Linq;
using ShildConverter;
using lable_redo_v4.Models.VarelyModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using static lable_redo_v4.Common.PrinterStruct;
using static lable_redo_v4.Common.VarelyNomenclature;
using static lable_redo_v4.Common.FieldMarkers;
using static Common.Production;
using lable_redo_v4.Models;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Avalonia.Controls.Window
    {
        #region вкладка GS1
        /// <summary>
        /// Runs every step with isFilled held true until the last line resets it. The Markers array
        /// built here is indexed by position further down, so its order must match those indices.
        /// The isQs flag only changes the default content of (21).
        /// </summary>
        private void FillInfoGS1(bool isQs)   // заполняем элементы формы информацией из поля
        {
            isFilled = true;
            markersListCopy.Clear();                     // скидываем все добавленные маркеры
            ((ItemsControl)format_gs1_content).Items.Clear();      // разбираем содержимое поля на отдельные маркеры и записываем в отдельный список
            // Index 7, (8005), gets no checkbox in the code below. Indices 2, 3 and 9 and above
            // get a forced trailing ";" when the list is grouped.
            Markers =  new K_FieldFormatSettings.MarkerList.Marker[] {            // создаем список маркеров, которые мы будем проверять
                                                                new K_FieldFormatSettings.MarkerList.Marker("(01)"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(02)"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(10)"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(21)", isQs ? "&серия_чз&;" : ""),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(11)", "&ггммдд&"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(17)", "&годен&"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(3103)"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(8005)", "&код_мрц&"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(37)", "&колво&;"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(91)", "&код91&;"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(92)", "&код92&;"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(93)", "&код93&;"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(98)", "&короб_id&;"),
                                                                new K_FieldFormatSettings.MarkerList.Marker("(99)")
                                                              };
            // The lookahead split keeps each "(" at the start of its piece, so
            // "(01)&gtin&:14(21)&серия_чз&;" gives "(01)&gtin&:14" and "(21)&серия_чз&;". Text
            // before the first "(" becomes a piece of its own.
            string[] markers = Regex.Split(Field_Content, "(?=\\()");    // разбиваем информацию поля по найденным в нем знакам (01), (02) и т.д.
            // Each checkbox and the matching Markers[i].isUsed get the same value, which is true
            // when any piece starts with that code. For example, the piece "(3103)&вес&:6" checks
            // only the 310x box.
            format_gs1_01_checkbox.IsChecked = Markers[0].isUsed = markers.Any(p => p.StartsWith("(01)"));     // смотрим, какие из них есть в поле и ставим для них галочки
            format_gs1_02_checkbox.IsChecked = Markers[1].isUsed = markers.Any(p => p.StartsWith("(02)"));   
            format_gs1_10_checkbox.IsChecked = Markers[2].isUsed = markers.Any(p => p.StartsWith("(10)"));  
            format_gs1_21_checkbox.IsChecked = Markers[3].isUsed = markers.Any(p => p.StartsWith("(21)"));  
            format_gs1_11_checkbox.IsChecked = Markers[4].isUsed = markers.Any(p => p.StartsWith("(11)"));  
            format_gs1_17_checkbox.IsChecked = Markers[5].isUsed = markers.Any(p => p.StartsWith("(17)"));   
            format_gs1_310x_checkbox.IsChecked = Markers[6].isUsed = markers.Any(p => p.StartsWith("(3103)"));
            format_gs1_37_checkbox.IsChecked = Markers[8].isUsed = markers.Any(p => p.StartsWith("(37)"));   
            format_gs1_91_checkbox.IsChecked = Markers[9].isUsed = markers.Any(p => p.StartsWith("(91)"));   
            format_gs1_92_checkbox.IsChecked = Markers[10].isUsed = markers.Any(p => p.StartsWith("(92)"));  
            format_gs1_93_checkbox.IsChecked = Markers[11].isUsed = markers.Any(p => p.StartsWith("(93)"));  
            format_gs1_98_checkbox.IsChecked = Markers[12].isUsed = markers.Any(p => p.StartsWith("(98)"));  
            format_gs1_99_checkbox.IsChecked = Markers[13].isUsed = markers.Any(p => p.StartsWith("(99)"));   
            // --- далее заполняем содержимое внутри самих маркеров
            ((ComboBox)format_gs1_01).Items.Clear();
            ((ComboBox)format_gs1_01).Items.Add("&gtin&:14");
            ((ComboBox)format_gs1_01).Items.Add("&gtin2&:14");
            ((ComboBox)format_gs1_01).Items.Add("&gtin_заказа&:14");
            // Strips a leading "(digits)" and one trailing ";" from each piece, then trims it. For
            // example, "(21)&серия_чз&;" becomes "&серия_чз&" and "(01)&gtin&:14" becomes
            // "&gtin&:14".
            string[] markers_only = markers.Select(p => Regex.Replace(p, @"^\(\d+\)|;$", "").Trim()).ToArray(); // содержимое маркеров без имен внутри ()
            foreach (var item in ((ComboBox)format_gs1_01).Items)
            {
                string itemText = item?.ToString();
                // Takes the first combo item, in Items order, that occurs inside any stripped
                // piece. "&gtin&:14" is not a substring of "&gtin2&:14", so the GTIN variants
                // cannot match each other by accident.
                if (itemText != null && markers_only.Any(p => p?.Contains(itemText) ?? false)) // сравнение выбранного варианта с содержимым маркеров
                {
                    ((SelectingItemsControl)format_gs1_01).SelectedItem = item; // выбираем в выпадающем списке
                    // The chosen GTIN text goes to (01) when it is used, and otherwise to (02),
                    // even if (02) is absent from the field.
                    K_FieldFormatSettings.MarkerList.Marker gtinMarker = Markers[0].isUsed ? Markers[0] : Markers[1];
                    if (gtinMarker != null) gtinMarker.Content = itemText;
                    break;
                }
            }
            // Reads the quality-code combo as it stands at this moment. Index 3 shows the (21)
            // button, hides the no-check option and blanks the serial text. Any other index shows
            // the fixed serial placeholder instead.
            if (((SelectingItemsControl)format_gs1_qc).SelectedIndex != 3)
            {
                ((Avalonia.Visual)format_gs1_21_button).IsVisible = false;
                ((Avalonia.Visual)format_gs1_21_text).IsVisible = true;
                format_gs1_21_text.Text = "&серия_чз&";
                ((Avalonia.Visual)format_gs1_nocheck).IsVisible = true;
            }
            else
            {
                ((Avalonia.Visual)format_gs1_21_button).IsVisible = true;
                ((Avalonia.Visual)format_gs1_21_text).IsVisible = false;
                format_gs1_21_text.Text= "";
                ((Avalonia.Visual)format_gs1_nocheck).IsVisible = false;
            }
            // These text boxes always get their fixed placeholders, whatever content the field
            // holds.
            format_gs1_11.Text = "&ггммдд&";
            format_gs1_17.Text = "&годен&";
            ((ComboBox)format_gs1_310x).Items.Clear();
            ((ComboBox)format_gs1_310x).Items.Add("&вес&:6");
            ((ComboBox)format_gs1_310x).Items.Add("&вес01&:6");
            ((ComboBox)format_gs1_310x).Items.Add("&вес02&:6");
            // Picks the weight format in the same way as the GTIN combo and stores it on
            // Markers[6], the (3103) marker.
            foreach (var item in ((ComboBox)format_gs1_310x).Items)
            {
                string itemText = item?.ToString();
                if (itemText != null && markers_only.Any(p => p?.Contains(itemText) ?? false)) // сравнение выбранного варианта с содержимым маркеров
                {
                    ((SelectingItemsControl)format_gs1_310x).SelectedItem = item; // выбираем в выпадающем списке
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
            // The displayed list and the copy are rebuilt from scratch, so entries from an earlier
            // call do not pile up.
            markersListCopy.Clear();
            ((ItemsControl)format_gs1_content).Items.Clear();
            foreach (string m in markers)
            {
                // Pieces for which Load returns null are left out. This can include the piece
                // holding any text before the first "(".
                Markers_ListCopy marker = Markers_ListCopy.Load(m);
                if (marker != null) markersListCopy.Add(marker);
            }
            // Matches on the first four characters only. Because "(3103)" shortens to "(310", any
            // "(310x)" piece is assigned index 6, and a shorter code such as "(01)" must match in
            // full. A piece that matches no code keeps whatever index Load gave it.
            for (int i = 0; i < markersListCopy.Count; i++)          // проходимся по всем и группируем и сортируем
                for (int t = 0; t < Markers.Count(); t++)
                    if (markersListCopy[i]?.Name != null)
                        if (markersListCopy[i]?.Name.Substring(0, 4) == Markers[t].Code.Substring(0, 4))
                        {
                            markersListCopy[i].index = t;
                            // Uses |, which evaluates all three tests, but the result is the same
                            // as with ||. TrimEnd followed by ";" leaves exactly one trailing
                            // semicolon: "(10)abc" becomes "(10)abc;" and "(21)x;;" becomes
                            // "(21)x;". Index 8, (37), is not included.
                            if (t == 2 | t == 3 | t >= 9) // для маркеров (10), (21), (91), (92), (93), (98) и (99)
                            {
                                markersListCopy[i].Name = markersListCopy[i]?.Name?.TrimEnd(';') + ";";
                            }
                            break;
                        }
            // OrderBy is a stable sort, so pieces with equal sort keys keep their order from the
            // field.
            markersListCopy = markersListCopy.OrderBy(m => GetMarkerSortOrder(m.index)).ToList();
            foreach (Markers_ListCopy m in markersListCopy)                        // добавляем в поля заполненные маркеры
                ((ItemsControl)format_gs1_content).Items.Add(m.Name);
            isFilled = false;
        }      //  заполняем элементы формы информацией из поля
        #endregion

        #region вкладка EAN
        /// <summary>
        /// Splits the content into a 12-character template and an optional +5 tail, then checks the
        /// radio button whose template matches.
        /// </summary>
        private void FillInfoEAN(bool isEan13p5)   // заполняем переключатели EAN по шаблону поля
        {
            // All radios are cleared first, so a template that matches no case below leaves none
            // of them checked.
            format_ean_246.IsChecked = false;
            format_ean_66prefix.IsChecked = false;
            format_ean_66plu.IsChecked = false;
            format_ean_dopean.IsChecked = false;
            format_ean_gtin.IsChecked = false;
            format_ean_dopgtin.IsChecked = false;
            format_ean_dopean_weight.IsChecked = false;
            string template = "";
            if (isEan13p5)
            {
                // For "rrppppwwwwww12345", the template is "rrppppwwwwww" and the prefix box gets
                // "12345". Content of 12 characters or fewer gives an empty prefix.
                template = Field_Content.Length > 12 ? Field_Content.Substring(0, 12) : Field_Content;
                format_ean13p5_text.IsEnabled = format_ean13p5.IsEnabled = true;
                format_ean13p5.Text = Field_Content.Length > 12 ? Field_Content.Substring(12) : "";   // префикс кода после шаблона
            }
            else
            {
                template = Field_Content;
                format_ean13p5_text.IsEnabled = format_ean13p5.IsEnabled = false;
            }
            // Only an exact 12-character match checks a radio. Store_Clicked writes back the same
            // strings, so a stored template reopens with its radio checked.
            switch (template)
            {
                case "rrppppwwwwww": format_ean_246.IsChecked = true; break;
                case "ppppppwwwwww": format_ean_66plu.IsChecked = true; break;
                case "rrrrrrwwwwww": format_ean_66prefix.IsChecked = true; break;
                case "gggggggggggg": format_ean_gtin.IsChecked = true; break;
                case "eeeeeeeeeeee": format_ean_dopean.IsChecked = true; break;
                case "tttttttttttt": format_ean_dopgtin.IsChecked = true; break;
                case "eeeeeewwwwww": format_ean_dopean_weight.IsChecked = true; break;
            }
        }
        #endregion

        #region вкладка ITF14
        /// <summary>
        /// Takes the first character as the prefix digit. For example, "3…" selects index 2. Empty
        /// content falls back to '1', which selects index 0. A leading '0' gives 0, so the
        /// selection is left as it was. A non-digit keeps the default 1.
        /// </summary>
        private void FillInfoITF()
        {
            int prefix = 1;
            char first = !string.IsNullOrEmpty(Field_Content) ? Field_Content[0] : '1';
            if (char.IsDigit(first)) prefix = first - '0';
            if (prefix > 0 && prefix < 10)
                ((SelectingItemsControl)format_itf14_prefix).SelectedIndex = prefix - 1;
        }
        #endregion

        #region вкладка текст
        /// <summary>
        /// Appends the selected marker's value to the text. If the count box parses as an int,
        /// ":count" follows, so "&amp;номер&amp;" with count 3 adds "&amp;номер&amp;:3". A signed
        /// value such as "-2" also parses and is appended as typed.
        /// </summary>
        private void TextAddMarker_Clicked(object sender, RoutedEventArgs args)
        {
            FieldMarkers.Marker marker = ((SelectingItemsControl)format_text_marker).SelectedItem as FieldMarkers.Marker;
            if (marker == null) return;
            format_text_content.Text += marker.value;
            if (!string.IsNullOrWhiteSpace(format_text_sign_count.Text) && int.TryParse(format_text_sign_count.Text, out _))   // добавляем количество знаков
                format_text_content.Text += ":" + format_text_sign_count.Text;
        }

        private void TextClearMarker_Clicked(object sender, RoutedEventArgs args)
        {
            format_text_content.Text = "";
        }
        #endregion

        /// <summary>
        /// Returns the size factors for the given field type. Types not listed keep the defaults X
        /// = 3 and Y = 2.
        /// </summary>
        private K_FieldFormatSettings.WindowSize FieldFormat_WindowSize(string _field_format_type)   // размер окна в зависимости от типа поля
        {
            K_FieldFormatSettings.WindowSize size = new K_FieldFormatSettings.WindowSize() { X = 3, Y = 2 };
            switch (_field_format_type)
            {
                case "TEXT":
                case "SSCC":
                case "EAN8":
                    size.X = 2.5; size.Y = 4;
                    break;
                case "DATATIME":
                    size.X = 3; size.Y = 4;
                    break;
                case "DATAMATRIX":
                    size.X = 2; size.Y = 1.3;
                    break;
                case "GS1":
                    size.X = 2; size.Y = 1.3;
                    break;
                case "EAN13":
                case "EAN13+5":
                    size.X = 3; size.Y = 1.3;
                    break;
                case "ITF14":
                    size.X = 4; size.Y = 5;
                    break;
            }
            return size;
        }

        /// <summary>
        /// Unknown type names show no tab and fill nothing.
        /// </summary>
        private void FieldFormat_Show(string _field_format_type)   // показываем нужную вкладку и заполняем ее
        {
            switch (_field_format_type)
            {
                case "TEXT":
                case "SSCC":
                    ((Avalonia.Visual)format_text).IsVisible = true;
                    FillInfoText(FieldMarkers.MarkerApply.Text);
                    break;
                case "EAN8":
                    ((Avalonia.Visual)format_text).IsVisible = true;
                    // Sets the count to 7 before FillInfoText runs. This matches the 7-character
                    // length that Store_Clicked requires for EAN8.
                    format_text_sign_count.Text = "7";
                    FillInfoText(FieldMarkers.MarkerApply.Ean8);
                    break;
                case "DATATIME":
                    ((Avalonia.Visual)format_datatime).IsVisible = true;
                    break;
                case "DATAMATRIX":
                    ((Avalonia.Visual)format_gs1).IsVisible = true;
                    ((Avalonia.Visual)format_gs1_nocheck).IsVisible = true;
                    format_gs1_qc.IsEnabled = true;
                    // Fill must come first: CheckCSType reads the content list that FillInfoGS1
                    // has just rebuilt.
                    FillInfoGS1(true);
                    noQSItem.IsEnabled = false;
                    CheckCSType();
                    break;
                case "GS1":
                    ((Avalonia.Visual)format_gs1).IsVisible = true;
                    ((Avalonia.Visual)format_gs1_nocheck).IsVisible = false;
                    // Fills the tab first, then forces quality-code index 3 and locks the combo.
                    // While filling, FillInfoGS1 sees the combo's earlier index.
                    FillInfoGS1(false);
                    ((SelectingItemsControl)format_gs1_qc).SelectedIndex = 3;
                    format_gs1_qc.IsEnabled = false;
                    break;
                case "EAN13":
                    ((Avalonia.Visual)format_ean).IsVisible = true;
                    FillInfoEAN(false);
                    break;
                case "EAN13+5":
                    ((Avalonia.Visual)format_ean).IsVisible = true;
                    FillInfoEAN(true);
                    break;
                case "ITF14":
                    ((Avalonia.Visual)format_itf14).IsVisible = true;
                    FillInfoITF();
                    break;
            }
        }

        /// <summary>
        /// Builds a list of the "(digits)" prefixes, taken in display order from the shown content
        /// list, and uses it to choose the quality-code type.
        /// </summary>
        private void CheckCSType()   // определяем тип кода маркировки по порядку маркеров
        {
            List<string> codes = ((ItemsControl)format_gs1_content).Items.OfType<object>()
                .Select(item => item?.ToString() ?? "")
                .Select(text => Regex.Match(text, @"^\(\d+\)"))
                .Where(match => match.Success)
                .Select(match => match.Value)
                .ToList();
            // Checks run in order. An empty list or (01)(21)(93) selects 0. (01)(21)(91)(92)
            // selects 1. Any other list holding (21), (91), (92) or (93) selects 2. Everything
            // else selects 3.
            bool isEmpty = codes.Count == 0;
            // isShort and isFull check only the leading codes, so (01)(21)(93)(10) still selects
            // 0.
            bool isShort = codes.Count >= 3 && codes[0] == "(01)" && codes[1] == "(21)" && codes[2] == "(93)";
            bool isFull = codes.Count >= 4 && codes[0] == "(01)" && codes[1] == "(21)" && codes[2] == "(91)" && codes[3] == "(92)";
            bool hasCsMarkers = codes.Contains("(21)") || codes.Contains("(91)") || codes.Contains("(92)") || codes.Contains("(93)");
            if (isShort | isEmpty) ((SelectingItemsControl)format_gs1_qc).SelectedIndex = 0;
            else if (isFull) ((SelectingItemsControl)format_gs1_qc).SelectedIndex = 1;
            else if (hasCsMarkers) ((SelectingItemsControl)format_gs1_qc).SelectedIndex = 2;
            else ((SelectingItemsControl)format_gs1_qc).SelectedIndex = 3;
        }

        /// <summary>
        /// Builds result for the current field type. A validation failure shows a message and
        /// returns before Close, so the window stays open for correction.
        /// </summary>
        private void Store_Clicked(object sender, RoutedEventArgs args)   // сохраняем формат поля
        {
            string eanTemplate = "";
            switch (Field_format_type)
            {
                case "TEXT":
                    result = format_text_content.Text ?? "";
                    break;
                case "SSCC":
                    result = format_text_content.Text ?? "";
                    // An empty SSCC text falls back to the default SSCC layout.
                    if (result == "") result = "1&gsp&:9&номер&:3&короб&:4";
                    break;
                case "DATATIME":
                    {
                        string dateFormat = "";
                        // If the date combo has no selection, the index is -1 and dateFormat stays
                        // "". In that case the field keeps its old content.
                        switch (((SelectingItemsControl)format_datatime_marker).SelectedIndex)
                        {
                            case 0: dateFormat = "D-M-Y"; break;
                            case 1: dateFormat = "D-M-y"; break;
                            case 2: dateFormat = "D-M-Y h:m"; break;
                            case 3: dateFormat = "D-M-Y h:m:s"; break;
                            case 4: dateFormat = "&ддмм&"; break;
                            case 5: dateFormat = "&ммдд&"; break;
                        }
                        result = dateFormat;
                        break;
                    }
                case "DATAMATRIX":
                    {
                        // Order checks run only when no-check is unticked and the quality-code
                        // index is not 3. GS1-type fields skip them entirely.
                        if (((ToggleButton)format_gs1_nocheck).IsChecked != true && ((SelectingItemsControl)format_gs1_qc).SelectedIndex != 3)
                        {
                            if (((SelectingItemsControl)format_gs1_01).SelectedIndex == -1)
                            {
                                Common_Class.MessageBoxShow(mParent, "Выберите формат значения GTIN", "Ошибка формата ЧЗ");
                                return;
                            }
                            if (format_gs1_310x_checkbox.IsChecked == true && ((SelectingItemsControl)format_gs1_310x).SelectedIndex == -1)
                            {
                                Common_Class.MessageBoxShow(mParent, "Выберите формат значения (310x) Веса нетто", "Ошибка формата ЧЗ");
                                return;
                            }
                            List<string> codes = markersListCopy
                                .Select(m => Regex.Match(m?.Name ?? "", @"^\(\d+\)"))
                                .Where(m => m.Success)
                                .Select(m => m.Value)
                                .ToList();
                            // The list must start with (01)(21), followed by nothing, by (93), or
                            // by (91)(92). For example, (01)(21)(10) fails, because its third code
                            // is neither (93) nor the start of (91)(92). (01)(21)(91) on its own
                            // also fails.
                            bool isValidOrder = codes.Count >= 2 && codes[0] == "(01)" && codes[1] == "(21)"
                                && (codes.Count == 2
                                    || (codes.Count >= 3 && codes[2] == "(93)")
                                    || (codes.Count >= 4 && codes[2] == "(91)" && codes[3] == "(92)"));
                            if (!isValidOrder)
                            {
                                Common_Class.MessageBoxShow(mParent, "Первые маркеры должны быть: (01)(21), (01)(21)(93) или (01)(21)(91)(92)", "Ошибка формата ЧЗ");
                                return;
                            }
                        }
                        string content = "";
                        foreach (Markers_ListCopy m in markersListCopy)
                            content += m.Name;
                        // Joins the names in list order and trims every trailing ";". For example,
                        // "(01)&gtin&:14" + "(21)&серия_чз&;" gives "(01)&gtin&:14(21)&серия_чз&".
                        result = content.TrimEnd(';');
                        break;
                    }
                case "GS1":
                    {
                        string content = "";
                        foreach (Markers_ListCopy m in markersListCopy)
                            content += m.Name;
                        result = content.TrimEnd(';');
                        break;
                    }
                case "EAN13":
                    // The first checked radio, in this order, decides the template. If none is
                    // checked, the result is "" and the old content is kept.
                    if (format_ean_246.IsChecked == true) eanTemplate = "rrppppwwwwww";
                    else if (format_ean_66plu.IsChecked == true) eanTemplate = "ppppppwwwwww";
                    else if (format_ean_66prefix.IsChecked == true) eanTemplate = "rrrrrrwwwwww";
                    else if (format_ean_gtin.IsChecked == true) eanTemplate = "gggggggggggg";
                    else if (format_ean_dopean.IsChecked == true) eanTemplate = "eeeeeeeeeeee";
                    else if (format_ean_dopean_weight.IsChecked == true) eanTemplate = "eeeeeewwwwww";
                    else if (format_ean_dopgtin.IsChecked == true) eanTemplate = "tttttttttttt";
                    result = eanTemplate;
                    break;
                case "EAN13+5":
                    {
                        if (format_ean_246.IsChecked == true) eanTemplate = "rrppppwwwwww";
                        else if (format_ean_66plu.IsChecked == true) eanTemplate = "ppppppwwwwww";
                        else if (format_ean_66prefix.IsChecked == true) eanTemplate = "rrrrrrwwwwww";
                        else if (format_ean_gtin.IsChecked == true) eanTemplate = "gggggggggggg";
                        else if (format_ean_dopean.IsChecked == true) eanTemplate = "eeeeeeeeeeee";
                        else if (format_ean_dopean_weight.IsChecked == true) eanTemplate = "eeeeeewwwwww";
                        else if (format_ean_dopgtin.IsChecked == true) eanTemplate = "tttttttttttt";
                        if (string.IsNullOrEmpty(eanTemplate))
                        {
                            Common_Class.MessageBoxShow(mParent, "Выберите шаблон EAN");
                            return;
                        }
                        // The stored value is the template followed directly by the prefix. This
                        // is the layout that FillInfoEAN splits at 12 characters.
                        string prefix = format_ean13p5.Text?.Trim() ?? "";
                        if (string.IsNullOrEmpty(prefix))
                        {
                            Common_Class.MessageBoxShow(mParent, "Заполните префикс кода");
                            return;
                        }
                        // Accepts exactly "&дата&", "&годен&" or five digits. For example, "12345"
                        // passes, while "1234" and "12a45" fail.
                        bool isDateMarker = prefix == "&дата&" || prefix == "&годен&";
                        bool isFiveDigits = prefix.Length == 5 && prefix.All(char.IsDigit);
                        if (!(isDateMarker | isFiveDigits))
                        {
                            Common_Class.MessageBoxShow(mParent, "Префикс кода должен содержать &дата&, &годен& или 5 цифр");
                            return;
                        }
                        result = eanTemplate + prefix;
                        break;
                    }
                case "EAN8":
                    {
                        result = format_text_content.Text ?? "";
                        // Blank text skips the length check. A whitespace-only value is still
                        // non-empty, so it is written to Field_Content at the end.
                        if (string.IsNullOrWhiteSpace(result)) break;
                        // Expands the markers with empty placeholder production, order and GS1
                        // objects only to measure the length. The unexpanded text is what gets
                        // stored.
                        string converted = DataConvert.ReplaceMarkerWithLength(result, new ProductionClass(0L), new OrderClass(), new GS1_Content(), 0, "EAN8", PrintTarget.Local, false, out _);
                        if ((converted ?? "").Trim().Length != 7)
                        {
                            Common_Class.MessageBoxShow(mParent, "EAN8 должен содержать 7 знаков!");
                            return;
                        }
                        break;
                    }
                case "ITF14":
                    // Stores the selected prefix as a single digit, index + 1. For example, index
                    // 2 gives "3", which FillInfoITF reads back as the same index.
                    if (((SelectingItemsControl)format_itf14_prefix).SelectedIndex != -1)
                        result = (((SelectingItemsControl)format_itf14_prefix).SelectedIndex + 1).ToString();
                    break;
            }
            // An empty result leaves Field_Content unchanged. The window closes either way.
            if (!string.IsNullOrEmpty(result)) Field_Content = result;
            Close();
        }

        /// <summary>
        /// Clearing result leaves Field_Content untouched and gives the caller an empty result.
        /// </summary>
        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            result = "";
            Close();
        }

        #region вкладка GS1
        /// <summary>
        /// Returns early if Markers has not been built yet, which happens before the first
        /// FillInfoGS1 call.
        /// </summary>
        private void Format_Gs_01_Changed(object sender, SelectionChangedEventArgs args)
        {
            if (Markers == null) return;
            // With no selection the content becomes "", so a rewritten entry is just its code, for
            // example "(01)".
            string s = ((SelectingItemsControl)format_gs1_01).SelectedIndex < 0 ? "" : ((object)((SelectingItemsControl)format_gs1_01).SelectedItem).ToString();
            // (01) and (02) always share the same GTIN content.
            Markers[0].Content = Markers[1].Content = s;
            for (int i = 0; i < markersListCopy.Count; i++)       // ищем маркер gtin (01) и (02) в отсортированом списке что бы его можно было перезаписать
            {
                // Only the first entry starting with (01) or (02) is rewritten, and any trailing
                // ";" in its old name is dropped.
                if (markersListCopy[i]?.Name?.Substring(0, 4) == "(01)") { markersListCopy[i].Name = Markers[0].Code + Markers[0].Content; break; }
                if (markersListCopy[i]?.Name?.Substring(0, 4) == "(02)") { markersListCopy[i].Name = Markers[1].Code + Markers[1].Content; break; }
            }
            RedrawMarkersList();
        }
        #endregion
    }
}
