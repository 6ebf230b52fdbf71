/*
 * Shows the project's orders in a grid held by F_TaskWindowViewModel. When an order is selected,
 * it also shows that order's full parameter list. Orders are read into the shared DataBaseClass
 * (mShild), and the grid rows are built from it. A selected row is mapped back to its OrderClass
 * by ID. Create and edit open K_CreateOrder as a dialog and reload only when it reports
 * NeedToRedraw. Delete asks first, removes the order through SQL_Data and then reloads.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using lable_redo_v4.ViewModels;
using sql_lr4;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    /// <summary>
    /// Orders panel: the project's orders, the selected order's parameters, and create, edit and
    /// delete through K_CreateOrder and SQL_Data.
    /// </summary>
    public partial class F_TaskWindow : UserControl
    {
        private readonly MainWindow mParent;
        private readonly SQL_Data? mSql;
        private readonly Settings mParam;
        private DataBaseClass mShild;
        private readonly F_TaskWindowViewModel viewModel = new F_TaskWindowViewModel();

        public F_TaskWindow(MainWindow parent, SQL_Data? sql, Settings param, DataBaseClass shild)
        {
            mParent = parent;
            mSql = sql;
            mParam = param;
            mShild = shild;
            InitializeComponent();
            // Marks the orders panel as the window MainWindow has open.
            mParent.openedWindow = Common.OpenedWindow.wTask;
            DataContext = viewModel;
            FillOrders();
        }

        private void FillOrders()
        {
            // Without a database connection, the orders already in mShild are shown. mShild is
            // passed by ref, so if ReadOrders replaces it, later lookups use the new object.
            mSql?.ReadOrders(ref mShild, false);
            mShild.orders ??= new List<OrderClass>();
            viewModel.Orders = new ObservableCollection<F_TaskWindowViewModel.OrderData>(mShild.orders.Select(o =>
                new F_TaskWindowViewModel.OrderData(o.ID, o.inWork != 0, o.isUse != 0, o.LineID, o.OrderNum, o.OrderName, o.OrderDate, ProductName(o.ProductionId))));
            // The parameter panel is emptied on every reload, because the order it showed may no
            // longer match any grid row.
            viewModel.CurrentOrders = new ObservableCollection<F_TaskWindowViewModel.CurrentOrderData>();
        }

        private string ProductName(long productionId)
        {
            // Returns an empty string when productions is null or no production has this ID.
            return mShild.productions?.FirstOrDefault(p => p.ID == productionId)?.Name ?? "";
        }

        private OrderClass? SelectedOrder()
        {
            if (task_orders.SelectedItem is not F_TaskWindowViewModel.OrderData row) return null;
            // Grid rows carry only summary values, so the full OrderClass is looked up in
            // mShild.orders by ID. The result is null when nothing is selected or the ID is gone.
            return mShild.orders.FirstOrDefault(o => o.ID == row.OrderID);
        }

        private void Orders_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            OrderClass? o = SelectedOrder();
            if (o == null)
            {
                viewModel.CurrentOrders = new ObservableCollection<F_TaskWindowViewModel.CurrentOrderData>();
                return;
            }
            // Weights are divided by 1000 before display, so a stored WeightTotal of 12500 shows
            // as 12.5. Every other value is shown through ToString as it is.
            viewModel.CurrentOrders = new F_TaskWindowViewModel.CurrentOrderDataFactory().Create(
                o.ID.ToString(), o.LineID.ToString(), o.OrderNum.ToString(), o.OrderName, o.inWork.ToString(), o.OrderDate,
                ProductName(o.ProductionId), o.BoxTotal.ToString(), (o.WeightTotal / 1000.0F).ToString(), o.ItemsInBox.ToString(),
                (o.WeightBoxMax / 1000.0F).ToString(), o.BoxInPalett.ToString(), o.ItemsCount.ToString(), (o.WeightCurrent / 1000.0F).ToString(),
                o.BoxCount.ToString(), o.PalettCount.ToString(), (o.WeightPallett / 1000.0F).ToString(), o.isUseOrderDate.ToString(),
                o.Customer, o.Serial, o.isUse.ToString(), o.isPrint.ToString(), o.isClosed.ToString(), o.Batch,
                o.CustomEAN13, o.OrderGTIN, o.CustomITF14, o.OrderField1, o.OrderField2, o.OrderField3, o.OrderField4,
                o.OrderField5, o.OrderField6, o.OrderField7, o.OrderField8, o.OrderField9, o.OrderField10);
        }

        private async void CreateOrder_Clicked(object? sender, RoutedEventArgs args)
        {
            // Passes null instead of an order ID, whereas EditOrder_Clicked passes the selected
            // order's ID.
            var win = new K_CreateOrder(null, mShild, mSql, mParam, mParent);
            await win.ShowDialog(mParent);
            if (win.NeedToRedraw) FillOrders();
        }

        private async void EditOrder_Clicked(object? sender, RoutedEventArgs args)
        {
            OrderClass? o = SelectedOrder();
            if (o == null) return;
            var win = new K_CreateOrder(o.ID, mShild, mSql, mParam, mParent);
            await win.ShowDialog(mParent);
            if (win.NeedToRedraw) FillOrders();
        }

        private async void DeleteOrder_Clicked(object? sender, RoutedEventArgs args)
        {
            OrderClass? o = SelectedOrder();
            // Deleting needs a database connection; without one, the button does nothing.
            if (o == null || mSql == null) return;
            var answer = await Common_Class.MessageBoxShowAsync(mParent, $"Удалить задание \"{o.OrderName}\"?", "Удаление задания", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (answer != MessageBoxResult.Yes) return;
            if (!mSql.DeleteOrder(o.ID, false))
            {
                Common_Class.MessageBoxShow(mParent, "Не удалось удалить задание.", "Удаление задания", MessageBoxButtons.Ok, MessageBoxType.Error);
            }
            // Reloads whether or not the delete succeeded, so the grid shows what the database now
            // holds.
            FillOrders();
        }
    }
}
