/*
 * Mirrors a reference snapshot of labels, products, label fields and images onto a line's
 * PostgreSQL database, matching rows by UUID rather than by id. SyncReferenceSnapshot first reads
 * the UUID of every existing row and makes sure 8 and 12 ppm printers exist. It then writes
 * labels, products and fields in that order, so products and fields can turn the snapshot's label
 * UUIDs into line ids. Afterwards it merges duplicate-UUID rows into the lowest id, deletes rows
 * missing from the snapshot unless history still refers to them, and rebinds orders to products.
 * currentStep tracks the stage, so any exception becomes a failure result that names where the
 * sync stopped.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using lable_redo_v4;

namespace sql_lr4
{
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Reports problems through the returned result rather than by throwing. Expected problems
        /// return Fail directly, and any exception is caught below and turned into Fail. Only the
        /// duplicate merges run inside transactions; every other statement commits on its own, so
        /// changes made before a failure stay in the line database. progress may be null; when set,
        /// it receives the running object count and a status text.
        /// </summary>
        public ReferenceSyncResult SyncReferenceSnapshot(lable_redo_v4.DataBaseClass _Shild, Action<int, string> progress = null)
        {
            // Used only to report elapsed milliseconds in the failure log.
            DateTime startedAt = DateTime.UtcNow;
            // Updated before each stage and each item, so the catch block can say exactly what was
            // being processed when an exception occurred.
            string currentStep = "подключение к БД линии";
            // Counts labels, products, images and fields together, so the value passed to progress
            // keeps growing across all stages.
            int syncedObjects = 0;
            try
            {
                // The null-conditional also turns a missing ConnectionString object into this
                // error.
                string connectionString = ConnectionString?.GetConnectionString();
                if (connectionString == null)
                    throw new InvalidOperationException("Connection string is not configured");

                using (var db = new NpgsqlConnection(connectionString))
                {
                    // Wait returns false if the open does not finish within the timeout, and the
                    // state check below handles that case. A failed open instead throws out of
                    // Wait and lands in the catch block.
                    db.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (db.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "UpdateReferenceDataPreserveOrders");
                        return ReferenceSyncResult.Fail("Ошибка подключения к БД линии.");
                    }

                    currentStep = "чтение UUID справочников линии";
                    // Maps each table name to UUID → id. Rows are read in id order and only the
                    // first occurrence of a UUID is stored, so each UUID maps to its lowest id.
                    var existingUuids = new Dictionary<string, Dictionary<Guid, long>>();
                    // Each list holds rows that cannot be matched by UUID. KeptId 0 marks an empty
                    // UUID; otherwise KeptId is the lowest id sharing that UUID. Example: ids 5
                    // and 9 both carry UUID X, so the map holds X→5 and the list gets (9, X, 5).
                    var duplicateShildRows = new List<(long Id, Guid Uuid, long KeptId)>();
                    var duplicateProductionRows = new List<(long Id, Guid Uuid, long KeptId)>();
                    var invalidFieldRows = new List<(long Id, Guid Uuid, long KeptId)>();
                    var invalidImageRows = new List<(long Id, Guid Uuid, long KeptId)>();
                    // Table names come only from this fixed array and are concatenated into the
                    // SQL.
                    foreach (var table in new[] { "sShilds", "sProduction", "sFields", "sImage" })
                    {
                        var uuids = new Dictionary<Guid, long>();
                        using (var cmd = new NpgsqlCommand("select id, UniqueID from " + table + " order by id", db))
                        using (var reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            while (reader.Read())
                            {
                                Guid uuid = GetGuidValue(reader.GetValue(1));
                                long existingId = Convert.ToInt64(reader.GetValue(0));
                                // Empty-UUID rows never enter the map, so no snapshot item can
                                // match them and the later stale-row pass never visits them.
                                if (uuid == Guid.Empty)
                                {
                                    if (table == "sShilds")
                                        duplicateShildRows.Add((existingId, uuid, 0));
                                    else if (table == "sProduction")
                                        duplicateProductionRows.Add((existingId, uuid, 0));
                                    else if (table == "sFields")
                                        invalidFieldRows.Add((existingId, uuid, 0));
                                    else
                                        invalidImageRows.Add((existingId, uuid, 0));
                                    continue;
                                }
                                // TryAdd fails on a repeated UUID. The row is then recorded
                                // together with the id already in the map, which is the row to
                                // keep.
                                if (!uuids.TryAdd(uuid, existingId))
                                {
                                    if (table == "sShilds")
                                        duplicateShildRows.Add((existingId, uuid, uuids[uuid]));
                                    else if (table == "sProduction")
                                        duplicateProductionRows.Add((existingId, uuid, uuids[uuid]));
                                    else if (table == "sFields")
                                        invalidFieldRows.Add((existingId, uuid, uuids[uuid]));
                                    else
                                        invalidImageRows.Add((existingId, uuid, uuids[uuid]));
                                }
                            }
                        }
                        existingUuids.Add(table, uuids);
                    }

                    // These sets collect snapshot UUIDs as each item is written. Any existing UUID
                    // missing from them is treated as stale later. Their Add result also catches
                    // UUIDs repeated within the snapshot.
                    var shildUuidsToKeep = new HashSet<Guid>();
                    var productUuidsToKeep = new HashSet<Guid>();
                    var fieldUuidsToKeep = new HashSet<Guid>();
                    var imageUuidsToKeep = new HashSet<Guid>();

                    currentStep = "чтение принтеров линии";
                    List<PrinterClass> currentPrinters = ReadPrinters(db, true);
                    if (currentPrinters == null)
                        return ReferenceSyncResult.Fail("Ошибка чтения списка принтеров линии.");
                    // Keeps the first line printer found for each of the two supported
                    // resolutions; printers with any other resolution are ignored.
                    var currentPrinterIds = new Dictionary<int, long>();
                    foreach (var printer in currentPrinters)
                        if ((printer.PPM == 8 || printer.PPM == 12) && !currentPrinterIds.ContainsKey(printer.PPM))
                            currentPrinterIds[printer.PPM] = printer.id;
                    // A missing 8 or 12 ppm printer is created here, so every label below has a
                    // target printer for its resolution. A non-positive returned id is treated as
                    // failure.
                    foreach (var printerPpm in new[] { 8, 12 })
                    {
                        if (!currentPrinterIds.ContainsKey(printerPpm))
                        {
                            currentStep = $"создание принтера {printerPpm} ppm";
                            long printerId = SyncInsertRow(db, "sPrinter", 0,
                                ("printerName", printerPpm == 8 ? "Принтер_8ppm" : "Принтер_12ppm"),
                                ("resolution", printerPpm),
                                ("isUse", 1));
                            if (printerId <= 0)
                                return ReferenceSyncResult.Fail($"Ошибка создания принтера {printerPpm} ppm в БД линии.");
                            currentPrinterIds[printerPpm] = printerId;
                        }
                    }

                    // Translates snapshot label UUIDs into line ids. Products and fields read it,
                    // which is why labels must be synced first.
                    var shildIdMap = new Dictionary<Guid, long>();
                    if (_Shild.shild != null)
                    {
                        int syncedShilds = 0;
                        int totalShilds = _Shild.shild.Count;
                        // Checked only when the snapshot contains labels, because without source
                        // printers no label's resolution can be found.
                        if (_Shild.printer == null || _Shild.printer.Count == 0)
                            return ReferenceSyncResult.Fail("В исходной БД отсутствуют принтеры для сопоставления разрешения этикеток.");
                        // If a source printer id appears twice, the first entry's PPM wins.
                        var sourcePrinterPpm = new Dictionary<long, int>();
                        foreach (var printer in _Shild.printer)
                            if (!sourcePrinterPpm.ContainsKey(printer.id))
                                sourcePrinterPpm.Add(printer.id, printer.PPM);
                        foreach (var shild in _Shild.shild)
                        {
                            // Labels move between printers by resolution, not by id: source
                            // printer id → its PPM → the line printer with the same PPM. Example:
                            // source printer 3 with PPM 12 maps to currentPrinterIds[12].
                            if (!sourcePrinterPpm.TryGetValue(shild.PrinterID, out int resolution))
                                return ReferenceSyncResult.Fail($"Для этикетки \"{shild.shildName}\" не найден исходный принтер.");
                            if (resolution != 8 && resolution != 12)
                                return ReferenceSyncResult.Fail($"Этикетка \"{shild.shildName}\" использует недопустимое разрешение принтера {resolution} ppm.");
                            if (!currentPrinterIds.TryGetValue(resolution, out long targetPrinter))
                                return ReferenceSyncResult.Fail($"Не найден целевой принтер {resolution} ppm для этикетки \"{shild.shildName}\".");
                            // The clone leaves the snapshot object unchanged. Its Fields list is
                            // emptied because fields are written separately in the field pass
                            // below.
                            var shildToSave = (ShildClass)shild.Clone();
                            shildToSave.Fields = new List<FieldClass>();
                            shildToSave.PrinterID = targetPrinter;
                            currentStep = $"этикетка '{shild.shildName}', UUID={shild.UniqueId}";
                            // The same Add call both validates the UUID and records it as one to
                            // keep. The exception aborts the whole sync through the catch block.
                            if (shild.UniqueId == Guid.Empty || !shildUuidsToKeep.Add(shild.UniqueId))
                                throw new InvalidOperationException("Пустой или повторяющийся UUID этикетки в снимке.");

                            // Passes the id of the line row with this UUID, or 0 when no such row
                            // exists. Only a positive returned id counts as success.
                            long shildId = SyncLabelInsert(db, shildToSave, existingUuids["sShilds"].GetValueOrDefault(shild.UniqueId));
                            if (shildId <= 0)
                                throw new InvalidOperationException("Не удалось сохранить этикетку.");
                            // Add throws if the UUID is already present, but the check above has
                            // already rejected repeats.
                            shildIdMap.Add(shild.UniqueId, shildId);
                            syncedShilds++;
                            syncedObjects++;
                            if (progress != null)
                                progress(syncedObjects, $"Синхронизация этикетки {syncedShilds} из {totalShilds}");
                        }
                    }

                    if (_Shild.productions != null)
                    {
                        int syncedProducts = 0;
                        int totalProducts = _Shild.productions.Count;
                        foreach (lable_redo_v4.ProductionClass prod in _Shild.productions)
                        {
                            // Works on a copy so the snapshot is unchanged. Label references are
                            // switched from UUIDs to line ids; a UUID not among the synced labels,
                            // including an empty one, becomes 0.
                            lable_redo_v4.ProductionClass prod_ = prod.Copy();
                            prod_.ShildID = shildIdMap.GetValueOrDefault(prod.ShildUUID);
                            prod_.ShildResumeID = shildIdMap.GetValueOrDefault(prod.ShildResumeUUID);
                            prod_.ShildPalletID = shildIdMap.GetValueOrDefault(prod.ShildPalletUUID);
                            prod_.ShildBottomID = shildIdMap.GetValueOrDefault(prod.ShildBottomUUID);
                            currentStep = $"продукт '{prod.Name}', UUID={prod.UniqueId}";
                            // Same validation as for labels: an empty or repeated product UUID
                            // aborts the sync.
                            if (prod.UniqueId == Guid.Empty || !productUuidsToKeep.Add(prod.UniqueId))
                                throw new InvalidOperationException("Пустой или повторяющийся UUID продукта в снимке.");
                            if (SyncProductInsert(db, prod_, existingUuids["sProduction"].GetValueOrDefault(prod.UniqueId)) <= 0)
                                throw new InvalidOperationException("Не удалось сохранить продукт.");
                            syncedProducts++;
                            syncedObjects++;
                            if (progress != null)
                                progress(syncedObjects, $"Синхронизация продукта {syncedProducts} из {totalProducts}");
                        }
                    }

                    if (_Shild.fields != null)
                    {
                        int syncedFields = 0;
                        int totalFields = _Shild.fields.Count;
                        int syncedImages = 0;
                        // Counts distinct image UUIDs, because each image is written once even
                        // when several fields share it. The count is used only for progress text
                        // and throttling.
                        int totalImages = _Shild.fields.Where(field => field.fType == FieldTypes.Image && field.image != null).Select(field => field.ImageUUID).Distinct().Count();
                        // Caches the line image id per UUID, so fields sharing an image reuse the
                        // row written for the first of them.
                        var syncedImageIds = new Dictionary<Guid, long>();
                        foreach (lable_redo_v4.FieldClass field in _Shild.fields)
                        {
                            lable_redo_v4.FieldClass field_ = lable_redo_v4.FieldClass.Clone(field);
                            field_.ShildID = shildIdMap.GetValueOrDefault(field.ShildUUID);
                            // Only image fields that carry image data go through image sync; other
                            // fields keep the Addin value they were cloned with.
                            if (field.fType == FieldTypes.Image && field.image != null)
                            {
                                if (!syncedImageIds.TryGetValue(field.ImageUUID, out long imageId))
                                {
                                    currentStep = $"изображение '{field.imageName}', UUID={field.ImageUUID}, размер={field.image.Length} байт";
                                    // The cache check above skips already-seen UUIDs, so in
                                    // practice this rejects only an empty image UUID.
                                    if (field.ImageUUID == Guid.Empty || !imageUuidsToKeep.Add(field.ImageUUID))
                                        throw new InvalidOperationException("Пустой UUID изображения в снимке.");
                                    imageId = SyncImageInsert(db, field.imageName, field.ImageUUID, field.image, existingUuids["sImage"].GetValueOrDefault(field.ImageUUID));
                                    if (imageId <= 0)
                                        throw new InvalidOperationException("Не удалось сохранить изображение.");
                                    syncedImageIds.Add(field.ImageUUID, imageId);
                                    syncedImages++;
                                    syncedObjects++;
                                    // Throttles progress to the first image, the last one, and
                                    // every totalImages/100-th. Example: 250 images gives a step
                                    // of 2; with fewer than 200 the step is 1, so every image is
                                    // reported.
                                    if ((syncedImages == 1 || syncedImages == totalImages || syncedImages % Math.Max(1, totalImages / 100) == 0) && progress != null)
                                        progress(syncedObjects, $"Синхронизация изображения {syncedImages} из {totalImages}");
                                }
                                // Addin stores the line image id. The checked cast throws
                                // OverflowException for ids above int.MaxValue, which aborts the
                                // sync.
                                field_.Addin = checked((int)imageId);
                            }
                            currentStep = $"поле '{field.Name}', UUID={field.UniqueId}";
                            // Field UUIDs are validated the same way; a repeat aborts the sync.
                            if (field.UniqueId == Guid.Empty || !fieldUuidsToKeep.Add(field.UniqueId))
                                throw new InvalidOperationException("Пустой или повторяющийся UUID поля в снимке.");
                            if (SyncFieldInsert(db, field_, existingUuids["sFields"].GetValueOrDefault(field.UniqueId)) <= 0)
                                throw new InvalidOperationException("Не удалось сохранить поле этикетки.");
                            syncedFields++;
                            syncedObjects++;
                            // Uses the same first/last/every-hundredth throttling as images.
                            if ((syncedFields == 1 || syncedFields == totalFields || syncedFields % Math.Max(1, totalFields / 100) == 0) && progress != null)
                                progress(syncedObjects, $"Синхронизация поля {syncedFields} из {totalFields}");
                        }
                    }

                    // Runs after the snapshot labels are written. Those writes targeted the lowest
                    // id per UUID, so the kept row already holds the snapshot data. Rows with
                    // KeptId 0 (empty UUID) are left untouched.
                    foreach (var (id, uuid, keptId) in duplicateShildRows)
                    {
                        if (keptId == 0)
                            continue;
                        currentStep = $"восстановление sShilds, ID={id}, UUID={uuid}";
                        // All reference updates and the delete share one transaction. If the
                        // delete does not remove exactly one row, the throw skips Commit, and
                        // disposing the transaction rolls back the updates too.
                        using (var transaction = db.BeginTransaction())
                        {
                            // These columns match the ones the stale-label reference check looks
                            // at, so afterwards nothing in those columns points at the duplicate
                            // id.
                            foreach (var command in new[]
                            {
                                "update sOrders set ShildId=@keptId where ShildId=@id",
                                "update sOrders set ShildResumeId=@keptId where ShildResumeId=@id",
                                "update sOrders set ShildPallettId=@keptId where ShildPallettId=@id",
                                "update sProduction set ShildNum=@keptId where ShildNum=@id",
                                "update sProduction set ShildResumeID=@keptId where ShildResumeID=@id",
                                "update sProduction set ShildPalletID=@keptId where ShildPalletID=@id",
                                "update sProduction set ShildBottomID=@keptId where ShildBottomID=@id",
                                "update sFields set ShildNum=@keptId where ShildNum=@id"
                            })
                            {
                                using var updateCommand = new NpgsqlCommand(command, db, transaction);
                                updateCommand.Parameters.AddWithValue("@id", id);
                                updateCommand.Parameters.AddWithValue("@keptId", keptId);
                                updateCommand.ExecuteNonQuery();
                            }
                            using var deleteCommand = new NpgsqlCommand("delete from sShilds where id=@id", db, transaction);
                            deleteCommand.Parameters.AddWithValue("@id", id);
                            if (deleteCommand.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException($"Не удалось удалить повторную этикетку ID={id}.");
                            transaction.Commit();
                            Common.Logging.LogSqlCatch($"Этикетка UUID={uuid}: ссылки ID={id} перенесены на ID={keptId}, дубль удалён.", "SyncReferenceSnapshot: восстановление sShilds");
                        }
                    }

                    // The same merge for products, moving references in orders, matrix, box,
                    // pallet and reject rows onto the kept product.
                    foreach (var (id, uuid, keptId) in duplicateProductionRows)
                    {
                        if (keptId == 0)
                            continue;
                        currentStep = $"восстановление sProduction, ID={id}, UUID={uuid}";
                        using (var transaction = db.BeginTransaction())
                        {
                            foreach (var command in new[]
                            {
                                "update sOrders set Production=@keptId where Production=@id",
                                "update DMatrix set Prod=@keptId where Prod=@id",
                                "update sBoxes set ProdId=@keptId where ProdId=@id",
                                "update sPallett set ProdId=@keptId where ProdId=@id",
                                "update sReject set ProductionID=@keptId where ProductionID=@id"
                            })
                            {
                                using var updateCommand = new NpgsqlCommand(command, db, transaction);
                                updateCommand.Parameters.AddWithValue("@id", id);
                                updateCommand.Parameters.AddWithValue("@keptId", keptId);
                                updateCommand.ExecuteNonQuery();
                            }
                            using var deleteCommand = new NpgsqlCommand("delete from sProduction where id=@id", db, transaction);
                            deleteCommand.Parameters.AddWithValue("@id", id);
                            if (deleteCommand.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException($"Не удалось удалить повторный продукт ID={id}.");
                            transaction.Commit();
                            Common.Logging.LogSqlCatch($"Продукт UUID={uuid}: ссылки ID={id} перенесены на ID={keptId}, дубль удалён.", "SyncReferenceSnapshot: восстановление sProduction");
                        }
                    }

                    // Empty-UUID labels and products are kept. They are only counted here so the
                    // log shows how many could not be matched.
                    int labelsWithoutUuid = duplicateShildRows.Count(item => item.KeptId == 0);
                    int productsWithoutUuid = duplicateProductionRows.Count(item => item.KeptId == 0);
                    if (labelsWithoutUuid > 0 || productsWithoutUuid > 0)
                        Common.Logging.LogSqlCatch($"Сохранены записи без UUID: этикеток={labelsWithoutUuid}, продуктов={productsWithoutUuid}; автоматическое сопоставление по UUID невозможно.", "SyncReferenceSnapshot: сохранение истории");

                    // Unlike labels and products, every field row in this list is deleted, whether
                    // its UUID is empty or duplicated, with no reference moves and no transaction.
                    // KeptId 0 in the log means the UUID was empty.
                    foreach (var (id, uuid, keptId) in invalidFieldRows)
                    {
                        currentStep = $"восстановление sFields, ID={id}, UUID={uuid}";
                        using (var cmd = new NpgsqlCommand("delete from sFields where id = @id", db))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            if (cmd.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException($"Не удалось удалить поле с некорректным UUID {uuid}, ID={id}.");
                            Common.Logging.LogSqlCatch($"Удалено лишнее поле ID={id}, UUID={uuid}; сохранён ID={keptId}.", "SyncReferenceSnapshot: восстановление sFields");
                        }
                    }

                    currentStep = "удаление отсутствующих в снимке записей";
                    if (progress != null)
                        progress(syncedObjects, "Удаление записей, отсутствующих в снимке...");
                    int preservedProducts = 0;
                    int preservedLabels = 0;
                    // Order matters. Stale fields and products are deleted before labels, so their
                    // references to labels are gone when labels are checked. Images come last,
                    // after the fields that could point to them.
                    foreach (var (table, uuidsToKeep) in new (string, HashSet<Guid>)[]
                    {
                        ("sFields", fieldUuidsToKeep),
                        ("sProduction", productUuidsToKeep),
                        ("sShilds", shildUuidsToKeep),
                        ("sImage", imageUuidsToKeep),
                    })
                    {
                        // Visits only the lowest id per UUID. Duplicates were already merged, so
                        // their references now point to this id and can cause it to be preserved.
                        foreach (var (uuid, id) in existingUuids[table])
                        {
                            if (uuidsToKeep.Contains(uuid))
                                continue;
                            // Stale fields and images are always deleted. Stale products and
                            // labels are kept if any order, matrix, box, pallet, reject, product
                            // or field row still refers to them.
                            if (table == "sProduction" || table == "sShilds")
                            {
                                // The product check covers the same columns as the product merge;
                                // the label check covers the same columns as the label merge.
                                using (var checkCommand = new NpgsqlCommand(table == "sProduction"
                                    ? "select exists(select 1 from sOrders where Production=@id) or\r\n exists(select 1 from DMatrix where Prod=@id) or\r\n exists(select 1 from sBoxes where ProdId=@id) or\r\n exists(select 1 from sPallett where ProdId=@id) or\r\n exists(select 1 from sReject where ProductionID=@id)"
                                    : "select exists(select 1 from sOrders where ShildId=@id or ShildResumeId=@id or ShildPallettId=@id) or\r\n exists(select 1 from sProduction where ShildNum=@id or ShildResumeID=@id or ShildPalletID=@id or ShildBottomID=@id) or\r\n exists(select 1 from sFields where ShildNum=@id)", db))
                                {
                                    checkCommand.Parameters.AddWithValue("@id", id);
                                    if (Convert.ToBoolean(checkCommand.ExecuteScalar()))
                                    {
                                        // A preserved row stays in the line database but is not in
                                        // the snapshot; it is only counted for the log below.
                                        if (table == "sProduction") preservedProducts++; else preservedLabels++;
                                        continue;
                                    }
                                }
                            }
                            currentStep = $"удаление из {table}, UUID={uuid}";
                            using var cmd = new NpgsqlCommand("delete from " + table + " where id = @id", db);
                            cmd.Parameters.AddWithValue("@id", id);
                            // Deleting anything other than exactly one row aborts the sync.
                            // Deletions already made stay committed.
                            if (cmd.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException("Не удалось удалить устаревшую запись из " + table + ".");
                        }
                    }
                    if (preservedProducts > 0 || preservedLabels > 0)
                        Common.Logging.LogSqlCatch($"Сохранены отсутствующие в снимке записи с историческими ссылками: этикеток={preservedLabels}, продуктов={preservedProducts}.", "SyncReferenceSnapshot: сохранение истории");

                    // Runs after stale fields are deleted. Each listed image row is deleted,
                    // whether its UUID is empty or duplicated.
                    foreach (var (id, uuid, keptId) in invalidImageRows)
                    {
                        currentStep = $"восстановление sImage, ID={id}, UUID={uuid}";
                        using (var cmd = new NpgsqlCommand("delete from sImage where id = @id", db))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            if (cmd.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException($"Не удалось удалить изображение с некорректным UUID {uuid}, ID={id}.");
                            Common.Logging.LogSqlCatch($"Удалено лишнее изображение ID={id}, UUID={uuid}; сохранён ID={keptId}.", "SyncReferenceSnapshot: восстановление sImage");
                        }
                    }

                    currentStep = "сопоставление заданий с продуктами";
                    if (progress != null)
                        progress(syncedObjects, "Восстановление связей заданий с продуктами...");
                    // Runs last, once products are final. Its result is returned as MissingOrders.
                    var missingOrders = RebindOrdersByProdUUID(db);
                    return new ReferenceSyncResult { Success = true, MissingOrders = missingOrders };
                }
            }
            catch (Exception ex)
            {
                // The log gets the full exception, the step, the server and database names and the
                // elapsed time. The caller's message carries only the step and the exception
                // message.
                Common.Logging.LogSqlCatch(ex.ToString(), $"SyncReferenceSnapshot: {currentStep}; БД={ConnectionString?._server}/{ConnectionString?._base}; время={(DateTime.UtcNow - startedAt).TotalMilliseconds} мс");
                return ReferenceSyncResult.Fail($"Синхронизация прервана: {currentStep}. {ex.Message}");
            }
        }
    }
}
