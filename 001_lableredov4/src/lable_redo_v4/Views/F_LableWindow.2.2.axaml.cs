/*
 * Handles the editing actions of a label editor control that act on the selected label (shild),
 * field, product and printer held in mShild. Every selection is mapped from its row in the visible
 * lists to its index in the mShild collections through the OriginalIndex of the *_Copies lists.
 * Text can be wrapped to the field width with ShildConverter, and loaded images are stored as raw
 * bytes in the field. A full-screen modal editor can be opened on a copy of the label and its
 * active fields, and it sends selection changes and moves back through events. isFullScreenLabel
 * and mFullScreenShild allow only one such window at a time. Most handlers finish with
 * RedrawShild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Common;
using lable_redo_v4.Forms;
using lable_redo_v4.Data.Entities;
using lable_redo_v4.Data.Models;
using lable_redo_v4.Models;
using ShildConverter;
using Npgsql;
using Printer;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using Print;

namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    // ────────────── Маркер TEXTAREA ──────────────

    private void TextareaSplitLines_Clicked(object sender, RoutedEventArgs args)
    {
        // The selected label row is turned into the label's index in mShild.shild through
        // shildsList_Copies.
        int shildSelectedIndex = shildsList_Copies[lable_list.SelectedIndex].OriginalIndex;
        int fieldSelectedIndex = field_list.SelectedIndex >= 0 ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex : -1;

        // Copy(false) gives a working copy of the label, so measuring text does not touch the
        // label in mShild; with no label data a blank ShildClass is used.
        ShildClass local_shild = mShild?.shild != null ? mShild.shild[shildSelectedIndex].Copy(false) : new ShildClass();
        // A printer is used only when the combo index lies inside mShild.printer; otherwise it is
        // null and the handler stops with a message.
        PrinterClass printer_data = mShild?.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count
            ? mShild.printer[lable_printer.SelectedIndex]
            : null;

        if (printer_data == null)
        {
            Common_Class.MessageBoxShow(mParent, "Ошибка: Не выбран принтер для печати");
            return;
        }
        if (mShild == null) return;

        // fieldSelectedIndex is -1 when no field is selected, and then there is no field to split.
        if (mShild.fields != null && fieldSelectedIndex < 0) return;
        // When there is no field list, an empty FieldClass still supplies the width, position and
        // font values that WrapText needs below.
        FieldClass field = mShild.fields != null ? mShild.fields[fieldSelectedIndex] : new FieldClass();

        // The bitmap size is the label width and height multiplied by the printer's PPM, e.g. 100
        // x 60 at PPM 8 gives 800 x 480 pixels.
        var shildBitmap = new SkiaSharp.SKBitmap(local_shild.shildWidth * printer_data.PPM, 
                local_shild.shildHeight * printer_data.PPM, 
                SkiaSharp.SKColorType.Bgra8888, 
                SkiaSharp.SKAlphaType.Premul
        );
        // This off-screen canvas and sizeShild are the drawing context passed to each WrapText
        // call.
        var shildbitmapCanvas = new SkiaSharp.SKCanvas(shildBitmap);

        var sizeShild = new Size(local_shild.shildWidth * printer_data.PPM, local_shild.shildHeight * printer_data.PPM);

        if (textarea_field_fill != null && textarea_field_fill.Text != null)
        {
            // GetSeparatedMarkers finds the marker tokens in the text; when there are none, the
            // textarea is treated as plain text.
            string[] markers = ShildConverter.DataConvert.GetSeparatedMarkers(textarea_field_fill.Text);

            if (markers == null || markers.Count() == 0)
            {
                // Plain text: the field's own Content is wrapped with its width, position and
                // font, and the result replaces the textarea text.
                textarea_field_fill.Text = ShildConverter.ShildConverter_Class.WrapText(
                    shildbitmapCanvas, 
                    sizeShild, 
                    local_shild, 
                    mShild.gfonts, 
                    true, 
                    field.Content, 
                    field.Wmm, 
                    field.Ymm, 
                    field.Xmm, 
                    field.FontName, 
                    field.isSelected, 
                    field.FontSize
                );

                RedrawShild();
                return;
            }

            // Marker values come from production records, so the marker path needs a selected
            // product; with none, nothing happens.
            if (lable_product.SelectedIndex != -1)
            {
                var prods = productList_Copies[lable_product.SelectedIndex];

                // The marker is resolved against the selected production; an empty string means it
                // gave no value, and the '&' checks below then run.
                string textarea_field_value = mShild.productions != null ? ShildConverter.DataConvert.GetMarkervalue(textarea_field_fill.Text, mShild.productions[prods.OriginalIndex]) : "";
                if (textarea_field_value != "") 
                {
                    int index_prod = productList_Copies[lable_product.SelectedIndex].OriginalIndex;

                    if (mShild.productions != null) 
                    {
                        // The wrapped value is written back through SetMarkervalue, which takes
                        // prod by ref.
                        ProductionClass prod = mShild.productions[index_prod];
                        textarea_field_value = ShildConverter.ShildConverter_Class.WrapText(
                            shildbitmapCanvas, 
                            sizeShild, 
                            local_shild, 
                            mShild.gfonts, 
                            true, 
                            textarea_field_value, 
                            field.Wmm, 
                            field.Ymm, 
                            field.Xmm, 
                            field.FontName, 
                            field.isSelected, 
                            field.FontSize
                        );

                        ShildConverter.DataConvert.SetMarkervalue(textarea_field_fill.Text, ref prod, textarea_field_value);
                    }
                    
                    RedrawShild();
                    return;
                }

                // With exactly two '&' the text holds one marker. E.g. "&X&" has its first '&' at
                // 0 and its last at Length-1, so flg is false; "Size &X&" has its first '&' at 5,
                // so flg is true.
                if (textarea_field_fill.Text.Where(c => c == '&').Count() == 2)
                {
                    var msg = textarea_field_fill.Text;
                    int firstIndex = msg.IndexOf('&');
                    int lastIndex = msg.LastIndexOf('&');
                    // flg is true when any character comes before the first '&' or after the last
                    // one.
                    bool flg = firstIndex > 0 || lastIndex < msg.Length - 1;
                    if (flg) 
                    {
                        Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для маркера без дополнительного текста. Выполните разбивку вручную", caption: "Ошибка разбиения по строкам");
                    } 
                    else 
                    {
                        Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для полей состава, наименования и доп. полей. Выполните разбивку вручную", caption: "Ошибка разбиения по строкам");
                    }

                    return;
                } 
                else
                {
                    // Any other count of '&' gets this message; the method then reaches its end
                    // with nothing changed.
                    Common_Class.MessageBoxShow(mParent, "Автоматическое разбиение по строкам работает только для одного маркера. Выполните разбивку вручную", caption: "Ошибка разбиения по строкам");
                }
            }
        }
    }

    /// <summary>
    /// Opens the TEXT format dialog for the selected field; a non-empty result replaces the
    /// textarea text.
    /// </summary>
    private async void TextareaFieldAddMarker_Clicked(object sender, RoutedEventArgs args)
    {
        if (mShild == null) return;

        string field_type_ = "TEXT";

        if (mParent != null)
        {
            // The overlay covers the main window while the dialog is awaited and is hidden after
            // it closes.
            mParent.ShowOverlay();

            // The selected field's Content is passed to the dialog as its starting value.
            string field_result = mShild.fields != null ? await FieldFormatSettings_Show(mParent, field_type_, mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex]) : "";

            if (mParent != null) mParent.HideOverlay();

            if (field_result != "") textarea_field_fill.Text = field_result;
        }
    }










    // ────────────── Маркер IMAGE ──────────────

    private async void ImageLoad_Clicked(object sender, RoutedEventArgs args)
    {
        if (mShild == null || mShild.fields == null) return;

        // The field is taken from mShild, so the loaded image changes the shared data directly.
        FieldClass field = mShild.fields[fieldsList_Copies[field_list.SelectedIndex].OriginalIndex];

        // Gives null when there is no top level or the picker returns no file, and the field is
        // then left unchanged.
        var file = await ShowOpenFileDialogAsync();
        if (file != null)
        {
            // The file name and its full contents are copied into the field; field.image holds the
            // raw file bytes.
            field.imageName = file.Name;
            using (var stream = await file.OpenReadAsync())
            using (var memAttr = new System.IO.MemoryStream())
            {
                await stream.CopyToAsync(memAttr);
                field.image = memAttr.ToArray();
            }

            // The preview is decoded from the stored bytes, so it shows exactly what was saved to
            // the field.
            using (var stream = new System.IO.MemoryStream(field.image))
            {
                var result_bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                image_preview.Source = result_bitmap;
            }
            image_file_name.Text = field.imageName;
        }

        // Runs also when no file was picked.
        RedrawShild();
    }

    /// <summary>
    /// Shows a single-file picker for bmp, png, jpg and jpeg files and returns the first picked
    /// file or null.
    /// </summary>
    private async Task<IStorageFile> ShowOpenFileDialogAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // A control not attached to a window has no top level and so no storage provider.
        if (topLevel == null) return null;

        var options = new FilePickerOpenOptions
        {
            Title = "Выбор изображения",
            FileTypeFilter = new[] {
                new FilePickerFileType("Image Files")
                {
                    Patterns = new[] { "*.bmp", "*.png", "*.jpg", "*.jpeg" }
                }
            },
            AllowMultiple = false
        };

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);
        // FirstOrDefault returns null when the picker returns an empty list.
        return files.FirstOrDefault();
    }













    /// <summary>
    /// Only writes a line to the console.
    /// </summary>
    private void ImageCreateLoadFile_Clicked(object sender, RoutedEventArgs args)
    {
        Common.ConsoleOut.WriteLine("Изображение: создать файл загрузки");
    }


    /// <summary>
    /// Only writes a line to the console.
    /// </summary>
    private void ImageLoadToPrinter_Clicked(object sender, RoutedEventArgs args)
    {
        Common.ConsoleOut.WriteLine("Изображение: загрузить в принтер");
    }


    /// <summary>
    /// Logs the pointer position, relative to this control, for left and right presses; other
    /// buttons are ignored.
    /// </summary>
    private void OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        Point point = e.GetPosition(this);
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsLeftButtonPressed) Common.ConsoleOut.WriteLine($"ЛКМ: X={point.X}, Y={point.Y}");
        else if (properties.IsRightButtonPressed) Common.ConsoleOut.WriteLine($"ПКМ: X={point.X}, Y={point.Y}");
    }




    // Разное


    public async Task<string> FieldFormatSettings_Show(MainWindow _parent, string _field_type_, FieldClass _field)
    {
        // The dialog starts from the field's Content; its result is read once the modal dialog has
        // closed.
        var K_FieldFormatSettings_Window = new K_FieldFormatSettings(mParent, _field_type_, _field.Content);
        await K_FieldFormatSettings_Window.ShowDialog(_parent);  
        return K_FieldFormatSettings_Window.result;
    }

    private void RedrawShild_Clicked(object sender, RoutedEventArgs args)
    {
        RedrawShild();
    }

    // Окно с маркировкой

    private async void FullScreenShild_Clicked(object sender, RoutedEventArgs args) // Событие запуск новой формы с шильдиком
    {
        // While a full-screen window is open, further clicks do nothing.
        if (isFullScreenLabel && mFullScreenShild != null) return;

        int shildSelectedIndex = lable_list.SelectedIndex >= 0 ? shildsList_Copies[lable_list.SelectedIndex].OriginalIndex : -1;
        // shildId picks out the fields of this label; with no label selected it is -1 and no field
        // matches.
        long shildId = lable_list.SelectedIndex >= 0 ? shildsList_Copies[lable_list.SelectedIndex].ID : -1;
        int fieldSelectedIndex = field_list.SelectedIndex >= 0 ? fieldsList_Copies[field_list.SelectedIndex].OriginalIndex : -1;

        // A hidden field (isUse == 0) or missing data leaves no field preselected in the
        // full-screen window.
        if (mShild == null || mShild.fields == null || fieldSelectedIndex == -1 || mShild.fields[fieldSelectedIndex].isUse == 0) fieldSelectedIndex = -1;

        // Сохраняем текущее выбранное изделие в моддели данных
        if (mParam != null) mParam.LastProductIndexSelected = lable_product.SelectedIndex >= 0 ? productList_Copies[lable_product.SelectedIndex].OriginalIndex : -1;

        // Копируем шильдик
        ShildClass local_shild = (shildSelectedIndex >= 0 && mShild != null && mShild.shild != null) ? mShild.shild[shildSelectedIndex].Copy(false) : new ShildClass();

        // Копируем все активные поля этого шильдика
        if (mShild != null && mShild.fields != null)
        {
            int innerIndex = 0;
            // Only fields that are not deleted and are shown are copied. InnerIndex counts them in
            // mShild.fields order: if a label's second field is hidden, its third field gets
            // InnerIndex 1.
            foreach (var field in mShild.fields.Where(x => x.ShildID == shildId && x.isDeleted == false && x.isUse == 1))
            {
                var fieldCopy = field.Copy();
                fieldCopy.InnerIndex = innerIndex++; // нумерация только активных полей
                local_shild.Fields.Add(fieldCopy);
            }
        }


        // Конвертация данных
        if (mParam != null && mShild != null && mShild.productions != null)
            ShildConverter.DataConvert.ConvertDataFromProd(
                ref local_shild, 
                new List<FieldClass>(local_shild.Fields),
                mParam.LastProductIndexSelected >= 0 ? mShild.productions[mParam.LastProductIndexSelected] : new ProductionClass(0L, true),
                OrderClass.getTest(),
                0d,
                mParam
            );

        // Параметры принтера
        int printer_division = (mShild != null && mShild.printer != null && lable_printer.SelectedIndex >= 0 && lable_printer.SelectedIndex < mShild.printer.Count) 
            ? mShild.printer[lable_printer.SelectedIndex].PPM 
            : 8; // по умолчанию 8

        // Создание панели
        if (mShild != null && !isFullScreenLabel)
        {
            // Set before the window is built, so the check at the top blocks a second window until
            // Closed or CloseWin clears it.
            isFullScreenLabel = true; // флаг, предотвращающий открытие более одной копии маркировки

            // The window gets the shared mShild, the local label copy with converted product data,
            // the printer PPM (default 8) and the preselected field index.
            mFullScreenShild = new K_FullScreenShild(mShild, local_shild, printer_division, fieldSelectedIndex, mParent);

            // Подписка на события перемещения полей
            mFullScreenShild.FieldSelected += FullScreenWindow_FieldSelected;
            // These two handlers keep the main form in step while the modal window is open; they
            // are detached in Closed and in CloseWin.
            mFullScreenShild.FieldMoved += FullScreenWindow_FieldMoved;

            // Запрет редактирования с левой панели пока открыта полноэкранная маркировка
            shild_field_add_btn.IsEnabled = false;
            shild_field_delete_btn.IsEnabled = false;

            // Отписка при закрытии окна
            mFullScreenShild.Closed += (s, e) => 
            {
                isFullScreenLabel = false; // сбрасывает признак "открыта маркировка"
                mFullScreenShild.FieldSelected -= FullScreenWindow_FieldSelected;
                mFullScreenShild.FieldMoved -= FullScreenWindow_FieldMoved;
                shild_field_add_btn.IsEnabled = true;
                shild_field_delete_btn.IsEnabled = true;
            };

            // The handler waits here until the full-screen window closes.
            await mFullScreenShild.ShowDialog(mParent);  

            // Обновление выбранного поля
            int field_selected = -1;
            FieldClass field = null;

            // The first field flagged isSelected in the local copy is looked up by id in
            // fieldsList_Copies to restore the main list selection; if none matches, -1 clears it.
            for (int i = 0; i < local_shild.Fields.Count; i++)
            {
                if (local_shild.Fields[i].isSelected == true)
                {
                    field = local_shild.Fields[i];
                    break;
                }
            }

            if (field != null)
            {
                for (int i = 0; i < fieldsList_Copies.Count; i++)
                {
                    if (fieldsList_Copies[i].ID == field.id)
                    {
                        field_selected = i;
                        break;
                    }
                }
            }

            field_list.SelectedIndex = field_selected;
            RedrawShild();

            // Clearing the reference lets the check at the top allow a new window.
            mFullScreenShild = null;
        }
    }


    /// <summary>
    /// fieldIndex is used as a row of fieldsList_Copies; indices outside it are ignored.
    /// </summary>
    private void FullScreenWindow_FieldSelected(int fieldIndex)
    {
        // Когда поле выбрано на большой форме, выбираем его и в основной форме
        if (fieldIndex >= 0 && fieldIndex < fieldsList_Copies.Count)
        {
            field_list.SelectedIndex = fieldIndex;
            RedrawShild();
        }
    }

    /// <summary>
    /// The move deltas are added to the field in mShild found through fieldsList_Copies, e.g. Xmm
    /// 10 with deltaX 3 becomes 13.
    /// </summary>
    private void FullScreenWindow_FieldMoved(int fieldIndex, int deltaX, int deltaY)
    {
        if (fieldIndex >= 0 && mShild != null && mShild.fields != null && fieldIndex < mShild.fields.Count)
        {
            // Обновляем данные поля на обеих формах
            mShild.fields[fieldsList_Copies[fieldIndex].OriginalIndex].Xmm += deltaX;
            mShild.fields[fieldsList_Copies[fieldIndex].OriginalIndex].Ymm += deltaY;
            RedrawShild(); // Обновляем маркировку в основной форме
        }
    }


    /// <summary>
    /// Событие нажатия на кнопку "Показ/скрытие" поля в форме
    /// </summary>
    private void ShowField_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // Returns when no row is selected or the row is outside fieldsList_Copies.
        if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count()) return;

        int index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        // A null checkbox state counts as unchecked and gives isUse 0; such fields are left out of
        // the full-screen copy.
        if (mShild != null && mShild.fields != null) mShild.fields[index].isUse = (field_is_show.IsChecked ?? false) == true ? 1 : 0;

        RedrawShild();
    }


    private void FrameChange_Clicked(object sender, RoutedEventArgs e)
    {
        // Проверяем, что sender — это CheckBox
        if (sender is not CheckBox checkBox) return;

        if (field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count()) return;

        int index = fieldsList_Copies[field_list.SelectedIndex].OriginalIndex;
        // Wmm is set to 1 when checked and -1 otherwise; the split handler passes this same Wmm
        // value to WrapText as the field width.
        if (mShild != null && mShild.fields != null) mShild.fields[index].Wmm = ((checkBox.IsChecked ?? false) == true ? 1 : -1);

        RedrawShild();
    }

    
    /// <summary>
    /// Синхронизация данных полей между основной формой и полноэкранной маркировкой
    /// </summary>
    private void SyncFieldDataBetweenWindows()
    {
        // Runs only while a full-screen window is open and a label is selected.
        if (mFullScreenShild != null && mShild != null && lable_list.SelectedIndex >= 0)
        {
            int originalShildIndex = shildsList_Copies[lable_list.SelectedIndex].OriginalIndex;

            // Синхронизируем все поля для текущего шильдика
            if (mShild.fields == null) return;

            // Every field in mShild.fields is sent, from any label, each with its position in that
            // list as its index.
            for (int i = 0; i < mShild.fields.Count; i++)
            {
                // Передаем данные о поле в полноэкранную форму
                mFullScreenShild.UpdateField(mShild.fields[i], i);
            }
            // Перерисовываем полноэкранную маркировку
            mFullScreenShild.RedrawShild(field_list.SelectedIndex);
        }
    }


    /// <summary>
    /// Метод для принудительного закрытия окна полноэкранной маркировки и завершения его работы
    /// </summary>
    public void CloseWin()
    {
        // The handlers are detached before Close so that closing sends no more events to this
        // form; exceptions are only logged.
        if (mFullScreenShild != null && isFullScreenLabel)
        {
            try
            {
                mFullScreenShild.FieldSelected -= FullScreenWindow_FieldSelected;
                mFullScreenShild.FieldMoved -= FullScreenWindow_FieldMoved;
                mFullScreenShild.Close(); // Сначала вызываем Close()
            }
            catch (Exception ex)
            {
                // Игнорируем ошибки при закрытии, так как окно уже могло быть закрыто
                Console.WriteLine("Ошибка при закрытии окна: " + ex.Message);
            }
            finally
            {
                // Затем сбрасываем ссылку
                isFullScreenLabel = false;
                // The finally block resets the flag, the reference and the buttons even when Close
                // throws.
                mFullScreenShild = null;
                shild_field_add_btn.IsEnabled = true;
                shild_field_delete_btn.IsEnabled = true;
            }
        }
    }
}
