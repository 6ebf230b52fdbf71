/*
 * Tests the storage rules for orders, ЧЗ codes, staff, the version check and the upgrade of an
 * older structure on SQLite, PostgreSQL and MySQL. NewProject gives each test its own stored
 * project and an open SQL_Data. WindowOrder and CodeTable build inputs the way the windows do, and
 * the line tests reuse both. Execute and SetVersion bypass SQL_Data and alter the stored database
 * directly, so CheckVersion and a forced save can meet a structure older or newer than the
 * program's.
 */
using System.Data;
using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// The storage rules behind orders (T1-T3), ЧЗ codes (Q1, Q2), staff (L2), the version check and
/// the forced upgrade of an older structure (B1-B3), through SQL_Data as the windows call it, on
/// each back end.
/// </summary>
[Collection(StorageCollection.Name)]
public class StorageRulesTests(StorageServers servers)
{
    (string[] sld, SQL_Data sql, DataBaseClass project) NewProject(SqlTypes type)
    {
        string[] sld = servers.NewStorage(type);
        var project = StorageProjectTests.CreateProject(sld, StorageProjectTests.NewProject());
        // The project returned is the one StoreNewData filled by reference, so its records already
        // carry database ids.
        return (sld, StorageServers.Open(sld), project);
    }

    /// <summary>An order as K_CreateOrder.StoreWindow builds it: ID 0 for a new one.</summary>
    internal static OrderClass WindowOrder(long id, int num, string name, DataBaseClass project, int isClosed = 0) => new(id)
    {
        OrderNum = num,
        OrderName = name,
        OrderDate = "13.12.2026",
        OrderDateDT = new DateTime(2026, 12, 13),
        ProductionId = project.productions[0].ID,
        ShildId = (int)project.shild[0].id,
        LineID = 7,
        isClosed = isClosed,
        Batch = "П-1",
        OrderField1 = "доп 1",
        CustomEAN128 = "",
        CustomITF14 = "0",
    };

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void OrdersAreCreatedListedEditedAndDeleted(SqlTypes type)
    {
        var (_, sql, project) = NewProject(type);
        long id = sql.UpdateOrders(WindowOrder(0, 1, "Заказ 1", project), false);
        long closedId = sql.UpdateOrders(WindowOrder(0, 2, "Заказ 2", project, isClosed: 1), false);
        // An ID of 0 makes UpdateOrders insert and return a new positive id, a different one for
        // each order.
        Assert.True(id > 0 && closedId > 0 && id != closedId);

        // With false, ReadOrders lists every order, the closed one included.
        Assert.True(sql.ReadOrders(ref project, false));
        Assert.Equal(2, project.orders.Count);
        var order = project.orders.Single(o => o.ID == id);
        Assert.Equal((1, "Заказ 1", project.productions[0].ID, project.shild[0].id, 7, "П-1", "доп 1"),
            (order.OrderNum, order.OrderName, order.ProductionId, (long)order.ShildId, order.LineID, order.Batch, order.OrderField1));
        // Only the date part is compared.
        Assert.Equal(new DateTime(2026, 12, 13), order.OrderDateDT.Date);
        // With true, the closed order is left out and only the open one is listed.
        Assert.True(sql.ReadOrders(ref project, true));
        Assert.Equal(id, Assert.Single(project.orders).ID);

        // Edited: the window writes a new OrderClass with the order's ID.
        var edited = WindowOrder(id, 1, "Заказ 1а", project);
        edited.OrderField1 = "доп 2";
        // A nonzero ID makes UpdateOrders write that order and return the same id, so the count
        // stays at 2.
        Assert.Equal(id, sql.UpdateOrders(edited, false));
        Assert.True(sql.ReadOrders(ref project, false));
        Assert.Equal(2, project.orders.Count);
        order = project.orders.Single(o => o.ID == id);
        Assert.Equal(("Заказ 1а", "доп 2"), (order.OrderName, order.OrderField1));

        // Only the given order is deleted; the closed one remains.
        Assert.True(sql.DeleteOrder(id, false));
        Assert.True(sql.ReadOrders(ref project, false));
        Assert.Equal(closedId, Assert.Single(project.orders).ID);
    }

    /// <summary>ЧЗ codes read from CSV lines into the table F_QCWindow.StoreCodes writes.</summary>
    internal static DataTable CodeTable(ProductionClass product, params string[] serials)
    {
        var table = new DataTable("sCripto");
        // The column order must match the values added per row at 579.
        foreach (var (name, columnType) in new[] { ("PLU", typeof(int)), ("GTIN", typeof(string)), ("Serial", typeof(string)),
                     ("CRIPTO91", typeof(string)), ("CRIPTO92", typeof(string)), ("CRIPTO93", typeof(string)), ("CRIPTO8005", typeof(string)),
                     ("CodeType", typeof(int)), ("CodeLife", typeof(int)), ("uuid", typeof(int)), ("isCheck", typeof(int)),
                     ("isSend", typeof(int)), ("isEnable", typeof(int)), ("CodeDate", typeof(DateTime)) })
            table.Columns.Add(name, columnType);
        foreach (string serial in serials)
        {
            // The serial goes into a quoted CSV-style string; CheckDataMatrix turns it into a code
            // that TryDecodeCsvCode must split into its GS1 parts, or the test fails and shows the
            // code.
            string code = ShildConverter.BarCodes.CheckDataMatrix($"\"01{product.GTIN}21{serial}\\u001D93dGVz\"", true);
            Assert.True(GS1_Content.TryDecodeCsvCode(code, out var gs1), code);
            // After the GS1 parts come CodeType, CodeLife, uuid, isCheck and isSend, all 0, then
            // isEnable 1 and the load time.
            table.Rows.Add(product.PLU, gs1.s01_GTIN, gs1.s21_SN, gs1.s91_CriptoKey, gs1.s92_CriptoTail, gs1.s93_CriptoCode, gs1.s8005, 0, 0, 0, 0, 0, 1, DateTime.Now);
        }
        return table;
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void CodesAreLoadedCountedAndDeleted(SqlTypes type)
    {
        var (_, sql, project) = NewProject(type);
        var product = project.productions[0];
        long order1 = sql.UpdateOrders(WindowOrder(0, 1, "Заказ 1", project), false);
        long order2 = sql.UpdateOrders(WindowOrder(0, 2, "Заказ 2", project), false);

        // Loaded into an order (twice: the second load adds nothing), into another order and into none.
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN1", "SN2"), order1, Guid.Empty, 7));
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN1", "SN2"), order1, Guid.Empty, 7));
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN3"), order2, Guid.Empty, 7));
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN3", "SN4"), 0, Guid.Empty, 0));

        // Per order the codes of no order count too; per product all of them.
        var stat = sql.GetCriptoStatistic(product.GTIN, order1)!;
        // Order 1 holds SN1 and SN2, and the two codes with no order count as well: 2 + 2 = 4,
        // none used.
        Assert.Equal((4, 0, 4), (stat.All, stat.Used, stat.Free));
        // For the product every code counts: 2 in order 1, SN3 in order 2 and SN3 and SN4 with no
        // order, so 5.
        Assert.Equal(5, sql.GetCriptoStatistic(product.GTIN, 0)!.All);

        // Deleting order 1's codes removes SN1 and SN2, which leaves 3.
        Assert.Equal(2, sql.DeleteCriptoCodesFromDB(false, 0, order1));
        Assert.Equal(3, sql.GetCriptoStatistic(product.GTIN, 0)!.All);

        // A code handed out for printing counts as used.
        Assert.Single(sql.ReadCodesFromCripto(product.GTIN, false, 1)!);
        stat = sql.GetCriptoStatistic(product.GTIN, 0)!;
        Assert.Equal((3, 1, 2), (stat.All, stat.Used, stat.Free));

        // SN3 is stored twice: one copy goes.
        Assert.Equal(1, sql.DeleteDoubleCodes(false, false, false));
        Assert.Equal(1, sql.DeleteDoubleCodes(false, false, true));
        Assert.Equal(0, sql.DeleteDoubleCodes(false, false, false));

        // Called with true and the product's id, one code goes and the used count falls from 1 to
        // 0, which leaves 1 free code.
        Assert.Equal(1, sql.DeleteCriptoCodesFromDB(true, product.ID, 0));
        stat = sql.GetCriptoStatistic(product.GTIN, 0)!;
        Assert.Equal((1, 0, 1), (stat.All, stat.Used, stat.Free));

        // Not-checked only: of SN5's two unchecked copies one goes, and the checked copy loaded first stays.
        var checkedCode = CodeTable(product, "SN5");
        // The first SN5 copy is marked checked before it is loaded.
        checkedCode.Rows[0]["isCheck"] = 1;
        Assert.True(sql.WriteCriptoCodesForOrder(checkedCode, order1, Guid.Empty, 7));
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN5"), order2, Guid.Empty, 7));
        Assert.True(sql.WriteCriptoCodesForOrder(CodeTable(product, "SN5"), 0, Guid.Empty, 0));
        // Three SN5 copies, one of them checked: one unchecked copy is deleted, so 1 + 3 − 1 = 3
        // codes remain, 1 of them checked.
        Assert.Equal(1, sql.DeleteDoubleCodes(false, true, true));
        stat = sql.GetCriptoStatistic(product.GTIN, 0)!;
        Assert.Equal((3, 1), (stat.All, stat.Checked));
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void StaffIsSavedPerLineWithConflictCheck(SqlTypes type)
    {
        var (sld, sqlA, _) = NewProject(type);
        // L_AccountSettings: the whole list (line -1), new rows flagged IsNew.
        var staff = sqlA.ReadStaffForLine(-1)!;
        Assert.Empty(staff);
        foreach (var (login, line) in new[] { ("ivan", 7), ("common", 0), ("other", 8) })
            staff.Add(new StaffClass { UniqueId = Guid.NewGuid(), IsNew = true, Login = login, LineId = line, FullName = login, Permission = 1 });
        var saved = sqlA.UpdateStaff(staff, false);
        Assert.True(saved.Success, saved.ErrorMessage);

        // A line gets its own users and those of no line.
        Assert.Equal(["ivan", "common"], sqlA.ReadStaffForLine(7)!.Select(s => s.Login));

        var sqlB = StorageServers.Open(sld);
        var staffA = sqlA.ReadStaffForLine(-1)!;
        var staffB = sqlB.ReadStaffForLine(-1)!;
        staffA.Single(s => s.Login == "ivan").FullName = "Иван А";
        staffA.Single(s => s.Login == "common").Comment = "от A";
        Assert.True(sqlA.UpdateStaff(staffA, false).Success);

        // B changes the same user from the old list: a conflict, nothing written.
        staffB.Single(s => s.Login == "ivan").FullName = "Иван Б";
        // B's list still holds the values from before A's save, so the name is in conflict and
        // nothing of B's is written.
        var refused = sqlB.UpdateStaff(staffB, false);
        Assert.False(refused.Success);
        var conflict = Assert.Single(refused.Conflicts);
        Assert.Equal("ivan", conflict.RecordName);
        Assert.Contains("StaffFullName", conflict.Fields);
        Assert.Equal("Иван А", sqlA.ReadStaffForLine(7)!.Single(s => s.Login == "ivan").FullName);

        // Overwrite: B's name is written, A's other change stays; a deleted user goes.
        staffB.Single(s => s.Login == "other").IsDeleted = true;
        // With true, the conflict is overwritten: B's name is stored, A's comment on another user
        // stays, and the user flagged deleted goes.
        Assert.True(sqlB.UpdateStaff(staffB, true).Success);
        var final = sqlA.ReadStaffForLine(-1)!;
        Assert.Equal(["ivan", "common"], final.Select(s => s.Login));
        Assert.Equal(("Иван Б", "от A"), (final[0].FullName, final[1].Comment));
    }

    void Execute(string[] sld, string text)
    {
        // sld[4] names the back end and sld[1] its database; SQLite is opened with pooling off, so
        // the file is not held by a pooled connection after it is disposed.
        System.Data.Common.DbConnection connection = sld[4] switch
        {
            "PgSQL" => new Npgsql.NpgsqlConnection(servers.PgConnection(sld[1])),
            "MySQL" => new MySql.Data.MySqlClient.MySqlConnection(servers.MyConnection(sld[1])),
            _ => new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + sld[1] + ";Pooling=false"),
        };
        using (connection)
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = text;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes sVer directly, so CheckVersion sees a structure of the given version without any
    /// upgrade.
    /// </summary>
    void SetVersion(string[] sld, int version, int revision) =>
        Execute(sld, $"update sVer set Version = {version}, Revision = {revision}");

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void CheckVersionComparesTheStoredStructureWithTheProgram(SqlTypes type)
    {
        string[] sld = servers.NewStorage(type);
        // An empty storage with no project yet gives −1.
        Assert.Equal(-1, StorageServers.Open(sld).CheckVersion());
        StorageProjectTests.CreateProject(sld, StorageProjectTests.NewProject());
        Assert.Equal(1, StorageServers.Open(sld).CheckVersion());
        // Each pair is written in turn: the older versions 4.60 and 5.39 give 0, and the newer
        // 5.41 and 6.0 give 2.
        foreach (var (version, revision, expected) in new[] { (4, 60, 0), (5, 39, 0), (5, 41, 2), (6, 0, 2) })
        {
            SetVersion(sld, version, revision);
            Assert.Equal(expected, StorageServers.Open(sld).CheckVersion());
        }
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void ForcedSaveUpgradesAnOlderStructure(SqlTypes type)
    {
        var (sld, sql, _) = NewProject(type);
        var project = sql.RestoreData(out string log)!;
        // A 5.39 database that lacks a column of 5.40.
        Execute(sld, "alter table sProduction drop column GSP");
        SetVersion(sld, 5, 39);
        Assert.Equal(0, sql.CheckVersion());

        // MainWindow.GlobalStore asks and, on Yes, saves with isForcedUpdate.
        project.productions[0].GSP = "ГСП";
        // The true flag asks for the forced update; afterwards the version reads as current and
        // the restored GSP column holds the new value.
        var saved = sql.StoreData(ref project, true, out log);
        Assert.True(saved.Success, log);
        Assert.Equal(1, StorageServers.Open(sld).CheckVersion());
        Assert.Equal("ГСП", StorageServers.Open(sld).RestoreData(out log)!.productions[0].GSP);
    }
}
