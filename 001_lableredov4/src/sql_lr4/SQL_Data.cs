/*
 * Gives the windows one entry point to the project database, whatever engine it is on. The
 * constructor creates at most one engine-specific connection object, chosen by SqlTypes, and
 * almost every method switches on sqlInfo.DBType and forwards to it. The Lite, MsSql, MySql and
 * PgSql properties throw when their connection was not created, so a call on a SQLite instance
 * built with an empty file name ends in InvalidOperationException. Some operations exist only for
 * MSSQL and PostgreSQL and throw NotSupportedException otherwise. Differences in the engine
 * classes' signatures are smoothed here: fixed log texts, filled-in progress calls and int results
 * turned into bool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using lable_redo_v4;
using lable_redo_v4.Views;

namespace sql_lr4;

/// <summary>
/// Хранилище проекта: одна из баз (SQLite, MSSQL, MySQL, PostgreSQL), выбранная по SqlTypes.
/// Все окна работают только через этот класс.
/// </summary>
public partial class SQL_Data
{
    /// <summary>
    /// The parent window is passed on to each engine object and to PgSQL's DeleteOrder.
    /// </summary>
    private readonly MainWindow mParent;
    /// <summary>
    /// At most one of these four fields is non-null, the one matching sqlInfo.DBType. They are
    /// readonly, so an instance never switches engine after construction.
    /// </summary>
    private readonly SQL_SQLite? mSQLite;
    private readonly SQL_MSSQL? mMSSQL;
    private readonly SQL_MySQL? mMySQL;
    private readonly SQL_PgSQL? mPgSQL;

    /// <summary>
    /// Параметры подключения. Version и SqlVersion обновляет GetSqlInfo().
    /// </summary>
    public SQL_Info sqlInfo { get; }

    /// <summary>
    /// Файл SQLite или имя БД на сервере; "" - проект ещё не сохранён в БД.
    /// </summary>
    public string FileProduction { get; }

    // подключение к SQLite; "" - БД нет
    public SQL_Data(MainWindow _parent, string fileName)
    {
        // A null file name is treated as "", which means no database: no SQLite object is created
        // and every forwarded call throws through Lite.
        mParent = _parent;
        fileName ??= "";
        sqlInfo = new SQL_Info(fileName);
        FileProduction = fileName;
        if (fileName != "")
            mSQLite = new SQL_SQLite(_parent, fileName);
    }

    // подключение по строкам файла .sld: сервер, БД, пользователь, пароль
    public SQL_Data(MainWindow _parent, string[] sldLines, SqlTypes _type)
        : this(_parent,
               sldLines.Length > 0 ? sldLines[0].Trim() : "",
               sldLines.Length > 1 ? sldLines[1].Trim() : "",
               sldLines.Length > 2 ? sldLines[2].Trim() : "",
               sldLines.Length > 3 ? sldLines[3].Trim() : "",
               _type)
    {
    }

    // подключение к серверу
    public SQL_Data(MainWindow _parent, string server, string db, string user, string pwd, SqlTypes _type)
    {
        // Null arguments become "", so SQL_Info and the engine constructors never receive null
        // strings.
        mParent = _parent;
        server ??= "";
        db ??= "";
        user ??= "";
        pwd ??= "";
        // A SQLite request through the server constructor uses db as the file name, ignores
        // server, user and password, and follows the same empty-name rule as the file constructor.
        if (_type == SqlTypes.SQLite)
        {
            sqlInfo = new SQL_Info(db);
            FileProduction = db;
            if (db != "")
                mSQLite = new SQL_SQLite(_parent, db);
            return;
        }

        // Server connection settings are stored even for a type that is not handled in the switch
        // below.
        sqlInfo = new SQL_Info(server, db, user, pwd, _type);
        FileProduction = db;
        // An unknown SqlTypes value leaves all four connections null. Any later forwarded call
        // then ends in NoDataBase, which throws NotSupportedException for such a type.
        switch (_type)
        {
            case SqlTypes.MSSQL:
                mMSSQL = new SQL_MSSQL(_parent, server, db, user, pwd);
                break;
            case SqlTypes.MySQL:
                mMySQL = new SQL_MySQL(_parent, server, db, user, pwd);
                break;
            case SqlTypes.PgSQL:
                mPgSQL = new SQL_PgSQL(_parent, server, db, user, pwd);
                break;
        }
    }

    /// <summary>
    /// Builds the exception to throw rather than throwing it, so it can be used in throw
    /// expressions. A known engine with no connection gives InvalidOperationException, and any
    /// other type gives NotSupportedException.
    /// </summary>
    private Exception NoDataBase()
    {
        if (sqlInfo.DBType is SqlTypes.SQLite or SqlTypes.MSSQL or SqlTypes.MySQL or SqlTypes.PgSQL)
            return new InvalidOperationException("БД проекта не подключена.");
        return new NotSupportedException($"Тип БД {sqlInfo.DBType} не поддерживается.");
    }

    /// <summary>
    /// Used where the engine is known but has no such operation, for example GetLineWork on SQLite.
    /// </summary>
    private static NotSupportedException NotSupported(string member, SqlTypes type) =>
        new($"{member}: не поддерживается для БД {type}.");

    /// <summary>
    /// The throw expression runs only when the property is read, so a missing connection is
    /// reported at the first call that needs it, not at construction.
    /// </summary>
    private SQL_SQLite Lite => mSQLite ?? throw NoDataBase();
    private SQL_MSSQL MsSql => mMSSQL ?? throw NoDataBase();
    private SQL_MySQL MySql => mMySQL ?? throw NoDataBase();
    private SQL_PgSQL PgSql => mPgSQL ?? throw NoDataBase();

    /// <summary>
    /// Параметры подключения с версией структуры БД ("V5.40") и версией сервера.
    /// </summary>
    public SQL_Info GetSqlInfo()
    {
        // Updates the shared sqlInfo in place and returns that same object. SQLite without a file
        // is skipped and leaves the old values, while the server types throw through their
        // properties when unconnected.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite:
                if (mSQLite != null)
                {
                    sqlInfo.Version = mSQLite.GetDBVersion();
                    sqlInfo.SqlVersion = mSQLite.GetServerVersion();
                }
                break;
            case SqlTypes.MSSQL:
                sqlInfo.Version = MsSql.GetDBVersion();
                sqlInfo.SqlVersion = MsSql.GetServerVersion();
                break;
            case SqlTypes.MySQL:
                sqlInfo.Version = MySql.GetDBVersion();
                sqlInfo.SqlVersion = MySql.GetServerVersion();
                break;
            case SqlTypes.PgSQL:
                sqlInfo.Version = PgSql.GetDBVersion();
                sqlInfo.SqlVersion = PgSql.GetServerVersion();
                break;
        }
        return sqlInfo;
    }

    /// <summary>
    /// message comes from the engine class; an unknown type throws before it is assigned.
    /// </summary>
    public bool TestPermissions(bool isWriteMode, out string message)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.TestPermissions(isWriteMode, out message);
            case SqlTypes.MSSQL: return MsSql.TestPermissions(isWriteMode, out message);
            case SqlTypes.MySQL: return MySql.TestPermissions(isWriteMode, out message);
            case SqlTypes.PgSQL: return PgSql.TestPermissions(isWriteMode, out message);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Читает проект из БД; null при ошибке, текст ошибки в log.
    /// </summary>
    public DataBaseClass? RestoreData(out string log)
    {
        // The MySQL and PostgreSQL readers have no log output, so a fixed message is written on a
        // null result and log is "" on success.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.RestoreData(out log);
            case SqlTypes.MSSQL: return MsSql.RestoreData(out log);
            case SqlTypes.MySQL:
                {
                    var result = MySql.RestoreData();
                    log = result == null ? "Ошибка чтения БД MySQL." : "";
                    return result;
                }
            case SqlTypes.PgSQL:
                {
                    var result = PgSql.RestoreData();
                    log = result == null ? "Ошибка чтения БД PostgreSQL." : "";
                    return result;
                }
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Сохраняет изменения проекта. isForcedUpdate разрешает обновить структуру старой БД;
    /// overwriteConflicts перезаписывает записи, изменённые другим пользователем.
    /// </summary>
    public Common.DatabaseSaveResult StoreData(ref DataBaseClass mShild, bool isForcedUpdate, out string log, bool overwriteConflicts = false)
    {
        // log is set first so that every return path leaves it assigned, and it is then copied
        // from the result's ErrorMessage.
        log = "";
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite:
                {
                    var result = Lite.StoreData(ref mShild, isForcedUpdate, overwriteConflicts);
                    log = result.ErrorMessage;
                    return result;
                }
            case SqlTypes.MSSQL:
                {
                    var result = MsSql.StoreData(ref mShild, isForcedUpdate, overwriteConflicts);
                    log = result.ErrorMessage;
                    return result;
                }
            case SqlTypes.MySQL:
                {
                    var result = MySql.StoreData(ref mShild, isForcedUpdate, overwriteConflicts);
                    log = result.ErrorMessage;
                    return result;
                }
            // PostgreSQL fills a result object passed in and returns bool. On success a new result
            // with only Success set is returned, not the passed one. On failure its LastStoreError
            // goes into both log and ErrorMessage.
            case SqlTypes.PgSQL:
                {
                    var result = new Common.DatabaseSaveResult();
                    if (PgSql.StoreData(ref mShild, isForcedUpdate, overwriteConflicts, result))
                        return new Common.DatabaseSaveResult { Success = true };
                    log = PgSql.LastStoreError;
                    result.ErrorMessage = log;
                    return result;
                }
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Записывает весь проект в новую (пустую) БД и перечитывает его; mShild получает новые id.
    /// </summary>
    public bool StoreNewData(ref DataBaseClass mShild, out string log)
    {
        // The engine classes return only bool here, so a failure gets one generic message pointing
        // to the journal.
        log = "";
        bool result;
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: result = Lite.StoreNewData(ref mShild); break;
            case SqlTypes.MSSQL: result = MsSql.StoreNewData(ref mShild); break;
            case SqlTypes.MySQL: result = MySql.StoreNewData(ref mShild); break;
            case SqlTypes.PgSQL: result = PgSql.StoreNewData(ref mShild); break;
            default: throw NoDataBase();
        }
        if (!result)
            log = "Ошибка сохранения проекта в БД. Подробности в журнале.";
        return result;
    }

    /// <summary>
    /// true - проект не отличается от прочитанного из БД (изменений нет).
    /// </summary>
    public bool isDBChanged(DataBaseClass mShild)
    {
        // PrepareReferenceSnapshot negates this result to detect unsaved changes before a line
        // sync.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.isDBChanged(mShild);
            case SqlTypes.MSSQL: return MsSql.isDBChanged(mShild);
            case SqlTypes.MySQL: return MySql.isDBChanged(mShild);
            case SqlTypes.PgSQL: return PgSql.isDBChanged(mShild);
            default: throw NoDataBase();
        }
    }

    public DataBaseClass? getRestoredDB()
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.getRestoredDB();
            case SqlTypes.MSSQL: return MsSql.getRestoredDB();
            case SqlTypes.MySQL: return MySql.getRestoredDB();
            case SqlTypes.PgSQL: return PgSql.getRestoredDB();
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// -1 ошибка, 0 БД старше 5.40, 1 версия совпадает, 2 БД новее программы.
    /// </summary>
    public int CheckVersion()
    {
        // The meaning of each returned value is decided by the engine classes and passed through
        // unchanged.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.CheckVersion();
            case SqlTypes.MSSQL: return MsSql.CheckVersion();
            case SqlTypes.MySQL: return MySql.CheckVersion();
            case SqlTypes.PgSQL: return PgSql.CheckVersion();
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Проверяет и при необходимости создаёт/обновляет структуру БД.
    /// </summary>
    public bool CheckDB()
    {
        // Each engine checks its own tables, presumably built from SQL_Base_Class.GetSqlTableList,
        // so all four should end up with the same layout.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.CheckDB();
            case SqlTypes.MSSQL: return MsSql.CheckDB();
            case SqlTypes.MySQL: return MySql.CheckDB();
            case SqlTypes.PgSQL: return PgSql.CheckDB();
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// isOnlyOpened is passed through as is; SyncOrderForLine calls the PostgreSQL reader with
    /// false to see every order.
    /// </summary>
    public bool ReadOrders(ref DataBaseClass mDBaseInfo, bool isOnlyOpened)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadOrders(ref mDBaseInfo, isOnlyOpened);
            case SqlTypes.MSSQL: return MsSql.ReadOrders(ref mDBaseInfo, isOnlyOpened);
            case SqlTypes.MySQL: return MySql.ReadOrders(ref mDBaseInfo, isOnlyOpened);
            case SqlTypes.PgSQL: return PgSql.ReadOrders(ref mDBaseInfo, isOnlyOpened);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Записывает задание (ID > 0 - обновление, иначе добавление); возвращает id или -1.
    /// </summary>
    public long UpdateOrders(OrderClass mOrder, bool isUpdateUuids)
    {
        // The SQLite writer takes no isUpdateUuids argument, so the flag has no effect for SQLite.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.UpdateOrders(mOrder);
            case SqlTypes.MSSQL: return MsSql.UpdateOrders(mOrder, isUpdateUuids);
            case SqlTypes.MySQL: return MySql.UpdateOrders(mOrder, isUpdateUuids);
            case SqlTypes.PgSQL: return PgSql.UpdateOrders(mOrder, isUpdateUuids);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Unlike the other engines, the PostgreSQL delete also receives the parent window.
    /// </summary>
    public bool DeleteOrder(long OrderId, bool isDeleteResults)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.DeleteOrder(OrderId, isDeleteResults);
            case SqlTypes.MSSQL: return MsSql.DeleteOrder(OrderId, isDeleteResults);
            case SqlTypes.MySQL: return MySql.DeleteOrder(OrderId, isDeleteResults);
            case SqlTypes.PgSQL: return PgSql.DeleteOrder(mParent, OrderId, isDeleteResults);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Список линий; null при ошибке.
    /// </summary>
    public List<LineInfoClass>? ReadLineInfo()
    {
        // The lines come from sLines, whose connection columns OpenLineDB later uses.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadLines();
            case SqlTypes.MSSQL: return MsSql.ReadLines();
            case SqlTypes.MySQL: return MySql.ReadLines();
            case SqlTypes.PgSQL: return PgSql.ReadLines();
            default: throw NoDataBase();
        }
    }

    public bool UpdateLineInfo(LineInfoClass linfo)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.UpdateLineInfo(linfo);
            case SqlTypes.MSSQL: return MsSql.UpdateLineInfo(linfo);
            case SqlTypes.MySQL: return MySql.UpdateLineInfo(linfo);
            case SqlTypes.PgSQL: return PgSql.UpdateLineInfo(linfo);
            default: throw NoDataBase();
        }
    }

    public bool DeleteLineInfo(long Id)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.DeleteLineInfo(Id);
            case SqlTypes.MSSQL: return MsSql.DeleteLineInfo(Id);
            case SqlTypes.MySQL: return MySql.DeleteLineInfo(Id);
            case SqlTypes.PgSQL: return PgSql.DeleteLineInfo(Id);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Состояние линии (sLines.inWork) в БД линии; меньше 0 - ошибка или линии нет.
    /// </summary>
    public int GetLineWork(int LineId)
    {
        // Only MSSQL and PostgreSQL support this; SQLite and MySQL throw NotSupportedException
        // instead of returning a negative value.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.MSSQL: return MsSql.GetLineWork(LineId);
            case SqlTypes.PgSQL: return PgSql.GetLineWork(LineId);
            case SqlTypes.SQLite:
            case SqlTypes.MySQL: throw NotSupported(nameof(GetLineWork), sqlInfo.DBType);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Занимает линию на время обновления (inWork = 10).
    /// </summary>
    public bool TryBeginLineUpdate(int lineId, string statusText, bool allowFailedRetry = false,
        string failedStatusText = "Ошибка обновления БД", bool allowInterruptedRetry = false)
    {
        // PostgreSQL gets every option. MSSQL supports only the plain form: setting either retry
        // flag throws NotSupportedException instead of returning false, so callers on MSSQL must
        // leave both flags false.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.PgSQL:
                return PgSql.TryBeginLineUpdate(lineId, statusText, allowFailedRetry, failedStatusText, allowInterruptedRetry);
            case SqlTypes.MSSQL:
                if (allowFailedRetry || allowInterruptedRetry)
                    throw NotSupported(nameof(TryBeginLineUpdate) + " (повтор после ошибки)", sqlInfo.DBType);
                return MsSql.TryBeginLineUpdate(lineId, statusText);
            case SqlTypes.SQLite:
            case SqlTypes.MySQL: throw NotSupported(nameof(TryBeginLineUpdate), sqlInfo.DBType);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Pairs with TryBeginLineUpdate and releases the line. UpdateLineReferenceData passes "" as
    /// the status after success and the failure text otherwise.
    /// </summary>
    public bool EndLineUpdate(int lineId, string statusText)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.MSSQL: return MsSql.EndLineUpdate(lineId, statusText);
            case SqlTypes.PgSQL: return PgSql.EndLineUpdate(lineId, statusText);
            case SqlTypes.SQLite:
            case SqlTypes.MySQL: throw NotSupported(nameof(EndLineUpdate), sqlInfo.DBType);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Число свободных кодов ЧЗ задания; -1 при ошибке.
    /// </summary>
    public int GetFreeCriptoCountForOrder(long orderId)
    {
        // The engine classes compute the count; -1 is passed through on error.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.GetFreeCriptoCountForOrder(orderId);
            case SqlTypes.MSSQL: return MsSql.GetFreeCriptoCountForOrder(orderId);
            case SqlTypes.MySQL: return MySql.GetFreeCriptoCountForOrder(orderId);
            case SqlTypes.PgSQL: return PgSql.GetFreeCriptoCountForOrder(orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// The returned table's columns are the input that WriteCriptoCodesForOrder and
    /// MarkCriptoCodesAsUsed expect.
    /// </summary>
    public DataTable? ReadFreeCriptoCodesForOrder(long orderId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadFreeCriptoCodesForOrder(orderId);
            case SqlTypes.MSSQL: return MsSql.ReadFreeCriptoCodesForOrder(orderId);
            case SqlTypes.MySQL: return MySql.ReadFreeCriptoCodesForOrder(orderId);
            case SqlTypes.PgSQL: return PgSql.ReadFreeCriptoCodesForOrder(orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Meant for rows read by ReadFreeCriptoCodesForOrder, for example after they have been copied
    /// to another order.
    /// </summary>
    public bool MarkCriptoCodesAsUsed(DataTable criptoTable)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.MarkCriptoCodesAsUsed(criptoTable);
            case SqlTypes.MSSQL: return MsSql.MarkCriptoCodesAsUsed(criptoTable);
            case SqlTypes.MySQL: return MySql.MarkCriptoCodesAsUsed(criptoTable);
            case SqlTypes.PgSQL: return PgSql.MarkCriptoCodesAsUsed(criptoTable);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Записывает коды ЧЗ (столбцы как у ReadFreeCriptoCodesForOrder) в задание targetOrderId
    /// как свободные; progress получает число записанных кодов.
    /// </summary>
    public bool WriteCriptoCodesForOrder(DataTable criptoTable, long targetOrderId, Guid targetOrderUuid, int lineId, Action<int>? progress = null)
    {
        // The MSSQL writer has no progress callback, so progress is called once after success with
        // the full row count. For 500 rows that is one call with 500, and there is no call at all
        // on failure.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.WriteCriptoCodesForOrder(criptoTable, targetOrderId, targetOrderUuid, lineId, progress);
            case SqlTypes.MSSQL:
                {
                    bool result = MsSql.WriteCriptoCodesForOrder(criptoTable, targetOrderId, targetOrderUuid, lineId);
                    if (result && progress != null && criptoTable != null)
                        progress(criptoTable.Rows.Count);
                    return result;
                }
            case SqlTypes.MySQL: return MySql.WriteCriptoCodesForOrder(criptoTable, targetOrderId, targetOrderUuid, lineId, progress);
            case SqlTypes.PgSQL: return PgSql.WriteCriptoCodesForOrder(criptoTable, targetOrderId, targetOrderUuid, lineId, progress);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Reads fonts straight from the database, whatever the project in memory holds.
    /// </summary>
    public List<Common.GFonts>? ReadFontsFromDb()
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadFontsFromDb();
            case SqlTypes.MSSQL: return MsSql.ReadFontsFromDb();
            case SqlTypes.MySQL: return MySql.ReadFontsFromDb();
            case SqlTypes.PgSQL: return PgSql.ReadFontsFromDb();
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Приводит таблицу шрифтов к списку; возвращает шрифты из БД или null при ошибке.
    /// </summary>
    public List<Common.GFonts>? StoreFonts(List<Common.GFonts> listFonts)
    {
        // Always passes false as the second argument; SyncReferencesToLine calls the PostgreSQL
        // StoreFonts directly with true.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.StoreFonts(listFonts, false);
            case SqlTypes.MSSQL: return MsSql.StoreFonts(listFonts, false);
            case SqlTypes.MySQL: return MySql.StoreFonts(listFonts, false);
            case SqlTypes.PgSQL: return PgSql.StoreFonts(listFonts, false);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Counts are computed by the engine class for the GTIN and order given.
    /// </summary>
    public Common.CriptoStatistic? GetCriptoStatistic(string GTIN, long OrderId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.GetCriptoStatistic(GTIN, OrderId);
            case SqlTypes.MSSQL: return MsSql.GetCriptoStatistic(GTIN, OrderId);
            case SqlTypes.MySQL: return MySql.GetCriptoStatistic(GTIN, OrderId);
            case SqlTypes.PgSQL: return PgSql.GetCriptoStatistic(GTIN, OrderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Выдаёт до Count свободных кодов ЧЗ по GTIN и помечает их использованными; null при ошибке.
    /// </summary>
    public List<GS1_Content>? ReadCodesFromCripto(string GTIN, bool isUsed, int Count)
    {
        // Коды сначала помечаются этим значением isUsed, поэтому оно не должно совпадать
        // ни с флагами 0/1, ни с меткой другой выдачи.
        int marker = Random.Shared.Next(2, int.MaxValue);
        // Random.Shared.Next(2, int.MaxValue) returns 2 to int.MaxValue - 1, because the upper
        // bound is exclusive, so the marker is never 0 or 1.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadCodesFromCripto(GTIN, isUsed, Count, marker);
            case SqlTypes.MSSQL: return MsSql.ReadCodesFromCripto(GTIN, isUsed, Count, marker);
            case SqlTypes.MySQL: return MySql.ReadCodesFromCripto(GTIN, isUsed, Count, marker);
            case SqlTypes.PgSQL: return PgSql.ReadCodesFromCripto(GTIN, isUsed, Count, marker);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Удаляет коды ЧЗ продукта (prodId) или задания (orderId), при isUsedOnly - только
    /// использованные; возвращает число удалённых или -1.
    /// </summary>
    public int DeleteCriptoCodesFromDB(bool isUsedOnly, long prodId, long orderId)
    {
        // Which of prodId and orderId selects the codes is decided by the engine classes.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.DeleteCriptoCodesFromDB(isUsedOnly, prodId, orderId);
            case SqlTypes.MSSQL: return MsSql.DeleteCriptoCodesFromDB(isUsedOnly, prodId, orderId);
            case SqlTypes.MySQL: return MySql.DeleteCriptoCodesFromDB(isUsedOnly, prodId, orderId);
            case SqlTypes.PgSQL: return PgSql.DeleteCriptoCodesFromDB(isUsedOnly, prodId, orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// All three flags are passed on unchanged; the return value is the engine's count.
    /// </summary>
    public int DeleteDoubleCodes(bool isNotUse, bool isNotChecked, bool isRealDelete)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.DeleteDoubleCodes(isNotUse, isNotChecked, isRealDelete);
            case SqlTypes.MSSQL: return MsSql.DeleteDoubleCodes(isNotUse, isNotChecked, isRealDelete);
            case SqlTypes.MySQL: return MySql.DeleteDoubleCodes(isNotUse, isNotChecked, isRealDelete);
            case SqlTypes.PgSQL: return PgSql.DeleteDoubleCodes(isNotUse, isNotChecked, isRealDelete);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// original is the label as read and current the edited one. overwriteChanged is passed on to
    /// decide whether a row changed by someone else may be overwritten.
    /// </summary>
    public Common.DatabaseSaveResult UpdateShildParameters(ShildClass original, ShildClass current, bool overwriteChanged = false)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.UpdateShildParameters(original, current, overwriteChanged);
            case SqlTypes.MSSQL: return MsSql.UpdateShildParameters(original, current, overwriteChanged);
            case SqlTypes.MySQL: return MySql.UpdateShildParameters(original, current, overwriteChanged);
            case SqlTypes.PgSQL: return PgSql.UpdateShildParameters(original, current, overwriteChanged);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Rereads one label from the database by id, which is handy after a save conflict.
    /// </summary>
    public ShildClass? ReloadShildParameters(long shildId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReloadShildParameters(shildId);
            case SqlTypes.MSSQL: return MsSql.ReloadShildParameters(shildId);
            case SqlTypes.MySQL: return MySql.ReloadShildParameters(shildId);
            case SqlTypes.PgSQL: return PgSql.ReloadShildParameters(shildId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Same original/current pattern as UpdateShildParameters, for one printer.
    /// </summary>
    public Common.DatabaseSaveResult UpdatePrinterParameters(PrinterClass original, PrinterClass current, bool overwriteChanged = false)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.UpdatePrinterParameters(original, current, overwriteChanged);
            case SqlTypes.MSSQL: return MsSql.UpdatePrinterParameters(original, current, overwriteChanged);
            case SqlTypes.MySQL: return MySql.UpdatePrinterParameters(original, current, overwriteChanged);
            case SqlTypes.PgSQL: return PgSql.UpdatePrinterParameters(original, current, overwriteChanged);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Rereads one printer by id; null is passed through when the engine returns it.
    /// </summary>
    public PrinterClass? ReloadPrinterParameters(long printerId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReloadPrinterParameters(printerId);
            case SqlTypes.MSSQL: return MsSql.ReloadPrinterParameters(printerId);
            case SqlTypes.MySQL: return MySql.ReloadPrinterParameters(printerId);
            case SqlTypes.PgSQL: return PgSql.ReloadPrinterParameters(printerId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// SyncLineStaff uses this to read the users to copy, and treats null as a read failure.
    /// </summary>
    public List<StaffClass>? ReadStaffForLine(long lineId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.ReadStaffForLine(lineId);
            case SqlTypes.MSSQL: return MsSql.ReadStaffForLine(lineId);
            case SqlTypes.MySQL: return MySql.ReadStaffForLine(lineId);
            case SqlTypes.PgSQL: return PgSql.ReadStaffForLine(lineId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// overwriteConflicts plays the same role as in StoreData.
    /// </summary>
    public Common.DatabaseSaveResult UpdateStaff(List<StaffClass> staff, bool overwriteConflicts)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.UpdateStaff(staff, overwriteConflicts);
            case SqlTypes.MSSQL: return MsSql.UpdateStaff(staff, overwriteConflicts);
            case SqlTypes.MySQL: return MySql.UpdateStaff(staff, overwriteConflicts);
            case SqlTypes.PgSQL: return PgSql.UpdateStaff(staff, overwriteConflicts);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Счётчики результатов задания; null при ошибке.
    /// </summary>
    public ResultCounter_Class? GetResultCounters(Guid orderId)
    {
        // SQLite throws NotSupportedException here, although GetFullResults below is supported for
        // SQLite.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: throw NotSupported(nameof(GetResultCounters), sqlInfo.DBType);
            case SqlTypes.MSSQL: return MsSql.GetResultCounters(orderId);
            case SqlTypes.MySQL: return MySql.GetResultCounters(orderId);
            case SqlTypes.PgSQL: return PgSql.GetResultCounters(orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// The order is identified by its UUID, not by its local id.
    /// </summary>
    public FullResults_Class? GetFullResults(Guid orderId)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.GetFullResults(orderId);
            case SqlTypes.MSSQL: return MsSql.GetFullResults(orderId);
            case SqlTypes.MySQL: return MySql.GetFullResults(orderId);
            case SqlTypes.PgSQL: return PgSql.GetFullResults(orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Удаляет все результаты задания; меньше 0 - ошибка.
    /// </summary>
    public int DeleteFullResults(Guid orderId)
    {
        // The engine's int is returned unchanged, so callers test for a value below 0.
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.DeleteFullResults(orderId);
            case SqlTypes.MSSQL: return MsSql.DeleteFullResults(orderId);
            case SqlTypes.MySQL: return MySql.DeleteFullResults(orderId);
            case SqlTypes.PgSQL: return PgSql.DeleteFullResults(orderId);
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// The engine returns an int and any value &gt;= 0 counts as success, so a write that stores 0
    /// rows still returns true.
    /// </summary>
    public bool WriteResultThread(Settings mParam, List<Results> results)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.WriteResultProcess(mParam, results) >= 0;
            case SqlTypes.MSSQL: return MsSql.WriteResultProcess(mParam, results) >= 0;
            case SqlTypes.MySQL: return MySql.WriteResultProcess(mParam, results) >= 0;
            case SqlTypes.PgSQL: return PgSql.WriteResultProcess(mParam, results) >= 0;
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Same int-to-bool rule as WriteResultThread: 0 counts as success.
    /// </summary>
    public bool WriteRejectThread(Settings mParam, List<Rejecting> rejectings)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.WriteRejectProcess(mParam, rejectings) >= 0;
            case SqlTypes.MSSQL: return MsSql.WriteRejectProcess(mParam, rejectings) >= 0;
            case SqlTypes.MySQL: return MySql.WriteRejectProcess(mParam, rejectings) >= 0;
            case SqlTypes.PgSQL: return PgSql.WriteRejectProcess(mParam, rejectings) >= 0;
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// onlyInsert is passed on unchanged; the result follows the &gt;= 0 success rule.
    /// </summary>
    public bool WriteResBoxesThread(Settings mParam, List<ResultBox> resultBoxes, bool onlyInsert)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.WriteResultBoxProcess(mParam, resultBoxes, onlyInsert) >= 0;
            case SqlTypes.MSSQL: return MsSql.WriteResultBoxProcess(mParam, resultBoxes, onlyInsert) >= 0;
            case SqlTypes.MySQL: return MySql.WriteResultBoxProcess(mParam, resultBoxes, onlyInsert) >= 0;
            case SqlTypes.PgSQL: return PgSql.WriteResultBoxProcess(mParam, resultBoxes, onlyInsert) >= 0;
            default: throw NoDataBase();
        }
    }

    /// <summary>
    /// Pallet counterpart of WriteResBoxesThread, with the same onlyInsert and &gt;= 0 rules.
    /// </summary>
    public bool WriteResPallettThread(Settings mParam, List<ResultPallett> resultPallett, bool onlyInsert)
    {
        switch (sqlInfo.DBType)
        {
            case SqlTypes.SQLite: return Lite.WriteResultPallettProcess(mParam, resultPallett, onlyInsert) >= 0;
            case SqlTypes.MSSQL: return MsSql.WriteResultPallettProcess(mParam, resultPallett, onlyInsert) >= 0;
            case SqlTypes.MySQL: return MySql.WriteResultPallettProcess(mParam, resultPallett, onlyInsert) >= 0;
            case SqlTypes.PgSQL: return PgSql.WriteResultPallettProcess(mParam, resultPallett, onlyInsert) >= 0;
            default: throw NoDataBase();
        }
    }
}
