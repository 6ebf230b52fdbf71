/*
 * Checks that a project stored on PostgreSQL or MySQL hands its references and one order with free
 * ЧЗ codes to a PostgreSQL line database through SQL_Data. NewProjectAndLine builds both databases
 * and registers the line in the project, and SyncReferences runs the snapshot and reference update
 * that both tests need first. The order test then writes to the line only between
 * TryBeginLineUpdate and EndLineUpdate, copies the free codes under the line's own order id and
 * marks them used in the project. Each test sends a second time to check that the same line record
 * is updated and not added again.
 */
using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// References and orders with free ЧЗ codes sent from the project storage (each
/// back end) to a PostgreSQL line database, the way K_SynkLines and K_SendTasksData call SQL_Data.
/// </summary>
[Collection(StorageCollection.Name)]
public class StorageLineTests(StorageServers servers)
{
    /// <summary>
    /// Equals the LineID that StorageRulesTests.WindowOrder sets, so orders built there are listed
    /// for this line.
    /// </summary>
    const int LineId = 7;

    /// <summary>
    /// A saved project, and a line database as the line keeps it (structure and its sLines row),
    /// registered in the project as F_IntegrationWindow does.
    /// </summary>
    (SQL_Data main, LineInfoClass line) NewProjectAndLine(SqlTypes mainType)
    {
        string[] sld = servers.NewStorage(mainType);
        StorageProjectTests.CreateProject(sld, StorageProjectTests.NewProject());
        string[] lineSld = servers.NewStorage(SqlTypes.PgSQL);
        var lineDb = StorageServers.Open(lineSld);
        var empty = new DataBaseClass();
        Assert.True(lineDb.StoreNewData(ref empty, out string log), log);
        // The line database gets its own row for LineId; the GetLineWork and TryBeginLineUpdate
        // calls below use this id on the line database.
        Assert.True(lineDb.UpdateLineInfo(new LineInfoClass(LineId)));

        var main = StorageServers.Open(sld);
        Assert.True(main.UpdateLineInfo(new LineInfoClass(LineId)
        {
            TypeDB = "PGSQL", IP_Address = lineSld[0], DBase = lineSld[1], Login = lineSld[2], Pwd = lineSld[3],
        }));
        // The project holds only this one line, and reading it back gives the row its database ID.
        return (main, Assert.Single(main.ReadLineInfo()!));
    }

    /// <summary>The line's database as the line windows open it.</summary>
    internal static SQL_Data LineDb(LineInfoClass line) =>
        new(null!, line.IP_Address, line.DBase.ToLower(), line.Login, line.Pwd, SqlTypes.PgSQL);

    /// <summary>K_SynkLines: snapshot of the saved project, line state and version, then the update.</summary>
    static void SyncReferences(SQL_Data main, LineInfoClass line)
    {
        var project = main.RestoreData(out string log)!;
        // The snapshot is taken from the saved project; a project with edits that are not stored
        // is refused, as the first test shows.
        var prepared = main.PrepareReferenceSnapshot(project, out var snapshot);
        Assert.True(prepared.Success, prepared.ErrorMessage);
        // A work state of 0 before and after the update shows that the update leaves the line in
        // the same state.
        Assert.Equal(0, LineDb(line).GetLineWork(LineId));
        // 1 means the line's structure matches the program, as CheckVersion reports for a new
        // structure.
        Assert.Equal(1, LineDb(line).CheckVersion());
        var synced = main.UpdateLineReferenceData(snapshot, line, false, false, false);
        Assert.True(synced.Success, synced.ErrorMessage);
        Assert.Equal(0, LineDb(line).GetLineWork(LineId));
    }

    [Theory]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void ReferencesAreSynchronisedToALine(SqlTypes mainType)
    {
        var (main, line) = NewProjectAndLine(mainType);

        // Unsaved changes stop the sync.
        var project = main.RestoreData(out string log)!;
        project.productions[0].Price = 99;
        // The price was changed only in memory, so the stored project differs from this copy and
        // the snapshot fails.
        Assert.False(main.PrepareReferenceSnapshot(project, out _).Success);

        SyncReferences(main, line);
        project = main.RestoreData(out log)!;
        var onLine = LineDb(line).RestoreData(out log)!;
        var label = Assert.Single(onLine.shild);
        // The UUIDs travel to the line, while ids are the line's own: the product and the field
        // point at the line's label id.
        Assert.Equal((project.shild[0].UniqueId, "Этикетка 1"), (label.UniqueId, label.shildName));
        var product = Assert.Single(onLine.productions);
        Assert.Equal((project.productions[0].UniqueId, "Товар 1", label.id), (product.UniqueId, product.Name, product.ShildID));
        var field = Assert.Single(onLine.fields);
        Assert.Equal((project.fields[0].UniqueId, project.fields[0].Content, label.id), (field.UniqueId, field.Content, field.ShildID));

        // A second sync after a change updates the same records.
        project.productions[0].Name = "Товар 1а";
        // The rename must be stored first, or the next snapshot would be refused.
        Assert.True(main.StoreData(ref project, false, out log).Success, log);
        SyncReferences(main, line);
        product = Assert.Single(LineDb(line).RestoreData(out log)!.productions);
        // The UniqueId is unchanged and there is still a single product, so the line row was
        // updated and not inserted.
        Assert.Equal((project.productions[0].UniqueId, "Товар 1а"), (product.UniqueId, product.Name));
    }

    [Theory]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void OrdersWithFreeCodesAreSentToALine(SqlTypes mainType)
    {
        var (main, line) = NewProjectAndLine(mainType);
        SyncReferences(main, line);
        var project = main.RestoreData(out string log)!;
        long orderId = main.UpdateOrders(StorageRulesTests.WindowOrder(0, 1, "Заказ 1", project), false);
        // Two free codes, SN1 and SN2, are bound to the project order and the line.
        Assert.True(main.WriteCriptoCodesForOrder(StorageRulesTests.CodeTable(project.productions[0], "SN1", "SN2"), orderId, Guid.Empty, LineId));

        // K_SendTasksData: the orders listed for the line, the source read from the database.
        Assert.True(main.ReadOrders(ref project, false));
        // The list the sending window shows: orders of this line that are neither closed nor in
        // work, copied so that later changes leave project.orders alone.
        var listed = project.orders.Where(o => o.LineID == LineId && o.isClosed == 0 && o.inWork == 0).Select(o => o.Copy()).ToList();
        Assert.Equal(1, main.CheckVersion());
        var source = main.RestoreData(out log)!;
        source.orders = OrderClass.CopyList(listed);
        // Only the ticked order id is passed; afterwards source.orders is expected to hold just
        // that order.
        var prepared = main.PrepareTaskSnapshot(source, [orderId]);
        Assert.True(prepared.Success, prepared.ErrorMessage);
        var order = Assert.Single(source.orders);
        Assert.Equal(2, main.GetFreeCriptoCountForOrder(orderId));
        var codes = main.ReadFreeCriptoCodesForOrder(orderId)!;

        var lineDb = LineDb(line);
        Assert.Equal(1, lineDb.CheckVersion());
        Assert.Equal(0, lineDb.GetLineWork(LineId));
        // Line writes happen between TryBeginLineUpdate and EndLineUpdate; EndLineUpdate with an
        // empty message closes a run with no error.
        Assert.True(lineDb.TryBeginLineUpdate(LineId, "Задания", true, "Ошибка заданий", false));
        // Three label slots: the order's label by UUID, the other two empty.
        Guid[] labels = [source.shild.Single(s => s.id == order.ShildId).UniqueId, Guid.Empty, Guid.Empty];
        // Returns the line's id for the order, which is used instead of the project's orderId for
        // the codes that follow.
        long remoteId = lineDb.SyncOrderForLine(order, labels, LineId);
        Assert.True(lineDb.WriteCriptoCodesForOrder(codes, remoteId, order.UniqueId, LineId));
        // Marking the codes used in the project is what drops its free count to 0 below, while the
        // line keeps 2 free.
        Assert.True(main.MarkCriptoCodesAsUsed(codes));
        Assert.True(lineDb.EndLineUpdate(LineId, ""));

        var onLine = LineDb(line).RestoreData(out log)!;
        Assert.True(LineDb(line).ReadOrders(ref onLine, false));
        var sent = Assert.Single(onLine.orders);
        // The line order refers to the line's own product and label ids, not to the project's.
        Assert.Equal((order.UniqueId, "Заказ 1", LineId, onLine.productions[0].ID, onLine.shild[0].id),
            (sent.UniqueId, sent.OrderName, sent.LineID, sent.ProductionId, (long)sent.ShildId));
        Assert.Equal(2, LineDb(line).GetFreeCriptoCountForOrder(remoteId));
        Assert.Equal(0, main.GetFreeCriptoCountForOrder(orderId));

        // Sent again: the same line order is updated.
        order.OrderName = "Заказ 1а";
        Assert.True(lineDb.TryBeginLineUpdate(LineId, "Задания", true, "Ошибка заданий", false));
        // The same remote id coming back shows that a second send updates the line order.
        Assert.Equal(remoteId, lineDb.SyncOrderForLine(order, labels, LineId));
        Assert.True(lineDb.EndLineUpdate(LineId, ""));
        Assert.True(LineDb(line).ReadOrders(ref onLine, false));
        Assert.Equal("Заказ 1а", Assert.Single(onLine.orders).OrderName);
    }
}
