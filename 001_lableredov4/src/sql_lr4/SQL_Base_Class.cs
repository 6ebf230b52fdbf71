/*
 * Builds the database layout, version 5.40, as a lazy sequence of table descriptions, one per
 * table, for a given SqlTypes. Small helpers each create one column kind with fixed type strings
 * and defaults, and Table adds an "id" identity column and then the given columns in order. The
 * sVer table also carries the SQL that writes the version row when a database is created and
 * raises it when an older one is checked. getTableCripto is public so the code-mark table can also
 * be built on its own, and the full list reuses it.
 */
using System.Collections.Generic;

namespace sql_lr4
{
    /// <summary>
    /// Структура БД версии 5.40: таблицы и поля, которые создают и проверяют CreateOrTestDB и
    /// FlushCriptoDB всех видов БД. Каждая таблица имеет идентификатор id.
    /// </summary>
    static class SQL_Base_Class
    {
        /// <summary>
        /// Version and Revision together give the layout version 5.40 that the sVer queries write
        /// and compare.
        /// </summary>
        public const int Version = 5;
        public const int Revision = 40;

        /// <summary>
        /// Table passes this name as the identity column of every table.
        /// </summary>
        private const string Identity = "id";

        // Целое: флаги (0/1), числа и ссылки на id.
        private static SQL_FieldClass Int(string name) =>
            new(name, "INT", "INTEGER", "INT", "integer", "NOT NULL", "0", "");

        /// <summary>
        /// Same defaults as Int but a 64-bit type for the engines that size integers. sLines uses
        /// it for its current order, box, pallet and staff ids. SQLite gets INTEGER, the same as
        /// for Int.
        /// </summary>
        private static SQL_FieldClass Long(string name) =>
            new(name, "BIGINT", "INTEGER", "BIGINT", "bigint", "NOT NULL", "0", "");

        // Строка ограниченной длины, пустая по умолчанию.
        private static SQL_FieldClass Str(string name, int length) =>
            new(name, $"NVARCHAR({length})", "TEXT", $"VARCHAR({length})", $"varchar({length})", "NOT NULL", "''", "");

        // Длинный текст.
        private static SQL_FieldClass Text(string name) =>
            new(name, "NVARCHAR(MAX)", "TEXT", "TEXT", "text", "NOT NULL", "''", "''", "('')", "''", "");

        /// <summary>
        /// Binary column for image and font data. It is nullable with an empty default argument,
        /// unlike the NOT NULL text and number helpers. By the well-known type names IMAGE, BLOB,
        /// LONGBLOB and bytea, the type strings in these helpers are written in MSSQL, SQLite,
        /// MySQL, PostgreSQL order.
        /// </summary>
        private static SQL_FieldClass Blob(string name) =>
            new(name, "IMAGE", "BLOB", "LONGBLOB", "bytea", "NULL", "", "");

        // UUID записи; серверные БД заполняют его сами, если запись добавлена без него.
        private static SQL_FieldClass Uuid(string name) =>
            new(name, "UNIQUEIDENTIFIER", "TEXT", "CHAR(36)", "uuid", "NULL", "NEWID()", "", "(UUID())", "gen_random_uuid()", "");

        // Ссылка на UUID другой записи.
        private static SQL_FieldClass UuidRef(string name) =>
            new(name, "UNIQUEIDENTIFIER", "TEXT", "CHAR(36)", "uuid", "NULL", "", "");

        /// <summary>
        /// Nullable date column with a server-side default for each engine, GETDATE(), CURRENT_DATE
        /// or CURRENT_TIMESTAMP, so rows inserted without a date still get one.
        /// </summary>
        private static SQL_FieldClass Date(string name) =>
            new(name, "DATETIME", "DATETIME", "DATETIME", "timestamp", "NULL", "GETDATE()", "CURRENT_DATE", "CURRENT_TIMESTAMP", "CURRENT_TIMESTAMP", "");

        /// <summary>
        /// Every table gets the same identity column. Its other columns are added in the order
        /// given, which is the order in which the table description holds them.
        /// </summary>
        private static SQL_TableClass Table(string name, SqlTypes sqlType, params SQL_FieldClass[] fields)
        {
            // The SqlTypes value is handed to the table so that it can pick the type strings of
            // that engine.
            var table = new SQL_TableClass(name, Identity, sqlType);
            foreach (var field in fields)
                table.AddFileld(field);
            return table;
        }

        /// <summary>
        /// An iterator: nothing is built until the caller enumerates, and each enumeration creates
        /// fresh table objects. sVer comes first, so its version queries are the first table's
        /// queries.
        /// </summary>
        public static IEnumerable<SQL_TableClass> GetSqlTableList(SqlTypes sqlType)
        {
            // sVer has only the two version columns besides id, and its rows are written by the
            // queries below rather than by the program's data.
            var ver = Table("sVer", sqlType,
                Int("Version"),
                Int("Revision"));
            // Новая БД получает одну строку версии; при проверке старой БД версия поднимается до 5.40.
            ver.AddQuery("DELETE FROM sVer");
            // The DELETE just before this insert leaves exactly one row, even if the table somehow
            // already held rows.
            ver.AddQuery($"INSERT INTO sVer (Version, Revision) VALUES ({Version}, {Revision})");
            // Raises only an older version. At 5.30, Revision 30 < 40, so the row becomes 5.40. At
            // 4.90, Version 4 < 5, so it is also raised. A row at 5.40 or at 6.0 is left
            // untouched, so a newer database is never lowered.
            ver.AddQueryNoInit($"UPDATE sVer SET Version = {Version}, Revision = {Revision} WHERE Version < {Version} OR (Version = {Version} AND Revision < {Revision})");
            // Covers an sVer that exists but is empty, where the UPDATE above changes nothing: a
            // single 5.40 row is inserted. MySQL gets FROM DUAL so that the SELECT can carry a
            // WHERE clause without a real table.
            ver.AddQueryNoInit($"INSERT INTO sVer (Version, Revision) SELECT {Version}, {Revision}{(sqlType == SqlTypes.MySQL ? " FROM DUAL" : "")} WHERE NOT EXISTS (SELECT * FROM sVer)");
            yield return ver;

            // Printer settings. LineID ties a printer to a production line, and isUse follows the
            // same 0/1 flag style as the other tables.
            yield return Table("sPrinter", sqlType,
                Int("isUse"),
                Str("PrinterName", 255),
                Str("PrinterModel", 100),
                Str("PrinterIP", 100),
                Int("Resolution"),
                Int("Speed"),
                Int("Density"),
                Int("Direction"),
                Int("LineID"),
                Int("Action"));

            // Product catalogue. The four label links appear both as integer ids (ShildNum,
            // ShildResumeID, ShildPalletID, ShildBottomID) and as UUID columns.
            // PrepareReferenceSnapshot fills the UUID side from the ids, so line databases can
            // match labels by UUID instead of by local id.
            yield return Table("sProduction", sqlType,
                Uuid("UniqueID"),
                Int("ShildNum"),
                Int("ShildResumeID"),
                Int("ShildPalletID"),
                Int("ShildBottomID"),
                UuidRef("ShildUUID"),
                UuidRef("ShildResumeUUID"),
                UuidRef("ShildPalletUUID"),
                UuidRef("ShildBottomUUID"),
                Int("isUse"),
                Str("ProdName", 255),
                Str("Caption", 255),
                Text("Compound"),
                Text("Comment"),
                Int("Price"),
                Int("Tare"),
                Int("Shrink"),
                Int("BoxTare"),
                Int("PLU"),
                Int("DaysOfOut"),
                Int("Pref"),
                Str("GTIN", 50),
                Str("GTIN_2", 50),
                Str("NameForShild", 255),
                Str("SertDate", 100),
                Str("SertName", 255),
                Str("SertNum", 255),
                Str("Tnvd", 100),
                Str("VSD", 255),
                Str("Code1C", 100),
                Int("isUseQS"),
                Int("isUseUUID"),
                Int("WinMax"),
                Int("WinMin"),
                Int("FixWeight"),
                Int("FixBoxWeight"),
                Str("Field1", 255),
                Str("Field2", 255),
                Str("Field3", 255),
                Str("Field4", 255),
                Str("Field5", 255),
                Str("Field6", 255),
                Str("Field7", 255),
                Str("Field8", 255),
                Str("Field9", 255),
                Str("Field10", 255),
                Str("Field11", 255),
                Str("Field12", 255),
                Str("Field13", 255),
                Str("Field14", 255),
                Str("Field15", 255),
                Int("LineID"),
                Int("isStaticMeasure"),
                Str("INN", 50),
                Str("GSP", 100),
                Int("isNotCheckBarCode"),
                Int("CameraPosition"));

            // Label definitions: size in millimetres, gap and a printer id. UniqueID is what line
            // synchronisation uses to match a label between databases.
            yield return Table("sShilds", sqlType,
                Uuid("UniqueID"),
                Int("isUse"),
                Str("ShildName", 255),
                Int("SizeXmm"),
                Int("SizeYmm"),
                Int("Gap"),
                Int("PrinterID"));

            // Fields placed on a label. They link to their label by ShildNum and ShildUUID and to
            // an image by ImageUUID, and X, Y, W, H and Angle hold the placement. sFormat and
            // Content use the long-text helper.
            yield return Table("sFields", sqlType,
                Uuid("UniqueID"),
                Int("ShildNum"),
                UuidRef("ShildUUID"),
                UuidRef("ImageUUID"),
                Int("isUse"),
                Int("Type"),
                Int("Addin"),
                Str("FieldName", 255),
                Int("X"),
                Int("Y"),
                Int("W"),
                Int("H"),
                Int("Angle"),
                Text("sFormat"),
                Int("sFontSize"),
                Str("sFontName", 255),
                Text("Content"));

            // Stored images, keyed for sFields by UniqueID, with the raw bytes in imgData.
            yield return Table("sImage", sqlType,
                Uuid("UniqueID"),
                Str("fileName", 255),
                Blob("imgData"));

            // Font files. This table has no UUID column, which fits SyncReferencesToLine writing
            // every font to a line as a new row instead of matching existing ones.
            yield return Table("sGFonts", sqlType,
                Str("fileName", 255),
                Str("TSC_Name", 100),
                Str("Godex_Name", 100),
                Int("isUser"),
                Blob("fontData"));

            // Production orders. Production holds the local product id and ProdUUID the product's
            // UUID; PrepareTaskSnapshot and SyncOrderForLine use the UUID to find the product in a
            // line database. The counters and flags hold the order's progress.
            yield return Table("sOrders", sqlType,
                Uuid("UniqueID"),
                Int("OrderNum"),
                Str("OrderGTIN", 50),
                Int("isUse"),
                Str("OrderName", 255),
                Int("Production"),
                UuidRef("ProdUUID"),
                Int("ShildId"),
                Int("ShildResumeId"),
                Int("ShildPallettId"),
                Int("WeigthTotal"),
                Int("WeigthCurrent"),
                Int("WeigthBox"),
                Int("WeightBoxMax"),
                Int("inWork"),
                Int("isPrint"),
                Int("isClosed"),
                Int("isUseScale"),
                Int("isUsePrinterLocal"),
                Int("isUseCamera"),
                Int("ItemsInBox"),
                Int("ItemsCount"),
                Int("BoxCount"),
                Int("BoxTotal"),
                Int("BoxInPallett"),
                Int("WeightPallett"),
                Int("ItemsPallettCount"),
                Int("PallettCount"),
                Int("BoxPallettCount"),
                Int("LineID"),
                Str("ListLines", 255),
                Date("OrderDate"),
                Int("isUseOrderDate"),
                Str("Customer", 255),
                Str("Serial", 100),
                Str("Field1", 255),
                Str("Field2", 255),
                Str("Field3", 255),
                Str("Field4", 255),
                Str("Field5", 255),
                Str("Field6", 255),
                Str("Field7", 255),
                Str("Field8", 255),
                Str("Field9", 255),
                Str("Field10", 255),
                Str("Batch", 100),
                Str("CustomEAN13", 50),
                Str("CustomEAN128", 255),
                Str("CustomITF14", 50),
                Int("StorLife"),
                Date("CreateDate"));

            // One row per line. IP_Address, TypeDB, DBase, Login and Pwd are the connection
            // settings that OpenLineDB reads from LineInfoClass. inWork is the state that
            // TryBeginLineUpdate sets and GetLineWork reads.
            yield return Table("sLines", sqlType,
                Int("LineID"),
                Int("inWork"),
                Str("LineStatus", 255),
                Long("CurrentOrderId"),
                Long("CurrentBoxId"),
                Long("CurrentPallettId"),
                Int("CurrentBoxCnt"),
                Int("CurrentPallettCnt"),
                Long("CurrentStaffId"),
                Int("CurrentWeight"),
                Int("CurrentItemsCnt"),
                Str("LineInfo", 255),
                Str("IP_Address", 100),
                Str("TypeDB", 20),
                Str("DBase", 100),
                Str("Login", 100),
                Str("Pwd", 100));

            // Users. LineID 0 marks users shared by all lines, as SyncLineStaff relies on.
            yield return Table("sStaff", sqlType,
                Uuid("UniqueID"),
                Int("LineID"),
                Str("StaffLogin", 100),
                Str("StaffFullName", 255),
                Str("Comment", 255),
                Str("pwd", 100),
                Int("StaffPermission"),
                Int("StaffId"),
                Str("StaffEAN13", 50),
                Str("StaffField1", 255),
                Date("EnterDate"),
                Date("CreateDate"));

            // The code-mark table is built by getTableCripto, so the full list and any caller of
            // that method get the same layout.
            yield return getTableCripto(sqlType);

            // Printed codes with their order, box and pallet numbers. The 0/1 flags record read,
            // closed, error, deleted, printed and uploaded states.
            yield return Table("DMatrix", sqlType,
                Int("LineId"),
                Int("Prod"),
                Int("OrderId"),
                UuidRef("OrderUUID"),
                Int("Box"),
                Int("BoxNum"),
                Int("Pallett"),
                Int("PallettNum"),
                Str("DateWork", 50),
                Long("DateProduction"),
                Str("Code", 512),
                Int("Cripto"),
                Int("Weight"),
                Int("RealWeight"),
                Int("isRead"),
                Int("isClosed"),
                Int("isError"),
                Int("isDeleted"),
                Int("isPrinted"),
                Int("isUpload"),
                Date("CodeDate"));

            // Rejected items, with a reject code, weight and the scanned code.
            yield return Table("sReject", sqlType,
                Int("LineId"),
                Int("ProductionId"),
                Int("OrderId"),
                UuidRef("OrderUUID"),
                Str("DateWork", 50),
                Int("RejectCode"),
                Int("Weight"),
                Str("Code", 512),
                Int("isRead"),
                Int("isClosed"),
                Int("isPrinted"),
                Int("isUpload"),
                Date("RejectDate"));

            // Короба и палеты пишутся без isUsed, а читаются только с isUsed = 1.
            yield return Table("sBoxes", sqlType,
                Int("LineID"),
                Int("ProdID"),
                Int("OrderID"),
                UuidRef("OrderUUID"),
                Int("BoxNum"),
                Int("PallettId"),
                Int("PallettNum"),
                Int("WeigthBox"),
                Int("Quantity"),
                Int("isClosed"),
                Int("isPrinted"),
                new SQL_FieldClass("isUsed", "INT", "INTEGER", "INT", "integer", "NOT NULL", "1", ""),
                Int("isUpload"),
                Date("BoxDate"),
                Date("CreateDate"));

            // Barcodes generated for a box, one column per symbology, linked to sBoxes by BoxId.
            yield return Table("sBoxCodes", sqlType,
                Int("BoxId"),
                Int("LineId"),
                Int("OrderId"),
                UuidRef("OrderUUID"),
                Int("BoxNum"),
                Str("EAN13", 50),
                Str("ITF14", 50),
                Str("GS1_128", 255),
                Str("GS1_DataBar", 255),
                Str("SSCC", 50),
                Str("QRCode", 512),
                Str("Code_128", 255));

            // Pallets mirror sBoxes: isUsed defaults to 1 and both dates default to the server
            // time.
            yield return Table("sPallett", sqlType,
                Int("LineID"),
                Int("ProdID"),
                Int("OrderID"),
                UuidRef("OrderUUID"),
                Int("PallettNum"),
                Int("Weight"),
                Int("BoxCount"),
                Int("ItemsCount"),
                Int("isClosed"),
                Int("isPrinted"),
                new SQL_FieldClass("isUsed", "INT", "INTEGER", "INT", "integer", "NOT NULL", "1", ""),
                Int("isUpload"),
                Date("PallettDate"),
                Date("CreateDate"));

            // Only an order id besides the identity column.
            yield return Table("sResults", sqlType,
                Int("OrderId"));
        }

        /// <summary>
        /// Таблица кодов маркировки «Честный знак».
        /// </summary>
        public static SQL_TableClass getTableCripto(SqlTypes sqlType)
        {
            // Column order here is also the order in the table description. isEnable is the only
            // column of this table whose default is 1 rather than 0.
            return Table("sCripto", sqlType,
                Int("PLU"),
                Int("LineId"),
                Int("OrderId"),
                UuidRef("OrderUUId"),
                Str("GTIN", 50),
                Str("Serial", 100),
                Str("CRIPTO91", 100),
                Str("CRIPTO92", 255),
                Str("CRIPTO93", 100),
                Str("CRIPTO8005", 100),
                Int("CodeType"),
                Int("CodeLife"),
                Int("uuid"),
                Int("isUsed"),
                Int("isCheck"),
                Int("isSend"),
                // Код доступен для выдачи, пока isEnable = 1.
                new SQL_FieldClass("isEnable", "INT", "INTEGER", "INT", "integer", "NOT NULL", "1", ""),
                Date("CodeDate"));
        }
    }
}
