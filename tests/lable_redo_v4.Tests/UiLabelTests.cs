/*
 * Covers adding, searching, copying and deleting labels and their fields in F_LableWindow, for a
 * saved project and for a new one without a database. The first test follows stored ids: a new
 * label is in the file once it has a field, deleting a stored field saves and reopens the panel,
 * and deleting a label takes effect at the next project save. The second test checks that fields
 * made under different new labels stay with their own label when the project is first written to a
 * file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>Labels and fields added, copied and deleted in F_LableWindow, then saved.</summary>
[Collection(UiCollection.Name)]
public class UiLabelTests : UiSession
{
    [AvaloniaFact]
    public async Task LabelsAndFieldsAreAddedDeletedAndSaved()
    {
        var (main, slf) = await OpenSavedProject();
        Click(Named<Button>(main, "lable_icon_button"));
        var view = await Panel<F_LableWindow>(main);
        var labels = Named<ListBox>(view, "lable_list");
        // The saved project starts with one label holding one field.
        Assert.Equal(["Этикетка 1"], labels.Items.Cast<string>());
        Assert.Single(Named<ListBox>(view, "field_list").Items);

        Click(view, "Добавить");
        Assert.Equal(["Этикетка 1", "Новая этикетка"], labels.Items.Cast<string>());
        Assert.Equal("Новая этикетка", labels.SelectedItem);
        // The search filters lable_list asynchronously, hence the waits: "нов" leaves only the new
        // label, an empty search shows both again.
        Named<TextBox>(view, "lable_search_text").Text = "нов";
        await WaitUntil(() => labels.Items.Count == 1, "search");
        Named<TextBox>(view, "lable_search_text").Text = "";
        await WaitUntil(() => labels.Items.Count == 2, "search cleared");

        // A text field on the new label; the new label is stored first to get its id.
        Click(Named<Button>(view, "shild_field_add_btn"));
        // "Текст" adds a text field, and the selection stays on the new label.
        Click(await Dialog<K_SelectFieldType>(main), "Текст");
        var fields = Named<ListBox>(view, "field_list");
        await WaitUntil(() => fields.Items.Count == 1, "field added");
        Assert.Equal("Новая этикетка", labels.SelectedItem);
        string name = (string)fields.Items[0]!;
        Click(view, "Копировать поле");
        // The copy is named after the field with "_копия" appended.
        Assert.Equal([name, name + "_копия"], fields.Items.Cast<string>());
        // The new label is already stored here, so its id can be compared after the later saves.
        var newLabel = Stored(slf).shild.Single(s => s.shildName == "Новая этикетка");

        // Deleting a stored field asks, then saves the project (with the new field) and reopens the panel.
        labels.SelectedIndex = 0;
        // The wait also needs a non-empty name, so the field list has switched to the first
        // label's own field.
        await WaitUntil(() => fields.Items.Count == 1 && (string)fields.Items[0]! != "", "first label's field");
        Click(Named<Button>(view, "shild_field_delete_btn"));
        Click(await MessageBox(main, "удалить поле"), "Да");
        view = await Reopened(main, view);
        var stored = Stored(slf);
        // After the reopen no field points at the first label, while both text fields of the new
        // label were saved with it.
        Assert.DoesNotContain(stored.fields, f => f.ShildID == stored.shild[0].id);
        var added = stored.fields.Where(f => f.ShildID == newLabel.id).ToList();
        Assert.Equal([name, name + "_копия"], added.Select(f => f.Name).Order());
        Assert.All(added, f => Assert.Equal(FieldTypes.Text, f.fType));

        // Deleting a label.
        labels = Named<ListBox>(view, "lable_list");
        // The reopened panel has a new list, searched by name since its order is not assumed.
        labels.SelectedIndex = labels.Items.Cast<string>().ToList().IndexOf("Этикетка 1");
        Click(view, "Удалить");
        Click(await MessageBox(main, "Удалить этикетку Этикетка 1?"), "Да");
        Assert.Equal(["Новая этикетка"], labels.Items.Cast<string>());
        Click(main, "Сохранить проект");
        await Reopened(main, view);
        // The one label left keeps the id the new label got at its first store.
        Assert.Equal(newLabel.id, Assert.Single(Stored(slf).shild).id);
    }

    [AvaloniaFact]
    public async Task NewLabelsKeepTheirOwnFieldsInAProjectWithoutDatabase()
    {
        string slf = Path.Combine(Dir, "new.slf");
        var main = Start();
        // "Новый проект" starts a project with no file or database; the label icon then asks about
        // unsaved changes, and "Нет" goes on without saving.
        Click(Named<ContentControl>(main, "content_container"), "Новый проект");
        await Panel<F_PrintWindow>(main);
        Click(Named<Button>(main, "lable_icon_button"));
        Click(await MessageBox(main, "несохраненные изменения"), "Нет");
        var view = await Panel<F_LableWindow>(main);
        var labels = Named<ListBox>(view, "lable_list");
        var fields = Named<ListBox>(view, "field_list");

        // Each pass adds a label, checks it starts empty, then gives it one field of the given
        // type.
        foreach (var type in new[] { "Текст", "Штрих-код" })
        {
            Click(view, "Добавить");
            Assert.Empty(fields.Items);
            Click(Named<Button>(view, "shild_field_add_btn"));
            Click(await Dialog<K_SelectFieldType>(main), type);
            await WaitUntil(() => fields.Items.Count == 1, "field added");
        }
        labels.SelectedIndex = 0;
        Assert.Single(fields.Items);
        // A copy of the field, deleted before the first save, is not stored.
        Click(view, "Копировать поле");
        Click(Named<Button>(view, "shild_field_delete_btn"));
        // Unlike a stored field, this delete asks nothing, and the label is back to one field.
        Assert.Single(fields.Items);

        await SaveNewProjectToFile(main, slf);
        var stored = Stored(slf);
        // Each label in id order has exactly one field, Text for the first and BarCode for the
        // second, so no field landed on the wrong label.
        Assert.Equal([FieldTypes.Text, FieldTypes.BarCode],
            stored.shild.OrderBy(l => l.id).Select(l => Assert.Single(stored.fields, f => f.ShildID == l.id).fType));
    }
}
