using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Intrinsics.X86;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static lable_redo_v4.Views.F_LableWindow;
using static Npgsql.PostgresTypes.PostgresCompositeType;
using static sql_lr4.SQL_Data;
using Avalonia.Interactivity;

namespace lable_redo_v4.Views
{
    public partial class F_LableWindow : UserControl
    {
        private DataBaseClass mShild;
        sql_lr4.SQL_Data mSql;
        MainWindow mParent;
        Settings mParam;

        private bool dbIsLoading = false;

        private int LastSelectedShild = -1;

        /// <summary>
        /// Each copy list pairs a visible row with OriginalIndex into the matching mShild
        /// collection, because hidden or filtered items make row numbers and data indexes differ.
        /// </summary>
        List<ShildField_List_Copy> shildsList_Copies = new List<ShildField_List_Copy>();
        List<ShildField_List_Copy> fieldsList_Copies = new List<ShildField_List_Copy>();
        List<ShildField_List_Copy> printerList_Copies = new List<ShildField_List_Copy>();
        List<ShildField_List_Copy> productList_Copies = new List<ShildField_List_Copy>();
        List<ShildField_List_Copy> fontList_Copies = new List<ShildField_List_Copy>();

        bool isFullScreenLabel = false;
        K_FullScreenShild mFullScreenShild;

        /// <summary>
        /// Maps the selected row of lable_list back to its index in mShild.shild via the copy list
        /// built by FillShild_List.
        /// </summary>
        private int GetSelectedShildOriginalIndex()
        {
            int idx = lable_list.SelectedIndex;
            if (idx < 0 || idx >= shildsList_Copies.Count)
                return -1;
            // Visible rows skip deleted labels, so the list position differs from the index into
            // mShild.shild; returns -1 when nothing valid is selected.
            return shildsList_Copies[idx].OriginalIndex;
        }

        public F_LableWindow(MainWindow _parent, DataBaseClass _shild, sql_lr4.SQL_Data _sql, bool _db_is_loading)
        {
            InitializeComponent();
            int selectedShildIndex = 0;
            int lastSelectedFieldPointer = 0;
            // Advanced after each stage so the logged exception message shows how far construction
            // got.
            int error_point = 0;

            mShild = _shild;
            mSql = _sql;
            mParent = _parent;
            // Falls back to default settings when the parent has none, so mParam is never null
            // after this line.
            mParam = mParent.mParam != null ? mParent.mParam : new Settings();
            dbIsLoading = _db_is_loading;
            LastSelectedShild = mParam != null ? mParam.LastShildIndexSelected : 0;

            if (mParam != null)
                mParent.openedWindow = Common.OpenedWindow.wLable;

            Close_FieldType();

            //** Shilds
            try
            {
                FillShild_List();
                error_point = 1;
                // если есть последниие выбранные данны, то их надо показать:
                lable_list.SelectedIndex = LastSelectedShild >= 0 && LastSelectedShild < lable_list.Items.Count ? LastSelectedShild
                                            : (lable_list.Items.Count > 0 ? 0: -1);
                // Subscribed only after the initial selection is set, so that assignment does not
                // run the full reload handler a second time.
                lable_list.SelectionChanged += LableList_SelectionChanged;

                int shildOriginalIndex = GetSelectedShildOriginalIndex();
                FillProductList(shildOriginalIndex);
                selectedShildIndex = lable_list.SelectedIndex;

                error_point = 2;

                // list printers 
                int printerCount = ((mShild != null) && (mShild.printer != null))
                    ? mShild.printer.Count()
                    : 0;

                if (mShild != null && mShild.printer != null && printerCount > 0)
                {
                    for (int i=0; i< printerCount; i++)
                    {
                        lable_printer.Items.Add(mShild.printer[i].Name);
                        if (mShild.shild != null &&
                                shildOriginalIndex >= 0 &&
                                shildOriginalIndex < mShild.shild.Count &&
                                mShild.printer[i].id == mShild.shild[shildOriginalIndex].PrinterID)
                        {
                            lable_printer.SelectedIndex = i;
                        }
                    }
                }
                error_point = 3;

                error_point = 4;

                if (mShild != null && mShild.shild != null)
                {
                    // Uses the visible row index into shildsList_Copies, not shildOriginalIndex;
                    // if the list is empty the row is -1 and this throws, which the catch below
                    // logs with the current error_point.
                    Fill_ShildInfo(shildsList_Copies[selectedShildIndex].OriginalIndex);
                }
                error_point = 5;

                LastSelectedShild = lable_list.SelectedIndex;

                // Shild fileds and extra fields
                if (mShild != null)
                {
                    Open_ShildFields(shildOriginalIndex);

                    lastSelectedFieldPointer = field_list.SelectedIndex;
                    // Subscribed after Open_ShildFields fills the list, so filling it does not
                    // fire the handler.
                    field_list.SelectionChanged += FieldList_SelectionChanged;
                    error_point = 6;

                    int selectedFieldIndex = field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count()
                        ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex : -1;
                    FieldClass selectedField = selectedFieldIndex != -1 && mShild != null && mShild.fields != null
                        ? mShild.fields[selectedFieldIndex]
                        : null; ;
                    error_point = 7;
                    if (selectedField != null)
                    {
                        Open_ExtraFields(selectedField);
                    }
                    else
                    {
                        Common.ConsoleOut.WriteLine("Поле не выбрано!");
                    }
                    error_point = 8;
                    RedrawShild();
                }
                error_point = 9;
                // Stores the field-list row into LastSelectedShild, overwriting the label row
                // written a few lines above.
                LastSelectedShild = lastSelectedFieldPointer;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "F_LableWindow " + error_point);
            }
        }

        public void UpdateShild(DataBaseClass _Shild)
        {
            mShild = _Shild;
            FillShild_List();
        }

        private void FillShild_List()
        {
            // Both lists are cleared together so their row positions stay aligned one to one.
            shildsList_Copies.Clear();
            lable_list.Items.Clear();
            if (mShild != null && mShild.shild != null)
            {
                for (int i = 0; i < mShild.shild.Count; i++)
                {
                    if (!mShild.shild[i].isDeleted)
                    {
                        // Визуальный список — только имена
                        lable_list.Items.Add(mShild.shild[i].shildName);

                        // Копия — с id и OriginalIndex
                        shildsList_Copies.Add(new ShildField_List_Copy
                        {
                            ID = mShild.shild[i].id,
                            Name = mShild.shild[i].shildName,
                            OriginalIndex = i
                        });

                        Common.ConsoleOut.WriteLine($"FillShild_List ID={mShild.shild[i].id}, Index = {i}, Name = {mShild.shild[i].shildName}");
                    }
                }
            }
        }

        private void LableList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int visibleIndex = lable_list.SelectedIndex;
            int selectedIndex = GetSelectedShildOriginalIndex();

            if (mParam != null)
            {
                // Remembers the visible row, not the original index, so it must be read back
                // against the rebuilt visible list.
                mParam.LastShildIndexSelected = lable_list.SelectedIndex;
            }
            if (visibleIndex < 0 || selectedIndex < 0)
            {
                return;
            }

            // Products are filled before the null check on mShild.shild; FillProductList has its
            // own guard and clears the product list either way.
            FillProductList(selectedIndex);

            if ((mShild == null) || (mShild.shild == null))
            {
                return;
            }
            Open_ShildFields(selectedIndex);
            Fill_ShildInfo(selectedIndex);

            int lastSelectedFieldPointer = -1;

            if (fieldsList_Copies.Count > 0 && field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count())
            {
                lastSelectedFieldPointer = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
                FieldClass field = mShild != null && mShild.fields != null ? mShild.fields[lastSelectedFieldPointer] : null;
                if (field != null)
                {
                    Open_ExtraFields(field);
                }
                else
                {
                    Common.ConsoleOut.WriteLine("Поле не выбрано!");
                }
            }

            if (mShild != null && mShild.printer != null)
            {
                for(int i=0; i<mShild.printer.Count; i++)
                {
                    // No break, so if several printers share the id the last match wins; if none
                    // match the previous selection stays.
                    if (mShild.printer[i].id == mShild.shild[selectedIndex].PrinterID)
                    {
                        lable_printer.SelectedIndex = i;
                    }
                }
            }

            RedrawShild();
        }

        private void FillProductList(int indexShild)
        {
            lable_product.Items.Clear();
            productList_Copies.Clear();

            if (mShild == null || mShild.productions == null || mShild.shild == null || indexShild < 0)
                return;

            // indexShild must be an original index into mShild.shild; callers pass the mapped
            // value, never the visible row.
            long shildId = mShild.shild[indexShild].id;
            for (int i = 0; i < mShild.productions.Count; i++)
            {
                ProductionClass prod = mShild.productions[i];
                // A product belongs to this label if the label is its main, resume or pallet
                // label.
                if (prod.ShildID == shildId || prod.ShildResumeID == shildId || prod.ShildPalletID == shildId)
                {
                    productList_Copies.Add(new ShildField_List_Copy
                    {
                        ID = prod.ID,           
                        OriginalIndex = i,      
                        Name = prod.Name 
                    });
                }
            }

            foreach (var item in productList_Copies)
            {
                lable_product.Items.Add(item.Name);
            }

            // Selects the first product, or clears the selection when the label has none.
            lable_product.SelectedIndex = productList_Copies.Any() ? 0 : -1;
        }

        private void TextAreaFont_Changed(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            // Reads the field mapping before checking the sender; it assumes a field row is
            // selected.
            int fieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            if (cb != null && cb.SelectedValue != null)
            {
                if (mShild != null && mShild.fields != null)
                {
                    mShild.fields[fieldIndex].FontName = (string)cb.SelectedValue;
                }
            }
            RedrawShild();
        }

        private void TextField_BindingChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox ComboBoxTextFieldBinding = sender as ComboBox;

            if (mShild == null)
            {
                return;
            }
            int FieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            if (mShild.fields != null)
            {
                // Only the first binding choice maps to "CENTER"; any other choice clears the
                // format.
                mShild.fields[FieldIndex].sFormat = ComboBoxTextFieldBinding != null && ComboBoxTextFieldBinding.SelectedIndex == 0 ? "CENTER" : "";
            }
            RedrawShild();
        }

        private void FieldList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty or out-of-range field selection deselects every field and closes the field
            // editor.
            if (field_list.SelectedIndex < 0 || (field_list.SelectedIndex >= fieldsList_Copies.Count))
            {
                if (mShild != null && mShild.fields != null)
                {
                    for (int i=0; i< mShild.fields.Count; i++)
                    {
                        mShild.fields[i].isSelected = false;
                    }
                }
                RedrawShild();
                Close_FieldType();
                return;
            }
            if (mParam != null)
            {
                mParam.LastShildIndexSelected = lable_list.SelectedIndex;
            }

            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;


            if (mShild == null)
            {
                return;
            }
            FieldClass selectedField = mShild != null && mShild.fields != null ? mShild.fields[Index] : null;
            if (selectedField != null)
            {
                Open_ExtraFields(selectedField);
                if (mShild != null && mShild.fields != null)
                {
                    // Clears all flags first so exactly one field is marked as selected when the
                    // preview is drawn.
                    for (int i=0; i<mShild.fields.Count; i++)
                    {
                        mShild.fields[i].isSelected = false;
                    }
                }
                selectedField.isSelected = true;
                if (mFullScreenShild != null)
                    mFullScreenShild.RedrawShild(field_list.SelectedIndex);
            }
            else
            {
                Common.ConsoleOut.WriteLine("Поле не выбрано!");
            }
            RedrawShild();
        }


        private void AngleChanged(object sender, SelectionChangedEventArgs e)
        {
            int Index;
            if (field_list.SelectedIndex < 0)
            {
                return;
            }
            Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            ComboBox cb = sender as ComboBox;
            int angle = 0;
            if (cb == null || mShild == null)
            {
                return;
            }
            // Combo rows 0 to 3 give 0, 90, 180 and 270 degrees; any other row leaves 0.
            switch (cb.SelectedIndex)
            {
                case 0:                    
                    angle = 0; break;
                case 1:
                    angle = 90; break;
                case 2:
                    angle = 180; break;
                case 3:
                    angle = 270; break;
                default: break;
            }
            if (mShild.fields != null)
            {
                mShild.fields[Index].Angle = angle;
            }

            RedrawShild();
        }

        private void FieldNameChange(object sender, TextChangedEventArgs e)
        {
            if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count())
            {
                return;
            }
            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            TextBox textBox = sender as TextBox;
            // Empty text is ignored, so a field name can never be set to blank from this box.
            if (textBox != null && textBox.Text != null && textBox.Text != "" && mShild != null && mShild.fields != null)
            {
                mShild.fields[Index].Name = textBox.Text;
                int IndexSelect = field_list.SelectedIndex;

                // Обновляем элемент списка
                field_list.Items[IndexSelect] = textBox.Text;

                // Принудительно перерисовываем
                field_list.SelectedIndex = IndexSelect;
            }
        }

        private void PositionChange(object sender, TextChangedEventArgs e)
        {
            if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count())
            {
                return;
            }
            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            TextBox textBox = sender as TextBox;
            int indexValue = 0;
            // The Tag picks which property the value goes to: X, Y, W, H or S for font size.
            if (textBox != null && textBox.Tag != null && textBox.Text != null && textBox.Text != "" && mShild != null)
            {
                if (!int.TryParse(textBox.Text, out indexValue))
                {
                   return;
                }
            }
            else
            {
                return;
            }
            // Negative values are ignored; the field keeps its previous value.
            if (indexValue < 0)
            {
                return;
            }
            if (mShild.fields != null)
            {
                switch (textBox.Tag.ToString())
                {
                    case "X":
                        mShild.fields[Index].Xmm = indexValue;
                        break;
                    case "Y":
                        mShild.fields[Index].Ymm = indexValue;
                        break;
                    case "W":
                        mShild.fields[Index].Wmm = indexValue;
                        break;
                    case "H":
                        mShild.fields[Index].Hmm = indexValue;
                        break;
                    case "S":
                        mShild.fields[Index].FontSize = indexValue;
                        break;
                }
            }
            RedrawShild();
        }

        //** Custom event

        private void OnFieldSelect_Ending(object sender, FieldSelectArgs e)
        {
            
            // e.Index is taken as a visible row; setting it raises FieldList_SelectionChanged,
            // which opens the editor and redraws.
            field_list.SelectedIndex = e.Index;
            
            if (mFullScreenShild != null)
            {
                mFullScreenShild.RedrawShild(e.Index);
            }
            
        }

        private void OnFieldMove_Ending(object sender, FieldMoveArgs e)
        {
            Common.ConsoleOut.WriteLine($"Custom event received with message: X={e.DeltaX}, Y={e.DeltaY}");

            if (field_list.SelectedIndex >= 0)
            {
                int X;
                // A box that does not hold a whole number stops the move, leaving both coordinates
                // unchanged.
                if (!int.TryParse(field_position_x.Text, out X))
                {
                    return;
                }
                int Y;
                if (!int.TryParse(field_position_y.Text, out Y))
                {
                    return;
                }
                // Example: X box shows 10 and DeltaX is 3, so 13 is written back; that text change
                // runs PositionChange, which stores the value and redraws.
                X = X + e.DeltaX;
                Y = Y + e.DeltaY;
                field_position_x.Text = X.ToString();
                field_position_y.Text = Y.ToString();
                if (mFullScreenShild !=null)
                {
                    SyncFieldDataBetweenWindows();
                }
            }

        }
    }
}
