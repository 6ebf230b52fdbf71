using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lable_redo_v4;
using Npgsql;

namespace sql_lr4
{
    /// <summary>
    /// Запись справочников в БД линии по UUID (для SyncReferenceSnapshot и UpdateProdWhithUUID)
    /// </summary>
    internal partial class SQL_PgSQL
    {
        /// <summary>
        /// Rebuilds the integer links in sProduction, sFields and sOrders from the UUID columns. The
        /// matching UUIDs must already be in sShilds, sImage and sProduction.
        /// </summary>
        public bool UpdateIndexByUUID(NpgsqlConnection sqConnection)
        {
            string[] queries = new string[]
            {
                "update sProduction set ShildNum = d.id from sShilds d where d.UniqueId = sProduction.ShildUUID",
                "update sProduction set ShildResumeId = d.id from sShilds d where d.UniqueId = sProduction.ShildResumeUUID",
                "update sProduction set ShildPalletId = d.id from sShilds d where d.UniqueId = sProduction.ShildPalletUUID",
                "update sProduction set ShildBottomId = d.id from sShilds d where d.UniqueId = sProduction.ShildBottomUUID",
                "update sFields set ShildNum = d.id from sShilds d where d.UniqueId = sFields.ShildUUID",
                "update sFields set Addin = d.id from sImage d where d.UniqueId = sFields.ImageUUID and sFields.Type = 6",
                // Every order is reset first, so an order whose ProdUUID matches no product ends
                // with Production = 0.
                "update sOrders set Production = 0",
                "update sOrders set Production = d.id from sProduction d where d.UniqueId = sOrders.ProdUUID"
            };

            bool res = true;
            foreach (string query in queries)
            {
                var command = new NpgsqlCommand(query, sqConnection);
                res &= command.ExecuteNonQuery() >= 0;
            }
            return res;
        }

        /// <summary>
        /// Points each order at the product with the same UniqueId and lists, as
        /// "OrderNum | OrderName", the orders whose ProdUUID matches no product. Orders with a null
        /// ProdUUID are left out of both.
        /// </summary>
        private static List<string> RebindOrdersByProdUUID(NpgsqlConnection sqConnection)
        {
            var command = new NpgsqlCommand("update sOrders o set Production = d.id from sProduction d " +
                                            "where d.UniqueId = o.ProdUUID and o.ProdUUID is not null", sqConnection);
            command.ExecuteNonQuery();

            command = new NpgsqlCommand("select cast(o.OrderNum as varchar(50)) || ' | ' || coalesce(o.OrderName, '') from sOrders o " +
                                        "where o.ProdUUID is not null " +
                                        "and not exists (select 1 from sProduction d where d.UniqueId = o.ProdUUID)", sqConnection);
            List<string> missingOrders = new List<string>();
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    missingOrders.Add((string)reader.GetValue(0));
                }
            }
            return missingOrders;
        }

        /// <summary>
        /// Writes the label into row existingId, or inserts it when existingId is 0, keeping its
        /// UUID. Errors go to the caller. Returns the row id.
        /// </summary>
        private long SyncLabelInsert(NpgsqlConnection db, ShildClass shild, long existingId)
        {
            if (existingId > 0)
            {
                shild.id = existingId;
                return ShildUpdate(mParent, shild, db, true, true) > 0 ? existingId : -1;
            }
            return ShildInsert(mParent, shild, db, true, true);
        }

        /// <summary>
        /// Same as SyncLabelInsert for a product. ProductionUpdate leaves ShildBottomID alone, so it
        /// is written here as well.
        /// </summary>
        private long SyncProductInsert(NpgsqlConnection db, ProductionClass prod, long existingId)
        {
            long id;
            if (existingId > 0)
            {
                prod.ID = existingId;
                id = ProductionUpdate(mParent, prod, db, true, true) > 0 ? existingId : -1;
            }
            else
            {
                id = ProductionInsert(mParent, prod, db, true, true);
            }
            if (id > 0)
            {
                var command = new NpgsqlCommand("update sProduction set ShildBottomID = @shildBottomId where id = @id", db);
                command.Parameters.AddWithValue("@shildBottomId", prod.ShildBottomID);
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
            return id;
        }

        /// <summary>
        /// Same as SyncLabelInsert for a label field.
        /// </summary>
        private long SyncFieldInsert(NpgsqlConnection db, FieldClass field, long existingId)
        {
            if (existingId > 0)
            {
                field.id = existingId;
                if (field.fType != FieldTypes.Image)
                {
                    field.ImageUUID = Guid.Empty;
                }
                return FieldUpdate(mParent, field, db, true, true) > 0 ? existingId : -1;
            }
            return FieldInsert(mParent, field, db, true, true);
        }

        /// <summary>
        /// Writes the image with its UUID into row existingId, or inserts it when existingId is 0.
        /// Only the file name part of imageName is stored.
        /// </summary>
        private static long SyncImageInsert(NpgsqlConnection db, string imageName, Guid imageUUID, byte[] image, long existingId)
        {
            return SyncInsertRow(db, "sImage", existingId,
                ("fileName", Path.GetFileName(imageName ?? "") ?? ""),
                ("UniqueId", imageUUID),
                ("imgData", image));
        }

        /// <summary>
        /// Writes the given columns into row existingId of the table, or inserts a new row when
        /// existingId is 0. Values go as parameters. Returns the row id, 0 when row existingId is
        /// gone; errors go to the caller.
        /// </summary>
        private static long SyncInsertRow(NpgsqlConnection db, string table, long existingId, params (string Column, object Value)[] values)
        {
            using (var command = new NpgsqlCommand { Connection = db })
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i].Value ?? DBNull.Value);
                }
                if (existingId > 0)
                {
                    command.CommandText = string.Format("update {0} set {1} where id = @id", table,
                        string.Join(", ", values.Select((v, i) => v.Column + " = @p" + i)));
                    command.Parameters.AddWithValue("@id", existingId);
                    return command.ExecuteNonQuery() == 1 ? existingId : 0;
                }
                command.CommandText = string.Format("insert into {0} ({1}) values ({2}) RETURNING id", table,
                    string.Join(", ", values.Select(v => v.Column)),
                    string.Join(", ", values.Select((v, i) => "@p" + i)));
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads sPrinter like ReadPrinters(sqConnection). With failFast a failing query or column
        /// goes to the caller instead of being logged.
        /// </summary>
        private static List<PrinterClass>? ReadPrinters(NpgsqlConnection sqConnection, bool failFast)
        {
            if (!failFast)
            {
                return ReadPrinters(sqConnection);
            }
            var command = new NpgsqlCommand("SELECT * FROM sPrinter order by id", sqConnection);
            List<PrinterClass> mPrinters = new List<PrinterClass>();
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                int fCount = reader.FieldCount;
                while (reader.Read())
                {
                    PrinterClass prn = new PrinterClass();
                    for (int i = 0; i < fCount; i++)
                    {
                        string colType = reader.GetDataTypeName(i).ToUpper();
                        object colVal = reader.GetValue(i);
                        switch (reader.GetName(i).ToUpper())
                        {
                            case "ID": prn.id = GetValueLong(colVal, colType); break;
                            case "ISUSE": prn.isUse = GetValueInt(colVal, colType); break;
                            case "PRINTERNAME": prn.Name = colVal == DBNull.Value ? "" : (string)colVal; break;
                            case "PRINTERMODEL": prn.Model = colVal == DBNull.Value ? "" : (string)colVal; break;
                            case "PRINTERIP": prn.IP = colVal == DBNull.Value ? "" : (string)colVal; break;
                            case "RESOLUTION": prn.PPM = GetValueInt(colVal, colType); break;
                            case "SPEED": prn.Speed = GetValueInt(colVal, colType); break;
                            case "DENSITY": prn.Density = GetValueInt(colVal, colType); break;
                            case "DIRECTION": prn.Direction = GetValueInt(colVal, colType); break;
                            case "LINEID": prn.LineID = GetValueInt(colVal, colType); break;
                            case "ACTION":
                                prn.PrintMode = GetValueInt(colVal, colType);
                                if (prn.PrintMode > 2) prn.PrintMode = 0;
                                break;
                        }
                    }
                    mPrinters.Add(prn);
                }
            }
            return mPrinters;
        }
    }
}
