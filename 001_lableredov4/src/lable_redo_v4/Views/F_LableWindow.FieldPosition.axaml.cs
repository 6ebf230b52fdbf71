/*
 * Applies edits from the field editors and the drawing surface to the fields of the current label
 * (mShild.fields), then redraws it. Rows of field_list map to fields through
 * fieldsList_Copies[row].OriginalIndex, so a row number may differ from the field's position. The
 * editor handlers return early while isFillingFields is set, so filling the editors does not write
 * values back. Each change is stored on the field object and followed by RedrawShild; a
 * full-screen copy, when open, is redrawn or synced too.
 */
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
        private void FieldList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A row outside fieldsList_Copies, such as -1 after the list is cleared, means no
            // field is selected: every field loses its isSelected flag and the type editor is
            // closed.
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

            // Converts the list row to the field's real index, so row 0 can point at fields[3].
            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;


            if (mShild == null)
            {
                return;
            }
            FieldClass selectedField = mShild != null && mShild.fields != null ? mShild.fields[Index] : null;
            if (selectedField != null)
            {
                // The extra-field editors are filled before the flags change. Only this field
                // keeps isSelected, so the drawing highlights exactly one field.
                Open_ExtraFields(selectedField);
                if (mShild != null && mShild.fields != null)
                {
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
            if (isFillingFields || field_list.SelectedIndex < 0)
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
            // Combo items 0 to 3 stand for 0, 90, 180 and 270 degrees, so item 2 gives 180. Any
            // other index, including -1, leaves the angle at 0.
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
            if (isFillingFields || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count())
            {
                return;
            }
            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            TextBox textBox = sender as TextBox;
            // Empty text is ignored, so a field name can never be set to blank from this box.
            // TextChanged is posted, so it also arrives after Open_ExtraFields shows the name; an
            // unchanged name is skipped, since replacing the list item resets the selection.
            if (textBox != null && textBox.Text != null && textBox.Text != "" && mShild != null && mShild.fields != null
                && textBox.Text != mShild.fields[Index].Name)
            {
                // The new name goes into the field, its list copy and the shown item, so all three
                // match.
                mShild.fields[Index].Name = textBox.Text;
                int IndexSelect = field_list.SelectedIndex;
                fieldsList_Copies[IndexSelect].Name = textBox.Text;

                // Обновляем элемент списка
                field_list.Items[IndexSelect] = textBox.Text;

                // Принудительно перерисовываем
                field_list.SelectedIndex = IndexSelect;
            }
        }

        private void PositionChange(object sender, TextChangedEventArgs e)
        {
            if (isFillingFields || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count())
            {
                return;
            }
            int Index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
            TextBox textBox = sender as TextBox;
            int indexValue = 0;
            // Only text that parses as an integer is used, so "12.5" or empty text leaves the
            // field as it was.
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
            // Negative values are dropped before the tag is looked at.
            if (indexValue < 0)
            {
                return;
            }
            if (mShild.fields != null)
            {
                // The box's Tag picks the property: X, Y, W, H or S for font size. An unknown tag
                // changes nothing but still redraws.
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
            
            // Setting the list row runs FieldList_SelectionChanged, so a click on the drawing is
            // handled the same way as a click in the list.
            field_list.SelectedIndex = e.Index;
            
            if (mFullScreenShild != null)
            {
                mFullScreenShild.RedrawShild(e.Index);
            }
            
        }

        private void OnFieldMove_Ending(object sender, FieldMoveArgs e)
        {
            Common.ConsoleOut.WriteLine($"Custom event received with message: X={e.DeltaX}, Y={e.DeltaY}");

            // The drag delta is added to the position boxes, not to the field. Writing their Text
            // fires PositionChange, which stores Xmm and Ymm and redraws. For example, X box 10
            // with DeltaX 5 becomes 15.
            if (field_list.SelectedIndex >= 0)
            {
                int X;
                // If either box does not hold an integer, the whole move is dropped.
                if (!int.TryParse(field_position_x.Text, out X))
                {
                    return;
                }
                int Y;
                if (!int.TryParse(field_position_y.Text, out Y))
                {
                    return;
                }
                X = X + e.DeltaX;
                Y = Y + e.DeltaY;
                // A result below zero is still shown in the box, but PositionChange rejects it, so
                // the field keeps its old coordinate.
                field_position_x.Text = X.ToString();
                field_position_y.Text = Y.ToString();
                if (mFullScreenShild !=null)
                {
                    // Syncing only happens while the full-screen window exists.
                    SyncFieldDataBetweenWindows();
                }
            }

        }
    }
}
