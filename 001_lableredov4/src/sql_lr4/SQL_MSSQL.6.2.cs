using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Transactions;
using lable_redo_v4;
using lable_redo_v4.Views;
using System.Data;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        /* --------------- Получить информацию о всех линиях ---------------------------- */

        public int GetLineWork(int LineId)
        {
            var lines = ReadLines();
            if (lines == null)
                return -1;
            foreach (var l in lines)
                if (l.LineId == LineId) return l.inWork;
            return -1;
        }

        public bool TryBeginLineUpdate(int lineId, string statusText)
        {
            try
            {
                using (SqlConnection sqConnection = new(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "TryBeginLineUpdate");
                        return false;
                    }
                    string sql = "update sLines\r\n" +
                                 "set inWork = 10,\r\n" +
                                 "    LineStatus = @status\r\n" +
                                 "where LineId = @lineId and inWork = 0";
                    SqlCommand sqCommand = new SqlCommand(sql, sqConnection);
                    sqCommand.Parameters.AddWithValue("@status", statusText ?? "");
                    sqCommand.Parameters.AddWithValue("@lineId", lineId);
                    return sqCommand.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "TryBeginLineUpdate");
                return false;
            }
        }

        public bool EndLineUpdate(int lineId, string statusText)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "EndLineUpdate");
                        return false;
                    }
                    string sql = "update sLines\r\n"+
                                "set inWork = 0,\r\n"+
                                "    LineStatus = @status\r\n"+
                                "where LineId = @lineId";
                    SqlCommand sqCommand = new SqlCommand(sql, sqConnection);
                    sqCommand.Parameters.AddWithValue("@status", statusText ?? "");
                    sqCommand.Parameters.AddWithValue("@lineId", lineId);
                    return sqCommand.ExecuteNonQuery() >= 0;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "EndLineUpdate");
                return false;
            }
        }

        /* ------------------------- base operations ---------------------------------- */
        public bool UpdateAllUUIDs(bool onlyOrder)
        {
            string sqCommandText = "";
            try
            { 
                if (ConnectionString?.GetConnectionString() == null)
                    throw new InvalidOperationException("Connection string is not configured");

                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "MSSQL: UpdateAllUUIDs");
                        return false;
                    }
                    SqlCommand sqCommand = new SqlCommand(sqCommandText = "update sShilds set UniqueId = NEWID() where UniqueId is null", sqConnection);
                    bool ok = sqCommand.ExecuteNonQuery() >= 0;
                    // set order
                    sqCommand = new SqlCommand(sqCommandText = "update sOrders set ProdUUID = d.UniqueId from sProduction d where Production = d.id ", sqConnection);
                    ok &= sqCommand.ExecuteNonQuery() >= 0;

                    if (!onlyOrder)
                    {
                        // do all 
                        sqCommand = new SqlCommand(sqCommandText = "update sProduction set ShildUUID = '00000000-0000-0000-0000-000000000000', ShildResumeUUID = '00000000-0000-0000-0000-000000000000'," +
                                        "\r\n                     ShildPalletUUID = '00000000-0000-0000-0000-000000000000',ShildBottomUUID = '00000000-0000-0000-0000-000000000000'", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sProduction set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sProduction set ShildResumeUUID = d.UniqueId from sShilds d where ShildResumeID = d.id ", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sProduction set ShildPalletUUID = d.UniqueId from sShilds d where ShildPalletID = d.id ", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sProduction set ShildBottomUUID = d.UniqueId from sShilds d where ShildBottomID = d.id ", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sFields set ShildUUID = d.UniqueId from sShilds d where ShildNum = d.id ", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sFields set ImageUUID = d.UniqueId from sImage d where Addin = d.id and Type=6", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                        sqCommand = new SqlCommand(sqCommandText = "update sFields set ImageUUID = '00000000-0000-0000-0000-000000000000'  where  Type<>6", sqConnection);
                        ok &= sqCommand.ExecuteNonQuery() >= 0;
                    }
                    return ok;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, $"MSSQL: UpdateAllUUIDs query = {sqCommandText}");
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Common.Common_Class.MessageBoxShow(mParent, ex.Message);  // для потоков
                });
            }
            return false;
        }

        public bool UpdateProdWhithUUID(DataBaseClass _Shild)
        {
            try
            {
                if (ConnectionString?.GetConnectionString() == null)
                    throw new InvalidOperationException("Connection string is not configured");

                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "UpdateProdWhithUUID");
                        return false;
                    }
                    SqlCommand sqCommand = new SqlCommand("drop table sProduction", sqConnection);
                    sqCommand.ExecuteNonQuery();

                    sqCommand = new SqlCommand("drop table sShilds", sqConnection);
                    sqCommand.ExecuteNonQuery();

                    sqCommand = new SqlCommand("drop table sFields", sqConnection);
                    sqCommand.ExecuteNonQuery();

                    sqCommand = new SqlCommand("drop table sImage", sqConnection);
                    sqCommand.ExecuteNonQuery();

                    CreateOrTestDB(sqConnection, false, out bool _);

                    if (_Shild.productions != null)
                        foreach (var p in _Shild.productions)
                        {
                            ProductionInsert(mParent, p, sqConnection, true);
                        }
                    if (_Shild.shild != null)
                        foreach (var p in _Shild.shild)
                        {
                            ShildInsert(mParent, p, sqConnection, true);
                        }
                    if (_Shild.fields != null)
                        foreach (var p in _Shild.fields)
                        {
                            if (p.fType == FieldTypes.Image)
                            {
                                ImageInsert(mParent, sqConnection, p.imageName, p.ImageUUID, p.image);
                            }
                            FieldInsert(mParent, p, sqConnection, true);
                        }

                    return UpdateIndexByUUID(sqConnection);
                }
            }
            catch (Exception e)
            {
                Common.Common_Class.MessageBoxShow(mParent, e.Message);
                Common.Logging.LogSqlCatch(e, "UpdateProdWhithUUID");
                return false;
            }
        }

        public ReferenceSyncResult UpdateReferenceDataPreserveOrders(DataBaseClass _Shild)
        {
            try
            {
                using var transactionScope = new TransactionScope(
                    TransactionScopeOption.Required,
                    new TransactionOptions
                    {
                        IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                        Timeout = TimeSpan.FromMinutes(5)
                    });

                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "UpdateReferenceDataPreserveOrders");
                        return ReferenceSyncResult.Fail("Ошибка подключения к БД линии.");
                    }

                    DeleteReferenceData(sqConnection);

                    if (_Shild.shild != null)
                        foreach (var shild in _Shild.shild)
                            ShildInsert(mParent, shild, sqConnection, true);

                    if (_Shild.productions != null)
                        foreach (var production in _Shild.productions)
                            ProductionInsert(mParent, production, sqConnection, true);

                    if (_Shild.fields != null)
                        foreach (var field in _Shild.fields)
                        {
                            if (field.fType == FieldTypes.Image && field.image != null)
                                ImageInsert(mParent, sqConnection, field.imageName, field.ImageUUID, field.image);
                            FieldInsert(mParent, field, sqConnection, true);
                        }

                    if (!UpdateReferenceIndexesByUUID(sqConnection))
                        return ReferenceSyncResult.Fail("Ошибка восстановления внутренних связей справочников.");

                    var missingOrders = RebindOrdersByProdUUID(sqConnection);
                    transactionScope.Complete();
                    return new ReferenceSyncResult { Success = true, MissingOrders = missingOrders };
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogSqlCatch(ex, "UpdateReferenceDataPreserveOrders");
                return ReferenceSyncResult.Fail(ex.Message);
            }
        }

        private static void DeleteReferenceData(SqlConnection sqConnection)
        {
            string[] commands =
            {
                "delete from sFields",
                "delete from sImage",
                "delete from sProduction",
                "delete from sShilds"
            };

            foreach (var commandText in commands)
            {
                var command = new SqlCommand(commandText, sqConnection);
                command.ExecuteNonQuery();
            }
        }

        private static bool UpdateReferenceIndexesByUUID(SqlConnection sqConnection)
        {
            string[] commands =
            {
                "update sProduction set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID",
                "update sProduction set ShildResumeId = d.id from sShilds d where d.UniqueId = ShildResumeUUID",
                "update sProduction set ShildPalletId = d.id from sShilds d where d.UniqueId = ShildPalletUUID",
                "update sProduction set ShildBottomId = d.id from sShilds d where d.UniqueId = ShildBottomUUID",
                "update sFields set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID",
                "update sFields set Addin = d.id from sImage d where d.UniqueId = ImageUUID and Type = 6"
            };

            bool ok = true;
            foreach (var commandText in commands)
            {
                var command = new SqlCommand(commandText, sqConnection);
                ok &= command.ExecuteNonQuery() >= 0;
            }
            return ok;
        }

        private static List<string> RebindOrdersByProdUUID(SqlConnection sqConnection)
        {
            string relinkSql =
                "update o\r\n" +
                "set o.Production = d.id\r\n" +
                "from sOrders o\r\n" +
                "join sProduction d on d.UniqueId = o.ProdUUID\r\n" +
                "where o.ProdUUID is not null";
            var relinkCommand = new SqlCommand(relinkSql, sqConnection);
            relinkCommand.ExecuteNonQuery();

            string missingSql =
                "select cast(o.OrderNum as nvarchar(50)) + N' | ' + o.OrderName\r\n" +
                "from sOrders o\r\n" +
                "where o.ProdUUID is not null\r\n" +
                "and not exists (\r\n" +
                "    select 1 from sProduction d where d.UniqueId = o.ProdUUID\r\n" +
                ")";
            var missingCommand = new SqlCommand(missingSql, sqConnection);
            var missingOrders = new List<string>();
            using (var reader = missingCommand.ExecuteReader())
            {
                while (reader.Read())
                    missingOrders.Add((string)reader.GetValue(0));
            }
            return missingOrders;
        }

        private class Renum
        {
            public long index;
            public long LastId;
            public long NewId;
            public Renum(long i) { index = i; }
        }

        public bool UpdateIndexByUUID(SqlConnection sqConnection)
        {
            SqlCommand sqCommand;
            bool ok = true;
            sqCommand = new SqlCommand("update sProduction set ShildNum = d.id from sShilds d where d.UniqueId = ShildUUID", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sProduction set ShildResumeId= d.id from sShilds d where d.UniqueId = ShildResumeUUID", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sProduction set ShildPalletId= d.id from sShilds d where d.UniqueId = ShildPalletUUID", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sProduction set ShildBottomId= d.id from sShilds d where d.UniqueId = ShildBottomUUID", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sFields set ShildNum= d.id from sShilds d where d.UniqueId = ShildUUID", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sFields set addin= d.id from sImage d where d.UniqueId = ImageUUID and type =6", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sOrders set production =0 ", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            sqCommand = new SqlCommand("update sOrders set production= d.id from sProduction d where d.UniqueId = produuid", sqConnection);
            ok &= sqCommand.ExecuteNonQuery() >= 0;

            return ok;
        }
    }
}
