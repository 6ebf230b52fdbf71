/*
 * Shows the ten extra order fields as label-and-textbox rows built in code, and keeps the boxes in
 * fields so Ok_Clicked can read them back. fields[i] is tied to OrderField{i+1} both when
 * GetFields fills the boxes and when Ok_Clicked writes them back. The two mappings must stay in
 * the same order.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace lable_redo_v4.Views
{
    /// <summary>
    /// Edits an order's extra fields OrderField1..OrderField10 on a copy. The caller reads mOrder
    /// however the window closed; OK writes the boxes into it, Cancel leaves the copy as it came.
    /// </summary>
    public partial class K_OrderDopParam : Window
    {
        public OrderClass mOrder;
        /// <summary>
        /// Ten boxes, one per OrderField. Both the constructor's loop and Ok_Clicked's fixed
        /// indexes 0 to 9 rely on this length.
        /// </summary>
        private readonly TextBox[] fields = new TextBox[10];

        public K_OrderDopParam(MainWindow parent, OrderClass order)
        {
            InitializeComponent();
            mOrder = order.Copy();
            string[] values = GetFields(mOrder);
            for (int i = 0; i < fields.Length; i++)
            {
                // The label column takes 0.3 of the width given to the box column.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("0.3*,*") };
                row.Children.Add(new TextBlock { Text = $"Поле {i + 1}:", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                fields[i] = new TextBox { Text = values[i], Margin = new Avalonia.Thickness(0, 2) };
                Grid.SetColumn(fields[i], 1);
                row.Children.Add(fields[i]);
                dopparam_fields.Items.Add(row);
            }
        }

        private static string[] GetFields(OrderClass o) =>
            [o.OrderField1, o.OrderField2, o.OrderField3, o.OrderField4, o.OrderField5,
             o.OrderField6, o.OrderField7, o.OrderField8, o.OrderField9, o.OrderField10];

        private void Ok_Clicked(object? sender, RoutedEventArgs args)
        {
            // An empty or null box is stored as an empty string, never as null.
            mOrder.OrderField1 = fields[0].Text ?? "";
            mOrder.OrderField2 = fields[1].Text ?? "";
            mOrder.OrderField3 = fields[2].Text ?? "";
            mOrder.OrderField4 = fields[3].Text ?? "";
            mOrder.OrderField5 = fields[4].Text ?? "";
            mOrder.OrderField6 = fields[5].Text ?? "";
            mOrder.OrderField7 = fields[6].Text ?? "";
            mOrder.OrderField8 = fields[7].Text ?? "";
            mOrder.OrderField9 = fields[8].Text ?? "";
            mOrder.OrderField10 = fields[9].Text ?? "";
            Close();
        }

        private void Cancel_Clicked(object? sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
