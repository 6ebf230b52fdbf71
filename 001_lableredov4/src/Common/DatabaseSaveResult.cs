/*
 * Carries the outcome of a database save: a success flag, an error text, and conflicts that each
 * name a record, whether it was deleted, and its field names.
 */
using System;
using System.Collections.Generic;

namespace Common;

public class DatabaseSaveResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = "";
    public List<DatabaseSaveConflict> Conflicts { get; } = new();

    /// <summary>
    /// Success keeps its default value, false.
    /// </summary>
    public static DatabaseSaveResult Fail(string message) => new()
    {
        ErrorMessage = message
    };
}

public class DatabaseSaveConflict
{
    public Guid RecordId { get; set; }
    public long RecordDbId { get; set; }
    public string RecordType { get; set; } = "";
    public string RecordName { get; set; } = "";
    public bool IsDeleted { get; set; }
    public List<string> Fields { get; } = new();
}
