using MySql.Data.MySqlClient;
using System.Data.Common;

namespace sql_lr4
{
    /// <summary>
    /// Результат синхронизации таблицы пользователей между двумя базами данных.
    /// </summary>
    public class StaffSyncResult
    {
        /// <summary>
        /// Defaults to false, so a result from Fail or a bare constructor reports failure until a
        /// caller sets it to true.
        /// </summary>
        public bool Success { get; set; }

        // Текст ошибки, если Success == false.
        public string ErrorMessage { get; set; } = "";

        public int Inserted { get; set; }

        public int Updated { get; set; }

        public int Deleted { get; set; }

        public static StaffSyncResult Fail(string message)
        {
            // Counters stay zero on failure.
            return new StaffSyncResult { ErrorMessage = message };
        }
    }
}
