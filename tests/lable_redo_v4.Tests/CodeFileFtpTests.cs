/*
 * Starts a Python FTP server as a child process and checks the FTP and FTPS code-file sources
 * against it. The fixture writes a self-signed certificate and its private key into a temporary
 * folder. It then runs the server script with the root, certificate and credentials as arguments,
 * and reads the port from the script's first output line. Dispose kills the process and deletes
 * the folder. All tests of the class share one fixture, so its served "in" folder with two code
 * files and one image is written once and read by every test.
 */
using System.Diagnostics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using lable_redo_v4.Services.CodeFiles;

namespace lable_redo_v4.Tests;

/// <summary>
/// A throw-away FTP server on a free 127.0.0.1 port (pyftpdlib from the Debian packages
/// python3-pyftpdlib and python3-openssl) that takes both plain FTP and explicit FTPS with a
/// self-signed certificate. It serves a temporary folder to one user.
/// </summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "lr4";
    public const string Password = "lr4-ftp-pw";

    /// <summary>
    /// Binding to port 0 lets the system pick a free port. The script prints that port with flush
    /// so the reader below gets it before serve_forever blocks. One handler serves both the plain
    /// and the explicit-TLS tests.
    /// </summary>
    const string Script = """
        import sys
        from pyftpdlib.authorizers import DummyAuthorizer
        from pyftpdlib.handlers import TLS_FTPHandler
        from pyftpdlib.servers import FTPServer
        root, cert, user, password = sys.argv[1:5]
        authorizer = DummyAuthorizer()
        authorizer.add_user(user, password, root)
        TLS_FTPHandler.authorizer = authorizer
        TLS_FTPHandler.certfile = cert
        server = FTPServer(("127.0.0.1", 0), TLS_FTPHandler)
        print(server.address[1], flush=True)
        server.serve_forever()
        """;

    /// <summary>
    /// Holds the certificate file and, beneath it, the served root; Dispose deletes the whole tree.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("lr4-ftp-").FullName;
    readonly Process server;
    /// <summary>
    /// Collects the server's stderr for the start-failure message. It is locked because the data
    /// handler runs on another thread than the constructor.
    /// </summary>
    readonly StringBuilder errors = new();

    /// <summary>
    /// The one user's home, so server paths such as /in map to Root/in.
    /// </summary>
    public string Root => Path.Combine(dir, "root");
    public int Port { get; }

    public FtpServer()
    {
        Directory.CreateDirectory(Root);
        string cert = Path.Combine(dir, "cert.pem");
        // A 2048-bit RSA key signs a certificate valid from one day before now to one day after,
        // for the loopback address the clients dial. The PEM file holds the certificate and then
        // the PKCS#8 key, the single certfile the script hands to the handler.
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var self = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(cert, self.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
        }

        // Debian's interpreter: the packages are installed for it, not for other pythons on PATH.
        var info = new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each item as one argument without shell quoting, so the multi-line
        // script reaches python -c intact and sys.argv[1:5] gets root, cert, user and password in
        // this order.
        foreach (string a in new[] { "-c", Script, Root, cert, User, Password }) info.ArgumentList.Add(a);
        server = Process.Start(info)!;
        // stderr is drained asynchronously into errors, while stdout is read only once, for the
        // port line.
        server.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        server.BeginErrorReadLine();

        // Waits at most 20 seconds for the first stdout line. A timeout, an early exit (a null
        // line) or non-numeric output all fail TryParse and land in the failure branch.
        var portLine = server.StandardOutput.ReadLineAsync();
        if (!portLine.Wait(TimeSpan.FromSeconds(20)) || !int.TryParse(portLine.Result, out int port))
        {
            // Cleans up before throwing, because a fixture whose constructor throws is never
            // disposed, which would leave the process and the folder behind.
            Dispose();
            lock (errors)
                throw new InvalidOperationException(
                    "The test FTP server did not start: install the python3-pyftpdlib and python3-openssl packages.\n" + errors);
        }
        Port = port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. WaitForExit comes before the folder is deleted,
        // so the server has exited first.
        if (!server.HasExited)
            server.Kill(true);
        server.WaitForExit();
        server.Dispose();
        Directory.Delete(dir, true);
    }
}

/// <summary>
/// Code files taken from an FTP and an FTPS server the way K_QCRemoteCodeLoad takes them:
/// the source for the chosen type lists the folder by mask, then reads the picked file.
/// </summary>
public class CodeFileFtpTests : IClassFixture<FtpServer>
{
    const string GS = "\u001D";
    readonly FtpServer server;

    /// <summary>
    /// Each test gets a new class instance but the same fixture, so the existence check keeps the
    /// files from being written again for every test.
    /// </summary>
    public CodeFileFtpTests(FtpServer server)
    {
        this.server = server;
        string folder = Path.Combine(server.Root, "in");
        if (Directory.Exists(folder)) return;
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "b_codes.csv"), "\"0104601234567893215abcDEF\\u001D93Ab1c\"\r\n\"0104601234567893215abcDEG\\u001D93Ab1d\"\r\n", new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(folder, "a_codes.TXT"), "0104601234567893215abcDEH" + GS + "93Ab1e\n");
        File.WriteAllText(Path.Combine(folder, "label.png"), "x");
    }

    /// <summary>The settings ReadSettingsFromForm builds from the dialog's fields.</summary>
    CodeFileConnectionSettings Settings(CodeFileSourceType type, string folder) => new()
    {
        Type = type, Host = "127.0.0.1", Port = server.Port, UserName = FtpServer.User, Password = FtpServer.Password, RemoteDirectory = folder,
    };

    [Fact]
    public async Task FtpSource_ListsTheFolderByMaskAndReadsAFile()
    {
        var settings = Settings(CodeFileSourceType.Ftp, "in");
        var source = CodeFileSourceFactory.Create(settings.Type);

        var files = await source.ListFilesAsync(settings, CancellationToken.None);
        // With no mask set, label.png is left out. Names come sorted, and FullPath is rooted at
        // the server root even though the folder was given as relative "in".
        Assert.Equal([("a_codes.TXT", "/in/a_codes.TXT"), ("b_codes.csv", "/in/b_codes.csv")], files.Select(f => (f.Name, f.FullPath)));
        settings.FileMask = "*.csv";
        var csv = Assert.Single(await source.ListFilesAsync(settings, CancellationToken.None));

        CodeFileContent content = await source.ReadFileAsync(settings, csv, CancellationToken.None);

        Assert.True(content.IsCsv);
        Assert.Equal(("b_codes.csv", "/in/b_codes.csv"), (content.FileName, content.SourceName));
        // The BOM and line ends are gone, but the csv quotes and the escaped separator are kept as
        // written; decoding them is left to the caller.
        Assert.Equal(["\"0104601234567893215abcDEF\\u001D93Ab1c\"", "\"0104601234567893215abcDEG\\u001D93Ab1d\""], content.Lines);
    }

    [Fact]
    public async Task FtpSource_ReportsAMissingFolder()
    {
        var settings = Settings(CodeFileSourceType.Ftp, "/missing");

        // The awaited task throws DirectoryNotFoundException itself, not wrapped in another
        // exception.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => CodeFileSourceFactory.Create(settings.Type).ListFilesAsync(settings, CancellationToken.None));
    }

    [Fact]
    public async Task FtpsSource_TakesASelfSignedCertificateOnlyWhenAllowed()
    {
        var settings = Settings(CodeFileSourceType.Ftps, "/in");
        settings.FileMask = "*.txt";
        var source = CodeFileSourceFactory.Create(settings.Type);

        // Without AcceptInvalidCertificate the self-signed certificate fails validation. The same
        // settings object is then reused with the flag set.
        await Assert.ThrowsAsync<AuthenticationException>(() => source.ListFilesAsync(settings, CancellationToken.None));

        settings.AcceptInvalidCertificate = true;
        var file = Assert.Single(await source.ListFilesAsync(settings, CancellationToken.None));
        var content = await source.ReadFileAsync(settings, file, CancellationToken.None);
        // The .TXT file is not csv, so its line keeps the real GS byte unchanged.
        Assert.False(content.IsCsv);
        Assert.Equal(["0104601234567893215abcDEH" + GS + "93Ab1e"], content.Lines);
    }
}
