/*
 * Tests the orders panel, F_TaskWindow, against a project file that is seeded in the
 * OpenSavedProject callback. After each action in the UI, the test reads the .slf file back
 * through SQL_Data to confirm what was stored. Creating and editing an order both go through the
 * K_CreateOrder dialog. That dialog opens two child windows, one for extra fields and one for the
 * line list, and the values set in them must show up in the stored order or line rows. Deletions
 * are confirmed in a message box that names the item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using lable_redo_v4.ViewModels;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>Orders listed in F_TaskWindow, created and edited through K_CreateOrder, deleted; the line list edited.</summary>
[Collection(UiCollection.Name)]
public class UiTaskTests : UiSession
{
    /// <summary>
    /// Reads the orders from the .slf file with a fresh SQL_Data; ReadOrders fills the project
    /// passed by ref and must report success, otherwise the assertion fails.
    /// </summary>
    static List<OrderClass> StoredOrders(string slf)
    {
        var project = new DataBaseClass();
        Assert.True(new sql_lr4.SQL_Data(null!, slf).ReadOrders(ref project, false));
        return project.orders;
    }

    [AvaloniaFact]
    public async Task OrdersAreListedCreatedEditedAndDeleted()
    {
        var (main, slf) = await OpenSavedProject(thenStore: (sql, project) =>
        {
            Assert.True(sql.UpdateLineInfo(new LineInfoClass(7)));
            // UpdateOrders is expected to return a positive value when the order is written.
            Assert.True(sql.UpdateOrders(new OrderClass(0)
            {
                OrderNum = 1, OrderName = "Заказ 1", OrderDate = "01.02.2025", OrderDateDT = new DateTime(2025, 2, 1),
                LineID = 7, ProductionId = project.productions[0].ID, Customer = "ООО Ромашка",
            }, false) > 0);
        });
        Click(Named<Button>(main, "task_icon_button"));
        var view = await Panel<F_TaskWindow>(main);
        var orders = Named<DataGrid>(view, "task_orders");
        // The row resolves ProductionId to the product name "Товар 1" and shows LineID 7 as its
        // line number.
        var row = Assert.Single(((F_TaskWindowViewModel)view.DataContext!).Orders);
        Assert.Equal((1, "Заказ 1", "Товар 1", 7), (row.OrderNumber, row.OrderName, row.OrderProduct, row.OrderLineNumber));
        orders.SelectedIndex = 0;
        // Selecting a row fills CurrentOrders with name/value pairs; the test waits until the
        // customer value appears there.
        await WaitUntil(() => ((F_TaskWindowViewModel)view.DataContext!).CurrentOrders.Any(p => p.PropertyValue == "ООО Ромашка"), "order details");

        // A new order with an extra field.
        Click(view, "Создать");
        var create = await Dialog<K_CreateOrder>(main);
        Named<TextBox>(create, "createorder_order_num").Text = "2";
        Named<TextBox>(create, "createorder_order_name").Text = "Заказ 2";
        // Index 0 is the only stored line, 7, which becomes the new order's LineID.
        Named<ComboBox>(create, "createorder_line_cb").SelectedIndex = 0;
        // The weight uses a decimal comma; the stored WeightBox is 16300, so "16,3" is saved as
        // 16.3 × 1000.
        Named<TextBox>(create, "createorder_box_weight").Text = "16,3";
        var product = Named<AutoCompleteBox>(create, "createorder_product_cb");
        Click(product);
        // The suggestions are in the AutoCompleteBox's Popup; its items are KeyValuePair entries
        // of product ID and name.
        var list = product.GetVisualDescendants().OfType<Popup>().Single().Child!;
        // Clicking the item fills the text with the name and closes the drop-down.
        Click(await WaitFor(() => list.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault(i => i.Content is KeyValuePair<long, string> { Value: "Товар 1" }), "product list"));
        Assert.Equal("Товар 1", product.Text);
        Assert.False(product.IsDropDownOpen);
        Click(create, "Редактировать доп. поля");
        // The extra-fields window opens separately from the dialog; its first TextBox maps to
        // OrderField1 in the stored order.
        var extra = await WaitFor(() => OpenWindows(main).OfType<K_OrderDopParam>().FirstOrDefault(), "K_OrderDopParam");
        extra.GetLogicalDescendants().OfType<TextBox>().First().Text = "партия А";
        Click(extra, "OK");
        Click(create, "Сохранить");
        // The panel's list refreshes after saving, and the test waits for two rows before reading
        // the store.
        await WaitUntil(() => ((F_TaskWindowViewModel)view.DataContext!).Orders.Count == 2, "order created");
        var created = StoredOrders(slf).Single(o => o.OrderName == "Заказ 2");
        Assert.Equal((2, 7, "партия А", 16300), (created.OrderNum, created.LineID, created.OrderField1, created.WeightBox));

        // The new order edited.
        orders.SelectedItem = ((F_TaskWindowViewModel)view.DataContext!).Orders.Single(o => o.OrderName == "Заказ 2");
        Click(view, "Редактировать");
        var edit = await Dialog<K_CreateOrder>(main);
        Assert.Equal("Заказ 2", Named<TextBox>(edit, "createorder_order_name").Text);
        Named<TextBox>(edit, "createorder_order_name").Text = "Заказ 2б";
        Click(edit, "Сохранить");
        await WaitUntil(() => ((F_TaskWindowViewModel)view.DataContext!).Orders.Any(o => o.OrderName == "Заказ 2б"), "order edited");
        // Matching on the same ID shows that editing updates the stored row in place, and the
        // extra field survives the edit.
        var edited = Assert.Single(StoredOrders(slf), o => o.ID == created.ID);
        Assert.Equal(("Заказ 2б", "партия А"), (edited.OrderName, edited.OrderField1));

        // The first order deleted.
        orders.SelectedItem = ((F_TaskWindowViewModel)view.DataContext!).Orders.Single(o => o.OrderName == "Заказ 1");
        Click(view, "Удалить");
        // The confirmation text quotes the order's name.
        Click(await MessageBox(main, "Удалить задание \"Заказ 1\"?"), "Да");
        await WaitUntil(() => ((F_TaskWindowViewModel)view.DataContext!).Orders.Count == 1, "order deleted");
        Assert.Equal("Заказ 2б", Assert.Single(StoredOrders(slf)).OrderName);
    }

    [AvaloniaFact]
    public async Task LineListIsEditedFromTheOrderWindow()
    {
        // The project starts with a single line, number 3.
        var (main, slf) = await OpenSavedProject(thenStore: (sql, _) => Assert.True(sql.UpdateLineInfo(new LineInfoClass(3))));
        Click(Named<Button>(main, "task_icon_button"));
        var view = await Panel<F_TaskWindow>(main);
        Click(view, "Создать");
        var create = await Dialog<K_CreateOrder>(main);

        // The first line renamed and renumbered, a line added (the edit is kept), saved, then the new one deleted.
        Click(create, "Линии");
        var edit = await WaitFor(() => OpenWindows(main).OfType<K_EditLineList>().FirstOrDefault(), "K_EditLineList");
        var lines = (K_EditLineListViewModel)edit.DataContext!;
        // Edits go straight to the view model's line objects, not through the grid cells.
        lines.Lines[0].Number = 5;
        lines.Lines[0].Discribtion = "Упаковка";
        Click(edit, "Добавить");
        Assert.Equal([(5, "Упаковка"), (6, "")], lines.Lines.Select(l => (l.Number, l.Discribtion)));
        Click(edit, "Сохранить");
        var stored = new sql_lr4.SQL_Data(null!, slf).ReadLineInfo()!;
        Assert.Equal([(5, "Упаковка"), (6, "")], stored.Select(l => (l.LineId, l.LineInfo)));

        Named<DataGrid>(edit, "editline_list").SelectedIndex = 1;
        Click(edit, "Удалить");
        // The prompt names the line number being deleted.
        Click(await MessageBox(main, "Удалить линию 6?"), "Да");
        await WaitUntil(() => lines.Lines.Count == 1, "line deleted");
        Assert.Equal(5, Assert.Single(new sql_lr4.SQL_Data(null!, slf).ReadLineInfo()!).LineId);
        Click(edit, "Закрыть");
        // Closing the line editor refreshes the order dialog's combo box, whose items are the line
        // numbers as ints.
        await WaitUntil(() => Named<ComboBox>(create, "createorder_line_cb").Items.Cast<int>().SequenceEqual([5]), "order's line list");
    }
}
