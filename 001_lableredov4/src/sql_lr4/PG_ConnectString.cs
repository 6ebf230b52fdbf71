/*
 * Stores the server, database, user and password for a database connection, with built-in
 * defaults. It reads them from and writes them to a text file with one value per line, and builds
 * a Host/Username/Password/Database connection string from them. Load passes the file's lines to
 * the array constructor, which maps them in order. Store writes the same order plus a fifth line,
 * so a stored file loads back.
 */
using System;
using System.IO;
using Microsoft.Data.SqlClient; // <-- Pridali Sme Azure Active Directory Authentication from https://learn.microsoft.com/en-us/sql/connect/ado-net/sql/azure-active-directory-authentication?view=sql-server-ver16
using System.Windows;
using ZXing.Common; // <-- Pridali Sme ZXing C# Library from https://github.com/micjahn/ZXing.Net
using ZXing;

namespace sql_lr4
{
	[Serializable()]
	public class PG_ConnectString : ICloneable
	{
		public static string _APP = "LabelRedo4";
		public string _app  ="LabelRedo4";
		public string _server = "127.0.0.1";
		public string _base   ="dvbase_test";
		public string _user   ="sa";
		public string _pwd = "sql";
		public PG_ConnectString()
		{
		}
		/// <summary>
		/// Each element overrides a default only if present, and extra elements are ignored;
		/// {"db1:5433","sales"} keeps user "sa" and password "sql".
		/// </summary>
		public PG_ConnectString(string[]str)
		{
			if(str.Length != 0)_server = str[0];
			if(str.Length >1 )_base = str[1];
			if(str.Length >2 )_user = str[2];
			if(str.Length >3 )_pwd =  str[3];
		}
		public PG_ConnectString(string str1,string str2,string str3,string str4)
		{
		    _server = str1;
			_base   = str2;
			_user   = str3;
			_pwd    = str4;
		}
		public string GetConnectionString()
        {
            return GetConnectionString(30);
        }

		public static string GetConnectionApp()
        {
			Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null) version = new Version(0, 4, 0, 0);
            return $"{_APP}_V{version.Minor}.{version.Build}_Rev{version.Revision}R";
        }

        public static PG_ConnectString? Load(string filename)
        {
            if(!File.Exists(filename))
                return null;
            string[] lines = System.IO.File.ReadAllLines(filename);
			// Files shorter than four lines give null rather than partial defaults.
			if(lines.Length<4)
                return null;
			PG_ConnectString q = new PG_ConnectString(lines);
            return q;
        }

        public static bool Store(string filename, PG_ConnectString sql_str)
        {
			string[] cs =
			{
				sql_str._server,
				sql_str._base,
				sql_str._user,
				sql_str._pwd,
				"PGSQL",
			};
			// Write errors are logged and reported as false instead of thrown.
			try
			{
				System.IO.File.WriteAllLines(filename, cs);
				return true;
			}
			catch (Exception ex)
			{
				Common.Logging.LogSqlCatch(ex, "Store");
				return false;
			}
		}

		public string GetConnectionString_old(int timeout)
        {
			return $"Host={_server};Username={_user};Password={_pwd};Database={_base.ToLower()};";
        }

		public string GetConnectionString(int timeout)
		{
			char[] sep = [':'];
			// "db1:5433" yields Host=db1 and Port = 5433, while "db1" or "db1:x" passes _server
			// unchanged as Host.
			string[] hostAndPort = _server.Split(sep, StringSplitOptions.RemoveEmptyEntries);
			if (hostAndPort.Length > 1 && int.TryParse(hostAndPort[1], out int port))
				return $"Host={hostAndPort[0]};Port = {port};Username={_user};Password={_pwd};Database={_base}";
			return $"Host={_server};Username={_user};Password={_pwd};Database={_base}";
		}

		public object Clone()
		{
			return (PG_ConnectString)this.MemberwiseClone();
		}
	}
}
