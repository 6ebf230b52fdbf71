/*
 * Lists the orders stored in one production line's own database and copies the collected results
 * of the chosen ones into the main database. The constructor sizes the window, titles it and calls
 * FillOrdersToSend, which connects to the line's database and fills the view model's Orders with
 * one row per order. GetData_Clicked reopens that connection and re-reads the orders. For each
 * checked row, it clears or keeps results the main database already holds for that order, gathers
 * the line's results, and writes them through mSql in batches of at most 100. The line's
 * connection details are looked up by LineID in mShild.lines by both methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using lable_redo_v4.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static lable_redo_v4.ViewModels.K_UnloadTasksViewModel;
using sql_lr4;
using Avalonia.Threading;

namespace lable_redo_v4.Views
{
    public partial class K_GetTasksData : Window
    {
        /// <summary>
        /// Owner window, also used as the parent of every message box and as a second target for
        /// the wait cursor.
        /// </summary>
        private MainWindow mParent;
        private long LineID;
        /// <summary>
        /// Main-database model; its lines list supplies the connection details of the line whose id
        /// equals LineID.
        /// </summary>
        private DataBaseClass mShild;
        /// <summary>
        /// Connection to the main database; GetData_Clicked checks and deletes existing results and
        /// writes new ones through it.
        /// </summary>
        private SQL_Data mSql;
        private Settings mParam;
        /// <summary>
        /// Rows built by FillOrdersToSend; cleared at the start of each fill and then copied into
        /// the view model.
        /// </summary>
        private List<UnloadOrderData> listDataOrders = new List<UnloadOrderData>();        
        /// <summary>
        /// Model read from the line's database, replaced on each fill and on each unload.
        /// </summary>
        private DataBaseClass extShild;

        public K_GetTasksData(MainWindow _parent, long _lineID, DataBaseClass _shild, SQL_Data _sql, Settings _param)
        {
            mParent = _parent;
            LineID = _lineID;
            mShild = _shild;
            mSql = _sql;
            mParam = _param;            
            InitializeComponent();            
            // The view model must exist before FillOrdersToSend runs, because that method hands
            // its rows to vm.Orders.
            DataContext = new K_UnloadTasksViewModel();
            Owner = _parent;

            // When a primary screen is known, the window takes two thirds of its width and half
            // its height and is centred on the parent; on a 1920x1080 screen that is 1280x540.
            var s = this.Screens.Primary;
            if (s != null)
            {
                var a = s.Bounds;
                var w = a.Width / 1.5;
                var h = a.Height / 2;
                this.Width = w;
                this.Height = h;
                this.Position = new PixelPoint(
                            (int)(_parent.Position.X + (_parent.Bounds.Width - w) / 2),
                            (int)(_parent.Position.Y + (_parent.Bounds.Height - h) / 2));
            }

            unload_heading.Text = "Получение данных с линии №" + LineID.ToString();
            FillOrdersToSend();
            Views.WindowExtensions.EnableEscapeClose(this, mParent);
        }

        /// <summary>
        /// Returns without filling anything if mShild, its orders or its lines are missing. On any
        /// exception it shows the message and queues a close on the UI thread, yet still publishes
        /// whatever rows were built before the failure.
        /// </summary>
        private void FillOrdersToSend()
        {
            SqlTypes dbType = SqlTypes.None;
            string dbServer = "";
            string dbUser = "";
            string dbPwd = "";
            string dbName = "";
            string strErr = "";

            if (mShild ==  null) return;
            if (mShild.orders == null) return;
            if (mShild.lines == null) return;

            listDataOrders.Clear();
            try
            {
                // Every line is scanned, so if several share LineID the last one's settings win;
                // if none match, the connection is built from empty strings and SqlTypes.None.
                // TypeDB is compared case-insensitively, and any value other than MSSQL or PGSQL
                // selects MySQL.
                for (int i = 0; i < mShild.lines.Count; i++)
                {
                    if (mShild.lines[i].LineId == LineID)
                    {
                        dbType = mShild.lines[i].TypeDB.ToUpper() == "MSSQL" ? SqlTypes.MSSQL :
                                mShild.lines[i].TypeDB.ToUpper() == "PGSQL" ? SqlTypes.PgSQL : SqlTypes.MySQL;
                        dbServer = mShild.lines[i].IP_Address;
                        dbName = mShild.lines[i].DBase.ToLower();
                        dbUser = mShild.lines[i].Login;
                        dbPwd = mShild.lines[i].Pwd;
                    }
                }
                var sql = new SQL_Data(mParent, dbServer, dbName, dbUser, dbPwd, dbType);
                if (sql == null) throw new Exception("Ошибка подключения к базе данных линии.");                

                // RestoreData loads the line's model, and ReadOrders then fills its orders; a null
                // model or null orders list is turned into an exception so the catch below handles
                // it.
                extShild = sql.RestoreData(out strErr);
                if (extShild == null) throw new Exception("Ошибка подключения к базе данных линии.");
                sql.ReadOrders(ref extShild, false);
                if (extShild.orders == null) throw new Exception("Ошибка получения заданий из БД.");
                foreach (var p in extShild.orders)
                {
                    var pn = "";
                    // The production name is found by matching ProductionId, keeping the last
                    // match and staying empty when none matches.
                    if (extShild != null && extShild.productions != null)
                        foreach (var pr in extShild.productions)
                            if (pr.ID == p.ProductionId) pn = pr.Name;
                    var frc = sql.GetResultCounters(p.UniqueId);
                    // The count column is the sum of the four result counters as text, for example
                    // 10 results, 2 rejects, 3 boxes and 1 pallet give "16". When no counters come
                    // back, a single letter is shown instead of a number.
                    string cnt = (frc != null) ? (frc.Result + frc.Reject + frc.Boxes + frc.Palletts).ToString() : "Е";
                    listDataOrders.Add(new UnloadOrderData
                    (
                        p.ID, p.OrderNum, p.OrderName, pn, cnt.ToString()
                    ));
                }
            }
            catch (Exception ex)
            {
                Common.Common_Class.MessageBoxShow(mParent, ex.Message);
                Dispatcher.UIThread.Post(() => { this.Close(); });
            }
            if (DataContext is K_UnloadTasksViewModel vm)
            {
                // A new collection is assigned rather than the existing one being edited, so the
                // view sees a replaced Orders property.
                vm.Orders = new (listDataOrders);
            }            
        }

        private void Cancel_Clicked(object? sender, RoutedEventArgs args)
        {
            this.Close();
        }

        /// <summary>
        /// The window closes only when the unload runs to completion. Early returns after a user
        /// refusal, a failed delete, no data or a caught exception leave it open.
        /// </summary>
        private async void GetData_Clicked(object? sender, RoutedEventArgs args)
        {
            if (mSql == null || mShild == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Нет подключения к БД", "Выгрузка");
                return;
            }            
            SqlTypes dbType = SqlTypes.None;
            string dbServer = "";
            string dbUser = "";
            string dbPwd = "";
            string dbName = "";
            if (DataContext is K_UnloadTasksViewModel vm)
            {
                // Both wait cursors are reset when the using blocks are left, including by a
                // return or an exception.
                using (CursorHelper.SetWaitCursor(this))
                using (CursorHelper.SetWaitCursor(mParent))
                {
                    // Gives the UI thread a chance to show the wait cursor before the database
                    // calls that follow run on it.
                    await Task.Yield();
                    try
                    {
                    // Numbers of the rows ticked for unload; these are later matched against
                    // OrderNum of the orders read from the line.
                    List<int> selectedIdsList = new List<int>();
                    foreach (K_UnloadTasksViewModel.UnloadOrderData p in vm.Orders)
                        if (p.Unload) selectedIdsList.Add(p.Num);                    
                    int[] selectedIds = selectedIdsList.ToArray();
                    // Line settings are re-read from the main database before connecting, so edits
                    // made since the window opened are used; a null result becomes an empty list,
                    // which leaves the connection settings empty.
                    mShild.lines = mSql.ReadLineInfo() ?? new List<LineInfoClass>();

                    if (mShild == null) return;
                    if (mShild.lines == null) return;
                    for (int i = 0; i < mShild.lines.Count; i++)
                    {
                        if (mShild.lines[i].LineId == LineID)
                        {
                            dbType = mShild.lines[i].TypeDB.ToUpper() == "MSSQL" ? SqlTypes.MSSQL :
                                    mShild.lines[i].TypeDB.ToUpper() == "PGSQL" ? SqlTypes.PgSQL : SqlTypes.MySQL;
                            dbServer = mShild.lines[i].IP_Address;
                            dbName = mShild.lines[i].DBase.ToLower();
                            dbUser = mShild.lines[i].Login;
                            dbPwd = mShild.lines[i].Pwd;
                        }
                    }
                    var extSql = new SQL_Data(mParent, dbServer, dbName, dbUser, dbPwd, dbType);
                    if (extSql == null) throw new Exception("Ошибка подключения к базе данных линии.");
                    // Unlike FillOrdersToSend, the line's orders are read into a fresh empty model
                    // rather than one produced by RestoreData.
                    extShild = new DataBaseClass();
                    if (extShild == null) throw new Exception("Ошибка подключения к базе данных линии.");
                    extSql.ReadOrders(ref extShild, false);
                    if (extShild.orders == null) throw new Exception("Ошибка получения заданий из БД.");
                    List<FullResults_Class> fullResult = new ();

                    foreach (var od in extShild.orders)
                    {
                        if (selectedIds.Contains(od.OrderNum))
                        {
                            // Results already held in the main database for the same UniqueId are
                            // checked first.
                            var tmp = mSql.GetFullResults(od.UniqueId) ?? new FullResults_Class();
                            if (tmp.GetFullCount() > 0)
                            {
                                var res = await Common.Common_Class.MessageBoxShowAsync(
                                    mParent, $@"По заказу {od.OrderNum} уже есть выгруженные данные. Удалить выгруженные данные?",
                                    "Выгрузка", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);
                                // Answering No stops the whole unload. Because writing happens
                                // only after this loop, nothing is written then, though results
                                // deleted for earlier orders in this pass stay deleted.
                                if (res == K_MessageBox.MessageBoxResult.Yes)
                                {
                                    // A negative return from the delete is treated as failure and
                                    // ends the unload before any writing.
                                    long i = mSql.DeleteFullResults(od.UniqueId);
                                    if (i < 0)
                                    {
                                        Common.Common_Class.MessageBoxShow(mParent, $@"Ошибка удаление результатов",
                                            "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                                        return;
                                    }
                                }
                                else
                                {
                                    Common.Common_Class.MessageBoxShow(mParent, $@"Прервано пользователем",
                                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                                    return;
                                }
                            }
                            // Only orders whose line results contain at least one record are
                            // queued; an empty set only produces a warning and the loop goes on.
                            var fr = extSql.GetFullResults(od.UniqueId) ?? new FullResults_Class();
                            if (fr.GetFullCount() > 0)
                            {
                                fullResult.Add(fr);
                            }
                            else
                            {
                                await Common.Common_Class.MessageBoxShowAsync(mParent, $@"По заказу {od.OrderNum} нет данных",
                                    "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Warning, true);
                            }
                        }
                    }
                    // Reached when no selected order had data, including when nothing was ticked.
                    if (fullResult.Count <= 0)
                    {
                        Common.Common_Class.MessageBoxShow(mParent, $@"Нет данных для выгрузки",
                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Warning);
                        return;
                    }
                    int rowcount = 0;
                    // Each order's four lists are written one after another, each in slices of at
                    // most 100 records. For example, 250 results go out as 100, 100 and 50; a
                    // single remaining record is added on its own, which yields the same one-item
                    // slice.
                    foreach (FullResults_Class frc in fullResult)
                    {
                        rowcount = 0;
                        if (frc.listResults.Count > 0)
                        {
                            while (rowcount < frc.listResults.Count)
                            {
                                int total = frc.listResults.Count - rowcount;
                                List<Results> listAdd = new ();
                                if (total == 1)
                                    listAdd.Add(frc.listResults[rowcount++]);
                                else
                                {
                                    listAdd.AddRange(frc.listResults.GetRange(rowcount, Math.Min(total, 100)));
                                    rowcount += Math.Min(total, 100);
                                }
                                // A failed batch shows an error and is logged, but the loop moves
                                // on to the next batch and the run still ends with the completion
                                // message.
                                var isWritten = mSql.WriteResultThread(mParam, listAdd);
                                if (isWritten == false)
                                {                            
                                    await Common.Common_Class.MessageBoxShowAsync(mParent, $@"Ошибка записи результатов для заказа",
                                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error, true);
                                    Common.ConsoleOut.WriteLine($@"Ошибка записи результатов для заказа");
                                }
                                else
                                    Common.ConsoleOut.WriteLine($@"Записано результатов для заказа {listAdd.Count} записей");
                            }
                        }
                        // The index is reset before each list, because all four loops share the
                        // same counter.
                        rowcount = 0;
                        if (frc.listRejects.Count > 0)
                        {
                            while (rowcount < frc.listRejects.Count)
                            {
                                int total = frc.listRejects.Count - rowcount;
                                List<Rejecting> listAdd = new ();
                                if (total == 1)
                                    listAdd.Add(frc.listRejects[rowcount++]);
                                else
                                {
                                    listAdd.AddRange(frc.listRejects.GetRange(rowcount, Math.Min(total, 100)));
                                    rowcount += Math.Min(total, 100);
                                }
                                var isWritten = mSql.WriteRejectThread(mParam, listAdd);
                                if (isWritten == false)
                                {
                                    await Common.Common_Class.MessageBoxShowAsync(mParent, $@"Ошибка записи отбраковок для заказа",
                                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error, true);
                                    Common.ConsoleOut.WriteLine($@"Ошибка записи отбраковок для заказа");
                                }
                                else
                                    Common.ConsoleOut.WriteLine($@"Записано отбраковок для заказа {listAdd.Count} записей");
                            }
                        }
                        rowcount = 0;
                        if (frc.listBoxes.Count > 0)
                        {
                            while (rowcount < frc.listBoxes.Count)
                            {
                                int total = frc.listBoxes.Count - rowcount;
                                List<ResultBox> listAdd = new ();
                                if (total == 1)
                                    listAdd.Add(frc.listBoxes[rowcount++]);
                                else
                                {
                                    listAdd.AddRange(frc.listBoxes.GetRange(rowcount, Math.Min(total, 100)));
                                    rowcount += Math.Min(total, 100);
                                }
                                // Boxes and, below, pallets are written with an extra true
                                // argument, unlike results and rejects.
                                var isWritten = mSql.WriteResBoxesThread(mParam, listAdd, true);
                                if (isWritten == false)
                                {
                                    await Common.Common_Class.MessageBoxShowAsync(mParent, $@"Ошибка записи коробов для заказа",
                                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error, true);
                                    Common.ConsoleOut.WriteLine($@"Ошибка записи коробов для заказа");
                                }
                                else
                                    Common.ConsoleOut.WriteLine($@"Записано коробов для заказа {listAdd.Count} записей");
                            }
                        }
                        rowcount = 0;
                        if (frc.listPallett.Count > 0)
                        {
                            while (rowcount < frc.listPallett.Count)
                            {
                                int total = frc.listPallett.Count - rowcount;
                                List<ResultPallett> listAdd = new ();
                                if (total == 1)
                                    listAdd.Add(frc.listPallett[rowcount++]);
                                else
                                {
                                    listAdd.AddRange(frc.listPallett.GetRange(rowcount, Math.Min(total, 100)));
                                    rowcount += Math.Min(total, 100);
                                }
                                var isWritten = mSql.WriteResPallettThread(mParam, listAdd, true);
                                if (isWritten == false)
                                {
                                    await Common.Common_Class.MessageBoxShowAsync(mParent, $@"Ошибка записи палет для заказа",
                                        "Выгрузка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error, true);
                                    Common.ConsoleOut.WriteLine($@"Ошибка записи палет для заказа");
                                }
                                else
                                    Common.ConsoleOut.WriteLine($@"Записано палет для заказа {listAdd.Count} записей");
                            }
                        }
                    }
                    // Reached after all queued orders are processed, even if some batches failed
                    // to write; the window then closes below.
                    Common.Common_Class.MessageBoxShow(mParent, "Загрузка завершена", "Выгрузка",
                                        K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                    }
                    catch (Exception ex)
                    {
                        // A failed connection or read ends the unload with its message; the window stays open.
                        Common.Logging.LogCatch(ex, "GetData_Clicked");
                        // The exception is logged before the user sees it.
                        Common.Common_Class.MessageBoxShow(mParent, ex.Message, "Выгрузка",
                                        K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                        return;
                    }
                }
            }
            this.Close();
        }
    }
}
