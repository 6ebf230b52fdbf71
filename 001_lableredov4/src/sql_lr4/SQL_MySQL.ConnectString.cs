/*
 * Holds MySQL connection settings, builds a MySql.Data connection string from them with utf8mb4
 * and a timeout, and gives a log form showing only server and database.
 */
using System;

namespace sql_lr4
{
    public class MySQL_ConnectString
    {
        public string _server = "";
        public string _base = "";
        public string _user = "";
        public string _pwd = "";

        public MySQL_ConnectString(string str1, string str2, string str3, string str4)
        {
            _server = str1;
            _base = str2;
            _user = str3;
            _pwd = str4;
        }

        public string GetConnectionString()
        {
            // The default timeout is 30 seconds.
            return GetConnectionString(30);
        }

        public string GetConnectionLog()
        {
            // User and password are left out, so this text can go to the log.
            return $"{_server},DB={_base}";
        }

        /// <summary>
        /// timeout is in seconds. The server may be given as host:port; the port is used only when
        /// the part after ':' is a number, as in PG_ConnectString.
        /// </summary>
        public string GetConnectionString(int timeout)
        {
            // A zero or negative timeout becomes 1, so the cast to uint below never wraps.
            if (timeout < 1)
                timeout = 1;
            var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder
            {
                Server = _server,
                Database = _base,
                UserID = _user,
                Password = _pwd,
                CharacterSet = "utf8mb4",
                ConnectionTimeout = (uint)timeout
            };
            // "host:3307" gives Server "host" and Port 3307; "host:abc" keeps the whole text as
            // Server and the builder's default port.
            var hostPort = _server.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (hostPort.Length > 1 && uint.TryParse(hostPort[1], out var port))
            {
                builder.Server = hostPort[0];
                builder.Port = port;
            }
            return builder.ConnectionString;
        }
    }
}
