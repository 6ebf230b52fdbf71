using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Common;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Counts ЧЗ codes with uuid 0 for one GTIN (LIKE pattern; "" = every GTIN): all, used,
        /// checked, free (not used, not checked, enabled, not expired) and waiting to upload (used,
        /// checked, enabled, not sent). With OrderId above 0 only codes of that order and of no
        /// order count. Returns null when the database cannot be read.
        /// </summary>
        public CriptoStatistic? GetCriptoStatistic(string GTIN, long OrderId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Logging.LogSqlCatch($"Connection error MSSQL: {ConnectionString.GetConnectionLog()}", "GetCriptoStatistic");
                        return null;
                    }

                    string where = "uuid = 0";
                    if (!string.IsNullOrEmpty(GTIN))
                    {
                        where += " and GTIN like @gtin";
                    }
                    if (OrderId > 0)
                    {
                        where += " and (OrderId = 0 or OrderId = @orderId)";
                    }
                    // A code with CodeLife NULL or 0 never expires; otherwise it is free until
                    // CodeLife days after CodeDate. Only the free count looks at expiry.
                    string query =
                        $"select 'ALL', count(id) from sCripto where {where} " +
                        $"union all select 'USED', count(id) from sCripto where {where} and isUsed = 1 " +
                        $"union all select 'CHECKED', count(id) from sCripto where {where} and isCheck = 1 " +
                        $"union all select 'FREE', count(id) from sCripto where {where} and isUsed = 0 and isCheck = 0 and isEnable = 1 " +
                        "and (isnull(CodeLife, 0) = 0 or DATEADD(day, CodeLife, CodeDate) >= GETDATE()) " +
                        $"union all select 'TOUPLOAD', count(id) from sCripto where {where} and isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0";

                    SqlCommand sql_cmnd = new SqlCommand(query, sqConnection);
                    sql_cmnd.Parameters.AddWithValue("@gtin", GTIN ?? "");
                    sql_cmnd.Parameters.AddWithValue("@orderId", OrderId);

                    CriptoStatistic statistic = new CriptoStatistic();
                    using (SqlDataReader reader = sql_cmnd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int count = GetValueInt(reader.GetValue(1), reader.GetDataTypeName(1).ToUpper());
                            switch ((string)reader.GetValue(0))
                            {
                                case "ALL": statistic.All = count; break;
                                case "USED": statistic.Used = count; break;
                                case "CHECKED": statistic.Checked = count; break;
                                case "FREE": statistic.Free = count; break;
                                case "TOUPLOAD": statistic.NeedToUpload = count; break;
                            }
                        }
                    }
                    return statistic;
                }
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "MSSQL: GetCriptoStatistic");
                return null;
            }
        }
    }
}
