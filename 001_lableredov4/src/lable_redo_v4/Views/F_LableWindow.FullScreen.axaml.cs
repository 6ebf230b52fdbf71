/*
 * Runs a full-screen modal preview of the label template selected in this control and keeps the
 * main window's field list in step with it. On opening, the template is copied, and its used
 * fields are copied in with their local and global indexes. Those copies are filled from the
 * selected product and given fixed test values for enabled barcode preview fields, so the preview
 * never changes the stored template. While the preview is open, its selection and drag events
 * update field_list and move fields in mShild, and the add/delete field buttons are disabled. When
 * the preview closes, by itself or through CloseWin, the buttons are re-enabled and the preview's
 * selection is carried back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using ZXing;
using lable_redo_v4;
using lable_redo_v4.Views;
using ShildConverter;
using Avalonia.Animation;
using Avalonia.Controls.Primitives;

namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    /// <summary>
    /// Builds the preview data and shows the window, then waits for it to close and copies the
    /// field it left selected back into field_list.
    /// </summary>
    private async void FullScreenShild_Clicked(object sender, RoutedEventArgs args)
    {
        // Не запускаем новое окно, если полноэкранное уже открыто
        if (isFullScreenLabel && mFullScreenShild != null)
        {
            return;
        }

        // lable_id is a position in mShild.shild, while raw_shild_id is the template ID that
        // fields store in ShildID and is used below to pick this template's fields.
        int lable_id = lable_list.SelectedIndex >= 0 ? shildsList_Copies[lable_list.SelectedIndex].OriginalIndex : -1;
        long raw_shild_id = lable_list.SelectedIndex >= 0 ? shildsList_Copies[lable_list.SelectedIndex].ID : -1;

        // Индекс поля в списке (для подсветки)
        int list_field_id = -1;
        // The list position is kept separately from the global index because the full-screen
        // window and its events work with list positions.
        if (field_list.SelectedIndex >= 0 && field_list.SelectedIndex < fieldsList_Copies.Count)
        {
            list_field_id = field_list.SelectedIndex;
        }

        // Глобальный индекс поля (в mShild.fields)
        int field_id = list_field_id >= 0 ? fieldsList_Copies[list_field_id].OriginalIndex : -1;

        // Проверяем что поле существует и используется
        if (mShild == null || mShild.fields == null || field_id == -1 || mShild.fields[field_id].isUse == 0)
        {
            // If no field is selected or the selected field is hidden, both indexes are reset so
            // the preview opens with nothing highlighted.
            field_id = -1;
            list_field_id = -1;
        }

        // Сохраняем индекс выбранного товара
        if (mParam != null)
        {
            // Stored in mParam so the product lookup further down and later sessions use the same
            // product; -1 means no product is selected.
            mParam.LastProductIndexSelected = lable_product.SelectedIndex >= 0
                ? productList_Copies[lable_product.SelectedIndex].OriginalIndex
                : -1;
        }

        // Создаем локальную копию шаблона
        ShildClass local_shild = lable_id >= 0 && mShild != null && mShild.shild != null
            ? mShild.shild[lable_id].Copy(false)
            : new ShildClass();

        // Фильтруем поля для этого шаблона
        if (mShild != null && mShild.fields != null)
        {
            // innerIndex counts every non-deleted field of the template, used or not, so hidden
            // fields keep their numbering. With fields A used, B unused and C used, A gets 0, B is
            // skipped and C gets 2.
            int innerIndex = 0;
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                var f = mShild.fields[i];
                if (f.ShildID == raw_shild_id && !f.isDeleted)
                {
                    if (f.isUse == 1)
                    {
                        var copy = f.Copy();
                        copy.InnerIndex = innerIndex;
                        copy.GlobalIndex = i;
                        local_shild.Fields.Add(copy);
                    }
                    innerIndex++;
                }
            }
        }

        // Для полей предпросмотра штрихкода EAN8 подставляем контрольное значение
        foreach (var f in local_shild.Fields)
        {
            // InnerIndex is treated as a position in fieldsList_Copies to recover the global index
            // that barcodeTestPreviewFields holds.
            if (f.InnerIndex >= 0 && f.InnerIndex < fieldsList_Copies.Count)
            {
                int globalIndex = fieldsList_Copies[f.InnerIndex].OriginalIndex;
                // Если это поле штрихкода и включено одно из полей предпросмотра
                if (barcodeTestPreviewFields.Contains(globalIndex) && 
                    f.fType == FieldTypes.BarCode && 
                    f.sFormat.Equals("EAN8", StringComparison.OrdinalIgnoreCase))
                {
                    f.Content = "1234567"; // 7 цифр для EAN8
                }
            }
        }

        // Заполняем данными с товара если нужно (для всех полей, не только EAN8)
        if (mParam != null && mShild != null && mShild.productions != null)
        {
            // The converter receives a separate list holding the same field objects. When no
            // product is selected, a fresh ProductionClass is used together with a test order.
            ShildConverter.DataConvert.ConvertDataFromProd(
                ref local_shild,
                new List<FieldClass>(local_shild.Fields),
                mParam.LastProductIndexSelected >= 0
                    ? mShild.productions[mParam.LastProductIndexSelected]
                    : new ProductionClass(0, true),
                OrderClass.getTest(),
                0.0,
                mParam);
        }
        
        // Для полей предпросмотра штрихкодов подставляем контрольные значения
        if (barcodeTestPreviewFields.Count > 0)
        {
            // Runs after product conversion, so these test values replace whatever the product
            // data put into preview barcode fields.
            foreach (var f in local_shild.Fields)
            {
                if (f.InnerIndex >= 0 && f.InnerIndex < fieldsList_Copies.Count)
                {
                    int globalIndex = fieldsList_Copies[f.InnerIndex].OriginalIndex;
                    // Если это поле штрихкода и включено одно из полей предпросмотра
                    if (barcodeTestPreviewFields.Contains(globalIndex) && f.fType == FieldTypes.BarCode)
                    {
                        // Генерируем контрольное значение в зависимости от типа штрихкода
                        string testValue = "";
                        // Only the listed format names get a value. Any other format leaves
                        // testValue empty, and the field keeps its converted content.
                        switch (f.sFormat.ToUpper())
                        {
                            case "EAN8":
                                testValue = "1234567";  // 7 цифр для EAN8
                                break;
                            case "EAN13":
                                testValue = "460123456789";  // 12 цифр для EAN13
                                break;
                            case "EAN13+5":
                                // 12 цифр EAN13 и 5 цифр добавления
                                testValue = "46012345678912345";
                                break;
                            case "ITF14":
                                testValue = "1460123456789";  // 13 цифр для ITF14
                                break;
                            case "SSCC":
                                testValue = "100000000000000001";  // 18 цифр для SSCC
                                break;
                            case "GS1-128":
                            case "GS1 DATAMATRIX":
                            case "GS1 QRCODE":
                            case "GS1 DATABAR":
                                testValue = "(01)04601234567890(17)260101(10)TEST";
                                break;
                            case "QRCODE":
                            case "CODE-128":
                                testValue = "TEST123456";
                                break;
                        }
                        if (!string.IsNullOrEmpty(testValue))
                        {
                            f.Content = testValue;
                        }
                    }
                }
            }
        }

        // Получаем скорость принтера
        int PPM = mShild != null && mShild.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count
            ? mShild.printer[lable_printer.SelectedIndex].PPM
            : 8;

        // PPM falls back to 8 when there is no printer list or the printer selection is out of
        // range. The flag is set before the dialog opens, so a second click while it is open
        // returns early at the top.
        if (mShild != null && !isFullScreenLabel)
        {
            isFullScreenLabel = true;
            // The window gets the whole mShild for lookups and local_shild for drawing, so edits
            // to the copy do not reach the stored template directly.
            mFullScreenShild = new K_FullScreenShild(
                mShild,            // Все данные шаблонов
                local_shild,       // Текущий шаблон для отображения
                PPM,
                list_field_id,     // Индекс поля в списке (не глобальный!)
                mParent);

            // Подписываемся на события
            mFullScreenShild.FieldSelected += FullScreenWindow_FieldSelected;
            // Moves arrive as list index plus delta and are applied to mShild by
            // FullScreenWindow_FieldMoved.
            mFullScreenShild.FieldMoved += FullScreenWindow_FieldMoved;

            // Блокируем кнопки добавления/удаления полей
            shild_field_add_btn.IsEnabled = false;
            shild_field_delete_btn.IsEnabled = false;

            // Обработка закрытия окна
            mFullScreenShild.Closed += (s, e) =>
            {
                // Unsubscribes and re-enables the buttons whenever the window closes, including
                // closes that do not go through CloseWin.
                isFullScreenLabel = false;
                mFullScreenShild.FieldSelected -= FullScreenWindow_FieldSelected;
                mFullScreenShild.FieldMoved -= FullScreenWindow_FieldMoved;
                shild_field_add_btn.IsEnabled = true;
                shild_field_delete_btn.IsEnabled = true;
            };

            // Запускаем модальное окно на полный экран
            await mFullScreenShild.ShowDialog(mParent);

            // После закрытия — синхронизируем выбранное поле с основным окном
            int ValueToSelect = -1;
            // ShowDialog has returned, so the window is closed. Its last selection is read from
            // the isSelected flags on the local field copies.
            FieldClass? selectedField = null;

            for (int i = 0; i < local_shild.Fields.Count; i++)
            {
                if (local_shild.Fields[i].isSelected)
                {
                    selectedField = local_shild.Fields[i];
                    break;
                }
            }

            if (selectedField != null)
            {
                for (int i = 0; i < fieldsList_Copies.Count; i++)
                {
                    // Matching is by field id, not by index, because local_shild.Fields contains
                    // only used fields and its positions can differ from the list.
                    if (fieldsList_Copies[i].ID == selectedField.id)
                    {
                        ValueToSelect = i;
                        break;
                    }
                }
            }

            // Stays -1 when nothing was selected, which clears the selection in field_list.
            field_list.SelectedIndex = ValueToSelect;
            RedrawShild();

            // Cleared last so that the next click can open a new window.
            mFullScreenShild = null;
        }
    }

    /// Обработчик выбора поля в полноэкранном окне
    private void FullScreenWindow_FieldSelected(int fieldIndex)
    {
        // fieldIndex is a position in field_list. Out-of-range values are ignored.
        if (fieldIndex >= 0 && fieldIndex < fieldsList_Copies.Count)
        {
            field_list.SelectedIndex = fieldIndex;
            RedrawShild();
        }
    }

    /// Обработчик перемещения поля в полноэкранном окне

    private void FullScreenWindow_FieldMoved(int fieldIndex, int deltaX, int deltaY)
    {
        if (fieldIndex >= 0 && fieldIndex < fieldsList_Copies.Count && mShild != null && mShild.fields != null)
        {
            // The list position is mapped to the global index so that the move changes the field
            // stored in mShild.fields.
            int globalIndex = fieldsList_Copies[fieldIndex].OriginalIndex;
            if (globalIndex < 0 || globalIndex >= mShild.fields.Count) return;
            
            // Coordinates are clamped only from below. For example, Xmm 3 with deltaX -5 gives 0,
            // while large positive deltas are not limited.
            mShild.fields[globalIndex].Xmm = Math.Max(0, mShild.fields[globalIndex].Xmm + deltaX);
            mShild.fields[globalIndex].Ymm = Math.Max(0, mShild.fields[globalIndex].Ymm + deltaY);
            // The position boxes show the moved field, since moves here start from their values.
            if (fieldIndex == field_list.SelectedIndex)
            {
                // Other fields can be moved without touching the boxes, because the boxes show
                // only the selected field.
                field_position_x.Text = mShild.fields[globalIndex].Xmm.ToString();
                field_position_y.Text = mShild.fields[globalIndex].Ymm.ToString();
            }
            
            RedrawShild();
        }
    }

    // =========================================================================
    // ЭЛЕМЕНТЫ УПРАВЛЕНИЯ ПОЛЕМ
    // =========================================================================

    /// Включение / выключение видимости поля на этикетке
    private void ShowField_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // isFillingFields suppresses writes while the controls are being filled programmatically,
        // so loading a field does not overwrite its isUse.
        if (isFillingFields || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        int field_id = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

        if (mShild != null && mShild.fields != null)
        {
            // Для этикетки isUse определяет, отображать ли поле на печати
            mShild.fields[field_id].isUse = field_is_show.IsChecked == true ? 1 : 0;
        }

        RedrawShild();
    }

    /// Включение / выключение рамки поля
    private void FrameChange_Clicked(object sender, RoutedEventArgs e)
    {
        CheckBox? frameCheckBox = sender as CheckBox;
        if (frameCheckBox == null)
        {
            return;
        }

        if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        int field_id = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

        if (mShild != null && mShild.fields != null)
        {
            // Wmm is used here as a frame flag: 1 when the box is checked, and -1 when it is
            // unchecked or indeterminate.
            mShild.fields[field_id].Wmm = frameCheckBox.IsChecked == true ? 1 : -1;
        }

        RedrawShild();
    }

    /// Передача данных полей в полноэкранное окно
    private void SyncFieldDataBetweenWindows()
    {
        // Works only while a preview window exists and a template is selected in lable_list.
        if (mFullScreenShild != null && mShild != null && lable_list.SelectedIndex >= 0)
        {
            var selectedShild = shildsList_Copies[lable_list.SelectedIndex];
            int shild_id = selectedShild.OriginalIndex;

            if (mShild.fields == null) return;
            
            // Передаём все поля в полноэкранное окно
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                // Every field in mShild is sent with its global index, not only the fields of the
                // displayed template.
                mFullScreenShild.UpdateField(mShild.fields[i], i);
            }

            // Перерисовываем рамку выделения в полноэкранном окне
            mFullScreenShild.RedrawShild(field_list.SelectedIndex);
        }
    }

    public void CloseWin()
    {
        // Does nothing unless a window is both referenced and flagged as open.
        if (mFullScreenShild != null && isFullScreenLabel)
        {
            try
            {
                // Handlers are removed before Close so that events raised during closing do not
                // reach this control.
                mFullScreenShild.FieldSelected -= FullScreenWindow_FieldSelected;
                mFullScreenShild.FieldMoved -= FullScreenWindow_FieldMoved;
                mFullScreenShild.Close();
            }
            catch (Exception ex)
            {
                // Логируем ошибку, но не падаем
                Console.WriteLine($"Ошибка при закрытии окна: {ex.Message}");
            }
            finally
            {
                // The finally block resets state and re-enables the buttons even if closing
                // throws, so the control does not stay locked in full-screen mode.
                isFullScreenLabel = false;
                mFullScreenShild = null;
                // Даже если ошибка, разблокируем кнопки
                shild_field_add_btn.IsEnabled = true;
                shild_field_delete_btn.IsEnabled = true;
            }
        }
    }
}
