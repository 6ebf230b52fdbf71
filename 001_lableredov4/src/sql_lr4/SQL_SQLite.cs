/*
 * Stores and loads a label-printing model and production data in one SQLite file through
 * Microsoft.Data.Sqlite; most public methods open their own connection from StringConnection.
 * RestoreData reads the model and keeps a copy in mShildRestored as the baseline; StoreData writes
 * only what differs from it, after CheckStoreConflicts has merged or reported changes others wrote
 * meanwhile, and then renews the baseline. StoreNewData writes a whole model into a fresh file and
 * renumbers the ids that link records. CreateOrTestDB builds and adjusts tables from the
 * SQL_Base_Class definitions. Record writers insert a one-column row, take its id from
 * last_insert_rowid, then fill the other columns one UPDATE at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace sql_lr4;

internal class SQL_SQLite {
    /// <summary>
    /// Window passed to Common_Class.MessageBoxShow, so error and repair dialogs open over it; the
    /// static helpers receive it as a parameter instead of reading this field.
    /// </summary>
    private readonly lable_redo_v4.Views.MainWindow mParent;

    /// <summary>
    /// Path of the SQLite file as given to the constructor. TestPermissions and
    /// TestCreatePermissions check that it exists before opening, because opening a missing path
    /// with the default connection mode creates an empty database instead of failing.
    /// </summary>
    private string FileProduction = "";
    /// <summary>
    /// Baseline copy of the model as last read or saved. StoreData and CheckStoreConflicts compare
    /// the edited model against it, isDBChanged compares with it, and the Update…Parameters and
    /// Reload…Parameters methods patch single entries in it. It stays null until RestoreData or
    /// StoreNewData has run.
    /// </summary>
    private lable_redo_v4.DataBaseClass? mShildRestored;
    /// <summary>
    /// Text returned by sqlite_version(), cached by RestoreData; "---" until then or when that
    /// query fails.
    /// </summary>
    private string SqlVersion = "---";
    private string StringConnection = "";
    /// <summary>
    /// Schema version of the file as "V{version}.{revision}" from sVer, so version 5 and revision
    /// 40 give "V5.40"; set by RestoreData and refreshed by StoreData after it upgrades the
    /// structure.
    /// </summary>
    private string Version = "";

    private const int CONNECTION_TIMEOUT = 2000;

    /// <summary>
    /// Builds the connection string from the file path alone, so a path of labels.db gives "Data
    /// Source=labels.db". Nothing is opened here; each method opens and disposes its own
    /// connection.
    /// </summary>
    public SQL_SQLite(lable_redo_v4.Views.MainWindow _parent, string dbName) {
        mParent = _parent;
        FileProduction = dbName;
        StringConnection = "Data Source=" + dbName;
    }

    /// <summary>
    /// Reads a column through its text form and parses it as an int, so integer columns and numeric
    /// text both work. NULL formats as an empty string and, like any text that doesn't parse,
    /// yields 0.
    /// </summary>
    private int getInt(Microsoft.Data.Sqlite.SqliteDataReader rd, int index) {
        if (int.TryParse($"{rd.GetValue(index)}", out var ret))
            return ret;
        return 0;
    }

    /// <summary>
    /// Timestamp put in front of per-column read errors in the log. Day and hour are not padded,
    /// month, minute and second are padded to two digits and milliseconds to three, so day 5, month
    /// 3, hour 9 and minute 4 read as "5.03.&lt;year&gt; 9:04:…".
    /// </summary>
    private static string GetTimeNow() {
        var t = DateTime.Now;
        return $"{t.Day}.{t.Month:00}.{t.Year} {t.Hour}:{t.Minute:00}:{t.Second:00}.{t.Millisecond:000}";
    }

    /// <summary>
    /// Prepares a value for a single-quoted SQL literal by doubling each apostrophe, so it's
    /// becomes it''s; null formats as an empty string. Callers put the surrounding quotes in the
    /// SQL text themselves.
    /// </summary>
    private static string SqlStr(object? value) {
        return $"{value}".Replace("'", "''");
    }

    /// <summary>
    /// Returns the cached Version string without touching the file; it is empty until RestoreData,
    /// or a StoreData that upgraded the structure, has set it.
    /// </summary>
    public string GetDBVersion() {
        return Version;
    }

    /// <summary>
    /// Returns the cached SqlVersion; the static overload of the same name is the one that queries
    /// a connection.
    /// </summary>
    public string GetServerVersion() {
        return SqlVersion;
    }

    /// <summary>
    /// Runs one non-query on an existing command by replacing its CommandText, so one command
    /// object serves a series of statements. An error is logged under the Location tag and becomes
    /// false instead of an exception, which lets CreateOrTestDB, FlushCriptoDB and the repair
    /// helpers go on with the next statement after one fails.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Local")]
    private static bool Sqlite_Exec(Microsoft.Data.Sqlite.SqliteCommand sqCommand, string query, string Location) {
        try {
            sqCommand.CommandText = query;
            sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, Location);
            return false;
        }

        return true;
    }

    /// <summary>
    /// last_insert_rowid() is kept per connection, so this has to run on the same connection right
    /// after the INSERT it belongs to, before any other insert there. The scalar is parsed through
    /// its text; no value, or one outside int range, gives 0.
    /// </summary>
    private static int GetLastInsertId(Microsoft.Data.Sqlite.SqliteConnection connection) {
        var sqCommand = connection.CreateCommand();
        sqCommand.CommandText = "SELECT last_insert_rowid()";
        var result = sqCommand.ExecuteScalar();
        if (int.TryParse($"{result}", out var ret))
            return ret;
        return 0;
    }

    /// <summary>
    /// Reads version and revision from the first row of sVer. A missing table and an empty one both
    /// give false with both outputs 0; StoreNewData takes false as a file without structure and
    /// creates it, while StoreData refuses to save.
    /// </summary>
    private static bool GetVersion(Microsoft.Data.Sqlite.SqliteConnection sqConnection, out int version, out int revision) {
        const string cmdText = "select Version, Revision from sVer";
        try {
            using (var rd = new Microsoft.Data.Sqlite.SqliteCommand(cmdText, sqConnection).ExecuteReader())
                if (rd.Read()) {
                    version = rd.GetInt32(0);
                    revision = rd.GetInt32(1);
                    return true;
                }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(GetVersion));
        }

        // Reached when the query failed or returned no row.
        version = revision = 0;
        return false;
    }

    /// <summary>
    /// Asks the SQLite library behind the connection for its version text; any failure is logged
    /// and reported as "---", the same text SqlVersion starts with.
    /// </summary>
    private static string GetServerVersion(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        const string cmdText = "SELECT sqlite_version()";

        try {
            using (var rd = new Microsoft.Data.Sqlite.SqliteCommand(cmdText, sqConnection).ExecuteReader())
                if (rd.Read())
                    return (string)rd.GetValue(0);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(GetServerVersion));
        }

        return "---";
    }

    /// <summary>
    /// Creates every table listed by SQL_Base_Class.GetSqlTableList for SQLite and brings existing
    /// tables in line with their definitions; isUpdate turns true as soon as any table or column is
    /// created, retyped or rebuilt. Single statements run through Sqlite_Exec, so a failed one is
    /// logged and the loop goes on; only an exception from a query run directly, such as the
    /// lookups or CopyDataBetweenTables, ends the pass with false. With isInit each table's
    /// listFieldInitQuery runs for every table, otherwise only for tables just created.
    /// </summary>
    public bool CreateOrTestDB(Microsoft.Data.Sqlite.SqliteConnection sqConnection, bool isInit, out bool isUpdate) {
        /* Тут осуществляется Создание таблиц и проверка корректности структуры БД. */
        isUpdate = false;
        {
            try {
                // The table name is looked up as a quoted literal because sqlite_master keeps
                // table names as text in its name column.
                foreach (var tableItem in SQL_Base_Class.GetSqlTableList(SqlTypes.SQLite)) {
                    var cmdText =
                        $" SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{tableItem.tName}'";
                    var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(cmdText, sqConnection);

                    bool isFound = false;
                    // Only whether a row exists matters, so the reader is never advanced.
                    using (var rd = sqCommand.ExecuteReader())
                        if (rd.HasRows) {
                            isFound = true;
                        }

                    bool result;
                    if (!isFound) {
                        /* если таблица не найдена, создаю ее, затем заполняю полями*/
                        isUpdate = true;
                        // A new table starts with its identity column alone and then gets the
                        // other columns one ALTER TABLE ADD at a time, the same statement form
                        // used for columns missing from existing tables, so both paths produce
                        // identical column definitions.
                        cmdText = $"CREATE TABLE {tableItem.tName}({tableItem.tIdentity} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL)";
                        result = Sqlite_Exec(sqCommand, cmdText, "CreateOrTestDB T1");

                        foreach (var fieldItem in tableItem.listFields) {
                            result = Sqlite_Exec(sqCommand,
                                $"ALTER TABLE {tableItem.tName} ADD {fieldItem.fName} {fieldItem.fType} " +
                                $"{fieldItem.fNull}  {(fieldItem.fDefault == "" ? "" : "default " + @fieldItem.fDefault)}"
                                , "CreateOrTestDB T2");
                        }

                        // With isInit set, listFieldInitQuery runs after the check below instead.
                        if (!isInit)
                        foreach (var query in tableItem.listFieldInitQuery) {
                            result = Sqlite_Exec(sqCommand, query, "CreateOrTestDB T3");
                        }
                    }
                    else {
                        /* Если таблица уже есть, проверяется структура*/
                        foreach (var fieldItem in tableItem.listFields) {
                            // Looks up the declared type of one column; the name is compared in
                            // upper case on both sides, so a column created as ShildName is found
                            // for a definition written as SHILDNAME.
                            cmdText =
                                $"SELECT type FROM pragma_table_info('{tableItem.tName}') WHERE upper(name)= upper('{fieldItem.fName}')";
                            sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(cmdText, sqConnection);

                            var isFieldFound = false;
                            var fieldType = "";
                            using (var rd = sqCommand.ExecuteReader()) {
                                if (rd.HasRows && rd.Read()) {
                                    fieldType = (string)rd.GetValue(0);
                                    isFieldFound = true;
                                }
                            }

                            if (isFieldFound) {
                                // Declared types are compared as upper-case text, not by SQLite
                                // type affinity: integer against INTEGER matches, while INT
                                // against INTEGER counts as a different type and starts the column
                                // rebuild below.
                                if (fieldItem.fType.ToUpper() != fieldType.ToUpper()) {
                                    /* Если тип поля в таблице не совпадает с моделью*/
                                    /* Переименовываю столбец*/
                                    isUpdate = true;
                                    // A changed type is applied through a helper column temp_cl:
                                    // add temp_cl with the new type, copy the values into it, drop
                                    // the old column, add it again with its full definition, copy
                                    // the values back. Each of these steps runs only while the
                                    // previous one succeeded, so a failure stops the chain before
                                    // the original column is dropped without a copy.
                                    result = Sqlite_Exec(sqCommand,
                                        $"ALTER TABLE {tableItem.tName} ADD {"temp_cl"} {fieldItem.fType} "
                                        , "CreateOrTestDB T4");
                                    if (result)
                                        result = Sqlite_Exec(sqCommand, $"Update {tableItem.tName} set temp_cl = {fieldItem.fName}  "
                                            , "CreateOrTestDB T5");
                                    if (result)
                                        result = Sqlite_Exec(sqCommand, $"ALTER TABLE {tableItem.tName} DROP {fieldItem.fName}  "
                                            , "CreateOrTestDB T6");
                                    /* Добавляю столбец с новыми параметрами*/
                                    if (result)
                                        result = Sqlite_Exec(sqCommand,
                                            $"ALTER TABLE {tableItem.tName} ADD {fieldItem.fName} {fieldItem.fType} " +
                                            $"{fieldItem.fNull}  {(fieldItem.fDefault == "" ? "" : "default " + @fieldItem.fDefault)}"
                                            , "CreateOrTestDB T7");
                                    /* Копирую данные и удаляю промежуточный столбец*/
                                    if (result)
                                        result = Sqlite_Exec(sqCommand, $"Update {tableItem.tName}  set {fieldItem.fName}=temp_cl   "
                                            , "CreateOrTestDB T8");
                                    // The helper column is dropped whatever the steps above
                                    // returned, so temp_cl is not left in the table after a
                                    // partial run; when even adding it failed, this drop fails too
                                    // and is only logged.
                                    result = Sqlite_Exec(sqCommand, $"ALTER TABLE {tableItem.tName} DROP {"temp_cl"}  "
                                        , "CreateOrTestDB T9");
                                }
                            }
                            else {
                                // A column present in the definition but absent from the table is
                                // added with its full definition, type, null rule and default.
                                isUpdate = true;
                                // A missing column whose default is CURRENT_DATE is not added in
                                // place. The whole table is rebuilt instead: a table named
                                // tabletemp gets the identity column and every defined column, the
                                // rows are copied over by column name, the old table is dropped
                                // and tabletemp takes its name.
                                if (fieldItem.fDefault != "CURRENT_DATE") {
                                    result = Sqlite_Exec(sqCommand,
                                        $"ALTER TABLE {tableItem.tName} ADD {fieldItem.fName} {fieldItem.fType} " +
                                        $"{fieldItem.fNull}  {(fieldItem.fDefault == "" ? "" : "default " + @fieldItem.fDefault)}"
                                        , "CreateOrTestDB F1");
                                }
                                else {
                                    // Не работает ALTER TABLE ADD CURRENT_DATE

                                    cmdText = $"CREATE TABLE {"tabletemp"}({tableItem.tIdentity} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL)";
                                    result = Sqlite_Exec(sqCommand, cmdText, "CreateOrTestDB F2");

                                    // All defined columns are added to tabletemp, the missing one
                                    // included, so the rebuilt table has the complete current
                                    // column set.
                                    foreach (var fieldItem1 in tableItem.listFields) {
                                        result = Sqlite_Exec(sqCommand,
                                            $"ALTER TABLE {"tabletemp"} ADD {fieldItem1.fName} {fieldItem1.fType} " +
                                            $"{fieldItem1.fNull}  {(fieldItem1.fDefault == "" ? "" : "default " + @fieldItem1.fDefault)}"
                                            , "CreateOrTestDB F3");
                                    }

                                    // Only columns both tables share are copied; the new
                                    // CURRENT_DATE column does not exist in the old table and so
                                    // takes its default in every copied row.
                                    CopyDataBetweenTables(sqConnection, tableItem.tName, "tabletemp");
                                    cmdText = $"DROP TABLE {tableItem.tName}";
                                    result = Sqlite_Exec(sqCommand, cmdText, "CreateOrTestDB F4");
                                    /* Переименовываю временную таблицу в таблицу из словаря*/
                                    cmdText = $"ALTER TABLE {"tabletemp"} RENAME TO {tableItem.tName}";
                                    result = Sqlite_Exec(sqCommand, cmdText, "CreateOrTestDB F5");
                                }
                            }
                        }
                    }       /* Конец else */

                    // With isInit the init queries run here for every table, after it was created
                    // or checked; without it the creation branch above has already run them for
                    // new tables, so each table runs them at most once per call.
                    if (isInit)
                        /* после проверки таблицы или после создания открытой при инициализации выполняю запросы*/
                        foreach (var query in tableItem.listFieldInitQuery) {
                            result = Sqlite_Exec(sqCommand, query, "CreateOrTestDB T11");
                        }
                }       /* Конец foreach по таблицам */
            }       /* Конец try*/
            catch (Exception e) {
                // An exception here ends the whole pass; tables handled before it keep the changes
                // already made to them.
                Common.Logging.LogSqlCatch(e.Message, "CreateOrTestDB");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies every row of sourceTable into targetTable with one INSERT … SELECT over the columns
    /// both tables have; columns only one of them has are left out, so target-only columns get
    /// their defaults.
    /// </summary>
    public void CopyDataBetweenTables(Microsoft.Data.Sqlite.SqliteConnection connection, string sourceTable,
        string targetTable) {
        connection.Open();

        // Получение списка столбцов для обеих таблиц
        var sourceColumns = GetTableColumns(connection, sourceTable);
        var targetColumns = GetTableColumns(connection, targetTable);

        // Определение общих столбцов
        var commonColumns = sourceColumns.Intersect(targetColumns).ToList();

        // Without a shared column there is nothing to insert; a note goes to the console and the
        // method returns without an error.
        if (commonColumns.Count == 0) {
            Common.ConsoleOut.WriteLine("Нет общих столбцов для копирования.");
            return;
        }

        var columnsString = string.Join(", ", commonColumns);

        var insertQuery = $@"
                INSERT INTO {targetTable} ({columnsString})
                SELECT {columnsString} FROM {sourceTable}";

        using (var command = new Microsoft.Data.Sqlite.SqliteCommand(insertQuery, connection)) {
            command.ExecuteNonQuery();
        }
    }

    private List<string> GetTableColumns(Microsoft.Data.Sqlite.SqliteConnection connection, string tableName) {
        var columns = new List<string>();

        using (var command = new Microsoft.Data.Sqlite.SqliteCommand("PRAGMA table_info(" + tableName + ")", connection))
        using (var reader = command.ExecuteReader()) {
            while (reader.Read())
                columns.Add(reader["name"].ToString());
        }

        return columns;
    }

    /// <summary>
    /// Compares the given model with the baseline list by list, printers, products, labels and
    /// fields, first by count and then element by element in order with each type's Compare. It
    /// returns false as soon as a count or an element differs and true only when all four lists
    /// match.
    /// </summary>
    public bool isDBChanged(lable_redo_v4.DataBaseClass mShild) {
        if (mShild?.printer?.Count != mShildRestored?.printer?.Count)
            return false;
        for (int i = 0; i < mShild.printer.Count; i++)
            if (!mShild.printer[i].Compare(mShildRestored.printer[i]))
                return false;

        if (mShild.productions.Count != mShildRestored.productions.Count)
            return false;
        for (int i = 0; i < mShild.productions.Count; i++)
            if (!mShild.productions[i].Compare(mShildRestored.productions[i]))
                return false;

        if (mShild.shild.Count != mShildRestored.shild.Count)
            return false;
        for (int i = 0; i < mShild.shild.Count; i++)
            if (!mShild.shild[i].Compare(mShildRestored.shild[i]))
                return false;

        if (mShild.fields.Count != mShildRestored.fields.Count)
            return false;
        for (int i = 0; i < mShild.fields.Count; i++)
            if (!mShild.fields[i].Compare(mShildRestored.fields[i]))
                return false;

        return true;
    }

    /// <summary>
    /// Returns the baseline field itself, not a copy.
    /// </summary>
    public lable_redo_v4.DataBaseClass? getRestoredDB() {
        return mShildRestored;
    }

    /// <summary>
    /// Pairs a record's id before insertion (LastId) with the id the target file gave it (NewId),
    /// so that references to the old id can be rewritten before the referring records are stored.
    /// </summary>
    private class Renum {
        public int index;
        public long LastId, NewId;

        public Renum(int i) {
            index = i;
        }
    }

    /// <summary>
    /// Writes a complete model into a file that is new or already at version 5.40, inserting every
    /// record rather than comparing with a baseline. Each insert yields a fresh id, so old ids are
    /// collected in Renum lists and every reference to them is rewritten before the referring
    /// records are stored: printers, then labels pointing at printers, then fields and products
    /// pointing at labels. Afterwards the file is read back through RestoreData, which replaces
    /// mShild and sets a new baseline.
    /// </summary>
    public bool StoreNewData(ref lable_redo_v4.DataBaseClass mShild) {
        List<Renum> listPrinter = [], listFields = [];
        List<Renum> listProduction = [];
        List<Renum> listShild = [];
        string log;
        try {
            /*     Проверка структуры БД*/
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                // A readable sVer must say exactly 5.40; any other pair, older or newer, stops the
                // save so that records are never written into a different layout.
                if (GetVersion(sqConnection, out var v, out var r)) {
                    if (v != 5 || r != 40) {
                        Common.Logging.LogSqlCatch("Версия БД не поддерживается. Обновите БД или сохраните проект в новую БД."
                            , "SQLite: StoreNewData");
                        return false;
                    }
                }
                else {
                    /*Создание таблиц в новой базе*/
                    var mIsUpdate = false;
                    // No readable version means the structure is missing, so it is created with
                    // isInit set, which also runs every table's init queries.
                    if (!CreateOrTestDB(sqConnection, true, out mIsUpdate)) {
                        Common.Logging.LogSqlCatch("Ошибка создания структуры БД.", "SQLite: StoreNewData");
                        return false;
                    }
                }

                /* Начало сохранения структуры БД*/

                /* 1. Сохранение принтеров*/
                for (var i = 0; i < mShild.printer.Count; i++) {
                    Renum ren = new(i);
                    ren.LastId = mShild.printer[i].id;
                    // The returned id replaces the record's id at once, so after this loop
                    // mShild.printer holds ids of the target file while ren keeps the old value
                    // for the remapping below.
                    mShild.printer[i].id = ren.NewId = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                    // PrinterInsert returns -1 on failure; the id is reset to 0 and the store
                    // stops, with the printers inserted before it left in the file.
                    if (mShild.printer[i].id < 0) {
                        mShild.printer[i].id = 0;
                        return false;
                    }

                    listPrinter.Add(ren);
                }

                /*1.1. Коррекция истории принтеров*/
                for (var i = 0; i < mShild.shild.Count; i++) {
                    // Rewrites each label's PrinterID from the old printer id to the new one; a
                    // PrinterID that matches no saved printer becomes 0. Example: a printer with
                    // LastId 7 stored as NewId 1 turns PrinterID 7 into 1, while PrinterID 9,
                    // matching no printer, becomes 0.
                    long prtId = 0;
                    foreach (var renum in listPrinter)
                        if (mShild.shild[i].PrinterID == renum.LastId)
                            prtId = renum.NewId;
                    mShild.shild[i].PrinterID = prtId;
                }

                /* 2. Сохранение этикеток*/
                for (var i = 0; i < mShild.shild.Count; i++) {
                    Renum ren = new(i);
                    ren.LastId = mShild.shild[i].id;
                    // Labels are inserted after their PrinterID was remapped, so the ShildUpdate
                    // inside ShildInsert writes the printer id of this file.
                    mShild.shild[i].id = ren.NewId = ShildInsert(mParent, mShild.shild[i], sqConnection);
                    if (mShild.shild[i].id < 0) {
                        mShild.shild[i].id = 0;
                        return false;
                    }

                    listShild.Add(ren);
                }

                /*2.1 Коррекция полей*/
                for (var i = 0; i < mShild.fields.Count; i++) {
                    // Same remapping for fields: ShildID moves from the old label id to the new
                    // one, or to 0 when no saved label had that id.
                    long shildId = 0;
                    foreach (var renum in listShild)
                        if (mShild.fields[i].ShildID == renum.LastId)
                            shildId = renum.NewId;
                    mShild.fields[i].ShildID = shildId;
                }

                /*2.2. Коррекция товаров*/
                for (var i = 0; i < mShild.productions.Count; i++) {
                    // A product refers to up to three labels, ShildID, ShildResumeID and
                    // ShildPalletID, each remapped independently against the same list; a
                    // reference to no saved label becomes 0.
                    long id = 0;
                    long idr = 0, idp = 0;
                    foreach (var renum in listShild) {
                        if (mShild.productions[i].ShildID == renum.LastId)
                            id = renum.NewId;
                        if (mShild.productions[i].ShildResumeID == renum.LastId)
                            idr = renum.NewId;
                        if (mShild.productions[i].ShildPalletID == renum.LastId)
                            idp = renum.NewId;
                    }

                    mShild.productions[i].ShildID = id;
                    mShild.productions[i].ShildResumeID = idr;
                    mShild.productions[i].ShildPalletID = idp;
                }

                /*Сохранение полей и картинок*/
                for (var i = 0; i < mShild.fields.Count; i++) {
                    // The picture of an image field is stored first, so the new sImage id is in
                    // Addin before FieldInsert writes that column; fields without picture data
                    // keep the Addin they had.
                    if (mShild.fields[i].fType == lable_redo_v4.FieldTypes.Image && mShild.fields[i].image != null)
                        mShild.fields[i].Addin = ImageInsert(mParent, sqConnection,
                            mShild.fields[i].imageName, mShild.fields[i].image);
                    // The new field id is not kept here; RestoreData below reloads every id from
                    // the file.
                    FieldInsert(mParent, mShild.fields[i], sqConnection);
                }
                
                /*Сохранение товаров*/
                for (var i = 0; i < mShild.productions.Count; i++)
                    ProductionInsert(mParent, mShild.productions[i], sqConnection);

                // isNewDBase true makes StoreFonts insert every font, since the font ids in the
                // model belong to the file the model came from; StoreFonts opens a connection of
                // its own.
                StoreFonts(mShild.gfonts, true);
               
            }
        }
        /* END OF Открытия канала*/
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "StoreData");
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            return false;
        }

        /*Восстанавливаем данные в шилд*/
        mShild = RestoreData(out log)!;
        if (mShild == null) {
            Common.Logging.LogSqlCatch("Ошибка БД: " + log, "SQLite: StoreNewData");
            return false;
        }
        // RestoreData already set a baseline from the same data; this sets it again from the
        // reloaded model.
        mShildRestored = lable_redo_v4.DataBaseClass.Copy(mShild);
        
        return true;
    }

    /// <summary>
    /// Classifies the file's schema version against 5.40: 0 for older, 1 for exactly 5.40, 2 for
    /// newer, -1 when the file can't be opened or sVer can't be read. Examples: 4.90 or 5.39 give
    /// 0, 5.40 gives 1, 5.41 or 6.0 give 2.
    /// </summary>
    public int CheckVersion() {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return -1;

                if (GetVersion(sqConnection, out var v, out var r)) {
                    return v < 5 || (v == 5 && r < 40) ? 0 : v == 5 && r == 40 ? 1 : 2;
                }
                return -1;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "SQLite: CheckVersion");
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }
        return -1;
    }

    /// <summary>
    /// Checks that the file exists and opens; with isWriteMode it also proves write access by
    /// taking the write lock and releasing it with ROLLBACK, which changes nothing. Read mode
    /// returns true once the open succeeds. Errors come back as message with false rather than as
    /// an exception.
    /// </summary>
    public bool TestPermissions(bool isWriteMode, out string message) {
        message = "";

        try {
            // The existence check comes first because opening a missing path with the default
            // connection mode would create an empty file instead of failing.
            if (!System.IO.File.Exists(FileProduction)) {
                message = "Файл SQLite не найден.";
                return false;
            }

            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open) {
                    message = "Ошибка подключения к SQLite.";
                    Common.Logging.LogSqlCatch(message, "SQLite: TestPermissions");
                    return false;
                }

                if (!isWriteMode)
                    return true;

                // BEGIN IMMEDIATE asks for the write lock at once, so a read-only file or a lock
                // held by another writer raises here rather than in the middle of a later save.
                using (var beginCommand = new Microsoft.Data.Sqlite.SqliteCommand("BEGIN IMMEDIATE", sqConnection))
                    beginCommand.ExecuteNonQuery();

                using (var rollbackCommand = new Microsoft.Data.Sqlite.SqliteCommand("ROLLBACK", sqConnection))
                    rollbackCommand.ExecuteNonQuery();
            }

            return true;
        }
        catch (Exception e) {
            message = e.Message;
            Common.Logging.LogSqlCatch(e.Message, "SQLite: TestPermissions");
        }

        return false;
    }

    /// <summary>
    /// Proves the rights a structure change needs by running CREATE TABLE, INSERT, UPDATE, ALTER
    /// TABLE, DELETE and DROP TABLE on a scratch table inside one transaction. The first statement
    /// that fails raises, and its text comes back in message with false.
    /// </summary>
    public bool TestCreatePermissions(out string message) {
        message = "";

        try {
            if (!System.IO.File.Exists(FileProduction)) {
                message = "Файл SQLite не найден.";
                return false;
            }

            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open) {
                    message = "Ошибка подключения к SQLite.";
                    Common.Logging.LogSqlCatch(message, "SQLite: TestCreatePermissions");
                    return false;
                }

                // A fresh Guid in its N form, 32 hex digits without hyphens, makes the scratch
                // table name unique, so it can't clash with a real table or with a check running
                // at the same time.
                var tableName = string.Format("__lr4_perm_test_{0}", Guid.NewGuid().ToString("N"));
                using (var transaction = sqConnection.BeginTransaction())
                using (var command = sqConnection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = $"CREATE TABLE \"{tableName}\" (id INTEGER PRIMARY KEY, value INTEGER NOT NULL)";
                    command.ExecuteNonQuery();

                    command.CommandText = $"INSERT INTO \"{tableName}\" (id, value) VALUES (1, 1)";
                    command.ExecuteNonQuery();

                    command.CommandText = $"UPDATE \"{tableName}\" SET value = 2 WHERE id = 1";
                    command.ExecuteNonQuery();

                    command.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN extra INTEGER NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = $"DELETE FROM \"{tableName}\" WHERE id = 1";
                    command.ExecuteNonQuery();

                    command.CommandText = $"DROP TABLE \"{tableName}\"";
                    command.ExecuteNonQuery();

                    // The explicit rollback discards the whole series, CREATE and DROP included,
                    // so the file ends as it was; when a statement above throws, disposing the
                    // uncommitted transaction rolls back instead.
                    transaction.Rollback();
                }
            }

            return true;
        }
        catch (Exception e) {
            message = e.Message;
            Common.Logging.LogSqlCatch(e.Message, "SQLite: TestCreatePermissions");
        }

        return false;
    }

    /// <summary>
    /// Checks and repairs the structure with isInit false, so init queries run only for tables it
    /// creates. It returns true whenever the pass completes, whether or not anything changed, and
    /// shows failures in a message box.
    /// </summary>
    public bool CheckDB() {
        var mIsUpdate = false;
        {
            /* 1. Проверка существования БД. */
            try {
                /*     Проверка структуры БД*/
                using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                    sqConnection.Open();
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                        return false;

                    if (!CreateOrTestDB(sqConnection, false, out mIsUpdate)) {
                        Common.Common_Class.MessageBoxShow(mParent,
                            "Ошибка создания структуры БД.", "Ошибка БД");
                        return false;
                    }
                }
            }
            catch (Exception e) {
                Common.Logging.LogSqlCatch(e, "CheckDB");
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }
        } /* END OF Открытия канала*/

        return true;
    }

    /// <summary>
    /// Saves only the differences between mShild and the baseline in mShildRestored, which must
    /// have been set by an earlier RestoreData or StoreNewData. The order is printers, products,
    /// labels, then fields, and within each group deletions run before updates and inserts. On
    /// success the saved model becomes the new baseline; on any failed result the baseline is left as
    /// it was.
    /// </summary>
    public Common.DatabaseSaveResult StoreData(ref lable_redo_v4.DataBaseClass mShild, bool isForcedUpdate, bool overwriteConflicts) {
        var saveResult = new Common.DatabaseSaveResult();
        try {
            /*     Открытие канала передачи*/

            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return Common.DatabaseSaveResult.Fail("Ошибка подключения к SQLite.");

                var version = 0;
                var revision = 0;
                if (GetVersion(sqConnection, out version, out revision)) {
                    // Files at version 4, or 5 below revision 40, need the structure pass before
                    // saving; without isForcedUpdate the save is refused and nothing is written.
                    // Version 5.40 and anything not matched here go straight on.
                    if (version == 4 || (version == 5 && revision < 40)) {
                        if (!isForcedUpdate)
                            return Common.DatabaseSaveResult.Fail("Необходимо обновить структуру БД перед сохранением.");

                        bool mIsUpdate;
                        if (!CreateOrTestDB(sqConnection, true, out mIsUpdate))
                            return Common.DatabaseSaveResult.Fail("Ошибка создания структуры БД.");

                        // Post queues the notice on the UI thread, so it works when StoreData runs
                        // on another thread, and the save continues without waiting for the box to
                        // close.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                            Common.Common_Class.MessageBoxShow(mParent, $"Структура БД обновлена до версии {5}.{40}.", "Обновление БД",
                                lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.Ok, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Success);
                        });

                        // Re-reads sVer so Version shows the upgraded structure; the result is not
                        // checked, and a failed read leaves "V0.0".
                        GetVersion(sqConnection, out version, out revision);
                        Version = $"V{version}.{revision}";
                    }
                }

                else {
                    /* Ошибка получения версии таблиц */
                    // An unreadable sVer stops the save. Unlike StoreNewData, no structure is
                    // created here.
                    return Common.DatabaseSaveResult.Fail("Ошибка получения версии БД.");
                }

                // Записи, изменённые и здесь, и другим пользователем, сначала проверяются все
                // сразу: при конфликте без overwriteConflicts ничего не записывается.
                if (!CheckStoreConflicts(sqConnection, mShild, overwriteConflicts, saveResult))
                    return saveResult;

                /*Сохранение принтеров*/
                for (var i = 0; i < mShild.printer.Count; i++) {
                    // isUpdate is recomputed on every save from the comparison with the baseline,
                    // discarding any earlier value.
                    mShild.printer[i].isUpdate = false;
                    // A printer with id 0 whose Name equals that of a baseline printer takes over
                    // that printer's id and is marked for update, so a printer re-added under an
                    // existing name rewrites the existing row. With several equal names the last
                    // match wins.
                    if (mShild.printer[i].id == 0) { /* Новый экземиляр этикетки*/
                        foreach (var shPrt in mShildRestored.printer)
                            if (mShild.printer[i].Name == shPrt.Name) {
                                mShild.printer[i].id = shPrt.id;
                                mShild.printer[i].isUpdate = true;
                            }
                    }
                    else {
                        // A saved printer needs an update only when Compare finds it different
                        // from the baseline entry with the same id; a printer with no such entry
                        // keeps isUpdate false.
                        foreach (var shPrt in mShildRestored.printer)
                            if (mShild.printer[i].id == shPrt.id)
                                mShild.printer[i].isUpdate = !mShild.printer[i].Compare(shPrt);
                    }

                    // Printers flagged deleted are removed in this first pass, so the insert and
                    // update pass below only sees kept and new ones.
                    if (mShild.printer[i].isDeleted)
                        PrinterDelete(mParent, mShild.printer[i].id, sqConnection);
                }

                // Baseline printers that GetIdIndex does not find in the edited list are deleted
                // from the file, and so are baseline entries already flagged deleted.
                foreach (var shPrt in mShildRestored.printer)
                    if (shPrt.GetIdIndex(mShild.printer) < 0 || shPrt.isDeleted)
                        PrinterDelete(mParent, shPrt.id, sqConnection);
                
                // Second pass: printers with an id are rewritten only when isUpdate was set above;
                // printers without one that are not flagged deleted are inserted and take their
                // new id.
                for (var i = 0; i < mShild.printer.Count; i++) {
                    if (mShild.printer[i].id > 0) { /* так как уже сохранена*/
                        if (mShild.printer[i].isUpdate)
                            PrinterUpdate(mParent, mShild.printer[i], sqConnection);
                    }
                    else if (!mShild.printer[i].isDeleted) {
                        // The id from the file is written into the model, so the baseline copy
                        // made at the end and the next save address this row.
                        mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                        if (mShild.printer[i].id < 0) {
                            mShild.printer[i].id = 0;
                            return Common.DatabaseSaveResult.Fail("Не удалось сохранить принтер.");
                        }
                    }
                }


                /*Сохранение товаров*/
                for (var i = 0; i < mShild.productions.Count; i++) {
                    // Products follow the same scheme as printers: new entries are matched to
                    // baseline entries by Name, saved ones are compared with Compare.
                    mShild.productions[i].isUpdate = false;
                    if (mShild.productions[i].ID == 0) { /* Новый экземиляр этикетки*/
                        foreach (var shPrt in mShildRestored.productions)
                            if (mShild.productions[i].Name == shPrt.Name) {
                                mShild.productions[i].ID = shPrt.ID;
                                mShild.productions[i].isUpdate = true;
                            }
                    }
                    else {
                        foreach (var shPrt in mShildRestored.productions)
                            if (mShild.productions[i].ID == shPrt.ID)
                                mShild.productions[i].isUpdate = !mShild.productions[i].Compare(shPrt);
                    }

                    if (mShild.productions[i].isDeleted)
                        ProductionDelete(mParent, mShild.productions[i].ID, sqConnection);
                }

                // Here only absence from the edited list triggers a deletion; products flagged
                // deleted were already removed in the loop above.
                foreach (var shPrt in mShildRestored.productions)
                    if (shPrt.GetIdIndex(mShild.productions) < 0)
                        ProductionDelete(mParent, shPrt.ID, sqConnection);

                for (var i = 0; i < mShild.productions.Count; i++) {
                    if (mShild.productions[i].ID > 0) { /* так как уже сохранена*/
                        if (mShild.productions[i].isUpdate)
                            ProductionUpdate(mParent, mShild.productions[i], sqConnection);
                    }
                    else if (!mShild.productions[i].isDeleted) {
                        mShild.productions[i].ID = ProductionInsert(mParent, mShild.productions[i], sqConnection);
                        if (mShild.productions[i].ID < 0) {
                            mShild.productions[i].ID = 0;
                            return Common.DatabaseSaveResult.Fail("Не удалось сохранить продукцию.");
                        }
                    }
                }

                /*Сохранение этикетки*/
                for (var i = 0; i < mShild.shild.Count; i++) {
                    // Labels match new entries to baseline entries by shildName.
                    mShild.shild[i].isUpdate = false;
                    if (mShild.shild[i].id == 0) { /* Новый экземиляр этикетки*/
                        foreach (var shPrt in mShildRestored.shild)
                            if (mShild.shild[i].shildName == shPrt.shildName) {
                                mShild.shild[i].id = shPrt.id;
                                mShild.shild[i].isUpdate = true;
                            }
                    }
                    else {
                        foreach (var shPrt in mShildRestored.shild)
                            if (mShild.shild[i].id == shPrt.id)
                                mShild.shild[i].isUpdate = !mShild.shild[i].Compare(shPrt);
                    }

                    if (mShild.shild[i].isDeleted)
                        ShildDelete(mParent, mShild.shild[i].id, sqConnection);
                }

                foreach (var shPrt in mShildRestored.shild)
                    if (shPrt.GetIdIndex(mShild.shild) < 0)
                        ShildDelete(mParent, shPrt.id, sqConnection);

                // The condition carries !isDeleted, so a flagged label with an id is neither
                // updated nor inserted again.
                for (var i = 0; i < mShild.shild.Count; i++)
                    if (mShild.shild[i].id > 0 && !mShild.shild[i].isDeleted) {
                        /* так как уже сохранена*/
                        if (mShild.shild[i].isUpdate)
                            ShildUpdate(mParent, mShild.shild[i], sqConnection);
                    }
                    else if (!mShild.shild[i].isDeleted) {
                        // ShildInsert writes the remaining label columns through ShildUpdate once
                        // the row exists.
                        mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection);

                        if (mShild.shild[i].id < 0) {
                            mShild.shild[i].id = 0;
                            return Common.DatabaseSaveResult.Fail("Не удалось сохранить этикетку.");
                        }

                        // A newly inserted label hands its own new fields, those with id 0 and
                        // ShildID 0, to mShild.fields with the label's new id, so the field pass
                        // below inserts them under that label.
                        if (mShild.shild[i].Fields.Count > 0)
                            foreach (var fld in mShild.shild[i].Fields)
                                if (fld.id == 0 && fld.ShildID == 0) {
                                    fld.ShildID = mShild.shild[i].id;
                                    mShild.fields.Add(fld);
                                }
                    }

                /*Сохранение полей*/
                for (var i = 0; i < mShild.fields.Count; i++) {
                    // isUpdate starts false for every field; both flags are then set from the
                    // baseline entry with the same id, so a field absent from the baseline is not
                    // rewritten.
                    mShild.fields[i].isUpdate = false;

                    if (mShild.fields[i].id != 0) {
                        foreach (var field in mShildRestored.fields)
                            if (mShild.fields[i].id == field.id) {
                                mShild.fields[i].isUpdate = !mShild.fields[i].Compare(field);
                                mShild.fields[i].isImageUpdate = !mShild.fields[i].CompareImage(field);
                            }
                    }

                    // A deleted image field removes its sImage row first when it has one (Addin
                    // above 0), then its own row.
                    if (mShild.fields[i].isDeleted) {
                        if (mShild.fields[i].fType == lable_redo_v4.FieldTypes.Image && mShild.fields[i].Addin > 0)
                            ImageDelete(mShild.fields[i].Addin, sqConnection);
                        FieldDelete(mParent, mShild.fields[i].id, sqConnection);
                    }
                }

                // Baseline fields missing from the edited list are deleted the same way, picture
                // row first.
                foreach (var field in mShildRestored.fields)
                    if (field.GetIdIndex(mShild.fields) < 0) {
                        if (field.fType == lable_redo_v4.FieldTypes.Image && field.Addin > 0)
                            ImageDelete(field.Addin, sqConnection);
                        FieldDelete(mParent, field.id, sqConnection);
                    }

                // Saved fields that are kept are rewritten only when changed; any other field not
                // flagged deleted, which here means an id of 0 or below, is inserted.
                for (var i = 0; i < mShild.fields.Count; i++)
                    if (mShild.fields[i].id > 0 && !mShild.fields[i].isDeleted) {
                        /* так как уже сохранена*/
                        if (mShild.fields[i].isUpdate) {
                            if (mShild.fields[i].fType == lable_redo_v4.FieldTypes.Image) {
                                // A changed picture with an existing image row is rewritten in
                                // place. Without an image row, when a name and data are present, a
                                // new one is inserted and Addin takes its id before FieldUpdate
                                // writes it.
                                if (mShild.fields[i].Addin > 0 && mShild.fields[i].isImageUpdate)
                                    ImageUpdate(mParent, sqConnection, mShild.fields[i].imageName,
                                        mShild.fields[i].image, mShild.fields[i].Addin);
                                else if (mShild.fields[i].Addin <= 0 && mShild.fields[i].imageName != "" && mShild.fields[i].image != null)
                                    mShild.fields[i].Addin = ImageInsert(mParent, sqConnection,
                                        mShild.fields[i].imageName, mShild.fields[i].image);
                            }

                            FieldUpdate(mParent, mShild.fields[i], sqConnection);
                        }
                    } else if (!mShild.fields[i].isDeleted) {
                        // A new image field gets its sImage row first so that FieldInsert writes
                        // the new image id into Addin; an image field without a name or data is
                        // inserted with the Addin it already holds.
                        if (mShild.fields[i].fType == lable_redo_v4.FieldTypes.Image && mShild.fields[i].imageName != "" &&
                            mShild.fields[i].image != null)
                            mShild.fields[i].Addin = ImageInsert(mParent, sqConnection,
                                mShild.fields[i].imageName, mShild.fields[i].image);
                        mShild.fields[i].id = FieldInsert(mParent, mShild.fields[i], sqConnection);
                        if (mShild.fields[i].id < 0) {
                            mShild.fields[i].id = 0;
                            return Common.DatabaseSaveResult.Fail("Не удалось создать поле этикетки.");
                        }
                    }
            }
        }
        /* END OF Открытия канала*/
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "StoreData");
            return Common.DatabaseSaveResult.Fail(e.Message);
        }

        // Reached only when every step completed: the saved model, with the ids just assigned,
        // becomes the baseline for the next comparison.
        mShildRestored = lable_redo_v4.DataBaseClass.Copy(mShild);
        saveResult.Success = true;
        return saveResult;
    }

    /// <summary>
    /// Проверка перед сохранением: запись, изменённая здесь (по отношению к базовой копии), сверяется с
    /// её текущим состоянием в файле. Если другой пользователь изменил те же поля или удалил запись,
    /// добавляется конфликт; изменения других полей переносятся в mShild, чтобы не затереть их.
    /// С overwriteConflicts конфликты не фиксируются, совпадающие поля остаются нашими, а удалённая
    /// запись сохраняется снова.
    /// Возвращает false, если есть конфликты.
    /// </summary>
    private bool CheckStoreConflicts(Microsoft.Data.Sqlite.SqliteConnection sqConnection, lable_redo_v4.DataBaseClass mShild,
        bool overwriteConflicts, Common.DatabaseSaveResult saveResult) {
        // The fields read from the file pass through Common.GFonts.FillGogexIndex with the
        // baseline fonts, as RestoreData does for loaded fields, so both sides of the comparison
        // are prepared the same way. An unreadable field or label table counts as empty, which
        // makes every changed field or label look deleted in the file.
        var dbFields = ReadFields(sqConnection) ?? [];
        Common.GFonts.FillGogexIndex(ref dbFields, mShildRestored.gfonts ?? []);

        // The delegate is how SQLite brings a row back: RowRestore inserts the bare id, and for a
        // label ShildUpdate then fills its columns from the edited model.
        return CheckRecordConflicts(mShild, mShildRestored, ReadPrinters(sqConnection), ReadProduction(sqConnection), ReadShilds(sqConnection) ?? [],
            dbFields, overwriteConflicts, saveResult, (table, id, _) => {
                RowRestore(sqConnection, table, id);
                // A label brought back by its field alone is unchanged here, so the update pass
                // would leave its row empty.
                if (table == "sShilds")
                    ShildUpdate(mParent, mShild.shild.First(p => p.id == id), sqConnection);
            });
    }

    /// <summary>
    /// The conflict check of every record changed here (CheckStoreConflict), against the rows read
    /// from the database, for the back ends that check conflicts. rowRestore(table, id, UUID) puts
    /// back the row of a record stored again, and writes a label whole; a field stored again, or one
    /// of a label stored again whose row is gone too, is inserted anew. Returns false when there are
    /// conflicts.
    /// </summary>
    internal static bool CheckRecordConflicts(lable_redo_v4.DataBaseClass mShild, lable_redo_v4.DataBaseClass restored,
        List<lable_redo_v4.PrinterClass> dbPrinters, List<lable_redo_v4.ProductionClass> dbProductions, List<lable_redo_v4.ShildClass> dbShilds,
        List<lable_redo_v4.FieldClass> dbFields, bool overwriteConflicts, Common.DatabaseSaveResult saveResult, Action<string, long, Guid> rowRestore) {
        // Only saved, kept records are checked, id above 0 and not flagged deleted: new records
        // have no row to conflict with and deleted ones are removed anyway.
        foreach (var item in mShild.printer.Where(p => p.id > 0 && !p.isDeleted))
            if (CheckStoreConflict(item, restored.printer.FirstOrDefault(p => p.id == item.id), dbPrinters.FirstOrDefault(p => p.id == item.id),
                (a, b) => a.Compare(b), overwriteConflicts, saveResult, "Принтер", item.Name, item.id, Guid.Empty))
                rowRestore("sPrinter", item.id, Guid.Empty);
        // Products, labels and fields pass their UniqueId on to the conflict entry and to
        // rowRestore; printers pass Guid.Empty.
        foreach (var item in (mShild.productions ?? []).Where(p => p.ID > 0 && !p.isDeleted))
            if (CheckStoreConflict(item, restored.productions?.FirstOrDefault(p => p.ID == item.ID), dbProductions.FirstOrDefault(p => p.ID == item.ID),
                (a, b) => a.Compare(b), overwriteConflicts, saveResult, "Продукт", item.Name, item.ID, item.UniqueId))
                rowRestore("sProduction", item.ID, item.UniqueId);
        // Labels to bring back are only collected here and restored after the field check, because
        // a label may also have to return for one of its fields.
        var restoredShilds = new HashSet<long>();
        foreach (var item in (mShild.shild ?? []).Where(p => p.id > 0 && !p.isDeleted))
            if (CheckStoreConflict(item, restored.shild?.FirstOrDefault(p => p.id == item.id), dbShilds.FirstOrDefault(p => p.id == item.id),
                (a, b) => a.Compare(b), overwriteConflicts, saveResult, "Этикетка", item.shildName, item.id, item.UniqueId))
                restoredShilds.Add(item.id);
        // A field counts as changed when Compare or CompareImage differs, so a new picture alone
        // is enough. ToList runs the check once per field, recording conflicts and merging values
        // as it goes, and keeps the fields to be stored again.
        var fieldsStoredAgain = (mShild.fields ?? []).Where(p => p.id > 0 && !p.isDeleted).Where(item =>
            CheckStoreConflict(item, restored.fields?.FirstOrDefault(p => p.id == item.id), dbFields.FirstOrDefault(p => p.id == item.id),
                (a, b) => a.Compare(b) && a.CompareImage(b), overwriteConflicts, saveResult, "Поле", item.Name, item.id, item.UniqueId)).ToList();
        // A field stored again whose label row is gone too brings that label back.
        foreach (var item in (mShild.shild ?? []).Where(p => p.id > 0 && !p.isDeleted))
            if (restoredShilds.Contains(item.id) || fieldsStoredAgain.Any(p => p.ShildID == item.id) && dbShilds.All(p => p.id != item.id)) {
                // Reached when the label itself is stored again, or when one of its fields is
                // stored again and no label row with its id is in the file; && binds tighter than
                // ||, so the row test applies only to the second case.
                rowRestore("sShilds", item.id, item.UniqueId);
                restoredShilds.Add(item.id);
            }
        // Fields stored again, and fields of a restored label whose own row is gone, get id 0, so
        // StoreData's field pass inserts them as new rows under the restored label.
        foreach (var item in (mShild.fields ?? []).Where(p => p.id > 0 && !p.isDeleted).ToList())
            if (fieldsStoredAgain.Contains(item) || restoredShilds.Contains(item.ShildID) && dbFields.All(p => p.id != item.id))
                item.id = 0;

        // Conflicts of all record types are gathered before the answer, so the caller gets the
        // full list at once; with overwriteConflicts none are added and the result is true.
        return saveResult.Conflicts.Count == 0;
    }

    /// <summary>
    /// Returns true when the record's row was deleted and overwriteConflicts is set: the record is
    /// then stored again, and the caller puts its row back.
    /// </summary>
    internal static bool CheckStoreConflict<T>(T current, T? original, T? stored, Func<T, T, bool> isEqual, bool overwriteConflicts,
        Common.DatabaseSaveResult saveResult, string recordType, string recordName, long recordDbId, Guid recordId) where T : class {
        // Без базовой копии или без собственных изменений сверять нечего.
        if (original == null || isEqual(current, original))
            return false;

        // A record changed here whose row has gone from the file: without overwriteConflicts it
        // becomes a conflict marked IsDeleted; with it, true tells the caller to put the row back.
        if (stored == null) {
            if (!overwriteConflicts) {
                var conflict = new Common.DatabaseSaveConflict { RecordType = recordType, RecordName = recordName, RecordDbId = recordDbId, RecordId = recordId, IsDeleted = true };
                saveResult.Conflicts.Add(conflict);
            }
            return overwriteConflicts;
        }

        // The merge walks the public instance fields of T that IsStoredMember accepts; properties
        // are not read, so a value kept in a property takes no part in it.
        var members = typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(f => IsStoredMember(f)).ToList();
        var overlap = new List<string>();
        foreach (var member in members) {
            // Three-way merge per member. Unchanged in the file: skip. Changed only in the file:
            // take the file's value. Changed on both sides to different values: record an overlap.
            // Example with Speed: original 4, file 6, ours 4 gives 6; original 4, file 6, ours 5
            // lists Speed; original 4, file 6, ours 6 needs nothing.
            var originalValue = member.GetValue(original);
            var storedValue = member.GetValue(stored);
            if (SameValue(storedValue, originalValue))
                continue;
            var currentValue = member.GetValue(current);
            if (SameValue(currentValue, originalValue))
                member.SetValue(current, storedValue);
            else if (!SameValue(currentValue, storedValue))
                overlap.Add(member.Name);
        }

        // Values merged above stay in current even when a conflict is recorded; with
        // overwriteConflicts the overlapping members keep our value and no conflict is added.
        if (overlap.Count > 0 && !overwriteConflicts) {
            var conflict = new Common.DatabaseSaveConflict { RecordType = recordType, RecordName = recordName, RecordDbId = recordDbId, RecordId = recordId };
            conflict.Fields.AddRange(overlap);
            saveResult.Conflicts.Add(conflict);
        }
        return false;
    }

    /// <summary>
    /// Puts a deleted row back under its own id, so that links to it stay valid; the update pass of
    /// StoreData then writes the record into it.
    /// </summary>
    private static void RowRestore(Microsoft.Data.Sqlite.SqliteConnection sqConnection, string table, long id) {
        using var command = new Microsoft.Data.Sqlite.SqliteCommand($"insert into {table} (id) values (@id)", sqConnection);
        // The id is bound as a parameter; the table name is one of the fixed names
        // CheckRecordConflicts passes.
        command.Parameters.AddWithValue("@id", id);
        command.ExecuteNonQuery();
    }

    // Служебные признаки окна в БД не хранятся и не сравниваются.
    private static bool IsStoredMember(System.Reflection.FieldInfo member) {
        if (member.Name is "isUpdate" or "isImageUpdate" or "isDeleted" or "isSelected" or "InnerIndex" or "GlobalIndex")
            return false;
        // Only scalar member types are compared: primitives, enums, string, Guid, DateTime and
        // byte arrays. Lists and other object-valued members are skipped, so child collections
        // never take part in a conflict.
        var type = member.FieldType;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(byte[]);
    }

    /// <summary>
    /// Byte arrays compare by content, since two arrays read separately are never the same
    /// reference; everything else goes through object.Equals, which compares boxed values by value,
    /// so two boxed ints of 5 are equal.
    /// </summary>
    private static bool SameValue(object? a, object? b) {
        if (a is byte[] x && b is byte[] y)
            return x.SequenceEqual(y);
        return Equals(a, b);
    }

    /// <summary>
    /// Loads the whole model from the file and keeps a copy as the baseline, refreshing Version and
    /// SqlVersion on the way. An exception from any reader returns null with the message in outLog
    /// and leaves the previous baseline in place.
    /// </summary>
    public lable_redo_v4.DataBaseClass? RestoreData(out string outLog) {
        outLog = "";
        try {
            var dBase = new lable_redo_v4.DataBaseClass();
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State == System.Data.ConnectionState.Open) {
                    var r = 0;
                    var v = 0;
                    // The result is not checked: a file without sVer reports "V0.0" and loading
                    // goes on.
                    GetVersion(sqConnection, out v, out r);
                    Version = $"V{v}.{r}";
                    SqlVersion = GetServerVersion(sqConnection);
                    /*Заполнение списка станций */
                    dBase.printer = ReadPrinters(sqConnection);
                    dBase.productions = ReadProduction(sqConnection);
                    dBase.shild = ReadShilds(sqConnection);
                    dBase.fields = ReadFields(sqConnection);
                    dBase.gfonts = ReadGFonts(sqConnection);
                    // ReadGFonts gives null when sGFonts can't be read; the model then takes its
                    // fonts from Common.GFonts.LoadFonts instead.
                    if (dBase.gfonts == null) {
                        dBase.gfonts = [];
                        Common.GFonts.LoadFonts(ref dBase.gfonts);
                    }
                    // Fonts are complete at this point, so FillGogexIndex sees the final font list
                    // when it works through the fields.
                    Common.GFonts.FillGogexIndex(ref dBase.fields, dBase.gfonts);

                }
                else {
                    // With the connection not open the lists become null, and that empty model
                    // still becomes the baseline below.
                    dBase.printer = null;
                    dBase.productions = null;
                    dBase.shild = null;
                    dBase.fields = null;
                }
            }

            // The baseline is a copy, so edits to the returned model show up as differences in
            // StoreData.
            mShildRestored = lable_redo_v4.DataBaseClass.Copy(dBase);

            return dBase;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "RestoreData");
            outLog = "Sqlite: " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads a whole blob column in 2048-byte pieces into a memory stream until the reader reports
    /// no more bytes. A 5000-byte blob takes reads of 2048, 2048 and 904, then 0 ends the loop; an
    /// empty blob gives an empty array.
    /// </summary>
    public static byte[] GetBytes(Microsoft.Data.Sqlite.SqliteDataReader reader, [NotNull] int index) {
        const int chunkSize = 2048;
        var buffer = new byte[chunkSize];
        using (var stream = new System.IO.MemoryStream()) {
            long bytesRead;
            long fieldOffset = 0;
            // fieldOffset advances by the bytes actually read, so the last short piece is written
            // with its true length.
            while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0) {
                stream.Write(buffer, 0, (int)bytesRead);
                fieldOffset += bytesRead;
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Maps every row of sPrinter, in id order, onto a PrinterClass by upper-cased column name, so
    /// column order and case in the file don't matter and unknown columns are ignored. A value that
    /// fails to convert is logged and leaves that member at its default while the rest of the row
    /// is still read. A failing query is not caught here and reaches the caller.
    /// </summary>
    private static List<lable_redo_v4.PrinterClass> ReadPrinters(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT * FROM sPrinter  order by id"
            , sqConnection);

        List<lable_redo_v4.PrinterClass> sprlist = [];

        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;
            while (rdr.Read()) {
                lable_redo_v4.PrinterClass ShildRecord = new();

                for (var i = 0; i < n; i++) {
                    /* Отделил для удобства, чтобы не запутаться. */
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            ShildRecord.id = int.Parse($"{val}");
                            break;
                        case "ISUSE":
                            ShildRecord.isUse = Convert.ToInt32(val);
                            break;
                        case "PRINTERNAME":
                            ShildRecord.Name = (string)val;
                            break;
                        case "PRINTERMODEL":
                            ShildRecord.Model = (string)val;
                            break;
                        case "PRINTERIP":
                            ShildRecord.IP = (string)val;
                            break;
                        case "RESOLUTION":
                            ShildRecord.PPM = Convert.ToInt32(val);
                            break;
                        case "SPEED":
                            ShildRecord.Speed = Convert.ToInt32(val);
                            break;
                        case "DENSITY":
                            ShildRecord.Density = Convert.ToInt32(val);
                            break;
                        case "DIRECTION":
                            ShildRecord.Direction = Convert.ToInt32(val);
                            break;
                        case "LINEID":
                            ShildRecord.LineID = Convert.ToInt32(val);
                            break;
                        case "ACTION":
                            ShildRecord.PrintMode = Convert.ToInt32(val);
                            // Print modes above 2 are read as 0.
                            if (ShildRecord.PrintMode > 2)
                                ShildRecord.PrintMode = 0;
                            break;
                        }
                    }
                    catch (Exception e) {
                        // Only the timestamped message is logged, and the row is still added with
                        // the member left unset.
                        Common.Logging.LogSqlCatch(
                            $"{GetTimeNow()}:{e.Message}  ; \r\n"
                            , nameof(ReadPrinters));
                    }
                }

                sprlist.Add(ShildRecord);
            }
        }

        return sprlist;
    }

    /// <summary>
    /// Deletes one sPrinter row by id and returns the number of rows removed, 0 when none matched,
    /// or -1 after logging and showing the error.
    /// </summary>
    private static int PrinterDelete(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sPrinter where id = {Index}";
            return sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(PrinterDelete));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Writes every printer column in one statement by id; text values go through SqlStr and
    /// numbers are written as they format. Returns the affected row count or -1 on error.
    /// </summary>
    private static int PrinterUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.PrinterClass sprinter
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"update sPrinter set printerName='{SqlStr(sprinter.Name)}',LineID = {sprinter.LineID}" +
                                    $", printerModel='{SqlStr(sprinter.Model)}' , PrinterIP = '{SqlStr(sprinter.IP)}'" +
                                    $",resolution={sprinter.PPM} , Speed={sprinter.Speed} , Density={sprinter.Density} , Direction ={sprinter.Direction}" +
                                    $", Action ={sprinter.PrintMode}" +
                                    $", isUse={@sprinter.isUse}" +
                                    $" where id = {sprinter.id} ";
            return sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(PrinterUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Inserts a printer with all its columns and returns the new row id, or -1 on error.
    /// </summary>
    private static int PrinterInsert(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.PrinterClass sprinter
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText =
                $"insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action , isUse) values " +
                $" ('{SqlStr(sprinter.Name)}' ,{sprinter.LineID},'{SqlStr(sprinter.Model)}', '{SqlStr(sprinter.IP)}',{sprinter.PPM}, {sprinter.Speed},{sprinter.Density},{sprinter.Direction},{sprinter.PrintMode}, {sprinter.isUse}) ";
            sqCommand.ExecuteNonQuery();
            // The id must be read on this connection before anything else inserts on it.
            return GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(PrinterInsert));
            // The message box is shown only on the UI thread, so a call from another thread just
            // logs.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) {
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
            }
        }

        return -1;
    }

    private static bool ProductionCorrectTable(lable_redo_v4.Views.MainWindow mParent
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        List<string> name_props = [];
        List<string> type_props = [];
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sProduction)";

            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read()) {
                    name_props.Add((string)rd.GetValue(1)); //Имя поля
                    type_props.Add((string)rd.GetValue(2)); // Тип
                }
            }

            for (var i = 0; i < name_props.Count; i++) {
                var cmd = "";
                // The type test compares the whole declared type in upper case, so only a column
                // declared exactly INT gets the numeric default.
                if (type_props[i].ToUpper() == "INT")
                    cmd = $"alter table sProduction ADD DEFAULT 0 FOR {name_props[i]}";
                else
                    cmd = $"alter table sProduction ADD DEFAULT '' FOR {name_props[i]}";
                Sqlite_Exec(sqCommand, cmd, nameof(ProductionCorrectTable));
            }

            return true;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ProductionCorrectTable));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return false;
    }

    /// <summary>
    /// Same column-name mapping as ReadPrinters, for sProduction in id order. Columns that only
    /// newer schemas have are read only when the file has them, so older files load with defaults
    /// for those members.
    /// </summary>
    private static List<lable_redo_v4.ProductionClass> ReadProduction(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT * FROM sProduction  order by id"
            , sqConnection);

        List<lable_redo_v4.ProductionClass> prdLst = [];
        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;
            while (rdr.Read()) {
                lable_redo_v4.ProductionClass prdRecord = new(0);

                for (var i = 0; i < n; i++) {
                    /* Отделил для удобства, чтобы не запутаться. */
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            prdRecord.ID = int.Parse($"{val}");
                            break;
                        case "SHILDNUM":
                            prdRecord.ShildID = Convert.ToInt32(val);
                            break;
                        case "SHILDRESUMEID":
                            prdRecord.ShildResumeID = Convert.ToInt32(val);
                            break;
                        case "SHILDPALLETID":
                            prdRecord.ShildPalletID = Convert.ToInt32(val);
                            break;
                        case "SHILDBOTTOMID":
                            prdRecord.ShildBottomID = Convert.ToInt32(val);
                            break;
                        case "ISUSE":
                            prdRecord.isUse = Convert.ToInt32(val);
                            break;
                        case "PRODNAME":
                            prdRecord.Name = (string)val;
                            break;
                        case "COMPOUND":
                            prdRecord.Compound = (string)val;
                            break;
                        case "COMMENT":
                            prdRecord.Comment = (string)val;
                            break;
                        case "PRICE":
                            prdRecord.Price = Convert.ToInt32(val);
                            break;
                        case "TARE":
                            prdRecord.Tare = Convert.ToInt32(val);
                            break;
                        case "SHRINK":
                            prdRecord.Shrink = Convert.ToInt32(val);
                            break;
                        case "BOXTARE":
                            prdRecord.BoxTare = Convert.ToInt32(val);
                            break;
                        case "PLU":
                            prdRecord.PLU = Convert.ToInt32(val);
                            break;
                        case "DAYSOFOUT":
                            prdRecord.StorLife = Convert.ToInt32(val);
                            break;
                        case "PREF":
                            prdRecord.Prefix = Convert.ToInt32(val);
                            break;
                        case "GTIN":
                            prdRecord.GTIN = (string)val;
                            break;
                        case "GTIN_2":
                            prdRecord.GTIN_2 = (string)val;
                            break;
                        case "NAMEFORSHILD":
                            prdRecord.NameForShild = (string)val;
                            break;
                        case "SERTDATE":
                            prdRecord.SertDate = (string)val;
                            break;
                        case "SERTNAME":
                            prdRecord.SerName = (string)val;
                            break;
                        case "SERTNUM":
                            prdRecord.SertNum = (string)val;
                            break;
                        case "TNVD":
                            prdRecord.Tnvd = (string)val;
                            break;
                        case "VSD":
                            prdRecord.VSD = (string)val;
                            break;
                        case "CODE1C":
                            prdRecord.Code1C = (string)val;
                            break;
                        case "ISUSEQS":
                            prdRecord.isUseQS = Convert.ToInt32(val);
                            break;
                        case "ISUSEUUID":
                            prdRecord.isUseUuid = Convert.ToInt32(val);
                            break;
                        case "WINMAX":
                            prdRecord.WinMax = Convert.ToInt32(val);
                            break;
                        case "WINMIN":
                            prdRecord.WinMin = Convert.ToInt32(val);
                            break;
                        case "FIXWEIGHT":
                            prdRecord.FixWeight = Convert.ToInt32(val);
                            break;
                        case "FIXBOXWEIGHT":
                            prdRecord.FixBoxWeight = Convert.ToInt32(val);
                            break;
                        case "FIELD1":
                            prdRecord.Field1 = (string)val;
                            break;
                        case "FIELD2":
                            prdRecord.Field2 = (string)val;
                            break;
                        case "FIELD3":
                            prdRecord.Field3 = (string)val;
                            break;
                        case "FIELD4":
                            prdRecord.Field4 = (string)val;
                            break;
                        case "FIELD5":
                            prdRecord.Field5 = (string)val;
                            break;
                        case "FIELD6":
                            prdRecord.Field6 = (string)val;
                            break;
                        case "FIELD7":
                            prdRecord.Field7 = (string)val;
                            break;
                        case "FIELD8":
                            prdRecord.Field8 = (string)val;
                            break;
                        case "FIELD9":
                            prdRecord.Field9 = (string)val;
                            break;
                        case "FIELD10":
                            prdRecord.Field10 = (string)val;
                            break;
                        case "FIELD11":
                            prdRecord.Field11 = (string)val;
                            break;
                        case "FIELD12":
                            prdRecord.Field12 = (string)val;
                            break;
                        case "FIELD13":
                            prdRecord.Field13 = (string)val;
                            break;
                        case "FIELD14":
                            prdRecord.Field14 = (string)val;
                            break;
                        case "FIELD15":
                            prdRecord.Field15 = (string)val;
                            break;
                        //Добавлены с версии 5.1
                        case "LINEID":
                            prdRecord.LineId = Convert.ToInt32(val);
                            break;
                        case "ISSTATICMEASURE":
                            prdRecord.isStaticWeigth = Convert.ToInt32(val);
                            break;
                        case "INN":
                            prdRecord.INN = (string)val;
                            break;
                        case "GSP":
                            prdRecord.GSP = (string)val;
                            break;
                        case "ISNOTCHECKBARCODE":
                            prdRecord.isNotCheckBarCode = Convert.ToInt32(val);
                            break;
                        case "CAMERAPOSITION":
                            prdRecord.ParametrGroup = Convert.ToInt32(val);
                            break;
                        }
                    }
                    catch (Exception e) {
                        Common.Logging.LogSqlCatch(
                            $"{GetTimeNow()}:{e.Message}  ; \r\n"
                            , nameof(ReadProduction));
                    }
                }

                prdLst.Add(prdRecord);
            }
        }

        return prdLst;
    }

    /// <summary>
    /// Deletes one product row by id; returns the rows removed or -1 after logging and showing the
    /// error.
    /// </summary>
    private static int ProductionDelete(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sProduction where id = {Index}";
            return sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ProductionDelete));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Deletes an order and, with isDeleteResults, everything recorded for it. An OrderId of 0 or
    /// below does nothing and returns false; otherwise true is returned whatever the helpers
    /// reported, since they show their own errors.
    /// </summary>
    public bool DeleteOrder(long OrderId, bool isDeleteResults) {

        try {
            lable_redo_v4.DataBaseClass dBase = new();
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                if (OrderId > 0) {
                    OrderDelete(mParent, OrderId, sqConnection);
                    if (isDeleteResults)
                        OrderDeleteResults(mParent, OrderId, sqConnection);
                    return true;
                }

                return false;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "DeleteOrder");
            return false;
        }
    }

    /// <summary>
    /// True only when a row with that id existed and was deleted.
    /// </summary>
    private static bool OrderDelete(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sOrders where id = {Index}";
            return sqCommand.ExecuteNonQuery() > 0;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(OrderDelete));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return false;
    }

    /// <summary>
    /// Deletes the results kept for an order from sResults, sReject, DMatrix, sBoxCodes, sBoxes,
    /// sPallett and sCripto, then clears the order from any line that still has it as current.
    /// </summary>
    private static bool OrderDeleteResults(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sResults where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();
            sqCommand.CommandText = $"delete from sReject where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();
            sqCommand.CommandText = $"delete from DMatrix where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();
            // sBoxCodes goes before sBoxes because its rows are found through the boxes of the
            // order; once those boxes are deleted the subquery would match nothing.
            sqCommand.CommandText = $"delete from sBoxCodes where BoxId in (select id from sBoxes where OrderId = {Index})";
            sqCommand.ExecuteNonQuery();
            sqCommand.CommandText = $"delete from sBoxes where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();
            sqCommand.CommandText = $"delete from sPallett where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();
            sqCommand.CommandText = $"delete from sCripto where Orderid = {Index}";
            sqCommand.ExecuteNonQuery();

            // Lines pointing at the deleted order get their current order, box, pallet, counts and
            // weight reset to 0 and written back through LineUpdate.
            var linfo = ReadLineData(sqConnection, 0);
            foreach (var linfoClass in linfo) {
                if (linfoClass.CurrentOrderId == Index) {
                    linfoClass.CurrentOrderId = 0;
                    linfoClass.CurrentBoxCnt = 0;
                    linfoClass.CurrentBoxId = 0;
                    linfoClass.CurrentPallettId = 0;
                    linfoClass.CurrentPallettCnt = 0;
                    linfoClass.CurrentWeight = 0;
                    LineUpdate(mParent, linfoClass, sqConnection);
                }
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(OrderDeleteResults));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return false;
    }

    /// <summary>
    /// Inserts an order in two steps: a row holding only ORDERNUM is created to get an id, then
    /// OrderUpdate writes every other column the table has. Returns the new id, 0 when no id was
    /// obtained, or -1 on error.
    /// </summary>
    private static int OrderInsert(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.OrderClass sdata
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var iReturn = 0;

        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"insert into sOrders (ORDERNUM) values ({sdata.OrderNum}) ";
            sqCommand.ExecuteNonQuery();
            iReturn = GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(OrderInsert));

            Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления задания."
                , "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.YesNo
                , lable_redo_v4.Views.K_MessageBox.MessageBoxType.Error);

            return -1;
        }

        try {
            // The id is stored in sdata before OrderUpdate, which addresses the row by it.
            if (iReturn > 0) {
                sdata.ID = iReturn;
                OrderUpdate(mParent, sdata, sqConnection);
            }

            return iReturn;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "OrderInsert: update");
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Inserts a product as a row with ProdName only, then ProductionUpdate fills the rest by the
    /// new id. On an insert error, when running on the UI thread, the user may let
    /// ProductionCorrectTable try to repair the table; the insert is reported as -1 either way, so
    /// the save has to be repeated.
    /// </summary>
    private static int ProductionInsert(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.ProductionClass sdata
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var iReturn = 0;

        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"insert into sProduction (ProdName) values ('{SqlStr(sdata.Name)}') ";
            sqCommand.ExecuteNonQuery();
            iReturn = GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ProductionInsert));
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                if (Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления товара, попробовать исправить ошибку?", "Ошибка БД"
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.YesNo
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxType.Error)
                    == lable_redo_v4.Views.K_MessageBox.MessageBoxResult.Yes)
                    if (ProductionCorrectTable(mParent, sqConnection))
                        Common.Common_Class.MessageBoxShow(mParent
                            , "БД возможно, исправлена. Повторите сохранение."
                            , "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.Ok, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Information);
                    else
                        Common.Common_Class.MessageBoxShow(mParent
                            , "Ошибка восстановления БД.", "Ошибка БД");
            return -1;
        }

        try {
            if (iReturn > 0) {
                sdata.ID = iReturn;
                // The id is stored in sdata before ProductionUpdate, which addresses the row by
                // it.
                ProductionUpdate(mParent, sdata, sqConnection);
            }

            return iReturn;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "ProductionInsert: update");
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    private static int OrderUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.OrderClass pc
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        string cmdText;
        var sqlIndex = pc.ID;

        // Templates shared by all columns: {0} is the column name, {1} the row id and {2} the
        // value; text values sit between quotes after SqlStr.
        string cmdInt = "update sOrders set {0} = {2} where id = {1}";
        string cmdStr = "update sOrders set {0} = '{2}' where id = {1}";
        // Dates go through DATETIME with month and day padded by {3:00} and {4:00}, so month 3 and
        // day 7 become 03 and 07.
        string cmdDate = "update sOrders set {0} = DATETIME('{2}-{3:00}-{4:00}') where id = {1}";
        List<string> fieldsNames = [];

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sOrders)";
            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read())
                    fieldsNames.Add((string)rd.GetValue(1)); //Имя поля
            }

            foreach (var fName in fieldsNames) {
                cmdText = "";
                switch (fName.ToUpper()) {
                case "ORDERNUM":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.OrderNum);
                    break;
                case "ORDERGTIN":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderGTIN));
                    break;
                case "ISUSE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUse);
                    break;
                case "ORDERNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderName));
                    break;
                case "PRODUCTION":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ProductionId);
                    break;
                case "SHILDID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildId);
                    break;
                case "SHILDRESUMEID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildResumeId);
                    break;
                case "SHILDPALLETTID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildPallettId);
                    break;
                case "WEIGTHTOTAL":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.WeightTotal);
                    break;
                case "WEIGTHBOX":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.WeightBox);
                    break;
                case "WEIGHTBOXMAX":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.WeightBoxMax);
                    break;
                case "ISPRINT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isPrint);
                    break;
                case "ISCLOSED":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isClosed);
                    break;
                case "ISUSESCALE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUseScale);
                    break;
                case "ISUSEPRINTERLOCAL":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUsePrinterLocal);
                    break;
                case "ISUSECAMERA":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUseCamera);
                    break;
                case "ITEMSINBOX":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ItemsInBox);
                    break;
                case "BOXTOTAL":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.BoxTotal);
                    break;
                case "BOXINPALLETT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.BoxInPalett);
                    break;
                case "LINEID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.LineID);
                    break;
                case "LISTLINES":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.ListLines));
                    break;
                case "ORDERDATE":
                    cmdText = string.Format(cmdDate, fName, sqlIndex, pc.OrderDateDT.Year, pc.OrderDateDT.Month, pc.OrderDateDT.Day);
                    break;
                case "ISUSEORDERDATE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUseOrderDate);
                    break;
                case "CUSTOMER":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Customer));
                    break;
                case "SERIAL":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Serial));
                    break;
                case "FIELD1":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField1));
                    break;
                case "FIELD2":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField2));
                    break;
                case "FIELD3":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField3));
                    break;
                case "FIELD4":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField4));
                    break;
                case "FIELD5":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField5));
                    break;
                case "FIELD6":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField6));
                    break;
                case "FIELD7":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField7));
                    break;
                case "FIELD8":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField8));
                    break;
                case "FIELD9":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField9));
                    break;
                case "FIELD10":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.OrderField10));
                    break;
                case "BATCH":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Batch));
                    break;
                case "CUSTOMEAN13":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.CustomEAN13));
                    break;
                case "CUSTOMEAN128":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.CustomEAN128));
                    break;
                case "CUSTOMITF14":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.CustomITF14));
                    break;
                case "STORLIFE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.StorLife);
                    break;
                }

                // Columns without a case leave cmdText empty and are skipped.
                if (cmdText != "") {
                    sqCommand.CommandText = cmdText;
                    sqCommand.ExecuteNonQuery();
                }
            }

            // CreateDate is refreshed on every update, OrderInsert's included, so it holds the
            // date of the latest write.
            cmdText = $"update sOrders set CreateDate = date('now') where id = {sqlIndex}";
            sqCommand.CommandText = cmdText;
            sqCommand.ExecuteNonQuery();
            return 1;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(OrderUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Same column-by-column scheme as OrderUpdate, for sProduction; the set of columns written
    /// grows with the file, so an older file simply gets fewer statements.
    /// </summary>
    private static int ProductionUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.ProductionClass pc
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        String cmdText;
        var sqlIndex = pc.ID;

        var cmdInt = "update sProduction set {0} = {2} where id = {1}";
        var cmdStr = "update sProduction set {0} = '{2}' where id = {1}";
        var fieldsNames = new List<String>();

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sProduction)";
            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read())
                    fieldsNames.Add((string)rd.GetValue(1)); //Имя поля
            }

            foreach (var fName in fieldsNames) {
                cmdText = "";
                switch (fName.ToUpper()) {
                case "SHILDNUM":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildID);
                    break;
                case "ISUSE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUse);
                    break;
                case "PRODNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Name));
                    break;
                // A CAPTION column, when the file has one, is always set to an empty string.
                case "CAPTION":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, "");
                    break;
                case "COMPOUND":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Compound));
                    break;
                case "COMMENT":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Comment));
                    break;
                case "PRICE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Price);
                    break;
                case "TARE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Tare);
                    break;
                case "SHRINK":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Shrink);
                    break;
                case "BOXTARE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.BoxTare);
                    break;
                case "PLU":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.PLU);
                    break;
                case "DAYSOFOUT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.StorLife);
                    break;
                case "PREF":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Prefix);
                    break;
                case "GTIN":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.GTIN));
                    break;
                case "GTIN_2":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.GTIN_2));
                    break;
                case "NAMEFORSHILD":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.NameForShild));
                    break;
                case "SERTDATE":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.SertDate));
                    break;
                case "SERTNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.SerName));
                    break;
                case "SERTNUM":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.SertNum));
                    break;
                case "TNVD":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Tnvd));
                    break;
                case "VSD":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.VSD));
                    break;
                case "CODE1C":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Code1C));
                    break;
                case "ISUSEQS":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUseQS);
                    break;
                case "ISUSEUUID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUseUuid);
                    break;
                case "SHILDRESUMEID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildResumeID);
                    break;
                case "SHILDPALLETID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildPalletID);
                    break;
                case "WINMAX":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.WinMax);
                    break;
                case "WINMIN":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.WinMin);
                    break;
                case "FIXWEIGHT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.FixWeight);
                    break;
                case "FIXBOXWEIGHT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.FixBoxWeight);
                    break;
                case "FIELD1":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field1));
                    break;
                case "FIELD2":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field2));
                    break;
                case "FIELD3":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field3));
                    break;
                case "FIELD4":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field4));
                    break;
                case "FIELD5":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field5));
                    break;
                case "FIELD6":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field6));
                    break;
                case "FIELD7":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field7));
                    break;
                case "FIELD8":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field8));
                    break;
                case "FIELD9":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field9));
                    break;
                case "FIELD10":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field10));
                    break;
                case "FIELD11":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field11));
                    break;
                case "FIELD12":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field12));
                    break;
                case "FIELD13":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field13));
                    break;
                case "FIELD14":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field14));
                    break;
                case "FIELD15":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Field15));
                    break;
                case "LINEID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.LineId);
                    break;
                case "ISSTATICMEASURE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isStaticWeigth);
                    break;
                case "INN":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.INN));
                    break;
                case "GSP":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.GSP));
                    break;
                case "ISNOTCHECKBARCODE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isNotCheckBarCode);
                    break;
                case "CAMERAPOSITION":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ParametrGroup);
                    break;
                }

                if (cmdText != "") {
                    sqCommand.CommandText = cmdText;
                    sqCommand.ExecuteNonQuery();
                }
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ProductionUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Repair step for sShilds, built like ProductionCorrectTable and offered by ShildInsert after
    /// a failed insert.
    /// </summary>
    private static bool ShildCorrectTable(lable_redo_v4.Views.MainWindow mParent, Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        List<string> name_props = [];
        List<string> type_props = [];
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sShilds)";

            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read()) {
                    name_props.Add((string)rd.GetValue(1)); //Имя поля
                    type_props.Add((string)rd.GetValue(2)); // Тип
                }
            }

            for (var i = 0; i < name_props.Count; i++) {
                var cmd = "";
                if (type_props[i].ToUpper() == "INT")
                    cmd = $"alter table sShilds ADD DEFAULT 0 FOR {name_props[i]}";
                else
                    cmd = $"alter table sShilds ADD DEFAULT '' FOR {name_props[i]}";
                Sqlite_Exec(sqCommand, cmd, nameof(ShildCorrectTable));
            }

            return true;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ShildCorrectTable));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }
        return false;
    }

    /// <summary>
    /// Maps sShilds rows onto ShildClass by column name like ReadPrinters; unlike it, a failing
    /// query is caught here and reported as null, which CheckStoreConflicts treats as an empty
    /// list.
    /// </summary>
    private static List<lable_redo_v4.ShildClass>? ReadShilds(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        try{
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT * FROM sShilds  order by id"
            , sqConnection);

        List<lable_redo_v4.ShildClass> sldLst = [];
        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;
            while (rdr.Read()) {
                lable_redo_v4.ShildClass ShildRecord = new();

                for (var i = 0; i < n; i++) {
                    /* Отделил для удобства, чтобы не запутаться. */
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            ShildRecord.id = int.Parse($"{val}");
                            break;
                        case "ISUSE":
                            ShildRecord.isUse = Convert.ToInt32(val);
                            break;
                        case "SHILDNAME":
                            ShildRecord.shildName = (string)val;
                            break;
                        case "SIZEXMM":
                            ShildRecord.shildWidth = Convert.ToInt32(val);
                            break;
                        case "SIZEYMM":
                            ShildRecord.shildHeight = Convert.ToInt32(val);
                            break;
                        case "GAP":
                            ShildRecord.shildGap = Convert.ToInt32(val);
                            break;
                        case "PRINTERID":
                            ShildRecord.PrinterID = Convert.ToInt32(val);
                            break;
                          
                        }
                    }
                    catch (Exception e) {
                       
                        Common.Logging.LogSqlCatch(
                            $"{GetTimeNow()}:{e.Message}  ; \r\n"
                            , nameof(ReadShilds));
                     } /*Конец catch*/

                } /* Конец цикла по параметрам*/

                sldLst.Add(ShildRecord);
            }
        }

        return sldLst;
    }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ReadShilds));
            return null;
        }
    
    }

    /// <summary>
    /// Reads all fonts from sGFonts ordered by file name, then builds each font's typeface with
    /// Common.GFonts.FillTypeFace; null when the table can't be read.
    /// </summary>
    private static List<Common.GFonts>? ReadGFonts(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        try{
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT * FROM sGFonts order by filename"
            , sqConnection);

        List<Common.GFonts> sldLst = [];
        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;
            while (rdr.Read()) {
                Common.GFonts ShildRecord = new();

                for (var i = 0; i < n; i++) {
                    /* Отделил для удобства, чтобы не запутаться. */
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            ShildRecord.id = int.Parse($"{val}");
                            break;
                        case "FILENAME":
                            ShildRecord.FileName = (string)val;
                            // FontName is derived from the file name, without extension and
                            // upper-cased, so myfont.ttf gives MYFONT.
                            ShildRecord.FontName = System.IO.Path.GetFileNameWithoutExtension(ShildRecord.FileName)
                                .ToUpper();
                            break;
                        case "TSC_NAME":
                            ShildRecord.TscName = (string)val;
                            break;
                        case "GODEX_NAME":
                            ShildRecord.GodexName = (string)val;
                            break;
                        case "ISUSER":
                            ShildRecord.isUser = Convert.ToInt32(val);
                            break;
                        case "FONTDATA":
                            // Font data is read through GetBytes, which handles blobs of any
                            // length.
                            ShildRecord.fontData = (byte[]?)GetBytes(rdr, i);
                            break;
                        }
                    }
                    catch (Exception e) {
                        Common.Logging.LogSqlCatch(
                            e
                            , nameof(ReadGFonts) + ", field = " + fldName);
                    } /*Конец catch*/
                } /* Конец цикла по параметрам*/

                sldLst.Add(ShildRecord);
            }
        } /* конец цикла while (rdr.Read())*/
        
        // Typefaces are built after the reader loop, once every font row and its data are loaded.
        for (int i=0; i<sldLst.Count; i++) {
            sldLst[i].skTypeface = Common.GFonts.FillTypeFace(sldLst[i]);
        }
        return sldLst;
    }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(ReadGFonts));
            return null;
        }
   }

    /// <summary>
    /// Deletes one label row by id; returns the rows removed or -1 after logging and showing the
    /// error.
    /// </summary>
    private static int ShildDelete(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sShilds where id = {Index}";
            return sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ShildDelete));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Inserts a label as a row with ShildName only and lets ShildUpdate write the rest by the new
    /// id; on failure it offers the ShildCorrectTable repair when on the UI thread. Returns the id,
    /// 0 without one, or -1.
    /// </summary>
    private static int ShildInsert(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.ShildClass sdata
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var iReturn = 0;

        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"insert into sShilds (ShildName) values ('{SqlStr(sdata.shildName)}') ";
            sqCommand.ExecuteNonQuery();
            iReturn = GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ShildInsert));
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                if (Common.Common_Class.MessageBoxShow(mParent, "Ошибка добавления этикетки, попробовать исправить ошибку?", "Ошибка БД"
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.YesNo
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxType.Error)
                    == lable_redo_v4.Views.K_MessageBox.MessageBoxResult.Yes)
                    if (ShildCorrectTable(mParent, sqConnection))
                        Common.Common_Class.MessageBoxShow(mParent
                            , "БД возможно, исправлена. Повторите сохранение."
                            , "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.Ok, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Information);
                    else
                        Common.Common_Class.MessageBoxShow(mParent
                            , "Ошибка восстановления БД.", "Ошибка БД");
            return -1;
        }

        try {
            if (iReturn > 0) {
                sdata.id = iReturn;
                ShildUpdate(mParent, sdata, sqConnection);
            }

            return iReturn;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "ShildInsert: update");
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Column-by-column UPDATE of a label by id, limited to use flag, name, width, height, gap and
    /// printer; columns the file lacks are skipped and errors are logged and shown.
    /// </summary>
    private static int ShildUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.ShildClass pc
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        string cmdText;
        var sqlIndex = pc.id;

        string cmdInt = "update sShilds set {0} = {2} where id = {1}";
        string cmdStr = "update sShilds set {0} = '{2}' where id = {1}";
        List<string> fieldsNames = [];

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sShilds)";
            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read())
                    fieldsNames.Add((string)rd.GetValue(1)); //Имя поля
            }

            foreach (var fName in fieldsNames) {
                cmdText = "";
                switch (fName.ToUpper()) {
                case "ISUSE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUse);
                    break;
                case "SHILDNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.shildName));
                    break;
                case "SIZEXMM":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.shildWidth);
                    break;
                case "SIZEYMM":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.shildHeight);
                    break;
                case "GAP":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.shildGap);
                    break;
                case "PRINTERID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.PrinterID);
                    break;
                }

                if (cmdText != "") {
                    sqCommand.CommandText = cmdText;
                    sqCommand.ExecuteNonQuery();
                }
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ShildUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Column-by-column UPDATE of an sLines row by its id, covering the line's current order, box,
    /// pallet, counts, weight, info and connection settings; true when every statement ran.
    /// </summary>
    private static bool LineUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.LineInfoClass pc, Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        string cmdText;
        var sqlIndex = pc.ID;

        string cmdInt = "update sLines set {0} = {2} where id = {1}";
        string cmdStr = "update sLines set {0} = '{2}' where id = {1}";
        List<string> fieldsNames = [];

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sLines)";
            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read())
                    fieldsNames.Add((string)rd.GetValue(1)); //Имя поля
            }

            foreach (var fName in fieldsNames) {
                cmdText = "";
                switch (fName.ToUpper()) {
                case "LINEID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.LineId);
                    break;
                case "CURRENTORDERID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentOrderId);
                    break;
                case "CURRENTBOXID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentBoxId);
                    break;
                case "CURRENTPALLETTID":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentPallettId);
                    break;
                case "CURRENTBOXCNT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentBoxCnt);
                    break;
                case "CURRENTPALLETTCNT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentPallettCnt);
                    break;
                case "CURRENTWEIGHT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentWeight);
                    break;
                case "CURRENTITEMSCNT":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.CurrentItemsCnt);
                    break;
                case "LINEINFO":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.LineInfo));
                    break;
                case "IP_ADDRESS":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.IP_Address));
                    break;
                case "TYPEDB":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.TypeDB));
                    break;
                case "DBASE":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.DBase));
                    break;
                case "LOGIN":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Login));
                    break;
                case "PWD":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Pwd));
                    break;
                }

                if (cmdText != "") {
                    sqCommand.CommandText = cmdText;
                    sqCommand.ExecuteNonQuery();
                }
            }

            return true;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(LineUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return false;
    }

    //-------------------------------------------------------------------------
    // Для полей
    //-----------------------------------------------------------------------
    //
    private static bool FieldCorrectTable(lable_redo_v4.Views.MainWindow mParent, Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        // Repair step for sFields, built like ProductionCorrectTable and offered by FieldInsert
        // after a failed insert.
        List<string> name_props = [];
        List<string> type_props = [];
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sFields)";

            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read()) {
                    name_props.Add((string)rd.GetValue(1)); //Имя поля
                    type_props.Add((string)rd.GetValue(2)); // Тип
                }
            }

            for (var i = 0; i < name_props.Count; i++) {
                var cmd = "";
                if (type_props[i].ToUpper() == "INT")
                    cmd = $"alter table sFields ADD DEFAULT 0 FOR {name_props[i]}";
                else
                    cmd = $"alter table sFields ADD DEFAULT '' FOR {name_props[i]}";
                Sqlite_Exec(sqCommand, cmd, nameof(FieldCorrectTable));
            }

            return true;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(FieldCorrectTable));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return false;
    }

    /// <summary>
    /// Maps sFields rows onto FieldClass by column name in id order, then loads the picture of
    /// every image field whose Addin points at an sImage row; the pictures are read after the field
    /// reader has been closed.
    /// </summary>
    private static List<lable_redo_v4.FieldClass>? ReadFields(Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT * FROM sFields order by id"
            , sqConnection);
        List<lable_redo_v4.FieldClass> fldLst = [];

        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;

            while (rdr.Read()) { // С каждым считыванием исполняем цикл
                lable_redo_v4.FieldClass fldRecord = new(); // Заполняем список данными первой записи. 


                for (var i = 0; i < n; i++) {
                    /* Отделил для удобства, чтобы не запутаться. */
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            fldRecord.id = Convert.ToInt32(val);
                            break;
                        case "SHILDNUM":
                            fldRecord.ShildID = Convert.ToInt32(val);
                            break;
                        case "ISUSE":
                            fldRecord.isUse = Convert.ToInt32(val);
                            break;
                        case "TYPE":
                            // The stored integer is cast straight to FieldTypes, so numbers in the
                            // file must keep matching the enum values written by FieldUpdate.
                            fldRecord.fType = (lable_redo_v4.FieldTypes)Convert.ToInt32(val);
                            break;
                        case "ADDIN":
                            fldRecord.Addin = Convert.ToInt32(val);
                            break;
                        case "FIELDNAME":
                            fldRecord.Name = (string)val;
                            break;
                        case "X":
                            fldRecord.Xmm = Convert.ToInt32(val);
                            break;
                        case "Y":
                            fldRecord.Ymm = Convert.ToInt32(val);
                            break;
                        case "W":
                            fldRecord.Wmm = Convert.ToInt32(val);
                            break;
                        case "H":
                            fldRecord.Hmm = Convert.ToInt32(val);
                            break;
                        case "ANGLE":
                            fldRecord.Angle = Convert.ToInt32(val);
                            break;
                        case "SFORMAT":
                            fldRecord.sFormat = (string)val;
                            break;
                        case "SFONTSIZE":
                            fldRecord.FontSize = Convert.ToInt32(val);
                            break;
                        case "SFONTNAME":
                            fldRecord.FontName = (string)val;
                            break;
                        case "CONTENT":
                            fldRecord.Content = (string)val;
                            break;
                        }
                    }
                    catch (Exception e) {
                        Common.Logging.LogSqlCatch(
                            $"{GetTimeNow()}:{e.Message}  ; \r\n"
                            , nameof(ReadFields));
                    }
                }

                fldLst.Add(fldRecord);
            }
        }

        // Only image fields with Addin above 0 are looked up; other fields keep imageName and
        // image unset.
        for (var i = 0; i < fldLst.Count; i++)
            if (fldLst[i].fType == lable_redo_v4.FieldTypes.Image && fldLst[i].Addin > 0)
                fldLst[i].imageName = ReadImage(sqConnection, fldLst[i].Addin, out fldLst[i].image);
        return fldLst;
    }

    /// <summary>
    /// Deletes one field row by id; returns the rows removed or -1 after logging and showing the
    /// error.
    /// </summary>
    private static int FieldDelete(lable_redo_v4.Views.MainWindow mParent, long Index
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"delete from sFields where id = {Index}";
            return sqCommand.ExecuteNonQuery();
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(FieldDelete));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Inserts a field as a row with FieldName only, then FieldUpdate writes its other columns by
    /// the new id; the repair offer and error handling follow ShildInsert.
    /// </summary>
    private static int FieldInsert(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.FieldClass sdata
        , Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var iReturn = 0;

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();

        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"insert into sFields (FieldName) values ('{SqlStr(sdata.Name)}') ";
            sqCommand.ExecuteNonQuery();
            iReturn = GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(FieldInsert));
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                if (Common.Common_Class.MessageBoxShow(mParent
                        , "Ошибка добавления полей этикетки, попробовать исправить ошибку?", "Ошибка БД"
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.YesNo
                        , lable_redo_v4.Views.K_MessageBox.MessageBoxType.Error)
                    == lable_redo_v4.Views.K_MessageBox.MessageBoxResult.Yes)
                    if (FieldCorrectTable(mParent, sqConnection))
                        Common.Common_Class.MessageBoxShow(mParent
                            , "БД возможно, исправлена. Повторите сохранение."
                            , "Ошибка БД", lable_redo_v4.Views.K_MessageBox.MessageBoxButtons.Ok, lable_redo_v4.Views.K_MessageBox.MessageBoxType.Information);
                    else
                        Common.Common_Class.MessageBoxShow(mParent
                            , "Ошибка восстановления БД.", "Ошибка БД");
            return -1;
        }

        try {
            if (iReturn > 0) {
                sdata.id = iReturn;
                FieldUpdate(mParent, sdata, sqConnection);
            }

            return iReturn;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "FieldInsert: update");
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Column-by-column UPDATE of a field by id, covering label link, use flag, type, image link,
    /// position, size, angle, format, font and content.
    /// </summary>
    private static int FieldUpdate(lable_redo_v4.Views.MainWindow mParent, lable_redo_v4.FieldClass pc, Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        String cmdText;
        var sqlIndex = pc.id;

        var cmdInt = "update sFields set {0} = {2} where id = {1}";
        var cmdStr = "update sFields set {0} = '{2}' where id = {1}";
        var fieldsNames = new List<string>();

        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
        try {
            sqCommand.Connection = sqConnection;
            sqCommand.CommandText = $"PRAGMA table_info(sFields)";
            using (var rd = sqCommand.ExecuteReader()) {
                while (rd.Read())
                    fieldsNames.Add((string)rd.GetValue(1)); //Имя поля
            }

            foreach (var fName in fieldsNames) {
                cmdText = "";
                switch (fName.ToUpper()) {
                case "SHILDNUM":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.ShildID);
                    break;
                case "ISUSE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.isUse);
                    break;
                case "TYPE":
                    // The enum is written as its integer value, the form ReadFields casts back.
                    cmdText = string.Format(cmdInt, fName, sqlIndex, (int)pc.fType);
                    break;
                case "ADDIN":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Addin);
                    break;
                case "FIELDNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Name));
                    break;
                case "X":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Xmm);
                    break;
                case "Y":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Ymm);
                    break;
                case "W":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Wmm);
                    break;
                case "H":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Hmm);
                    break;
                case "ANGLE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.Angle);
                    break;
                case "SFORMAT":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.sFormat));
                    break;
                case "SFONTSIZE":
                    cmdText = string.Format(cmdInt, fName, sqlIndex, pc.FontSize);
                    break;
                case "SFONTNAME":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.FontName));
                    break;
                case "CONTENT":
                    cmdText = string.Format(cmdStr, fName, sqlIndex, SqlStr(pc.Content));
                    break;
                }

                if (cmdText != "") {
                    sqCommand.CommandText = cmdText;
                    sqCommand.ExecuteNonQuery();
                }
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(FieldUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Reads an image's file name and data from sImage in two queries. A missing row returns an
    /// empty name with b_image null; otherwise the name is returned and b_image holds the whole
    /// blob.
    /// </summary>
    private static string ReadImage(Microsoft.Data.Sqlite.SqliteConnection sqConnection, int dbIndex, [NotNull] out byte[]? b_image) {
        var fImageName = "";
        b_image = null;

        using (var rdr = new Microsoft.Data.Sqlite.SqliteCommand(
                $"select fileName from sImage where id = {dbIndex}", sqConnection).ExecuteReader()) {
            if (rdr.Read()) {
                fImageName = rdr.GetString(0);
            }
            else
                return "";
        }

        // The data is fetched in a second query after the first reader is closed, and read through
        // GetBytes in pieces.
        using (var rdr = new Microsoft.Data.Sqlite.SqliteCommand(
                $"select imgData from sImage where id = {dbIndex}", sqConnection).ExecuteReader()) {
            if (rdr.Read()) {
                b_image = GetBytes(rdr, 0);
                return fImageName;
            }
        }

        return "";
    }

    /// <summary>
    /// Stores a picture and returns the new sImage id, or -1 on error.
    /// </summary>
    private static int ImageInsert(lable_redo_v4.Views.MainWindow mParent, Microsoft.Data.Sqlite.SqliteConnection sqConnection
        , string fImageName, byte[] image) {
        try {
            // Only the file-name part of fImageName is kept, so a path ending in pics/logo.png
            // stores logo.png; the data is bound as a blob parameter sized to the array.
            Microsoft.Data.Sqlite.SqliteCommand sqCommand = new($"INSERT INTO sImage (fileName,imgData) VALUES ('{SqlStr(System.IO.Path.GetFileName(fImageName))}',@image)"
                , sqConnection);

            sqCommand.Parameters.Add("@image", Microsoft.Data.Sqlite.SqliteType.Blob, image.Length).Value = image;
            sqCommand.ExecuteNonQuery();
            return GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ImageInsert));
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Rewrites name and data of the sImage row picID in place, so the field's Addin stays valid;
    /// StoreData ignores the returned value.
    /// </summary>
    private static int ImageUpdate(lable_redo_v4.Views.MainWindow mParent, Microsoft.Data.Sqlite.SqliteConnection sqConnection
        , string fImageName, byte[] image, int picID) {
        try {
            Microsoft.Data.Sqlite.SqliteCommand sqCommand = new(
                $"update sImage set fileName = '{SqlStr(System.IO.Path.GetFileName(fImageName))}',imgData =@image where id = {picID}"
                , sqConnection);

            sqCommand.Parameters.Add("@image", Microsoft.Data.Sqlite.SqliteType.Blob, image.Length).Value = image;
            sqCommand.ExecuteNonQuery();
            return GetLastInsertId(sqConnection);
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ImageUpdate));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }

    /// <summary>
    /// Deletes an sImage row and reports whether one existed; errors are not caught here and reach
    /// the caller, which in StoreData is its outer catch.
    /// </summary>
    static bool ImageDelete(int dbIndex, Microsoft.Data.Sqlite.SqliteConnection sqConnection) {
        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(
            $"delete from sImage where id = {dbIndex}", sqConnection);
        return sqCommand.ExecuteNonQuery() > 0;
    }

    //-------------------------------------------------------------------------
    // Для станции
    //-----------------------------------------------------------------------
    public Common.CriptoStatistic? GetCriptoStatistic(string GTIN, long OrderId) {
        // Counts sCripto codes for one GTIN, or for all when GTIN is empty, in five categories
        // returned as labelled rows of one UNION query; only rows with uuid 0 are counted. Null
        // means the file couldn't be opened or the query failed.
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;

                var strOrder = "";
                // With an order id, codes of that order and codes tied to no order (orderId 0) are
                // counted together.
                if (OrderId > 0) {
                    strOrder = $" and (orderId=0 or orderid = {OrderId})";
                }
                // Expiry filter, used for the Free count only: a CodeLife of 0 or NULL never
                // expires, otherwise a code stays free until CodeDate plus CodeLife days, so
                // CodeLife 30 counts a code as free for 30 days after its CodeDate.
                var strLife =
                $" and (ifnull(CodeLife, 0) = 0 or datetime(CodeDate, '+' || CodeLife || ' days') >= CURRENT_TIMESTAMP)";
                var gtin = SqlStr(GTIN);

                // Each SELECT carries its own label, so UNION keeps all five rows even when two
                // counts are equal. The GTIN is matched with LIKE, so % and _ in it act as
                // wildcards.
                Microsoft.Data.Sqlite.SqliteCommand sqCommand = new(GTIN == ""
                    ? $"select count(id), 'All'  from sCripto where uuid=0 {strOrder} " +
                      $"union select count(id), 'Used'  from sCripto where uuid=0  and isUsed = 1 {strOrder} " +
                      $"union select count(id), 'Checked'  from sCripto where uuid=0  and  isCheck = 1  {strOrder} " +
                      $"union select count(id), 'Free'  from sCripto where uuid=0  and  isUsed = 0 and isCheck = 0 and isEnable = 1 {strLife} {strOrder} " +
                      $"union select count(id), 'ToUpload'  from sCripto where uuid=0  and  isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {strOrder}"
                    : $"select count(id), 'All'  from sCripto where uuid=0  and  GTIN like '{gtin}' {strOrder} " +
                      $"union select count(id), 'Used'  from sCripto where uuid=0  and  GTIN like '{gtin}' and isUsed = 1  {strOrder} " +
                      $"union select count(id), 'Checked'  from sCripto where uuid=0  and  GTIN like '{gtin}' and isCheck = 1  {strOrder} " +
                      $"union select count(id), 'Free'  from sCripto where uuid=0  and  GTIN like '{gtin}' and isUsed = 0 and isCheck = 0 and isEnable = 1 {strLife} {strOrder} " +
                      $"union select count(id), 'ToUpload'  from sCripto where uuid=0  and  GTIN like '{gtin}' and isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {strOrder}",
                    sqConnection);

                var cst = new Common.CriptoStatistic();

                using (var rd = sqCommand.ExecuteReader()) {
                    while (rd.Read()) {
                        var val = rd.GetValue(0);
                        var fldName = ((string)rd.GetValue(1)).ToUpper();

                        try {
                            // Labels are matched after upper-casing and trimming spaces and
                            // quotes; a count that fails to parse is logged and leaves that
                            // category at its default.
                            switch (fldName.Trim(' ', '\'')) {
                            case "ALL":
                                cst.All = int.Parse($"{val}");
                                break;
                            case "FREE":
                                cst.Free = int.Parse($"{val}");
                                break;
                            case "CHECKED":
                                cst.Checked = int.Parse($"{val}");
                                break;
                            case "USED":
                                cst.Used = int.Parse($"{val}");
                                break;
                            case "TOUPLOAD":
                                cst.NeedToUpload = int.Parse($"{val}");
                                break;
                            }
                        }
                        catch (Exception e) {
                            Common.Logging.LogSqlCatch(e, nameof(GetCriptoStatistic) + ", field = " + fldName);
                        }
                    }
                }

                return cst;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(GetCriptoStatistic));
            return null;
        }
    }

    /// <summary>
    /// Loads orders, only open ones with isOnlyOpened, and all lines into the given model; true
    /// when the order list was read.
    /// </summary>
    public bool ReadOrders(ref lable_redo_v4.DataBaseClass mDBaseInfo, bool isOnlyOpened) {
        try {
            lable_redo_v4.DataBaseClass dBase = new();
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                mDBaseInfo.orders = ReadOrders(sqConnection, 0, 0, isOnlyOpened);
                mDBaseInfo.lines = ReadLineData(sqConnection, 0);
                return mDBaseInfo.orders != null;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ReadOrders));
            return false;
        }
    }


    /// <summary>
    /// Builds the order query from three switches: LineId above 0 keeps orders of that line plus
    /// those with LineId 0, OrderId above 0 narrows to one order, isOnlyOpened adds isClosed = 0.
    /// LineId 3, OrderId 0 with isOnlyOpened gives "where (LineId=0 or LineId=3) and isClosed = 0
    /// order by id".
    /// </summary>
    private static List<lable_redo_v4.OrderClass>? ReadOrders(Microsoft.Data.Sqlite.SqliteConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened) {
        var strclause = isOnlyOpened ? " and isClosed = 0 " : "";
        string strq;
        if (LineId > 0)

            strq = OrderId <= 0
                ? $"SELECT * FROM sOrders where  (LineId=0 or LineId={LineId}) {strclause} order by id"
                : $"SELECT * FROM sOrders where  ID = {OrderId} and (LineId=0 or LineId={LineId}) {strclause} order by id";
        else
            strq = OrderId <= 0
                ? $"SELECT * FROM sOrders   {(isOnlyOpened ? "where isClosed = 0 " : "")} order by id"
                : $"SELECT * FROM sOrders where  ID = {OrderId}  {strclause} order by id";

        var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand( strq, sqConnection);

        List<lable_redo_v4.OrderClass> ordList = [];
        using (var rdr = sqCommand.ExecuteReader()) {
            var n = rdr.FieldCount;
            while (rdr.Read()) {
                lable_redo_v4.OrderClass ordRecord = new(0);

                for (var i = 0; i < n; i++) {
                    var type = rdr.GetDataTypeName(i).ToUpper();
                    var val = rdr.GetValue(i);
                    var fldName = rdr.GetName(i).ToUpper();
                    try {
                        switch (fldName) {
                        case "ID":
                            ordRecord.ID = int.Parse($"{val}");
                            break;
                        case "ORDERNUM":
                            ordRecord.OrderNum = Convert.ToInt32(val);
                            break;
                        case "ORDERGTIN":
                            // A NULL ORDERGTIN becomes an empty string; the other text columns are
                            // cast directly, so a NULL there is logged and leaves the default.
                            ordRecord.OrderGTIN = val == DBNull.Value ? "" : (string)val;
                            break;
                        case "ISUSE":
                            ordRecord.isUse = Convert.ToInt32(val);
                            break;
                        case "ORDERNAME":
                            ordRecord.OrderName = (string)val;
                            break;
                        case "PRODUCTION":
                            ordRecord.ProductionId = Convert.ToInt32(val);
                            break;
                        case "SHILDID":
                            ordRecord.ShildId = Convert.ToInt32(val);
                            break;
                        case "SHILDRESUMEID":
                            ordRecord.ShildResumeId = Convert.ToInt32(val);
                            break;
                        case "SHILDPALLETTID":
                            ordRecord.ShildPallettId = Convert.ToInt32(val);
                            break;
                        case "WEIGTHTOTAL":
                            ordRecord.WeightTotal = Convert.ToInt32(val);
                            break;
                        case "WEIGTHCURRENT":
                            ordRecord.WeightCurrent = Convert.ToInt32(val);
                            break;
                        case "WEIGTHBOX":
                            ordRecord.WeightBox = Convert.ToInt32(val);
                            break;
                        case "WEIGHTBOXMAX":
                            ordRecord.WeightBoxMax = Convert.ToInt32(val);
                            break;
                        case "INWORK":
                            ordRecord.inWork = Convert.ToInt32(val);
                            break;
                        case "ISPRINT":
                            ordRecord.isPrint = Convert.ToInt32(val);
                            break;
                        case "ISCLOSED":
                            ordRecord.isClosed = Convert.ToInt32(val);
                            break;
                        case "ISUSESCALE":
                            ordRecord.isUseScale = Convert.ToInt32(val);
                            break;
                        case "ISUSEPRINTERLOCAL":
                            ordRecord.isUsePrinterLocal = Convert.ToInt32(val);
                            break;
                        case "ISUSECAMERA":
                            ordRecord.isUseCamera = Convert.ToInt32(val);
                            break;
                        case "ITEMSINBOX":
                            ordRecord.ItemsInBox = Convert.ToInt32(val);
                            break;
                        case "ITEMSCOUNT":
                            ordRecord.ItemsCount = Convert.ToInt32(val);
                            break;
                        case "BOXCOUNT":
                            ordRecord.BoxCount = Convert.ToInt32(val);
                            break;
                        case "BOXTOTAL":
                            ordRecord.BoxTotal = Convert.ToInt32(val);
                            break;
                        case "BOXINPALLETT":
                            ordRecord.BoxInPalett = Convert.ToInt32(val);
                            break;
                        case "LINEID":
                            ordRecord.LineID = Convert.ToInt32(val);
                            break;
                        case "LISTLINES":
                            ordRecord.ListLines = (string)val;
                            break;
                        case "ORDERDATE":
                            ordRecord.OrderDate = (string)val;
                            // OrderDate is normalised: parsed with Common_Class.GetDateTime and
                            // written back in short date form, or replaced by today when it can't
                            // be parsed.
                            var dd = Common.Common_Class.GetDateTime(ordRecord.OrderDate);
                            if (dd != null) {
                                ordRecord.OrderDateDT = dd.Value;
                                ordRecord.OrderDate = ordRecord.OrderDateDT.ToShortDateString();
                            }
                            else {
                                ordRecord.OrderDateDT = DateTime.Now;
                                ordRecord.OrderDate = ordRecord.OrderDateDT.ToShortDateString();
                            }

                            break;
                        case "ISUSEORDERDATE":
                            ordRecord.isUseOrderDate = Convert.ToInt32(val);
                            break;
                        case "CUSTOMER":
                            ordRecord.Customer = (string)val;
                            break;
                        case "SERIAL":
                            ordRecord.Serial = (string)val;
                            break;
                        case "FIELD1":
                            ordRecord.OrderField1 = (string)val;
                            break;
                        case "FIELD2":
                            ordRecord.OrderField2 = (string)val;
                            break;
                        case "FIELD3":
                            ordRecord.OrderField3 = (string)val;
                            break;
                        case "FIELD4":
                            ordRecord.OrderField4 = (string)val;
                            break;
                        case "FIELD5":
                            ordRecord.OrderField5 = (string)val;
                            break;
                        case "FIELD6":
                            ordRecord.OrderField6 = (string)val;
                            break;
                        case "FIELD7":
                            ordRecord.OrderField7 = (string)val;
                            break;
                        case "FIELD8":
                            ordRecord.OrderField8 = (string)val;
                            break;
                        case "FIELD9":
                            ordRecord.OrderField9 = (string)val;
                            break;
                        case "FIELD10":
                            ordRecord.OrderField10 = (string)val;
                            break;
                        case "BATCH":
                            ordRecord.Batch = (string)val;
                            break;
                        case "CUSTOMEAN13":
                            ordRecord.CustomEAN13 = (string)val;
                            break;
                        case "CUSTOMEAN128":
                            ordRecord.CustomEAN128 = (string)val;
                            break;
                        case "CUSTOMITF14":
                            ordRecord.CustomITF14 = (string)val;
                            break;
                        case "WEIGHTPALLETT":
                            ordRecord.WeightPallett = Convert.ToInt32(val);
                            break;
                        case "ITEMSPALLETTCOUNT":
                            ordRecord.ItemsPalettCount = Convert.ToInt32(val);
                            break;
                        case "PALLETTCOUNT":
                            ordRecord.PalettCount = Convert.ToInt32(val);
                            break;
                        case "BOXPALLETTCOUNT":
                            ordRecord.BoxPallettCount = Convert.ToInt32(val);
                            break;
                        case "STORLIFE":
                            ordRecord.StorLife = Convert.ToInt32(val);
                            break;
                        }
                    }
                    catch (Exception e) {
                        Common.Logging.LogSqlCatch(e.Message, nameof(ReadOrders));
                    }
                }

                ordList.Add(ordRecord);
            }
        } //end Using

        return ordList;
    }

    /// <summary>
    /// Reads the fonts of the file on a connection of its own; null on failure.
    /// </summary>
    public List<Common.GFonts>? ReadFontsFromDb() {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;
                return ReadGFonts(sqConnection);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(ReadFontsFromDb));
            return null;
        }
    }

    /// <summary>
    /// Brings sGFonts in line with listFonts and returns the table as read afterwards, or null on
    /// error. Fonts flagged deleted are removed by id, fonts in the file whose id appears in no
    /// listFonts entry are removed too, then new fonts are inserted and fonts flagged isUpdate
    /// rewritten; isNewDBase inserts every font whatever its id.
    /// </summary>
    public List<Common.GFonts>? StoreFonts(List<Common.GFonts>? listFonts, bool isNewDBase) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;
                /* 1.1 Чтение данных с БД. */
                var lFontsInBase = ReadGFonts(sqConnection);

                Microsoft.Data.Sqlite.SqliteCommand sqCommand = new();
                sqCommand.Connection = sqConnection;

                /* 1.2 Удаление помеченных элементов*/
                if (listFonts != null)
                    for (var i = 0; i < listFonts.Count; i++)
                        if (listFonts[i].isDeleted && listFonts[i].id > 0) {
                            // The flags are cleared after the delete, so the entry counts as an
                            // ordinary font in the save loop below.
                            Sqlite_Exec(sqCommand, $"delete FROM sGFonts where id = {listFonts[i].id}",
                                "StoreFonts T1");
                            listFonts[i].isUpdate = listFonts[i].isDeleted = false;
                        }

                var delIds = new List<int>();

                /* 1.3 Удаление пропавших*/
                if (lFontsInBase != null)
                    for (var j = 0; j < lFontsInBase.Count; j++) {
                        // A font in the file counts as removed unless some entry of listFonts
                        // carries its id.
                        lFontsInBase[j].isDeleted = true;
                        foreach (var fnt in listFonts)
                            if (fnt.id == lFontsInBase[j].id)
                                lFontsInBase[j].isDeleted = false;

                        if (lFontsInBase[j].isDeleted) {
                            Sqlite_Exec(sqCommand, $"delete FROM sGFonts where id = {lFontsInBase[j].id}", "StoreFonts T2");
                            lFontsInBase[j].isUpdate = lFontsInBase[j].isDeleted = false;
                        }
                    }

                /*Сохранение новых тут*/
                foreach (var font in listFonts) {
                    // Example: with isNewDBase false a font with id 0 is inserted and one with id
                    // 12 and isUpdate set is rewritten; with isNewDBase true both are inserted.
                    if (font.id == 0 | isNewDBase) {
                        // Font data is written only when it is longer than 10 bytes; shorter or
                        // missing data leaves fontData NULL on insert and unchanged on update.
                        if (font.fontData != null && font.fontData.Length > 10) {
                            sqCommand.CommandText = $"INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser,fontData) " +
                                                    $"VALUES ('{SqlStr(font.FileName)}','{SqlStr(font.TscName)}','{SqlStr(font.GodexName)}',{font.isUser},@image)";
                            // The command is shared by all fonts, so the blob parameter of the
                            // previous font is cleared before the new one is added.
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.Add("@image", Microsoft.Data.Sqlite.SqliteType.Blob, font.fontData.Length).Value = font.fontData;
                        }
                        else
                            sqCommand.CommandText = $"INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser) " +
                                                    $"VALUES ('{SqlStr(font.FileName)}','{SqlStr(font.TscName)}','{SqlStr(font.GodexName)}',{font.isUser})";
                        sqCommand.ExecuteNonQuery();
                    }
                    else if (font.isUpdate) {
                        if (font.fontData != null && font.fontData.Length > 10) {
                            sqCommand.CommandText = $"Update sGFonts  set fileName = '{SqlStr(font.FileName)}',TSC_Name = '{SqlStr(font.TscName)}'," +
                                                    $"Godex_Name='{SqlStr(font.GodexName)}',isUser = {font.isUser},fontData =@image " +
                                                    $" where id = {font.id}";
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.Add("@image", Microsoft.Data.Sqlite.SqliteType.Blob, font.fontData.Length).Value = font.fontData;
                        }
                        else
                            sqCommand.CommandText = $"Update sGFonts  set fileName = '{SqlStr(font.FileName)}',TSC_Name = '{SqlStr(font.TscName)}'," +
                                                    $"Godex_Name='{SqlStr(font.GodexName)}',isUser = {font.isUser}" +
                                                    $"  where id = {font.id}";
                        sqCommand.ExecuteNonQuery();
                    }
                }

                // The returned list carries the ids the file assigned to the inserted fonts.
                return ReadGFonts(sqConnection);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(StoreFonts));
            return null;
        }
    }

    //////////////////////////////////////////////////////////////////////////
    public static List<lable_redo_v4.LineInfoClass>? ReadLineData(Microsoft.Data.Sqlite.SqliteConnection sqConnection, int lineID) {
        // Reads sLines rows, all of them for lineID 0 or those of one line otherwise. Any failure,
        // including a value that won't convert, is logged and returns null, since there is no
        // per-column catch here.
        var linfo = new List<lable_redo_v4.LineInfoClass>();
        try {
            using (var rdr = new Microsoft.Data.Sqlite.SqliteCommand(lineID != 0 ? $"select * from sLines where LineID={lineID}" :
                    $"select * from sLines", sqConnection).ExecuteReader()) {
                var n = rdr.FieldCount;
                while (rdr.Read()) {
                    lable_redo_v4.LineInfoClass Record = new(lineID);

                    for (var i = 0; i < n; i++) {
                        var type = rdr.GetDataTypeName(i).ToUpper();
                        var val = rdr.GetValue(i);
                        var fldName = rdr.GetName(i).ToUpper();

                        switch (fldName) {
                        case "ID":
                            Record.ID = int.Parse($"{val}");
                            break;
                        case "LINEID":
                            Record.LineId = Convert.ToInt32(val);
                            break;
                        case "INWORK":
                            Record.inWork = Convert.ToInt32(val);
                            break;
                        case "LINESTATUS":
                            Record.LineStatus = (string)val;
                            break;
                        case "CURRENTORDERID":
                            Record.CurrentOrderId = Convert.ToInt32(val);
                            break;
                        case "CURRENTBOXID":
                            Record.CurrentBoxId = Convert.ToInt32(val);
                            break;
                        // A column named CURRENTPALLETT is read into the same member as
                        // CURRENTPALLETTID.
                        case "CURRENTPALLETT": //такой ошибки не быть должно, но 
                            Record.CurrentPallettId = Convert.ToInt32(val);
                            break;
                        case "CURRENTPALLETTID":
                            Record.CurrentPallettId = Convert.ToInt32(val);
                            break;
                        case "CURRENTBOXCNT":
                            Record.CurrentBoxCnt = Convert.ToInt32(val);
                            break;
                        case "CURRENTPALLETTCNT":
                            Record.CurrentPallettCnt = Convert.ToInt32(val);
                            break;
                        case "CURRENTSTAFFID":
                            Record.CurrentStaffId = Convert.ToInt32(val);
                            break;
                        case "CURRENTWEIGHT":
                            Record.CurrentWeight = Convert.ToInt32(val);
                            break;
                        case "CURRENTITEMSCNT":
                            Record.CurrentItemsCnt = Convert.ToInt32(val);
                            break;
                        case "LINEINFO":
                            Record.LineInfo = (string)val;
                            break;
                        case "IP_ADDRESS":
                            Record.IP_Address = (string)val;
                            break;
                        case "TYPEDB":
                            Record.TypeDB = (string)val;
                            break;
                        case "DBASE":
                            Record.DBase = (string)val;
                            break;
                        case "LOGIN":
                            Record.Login = (string)val;
                            break;
                        case "PWD":
                            Record.Pwd = (string)val;
                            break;
                        }
                    }

                    linfo.Add(Record);
                }
            }

            return linfo;
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(ReadLineData));
        }

        return null;
    }

    public int ExecuteCommonQuery(string Query, List<string>? Parameters) {
        try {
            using (var Connection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                Connection.Open();
                if (Connection.State != System.Data.ConnectionState.Open)
                    return -1;

                Microsoft.Data.Sqlite.SqliteCommand Command = new(Query, Connection);
                if (Parameters != null)
                    for (var i = 0; i < Parameters.Count; i++)
                        Command.Parameters.AddWithValue($"@Par{i}", Parameters[i]);

                return Command.ExecuteNonQuery();
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ExecuteCommonQuery));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
            return -2;
        }
    }

    /// <summary>
    /// Finds sCripto codes that occur more than once with the same GTIN, serial and 91/92/93 parts,
    /// and works out per group how many rows to remove. With isRealDelete false only the planned
    /// total is returned; otherwise the rows are deleted and the deleted count returned. -1 means
    /// no connection, -2 an error.
    /// </summary>
    public int DeleteDoubleCodes(bool isNotUse, bool isNotChecked, bool isRealDelete) {
        try {
            using (var Connection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                Connection.Open();
                int resCnt;

                if (Connection.State != System.Data.ConnectionState.Open)
                    return -1;

                var qClause = "";
                // isNotUse restricts the groups to rows with isUsed 0 or below, isNotChecked to
                // unchecked rows; isNotChecked also limits the deletes below.
                if (isNotUse & isNotChecked)
                    qClause = "where isUsed<=0 and isCheck =0 ";
                else if (isNotUse)
                    qClause = "where isUsed<=0";
                else if (isNotChecked)
                    qClause = "where isCheck=0";

                List<(lable_redo_v4.GS1_Content, bool, bool, int)> rows = new();
                // Per group the query returns the total count, the rows with isUsed -7, the rows
                // with any other isUsed, and the rows with isUsed 0 or below, the -7 rows
                // included.
                var q = $"select gtin, Serial, CRIPTO91, CRIPTO92, CRIPTO93, count(gtin), " +
                        $"sum(case when isUsed = -7 then 1 else 0 end), sum(case when isUsed <> -7 then 1 else 0 end), " +
                        $"sum(case when isUsed <= 0 then 1 else 0 end) from sCripto {qClause} " +
                        " group by Gtin, Serial, CRIPTO91, CRIPTO92, CRIPTO93 having count(gtin)>1 ";

                Microsoft.Data.Sqlite.SqliteCommand Command = new(q, Connection);
                using (var rd = Command.ExecuteReader()) {
                    if (!rd.HasRows)
                        return 0;
                    while (rd.Read()) {
                        lable_redo_v4.GS1_Content gs = new();
                        gs.s01_GTIN = (string)rd.GetValue(0);
                        gs.s21_SN = (string)rd.GetValue(1);
                        gs.s91_CriptoKey = (string)rd.GetValue(2);
                        gs.s92_CriptoTail = (string)rd.GetValue(3);
                        gs.s93_CriptoCode = (string)rd.GetValue(4);
                        var icnt = getInt(rd, 5);
                        var unused = getInt(rd, 6);
                        var used = getInt(rd, 7);
                        var rest = getInt(rd, 8);
                        // Groups holding -7 rows remove only those: all of them when the group
                        // also has other rows, else all but one. Example: isUsed -7, -7 and 1
                        // removes both -7 rows; -7 and -7 alone removes one.
                        var including_used = unused > 0;
                        bool used_in_resulting_doc;
                        int deleted_cnt;
                        if (including_used) {
                            used_in_resulting_doc = used > 0;
                            deleted_cnt = used_in_resulting_doc ? unused : Math.Max(unused - 1, 0);
                        }
                        else {
                            // Without -7 rows, a group in which some row has isUsed above 0 loses
                            // all rows at 0 or below, and a group with none above 0 keeps one.
                            // Example: isUsed 1, 0, 0 gives total 3 against 2 rows at or below 0,
                            // so both 0 rows go; 0, 0, 0 removes two.
                            used_in_resulting_doc = icnt > rest;
                            deleted_cnt = used_in_resulting_doc ? rest : Math.Max(rest - 1, 0);
                        }

                        if (deleted_cnt > 0)
                            rows.Add(new(gs, including_used, used_in_resulting_doc, deleted_cnt));
                    }
                }

                // The dry run returns the sum of the planned counts, the number a real run would
                // aim to delete.
                if (!isRealDelete) {
                    resCnt = rows.Sum(x => x.Item4);
                    return resCnt;
                }

                resCnt = 0;
                foreach ((var gs, var inl_used, var used_in_resulting_doc, var deleted_cnt) in rows) {
                    // The delete condition matches the row kind chosen above, -7 rows or rows at 0
                    // or below, restricted to unchecked rows when isNotChecked is set.
                    var isUsedClause = (inl_used ? "isUsed = -7" : "isUsed <= 0") + (isNotChecked ? " and isCheck = 0" : "");
                    // When a used row is the one kept, every matching row goes; otherwise LIMIT
                    // deletes the lowest ids and the row with the highest id stays.
                    if (used_in_resulting_doc)
                        q = $"delete from sCripto where {isUsedClause} " +
                            $"and gtin = @gtin and Serial = @serial and CRIPTO91 = @s91 and CRIPTO92 = @s92 and CRIPTO93 = @s93";
                    else
                        q = $"delete from sCripto where id in (select id from sCripto where gtin = @gtin and Serial = @serial " +
                            $"and CRIPTO91 = @s91 and CRIPTO92 = @s92 and CRIPTO93 = @s93 and {isUsedClause} order by id limit {deleted_cnt})";
                    // Code parts are bound as parameters, so their text needs no quoting.
                    Command = new(q, Connection);
                    var queryParam = new Microsoft.Data.Sqlite.SqliteParameter();
                    queryParam.ParameterName = "@gtin";
                    queryParam.Value = gs.s01_GTIN;
                    queryParam.DbType = System.Data.DbType.String;
                    queryParam.Direction = System.Data.ParameterDirection.Input;
                    Command.Parameters.Add(queryParam);

                    queryParam = new();
                    queryParam.ParameterName = "@serial";
                    queryParam.Value = gs.s21_SN;
                    queryParam.DbType = System.Data.DbType.String;
                    queryParam.Direction = System.Data.ParameterDirection.Input;
                    Command.Parameters.Add(queryParam);
                    queryParam = new();
                    queryParam.ParameterName = "@s91";
                    queryParam.Value = gs.s91_CriptoKey;
                    queryParam.DbType = System.Data.DbType.String;
                    queryParam.Direction = System.Data.ParameterDirection.Input;
                    Command.Parameters.Add(queryParam);
                    queryParam = new();
                    queryParam.ParameterName = "@s92";
                    queryParam.Value = gs.s92_CriptoTail;
                    queryParam.DbType = System.Data.DbType.String;
                    queryParam.Direction = System.Data.ParameterDirection.Input;
                    Command.Parameters.Add(queryParam);
                    queryParam = new();
                    queryParam.ParameterName = "@s93";
                    queryParam.Value = gs.s93_CriptoCode;
                    queryParam.DbType = System.Data.DbType.String;
                    queryParam.Direction = System.Data.ParameterDirection.Input;
                    Command.Parameters.Add(queryParam);
                    resCnt += Command.ExecuteNonQuery();
                }

                return resCnt;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(DeleteDoubleCodes));
            Common.Common_Class.MessageBoxShow(mParent, e.Message);
            return -2;
        }
    }

    /// <summary>
    /// Saves one order: an order with an id is updated in place, one without is inserted and
    /// receives its id. Returns the helper's result, or -1 when the connection fails.
    /// </summary>
    public int UpdateOrders(lable_redo_v4.OrderClass mOrder) {
        try {
            lable_redo_v4.DataBaseClass dBase = new();
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return -1;

                //Корректировка заказа
                if (mOrder.ID > 0)
                    return OrderUpdate(mParent, mOrder, sqConnection);
                //Добавление заказа
                return OrderInsert(mParent, mOrder, sqConnection);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, "Store");
            return -1;
        }
    }

    /// <summary>
    /// Returns the DMatrix codes not yet uploaded and not deleted whose text starts with 01
    /// followed by the GTIN, matched with LIKE and a trailing %; null on error.
    /// </summary>
    public List<lable_redo_v4.DMatrixClass>? ReadCodesFromDMatrix(string GTIN, bool isReaded) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;

                Microsoft.Data.Sqlite.SqliteCommand Command = new(
                    $"SELECT ID,Code from dMatrix where isUpload=0 and isDeleted=0 and Code like '01{SqlStr(GTIN)}%'", sqConnection);

                List<lable_redo_v4.DMatrixClass> cdList = [];
                using (var rdr = Command.ExecuteReader()) {
                    var n = rdr.FieldCount;
                    while (rdr.Read()) {
                        lable_redo_v4.DMatrixClass ordRecord = new();

                        for (var i = 0; i < n; i++) {
                            var type = rdr.GetDataTypeName(i).ToUpper();
                            var val = rdr.GetValue(i);
                            var fldName = rdr.GetName(i).ToUpper();
                            try {
                                switch (fldName) {
                                case "ID":
                                    ordRecord.id = Convert.ToInt32(val);
                                    break;
                                case "CODE":
                                    ordRecord.Code = (string)val;
                                    break;
                                }
                            }
                            catch (Exception e) {
                                Common.Logging.LogSqlCatch(e, nameof(ReadCodesFromDMatrix) + ", field = " + fldName);
                            }
                        }

                        cdList.Add(ordRecord);
                    }
                }

                return cdList;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ReadCodesFromDMatrix));
            return null;
        }
    }

    /// <summary>
    /// Takes up to Count free codes for a GTIN through GetCroptoCodes on a connection of its own;
    /// null on error.
    /// </summary>
    public List<lable_redo_v4.GS1_Content>? ReadCodesFromCripto(string GTIN, bool isUsed, int Count, int Marker) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;
                return GetCroptoCodes(sqConnection, GTIN, isUsed, Count, Marker);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(ReadCodesFromCripto));
            return null;
        }
    }

    /// <summary>
    /// Claims codes in three steps on one connection: up to CNT free codes, oldest CodeDate first,
    /// are tagged with isUsed = marker, every row carrying that marker is read, and the marker is
    /// then replaced by 1. Free means isUsed 0, unchecked, unsent, enabled and not expired. marker
    /// must be a value no other row holds in isUsed, or those rows are returned and set to 1 too.
    /// No tagged row gives an empty list.
    /// </summary>
    private List<lable_redo_v4.GS1_Content> GetCroptoCodes(Microsoft.Data.Sqlite.SqliteConnection sqConnection, string GTIN, bool isUsed, int CNT, int marker) {
        List<lable_redo_v4.GS1_Content> cdList = [];

        /* Этот метод должен  получить косяк считанных кодов*/
        if (new Microsoft.Data.Sqlite.SqliteCommand(
                $"update sCripto set isUsed = {marker} where id in (  SELECT id  from sCripto where GTIN like '{SqlStr(GTIN)}' and isUsed=0 and isCheck=0 and isSend=0 " +
                $"and isEnable=1 and (ifnull(CodeLife, 0) = 0 or datetime(CodeDate, '+' || CodeLife || ' days') >= CURRENT_TIMESTAMP) order by CodeDate  LIMIT {CNT})",
                sqConnection).ExecuteNonQuery() == 0)
            return cdList;
        // Reading by marker instead of repeating the candidate query returns exactly the rows the
        // UPDATE just tagged.
        using (var rdr = new Microsoft.Data.Sqlite.SqliteCommand($"select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93  " +
                                                   $"from sCripto where isUsed ={marker}", sqConnection).ExecuteReader()) {
            if (rdr.HasRows)
                while (rdr.Read()) {
                    lable_redo_v4.GS1_Content gs = new();
                    gs.CriptoEn = true;
                    gs.CriptoID = rdr.GetInt32(0);
                    gs.s01_GTIN = rdr.GetString(1);
                    gs.s21_SN = rdr.GetString(2);
                    gs.s91_CriptoKey = rdr.GetString(3);
                    gs.s92_CriptoTail = rdr.GetString(4);
                    gs.s93_CriptoCode = rdr.GetString(5);
                    gs.isCheck = gs.isUsed = 0;
                    cdList.Add(gs);
                }
        }

        //По окончании передачи, забираем все маркером обратно, проверяем чексуммой.
        new Microsoft.Data.Sqlite.SqliteCommand($"update sCripto set isUsed = 1 where isUsed ={marker}", sqConnection).ExecuteNonQuery();
        // The returned objects carry isUsed and isCheck 0, while the file now holds isUsed 1 for
        // these codes.
        return cdList;
    }

    /// <summary>
    /// Удаляет коды, отмеченные как использованные, не проверяя их в качестве пересечения заказов
    /// </summary>
    /// <returns></returns>
    public int DeleteCriptoCodesFromDB(bool isUsedOnly, long prodId, long orderId) {
        // Deletes codes from sCripto, only those with isUsed 1 when isUsedOnly is set. A product
        // id takes precedence and selects codes by that product's GTIN; otherwise an order id
        // selects that order's codes; with neither the whole table is affected. Returns the
        // deleted count or -1.
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return -1;
                string cmdText;
                if (prodId > 0) {
                    cmdText = isUsedOnly ? $"delete from sCripto where isUsed=1 and GTIN like (select Gtin from sProduction where id = {prodId})" :
                                               $"delete from sCripto where GTIN like (select Gtin from sProduction where id = {prodId})";
                }
                else if (orderId > 0) {
                    cmdText = isUsedOnly ? $"delete from sCripto where isUsed=1 and orderId = {orderId}" :
                                               $"delete from sCripto where orderId = {orderId}";
                }
                else {
                    cmdText = isUsedOnly ?
                        $"delete from sCripto  where isUsed=1" :
                        $"delete from sCripto ";
                }

                var i = new Microsoft.Data.Sqlite.SqliteCommand(cmdText, sqConnection).ExecuteNonQuery();
                return i;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(DeleteCriptoCodesFromDB));
            return -1;
        }
    }

    /// <summary>
    /// Очищает таблицу  в БД полностью
    /// </summary>
    /// <returns></returns>
    public bool DropTableFromDB(string TableName, bool isDeepClear) {
        // isDeepClear drops the named table itself; without it only its rows are deleted. True
        // when the statement ran.
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                new Microsoft.Data.Sqlite.SqliteCommand(
                    isDeepClear ? $"drop table {TableName}" : $"delete from {TableName}"
                    , sqConnection).ExecuteNonQuery();
                return true;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(DropTableFromDB));
            return false;
        }
    }
    /// <summary>
    /// Пересоздаёт таблицу кодов sCripto.
    /// </summary>
    /// <returns></returns>
    public bool FlushCriptoDB() {
        // Replaces sCripto with an empty table built from SQL_Base_Class.getTableCripto, created
        // then extended column by column as in CreateOrTestDB, so every code is lost. True only
        // when the create and every column step succeeded; a failing drop ends with false.
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                Microsoft.Data.Sqlite.SqliteCommand sqCommand = new($"drop table sCripto", sqConnection);
                sqCommand.ExecuteNonQuery();

                var tbl = SQL_Base_Class.getTableCripto(SqlTypes.SQLite);
                var cmdText = $"CREATE TABLE {tbl.tName}({tbl.tIdentity} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL)";
                var result = Sqlite_Exec(sqCommand, cmdText, "FlushCriptoDB T1");

                foreach (var fieldItem in tbl.listFields) {
                    // &= keeps result false once any column fails, while the remaining columns are
                    // still attempted.
                    result &= Sqlite_Exec(sqCommand,
                        $"ALTER TABLE {tbl.tName} ADD {fieldItem.fName} {fieldItem.fType} " +
                        $"{fieldItem.fNull}  {(fieldItem.fDefault == "" ? "" : "default " + @fieldItem.fDefault)}"
                        , "FlushCriptoDB T2");
                }
                return result;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(FlushCriptoDB));
            return false;
        }
    }

    /// <summary>
    /// Saves one line: a line with ID 0 first gets a row holding LineId and LineInfo, whose new id
    /// is written into linfo.ID, then LineUpdate writes all columns. True when that update
    /// succeeded.
    /// </summary>
    public bool UpdateLineInfo(lable_redo_v4.LineInfoClass linfo) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                if (linfo.ID == 0) {
                    new Microsoft.Data.Sqlite.SqliteCommand(
                        $"insert into sLines (LineId, LineInfo) values ({linfo.LineId},'{SqlStr(linfo.LineInfo)}')"
                        , sqConnection).ExecuteNonQuery();
                    linfo.ID = GetLastInsertId(sqConnection);
                }

                return LineUpdate(mParent, linfo, sqConnection);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(UpdateLineInfo));
            return false;
        }
    }

    /// <summary>
    /// Deletes one line by id; false for ids of 0 or below and when no row was removed.
    /// </summary>
    public bool DeleteLineInfo(long Id) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return false;

                if (Id > 0) {
                    var i = new Microsoft.Data.Sqlite.SqliteCommand(
                        $"delete from sLines where id = {Id}"
                        , sqConnection).ExecuteNonQuery();
                    return i > 0;
                }

                return false;
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(DeleteLineInfo));
            return false;
        }
    }

    /// <summary>
    /// Reads all lines on a connection of its own; null on failure.
    /// </summary>
    public List<lable_redo_v4.LineInfoClass>? ReadLines() {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return null;
                return ReadLineData(sqConnection, 0);
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e, nameof(ReadLines));
            return null;
        }
    }

    /// <summary>
    /// Adds a font unless a similar one is present. Returns the number of matching fonts when any
    /// is found, 0 after a one-row insert, -2 when the insert affected another number of rows, -3
    /// when the insert raised a SqliteException and -1 for other failures.
    /// </summary>
    public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser) {
        {
            try {
                using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                    sqConnection.Open();
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                        return -1;
                    // The file-name column is matched against FontFile in lower case, and the
                    // TSC and Godex names in upper case, all with LIKE.
                    using (var rd = new Microsoft.Data.Sqlite.SqliteCommand(
                               $"select count(id) from sGFonts where fileName like '{SqlStr(FontFile.ToLower())}' or TSC_Name like '{SqlStr(FontTscName.ToUpper())}' " +
                               $"or Godex_Name like '{SqlStr(FontGodexName.ToUpper())}' ", sqConnection).ExecuteReader()) {
                        // Any positive count is returned as is, telling the caller that nothing
                        // was inserted.
                        if (rd.HasRows && rd.Read()) {
                            var Count = getInt(rd, 0);
                            if (Count > 0)
                                return Count;
                        }
                    }
                    try {
                        // fileName is stored as FontFile in lower case, the form the check
                        // above searches for.
                        Microsoft.Data.Sqlite.SqliteCommand sqCommand = new(
                            $"INSERT INTO " +
                            $"sGFonts(fileName, TSC_Name, Godex_Name,isUser, fontData) values('{SqlStr(FontFile.ToLower())}'" +
                            $",'{SqlStr(FontTscName.ToUpper())}','{SqlStr(FontGodexName.ToUpper())}',{(isUser ? 1 : 0)}, @Myfontdata)", sqConnection)
                        {
                            Parameters = { { "@Myfontdata", Microsoft.Data.Sqlite.SqliteType.Blob, data.Length } }
                        };
                        sqCommand.Parameters["@Myfontdata"].Value = data;

                        // The blob goes through the @Myfontdata parameter declared with
                        // data.Length as its size.
                        return sqCommand.ExecuteNonQuery() == 1 ? 0 : -2;
                    }
                    catch (Microsoft.Data.Sqlite.SqliteException e) {
                        Common.Logging.LogSqlCatch(e, nameof(InsertFont) + ": execute");
                        return -3;
                    }
                }
            }
            catch (Exception e) {
                Common.Logging.LogSqlCatch(e.Message, nameof(InsertFont));
                return -1;
            }
        }
    }

    /// <summary>
    /// Deletes fonts whose TSC_Name matches the upper-cased argument with LIKE; returns the deleted
    /// count or -1.
    /// </summary>
    public int DeleteFont(string TSCFontFile) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                if (sqConnection.State != System.Data.ConnectionState.Open)
                    return -1;

                var cmd = $"delete from sGFonts where  TSC_Name like '{SqlStr(TSCFontFile.ToUpper())}'";
                var sqCommand = new Microsoft.Data.Sqlite.SqliteCommand(cmd, sqConnection);
                return sqCommand.ExecuteNonQuery();
            }
        }
        catch (Exception e) {
            Common.Logging.LogSqlCatch(e.Message, nameof(DeleteFont));
            return -1;
        }
    }

    //-------------------------------------------------------------------------
    // Восстановление базы данных
    //-----------------------------------------------------------------------
    public bool CheckDB0(SQL_Info DBInfo) {
        {
            // Runs the structure pass with isInit true and, unlike CheckDB, returns whether
            // anything was created or changed; false also covers a failed pass, reported in a
            // message box.
            var mIsUpdate = false;
            /* 1. Проверка существования БД. */
            try {
                /*     Проверка структуры БД*/
                using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                    sqConnection.Open();
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                        return false;
                    if (!CreateOrTestDB(sqConnection, true, out mIsUpdate)) {
                        Common.Common_Class.MessageBoxShow(mParent,
                            "Ошибка преобразования структуры БД.", "Ошибка БД");
                        return false;
                    }

                    return mIsUpdate;
                }
            }
            catch (Exception e) {
                Common.Logging.LogSqlCatch(e, nameof(CheckDB0));
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                return false;
            }
        } /* END OF Открытия канала*/
    }

    /// <summary>
    /// Counts codes of an order with isUsed 0, without the checked, enabled or expiry filters used
    /// elsewhere; -1 on error.
    /// </summary>
    public int GetFreeCriptoCountForOrder(long orderId) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select count(id) from sCripto where OrderId = @orderId and isUsed = 0", sqConnection)) {
                    cmd.Parameters.AddWithValue("@orderId", orderId);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, "SQLite: GetFreeCriptoCountForOrder");
            return -1;
        }
    }

    /// <summary>
    /// Loads the free codes of an order, isUsed 0, into a DataTable, oldest CodeDate first and then
    /// by id; its columns are the set WriteCriptoCodesForOrder reads. Null on error.
    /// </summary>
    public System.Data.DataTable? ReadFreeCriptoCodesForOrder(long orderId) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                const string query =
                    "select id, PLU, LineId, OrderId, OrderUUId, " +
                    "GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005, CodeType, CodeLife, uuid, " +
                    "isUsed, isCheck, isSend, isEnable, CodeDate from sCripto " +
                    "where OrderId = @orderId and isUsed = 0 order by CodeDate, id";
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(query, sqConnection)) {
                    cmd.Parameters.AddWithValue("@orderId", orderId);
                    using (var reader = cmd.ExecuteReader()) {
                        var table = new System.Data.DataTable("sCripto");
                        table.Load(reader);
                        return table;
                    }
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, "SQLite: ReadFreeCriptoCodesForOrder");
            return null;
        }
    }

    /// <summary>
    /// Sets isUsed from 0 to 1 for each row id in the table; a null or empty table succeeds at
    /// once. The first row not found at 0, already used or gone, returns false; the updates run one
    /// at a time without a transaction, so rows handled before it stay at 1.
    /// </summary>
    public bool MarkCriptoCodesAsUsed(System.Data.DataTable? criptoTable) {
        if (criptoTable == null || criptoTable.Rows.Count == 0)
            return true;
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                foreach (System.Data.DataRow row in criptoTable.Rows) {
                    using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("update sCripto set isUsed = 1 where id = @id and isUsed = 0", sqConnection)) {
                        cmd.Parameters.AddWithValue("@id", row["id"]);
                        if (cmd.ExecuteNonQuery() != 1) return false;
                    }
                }
                return true;
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, "SQLite: MarkCriptoCodesAsUsed");
            return false;
        }
    }

    /// <summary>
    /// Записывает строки таблицы (столбцы как у ReadFreeCriptoCodesForOrder) свободными кодами задания
    /// targetOrderId одной транзакцией; код, уже записанный в это задание, пропускается. progress
    /// получает число обработанных строк. Пустая таблица - успех без записи.
    /// </summary>
    public bool WriteCriptoCodesForOrder(System.Data.DataTable? criptoTable, long targetOrderId, Guid targetOrderUuid, int lineId, Action<int>? progress) {
        // Null or empty input counts as success with nothing written.
        if (criptoTable == null || criptoTable.Rows.Count == 0)
            return true;
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    int count = 0;
                    foreach (System.Data.DataRow row in criptoTable.Rows) {
                        // INSERT … SELECT … WHERE NOT EXISTS skips a code the target order already
                        // holds with the same GTIN, serial and 91/92/93 parts, so repeating the
                        // copy adds nothing. Order, order UUID and line come from the arguments,
                        // and isUsed is always 0.
                        using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
                                   "insert into sCripto (PLU, LineId, OrderId, OrderUUId, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, CRIPTO8005, " +
                                   "CodeType, CodeLife, uuid, isUsed, isCheck, isSend, isEnable, CodeDate) " +
                                   "select @plu, @lineId, @orderId, @orderUuid, @gtin, @serial, @c91, @c92, @c93, @c8005, " +
                                   "@codeType, @codeLife, @uuid, 0, @isCheck, @isSend, @isEnable, @codeDate " +
                                   "where not exists (select 1 from sCripto where OrderId = @orderId and GTIN = @gtin and Serial = @serial " +
                                   "and CRIPTO91 = @c91 and CRIPTO92 = @c92 and CRIPTO93 = @c93)", sqConnection, transaction)) {
                            cmd.Parameters.AddWithValue("@plu", CriptoValue(row, "PLU", 0));
                            cmd.Parameters.AddWithValue("@lineId", lineId);
                            cmd.Parameters.AddWithValue("@orderId", targetOrderId);
                            cmd.Parameters.AddWithValue("@orderUuid", targetOrderUuid.ToString());
                            cmd.Parameters.AddWithValue("@gtin", CriptoValue(row, "GTIN", ""));
                            cmd.Parameters.AddWithValue("@serial", CriptoValue(row, "Serial", ""));
                            cmd.Parameters.AddWithValue("@c91", CriptoValue(row, "CRIPTO91", ""));
                            cmd.Parameters.AddWithValue("@c92", CriptoValue(row, "CRIPTO92", ""));
                            cmd.Parameters.AddWithValue("@c93", CriptoValue(row, "CRIPTO93", ""));
                            cmd.Parameters.AddWithValue("@c8005", CriptoValue(row, "CRIPTO8005", ""));
                            cmd.Parameters.AddWithValue("@codeType", CriptoValue(row, "CodeType", 0));
                            cmd.Parameters.AddWithValue("@codeLife", CriptoValue(row, "CodeLife", 0));
                            cmd.Parameters.AddWithValue("@uuid", CriptoValue(row, "uuid", 0));
                            cmd.Parameters.AddWithValue("@isCheck", CriptoValue(row, "isCheck", 0));
                            cmd.Parameters.AddWithValue("@isSend", CriptoValue(row, "isSend", 0));
                            cmd.Parameters.AddWithValue("@isEnable", CriptoValue(row, "isEnable", 1));
                            // datetime() в выборке свободных кодов понимает текст "yyyy-MM-dd HH:mm:ss".
                            var codeDate = CriptoValue(row, "CodeDate", DateTime.Now);
                            cmd.Parameters.AddWithValue("@codeDate", codeDate is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : codeDate);
                            cmd.ExecuteNonQuery();
                        }

                        count++;
                        // progress is called every 100 rows and after the last one, so 250 rows
                        // report 100, 200 and 250.
                        if (progress != null && (count % 100 == 0 || count == criptoTable.Rows.Count))
                            progress(count);
                    }

                    // Only this commit makes the rows visible; an exception before it leaves the
                    // file as it was.
                    transaction.Commit();
                    return true;
                }
            }
        }
        catch (Exception ex) {
            // Транзакция без Commit откатывается при закрытии.
            Common.Logging.LogSqlCatch(ex, "SQLite: WriteCriptoCodesForOrder");
            return false;
        }
    }

    // Значение столбца строки кодов; нет столбца или NULL - значение по умолчанию.
    private static object CriptoValue(System.Data.DataRow row, string column, object defaultValue) {
        // A missing column or a NULL cell gives defaultValue, so tables lacking some of the
        // columns can still be copied.
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return defaultValue;
        return row[column];
    }

    //-------------------------------------------------------------------------
    // Результаты линий (выгрузка из БД линии в эту БД)
    //-------------------------------------------------------------------------
    private static string SqliteDate(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Converts a date cell: a DateTime is taken as is, other values are parsed from their text
    /// with DateTime.TryParse under the current culture, anything unparsable becomes the current
    /// time.
    /// </summary>
    private static DateTime ReadDate(object value) =>
        value is DateTime date ? date : DateTime.TryParse($"{value}", out var parsed) ? parsed : DateTime.Now;

    /// <summary>
    /// Результаты задания по его UUID: коды (кроме удалённых), отбраковка, короба и паллеты в
    /// работе (isUsed = 1). Null при ошибке.
    /// </summary>
    public lable_redo_v4.FullResults_Class? GetFullResults(Guid orderUuid) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                var result = new lable_redo_v4.FullResults_Class();
                // OrderUUID is compared as the Guid's default text form, the same form the Write…
                // methods store.
                var uuid = orderUuid.ToString();
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select * from DMatrix where OrderUUID = @uuid and isDeleted = 0 order by id", sqConnection)) {
                    cmd.Parameters.AddWithValue("@uuid", uuid);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            result.listResults.Add(new lable_redo_v4.Results {
                                ID = Convert.ToInt64(rd["id"]), LineId = Convert.ToInt32(rd["LineId"]), ProdId = Convert.ToInt64(rd["Prod"]),
                                OrderId = Convert.ToInt64(rd["OrderId"]), OrderUUID = orderUuid, CriptoId = Convert.ToInt64(rd["Cripto"]),
                                BoxID = Convert.ToInt64(rd["Box"]), BoxNum = Convert.ToInt32(rd["BoxNum"]), PallettID = Convert.ToInt64(rd["Pallett"]),
                                PallettNum = Convert.ToInt32(rd["PallettNum"]), DateWork = $"{rd["DateWork"]}", CameraData = $"{rd["Code"]}",
                                Weight = Convert.ToInt32(rd["Weight"]), RealWeight = Convert.ToInt32(rd["RealWeight"]), isRead = Convert.ToInt32(rd["isRead"]),
                                isClosed = Convert.ToInt32(rd["isClosed"]), isError = Convert.ToInt32(rd["isError"]), isDeleted = Convert.ToInt32(rd["isDeleted"]),
                                isPrinted = Convert.ToInt32(rd["isPrinted"]), isUpload = Convert.ToInt32(rd["isUpload"]), createDate = ReadDate(rd["CodeDate"])
                            });
                }
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select * from sReject where OrderUUID = @uuid order by id", sqConnection)) {
                    cmd.Parameters.AddWithValue("@uuid", uuid);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            result.listRejects.Add(new lable_redo_v4.Rejecting {
                                ID = Convert.ToInt64(rd["id"]), LineId = Convert.ToInt64(rd["LineId"]), ProdId = Convert.ToInt64(rd["ProductionId"]),
                                OrderId = Convert.ToInt64(rd["OrderId"]), OrderUUID = orderUuid, WorkDate = $"{rd["DateWork"]}",
                                ErrorCode = Convert.ToInt32(rd["RejectCode"]), outWeigth = Convert.ToInt32(rd["Weight"]), Code = $"{rd["Code"]}",
                                isRead = Convert.ToInt32(rd["isRead"]), isClosed = Convert.ToInt32(rd["isClosed"]), isPrinted = Convert.ToInt32(rd["isPrinted"]),
                                isUpload = Convert.ToInt32(rd["isUpload"]), CurrDate = ReadDate(rd["RejectDate"])
                            });
                }
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select * from sBoxes where OrderUUID = @uuid and isUsed = 1 order by id", sqConnection)) {
                    cmd.Parameters.AddWithValue("@uuid", uuid);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            result.listBoxes.Add(new lable_redo_v4.ResultBox {
                                ID = Convert.ToInt64(rd["id"]), LineId = Convert.ToInt32(rd["LineID"]), ProdId = Convert.ToInt64(rd["ProdID"]),
                                OrderId = Convert.ToInt64(rd["OrderID"]), OrderUUID = orderUuid, BoxNum = Convert.ToInt32(rd["BoxNum"]),
                                Weigth = Convert.ToInt32(rd["WeigthBox"]), itemsCount = Convert.ToInt32(rd["Quantity"]), PallettId = Convert.ToInt32(rd["PallettId"]),
                                PallettNum = Convert.ToInt32(rd["PallettNum"]), isClosed = Convert.ToInt32(rd["isClosed"]), isPrinted = Convert.ToInt32(rd["isPrinted"]),
                                isUsed = Convert.ToInt32(rd["isUsed"]), isUpload = Convert.ToInt32(rd["isUpload"]),
                                DateWork = ReadDate(rd["BoxDate"]), rDate = ReadDate(rd["CreateDate"])
                            });
                }
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("select * from sPallett where OrderUUID = @uuid and isUsed = 1 order by id", sqConnection)) {
                    cmd.Parameters.AddWithValue("@uuid", uuid);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            result.listPallett.Add(new lable_redo_v4.ResultPallett {
                                ID = Convert.ToInt64(rd["id"]), LineId = Convert.ToInt32(rd["LineID"]), ProdId = Convert.ToInt64(rd["ProdID"]),
                                OrderId = Convert.ToInt64(rd["OrderID"]), OrderUUID = orderUuid, PallettNum = Convert.ToInt32(rd["PallettNum"]),
                                Weigth = Convert.ToInt32(rd["Weight"]), BoxCount = Convert.ToInt32(rd["BoxCount"]), ItemsCount = Convert.ToInt32(rd["ItemsCount"]),
                                isClosed = Convert.ToInt32(rd["isClosed"]), isPrinted = Convert.ToInt32(rd["isPrinted"]), isUsed = Convert.ToInt32(rd["isUsed"]),
                                isUpload = Convert.ToInt32(rd["isUpload"]), DateWork = ReadDate(rd["PallettDate"]), rDate = ReadDate(rd["CreateDate"])
                            });
                }
                return result;
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, "SQLite: GetFullResults");
            return null;
        }
    }

    /// <summary>
    /// Удаляет все результаты задания (коды, отбраковку, короба, паллеты) одной транзакцией;
    /// возвращает число удалённых строк или -1.
    /// </summary>
    public int DeleteFullResults(Guid orderUuid) {
        // A failing delete raises before Commit, so the transaction is disposed uncommitted and
        // none of the four deletes stays.
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    int deleted = 0;
                    foreach (var table in new[] { "DMatrix", "sReject", "sBoxes", "sPallett" })
                        using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand($"delete from {table} where OrderUUID = @uuid", sqConnection, transaction)) {
                            cmd.Parameters.AddWithValue("@uuid", orderUuid.ToString());
                            deleted += cmd.ExecuteNonQuery();
                        }
                    transaction.Commit();
                    return deleted;
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, "SQLite: DeleteFullResults");
            return -1;
        }
    }

    /// <summary>
    /// Готовит и выполняет команду для каждой записи одной транзакцией; возвращает число записей,
    /// -7 для пустого списка и -1 при ошибке (ничего не записано).
    /// </summary>
    private int WriteRows<T>(List<T>? rows, Action<Microsoft.Data.Sqlite.SqliteCommand, T> prepare, string location) {
        if (rows == null || rows.Count == 0)
            return -7;
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    foreach (var row in rows)
                        using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("", sqConnection, transaction)) {
                            // A fresh command per row keeps one row's parameters out of the next;
                            // all commands share the transaction.
                            prepare(cmd, row);
                            cmd.ExecuteNonQuery();
                        }
                    transaction.Commit();
                    return rows.Count;
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, location);
            return -1;
        }
    }

    /// <summary>
    /// Коды продукции: Box и Pallett 0, isRead 1; в Weight - RealWeight (если не 0), в RealWeight -
    /// Weight, в DateProduction - GlobalIndex, как у других БД.
    /// </summary>
    public int WriteResultProcess(lable_redo_v4.Settings mParam, List<lable_redo_v4.Results> results) {
        // Each result becomes one DMatrix row with isClosed and isDeleted 0; dates are written as
        // yyyy-MM-dd HH:mm:ss text through SqliteDate.
        return WriteRows(results, (cmd, rs) => {
            cmd.CommandText =
                "insert into DMatrix (LineId, Prod, OrderId, Box, DateWork, DateProduction, Code, isRead, isClosed, isDeleted, Weight, Pallett, " +
                "BoxNum, PallettNum, Cripto, isPrinted, RealWeight, OrderUUID, CodeDate) values (@lineId, @prod, @orderId, 0, @dateWork, @dateProduction, " +
                "@code, 1, 0, 0, @weight, 0, @boxNum, @pallettNum, @cripto, @isPrinted, @realWeight, @orderUuid, @codeDate)";
            var p = cmd.Parameters;
            p.AddWithValue("@lineId", rs.LineId);
            p.AddWithValue("@prod", rs.ProdId);
            p.AddWithValue("@orderId", rs.OrderId);
            p.AddWithValue("@dateWork", rs.DateWork ?? "");
            p.AddWithValue("@dateProduction", rs.GlobalIndex);
            p.AddWithValue("@code", rs.CameraData ?? "");
            p.AddWithValue("@weight", rs.RealWeight != 0 ? rs.RealWeight : rs.Weight);
            p.AddWithValue("@boxNum", rs.BoxNum);
            p.AddWithValue("@pallettNum", rs.PallettNum);
            p.AddWithValue("@cripto", rs.CriptoId);
            p.AddWithValue("@isPrinted", rs.isPrinted);
            p.AddWithValue("@realWeight", rs.Weight);
            p.AddWithValue("@orderUuid", rs.OrderUUID.ToString());
            p.AddWithValue("@codeDate", SqliteDate(rs.createDate));
        }, "SQLite: WriteResultProcess");
    }

    /// <summary>
    /// Writes rejects into sReject in one transaction through WriteRows; isClosed starts at 0 and
    /// RejectDate is stored in SqliteDate's text form.
    /// </summary>
    public int WriteRejectProcess(lable_redo_v4.Settings mParam, List<lable_redo_v4.Rejecting> rejectings) {
        return WriteRows(rejectings, (cmd, rj) => {
            cmd.CommandText =
                "insert into sReject (LineId, ProductionId, OrderId, DateWork, RejectCode, isClosed, Weight, Code, isPrinted, OrderUUID, RejectDate) " +
                "values (@lineId, @prod, @orderId, @dateWork, @rejectCode, 0, @weight, @code, @isPrinted, @orderUuid, @rejectDate)";
            var p = cmd.Parameters;
            p.AddWithValue("@lineId", rj.LineId);
            p.AddWithValue("@prod", rj.ProdId);
            p.AddWithValue("@orderId", rj.OrderId);
            p.AddWithValue("@dateWork", rj.WorkDate ?? "");
            p.AddWithValue("@rejectCode", rj.ErrorCode);
            p.AddWithValue("@weight", rj.outWeigth);
            p.AddWithValue("@code", rj.Code ?? "");
            p.AddWithValue("@isPrinted", rj.isPrinted);
            p.AddWithValue("@orderUuid", rj.OrderUUID.ToString());
            p.AddWithValue("@rejectDate", SqliteDate(rj.CurrDate));
        }, "SQLite: WriteRejectProcess");
    }

    /// <summary>
    /// Короба: запись с id без onlyInsert обновляется (дата короба - текущая), иначе добавляется.
    /// </summary>
    public int WriteResultBoxProcess(lable_redo_v4.Settings mParam, List<lable_redo_v4.ResultBox> resultBoxes, bool onlyInsert) {
        // Parameters used by both statements are added first; the insert branch adds the columns
        // only a new row needs.
        return WriteRows(resultBoxes, (cmd, box) => {
            var p = cmd.Parameters;
            p.AddWithValue("@weight", box.Weigth);
            p.AddWithValue("@quantity", box.itemsCount);
            p.AddWithValue("@isClosed", box.isClosed);
            p.AddWithValue("@isPrinted", box.isPrinted);
            p.AddWithValue("@boxDate", SqliteDate(DateTime.Now));
            if (box.ID != 0 && !onlyInsert) {
                cmd.CommandText = "update sBoxes set WeigthBox = @weight, Quantity = @quantity, isClosed = @isClosed, isPrinted = @isPrinted, BoxDate = @boxDate where id = @id";
                p.AddWithValue("@id", box.ID);
                return;
            }
            // A new box gets the same current time for BoxDate and CreateDate.
            cmd.CommandText =
                "insert into sBoxes (LineID, ProdID, OrderID, BoxNum, PallettNum, WeigthBox, Quantity, isClosed, isPrinted, BoxDate, OrderUUID, CreateDate) " +
                "values (@lineId, @prod, @orderId, @boxNum, @pallettNum, @weight, @quantity, @isClosed, @isPrinted, @boxDate, @orderUuid, @boxDate)";
            p.AddWithValue("@lineId", box.LineId);
            p.AddWithValue("@prod", box.ProdId);
            p.AddWithValue("@orderId", box.OrderId);
            p.AddWithValue("@boxNum", box.BoxNum);
            p.AddWithValue("@pallettNum", box.PallettNum);
            p.AddWithValue("@orderUuid", box.OrderUUID.ToString());
        }, "SQLite: WriteResultBoxProcess");
    }

    /// <summary>
    /// Паллеты: запись с id без onlyInsert обновляется (дата паллеты - текущая), иначе добавляется.
    /// </summary>
    public int WriteResultPallettProcess(lable_redo_v4.Settings mParam, List<lable_redo_v4.ResultPallett> resultPallett, bool onlyInsert) {
        // Same insert-or-update scheme as WriteResultBoxProcess, for sPallett; a new pallet also
        // gets one time for PallettDate and CreateDate.
        return WriteRows(resultPallett, (cmd, pallett) => {
            var p = cmd.Parameters;
            p.AddWithValue("@weight", pallett.Weigth);
            p.AddWithValue("@boxCount", pallett.BoxCount);
            p.AddWithValue("@isClosed", pallett.isClosed);
            p.AddWithValue("@isPrinted", pallett.isPrinted);
            p.AddWithValue("@pallettDate", SqliteDate(DateTime.Now));
            if (pallett.ID != 0 && !onlyInsert) {
                cmd.CommandText = "update sPallett set Weight = @weight, BoxCount = @boxCount, isClosed = @isClosed, isPrinted = @isPrinted, PallettDate = @pallettDate where id = @id";
                p.AddWithValue("@id", pallett.ID);
                return;
            }
            cmd.CommandText =
                "insert into sPallett (LineID, ProdID, OrderID, PallettNum, Weight, BoxCount, isClosed, isPrinted, PallettDate, OrderUUID, CreateDate) " +
                "values (@lineId, @prod, @orderId, @pallettNum, @weight, @boxCount, @isClosed, @isPrinted, @pallettDate, @orderUuid, @pallettDate)";
            p.AddWithValue("@lineId", pallett.LineId);
            p.AddWithValue("@prod", pallett.ProdId);
            p.AddWithValue("@orderId", pallett.OrderId);
            p.AddWithValue("@pallettNum", pallett.PallettNum);
            p.AddWithValue("@orderUuid", pallett.OrderUUID.ToString());
        }, "SQLite: WriteResultPallettProcess");
    }

    //-------------------------------------------------------------------------
    // Для пользователей
    //-----------------------------------------------------------------------
    public List<lable_redo_v4.StaffClass>? ReadStaffForLine(long lineId) {
      // Reads staff rows: a negative lineId returns everyone, any other value the staff of that
      // line plus those with LineID 0. A row without a readable UniqueID makes the whole result
      // null, as does any error.
      try {
        var staff = new List<lable_redo_v4.StaffClass>();
        using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
            sqConnection.Open();

            const string query =
                "SELECT UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate FROM sStaff";
            using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(lineId < 0 ? query : query + " WHERE LineID = 0 OR LineID = @LineID", sqConnection)) {
                cmd.Parameters.AddWithValue("@LineID", lineId);
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        var uniqueId = GetGuidValue(reader["UniqueID"]);
                        // One row without a readable UniqueID discards the staff already read.
                        if (uniqueId == Guid.Empty) return null;
                        var item = new lable_redo_v4.StaffClass() {
                            UniqueId = uniqueId,
                            LineId = Convert.ToInt32(reader["LineID"]),
                            Login = Convert.ToString(reader["StaffLogin"]) ?? "",
                            FullName = Convert.ToString(reader["StaffFullName"]) ?? "",
                            Comment = Convert.ToString(reader["Comment"]) ?? "",
                            Password = Convert.ToString(reader["pwd"]) ?? "",
                            Permission = Convert.ToInt32(reader["StaffPermission"]),
                            StaffId = Convert.ToInt32(reader["StaffId"]),
                            Ean13 = Convert.ToString(reader["StaffEAN13"]) ?? "",
                            Field1 = Convert.ToString(reader["StaffField1"]) ?? "",
                            EnterDate = reader["EnterDate"] as DateTime? ?? DateTime.Now,
                            CreateDate = reader["CreateDate"] as DateTime? ?? DateTime.Now
                        };
                        // AcceptChanges marks the loaded values as originals, so GetChangedFields
                        // later returns only the user's edits and GetOriginalValue the values
                        // checked against the file.
                        item.AcceptChanges();
                        staff.Add(item);
                    }

                    return staff;
                }
            }
        }
      }
      catch(Exception e) {
        Common.Logging.LogSqlCatch(e, nameof(ReadStaffForLine));
        return null;
      }//end try catch
    }

    /// <summary>
    /// Accepts a stored Guid or its text form; anything else, NULL included, gives Guid.Empty.
    /// </summary>
    private static Guid GetGuidValue(object value) {
        if (value is Guid guid) return guid;
        return Guid.TryParse(Convert.ToString(value), out var result) ? result : Guid.Empty;
    }

    /// <summary>
    /// Saves staff edits in one transaction with optimistic checks: deletions first, then updates
    /// of changed columns, then inserts. Without overwriteConflicts a delete or update applies only
    /// while the row still holds the values read earlier; the first mismatch rolls everything back
    /// and returns that single conflict. On success deleted entries leave the list and the rest
    /// accept their current values as originals.
    /// </summary>
    public Common.DatabaseSaveResult UpdateStaff(List<lable_redo_v4.StaffClass> staff, bool overwriteConflicts) {
        var result = new Common.DatabaseSaveResult();
        // Columns checked and written besides UniqueID; EnterDate and CreateDate are written on
        // insert only.
        var fields = new[] { "LineID", "StaffLogin", "StaffFullName", "Comment", "pwd", "StaffPermission", "StaffId", "StaffEAN13", "StaffField1" };

        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    foreach (var item in staff.Where(item => item.IsDeleted && !item.IsNew)) {
                        // NULL never equals NULL in SQL, so each column test also passes when both
                        // the stored and the original value are NULL.
                        var whereClause = overwriteConflicts ? "" :
                            " AND " + string.Join(" AND ", fields.Select(column => $"(({column} = @Old{column}) OR ({column} IS NULL AND @Old{column} IS NULL))"));
                        using (var command = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM sStaff WHERE UniqueID = @UniqueID" + whereClause, sqConnection, transaction)) {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId.ToString());
                            if (!overwriteConflicts) {
                                foreach (var column in fields)
                                    command.Parameters.AddWithValue("@Old" + column, item.GetOriginalValue(column));
                            }

                            // A deleted row means done; zero rows means the row is gone or its
                            // values differ.
                            if (command.ExecuteNonQuery() != 0) continue;
                            using (var existsCommand = new Microsoft.Data.Sqlite.SqliteCommand("SELECT StaffLogin FROM sStaff WHERE UniqueID = @UniqueID", sqConnection, transaction)) {
                                existsCommand.Parameters.AddWithValue("@UniqueID", item.UniqueId.ToString());
                                // A row already gone needs no delete; one that still exists was
                                // changed by someone else and becomes a conflict.
                                if (existsCommand.ExecuteScalar() == null) continue;
                                result.Conflicts.Add(new Common.DatabaseSaveConflict() { RecordId = item.UniqueId, RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "", Fields = { "Запись пользователя" } });
                                transaction.Rollback();
                                return result;
                            }
                        }
                    }

                    foreach (var item in staff.Where(item => !item.IsNew && !item.IsDeleted)) {
                        var changedFields = item.GetChangedFields();
                        if (changedFields.Count == 0) continue;
                        // Only columns the user changed are set and checked, so edits by others to
                        // other columns of the same row are kept without a conflict. With only
                        // StaffLogin changed the statement sets StaffLogin = @NewStaffLogin where
                        // UniqueID matches and StaffLogin still equals @OldStaffLogin.
                        var assignmentClause = string.Join(", ", changedFields.Select(column => column + " = @New" + column));
                        var whereClause = overwriteConflicts ? "" :
                            " AND " + string.Join(" AND ", changedFields.Select(column => $"(({column} = @Old{column}) OR ({column} IS NULL AND @Old{column} IS NULL))"));
                        using (var command = new Microsoft.Data.Sqlite.SqliteCommand("UPDATE sStaff SET " + assignmentClause + " WHERE UniqueID = @UniqueID" + whereClause, sqConnection, transaction)) {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId.ToString());
                            foreach (var column in changedFields) {
                                command.Parameters.AddWithValue("@New" + column, item.GetCurrentValue(column));
                                if (!overwriteConflicts) command.Parameters.AddWithValue("@Old" + column, item.GetOriginalValue(column));
                            }

                            // Zero updated rows means the row was deleted or one of these columns
                            // changed; IsDeleted below tells the two apart.
                            if (command.ExecuteNonQuery() != 0) continue;
                            using (var existsCommand = new Microsoft.Data.Sqlite.SqliteCommand("SELECT StaffLogin FROM sStaff WHERE UniqueID = @UniqueID", sqConnection, transaction)) {
                                existsCommand.Parameters.AddWithValue("@UniqueID", item.UniqueId.ToString());
                                result.Conflicts.Add(new Common.DatabaseSaveConflict() { RecordId = item.UniqueId, RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "", IsDeleted = existsCommand.ExecuteScalar() == null });
                                result.Conflicts[^1].Fields.AddRange(changedFields);
                                transaction.Rollback();
                                return result;
                            }
                        }
                    }

                    // New entries flagged deleted were never stored and are skipped.
                    foreach (var item in staff.Where(item => item.IsNew && !item.IsDeleted)) {
                        using (var command = new Microsoft.Data.Sqlite.SqliteCommand("INSERT INTO sStaff (UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate) VALUES (@UniqueID,@LineID,@StaffLogin,@StaffFullName,@Comment,@pwd,@StaffPermission,@StaffId,@StaffEAN13,@StaffField1,@EnterDate,@CreateDate)", sqConnection, transaction)) {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId.ToString());
                            foreach (var column in fields) command.Parameters.AddWithValue("@" + column, item.GetCurrentValue(column));
                            command.Parameters.AddWithValue("@EnterDate", item.EnterDate);
                            command.Parameters.AddWithValue("@CreateDate", item.CreateDate);
                            command.ExecuteNonQuery();
                        }
                    }

                    // The in-memory list is adjusted only after Commit, so a failed save leaves it
                    // and its change tracking as they were.
                    transaction.Commit();
                    staff.RemoveAll(item => item.IsDeleted);
                    foreach (var item in staff) item.AcceptChanges();
                    result.Success = true;
                    return result;
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, nameof(UpdateStaff));
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить пользователей в БД.");
        }
    }

    /// <summary>
    /// Saves name, width, height and gap of one label with an optimistic check on the changed
    /// columns only; no change succeeds without opening the file. Success puts a copy into the
    /// baseline so StoreData won't see the label as changed; a conflict reports the columns and,
    /// when the row is gone, drops the label and its fields from the baseline.
    /// </summary>
    public Common.DatabaseSaveResult UpdateShildParameters(lable_redo_v4.ShildClass original, lable_redo_v4.ShildClass current, bool overwriteConflicts) {
        var result = new Common.DatabaseSaveResult();
        var changes = new List<(string Column, object? OriginalValue, object? CurrentValue)>();
        if (original.shildName != current.shildName) changes.Add(("ShildName", original.shildName, current.shildName));
        if (original.shildWidth != current.shildWidth) changes.Add(("SizeXmm", original.shildWidth, current.shildWidth));
        if (original.shildHeight != current.shildHeight) changes.Add(("SizeYmm", original.shildHeight, current.shildHeight));
        if (original.shildGap != current.shildGap) changes.Add(("Gap", original.shildGap, current.shildGap));
        if (changes.Count == 0) {
            result.Success = true;
            return result;
        }

        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    var assignmentClause = string.Join(", ", changes.Select(column => column.Column + " = @New" + column.Column));
                    // Same NULL-aware test as in UpdateStaff, over the changed columns only.
                    var whereClause = overwriteConflicts ? "" :
                        " AND " + string.Join(" AND ", changes.Select(column => $"(({column.Column} = @Old{column.Column}) OR ({column.Column} IS NULL AND @Old{column.Column} IS NULL))"));
                    using (var command = new Microsoft.Data.Sqlite.SqliteCommand("UPDATE sShilds SET " + assignmentClause + " WHERE id = @Id" + whereClause, sqConnection, transaction)) {
                        command.Parameters.AddWithValue("@Id", current.id);
                        foreach (var column in changes) {
                            command.Parameters.AddWithValue("@New" + column.Column, column.CurrentValue);
                            if (!overwriteConflicts) command.Parameters.AddWithValue("@Old" + column.Column, column.OriginalValue);
                        }

                        // With overwriteConflicts the WHERE tests the id alone, so zero rows can
                        // only mean the label no longer exists.
                        if (command.ExecuteNonQuery() != 0) {
                            transaction.Commit();
                            if (mShildRestored?.shild != null) {
                                var index = mShildRestored.shild.FindIndex(item => item.id == current.id);
                                if (index >= 0) mShildRestored.shild[index] = current.Copy(false);
                            }

                            result.Success = true;
                            return result;
                        }

                        using (var existsCommand = new Microsoft.Data.Sqlite.SqliteCommand("SELECT ShildName FROM sShilds WHERE id = @Id", sqConnection, transaction)) {
                            existsCommand.Parameters.AddWithValue("@Id", current.id);
                            var exists = existsCommand.ExecuteScalar();
                            result.Conflicts.Add(new Common.DatabaseSaveConflict() { RecordDbId = current.id, RecordName = original.shildName, IsDeleted = exists == null });
                            result.Conflicts[^1].Fields.AddRange(changes.Select(column => column.Column));
                            // A label deleted in the file is removed from the baseline together
                            // with its fields, so the baseline no longer lists rows the file
                            // lacks.
                            if (exists == null && mShildRestored?.shild != null) {
                                mShildRestored.shild.RemoveAll(item => item.id == current.id);
                                mShildRestored.fields?.RemoveAll(field => field.ShildID == current.id);
                            }

                            transaction.Rollback();
                            return result;
                        }
                    }
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, nameof(UpdateShildParameters));
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры этикетки в БД.");
        }
    }

    /// <summary>
    /// Reads one label's parameter columns by id and puts a copy into the baseline, so the reloaded
    /// values count as unchanged; null when the row is missing or the read fails.
    /// </summary>
    public lable_redo_v4.ShildClass? ReloadShildParameters(long shildId) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var command = new Microsoft.Data.Sqlite.SqliteCommand("SELECT id, IsUse, ShildName, SizeXmm, SizeYmm, Gap, PrinterID FROM sShilds WHERE id = @Id", sqConnection)) {
                    command.Parameters.AddWithValue("@Id", shildId);
                    using (var reader = command.ExecuteReader()) {
                        if (!reader.Read()) return null;
                        var result = new lable_redo_v4.ShildClass() { id = Convert.ToInt64(reader.GetValue(0)), isUse = Convert.ToInt32(reader.GetValue(1)), shildName = Convert.ToString(reader.GetValue(2)) ?? "", shildWidth = Convert.ToInt32(reader.GetValue(3)), shildHeight = Convert.ToInt32(reader.GetValue(4)), shildGap = Convert.ToInt32(reader.GetValue(5)), PrinterID = Convert.ToInt64(reader.GetValue(6)) };
                        if (mShildRestored?.shild != null) {
                            var index = mShildRestored.shild.FindIndex(item => item.id == shildId);
                            if (index >= 0) mShildRestored.shild[index] = result.Copy(false);
                        }
                        return result;
                    }
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, nameof(ReloadShildParameters));
            return null;
        }
    }

    /// <summary>
    /// Printer counterpart of UpdateShildParameters over nine columns; a printer that has gone from
    /// the file is dropped from the baseline.
    /// </summary>
    public Common.DatabaseSaveResult UpdatePrinterParameters(lable_redo_v4.PrinterClass original, lable_redo_v4.PrinterClass current, bool overwriteConflicts) {
        var result = new Common.DatabaseSaveResult();
        var changes = new List<(string Column, object? OriginalValue, object? CurrentValue)>();
        if (original.Name != current.Name) changes.Add(("PrinterName", original.Name, current.Name));
        if (original.Model != current.Model) changes.Add(("PrinterModel", original.Model, current.Model));
        if (original.IP != current.IP) changes.Add(("PrinterIP", original.IP, current.IP));
        if (original.PPM != current.PPM) changes.Add(("Resolution", original.PPM, current.PPM));
        if (original.Speed != current.Speed) changes.Add(("Speed", original.Speed, current.Speed));
        if (original.Density != current.Density) changes.Add(("Density", original.Density, current.Density));
        if (original.Direction != current.Direction) changes.Add(("Direction", original.Direction, current.Direction));
        if (original.LineID != current.LineID) changes.Add(("LineID", original.LineID, current.LineID));
        if (original.PrintMode != current.PrintMode) changes.Add(("Action", original.PrintMode, current.PrintMode));
        if (changes.Count == 0) {
            result.Success = true;
            return result;
        }

        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var transaction = sqConnection.BeginTransaction()) {
                    var assignmentClause = string.Join(", ", changes.Select(column => column.Column + " = @New" + column.Column));
                    var whereClause = overwriteConflicts ? "" :
                        " AND " + string.Join(" AND ", changes.Select(column => $"(({column.Column} = @Old{column.Column}) OR ({column.Column} IS NULL AND @Old{column.Column} IS NULL))"));
                    using (var command = new Microsoft.Data.Sqlite.SqliteCommand("UPDATE sPrinter SET " + assignmentClause + " WHERE id = @Id" + whereClause, sqConnection, transaction)) {
                        command.Parameters.AddWithValue("@Id", current.id);
                        foreach (var column in changes) {
                            command.Parameters.AddWithValue("@New" + column.Column, column.CurrentValue);
                            if (!overwriteConflicts) command.Parameters.AddWithValue("@Old" + column.Column, column.OriginalValue);
                        }

                        if (command.ExecuteNonQuery() != 0) {
                            transaction.Commit();
                            if (mShildRestored?.printer != null) {
                                var index = mShildRestored.printer.FindIndex(item => item.id == current.id);
                                if (index >= 0) mShildRestored.printer[index] = current.Copy();
                            }

                            result.Success = true;
                            return result;
                        }

                        using (var existsCommand = new Microsoft.Data.Sqlite.SqliteCommand("SELECT PrinterName FROM sPrinter WHERE id = @Id", sqConnection, transaction)) {
                            existsCommand.Parameters.AddWithValue("@Id", current.id);
                            var exists = existsCommand.ExecuteScalar();
                            result.Conflicts.Add(new Common.DatabaseSaveConflict() { RecordDbId = current.id, RecordName = original.Name, IsDeleted = exists == null });
                            result.Conflicts[^1].Fields.AddRange(changes.Select(column => column.Column));
                            if (exists == null && mShildRestored?.printer != null)
                                mShildRestored.printer.RemoveAll(item => item.id == current.id);
                            transaction.Rollback();
                            return result;
                        }
                    }
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, nameof(UpdatePrinterParameters));
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры принтера в БД.");
        }
    }

    /// <summary>
    /// Printer counterpart of ReloadShildParameters: reads one sPrinter row by id and copies it
    /// into the baseline; null when missing or on error.
    /// </summary>
    public lable_redo_v4.PrinterClass? ReloadPrinterParameters(long printerId) {
        try {
            using (var sqConnection = new Microsoft.Data.Sqlite.SqliteConnection(StringConnection)) {
                sqConnection.Open();
                using (var command = new Microsoft.Data.Sqlite.SqliteCommand("SELECT id, IsUse, PrinterName, PrinterModel, PrinterIP, Resolution, Speed, Density, Direction, LineID, Action FROM sPrinter WHERE id = @Id", sqConnection)) {
                    command.Parameters.AddWithValue("@Id", printerId);
                    using (var reader = command.ExecuteReader()) {
                        if (!reader.Read()) return null;
                        var result = new lable_redo_v4.PrinterClass() { id = Convert.ToInt64(reader.GetValue(0)), isUse = Convert.ToInt32(reader.GetValue(1)), Name = Convert.ToString(reader.GetValue(2)) ?? "", Model = Convert.ToString(reader.GetValue(3)) ?? "", IP = Convert.ToString(reader.GetValue(4)) ?? "", PPM = Convert.ToInt32(reader.GetValue(5)), Speed = Convert.ToInt32(reader.GetValue(6)), Density = Convert.ToInt32(reader.GetValue(7)), Direction = Convert.ToInt32(reader.GetValue(8)), LineID = Convert.ToInt32(reader.GetValue(9)), PrintMode = Convert.ToInt32(reader.GetValue(10)) };
                        if (mShildRestored?.printer != null) {
                            var index = mShildRestored.printer.FindIndex(item => item.id == printerId);
                            if (index >= 0) mShildRestored.printer[index] = result.Copy();
                        }
                        return result;
                    }
                }
            }
        }
        catch (Exception ex) {
            Common.Logging.LogSqlCatch(ex, nameof(ReloadPrinterParameters));
            return null;
        }
    }
}
