using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Результат сохранения данных в базу.
    ///
    /// Содержит признак успеха, причину ошибки и перечень конфликтов.
    /// </summary>
    public class DatabaseSaveResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// Read-only reference: callers add conflicts to this list and cannot replace it, so it is
        /// never null.
        /// </summary>
        public List<DatabaseSaveConflict> Conflicts { get; } = new List<DatabaseSaveConflict>();

        public static DatabaseSaveResult Fail(string message)
        {
            // Success stays false and Conflicts stays empty; only the message is set.
            return new DatabaseSaveResult { ErrorMessage = message };
        }
    }

    /// <summary>
    /// Информация о записи, для которой обновление не выполнено из-за конфликта.
    /// </summary>
    public class DatabaseSaveConflict
    {
        public Guid RecordId { get; set; }
        public long RecordDbId { get; set; }
        public string RecordType { get; set; } = "";
        public string RecordName { get; set; } = "";
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Holds database column names such as "StaffLogin", matching the names returned by
        /// StaffClass.GetChangedFields.
        /// </summary>
        public List<string> Fields { get; } = new List<string>();
    }
}
