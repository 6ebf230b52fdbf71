/*
 * Window for synchronizing one production line, chosen by its ID, with an external device; it
 * opens over the main window and is owned by it. The constructor keeps the parent window, line ID,
 * data holder, SQL object and settings, and the two dialog handlers pass these unchanged to the
 * upload and download dialogs. The reference-data update asks for confirmation, finds the line by
 * ID in the loaded line list, runs the SQL update, and then reports an error, a list of orders
 * that were not relinked, or success. Flags stop repeated clicks from opening a second copy of a
 * dialog while the first is still awaited.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Common;
using K_MessageBox;
using lable_redo_v4.Views;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace lable_redo_v4.Views
{
    public partial class K_SynkLines : Window
    {

        #region Var

        private MainWindow mParent;
        private Int64 LineID;
        private DataBaseClass mShild;
        private sql_lr4.SQL_Data mSql;
        private Settings mParam;
        /// <summary>
        /// Set only while the upload dialog is shown, because the handler awaits and the button
        /// stays clickable in the meantime.
        /// </summary>
        bool IsOrderUpload_opn = false;
        bool IsOrderDownload_opn = false;

        
        #endregion

        public K_SynkLines(MainWindow _parent, Int64 _lineID, DataBaseClass _shild, sql_lr4.SQL_Data _sql, Settings _param)
        {
            this.mParent = _parent;
            this.LineID = _lineID;
            this.mShild = _shild;
            this.mSql = _sql;
            this.mParam = _param;
            InitializeComponent();
            this.Owner = _parent;

            // Устанавливаем ширину окна в процентах от ширины экрана
            Screen screen = this.Screens.Primary;
            // If no primary screen is reported, the size and position defined in the markup stay
            // in effect.
            if (screen != null)
            {
                var screenBounds = screen.Bounds;
                // For example, a 1920x1080 primary screen gives a window 480 wide and about 469.6
                // high.
                double Loc_windowWidth = screenBounds.Width / 4;
                double Loc_windowHeight = screenBounds.Height/2.3;

                this.Width = Loc_windowWidth;
                this.Height = Loc_windowHeight;

                var parentBounds = _parent.Bounds;
                var loc_parentPos = _parent.Position;
                // Centers the window on the parent; for example, a parent at X 100 that is 1200
                // wide with a 480-wide window gives X = 100 + (1200 - 480) / 2 = 460.
                this.Position = new Avalonia.PixelPoint(
                    (int)(loc_parentPos.X + (parentBounds.Width - Loc_windowWidth) / 2),
                    (int)(loc_parentPos.Y + (parentBounds.Height - Loc_windowHeight) / 2)
                );                
            }
            this.EnableEscapeClose(this.mParent);

        }

        private void Cancel_Clicked(object? sender, RoutedEventArgs args)
        {
            this.Close();
        }

        private async void UpdateExternalDB_Clicked(object? sender, RoutedEventArgs args)
        {
            // The window stays open on cancel or on any failure and closes only when the update
            // returns true.
            var success = await UpdateExternalDB();
            if (success)
            {
                this.Close();
            }
        }
        private async Task<bool> UpdateExternalDB()
        {
            ConsoleOut.WriteLine("UpdateExternalDB_Clicked");
            // Both objects are checked before the user is asked, so an unusable data layer ends
            // the action at once.
            if (this.mShild == null || this.mSql == null)
            {
                Common_Class.MessageBoxShow(this.mParent, "Ошибка БД (mShild==null)");
                ConsoleOut.WriteLine("Ошибка БД (mShild==null)");
                return false;
            }

            var LoctQuestion = await Common_Class.MessageBoxShowAsync(this.mParent, "Обновить списки продуктов и этикеток на внешнем устройстве? Индексы таблиц могут быть измененны.", "Синхронизация БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);

            // Any answer other than Yes, including closing the box, cancels without touching the
            // database.
            if (LoctQuestion != K_MessageBox.MessageBoxResult.Yes)
            {
                ConsoleOut.WriteLine("Отменено");
                return false;
            }
            if (this.mShild.lines == null)
            {
                Common_Class.MessageBoxShow(this.mParent, "Список линий не загружен");
                return false;
            }

            LineInfoClass? se = null;
            // The first entry whose LineId matches is used.
            foreach (var loc_line in this.mShild.lines)
                if (loc_line.LineId == this.LineID)
                {
                    se = loc_line;
                    break;
                }
            if (se == null)
            {
                Common_Class.MessageBoxShow(this.mParent, "Номер линии не найден в списке");
                return false;
            }

            // The update is called synchronously on the UI thread, and its result carries the
            // success flag, an error text and the list of unrelinked orders.
            var syncResult = this.mSql.UpdateLineReferenceData(se);
            if (!syncResult.Success)
            {
                Common_Class.MessageBoxShow(
                    this.mParent,
                    syncResult.ErrorMessage,
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.Ok,
                    K_MessageBox.MessageBoxType.Error);
                ConsoleOut.WriteLine(syncResult.ErrorMessage);
                return false;
            }

            // Unrelinked orders still count as success: the warning is shown and true is returned,
            // so the window closes.
            if (syncResult.MissingOrders.Count > 0)
            {
                var loc_message = "Справочники обновлены, но часть заказов не удалось перепривязать к продуктам:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, syncResult.MissingOrders);
                Common_Class.MessageBoxShow(
                    this.mParent,
                    loc_message,
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.Ok,
                    K_MessageBox.MessageBoxType.Warning);
            }
            else
            {
                Common_Class.MessageBoxShow(
                    this.mParent,
                    "Синхронизация БД выполнена успешно",
                    "Синхронизация БД",
                    K_MessageBox.MessageBoxButtons.Ok,
                    K_MessageBox.MessageBoxType.Success);
            }

            return true;
        }

        private async void OrderUpload_Clicked(object? sender, RoutedEventArgs args)
        {
            // A click while the dialog is already open is ignored.
            if (IsOrderUpload_opn) return;
            K_SendTasksData loc_dlg = new K_SendTasksData(this.mParent, this.LineID, this.mShild, this.mSql, this.mParam);
            IsOrderUpload_opn = true;
            await loc_dlg.ShowDialog(this.mParent);
            IsOrderUpload_opn = false;
            // This window closes once the dialog returns, whatever happened inside it.
            this.Close();
        }
        /// <summary>
        /// Выгрузка этикеток с внешнего устройства
        /// </summary>
        private async void DownloadResults_Clicked(object? sender, RoutedEventArgs args)
        {
            // Same guard as for upload, but it uses its own flag, so the upload and download
            // dialogs are tracked separately.
            if (IsOrderDownload_opn) return;
            K_GetTasksData loc_dlg = new K_GetTasksData(this.mParent, this.LineID, this.mShild, this.mSql, this.mParam);
            IsOrderDownload_opn = true;
            await loc_dlg.ShowDialog(this.mParent);
            IsOrderDownload_opn = false;
            this.Close();
        }
    }
}
