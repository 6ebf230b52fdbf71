/*
 * Runs the main window: it holds the open project (mShild) and its database link (mSQL), shows one
 * of seven views in content_container, and handles the open, create, save, refresh and close
 * commands. OpenProjectFile reads the file, checks permissions and restores data on background
 * tasks, and assigns mShild and mSQL only after every step succeeds; openProjectRequestId lets it
 * drop the results of a load that a newer request has replaced. Any action that leaves the current
 * project first calls CheckForChangesAsync, which may save through GlobalStore or SaveCopy. Modal
 * dialogs share a counted overlay. The first close request is cancelled so that the save prompt
 * and the settings write can run before a second Close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Runtime;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Common;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia;
using static Common.Common_Class;

namespace lable_redo_v4.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gate for OnClosing: while false, every close request is cancelled and sent to
        /// CloseAppReAnswer; CloseAppReAnswer and CloseAppNoAnswer set it to true just before
        /// calling Close again.
        /// </summary>
        bool GlobalClosingEnable = false;
        string[] args;
        /// <summary>
        /// Receives the restore and store log from mSQL calls in GlobalStore and
        /// WindowChanged_MsgBox; OpenProjectFile and RefreshProject_Clicked use their own local
        /// logs.
        /// </summary>
        string log = "";
        bool dbIsLoading = false;
        public Settings mParam;
        /// <summary>
        /// Null means the project is not tied to a database, as after CreateProject; the save paths
        /// then fall back to SaveCopy.
        /// </summary>
        public sql_lr4.SQL_Data mSQL;
        private DataBaseClass mShild;
        /// <summary>
        /// Nesting depth of ShowOverlay calls; OverlayGrid stays visible while this is above zero.
        /// </summary>
        private int overlayRefCount = 0;
        /// <summary>
        /// Request token for project loads; each new open or create increments it, and a running
        /// OpenProjectFile compares its own copy after every await to detect that it has been
        /// superseded.
        /// </summary>
        private int openProjectRequestId = 0;
        /// <summary>
        /// Read by ReopenWindow and GlobalUpdateShild to choose which view to rebuild or refresh.
        /// </summary>
        public OpenedWindow openedWindow = OpenedWindow.wNone;

        public MainWindow()
        {
            InitializeComponent();
            // mParam can come back null, so it is replaced with defaults just below before
            // anything reads it.
            Settings.RestoreCFGFile(this,out mParam);
            SetVersion_Title("");
            if (mParam == null)
                mParam = new Settings();
            // A saved full-screen flag or a zero width or height restores as maximized, with
            // 1024x768 as the size used when the window is restored from maximized.
            if (mParam.IsFullScreen || mParam.LastScreenSize_X == 0 || mParam.LastScreenSize_Y == 0)
            {
                this.Width = 1024;
                this.Height = 768;
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.Width = mParam.LastScreenSize_X;
                this.Height = mParam.LastScreenSize_Y;
            }
            // The start view is shown until a project exists; the Show_F_* methods return early
            // while mShild is null.
            content_container.Content = new F_StartWindow(this);
            // Saved here but read only in MainWindow_Loaded, so a project passed on the command
            // line opens after the window has loaded.
            args = Environment.GetCommandLineArgs();
            Loaded += MainWindow_Loaded;
            KeyDown += MainWindow_KeyDown;
        }

        private async void MainWindow_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.S && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
            {
                // Handled is set before the await so the keystroke is not processed further while
                // the save runs.
                e.Handled = true;
                await SaveProjectInternal();
            }
        }

        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Проект, переданный в командной строке (args[0] - сама программа)
            if (args != null && args.Length > 1 && File.Exists(args[1]))
            {
                // Not awaited: OpenProjectFile is async void, so loading continues after this
                // handler returns.
                OpenProjectFile(args[1]);
            }
        }

        public void SetVersion_Title(string fileName)
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                Title = $"JALVAZA - Редактор этикетки v{version.Minor}.{version.Build}.{version.Revision}";
            }
            // The file name is shown in its own text element, not in the title.
            main_project_name.Text = fileName;
        }

        private async Task Show_F_PrintWindow()
        {
            // Without a project no view is built, and the current content stays.
            if (mShild == null) { return; }
            try
            {
                // CloseAll runs before the new view replaces the old one, so a label view can
                // finish its work while it is still the content; CloseAll also re-enables every
                // button, and the next lines disable the button for the view being opened.
                CloseAll();
                content_container.Content = new F_PrintWindow(this, mShild, mSQL, dbIsLoading);
                print_icon_button.IsEnabled = false;
                // Gives the method one real await so that it completes asynchronously.
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_PrintWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        private async Task Show_F_LableWindow()
        {
            if (mShild == null) { return; }
            try
            {
                CloseAll();
                content_container.Content = new F_LableWindow(this, mShild, mSQL, dbIsLoading);
                lable_icon_button.IsEnabled = false;
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_LableWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        private async Task Show_F_ProductWindow()
        {
            if (mShild == null) { return; }
            try
            {
                CloseAll();
                content_container.Content = new F_ProductWindow(this, mShild, mSQL, dbIsLoading);
                product_icon_button.IsEnabled = false;
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_ProductWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        private async Task Show_F_TaskWindow()
        {
            if (mShild == null) { return; }
            try
            {
                CloseAll();
                // Unlike the other views, this one receives mParam and no loading flag.
                content_container.Content = new F_TaskWindow(this, mSQL, mParam, mShild);
                task_icon_button.IsEnabled = false;
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_TaskWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        private async Task Show_F_QCWindow()
        {
            if (mShild == null) { return; }
            try
            {
                CloseAll();
                content_container.Content = new F_QCWindow(this, mShild, mSQL, dbIsLoading);
                qc_icon_button.IsEnabled = false;
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_QCWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        private async Task Show_F_DBWindow()
        {
            if (mShild == null) { return; }
            try
            {
                CloseAll();
                content_container.Content = new F_DBWindow(this, mShild, mSQL, dbIsLoading);
                db_icon_button.IsEnabled = false;
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(ex, "Show_F_DBWindow()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }

        /// <summary>
        /// This is the only Show_F_* method without a local try/catch, so an exception thrown while
        /// building the integration view reaches the caller.
        /// </summary>
        private async Task Show_F_InitWindow()
        {
            if (mShild == null) { return; }
            CloseAll();
            content_container.Content = new F_IntegrationWindow(this, mShild, mSQL);
            line_icon_button.IsEnabled = false;
            await Task.Delay(1);
        }

        private void CloseAll()
        {
            try
            {
                // The type match is exact, so only F_LableWindow itself gets CloseWin; the other
                // views are replaced without a close call.
                if((content_container.Content != null) && (content_container.Content.GetType() == typeof(F_LableWindow)))
                {
                    ((F_LableWindow)content_container.Content).CloseWin();
                }
                    
                // All seven view buttons are enabled here so that the caller can then disable only
                // the button for the view it opens.
                print_icon_button.IsEnabled = true;
                lable_icon_button.IsEnabled = true;
                product_icon_button.IsEnabled = true;
                task_icon_button.IsEnabled = true;
                qc_icon_button.IsEnabled = true;
                db_icon_button.IsEnabled = true;
                line_icon_button.IsEnabled = true;
            }catch(Exception ex)
            {
                Logging.LogSqlCatch(ex, "CloseAll()");
                Common_Class.MessageBoxShow(this, ex.Message);
            }
        }


        private async void CreateProject_Clicked(object sender, RoutedEventArgs args)
        {
            // Tracks whether ShowOverlay actually ran, so that the finally block calls HideOverlay
            // only then and the overlay count stays balanced if the dialog constructor throws.
            bool overlayShown = false;
            K_OpenProject win;
            try
            {
                win = new K_OpenProject(this);
                ShowOverlay();
                overlayShown = true;
                await win.ShowDialog((Window)this);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "MainWindow.CreateProject_Clicked");
                Common_Class.MessageBoxShow(this, "Не удалось открыть окно создания проекта.\r\n" + ex.Message, "Создание проекта");
                return;
            }
            finally
            {
                if (overlayShown)
                    HideOverlay();
            }

            if (win is null)
            {
                return;
            }

            var result = win.result;

            // NoAnswer means the dialog was closed without a choice; NewDB starts an unsaved local
            // project, and any other result connects to an existing database.
            if (result == OpenTypeResult.NoAnswer)
            {
                return; //нет результата - пользователь отменил окно
            }
            else if (result == OpenTypeResult.NewDB)
            {
                CreateProject();
            }
            else
            {
                ConnectToDB();
            }
        }
        public async void CreateProject()
        {
            if (mShild != null)
            {
                // CheckForChangesAsync returns false only when the user cancels or a save fails;
                // the current project then stays open.
                if (!await CheckForChangesAsync())
                {
                    ConsoleOut.WriteLine("Переключение отменено.");
                    return;
                }
            }
            // Incrementing the token makes any OpenProjectFile still running discard its result,
            // so it cannot overwrite this new project when its background work ends.
            openProjectRequestId++;
            mShild = new DataBaseClass();
            if (mShild.gfonts != null)
                GFonts.CreateFonts(ref mShild.gfonts);
            // With no database link, the next save of this project goes through SaveCopy to pick a
            // target file.
            mSQL = null;
            main_project_name.Text = "Новый проект";
            await Show_F_PrintWindow();
        }

        public async void ConnectToDB()
        {
            if (mShild != null)
            {
                if (!await CheckForChangesAsync())
                {
                    ConsoleOut.WriteLine("Переключение отменено.");
                    return;
                }
            }
            // A throwaway project object is passed because K_DBStoreSettings_Show returns "" at
            // once when it gets a null project.
            DataBaseClass tempShild = new DataBaseClass();
            // The final false opens the settings dialog in its non-create mode; it returns the
            // path of the connection file it wrote, or "" when cancelled.
            string result = await K_DBStoreSettings_Show(this, tempShild, mParam, mSQL, false);
            if (string.IsNullOrEmpty(result))
            {
                ConsoleOut.WriteLine("Создание файла подключения отменено.");
                return;
            }
            // A non-empty result whose file does not exist on disk is reported, and nothing is
            // opened.
            if (!File.Exists(result))
            {
                Common_Class.MessageBoxShow(this, "Файл подключения не был создан.");
                return;
            }

            OpenProjectFile(result);
        }

        private async void OpenProject_Clicked(object sender, RoutedEventArgs args)
        {
            //Открыть проект
            if (mShild != null && !await CheckForChangesAsync())
            {
                ConsoleOut.WriteLine("Переключение отменено.");
                return;
            }
            OpenProject();
        }

        public async void OpenProject()
        {
            // Falls back to the window's TopLevel when the window's own StorageProvider property
            // is null; with neither one, the command does nothing.
            var storage = StorageProvider ?? TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;
            // The picker starts in the last project folder only if that folder still exists;
            // otherwise it starts in the application base directory.
            string lastDir = (mParam != null && !string.IsNullOrWhiteSpace(mParam.LastWorkDir) && System.IO.Directory.Exists(mParam.LastWorkDir))
                ? mParam.LastWorkDir
                : Common.ApplicationPaths.BaseDirectory;
            IStorageFolder? startFolder = await storage.TryGetFolderFromPathAsync(lastDir);
            // Both file types are offered as picker filters; OpenProjectFile also accepts .sdf,
            // which these filters do not list.
            FilePickerFileType sldFilter = new("Удаленная БД") { Patterns = new[] { "*.sld" } };
            FilePickerFileType slfFilter = new("Локальная БД") { Patterns = new[] { "*.slf" } };


            var result = await storage.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Выберите файл",
                    AllowMultiple = false,
                    SuggestedStartLocation = startFolder,
                    FileTypeFilter = new[] { sldFilter, slfFilter }
                });

            if (result.Count == 0) return;

            // TryGetLocalPath can return null for items that are not local files; such a choice is
            // ignored.
            string path = result[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                OpenProjectFile(path);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "OpenProject");
                ConsoleOut.WriteLine(ex.Message);
            }
        }

        public async void OpenProjectFile(string? result)
        {
            // Captures the token for this request; every later check against openProjectRequestId
            // returns without changes as soon as a newer open or create has started.
            int requestId = ++openProjectRequestId;
            // The wait cursor lasts until the method returns, including the early returns.
            using var waitCursor = CursorHelper.SetWaitCursor(this);
            if (result != null && result.Length > 0 && mParam != null)
            {
                string fileName = result;
                var tempResult = System.IO.Path.GetFileName(result);
                var tempDir = System.IO.Path.GetDirectoryName(result);

                // The recent-files list and LastWorkDir are updated before the file is read, so a
                // file that fails to load still moves to the top of the list.
                DataCallbackFunction(Commands.Command_OpenProject, "", fileName);

                if (tempDir != null)
                    mParam.LastWorkDir = tempDir;

                // The recent-files list keeps at most five entries, newest first; for example,
                // opening a sixth file puts it at index 0 and drops the entry pushed to index 5.
                if (!mParam.ListOpenedFiles.Contains(fileName))
                {
                    mParam.ListOpenedFiles.Insert(0, fileName);

                    //контроль списка на 5 позиций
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
                    // For a path already in the list, the first entry containing it as a substring
                    // moves to the front; for example, [a, b, c] becomes [c, a, b] when c is
                    // opened again.
                    for (int i = 0; i < mParam.ListOpenedFiles.Count; i++)
                    {
                        if (mParam.ListOpenedFiles[i].Contains(fileName))
                        {
                            if (i == 0) break;
                            var temp = mParam.ListOpenedFiles[i];
                            mParam.ListOpenedFiles.RemoveAt(i);
                            mParam.ListOpenedFiles.Insert(0, fileName);
                            break;
                        }
                    }
                }
            }
            else
            {
                DataCallbackFunction(Commands.Command_OpenProject, "", "Открыть проект: не выбран файл");
                return;
            }

            sql_lr4.SQL_Data? tempSQL = null;

            // The extension match below is case-sensitive, so a name like X.SLD reaches the final
            // else and returns without loading.
            string fileext = result != null ? Path.GetExtension(result) : "";
            try
            {
                if (result != null && fileext == ".sld")
                {
                    //чтение sld в массив
                    string[] sqldata = await Task.Run(() => File.ReadAllLines(result));
                    if (requestId != openProjectRequestId)
                        return;

                    // Fewer than four lines is treated as a bad connection file.
                    if (sqldata.Length < 4)
                    {
                        Common_Class.MessageBoxShow(this, "Ошибка чтения файла!");
                        return;
                    }

                    // The database type is the first token of the fifth line, split at a space or
                    // a semicolon; with no fifth line, or an empty token, it is MSSQL. For
                    // example, "PgSQL;x" gives PgSQL, which the case-insensitive switch maps to
                    // SqlTypes.PgSQL.
                    string typeSql = sqldata.Length > 4 ? sqldata[4].Trim().Split(' ', ';')[0] : "MSSQL";

                    if (typeSql == "") typeSql = "MSSQL";

                    tempSQL = await Task.Run(() =>
                    {
                        switch (typeSql.ToUpper())
                        {
                            case "MSSQL":
                                return new sql_lr4.SQL_Data(this, sqldata, sql_lr4.SqlTypes.MSSQL);
                            case "MYSQL":
                                return new sql_lr4.SQL_Data(this, sqldata, sql_lr4.SqlTypes.MySQL);
                            case "PGSQL":
                                return new sql_lr4.SQL_Data(this, sqldata, sql_lr4.SqlTypes.PgSQL);
                            case "SQLITE":
                                // For SQLite only the second line of the file is passed, through
                                // the single-string constructor.
                                return new sql_lr4.SQL_Data(this, sqldata[1]);
                            default:
                                // An unrecognised type yields null, which is reported as an
                                // unknown database type.
                                return null;
                        }
                    });
                    if (requestId != openProjectRequestId)
                        return;

                    if (tempSQL == null)
                    {
                        Common_Class.MessageBoxShow(this, "Неизвестный тип БД!");
                        return;
                    }
                }
                else if (fileext == ".slf" && result != null)
                {
                    // .slf and .sdf files are both opened by passing the file path to the
                    // single-string constructor.
                    tempSQL = await Task.Run(() => new sql_lr4.SQL_Data(this, result));
                    if (requestId != openProjectRequestId)
                        return;
                }
                else if (fileext == ".sdf" && result != null)
                {
                    tempSQL = await Task.Run(() => new sql_lr4.SQL_Data(this, result));
                    if (requestId != openProjectRequestId)
                        return;
                }
                else
                {
                    // Any other extension ends the load without a message and leaves the current
                    // project as it was.
                    return;
                }



                DataBaseClass? restoredData = null;
                // Local log, separate from the field, that receives the RestoreData message for
                // the null-result message below.
                string log = "";
                string writePermissionWarning = "";
                try
                {
                    if (tempSQL != null)
                    {
                        // The read-permission test runs off the UI thread; a failure stops the
                        // load before RestoreData is called.
                        var (readAllowed, readPermissionMessage) = await Task.Run(() =>
                        {
                            bool result = tempSQL.TestPermissions(false, out string message);
                            return (result, message);
                        });
                        if (requestId != openProjectRequestId)
                            return;

                        if (!readAllowed)
                        {
                            // Messages are sent to the UI thread, and the token is checked again
                            // inside the callback so that a superseded load shows nothing.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (requestId != openProjectRequestId)
                                    return;

                                Common_Class.MessageBoxShow(
                                    this,
                                    string.IsNullOrWhiteSpace(readPermissionMessage) ? "Недостаточно прав для чтения проекта из БД." : readPermissionMessage,
                                    "Ошибка доступа к БД");
                            });
                            return;
                        }
                    }

                    if (tempSQL != null)
                        restoredData = await Task.Run(() => tempSQL.RestoreData(out log));
                    if (requestId != openProjectRequestId)
                        return;
                }
                catch (Exception ex)
                {
                    if (requestId != openProjectRequestId)
                        return;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (requestId != openProjectRequestId)
                            return;
                        Common_Class.MessageBoxShow(this, "Ошибка загрузки проекта: " + ex.Message);
                    });
                    return;
                }
                if (restoredData == null)
                {
                    if (requestId != openProjectRequestId)
                        return;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (requestId != openProjectRequestId)
                            return;
                        Common_Class.MessageBoxShow(this, string.IsNullOrEmpty(log) ? "Ошибка загрузки проекта!" : "Ошибка загрузки проекта: " + log);
                    });
                    return;
                }

                if (tempSQL != null)
                {
                    // Missing write permission does not stop the load; the message is kept and
                    // shown only after the print view is on screen.
                    var (isAllowed, dbErrorMessage) = await Task.Run(() =>
                    {
                        bool result = tempSQL.TestPermissions(true, out string dbErrorMessage);
                        return (result, dbErrorMessage);
                    });
                    if (requestId != openProjectRequestId)
                        return;

                    if (isAllowed == false)
                    {
                        writePermissionWarning = string.IsNullOrWhiteSpace(dbErrorMessage)
                            ? "База открыта только для чтения. Сохранение будет недоступно."
                            : "База открыта только для чтения. Сохранение будет недоступно.\r\n" + dbErrorMessage;
                    }
                }
                // A project with a null or empty font list gets fonts loaded on a background task
                // before it becomes current.
                if (restoredData.gfonts == null || restoredData.gfonts.Count <= 0)
                {
                    await Task.Run(() =>
                    {
                        if (restoredData.gfonts == null)
                            restoredData.gfonts = new List<GFonts>();

                        GFonts.LoadFonts(ref restoredData.gfonts);
                    });
                    if (requestId != openProjectRequestId)
                        return;
                }

                // These are the only assignments to mSQL and mShild in this method, reached after
                // every read, permission and restore step has succeeded, so a failed load leaves
                // the previous project in place.
                mSQL = tempSQL;
                mShild = restoredData;
                if (result != null)
                {
                    mShild.FileName = result;
                    SetVersion_Title(Path.GetFileName(result));
                }
                // mParam is always non-null here because the path check at the top required it, so
                // a loaded project always opens in the print view.
                if (mParam != null)
                    await Show_F_PrintWindow();
                if (!string.IsNullOrWhiteSpace(writePermissionWarning))
                {
                    Common_Class.MessageBoxShow(this, writePermissionWarning, "Предупреждение");
                }
            }
            catch (Exception ex)
            {
                // The exception is always logged, but a message is shown only if this request is
                // still the current one.
                Logging.LogCatch(ex, "OpenProjectFile");
                if (requestId != openProjectRequestId)
                    return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (requestId != openProjectRequestId)
                        return;
                    Common_Class.MessageBoxShow(this, "Ошибка открытия проекта: " + ex.Message);
                });
            }
        }


        private async void SwitchWindowButton_Click(object sender, RoutedEventArgs args)
        {
            // With no project open, isContinue is false, so the view buttons only log a
            // cancellation; otherwise the user may be asked to save first.
            bool isContinue = mShild != null && await CheckForChangesAsync();

            if (!isContinue)
            {
                ConsoleOut.WriteLine("Переключение отменено.");
                return;
            }

            using var waitCursor = CursorHelper.SetWaitCursor(this);
            //переключение окон
            if (sender is Button switchButton && switchButton.Tag != null)
            {
                // The button's Tag string selects the view; an unknown tag is only logged.
                switch (switchButton.Tag.ToString())
                {
                    case "Print":
                        await Show_F_PrintWindow();
                        break;
                    case "Shild":
                        await Show_F_LableWindow();
                        break;
                    case "Product":
                        await Show_F_ProductWindow();
                        break;
                    case "Task":
                        await Show_F_TaskWindow();
                        break;
                    case "QC":
                        await Show_F_QCWindow();
                        break;
                    case "DB":
                        await Show_F_DBWindow();
                        break;
                    case "LINE":
                        await Show_F_InitWindow();
                        break;
                    default:
                        ConsoleOut.WriteLine("Неизвестная кнопка.");
                        break;
                }
            }
        }

        private async Task<bool> CheckForChangesAsync()
        {
            bool isExit = false;

            // A project without a database link, or a false result from isDBChanged, leads to the
            // save prompt; a true result from isDBChanged lets the caller continue without asking.
            if (mSQL == null || mShild == null)
            {
                isExit = true;
            }
            else
            {
                if (!mSQL.isDBChanged(mShild))
                    isExit = true;
            }

            // True means the caller may go on: either no prompt was needed, or the prompt ended
            // with Yes (and a successful database save) or No.
            return !isExit || await WindowChanged_MsgBox();
        }

        private async Task<bool> WindowChanged_MsgBox()
        {
            var result = await MessageBoxShowAsync(this, "У Вас остались несохраненные изменения." + Environment.NewLine + "Сохранить БД?", "Изменения не сохранены", K_MessageBox.MessageBoxButtons.YesNoCancel, K_MessageBox.MessageBoxType.Question, true);

            // Yes returns false when the database save fails.
            if (result == K_MessageBox.MessageBoxResult.Yes)
            {
                if (mSQL != null)
                {
                    // With a database link, Yes stores through GlobalStore, which also rebuilds
                    // the current view.
                    if (!await GlobalStore(true, false))
                        return false;
                }
                else if (mShild != null && mParam != null)
                {
                    // Without a database link, Yes opens the save-copy dialog and then loads the
                    // saved file as the new project.
                    var respond = await SaveCopy(mShild, mParam, true);
                    if (respond != "")
                    {
                        //подключение
                        OpenProjectFile(respond);
                    }
                }

                ConsoleOut.WriteLine($"БД сохранена");
                //нажата "ДА" - сохранить
                return true;
            }
            else if (result == K_MessageBox.MessageBoxResult.No)
            {
                //нажата "НЕТ" - НЕ сохранить
                if (mSQL != null)
                {
                    // No replaces the in-memory project with the copy mSQL keeps from its last
                    // restore, then writes it back through GlobalStore.
                    mShild = mSQL.getRestoredDB();
                    await GlobalStore(true, false);
                }

                ConsoleOut.WriteLine($"БД восстановлена");

                return true;
            }
            else
            {
                //нажата "ОТМЕНА"
                return false;
            }
        }


        private async void SaveProject_Clicked(object sender, RoutedEventArgs args)
        {
            await SaveProjectInternal();
        }

        private async void RefreshProject_Clicked(object sender, RoutedEventArgs args)
        {
            // Refresh works only for a project loaded from a database.
            if (mSQL == null || mShild == null)
            {
                Common_Class.MessageBoxShow(this, "Откройте проект из БД перед обновлением.");
                return;
            }

            // A false result from isDBChanged means there are local changes, so the user confirms
            // before they are overwritten.
            if (!mSQL.isDBChanged(mShild))
            {
                var confirm = await Common_Class.MessageBoxShowAsync(this, "Локальные несохраненные изменения будут потеряны. Обновить проект из БД?", "Изменения не сохранены", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);
                if (confirm != K_MessageBox.MessageBoxResult.Yes)
                    return;
            }

            string refreshLog = "";
            DataBaseClass? refreshedShild = null;
            using (CursorHelper.SetWaitCursor(this))
            {
                // Reads the project from the database on the thread pool; mShild is replaced only
                // if the read returns data.
                refreshedShild = await Task.Run(() => mSQL.RestoreData(out refreshLog));
            }
            if (refreshedShild == null)
            {
                Common_Class.MessageBoxShow(this, string.IsNullOrWhiteSpace(refreshLog) ? "Не удалось обновить проект из БД." : refreshLog);
                return;
            }

            mShild = refreshedShild;
            await ReopenWindow();
        }

        private async Task SaveProjectInternal()
        {
            // With no database link, or with an empty FileProduction, saving becomes save-as
            // through SaveCopy, and the saved file is then opened.
            if (mSQL == null || mSQL.FileProduction == "")
            {
                if (mShild != null && mParam != null)
                {
                    var respond = await SaveCopy(mShild, mParam, true);
                    if (respond != "")
                    {
                        OpenProjectFile(respond);
                    }
                }
                return;
            }

            await GlobalStore(true); // дополнительный объект по обновлению формы
        }

        /// <summary>
        /// Saves mShild through mSQL and returns true only on success. In order, it checks the
        /// database version (and offers an upgrade), checks write permission, stores the data, and
        /// then either reloads from the database or handles the conflicts found. overwriteConflicts
        /// is passed to StoreData and is set to true when the user chooses to overwrite.
        /// </summary>
        public async Task<bool> GlobalStore(bool isReopenWindow, bool overwriteConflicts = false)
        {
            if (mShild != null && mSQL != null)
            {
                sql_lr4.SQL_Info sql_info;
                using (CursorHelper.SetWaitCursor(this))
                {
                    sql_info = mSQL.GetSqlInfo();
                }
                if (!sql_info.GetVersion(out int vMajor, out int vMinor))
                {
                    Common_Class.MessageBoxShow(this, "Ошибка получения версии БД!");
                    return false;
                }
                            bool isUpdate = false;

                // The upgrade prompt appears for any 4.x database and for 5.x below 5.40; for
                // example, 5.39 prompts, while 5.40 and 6.0 do not. Only Yes sets isUpdate; No and
                // Cancel both save without the upgrade.
                if ((vMajor == 4) || (vMajor == 5 && vMinor < 40))
                {
                    var askResult = await Common_Class.MessageBoxShowAsync(this,
                        $"Версия БД {vMajor}.{vMinor} устарела. Сохранить БД в\u00A0новом формате?",
                        $"Изменения не сохранены",
                        K_MessageBox.MessageBoxButtons.YesNoCancel,
                        K_MessageBox.MessageBoxType.Question,
                        true);

                    isUpdate = askResult == K_MessageBox.MessageBoxResult.Yes;
                }

                using (CursorHelper.SetWaitCursor(this))
                {
                    // The write-permission test runs on the thread pool; without permission
                    // nothing is stored.
                    var (isAllowed, errorMessage) = await Task.Run(() =>
                    {
                        bool result = mSQL.TestPermissions(true, out string errorMessage);
                        return (result, errorMessage);
                    });
                    if (!isAllowed)
                    {
                        Common_Class.MessageBoxShow(this, string.IsNullOrWhiteSpace(errorMessage) ? "Недостаточно прав для сохранения в БД." : errorMessage, "Ошибка доступа к БД");
                        return false;
                    }
                }

                // Writes each record's id, index, name and deleted flag to the console before the
                // store.
                if (mShild.shild != null)
                {
                    for (int i = 0; i < mShild.shild.Count; i++)
                    {
                        ConsoleOut.WriteLine($"Сохранено ID={mShild.shild[i].id}, Index = {i}, Name = {mShild.shild[i].shildName}, isDel={mShild.shild[i].isDeleted}");
                    }
                }

                DatabaseSaveResult saveResult;
                using (CursorHelper.SetWaitCursor(this))
                {
                    // StoreData receives mShild by reference and runs on the thread pool; its log
                    // text goes to the log field.
                    saveResult = await Task.Run(() => mSQL.StoreData(ref mShild, isUpdate, out log, overwriteConflicts));
                    if (saveResult.Success)
                    {
                        // After a successful store the project is read back from the database, and
                        // the current view is then rebuilt or given the new data.
                        mShild = await Task.Run(() => mSQL.RestoreData(out log));

                        if (isReopenWindow)
                        {
                            await ReopenWindow();
                        }
                        else
                        {
                            GlobalUpdateShild(mShild);
                        }

                        return true;
                    }

                    // Conflicts come from records changed by others since the project was opened;
                    // each is listed with its type, name, changed fields and a note if it was
                    // deleted.
                    if (saveResult.Conflicts.Count > 0)
                    {
                        string conflictMessage = "Другой пользователь изменил данные после открытия проекта:" + Environment.NewLine;
                        foreach (var conflict in saveResult.Conflicts)
                        {
                            string deletedMessage = conflict.IsDeleted ? " Запись была удалена." : "";
                            conflictMessage +=
                                $"{conflict.RecordType} «{conflict.RecordName}»: {string.Join(", ", conflict.Fields)}.{deletedMessage}{Environment.NewLine}";
                        }
                        conflictMessage += "Перезаписать только Ваши измененные поля?";

                        var confirm = await Common_Class.MessageBoxShowAsync(
                            this,
                            conflictMessage,
                            "Конфликт сохранения",
                            K_MessageBox.MessageBoxButtons.YesNoCancel,
                            K_MessageBox.MessageBoxType.Question,
                            true);

                        if (confirm == K_MessageBox.MessageBoxResult.Yes)
                        {
                            // Yes repeats the whole save with overwriteConflicts set to true,
                            // including the version and permission checks.
                            return await GlobalStore(isReopenWindow, true);
                        }

                        // No drops the local edits and reloads from the database; Cancel keeps the
                        // local edits. Both return false.
                        if (confirm == K_MessageBox.MessageBoxResult.No)
                        {
                            mShild = await Task.Run(() => mSQL.RestoreData(out log));

                            if (isReopenWindow)
                            {
                                await ReopenWindow();
                            }
                            else
                            {
                                GlobalUpdateShild(mShild);
                            }
                        }

                        return false;
                    }

                    // A message is shown when both texts are empty (generic) or when ErrorMessage
                    // has text; if only the log has text, nothing is shown.
                    if (string.IsNullOrWhiteSpace(log) && string.IsNullOrWhiteSpace(saveResult.ErrorMessage))
                    {
                        Common_Class.MessageBoxShow(this, "Ошибка сохранения!");
                    }
                    else if (!string.IsNullOrWhiteSpace(saveResult.ErrorMessage))
                    {
                        Common_Class.MessageBoxShow(this, saveResult.ErrorMessage);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Сохранение перед обновлением программы. Для нового проекта БД не создаётся сразу — пользователю предлагают сохранить локальное SLF, как при закрытии и переключении окон.
        /// </summary>
        public async Task<bool> SaveProjectBeforeProgramUpdateAsync()
        {
            if (mShild == null)
                return true;
            // A true result from isDBChanged is treated as nothing to save, so the update goes on
            // without a prompt.
            if (mSQL != null && mSQL.isDBChanged(mShild))
                return true;

            var result = await Common_Class.MessageBoxShowAsync(this, "У Вас остались несохраненные изменения." + Environment.NewLine + "Сохранить проект перед обновлением программы?", "Изменения не сохранены", K_MessageBox.MessageBoxButtons.YesNoCancel, K_MessageBox.MessageBoxType.Question, true);

            // True lets the update go on. Yes saves through GlobalStore when there is a database
            // link, and otherwise through SaveCopy, where cancelling the dialog returns false. No
            // returns true without saving; Cancel returns false.
            if (result == K_MessageBox.MessageBoxResult.Yes)
            {
                if (mSQL != null)
                {
                    return await GlobalStore(true, false);
                }
                if (mParam == null)
                    return false;
                var respond = await SaveCopy(mShild, mParam, true);
                if (respond == "")
                    return false;
                // The saved copy is opened without waiting for the load to finish.
                OpenProjectFile(respond);
                return true;
            }
            else if (result == K_MessageBox.MessageBoxResult.No)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends new data to the open view without rebuilding it; only the label view takes an
        /// update, and every other view ignores the call.
        /// </summary>
        public void GlobalUpdateShild(DataBaseClass _Shild)
        {
            if (mParam == null)
                return;

            switch (openedWindow)
            {
                case OpenedWindow.wPrint:
                    break;
                case OpenedWindow.wLable:
                    if (content_container.Content is F_LableWindow && content_container.Content is not null && _Shild is not null)
                    {
                        ((F_LableWindow)content_container.Content).UpdateShild(_Shild);
                    }
                    break;
                case OpenedWindow.wProduct:
                    break;
                case OpenedWindow.wTask:
                    break;
                case OpenedWindow.wQS:
                    break;
                case OpenedWindow.wDB:
                    break;
                case OpenedWindow.wInit:
                    break;

            }
        }


        /// <summary>
        /// Rebuilds the view named by openedWindow from the current mShild; wNone, or a value not
        /// listed, leaves the content as it is.
        /// </summary>
        public async Task ReopenWindow()
        {
            if (mParam == null)
                return;

            switch (openedWindow)
            {
                case OpenedWindow.wPrint:
                    await Show_F_PrintWindow();
                    break;
                case OpenedWindow.wLable:
                    await Show_F_LableWindow();
                    break;
                case OpenedWindow.wProduct:
                    await Show_F_ProductWindow();
                    break;
                case OpenedWindow.wTask:
                    await Show_F_TaskWindow();
                    break;
                case OpenedWindow.wQS:
                    await Show_F_QCWindow();
                    break;
                case OpenedWindow.wDB:
                    await Show_F_DBWindow();
                    break;
                case OpenedWindow.wInit:
                    await Show_F_InitWindow();
                    break;

            }
        }


        private async void SaveCopy_Clicked(object sender, RoutedEventArgs args)
        {
            //Сохранить копию базы
            if (mShild != null && mParam != null)
            {
                // The overlay is shown here and again inside K_DBStoreSettings_Show; the count
                // keeps it visible until both have hidden it.
                ShowOverlay();
                var respond = await SaveCopy(mShild, mParam, true);
                if (respond != "")
                {
                    OpenProjectFile(respond);
                }
                HideOverlay();
            }
        }
        /// <summary>
        /// Opens the save-copy dialog in create mode with the window's current project, settings
        /// and connection, and returns the path of the written file, or "" when the dialog is
        /// cancelled.
        /// </summary>
        public async Task<string> SaveCopy(DataBaseClass mtShild, Settings mtSettings, bool isNewBase)
        {
            string result = await K_DBStoreSettings_Show(this, mShild, mParam, mSQL,true); // Сохранить копию базы

            if (result == "")
            {
                return "";
            }

            return result;
        }
        /// <summary>
        /// Shows the database store settings dialog as a modal window over the parent. It returns
        /// the file the dialog wrote when the dialog reports success, and "" when it is cancelled
        /// or when the project or settings are null.
        /// </summary>
        public static async Task<string> K_DBStoreSettings_Show(MainWindow _parent, DataBaseClass? _mshild, Settings? _mParam, sql_lr4.SQL_Data? _mSQL, bool isCreateMode = true)
        {
            if (_mshild != null && _mParam != null)
            {
                if (_mSQL == null)
                {
                    // Without an existing connection, a SQL_Data built from an empty string is
                    // given to the dialog.
                    _mSQL = new sql_lr4.SQL_Data(_parent, "");
                }

                K_DBStoreSettings win = new K_DBStoreSettings(_parent, _mshild, _mParam, _mSQL, isCreateMode);

                _parent.ShowOverlay();
                // The try/finally keeps ShowOverlay and HideOverlay paired even when the dialog
                // throws.
                try
                {
                    await win.ShowDialog((Window)_parent);
                }
                finally
                {
                    _parent.HideOverlay();
                }
                if (win.result)
                {
                    return win.ResultFile;
                }
            }
            return "";
        }

        //--------------------Callbaсk для событий update d событий--------------------
        public void DataCallbackFunction(Commands Command, string Project, string _log)
        {
            // Writes the log text to ConsoleOut.
            ConsoleOut.WriteLine(_log);
        }


        /// <summary>
        /// Counted show: the overlay becomes visible on the first call only. For example, Show,
        /// Show, Hide leaves it visible with a count of 1, and a second Hide hides it.
        /// </summary>
        public void ShowOverlay()
        {
            overlayRefCount++;
            if (overlayRefCount == 1)
                OverlayGrid.IsVisible = true;
        }

        public void HideOverlay()
        {
            // An extra Hide at zero resets the count to zero and hides the overlay, so the count
            // never goes negative.
            if (overlayRefCount <= 0)
            {
                overlayRefCount = 0;
                OverlayGrid.IsVisible = false;
                return;
            }

            overlayRefCount--;
            if (overlayRefCount == 0)
                OverlayGrid.IsVisible = false;
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // The first close request is cancelled and the async confirmation runs instead;
            // CloseAppReAnswer sets the gate and calls Close again, and that second call is let
            // through.
            if (GlobalClosingEnable == false)
            {
                e.Cancel = true;
                CloseAppReAnswer();
            }
        }

        
        /// <summary>
        /// Закрыть приложение - переспросить
        /// </summary>
        private async void CloseAppReAnswer()
        {
            //Закрыть приложение - переспросить

            if (mShild != null)
            {
                // Cancel, or a failed save, keeps the application open.
                var shouldClose = await CheckForChangesAsync();

                if (!shouldClose)
                    return;

                //поиск объектов для закрытия
                CloseAll();
            }

            if (mParam != null)
            {
                // The size is stored only for a window that is not maximized; a maximized window
                // stores only the full-screen flag and keeps its earlier size. The constructor
                // reads these values at the next start.
                if (WindowState != WindowState.Maximized)
                {
                    //Запоминание не полный экран
                    mParam.IsFullScreen = false;
                    mParam.LastScreenSize_X = this.Width;
                    mParam.LastScreenSize_Y = this.Height;
                }
                else
                {
                    mParam.IsFullScreen = true;
                }

                Settings.StoreCFGFile(this, mParam); // запись файла cfg
            }

            // The gate is set before Close so that OnClosing lets this close through.
            GlobalClosingEnable = true;
            Close();
        }
        
        private async void UpdateProgram_Clicked(object sender, RoutedEventArgs args)
        {
            // The update dialog opens modally without the shared overlay.
            K_UpdateProgram win = new K_UpdateProgram(this);
            await win.ShowDialog((Window)this);

        }


        //Команда на закрытие окна без ответа пользователя
        public void CloseAppNoAnswer()
        {
            // Skips the unsaved-changes prompt and the settings write done by CloseAppReAnswer.
            GlobalClosingEnable = true;
            Close();
        }
    }
}
