using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>A project made, saved to a SQLite file and opened again.</summary>
[Collection(UiCollection.Name)]
public class UiProjectTests : UiSession
{
    [AvaloniaFact]
    public async Task NewProjectIsSavedAsSQLiteAndReopenedFromTheRecentList()
    {
        string slf = Path.Combine(Dir, "project.slf"), sld = Path.Combine(Dir, "project.sld");
        var main = Start();
        Click(main, "Создать проект");
        Click(await Dialog<K_OpenProject>(main), "Новая БД");
        await Panel<F_PrintWindow>(main);

        // Ctrl+S on a project with no database asks where to store it.
        await SaveNewProjectToFile(main, slf);
        Assert.Equal(["", slf, "", "", "SQLite"], File.ReadAllLines(sld));
        Assert.True(File.Exists(slf));

        // Closing with nothing changed asks nothing and keeps the project in the recent list.
        main.Close();
        await WaitUntil(() => !main.IsVisible, "main window closed");

        main = Start();
        var recent = Named<StackPanel>(Named<ContentControl>(main, "content_container"), "recent_list");
        Click(Assert.IsType<Button>(recent.Children[0]));
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "project.sld", "project reopened");
        await Panel<F_PrintWindow>(main);

        // The database panel shows the SQLite file, without an unsaved-changes prompt.
        Click(Named<Button>(main, "db_icon_button"));
        var db = await Panel<F_DBWindow>(main);
        await WaitUntil(() => Named<TextBlock>(db, "db_version").Text != "---", "database version");
        Assert.Equal("Локальная БД (SQLite)", Named<TextBlock>(db, "db_type").Text);
        Assert.Equal(slf, Named<TextBlock>(db, "db_name").Text);
        Assert.Equal(sld, Named<TextBlock>(db, "db_project_file").Text);
        Assert.Equal("5.40", Named<TextBlock>(db, "db_version").Text);
        Assert.False(Named<TextBlock>(db, "db_server").IsVisible);
    }
}
