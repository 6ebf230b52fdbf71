/*
 * Handles the label editor's field buttons: adding a field of a chosen type, duplicating and
 * deleting fields, opening the format and marker dialogs, toggling a barcode's test preview,
 * wrapping textarea text into lines, and loading an image into a field or into the label's
 * printer. All of them work on mShild, whose shild, fields, printer and productions lists are
 * shown through list boxes. shildsList_Copies and fieldsList_Copies map each visible row to an
 * index in those lists through OriginalIndex. Most handlers check field_list.SelectedIndex against
 * fieldsList_Copies, resolve OriginalIndex, change the FieldClass and call RedrawShild. Steps that
 * need stored data call mParent.GlobalStore and may then reload through ReopenWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Interactivity;
using sql_lr4;
using static Common.Common_Class;
using static Common.ConsoleOut;
using static ShildConverter.DataConvert;
using static ShildConverter.ShildConverter_Class;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Avalonia.Media.Imaging;
using Common;
using static lable_redo_v4.Views.K_MessageBox;


namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    /// <summary>
    /// One visible row of the label or field list box. Deleted entries get no row, so rows and list
    /// indexes can differ, and every handler must go through OriginalIndex rather than the row
    /// number.
    /// </summary>
    private class ShildField_List_Copy //копирование списка этикеток и полей сюда, чтобы в списки помещать только те, которые не удалены
    {
        public int OriginalIndex { get; set; } = -1;// == -1 - этикетка ещё не удалена или не сохранена
        public string Name { get; set; } = "";
        /// <summary>
        /// Database id of the entry. Rows for fields created here get 0, which DeleteField_Clicked
        /// reads as never stored.
        /// </summary>
        public long ID { get; set; } = -1;
    } 
    /// <summary>
    /// Stores the project first if any label still has id 0, so the new field takes a stored
    /// label's ID. It then asks for a field type and appends the same field to mShild.fields,
    /// fieldsList_Copies and field_list, which keeps the new row's OriginalIndex equal to the
    /// field's list index.
    /// </summary>
    private async void AddField_Clicked(object? sender, RoutedEventArgs args)
    {
        int shild_index = lable_list.SelectedIndex;
        // The selection is recorded in mParam before any check, so it is kept even when the
        // handler returns early.
        if (mParam != null)
        {
            mParam.LastShildIndexSelected = shild_index;
        }
        if (mShild == null) return;

        if (shild_index == -1)
        {
            MessageBoxShow(mParent, "Не выбрана этикетка!");
            return;
        }

        bool addField = true;
        if (mShild.shild != null)
        {
            // A single label with id 0 is enough to force the store, even if it is not the
            // selected one.
            foreach (var shild in mShild.shild)
            {
                if (shild.id == 0)
                {
                    addField = false;
                }
            }
        }
        if (!addField)
        {
            mParent.Cursor = new Cursor(StandardCursorType.Wait);
            mParent.InvalidateVisual();
            // The store rebuilds the label list, so the selected row is set again from the index
            // saved before it.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await mParent.GlobalStore(false, false);
                lable_list.SelectedIndex = shild_index;
                lable_list.InvalidateVisual();
                lable_list.InvalidateArrange();
                lable_list.InvalidateMeasure();
            });
            mParent.Cursor = Cursor.Default;
            // If the row cannot be restored, or the rebuilt copies list no longer reaches the old
            // index, the field's label cannot be found and nothing is added.
            if (lable_list.SelectedIndex == -1 || shildsList_Copies.Count <= shild_index)
            {
                MessageBoxShow(mParent, "Ошибка при обновлении списка этикеток");
                return;
            }
        }

        if (mParent == null) return;
        // Make the overlay visible
        mParent.ShowOverlay();

        // Open the modal dialog
        FieldTypes fieldType = await K_SelectFieldType_Show(mParent);

        // Hide the overlay after the dialog is closed
        mParent.HideOverlay();

        // FieldTypes.None means the dialog was cancelled, so nothing is created.
        if (fieldType != FieldTypes.None)
        {
            // This reads the label ID from the current row, which after a store is the stored id
            // and not 0.
            var id = shildsList_Copies[lable_list.SelectedIndex].ID;

            var f = new FieldClass(fieldType, id); // здесь создаётся новый класс FieldClass, не EditedField

            if (mShild.fields == null) return;
            mShild.fields.Add(f);

            // OriginalIndex is Count-1 because the field has just been appended. For example, with
            // 4 fields the new one sits at index 4.
            var fieldCopy = new ShildField_List_Copy { OriginalIndex = mShild.fields.Count-1, Name = f.Name, ID = 0};
            fieldsList_Copies.Add(fieldCopy);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                field_list.Items.Add(fieldCopy.Name);
                field_list.SelectedIndex = field_list.Items.Count - 1;
                field_list.InvalidateVisual();
                field_list.InvalidateArrange();
                field_list.InvalidateMeasure();
                if (barcode_field_type.IsVisible)
                {
                    barcode_field_type.SelectedIndex = -1;
                    ResetBarcodeFieldVisibility();
                }
            });
        }
    }
    /// <summary>
    /// Copies the selected field into the selected label as a new unstored field with a unique
    /// name, then appends and selects it like AddField_Clicked does. Unlike adding, it does not
    /// store labels with id 0 first, so the copy takes whatever ID the label row holds.
    /// </summary>
    private void DuplicateField_Clicked(object? sender, RoutedEventArgs args)
    {
        if (field_list == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            Common_Class.MessageBoxShow(mParent, "Ошибка: не выбран копируемый объект или индекс выходит за пределы списка");
            return;
        }

        if (lable_list.SelectedIndex < 0 || lable_list.SelectedIndex >= shildsList_Copies.Count)
        {
            Common_Class.MessageBoxShow(mParent, "Не выбрана этикетка!");
            return;
        }

        if (mShild == null || mShild.fields == null) return;

        int originalFieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        if (originalFieldIndex < 0 || originalFieldIndex >= mShild.fields.Count)
        {
            Common_Class.MessageBoxShow(mParent, "Ошибка: индекс копируемого поля выходит за пределы списка");
            return;
        }

        long shildId = shildsList_Copies[lable_list.SelectedIndex].ID;
        FieldClass sourceField = mShild.fields[originalFieldIndex];
        FieldClass duplicatedField = sourceField.Copy();

        // id 0 together with isUpdate true marks the copy for insertion on the next store, and
        // isDeleted is cleared in case the source was flagged.
        duplicatedField.id = 0;
        duplicatedField.ShildID = shildId;
        duplicatedField.isDeleted = false;
        duplicatedField.isUpdate = true;
        duplicatedField.isSelected = false;

        // Names are compared without case and outer spaces, and only among undeleted fields of the
        // same label. If "Дата_копия" exists, the name becomes "Дата_копия_1". If that exists too,
        // a new pass yields "Дата_копия_2". The loop ends after a full pass with no match.
        string newName = sourceField.Name + "_копия";
        int counter = 1;
        bool nameFree;
        do
        {
            nameFree = true;
            foreach (var field in mShild.fields)
            {
                if (field.ShildID == shildId && !field.isDeleted && field.Name.ToUpper().Trim() == newName.ToUpper().Trim())
                {
                    newName = $"{sourceField.Name}_копия_{counter++}";
                    nameFree = false;
                    break;
                }
            }
        } while (!nameFree);

        duplicatedField.Name = newName;
        mShild.fields.Add(duplicatedField);

        // The row mirrors the new last field, so its OriginalIndex is Count-1 and its ID 0 marks
        // it as unstored.
        var fieldCopy = new ShildField_List_Copy
        {
            OriginalIndex = mShild.fields.Count - 1,
            Name = duplicatedField.Name,
            ID = 0
        };
        fieldsList_Copies.Add(fieldCopy);
        field_list.Items.Add(fieldCopy.Name);
        field_list.SelectedIndex = field_list.Items.Count - 1;
        field_list.InvalidateVisual();
        field_list.InvalidateArrange();
        field_list.InvalidateMeasure();
        RedrawShild();
        ConsoleOut.WriteLine("Поле дублировано: " + sourceField.Name + " -> " + duplicatedField.Name);
    }
    /// <summary>
    /// Hides every barcode-specific editor, its caption texts and the test button. The
    /// null-forgiving operators assume all these controls exist once the view is built.
    /// </summary>
    private void ResetBarcodeFieldVisibility()
    {
        barcode_field_font_size!.IsVisible = false;
        barcode_field_font!.IsVisible = false;
        barcode_field_y_size!.IsVisible = false;
        barcode_field_mean!.IsVisible = false;
        barcode_field_addin!.IsVisible = false;
        barcode_field_font_size_text!.IsVisible = false;
        barcode_field_font_size_text_1!.IsVisible = false;
        barcode_field_font_text!.IsVisible = false;
        barcode_field_y_size_text!.IsVisible = false;
        barcode_field_mean_text!.IsVisible = false;
        barcode_field_frame!.IsVisible = false;
        barcode_field_test_button!.IsVisible = false;
    }
    /// <summary>
    /// A field with ID 0 was never stored, so it is removed locally without asking. A stored field
    /// needs confirmation, because the whole project is then stored and the window reopened to
    /// reload from the store.
    /// </summary>
    private async void DeleteField_Clicked(object? sender, RoutedEventArgs args)
    {
        int shild_index = lable_list.SelectedIndex;
        if (mParam != null)
        {
            mParam.LastShildIndexSelected = shild_index;
        }
        if (mShild == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count) return;

        var fieldId = fieldsList_Copies[field_list.SelectedIndex].ID;
        if (fieldId == 0)
        {
            mParent.Cursor = new Cursor(StandardCursorType.Wait);
            mParent.InvalidateVisual();
            DeleteField();
            mParent.Cursor = Cursor.Default;
        }
        else
        {
            if (await Common_Class.MessageBoxShowAsync(mParent, "Вы действительно хотите удалить поле. Все сделанные изменения будут сохранены", "Внимание!", MessageBoxButtons.YesNo, MessageBoxType.Question, true) == MessageBoxResult.Yes)
            {
                mParent.Cursor = new Cursor(StandardCursorType.Wait);
                mParent.InvalidateVisual();

                DeleteField();

                mParent.Cursor = new Cursor(StandardCursorType.Wait);
                mParent.InvalidateVisual();
                if (mParent != null)
                {
                    await mParent.GlobalStore(false);
                    mParent.Cursor = Cursor.Default;
                    await mParent.ReopenWindow();
                }
            }
        }
    }
    /// <summary>
    /// Fields are flagged isDeleted, which keeps the OriginalIndex values in fieldsList_Copies and
    /// the keys in barcodeTestPreviewFields valid for the remaining fields. A project with no
    /// database stores every listed field on its first save, so there the field is dropped.
    /// </summary>
    private void DeleteField()
    {
        _ = field_list.SelectedIndex;
        // The name and OriginalIndex are read before Open_ShildFields refills the rows, since the
        // selected row changes afterwards.
        var fieldName = fieldsList_Copies[field_list.SelectedIndex].Name;
        int originalFieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;

        // Index checks guard against a row whose OriginalIndex no longer fits mShild.fields. In
        // that case only the preview entry is cleared.
        if (mShild != null && mShild.fields != null && originalFieldIndex >= 0 && originalFieldIndex < mShild.fields.Count)
        {
            mShild.fields[originalFieldIndex].isDeleted = true;
        }
        // barcodeTestPreviewFields is keyed by index in mShild.fields, so the deleted field's key
        // is dropped here.
        barcodeTestPreviewFields.Remove(originalFieldIndex);
        if (mSql == null)
            RemoveFields(field => field.isDeleted);
        // Open_ShildFields takes the label's index in mShild.shild, not its row in lable_list.
        Open_ShildFields(shildsList_Copies[lable_list.SelectedIndex].OriginalIndex);
        RedrawShild();
        ConsoleOut.WriteLine("Поле удалено: " + fieldName);
    }
    /// <summary>
    /// Opens the settings dialog for the selected label. When mSql is set and isDBChanged returns
    /// false for mShild, the user must first agree to a GlobalStore. Declining, or a failed store,
    /// ends the handler. A true dialog result causes ReopenWindow.
    /// </summary>
    private async void LableChangeParam_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild != null && mSql != null && !mSql.isDBChanged(mShild))
        {
            var result = await Common_Class.MessageBoxShowAsync(mParent,"Перед изменением параметров этикетки необходимо сохранить предыдущие изменения проекта. Сохранить их сейчас?", "Изменения не сохранены", MessageBoxButtons.YesNo, MessageBoxType.Question, true);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            if (!await mParent.GlobalStore(false, false))
            {
                return;
            }
        }
        if (lable_list.SelectedIndex == -1)
        {
            MessageBoxShow(mParent, "Не выбрана этикетка!");
            return;
        }
        // The row is turned into an index in mShild.shild; a negative OriginalIndex stops here.
        int shild_index = shildsList_Copies[lable_list.SelectedIndex].OriginalIndex;
        if (mShild == null || shild_index < 0)
        {
            MessageBoxShow(mParent, "Не выбран продукт!");
            return;
        }

        if (mParent != null)
        {
            mParent.ShowOverlay();
            var connection_change = false;
            if (mShild.shild != null)
            {
                // The dialog gets the label itself plus the whole project and SQL connection, and
                // its bool result is the reopen signal.
                connection_change = await K_ShildSettings_Show(mParent, mShild.shild[shild_index], mShild, mSql);
            }
            mParent.HideOverlay();
            if (connection_change)
            {
                using (CursorHelper.SetWaitCursor(mParent))
                {
                    // SQL подключение было изменено
                    await mParent.ReopenWindow();
                }
            }
        }
    }
    /// <summary>
    /// Builds the settings window, waits for it to close modally and returns its result flag.
    /// </summary>
    public static async Task<bool> K_ShildSettings_Show(MainWindow _parent, ShildClass _shildClass, DataBaseClass _shild, SQL_Data _sql)
    {
        var w = new K_ShildSettings(_parent!, _shildClass, _shild, _sql);
        await w.ShowDialog(_parent!);
        return w.result;
    }

    /// <summary>
    /// Opens the field type choice modally; FieldTypes.None when it was cancelled.
    /// </summary>
    public static async Task<FieldTypes> K_SelectFieldType_Show(MainWindow _parent)
    {
        var w = new K_SelectFieldType(_parent);
        await w.ShowDialog(_parent);
        return w.result;
    }

    /// <summary>
    /// Opens the format dialog with the TEXT marker set for the selected field. A non-empty result
    /// replaces the text box; an empty one leaves it as it was.
    /// </summary>
    private async void TextFieldAddMarker_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }
        if (mParent != null)
        {
            string field_type = "TEXT";
            mParent.ShowOverlay();
            var result = "";
            if (mShild.fields != null)
            {
                result = await FieldFormatSettings_Show(mParent, field_type, mShild.fields[fieldsList_Copies![field_list.SelectedIndex].OriginalIndex]);
            }
            mParent.HideOverlay();
            if (result != "") text_field_fill.Text = result;
        }
    }
    /// <summary>
    /// Same flow as the text marker button, with the DATATIME marker set and the date value box as
    /// target.
    /// </summary>
    private async void DatatimeFieldAddMarker_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }
        if (mParent != null)
        {
            string field_type = "DATATIME";
            mParent.ShowOverlay();
            var result = mShild.fields != null ? await FieldFormatSettings_Show(mParent, field_type, mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex]) : "";
            mParent?.HideOverlay();
            if (result != "") datatime_mean.Text = result;
        }
    }
    /// <summary>
    /// Picks the marker set from the field's upper-cased sFormat. "GS1 DATAMATRIX" gives
    /// DATAMATRIX. GS1-128, GS1 DATABAR and GS1 QRCODE give GS1. CODE-128 and QRCODE give TEXT.
    /// SSCC, ITF14 and the EAN formats pass under their own names. Any other format leaves the type
    /// empty and shows an error instead of the dialog.
    /// </summary>
    private async void BarcodeFieldFormat_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }

        var field_type = "";
        if (mShild.fields != null)
        {
            var ftype = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex].sFormat.ToString().ToUpper();
            if (ftype == "GS1 DATAMATRIX") field_type = "DATAMATRIX";
            if (ftype == "GS1-128" || ftype == "GS1 DATABAR" || ftype == "GS1 QRCODE") field_type = "GS1";
            if (ftype == "CODE-128" || ftype == "QRCODE") field_type = "TEXT";
            if (ftype == "SSCC") field_type = "SSCC";
            if (ftype == "ITF14") field_type = "ITF14";
            if (ftype == "EAN13" || ftype == "EAN8" || ftype == "EAN13+5") field_type = ftype;
        }

        if (field_type == "")
        {
            MessageBoxShow(mParent, "Не выбран тип штрих-кода!");
            return;
        }
        if (mParent != null)
        {
            mParent.ShowOverlay();
            var result = "";
            if (mShild.fields != null) result = await FieldFormatSettings_Show(mParent, field_type, mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex]);
            mParent?.HideOverlay();
            if (result != "") barcode_field_mean.Text = result;
        }
    }
    /// <summary>
    /// Switches the selected barcode field in or out of barcodeTestPreviewFields, keyed by its
    /// index in mShild.fields, and redraws. The button caption offers the opposite action: "Вернуть
    /// формат" while the test value is shown, "Тестовое значение" otherwise.
    /// </summary>
    private void BarcodeFieldTestPreview_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || mShild.fields == null)
        {
            return;
        }
        if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count())
        {
            return;
        }

        int fieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        if (fieldIndex < 0 || fieldIndex >= mShild.fields.Count)
        {
            return;
        }

        var field = mShild.fields[fieldIndex];
        if (field.fType != FieldTypes.BarCode)
        {
            return;
        }

        // An empty sFormat means no barcode type is set, so there is nothing to preview.
        if (field.sFormat == "")
        {
            MessageBoxShow(mParent, "Не выбран тип штрих-кода!");
            return;
        }

        if (barcodeTestPreviewFields!.Contains(fieldIndex))
        {
            barcodeTestPreviewFields.Remove(fieldIndex);
            barcode_field_test_button!.Content = new TextBlock { Text = "Тестовое значение" };
        }
        else
        {
            barcodeTestPreviewFields!.Add(fieldIndex);
            barcode_field_test_button!.Content = new TextBlock { Text = "Вернуть формат" };
        }
        RedrawShild();
    }
    /// <summary>
    /// Wraps the textarea's text to the field's width using an offscreen canvas in printer dots.
    /// Without markers it wraps field.Content into the box. With a product selected, it wraps the
    /// product's marker value and writes it back to the product. Otherwise it explains why it
    /// cannot split. If markers exist but no product is selected, nothing happens.
    /// </summary>
    private void TextareaSplitLines_Clicked(object? sender, RoutedEventArgs args)
    {
        if (lable_list.SelectedIndex < 0 || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count) return;
        int shild_index = shildsList_Copies[lable_list.SelectedIndex].OriginalIndex;
        int fiedld_index = field_list.SelectedIndex >= 0 ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex : -1;

        ShildClass shild_class = mShild != null && mShild.shild != null ? mShild.shild[shild_index].Copy(false) : new ShildClass();
        // The printer comes from the lable_printer combo's selection, not from the label's
        // PrinterID as in ImageGraphic.
        var printer_index = mShild != null && mShild.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count ? lable_printer.SelectedIndex : -1;
        PrinterClass? printerClass = mShild != null && mShild.printer != null && printer_index >= 0 && printer_index < mShild.printer.Count ? mShild.printer[printer_index] : null;

        if (printerClass == null)
        {
            MessageBoxShow(mParent, "Ошибка: Не выбран принтер для печати");
            return;
        }
        if (mShild == null)
        {
            return;
        }
        FieldClass field = mShild.fields != null ? mShild.fields[fiedld_index] : new FieldClass();
        // Size is label millimetres times dots per mm. The width is cast to int before
        // multiplying, so a 58.5×40 mm label at PPM 8 gives a 464×320 bitmap, while common_size
        // below is 468×320.
        using var preview = new SKCanvas(new SKBitmap((int)shild_class.shildWidth * printerClass.PPM, (int)shild_class.shildHeight * printerClass.PPM, SKColorType.Bgra8888, SKAlphaType.Premul));

        Avalonia.Size common_size = new Avalonia.Size((double)shild_class.shildWidth * (double)printerClass.PPM, (double)shild_class.shildHeight * (double)printerClass.PPM);
        if (textarea_field_fill != null && textarea_field_fill.Text != null)
        {
            string[] markers = GetSeparatedMarkers(textarea_field_fill.Text);
            if (markers == null || markers.Count() == 0)
            {
                textarea_field_fill.Text = WrapText(preview, common_size, shild_class, mShild.gfonts, true, field.Content, field.Wmm, field.Ymm, field.Xmm, field.FontName, field.isSelected, field.FontSize);
                RedrawShild();
            }
            else if (lable_product.SelectedIndex != -1)
            {
                // GetMarkervalue resolves the markers against the selected product; an empty
                // result means no product value was found for them.
                string result = mShild.productions != null ? GetMarkervalue(textarea_field_fill.Text, mShild.productions[productList_Copies[lable_product.SelectedIndex].OriginalIndex]) : "";
                if (result != "")
                {
                    var prod_index = productList_Copies[lable_product.SelectedIndex].OriginalIndex;
                    if (mShild.productions != null)
                    {
                        var prod = mShild.productions[prod_index];
                        result = WrapText(preview, common_size, shild_class, mShild.gfonts, true, result, field.Wmm, field.Ymm, field.Xmm, field.FontName, field.isSelected, field.FontSize);
                        // The wrapped text is stored as the product's marker value, so the box
                        // keeps the marker and the product holds the line breaks.
                        SetMarkervalue(textarea_field_fill.Text, ref prod, result);
                    }
                    RedrawShild();
                }
                else
                {
                    // Two '&' characters are read as exactly one marker. For "&NAME&", start is 0
                    // and end is 5 = Length-1, so the second message is shown. "Итого &NAME&" has
                    // start > 0 and gets the first one.
                    var amt = textarea_field_fill.Text.Count(c => c == '&');
                    if (amt == 2)
                    {
                        var res = textarea_field_fill.Text;
                        var start = res.IndexOf('&');
                        var end = res.LastIndexOf('&');

                        if (start > 0 || end < res.Length - 1)
                        {
                            Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для маркера без дополнительного текста. Выполните разбивку вручную", "Ошибка разбиения по строкам");
                            return;
                        }
                        Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для полей состава, наименования и доп. полей. Выполните разбивку вручную", "Ошибка разбиения по строкам");
                    }
                    else
                    {
                        Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для одного маркера. Выполните разбивку вручную", "Ошибка разбиения по строкам");
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same flow as the text marker button, with the multi-line text box as target.
    /// </summary>
    private async void TextareaFieldAddMarker_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            return;
        }
        if (mParent != null)
        {
            string field_type = "TEXT";
            mParent.ShowOverlay();
            var result = mShild.fields != null ? await FieldFormatSettings_Show(mParent, field_type, mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex]) : "";
            mParent?.HideOverlay();
            if (result != "") textarea_field_fill.Text = result;
        }
    }
    /// <summary>
    /// Reads the chosen picture into the field's image bytes and name, decodes those stored bytes
    /// for the preview and redraws. RedrawShild also runs when the picker is cancelled.
    /// </summary>
    private async void ImageLoad_Clicked(object? sender, RoutedEventArgs args)
    {
        if (mShild == null || mShild.fields == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count) return;
        var fieldIndex = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        var editedField = mShild.fields[fieldIndex];
        var selectedFile = await ShowOpenFileDialogAsync();
        if (selectedFile != null)
        {
            // Addin is the image row of the field; one without a picture has none (a new field
            // carries FieldClass's default 5), so the store must insert the picture, not update.
            if (editedField.image == null) editedField.Addin = 0;
            editedField.imageName = selectedFile.Name;
            // The file is copied through a MemoryStream because its length is not known in advance
            // and image needs one byte array.
            await using (var stream = await selectedFile.OpenReadAsync())
            {
                await using (var memoryStream = new MemoryStream())
                {
                    await stream.CopyToAsync(memoryStream);
                    editedField.image = memoryStream.ToArray();
                }
            }

            await using (var stream = new MemoryStream(editedField.image))
            {
                var bitmap = new Bitmap(stream);
                image_preview.Source = bitmap;
            }

            image_file_name.Text = editedField.imageName;
        }
        RedrawShild();
    }
    /// <summary>
    /// Shows a single-file picker limited to BMP, PNG and JPEG. It returns null when the control
    /// has no top-level window or nothing was picked.
    /// </summary>
    private async Task<IStorageFile?> ShowOpenFileDialogAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;
        var fileTypes = new[]
        {
            new FilePickerFileType("Image Files")
            {
                Patterns = new[] { "*.bmp", "*.png", "*.jpg", "*.jpeg" }
            }
        };
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Выбор изображения",
                FileTypeFilter = fileTypes,
                AllowMultiple = false
            });
        return files.FirstOrDefault();
    }
    /// <summary>
    /// Writes the selected image field's picture to a file that stores it as a graphic in the
    /// label's printer, as K_InstallFonts does for a font.
    /// </summary>
    private async void ImageCreateLoadFile_Clicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Изображение: создать файл загрузки");
        // ImageGraphic has already shown its message when it returns null.
        if (ImageGraphic() is not (var printer, var bmp, var name)) return;
        var model = printer.GetPrinterModel();
        var file = await K_InstallFonts.AskLoadFilePath(mParent, model);
        if (file == null) return;
        // TSC gets the name with ".BMP" appended and Godex the bare name. Any model other than TSC
        // is written in the Godex form here, to the chosen file rather than sent.
        if (model == Printers.PrinterModels.TSC ? Printers.PrinterDriverIP.TscDownloadbmp(bmp, name + ".BMP", file) : Printers.PrinterDriverIP.GodexDownloadBmp(bmp, name, file))
            MessageBoxShow(mParent, "Файл печати создан.", "Создание файла печати", MessageBoxButtons.Ok, MessageBoxType.Information);
        else
            MessageBoxShow(mParent, "Ошибка создания файла");
    }
    /// <summary>Sends the selected image field's picture to the label's printer as a stored graphic.</summary>
    private async void ImageLoadToPrinter_Clicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Изображение: загрузить в принтер");
        if (ImageGraphic() is not (var printer, var bmp, var name)) return;
        var model = printer.GetPrinterModel();
        // Only TSC and Godex have a download routine, so any other model stops here.
        if (model != Printers.PrinterModels.TSC && model != Printers.PrinterModels.GODEX)
        {
            MessageBoxShow(mParent, "Неизвестный принтер.");
            return;
        }
        var driver = new Printers.PrinterDriverIP(printer);
        // The transfer runs on a pool thread, so the UI stays responsive while the printer
        // receives the bitmap.
        if (await Task.Run(() => model == Printers.PrinterModels.TSC ? driver.TscDownloadBmp(bmp, name + ".BMP") : driver.GodexDownloadBmp(bmp, name)))
            MessageBoxShow(mParent, "Загрузка изображения завершена", "Запись изображения", MessageBoxButtons.Ok, MessageBoxType.Success);
        else
            MessageBoxShow(mParent, "Не удалось загрузить изображение!", "Запись изображения", MessageBoxButtons.Ok, MessageBoxType.Error);
    }
    /// <summary>
    /// The selected image field's picture as the label's printer stores it: the field's one-bit
    /// bitmap, as it is printed, in a BMP file named after the picture. Null, after a message,
    /// without a printer or a picture.
    /// </summary>
    private (PrinterClass printer, byte[] bmp, string name)? ImageGraphic()
    {
        // The label comes from GetSelectedShildOriginalIndex, already resolved to its index in
        // mShild.shild.
        int shildIndex = GetSelectedShildOriginalIndex();
        if (mShild == null || shildIndex < 0 || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count) return null;
        var field = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex];
        // The printer is the first entry whose id matches the label's PrinterID, independent of
        // the printer combo.
        var printer = mShild.printer?.FirstOrDefault(p => p.id == mShild.shild[shildIndex].PrinterID);
        if (printer == null)
        {
            MessageBoxShow(mParent, "Не выбран принтер");
            return null;
        }
        // Size in dots is millimetres times PPM, and the field's Angle is applied. For example, a
        // 20×10 mm image at PPM 8 becomes 160×80 dots.
        var info = field.image == null ? null : GetByteArrayFromBitmap(field.image, field.Wmm * printer.PPM, field.Hmm * printer.PPM, field.Angle, true);
        if (info?.data == null)
        {
            MessageBoxShow(mParent, "Не загружено изображение");
            return null;
        }
        // The stored name is the picture file name without extension in upper case, so "logo.png"
        // becomes "LOGO".
        return (printer, info.ToBmp(), Path.GetFileNameWithoutExtension(field.imageName).ToUpper());
    }
    /// <summary>
    /// Logs where the left or right button was pressed, relative to this control; other buttons are
    /// ignored.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this); // Получаем координаты относительно текущего элемента
        var properties = e.GetCurrentPoint(this).Properties;

        if (properties.IsLeftButtonPressed)
        {
            ConsoleOut.WriteLine($"ЛКМ: X={point.X}, Y={point.Y}");
        }
        else if (properties.IsRightButtonPressed)
        {
            ConsoleOut.WriteLine($"ПКМ: X={point.X}, Y={point.Y}");
        }
    }
    /// <summary>
    /// Only the field's Content is passed to the dialog. Callers treat an empty result as no
    /// change.
    /// </summary>
    public async Task<string> FieldFormatSettings_Show(MainWindow _parent, String _field_type_, FieldClass _field)
    {
        var w = new K_FieldFormatSettings(mParent!, _field_type_, _field.Content);
        await w.ShowDialog(_parent!);
        return w.result;
    }
    private void RedrawShild_Clicked(object? sender, RoutedEventArgs args)
    {
        RedrawShild();
    }
}
