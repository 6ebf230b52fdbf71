/*
 * Describes database connection settings, either a local SQLite file or a server database with
 * login and password, and parses the Version text into a version and revision pair; Sql_Pars pairs
 * a query parameter name with its value.
 */
namespace sql_lr4;
public class SQL_Info
    {
    public SqlTypes DBType;
    public string DBServer = "";
    public string DBFile = "";
    public string DBUser = "";
    public string DBPWD = "";
    public string Version = "";
    public string SqlVersion = "";

    // подключение к SQLite
    public SQL_Info(string fName)
        {
        DBType = SqlTypes.SQLite;
        DBFile = fName;
        }

    // подключение к удаленному dn
    public SQL_Info(string _server, string _db, string _user, string _pwd, SqlTypes _type)
        {
        DBType = _type;
        DBFile = _db;
        DBServer = _server;
        DBUser = _user;
        DBPWD = _pwd;
        }

    // вернуть версию Программы
    public bool GetVersion(out int ver, out int rev)
        {
        char[] c = ['V', 'v', '.', ','];
        string [] d = Version.Split(c, StringSplitOptions.RemoveEmptyEntries);
        // "V1.5" splits on V, v, dot and comma into "1" and "5", giving 1 and 5; "1.5.2" gives
        // three parts and fails.
        if (d == null || d.Length != 2 || !int.TryParse(d[0], out ver) || !int.TryParse(d[1], out rev))
            {
            ver = rev = 0;
            return false;
            }
        return true;
        }
    }

/// <summary>
/// класс для параметров запроса
/// </summary>
public class Sql_Pars
    {
    public string name = "";
    public object value = "";

    public Sql_Pars(string _n, object _p)
        {
        name = _n; 
        value = _p;
        }
    }
