using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;

namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        /// <summary>
        /// Column names of the table in the current database, in column order. The table name is
        /// matched without regard to case.
        /// </summary>
        private static List<string> ReadColumnNames(MySqlConnection sqConnection, string tableName)
        {
            List<string> columns = new List<string>();
            using (MySqlCommand command = new MySqlCommand("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND lower(TABLE_NAME) = lower(@tableName) ORDER BY ORDINAL_POSITION", sqConnection))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(GetValueString(reader.GetValue(0)));
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// Writes only the columns whose value differs from the snapshot, in one UPDATE. Without
        /// overwriteConflicts the row must still hold the snapshot values of those columns. Returns
        /// 1 when written or when nothing differs; 0 when the row was changed or deleted by someone
        /// else, after adding the conflict to saveResult.
        /// </summary>
        private static int WriteChangedColumns(MySqlConnection sqConnection, string tableName, long id,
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
            // A NULL text column reads back as "", so it is compared as "".
            string concurrencyClause = overwriteConflicts
                ? ""
                : " AND " + string.Join(" AND ", changedColumns.Select(column => original[column.ToUpper()] is string
                    ? $"(IFNULL({column}, '') = @Old{column})"
                    : $"({column} <=> @Old{column})"));
            using (MySqlCommand command = new MySqlCommand($"UPDATE {tableName} SET {assignments} WHERE id = @id{concurrencyClause}", sqConnection))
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
                // MySql.Data reports matched rows, so a row that already holds the new values
                // still counts as written.
                if (command.ExecuteNonQuery() != 0)
                {
                    return 1;
                }
            }

            bool isDeleted;
            using (MySqlCommand command = new MySqlCommand($"SELECT count(*) FROM {tableName} WHERE id = @id", sqConnection))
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

        /// <summary>
        /// Column values of a product keyed by upper-case column name, as ProductionUpdate writes
        /// them.
        /// </summary>
        private static Dictionary<string, object> ProductionColumnValues(ProductionClass pc)
        {
            return new Dictionary<string, object>
            {
                ["SHILDNUM"] = pc.ShildID,
                ["ISUSE"] = pc.isUse,
                ["PRODNAME"] = pc.Name ?? "",
                ["CAPTION"] = "",
                ["COMPOUND"] = pc.Compound ?? "",
                ["COMMENT"] = pc.Comment ?? "",
                ["PRICE"] = pc.Price,
                ["TARE"] = pc.Tare,
                ["SHRINK"] = pc.Shrink,
                ["BOXTARE"] = pc.BoxTare,
                ["PLU"] = pc.PLU,
                ["DAYSOFOUT"] = pc.StorLife,
                ["PREF"] = pc.Prefix,
                ["GTIN"] = pc.GTIN ?? "",
                ["GTIN_2"] = pc.GTIN_2 ?? "",
                ["NAMEFORSHILD"] = pc.NameForShild ?? "",
                ["SERTDATE"] = pc.SertDate ?? "",
                ["SERTNAME"] = pc.SerName ?? "",
                ["SERTNUM"] = pc.SertNum ?? "",
                ["TNVD"] = pc.Tnvd ?? "",
                ["VSD"] = pc.VSD ?? "",
                ["CODE1C"] = pc.Code1C ?? "",
                ["ISUSEQS"] = pc.isUseQS,
                ["ISUSEUUID"] = pc.isUseUuid,
                ["SHILDRESUMEID"] = pc.ShildResumeID,
                ["SHILDPALLETID"] = pc.ShildPalletID,
                ["WINMAX"] = pc.WinMax,
                ["WINMIN"] = pc.WinMin,
                ["FIXWEIGHT"] = pc.FixWeight,
                ["FIXBOXWEIGHT"] = pc.FixBoxWeight,
                ["FIELD1"] = pc.Field1 ?? "",
                ["FIELD2"] = pc.Field2 ?? "",
                ["FIELD3"] = pc.Field3 ?? "",
                ["FIELD4"] = pc.Field4 ?? "",
                ["FIELD5"] = pc.Field5 ?? "",
                ["FIELD6"] = pc.Field6 ?? "",
                ["FIELD7"] = pc.Field7 ?? "",
                ["FIELD8"] = pc.Field8 ?? "",
                ["FIELD9"] = pc.Field9 ?? "",
                ["FIELD10"] = pc.Field10 ?? "",
                ["FIELD11"] = pc.Field11 ?? "",
                ["FIELD12"] = pc.Field12 ?? "",
                ["FIELD13"] = pc.Field13 ?? "",
                ["FIELD14"] = pc.Field14 ?? "",
                ["FIELD15"] = pc.Field15 ?? "",
                ["LINEID"] = pc.LineId,
                ["ISSTATICMEASURE"] = pc.isStaticWeigth,
                ["INN"] = pc.INN ?? "",
                ["GSP"] = pc.GSP ?? "",
                ["ISNOTCHECKBARCODE"] = pc.isNotCheckBarCode,
                ["CAMERAPOSITION"] = pc.ParametrGroup
            };
        }

        /// <summary>
        /// Column values of a label field keyed by upper-case column name, as FieldUpdate writes
        /// them.
        /// </summary>
        private static Dictionary<string, object> FieldColumnValues(FieldClass pc)
        {
            return new Dictionary<string, object>
            {
                ["SHILDNUM"] = pc.ShildID,
                ["ISUSE"] = pc.isUse,
                ["TYPE"] = (int)pc.fType,
                ["ADDIN"] = pc.Addin,
                ["FIELDNAME"] = pc.Name ?? "",
                ["X"] = pc.Xmm,
                ["Y"] = pc.Ymm,
                ["W"] = pc.Wmm,
                ["H"] = pc.Hmm,
                ["ANGLE"] = pc.Angle,
                ["SFORMAT"] = pc.sFormat ?? "",
                ["SFONTSIZE"] = pc.FontSize,
                ["SFONTNAME"] = pc.FontName ?? "",
                ["CONTENT"] = pc.Content ?? ""
            };
        }

        /// <summary>
        /// Saves a product edited since the snapshot copy original: only the columns that differ
        /// from it are written; the UUID columns are left alone. Returns 1 when saved, 0 on a
        /// conflict (recorded in saveResult), -1 on error. Without a snapshot copy every column is
        /// written.
        /// </summary>
        private static int ProductionUpdate(MainWindow mParent, ProductionClass pc, MySqlConnection sqConnection,
            ProductionClass original, bool overwriteConflicts, DatabaseSaveResult saveResult)
        {
            if (original == null)
            {
                return ProductionUpdate(mParent, pc, sqConnection, false);
            }
            try
            {
                return WriteChangedColumns(sqConnection, "sProduction", pc.ID, ProductionColumnValues(pc), ProductionColumnValues(original),
                    overwriteConflicts, saveResult, "Продукция", original.Name, pc.UniqueId);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: ProductionUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }

        /// <summary>
        /// Saves a label field edited since the snapshot copy original, as the product overload
        /// does. Without a snapshot copy every column is written by FieldUpdate, which reports
        /// its own errors.
        /// </summary>
        private static int FieldUpdate(MainWindow mParent, FieldClass pc, MySqlConnection sqConnection,
            FieldClass original, bool overwriteConflicts, DatabaseSaveResult saveResult)
        {
            if (original == null)
            {
                FieldUpdate(mParent, pc, sqConnection, false);
                return 1;
            }
            try
            {
                return WriteChangedColumns(sqConnection, "sFields", pc.id, FieldColumnValues(pc), FieldColumnValues(original),
                    overwriteConflicts, saveResult, "Поле этикетки", original.Name, pc.UniqueId);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MySQL: FieldUpdate");
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, ex.Message);
                }
            }
            return -1;
        }
    }
}
