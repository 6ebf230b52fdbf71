/*
 * Loads and saves staff records against SQL Server, and saves or reloads single label (sShilds)
 * and printer (sPrinter) rows, using optimistic concurrency. Each database method opens its own
 * connection. The save methods run inside a transaction and, unless overwriteConflicts is set, add
 * WHERE conditions that require every touched column to still hold the value first read, so a zero
 * row count signals a conflict. Conflicts are rolled back and reported through
 * Common.DatabaseSaveResult, while exceptions are logged and turned into null or a failed result.
 * The label and printer methods also keep the mShildRestored cached lists in step with what was
 * committed or reloaded, and drop cached entries whose row has vanished.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System;
using System.Data;
using System.Linq;
using lable_redo_v4;
namespace sql_lr4;


internal partial class SQL_MSSQL
{
    /// <summary>
    /// Returns every staff row when lineId is negative, otherwise the rows for that line plus the
    /// rows whose LineID is 0. Returns an empty list when nothing matches. Returns null both on an
    /// exception and on any row whose UniqueID cannot be read as a Guid.
    /// </summary>
    public List<StaffClass>? ReadStaffForLine(long lineId)
    {
        try
        {
            var result = new List<StaffClass>();
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var command = new SqlCommand(
                           lineId < 0
                               ? "SELECT UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate FROM sStaff"
                               : "SELECT UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate FROM sStaff WHERE LineID = 0 OR LineID = @LineID",
                           connection))
                {
                    // The parameter is added in both cases; the unfiltered query simply does not
                    // reference it.
                    command.Parameters.AddWithValue("@LineID", lineId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var uniqueId = GetGuidValue(reader["UniqueID"]);
                            // A single unreadable UniqueID abandons the whole read and returns
                            // null rather than a partial list, since UpdateStaff locates every row
                            // it deletes or updates by UniqueID.
                            if (uniqueId == Guid.Empty)
                            {
                                return null;
                            }

                            // NULL string columns become empty strings, because Convert.ToString
                            // turns DBNull into "". NULL dates fall back to the current local
                            // time. Integer columns go through Convert.ToInt32, which throws on
                            // DBNull and so ends up in the catch.
                            var staff = new StaffClass
                            {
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
                            // Marks the freshly read values as accepted; this is the state
                            // UpdateStaff later reads back through GetOriginalValue and
                            // GetChangedFields for its concurrency checks.
                            staff.AcceptChanges();
                            result.Add(staff);
                        }

                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including connection errors and NULL integer columns, is logged under
            // the method name and reported as null.
            Common.Logging.LogSqlCatch(ex, "ReadStaffForLine");
            return null;
        }
    }

    /// <summary>
    /// Normalises a UniqueID column value: a Guid passes through, a 16-byte array is taken as raw
    /// Guid bytes, and anything else is parsed from its string form. DBNull becomes "" under
    /// Convert.ToString, fails TryParse and yields Guid.Empty, which ReadStaffForLine treats as
    /// unreadable.
    /// </summary>
    private static Guid GetGuidValue(object value)
    {
        if (value is Guid guidValue)
        {
            return guidValue;
        }

        // Byte arrays of any other length fall through to the string parse. Their string form is
        // the type name, so the parse fails and Guid.Empty is returned.
        if (value is byte[] rawValue && rawValue.Length == 16)
        {
            return new Guid(rawValue);
        }

        return Guid.TryParse(Convert.ToString(value), out guidValue)
            ? guidValue
            : Guid.Empty;
    }

    /// <summary>
    /// Writes a batch of edited StaffClass items in one transaction, in three passes: deletes, then
    /// updates, then inserts. The first conflicting delete or update rolls back everything done so
    /// far and returns that single conflict. On success the transaction commits, deleted items are
    /// removed from the caller's list and the remaining items are accepted. Items that are both new
    /// and deleted match none of the passes and are never written.
    /// </summary>
    public Common.DatabaseSaveResult UpdateStaff(List<StaffClass> staff, bool overwriteConflicts)
    {
        var result = new Common.DatabaseSaveResult();
        // The nine user-editable columns. Delete checks compare all of them, and inserts name
        // their parameters after them; UniqueID, EnterDate and CreateDate are handled separately.
        var editableColumns = new[]
        {
            "LineID",
            "StaffLogin",
            "StaffFullName",
            "Comment",
            "pwd",
            "StaffPermission",
            "StaffId",
            "StaffEAN13",
            "StaffField1"
        };
        try
        {
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    // Only rows that already exist in the database (not new) are deleted. Without
                    // overwriteConflicts, the DELETE must also match the original value of every
                    // editable column, so a row changed elsewhere since it was read is left alone.
                    foreach (var item in staff.Where(item => item.IsDeleted && !item.IsNew))
                    {
                        // Each column yields a null-safe equality, e.g. for pwd: ((pwd = @Oldpwd)
                        // OR (pwd IS NULL AND @Oldpwd IS NULL)). A plain = would never match when
                        // both sides are NULL.
                        var concurrencyClause = overwriteConflicts
                            ? ""
                            : " AND " + string.Join(" AND ", editableColumns.Select(column =>
                                $"(({column} = @Old{column}) OR ({column} IS NULL AND @Old{column} IS NULL))"));
                        using (var command = new SqlCommand(
                                   $"DELETE FROM sStaff WHERE UniqueID = @UniqueID{concurrencyClause}",
                                   connection,
                                   transaction))
                        {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                            if (!overwriteConflicts)
                            {
                                foreach (var column in editableColumns)
                                {
                                    command.Parameters.AddWithValue($"@Old{column}", item.GetOriginalValue(column));
                                }
                            }
                            // Zero rows means either the row is already gone or its values differ.
                            // The follow-up SELECT tells the two apart: a missing row is accepted
                            // silently, because the deletion's goal is met, while a row that still
                            // exists is a conflict.
                            if (command.ExecuteNonQuery() == 0)
                            {
                                using var currentCommand = new SqlCommand(
                                    "SELECT StaffLogin FROM sStaff WHERE UniqueID = @UniqueID", connection, transaction);
                                currentCommand.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                                if (currentCommand.ExecuteScalar() != null)
                                {
                                    result.Conflicts.Add(new Common.DatabaseSaveConflict
                                    {
                                        RecordId = item.UniqueId,
                                        RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "",
                                        Fields = { "Запись пользователя" }
                                    });
                                    // The rollback also undoes deletes already executed for
                                    // earlier items in this batch. This conflict carries a single
                                    // fixed text entry in Fields instead of column names.
                                    transaction.Rollback();
                                    return result;
                                }
                            }
                        }
                    }

                    // Existing, non-deleted items are updated only in the columns GetChangedFields
                    // reports. An item with no changes issues no statement at all.
                    foreach (var item in staff.Where(item => !item.IsNew && !item.IsDeleted))
                    {
                        var changedFields = item.GetChangedFields();
                        if (changedFields.Count == 0)
                        {
                            continue;
                        }

                        // Column names are placed in the SQL text, while values go through
                        // parameters. Example with changes to StaffLogin and pwd: SET StaffLogin =
                        // @NewStaffLogin, pwd = @Newpwd. Without overwriteConflicts, the WHERE
                        // adds the null-safe old-value test for those two columns only, so edits
                        // made elsewhere to other columns do not block this update.
                        var assignments = string.Join(", ", changedFields.Select(column => $"{column} = @New{column}"));
                        var concurrencyClause = overwriteConflicts
                            ? ""
                            : " AND " + string.Join(" AND ", changedFields.Select(column =>
                                $"(({column} = @Old{column}) OR ({column} IS NULL AND @Old{column} IS NULL))"));
                        using (var command = new SqlCommand(
                                   $"UPDATE sStaff SET {assignments} WHERE UniqueID = @UniqueID{concurrencyClause}",
                                   connection,
                                   transaction))
                        {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                            foreach (var column in changedFields)
                            {
                                command.Parameters.AddWithValue($"@New{column}", item.GetCurrentValue(column));
                                if (!overwriteConflicts)
                                {
                                    command.Parameters.AddWithValue($"@Old{column}", item.GetOriginalValue(column));
                                }
                            }

                            // A zero row count here is always a conflict. With overwriteConflicts
                            // it can only mean the row no longer exists; without it, the row may
                            // also hold a different value in one of the checked columns. IsDeleted
                            // records which case applies, based on whether the StaffLogin lookup
                            // finds the row.
                            if (command.ExecuteNonQuery() == 0)
                            {
                                using var currentCommand = new SqlCommand(
                                    "SELECT StaffLogin FROM sStaff WHERE UniqueID = @UniqueID", connection, transaction);
                                currentCommand.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                                result.Conflicts.Add(new Common.DatabaseSaveConflict
                                {
                                    RecordId = item.UniqueId,
                                    RecordName = Convert.ToString(item.GetOriginalValue("StaffLogin")) ?? "",
                                    IsDeleted = currentCommand.ExecuteScalar() == null
                                });
                                // The conflict lists the changed column names. The rollback
                                // discards the deletes and any earlier updates from this call.
                                result.Conflicts[^1].Fields.AddRange(changedFields);
                                transaction.Rollback();
                                return result;
                            }
                        }
                    }

                    // New items get a full INSERT with all nine editable columns plus both dates.
                    // The parameter names @LineID, @StaffLogin and so on are built from
                    // editableColumns and must keep matching the VALUES list.
                    foreach (var item in staff.Where(item => item.IsNew && !item.IsDeleted))
                    {
                        using (var command = new SqlCommand(
                                   "INSERT INTO sStaff (UniqueID, LineID, StaffLogin, StaffFullName, Comment, pwd, StaffPermission, StaffId, StaffEAN13, StaffField1, EnterDate, CreateDate) " +
                                   "VALUES (@UniqueID,@LineID,@StaffLogin,@StaffFullName,@Comment,@pwd,@StaffPermission,@StaffId,@StaffEAN13,@StaffField1,@EnterDate,@CreateDate)",
                                   connection,
                                   transaction))
                        {
                            command.Parameters.AddWithValue("@UniqueID", item.UniqueId);
                            foreach (var column in editableColumns)
                            {
                                command.Parameters.AddWithValue($"@{column}", item.GetCurrentValue(column));
                            }
                            command.Parameters.AddWithValue("@EnterDate", item.EnterDate);
                            command.Parameters.AddWithValue("@CreateDate", item.CreateDate);
                            // Inserts have no conflict check. Any database error here lands in the
                            // catch, and the transaction is discarded without a commit.
                            command.ExecuteNonQuery();
                        }
                    }

                    // The commit happens before the in-memory list is touched, so a failed commit
                    // leaves the caller's list exactly as it was.
                    transaction.Commit();
                    // After a successful save, the caller's own list is changed: deleted items are
                    // dropped, and AcceptChanges runs on every remaining item, including the ones
                    // just inserted.
                    staff.RemoveAll(item => item.IsDeleted);
                    foreach (var item in staff)
                    {
                        item.AcceptChanges();
                    }
                    result.Success = true;
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            // Disposing the uncommitted transaction rolls it back, so a failure at any pass leaves
            // the table unchanged. The caller gets a failed result with a fixed message.
            Common.Logging.LogSqlCatch(ex, "UpdateStaff");
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить пользователей в БД.");
        }
    }

    /// <summary>
    /// Saves a label's name and size by diffing original against current. Only the four properties
    /// that differ become SET columns, and unless overwriteConflicts is set, each must still hold
    /// its original value in the row. Returns success without touching the database when nothing
    /// differs.
    /// </summary>
    public Common.DatabaseSaveResult UpdateShildParameters(ShildClass original, ShildClass current, bool overwriteConflicts)
    {
        var result = new Common.DatabaseSaveResult();
        var editableColumns = new List<(string Column, object OriginalValue, object CurrentValue)>();
        // Property-to-column mapping: shildName to ShildName, shildWidth to SizeXmm, shildHeight
        // to SizeYmm, shildGap to Gap.
        if (original.shildName != current.shildName)
        {
            editableColumns.Add(("ShildName", original.shildName, current.shildName));
        }

        if (original.shildWidth != current.shildWidth)
        {
            editableColumns.Add(("SizeXmm", original.shildWidth, current.shildWidth));
        }

        if (original.shildHeight != current.shildHeight)
        {
            editableColumns.Add(("SizeYmm", original.shildHeight, current.shildHeight));
        }

        if (original.shildGap != current.shildGap)
        {
            editableColumns.Add(("Gap", original.shildGap, current.shildGap));
        }
        if (editableColumns.Count == 0)
        {
            result.Success = true;
            return result;
        }

        try
        {
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    var assignments = string.Join(", ",
                        editableColumns.Select(column => $"{column.Column} = @New{column.Column}"));
                    // ShildName is compared after converting both sides to NVARCHAR(MAX), so the
                    // test is done as Unicode text whatever string type the column is declared
                    // with. The other columns use the plain null-safe equality.
                    var concurrencyClause = overwriteConflicts
                        ? ""
                        : " AND " + string.Join(" AND ", editableColumns.Select(column => column.Column == "ShildName"
                            ? $"((CONVERT(NVARCHAR(MAX), {column.Column}) = CONVERT(NVARCHAR(MAX), @Old{column.Column})) OR ({column.Column} IS NULL AND @Old{column.Column} IS NULL))"
                            : $"(({column.Column} = @Old{column.Column}) OR ({column.Column} IS NULL AND @Old{column.Column} IS NULL))"));
                    using (var command = new SqlCommand(
                               $"UPDATE sShilds SET {assignments} WHERE id = @Id{concurrencyClause}",
                               connection,
                               transaction))
                    {
                        // The row is located by current.id; the original object's id is not
                        // consulted.
                        command.Parameters.AddWithValue("@Id", current.id);
                        foreach (var column in editableColumns)
                        {
                            command.Parameters.AddWithValue($"@New{column.Column}", column.CurrentValue);
                            if (!overwriteConflicts)
                            {
                                command.Parameters.AddWithValue($"@Old{column.Column}", column.OriginalValue);
                            }
                        }

                        // A non-zero count means the row was updated. After the commit, the cached
                        // label in mShildRestored with the same id is replaced by a copy of
                        // current, so the cache shows the saved values. If no cached entry has
                        // this id, the cache is left as is.
                        if (command.ExecuteNonQuery() != 0)
                        {
                            transaction.Commit();
                            if (mShildRestored?.shild != null)
                            {
                                var restoredIndex = mShildRestored.shild.FindIndex(item => item.id == current.id);
                                if (restoredIndex >= 0)
                                {
                                    mShildRestored.shild[restoredIndex] = current.Copy(false);
                                }
                            }
                            result.Success = true;
                            return result;
                        }

                        // After zero rows, the ShildName lookup decides whether the label was
                        // deleted elsewhere (no row) or edited elsewhere (row present with
                        // different values).
                        using var currentCommand = new SqlCommand(
                            "SELECT ShildName FROM sShilds WHERE id = @Id", connection, transaction);
                        currentCommand.Parameters.AddWithValue("@Id", current.id);
                        var currentValue = currentCommand.ExecuteScalar();
                        result.Conflicts.Add(new Common.DatabaseSaveConflict
                        {
                            RecordDbId = current.id,
                            RecordName = original.shildName,
                            IsDeleted = currentValue == null
                        });
                        result.Conflicts[^1].Fields.AddRange(editableColumns.Select(column => column.Column));
                        // A vanished label is removed from the cache, together with every cached
                        // field whose ShildID points at it.
                        if (currentValue == null && mShildRestored?.shild != null)
                        {
                            mShildRestored.shild.RemoveAll(item => item.id == current.id);
                            mShildRestored.fields?.RemoveAll(field => field.ShildID == current.id);
                        }
                        // The failed UPDATE changed nothing; the rollback just ends the
                        // transaction before the conflict is returned.
                        transaction.Rollback();
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as a failed result with a fixed message; the
            // uncommitted transaction is discarded on disposal.
            Common.Logging.LogSqlCatch(ex, "UpdateShildParameters");
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры этикетки в БД.");
        }
    }

    /// <summary>
    /// Re-reads one label row by id and returns it, or null when no row has that id or the read
    /// fails. A found row also replaces the cached entry with the same id in mShildRestored.
    /// </summary>
    public ShildClass? ReloadShildParameters(long shildId)
    {
        try
        {
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var command = new SqlCommand(
                           "SELECT id, UniqueID, IsUse, ShildName, SizeXmm, SizeYmm, Gap, PrinterID FROM sShilds WHERE id = @Id",
                           connection))
                {
                    command.Parameters.AddWithValue("@Id", shildId);
                    using (var reader = command.ExecuteReader())
                    {
                        ShildClass? result = null;
                        // Columns are read by position, so the order of the SELECT list must match
                        // the indexes used below. Each helper receives the value together with its
                        // SQL type name.
                        if (reader.Read())
                        {
                            result = new ShildClass
                            {
                                id = GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0)),
                                UniqueId = GetValueGuid(reader.GetValue(1), reader.GetDataTypeName(1)),
                                isUse = GetValueInt(reader.GetValue(2), reader.GetDataTypeName(2)),
                                shildName = Convert.ToString(reader.GetValue(3)) ?? "",
                                shildWidth = GetValueInt(reader.GetValue(4), reader.GetDataTypeName(4)),
                                shildHeight = GetValueInt(reader.GetValue(5), reader.GetDataTypeName(5)),
                                shildGap = GetValueInt(reader.GetValue(6), reader.GetDataTypeName(6)),
                                PrinterID = GetValueLong(reader.GetValue(7), reader.GetDataTypeName(7))
                            };
                        }
                        // When the row is missing, the cached entry is left untouched here; only
                        // UpdateShildParameters removes cached labels whose row has vanished.
                        if (mShildRestored?.shild != null)
                        {
                            var restoredIndex = mShildRestored.shild.FindIndex(item => item.id == shildId);
                            if (result != null && restoredIndex >= 0)
                            {
                                mShildRestored.shild[restoredIndex] = result.Copy(false);
                            }
                        }
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Common.Logging.LogSqlCatch(ex, "ReloadShildParameters");
            return null;
        }
    }

    /// <summary>
    /// Uses the same scheme as UpdateShildParameters for a printer row: up to nine properties are
    /// compared, only the differing ones are written, and success is returned at once when none
    /// differ.
    /// </summary>
    public Common.DatabaseSaveResult UpdatePrinterParameters(PrinterClass original, PrinterClass current, bool overwriteConflicts)
    {
        var result = new Common.DatabaseSaveResult();
        var editableColumns = new List<(string Column, object OriginalValue, object CurrentValue)>();
        if (original.Name != current.Name)
        {
            editableColumns.Add(("PrinterName", original.Name, current.Name));
        }

        if (original.Model != current.Model)
        {
            editableColumns.Add(("PrinterModel", original.Model, current.Model));
        }

        if (original.IP != current.IP)
        {
            editableColumns.Add(("PrinterIP", original.IP, current.IP));
        }

        // Two properties map to differently named columns: PPM is stored in Resolution and
        // PrintMode in Action.
        if (original.PPM != current.PPM)
        {
            editableColumns.Add(("Resolution", original.PPM, current.PPM));
        }

        if (original.Speed != current.Speed)
        {
            editableColumns.Add(("Speed", original.Speed, current.Speed));
        }

        if (original.Density != current.Density)
        {
            editableColumns.Add(("Density", original.Density, current.Density));
        }

        if (original.Direction != current.Direction)
        {
            editableColumns.Add(("Direction", original.Direction, current.Direction));
        }

        if (original.LineID != current.LineID)
        {
            editableColumns.Add(("LineID", original.LineID, current.LineID));
        }

        if (original.PrintMode != current.PrintMode)
        {
            editableColumns.Add(("Action", original.PrintMode, current.PrintMode));
        }
        if (editableColumns.Count == 0)
        {
            result.Success = true;
            return result;
        }

        try
        {
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    var assignments = string.Join(", ",
                        editableColumns.Select(item => $"{item.Column} = @New{item.Column}"));
                    // These three text columns get the NVARCHAR(MAX) conversion in the concurrency
                    // test; every other column uses direct null-safe equality.
                    var legacyTextColumns = new HashSet<string>
                    {
                        "PrinterName", "PrinterModel", "PrinterIP"
                    };
                    // Example: changing only Speed from 4 to 6 yields UPDATE sPrinter SET Speed =
                    // @NewSpeed WHERE id = @Id AND ((Speed = @OldSpeed) OR (Speed IS NULL AND
                    // @OldSpeed IS NULL)), with @NewSpeed 6 and @OldSpeed 4.
                    var concurrencyClause = overwriteConflicts
                        ? ""
                        : " AND " + string.Join(" AND ", editableColumns.Select(item =>
                            legacyTextColumns.Contains(item.Column)
                                ? $"((CONVERT(NVARCHAR(MAX), {item.Column}) = CONVERT(NVARCHAR(MAX), @Old{item.Column})) OR ({item.Column} IS NULL AND @Old{item.Column} IS NULL))"
                                : $"(({item.Column} = @Old{item.Column}) OR ({item.Column} IS NULL AND @Old{item.Column} IS NULL))"));
                    using (var command = new SqlCommand(
                               $"UPDATE sPrinter SET {assignments} WHERE id = @Id{concurrencyClause}",
                               connection,
                               transaction))
                    {
                        command.Parameters.AddWithValue("@Id", current.id);
                        foreach (var item in editableColumns)
                        {
                            command.Parameters.AddWithValue($"@New{item.Column}", item.CurrentValue);
                            if (!overwriteConflicts)
                            {
                                command.Parameters.AddWithValue($"@Old{item.Column}", item.OriginalValue);
                            }
                        }

                        // On success, the cached printer with this id is replaced by
                        // current.Copy() after the commit.
                        if (command.ExecuteNonQuery() != 0)
                        {
                            transaction.Commit();
                            if (mShildRestored?.printer != null)
                            {
                                var restoredIndex = mShildRestored.printer.FindIndex(item => item.id == current.id);
                                if (restoredIndex >= 0)
                                {
                                    mShildRestored.printer[restoredIndex] = current.Copy();
                                }
                            }
                            result.Success = true;
                            return result;
                        }

                        using var currentCommand = new SqlCommand(
                            "SELECT PrinterName FROM sPrinter WHERE id = @Id", connection, transaction);
                        currentCommand.Parameters.AddWithValue("@Id", current.id);
                        // No row here means the printer was deleted elsewhere; a row present means
                        // its checked values changed.
                        var currentValue = currentCommand.ExecuteScalar();
                        result.Conflicts.Add(new Common.DatabaseSaveConflict
                        {
                            RecordDbId = current.id,
                            RecordName = original.Name,
                            IsDeleted = currentValue == null
                        });
                        result.Conflicts[^1].Fields.AddRange(editableColumns.Select(item => item.Column));
                        // A missing row drops the cached printer; unlike labels, no dependent
                        // cached lists are cleared.
                        if (currentValue == null)
                        {
                            mShildRestored?.printer?.RemoveAll(item => item.id == current.id);
                        }
                        transaction.Rollback();
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as a failed result with a fixed message.
            Common.Logging.LogSqlCatch(ex, "UpdatePrinterParameters");
            return Common.DatabaseSaveResult.Fail("Не удалось сохранить параметры принтера в БД.");
        }
    }

    /// <summary>
    /// Re-reads one printer row by id. Returns null when no row has that id or the read fails;
    /// otherwise it also refreshes the cached printer with the same id.
    /// </summary>
    public PrinterClass? ReloadPrinterParameters(long printerId)
    {
        try
        {
            using (var connection = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                connection.Open();
                using (var command = new SqlCommand(
                           "SELECT id, IsUse, PrinterName, PrinterModel, PrinterIP, Resolution, Speed, Density, Direction, LineID, Action FROM sPrinter WHERE id = @Id",
                           connection))
                {
                    command.Parameters.AddWithValue("@Id", printerId);
                    using (var reader = command.ExecuteReader())
                    {
                        // A missing row returns before the cache is touched, so the stale cached
                        // entry stays.
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // Column order in the SELECT must match indexes 0 to 10. IsUse is read
                        // here even though UpdatePrinterParameters never writes it.
                        var result = new PrinterClass
                        {
                            id = GetValueLong(reader.GetValue(0), reader.GetDataTypeName(0)),
                            isUse = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1)),
                            Name = Convert.ToString(reader.GetValue(2)) ?? "",
                            Model = Convert.ToString(reader.GetValue(3)) ?? "",
                            IP = Convert.ToString(reader.GetValue(4)) ?? "",
                            PPM = GetValueInt(reader.GetValue(5), reader.GetDataTypeName(5)),
                            Speed = GetValueInt(reader.GetValue(6), reader.GetDataTypeName(6)),
                            Density = GetValueInt(reader.GetValue(7), reader.GetDataTypeName(7)),
                            Direction = GetValueInt(reader.GetValue(8), reader.GetDataTypeName(8)),
                            LineID = GetValueInt(reader.GetValue(9), reader.GetDataTypeName(9)),
                            PrintMode = GetValueInt(reader.GetValue(10), reader.GetDataTypeName(10))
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
        catch (Exception ex)
        {
            Common.Logging.LogSqlCatch(ex, "ReloadPrinterParameters");
            return null;
        }
    }
}
