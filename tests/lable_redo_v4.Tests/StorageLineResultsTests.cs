using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// The project's line list as F_IntegrationWindow keeps it, the user list sent
/// to a PostgreSQL line as K_SynkLines sends it, and a line's results taken into the project as
/// K_GetTasksData takes them, through SQL_Data as those screens call it.
/// </summary>
[Collection(StorageCollection.Name)]
public class StorageLineResultsTests(StorageServers servers)
{
    const int LineId = 7;

    static SQL_Data NewProject(string[] sld)
    {
        StorageProjectTests.CreateProject(sld, StorageProjectTests.NewProject());
        return StorageServers.Open(sld);
    }

    /// <summary>A PostgreSQL line database, registered in the project as F_IntegrationWindow saves a line.</summary>
    LineInfoClass NewLine(SQL_Data main)
    {
        string[] lineSld = servers.NewStorage(SqlTypes.PgSQL);
        var empty = new DataBaseClass();
        Assert.True(StorageServers.Open(lineSld).StoreNewData(ref empty, out string log), log);
        Assert.True(main.UpdateLineInfo(new LineInfoClass(LineId)
        {
            TypeDB = "PGSQL", IP_Address = lineSld[0], DBase = lineSld[1], Login = lineSld[2], Pwd = lineSld[3],
        }));
        return main.ReadLineInfo()!.Single(l => l.LineId == LineId);
    }

    static SQL_Data LineDb(LineInfoClass line) => StorageLineTests.LineDb(line);

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void LinesAreAddedSavedListedAndDeleted(SqlTypes type)
    {
        var sql = NewProject(servers.NewStorage(type));
        Assert.Empty(sql.ReadLineInfo()!);

        // AddLine_Clicked: a line with only its LineId is written, then the list is read again.
        Assert.True(sql.UpdateLineInfo(new LineInfoClass(0) { LineId = 1 }));
        Assert.True(sql.UpdateLineInfo(new LineInfoClass(0) { LineId = 2 }));
        var lines = sql.ReadLineInfo()!.OrderBy(l => l.LineId).ToList();
        Assert.Equal([1, 2], lines.Select(l => l.LineId));
        Assert.All(lines, l => Assert.True(l.ID > 0));

        // SaveLineInfo_Clicked: the listed line edited from the form and written by its ID.
        var edited = lines[0];
        (edited.LineId, edited.LineInfo, edited.IP_Address) = (3, "Линия 'А'", "127.0.0.1:5432");
        (edited.TypeDB, edited.DBase, edited.Login, edited.Pwd, edited.CurrentPallettId) = ("PGSQL", "line_db", "operator", "p'w", 77);
        Assert.True(sql.UpdateLineInfo(edited));
        lines = sql.ReadLineInfo()!.OrderBy(l => l.LineId).ToList();
        Assert.Equal([2, 3], lines.Select(l => l.LineId));
        var saved = lines[1];
        Assert.Equal((edited.ID, "Линия 'А'", "127.0.0.1:5432", "PGSQL", "line_db", "operator", "p'w", 77L),
            (saved.ID, saved.LineInfo, saved.IP_Address, saved.TypeDB, saved.DBase, saved.Login, saved.Pwd, saved.CurrentPallettId));
        Assert.Equal("", lines[0].LineInfo);

        // DeleteLine_Clicked: by database ID; a line already gone is reported.
        Assert.True(sql.DeleteLineInfo(saved.ID));
        Assert.Equal(2, Assert.Single(sql.ReadLineInfo()!).LineId);
        Assert.False(sql.DeleteLineInfo(saved.ID));
    }

    [Fact]
    public void StaffIsSentToALine()
    {
        var main = NewProject(servers.NewStorage(SqlTypes.SQLite));
        var staff = new[] { ("ivan", LineId), ("common", 0), ("other", 8) }
            .Select(s => new StaffClass { UniqueId = Guid.NewGuid(), IsNew = true, Login = s.Item1, LineId = s.Item2, FullName = s.Item1 }).ToList();
        Assert.True(main.UpdateStaff(staff, false).Success);
        var line = NewLine(main);
        // A user the line still has but the project no longer does.
        var stale = new StaffClass { UniqueId = Guid.NewGuid(), IsNew = true, Login = "old", LineId = LineId };
        Assert.True(LineDb(line).UpdateStaff([stale], false).Success);

        var synced = main.SyncLineStaff(line);

        Assert.True(synced.Success, synced.ErrorMessage);
        Assert.Equal((2, 0, 1), (synced.Inserted, synced.Updated, synced.Deleted));
        var onLine = LineDb(line).ReadStaffForLine(-1)!;
        Assert.Equal([(staff[0].UniqueId, "ivan", LineId), (staff[1].UniqueId, "common", LineId)],
            onLine.Select(s => (s.UniqueId, s.Login, s.LineId)));

        // Edited in the project and sent again: the same rows are updated.
        var edited = main.ReadStaffForLine(-1)!;
        edited[0].FullName = "Иван";
        Assert.True(main.UpdateStaff(edited, false).Success);
        synced = main.SyncLineStaff(line);
        Assert.True(synced.Success, synced.ErrorMessage);
        Assert.Equal((0, 2, 0), (synced.Inserted, synced.Updated, synced.Deleted));
        onLine = LineDb(line).ReadStaffForLine(-1)!;
        Assert.Equal(["Иван", "common"], onLine.Select(s => s.FullName));
    }

    /// <summary>
    /// K_GetTasksData.GetData_Clicked for the ticked order number, answering Yes to deleting results
    /// taken before. Returns how many earlier rows were deleted.
    /// </summary>
    static int TakeResults(SQL_Data main, int orderNum)
    {
        var lineDb = LineDb(main.ReadLineInfo()!.Last(l => l.LineId == LineId));
        var lineOrders = new DataBaseClass();
        lineDb.ReadOrders(ref lineOrders, false);
        int deleted = 0;
        var taken = new List<FullResults_Class>();
        foreach (var order in lineOrders.orders.Where(o => o.OrderNum == orderNum))
        {
            if ((main.GetFullResults(order.UniqueId) ?? new()).GetFullCount() > 0)
                Assert.True((deleted = main.DeleteFullResults(order.UniqueId)) >= 0);
            taken.Add(lineDb.GetFullResults(order.UniqueId)!);
        }
        var param = new Settings();
        foreach (var results in taken)
        {
            Assert.True(main.WriteResultThread(param, results.listResults));
            Assert.True(main.WriteRejectThread(param, results.listRejects));
            Assert.True(main.WriteResBoxesThread(param, results.listBoxes, true));
            Assert.True(main.WriteResPallettThread(param, results.listPallett, true));
        }
        return deleted;
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void ResultsAreTakenFromALine(SqlTypes mainType)
    {
        var main = NewProject(servers.NewStorage(mainType));
        var line = NewLine(main);
        var project = main.RestoreData(out string log)!;

        // An order as K_SendTasksData writes it to the line (with the project order's UUID), and
        // the results the line writes for it.
        var lineDb = LineDb(line);
        var sent = StorageRulesTests.WindowOrder(0, 5, "Заказ 5", project);
        var uuid = sent.UniqueId = Guid.NewGuid();
        long lineOrderId = lineDb.UpdateOrders(sent, true);
        Assert.True(lineOrderId > 0);
        var param = new Settings();
        string[] codes = ["0104601234567893215ab'c\u001D93Ab1c", "0104601234567893215abcd\u001D93Ab1d"];
        Assert.True(lineDb.WriteResultThread(param, codes
            .Select(code => new Results { OrderUUID = uuid, LineId = LineId, OrderId = lineOrderId, CameraData = code, Weight = 500, BoxNum = 1, PallettNum = 1, DateWork = "13.12.2026" }).ToList()));
        Assert.True(lineDb.WriteRejectThread(param, [new Rejecting { OrderUUID = uuid, LineId = LineId, OrderId = lineOrderId, ErrorCode = 3, Code = "нечитаемый", WorkDate = "13.12.2026" }]));
        Assert.True(lineDb.WriteResBoxesThread(param, [new ResultBox { OrderUUID = uuid, LineId = LineId, OrderId = lineOrderId, BoxNum = 1, PallettNum = 1, itemsCount = 2, Weigth = 1000, isClosed = 1 }], true));
        Assert.True(lineDb.WriteResPallettThread(param, [new ResultPallett { OrderUUID = uuid, LineId = LineId, OrderId = lineOrderId, PallettNum = 1, BoxCount = 1, Weigth = 1000 }], true));

        // The window opens with the line's orders and their record counts.
        var onLine = lineDb.RestoreData(out log)!;
        Assert.True(lineDb.ReadOrders(ref onLine, false));
        var listed = Assert.Single(onLine.orders);
        var counters = lineDb.GetResultCounters(listed.UniqueId)!;
        Assert.Equal((2, 1, 1, 1), (counters.Result, counters.Reject, counters.Boxes, counters.Palletts));

        Assert.Equal(0, TakeResults(main, listed.OrderNum));
        var taken = main.GetFullResults(uuid)!;
        Assert.Equal(codes, taken.listResults.Select(r => r.CameraData).Order(StringComparer.Ordinal));
        Assert.All(taken.listResults, r => Assert.Equal((LineId, 500, 1), (r.LineId, r.Weight, r.BoxNum)));
        var reject = Assert.Single(taken.listRejects);
        Assert.Equal((3, "нечитаемый"), (reject.ErrorCode, reject.Code));
        var box = Assert.Single(taken.listBoxes);
        Assert.Equal((1, 2, 1000, 1), (box.BoxNum, box.itemsCount, box.Weigth, box.isClosed));
        var pallett = Assert.Single(taken.listPallett);
        Assert.Equal((1, 1, 1000), (pallett.PallettNum, pallett.BoxCount, pallett.Weigth));

        // Taken again: the earlier copy is deleted first, so nothing is doubled.
        Assert.Equal(5, TakeResults(main, listed.OrderNum));
        Assert.Equal(5, main.GetFullResults(uuid)!.GetFullCount());
    }
}
