/*
 * Opens a saved project that has two products, then adds, edits and deletes products in the
 * product panel. It binds one product to the label and saves the project. The stored file is read
 * back, and the rebuilt panel is checked against it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>Products added, edited and deleted in F_ProductWindow, then saved.</summary>
[Collection(UiCollection.Name)]
public class UiProductTests : UiSession
{
    [AvaloniaFact]
    public async Task ProductsAreAddedEditedDeletedAndSaved()
    {
        // A second product is added before storing, so there is one to delete later.
        var (main, slf) = await OpenSavedProject(p => p.productions.Add(new ProductionClass(0, true, "Товар 2") { GTIN = "04600000000024" }));
        Click(Named<Button>(main, "product_icon_button"));
        var view = await Panel<F_ProductWindow>(main);
        var list = Named<ListBox>(view, "product_list");
        Assert.Equal(["Товар 1", "Товар 2"], list.Items.Cast<string>());

        Click(view, "Добавить");
        var add = await Dialog<K_ProductSettings>(main);
        Named<TextBox>(add, "settings_product_name").Text = "Сыр";
        Named<TextBox>(add, "settings_gtin").Text = "04600000000031";
        Click(add, "Сохранить");
        await WaitUntil(() => list.Items.Count == 3, "product added");
        // The product just added becomes the selected entry in the list.
        Assert.Equal("Сыр", list.SelectedItem);

        // The first product renamed and bound to the label.
        list.SelectedIndex = 0;
        Click(view, "Изменить");
        var edit = await Dialog<K_ProductSettings>(main);
        Named<TextBox>(edit, "settings_product_name").Text = "Товар 1 новый";
        // The price is typed as "33.10" and stored as 3310, in hundredths.
        Named<TextBox>(edit, "settings_price").Text = "33.10";
        Click(edit, "Сохранить");
        await WaitUntil(() => Named<TextBlock>(view, "product_name").Text == "Товар 1 новый", "product edited");
        // Index 1 of the label list picks the project's only label. The stored ShildResumeID must
        // equal that label's id.
        Named<ComboBox>(view, "product_shild_resume").SelectedIndex = 1;

        // The list now reads Товар 1, Товар 2, Сыр, so index 1 is "Товар 2", as the confirmation
        // names it.
        list.SelectedIndex = 1;
        Click(view, "Удалить");
        Click(await MessageBox(main, "Удалить товар «Товар 2»?"), "Да");
        await WaitUntil(() => list.Items.Count == 2, "product deleted");

        Click(main, "Сохранить проект");
        // Saving replaces the panel with a new instance. Reopened waits for that new one, so the
        // later check reads the rebuilt list.
        view = await Reopened(main, view);
        var stored = Stored(slf);
        var label = Assert.Single(stored.shild);
        // Names are sorted before comparing, because the stored order is not part of the check.
        Assert.Equal(["Сыр", "Товар 1 новый"], stored.productions.Select(p => p.Name).Order());
        var edited = stored.productions.Single(p => p.Name == "Товар 1 новый");
        Assert.Equal((3310, label.id), (edited.Price, edited.ShildResumeID));
        // The GTIN typed for the new product is stored unchanged.
        Assert.Equal("04600000000031", stored.productions.Single(p => p.Name == "Сыр").GTIN);
        // The panel is rebuilt from the stored project.
        Assert.Equal(["Товар 1 новый", "Сыр"], Named<ListBox>(view, "product_list").Items.Cast<string>());
    }
}
