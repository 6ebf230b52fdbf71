/*
 * Converts a database value to a Guid, and defines a private record holding a row index with its
 * last and new ids.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using SkiaSharp;
namespace sql_lr4;

internal partial class SQL_MySQL {
    internal static Guid GetGuidValue(object value) {
        if (value is Guid direct) return direct;
        if (value is byte[] b && b.Length == 16) return new Guid(b);
        // Any value that is not a Guid or a 16-byte array is parsed from its string form, and a
        // failed parse returns Guid.Empty.
        return Guid.TryParse(Convert.ToString(value), out var g) ? g : Guid.Empty;
    }
	
	private class Renum {
		public long index;
		public long LastId;
		public long NewId;

		public Renum(long i) {index=i;}
	}
}
