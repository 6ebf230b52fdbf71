/*
 * Shows the database parameters of the open project in a panel of MainWindow. The constructor
 * stores its inputs and marks wDB as the opened window. It then starts Fill_DBInfo, which fetches
 * SQL_Info off the UI thread under a wait cursor and fills the text fields, using GetDBTypeName
 * for the display name.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using sql_lr4;

namespace lable_redo_v4.Views
{
    public partial class F_DBWindow : UserControl
    {
        private MainWindow mParent;
        private DataBaseClass mShild;
        private SQL_Data? mSql;
        private bool dbIsLoading;

        public F_DBWindow(MainWindow _parent, DataBaseClass _shild, SQL_Data? _sql, bool _dbIsLoading)
        {
            mParent = _parent;
            mShild = _shild;
            mSql = _sql;
            dbIsLoading = _dbIsLoading;
            InitializeComponent();

            mParent.openedWindow = Common.OpenedWindow.wDB;

            // Fill_DBInfo is async void, so the constructor does not wait for it; the fields fill
            // in after GetSqlInfo completes.
            Fill_DBInfo();
        }

        /// <summary>
        /// Заполнение параметров БД проекта (тип, сервер или файл, версии программы и сервера)
        /// </summary>
        private async void Fill_DBInfo()
        {
            db_project_file.Text = string.IsNullOrEmpty(mShild?.FileName) ? "---" : mShild.FileName;

            if (mSql == null)
            {
                // новый проект ещё не сохранён в БД
                db_type.Text = "Нет (проект не сохранен в БД)";
                return;
            }

            SQL_Info? info = null;
            try
            {
                // The using block restores the cursor when the await ends, whether GetSqlInfo
                // returns or throws.
                using (CursorHelper.SetWaitCursor(mParent))
                {
                    // GetSqlInfo runs on a thread-pool thread so the UI stays responsive; the
                    // await resumes on the UI thread, where the controls are set.
                    info = await Task.Run(() => mSql.GetSqlInfo());
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, "F_DBWindow.Fill_DBInfo");
            }

            if (info == null)
            {
                db_type.Text = "Ошибка получения параметров БД!";
                return;
            }

            // SQLite keeps the database in a file, so the label says file instead of name and the
            // server and user rows are hidden.
            bool isLocal = info.DBType == SqlTypes.SQLite;

            db_type.Text = GetDBTypeName(info.DBType);
            db_name_static.Text = isLocal ? "Файл БД:" : "Название БД:";
            db_name.Text = string.IsNullOrEmpty(info.DBFile) ? "---" : info.DBFile;

            db_server_static.IsVisible = db_server.IsVisible = !isLocal;
            db_user_static.IsVisible = db_user.IsVisible = !isLocal;
            db_server.Text = string.IsNullOrEmpty(info.DBServer) ? "---" : info.DBServer;
            db_user.Text = string.IsNullOrEmpty(info.DBUser) ? "---" : info.DBUser;

            // Shows ver.rev when GetVersion returns true, otherwise the raw Version text, or ---
            // when that is empty.
            db_version.Text = info.GetVersion(out int ver, out int rev)
                ? $"{ver}.{rev}"
                : (string.IsNullOrEmpty(info.Version) ? "---" : info.Version);
            db_server_version.Text = string.IsNullOrEmpty(info.SqlVersion) ? "---" : info.SqlVersion;
        }

        /// <summary>
        /// Any SqlTypes value not listed gets the unknown-type text.
        /// </summary>
        private static string GetDBTypeName(SqlTypes type)
        {
            switch (type)
            {
                case SqlTypes.MSSQL:
                    return "Microsoft MS SQL";
                case SqlTypes.MySQL:
                    return "Oracle MySQL";
                case SqlTypes.SQLite:
                    return "Локальная БД (SQLite)";
                case SqlTypes.PgSQL:
                    return "PostGreSQL";
                default:
                    return "Неизвестный тип БД";
            }
        }
    }
}
