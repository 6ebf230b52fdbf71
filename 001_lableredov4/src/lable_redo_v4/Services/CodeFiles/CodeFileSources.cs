/*
 * Lists and reads text code files from FTP/FTPS servers or from file-system (SMB) paths behind a
 * shared interface, with a factory that picks the implementation from the source type. Listing
 * filters names through a mask split on semicolons, commas or pipes, defaulting to CSV and TXT,
 * and returns items sorted by name. Reading takes an item from a listing and returns its lines
 * together with the file name, resolved source path and extension. The FTP source opens a new
 * connection for each call, resolves relative paths against the server working directory, and
 * disconnects in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace lable_redo_v4.Services.CodeFiles;

/// <summary>
/// One file found by a listing; FullPath is what ReadFileAsync opens, while Name is used for mask
/// matching and display.
/// </summary>
public class RemoteCodeFileItem
{
    public string Name = "";
    public string FullPath = "";
    public long Size;
    /// <summary>
    /// Null for FTP entries whose listing reports DateTime.MinValue, meaning the server gave no
    /// usable date.
    /// </summary>
    public DateTime? Modified;

    /// <summary>
    /// Adds the byte count only when Size is positive, e.g. "a.csv (120 байт)"; a zero-size file
    /// shows just its name.
    /// </summary>
    public override string ToString()
    {
        var suffix = Size > 0 ? string.Format(" ({0} байт)", Size) : "";
        return Name + suffix;
    }
}

public class CodeFileContent
{
    public string FileName = "";
    public string SourceName = "";
    public string Extension = "";
    public string[] Lines = Array.Empty<string>();
    /// <summary>
    /// Extension comes from Path.GetExtension and keeps its dot, so "DATA.CSV" gives ".CSV", which
    /// matches here.
    /// </summary>
    public bool IsCsv => Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase);
}

public static class CodeFileSourceFactory
{
    public static ICodeFileSource Create(CodeFileSourceType type)
    {
        // Ftp and Ftps share one class; CreateClient chooses encryption from settings.Type, so the
        // settings passed later must carry the matching type.
        return type switch
        {
            CodeFileSourceType.Ftp => new FtpCodeFileSource(),
            CodeFileSourceType.Ftps => new FtpCodeFileSource(),
            CodeFileSourceType.Sftp => new SftpCodeFileSource(),
            CodeFileSourceType.Smb => new SmbCodeFileSource(),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип источника файлов.")
        };
    }
}

internal static class CodeFileSourceHelper
{
    public static bool MatchesMask(string fileName, string? fileMask)
    {
        // A blank mask falls back to CSV and TXT. Only "*", "*.*", "*.ext" suffixes and exact
        // names are understood; any other wildcard is compared as a literal name. Example: "*.csv,
        // codes.txt" accepts "a.CSV" by suffix and "CODES.txt" by exact match.
        var masks = (string.IsNullOrWhiteSpace(fileMask) ? "*.csv;*.txt" : fileMask)
            .Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var rawMask in masks)
        {
            var mask = rawMask.Trim();
            if (mask == "*.*" || mask == "*")
                return true;

            if (mask.StartsWith("*.", StringComparison.Ordinal))
            {
                // Drops only the asterisk, so "*.csv" becomes ".csv" and the dot is part of the
                // suffix test; "a.tar.csv" still matches.
                var extension = mask[1..];
                if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (fileName.Equals(mask, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static CodeFileContent CreateContent(string fileName, string sourceName, byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // Byte-order-mark detection is on, so a BOM overrides the UTF-8 default.
        using var reader = new StreamReader(ms, Encoding.UTF8, true);
        return CreateContent(fileName, sourceName, reader);
    }

    public static CodeFileContent CreateContent(string fileName, string sourceName, string[] lines)
    {
        return new CodeFileContent
        {
            FileName = fileName,
            SourceName = sourceName,
            Extension = Path.GetExtension(fileName),
            Lines = lines
        };
    }

    /// <summary>
    /// ReadLine strips \n, \r and \r\n terminators, so a trailing newline adds no empty last line.
    /// </summary>
    private static CodeFileContent CreateContent(string fileName, string sourceName, StreamReader reader)
    {
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        return CreateContent(fileName, sourceName, lines.ToArray());
    }
}

public class FtpCodeFileSource : ICodeFileSource
{
    public async Task<IReadOnlyList<RemoteCodeFileItem>> ListFilesAsync(
        CodeFileConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        using var client = CreateClient(settings);
        // Connect runs outside the try; if it throws, the finally is skipped and only the using
        // disposes the client.
        await client.Connect(cancellationToken);
        try
        {
            var directory = NormalizeFtpPath(settings.RemoteDirectory);
            // A relative directory is resolved after login: "codes" with working directory
            // "/home/u" becomes "/home/u/codes". A blank setting normalizes to "/" and so lists
            // the root.
            if (!directory.StartsWith("/", StringComparison.Ordinal))
            {
                var workingDirectory = NormalizeFtpPath(await client.GetWorkingDirectory(cancellationToken));
                directory = CombineFtpPath(workingDirectory, directory);
            }

            var exists = await client.DirectoryExists(directory, cancellationToken);
            if (!exists)
                throw new DirectoryNotFoundException("FTP-папка не найдена: " + directory);

            var list = await client.GetListing(directory, cancellationToken);
            var files = new List<RemoteCodeFileItem>();
            foreach (var item in list)
            {
                // Directories and links are skipped along with names the mask rejects.
                if (item.Type != FtpObjectType.File || !CodeFileSourceHelper.MatchesMask(item.Name, settings.FileMask))
                    continue;

                var fullPath = NormalizeFtpPath(item.FullName);
                // When the server returns a relative FullName, the path is rebuilt from the
                // resolved directory so ReadFileAsync gets an absolute path.
                if (!fullPath.StartsWith("/", StringComparison.Ordinal))
                    fullPath = CombineFtpPath(directory, item.Name);

                files.Add(new RemoteCodeFileItem
                {
                    Name = item.Name,
                    FullPath = fullPath,
                    Size = item.Size,
                    Modified = item.Modified == DateTime.MinValue ? null : item.Modified
                });
            }
            // Sorted with the default culture-aware string comparison.
            return files.OrderBy(item => item.Name).ToList();
        }
        finally
        {
            // CancellationToken.None lets the session close even after the caller's token was
            // cancelled.
            if (client.IsConnected)
                await client.Disconnect(CancellationToken.None);
        }
    }

    public async Task<CodeFileContent> ReadFileAsync(
        CodeFileConnectionSettings settings,
        RemoteCodeFileItem file,
        CancellationToken cancellationToken)
    {
        using var client = CreateClient(settings);
        await client.Connect(cancellationToken);
        try
        {
            // Repeats the listing's resolution so an item holding a relative FullPath is still
            // read from the right place.
            var filePath = NormalizeFtpPath(file.FullPath);
            if (!filePath.StartsWith("/", StringComparison.Ordinal))
            {
                var workingDirectory = NormalizeFtpPath(await client.GetWorkingDirectory(cancellationToken));
                filePath = CombineFtpPath(workingDirectory, filePath);
            }
            var bytes = await client.DownloadBytes(filePath, cancellationToken);
            // SourceName records the resolved server path, not the path the item held.
            return CodeFileSourceHelper.CreateContent(file.Name, filePath, bytes);
        }
        finally
        {
            if (client.IsConnected)
                await client.Disconnect(CancellationToken.None);
        }
    }

    private static AsyncFtpClient CreateClient(CodeFileConnectionSettings settings)
    {
        // Explicit TLS is used only for Ftps; passive mode is fixed, with connect timeouts of 10 s
        // and read timeouts of 30 s in milliseconds.
        var config = new FtpConfig
        {
            EncryptionMode = settings.Type == CodeFileSourceType.Ftps
                ? FtpEncryptionMode.Explicit
                : FtpEncryptionMode.None,
            DataConnectionType = FtpDataConnectionType.PASV,
            ConnectTimeout = 10000,
            ReadTimeout = 30000,
            DataConnectionConnectTimeout = 10000,
            DataConnectionReadTimeout = 30000,
            ValidateAnyCertificate = false
        };

        var credentials = new NetworkCredential(settings.UserName, settings.Password);
        var client = new AsyncFtpClient(settings.Host, credentials, settings.Port, config);
        // The handler is attached only for FTPS and accepts a certificate when it has no policy
        // errors or when AcceptInvalidCertificate is set.
        if (settings.Type == CodeFileSourceType.Ftps)
            client.ValidateCertificate += (_, e) => e.Accept = settings.AcceptInvalidCertificate || e.PolicyErrors == SslPolicyErrors.None;
        return client;
    }

    /// <summary>
    /// Example: ("/data/", "in\\a.csv") gives "/data/in/a.csv". An absolute name is returned
    /// unchanged and a blank name returns the directory.
    /// </summary>
    private static string CombineFtpPath(string directory, string name)
    {
        var normalizedDirectory = NormalizeFtpPath(directory);
        var normalizedName = name.Replace('\\', '/').Trim();
        while (normalizedName.Contains("//", StringComparison.Ordinal))
            normalizedName = normalizedName.Replace("//", "/");

        if (string.IsNullOrWhiteSpace(normalizedName))
            return normalizedDirectory;
        if (normalizedName.StartsWith("/", StringComparison.Ordinal))
            return normalizedName;
        if (string.IsNullOrWhiteSpace(normalizedDirectory) || normalizedDirectory == "/")
            return "/" + normalizedName.TrimStart('/');

        return normalizedDirectory.TrimEnd('/') + "/" + normalizedName.TrimStart('/');
    }

    /// <summary>
    /// Turns backslashes into slashes and collapses repeated slashes; null, blank, "." and "./"
    /// become "/". No leading slash is added, so callers can still tell relative paths apart.
    /// </summary>
    private static string NormalizeFtpPath(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return "/";
        var normalized = directory.Replace('\\', '/').Trim();
        while (normalized.Contains("//", StringComparison.Ordinal))
            normalized = normalized.Replace("//", "/");
        if (normalized == "." || normalized == "./")
            return "/";
        return normalized;
    }
}

public class SftpCodeFileSource : ICodeFileSource
{
    public Task<IReadOnlyList<RemoteCodeFileItem>> ListFilesAsync(CodeFileConnectionSettings settings, CancellationToken cancellationToken)
    {
        return Task.FromException<IReadOnlyList<RemoteCodeFileItem>>(
            new NotSupportedException("SFTP временно недоступен в этой сборке: отсутствует локальная библиотека SSH."));
    }

    public Task<CodeFileContent> ReadFileAsync(CodeFileConnectionSettings settings, RemoteCodeFileItem file, CancellationToken cancellationToken)
    {
        return Task.FromException<CodeFileContent>(
            new NotSupportedException("SFTP временно недоступен в этой сборке: отсутствует локальная библиотека SSH."));
    }
}

public class SmbCodeFileSource : ICodeFileSource
{
    public Task<IReadOnlyList<RemoteCodeFileItem>> ListFilesAsync(CodeFileConnectionSettings settings, CancellationToken cancellationToken)
    {
        // The System.IO calls are synchronous, so they run on the thread pool; the token is
        // checked only before the work starts.
        return Task.Run<IReadOnlyList<RemoteCodeFileItem>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = BuildDirectoryPath(settings);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("SMB-папка не найдена: " + directory);

            // Lists only the top folder, and Modified is the local-time last write.
            return Directory.EnumerateFiles(directory)
                .Where(file => CodeFileSourceHelper.MatchesMask(Path.GetFileName(file), settings.FileMask))
                .Select(file =>
                {
                    var info = new FileInfo(file);
                    return new RemoteCodeFileItem
                    {
                        Name = info.Name,
                        FullPath = info.FullName,
                        Size = info.Length,
                        Modified = info.LastWriteTime
                    };
                })
                .OrderBy(file => file.Name)
                .ToList();
        }, cancellationToken);
    }

    public async Task<CodeFileContent> ReadFileAsync(
        CodeFileConnectionSettings settings,
        RemoteCodeFileItem file,
        CancellationToken cancellationToken)
    {
        // Reads FullPath directly, without checking it against the settings; UTF-8 is the default
        // and a BOM is detected.
        var lines = await File.ReadAllLinesAsync(file.FullPath, cancellationToken);
        return CodeFileSourceHelper.CreateContent(file.Name, file.FullPath, lines);
    }

    /// <summary>
    /// Host and RemoteDirectory are joined when both are set, e.g. "\\\\srv\\share" and "codes"
    /// give "\\\\srv\\share\\codes"; a rooted directory makes Path.Combine drop the host.
    /// </summary>
    private static string BuildDirectoryPath(CodeFileConnectionSettings settings)
    {
        var host = settings.Host.Trim();
        var directory = settings.RemoteDirectory.Trim();
        if (string.IsNullOrWhiteSpace(host))
            return directory;
        if (string.IsNullOrWhiteSpace(directory))
            return host;
        return Path.Combine(host, directory);
    }
}
