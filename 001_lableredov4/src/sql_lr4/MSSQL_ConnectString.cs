/*
 * Builds SQL Server connection strings from four fields (server, database, user, password) plus an
 * application name. It also persists those four fields as lines of a text file. Load reads them
 * back in the same order that Store writes them. Instances can be cloned so a copy's settings can
 * be edited without touching the source.
 */
using System;
using static Common.Logging;

namespace sql_lr4
{
    [Serializable]
    public class MSSQL_ConnectString : ICloneable
    {
        public static string _APP = "LabelRedo4";
        public string _app = _APP;
        public string _server = "127.0.0.1";
        public string _base = "fenlavo_test";
        public string _user = "sa";
        public string _pwd = "<password>";

        public MSSQL_ConnectString() { }
        public MSSQL_ConnectString(string[] str)
        {
            // Lines map in order to server, database, user and password. Missing entries keep
            // their field defaults, and any extra entries are ignored.
            if (str.Length > 0) _server = str[0];
            if (str.Length > 1) _base = str[1];
            if (str.Length > 2) _user = str[2];
            if (str.Length > 3) _pwd = str[3];
        }
        public MSSQL_ConnectString(string str1, string str2, string str3, string str4)
        {
            _server = str1;
            _base = str2;
            _user = str3;
            _pwd = str4;
        }


        public string GetConnectionString()
        {
            return GetConnectionString(200);
        }

        public string GetConnectionLog()
        {
            return $"{_server},DB={_base}";
        }

        public static string GetConnectionApp()
        {
            System.Version cc = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (cc == null)
                cc = new System.Version(0, 4, 0, 0);
            return $"{_APP}_V{cc.Minor}.{cc.Build}_Rev{cc.Revision}R";
        }

        public static MSSQL_ConnectString Load(string filename)
        {
            // Callers must check for null, returned here and also when the file has fewer than
            // four lines.
            if (!System.IO.File.Exists(filename)) return null;
            var str = System.IO.File.ReadAllLines(filename);
            if (str.Length < 4) return null;
            return new MSSQL_ConnectString(str);
        }

        public static bool Store(string filename, MSSQL_ConnectString sql_str)
        {
            // Same order the array constructor reads back; _app is not written.
            string[] val = { sql_str._server, sql_str._base, sql_str._user, sql_str._pwd };

            try
            {
                System.IO.File.WriteAllLines(filename, val);
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as false rather than rethrown.
                LogSqlCatch(e, "MSSQL: Store");
            }
            return false;
        }

        // The server is given as an IPv4 address with an optional ":port"; SqlClient takes "host,port".
        private string DataSource => _server.Replace(':', ',');

        public string GetConnectionString(int timeout)
        {
            // For example, a timeout of 0 or -5 becomes 1.
            if (timeout < 1)        //- отменяет  waitOne(timeout)
                timeout = 1;
            return "Data Source=" + DataSource + "; Database=" + _base + "; User Id=" + _user + "; Password=" + _pwd + "; Application Name="+ _app +
                string.Format(";Connection Timeout={0}", timeout) + ";TrustServerCertificate=true;";
        }

        public string GetConnectionStringNoDB()
        {
            // Ignores _base and always targets master with a fixed 5-second timeout.
            return "Data Source=" + DataSource + "; Database=master; User Id=" + _user + "; Password=" + _pwd + "; Application Name=" + _app +
                string.Format(";Connection Timeout={0}", 5) + ";TrustServerCertificate=true;";
        }

        public static string GetConnectionString(string str1, string str2, string str3, string str4, int timeout)
        {
            MSSQL_ConnectString ss = new MSSQL_ConnectString(str1, str2, str3, str4);
            return ss.GetConnectionString(timeout);
        }

        public object Clone()
        {
            // A shallow copy is enough because every instance field is an immutable string.
            var clonedObject = this.MemberwiseClone();
            return clonedObject;
        }
    }
}
