/*
 * Lists the open orders for one line from the local database and copies the ticked ones into that
 * line's own database. The constructor stores the parent window, local data holder, SQL connection
 * and settings, then sizes and centres itself over the parent. It then calls FillOrdersToSend,
 * which reloads the orders and fills the view model's Orders collection. SendData_Clicked reads
 * the ticks from that collection and refreshes UUIDs locally. It then resolves the line's
 * connection and database type, checks version and line state remotely, and writes each selected
 * order whose UniqueId is not already there.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using lable_redo_v4.ViewModels;
using sql_lr4;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4.Views
{
    public partial class K_SendTasksData : Window
    {
        /// <summary>
        /// Owner of this window and of every message box and the wait cursor shown here.
        /// </summary>
        private MainWindow mParent;
        /// <summary>
        /// Used both to filter local orders and to look up the line's connection details in
        /// mShild.lines.
        /// </summary>
        private Int64 LineID;
        /// <summary>
        /// Passed by ref to ReadOrders, so the call may refresh or replace the caller's data
        /// holder.
        /// </summary>
        private DataBaseClass? mShild;
        private SQL_Data? mSql; 
        private Settings mParam; 

        /// <summary>
        /// Rebuilt on each fill and then copied into a new ObservableCollection for the view model.
        /// </summary>
        private List<K_UnloadTasksViewModel.UnloadOrderData> listDataOrders = new List<K_UnloadTasksViewModel.UnloadOrderData>();

        public K_SendTasksData(MainWindow _parent, Int64 _lineID, DataBaseClass _shild, SQL_Data _sql, Settings _param)
        {
            mParent = _parent;
            LineID = _lineID;
            mShild = _shild;  
            mSql = _sql;
            mParam = _param;
            InitializeComponent();

            // The view model has to be set before FillOrdersToSend, which only publishes rows when
            // DataContext is a K_UnloadTasksViewModel.
            this.DataContext = new K_UnloadTasksViewModel();

            this.Owner = _parent;
            var screen = Screens.Primary;
            if (screen is not null)
            {
                var screenBounds = screen.Bounds;
                // Example: on a 1920x1080 screen the window is 1280x540; with the parent at X=100
                // and 1600 wide, X = 100 + (1600 - 1280) / 2 = 260.
                var width = screenBounds.Width / 1.5;
                var height = screenBounds.Height / 2;
                this.Width = width;
                this.Height = height;
                this.Position = new Avalonia.PixelPoint(
                    (int)(_parent.Position.X + (_parent.Bounds.Width - width) / 2),
                    (int)(_parent.Position.Y + (_parent.Bounds.Height - height) / 2)
                );
            }

            unload_heading.Text = "Отправить данные на линию № " + LineID.ToString();

            // Runs after InitializeComponent so the heading and list controls already exist.
            FillOrdersToSend();

            this.EnableEscapeClose(mParent);

        }

        private void FillOrdersToSend()
        {
            // Without local orders nothing is read and the list stays as it was.
            if (mShild?.orders == null) return;

            listDataOrders.Clear();

            bool readOrders = false;
            // The wait cursor is reverted when the using block ends, before any error box appears.
            using (CursorHelper.SetWaitCursor(mParent))
            {
                if (mSql != null) 
                    readOrders = mSql.ReadOrders(ref mShild, false);  
            }
            if (!readOrders)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Ошибка БД!");
                return;
            }

            // Each order scans every production, and the last production with a matching ID
            // supplies the name. If none matches, the name stays empty.
            foreach (var it in mShild.orders)
            {
                var prodName = "";
                if (mShild != null && mShild.productions != null)
                    foreach (var prodIt in mShild.productions)
                    {
                        if (prodIt.ID == it.ProductionId)
                            prodName = prodIt.Name;
                    }

                // Only orders of this line that are neither closed nor in work, with both flags
                // equal to 0, are offered.
                if (it.LineID == LineID && it.isClosed == 0 && it.inWork == 0)
                    listDataOrders.Add(new K_UnloadTasksViewModel.UnloadOrderData(it.ID, it.OrderNum, it.OrderName, prodName));
            }

            if (DataContext is K_UnloadTasksViewModel viewModel)
            {
                // Replacing the whole collection lets bindings pick up the new list at once.
                viewModel.Orders = new System.Collections.ObjectModel.ObservableCollection<K_UnloadTasksViewModel.UnloadOrderData>(listDataOrders);
            }

        }


        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            this.Close();
        }

        /// <summary>
        /// The message boxes inside the loop are awaited, so each per-order warning is dismissed
        /// before the next order is written.
        /// </summary>
        async private void SendData_Clicked(object sender, RoutedEventArgs args)
        {
            if(mShild == null || mShild.orders == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Задания не заданы");
                return;
            }

            if (DataContext is K_UnloadTasksViewModel viewModel)
            {
                //Get Selected
                List<int> selectedIdsList = new List<int>();
                // Rows with Unload set contribute their Num, which is later compared with OrderNum
                // of the local orders.
                foreach (var it in viewModel.Orders)
                {
                    if (it.Unload)
                        selectedIdsList.Add(it.Num);
                }
                var selectedIds = selectedIdsList.ToArray();


                if (mSql == null)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Не задана БД");
                    return;
                }
                // UUIDs are refreshed and data restored locally before any remote connection, so
                // the GUID comparison below uses current local values.
                if(!mSql.UpdateAllUUIDs())
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Ошибка обновления UUID (1)");
                    Common.ConsoleOut.WriteLine(@"Ошибка обновления UUID (1)");
                    return;
                }

                string err;
                // A null result counts as failure; the error text in err is not shown.
                if (mSql.RestoreData(out err) == null)
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Ошибка обновления UUID (1)");
                    Common.ConsoleOut.WriteLine(@"Ошибка обновления UUID (1)");
                    return;
                }
                

                if (mShild.lines == null) return;
                LineInfoClass mLine = new LineInfoClass(0);
                // When no line has this ID, mLine keeps the object constructed with 0, and the
                // LineId check below stops the send.
                LineInfoClass? line = mShild.lines.FirstOrDefault(l => l.LineId == LineID);
                if (line != null) mLine = line;

                if (mLine.LineId <= 0)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Номер линии не найден в списке");
                    return;
                }

                var mType = SqlTypes.None;
                // Upper-casing makes the match case-insensitive, so "PgSql" maps to PgSQL. SQLite
                // targets are refused, and any other value stops with a message.
                switch (mLine.TypeDB.ToUpper())
                {
                    case "MSSQL":
                        mType = SqlTypes.MSSQL;
                        break;
                    case "PGSQL":
                        mType = SqlTypes.PgSQL;
                        break;
                    case "SQLITE":
                        Common.Common_Class.MessageBoxShow(mParent, @"Обновление БД SQLite невозможно");
                        Common.ConsoleOut.WriteLine(@"Обновление БД SQLite невозможно");
                        return;
                    default:
                        Common.Common_Class.MessageBoxShow(mParent, @"Не определен тип БД");
                        Common.ConsoleOut.WriteLine(@"Не определен тип БД: " + mLine.TypeDB);
                        return;
                }

                Common.ConsoleOut.WriteLine(@"Start DB: " + mLine.TypeDB);
                // The database name is lowercased before connecting.
                var extSQL = new SQL_Data(mParent, mLine.IP_Address, mLine.DBase.ToLower(), mLine.Login, mLine.Pwd, mType);

                // A negative version means the connection failed. A version of 0 means the device
                // database needs an update, which the user must confirm below before CheckDB runs.
                var currentversion = extSQL.CheckVersion();
                if (currentversion < 0)
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Ошибка подключения к БД");
                    Common.ConsoleOut.WriteLine(@"Ошибка подключения к БД");
                    return;
                }

                // A negative result means the line is missing in the remote database, and 1 means
                // it is in work; both stop the sync.
                if (extSQL.GetLineWork(mLine.LineId) < 0)
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Линия не найдена в БД");
                    Common.ConsoleOut.WriteLine(@"Линия не найдена в БД");
                    return;
                }
                if (extSQL.GetLineWork(mLine.LineId) == 1)
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Линия в работе, синхронизация невозможна");
                    Common.ConsoleOut.WriteLine(@"Линия в работе, синхронизация невозможна");
                    return;
                }
                if (currentversion == 0)
                {
                    var res = await Common.Common_Class.MessageBoxShowAsync(mParent, @"Требуется обновление БД на устройстве. Продолжить?", "Синхронизация БД", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);
                    if (res != K_MessageBox.MessageBoxResult.Yes)
                    {
                        Common.Common_Class.MessageBoxShow(mParent, @"Прервано пользователем.", "Синхронизация БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                        return;
                    }
                    if (!extSQL.CheckDB())
                    {
                        Common.Common_Class.MessageBoxShow(mParent, @"Ошибка подключения к БД");
                        Common.ConsoleOut.WriteLine(@"Ошибка подключения к БД");
                        return;
                    }
                    Common.ConsoleOut.WriteLine(@"Check DB Ok");
                }

                DataBaseClass extShild = new DataBaseClass();
                // A full read of the remote orders, whose UniqueId values are collected to detect
                // orders already on the line.
                bool readRes = extSQL.ReadOrders(ref extShild, false); //полное чтение заданий
                List<Guid> extOrdersGuids = new List<Guid>();
                if (extShild.orders != null)
                {
                    foreach(var it in extShild.orders)
                    {
                        extOrdersGuids.Add(it.UniqueId);
                    }
                }
                
                if (!readRes)
                {
                    Common.Common_Class.MessageBoxShow(mParent, @"Ошибка получения списка заданий внешней БД");
                    Common.ConsoleOut.WriteLine(@"Ошибка получения списка заданий внешней БД");
                    return;
                }

                //Поиск заданий
                List<OrderClass> ordersToUpdate = new List<OrderClass>();
                // Picks the local orders whose OrderNum appears among the selected values.
                for (int i = 0; i < mShild.orders.Count; i++)
                {
                    if (selectedIds.Contains(mShild.orders[i].OrderNum))
                    {
                        ordersToUpdate.Add(mShild.orders[i]);
                    }
                }

                foreach(var it in ordersToUpdate)
                {

                    // An order already present remotely is skipped with a warning, and the loop
                    // continues with the rest.
                    if(extOrdersGuids.Contains(it.UniqueId))
                    {
                        await Common.Common_Class.MessageBoxShowAsync(mParent, string.Format("Задание {0} уже есть на линии. Выгрузка задания пропущена.", it.OrderName), "Выгрузка заданий", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Warning);
                        continue;
                    }

                    // A copy is sent rather than the local object. A result of 0 or less shows an
                    // error, and the loop still continues.
                    var u = extSQL.UpdateOrders(it.Copy(true), true);
                    if (u <= 0)
                        await Common.Common_Class.MessageBoxShowAsync(mParent, string.Format("Ошибка записи задания. Выгрузка задания пропущена.", it.OrderName), "Выгрузка заданий", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                }

                // Shown once after the loop, whether or not some orders were skipped or failed.
                Common.Common_Class.MessageBoxShow(mParent, @"Выгрузка заданий произведена успешно", "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success);
            }

        }


    }



}
