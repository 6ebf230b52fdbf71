/*
 * Starts a throw-away PostgreSQL server and a MariaDB server side by side in temporary directories
 * on loopback ports, shared by the tests of one xUnit collection. PostgreSQL is set up through
 * initdb and pg_ctl, and MariaDB through its install tool and a server process this class holds on
 * to. NewStorage hands out a new numbered database on either server, or a SQLite file path, as
 * five .sld lines, and Open turns those lines into a SQL_Data. PgServer and MyServer stay empty
 * until their server is up; the connection helpers read the port from them and Dispose uses them
 * to decide what to stop. Dispose then deletes both temporary directories.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using Npgsql;
using sql_lr4;

namespace lable_redo_v4.Tests;

/// <summary>
/// Every test class marked with this collection name gets the same StorageServers instance, built
/// once before the first such test and disposed after the last.
/// </summary>
[CollectionDefinition(Name)]
public class StorageCollection : ICollectionFixture<StorageServers>
{
    public const string Name = "Database servers";
}

/// <summary>
/// Throw-away PostgreSQL and MariaDB servers on free loopback ports, each with a password user over
/// TCP, for the storage tests. Missing server binaries fail every test of the collection.
/// </summary>
public sealed class StorageServers : IDisposable
{
    public const string Password = "lr4-test-pw";
    public const string PgUser = "postgres";
    public const string MyUser = "lr4";

    /// <summary>
    /// As root, the PostgreSQL tools run as the postgres user through runuser, because initdb will
    /// not run as root, and MariaDB gets --user=root.
    /// </summary>
    static readonly bool IsRoot = Environment.UserName == "root";
    /// <summary>
    /// Holds the SQLite files and the MariaDB data, socket, pid file and error log; PostgreSQL gets
    /// its own directory so only that one is handed to the postgres user.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("lr4-db-").FullName;
    readonly string pgRoot = Directory.CreateTempSubdirectory("lr4-pg-").FullName;
    string pgBin = "";
    Process? mariadb;
    /// <summary>
    /// Raised with Interlocked so storages made in parallel still get distinct database names.
    /// </summary>
    int databaseCount;

    public string PgServer { get; private set; } = "";
    public string MyServer { get; private set; } = "";

    public StorageServers()
    {
        try
        {
            // Both servers start at once; if either throws, Dispose stops whatever did start and
            // removes the directories before the failure is rethrown.
            Task.WaitAll(Task.Run(StartPostgres), Task.Run(StartMariaDb));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// A new storage of the given kind and its .sld lines as K_DBStoreSettings writes them: server,
    /// database or file, user, password, type. Server databases are created as its CreateDB does.
    /// </summary>
    public string[] NewStorage(SqlTypes type)
    {
        // The first call yields lr4_test_1, the second lr4_test_2, on every server kind.
        string name = $"lr4_test_{Interlocked.Increment(ref databaseCount)}";
        switch (type)
        {
            case SqlTypes.SQLite:
                // SQLite needs no server, so only a file path under root is returned and nothing
                // is created here.
                return ["", Path.Combine(root, name + ".slf"), "", "", "SQLite"];
            case SqlTypes.PgSQL:
                // CREATE DATABASE runs from the postgres maintenance database, since the new
                // database does not exist yet.
                using (var connection = new NpgsqlConnection(PgConnection("postgres")))
                {
                    connection.Open();
                    new NpgsqlCommand($"CREATE DATABASE \"{name}\" WITH OWNER = postgres ENCODING = 'UTF8'", connection).ExecuteNonQuery();
                }
                return [PgServer, name, PgUser, Password, "PgSQL"];
            case SqlTypes.MySQL:
                using (var connection = new MySqlConnection(MyConnection("")))
                {
                    connection.Open();
                    new MySqlCommand($"CREATE DATABASE `{name}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", connection).ExecuteNonQuery();
                }
                return [MyServer, name, MyUser, Password, "MySQL"];
        }
        // Any other type, MSSQL included, has no server here.
        throw new ArgumentOutOfRangeException(nameof(type));
    }

    /// <summary>The project storage opened from .sld lines as MainWindow.OpenProjectFile does.</summary>
    public static SQL_Data Open(string[] sld) => sld[4].ToUpper() switch
    {
        "MYSQL" => new SQL_Data(null!, sld, SqlTypes.MySQL),
        "PGSQL" => new SQL_Data(null!, sld, SqlTypes.PgSQL),
        "SQLITE" => new SQL_Data(null!, sld[1]),
        _ => new SQL_Data(null!, sld, SqlTypes.MSSQL),
    };

    public string PgConnection(string db) => $"Host=127.0.0.1;Port={PgServer.Split(':')[1]};Username={PgUser};Password={Password};Database={db};Pooling=false";

    public string MyConnection(string db) => $"Server=127.0.0.1;Port={MyServer.Split(':')[1]};User ID={MyUser};Password={Password};Database={db};Pooling=false";

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port, which is read back and released
    /// for the server to take.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string? FindProgram(string[] names, params string[] extraDirs)
    {
        // PATH is split on ':' as on Unix; the extra directories are searched after it because
        // server tools often sit in sbin or libexec outside PATH.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Concat(extraDirs);
        // Tries every name in each directory in turn and returns the first full path that exists,
        // or null if none does.
        return dirs.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }

    static string Run(string program, string? asUser, params string[] args)
    {
        // With a user given while running as root, the command becomes runuser -u user -- program
        // args; the working directory is / so the switched user can always enter it.
        var info = new ProcessStartInfo(asUser != null && IsRoot ? "runuser" : program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = "/",
        };
        if (asUser != null && IsRoot)
            foreach (string a in new[] { "-u", asUser, "--", program }) info.ArgumentList.Add(a);
        foreach (string a in args) info.ArgumentList.Add(a);
        using Process p = Process.Start(info)!;
        // Standard error is read in the background while standard output is read here, so neither
        // pipe can fill and block the child.
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // A run longer than two minutes or a non-zero exit code throws with both outputs in the
        // message.
        if (!p.WaitForExit(120_000) || p.ExitCode != 0)
            throw new InvalidOperationException($"{program} {string.Join(' ', args)} failed:\n{output}\n{error.Result}");
        return output;
    }

    void StartPostgres()
    {
        // Prefers the highest numbered version under /usr/lib/postgresql that has bin/initdb, so
        // with 14 and 16 present it picks 16; names that aren't numbers rank as 0.
        var found = Directory.Exists("/usr/lib/postgresql")
            ? Directory.GetDirectories("/usr/lib/postgresql")
                .Where(d => File.Exists(Path.Combine(d, "bin", "initdb")))
                .OrderByDescending(d => int.TryParse(Path.GetFileName(d), out int v) ? v : 0)
                .Select(d => Path.Combine(d, "bin")).FirstOrDefault()
            : null;
        // Otherwise uses the directory of an initdb found on PATH; with none, found stays empty
        // and the check below throws.
        found ??= Path.GetDirectoryName(FindProgram(["initdb"]) ?? "");
        if (string.IsNullOrEmpty(found) || !File.Exists(Path.Combine(found, "pg_ctl")))
            throw new InvalidOperationException("PostgreSQL server binaries (initdb, pg_ctl) not found: install the postgresql package.");
        pgBin = found;

        string pwFile = Path.Combine(pgRoot, "pw");
        File.WriteAllText(pwFile, Password + "\n");
        Directory.CreateDirectory(Path.Combine(pgRoot, "sock"));
        // The postgres user must own the directory to write the data, socket and log.
        if (IsRoot)
            Run("chown", null, "-R", "postgres:", pgRoot);
        // scram-sha-256 makes TCP logins need the password written to the pwfile, as the
        // connection strings supply it.
        Run(Path.Combine(pgBin, "initdb"), "postgres", "-D", Path.Combine(pgRoot, "data"), "-U", PgUser,
            "--auth=scram-sha-256", "--pwfile=" + pwFile, "-E", "UTF8", "--locale=C.UTF-8");
        int port = FreePort();
        // -w makes pg_ctl wait until the server accepts connections; the Unix socket goes to the
        // temporary directory, and fsync is off for speed.
        Run(Path.Combine(pgBin, "pg_ctl"), "postgres", "-D", Path.Combine(pgRoot, "data"), "-w", "-l", Path.Combine(pgRoot, "log"),
            "-o", $"-p {port} -k {Path.Combine(pgRoot, "sock")} -c listen_addresses=127.0.0.1 -c fsync=off", "start");
        // Set only after a successful start, so Dispose stops only a cluster that exists.
        PgServer = $"127.0.0.1:{port}";
    }

    void StartMariaDb()
    {
        string? server = FindProgram(["mariadbd", "mysqld"], "/usr/sbin", "/usr/libexec");
        string? install = FindProgram(["mariadb-install-db", "mysql_install_db"], "/usr/bin", "/usr/sbin");
        if (server == null || install == null)
            throw new InvalidOperationException("MariaDB server binaries (mariadbd, mariadb-install-db) not found: install the mariadb-server package.");

        string data = Path.Combine(root, "mysql");
        // Shared by the install step and the server so both use the same data directory;
        // --no-defaults keeps system option files out.
        string[] common = ["--no-defaults", "--datadir=" + data, "--lower-case-table-names=1", .. IsRoot ? ["--user=root"] : Array.Empty<string>()];
        // Root may log in only through the socket; the tests log in over TCP as MyUser instead.
        Run(install, null, [.. common, "--skip-test-db", "--auth-root-authentication-method=socket"]);
        string init = Path.Combine(root, "init.sql");
        File.WriteAllText(init,
            $"CREATE USER '{MyUser}'@'127.0.0.1' IDENTIFIED BY '{Password}';\n" +
            $"GRANT ALL PRIVILEGES ON *.* TO '{MyUser}'@'127.0.0.1' WITH GRANT OPTION;\n");
        int port = FreePort();
        var info = new ProcessStartInfo(server)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string a in common.Concat([
                     $"--port={port}", "--bind-address=127.0.0.1", "--socket=" + Path.Combine(root, "mysql.sock"),
                     "--pid-file=" + Path.Combine(root, "mysql.pid"), "--log-error=" + Path.Combine(root, "mysql.err"),
                     "--init-file=" + init, "--skip-log-bin", "--innodb-flush-log-at-trx-commit=0"]))
            info.ArgumentList.Add(a);
        // Started directly instead of through Run because the server keeps running; the handle is
        // kept for Dispose.
        mariadb = Process.Start(info)!;
        // Output is drained and dropped so a full pipe cannot stall the server; errors go to
        // mysql.err.
        mariadb.OutputDataReceived += (_, _) => { };
        mariadb.ErrorDataReceived += (_, _) => { };
        mariadb.BeginOutputReadLine();
        mariadb.BeginErrorReadLine();
        MyServer = $"127.0.0.1:{port}";

        // Retries a TCP login every 200 ms until it succeeds, which also shows that the init file
        // has run.
        var watch = Stopwatch.StartNew();
        while (true)
        {
            // The first catch retries only within 60 seconds and while the process is alive; after
            // that the second catch fails with the server's error log.
            try
            {
                using var connection = new MySqlConnection(MyConnection(""));
                connection.Open();
                return;
            }
            catch (MySqlException) when (watch.Elapsed < TimeSpan.FromSeconds(60) && !mariadb.HasExited)
            {
                Thread.Sleep(200);
            }
            catch (MySqlException e)
            {
                string log = File.Exists(Path.Combine(root, "mysql.err")) ? File.ReadAllText(Path.Combine(root, "mysql.err")) : "";
                throw new InvalidOperationException("MariaDB did not start: " + e.Message + "\n" + log);
            }
        }
    }

    public void Dispose()
    {
        // Immediate stop, with failures ignored so the rest of the cleanup still runs.
        if (PgServer != "")
        {
            try { Run(Path.Combine(pgBin, "pg_ctl"), "postgres", "-D", Path.Combine(pgRoot, "data"), "-m", "immediate", "-w", "stop"); }
            catch (InvalidOperationException) { }
        }
        if (mariadb != null)
        {
            // Kill(true) also ends any child processes before waiting and releasing the handle.
            if (!mariadb.HasExited)
                mariadb.Kill(true);
            mariadb.WaitForExit();
            mariadb.Dispose();
        }
        // Removes every SQLite file and both servers' data.
        Directory.Delete(pgRoot, true);
        Directory.Delete(root, true);
    }
}
