using System;
using System.Collections.Generic;
using System.Linq;
using lable_redo_v4;

namespace sql_lr4;

/// <summary>
/// Обмен с БД линий (только PostgreSQL): снимки справочников и заданий, синхронизация.
/// </summary>
public partial class SQL_Data
{
    private const string ReferenceStatus = "Справочники";
    private const string ReferenceFailedStatus = "Ошибка справочников";

    /// <summary>
    /// Подключение к БД линии; имя БД линии приводится к нижнему регистру, как в окнах линий.
    /// </summary>
    private SQL_PgSQL OpenLineDB(LineInfoClass lineInfo)
    {
        if (!string.Equals(lineInfo.TypeDB, "PGSQL", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Синхронизация поддерживает только PostgreSQL линии.");
        return new SQL_PgSQL(mParent, lineInfo.IP_Address, lineInfo.DBase.ToLower(), lineInfo.Login, lineInfo.Pwd);
    }

    /// <summary>
    /// Оставляет в shild.orders только выбранные задания и проверяет, что их можно передать на линию:
    /// у задания есть UUID, его продукт и этикетки есть в снимке и имеют UUID. ProdUUId задания
    /// заполняется из продукта.
    /// </summary>
    public ReferenceSyncResult PrepareTaskSnapshot(DataBaseClass shild, HashSet<long> orderIds)
    {
        if (shild?.orders == null || shild.productions == null || shild.shild == null)
            return ReferenceSyncResult.Fail("Не удалось прочитать задания или справочники исходной БД.");

        shild.orders = shild.orders.Where(order => orderIds.Contains(order.ID)).ToList();
        var result = new ReferenceSyncResult();
        foreach (var id in orderIds)
            if (!shild.orders.Any(order => order.ID == id))
                result.MissingOrders.Add(id.ToString());
        if (result.MissingOrders.Count > 0)
        {
            result.ErrorMessage = "Выбранные задания не найдены в исходной БД: " + string.Join(", ", result.MissingOrders);
            return result;
        }

        foreach (var order in shild.orders)
        {
            if (order.UniqueId == Guid.Empty)
                return ReferenceSyncResult.Fail($"Задание {order.OrderName} не имеет UUID.");

            var product = shild.productions.FirstOrDefault(p => p.ID == order.ProductionId && !p.isDeleted);
            if (product == null)
                return ReferenceSyncResult.Fail($"Продукт задания {order.OrderName} не найден в исходной БД.");
            if (product.UniqueId == Guid.Empty)
                return ReferenceSyncResult.Fail($"Продукт «{product.Name}» задания {order.OrderName} не имеет UUID. Синхронизируйте справочники.");
            order.ProdUUId = product.UniqueId;

            foreach (var labelId in new long[] { order.ShildId, order.ShildResumeId, order.ShildPallettId })
            {
                if (labelId <= 0)
                    continue;
                var label = shild.shild.FirstOrDefault(s => s.id == labelId && !s.isDeleted);
                if (label == null)
                    return ReferenceSyncResult.Fail($"Этикетка задания {order.OrderName} не найдена в исходной БД.");
                if (label.UniqueId == Guid.Empty)
                    return ReferenceSyncResult.Fail($"Этикетка «{label.shildName}» задания {order.OrderName} не имеет UUID. Синхронизируйте справочники.");
            }
        }

        result.Success = true;
        return result;
    }

    /// <summary>
    /// Записывает задание в БД линии (эта БД): новое добавляется, уже переданное (тот же UUID)
    /// обновляется с сохранением счётчиков линии. Продукт и этикетки сопоставляются по UUID
    /// (labelUuids: основная, групповая, паллетная). Возвращает id задания в БД линии;
    /// при ошибке - исключение.
    /// </summary>
    public long SyncOrderForLine(OrderClass order, Guid[] labelUuids, int lineId)
    {
        if (sqlInfo.DBType != SqlTypes.PgSQL)
            throw NotSupported(nameof(SyncOrderForLine), sqlInfo.DBType);

        var lineDB = PgSql.RestoreData();
        if (lineDB == null)
            throw new InvalidOperationException("Не удалось прочитать справочники БД линии.");
        var lineOrders = new DataBaseClass();
        if (!PgSql.ReadOrders(ref lineOrders, false) || lineOrders.orders == null)
            throw new InvalidOperationException("Не удалось прочитать задания БД линии.");

        var existing = lineOrders.orders.FirstOrDefault(o => o.UniqueId == order.UniqueId);
        OrderClass lineOrder;
        if (existing != null)
        {
            lineOrder = order.Copy(false);
            lineOrder.ID = existing.ID;
            lineOrder.BoxCount = existing.BoxCount;
            lineOrder.WeightCurrent = existing.WeightCurrent;
        }
        else
            lineOrder = order.Copy(true);
        lineOrder.LineID = lineId;

        var labelIds = new long[3];
        for (int i = 0; i < labelIds.Length; i++)
        {
            if (labelUuids == null || i >= labelUuids.Length || labelUuids[i] == Guid.Empty)
                continue;
            var label = lineDB.shild?.FirstOrDefault(s => s.UniqueId == labelUuids[i]);
            if (label == null)
                throw new InvalidOperationException($"Этикетка задания {order.OrderName} отсутствует в БД линии. Синхронизируйте справочники.");
            labelIds[i] = label.id;
        }
        lineOrder.ShildId = (int)labelIds[0];
        lineOrder.ShildResumeId = (int)labelIds[1];
        lineOrder.ShildPallettId = (int)labelIds[2];

        lineOrder.ProductionId = 0;
        if (order.ProdUUId != Guid.Empty)
        {
            var product = lineDB.productions?.FirstOrDefault(p => p.UniqueId == order.ProdUUId);
            if (product == null)
                throw new InvalidOperationException($"Продукт задания {order.OrderName} отсутствует в БД линии. Синхронизируйте справочники.");
            lineOrder.ProductionId = product.ID;
        }

        long remoteId = PgSql.UpdateOrders(lineOrder, true);
        if (remoteId <= 0)
            throw new InvalidOperationException($"Не удалось записать задание {order.OrderName} в БД линии.");
        return remoteId;
    }

    /// <summary>
    /// Снимок справочников для линии, прочитанный из БД (не из окна): требует сохранённого проекта
    /// и UUID у этикеток, продуктов и полей.
    /// </summary>
    public ReferenceSyncResult PrepareReferenceSnapshot(DataBaseClass source, out DataBaseClass snapshot)
    {
        snapshot = null!;
        if (source != null && !isDBChanged(source))
            return ReferenceSyncResult.Fail("В проекте есть несохранённые изменения. Сохраните проект перед синхронизацией.");

        // Отдельное подключение, чтобы чтение снимка не меняло базовую копию проекта.
        var reader = sqlInfo.DBType == SqlTypes.SQLite
            ? new SQL_Data(mParent, sqlInfo.DBFile)
            : new SQL_Data(mParent, sqlInfo.DBServer, sqlInfo.DBFile, sqlInfo.DBUser, sqlInfo.DBPWD, sqlInfo.DBType);
        var data = reader.RestoreData(out string log);
        if (data == null)
            return ReferenceSyncResult.Fail(string.IsNullOrWhiteSpace(log) ? "Не удалось прочитать исходную БД." : "Не удалось прочитать исходную БД: " + log);

        data.shild = data.shild?.Where(s => !s.isDeleted).ToList() ?? new List<ShildClass>();
        data.productions = data.productions?.Where(p => !p.isDeleted).ToList() ?? new List<ProductionClass>();
        data.fields = data.fields?.Where(f => !f.isDeleted).ToList() ?? new List<FieldClass>();
        data.gfonts = data.gfonts?.Where(f => !f.isDeleted).ToList() ?? new List<Common.GFonts>();

        if (data.shild.Any(s => s.UniqueId == Guid.Empty) || data.shild.Select(s => s.UniqueId).Distinct().Count() != data.shild.Count)
            return ReferenceSyncResult.Fail("В исходной БД есть этикетки без UUID или с повторяющимся UUID.");
        if (data.productions.Any(p => p.UniqueId == Guid.Empty) || data.productions.Select(p => p.UniqueId).Distinct().Count() != data.productions.Count)
            return ReferenceSyncResult.Fail("В исходной БД есть продукты без UUID или с повторяющимся UUID.");
        if (data.fields.Any(f => f.UniqueId == Guid.Empty) || data.fields.Select(f => f.UniqueId).Distinct().Count() != data.fields.Count)
            return ReferenceSyncResult.Fail("В исходной БД есть поля этикеток без UUID или с повторяющимся UUID.");

        // The line links products and fields to labels by these UUIDs. They are set from the ids,
        // as PgSQL's UpdateAllUUIDs does, since MySQL does not keep the UUID links.
        Guid LabelUuid(long id) => data.shild.FirstOrDefault(s => s.id == id)?.UniqueId ?? Guid.Empty;
        foreach (var p in data.productions)
            (p.ShildUUID, p.ShildResumeUUID, p.ShildPalletUUID, p.ShildBottomUUID) =
                (LabelUuid(p.ShildID), LabelUuid(p.ShildResumeID), LabelUuid(p.ShildPalletID), LabelUuid(p.ShildBottomID));
        foreach (var f in data.fields)
            f.ShildUUID = LabelUuid(f.ShildID);

        snapshot = data;
        return new ReferenceSyncResult { Success = true };
    }

    /// <summary>
    /// Переносит снимок справочников (этикетки, продукты, поля, изображения, при isUpdateFonts -
    /// шрифты) в БД линии. Линия занимается на время обновления и освобождается в конце.
    /// progress получает число перенесённых объектов и текст.
    /// </summary>
    public ReferenceSyncResult UpdateLineReferenceData(DataBaseClass snapshot, LineInfoClass lineInfo, bool isUpdateFonts,
        bool isUpdateSchema, bool allowInterruptedRetry, Action<int, string>? progress = null)
    {
        if (snapshot == null || lineInfo == null)
            return ReferenceSyncResult.Fail("Нет данных для синхронизации.");

        SQL_PgSQL lineDB;
        try
        {
            lineDB = OpenLineDB(lineInfo);
        }
        catch (NotSupportedException ex)
        {
            return ReferenceSyncResult.Fail(ex.Message);
        }

        if (!lineDB.TryBeginLineUpdate(lineInfo.LineId, ReferenceStatus, true, ReferenceFailedStatus, allowInterruptedRetry))
            return ReferenceSyncResult.Fail("Линия занята или не найдена в БД линии. Синхронизация невозможна.");

        ReferenceSyncResult result = ReferenceSyncResult.Fail("Синхронизация прервана.");
        bool isEnded;
        try
        {
            result = SyncReferencesToLine(lineDB, snapshot, isUpdateFonts, isUpdateSchema, progress);
        }
        finally
        {
            isEnded = lineDB.EndLineUpdate(lineInfo.LineId, result.Success ? "" : ReferenceFailedStatus);
        }
        if (!isEnded && result.Success)
            return ReferenceSyncResult.Fail("Не удалось установить итоговый статус линии.");
        return result;
    }

    private static ReferenceSyncResult SyncReferencesToLine(SQL_PgSQL lineDB, DataBaseClass snapshot, bool isUpdateFonts,
        bool isUpdateSchema, Action<int, string>? progress)
    {
        if (isUpdateSchema && !lineDB.CheckDB())
            return ReferenceSyncResult.Fail("Не удалось обновить структуру БД линии.");

        int synced = 0;
        var result = lineDB.SyncReferenceSnapshot(snapshot, (count, text) =>
        {
            synced = count;
            progress?.Invoke(count, text);
        });
        if (!result.Success || !isUpdateFonts)
            return result;

        // Шрифты линии заменяются шрифтами снимка целиком: id из исходной БД в БД линии
        // ничего не значат, поэтому все шрифты записываются как новые.
        var fonts = (snapshot.gfonts ?? new List<Common.GFonts>())
            .Where(font => !font.isDeleted)
            .Select(font =>
            {
                var copy = font.Copy();
                copy.id = 0;
                copy.isUpdate = false;
                return copy;
            })
            .ToList();
        progress?.Invoke(synced, "Синхронизация шрифтов...");
        if (lineDB.StoreFonts(fonts, true) == null)
            return ReferenceSyncResult.Fail("Справочники перенесены, но не удалось обновить шрифты БД линии.");
        progress?.Invoke(synced + fonts.Count, $"Синхронизация шрифтов {fonts.Count} из {fonts.Count}");
        result.IsFontsUpdated = true;
        return result;
    }

    /// <summary>
    /// Переносит пользователей линии (и общих, LineID = 0) из этой БД в БД линии.
    /// </summary>
    public StaffSyncResult SyncLineStaff(LineInfoClass lineInfo)
    {
        if (lineInfo == null)
            return StaffSyncResult.Fail("Линия не задана.");
        var staff = ReadStaffForLine(lineInfo.LineId);
        if (staff == null)
            return StaffSyncResult.Fail("Не удалось прочитать пользователей основной БД.");
        try
        {
            return OpenLineDB(lineInfo).SyncStaffForLine(staff, lineInfo.LineId);
        }
        catch (NotSupportedException ex)
        {
            return StaffSyncResult.Fail(ex.Message);
        }
    }
}
