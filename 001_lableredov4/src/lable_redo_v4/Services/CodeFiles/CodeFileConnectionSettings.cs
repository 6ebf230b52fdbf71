/*
 * Holds the settings for connecting to a code-file source: host, port, credentials, remote
 * directory, file mask and a certificate flag. CloneForStorage gives a copy fit for saving, and it
 * drops the password unless RememberPassword is set.
 */
namespace lable_redo_v4.Services.CodeFiles;

public class CodeFileConnectionSettings
{
    public CodeFileSourceType Type;
    public string Host = "";
    public int Port = 21;
    public string UserName = "";
    public string Password = "";
    public bool RememberPassword = false;
    public string RemoteDirectory = "";
    /// <summary>
    /// The default mask holds two patterns separated by a semicolon.
    /// </summary>
    public string FileMask = "*.csv;*.txt";
    public bool AcceptInvalidCertificate = false;

    /// <summary>
    /// Copies every field. Password is kept only when RememberPassword is true and is otherwise
    /// emptied, so a saved copy never holds a password the user chose not to keep.
    /// </summary>
    public CodeFileConnectionSettings CloneForStorage()
    {
        return new CodeFileConnectionSettings
        {
            Type = this.Type,
            Host = this.Host,
            Port = this.Port,
            UserName = this.UserName,
            RememberPassword = this.RememberPassword,
            Password = this.RememberPassword ? this.Password : "",
            RemoteDirectory = this.RemoteDirectory,
            FileMask = this.FileMask,
            AcceptInvalidCertificate = this.AcceptInvalidCertificate
        };
    }
}
