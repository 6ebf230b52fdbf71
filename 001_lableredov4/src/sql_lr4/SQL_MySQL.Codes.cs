/*
 * Implements the MySQL side of a partial data-access class. Each public method builds its own
 * connection from the configured connection string, opens it (most with a bounded wait on
 * OpenAsync), does one job and disposes the connection, so no connection is shared between calls.
 * The jobs cover finding and removing duplicate crypto codes, reserving and reading crypto codes,
 * reading DataMatrix codes, saving orders and production lines, storing fonts, clearing or
 * rebuilding tables and counting an order's output. Failures come back as sentinel results rather
 * than exceptions: -1, -2, null or false depending on the method, after logging through
 * Common.Logging.
 */
using lable_redo_v4;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;


namespace sql_lr4
{
    internal partial class SQL_MySQL
    {
        public int ExecuteCommonQuery(string Query,List<string> Parameters) {
            try
            {
                // A null ConnectionString throws inside the try block, so it ends in the catch and
                // returns -2 rather than escaping to the caller.
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString!=null)? this.ConnectionString.GetConnectionString():throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    // Wait gives up after CONNECTION_TIMEOUT without throwing, so the State check
                    // below is what detects a slow or failed open. A faulted open task makes Wait
                    // throw, which is caught below.
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "ExecuteCommonQuery");
                        return -1;
                    }

                    MySqlCommand cmd = new MySqlCommand(Query, sqConnection);
                    if (Parameters != null)
                    {
                        // Every value is bound as a string through AddWithValue, so the server
                        // receives text even for numeric columns.
                        for (int ii = 0; ii < Parameters.Count; ii++)
                        {
                            cmd.Parameters.AddWithValue(string.Format("@Par{0}", ii), Parameters[ii]);
                        }
                    }
                    return cmd.ExecuteNonQuery();
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ExecuteCommonQuery whith pars");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                return -2;
            };
        }
        /// <summary>
        /// Finds groups of sCripto rows that share GTIN, serial and the three crypto fields, and
        /// works out how many copies in each group may go. With isRealDelete false it only returns
        /// that total as a preview. With isRealDelete true it deletes them and returns the number
        /// of rows actually removed. Returns 0 when no duplicates exist, -1 if the connection did
        /// not open, and -2 on an exception.
        /// </summary>
        public  int DeleteDoubleCodes(bool isNotUse, bool isNotChecked , bool isRealDelete)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    var task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteDoubleCodes");
                        return -1;
                    }

                    // The filter narrows which rows are grouped and counted. For example, with
                    // isNotUse only rows with isUsed <= 0 take part, so used copies neither form
                    // nor enlarge a group.
                    var cond = "";
                    if (isNotUse & isNotChecked) {
                        cond = "where isUsed<=0 and isCheck =0 ";
                    }
                    else if (isNotUse)
                    {
                        cond = "where isUsed<=0";
                    }
                    else if (isNotChecked) {
                        cond = "where isCheck=0";
                    }



                    var resQ = new List<(GS1_Content content, bool bFlag, bool isCleared, int Cnt)>();
                    // Columns 5 to 8 are, per group: total copies, copies with isUsed = -7, copies
                    // with any other isUsed, and copies with isUsed <= 0. The -7 copies are also
                    // counted in the last sum, because -7 <= 0.
                    string QCommand = string.Format("select gtin, Serial, CRIPTO91, CRIPTO92, CRIPTO93, count(gtin), sum(case when isUsed = -7 then 1 else 0 end), sum(case when isUsed <> -7 then 1 else 0 end), sum(case when isUsed <= 0 then 1 else 0 end) from sCripto {0} group by Gtin, Serial, CRIPTO91, CRIPTO92, CRIPTO93 having count(gtin)>1 ", cond);
                    MySqlCommand sCommand = new MySqlCommand(QCommand, sqConnection);
                    using (MySqlDataReader rdr = sCommand.ExecuteReader()) {
                        if (!rdr.HasRows) {
                            return 0;
                        }
                        while (rdr.Read()) {
                            GS1_Content gs1 = new GS1_Content();
                            gs1.s01_GTIN = GetValueString(rdr.GetValue(0));
                            gs1.s21_SN = GetValueString(rdr.GetValue(1));
                            gs1.s91_CriptoKey = GetValueString(rdr.GetValue(2));
                            gs1.s92_CriptoTail = GetValueString(rdr.GetValue(3));
                            gs1.s93_CriptoCode = GetValueString(rdr.GetValue(4));
                            // The aggregate columns can come back as different numeric types, so
                            // the type name is passed to GetValueLong for conversion.
                            var valueType = rdr.GetDataTypeName(5).ToUpper();
                            var cnt = (int)GetValueLong(rdr.GetValue(5), valueType);
                            valueType = rdr.GetDataTypeName(6).ToUpper();
                            var isUsed_2cnt = (int)GetValueLong(rdr.GetValue(6), valueType);
                            valueType = rdr.GetDataTypeName(7).ToUpper();
                            var isUsed_Ncnt = (int)GetValueLong(rdr.GetValue(7), valueType);
                            valueType = rdr.GetDataTypeName(8).ToUpper();
                            var isUsed_0cnt = (int)GetValueLong(rdr.GetValue(8), valueType);
                            // A group with at least one -7 copy is handled by its -7 rows;
                            // otherwise it is handled by its unused (isUsed <= 0) rows.
                            var isRealized = isUsed_2cnt > 0;
                            bool isFullDeleted;
                            int nValToClear;
                            if (isRealized)
                            {
                                // For example, copies -7, -7 and 3 give isUsed_Ncnt 1, so all 2 of
                                // the -7 copies are cleared. Copies -7 and -7 alone give
                                // isUsed_Ncnt 0, so 1 is cleared and one survives.
                                isFullDeleted = isUsed_Ncnt > 0;
                                nValToClear = isFullDeleted ? isUsed_2cnt : Math.Max(isUsed_2cnt - 1, 0);
                            }
                            else
                            {
                                // cnt exceeds isUsed_0cnt when some copy has isUsed above 0, or
                                // NULL, which the <= 0 sum does not count. For example, copies 0,
                                // 0 and 5 clear both zeros, while 0, 0, 0 clears 2 and keeps one.
                                isFullDeleted = cnt > isUsed_0cnt;
                                nValToClear = isFullDeleted ? isUsed_0cnt : Math.Max(isUsed_0cnt - 1, 0);
                            }
                            // Groups where nothing should be removed, such as a single -7 copy
                            // next to other filtered-out rows, are dropped so they appear in
                            // neither the preview nor the delete.
                            if (nValToClear > 0)
                            {
                                resQ.Add((gs1, isRealized, isFullDeleted, nValToClear));
                            }
                        }
                    }
                    if (!isRealDelete) {
                        // The preview total is the planned count. A later real run may remove a
                        // different number if the table changes in between.
                        return resQ.Sum(x => x.Cnt);
                    }

                    var ClearedAmount = 0;
                    foreach (var rEl in resQ) {
                        var NullUsed = rEl.content;
                        // The delete must hit the same rows that were counted: the -7 copies for
                        // groups that have one, and isUsed <= 0 rows for the rest; with
                        // isNotChecked, unchecked ones only.
                        var converted = (rEl.bFlag ? "isUsed = -7" : "isUsed <= 0") + (isNotChecked ? " and isCheck = 0" : "");
                        // When every matching copy should go, the delete has no limit. Otherwise
                        // it removes Cnt rows in ascending id order, so the copy with the highest
                        // id survives.
                        if (rEl.isCleared)
                        {
                            // Only the fixed condition text is formatted into the SQL. All five
                            // key values are bound as parameters, which also keeps quotes in codes
                            // from breaking the statement.
                            QCommand = string.Format("delete from sCripto where {0} and gtin = @gtin and Serial = @serial and CRIPTO91 = @s91 and CRIPTO92 = @s92 and CRIPTO93 = @s93", converted);
                        }
                        else { 
                            QCommand = string.Format("delete from sCripto where {1} and gtin = @gtin and Serial = @serial and CRIPTO91 = @s91 and CRIPTO92 = @s92 and CRIPTO93 = @s93 order by id limit {0}", rEl.Cnt, converted); 
                        }
                        sCommand = new MySqlCommand(QCommand, sqConnection);
                        MySqlParameter param = new MySqlParameter();
                        param.ParameterName = "@gtin";
                        param.Value = NullUsed.s01_GTIN;
                        param.DbType = DbType.String;
                        param.Direction = ParameterDirection.Input;
                        sCommand.Parameters.Add(param);
                        param = new MySqlParameter();
                        param.ParameterName = "@serial";
                        param.Value = NullUsed.s21_SN;
                        param.DbType = DbType.String;
                        param.Direction = ParameterDirection.Input;
                        sCommand.Parameters.Add(param);
                        param = new MySqlParameter();
                        param.ParameterName = "@s91";
                        param.Value = NullUsed.s91_CriptoKey;
                        param.DbType = DbType.String;
                        param.Direction = ParameterDirection.Input;
                        sCommand.Parameters.Add(param);
                        param = new MySqlParameter();
                        param.ParameterName = "@s92";
                        param.Value = NullUsed.s92_CriptoTail;
                        param.DbType = DbType.String;
                        param.Direction = ParameterDirection.Input;
                        sCommand.Parameters.Add(param);
                        param = new MySqlParameter();
                        param.ParameterName = "@s93";
                        param.Value = NullUsed.s93_CriptoCode;
                        param.DbType = DbType.String;
                        param.Direction = ParameterDirection.Input;
                        sCommand.Parameters.Add(param);
                        // Each group is deleted by its own statement with no surrounding
                        // transaction. An exception part way through leaves the earlier groups
                        // deleted and returns -2 rather than the partial total.
                        ClearedAmount += sCommand.ExecuteNonQuery();
                    }
                    return ClearedAmount;
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteDoubleCodes");
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                return -2;
            };
        }

        //ф-ия обновляет информацию в таблице Заказов (OrderClass)
        public long UpdateOrders(OrderClass mOrder, bool isUpdateUuids)
        {
            try
            {
                var fnSql = new DataBaseClass();
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) {
                        Common.Logging.LogSqlCatch("Connection error,", "UpdateOrders");
                        return -1;
                    }

                    if (mOrder.ID > 0) { return OrderUpdate(this.mParent, mOrder, sqConnection, isUpdateUuids); }
                    else { return OrderInsert(this.mParent, mOrder, sqConnection, isUpdateUuids);   }
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "UpdateOrders");
                return -1;
            };
        }

        //ф-ия выводит список DMatrix-кодов в таблице sDMatrix по указанному GTIN, 
        //isReaded = признак считанного кода
        public List<DMatrixClass> ReadCodesFromDMatrix(string GTIN, bool isReaded)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "ReadCodesFromDMatrix"); return null; }
                    MySqlCommand sqCommand = new MySqlCommand("SELECT ID,Code from dMatrix where isUpload=0 and isDeleted=0 and Code like @code", sqConnection);
                    // The trailing % makes this a prefix match. Any % or _ inside GTIN itself
                    // would also act as a LIKE wildcard.
                    sqCommand.Parameters.AddWithValue("@code", $"01{GTIN}%");

                    var resData = new List<DMatrixClass>();
                    using (MySqlDataReader rdr = sqCommand.ExecuteReader())
                    {
                        var FieldsCount = rdr.FieldCount;
                        while (rdr.Read())
                        {
                            var currValue = new DMatrixClass();
                            for (var ii = 0; ii < FieldsCount; ii++) 
                            {
                                var valueType = rdr.GetDataTypeName(ii).ToUpper();
                                var val1 = rdr.GetValue(ii);
                                var FieldName = rdr.GetName(ii).ToUpper();
                                // Columns are matched by upper-cased name, so the mapping does not
                                // depend on column order, and unknown columns are ignored.
                                try { switch (FieldName)
                                    {
                                        case "ID":
                                            currValue.id = GetValueLong(val1, valueType);
                                            break;
                                        case "CODE":
                                            currValue.Code = GetValueString(val1);
                                            break;
                                    };
                                }
                                catch (Exception ex)
                                {
                                    // A value that fails to convert is logged and its property
                                    // keeps its default. The row is still added to the result.
                                    Common.Logging.LogSqlCatch(ex, "ReadCodesFromDMatrix, field = " + FieldName);
                                };
                            }
                            resData.Add(currValue);
                        }
                        return resData;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadCodesFromDMatrix");
                return null;
            };
        }

        //ф-ия выводит список Кроптно-кодов в таблице sCripto по указанному GTIN, 
        //isUsed = признак использованного кода
        //Count = ограничение числа извлекаемых записей из таблицы (0 - все)
        //Marker = считанный маркер
        public List<GS1_Content> ReadCodesFromCripto(string GTIN, bool isUsed, int Count, int Marker)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "ReadCodesFromCripto"); return null; }

                    return this.GetCroptoCodes(sqConnection, GTIN, isUsed, Count, Marker);
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadCodesFromCripto");
                return null;
            };
        }

        //функция возвращает кроптокоды из таблица по GTIN и маркеру из заданного количества
        private List<GS1_Content> GetCroptoCodes(MySqlConnection sqConnection, string GTIN, bool isUsed, int CNT,int marker) {

            var ResultValue = new List<GS1_Content>();
            MySqlCommand sqCommand;

            // Eligible rows are unused, unchecked, unsent and enabled, and not expired. A CodeLife
            // of NULL or 0 means no expiry; otherwise CodeDate plus CodeLife days must not be in
            // the past. The oldest CodeDate goes first. CNT is placed in LIMIT directly, so 0
            // claims nothing and returns an empty list, and a negative value makes the statement
            // fail.
            sqCommand = new MySqlCommand($"update sCripto set isUsed = {marker} " +
                $"where GTIN like @gtin " +
                $"and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1 " +
                $"and (ifnull(CodeLife, 0) = 0 or DATE_ADD(CodeDate, INTERVAL CodeLife DAY) >= NOW()) " +  
                $"order by CodeDate " +
                $"LIMIT {CNT}", sqConnection);
            sqCommand.Parameters.AddWithValue("@gtin", GTIN);
            // If nothing was tagged the method stops here, without running the select or the final
            // update.
            if (sqCommand.ExecuteNonQuery() == 0)
            {
                return ResultValue;           
            }

            sqCommand = new MySqlCommand($"select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93 " +
                $" from sCripto where isUsed ={marker}", sqConnection);
            using (MySqlDataReader rdr = sqCommand.ExecuteReader())
            {
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        GS1_Content ret = new GS1_Content();
                        ret.CriptoEn = true;
                        // The id column is read with GetInt32, which requires it to fit in a
                        // 32-bit integer.
                        ret.CriptoID = rdr.GetInt32(0);
                        ret.s01_GTIN = GetValueString(rdr.GetValue(1));
                        ret.s21_SN = GetValueString(rdr.GetValue(2));
                        ret.s91_CriptoKey = GetValueString(rdr.GetValue(3));
                        ret.s92_CriptoTail = GetValueString(rdr.GetValue(4));
                        ret.s93_CriptoCode = GetValueString(rdr.GetValue(5));
                        // The returned objects report isUsed 0 and isCheck 0, although the final
                        // update below sets the database rows to 1.
                        ret.isCheck = ret.isUsed = 0;
                        ResultValue.Add(ret);
                    }
                };
            };
            
            //блокируем коды прочитанные из базы
            sqCommand = new MySqlCommand($"update sCripto set isUsed = 1" +
                $" where isUsed ={marker}", sqConnection);
            sqCommand.ExecuteNonQuery();
            return ResultValue;
        }

        //функция удаляет все кроп-коды из базы sCripto
        //isUsedOnly - удалять только использованные коды
        public int DeleteCriptoCodesFromDB(bool isUsedOnly, Int64 prodId, Int64 orderId)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    // This method uses a blocking Open with no separate wait, so a failed open
                    // throws and is caught, giving -1.
                    sqConnection.Open();
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "DeleteCriptoCodesFromDB"); return -1; }
                    string Q;
                    if (prodId > 0)
                    {
                        // The ids are Int64 values formatted straight into the SQL. If the
                        // production id has no row, the subquery yields NULL and nothing is
                        // deleted.
                        if (isUsedOnly) Q = string.Format("delete from sCripto where isUsed=1 and GTIN like (select Gtin from sProduction where id = {0})", prodId);
                        else Q = string.Format("delete from sCripto where GTIN like (select Gtin from sProduction where id = {0})", prodId);
                    }
                    else if (orderId > 0) {
                        if (isUsedOnly) Q = string.Format("delete from sCripto where isUsed=1 and orderId = {0}", orderId);
                        else Q = string.Format("delete from sCripto where orderId = {0}", orderId);
                    }
                    else
                    {
                        if (isUsedOnly) Q = "delete from sCripto  where isUsed=1";
                        else Q = "delete from sCripto ";

                    }

                    MySqlCommand sqCommand = new MySqlCommand(Q, sqConnection);
                    return sqCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteCriptoCodesFromDB");
                return -1;
            };
        }
        //функция сокрушения таблицы
        public bool DropTableFromDB(string TableName, bool isDeepClear)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "DropTableFromDB"); return false; }
                    var Q = isDeepClear ? $"drop table {TableName}" : $"delete from {TableName}";
                    MySqlCommand sqCommand = new MySqlCommand(Q, sqConnection);
                    sqCommand.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DropTableFromDB");
                return false;
            };
        }

        //чистим и инициализируем кроптотаблицу
        public bool FlushCriptoDB()
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "FlushCriptoDB"); return false; };

                    MySqlCommand sqCommand = new MySqlCommand("drop table sCripto", sqConnection);
                    sqCommand.ExecuteNonQuery();

                    var _table = SQL_Base_Class.getTableCripto(SqlTypes.MySQL);

                    var Q = $"CREATE TABLE {_table.tName}({ _table.tIdentity} INT NOT NULL AUTO_INCREMENT PRIMARY KEY)";
                    // The same command object is reused for each statement through MySQL_Exec.
                    bool ret = MySQL_Exec(sqCommand, Q);
                    Common.Logging.LogSqlCatch($"Create table {_table.tName} = {ret}\r\n", "FlushCriptoDB");

                    foreach (var _f in _table.listFields)
                    {
                        // The &= operator always evaluates its right-hand side, so every field is
                        // still attempted after a failure. ret ends false if any step failed.
                        ret &= MySQL_Exec(sqCommand, $"ALTER TABLE {_table.tName} ADD {_f.fName} {_f.fType} {_f.fNull}  {(_f.fDefault == "" ? "" : "default " + _f.fDefault)}");
                        // This logs the running result, not just this field's result. After one
                        // failure every later line shows False.
                        Common.Logging.LogSqlCatch($"Create field {_f.fName} = {ret}\r\n", "FlushCriptoDB");
                    }
                    return ret;
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "FlushCriptoDB");
                return false;
            };
        }

        //функция обновления (добавления)информации в таблицу линий (sLines)
        public bool UpdateLineInfo(LineInfoClass linfo)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch("Connection error,", "UpdateLineInfo");
                        return false;
                    }
                    if (linfo.ID == 0)
                    {
                        MySqlCommand cmd = new MySqlCommand($"insert into sLines (LineId) values ({linfo.LineId})", sqConnection);
                        cmd.ExecuteNonQuery();
                        // The last insert id is tracked per connection, so it must be read on the
                        // same connection that ran the insert.
                        linfo.ID = GetLastInsertId(sqConnection);
                    }
                    return LineUpdate(this.mParent, linfo, sqConnection);
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "UpdateLineInfo");
                return false;
            };
        }

        //функция удаления информации в таблице линий (sLines)
        public bool DeleteLineInfo(Int64 Id)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    sqConnection.Open();
                    if (sqConnection.State != ConnectionState.Open) {
                        Common.Logging.LogSqlCatch("Connection error,", "DeleteLineInfo");
                        return false;
                    }

                    if (Id > 0)
                    {
                        
                        MySqlCommand cmd = new MySqlCommand($"delete from sLines where id = {Id}", sqConnection);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                    return false;
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteLineInfo");
                return false;
            };
        }

        //функция чтения информации в таблице линий (sLines)
        public List<LineInfoClass> ReadLines()
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "ReadLines"); return null; }
                    return ReadLineData(sqConnection, 0);
                };
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "ReadLines");
                return null;
            };
        }
      
        //ф-ия загрузки шрифта в БД.
        public int InsertFont(string FontFile, string FontTscName, string FontGodexName, byte[] data, bool isUser)
        {
            try
            {

                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "InsertFont"); return -1; }

                    MySqlCommand chkCommand = new MySqlCommand("select count(id) from sGFonts where fileName like @fname or TSC_Name like @tsc or Godex_Name like @godex ", sqConnection);
                    chkCommand.Parameters.AddWithValue("@fname", FontFile.ToLower());
                    chkCommand.Parameters.AddWithValue("@tsc", FontTscName.ToUpper());
                    chkCommand.Parameters.AddWithValue("@godex", FontGodexName.ToUpper());
                    using (MySqlDataReader rdr = chkCommand.ExecuteReader())
                    {
                        if (rdr.HasRows && rdr.Read())
                        {
                            var fontsCount = Convert.ToInt32(rdr.GetValue(0));
                            if (fontsCount > 0)
                            {
                                // A positive result means the font was not inserted. Callers
                                // cannot read it as the id of a new row.
                                return fontsCount;
                            }
                        }
                    }

                    MySqlCommand sqCommand = new MySqlCommand($"INSERT INTO sGFonts(fileName, TSC_Name, Godex_Name,isUser, fontData) values(@fname,@tsc,@godex,{(isUser ? 1 : 0)}, @fontdata)", sqConnection);
                    sqCommand.Parameters.AddWithValue("@fname", FontFile.ToLower());
                    sqCommand.Parameters.AddWithValue("@tsc", FontTscName.ToUpper());
                    sqCommand.Parameters.AddWithValue("@godex", FontGodexName.ToUpper());
                    // The blob parameter is sized to the byte array, so a null data array throws
                    // here and the method returns -1.
                    sqCommand.Parameters.Add("@fontdata", MySqlDbType.Blob, data.Length).Value = data;
                    sqCommand.ExecuteNonQuery();      
                    return 0;
                }

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "InsertFont");
                return -1;
            };
        }
        /// <summary>
        /// Deletes fonts whose TSC name matches the argument, upper-cased the same way InsertFont
        /// stores it. Returns the number of rows deleted (0 if none) or -1 on failure.
        /// </summary>
        public int DeleteFont(string TSCFontFile)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "DeleteFont"); return -1; }

                    MySqlCommand sqCommand = new MySqlCommand("delete from sGFonts where  TSC_Name like @tsc", sqConnection);
                    sqCommand.Parameters.AddWithValue("@tsc", TSCFontFile.ToUpper());
                    return sqCommand.ExecuteNonQuery();    
                }

            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "DeleteFont");
                return -1;
            };
        }

        //ф-ия подсчета числа записей по расходке заказа
        public ResultCounter_Class GetResultCounters(Guid orderId)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection((this.ConnectionString != null) ? this.ConnectionString.GetConnectionString() : throw new InvalidOperationException("Connection string is not configured")))
                {
                    Task task = sqConnection.OpenAsync();
                    task.Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open) { Common.Logging.LogSqlCatch("Connection error,", "DeleteFont"); return null; }
                    // Each branch starts with a fixed tag from 1 to 4 so the loop can tell the
                    // counts apart whatever order the rows arrive in. The tag also keeps UNION,
                    // which removes identical rows, from merging two branches that have equal
                    // counts.
                    MySqlCommand sqCommand = new MySqlCommand(@"select 1,count(id)  from DMatrix where OrderUUId =@ouid union
                                 select 2,count(id)  from sReject where OrderUUId =@ouid union
                                 select 3,count(id) from sBoxes where OrderUUId = @ouid union
                                 select 4,count(id)  from sPallett where OrderUUId = @ouid ", sqConnection);
                    sqCommand.Parameters.AddWithValue("@ouid", orderId);
                    using (MySqlDataReader embedReader = sqCommand.ExecuteReader())
                    {
                        var resultValues = new ResultCounter_Class();
                        while (embedReader.Read())
                        {
                            var QId = GetValueInt(embedReader.GetValue(0), embedReader.GetDataTypeName(0).ToUpper());
                            var val = GetValueInt(embedReader.GetValue(1), embedReader.GetDataTypeName(1).ToUpper());
                            // A tag that does not arrive leaves its counter at the value it had
                            // when ResultCounter_Class was constructed.
                            switch (QId)
                            {
                                case 1: resultValues.Result = val; break;
                                case 2: resultValues.Reject= val; break;
                                case 3: resultValues.Boxes= val; break;
                                case 4: resultValues.Palletts= val; break;
                            }
                        }
                        return resultValues;
                    }


                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "GetResultCounters");
                return null;
            }

        }


    }
}
