/*
 * Collects connection settings for a server database (MSSQL, MySQL, PostgreSQL) or a local SQLite
 * file, writes them to a five-line .sld connection file, checks or creates the target database
 * and, in project-creation mode, stores the open project into it. The combo box sets fType through
 * DBTypeChanged, and FillWindow switches between the server fields and the local-file fields.
 * Store_Clicked validates the input and gets a target path, then calls DBStore_Settings to write
 * the file and CreateDB to check the database. It then updates the recent-files list in mParam,
 * re-reads the file to build a new SQL_Data, and in creation mode asks before merging and calls
 * StoreNewData. The caller reads result and ResultFile after the window closes. CreateDB sets
 * isFreshDbCreated, and Store_Clicked reads it to decide whether to ask before merging.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using sql_lr4;

namespace lable_redo_v4.Views
{
	public partial class K_DBStoreSettings : Window
	{
        /// <summary>
        /// Becomes true once a usable connection file exists; it is reset to false on validation,
        /// merge or store failures and on Cancel, so the caller reads it after the dialog closes.
        /// </summary>
        public bool result = false;
        /// <summary>
        /// Path last picked in OpenStoreLocalDB; it is also copied into storeDB_db_filepath, which
        /// is what Store_Clicked actually reads.
        /// </summary>
        public string fullPath = "";
        /// <summary>
        /// "SLD" for server databases, "SLF" for a local SQLite file; starts as "SLD" so the
        /// constructor shows the server fields first.
        /// </summary>
        public string fType = "SLD";
        /// <summary>
        /// Also controls CreateDB: for server types in connection-file mode the database check is
        /// skipped, and for SLF it decides whether the file is opened.
        /// </summary>
        private bool isCreateMode = true; // true = создание проекта, false = создание файла подключения
		private MainWindow mParent;
        /// <summary>
        /// Milliseconds that the MSSQL branch of CreateDB blocks in Task.Wait on OpenAsync; 5000
        /// means the connection must open within 5 seconds or the state check fails.
        /// </summary>
        private const int MSSQL_TIMEOUT = 5000;
		/// <summary>
		/// Project object passed by ref to StoreNewData; its FileName is set to the full path
		/// before storing and to the bare file name after a successful store.
		/// </summary>
		public DataBaseClass mShild;
		public Settings mParam;
		/// <summary>
		/// Connection of the currently open project, used for the self-copy check; it is replaced
		/// by the newly built connection just before the project is stored.
		/// </summary>
		public SQL_Data mSQL;
		public string ResultFile = ""; // Путь к созданному файлу (доступен после закрытия диалога)
		/// <summary>
		/// Set false before each CreateDB call and true only by the MySQL branch after it issues
		/// CREATE DATABASE; when true, the merge confirmation in Store_Clicked is skipped.
		/// </summary>
		private bool isFreshDbCreated;


		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="_parent"> Предок </param>
		/// <param name="_mshild"> Объект проекта </param>
		/// <param name="_mParam"> Объект параметров приложения </param>
		/// <param name="_mSQL"> Объект SQL </param>
		/// <param name="_isCreateMode"> true = создание проекта, false = создание файла подключения </param>
		public K_DBStoreSettings(MainWindow _parent, DataBaseClass _mshild, Settings _mParam, SQL_Data _mSQL, bool _isCreateMode = true)
		{
			mParent = _parent;
			mParam = _mParam;
			mShild = _mshild;
			mSQL = _mSQL;
			isCreateMode = _isCreateMode;

            // FillWindow touches the named controls, so it must run after InitializeComponent has
            // created them.
            InitializeComponent();

			Owner = mParent;

			// Изменяем заголовок окна в зависимости от режима
			if (!isCreateMode)
			{
				Title = "Создание файла подключения к БД";
			}

            FillWindow(fType);
            this.EnableEscapeClose(mParent);
        }


		/// <summary>
		///  Метод, определяющий вид окна
		/// </summary>
		/// <param name="_fileType"> Тип файла БД - SLD (удаленная) или SLF (локаьная)</param>
		private void FillWindow(string _fileType)
		{
			// Server mode shows the database-name field and enables address, user and password;
			// local mode greys those labels, disables the fields (their text is kept) and shows
			// the file path box with its browse button.
			if (_fileType == "SLD")
			{
				storeDB_db_filepath_static.IsVisible = false;
				storeDB_db_name_static.IsVisible = true;

                storeDB_adress_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
                storeDB_db_name_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
                storeDB_user_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);
                storeDB_pwd_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.Black);

				storeDB_db_filepath.IsVisible = false;
				storeDB_name.IsVisible = true;
				storeDB_adress.IsEnabled = true;
				storeDB_user.IsEnabled = true;
				storeDB_password.IsEnabled = true;

				storeDB_search.IsVisible = false;
			}
			else
			{

				storeDB_db_filepath_static.IsVisible = true;
				storeDB_db_name_static.IsVisible = false;

                storeDB_adress_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
                storeDB_db_name_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
                storeDB_user_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);
                storeDB_pwd_static.Foreground = new SolidColorBrush(Avalonia.Media.Colors.LightGray);

				storeDB_db_filepath.IsVisible = true;
				storeDB_name.IsVisible = false;
				storeDB_adress.IsEnabled = false;
				storeDB_user.IsEnabled = false;
				storeDB_password.IsEnabled = false;

                storeDB_search.IsVisible = true;
            }
		}


		/// <summary>
		/// Обработчик события выбора типа БД в комбо-боксе
		/// </summary>
		private void DBTypeChanged(object sender, SelectionChangedEventArgs args)
		{
			// Index 2 is SQLite, matching the index mapping in Store_Clicked and DBStore_Settings
			// (0 MSSQL, 1 MySQL, 2 SQLite, 3 PgSQL); any other index, including -1, selects server
			// mode.
			if(storeDB_type.SelectedIndex == 2)
			{
				fType = "SLF";
			}
			else
			{
				fType = "SLD";
			}

            FillWindow(fType);
        }


		/// <summary>
		/// Обработчик события нажатия на "создать/сохранить"
		/// </summary>
		private async void Store_Clicked(object sender, RoutedEventArgs args)
		{
			string error = "";
			string DBType = "";
			SQL_Data? newSQL = null;
			string filePath = "";
			string fileName = "";
			bool ok = false;
			string outLog = "";

			// Server branch: validate, pick the .sld path, write it, check or create the database,
			// then build the new connection from the file.
			if (fType == "SLD")
			{
				if (storeDB_name.Text != null)
				{
					// Lowercasing first lets a typed name such as "MyDb" become "mydb" and pass
					// the lowercase-only pattern below.
					storeDB_name.Text = storeDB_name.Text!.ToLower();
				}
				// Checks run as an else-if chain, so only the first failing rule sets error; the
				// password is checked before the other fields.
				if (storeDB_password.Text == null || storeDB_password.Text == "")
				{
					error = "Введите пароль для БД!";
				}
				else if (storeDB_user.Text == null || storeDB_user.Text == "")
				{
					error = "Введите имя пользователя!";
				}
				else if (storeDB_name.Text == null || storeDB_name.Text == "")
				{
					error = "Введите имя БД!";
				}
				else if (storeDB_adress.Text == null || storeDB_adress.Text == "")
				{
					error = "Введите адрес сервера!";
				}
				else if (storeDB_type.SelectedIndex == -1)
				{
					error = "Не выбран тип БД!";
				}
				else if (storeDB_name.Text == "main"
					|| storeDB_name.Text == "temp"
					|| storeDB_name.Text == "master"
					|| storeDB_name.Text == "postgres")
				{
					error = "Недопустимое имя БД!";
				}
				else if (!Regex.IsMatch(storeDB_name.Text!, "^[a-z][a-z0-9_]{0,62}$"))
				{
					error = "Недопустимое имя БД!";
				}
				else if (!Regex.IsMatch(
					storeDB_adress.Text!,
					@"^(?!.*\s)(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?::\d{1,5})?$",
					RegexOptions.CultureInvariant))
				{
					error = "Недопустимый адрес сервера!";
				}


				// Same index mapping as the combo box; with no selection it stays None.
				var _dbType = SqlTypes.None;

				switch(storeDB_type.SelectedIndex)
				{
					case 0:
						_dbType = SqlTypes.MSSQL;
						break;
					case 1:
						_dbType = SqlTypes.MySQL;
						break;
					case 2:
						_dbType = SqlTypes.SQLite;
						break;
					case 3:
						_dbType = SqlTypes.PgSQL;
						break;
				}

				// This block runs even when error is already set; if the self-copy condition
				// holds, its message replaces the earlier one.
				using (CursorHelper.SetWaitCursor(mParent))
				{

					// GetSqlInfo below needs an instance, so one is created with an empty path
					// when the dialog was given none.
					if (mSQL == null)
					{
						mSQL = new SQL_Data(this.mParent, "");
					}

					// Only a copy can land on the open project's own database; a connection file to it is fine.
					if(isCreateMode && storeDB_name?.Text?.ToUpper() == mSQL.GetSqlInfo().DBFile.ToUpper() &&
						_dbType == mSQL.GetSqlInfo().DBType)
					{
						// The server is also compared case-insensitively, so only a match on name,
						// type and server together blocks the copy.
						if (storeDB_adress?.Text?.ToUpper() == mSQL.GetSqlInfo().DBServer.ToUpper())
						{
							error = "Нельзя сохранить копию БД в нее саму!";
                        }
                    }
				}

                // With no error, the user now picks where the .sld file goes.
                if (error == "")
				{
					var topLevel = TopLevel.GetTopLevel(this);
					if (topLevel == null) return;

					var storageProvider = topLevel.StorageProvider;

					IStorageFolder? initialDir = null;
					// The picker starts in LastWorkDir if it still exists, otherwise in the
					// application base folder.
					if (mParam != null && !string.IsNullOrEmpty(mParam.LastWorkDir) && Directory.Exists(mParam.LastWorkDir))
						initialDir = await storageProvider.TryGetFolderFromPathAsync(mParam.LastWorkDir);
					if (initialDir == null)
						initialDir = await storageProvider.TryGetFolderFromPathAsync(Common.ApplicationPaths.BaseDirectory);

					var title = isCreateMode ? "Сохранить копию базы данных" : "Создать файл подключения к БД";
					var suggestedFileName = storeDB_name?.Text ?? "database";
					var saveOptions = new FilePickerSaveOptions
					{
						Title = title,
						DefaultExtension = "sld",
						SuggestedStartLocation = initialDir,
						SuggestedFileName = suggestedFileName,
						FileTypeChoices = new[] { new FilePickerFileType("Удаленная БД") { Patterns = new[] { "*.sld" } } }
					};

					var storeResult = await storageProvider.SaveFilePickerAsync(saveOptions);
					var dialog_result = storeResult != null ? storeResult.Path.LocalPath : null;

					// A cancelled picker, an empty path or missing settings end the handler
					// silently with the dialog still open and result unchanged.
					if (dialog_result == null || dialog_result.Length == 0 || mParam == null)
						return;

					// Only creation mode asks before overwriting an existing .sld here.
					if (isCreateMode && File.Exists(dialog_result))
					{
						var rOverwrite = await Common.Common_Class.MessageBoxShowAsync(this.mParent,
							"Файл уже существует. Перезаписать?",
							"Подтверждение",
							K_MessageBox.MessageBoxButtons.YesNo,
							K_MessageBox.MessageBoxType.Question,
							true);
						if (rOverwrite != K_MessageBox.MessageBoxResult.Yes)
							return;
					}

					filePath = dialog_result;
					fileName = Path.GetFileName(filePath);
					var fileDir = Path.GetDirectoryName(filePath);

					// The fields were already validated as non-empty; these null checks only
					// satisfy the nullable flow.
					if (storeDB_adress?.Text != null &&
						storeDB_name?.Text != null &&
						storeDB_user?.Text != null &&
						storeDB_password?.Text != null)
					{
						// The connection file is written before any database check, so it stays on
						// disk even if CreateDB later fails or is cancelled.
						DBType = await DBStore_Settings(filePath, storeDB_adress.Text!, storeDB_name.Text!, storeDB_user.Text!, storeDB_password.Text!);
					}
					else
						DBType = "";

					if (DBType != "")
					{
						try
						{
							// Cleared so that only this CreateDB call can mark the database as
							// newly created.
							isFreshDbCreated = false;
							bool createDBSuccess;
							// Both calls are the same except for checkIfExists: in connection-file
							// mode false is passed, so CreateDB returns true without contacting
							// the server.
							if (isCreateMode)
							{
								createDBSuccess = (storeDB_adress?.Text != null &&
									storeDB_name?.Text != null &&
									storeDB_user?.Text != null &&
									storeDB_password?.Text != null)
									? await CreateDB(storeDB_adress.Text!, storeDB_name.Text!, storeDB_user.Text!, storeDB_password.Text!, DBType)
									: false;
							}
							else
							{
								createDBSuccess = (storeDB_adress?.Text != null &&
									storeDB_name?.Text != null &&
									storeDB_user?.Text != null &&
									storeDB_password?.Text != null)
									? await CreateDB(storeDB_adress.Text!, storeDB_name.Text!, storeDB_user.Text!, storeDB_password.Text!, DBType, false)
									: false;
							}
							// CreateDB has already shown its own message; returning leaves the
							// dialog open for another try.
							if (!createDBSuccess) return;
						}
						catch (Exception er)
						{
							Common.Common_Class.MessageBoxShow(this.mParent, er.Message, "Ошибка");
							return;
						}
					}
					else return;

					if (fileDir != null)
					{
						mParam.LastWorkDir = fileDir;
					}

					// A new path goes to the front and the list is cut to five: with five entries
					// already, the insert makes six and RemoveAt(5) drops the oldest.
					if (!mParam.ListOpenedFiles.Contains(filePath))
					{
						mParam.ListOpenedFiles.Insert(0, filePath);
						if (mParam.ListOpenedFiles.Count > 5)
						{
							while (mParam.ListOpenedFiles.Count > 5)
							{
								mParam.ListOpenedFiles.RemoveAt(5);
							}
						}
					}
					else
					{
						// An existing entry is moved to the front; matching uses string Contains,
						// so the first entry containing filePath as a substring is the one moved.
						for (int i = 0; i < mParam.ListOpenedFiles.Count; i++)
						{
							if (mParam.ListOpenedFiles[i].Contains(filePath))
							{
								if (i == 0)
								{
									break;
								}

								mParam.ListOpenedFiles.RemoveAt(i);
								mParam.ListOpenedFiles.Insert(0, filePath);
								break;
							}
						}
					}

					// The file just written is read back; DBStore_Settings writes five lines, so
					// fewer than four means it could not be read back properly.
					var data_lines = File.ReadAllLines(filePath);
					if (data_lines.Length < 4)
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка чтения файла!");
						return;
					}
					// The type is the first token of line index 4 before a space or semicolon; a
					// missing or empty token falls back to "MSSQL".
					var newDBType = data_lines.Length > 4
						? data_lines[4].Trim().Split([' ', ';'])[0]
						: "MSSQL";
					if (newDBType == "")
					{
						newDBType = "MSSQL";
					}

					// Compared in upper case, so "MySQL" matches "MYSQL"; SQLite uses the
					// single-path constructor with line index 1, and an unknown type leaves newSQL
					// null.
					switch (newDBType.ToUpper())
					{
						case "MSSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.MSSQL);
							break;
						case "MYSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.MySQL);
							break;
						case "PGSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.PgSQL);
							break;
						case "SQLITE":
							newSQL = new SQL_Data(mParent, data_lines[1]);
							break;
					}

					// Set before merging and storing; later failures in creation mode set it back
					// to false.
					result = true; // Файл для работы создан
					ResultFile = filePath; // Сохраняем путь для вызывающего кода

					// Connection-file mode ends here with a success message, so the code after the
					// branches runs only in creation mode.
					if (!isCreateMode)
					{
						await Common.Common_Class.MessageBoxShowAsync(mParent, "Файл подключения успешно создан", "Создание файла подключения",
							K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success, true);
						Close();
						return;
					}
				}
				else
				{
					// Shows the single recorded error; the dialog stays open.
					Common.Common_Class.MessageBoxShow(this.mParent, error);
					result = false;
					return;
				}
			}
			else
			{
				// SLF: локальная БД — файл подключения сохраняем как .sld

				if (string.IsNullOrWhiteSpace(storeDB_db_filepath.Text))
				{
					// A path is required, and a new local database must end in ".slf"; the
					// extension check ignores case, so "DB.SLF" is accepted.
					error = "Введите путь до файла!";
				}
				else if (isCreateMode && !string.Equals(Path.GetExtension(storeDB_db_filepath.Text), ".slf", StringComparison.OrdinalIgnoreCase))
				{
					error = "Файл локальной БД должен иметь расширение .slf. Укажите имя файла с расширением, например database.slf.";
				}
				// This is not part of the else-if chain, so a missing type replaces an earlier
				// path error.
				if (storeDB_type.SelectedIndex == -1)
				{
					error = "Не выбран тип БД!";
				}


				if (error == "")
				{
					var dialog_result = storeDB_db_filepath.Text;

					// Connection-file mode needs an existing local database file.
					if (!isCreateMode && !string.IsNullOrEmpty(dialog_result) && !File.Exists(dialog_result))
					{
						error = "Файл " + dialog_result + " не существует!";
						Common.Common_Class.MessageBoxShow(this.mParent, error);
						result = false;
						return;
					}

					// The connection file sits next to the database with its extension changed, so
					// C:\data\labels.slf gives C:\data\labels.sld; fileDir holds that file path.
					var fileDir = dialog_result != null ? Path.ChangeExtension(dialog_result, ".sld") : "";
					// The overwrite question here is about the .slf database file, not the .sld
					// file that will be written.
					if (isCreateMode && File.Exists(dialog_result))
					{
						var rOverwrite = await Common.Common_Class.MessageBoxShowAsync(this.mParent,
							"Файл уже существует. Перезаписать?",
							"Подтверждение",
							K_MessageBox.MessageBoxButtons.YesNo,
							K_MessageBox.MessageBoxType.Question,
							true);
						if (rOverwrite != K_MessageBox.MessageBoxResult.Yes)
						{
							return;
						}
					}
					filePath = fileDir;
					fileName = Path.GetFileName(filePath);
					var fileContainer = Path.GetDirectoryName(dialog_result);

					// The .sld file gets empty server, user and password lines, with the .slf path
					// as the second line; the returned type name comes from the combo box.
					DBType = dialog_result != null ? await DBStore_Settings(filePath, "", dialog_result, "", "") : "";
					if (DBType != "")
					{
						isFreshDbCreated = false;
						// In creation mode the SQLite file is opened, which with a plain Data
						// Source creates it if absent; in connection-file mode checkIfExists is
						// false and nothing is opened.
						var okDB = dialog_result != null ? await CreateDB("", dialog_result, "", "", DBType, isCreateMode) : false;
						if (!okDB)
						{
							return;
						}
					}
					else return;

					// The last working folder becomes the folder holding the .slf file.
					if (fileContainer != null)
					{
						mParam.LastWorkDir = fileContainer;
					}

					// Same five-entry recent-files handling as in the server branch, keyed by the
					// .sld path.
					if (!mParam.ListOpenedFiles.Contains(filePath))
					{
						mParam.ListOpenedFiles.Insert(0, filePath);
						if (mParam.ListOpenedFiles.Count > 5)
						{
							while (mParam.ListOpenedFiles.Count > 5)
							{
								mParam.ListOpenedFiles.RemoveAt(5);
							}
						}
					}
					else
					{
						for (int i = 0; i < mParam.ListOpenedFiles.Count; i++)
						{
							if (mParam.ListOpenedFiles[i].Contains(filePath))
							{
								if (i == 0)
								{
									break;
								}

								mParam.ListOpenedFiles.RemoveAt(i);
								mParam.ListOpenedFiles.Insert(0, filePath);
								break;
							}
						}
					}

					var data_lines = File.ReadAllLines(filePath);
					if (data_lines.Length < 4)
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка чтения файла!");
						return;
					}
					var newDBType = data_lines.Length > 4
						? data_lines[4].Trim().Split([' ', ';'])[0]
						: "MSSQL";
					if (newDBType == "")
					{
						newDBType = "MSSQL";
					}

					switch (newDBType.ToUpper())
					{
						case "MSSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.MSSQL);
							break;
						case "MYSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.MySQL);
							break;
						case "PGSQL":
							newSQL = new SQL_Data(mParent, data_lines, SqlTypes.PgSQL);
							break;
						// For SQLite the connection is built from line index 1, the .slf path.
						case "SQLITE":
							newSQL = new SQL_Data(mParent, data_lines[1]);
							break;
					}

					result = true; // Файл для работы создан
					ResultFile = filePath; // Сохраняем путь для вызывающего кода

					if (!isCreateMode)
					{
						await Common.Common_Class.MessageBoxShowAsync(mParent, "Файл подключения успешно создан", "Создание файла подключения", 
							K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success, true);
						Close();
						return;
					}
				}

				else
				{
					Common.Common_Class.MessageBoxShow(mParent, error);
					result = false;
					return;
				}
			}

			// Reached only in creation mode; null means the type token in the file was not
			// recognised.
			if (newSQL == null)
			{
				Common.Common_Class.MessageBoxShow(mParent, "Неизвестная ошибка!");
				result = false;
				return;
			}

			// Подтверждение объединения данных только при создании проекта
			if (isCreateMode && !isFreshDbCreated)
			{
				using (CursorHelper.SetWaitCursor(this)) // Диалог "прозрачный" для курсора
				using (CursorHelper.SetWaitCursor(mParent)) // Основное окно "прозрачное" для курсора
				{
					var retrieved = newSQL.RestoreData(out string _);
					if (retrieved != null && (retrieved.printer?.Count > 0 || retrieved.shild?.Count > 0 || retrieved.fields?.Count > 0))
					{
						var confirm = await Common.Common_Class.MessageBoxShowAsync(
							mParent,
							"Выбранная база данных содержит информацию, данные будут объединены, вы уверены?",
							"Сохранение проекта",
							K_MessageBox.MessageBoxButtons.YesNo,
							K_MessageBox.MessageBoxType.Information,
							true
						);
						if (confirm != K_MessageBox.MessageBoxResult.Yes)
						{
							Common.Common_Class.MessageBoxShow(mParent, "Сохранение проекта отменено.", "Сохранение проекта", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
							result = false;
							return;
						}
					}
				}
			}



			// From here on the dialog uses the new connection, and the project records the full
			// .sld path.
			mSQL = newSQL;
			mShild.FileName = filePath;


			try
			{
				if (!isCreateMode)
				{
					// В режиме создания файла подключения не сохраняем данные
					await Common.Common_Class.MessageBoxShowAsync(mParent, "Файл подключения успешно создан", "Создание файла подключения",
						K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success, true);
					result = true; // Файл для работы создан
					ResultFile = filePath; // Сохраняем путь для вызывающего кода
					Close();
					return;
				}

				using (CursorHelper.SetWaitCursor(this))
				using (CursorHelper.SetWaitCursor(mParent))
				{
					// StoreNewData runs on a worker thread so the UI stays responsive; it writes
					// the project into the new database and reports details through outLog.
					ok = await Task.Run(() => mSQL!.StoreNewData(ref mShild, out outLog));
				}

				if (ok)
				{
					await Common.Common_Class.MessageBoxShowAsync(mParent, "Проект сохранен", "Сохранение проекта",
						K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information, true);

					// After a successful store the project name is reduced to the file name
					// without its folder.
					mShild.FileName = fileName;
					// Without an assembly version, new Version(0, 0) has Build and Revision of -1,
					// so the banner reads "0.-1.-1R".
					var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
					Common.ConsoleOut.WriteLine($"Редактор этикеток (версия {v.Minor}.{v.Build}.{v.Revision}R) Проект:{Path.GetFileName(fileName)}");

					result = true; // Файл для работы, созданный вручную сохранен
					ResultFile = filePath; // Сохраняем путь для вызывающего кода
					Close();
				}
				else
				{
					// Invalid collation и прочие ошибки сервера только в лог, без шокового окна
					Common.Logging.LogCatch(
						outLog == "" ? "StoreNewData returned false without details." : outLog,
						context: "K_DBStoreSettings.StoreNewData");
					// When outLog has details, the failure only goes to the log; the message box
					// appears only when there are no details. Either way result is false and the
					// dialog stays open.
					if (string.IsNullOrWhiteSpace(outLog))
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка сохранения проекта", "Сохранение проекта");
					}
					result = false; // Файл для работы не создан (ошибка записи в базу)
				}
			}
			catch (Exception ex)
			{
				// Any exception during storing is shown with a title chosen by the mode, and
				// result is cleared.
				Common.Common_Class.MessageBoxShow(mParent, $"Ошибка сохранения: {ex.Message}", 
					isCreateMode ? "Ошибка сохранения проекта" : "Ошибка создания файла подключения");
				result = false; // Файл для работы не создан (ошибка записи в базу)
			}
		}


        /// <summary>
        /// Открытие диалога выбора локального файла БД (для типа SLF)
        /// </summary>
        private async void OpenStoreLocalDB(object sender, RoutedEventArgs args)
		{
			// Fills storeDB_db_filepath for the local-database mode; Store_Clicked validates that
			// text later.
			var topLevel = TopLevel.GetTopLevel(this);
			if (topLevel == null) return;

			var storageProvider = topLevel.StorageProvider;
			var initialDir = await GetInitialDirectoryAsync(storageProvider);

			// Creation mode uses a save dialog for a new .slf, while connection-file mode opens an
			// existing one.
			if (isCreateMode)
			{
				// Создание новой БД: диалог "Сохранить как"
				var saveOptions = new FilePickerSaveOptions
				{
					Title = "Создать локальную базу данных",
					DefaultExtension = "slf",
					SuggestedStartLocation = initialDir,
					FileTypeChoices = new[] { new FilePickerFileType("Локальная БД (*.slf)") { Patterns = new[] { "*.slf" } } }
				};
				var saveResult = await storageProvider.SaveFilePickerAsync(saveOptions);
				if (saveResult != null)
				{
					fullPath = saveResult.Path.LocalPath;
					// The path is shown before the overwrite question, and a "No" clears it again;
					// Store_Clicked asks once more for the same file.
					storeDB_db_filepath.Text = fullPath;

					if (File.Exists(fullPath))
					{
						var result = await Common.Common_Class.MessageBoxShowAsync(mParent,
							"Файл уже существует. Перезаписать?",
							"Подтверждение",
							K_MessageBox.MessageBoxButtons.YesNo,
							K_MessageBox.MessageBoxType.Question,
							true);
						if (result != K_MessageBox.MessageBoxResult.Yes)
						{
							storeDB_db_filepath.Text = "";
							return;
						}
					}
				}
			}
			else
			{
				// Открытие существующей БД: диалог выбора файла
				var openOptions = new FilePickerOpenOptions
				{
					Title = "Выберите файл локальной БД",
					AllowMultiple = false,
					SuggestedStartLocation = initialDir,
					FileTypeFilter = new[] { new FilePickerFileType("Локальная БД (*.slf)") { Patterns = new[] { "*.slf" } } }
				};
				var openResult = await storageProvider.OpenFilePickerAsync(openOptions);
				if (openResult != null && openResult.Count > 0)
				{
					// Only the first selected file is used, since multiple selection is off.
					fullPath = openResult[0].Path.LocalPath;
					storeDB_db_filepath.Text = fullPath;
				}
			}
		}

		/// <summary>
		/// Получает начальную папку для диалога на основе указанного пути или последней рабочей папки
		/// </summary>
		private async Task<IStorageFolder?> GetInitialDirectoryAsync(IStorageProvider storageProvider)
		{
			// Если указан конкретный путь в поле, используем его папку
			if (!isCreateMode)
			{
				// In connection-file mode the folder of an already entered path wins when it
				// exists; then LastWorkDir, then the application base folder.
				if (!string.IsNullOrEmpty(storeDB_db_filepath?.Text))
				{
					var dirPath = Path.GetDirectoryName(storeDB_db_filepath.Text);
					if (!string.IsNullOrEmpty(dirPath) && Directory.Exists(dirPath))
					{
						return await storageProvider.TryGetFolderFromPathAsync(dirPath);
					}
				}
			}

			// Используем последнюю рабочую папку, если она задана и существует
			if (mParam?.LastWorkDir != null && !string.IsNullOrEmpty(mParam.LastWorkDir) && Directory.Exists(mParam.LastWorkDir))
			{
				return await storageProvider.TryGetFolderFromPathAsync(mParam.LastWorkDir);
			}

			// Иначе возвращаем папку приложения
			return await storageProvider.TryGetFolderFromPathAsync(Common.ApplicationPaths.BaseDirectory);
		}

		/// <summary>
		/// Обработчик события нажатия на "отменить"
		/// </summary>
		private void Cancel_Clicked(object sender, RoutedEventArgs args)
		{
			// Clearing both outputs tells the caller that nothing was created.
			result = false;
			ResultFile = "";
			Close();
		}


		/// <summary>
		/// Сохранение параметров для подключения к БД
		/// </summary>
		/// <param name="_path"> Путь до файла подключения</param>
		/// <param name="line1"> Строка 1 файла подключения*</param>
		/// <param name="line2"> Строка 2 файла подключения*</param>
		/// <param name="line3"> Строка 3 файла подключения*</param>
		/// <param name="line4"> Строка 4 файла подключения*</param>
		/// <remarks>*Строка 1: SQLite - пусто, MSSQL/MySQL/PgSQL - адрес сервера; Строка 2: SQLite - путь к файлу, MSSQL/MySQL/PgSQL - имя БД;
		/// Строка 3: SQLite - пусто, MSSQL/MySQL/PgSQL - логин для подключения; Строка 4: SQLite - пусто, MSSQL/MySQL/PgSQL - пароль для подключения</remarks>
		private async Task<string> DBStore_Settings(string _path, string line1, string line2, string line3, string line4)
		{
			// Maps the combo index to the type name written as the fifth line; with no selection
			// the name is empty, and the caller then stops.
			var DBType = "";
			switch(storeDB_type.SelectedIndex)
			{
				case 0:
					DBType = "MSSQL";
					break;
				case 1:
					DBType = "MySQL";
					break;
				case 2:
					DBType = "SQLite";
					break;
				case 3:
					DBType = "PgSQL";
					break;
			}

			var lines = new string[]
			{
				line1,
				line2,
				line3,
				line4,
				DBType
			};

			try
			{
				// StreamWriter with a path replaces any existing file.
				using (var writer = new StreamWriter(_path))
				{
					foreach (var line in lines)
					{
						writer.WriteLine(line);
					}
				}
				Common.ConsoleOut.WriteLine("Файл успешно сохранен: " + _path);
				// The type name is the success signal; an empty string after a write error tells
				// Store_Clicked to stop.
				return DBType;
			}
			catch (Exception e)
			{
				Common.ConsoleOut.WriteLine("Ошибка при сохранении файла: " + e.Message);
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка при сохранении файла: " + e.Message);
				return "";
			}
		}


		/// <summary>
		/// Создает файл БД или проверяет возможность создания БД в СУБД
		/// </summary>
		private async Task<bool> CreateDB(string tServerName, string tDBName, string tLogin, string tPwd, string DBType, bool checkIfExists = true)
		{
			// With checkIfExists false, no connection is made and the result is always true.
			if (!checkIfExists)
			{
				return true;
			}


			// Type names must match DBStore_Settings spelling exactly; any other value, including
			// an empty one, goes to the default branch.
			switch (DBType)
			{
				case "MSSQL":

					try
					{

						// The first connection goes to master, because the target database may not
						// exist yet.
						using (Microsoft.Data.SqlClient.SqlConnection sqConnection = new Microsoft.Data.SqlClient.SqlConnection(MSSQL_ConnectString.GetConnectionString(tServerName, "master", tLogin, tPwd, timeout: 200)))
						{
							// Wait blocks the UI thread for up to MSSQL_TIMEOUT; if the connection
							// is not open by then, the state check fails.
							sqConnection.OpenAsync().Wait(MSSQL_TIMEOUT);
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MS SQL (1).");
								return false;
							}

							// The name is passed as a parameter and matched exactly against
							// sys.databases.
							Microsoft.Data.SqlClient.SqlCommand cs = new Microsoft.Data.SqlClient.SqlCommand(
								" SELECT * FROM sys.databases WHERE name = @dbName", sqConnection);
							cs.Parameters.AddWithValue("@dbName", tDBName);

							var NotFound = false;

							using (var reader = cs.ExecuteReader())
							{
								// A missing database prompts the user; declining returns false
								// before anything is created.
								if (!reader.HasRows)
								{
									var result = await Common.Common_Class.MessageBoxShowAsync(mParent,
										$"Базы данных {tDBName} не существует. Создать БД?",
										"Создание БД",
										K_MessageBox.MessageBoxButtons.YesNo,
										K_MessageBox.MessageBoxType.Question,
										true);
									if (result != K_MessageBox.MessageBoxResult.Yes)
									{
										Common.Common_Class.MessageBoxShow(mParent, "Создание БД отменено пользователем.", "Создание БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
										return false;
									}
									NotFound = true;
								}
							}

							if(NotFound)
							{
								// The name is bracket-quoted with any "]" doubled; this path does
								// not set isFreshDbCreated, so the merge check still reads the new
								// database.
								var escaped = tDBName.Replace("]", "]]");
								Microsoft.Data.SqlClient.SqlCommand createDB = new Microsoft.Data.SqlClient.SqlCommand(
								$"CREATE DATABASE [{escaped}] COLLATE Cyrillic_General_CI_AS", sqConnection);
								createDB.ExecuteNonQuery();
							}
							


						}

						// A second connection opens the target database itself to confirm these
						// credentials can use it.
						using (Microsoft.Data.SqlClient.SqlConnection sqConnection = new Microsoft.Data.SqlClient.SqlConnection(MSSQL_ConnectString.GetConnectionString(tServerName, tDBName, tLogin, tPwd, timeout: 200)))
						{
							sqConnection.OpenAsync().Wait(MSSQL_TIMEOUT);
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MS SQL (2).");
								return false;
							}

							// Errors from these DBCC commands are only shown; they do not make
							// CreateDB fail.
							try
							{
								Microsoft.Data.SqlClient.SqlCommand cleanBuf = new Microsoft.Data.SqlClient.SqlCommand("DBCC DROPCLEANBUFFERS", sqConnection);
								cleanBuf.ExecuteNonQuery();
								Microsoft.Data.SqlClient.SqlCommand cleanProc = new Microsoft.Data.SqlClient.SqlCommand("DBCC FREEPROCCACHE", sqConnection);
								cleanProc.ExecuteNonQuery();
							}
							catch (Exception e)
							{
								Common.Common_Class.MessageBoxShow(mParent, e.Message);
							}
						}
					}
					catch (Exception ex)
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MS SQL (3). " + ex.Message);
						return false;
					}

					break;


				case "MySQL":
					try
					{
						// Used only in log context strings.
						var mode = isCreateMode ? "create-db" : "create-connection-file";
						// The server may be host:port, as the project's own connection takes it.
						var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(
							new MySQL_ConnectString(tServerName, "", tLogin, tPwd).GetConnectionString());
						// The connection string has no database set, so the server is reached
						// without selecting a schema.
						var connectionString = builder.ConnectionString;

						using (MySql.Data.MySqlClient.MySqlConnection sqConnection = new MySql.Data.MySqlClient.MySqlConnection(connectionString))
						{
							await sqConnection.OpenAsync();
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								Common.Logging.LogCatch(
									"Подключение не перешло в состояние Open.",
									context: $"MySQL: server connection check; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MySQL.");
								return false;
							}

							// Matching uses lower() on both sides, so existing schemas are found
							// regardless of case.
							MySql.Data.MySqlClient.MySqlCommand cs = new MySql.Data.MySqlClient.MySqlCommand(
								"SELECT SCHEMA_NAME FROM information_schema.schemata WHERE lower(SCHEMA_NAME) = lower(@dbName)",
								sqConnection);
							cs.Parameters.AddWithValue("@dbName", tDBName);

							// Starts true and is cleared only when a matching schema row is
							// returned.
							var NotFound = true;
							using (var reader = cs.ExecuteReader())
							{
								if (reader.HasRows)
								{
									NotFound = false;
								}
							}

							if (NotFound)
							{
								var result = await Common.Common_Class.MessageBoxShowAsync(mParent,
									$"Базы данных {tDBName} не существует. Создать БД?",
									"Создание БД",
									K_MessageBox.MessageBoxButtons.YesNo,
									K_MessageBox.MessageBoxType.Question,
									true);
								if (result != K_MessageBox.MessageBoxResult.Yes)
								{
									Common.Common_Class.MessageBoxShow(mParent, "Создание БД отменено пользователем.", "Создание БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
									return false;
								}

								// Backticks are doubled inside the quoted name; the schema is
								// created with utf8mb4 and utf8mb4_unicode_ci.
								var escaped = tDBName.Replace("`", "``");
								MySql.Data.MySqlClient.MySqlCommand createDB = new MySql.Data.MySqlClient.MySqlCommand(
									"CREATE DATABASE `" + escaped + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", sqConnection);
								createDB.ExecuteNonQuery();
									// A database just created here is empty, so Store_Clicked
									// skips the merge question.
									isFreshDbCreated = true;
									Common.Logging.LogCatch(
										"Создана БД " + tDBName + ".",
										context: $"MySQL: create database; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");

							}
						}

						// Проверка доступа к целевой БД (теми же учётными данными)
						builder.Database = tDBName;
						// Reopening with Database set to the target proves that the login can use
						// that schema, not just the server.
						using (MySql.Data.MySqlClient.MySqlConnection dbConnection = new MySql.Data.MySqlClient.MySqlConnection(builder.ConnectionString))
						{
							await dbConnection.OpenAsync();
							if (dbConnection.State != System.Data.ConnectionState.Open)
							{
								Common.Logging.LogCatch(
									"Подключение не перешло в состояние Open.",
									context: $"MySQL: target db connection check; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MySQL.");
								return false;
							}
						}
					}
					catch (Exception ex)
					{
						// Logs the exception with server, database, user and mode before showing
						// it.
						var mode = isCreateMode ? "create-db" : "create-connection-file";
						Common.Logging.LogCatch(
							ex,
							context: $"MySQL: connection check; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу MySQL. " + ex.Message);
						return false;
					}

					break;


				case "SQLite":

					try
					{
						// The path is put directly into Data Source; Wait(500) allows half a
						// second for the file to open.
						using (Microsoft.Data.Sqlite.SqliteConnection sqConnection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + tDBName + ";"))
						{
							sqConnection.OpenAsync().Wait(500);
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к файлу БД.");
								return false;
							}
						}
					}
					catch (Exception ex)
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу SQLite. " + ex.Message);
						return false;
					}

					break;


				case "PgSQL":

					// Lowercasing keeps the quoted name in CREATE DATABASE matching the lowercase
					// lookup and later connections.
					tDBName = tDBName.ToLower();
					PG_ConnectString PG_C;

					try
					{
						// The check connects to the "postgres" database first, because the target
						// may not exist yet.
						PG_C = new PG_ConnectString(tServerName, "postgres", tLogin, tPwd);

						using (Npgsql.NpgsqlConnection sqConnection = new Npgsql.NpgsqlConnection(PG_C.GetConnectionString()))
						{
							await sqConnection.OpenAsync();
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								var mode = isCreateMode ? "create-db" : "create-connection-file";
								Common.Logging.LogCatch(
									"Подключение не перешло в состояние Open.",
									context: $"PgSQL: admin db connection check; server={tServerName}; db=postgres; user={tLogin}; mode={mode}");
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу PostgreSQL.");
								return false;
							}

							Npgsql.NpgsqlCommand ds = new Npgsql.NpgsqlCommand(
								"SELECT datname FROM pg_catalog.pg_database WHERE  lower(datname) = lower(@dbName)", sqConnection);
							ds.Parameters.AddWithValue("@dbName", tDBName);

							var NotFound = false;

							using (var reader = ds.ExecuteReader())
							{
								if (!reader.HasRows)
								{
									var result = await Common.Common_Class.MessageBoxShowAsync(mParent,
										$"Базы данных {tDBName} не существует. Создать БД?",
										"Создание БД",
										K_MessageBox.MessageBoxButtons.YesNo,
										K_MessageBox.MessageBoxType.Question,
										true);
									if (result != K_MessageBox.MessageBoxResult.Yes)
									{
										Common.Common_Class.MessageBoxShow(mParent, "Создание БД отменено пользователем.", "Создание БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
										return false;
									}
									NotFound = true;
								}
							}

							if (NotFound)
							{
								// Double quotes are doubled inside the quoted name; CONNECTION
								// LIMIT = -1 places no limit on connections.
								var escaped = tDBName.Replace("\"", "\"\"");
								Npgsql.NpgsqlCommand createDB = new Npgsql.NpgsqlCommand(
								$"CREATE DATABASE  \"{escaped}\" WITH ENCODING = 'UTF8'  CONNECTION LIMIT = -1",
								sqConnection);
								createDB.ExecuteNonQuery();
							}
						}

						// Проверка подключения к нужной БД
						PG_C = new PG_ConnectString(tServerName, tDBName, tLogin, tPwd);

						using (Npgsql.NpgsqlConnection sqConnection = new Npgsql.NpgsqlConnection(PG_C.GetConnectionString()))
						{
							await sqConnection.OpenAsync();
							if (sqConnection.State != System.Data.ConnectionState.Open)
							{
								var mode = isCreateMode ? "create-db" : "create-connection-file";
								Common.Logging.LogCatch(
									"Подключение не перешло в состояние Open.",
									context: $"PgSQL: target db connection check; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу PostgreSQL.");
								return false;
							}
						}
					}
					catch (Exception ex)
					{
						// Logs the exception with its context, then shows the server message after
						// the fixed text.
						var mode = isCreateMode ? "create-db" : "create-connection-file";
						Common.Logging.LogCatch(
							ex,
							context: $"PgSQL: connection check; server={tServerName}; db={tDBName}; user={tLogin}; mode={mode}");
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка подключения к серверу PostgreSQL." + ex.Message);
						return false;
					}

					break;

				default:
					Common.Common_Class.MessageBoxShow(mParent, "Неизвестный тип БД.");
					return false;
			}

			// Reached after a successful check for any known type.
			return true;
		}
	}
}
