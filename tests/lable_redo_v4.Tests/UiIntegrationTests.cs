/*
 * Drives the staff editor from the integration panel of a saved SQLite project: it adds a staff
 * record, saves it, resolves an edit conflict with another writer and deletes the record. Each
 * step is checked against the project file through a separate SQL_Data.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>The staff list edited in L_AccountSettings, opened from the integration panel.</summary>
[Collection(UiCollection.Name)]
public class UiIntegrationTests : UiSession
{
    /// <summary>
    /// Reads the staff straight from the file, apart from the window, so the checks show what was
    /// really saved.
    /// </summary>
    static List<StaffClass> StoredStaff(string slf) => new sql_lr4.SQL_Data(null!, slf).ReadStaffForLine(-1)!;

    [AvaloniaFact]
    public async Task StaffIsAddedSavedAndAConflictOverwritten()
    {
        var (main, slf) = await OpenSavedProject();
        Click(Named<Button>(main, "line_icon_button"));
        var view = await Panel<F_IntegrationWindow>(main);
        Click(view, "Настройка пользователей");
        var accounts = await WaitFor(() => OpenWindows(main).OfType<L_AccountSettings>().FirstOrDefault(), "L_AccountSettings");
        var grid = Named<DataGrid>(accounts, "account_list");

        Click(accounts, "Добавить");
        // "Добавить" selects the new row, whose fields are then set directly.
        var row = (L_AccountSettings.StaffRow)grid.SelectedItem!;
        (row.LineId, row.Login, row.FullName, row.Permission) = (7, "ivanov", "Иванов И.И.", 2);
        Click(accounts, "Сохранить");
        // Saving reloads the list with new row objects, so a single item that differs from the
        // edited row means the reload is done.
        await WaitUntil(() => grid.ItemsSource!.Cast<object>().SingleOrDefault() is { } saved && saved != row, "list reloaded");
        Assert.Equal((7, "Иванов И.И.", 2), StoredStaff(slf).Select(s => (s.LineId, s.FullName, s.Permission)).Single());

        // Another user renames the same record; this window's change to that field is a conflict.
        var other = StoredStaff(slf);
        // Fetched again because the reload replaced the row edited before.
        row = (L_AccountSettings.StaffRow)grid.ItemsSource!.Cast<object>().Single();
        other[0].FullName = "Иванов Иван";
        Assert.True(new sql_lr4.SQL_Data(null!, slf).UpdateStaff(other, false).Success);
        row.FullName = "Иванов И.";
        Click(accounts, "Сохранить");
        // "Да" overwrites the other user's name with this window's value, as the next check shows.
        Click(await MessageBox(main, "изменён в БД другим пользователем"), "Да");
        await WaitUntil(() => grid.ItemsSource!.Cast<object>().SingleOrDefault() is { } reloaded && reloaded != row, "list reloaded");
        Assert.Equal("Иванов И.", StoredStaff(slf).Single().FullName);

        grid.SelectedItem = grid.ItemsSource!.Cast<object>().Single();
        Click(accounts, "Удалить");
        Assert.Empty(grid.ItemsSource!.Cast<object>());
        Click(accounts, "Сохранить");
        // The deletion reaches the file only after "Сохранить".
        await WaitUntil(() => StoredStaff(slf).Count == 0, "staff deleted");
        Click(accounts, "Закрыть");
    }
}
