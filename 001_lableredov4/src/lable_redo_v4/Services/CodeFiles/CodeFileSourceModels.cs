/*
 * Plain data types for remote code files: connection settings with a copy meant for saving, one
 * entry of a remote listing, and the lines of a loaded file with a CSV check.
 */
namespace lable_redo_v4.Services.CodeFiles
{
    public class CodeFileConnectionSettings
	{
		public CodeFileSourceType Type;
		public string Host = "";
		public int Port = 21;
		public string UserName = "";
		public string Password = "";
		public bool RememberPassword;
		public string RemoteDirectory = "";
		public string FileMask = "*.csv;*.txt";
		public bool AcceptInvalidCertificate;

		/// <summary>
		/// The copy keeps the password only when RememberPassword is set and leaves it empty
		/// otherwise.
		/// </summary>
		public CodeFileConnectionSettings CloneForStorage()
		{
			return new CodeFileConnectionSettings
			{
				Type = Type,
				Host = Host,
				Port = Port,
				UserName = UserName,
				RememberPassword = RememberPassword,
				Password = RememberPassword ? Password : "",
				RemoteDirectory = RemoteDirectory,
				FileMask = FileMask,
				AcceptInvalidCertificate = AcceptInvalidCertificate
			};
		}
	}

	public class RemoteCodeFileItem
	{
		public string Name = "";
		public string FullPath = "";
		public long Size;
		public System.DateTime? Modified;

		public override string ToString()
		{
			// A size of zero or less shows no suffix, while Size 1024 gives "name (1024 байт)".
			var suffix = Size > 0 ? $" ({Size} байт)" : "";
			return Name + suffix;
		}
	}

	public class CodeFileContent
	{
		public string FileName = "";
		public string SourceName = "";
		public string Extension = "";
		public string[] Lines = System.Array.Empty<string>();
		/// <summary>
		/// Extension keeps the leading dot that Path.GetExtension returns, and the check ignores
		/// case, so ".CSV" also counts.
		/// </summary>
		public bool IsCsv => Extension.Equals(".csv", System.StringComparison.OrdinalIgnoreCase);
	}
}
