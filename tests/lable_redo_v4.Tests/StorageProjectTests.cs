using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// A project stored, opened and saved through SQL_Data as the screens
/// call it, on a SQLite file and on PostgreSQL and MariaDB servers on 127.0.0.1.
/// </summary>
[Collection(StorageCollection.Name)]
public class StorageProjectTests(StorageServers servers)
{
    /// <summary>A new project as the screens build it: one printer, a label with a text field, a product.</summary>
    internal static DataBaseClass NewProject()
    {
        var project = new DataBaseClass();
        project.printer.Add(new PrinterClass { Name = "Принтер 1", Model = "TSC TE200", IP = "127.0.0.1" });
        project.shild.Add(new ShildClass { shildName = "Этикетка 1", PrinterID = 0 });
        project.fields.Add(new FieldClass(FieldTypes.Text, 0) { Content = "Текст 'с кавычкой'" });
        project.productions.Add(new ProductionClass(0, true, "Товар 1") { GTIN = "04600000000017", PLU = 17 });
        return project;
    }

    /// <summary>StoreNewData on a new storage, as K_DBStoreSettings does when a project is saved.</summary>
    internal static DataBaseClass CreateProject(string[] sld, DataBaseClass project)
    {
        Assert.True(StorageServers.Open(sld).StoreNewData(ref project, out string log), log);
        return project;
    }

    static DataBaseClass Reload(string[] sld)
    {
        var data = StorageServers.Open(sld).RestoreData(out string log);
        Assert.True(data != null, log);
        return data!;
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void ProjectIsCreatedOpenedAndSavedWithConflictCheck(SqlTypes type)
    {
        string[] sld = servers.NewStorage(type);
        var created = CreateProject(sld, NewProject());
        Assert.True(created.printer[0].id > 0 && created.shild[0].id > 0 && created.fields[0].id > 0 && created.productions[0].ID > 0);

        // Opened as MainWindow.OpenProjectFile does: read permission, RestoreData, write permission.
        var userA = StorageServers.Open(sld);
        Assert.True(userA.TestPermissions(false, out string message), message);
        var a = userA.RestoreData(out string log);
        Assert.True(a != null, log);
        Assert.True(userA.TestPermissions(true, out message), message);
        Assert.Equal("Принтер 1", Assert.Single(a.printer).Name);
        var label = Assert.Single(a.shild);
        Assert.Equal(("Этикетка 1", a.printer[0].id), (label.shildName, label.PrinterID));
        var field = Assert.Single(a.fields);
        Assert.Equal(("Текст 'с кавычкой'", label.id), (field.Content, field.ShildID));
        var product = Assert.Single(a.productions);
        Assert.Equal(("Товар 1", "04600000000017", label.id), (product.Name, product.GTIN, product.ShildID));
        Assert.True(userA.isDBChanged(a));
        Assert.Equal(1, userA.CheckVersion());
        Assert.True(userA.GetSqlInfo().GetVersion(out int major, out int minor));
        Assert.Equal((5, 40), (major, minor));

        var userB = StorageServers.Open(sld);
        var b = userB.RestoreData(out log)!;

        // Saved as MainWindow.GlobalStore does, then reloaded.
        a.productions[0].Price = 10;
        a.productions[0].Comment = "A";
        a.fields[0].Content = "Новый текст";
        Assert.False(userA.isDBChanged(a));
        var saved = userA.StoreData(ref a, false, out log);
        Assert.True(saved.Success, log);
        a = userA.RestoreData(out log)!;
        Assert.True(userA.isDBChanged(a));
        Assert.Equal((10, "A", "Новый текст"), (a.productions[0].Price, a.productions[0].Comment, a.fields[0].Content));

        // B edits the same product field from the old copy, and adds a printer: the save is refused with a conflict.
        b.productions[0].Price = 20;
        b.printer.Add(new PrinterClass { Name = "Принтер 2", Model = "TSC TE200", IP = "127.0.0.1" });
        var refused = userB.StoreData(ref b, false, out log);
        Assert.False(refused.Success);
        Assert.Equal("Товар 1", Assert.Single(refused.Conflicts).RecordName);
        Assert.Equal(10, Reload(sld).productions[0].Price);

        // Overwrite: B's price is written, A's other changes stay.
        var overwritten = userB.StoreData(ref b, false, out log, overwriteConflicts: true);
        Assert.True(overwritten.Success, log);
        var final = Reload(sld);
        Assert.Equal((20, "A", "Новый текст"), (final.productions[0].Price, final.productions[0].Comment, final.fields[0].Content));
        Assert.Equal(["Принтер 1", "Принтер 2"], final.printer.Select(p => p.Name).Order());
    }

    /// <summary>
    /// A label that A deleted (with its fields) while B renamed it, or changed only a field of it:
    /// B's save is refused with a deleted-record conflict; overwritten, the label is stored again
    /// under its id and UUID with B's values, so the product still points at it, and its fields
    /// come back.
    /// </summary>
    [Theory]
    [InlineData(SqlTypes.SQLite, false)]
    [InlineData(SqlTypes.PgSQL, false)]
    [InlineData(SqlTypes.SQLite, true)]
    [InlineData(SqlTypes.PgSQL, true)]
    public void OverwriteStoresAgainARecordThatAnotherUserDeleted(SqlTypes type, bool fieldOnly)
    {
        string[] sld = servers.NewStorage(type);
        var project = NewProject();
        project.fields.Add(new FieldClass(FieldTypes.Text, 0) { Content = "Второе поле" });
        CreateProject(sld, project);
        var userA = StorageServers.Open(sld);
        var a = userA.RestoreData(out string log)!;
        var userB = StorageServers.Open(sld);
        var b = userB.RestoreData(out log)!;

        a.shild[0].isDeleted = a.fields[0].isDeleted = a.fields[1].isDeleted = true;
        Assert.True(userA.StoreData(ref a, false, out log).Success, log);
        Assert.Empty(Reload(sld).shild);

        if (fieldOnly)
            b.fields[0].Xmm = 15;
        else
            b.shild[0].shildName = "Этикетка Б";
        var refused = userB.StoreData(ref b, false, out log);
        Assert.True(Assert.Single(refused.Conflicts).IsDeleted);
        Assert.True(userB.StoreData(ref b, false, out log, overwriteConflicts: true).Success, log);

        var final = Reload(sld);
        var label = Assert.Single(final.shild);
        Assert.Equal((b.shild[0].shildName, b.shild[0].id, b.shild[0].UniqueId, b.shild[0].PrinterID, b.shild[0].shildWidth),
            (label.shildName, label.id, label.UniqueId, label.PrinterID, label.shildWidth));
        Assert.Equal(label.id, final.productions[0].ShildID);
        Assert.Equal([("Текст 'с кавычкой'", label.id, fieldOnly ? 15 : 5), ("Второе поле", label.id, 5)],
            final.fields.OrderBy(f => f.id).Select(f => (f.Content, f.ShildID, f.Xmm)));
    }

    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void StoreInsertsNewProductsAndDropsDeletedOnes(SqlTypes type)
    {
        string[] sld = servers.NewStorage(type);
        CreateProject(sld, NewProject());
        var sql = StorageServers.Open(sld);
        var project = sql.RestoreData(out string log)!;

        // F_ProductWindow: a new product has ID 0, a deleted saved one is flagged.
        project.productions[0].isDeleted = true;
        project.productions.Add(new ProductionClass(-1, true, "Товар 2"));
        var saved = sql.StoreData(ref project, false, out log);
        Assert.True(saved.Success, log);

        var stored = Assert.Single(Reload(sld).productions);
        Assert.Equal("Товар 2", stored.Name);
        Assert.True(stored.ID > 0);
    }

    /// <summary>F_LableWindow: an image field moved, its picture unchanged, keeps its image row.</summary>
    [Theory]
    [InlineData(SqlTypes.SQLite)]
    [InlineData(SqlTypes.PgSQL)]
    [InlineData(SqlTypes.MySQL)]
    public void AMovedImageFieldKeepsItsImage(SqlTypes type)
    {
        string[] sld = servers.NewStorage(type);
        var created = NewProject();
        created.fields.Add(new FieldClass(FieldTypes.Image, 0) { imageName = "logo.png", image = [1, 2, 3] });
        CreateProject(sld, created);
        var sql = StorageServers.Open(sld);
        var project = sql.RestoreData(out string log)!;
        var image = project.fields.Single(f => f.fType == FieldTypes.Image);
        int imageId = image.Addin;

        image.Xmm = 15;
        Assert.True(sql.StoreData(ref project, false, out log).Success, log);

        var stored = Reload(sld).fields.Single(f => f.fType == FieldTypes.Image);
        Assert.Equal((15, imageId, "logo.png"), (stored.Xmm, stored.Addin, stored.imageName));
    }
}
