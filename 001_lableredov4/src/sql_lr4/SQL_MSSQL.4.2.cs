/*
 * Runs the SQL Server operations for crypto marking codes (sCripto), scanned matrix codes
 * (dMatrix), production lines (sLines), printer fonts (sGFonts) and per-order result tables. Each
 * public method opens its own SqlConnection from ConnectionString, waits for it up to
 * CONNECTION_TIMEOUT and checks that it is open. It then runs its statements on that one
 * connection, which is closed when the using block ends. Failures are logged and reported as null,
 * false or a negative number rather than thrown. GetCroptoCodes relies on three statements run in
 * order on one connection: tag rows with a marker, read them, then set them to 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using lable_redo_v4;
using lable_redo_v4.Views;
using static sql_lr4.SQL_Base_Class;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        /// <summary>
        /// Проверка на наличие повторений в базе
        /// </summary>
        /// <param name="isNotUse">Не использованные</param>
        /// <param name="isNotChecked">Не проверенные</param>
        /// <param name="isRealDelete">Реальное удаление</param>
        /// <returns></returns>
        public int DeleteDoubleCodes(bool isNotUse, bool isNotChecked, bool isRealDelete)
        {
            // Return values: -1 if the connection did not open, -2 on any exception (also shown in
            // a message box owned by mParent), otherwise a row count. The count is either planned
            // or actually deleted, depending on isRealDelete.
            try
            {
                string sSQL;
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // The Wait result is not checked; if the open has not finished within
                    // CONNECTION_TIMEOUT, the State test below catches it and the method returns
                    // early.
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteDoubleCodes");
                        return -1;
                    }

                    // The filter narrows both the duplicate search and, through isUseText later,
                    // the deletes. With both flags false the string stays empty and the whole
                    // table is grouped.
                    string sWhere = "";
                    if (isNotUse & isNotChecked)
                        sWhere = "where isUsed<=0 and isCheck =0 ";
                    else if (isNotUse)
                        sWhere = "where isUsed<=0";
                    else if (isNotChecked)
                        sWhere = "where isCheck=0";
                    // Each entry is one duplicated key group. It records whether the targets are
                    // rows with isUsed = -7, whether every target row can go (isAll), and how many
                    // rows to delete.
                    var liscodes = new List<(GS1_Content Cres, bool isMark, bool isAll, int cnt)>();
                    //выборка дубликатов из базы за конкретное количество
                    sSQL = $"select gtin, Serial COLLATE Latin1_General_CS_AS, CRIPTO91 COLLATE Latin1_General_CS_AS, CRIPTO92 COLLATE Latin1_General_CS_AS, CRIPTO93 COLLATE Latin1_General_CS_AS, count(gtin), sum(case when isUsed = -7 then 1 else 0 end), sum(case when isUsed <> -7 then 1 else 0 end), sum(case when isUsed <= 0 then 1 else 0 end) from sCripto {sWhere} group by Gtin, Serial COLLATE Latin1_General_CS_AS, CRIPTO91 COLLATE Latin1_General_CS_AS, CRIPTO92 COLLATE Latin1_General_CS_AS, CRIPTO93 COLLATE Latin1_General_CS_AS having count(gtin)>1 ";
                    // Groups by GTIN plus the serial and three crypto columns under the
                    // case-sensitive Latin1_General_CS_AS collation, so values differing only in
                    // letter case count as different codes. HAVING keeps groups with more than one
                    // row. Columns 5 to 8 are the total, rows with isUsed = -7, all other rows,
                    // and rows with isUsed <= 0, all counted after the WHERE filter.
                    SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnect);
                    // The reader is fully consumed and disposed before any delete runs. A
                    // SqlConnection cannot execute another command while a reader is open on it
                    // unless MARS is enabled.
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        // With no duplicate groups the method returns 0 in both counting and
                        // deleting modes, and nothing is deleted.
                        if (!reader.HasRows) return 0;
                        while (reader.Read())
                        {
                            // The direct string casts throw if any key column is NULL. The outer
                            // catch then turns that into -2.
                            var cont = new GS1_Content
                            {
                                s01_GTIN = (string)reader.GetValue(0),
                                s21_SN = (string)reader.GetValue(1),
                                s91_CriptoKey = (string)reader.GetValue(2),
                                s92_CriptoTail = (string)reader.GetValue(3),
                                s93_CriptoCode = (string)reader.GetValue(4)
                            };
                            var ccnt = Convert.ToInt32(reader.GetValue(5));      // count all
                            var ccnt_m7 = Convert.ToInt32(reader.GetValue(6));      // count отмеченных для удаления
                            var ccnt_notm7 = Convert.ToInt32(reader.GetValue(7));      // count неотмеченных для удаления
                            var ccnt_notuse = Convert.ToInt32(reader.GetValue(8));      // count неиспользованных

                            // If any row in the group is marked -7, only marked rows become
                            // targets. Otherwise unused rows (isUsed <= 0) are the targets.
                            var liscod_mark = ccnt_m7 > 0; // есть отмеченные
                            int liscnt;
                            bool lisAll;

                            if (liscod_mark)
                            {
                                // When unmarked rows also exist, one copy survives among them, so
                                // every marked row can go. Example: 3 rows, 2 marked, 1 unmarked
                                // gives isAll true and cnt 2. When every row is marked, one must
                                // stay: 3 marked gives isAll false and cnt 2.
                                lisAll = ccnt_notm7 > 0;               // isAll flag
                                liscnt = lisAll ? ccnt_m7 : Math.Max(ccnt_m7 - 1, 0);
                            }
                            else    // удаляем только не помеченные isUse=-7
                            {
                                // With no marks, a group that has a used copy (ccnt > unused) can
                                // lose all its unused rows: 4 rows, 3 unused gives isAll true and
                                // cnt 3. When every row is unused, one is kept: 3 unused gives
                                // isAll false and cnt 2.
                                lisAll = ccnt > ccnt_notuse;
                                liscnt = lisAll ? ccnt_notuse : Math.Max(ccnt_notuse - 1, 0);
                            }

                            // Groups with nothing to remove are dropped from the plan. Examples
                            // are a group with a single marked row and no unmarked rows, or a
                            // group whose rows are all used.
                            if (liscnt > 0) // есть к удалению
                                liscodes.Add((cont, liscod_mark, lisAll, liscnt));
                        }
                    }

                    // Counting mode returns the planned total without touching the table, so it
                    // can differ from what a real run later reports.
                    if (!isRealDelete)          // режим подсчета реальных к удалению
                        return liscodes.Sum(x => x.cnt);

                    // ret adds up the rows each delete reports as affected, not the planned
                    // counts.
                    var ret = 0;
                    foreach ((GS1_Content cres, var isMark, var isAll, var cnt) in liscodes)
                    {
                        // Repeats the target condition plus the same isUsed/isCheck filters as the
                        // grouping query, so rows left out of the count are not deleted. Example:
                        // isMark with isNotChecked gives " isUsed = -7 and isCheck = 0". The
                        // leading space matters because the SQL text has "where{isUseText}" with
                        // no space.
                        string isUseText = (isMark ? " isUsed = -7" : " isUsed <= 0") + (isNotUse ? " and isUsed <= 0" : "") + (isNotChecked ? " and isCheck = 0" : "");
                        // isAll removes every target row with this key. Otherwise the subquery
                        // takes the cnt lowest ids among the targets, so the target row with the
                        // highest id survives.
                        if (isAll)
                            sSQL = $"delete from sCripto where{isUseText} and gtin = @gtin and Serial = @serial COLLATE Latin1_General_CS_AS and CRIPTO91 = @s91 COLLATE Latin1_General_CS_AS and CRIPTO92 = @s92 COLLATE Latin1_General_CS_AS and CRIPTO93 = @s93 COLLATE Latin1_General_CS_AS";
                        else
                            sSQL = $"delete from sCripto where id in (select top({cnt}) id from sCripto where{isUseText} and gtin = @gtin and Serial = @serial COLLATE Latin1_General_CS_AS and CRIPTO91 = @s91 COLLATE Latin1_General_CS_AS and CRIPTO92 = @s92 COLLATE Latin1_General_CS_AS and CRIPTO93 = @s93 COLLATE Latin1_General_CS_AS order by id)";

                        // A new command is built per group on the same open connection. The key
                        // values are bound as parameters, while cnt is an integer written into the
                        // SQL text.
                        sqlCommand = new SqlCommand(sSQL, sqlConnect);
                        // All five parameters are built the same way: name, value from the group
                        // key, string type, input direction.
                        SqlParameter cprm = new SqlParameter();

                        cprm.ParameterName = "@gtin";
                        cprm.Value = cres.s01_GTIN;
                        cprm.DbType = DbType.String;
                        cprm.Direction = ParameterDirection.Input;
                        sqlCommand.Parameters.Add(cprm);

                        cprm = new SqlParameter();
                        cprm.ParameterName = "@serial";
                        cprm.Value = cres.s21_SN;
                        cprm.DbType = DbType.String;
                        cprm.Direction = ParameterDirection.Input;
                        sqlCommand.Parameters.Add(cprm);

                        cprm = new SqlParameter();
                        cprm.ParameterName = "@s91";
                        cprm.Value = cres.s91_CriptoKey;
                        cprm.DbType = DbType.String;
                        cprm.Direction = ParameterDirection.Input;
                        sqlCommand.Parameters.Add(cprm);

                        cprm = new SqlParameter();
                        cprm.ParameterName = "@s92";
                        cprm.Value = cres.s92_CriptoTail;
                        cprm.DbType = DbType.String;
                        cprm.Direction = ParameterDirection.Input;
                        sqlCommand.Parameters.Add(cprm);

                        cprm = new SqlParameter();
                        cprm.ParameterName = "@s93";
                        cprm.Value = cres.s93_CriptoCode;
                        cprm.DbType = DbType.String;
                        cprm.Direction = ParameterDirection.Input;
                        sqlCommand.Parameters.Add(cprm);

                        // ExecuteNonQuery returns the number of rows the delete removed, which
                        // feeds the total.
                        ret += sqlCommand.ExecuteNonQuery();
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, casting or deleting ends the loop. Deletes already
                // executed for earlier groups remain in the table.
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteDoubleCodes");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                return -2;
            }
        }

        /// <summary>
        /// Поиск в базе Datamatix 
        /// </summary>
        /// <param name="GTIN">(Номер GTIN товара)</param>
        /// <param name="isReaded">(false все, true только не отмеченные)</param>
        /// <returns>Список кодов</returns>
        public List<DMatrixClass> ReadCodesFromDMatrix(string GTIN, bool isReaded)
        {
            // Returns null if the connection did not open or on an outer exception; otherwise a
            // list, which is empty when no row matches.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadCodesFromDMatrix");
                        return null;
                    }
                    // Selects only rows not yet uploaded and not deleted whose Code begins with
                    // the GS1 application identifier "01" followed by the given GTIN.
                    SqlCommand sqlCommand = new SqlCommand("SELECT ID,Code from dMatrix where isUpload=0 and isDeleted=0 and Code like @code", sqlConnect);
                    // Example: GTIN "12345" becomes the pattern "0112345%". Any LIKE wildcard
                    // characters inside GTIN act as wildcards.
                    sqlCommand.Parameters.AddWithValue("@code", $"01{GTIN}%");
                    var _Codes = new List<DMatrixClass>();
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        //визначення кількість колонок таблиці
                        int FCount = reader.FieldCount;
                        // Columns are matched by upper-cased name rather than position, so column
                        // order does not matter and unknown columns are ignored.
                        while (reader.Read())
                        {
                            var dm = new DMatrixClass();
                            // читання всіх колонок таблиці
                            for (int i = 0; i < FCount; i++)
                            {
                                // The database type name is passed to GetValueInt so it can
                                // convert the ID according to its SQL type.
                                string type_database = reader.GetDataTypeName(i).ToUpper();
                                object val = reader.GetValue(i);
                                string val_name = reader.GetName(i).ToUpper(); // имя колонки
                                // A conversion error on one column is logged and skipped. The row
                                // is still added with whatever fields were filled.
                                try
                                {
                                    switch (val_name)
                                    {
                                        case "ID":
                                            dm.id = GetValueInt(val, type_database);
                                            break;
                                        case "CODE":
                                            dm.Code = (string)val;
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Common.Logging.LogSqlCatch(ex, "MSSQL: ReadCodesFromDMatrix get data");
                                }
                            }
                            _Codes.Add(dm);
                        }
                    }
                    return _Codes;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: ReadCodesFromDMatrix");
                return null;
            }
        }

        /// <summary>
        /// Поиск анализ кодов всех кодов ЦРПТ в Базе данных SQL
        /// </summary>
        /// <param name="GTIN">(Номер GTIN товара)</param>
        /// <param name="isUsed">(false все, true только не отмеченные и не проверенные)</param>
        /// <param name="CNT">(Количество)</param>
        /// <returns>Список кодов</returns>
        public List<GS1_Content> ReadCodesFromCripto(string GTIN, bool isUsed, int Count, int Marker)
        {
            // Thin wrapper that opens the connection and hands it to GetCroptoCodes. It returns
            // null on connection failure or exception.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "ReadCodesFromCripto");
                        return null;
                    }
                    var _Codes = GetCroptoCodes(sqlConnect, GTIN, isUsed, Count, Marker);
                    return _Codes;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadCodesFromCripto");
                return null;
            }
        }
        /// <summary>
        /// Выборка кодов из базы с учетом неиспользованных
        /// </summary>
        /// <param name="sqlConnect"></param>
        /// <param name="GTIN"></param>
        /// <param name="isUsed"></param>
        /// <param name="CNT"></param>
        /// <returns></returns>
        private List<GS1_Content> GetCroptoCodes(SqlConnection sqlConnect, string GTIN, bool isUsed, int CNT, int marker)
        {
            // This list is returned empty when no row could be reserved.
            var _Codes = new List<GS1_Content>();
            //пометка кодов выбранных кодов, как просмотренных
            string sSQL = $"update sCripto set isUsed = {marker} where id in (  SELECT TOP ({CNT}) id  from sCripto where GTIN like @gtin and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1  order by CodeDate)";
            // Step one reserves up to CNT rows, oldest CodeDate first, that are unused, unchecked,
            // unsent and enabled with a matching GTIN, by writing marker into isUsed. The marker
            // must not be 0 or 1: with 0, step two would read every unused row and step three
            // would set them all to 1.
            SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect);
            // A null GTIN is replaced with an empty string so the parameter always has a value.
            sCommand.Parameters.AddWithValue("@gtin", GTIN ?? "");
            // Zero affected rows means nothing was reserved, so the read and final update are
            // skipped.
            if (sCommand.ExecuteNonQuery() == 0) return _Codes;
            //выборка просмотренных кодов
            sSQL = $"select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93  from sCripto where isUsed ={marker}";
            // Step two reads every row whose isUsed currently equals marker, not only the rows
            // just reserved in step one.
            sCommand = new SqlCommand(sSQL, sqlConnect);
            using (SqlDataReader sReader = sCommand.ExecuteReader())
            {
                if (sReader.HasRows)
                    while (sReader.Read())
                    {
                        // CriptoEn flags the object as a CRPT code. isUsed and isCheck are set to
                        // 0 on the object even though the stored row now holds the marker.
                        // GetString throws on a NULL column.
                        GS1_Content Cres = new GS1_Content();
                        Cres.CriptoEn = true; // признак ЦРПТ-кода
                        Cres.CriptoID = sReader.GetInt32(0);
                        Cres.s01_GTIN = sReader.GetString(1);
                        Cres.s21_SN = sReader.GetString(2);
                        Cres.s91_CriptoKey = sReader.GetString(3);
                        Cres.s92_CriptoTail = sReader.GetString(4);
                        Cres.s93_CriptoCode = sReader.GetString(5);
                        Cres.isCheck = Cres.isUsed = 0;
                        _Codes.Add(Cres);
                    }
            }
            //отметка кодов - как отправленные
            sSQL = $"update sCripto set isUsed = 1 where isUsed ={marker}";
            // Step three sets every marker row to 1. Step one only picks rows with isUsed = 0, so
            // these codes are not handed out again.
            sCommand = new SqlCommand(sSQL, sqlConnect);
            sCommand.ExecuteNonQuery();
            return _Codes;
        }
        /// <summary>
        /// Удаление всех записей из базы ЦРПТ
        /// </summary>
        /// <returns></returns>
        public int DeleteCriptoCodesFromDB(bool isUsedOnly, long prodId, long orderId)
        {
            // Returns the number of rows deleted, or -1 when the connection did not open or an
            // exception occurred.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteCriptoCodesFromDB");
                        return -1;
                    }
                    // prodId takes priority over orderId, and with neither positive the whole
                    // table is targeted. isUsedOnly limits deletion to rows with isUsed = 1, the
                    // state GetCroptoCodes leaves. Example: prodId 0, orderId 15, isUsedOnly true
                    // gives "delete sCripto where isUsed=1 and orderId = 15".
                    var sSQL = "";
                    // The product's GTIN is looked up in sProduction. If no row has that id, the
                    // subquery yields NULL, LIKE NULL matches nothing, and 0 is returned.
                    if (prodId > 0)
                        if (isUsedOnly)
                            sSQL = $"delete sCripto where isUsed=1 and GTIN like (select Gtin from sProduction where id = {prodId})";
                        else
                            sSQL = $"delete sCripto where GTIN like (select Gtin from sProduction where id = {prodId})";
                    else
                    if (orderId > 0)
                        if (isUsedOnly)
                            sSQL = $"delete sCripto where isUsed=1 and orderId = {orderId}";
                        else
                            sSQL = $"delete sCripto where orderId = {orderId}";
                    else
                    if (isUsedOnly)
                        sSQL = "delete sCripto  where isUsed=1";
                    else
                        sSQL = "delete sCripto ";

                    SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect);
                    // ExecuteNonQuery returns the count of removed rows.
                    return sCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteCriptoCodesFromDB");
                return -1;
            }
        }
        /// <summary>
        /// Удаление таблицы на основе параметров
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="isDeepClear"></param>
        /// <returns></returns>
        public bool DropTableFromDB(string TableName, bool isDeepClear)
        {
            // Returns true only if the statement ran without an exception, whether or not any rows
            // existed.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DropTableFromDB");
                        return false;
                    }
                    // isDeepClear drops the table and its structure; otherwise all rows are
                    // deleted and the table stays. TableName is placed into the SQL text as given.
                    var sSQL = isDeepClear ? $"drop table {TableName}" : $"delete from {TableName}";
                    SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect);
                    sCommand.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DropTableFromDB");
                return false;
            }
        }
        /// <summary>
        /// Очистка базы и пересборка по новой.
        /// </summary>
        /// <returns></returns>
        public bool FlushCriptoDB()
        {
            // Returns false if the connection did not open or any step throws.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "FlushCriptoDB");
                        return false;
                    }
                    // If the drop throws, for example because sCripto does not exist, control goes
                    // straight to the catch and no rebuild happens.
                    var sSQL = "drop table sCripto";
                    SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect);
                    sCommand.ExecuteNonQuery();

                    // The column list comes from the shared MSSQL definition in SQL_Base_Class.
                    var tCripto = SQL_Base_Class.getTableCripto(SqlTypes.MSSQL);

                    // The table is created with only its identity column; every other column is
                    // added by a separate ALTER below.
                    sSQL = $"CREATE TABLE {tCripto.tName}({tCripto.tIdentity} int IDENTITY)";
                    // SQL_Exec is run with the existing command object for each statement. The log
                    // line records each outcome, success included.
                    bool isOk = SQL_Exec(sCommand, sSQL);
                    Common.Logging.LogSqlCatch($"Create table {tCripto.tName} = {isOk}\r\n", "FlushCriptoDB");
                    // isOk &= evaluates both sides, so a failed ALTER makes the result false but
                    // the remaining fields are still attempted.
                    foreach (var fcripto in tCripto.listFields)
                    {
                        // An empty fDefault adds no default clause. Otherwise "default " plus the
                        // value is appended; for example fDefault "0" gives "... default 0".
                        isOk &= SQL_Exec(sCommand, $"ALTER TABLE {tCripto.tName} ADD {fcripto.fName} {fcripto.fType} {fcripto.fNull}  {(fcripto.fDefault == "" ? "" : "default " + fcripto.fDefault)}");
                        Common.Logging.LogSqlCatch($"Add new field {fcripto.fName} at {tCripto.tName} = {isOk}\r\n", "FlushCriptoDB");
                    }
                    return isOk;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "FlushCriptoDB");
                return false;
            }
        }
        /// <summary>
        /// Обновление информации о станках
        /// </summary>
        /// <param name="linfo"></param>
        /// <returns></returns>
        public bool UpdateLineInfo(LineInfoClass linfo)
        {
            // Returns false on connection failure or exception; otherwise the result of
            // LineUpdate.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "UpdateLineInfo");
                        return false;
                    }
                    // ID 0 marks a line not yet stored. A row holding only LineId is inserted,
                    // then IDENT_CURRENT('sLines') supplies the new identity. IDENT_CURRENT
                    // returns the last identity generated for sLines in any session.
                    if (linfo.ID == 0)
                    {
                        //добавление новой информации в таблицу
                        new SqlCommand($"insert into sLines (LineId) values ({linfo.LineId})", sqlConnect).ExecuteNonQuery();
                        using (SqlDataReader sReader = new SqlCommand("SELECT  CONVERT(INT,IDENT_CURRENT('sLines'))", sqlConnect).ExecuteReader())
                        {
                            if (sReader.Read())
                            {
                                var type_database = sReader.GetDataTypeName(0).ToUpper();
                                object data = sReader.GetValue(0);
                                // The new id is written back into linfo, so LineUpdate updates
                                // that row and the caller sees the id.
                                linfo.ID = GetValueLong(data, type_database);
                            }
                        }
                    }
                    return LineUpdate(mParent, linfo, sqlConnect);
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "UpdateLineInfo");
                return false;
            }
        }

        /// <summary>
        /// Удаление информации о станке
        /// </summary>
        /// <param name="linfo"></param>
        /// <returns></returns>
        public bool DeleteLineInfo(long Id)
        {
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Plain Open is used here, with no timeout wait; an open failure throws and
                    // the catch returns false.
                    sqlConnect.Open();
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteLineInfo");
                        return false;
                    }
                    // An Id of zero or less returns false without a query. Otherwise the result is
                    // true only when at least one row was deleted.
                    if (Id > 0)
                        //удаление станка из базы данных
                        return (new SqlCommand($"delete from sLines where Id = {Id}", sqlConnect).ExecuteNonQuery() > 0);
                    else return false;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteLineInfo");
                return false;
            }
        }
        /// <summary>
        /// Сохранить в базу шрифт
        /// </summary>
        /// <param name="FontFile">Шрифт для Linux</param>
        /// <param name="FontTscName">Шрифт для принтера tsc</param>
        /// <param name="FontGodexName">Шрифт для принтера godex</param>
        /// <param name="data">массив байтов содержащий шрифт</param>
        /// <param name="isUser">true - шрифт загружен пользователем</param>
        /// <returns>>0-id шрифта; 0- добавлен; -1 - ошибка; -2 - не удалось добавить в базу</returns>
        public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser)
        {
            // Return values: a positive number is the count of matching rows when the font is
            // already present (not an id), 0 means inserted, -1 means connection failure or
            // exception, -2 means the insert did not affect exactly one row.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "InsertFont");
                        return -1;
                    }
                    // fileName is compared with the lowercased FontFile. Any
                    // single match on file name, TSC name or Godex name counts as already present.
                    string sSQL = "select count(id) from sGFonts where fileName like @fname or TSC_Name like @tsc or Godex_Name like @godex ";
                    SqlCommand sCount = new SqlCommand(sSQL, sqlConnect);
                    // File name is lower-cased and printer names upper-cased, the same way as in
                    // the insert. A null argument throws here and ends as -1.
                    sCount.Parameters.AddWithValue("@fname", FontFile.ToLower());
                    sCount.Parameters.AddWithValue("@tsc", FontTscName.ToUpper());
                    sCount.Parameters.AddWithValue("@godex", FontGodexName.ToUpper());
                    using (SqlDataReader sReader = sCount.ExecuteReader())
                    {
                        if (sReader.HasRows && sReader.Read())
                        {
                            // The match count ends the method before any insert, so nothing is
                            // written when the font is already present.
                            int cnt = (int)sReader.GetValue(0);
                            if (cnt > 0) return cnt; // если есть, то выход с фактором наличия шрифта
                        }
                    }
                    sSQL = $"INSERT INTO sGFonts(fileName, TSC_Name, Godex_Name,isUser,fontData ) values(" +
                        $"@fname,@tsc,@godex,{(isUser ? 1 : 0)}, @Myfontdata)";
                    // The font bytes go as an Image parameter sized to the array length, and
                    // isUser is written into the SQL as 1 or 0. A null data array throws and
                    // returns -1.
                    SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect) { Parameters = { new SqlParameter("@Myfontdata", SqlDbType.Image, data.Length) } };
                    sCommand.Parameters["@Myfontdata"].Value = data;
                    sCommand.Parameters.AddWithValue("@fname", FontFile.ToLower());
                    sCommand.Parameters.AddWithValue("@tsc", FontTscName.ToUpper());
                    sCommand.Parameters.AddWithValue("@godex", FontGodexName.ToUpper());
                    return (sCommand.ExecuteNonQuery() == 1) ? 0 : -2;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "InsertFont");
                return -1;
            }
        }
        /// <summary>
        /// Удаление шрифта по его имени для TSC
        /// </summary>
        /// <param name="TSCFontFile"></param>
        /// <returns>-1 ошибка, 1 удачно, 0 отсутствует в базе</returns>
        public int DeleteFont(string TSCFontFile)
        {
            // Returns the number of rows deleted, which can exceed 1 when several rows match, or
            // -1 on connection failure or exception.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return -1;
                    }
                    string sSQL = "delete from sGFonts where  TSC_Name like @tsc";
                    SqlCommand sCommand = new SqlCommand(sSQL, sqlConnect);
                    // The name is upper-cased to match how InsertFont stores TSC names. The LIKE
                    // comparison treats wildcard characters in the name as patterns.
                    sCommand.Parameters.AddWithValue("@tsc", TSCFontFile.ToUpper());
                    return sCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteFont");
                return -1;
            }
        }
        /// <summary>
        /// Получение количества кодов distributive по ordId
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public ResultCounter_Class GetResultCounters(Guid orderId)
        {
            // Returns null on connection failure or exception; otherwise a counter object.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return null;
                    }
                    // Fetches four counts in one round trip, each tagged 1 to 4 so rows can be
                    // mapped in any order. UNION removes duplicate rows, but the distinct tags
                    // keep all four.
                    var sCommand = new SqlCommand($@"select 1,count(id)  from DMatrix where OrderUUId =@ouid union
                                 select 2,count(id)  from sReject where OrderUUId =@ouid union
                                 select 3,count(id) from sBoxes where OrderUUId = @ouid union
                                 select 4,count(id)  from sPallett where OrderUUId = @ouid ", sqlConnect);
                    // The Guid is bound as a parameter and compared with the OrderUUId column in
                    // each table.
                    sCommand.Parameters.AddWithValue("@ouid", orderId);
                    using (SqlDataReader sReader = sCommand.ExecuteReader())
                    {
                        var cc = new ResultCounter_Class();
                        while (sReader.Read())
                        {
                            // The tag selects the field to fill. Tags outside 1 to 4 are ignored,
                            // and a missing row leaves its field at its initial value.
                            var key = GetValueInt(sReader.GetValue(0), sReader.GetDataTypeName(0).ToUpper());
                            var val = GetValueInt(sReader.GetValue(1), sReader.GetDataTypeName(1).ToUpper());
                            switch (key)
                            {
                                case 1:
                                    cc.Result = val;
                                    break;
                                case 2:
                                    cc.Reject = val;
                                    break;
                                case 3:
                                    cc.Boxes = val;
                                    break;
                                case 4:
                                    cc.Palletts = val;
                                    break;
                            }
                        }
                        return cc;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "GetResultCounters");
                return null;
            }
        }
        /// <summary>
        /// Получить количество кодов ЦРПТ для заказ-наряда
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public ResultCounter_Class GetResultCounters(int orderId)
        {
            // Same four-count query and mapping as the Guid overload, but filtered on the integer
            // OrderId column, with the value written into the SQL text.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFont");
                        return null;
                    }
                    var sCommand = new SqlCommand($@"select 1,count(id)  from DMatrix where OrderId ={orderId} union
                                 select 2,count(id)  from sReject where OrderId ={orderId} union
                                 select 3,count(id) from sBoxes where OrderId = {orderId} union
                                 select 4,count(id)  from sPallett where OrderId = {orderId} ", sqlConnect);
                    using (SqlDataReader sReader = sCommand.ExecuteReader())
                    {
                        var cc = new ResultCounter_Class();
                        while (sReader.Read())
                        {
                            // Tags 1 to 4 map to results, rejects, boxes and pallets, as in the
                            // Guid overload.
                            var key = GetValueInt(sReader.GetValue(0), sReader.GetDataTypeName(0).ToUpper());
                            var val = GetValueInt(sReader.GetValue(1), sReader.GetDataTypeName(1).ToUpper());
                            switch (key)
                            {
                                case 1:
                                    cc.Result = val;
                                    break;
                                case 2:
                                    cc.Reject = val;
                                    break;
                                case 3:
                                    cc.Boxes = val;
                                    break;
                                case 4:
                                    cc.Palletts = val;
                                    break;
                            }
                        }
                        return cc;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "GetResultCounters");
                return null;
            }
        }
        /// <summary>
        /// Удалить результирующие таблицы info для заказ-наряда
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public int DeleteFullResults(object OrderId)
        {
            // Returns the total of rows removed by the four helpers, or -1 on connection failure,
            // a negative helper result or an exception.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "DeleteFullResults");
                        return -1;
                    }
                    // Tables are cleared in the order matrix codes, rejects, boxes, pallets. A
                    // negative helper result stops the sequence at once, and rows removed by
                    // earlier helpers are not restored here.
                    int cnt = 0;
                    int res = DeleteFullDMatrix(sqlConnect, OrderId);
                    if (res < 0) return -1;
                    cnt += res;
                    res = DeleteFullsRejects(sqlConnect, OrderId);
                    if (res < 0) return -1;
                    cnt += res;
                    res = DeleteFullsBoxes(sqlConnect, OrderId);
                    if (res < 0) return -1;
                    cnt += res;
                    res = DeleteFullsPallett(sqlConnect, OrderId);
                    if (res < 0) return -1;
                    cnt += res;
                    return cnt;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: DeleteFullResults");
                return -1;
            }
        }
        /// <summary>
        /// Получить информацию о результирующих таблицах по ordId
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public FullResults_Class GetFullResults(object OrderId)
        {
            // Returns null on connection failure or exception; otherwise an object with all four
            // lists set.
            try
            {
                using (SqlConnection sqlConnect = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqlConnect.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqlConnect.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "GetFullResults");
                        return null;
                    }
                    // A null list from any helper is replaced with an empty list, so callers can
                    // iterate the four lists without null checks.
                    var results = new FullResults_Class();
                    var listR = GetFullDMatrix(sqlConnect, OrderId);
                    results.listResults = (listR == null) ? new List<Results>() : listR;
                    var listRJ = GetFullsRejects(sqlConnect, OrderId);
                    results.listRejects = (listRJ == null) ? new List<Rejecting>() : listRJ;
                    var listB = GetFullsBoxes(sqlConnect, OrderId);
                    results.listBoxes = (listB == null) ? new List<ResultBox>() : listB;
                    var listP = GetFullsPallett(sqlConnect, OrderId);
                    results.listPallett = (listP == null) ? new List<ResultPallett>() : listP;
                    return results;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "MSSQL: GetFullResults");
                return null;
            }
        }
    }
}
