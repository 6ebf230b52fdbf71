using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using Common;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Column names of the table as the server reports them, in column order.
        /// </summary>
        private static List<string> ReadColumnNames(SqlConnection sqConnection, string tableName)
        {
            List<string> columns = new List<string>();
            using (SqlCommand command = new SqlCommand("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = @tableName ORDER BY ORDINAL_POSITION", sqConnection))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add((string)reader.GetValue(0));
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// Writes every value whose column (upper-case key) exists in the table, one UPDATE per
        /// column. Columns without a value and values without a column are skipped.
        /// </summary>
        private static void WriteColumns(SqlConnection sqConnection, string tableName, long id, Dictionary<string, object> values)
        {
            foreach (string column in ReadColumnNames(sqConnection, tableName))
            {
                if (!values.TryGetValue(column.ToUpper(), out object value))
                {
                    continue;
                }
                using (SqlCommand command = new SqlCommand($"update {tableName} set {column} = @value where id = @id", sqConnection))
                {
                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes only the columns whose value differs from the snapshot, in one UPDATE. Without
        /// overwriteConflicts the row must still hold the snapshot values of those columns. Returns
        /// 1 when written or when nothing differs; 0 when the row was changed or deleted by someone
        /// else, after adding the conflict to saveResult.
        /// </summary>
        private static int WriteChangedColumns(SqlConnection sqConnection, string tableName, long id,
            Dictionary<string, object> current, Dictionary<string, object> original, bool overwriteConflicts,
            DatabaseSaveResult saveResult, string recordType, string recordName, Guid recordId)
        {
            List<string> changedColumns = ReadColumnNames(sqConnection, tableName)
                .Where(column => current.ContainsKey(column.ToUpper()) && !Equals(current[column.ToUpper()], original[column.ToUpper()]))
                .ToList();
            if (changedColumns.Count == 0)
            {
                return 1;
            }

            string assignments = string.Join(", ", changedColumns.Select(column => $"{column} = @New{column}"));
            // Text columns may be of a legacy TEXT/NTEXT type, which cannot be compared directly,
            // and a NULL one reads back as "".
            string concurrencyClause = overwriteConflicts
                ? ""
                : " AND " + string.Join(" AND ", changedColumns.Select(column => original[column.ToUpper()] is string
                    ? $"(ISNULL(CONVERT(NVARCHAR(MAX), {column}), N'') = @Old{column})"
                    : $"(({column} = @Old{column}) OR ({column} IS NULL AND @Old{column} IS NULL))"));
            using (SqlCommand command = new SqlCommand($"UPDATE {tableName} SET {assignments} WHERE id = @id{concurrencyClause}", sqConnection))
            {
                command.Parameters.AddWithValue("@id", id);
                foreach (string column in changedColumns)
                {
                    command.Parameters.AddWithValue($"@New{column}", current[column.ToUpper()]);
                    if (!overwriteConflicts)
                    {
                        command.Parameters.AddWithValue($"@Old{column}", original[column.ToUpper()]);
                    }
                }
                if (command.ExecuteNonQuery() != 0)
                {
                    return 1;
                }
            }

            bool isDeleted;
            using (SqlCommand command = new SqlCommand($"SELECT count(*) FROM {tableName} WHERE id = @id", sqConnection))
            {
                command.Parameters.AddWithValue("@id", id);
                isDeleted = Convert.ToInt32(command.ExecuteScalar()) == 0;
            }
            DatabaseSaveConflict conflict = new DatabaseSaveConflict
            {
                RecordId = recordId,
                RecordDbId = id,
                RecordType = recordType,
                RecordName = recordName,
                IsDeleted = isDeleted
            };
            conflict.Fields.AddRange(changedColumns);
            saveResult.Conflicts.Add(conflict);
            return 0;
        }
    }
}
