/*
 * Saves edited label rows (sShilds) and printer rows (sPrinter) with an optimistic concurrency
 * check, and keeps the snapshot mShildRestored in step with what was written. Each Update method
 * compares original with current and builds a list of changed columns with their old and new
 * values. It passes that list to UpdateRowParameters, which issues one UPDATE inside a transaction
 * and reports a conflict when no row is hit. On success the matching snapshot entry is replaced by
 * a copy of current; when the row turns out to be gone, it is removed from the snapshot. The
 * Reload methods read one row by id and replace its snapshot entry, so a later isDBChanged
 * compares against what the database now holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Запись параметров одной этикетки или одного принтера с проверкой чужих изменений
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Writes the changed label columns. Unless overwriteConflicts is set, the row is written
        /// only while those columns still hold the original values; otherwise the result carries
        /// a conflict (IsDeleted when the row is gone). The snapshot follows a successful write.
        /// </summary>
        public Common.DatabaseSaveResult UpdateShildParameters(ShildClass original, ShildClass current, bool overwriteConflicts)
        {
            // Only properties that differ go into the list, so unchanged columns are neither
            // written nor checked. Null names become "" on both sides. Example: name "A"→"B" with
            // width, height and gap unchanged gives the single entry ("ShildName", "A", "B").
            var editableColumns = new List<(string Column, object OriginalValue, object CurrentValue)>();
            if (original.shildName != current.shildName)
                editableColumns.Add(("ShildName", original.shildName ?? "", current.shildName ?? ""));
            if (original.shildWidth != current.shildWidth)
                editableColumns.Add(("SizeXmm", original.shildWidth, current.shildWidth));
            if (original.shildHeight != current.shildHeight)
                editableColumns.Add(("SizeYmm", original.shildHeight, current.shildHeight));
            if (original.shildGap != current.shildGap)
                editableColumns.Add(("Gap", original.shildGap, current.shildGap));

            try
            {
                // ShildName is the column used to test whether the row still exists. The original
                // name is what a conflict reports.
                var result = UpdateRowParameters("sShilds", "ShildName", current.id, original.shildName, editableColumns, overwriteConflicts, out bool isDeleted);
                if (result.Success)
                {
                    // With no changed column, UpdateRowParameters succeeds without touching the
                    // database, and the snapshot is left as it is.
                    if (editableColumns.Count > 0 && mShildRestored?.shild != null)
                    {
                        // FindIndex gives -1 when the label is not in the snapshot; then nothing
                        // is replaced.
                        var restoredIndex = mShildRestored.shild.FindIndex(item => item.id == current.id);
                        if (restoredIndex >= 0)
                        {
                            mShildRestored.shild[restoredIndex] = current.Copy(false);
                        }
                    }
                }
                else if (isDeleted && mShildRestored?.shild != null)
                {
                    // The row is gone, so the label and every field whose ShildID points at it
                    // leave the snapshot, which keeps it matching the database.
                    mShildRestored.shild.RemoveAll(item => item.id == current.id);
                    mShildRestored.fields?.RemoveAll(field => field.ShildID == current.id);
                }
                return result;
            }
            catch (Exception e)
            {
                // Any exception is logged and becomes a failed result with a fixed message,
                // including the one thrown when no connection string is configured.
                Common.Logging.LogSqlCatch(e, "PgSQL: UpdateShildParameters");
                return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры этикетки в БД.");
            }
        }

        /// <summary>
        /// Reads the label row again and puts it into the snapshot; null when it is gone or on
        /// error.
        /// </summary>
        public ShildClass? ReloadShildParameters(long shildId)
        {
            try
            {
                // A missing connection string throws here and ends in the catch below, which
                // returns null.
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var connection = new NpgsqlConnection(connStr))
                {
                    connection.Open();
                    // The column order fixes the reader indexes 0–7 used below; adding or moving a
                    // column means shifting those indexes.
                    using (var command = new NpgsqlCommand("SELECT id, UniqueID, IsUse, ShildName, SizeXmm, SizeYmm, Gap, PrinterID FROM sShilds WHERE id = @Id", connection))
                    {
                        command.Parameters.AddWithValue("@Id", shildId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                // When no row has this id, null is returned and the snapshot is
                                // not touched here.
                                return null;
                            }
                            // Each typed helper gets the raw value and the upper-cased PostgreSQL
                            // type name of its column.
                            var result = new ShildClass
                            {
                                id = GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper()),
                                UniqueId = GetValueGuid(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper()),
                                isUse = GetValueInt(reader.GetValue(2), reader.GetDataTypeName(2).ToUpper()),
                                shildName = Convert.ToString(reader.GetValue(3)) ?? "",
                                shildWidth = GetValueInt(reader.GetValue(4), reader.GetDataTypeName(4).ToUpper()),
                                shildHeight = GetValueInt(reader.GetValue(5), reader.GetDataTypeName(5).ToUpper()),
                                shildGap = GetValueInt(reader.GetValue(6), reader.GetDataTypeName(6).ToUpper()),
                                PrinterID = GetValueLong(reader.GetValue(7), reader.GetDataTypeName(7).ToUpper())
                            };
                            if (mShildRestored?.shild != null)
                            {
                                var restoredIndex = mShildRestored.shild.FindIndex(item => item.id == shildId);
                                if (restoredIndex >= 0)
                                {
                                    // Replacing only an existing entry means a label missing from
                                    // the snapshot is not added by a reload.
                                    mShildRestored.shild[restoredIndex] = result.Copy(false);
                                }
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReloadShildParameters");
                return null;
            }
        }

        /// <summary>
        /// Same as UpdateShildParameters for the printer columns.
        /// </summary>
        public Common.DatabaseSaveResult UpdatePrinterParameters(PrinterClass original, PrinterClass current, bool overwriteConflicts)
        {
            // The printer properties map to differently named columns: PPM is stored in Resolution
            // and PrintMode in Action. Null strings become "" as for labels.
            var editableColumns = new List<(string Column, object OriginalValue, object CurrentValue)>();
            if (original.Name != current.Name)
                editableColumns.Add(("PrinterName", original.Name ?? "", current.Name ?? ""));
            if (original.Model != current.Model)
                editableColumns.Add(("PrinterModel", original.Model ?? "", current.Model ?? ""));
            if (original.IP != current.IP)
                editableColumns.Add(("PrinterIP", original.IP ?? "", current.IP ?? ""));
            if (original.PPM != current.PPM)
                editableColumns.Add(("Resolution", original.PPM, current.PPM));
            if (original.Speed != current.Speed)
                editableColumns.Add(("Speed", original.Speed, current.Speed));
            if (original.Density != current.Density)
                editableColumns.Add(("Density", original.Density, current.Density));
            if (original.Direction != current.Direction)
                editableColumns.Add(("Direction", original.Direction, current.Direction));
            if (original.LineID != current.LineID)
                editableColumns.Add(("LineID", original.LineID, current.LineID));
            if (original.PrintMode != current.PrintMode)
                editableColumns.Add(("Action", original.PrintMode, current.PrintMode));

            try
            {
                // PrinterName is the column used to tell a deleted row from a changed one. The
                // original Name is the name a conflict reports.
                var result = UpdateRowParameters("sPrinter", "PrinterName", current.id, original.Name, editableColumns, overwriteConflicts, out bool isDeleted);
                if (result.Success)
                {
                    if (editableColumns.Count > 0 && mShildRestored?.printer != null)
                    {
                        var restoredIndex = mShildRestored.printer.FindIndex(item => item.id == current.id);
                        if (restoredIndex >= 0)
                        {
                            // The printer copy is made with Copy() without an argument, unlike
                            // Copy(false) for labels.
                            mShildRestored.printer[restoredIndex] = current.Copy();
                        }
                    }
                }
                else if (isDeleted)
                {
                    // Only the printer leaves the snapshot; labels that still carry its id in
                    // PrinterID stay.
                    mShildRestored?.printer?.RemoveAll(item => item.id == current.id);
                }
                return result;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: UpdatePrinterParameters");
                return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры принтера в БД.");
            }
        }

        /// <summary>
        /// Reads the printer row again and puts it into the snapshot; null when it is gone or on
        /// error.
        /// </summary>
        public PrinterClass? ReloadPrinterParameters(long printerId)
        {
            try
            {
                string connStr = ConnectionString?.GetConnectionString()
                    ?? throw new InvalidOperationException("Connection string is not configured");
                using (var connection = new NpgsqlConnection(connStr))
                {
                    connection.Open();
                    // Eleven columns map to reader indexes 0–10. Unlike the label query, no
                    // UniqueID is read.
                    using (var command = new NpgsqlCommand("SELECT id, IsUse, PrinterName, PrinterModel, PrinterIP, Resolution, Speed, Density, Direction, LineID, Action FROM sPrinter WHERE id = @Id", connection))
                    {
                        command.Parameters.AddWithValue("@Id", printerId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                return null;
                            }
                            var result = new PrinterClass
                            {
                                id = GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0).ToUpper()),
                                isUse = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper()),
                                Name = Convert.ToString(reader.GetValue(2)) ?? "",
                                Model = Convert.ToString(reader.GetValue(3)) ?? "",
                                IP = Convert.ToString(reader.GetValue(4)) ?? "",
                                PPM = GetValueInt(reader.GetValue(5), reader.GetDataTypeName(5).ToUpper()),
                                Speed = GetValueInt(reader.GetValue(6), reader.GetDataTypeName(6).ToUpper()),
                                Density = GetValueInt(reader.GetValue(7), reader.GetDataTypeName(7).ToUpper()),
                                Direction = GetValueInt(reader.GetValue(8), reader.GetDataTypeName(8).ToUpper()),
                                LineID = GetValueInt(reader.GetValue(9), reader.GetDataTypeName(9).ToUpper()),
                                PrintMode = GetValueInt(reader.GetValue(10), reader.GetDataTypeName(10).ToUpper())
                            };
                            if (mShildRestored?.printer != null)
                            {
                                var restoredIndex = mShildRestored.printer.FindIndex(item => item.id == printerId);
                                if (restoredIndex >= 0)
                                {
                                    mShildRestored.printer[restoredIndex] = result.Copy();
                                }
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "PgSQL: ReloadPrinterParameters");
                return null;
            }
        }

        /// <summary>
        /// One UPDATE of the given columns of row id in one transaction. Without overwriteConflicts
        /// each column must still hold its original value; when no row is hit the result carries a
        /// conflict and isDeleted tells whether the row is gone. No column to write is a success.
        /// </summary>
        private Common.DatabaseSaveResult UpdateRowParameters(string table, string nameColumn, long id, string recordName,
            List<(string Column, object OriginalValue, object CurrentValue)> editableColumns, bool overwriteConflicts, out bool isDeleted)
        {
            // isDeleted is set before any return because it is an out parameter. The early-success
            // path reports it as false.
            var result = new Common.DatabaseSaveResult();
            isDeleted = false;
            // With no column to write, no connection is opened at all.
            if (editableColumns.Count == 0)
            {
                result.Success = true;
                return result;
            }

            // Unlike the public methods, this one does not catch. A missing connection string or a
            // database error goes to the caller, whose catch turns it into a failed result.
            string connStr = ConnectionString?.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured");
            using (var connection = new NpgsqlConnection(connStr))
            {
                connection.Open();
                // The UPDATE and the existence check that follows run in one transaction on one
                // connection. A hit is committed; a miss is rolled back.
                using (var transaction = connection.BeginTransaction())
                {
                    // Column names go into the SQL text, and values go in as parameters. Example
                    // for width 100→120 and gap 2→3: "SizeXmm = @NewSizeXmm, Gap = @NewGap".
                    var assignments = string.Join(", ", editableColumns.Select(item => $"{item.Column} = @New{item.Column}"));
                    // For the same example the clause is " AND SizeXmm IS NOT DISTINCT FROM
                    // @OldSizeXmm AND Gap IS NOT DISTINCT FROM @OldGap". IS NOT DISTINCT FROM
                    // treats NULL as equal to NULL, where = would never match a NULL column.
                    var concurrencyClause = overwriteConflicts
                        ? ""
                        : " AND " + string.Join(" AND ", editableColumns.Select(item => $"{item.Column} IS NOT DISTINCT FROM @Old{item.Column}"));
                    using (var command = new NpgsqlCommand($"UPDATE {table} SET {assignments} WHERE id = @Id{concurrencyClause}", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@Id", id);
                        foreach (var item in editableColumns)
                        {
                            command.Parameters.AddWithValue($"@New{item.Column}", item.CurrentValue);
                            // @Old parameters are added only when the clause refers to them.
                            if (!overwriteConflicts)
                            {
                                command.Parameters.AddWithValue($"@Old{item.Column}", item.OriginalValue);
                            }
                        }

                        // A nonzero count means the id exists and, when checked, every changed
                        // column still held its original value. This is the only place the
                        // transaction commits.
                        if (command.ExecuteNonQuery() != 0)
                        {
                            transaction.Commit();
                            result.Success = true;
                            return result;
                        }
                    }

                    // No row was hit: either the row is gone, or another writer changed a checked
                    // column. With overwriteConflicts the first case is the only one. Reading the
                    // name column tells them apart.
                    using (var currentCommand = new NpgsqlCommand($"SELECT {nameColumn} FROM {table} WHERE id = @Id", connection, transaction))
                    {
                        currentCommand.Parameters.AddWithValue("@Id", id);
                        // ExecuteScalar gives null only when no row is returned. A row whose name
                        // is NULL yields DBNull, so it counts as present.
                        isDeleted = currentCommand.ExecuteScalar() == null;
                    }
                    // One conflict record describes the whole row. IsDeleted lets callers drop the
                    // row instead of offering a merge.
                    result.Conflicts.Add(new Common.DatabaseSaveConflict
                    {
                        RecordDbId = id,
                        RecordName = recordName ?? "",
                        IsDeleted = isDeleted
                    });
                    // Fields lists every column the UPDATE tried to write, not only those another
                    // writer changed. [^1] is the record just added.
                    result.Conflicts[^1].Fields.AddRange(editableColumns.Select(item => item.Column));
                    // Nothing was written, and the transaction is ended before the result goes
                    // back.
                    transaction.Rollback();
                    return result;
                }
            }
        }
    }
}
