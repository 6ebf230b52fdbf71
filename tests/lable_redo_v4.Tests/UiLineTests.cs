/*
 * Drives F_IntegrationWindow against two PostgreSQL databases from the StorageServers fixture: the
 * project's own, opened from an .sld file, and a line database made by NewLineDb under LineId.
 * Setup writes through SQL_Data before the UI starts, using the fill and thenStore callbacks of
 * OpenServerProject. The tests then click through the panel and its K_SynkLines, K_SendTasksData
 * and K_GetTasksData dialogs, checking both databases directly. In the order test, reference data
 * goes to the line first, and the order's codes are written before it is sent.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using lable_redo_v4.ViewModels;
using lable_redo_v4.Views;
using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// The line work as a user drives it from the integration panel, with the project on a
/// PostgreSQL server and a PostgreSQL line database beside it.
/// </summary>
[Collection(UiCollection.Name)]
public class UiLineTests(StorageServers servers) : UiSession, IClassFixture<StorageServers>
{
    /// <summary>
    /// Both the line database's own row and the project's registration use this id, so status and
    /// sync requests find the same line.
    /// </summary>
    const int LineId = 7;

    /// <summary>A new PostgreSQL project (plus what the callbacks add), opened from its .sld.</summary>
    async Task<(MainWindow main, SQL_Data sql)> OpenServerProject(Action<DataBaseClass>? fill = null,
        Action<SQL_Data, DataBaseClass>? thenStore = null)
    {
        // Each call gets a fresh storage; its four lines are server, database, login and password,
        // in the order Registered reads them.
        string[] sld = servers.NewStorage(SqlTypes.PgSQL);
        var project = StorageProjectTests.NewProject();
        // fill edits the project before CreateProject stores it; thenStore runs afterwards with
        // the opened SQL_Data and the project CreateProject returned, for data such as orders that
        // needs the stored project.
        fill?.Invoke(project);
        project = StorageProjectTests.CreateProject(sld, project);
        var sql = StorageServers.Open(sld);
        thenStore?.Invoke(sql, project);
        string file = Path.Combine(Dir, "project.sld");
        // The .sld file holds exactly the lines the storage returned.
        File.WriteAllLines(file, sld);
        var main = Start();
        main.OpenProjectFile(file);
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "project.sld", "project opened");
        await Panel<F_PrintWindow>(main);
        return (main, sql);
    }

    /// <summary>A line's own database as the line keeps it: the structure and its sLines row.</summary>
    string[] NewLineDb()
    {
        string[] lineSld = servers.NewStorage(SqlTypes.PgSQL);
        var empty = new DataBaseClass();
        // Storing an empty DataBaseClass builds the structure; UpdateLineInfo then writes the
        // line's row under LineId.
        Assert.True(StorageServers.Open(lineSld).StoreNewData(ref empty, out string log), log);
        Assert.True(StorageServers.Open(lineSld).UpdateLineInfo(new LineInfoClass(LineId)));
        return lineSld;
    }

    /// <summary>The line registered in the project as a saved F_IntegrationWindow form leaves it.</summary>
    static LineInfoClass Registered(string[] lineSld) => new(LineId)
    {
        TypeDB = "PGSQL", IP_Address = lineSld[0], DBase = lineSld[1], Login = lineSld[2], Pwd = lineSld[3],
    };

    async Task<F_IntegrationWindow> Integration(MainWindow main)
    {
        Click(Named<Button>(main, "line_icon_button"));
        return await Panel<F_IntegrationWindow>(main);
    }

    /// <summary>"Синхронизация" for the selected line, then one of K_SynkLines' jobs.</summary>
    async Task<K_SynkLines> SyncWindow(MainWindow main, F_IntegrationWindow view, string job)
    {
        Click(view, "Синхронизация");
        var sync = await Dialog<K_SynkLines>(main);
        Click(sync, job);
        return sync;
    }

    [AvaloniaFact]
    public async Task LineIsAddedFilledSavedAskedForStatusAndDeleted()
    {
        string[] lineSld = NewLineDb();
        // One order is stored before the UI opens, so the status later has an order to name.
        var (main, sql) = await OpenServerProject(thenStore: (s, project) =>
            Assert.True(s.UpdateOrders(StorageRulesTests.WindowOrder(0, 1, "Заказ 1", project), false) > 0));
        var view = await Integration(main);
        var list = Named<ListBox>(view, "line_list");
        Assert.Empty(list.Items);

        // A new line gets number 1 and no database, so asking its status reports no connection.
        Click(view, "Добавить");
        Assert.Equal("Линия №1. ", Assert.Single(list.Items));
        Assert.Equal("1", Named<TextBox>(view, "line_id").Text);
        // A line with no database has no status.
        Click(view, "Получить статус");
        await WaitUntil(() => Named<TextBlock>(view, "line_status_inwork").Text == "Нет подключения к линии", "no status");

        Named<TextBox>(view, "line_id").Text = LineId.ToString();
        Named<TextBox>(view, "line_name").Text = "Упаковка";
        Named<TextBox>(view, "line_ip").Text = lineSld[0];
        // Index 2 of line_db_type is the type saved as "PGSQL".
        Named<ComboBox>(view, "line_db_type").SelectedIndex = 2;
        Named<TextBox>(view, "line_db_name").Text = lineSld[1];
        Named<TextBox>(view, "line_login").Text = lineSld[2];
        Named<TextBox>(view, "line_pwd").Text = lineSld[3];
        Click(view, "Сохранить");
        Click(await MessageBox(main, "Линия №7 сохранена"), "×");
        // Saving writes straight to the project database: one row carrying every value typed
        // above.
        var saved = Assert.Single(sql.ReadLineInfo()!);
        Assert.Equal((LineId, "Упаковка", lineSld[0], "PGSQL", lineSld[1], lineSld[2], lineSld[3]),
            (saved.LineId, saved.LineInfo, saved.IP_Address, saved.TypeDB, saved.DBase, saved.Login, saved.Pwd));
        Assert.Equal("Линия №7. Упаковка", Assert.Single(list.Items));

        // With the line database reachable, its state and its one open order are shown.
        Click(view, "Получить статус");
        // With the registration saved, the status is read from the line database and names its
        // open order.
        await WaitUntil(() => Named<TextBlock>(view, "line_status_inwork").Text == "остановлено", "line status");
        Assert.Equal("Заказ 1", Named<TextBlock>(view, "line_status_order").Text);

        // The question quotes the line's list text; "Да" removes the row from the project database
        // too.
        Click(view, "Удалить");
        Click(await MessageBox(main, "Удалить линию Линия №7. Упаковка?"), "Да");
        await WaitUntil(() => list.Items.Count == 0, "line deleted");
        Assert.Empty(sql.ReadLineInfo()!);
    }

    [AvaloniaFact]
    public async Task ReferencesFontsAndUsersAreSentToTheLine()
    {
        string[] lineSld = NewLineDb();
        var staffId = Guid.NewGuid();
        // The font comes in through fill; thenStore registers the line and adds a new staff member
        // tied to LineId.
        var (main, sql) = await OpenServerProject(p => p.gfonts.Add(LabelTestData.Font("arial.ttf", "A")), (s, _) =>
        {
            Assert.True(s.UpdateLineInfo(Registered(lineSld)));
            Assert.True(s.UpdateStaff([new StaffClass { UniqueId = staffId, IsNew = true, Login = "ivan", LineId = LineId, FullName = "Иван" }], false).Success);
        });
        var view = await Integration(main);
        var lineDb = StorageServers.Open(lineSld);

        // Products, labels and fields, and the fonts the line lacks.
        var sync = await SyncWindow(main, view, "Обновить список продуктов и\u00A0этикеток на\u00A0линии");
        // "Да" to the font question sends the fonts the line lacks along with products and labels.
        Click(await MessageBox(main, "Обновить списки продуктов и этикеток на внешнем устройстве?"), "Да");
        Click(await MessageBox(main, "Обнаружены отличия в списке шрифтов"), "Да");
        Click(await MessageBox(main, "Синхронизация БД выполнена успешно"), "×");
        await WaitUntil(() => !sync.IsVisible, "sync window closed");
        // Labels, products and fields are matched by UniqueId, so the line holds the same items,
        // not copies under new ids.
        var project = sql.RestoreData(out string log)!;
        var onLine = lineDb.RestoreData(out log)!;
        Assert.Equal((project.shild[0].UniqueId, "Этикетка 1"), (Assert.Single(onLine.shild).UniqueId, onLine.shild[0].shildName));
        Assert.Equal((project.productions[0].UniqueId, "Товар 1"), (Assert.Single(onLine.productions).UniqueId, onLine.productions[0].Name));
        Assert.Equal(project.fields[0].UniqueId, Assert.Single(onLine.fields).UniqueId);
        var font = Assert.Single(lineDb.ReadFontsFromDb()!);
        Assert.Equal((Assert.Single(project.gfonts).FileName, "A"), (font.FileName, font.GodexName));
        Assert.Equal(0, lineDb.GetLineWork(LineId));

        // The line's users.
        sync = await SyncWindow(main, view, "Отправить список пользователей на\u00A0линию");
        Click(await MessageBox(main, "Синхронизировать список пользователей с линией?"), "Да");
        Click(await MessageBox(main, "Добавлено: 1; обновлено: 0; удалено: 0."), "×");
        // The staff member arrives on the line with its UniqueId and login.
        Assert.Equal((staffId, "ivan"), (Assert.Single(lineDb.ReadStaffForLine(-1)!).UniqueId, lineDb.ReadStaffForLine(-1)![0].Login));
        Click(sync, "Отменить");
    }

    [AvaloniaFact]
    public async Task OrderWithCodesIsSentAndItsResultsTakenBack()
    {
        string[] lineSld = NewLineDb();
        long orderId = 0;
        var (main, sql) = await OpenServerProject(thenStore: (s, project) =>
        {
            Assert.True(s.UpdateLineInfo(Registered(lineSld)));
            var restored = s.RestoreData(out string log)!;
            // Sending the reference snapshot in setup gives the line the product the order will
            // point to.
            Assert.True(s.PrepareReferenceSnapshot(restored, out var snapshot).Success);
            Assert.True(s.UpdateLineReferenceData(snapshot, s.ReadLineInfo()![0], false, false, false).Success);
            // UpdateOrders returns the new order's id, under which the two codes SN1 and SN2 are
            // written.
            orderId = s.UpdateOrders(StorageRulesTests.WindowOrder(0, 5, "Заказ 5", project), false);
            Assert.True(s.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(project.productions[0], "SN1", "SN2"), orderId, Guid.Empty, LineId));
        });
        var view = await Integration(main);
        var lineDb = StorageServers.Open(lineSld);

        // The order ticked in K_SendTasksData, sent with its free codes.
        await SyncWindow(main, view, "Отправить задания на\u00A0линию");
        var send = await Dialog<K_SendTasksData>(main);
        var row = Assert.Single(((K_UnloadTasksViewModel)send.DataContext!).Orders);
        // RecNum shows 2, matching the two codes written for the order.
        Assert.Equal((5, "Заказ 5", "Товар 1", "2"), (row.Num, row.Name, row.ProdName, row.RecNum));
        row.Unload = true;
        Click(send, "Отправить");
        Click(await MessageBox(main, "Заказ 5 — 2"), "Да");
        Click(await MessageBox(main, "Выгрузка заданий и кодов ЧЗ произведена успешно"), "×");
        var onLine = lineDb.RestoreData(out string log)!;
        Assert.True(lineDb.ReadOrders(ref onLine, false));
        var sent = Assert.Single(onLine.orders);
        var project = new DataBaseClass();
        Assert.True(sql.ReadOrders(ref project, false));
        var order = Assert.Single(project.orders);
        // The sent order keeps the project order's UniqueId but points at the line's own
        // production id.
        Assert.Equal((order.UniqueId, "Заказ 5", onLine.productions[0].ID), (sent.UniqueId, sent.OrderName, sent.ProductionId));
        // Sending moves the free codes: both are free on the line under the line's order id, none
        // stay free in the project.
        Assert.Equal(2, lineDb.GetFreeCriptoCountForOrder(sent.ID));
        Assert.Equal(0, sql.GetFreeCriptoCountForOrder(orderId));
        Assert.Equal(0, lineDb.GetLineWork(LineId));
        Click(send, "Закрыть");

        // The line works the order: a result and a reject.
        var param = new Settings();
        // Results and a reject are written straight into the line database, both keyed by the sent
        // order's UUID and the line's order id.
        Assert.True(lineDb.WriteResultThread(param, [new Results { OrderUUID = sent.UniqueId, LineId = LineId, OrderId = sent.ID, CameraData = "код 1", Weight = 500, BoxNum = 1, PallettNum = 1, DateWork = "13.12.2026" }]));
        Assert.True(lineDb.WriteRejectThread(param, [new Rejecting { OrderUUID = sent.UniqueId, LineId = LineId, OrderId = sent.ID, ErrorCode = 3, Code = "нечитаемый", WorkDate = "13.12.2026" }]));

        // Taken back through K_GetTasksData; taken again, the earlier copy is replaced.
        for (int take = 0; take < 2; take++)
        {
            await SyncWindow(main, view, "Получить результаты с\u00A0линии");
            var get = await Dialog<K_GetTasksData>(main);
            row = Assert.Single(((K_UnloadTasksViewModel)get.DataContext!).Orders);
            Assert.Equal((5, "Заказ 5", "2"), (row.Num, row.Name, row.RecNum));
            row.Unload = true;
            Click(get, "Получить");
            // The second take finds the earlier results and asks; "Да" goes ahead.
            if (take == 1)
                Click(await MessageBox(main, "По заказу 5 уже есть выгруженные данные"), "Да");
            Click(await MessageBox(main, "Загрузка завершена"), "ОК");
            await WaitUntil(() => !get.IsVisible, "results window closed");
            var taken = sql.GetFullResults(order.UniqueId)!;
            // Both takes end with exactly one result and one reject, so the second take replaced
            // the earlier copy instead of adding to it.
            Assert.Equal(("код 1", 500), (Assert.Single(taken.listResults).CameraData, taken.listResults[0].Weight));
            Assert.Equal((3, "нечитаемый"), (Assert.Single(taken.listRejects).ErrorCode, taken.listRejects[0].Code));
        }
    }
}
