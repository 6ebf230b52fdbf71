/*
 * Saves a batch of pallets to sPallett over one connection. Pallets that already have an ID are
 * updated one at a time. All others are collected into a single multi-row insert that is sent
 * after the updates. Both kinds of statement go through SQL_ExecTransaction. The result shows
 * where the method stopped: -7 for an empty list, -1 for a connection failure or exception, -10 or
 * -11 for a failed update or insert, and 0 on success.
 */
namespace sql_lr4;

using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using Common;
using lable_redo_v4;

internal partial class SQL_MySQL
{
    /// <summary>  Метод. Запись в sPallett, в базу группы паллет</summary>
    public int WriteResultPallettProcess(Settings mParam, List<ResultPallett> resultPallett, bool onlyInsert)
    {
        string cmd;
        int RowAffected = 0;
        if (resultPallett == null || resultPallett.Count == 0) return -7;
        var connectionString = ConnectionString?.GetConnectionString();
        if (connectionString == null)
        {
            // This is thrown before the try, so a missing connection string reaches the caller as
            // an exception rather than a return code.
            throw new InvalidOperationException("Connection string is not configured");
        }
        try
        {
            using (MySqlConnection sqConnection = new MySqlConnection(connectionString))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "MySQL: WriteResultPallettProcess");
                    return -1;
                }
                string cmd1 = "";
                // i counts only the pallets queued for insert, so the parameter suffixes run 0, 1,
                // 2 without gaps even when updated pallets sit between them.
                int i = 0;
                List<Sql_Pars> pars = new List<Sql_Pars>();
                foreach (var item in resultPallett)
                {
                    // As with boxes: a pallet with an ID is updated in place unless onlyInsert is
                    // set, and a failed update returns -10 before anything is inserted.
                    if (item.ID != 0 && !onlyInsert)
                    {
                        cmd = "update sPallett set Weight = @weight, BoxCount = @boxCount, isClosed = @isClosed, isPrinted = @isPrinted, PallettDate = now() where id = @id";
                        List<Sql_Pars> updPars = new List<Sql_Pars>
                        {
                            new Sql_Pars("@weight", item.Weigth),
                            new Sql_Pars("@boxCount", item.BoxCount),
                            new Sql_Pars("@isClosed", item.isClosed),
                            new Sql_Pars("@isPrinted", item.isPrinted),
                            new Sql_Pars("@id", item.ID)
                        };
                        if (!SQL_ExecTransaction(sqConnection, updPars, cmd, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)"))
                        {
                            return -10;
                        }
                    }
                    else
                    {
                        // Each queued pallet adds one values tuple with its own suffixed parameter
                        // names. Two pallets give "(@lineId0, ..., @orderuuid0),(@lineId1, ...,
                        // @orderuuid1)," and the trailing comma is trimmed after the loop.
                        // PallettDate is set by the server's now().
                        cmd1 += $"(@lineId{i}, @prodId{i}, @orderId{i}, @pallettNum{i}, @weight{i}, @boxCount{i}, @isClosed{i}, @isPrinted{i}, now(), @orderuuid{i}),";
                        pars.Add(new Sql_Pars($"@lineId{i}", item.LineId));
                        pars.Add(new Sql_Pars($"@prodId{i}", item.ProdId));
                        pars.Add(new Sql_Pars($"@orderId{i}", item.OrderId));
                        pars.Add(new Sql_Pars($"@pallettNum{i}", item.PallettNum));
                        pars.Add(new Sql_Pars($"@weight{i}", item.Weigth));
                        pars.Add(new Sql_Pars($"@boxCount{i}", item.BoxCount));
                        pars.Add(new Sql_Pars($"@isClosed{i}", item.isClosed));
                        pars.Add(new Sql_Pars($"@isPrinted{i}", item.isPrinted));
                        pars.Add(new Sql_Pars($"@orderuuid{i}", item.OrderUUID));
                        i++;
                    }
                }
                // An empty cmd1 after trimming means every pallet was updated, so no insert is
                // sent.
                cmd1 = cmd1.TrimEnd(',');
                // A failed insert returns -11 after the updates have already been applied.
                if (cmd1 != "")
                {
                    cmd = $" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate, OrderUUID) values  {cmd1}";
                    if (!SQL_ExecTransaction(sqConnection, pars, cmd, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)"))
                    {
                        return -11;
                    }
                }
                return RowAffected;
            }
        }
        catch (Exception ex)
        {
            // After logging, control falls through to the -1 below.
            Logging.LogSqlCatch(ex, "WriteResultPallettProcess (3)");
        }
        return -1;
    }
}
