using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace lable_redo_v4.Services.CodeFiles;

/// <summary>
/// Order follows the items of the source type ComboBox (FTP, FTPS, SFTP, SMB).
/// </summary>
public enum CodeFileSourceType
{
    Ftp = 0,
    Ftps = 1,
    Sftp = 2,
    Smb = 3
}

public interface ICodeFileSource
{
    Task<IReadOnlyList<RemoteCodeFileItem>> ListFilesAsync(CodeFileConnectionSettings settings, CancellationToken cancellationToken);

    Task<CodeFileContent> ReadFileAsync(CodeFileConnectionSettings settings, RemoteCodeFileItem file, CancellationToken cancellationToken);
}
