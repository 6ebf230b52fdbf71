/*
 * Drives the label editor panel through headless Avalonia windows the way a user does: typing into
 * named boxes, clicking buttons, pressing keys and moving the mouse over the drawn preview. Each
 * test opens a saved project through OpenLabels, sometimes adding fields or fonts first. Most
 * tests end by saving and reopening the panel, so their assertions read stored values rather than
 * live controls. Render, ScrollAndClick and OnPreview let mouse and click input land only after
 * layout and a render tick have run. The printer tests check the picture a PrinterStandIn stores,
 * through AssertGraphic.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Dialogs;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>A label's parameters and fields edited in F_LableWindow and its dialogs.</summary>
[Collection(UiCollection.Name)]
public class UiLabelEditorTests : UiSession
{
    /// <summary>The label panel of a saved project (see OpenSavedProject).</summary>
    async Task<(MainWindow main, string slf, F_LableWindow view)> OpenLabels(Action<DataBaseClass>? fill = null)
    {
        // fill is passed on to OpenSavedProject, which is how the tests add the fields and fonts
        // the panel later lists; the label icon then switches the main window to F_LableWindow,
        // and Panel waits for it.
        var (main, slf) = await OpenSavedProject(fill);
        Click(Named<Button>(main, "lable_icon_button"));
        return (main, slf, await Panel<F_LableWindow>(main));
    }

    /// <summary>Lays out and draws the window, as a frame on screen does.</summary>
    static void Render(TopLevel top)
    {
        // Layout runs first so bounds are real, then the forced render tick draws, then the queued
        // dispatcher jobs run, so handlers started by the frame finish before the test reads
        // anything.
        top.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A click on a button of the field's panel, scrolled to as a user scrolls to it.</summary>
    static void ScrollAndClick(Button button)
    {
        // Rendering first gives the button and its scroll viewer laid-out bounds, without which
        // BringIntoView has nothing to scroll to.
        Render(TopLevel.GetTopLevel(button)!);
        button.BringIntoView();
        Click(button);
    }

    /// <summary>The window point over a place of the saved project's 50 x 40 mm label, given in mm, in the drawn preview.</summary>
    static Point OnPreview(ShildImgControl preview, double xmm, double ymm)
    {
        // GetCfc gives the preview's scale in pixels per mm for its current size, computed for a
        // new ShildClass; 30 is the label's offset inside the preview as the test places it. With
        // a scale of 4, for example, (2, 2) mm becomes (38, 38) in the preview, and TranslatePoint
        // moves that into window coordinates for the mouse calls.
        double cfc = ShildConverter.ShildConverter_Class.GetCfc(preview.Bounds.Size, new ShildClass());
        return preview.TranslatePoint(new Point(30 + cfc * xmm, 30 + cfc * ymm), TopLevel.GetTopLevel(preview)!)!.Value;
    }

    [AvaloniaFact]
    public async Task LabelParametersAreCheckedAndSavedToTheDatabase()
    {
        var (main, slf, view) = await OpenLabels();
        // The dialog's boxes start from the saved project's one label: name, width, height and
        // gap.
        Click(view, "Параметры этикетки");
        var settings = await Dialog<K_ShildSettings>(main);
        Assert.Equal(("Этикетка 1", "50", "40", "3"), (Named<TextBox>(settings, "shild_name").Text,
            Named<TextBox>(settings, "shild_width").Text, Named<TextBox>(settings, "shild_height").Text, Named<TextBox>(settings, "shild_gap").Text));
        Named<TextBox>(settings, "shild_name").Text = "Коробка";
        // "58,5" is refused because the width may hold only digits; the message must be dismissed
        // before the same dialog is corrected and saved again.
        Named<TextBox>(settings, "shild_width").Text = "58,5";
        Click(settings, "Сохранить");
        Click(await MessageBox(main, "Ширина может содержать только цифры!"), "ОК");
        Named<TextBox>(settings, "shild_width").Text = "58";
        Named<TextBox>(settings, "shild_height").Text = "60";
        Named<TextBox>(settings, "shild_gap").Text = "2";
        Click(settings, "Сохранить");

        // Reopened hands back a fresh panel, so the list and the size line below are built from
        // the saved label, not from the dialog's boxes.
        view = await Reopened(main, view);
        var label = Assert.Single(Stored(slf).shild);
        Assert.Equal(("Коробка", 58, 60, 2), (label.shildName, label.shildWidth, label.shildHeight, label.shildGap));
        Assert.Equal(["Коробка"], Named<ListBox>(view, "lable_list").Items.Cast<string>());
        Assert.Equal("Размер: 58 x 60 мм, зазор: 2 мм", Named<TextBlock>(view, "lable_info").Text);
        // The saved parameters count as stored: leaving the panel asks nothing.
        Click(Named<Button>(main, "product_icon_button"));
        await Panel<F_ProductWindow>(main);
    }

    /// <summary>Another copy of the program changed the label's width after this one opened the project.</summary>
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LabelParametersChangedElsewhereAreOverwrittenOrReloaded(bool overwrite)
    {
        var (main, slf, view) = await OpenLabels();
        // A second SQL_Data on the same file plays the other copy of the program: it restores the
        // project, sets the width to 70 and stores it before this window saves.
        var other = new sql_lr4.SQL_Data(null!, slf);
        var otherProject = other.RestoreData(out string log)!;
        otherProject.shild[0].shildWidth = 70;
        Assert.True(other.StoreData(ref otherProject, false, out log, false).Success, log);

        Click(view, "Параметры этикетки");
        var settings = await Dialog<K_ShildSettings>(main);
        // Saving 80 over the 70 makes the save compare with the database and name the changed
        // parameter, here the width, in its question.
        Named<TextBox>(settings, "shild_width").Text = "80";
        Click(settings, "Сохранить");
        // "Да" keeps this copy's 80; "Нет" takes the database's 70, and a second message reports
        // that the current values were put in.
        Click(await MessageBox(main, "изменены в другом экземпляре программы: ширина"), overwrite ? "Да" : "Нет");
        if (!overwrite)
            Click(await MessageBox(main, "подставлены актуальные значения из БД"), "ОК");

        view = await Reopened(main, view);
        // Either way a single label remains; only the width differs, 80 or 70, while height 40 and
        // gap 3 stay as saved.
        int width = overwrite ? 80 : 70;
        Assert.Equal(width, Assert.Single(Stored(slf).shild).shildWidth);
        Assert.Equal($"Размер: {width} x 40 мм, зазор: 3 мм", Named<TextBlock>(view, "lable_info").Text);
    }

    [AvaloniaFact]
    public async Task FieldsAreMovedAndResizedByBoxesKeysAndMouse()
    {
        // The saved project already holds one field at index 0, so the added 10 x 8 mm frame at
        // (30, 28) is index 1; the first field starts selected.
        var (main, slf, view) = await OpenLabels(p => p.fields.Add(new FieldClass(FieldTypes.Graph, 0) { Xmm = 30, Ymm = 28, Wmm = 10, Hmm = 8 }));
        var fields = Named<ListBox>(view, "field_list");
        var preview = Named<ShildImgControl>(view, "shild_preview");
        Assert.Equal(0, fields.SelectedIndex);
        // The boxes put the selected field at (12, 7) mm with font size 14 before any key or mouse
        // input.
        Named<TextBox>(view, "field_position_x").Text = "12";
        Named<TextBox>(view, "field_position_y").Text = "7";
        Named<TextBox>(view, "text_field_font_size").Text = "14";

        // A click on the preview gives it the keys; each arrow moves the selected field by 1 mm.
        Render(main);
        var start = OnPreview(preview, 2, 2);
        main.MouseDown(start, MouseButton.Left);
        main.MouseUp(start, MouseButton.Left);
        Render(main);
        // Two Right presses and one Down take (12, 7) to (14, 8).
        Press(main, Key.Right);
        Press(main, Key.Right);
        Press(main, Key.Down);
        Assert.Equal(("14", "8"), (Named<TextBox>(view, "field_position_x").Text, Named<TextBox>(view, "field_position_y").Text));

        // A drag moves it by the distance in mm.
        main.MouseDown(start, MouseButton.Left);
        // The drag from (2, 2) to (5, 3) mm is 3 mm across and 1 mm down, so (14, 8) becomes (17,
        // 9); the stop at (4, 3) on the way does not change the total.
        main.MouseMove(OnPreview(preview, 4, 3));
        main.MouseMove(OnPreview(preview, 5, 3));
        main.MouseUp(OnPreview(preview, 5, 3), MouseButton.Left);
        // The release queues its updates; they must run before the position boxes are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("17", "9"), (Named<TextBox>(view, "field_position_x").Text, Named<TextBox>(view, "field_position_y").Text));

        // A right click on the frame selects it; its size boxes resize it.
        Render(main);
        // (35, 32) mm is the middle of the frame, which spans 30 to 40 mm across and 28 to 36 mm
        // down.
        var frame = OnPreview(preview, 35, 32);
        main.MouseDown(frame, MouseButton.Right);
        main.MouseUp(frame, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, fields.SelectedIndex);
        // The size boxes now act on the frame, making it 15 x 6 mm while its position stays (30,
        // 28).
        Named<TextBox>(view, "graph_field_width").Text = "15";
        Named<TextBox>(view, "graph_field_height").Text = "6";

        Click(main, "Сохранить проект");
        await Reopened(main, view);
        // Ordering by id puts the project's own field first and the added frame second.
        var stored = Stored(slf).fields.OrderBy(f => f.id).ToList();
        Assert.Equal((17, 9, 14), (stored[0].Xmm, stored[0].Ymm, stored[0].FontSize));
        Assert.Equal((30, 28, 15, 6), (stored[1].Xmm, stored[1].Ymm, stored[1].Wmm, stored[1].Hmm));
    }

    [AvaloniaFact]
    public async Task FieldPropertiesAreSetAndATextAreaIsSplitIntoLines()
    {
        // The text is far wider than a 20 mm area at size 10, so splitting it must produce several
        // lines.
        const string text = "Молоко пастеризованное цельное питьевое отборное";
        var (main, slf, view) = await OpenLabels(p =>
        {
            // The font list shows each file name upper-cased without its extension, ARIAL and
            // ARIALNB, as the assertion below expects.
            p.gfonts.Add(LabelTestData.Font("arial.ttf", "A"));
            p.gfonts.Add(LabelTestData.Font("arialnb.ttf", "G"));
            p.fields.Add(new FieldClass(FieldTypes.Box, 0) { Content = text, Wmm = 20, FontSize = 10 });
            // The barcode's width starts at -1; after its frame box is ticked and the project
            // saved, the test expects 1.
            p.fields.Add(new FieldClass(FieldTypes.BarCode, 0) { sFormat = "ITF14", Content = "1", Wmm = -1 });
        });
        var fields = Named<ListBox>(view, "field_list");
        // field_list shows the new name only after the queued jobs run.
        Named<TextBox>(view, "field_name").Text = "Надпись";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Надпись", fields.Items[0]);
        // Angle index 1 is stored as 90 and binding index 0 as "CENTER"; the click on the show box
        // is stored as isUse 0.
        Named<ComboBox>(view, "field_angle").SelectedIndex = 1;
        Assert.Equal(["ARIAL", "ARIALNB"], Named<ComboBox>(view, "text_field_font").Items.Cast<string>());
        Named<ComboBox>(view, "text_field_font").SelectedIndex = 1;
        Named<ComboBox>(view, "text_field_binding").SelectedIndex = 0;
        Click(Named<CheckBox>(view, "field_is_show"));

        fields.SelectedIndex = 2;
        ScrollAndClick(Named<CheckBox>(view, "barcode_field_frame"));

        // "По строкам" wraps the text to the area's width with the <br> the renderer splits on.
        fields.SelectedIndex = 1;
        // Putting spaces back for every <br> must give the original text, so the split only breaks
        // between words and loses no characters.
        ScrollAndClick(ButtonOf(view, "По строкам"));
        string lines = Named<TextBox>(view, "textarea_field_fill").Text!;
        Assert.Contains("<br>", lines);
        Assert.Equal(text, lines.Replace("<br>", " "));

        Click(main, "Сохранить проект");
        await Reopened(main, view);
        var stored = Stored(slf).fields.OrderBy(f => f.id).ToList();
        Assert.Equal(("Надпись", 90, "ARIALNB", "CENTER", 0), (stored[0].Name, stored[0].Angle, stored[0].FontName, stored[0].sFormat, stored[0].isUse));
        Assert.Equal(lines, stored[1].Content);
        Assert.Equal(1, stored[2].Wmm);
    }

    [AvaloniaFact]
    public async Task TextMarkersAndADataMatrixFormatAreStoredIntoTheFields()
    {
        // Index 0 is the project's text field, whose content already reads "Текст 'с кавычкой'";
        // the GS1 DataMatrix barcode is index 1.
        var (main, slf, view) = await OpenLabels(p => p.fields.Add(new FieldClass(FieldTypes.BarCode, 0) { sFormat = "GS1 DATAMATRIX" }));
        var fields = Named<ListBox>(view, "field_list");

        // Text markers: the "Задание" filter leaves the order's markers; the count gives the length.
        ScrollAndClick(ButtonOf(view, "Маркер"));
        var format = await Dialog<K_FieldFormatSettings>(main);
        Assert.Equal("Текст 'с кавычкой'", Named<TextBox>(format, "format_text_content").Text);
        // With format_text_sort_task ticked, every marker left in the list has the Order source.
        Click(Named<CheckBox>(format, "format_text_sort_task"));
        var markers = Named<ComboBox>(format, "format_text_marker");
        Assert.All(markers.Items.Cast<Common.FieldMarkers.Marker>(), m => Assert.Equal(Common.FieldMarkers.MarkerSource.Order, m.Source));
        markers.SelectedItem = markers.Items.Cast<Common.FieldMarkers.Marker>().Single(m => m.value == "&gtin_заказа&");
        // The count is appended after a colon, so "Добавить" puts "&gtin_заказа&:14" after the
        // existing text.
        Named<TextBox>(format, "format_text_sign_count").Text = "14";
        Click(format, "Добавить");
        Click(format, "Сохранить");
        // The field's box is read only once the dialog has closed and handed its result back.
        await WaitUntil(() => !format.IsVisible, "format closed");
        Assert.Equal("Текст 'с кавычкой'&gtin_заказа&:14", Named<TextBox>(view, "text_field_fill").Text);

        // GS1 DataMatrix: an empty format starts as the simple ЧЗ set (01)(21)(93) and needs the GTIN's source.
        fields.SelectedIndex = 1;
        ScrollAndClick(ButtonOf(view, "Формат"));
        format = await Dialog<K_FieldFormatSettings>(main);
        // Index 0 of format_gs1_qc is the simple set; saving it without a GTIN source is refused
        // with a message and the dialog stays open.
        Assert.Equal(0, Named<ComboBox>(format, "format_gs1_qc").SelectedIndex);
        Click(format, "Сохранить");
        Click(await MessageBox(main, "Выберите формат значения GTIN"), "ОК");
        // Choosing "&gtin&:14" fills the (01) element; (21) and (93) already carry their markers,
        // each ending in ";".
        Named<ComboBox>(format, "format_gs1_01").SelectedItem = "&gtin&:14";
        Assert.Equal(["(01)&gtin&:14", "(21)&серия_чз&;", "(93)&код93&;"], Named<ListBox>(format, "format_gs1_content").Items.Cast<string>());
        Click(format, "Сохранить");
        await WaitUntil(() => !format.IsVisible, "format closed");
        // The content joins the list items in order without the last item's trailing ";", so
        // "(93)&код93&;" ends as "(93)&код93&".
        Assert.Equal("(01)&gtin&:14(21)&серия_чз&;(93)&код93&", Named<TextBox>(view, "barcode_field_mean").Text);
        // Opened again, the saved (01)(21)(93) set is read back as the simple ЧЗ set.
        ScrollAndClick(ButtonOf(view, "Формат"));
        format = await Dialog<K_FieldFormatSettings>(main);
        // Reopening parses the saved content back to index 0; saving it unchanged closes the
        // dialog with no GTIN message.
        Assert.Equal(0, Named<ComboBox>(format, "format_gs1_qc").SelectedIndex);
        Click(format, "Сохранить");
        await WaitUntil(() => !format.IsVisible, "format closed");

        Click(main, "Сохранить проект");
        await Reopened(main, view);
        Assert.Equal(["Текст 'с кавычкой'&gtin_заказа&:14", "(01)&gtin&:14(21)&серия_чз&;(93)&код93&"],
            Stored(slf).fields.OrderBy(f => f.id).Select(f => f.Content));
    }

    [AvaloniaFact]
    public async Task ABarcodeThePreviewCannotDrawShowsItsErrorUnlessTheTestValueIsShown()
    {
        // "460123456789" has the 12 digits the EAN13 error text asks for, so the field first draws
        // with the error border hidden.
        var (main, _, view) = await OpenLabels(p => p.fields.Add(new FieldClass(FieldTypes.BarCode, 0) { sFormat = "EAN13", Content = "460123456789", Hmm = 10, FontSize = 2 }));
        var error = Named<Border>(view, "barcode_render_error");
        var errorText = Named<TextBlock>(view, "barcode_render_error_text");
        Named<ListBox>(view, "field_list").SelectedIndex = 1;
        Render(main);
        Assert.False(error.IsVisible);

        // Eight digits cannot be drawn; after the change's jobs and a render, the border shows a
        // text naming the format, the digits needed and the value received.
        Named<TextBox>(view, "barcode_field_mean").Text = "46012345";
        Dispatcher.UIThread.RunJobs();
        Render(main);
        Assert.True(error.IsVisible);
        Assert.Equal("Штрих-код EAN13: нужно 12 цифр, получено \"46012345\"", errorText.Text);

        // The test value is drawn instead of the content; a second press brings the content back.
        ScrollAndClick(Named<Button>(view, "barcode_field_test_button"));
        Render(main);
        Assert.False(error.IsVisible);
        ScrollAndClick(Named<Button>(view, "barcode_field_test_button"));
        Render(main);
        Assert.True(error.IsVisible);

        // Another field selected: the message belongs to the barcode and goes.
        Named<ListBox>(view, "field_list").SelectedIndex = 0;
        Render(main);
        Assert.False(error.IsVisible);
    }

    [AvaloniaFact]
    public async Task AnImageFileIsLoadedIntoAnImageFieldAndSaved()
    {
        // A 24 x 16 black PNG under Dir is the file to load; the using blocks close it before the
        // dialog opens it.
        string png = System.IO.Path.Combine(Dir, "logo.png");
        using (var bitmap = new SkiaSharp.SKBitmap(24, 16))
        using (var file = File.Create(png))
        {
            bitmap.Erase(SkiaSharp.SKColors.Black);
            bitmap.Encode(file, SkiaSharp.SKEncodedImageFormat.Png, 100);
        }
        var (main, slf, view) = await OpenLabels(p => p.fields.Add(new FieldClass(FieldTypes.Image, 0)));
        Named<ListBox>(view, "field_list").SelectedIndex = 1;
        ScrollAndClick(ButtonOf(view, "Загрузить изображение"));

        // The file dialog: the path typed into its location box, then Enter.
        var picker = await WaitFor(() => OpenWindows(main).LastOrDefault(w => w.IsVisible && w.Content is ManagedFileChooser), "file dialog");
        Render(picker);
        // Location is the chooser's path box; the full path plus Enter opens the file without
        // browsing folders.
        var location = picker.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "Location");
        location.Text = png;
        location.Focus();
#pragma warning disable CS0618 // as in UiSession.Press; the dialog closes on the press, so there is no release
        picker.KeyPress(Key.Enter, RawInputModifiers.None);
#pragma warning restore CS0618
        // Loading finishes asynchronously, so the test waits for the file name label; the preview
        // image then has the PNG's 24 x 16 size.
        await WaitUntil(() => Named<TextBlock>(view, "image_file_name").Text == "logo.png", "image loaded");
        var shown = Named<Image>(view, "image_preview").Source!;
        Assert.Equal((24, 16), (shown.Size.Width, shown.Size.Height));

        Click(main, "Сохранить проект");
        await Reopened(main, view);
        var image = Stored(slf).fields.Single(f => f.fType == FieldTypes.Image);
        Assert.Equal("logo.png", image.imageName);
        // The stored bytes must equal the file's bytes, so the image is kept exactly as read.
        Assert.Equal(File.ReadAllBytes(png), image.image);
    }

    /// <summary>
    /// A 10 x 6 mm image field on the label of a saved project whose printer is the stand-in,
    /// selected; its picture is black above and white below.
    /// </summary>
    async Task<(MainWindow main, F_LableWindow view)> OpenImageField(PrinterStandIn printer, string model)
    {
        // The top 8 of the 16 rows are black and the rest white, so any scaled copy is black above
        // its middle and white below.
        using var bitmap = new SkiaSharp.SKBitmap(24, 16);
        bitmap.Erase(SkiaSharp.SKColors.White);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
            canvas.DrawRect(0, 0, 24, 8, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black });
        byte[] png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        // The project's first printer gets the PrinterStandIn's IP and the given model before the
        // project is stored.
        var (main, _, view) = await OpenLabels(p =>
        {
            (p.printer[0].IP, p.printer[0].Model) = (printer.IP, model);
            p.fields.Add(new FieldClass(FieldTypes.Image, 0) { Wmm = 10, Hmm = 6, image = png, imageName = "logo.png" });
        });
        Named<ListBox>(view, "field_list").SelectedIndex = 1;
        return (main, view);
    }

    /// <summary>The graphic the printer stored: the picture at the field's size in dots (8 a mm).</summary>
    static void AssertGraphic(byte[] bmp)
    {
        // A 10 x 6 mm field at 8 dots a mm is 80 x 48 dots; row 10 lies in the black top 24 rows
        // and row 40 in the white lower half.
        using var graphic = SkiaSharp.SKBitmap.Decode(bmp);
        Assert.Equal((80, 48), (graphic.Width, graphic.Height));
        Assert.Equal((SkiaSharp.SKColors.Black, SkiaSharp.SKColors.White), (graphic.GetPixel(40, 10), graphic.GetPixel(40, 40)));
    }

    /// <summary>"Файл загрузки" writes a file that, sent to the label's TSC printer, stores the picture.</summary>
    [AvaloniaFact]
    public async Task AnImageIsWrittenToALoadFileForTheLabelsTscPrinter()
    {
        using var printer = new PrinterStandIn(tsc: true);
        var (main, view) = await OpenImageField(printer, "TSC");
        string file = System.IO.Path.Combine(Dir, "logo.tsc");
        // The file path is prepared for the save dialog before the button that opens it.
        PickFileInOldDialog(main, file);
        ScrollAndClick(ButtonOf(view, "Файл загрузки"));
        Click(await MessageBox(main, "Файл печати создан."), "ОК");

        // The program only writes the load file; the test itself sends the file's bytes to the
        // printer on port 9100, then waits until LOGO.BMP is stored.
        using (var tcp = new System.Net.Sockets.TcpClient(printer.IP, 9100))
            tcp.GetStream().Write(File.ReadAllBytes(file));
        await WaitUntil(() => printer.Files.ContainsKey("LOGO.BMP"), "graphic stored");
        AssertGraphic(printer.Files["LOGO.BMP"]);
    }

    /// <summary>"В принтер" stores the picture in the label's Godex printer.</summary>
    [AvaloniaFact]
    public async Task AnImageIsSentToTheLabelsGodexPrinter()
    {
        using var printer = new PrinterStandIn(tsc: false);
        var (main, view) = await OpenImageField(printer, "GODEX");
        // Here the program sends the picture itself; the closing message is awaited but not
        // clicked, and the stored name has no extension.
        ScrollAndClick(ButtonOf(view, "В принтер"));
        await MessageBox(main, "Загрузка изображения завершена");
        await WaitUntil(() => printer.Files.ContainsKey("LOGO"), "graphic stored");
        AssertGraphic(printer.Files["LOGO"]);
    }

    [AvaloniaFact]
    public async Task TheFullScreenPreviewSelectsAndMovesFieldsOfTheEditor()
    {
        var (main, slf, view) = await OpenLabels(p => p.fields.Add(new FieldClass(FieldTypes.Graph, 0) { Xmm = 30, Ymm = 28, Wmm = 10, Hmm = 8 }));
        var fields = Named<ListBox>(view, "field_list");
        Click(view, "Во весь экран");
        var full = await Dialog<K_FullScreenShild>(main);
        // While the full-screen dialog is open the editor's add-field button is disabled; its
        // becoming enabled again is how the test sees the dialog close.
        Assert.False(Named<Button>(view, "shild_field_add_btn").IsEnabled);
        var preview = Named<ShildImgControl>(full, "fullscreen_shild_preview");

        // A click gives the preview the keys; a right click on the frame selects it in the editor
        // too; the keys then move it in both windows.
        Render(full);
        // (35, 32) mm is the middle of the 10 x 8 mm frame at (30, 28).
        var frame = OnPreview(preview, 35, 32);
        full.MouseDown(frame, MouseButton.Left);
        full.MouseUp(frame, MouseButton.Left);
        full.MouseDown(frame, MouseButton.Right);
        full.MouseUp(frame, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, fields.SelectedIndex);
        Render(full);
        // Two Right presses and one Up take the frame from (30, 28) to (32, 27); the editor shows
        // that position after the dialog closes, still with the frame selected.
        Press(full, Key.Right);
        Press(full, Key.Right);
        Press(full, Key.Up);

        full.Close();
        await WaitUntil(() => Named<Button>(view, "shild_field_add_btn").IsEnabled, "full screen closed");
        Assert.Equal(1, fields.SelectedIndex);
        Assert.Equal(("32", "27"), (Named<TextBox>(view, "field_position_x").Text, Named<TextBox>(view, "field_position_y").Text));
        Click(main, "Сохранить проект");
        await Reopened(main, view);
        var frameField = Stored(slf).fields.Single(f => f.fType == FieldTypes.Graph);
        Assert.Equal((32, 27), (frameField.Xmm, frameField.Ymm));
    }
}
