/*
 * Lets the user create a new order or edit an existing one and writes it through the SQL layer.
 * The constructor reloads orders into the shared data holder, fills the line list and the product
 * search box from it, sets default field values, and, when an id is given, overwrites those
 * defaults from the matching order. Saving runs CheckForFill, which reloads orders again and
 * checks selections and the uniqueness of name and number. StoreWindow then builds an OrderClass
 * from the controls and passes it to UpdateOrders. Ten extra order fields live in dopParams
 * between the edit dialog and the save, and weights are stored as integers equal to the shown
 * value times 1000.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using sql_lr4;
using System.Linq;
using Common;
using Avalonia.Markup.Xaml;
using static lable_redo_v4.Views.K_MessageBox;
using Avalonia.Input;
using Avalonia.Threading;
using System.Globalization;

namespace lable_redo_v4.Views
{
    public partial class K_CreateOrder : Window
    {
        /// <summary>
        /// Shared data holder read for orders, lines and products; it is passed by ref to
        /// ReadOrders, so that call may replace the object this field refers to.
        /// </summary>
        private DataBaseClass mShild;
        private SQL_Data? mSql;
        private Settings mParam;
        private MainWindow mParent;
        /// <summary>
        /// -1 means a new order; any other value is the ID of the order being edited, and it
        /// decides both the validation branch and the ID given to the stored OrderClass.
        /// </summary>
        public long orderId = -1;

        /// <summary>
        /// Kept index-aligned with the items of the line combo box: item i shows LinesCopies[i].ID,
        /// and StoreWindow maps SelectedIndex back to a line ID through this list.
        /// </summary>
        private List<List_Copy> LinesCopies = new List<List_Copy>();
        /// <summary>
        /// ItemsSource of the product search box; each pair is a product ID and its name, and
        /// FillWindow and StoreWindow match products by the Key.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> ProductCopies = new List<KeyValuePair<long, string>>();

        /// <summary>
        /// Holds OrderField1..OrderField10 at indexes 0..9; the constructor adds the ten entries
        /// before FillWindow or the dialog index into it.
        /// </summary>
        private List<string> dopParams = new List<string>();

        /// <summary>
        /// Set to true only after a successful Save, just before the window closes.
        /// </summary>
        public bool NeedToRedraw;
        /// <summary>
        /// The last product picked in the search box, used by ProductSearch_LostFocus to undo free
        /// text that matches no product.
        /// </summary>
        private KeyValuePair<long, string>? lastSelectedProduct = null;

        public K_CreateOrder(long? _id, DataBaseClass _shild, SQL_Data? _sql, Settings _param, MainWindow _parent)
        {
            mShild = _shild;
            mSql = _sql;
            mParam = _param;
            mParent = _parent;

            InitializeComponent();
            Owner = mParent;
            // Fits the window to the working area in device-independent units, e.g. a 1920x1080
            // area at scaling 1.5 gives a max width of 1280-32=1248 and a max height of
            // 720-80=640.
            var screen = Screens.ScreenFromWindow(mParent) ?? Screens.Primary;
            if (screen != null)
            {
                var maxW = Math.Max(1, (screen.WorkingArea.Width / screen.Scaling) - 32);
                var maxH = Math.Max(1, (screen.WorkingArea.Height / screen.Scaling) - 80);
                MinWidth = Math.Min(MinWidth, maxW);
                MaxWidth = maxW;
                MaxHeight = maxH;
                Width = Math.Min(Width, maxW);
            }

            // Orders are reloaded before FillWindow looks up the edited order; without an SQL
            // connection the orders already in mShild are used.
            if (mSql != null) { mSql.ReadOrders(ref mShild, false); }
            // FillLines and FillProducts must run before FillWindow, which selects entries from
            // LinesCopies and ProductCopies; FillDefault runs first so an edited order's values
            // replace the defaults.
            FillLines();
            FillProducts();
            FillDefault();

            for (int i = 0; i < 10; i++)
            {
                dopParams.Add("");
            }

            // Edit mode: the heading and title change and orderId switches validation and storing
            // to the existing order.
            if (_id != null)
            {
                createorder_head.Text = "Редактирование задания";
                CreateOrder.Title = "Редактирование задания";
                orderId = _id.Value;
                FillWindow(orderId);
            }
            this.EnableEscapeClose(mParent, false);
        }

        private void CloseWindow_Clicked(Object sender, RoutedEventArgs args)
        {
            Close();
        }

        /// <summary>
        /// A non-empty message from CheckForFill is shown and the window stays open; otherwise the
        /// order is stored, NeedToRedraw is set and the window closes.
        /// </summary>
        private void StoreWindow_Clicked(Object sender, RoutedEventArgs args)
        {
            var res = CheckForFill();
            if (res != "")
            {
                Common.Common_Class.MessageBoxShow(mParent, res);
                return;
            }

            StoreWindow(orderId);
            NeedToRedraw = true;
            Close();
        }

        private void FillDefault()
        {
            // Today's date as a DateOnly string in the current culture; StoreWindow later parses
            // this text back with GetDateTime.
            createorder_order_date.Text = DateOnly.FromDateTime(DateTime.Now).ToString();
            createorder_is_active.IsChecked = true;
            createorder_ean128.Text = "0";
            createorder_ean13.Text = "0";
            createorder_order_weight_cur.Text = "0";
            createorder_order_weight_max.Text = "0";
            createorder_box_weight.Text = "0";
            createorder_box_weight_max.Text = "0";
            createorder_box_in_order.Text = "0";
            createorder_box_in_pallet.Text = "0";
            createorder_count_in_box.Text = "0";
            createorder_isuse_camera.IsChecked = true;
            createorder_isprint_shild.IsChecked = true;
            createorder_isuse_scale.IsChecked = true;
        }

        /// <summary>
        /// Returns an empty string when the form is valid, otherwise one message. Each failing
        /// check overwrites res, so the last failure wins: with an empty name and an empty number,
        /// the number message is returned.
        /// </summary>
        private string CheckForFill()
        {
            string res = "";
            // Orders are read again so duplicates are checked against the stored set, not the one
            // loaded when the window opened.
            if (mSql != null) { mSql.ReadOrders(ref mShild, false); }
            mShild.orders ??= new List<OrderClass>();
            // Fails when no product is selected, including when only unmatched text was typed into
            // the search box.
            if (!(createorder_product_cb.SelectedItem is KeyValuePair<long, string> pair))
            {
                res = "Продукт должен быть выбран";
            }
            if (createorder_line_cb.SelectedIndex < 0)
            {
                res = "Номер линии должен быть выбран";
            }
            if (createorder_order_name.Text == null || createorder_order_name.Text == "")
            {
                res = "Имя задания должно быть заполнено";
            }
            else
            {
                // New order: a name equal to any existing order's name is a conflict.
                if (orderId < 0)
                {
                    foreach (var item in mShild.orders)
                    {
                        if (item.OrderName == createorder_order_name.Text)
                        {
                            res = "Такое имя задания уже существует";
                        }
                    }
                }
                else
                {
                    // Finds the position of the edited order; if several share the ID, the last
                    // one is used.
                    int index_Orderds = -1;
                    for (int i = 0; i < mShild.orders.Count; i++)
                    {
                        if (mShild.orders[i].ID == orderId)
                        {
                            index_Orderds = i;
                        }
                    }

                    foreach (var item in mShild.orders)
                    {
                        // The edited order's own stored name is excluded, so keeping the name
                        // passes; if the edited order is not in the list the index stays -1 and no
                        // conflict is reported.
                        if (item.OrderName == createorder_order_name.Text && index_Orderds >= 0 && item.OrderName != mShild.orders[index_Orderds].OrderName)
                        {
                            res = "Такое имя задания уже существует";
                        }
                    }
                }
            }
            // A null Text skips this check, and TryParse then fails, giving the "must be a number"
            // message.
            if (createorder_order_num.Text == "")
            {
                res = "Номер задания должен быть заполнен";
            }
            else
            {
                if (orderId < 0)
                {
                    if (Int32.TryParse(createorder_order_num.Text, out int num))
                    {
                        foreach (var item in mShild.orders)
                        {
                            if (item.OrderNum == num)
                            {
                                res = "Такой номер задания уже существует";
                            }
                        }
                    }
                    else
                    {
                        res = "Номер задания должен быть числом";
                    }
                }
                else
                {
                    int index_Orderds = -1;
                    for (int i = 0; i < mShild.orders.Count; i++)
                    {
                        if (mShild.orders[i].ID == orderId)
                        {
                            index_Orderds = i;
                        }
                    }
                    if (Int32.TryParse(createorder_order_num.Text, out int num))
                    {
                        foreach (var item in mShild.orders)
                        {
                            // Same exclusion as for the name: a number equal to the edited order's
                            // stored number is not a conflict.
                            if (item.OrderNum == num && index_Orderds >= 0 && item.OrderNum != mShild.orders[index_Orderds].OrderNum)
                            {
                                res = "Такой номер задания уже существует";
                            }
                        }
                    }
                    else
                    {
                        res = "Номер задания должен быть числом";
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Builds a fresh OrderClass with ID 0 for a new order or the edited ID. Each control sets
        /// its property only when it is non-empty and parses; otherwise the property keeps what the
        /// OrderClass constructor gave it.
        /// </summary>
        private void StoreWindow(long orderID)
        {
            OrderClass curOrder = orderID < 0 ? new OrderClass(0) : new OrderClass(orderID);

            if (Int32.TryParse(createorder_order_num.Text, out int num))
            {
                curOrder.OrderNum = num;
            }
            if (createorder_order_name != null && createorder_order_name.Text != null && createorder_order_name.Text != "")
            {
                curOrder.OrderName = createorder_order_name.Text;
            }
            if (createorder_order_date != null && createorder_order_date.Text != null && createorder_order_date.Text != "")
            {
                curOrder.OrderDate = createorder_order_date.Text;
            }
            if (createorder_usedate_formark != null)
            {
                curOrder.isUseOrderDate = createorder_usedate_formark.IsChecked == true ? 1 : 0;
            }
            if (createorder_is_active != null)
            {
                curOrder.isUse = createorder_is_active.IsChecked == true ? 1 : 0;
            }
            if (createorder_in_work != null)
            {
                curOrder.inWork = createorder_in_work.IsChecked == true ? 1 : 0;
            }
            if (createorder_is_close != null)
            {
                curOrder.isClosed = createorder_is_close.IsChecked == true ? 1 : 0;
            }
            if (createorder_isprint_shild != null)
            {
                curOrder.isUsePrinterLocal = createorder_isprint_shild.IsChecked == true ? 1 : 0;
            }
            if (createorder_isuse_camera != null)
            {
                curOrder.isUseCamera = createorder_isuse_camera.IsChecked == true ? 1 : 0;
            }
            if (createorder_isuse_scale != null)
            {
                curOrder.isUseScale = createorder_isuse_scale.IsChecked == true ? 1 : 0;
            }
            if (createorder_line_cb != null)
            {
                if (createorder_line_cb.SelectedIndex != -1)
                {
                    // The combo index is turned into a line ID through the index-aligned
                    // LinesCopies; no selection leaves LineID as constructed.
                    curOrder.LineID = LinesCopies[createorder_line_cb.SelectedIndex].ID;
                }
            }
            if (createorder_product_cb?.SelectedItem is KeyValuePair<long, string> pair)
            {
                curOrder.ProductionId = pair.Key;
            }

            // An unparseable shelf-life text leaves StorLife as constructed.
            if (Int32.TryParse(createorder_expiration_date.Text, out int story_life))
            {
                curOrder.StorLife = story_life;
            }
            if (createorder_range != null && createorder_range.Text != null && createorder_range.Text != "")
            {
                curOrder.Serial = createorder_range.Text;
            }
            if (createorder_batch != null && createorder_batch.Text != null && createorder_batch.Text != "")
            {
                curOrder.Batch = createorder_batch.Text;
            }
            if (createorder_customer != null && createorder_customer.Text != null && createorder_customer.Text != "")
            {
                curOrder.Customer = createorder_customer.Text;
            }
            if (createorder_ean128 != null)
            {
                // Unlike the other text fields, the GTIN is written even when empty, as "" for a
                // null Text.
                curOrder.OrderGTIN = createorder_ean128.Text ?? "";
            }
            if (createorder_ean13 != null && createorder_ean13.Text != null && createorder_ean13.Text != "")
            {
                curOrder.CustomEAN13 = createorder_ean13.Text;
            }
            // CustomEAN128 is always cleared. CustomITF14 has no control here: a new order gets
            // "0", and an edited one keeps the value from its stored copy.
            curOrder.CustomEAN128 = "";
            curOrder.CustomITF14 = "0";
            if (orderID >= 0 && mShild.orders != null)
            {
                foreach (var o in mShild.orders)
                {
                    if (o.ID == orderID)
                    {
                        curOrder.CustomITF14 = o.CustomITF14;
                        break;
                    }
                }
            }

            // A comma is turned into a dot and the text is parsed invariantly, so "1,5" and "1.5"
            // both give 1.5, stored as 1500; the cast truncates, so 0.0005 becomes 0.
            if (createorder_order_weight_max != null && createorder_order_weight_max.Text != null && createorder_order_weight_max.Text != "" && decimal.TryParse(createorder_order_weight_max.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal max))
            {
                curOrder.WeightTotal = (int)(max * 1000);
            }
            if (createorder_box_weight != null && createorder_box_weight.Text != null && createorder_box_weight.Text != "" && decimal.TryParse(createorder_box_weight.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal min_box))
            {
                curOrder.WeightBox = (int)(min_box * 1000);
            }
            if (createorder_box_weight_max != null && createorder_box_weight_max.Text != null && createorder_box_weight_max.Text != "" && decimal.TryParse(createorder_box_weight_max.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal max_box))
            {
                curOrder.WeightBoxMax = (int)(max_box * 1000);
            }
            // Counts must parse as Int32; text like "12.5" fails and leaves the property as
            // constructed.
            if (createorder_count_in_box != null && createorder_count_in_box.Text != null && createorder_count_in_box.Text != "" && Int32.TryParse(createorder_count_in_box.Text, out int count_in_box))
            {
                curOrder.ItemsInBox = count_in_box;
            }
            if (createorder_box_in_order != null && createorder_box_in_order.Text != null && createorder_box_in_order.Text != "" && Int32.TryParse(createorder_box_in_order.Text, out int box_in_order))
            {
                curOrder.BoxTotal = box_in_order;
            }
            if (createorder_box_in_pallet != null && createorder_box_in_pallet.Text != null && createorder_box_in_pallet.Text != "" && Int32.TryParse(createorder_box_in_pallet.Text, out int box_in_pallet))
            {
                curOrder.BoxInPalett = box_in_pallet;
            }

            // An unreadable date shows an error but does not stop the save: today's date is used
            // and its short-date string replaces the text.
            DateTime? dtNull = Common.Common_Class.GetDateTime(curOrder.OrderDate);
            if (dtNull == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Не удалось распознать дату: " + curOrder.OrderDate, "Ошибка", MessageBoxButtons.Ok, MessageBoxType.Error);
                curOrder.OrderDateDT = DateTime.Now;
                curOrder.OrderDate = curOrder.OrderDateDT.ToShortDateString();
            }
            else
            {
                curOrder.OrderDateDT = dtNull.Value;
            }

            // The extra fields come from dopParams, i.e. the defaults from FillWindow or the last
            // result of the extra-fields dialog.
            curOrder.OrderField1 = dopParams[0];
            curOrder.OrderField2 = dopParams[1];
            curOrder.OrderField3 = dopParams[2];
            curOrder.OrderField4 = dopParams[3];
            curOrder.OrderField5 = dopParams[4];
            curOrder.OrderField6 = dopParams[5];
            curOrder.OrderField7 = dopParams[6];
            curOrder.OrderField8 = dopParams[7];
            curOrder.OrderField9 = dopParams[8];
            curOrder.OrderField10 = dopParams[9];
            // Without an SQL connection nothing is persisted, although the caller still sets
            // NeedToRedraw and closes.
            if (mSql != null)
            {
                mSql.UpdateOrders(curOrder, false);
            }
        }

        /// <summary>
        /// Copies the order with the given ID into the controls; if several share the ID the last
        /// wins, and if none matches the defaults stay and dopParams stays empty.
        /// </summary>
        private void FillWindow(long ID)
        {
            int index_Orders = -1;
            mShild.orders ??= new List<OrderClass>();
            for (int i = 0; i < mShild.orders.Count; i++)
            {
                if (mShild.orders[i].ID == ID)
                {
                    index_Orders = i;
                }
            }
            if (index_Orders < 0)
            {
                return;
            }
            var curOrder = mShild.orders[index_Orders];
            createorder_order_num.Text = curOrder.OrderNum.ToString();
            createorder_order_name.Text = curOrder.OrderName;
            createorder_order_date.Text = curOrder.OrderDate;
            createorder_usedate_formark.IsChecked = curOrder.isUseOrderDate != 0;
            createorder_is_active.IsChecked = curOrder.isUse != 0;
            createorder_in_work.IsChecked = curOrder.inWork != 0;
            createorder_is_close.IsChecked = curOrder.isClosed != 0;
            createorder_isprint_shild.IsChecked = curOrder.isUsePrinterLocal != 0;
            createorder_isuse_camera.IsChecked = curOrder.isUseCamera != 0;
            createorder_isuse_scale.IsChecked = curOrder.isUseScale != 0;
            // LineID 0 means no line; a nonzero ID with no entry in LinesCopies leaves the
            // previous selection unchanged.
            if (curOrder.LineID == 0)
            {
                createorder_line_cb.SelectedIndex = -1;
            }
            else
            {
                for (int i = 0; i < LinesCopies.Count; i++)
                {
                    if (curOrder.LineID == LinesCopies[i].ID)
                    {
                        createorder_line_cb.SelectedIndex = i;
                    }
                }
            }
            mShild.productions ??= new List<ProductionClass>();
            // The product is chosen by ID from ProductCopies, so a product no longer in the list
            // leaves the box empty.
            foreach (var p in ProductCopies)
            {
                if (p.Key == curOrder.ProductionId)
                {
                    createorder_product_cb.SelectedItem = p;
                    break;
                }
            }
            createorder_expiration_date.Text = curOrder.StorLife.ToString();
            createorder_range.Text = curOrder.Serial;
            createorder_batch.Text = curOrder.Batch;
            createorder_customer.Text = curOrder.Customer;
            // Empty codes are shown as "0", the same as the defaults.
            createorder_ean128.Text = curOrder.OrderGTIN != "" ? curOrder.OrderGTIN : "0";
            createorder_ean13.Text = curOrder.CustomEAN13 != "" ? curOrder.CustomEAN13 : "0";
            // Weights are divided by 1000 and formatted in the current culture, e.g. 1500 shows as
            // 1.5 or 1,5; StoreWindow accepts either separator.
            createorder_order_weight_cur.Text = (curOrder.WeightCurrent / 1000.0F).ToString();
            createorder_order_weight_max.Text = (curOrder.WeightTotal / 1000.0F).ToString();
            createorder_box_weight.Text = (curOrder.WeightBox / 1000.0F).ToString();
            createorder_box_weight_max.Text = (curOrder.WeightBoxMax / 1000.0F).ToString();
            createorder_count_in_box.Text = curOrder.ItemsInBox.ToString();
            createorder_box_in_order.Text = curOrder.BoxTotal.ToString();
            createorder_box_in_pallet.Text = curOrder.BoxInPalett.ToString();

            dopParams[0] = curOrder.OrderField1;
            dopParams[1] = curOrder.OrderField2;
            dopParams[2] = curOrder.OrderField3;
            dopParams[3] = curOrder.OrderField4;
            dopParams[4] = curOrder.OrderField5;
            dopParams[5] = curOrder.OrderField6;
            dopParams[6] = curOrder.OrderField7;
            dopParams[7] = curOrder.OrderField8;
            dopParams[8] = curOrder.OrderField9;
            dopParams[9] = curOrder.OrderField10;
        }

        /// <summary>
        /// The combo items and LinesCopies are cleared and refilled together so their indexes stay
        /// aligned; each item shows the line's LineId.
        /// </summary>
        private void FillLines()
        {
            createorder_line_cb.Items.Clear();
            LinesCopies.Clear();
            mShild.lines ??= new List<LineInfoClass>();
            for (int i = 0; i < mShild.lines.Count; i++)
            {
                LinesCopies.Add(new List_Copy { index = i, ID = mShild.lines[i].LineId });
                createorder_line_cb.Items.Add(mShild.lines[i].LineId);
            }
        }

        /// <summary>
        /// ValueMemberBinding on "Value" makes the search box show and filter by product name while
        /// the selected item stays the full ID and name pair.
        /// </summary>
        private void FillProducts()
        {
            ProductCopies.Clear();
            mShild.productions ??= new List<ProductionClass>();
            for (int i = 0; i < mShild.productions.Count; i++)
            {
                ProductCopies.Add(new KeyValuePair<long,string>(mShild.productions[i].ID, mShild.productions[i].Name));
            }
            createorder_product_cb.ValueMemberBinding = new Avalonia.Data.Binding("Value");
            createorder_product_cb.ItemsSource = ProductCopies;
        }

        private void ProductSearch_GotFocus(object? sender, GotFocusEventArgs args)
        {
            // MinimumPrefixLength is 0, so opening the drop-down on focus lists every product. It
            // is only opened when there is something to list, and only on a click or Tab: the focus
            // that the box takes back itself after a pick in the list leaves the list closed.
            createorder_product_cb.IsDropDownOpen = ProductCopies.Count > 0 && args.NavigationMethod != NavigationMethod.Unspecified;
        }

        private void ProductSearch_SelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            if (createorder_product_cb.SelectedItem is KeyValuePair<long, string> pair)
            {
                lastSelectedProduct = pair;           // запоминаем
            }
        }

        /// <summary>
        /// Posted at Background priority so it runs after the focus change and any pending
        /// selection update. If no product is selected, the last picked one and its name are put
        /// back; if none was ever picked, both are cleared.
        /// </summary>
        private void ProductSearch_LostFocus(object? sender, RoutedEventArgs args)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (createorder_product_cb.SelectedItem is KeyValuePair<long, string> pair)
                    return;

                createorder_product_cb.SelectedItem = lastSelectedProduct;
                createorder_product_cb.Text = lastSelectedProduct?.Value ?? string.Empty;
            }, DispatcherPriority.Background);
        }

        private async void EditLineList_Clicked(Object sender, RoutedEventArgs args)
        {
            // The line editor may change the lines in mShild, which is why FillLines runs again
            // after it closes; a line that was removed cannot be reselected and the selection is
            // lost.
            var win = new K_EditLineList(mParent, mShild, mParam, mSql);
            await win.ShowDialog(mParent);
            // The line list offers the lines as edited, with the chosen one kept.
            var lineId = createorder_line_cb.SelectedItem;
            FillLines();
            createorder_line_cb.SelectedItem = lineId;
        }

        private async void EditDopParams_Clicked(Object sender, RoutedEventArgs args)
        {
            // The dialog starts from the fields as edited so far in this window.
            OrderClass curOrder = new OrderClass
            {
                OrderField1 = dopParams[0], OrderField2 = dopParams[1], OrderField3 = dopParams[2],
                OrderField4 = dopParams[3], OrderField5 = dopParams[4], OrderField6 = dopParams[5],
                OrderField7 = dopParams[6], OrderField8 = dopParams[7], OrderField9 = dopParams[8],
                OrderField10 = dopParams[9]
            };

            // The dialog's mOrder fields are copied back however it was closed; they only reach
            // the database when this window is saved.
            var win = new K_OrderDopParam(mParent, curOrder);
            await win.ShowDialog(this);
            dopParams[0] = win.mOrder.OrderField1;
            dopParams[1] = win.mOrder.OrderField2;
            dopParams[2] = win.mOrder.OrderField3;
            dopParams[3] = win.mOrder.OrderField4;
            dopParams[4] = win.mOrder.OrderField5;
            dopParams[5] = win.mOrder.OrderField6;
            dopParams[6] = win.mOrder.OrderField7;
            dopParams[7] = win.mOrder.OrderField8;
            dopParams[8] = win.mOrder.OrderField9;
            dopParams[9] = win.mOrder.OrderField10;
        }

        /// <summary>
        /// One entry per line in the combo box: ID is the line ID and index is its position; only
        /// ID is read in this class.
        /// </summary>
        private class List_Copy
        {
            public int ID { get; set; }
            public int index { get; set; }
        }
    }
}
