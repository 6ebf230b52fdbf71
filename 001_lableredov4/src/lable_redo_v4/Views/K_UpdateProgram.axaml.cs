/*
 * Installs a program update through an external updater. The user gives either an http(s) address
 * or a local zip, and its contents are unpacked into tmp_update under the application directory.
 * Update_Clicked then asks MainWindow to save the project and stores the settings. Next it writes
 * the lock file with this process's ID, starts the updater and shuts the application down.
 * Failures in preparing, saving or launching clear tmp_update and re-enable the controls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace lable_redo_v4.Views
{
	public partial class K_UpdateProgram : Window
	{
		private MainWindow mParent;
		/// <summary>
		/// Set from the start of PrepareUpdate until the update is launched or aborted; the Closing
		/// handler cancels closing while it is true.
		/// </summary>
		private bool isUpdating = false;

		private const string UPDATE_DIR = "tmp_update"; // каталог с файлами обновления (удаляется программой обновления)
		private const string UPDATER_DIR = "updater"; // каталог программы обновления
		private const string LOCK_FILE = "lable_redo_v4.lock"; // файл с ID процесса, завершения которого ждет программа обновления
		private const int DOWNLOAD_TIMEOUT = 300; // сек

		public K_UpdateProgram(MainWindow _parent)
		{
			mParent = _parent;
			InitializeComponent();
			Owner = mParent;

			var v = Assembly.GetExecutingAssembly().GetName().Version;
			update_version.Text = v != null ? $"Текущая версия: v{v.Minor}.{v.Build}.{v.Revision}" : "Текущая версия: v0.0.0";
			update_source.Text = mParent.mParam?.UpdateServer ?? "";

			// Пока идет загрузка, окно не закрывается
			Closing += (_, e) => e.Cancel = isUpdating;
			this.EnableEscapeClose(mParent);
		}

		/// <summary>
		/// Выбор архива обновления на диске
		/// </summary>
		private async void OpenUpdateFile_Clicked(object? sender, RoutedEventArgs args)
		{
			var topLevel = TopLevel.GetTopLevel(this);
			if (topLevel == null) return;

			var storageProvider = topLevel.StorageProvider;
			// The picker starts in the last work folder if it still exists, otherwise in the
			// application directory.
			string lastDir = (mParent.mParam != null && !string.IsNullOrWhiteSpace(mParent.mParam.LastWorkDir) && Directory.Exists(mParent.mParam.LastWorkDir))
				? mParent.mParam.LastWorkDir
				: Common.ApplicationPaths.BaseDirectory;

			var openResult = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = "Выберите архив обновления",
				AllowMultiple = false,
				SuggestedStartLocation = await storageProvider.TryGetFolderFromPathAsync(lastDir),
				FileTypeFilter = new[] { new FilePickerFileType("Архив обновления (*.zip)") { Patterns = new[] { "*.zip" } } }
			});
			if (openResult != null && openResult.Count > 0)
			{
				string? path = openResult[0].TryGetLocalPath();
				if (!string.IsNullOrEmpty(path))
					update_source.Text = path;
			}
		}

		/// <summary>
		/// Обновление: загрузка архива в tmp_update, сохранение проекта, запуск программы обновления и закрытие программы
		/// </summary>
		private async void Update_Clicked(object? sender, RoutedEventArgs args)
		{
			string source = (update_source.Text ?? "").Trim();
			string targetDir = Path.TrimEndingDirectorySeparator(Common.ApplicationPaths.BaseDirectory);
			string updateDir = Path.Combine(targetDir, UPDATE_DIR);
			string updaterDir = Path.Combine(targetDir, UPDATER_DIR);
			string updaterProg = Path.Combine(updaterDir, OperatingSystem.IsWindows() ? "updater.exe" : "updater");
			string launchProg = Path.Combine(targetDir, OperatingSystem.IsWindows() ? "lable_redo_v4.exe" : "lable_redo_v4");
			string lockFile = Path.Combine(targetDir, LOCK_FILE);
			bool isServer = IsServerAddress(source);

			if (source == "")
			{
				Common.Common_Class.MessageBoxShow(mParent, "Укажите архив обновления!");
				return;
			}
			// Checked before anything is downloaded, so a missing updater costs no download.
			if (!File.Exists(updaterProg))
			{
				Common.Common_Class.MessageBoxShow(mParent, "Программа обновления не найдена: " + updaterProg);
				return;
			}

			SetBusy(true);
			update_status.Text = isServer ? "Загрузка обновления..." : "Распаковка обновления...";
			string error = await PrepareUpdate(source, isServer, updateDir);
			if (error != "")
			{
				SetBusy(false);
				DeleteUpdateDir(updateDir);
				update_status.Text = "";
				Common.Common_Class.MessageBoxShow(mParent, error, "Обновление программы");
				return;
			}

			update_status.Text = "Сохранение проекта...";
			// The project is saved only once the update is unpacked, so a failed download never
			// prompts for saving. A false result aborts the update and removes the unpacked files.
			if (!await mParent.SaveProjectBeforeProgramUpdateAsync())
			{
				SetBusy(false);
				DeleteUpdateDir(updateDir);
				update_status.Text = "Обновление отменено.";
				return;
			}

			if (mParent.mParam != null)
			{
				// Only a server address is remembered as UpdateServer; a local path is not stored.
				if (isServer)
					mParent.mParam.UpdateServer = source;
				Settings.StoreCFGFile(mParent, mParent.mParam);
			}

			try
			{
				// Written before the updater starts, so the file already exists when the updater
				// reads it.
				File.WriteAllText(lockFile, Environment.ProcessId.ToString());

				var startInfo = new ProcessStartInfo(updaterProg)
				{
					WorkingDirectory = updaterDir,
					UseShellExecute = false
				};
				// The updater receives its four paths in this order. ArgumentList passes each as
				// one argument, even when it contains spaces.
				startInfo.ArgumentList.Add(targetDir);
				startInfo.ArgumentList.Add(updateDir);
				startInfo.ArgumentList.Add(launchProg);
				startInfo.ArgumentList.Add(lockFile);

				if (Process.Start(startInfo) == null)
					throw new InvalidOperationException("процесс не создан");
			}
			catch (Exception ex)
			{
				Common.Logging.LogCatch(ex, "K_UpdateProgram.Update_Clicked");
				// Removes the lock file so no stale process ID is left behind; an error while
				// deleting it is ignored.
				try { File.Delete(lockFile); } catch { }
				SetBusy(false);
				DeleteUpdateDir(updateDir);
				update_status.Text = "";
				Common.Common_Class.MessageBoxShow(mParent, "Не удалось запустить программу обновления: " + ex.Message, "Обновление программы");
				return;
			}

			// Cleared so that the Closing handler, which cancels while isUpdating is true, lets
			// this Close go through.
			isUpdating = false;
			Close();
			mParent.CloseAppNoAnswer();
		}

		private void Cancel_Clicked(object? sender, RoutedEventArgs args)
		{
			Close();
		}

		private void SetBusy(bool busy)
		{
			isUpdating = busy;
			update_start.IsEnabled = !busy;
			update_cancel.IsEnabled = !busy;
			update_search.IsEnabled = !busy;
			update_source.IsEnabled = !busy;
		}

		private static bool IsServerAddress(string source)
		{
			return Uri.TryCreate(source, UriKind.Absolute, out Uri? uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		/// <summary>
		/// Загрузка (с сервера) и распаковка архива обновления в каталог updateDir. Возвращает "" или текст ошибки
		/// </summary>
		private static async Task<string> PrepareUpdate(string source, bool isServer, string updateDir)
		{
			string zipFile = source;
			try
			{
				// Old contents are removed first so files from an earlier attempt cannot mix with
				// this update.
				if (Directory.Exists(updateDir))
					Directory.Delete(updateDir, true);
				Directory.CreateDirectory(updateDir);

				if (isServer)
				{
					// The download goes to a fixed file name in the system temp folder, which the
					// finally block deletes.
					zipFile = Path.Combine(Path.GetTempPath(), "lable_redo_v4_update.zip");
					using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(DOWNLOAD_TIMEOUT) })
					using (var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead))
					{
						// A non-success HTTP status throws here and is reported by the general
						// catch below.
						response.EnsureSuccessStatusCode();
						using (var file = File.Create(zipFile))
						{
							await response.Content.CopyToAsync(file);
						}
					}
				}
				else if (!File.Exists(zipFile))
				{
					return "Файл " + zipFile + " не существует!";
				}

				// Extraction runs off the UI thread, and files already in updateDir are
				// overwritten.
				await Task.Run(() => ZipFile.ExtractToDirectory(zipFile, updateDir, true));

				if (!Directory.EnumerateFileSystemEntries(updateDir).Any())
					return "Архив обновления пуст!";
				return "";
			}
			catch (InvalidDataException)
			{
				return "Файл обновления не является архивом ZIP!";
			}
			catch (Exception ex)
			{
				Common.Logging.LogCatch(ex, "K_UpdateProgram.PrepareUpdate");
				return "Ошибка загрузки обновления: " + ex.Message;
			}
			finally
			{
				// Only the downloaded temp file is deleted; a local archive chosen by the user
				// stays in place.
				if (isServer)
				{
					try { File.Delete(zipFile); } catch { }
				}
			}
		}

		private static void DeleteUpdateDir(string updateDir)
		{
			// Errors are logged and not rethrown, because this runs on paths that are already
			// reporting another failure.
			try
			{
				if (Directory.Exists(updateDir))
					Directory.Delete(updateDir, true);
			}
			catch (Exception ex)
			{
				Common.Logging.LogCatch(ex, "K_UpdateProgram.DeleteUpdateDir");
			}
		}
	}
}
