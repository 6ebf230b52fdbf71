using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;
using Npgsql;

namespace lable_redo_v4.Tests;

/// <summary>On a SQLite project: a copy saved to a new file, the project refreshed from its file.</summary>
[Collection(UiCollection.Name)]
public class UiDatabaseTests : UiSession
{
    [AvaloniaFact]
    public async Task CopyHoldsTheProjectWithItsChangesAndIsOpenedInstead()
    {
        var (main, slf) = await OpenSavedProject();
        await ProductsWithAdded(main, "Несохранённый");

        string copy = Path.Combine(Dir, "copy.slf");
        Click(main, "Сохранить копию");
        var store = await Dialog<K_DBStoreSettings>(main);
        Named<ComboBox>(store, "storeDB_type").SelectedIndex = 2;
        Named<TextBox>(store, "storeDB_db_filepath").Text = copy;
        Click(store, "Создать файл");
        Click(await MessageBox(main, "Проект сохранен"), "ОК");

        // The program switches to the copy; the copy holds the project with the unsaved product,
        // the original file stays as it was saved.
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "copy.sld", "copy opened");
        await Panel<F_PrintWindow>(main);
        Assert.Equal(["", copy, "", "", "SQLite"], File.ReadAllLines(Path.Combine(Dir, "copy.sld")));
        var stored = Stored(copy);
        Assert.Equal(["Несохранённый", "Товар 1"], stored.productions.Select(p => p.Name).Order());
        Assert.Equal(("Этикетка 1", "Текст 'с кавычкой'"), (Assert.Single(stored.shild).shildName, Assert.Single(stored.fields).Content));
        Assert.Equal("Товар 1", Assert.Single(Stored(slf).productions).Name);
    }

    [AvaloniaFact]
    public async Task RefreshAsksBeforeDroppingLocalChangesAndShowsTheDatabase()
    {
        var (main, slf) = await OpenSavedProject();
        var view = await ProductsWithAdded(main, "Локальный");

        // Another user renames the product in the same file.
        var other = new sql_lr4.SQL_Data(null!, slf);
        var data = other.RestoreData(out string log)!;
        data.productions[0].Name = "Товар другого";
        Assert.True(other.StoreData(ref data, false, out log).Success, log);

        // "Нет" keeps the local project as shown.
        Click(main, "Обновить проект из БД");
        Click(await MessageBox(main, "Локальные несохраненные изменения будут потеряны"), "Нет");
        Assert.Same(view, Named<ContentControl>(main, "content_container").Content);
        Assert.Equal(["Товар 1", "Локальный"], Named<ListBox>(view, "product_list").Items.Cast<string>());

        Click(main, "Обновить проект из БД");
        Click(await MessageBox(main, "Локальные несохраненные изменения будут потеряны"), "Да");
        view = await Reopened(main, view);
        Assert.Equal(["Товар другого"], Named<ListBox>(view, "product_list").Items.Cast<string>());

        // Nothing local is left now, so a further refresh asks nothing.
        Click(main, "Обновить проект из БД");
        await Reopened(main, view);
    }
}

/// <summary>
/// On PostgreSQL and MariaDB servers: a new project saved through
/// K_DBStoreSettings, which creates its database on the server, then opened through an .sld
/// written by the same dialog for the existing database, and shown in the database panel.
/// </summary>
[Collection(UiCollection.Name)]
public class UiServerDatabaseTests(StorageServers servers) : UiSession, IClassFixture<StorageServers>
{
    [AvaloniaTheory]
    [InlineData(3, "PostGreSQL", "PgSQL")]
    [InlineData(1, "Oracle MySQL", "MySQL")]
    public async Task ProjectIsCreatedOnTheServerAndOpenedFromAnSld(int typeIndex, string typeName, string sldType)
    {
        bool isPg = sldType == "PgSQL";
        string server = isPg ? servers.PgServer : servers.MyServer;
        string user = isPg ? StorageServers.PgUser : StorageServers.MyUser;
        string[] sld = [server, "lr4_ui_project", user, StorageServers.Password, sldType];
        var main = Start();
        async Task<K_DBStoreSettings> Fill(string sldFile)
        {
            var store = await Dialog<K_DBStoreSettings>(main);
            Named<ComboBox>(store, "storeDB_type").SelectedIndex = typeIndex;
            Named<TextBox>(store, "storeDB_adress").Text = server;
            Named<TextBox>(store, "storeDB_name").Text = "LR4_UI_Project";
            Named<TextBox>(store, "storeDB_user").Text = user;
            Named<TextBox>(store, "storeDB_password").Text = StorageServers.Password;
            PickFile(store, Path.Combine(Dir, sldFile));
            Click(store, "Создать файл");
            return store;
        }

        Click(main, "Создать проект");
        Click(await Dialog<K_OpenProject>(main), "Новая БД");
        await Panel<F_PrintWindow>(main);

        // Saving the new project: the database does not exist yet, the dialog creates it.
        Click(main, "Сохранить проект");
        await Fill("project.sld");
        Click(await MessageBox(main, "Базы данных lr4_ui_project не существует. Создать БД?"), "Да");
        Click(await MessageBox(main, "Проект сохранен"), "ОК");
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "project.sld", "project opened");
        Assert.Equal(sld, File.ReadAllLines(Path.Combine(Dir, "project.sld")));
        Assert.Equal(1L, DatabaseCount(isPg, "lr4_ui_project"));

        // A connection file that can't be written is reported, and the dialog stays open.
        Click(main, "Создать проект");
        Click(await Dialog<K_OpenProject>(main), "Существующая БД");
        var unwritable = await Fill("/proc/connect.sld");
        Click(await MessageBox(main, "Ошибка при сохранении файла"), "ОК");
        Click(unwritable, "Отменить");

        // "Существующая БД": the dialog only writes the connection file, which is then opened.
        Click(main, "Создать проект");
        Click(await Dialog<K_OpenProject>(main), "Существующая БД");
        await Fill("connect.sld");
        Click(await MessageBox(main, "Файл подключения успешно создан"), "×");
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "connect.sld", "connection opened");
        Assert.Equal(sld, File.ReadAllLines(Path.Combine(Dir, "connect.sld")));
        await Panel<F_PrintWindow>(main);

        // A copy onto the open project's own database is refused.
        Click(main, "Сохранить копию");
        var copy = await Fill("copy.sld");
        Click(await MessageBox(main, "Нельзя сохранить копию БД в нее саму!"), "ОК");
        Click(copy, "Отменить");
        Assert.False(File.Exists(Path.Combine(Dir, "copy.sld")));

        Click(Named<Button>(main, "db_icon_button"));
        var db = await Panel<F_DBWindow>(main);
        await WaitUntil(() => Named<TextBlock>(db, "db_version").Text != "---", "database version");
        Assert.Equal(typeName, Named<TextBlock>(db, "db_type").Text);
        Assert.True(Named<TextBlock>(db, "db_server").IsVisible);
        Assert.Equal((server, "lr4_ui_project", user), (Named<TextBlock>(db, "db_server").Text, Named<TextBlock>(db, "db_name").Text, Named<TextBlock>(db, "db_user").Text));
        Assert.Equal(Path.Combine(Dir, "connect.sld"), Named<TextBlock>(db, "db_project_file").Text);
        Assert.Equal("5.40", Named<TextBlock>(db, "db_version").Text);
        Assert.Matches(@"^\d+\.\d+$", Named<TextBlock>(db, "db_server_version").Text);
    }

    /// <summary>How many databases of this name the server has.</summary>
    object? DatabaseCount(bool isPg, string name)
    {
        using System.Data.Common.DbConnection connection = isPg
            ? new NpgsqlConnection(servers.PgConnection("postgres"))
            : new MySqlConnection(servers.MyConnection(""));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = isPg
            ? "SELECT count(*) FROM pg_database WHERE datname = @name"
            : "SELECT count(*) FROM information_schema.schemata WHERE schema_name = @name";
        var parameter = command.CreateParameter();
        (parameter.ParameterName, parameter.Value) = ("@name", name);
        command.Parameters.Add(parameter);
        return command.ExecuteScalar();
    }
}
