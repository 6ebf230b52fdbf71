/*
 * Edits labels and their fields. It lists the non-deleted labels of mShild with search and sort,
 * then shows the products, printer, size and fields of the selected label. It fills a
 * type-specific panel for the selected field and redraws shild_preview after each change. Each
 * list box has a matching ShildField_List_Copy list whose OriginalIndex maps a visible row to its
 * index in mShild.shild, mShild.fields, mShild.productions or mShild.gfonts, so rows can be
 * filtered and sorted without moving the data. Edits write straight into the shared mShild
 * objects.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;

namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    private DataBaseClass mShild;
    private static Action<object> ada;
    private sql_lr4.SQL_Data mSql;
    private MainWindow mParent;
    /// <summary>
    /// FillShild_List passes this to ApplyShildFilterAndSort as the label to keep selected.
    /// DeleteShild sets it to -1 and AddShild_Clicked sets it to the new label's index in
    /// mShild.shild.
    /// </summary>
    private int LastSelectedShild = -1;
    /// <summary>
    /// Holds every non-deleted label in mShild.shild order. ApplyShildFilterAndSort rebuilds
    /// shildsList_Copies from it, so a search never loses labels.
    /// </summary>
    private List<ShildField_List_Copy> shildsList_AllCopies = new List<ShildField_List_Copy>(); // ID + name + original index
    /// <summary>
    /// Row i of lable_list is shildsList_Copies[i]. Code must map the row through OriginalIndex
    /// before it touches mShild.shild, because filtering and sorting change the row order.
    /// </summary>
    private List<ShildField_List_Copy> shildsList_Copies = new List<ShildField_List_Copy>();    // Filtered/sorted ID + name + original index
    /// <summary>
    /// Row i of field_list maps to mShild.fields[fieldsList_Copies[i].OriginalIndex]. Only
    /// Open_ShildFields fills it, and only when mShild.fields exists, so RedrawShild can index
    /// mShild.fields for every entry.
    /// </summary>
    private List<ShildField_List_Copy> fieldsList_Copies = new List<ShildField_List_Copy>();
    private List<ShildField_List_Copy> printerList_Copies = new List<ShildField_List_Copy>();
    /// <summary>
    /// Row i of lable_product maps to mShild.productions[productList_Copies[i].OriginalIndex].
    /// RedrawShild uses it to pick the product whose data fills the preview.
    /// </summary>
    private List<ShildField_List_Copy> productList_Copies = new List<ShildField_List_Copy>(); // Filtered ID + name + original index
    /// <summary>
    /// Shared by every font combo, so it reflects only the combo that FillFontList filled last.
    /// </summary>
    private List<ShildField_List_Copy> fontList_Copies = new List<ShildField_List_Copy>();
    /// <summary>
    /// Holds indices into mShild.fields, not field_list rows. RedrawShild uses them to swap in
    /// sample barcode content, and RemoveFields remaps them when fields are dropped from the list.
    /// </summary>
    private readonly HashSet<int> barcodeTestPreviewFields = new HashSet<int>();
    private bool dbIsLoading;
    /// <summary>
    /// Flips the order ApplyShildFilterAndSort produces. It is applied after the chosen sort, so it
    /// also reverses the unsorted order.
    /// </summary>
    private bool isShildSortReversed;
    private bool isFullScreenLabel;
    // Set while Open_ExtraFields fills the field controls, so their selection and check handlers
    // do not write the values back into the field. TextChanged comes later (it is posted), so the
    // text handlers compare with the field instead.
    private bool isFillingFields;
    K_FullScreenShild mFullScreenShild;
    private Settings mParam;

    /// <summary>
    /// Called by shild_preview when a barcode fails to render. The message is shown only when
    /// fieldIndex, an index into mShild.fields, is the barcode field selected in field_list. For
    /// any other field the text is cleared, and the box stays hidden for an empty or blank message.
    /// </summary>
    private void OnBarcodeRenderError(int fieldIndex, string errorMessage)
    {
        bool isSelectedField = field_list.SelectedIndex >= 0
            && field_list.SelectedIndex < fieldsList_Copies.Count
            && fieldsList_Copies[field_list.SelectedIndex].OriginalIndex == fieldIndex
            && mShild != null
            && mShild.fields != null
            && fieldIndex >= 0
            && fieldIndex < mShild.fields.Count
            && mShild.fields[fieldIndex].fType == FieldTypes.BarCode;

        barcode_render_error_text.Text = isSelectedField ? errorMessage : "";
        barcode_render_error.IsVisible = isSelectedField && !string.IsNullOrWhiteSpace(errorMessage);
    }

    /// <summary>
    /// Maps the selected lable_list row to its index in mShild.shild. It returns -1 when nothing is
    /// selected or the row is past the mirror list, for example while the lists are being rebuilt.
    /// </summary>
    private int GetSelectedShildOriginalIndex()
    {
        int selectedIndex = lable_list.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= shildsList_Copies.Count)
        {
            return -1;
        }

        return shildsList_Copies[selectedIndex].OriginalIndex;
    }

    /// <summary>
    /// Builds the window in a fixed order. The label list is filled and a row selected before
    /// LableList_SelectionChanged is attached, so the first selection does not run the handler.
    /// After that, products, printers, label info and fields are filled for the selected label.
    /// </summary>
    public F_LableWindow(MainWindow _parent, DataBaseClass _shild, sql_lr4.SQL_Data _sql, bool _db_is_loading)
    {
        int lastFieldListSelectedIndex = 0;
        int selectionStep = 0;
        InitializeComponent();
        shild_preview.onBarcodeRenderError += OnBarcodeRenderError;

        mShild = _shild;
        mSql = _sql;
        mParent = _parent;
        // Falls back to default settings, so mParam is not null from here on.
        mParam = (mParent.mParam != null) ? mParent.mParam : new Settings();
        dbIsLoading = _db_is_loading;

        lable_sort.SelectedIndex = 0;
        LastSelectedShild = mParam != null ? mParam.LastShildIndexSelected : 0;

        if (mParam != null) mParent.openedWindow = Common.OpenedWindow.wLable;
        Close_FieldType();

        try
        {
            // selectionStep records how far construction got, so the catch below can log the step
            // that failed.
            FillShild_List();
            selectionStep = 1;

            lable_list.SelectedIndex =
                  LastSelectedShild > -1 && LastSelectedShild < lable_list.Items.Count
                    ? LastSelectedShild
                    : (lable_list.Items.Count > 0 ? 0 : -1);

            // The handler is attached only after the first selection, so later selection changes,
            // including those made by ApplyShildFilterAndSort, reach it.
            lable_list.SelectionChanged += LableList_SelectionChanged;

            int selectedOriginalIndex = GetSelectedShildOriginalIndex();
            FillProductList(selectedOriginalIndex);

            int shildIndex = lable_list.SelectedIndex >= 0
                         ? shildsList_Copies[lable_list.SelectedIndex].OriginalIndex
                         : -1;
            selectionStep = 2;
            int printerCount = mShild != null && mShild.printer != null
                           ? mShild.printer.Count()
                           : 0;

            // The printer combo rows follow mShild.printer order, so a combo index doubles as a
            // printer index. Other methods rely on this when they read
            // mShild.printer[lable_printer.SelectedIndex].
            if (mShild != null && mShild.printer != null && printerCount > 0)
            {
                // Добавляем все имена принтеров в lable_printer
                for (int i = 0; i < printerCount; i++)
                {
                    lable_printer.Items.Add(mShild.printer[i].Name);

                    // Если имеет совпадения с ShildList, ставим выбор на это
                    if (mShild.shild != null
                        && selectedOriginalIndex != -1
                        && selectedOriginalIndex < mShild.shild.Count
                        && mShild.printer[i].id == mShild.shild[selectedOriginalIndex].PrinterID)
                    {
                        lable_printer.SelectedIndex = i;
                    }
                }
            }
            selectionStep = 3;

            selectionStep = 4;
            // Заполняем выбранный шилд
            if (mShild != null && mShild.shild != null)
                Fill_ShildInfo(selectedOriginalIndex);
            selectionStep = 5;
            // Свойства полей
            LastSelectedShild = lable_list.SelectedIndex;
            if (mShild != null)
            {
                // Open_ShildFields selects the first field row before FieldList_SelectionChanged
                // is attached, so the selection step below has to be done here by hand.
                Open_ShildFields(selectedOriginalIndex);

                lastFieldListSelectedIndex = field_list.SelectedIndex;

                field_list.SelectionChanged += FieldList_SelectionChanged;
                selectionStep = 6;

                int indexField = field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count()
                             ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex
                             : -1; // Открыть текущее поле
                FieldClass currField = (indexField != -1 && mShild != null && mShild.fields != null)
                                       ? mShild.fields[indexField] : null;
                selectionStep = 7;
                if (currField != null)
                {
                    // The field selected in the list is the preview's selected field too, as
                    // FieldList_SelectionChanged makes it; only that one is moved by the keys.
                    foreach (FieldClass field in mShild.fields) field.isSelected = false;
                    currField.isSelected = true;
                    // Открыть доп параметры полей
                    Open_ExtraFields(currField);
                }
                else
                {
                    Common.ConsoleOut.WriteLine("Поле не выбрано!");
                }
                selectionStep = 8;
                // The preview is drawn once after the label, fields and printer are all in place.
                // Earlier steps do not redraw it here.
                RedrawShild();
            }
            selectionStep = 9;
            LastSelectedShild = GetSelectedShildOriginalIndex();
        }
        catch (Exception ex)
        {
            Common.Logging.LogCatch(ex, "F_LableWindow " + selectionStep.ToString());
        }
    }

    /// <summary>
    /// Swaps in a new data set and rebuilds the label list. The current selection is kept by its
    /// index in mShild.shild.
    /// </summary>
    public void UpdateShild(DataBaseClass _Shild)
    {
        mShild = _Shild;
        FillShild_List();
    }

    // FillShild_List
    private void FillShild_List()
    {
        shildsList_AllCopies.Clear();
        shildsList_Copies.Clear();

        // В глобальной переменной хранится только ID и имя
        if (mShild != null && mShild.shild != null)
        {
            for (int i = 0; i < mShild.shild.Count; i++)
            {
                if (mShild.shild[i].isDeleted == false)
                {
                    shildsList_AllCopies.Add(new ShildField_List_Copy
                    {
                        ID = mShild.shild[i].id,
                        Name = mShild.shild[i].shildName,
                        OriginalIndex = i
                    });

                    Common.ConsoleOut.WriteLine($"FillShild_List ID={mShild.shild[i].id}, Index = {i}, Name = {mShild.shild[i].shildName}");
                }
            }
        }

        ApplyShildFilterAndSort(LastSelectedShild);
    }

    private void SearchText_Changed(object sender, RoutedEventArgs e)
    {
        // Keeps the same label selected while the search text changes. If that label no longer
        // matches, ApplyShildFilterAndSort falls back to the first row.
        ApplyShildFilterAndSort(GetSelectedShildOriginalIndex());
    }

    private void LableSort_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyShildFilterAndSort(GetSelectedShildOriginalIndex());
    }

    private void LableSortDirection_Clicked(object? sender, RoutedEventArgs e)
    {
        // The selection is read before the list is rebuilt, because the rebuild clears lable_list.
        int selectedShildOriginalIndex = GetSelectedShildOriginalIndex();
        isShildSortReversed = !isShildSortReversed;
        lable_sort_direction.Classes.Set("sort-reversed", isShildSortReversed);
        ApplyShildFilterAndSort(selectedShildOriginalIndex);
    }

    /// <summary>
    /// Rebuilds lable_list and shildsList_Copies from shildsList_AllCopies. Labels are filtered by
    /// a case-insensitive substring of the trimmed search text, and a blank search keeps all of
    /// them.
    /// </summary>
    private void ApplyShildFilterAndSort(int selectedShildOriginalIndex)
    {
        string searchText = lable_search_text.Text?.Trim() ?? string.Empty;

        lable_list.Items.Clear();
        shildsList_Copies.Clear();

        IEnumerable<ShildField_List_Copy> filteredShilds = shildsList_AllCopies.Where(shild =>
            string.IsNullOrWhiteSpace(searchText)
            || (shild.Name?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false));

        // Sort 0 keeps mShild.shild order, 1 sorts by name with the current culture ignoring case,
        // and 2 sorts by OriginalIndex descending, which puts the last added label first. Sort 2
        // with the reverse flag set gives the same order as sort 0.
        IEnumerable<ShildField_List_Copy> sortedShilds = lable_sort.SelectedIndex switch
        {
            1 => filteredShilds.OrderBy(shild => shild.Name, StringComparer.CurrentCultureIgnoreCase),
            2 => filteredShilds.OrderByDescending(shild => shild.OriginalIndex),
            _ => filteredShilds
        };

        if (isShildSortReversed)
        {
            sortedShilds = sortedShilds.Reverse();
        }

        foreach (ShildField_List_Copy shild in sortedShilds)
        {
            shildsList_Copies.Add(shild);
            lable_list.Items.Add(shild.Name);
        }

        // Reselects the label by its index in mShild.shild, not by row. For example, a label at
        // row 3 that now sits at row 1 after filtering is selected at row 1. If it was filtered
        // out, row 0 is selected, and an empty list selects nothing.
        int selectedIndex = shildsList_Copies.FindIndex(shild => shild.OriginalIndex == selectedShildOriginalIndex);
        lable_list.SelectedIndex = selectedIndex >= 0
            ? selectedIndex
            : (shildsList_Copies.Count > 0 ? 0 : -1);
    }

    // LableList_SelectionChanged
    private void LableList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Определяем выбранный индекс в текущем ListBox
        int indexSelectedShild = lable_list.SelectedIndex;
        int selectedShildOriginalIndex = GetSelectedShildOriginalIndex();
        // Stores the list row, not the index in mShild.shild. The constructor reads it back as
        // LastSelectedShild.
        if (mParam != null) mParam.LastShildIndexSelected = lable_list.SelectedIndex;
        // Rebuilding lable_list fires this with no selection, so nothing is reloaded until a valid
        // row is selected.
        if (indexSelectedShild >= 0 && selectedShildOriginalIndex >= 0)
        {
            LastSelectedShild = selectedShildOriginalIndex;
            FillProductList(selectedShildOriginalIndex);

            // Проверяем, что глобальный список mShild заполнен и подходит под выбранный элемент
            if (mShild != null && mShild.shild != null)
            {
                // Fields are listed first because Open_ExtraFields below reads the field row that
                // Open_ShildFields selects, which is row 0 when the label has fields.
                Open_ShildFields(selectedShildOriginalIndex);
                Fill_ShildInfo(selectedShildOriginalIndex);

                int indexField = -1;
                if (fieldsList_Copies.Count() > 0 && field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count())
                {
                    indexField = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

                    FieldClass currField = (mShild != null && mShild.fields != null)
                                            ? mShild.fields[indexField]
                                            : null;

                    if (currField != null)
                    {
                        Open_ExtraFields(currField);
                    }
                    else
                    {
                        Common.ConsoleOut.WriteLine($"Поле не выбрано!");
                    }
                }

                // Selects the combo row of the label's printer. The combo index equals the
                // mShild.printer index, and LablePrinter_Changed returns early because the printer
                // id is unchanged. If no printer matches, the previous choice stays.
                if (mShild != null && mShild.printer != null)
                {
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                        if (mShild.printer[i].id == mShild.shild[selectedShildOriginalIndex].PrinterID)
                        {
                            lable_printer.SelectedIndex = i;
                        }
                    }
                }

                RedrawShild();
            }
        }
    }

    /// <summary>
    /// Lists the products linked to the label at mShild.shild[indexShild] as its main, resume or
    /// pallet label, in mShild.productions order, and selects the first one. An index of -1 only
    /// clears the list.
    /// </summary>
    private void FillProductList(int indexShild)
    {
        lable_product.Items.Clear();
        productList_Copies.Clear();

        if (mShild == null || mShild.productions == null || mShild.shild == null || indexShild < 0)
        {
            return;
        }

        long shildId = mShild.shild[indexShild].id;

        for (int i = 0; i < mShild.productions.Count; i++)
        {
            ProductionClass production = mShild.productions[i];
            if (production.ShildID != shildId
                && production.ShildResumeID != shildId
                && production.ShildPalletID != shildId)
            {
                continue;
            }

            productList_Copies.Add(new ShildField_List_Copy
            {
                ID = production.ID,
                OriginalIndex = i,
                Name = production.Name
            });
        }

        foreach (ShildField_List_Copy productCopy in productList_Copies)
        {
            lable_product.Items.Add(productCopy.Name);
        }

        lable_product.SelectedIndex = productList_Copies.Any() ? 0 : -1;
    }

    private void TextAreaFont_Changed(object sender, SelectionChangedEventArgs e)
    {
        ComboBox cb = sender as ComboBox;

        int selectedShildOriginalIndex = lable_list.SelectedIndex;
        // isFillingFields is checked so that Open_ExtraFields filling the combo does not write a
        // font back into the field.
        if (isFillingFields || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count) return;
        int currField = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

        if (cb != null && cb.SelectedValue != null
            && mShild != null && mShild.fields != null)
        {
            // Each font combo holds upper-case file names without extension, so FontName is stored
            // in that form.
            mShild.fields[currField].FontName = (string)cb.SelectedValue;
        }

        RedrawShild();
    }

    /// <summary>
    /// Row 0 of the binding combo stores "CENTER" and any other row stores "". Open_ExtraFields
    /// maps a format containing CENTER back to row 0 and everything else to row 1.
    /// </summary>
    private void TextField_BindingChanged(object sender, SelectionChangedEventArgs e)
    {
        ComboBox comboBox = sender as ComboBox;

        if (mShild == null || isFillingFields || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        int currField = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        if (mShild.fields != null) mShild.fields[currField].sFormat = (comboBox != null && comboBox.SelectedIndex == 0) ? "CENTER" : "";
        RedrawShild();
    }

    /// <summary>
    /// Fills field_list and fieldsList_Copies with the non-deleted fields of the label at
    /// mShild.shild[orig], in mShild.fields order, and selects the first row. -1 clears the list.
    /// </summary>
    private void Open_ShildFields(int orig)
    {
        fieldsList_Copies.Clear();
        field_list.Items.Clear();

        if (mShild == null || mShild.shild == null || mShild.fields == null || orig < 0 || orig >= mShild.shild.Count)
        {
            return;
        }

        long shildId = mShild.shild[orig].id;
        for (int i = 0; i < mShild.fields.Count; i++)
        {
            if (mShild.fields[i].isDeleted || mShild.fields[i].ShildID != shildId)
            {
                continue;
            }

            fieldsList_Copies.Add(new ShildField_List_Copy
            {
                ID = mShild.fields[i].id,
                Name = mShild.fields[i].Name,
                OriginalIndex = i
            });
            field_list.Items.Add(mShild.fields[i].Name);
        }

        field_list.SelectedIndex = fieldsList_Copies.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Shows the common field controls and the panel for the field's type, filled from the field.
    /// </summary>
    private void Open_ExtraFields(FieldClass f)
    {
        // The flag is reset in the finally block, so a failure while filling cannot leave every
        // field handler blocked.
        isFillingFields = true;
        try
        {
            // Hides all six type panels first, so only the panel of this field's type ends up
            // visible.
            Close_FieldType();

            field_name.Text = f.Name;
            field_is_show.IsChecked = f.isUse == 1;
            field_position_x.Text = f.Xmm.ToString();
            field_position_y.Text = f.Ymm.ToString();
            // Maps angle degrees to combo rows: 90 is row 1, 180 is row 2, 270 is row 3, and any
            // other value, 0 included, is row 0.
            field_angle.SelectedIndex = f.Angle switch { 90 => 1, 180 => 2, 270 => 3, _ => 0 };

            switch (f.fType)
            {
                case FieldTypes.Text:
                    text_field_fill.Text = f.Content;
                    FillFontList(text_field_font, f.FontName);
                    text_field_font_size.Text = f.FontSize.ToString();
                    text_field_binding.SelectedIndex = f.sFormat.ToUpper().Contains("CENTER") ? 0 : 1;
                    text_field_panel.IsVisible = true;
                    break;
                case FieldTypes.Box:
                    textarea_field_fill.Text = f.Content;
                    FillFontList(textarea_field_font, f.FontName);
                    textarea_field_font_size.Text = f.FontSize.ToString();
                    textarea_field_width.Text = f.Wmm.ToString();
                    textarea_field_binding.SelectedIndex = f.sFormat.ToUpper().Contains("CENTER") ? 0 : 1;
                    textarea_field_panel.IsVisible = true;
                    break;
                case FieldTypes.Data:
                    datatime_mean.Text = f.Content;
                    FillFontList(datatime_font, f.FontName);
                    datatime_font_size.Text = f.FontSize.ToString();
                    datatime_binding.SelectedIndex = f.sFormat.ToUpper().Contains("CENTER") ? 0 : 1;
                    datatime_panel.IsVisible = true;
                    break;
                case FieldTypes.BarCode:
                    // The format is matched against the combo's strings ignoring case. An unknown
                    // format leaves no item selected.
                    barcode_field_type.SelectedItem = barcode_field_type.Items.OfType<string>()
                        .FirstOrDefault(item => item.Equals(f.sFormat, StringComparison.OrdinalIgnoreCase));
                    barcode_field_mean.Text = f.Content;
                    barcode_field_font_size.Text = f.FontSize.ToString();
                    barcode_field_y_size.Text = f.Hmm.ToString();
                    FillFontList(barcode_field_font, f.FontName);
                    barcode_field_addin.Text = f.Addin.ToString();
                    barcode_field_frame.IsChecked = f.Wmm > 0;
                    // The test button label depends on whether this field, by its index in
                    // mShild.fields, is in barcodeTestPreviewFields.
                    int fieldIndex = mShild != null && mShild.fields != null ? mShild.fields.IndexOf(f) : -1;
                    barcode_field_test_button.Content = new TextBlock
                    {
                        Text = barcodeTestPreviewFields.Contains(fieldIndex) ? "Вернуть формат" : "Тестовое значение"
                    };
                    ResetBarcodeFieldVisibility();
                    ShowBarcodeFieldControls(f.sFormat);
                    barcode_field_panel.IsVisible = true;
                    break;
                case FieldTypes.Image:
                    image_preview.Source = null;
                    // Image bytes that fail to decode are logged and leave the preview empty,
                    // while the rest of the panel is still filled.
                    if (f.image != null && f.image.Length > 0)
                    {
                        try
                        {
                            using (var stream = new MemoryStream(f.image))
                            {
                                image_preview.Source = new Bitmap(stream);
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Logging.LogCatch(ex, "Open_ExtraFields");
                        }
                    }
                    image_file_name.Text = f.imageName;
                    image_field_width.Text = f.Wmm.ToString();
                    image_field_height.Text = f.Hmm.ToString();
                    image_field_panel.IsVisible = true;
                    break;
                case FieldTypes.Graph:
                    graph_field_width.Text = f.Wmm.ToString();
                    graph_field_height.Text = f.Hmm.ToString();
                    graph_field_line.Text = f.FontSize.ToString();
                    graph_field_panel.IsVisible = true;
                    break;
            }
        }
        finally
        {
            isFillingFields = false;
        }
    }

    /// <summary>
    /// Fills a font combo with the project's fonts and selects the one the field uses; names are
    /// compared the way the renderer matches them.
    /// </summary>
    private void FillFontList(ComboBox fontCombo, string fontName)
    {
        fontList_Copies.Clear();
        fontCombo.Items.Clear();
        if (mShild == null || mShild.gfonts == null)
        {
            return;
        }

        for (int i = 0; i < mShild.gfonts.Count; i++)
        {
            if (mShild.gfonts[i].isDeleted || string.IsNullOrWhiteSpace(mShild.gfonts[i].FontName))
            {
                continue;
            }

            fontList_Copies.Add(new ShildField_List_Copy
            {
                ID = mShild.gfonts[i].id,
                Name = Path.GetFileNameWithoutExtension(mShild.gfonts[i].FontName).ToUpper(),
                OriginalIndex = i
            });
            fontCombo.Items.Add(fontList_Copies[fontList_Copies.Count - 1].Name);
        }

        fontCombo.SelectedIndex = fontList_Copies.FindIndex(font => font.Name == (fontName ?? "").ToUpper());
    }

    /// <summary>
    /// Shows the barcode controls the chosen format uses: every format has a value and a module
    /// size, linear codes a height, codes with a text line under them a font and its size, ITF14 a
    /// frame. EAN codes draw their digits in ARIALNB and take no font.
    /// </summary>
    private void ShowBarcodeFieldControls(string sFormat)
    {
        // Worked example: QRCODE shows the value, test button and module size, but no height,
        // font, text size or frame. ITF14 shows every control. An empty format hides them all.
        string format = (sFormat ?? "").ToUpper();
        bool isSelected = format != "";
        bool isLinear = isSelected && format != "QRCODE" && format != "GS1 QRCODE" && format != "GS1 DATAMATRIX";
        bool hasText = format == "GS1-128" || format == "SSCC" || format == "CODE-128" || format == "ITF14" || format == "GS1 DATABAR";

        barcode_field_mean_text.IsVisible = barcode_field_mean.IsVisible = isSelected;
        barcode_field_test_button.IsVisible = isSelected;
        barcode_field_font_size_text.IsVisible = barcode_field_font_size.IsVisible = isSelected;
        barcode_field_y_size_text.IsVisible = barcode_field_y_size.IsVisible = isLinear;
        barcode_field_font_text.IsVisible = barcode_field_font.IsVisible = hasText;
        barcode_field_font_size_text_1.IsVisible = barcode_field_addin.IsVisible = hasText;
        barcode_field_frame.IsVisible = format == "ITF14";
    }

    /// <summary>
    /// Hides every field type panel. The constructor uses it for a blank start, and
    /// Open_ExtraFields uses it before it shows one panel.
    /// </summary>
    private void Close_FieldType()
    {
        text_field_panel.IsVisible = false;
        textarea_field_panel.IsVisible = false;
        datatime_panel.IsVisible = false;
        barcode_field_panel.IsVisible = false;
        image_field_panel.IsVisible = false;
        graph_field_panel.IsVisible = false;
    }

    /// <summary>
    /// Shows the size and gap of the label at mShild.shild[orig]; -1 clears the text.
    /// </summary>
    private void Fill_ShildInfo(int orig)
    {
        // An index of -1 or one past mShild.shild clears the text, which DeleteShild relies on
        // when no label is left.
        if (mShild == null || mShild.shild == null || orig < 0 || orig >= mShild.shild.Count)
        {
            lable_info.Text = "";
            return;
        }

        ShildClass shild = mShild.shild[orig];
        lable_info.Text = $"Размер: {shild.shildWidth} x {shild.shildHeight} мм, зазор: {shild.shildGap} мм";
    }

    /// <summary>
    /// Draws the selected label in shild_preview: a copy of the label with copies of its fields in
    /// use (InnerIndex = field_list row, GlobalIndex = index in mShild.fields), filled from the
    /// selected product, or a default one, and a test order.
    /// </summary>
    private void RedrawShild()
    {
        int shildIndex = GetSelectedShildOriginalIndex();
        // Copy(false) gives a copy of the label to draw into, so the fields added below do not
        // change mShild.shild.
        ShildClass shild = mShild != null && mShild.shild != null && shildIndex >= 0
            ? mShild.shild[shildIndex].Copy(false)
            : new ShildClass();

        for (int row = 0; row < fieldsList_Copies.Count; row++)
        {
            // Fields switched off with isUse are skipped, so their list row has no matching entry
            // in shild.Fields. InnerIndex keeps the field_list row, which the error match below
            // relies on.
            FieldClass field = mShild.fields[fieldsList_Copies[row].OriginalIndex];
            if (field.isUse != 1)
            {
                continue;
            }

            FieldClass copy = field.Copy();
            copy.InnerIndex = row;
            copy.GlobalIndex = fieldsList_Copies[row].OriginalIndex;
            // EAN8 test values must be there before the conversion, as in the full-screen preview.
            if (barcodeTestPreviewFields.Contains(copy.GlobalIndex) && copy.fType == FieldTypes.BarCode
                && copy.sFormat.Equals("EAN8", StringComparison.OrdinalIgnoreCase))
            {
                copy.Content = "1234567";
            }
            shild.Fields.Add(copy);
        }

        // With no product selected, a new ProductionClass(0, true) supplies the data, so a label
        // without products can still be previewed.
        ProductionClass production = mShild != null && mShild.productions != null
                                     && lable_product.SelectedIndex >= 0 && lable_product.SelectedIndex < productList_Copies.Count
            ? mShild.productions[productList_Copies[lable_product.SelectedIndex].OriginalIndex]
            : new ProductionClass(0, true);

        ShildConverter.DataConvert.ConvertDataFromProd(ref shild, new List<FieldClass>(shild.Fields), production,
            OrderClass.getTest(), 0.0, mParam, null, out string errorLog, out int errorFieldInnerIndex);

        // Other test values replace the content after the conversion, so they are drawn as given
        // and not rebuilt from the product.
        foreach (FieldClass f in shild.Fields)
        {
            if (barcodeTestPreviewFields.Contains(f.GlobalIndex) && f.fType == FieldTypes.BarCode)
            {
                string testValue = GetBarcodeTestValue(f.sFormat);
                if (testValue != "")
                {
                    f.Content = testValue;
                }
            }
        }

        // A field that failed the conversion is left out of the label, so its error is passed to
        // the preview, which reports it for the selected field.
        shild_preview.BarcodeMarkerError = errorFieldInnerIndex >= 0 && errorFieldInnerIndex == field_list.SelectedIndex ? errorLog : "";

        // The preview highlights the selected field by its index in mShild.fields, which matches
        // the GlobalIndex set on the copies above.
        int selectedOriginalIndex = field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count
            ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex
            : -1;
        // Uses the dot density of the printer chosen in lable_printer, with 8 when no printer is
        // selected.
        int PPM = mShild != null && mShild.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count
            ? mShild.printer[lable_printer.SelectedIndex].PPM
            : 8;

        shild_preview.RedrawShild(shild, selectedOriginalIndex, PPM, mShild != null ? mShild.gfonts : null);
    }

    /// <summary>
    /// Sample content for the barcode test preview; "" keeps the field's own content.
    /// </summary>
    private static string GetBarcodeTestValue(string sFormat)
    {
        // Formats are compared upper-cased, so "ean13" gets the EAN13 sample. Unknown formats
        // return "", and RedrawShild then keeps the field's content.
        switch (sFormat.ToUpper())
        {
            case "EAN8":
                return "1234567";
            case "EAN13":
                return "460123456789";
            case "EAN13+5":
                return "46012345678912345";
            case "ITF14":
                return "1460123456789";
            case "SSCC":
                return "100000000000000001";
            case "GS1-128":
            case "GS1 DATAMATRIX":
            case "GS1 QRCODE":
            case "GS1 DATABAR":
                return "(01)04601234567890(17)260101(10)TEST";
            case "QRCODE":
            case "CODE-128":
                return "TEST123456";
            default:
                return "";
        }
    }

    /// <summary>
    /// Marks the selected label and its fields deleted; the project store removes them from the
    /// database. A project with no database stores every listed item on its first save, so there
    /// the label and its fields are dropped from the lists.
    /// </summary>
    private void DeleteShild()
    {
        // Without a database the label is removed outright, which shifts the indices of later
        // labels. The loop below then marks nothing, because RemoveFields has already dropped the
        // label's fields.
        int shildIndex = GetSelectedShildOriginalIndex();
        if (mShild == null || mShild.shild == null || shildIndex < 0)
        {
            return;
        }

        long shildId = mShild.shild[shildIndex].id;
        string shildName = mShild.shild[shildIndex].shildName;
        if (mSql == null)
        {
            mShild.shild.RemoveAt(shildIndex);
            RemoveFields(field => field.ShildID == shildId);
        }
        else
            mShild.shild[shildIndex].isDeleted = true;
        if (mShild.fields != null)
        {
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                // Deleted fields lose their barcode test preview, since barcodeTestPreviewFields
                // holds indices of fields still in use.
                if (mShild.fields[i].ShildID == shildId && !mShild.fields[i].isDeleted)
                {
                    mShild.fields[i].isDeleted = true;
                    barcodeTestPreviewFields.Remove(i);
                }
            }
        }

        LastSelectedShild = -1;
        // Rebuilding with LastSelectedShild at -1 selects row 0 when any label is left, and the
        // selection handler then loads that label.
        FillShild_List();
        // With no label left the selection handler does not run, so the label's data is cleared
        // here.
        if (lable_list.SelectedIndex < 0)
        {
            FillProductList(-1);
            Open_ShildFields(-1);
            Fill_ShildInfo(-1);
            RedrawShild();
        }
        Common.ConsoleOut.WriteLine("Этикетка удалена: " + shildName);
    }

    /// <summary>
    /// Drops the matching fields from mShild.fields; the barcode test previews of the other fields
    /// follow them to their new indices.
    /// </summary>
    private void RemoveFields(Predicate<FieldClass> match)
    {
        // Field objects are captured before removal because indices shift. For example, previews
        // {2, 5} after removing field 3 become {2, 4}, and a preview whose own field is removed is
        // dropped.
        var previews = barcodeTestPreviewFields.Select(i => mShild.fields[i]).ToList();
        mShild.fields.RemoveAll(match);
        barcodeTestPreviewFields.Clear();
        foreach (var field in previews.Where(mShild.fields.Contains))
            barcodeTestPreviewFields.Add(mShild.fields.IndexOf(field));
    }

    /// <summary>
    /// Adds a new unsaved label (id 0) with a free name and the printer chosen in lable_printer,
    /// and selects it.
    /// </summary>
    private void AddShild_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || mShild.shild == null)
        {
            return;
        }

        // Names must be unique: the store matches new labels to stored ones by name.
        string name = "Новая этикетка";
        int counter = 1;
        // Appends an increasing counter until the name is free, so a second new label is named
        // with 1, a third with 2, and so on.
        while (mShild.shild.Any(shild => shild.shildName == name))
        {
            name = $"Новая этикетка {counter++}";
        }

        var newShild = new ShildClass { shildName = name };
        // A project without a database can't store a label to get its id, and StoreNewData relinks
        // fields by the old label id, so there each new label takes its own id below -1 (-1 is "no
        // label" in products).
        if (mSql == null)
            newShild.id = mShild.shild.Select(shild => shild.id).Append(-1).Min() - 1;
        if (mShild.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count)
        {
            newShild.PrinterID = mShild.printer[lable_printer.SelectedIndex].id;
        }
        mShild.shild.Add(newShild);

        // The new label is last in mShild.shild, so the rebuild selects it when it passes the
        // current search and falls back to row 0 when it does not.
        LastSelectedShild = mShild.shild.Count - 1;
        FillShild_List();
        Common.ConsoleOut.WriteLine("Этикетка добавлена: " + name);
    }

    /// <summary>
    /// Writes the chosen printer to the selected label. It returns without redrawing when the id is
    /// unchanged, which happens when the code itself selects the label's own printer.
    /// </summary>
    private void LablePrinter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        int shildIndex = GetSelectedShildOriginalIndex();
        if (mShild == null || mShild.shild == null || mShild.printer == null || shildIndex < 0
            || lable_printer.SelectedIndex < 0 || lable_printer.SelectedIndex >= mShild.printer.Count)
        {
            return;
        }

        long printerId = mShild.printer[lable_printer.SelectedIndex].id;
        if (mShild.shild[shildIndex].PrinterID == printerId)
        {
            return;
        }

        mShild.shild[shildIndex].PrinterID = printerId;
        RedrawShild();
    }

    /// <summary>
    /// text_field_fill, textarea_field_fill, datatime_mean and barcode_field_mean write the
    /// selected field's Content.
    /// </summary>
    private void FieldContent_Changed(object? sender, TextChangedEventArgs e)
    {
        // Only the box on the visible panel belongs to the selected field.
        if (isFillingFields || sender is not TextBox textBox || !textBox.IsEffectivelyVisible || mShild == null || mShild.fields == null
            || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        FieldClass field = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex];
        if (field.Content == (textBox.Text ?? ""))
        {
            return;
        }

        field.Content = textBox.Text ?? "";
        RedrawShild();
    }

    /// <summary>
    /// Stores the new format and shows the controls it needs. A cleared selection stores "", which
    /// hides every barcode control.
    /// </summary>
    private void BarcodeFieldType_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (isFillingFields || mShild == null || mShild.fields == null
            || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        FieldClass field = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex];
        if (field.fType != FieldTypes.BarCode)
        {
            return;
        }

        field.sFormat = barcode_field_type.SelectedItem as string ?? "";
        ResetBarcodeFieldVisibility();
        ShowBarcodeFieldControls(field.sFormat);
        RedrawShild();
    }

    /// <summary>
    /// Addin is the size of the text under a barcode.
    /// </summary>
    private void BarcodeFieldAddin_Changed(object? sender, TextChangedEventArgs e)
    {
        // Accepts only a whole number of zero or more. Text that does not parse, a negative value
        // or an unchanged value leaves the field alone without a redraw.
        if (isFillingFields || !barcode_field_addin.IsEffectivelyVisible || mShild == null || mShild.fields == null
            || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        FieldClass field = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex];
        if (!int.TryParse(barcode_field_addin.Text, out int addin) || addin < 0 || field.Addin == addin)
        {
            return;
        }

        field.Addin = addin;
        RedrawShild();
    }
}
