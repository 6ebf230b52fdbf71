/*
 * Picks a concrete file source for a connection type and holds helpers that sources share:
 * matching remote names against a file mask, and turning downloaded bytes or ready lines into a
 * CodeFileContent. The byte path decodes text into lines and then goes through the string-array
 * overload, which fills in the name, source and extension.
 */
using System;
using System.IO;
using System.Text;

namespace lable_redo_v4.Services.CodeFiles
{
	public static class CodeFileSourceFactory
	{
		public static ICodeFileSource Create(CodeFileSourceType type)
		{
			// Ftp and Ftps both give an FtpCodeFileSource, and any other enum value throws.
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
		public static bool MatchesMask(string fileName, string fileMask)
		{
			// An empty or whitespace mask falls back to "*.csv;*.txt". Masks may be separated by
			// semicolons, commas or pipes, and empty pieces are dropped.
			var masks = (string.IsNullOrWhiteSpace(fileMask) ? "*.csv;*.txt" : fileMask)
				.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);

			foreach (var rawMask in masks)
			{
				var mask = rawMask.Trim();
				if (mask == "*.*" || mask == "*")
					return true;

				if (mask.StartsWith("*.", StringComparison.Ordinal))
				{
					// The dot is kept, so "*.csv" becomes ".csv" and "Report.CSV" matches because
					// the check ignores case.
					var extension = mask.Substring(1);
					if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
						return true;
					continue;
				}

				// Any other mask is compared with the whole file name, not treated as a wildcard
				// pattern.
				if (fileName.Equals(mask, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		public static CodeFileContent CreateContent(string fileName, string sourceName, byte[] bytes)
		{
			using var memory = new MemoryStream(bytes);
			// UTF-8 is the fallback, and a byte-order mark, when present, picks the encoding
			// instead.
			using var reader = new StreamReader(memory, Encoding.UTF8, true);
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

		private static CodeFileContent CreateContent(string fileName, string sourceName, StreamReader reader)
		{
			var list = new System.Collections.Generic.List<string>();
			string? line;
			// ReadLine splits on CR, LF or CRLF, so a final line break does not add an empty
			// entry.
			while ((line = reader.ReadLine()) != null)
				list.Add(line);

			return CreateContent(fileName, sourceName, list.ToArray());
		}
	}
}
