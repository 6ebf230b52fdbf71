using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    private DataBaseClass mShild;
    private static Action<object> ada;
    private sql_lr4.SQL_Data mSql;
    private MainWindow mParent;
    private int LastSelectedShild = -1;
    private List<ShildField_List_Copy> shildsList_AllCopies = new List<ShildField_List_Copy>(); // ID + name + original index
    private List<ShildField_List_Copy> shildsList_Copies = new List<ShildField_List_Copy>();    // Filtered/sorted ID + name + original index
    /// <summary>
    /// Row positions match field_list, and OriginalIndex indexes mShild.fields.
    /// </summary>
    private List<ShildField_List_Copy> fieldsList_Copies = new List<ShildField_List_Copy>();
    private List<ShildField_List_Copy> printerList_Copies = new List<ShildField_List_Copy>();
    private List<ShildField_List_Copy> productList_Copies = new List<ShildField_List_Copy>(); // Filtered ID + name + original index
    private List<ShildField_List_Copy> fontList_Copies = new List<ShildField_List_Copy>();
    private readonly HashSet<int> barcodeTestPreviewFields = new HashSet<int>();
    private bool dbIsLoading;
    private bool isShildSortReversed;
    private bool isFullScreenLabel;
    K_FullScreenShild mFullScreenShild;
    private Settings mParam;

    private void OnBarcodeRenderError(int fieldIndex, string errorMessage)
    {
        // The error is shown only when the reporting field is the one selected in field_list and
        // is a barcode. For any other field the text is cleared and the panel hidden, so a stale
        // message never stays visible.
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
    /// Returns the index into mShild.shild for the selected row, or -1 when nothing is selected.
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

    public F_LableWindow(MainWindow _parent, DataBaseClass _shild, sql_lr4.SQL_Data _sql, bool _db_is_loading)
    {
        int lastFieldListSelectedIndex = 0;
        int selectionStep = 0;
        InitializeComponent();
        shild_preview.onBarcodeRenderError += OnBarcodeRenderError;

        mShild = _shild;
        mSql = _sql;
        mParent = _parent;
        // A default Settings is used when the parent has none.
        mParam = (mParent.mParam != null) ? mParent.mParam : new Settings();
        dbIsLoading = _db_is_loading;

        lable_sort.SelectedIndex = 0;
        LastSelectedShild = mParam != null ? mParam.LastShildIndexSelected : 0;

        if (mParam != null) mParent.openedWindow = Common.OpenedWindow.wLable;
        Close_FieldType();

        try
        {
            FillShild_List();
            selectionStep = 1;

            lable_list.SelectedIndex =
                  LastSelectedShild > -1 && LastSelectedShild < lable_list.Items.Count
                    ? LastSelectedShild
                    : (lable_list.Items.Count > 0 ? 0 : -1);

            // The handler is attached only after the initial selection is set, so setup does not
            // trigger it; the constructor does the same loading explicitly below.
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

            // Printers are added in mShild.printer order, so combo index i equals printer index i.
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
                Open_ShildFields(selectedOriginalIndex);

                lastFieldListSelectedIndex = field_list.SelectedIndex;

                // Attached after Open_ShildFields has set the field selection, for the same reason
                // as the label list handler.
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
                    // Открыть доп параметры полей
                    Open_ExtraFields(currField);
                }
                else
                {
                    Common.ConsoleOut.WriteLine("Поле не выбрано!");
                }
                selectionStep = 8;
                RedrawShild();
            }
            selectionStep = 9;
            LastSelectedShild = lastFieldListSelectedIndex;
        }
        catch (Exception ex)
        {
            // selectionStep records the last stage reached, so the log shows where the constructor
            // failed.
            Common.Logging.LogCatch(ex, "F_LableWindow " + selectionStep.ToString());
        }
    }

    public void UpdateShild(DataBaseClass _Shild)
    {
        mShild = _Shild;
        FillShild_List();
    }

    // FillShild_List
    private void FillShild_List()
    {
        // The lists are rebuilt from scratch. Deleted labels are skipped, and OriginalIndex keeps
        // each label's position in mShild.shild.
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
        ApplyShildFilterAndSort(GetSelectedShildOriginalIndex());
    }

    private void LableSort_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyShildFilterAndSort(GetSelectedShildOriginalIndex());
    }

    private void LableSortDirection_Clicked(object? sender, RoutedEventArgs e)
    {
        // The selection is read before the list is rebuilt, because ApplyShildFilterAndSort clears
        // lable_list.
        int selectedShildOriginalIndex = GetSelectedShildOriginalIndex();
        isShildSortReversed = !isShildSortReversed;
        lable_sort_direction.Classes.Set("sort-reversed", isShildSortReversed);
        ApplyShildFilterAndSort(selectedShildOriginalIndex);
    }

    private void ApplyShildFilterAndSort(int selectedShildOriginalIndex)
    {
        string searchText = lable_search_text.Text?.Trim() ?? string.Empty;

        lable_list.Items.Clear();
        shildsList_Copies.Clear();

        IEnumerable<ShildField_List_Copy> filteredShilds = shildsList_AllCopies.Where(shild =>
            string.IsNullOrWhiteSpace(searchText)
            || (shild.Name?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false));

        // Sort 0 keeps the stored order, 1 sorts by name ignoring case in the current culture, and
        // 2 reverses the stored order. The direction toggle is applied afterwards, so sort 2
        // combined with reversal gives the stored order again.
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

        // shildsList_Copies and lable_list.Items are filled in the same order, so row i of the
        // list always maps to shildsList_Copies[i].OriginalIndex.
        foreach (ShildField_List_Copy shild in sortedShilds)
        {
            shildsList_Copies.Add(shild);
            lable_list.Items.Add(shild.Name);
        }

        int selectedIndex = shildsList_Copies.FindIndex(shild => shild.OriginalIndex == selectedShildOriginalIndex);
        // Keep the previously selected label if it survived the filter; otherwise select the first
        // row, or -1 when the list is empty. Setting SelectedIndex can raise
        // LableList_SelectionChanged, so shildsList_Copies must already be rebuilt at this point.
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
        // This stores the row position in the filtered and sorted list, not an index into
        // mShild.shild.
        if (mParam != null) mParam.LastShildIndexSelected = lable_list.SelectedIndex;
        if (indexSelectedShild >= 0 && selectedShildOriginalIndex >= 0)
        {
            FillProductList(selectedShildOriginalIndex);

            // Проверяем, что глобальный список mShild заполнен и подходит под выбранный элемент
            if (mShild != null && mShild.shild != null)
            {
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

                if (mShild != null && mShild.printer != null)
                {
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                        // There is no break, so if several printers share the id, the last one
                        // wins. With no match, the previous printer selection stays.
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

    private void FillProductList(int indexShild)
    {
        lable_product.Items.Clear();
        productList_Copies.Clear();

        // indexShild is an index into mShild.shild. On -1 or missing data the product list is left
        // empty.
        if (mShild == null || mShild.productions == null || mShild.shild == null || indexShild < 0)
        {
            return;
        }

        long shildId = mShild.shild[indexShild].id;

        for (int i = 0; i < mShild.productions.Count; i++)
        {
            ProductionClass production = mShild.productions[i];
            // A product belongs to the label when the label id matches any of ShildID,
            // ShildResumeID or ShildPalletID.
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

        // The first linked product is selected automatically.
        lable_product.SelectedIndex = productList_Copies.Any() ? 0 : -1;
    }

    private void TextAreaFont_Changed(object sender, SelectionChangedEventArgs e)
    {
        ComboBox cb = sender as ComboBox;

        int selectedShildOriginalIndex = lable_list.SelectedIndex;
        int currField = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

        if (cb != null && cb.SelectedValue != null
            && mShild != null && mShild.fields != null)
        {
            mShild.fields[currField].FontName = (string)cb.SelectedValue;
        }

        RedrawShild();
    }

    private void TextField_BindingChanged(object sender, SelectionChangedEventArgs e)
    {
        ComboBox comboBox = sender as ComboBox;

        if (mShild == null)
        {
            return;
        }

        int currField = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        // Binding choice 0 sets sFormat to "CENTER"; any other choice clears it.
        if (mShild.fields != null) mShild.fields[currField].sFormat = (comboBox != null && comboBox.SelectedIndex == 0) ? "CENTER" : "";
        RedrawShild();
    }
}
