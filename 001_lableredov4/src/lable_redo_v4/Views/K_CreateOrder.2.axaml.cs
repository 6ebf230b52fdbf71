/*
 * Runs the window that creates a new order or edits a stored one, working on the shared data
 * object that holds the orders, lines and products lists. The constructor reloads orders through
 * mSql, fills the line and product comboboxes, writes default values, and when an id is given
 * overwrites them with that order's stored values. Saving first validates the form against freshly
 * read orders, then builds an order from the controls and passes it to UpdateOrders. The ten extra
 * text fields live in dopParams, which FillWindow, the extra-fields dialog and StoreWindow all
 * read or write. Combobox positions are resolved through LinesCopies and mShild.productions, so
 * those lists must be filled before any selection is read or set.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using sql_lr4;

namespace lable_redo_v4.Views;

public partial class K_CreateOrder : Window
{
    /// <summary>
    /// Shared data holder with the orders, lines and productions lists; it is passed by ref to
    /// ReadOrders, so that call may replace the reference this field holds.
    /// </summary>
    DataBaseClass mShild;
    /// <summary>
    /// Database access; when null, nothing is read or saved and the window works only on the data
    /// already in mShild.
    /// </summary>
    SQL_Data mSql;
    Settings mParam;

    MainWindow mParent;
    /// <summary>
    /// Set to true only after a successful save, so the caller can tell whether its view needs
    /// refreshing.
    /// </summary>
    public bool NeedToRedraw;
    /// <summary>
    /// -1 marks a new order; any other value is the ID of the order being edited.
    /// </summary>
    public long orderId;
    /// <summary>
    /// Parallel to the items of the line combobox, so a selected index maps straight to a line ID
    /// here.
    /// </summary>
    List<List_Copy> LinesCopies;
    /// <summary>
    /// Holds the ten extra order fields (OrderField1..OrderField10) in order, index 0 to 9.
    /// </summary>
    List<string> dopParams;

    /// <summary>
    /// Pairs a combobox position with a line ID; index keeps the position in mShild.lines, while
    /// lookups use the position in LinesCopies.
    /// </summary>
    class List_Copy
    {
        public int ID { get; set; }
        public int index { get; set; }

    };

    //*******************************
    // ДЕЙСТВИЯ ПРИ ВКЛЮЧЕНИИ ФОРМЫ*
    //*******************************
    public K_CreateOrder(long? _id, DataBaseClass _shild, SQL_Data _sql, Settings _param, MainWindow _parent)
    {
        // Stays -1 unless an id is passed in, which makes the save path create a new order.
        orderId = -1;
        LinesCopies = new List<List_Copy>();
        dopParams = new List<string>();

        mShild = _shild;
        mSql = _sql;
        mParam = _param;
        mParent = _parent;

        // Must run before any control is touched, because the named controls are created here.
        InitializeComponent();
        Owner = mParent;

        // Установка положения и размера формы
        var mScreen = Screens.Primary;
        if (mScreen != null)
        {
            var mBound = mScreen.Bounds;
            // The window takes a fixed share of the primary screen, e.g. 1920x1080 gives 1280x900.
            double mWidth = mBound.Width / 1.5;
            double mHeight = mBound.Height / 1.2;
            Width = mWidth;
            Height = mHeight;
            
            // Centres the window over the parent: with the parent at X=100 and 1600 wide, a 1280
            // wide window gets X = 100 + (1600-1280)/2 = 260.
            Position = new Avalonia.PixelPoint((int)(mParent.Position.X + (mParent.Bounds.Width - mWidth) / 2), 
                (int)(mParent.Position.Y + (mParent.Bounds.Height - mHeight) / 2));
        }

        // Получение необходимой информации
        if (mSql != null)
            mSql.ReadOrders(ref mShild);

        // Lines and products are loaded before FillWindow so that the stored line and product can
        // be matched to combobox positions.
        FillLines();
        FillProducts();
        // Defaults are written first; when editing, FillWindow overwrites them with the stored
        // values.
        FillDefault();

        // Fills all ten slots before FillWindow, which assigns dopParams[0..9] by index and would
        // fail on an empty list.
        for (int i = 0; i < 10; i++)
            dopParams.Add("");
        
        // В случае изменения
        if (_id != null)
        {
            createorder_head.Text = "Редактирование задания";
            Title = "Редактирование задания";
            orderId = (long)_id;

            FillWindow(orderId);

        }
        
        this.EnableEscapeClose(mParent);
    }
    
    //***********************
    // ИЗВЕЩЕНИЯ НА ОКОШКАХ*
    //***********************
    private void CloseWindow_Clicked(object? sender, RoutedEventArgs args)
    {
        Close();
    }

    private void StoreWindow_Clicked(object? sender, RoutedEventArgs args)
    {
        // An empty string means every check passed; otherwise it holds the message to show.
        string checkResult = CheckForFill();
        if (checkResult != "")
        {
            Common_Class.MessageBoxShow(mParent, checkResult);
            return;
        }

        // Only reached after validation, so a duplicate or non-numeric order number is never
        // written.
        StoreWindow(orderId);
        NeedToRedraw = true;
        Close();
    }

    //*****************************
    // ЗАПОЛНИТЬ ПОЛЯ ФОРМЫ НА СОЗДАНИЕ ЗАДАНИЯ*
    //*****************************
    private void FillDefault()
    {
        // Today's date as text, which StoreWindow later parses back with GetDateTime.
        createorder_order_date.Text = "" + DateOnly.FromDateTime(DateTime.Now);
        createorder_is_active.IsChecked = true;
        createorder_ean128.Text = "0";
        createorder_ean13.Text = "0";
        createorder_itf14.Text = "0";
        createorder_order_weight_cur.Text = "0";
        createorder_order_weight_max.Text = "0";
        createorder_box_weight.Text = "0";
        createorder_box_in_order.Text = "0";
        createorder_box_in_pallet.Text = "0";
        createorder_count_in_box.Text = "0";
        createorder_isuse_camera.IsChecked = true;
        createorder_isprint_shild.IsChecked = true;
        createorder_isuse_scale.IsChecked = true;
    }

    /// <summary>
    /// Runs every check without stopping, and each failure overwrites result, so only the last
    /// failing message is returned and the order number checks take priority.
    /// </summary>
    private string CheckForFill()
    {
        string result = "";

        // Re-reads orders so that the duplicate checks also see orders saved elsewhere since the
        // window opened.
        if (mSql != null)
            mSql.ReadOrders(ref mShild);
        if (mShild.orders == null)
            mShild.orders = new List<OrderClass>();

        if (createorder_product_cb.SelectedIndex < 0)
            result = "Продукт должен быть выбран";

        if (createorder_line_cb.SelectedIndex < 0)
            result = "Номер линии должен быть выбран";
        
        if (createorder_order_name.Text == null || createorder_order_name.Text == "")
            result = "Имя задания должно быть заполнено";
        else if (orderId < 0)
        {
            // A new order may not reuse the name of any existing order.
            foreach (var order in mShild.orders)
            {
                if (order.OrderName == createorder_order_name.Text)
                    result = "Такое имя задания уже существует";
            }
        }
        else
        {
            // Finds the order being edited; with duplicate IDs the last match wins, and if it is
            // not found no duplicate name is reported.
            int index = -1;
            for (int i = 0; i < mShild.orders.Count; i++)
            {
                if (mShild.orders[i].ID == orderId)
                    index = i;
            }

            foreach (var order in mShild.orders)
            {
                // A name match counts only when it differs from the edited order's stored name, so
                // keeping the current name passes.
                if (order.OrderName == createorder_order_name.Text && index >= 0 && order.OrderName != mShild.orders[index].OrderName)
                    result = "Такое имя задания уже существует";
            }
        }
        
        // Null text skips this branch and then fails TryParse, which reports that the number must
        // be numeric.
        if (createorder_order_num.Text == "")
            result = "Номер задания должен быть заполнен";
        else if (orderId < 0)
        {
            int num;
            if (int.TryParse(createorder_order_num.Text, out num))
            {
                foreach (var order in mShild.orders)
                {
                    if (order.OrderNum == num)
                        result = "Такой номер задания уже существует";
                }
            }
            else
                result = "Номер задания должен быть числом";
        }
        else
        {
            int index = -1;
            for (int i = 0; i < mShild.orders.Count; i++)
            {
                if (mShild.orders[i].ID == orderId)
                    index = i;
            }

            int num;
            if (int.TryParse(createorder_order_num.Text, out num))
            {
                foreach (var order in mShild.orders)
                {
                    // Same rule as for names: the edited order may keep its own stored number.
                    if (order.OrderNum == num && index >= 0 && order.OrderNum != mShild.orders[index].OrderNum)
                        result = "Такой номер задания уже существует";
                }
            }
            else
                result = "Номер задания должен быть числом";
        }

        return result;
    }
    
    // Сохранить задание
    private void StoreWindow(long orderID)
    {
        // A new order is built with ID 0 and an existing one keeps its ID, which is what
        // UpdateOrders receives.
        OrderClass order  = orderID < 0 ? new OrderClass(0) : new OrderClass(orderID);
        int i;
        // Fields whose text is empty or does not parse are left at whatever the OrderClass
        // constructor set.
        if (int.TryParse(createorder_order_num.Text, out i))
        {
            order.OrderNum = i;
        }
        if (createorder_order_name != null && createorder_order_name.Text != null && createorder_order_name.Text != "")
        {
            order.OrderName = createorder_order_name.Text;
        }
        if (createorder_order_date != null && createorder_order_date.Text != null && createorder_order_date.Text != "")
        {
            order.OrderDate = createorder_order_date.Text;
        }
        if (createorder_usedate_formark != null)
        {
            order.isUseOrderDate = createorder_usedate_formark.IsChecked == true ? 1 : 0;
        }
        if (createorder_is_active != null)
        {
            order.isUse = createorder_is_active.IsChecked == true ? 1 : 0;
        }
        if (createorder_in_work != null)
        {
            order.inWork = createorder_in_work.IsChecked == true ? 1 : 0;
        }
        if (createorder_is_close != null)
        {
            order.isClosed = createorder_is_close.IsChecked == true ? 1 : 0;
        }
        if (createorder_isprint_shild != null)
        {
            order.isUsePrinterLocal = createorder_isprint_shild.IsChecked == true ? 1 : 0;
        }
        if (createorder_isuse_camera != null)
        {
            order.isUseCamera = createorder_isuse_camera.IsChecked == true ? 1 : 0;
        }
        if (createorder_isuse_scale != null)
        {
            order.isUseScale = createorder_isuse_scale.IsChecked == true ? 1 : 0;
        }
        if (createorder_line_cb != null && createorder_line_cb.SelectedIndex != -1)
        {
            // Uses the position-to-ID table, because the combobox shows line IDs only as display
            // items.
            order.LineID = LinesCopies[createorder_line_cb.SelectedIndex].ID;
        }
        if (createorder_product_cb != null && createorder_product_cb.SelectedIndex != -1)
        {
            // Product combobox items were added in the order of mShild.productions, so the
            // selected index is also an index into that list.
            order.ProductionId = mShild.productions != null ? mShild.productions[createorder_product_cb.SelectedIndex].ID : 0;
        }
       
        if (int.TryParse(createorder_expiration_date.Text, out i))
        {
            order.StorLife = i;
        }
        if (createorder_range != null && createorder_range.Text != null && createorder_range.Text != "")
        {
            order.Serial = createorder_range.Text;
        }
        if (createorder_batch != null && createorder_batch.Text != null && createorder_batch.Text != "")
        {
            order.Batch = createorder_batch.Text;
        }
        if (createorder_customer != null && createorder_customer.Text != null && createorder_customer.Text != "")
        {
            order.Customer = createorder_customer.Text;
        }
        if (createorder_ean128 != null && createorder_ean128.Text != null && createorder_ean128.Text != "")
        {
            order.CustomEAN128 = createorder_ean128.Text;
        }
        if (createorder_ean13 != null && createorder_ean13.Text != null && createorder_ean13.Text != "")
        {
            order.CustomEAN13 = createorder_ean13.Text;
        }
        if (createorder_itf14 != null && createorder_itf14.Text != null && createorder_itf14.Text != "")
        {
            order.CustomITF14 = createorder_itf14.Text;
        }
        float f;
        if (createorder_order_weight_cur != null && createorder_order_weight_cur.Text != null && createorder_order_weight_cur.Text != "" && float.TryParse(createorder_order_weight_cur.Text, out f))
        {
            // Stored as an integer thousandth of the entered value, truncated: "1.25" gives 1250,
            // "0.0015" gives 1; parsing uses the current culture's decimal separator.
            order.WeightCurrent = (int)(f * 1000);
        }
        if (createorder_order_weight_max != null && createorder_order_weight_max.Text != null && createorder_order_weight_max.Text != "" && float.TryParse(createorder_order_weight_max.Text, out f))
        {
            order.WeightTotal = (int)(f * 1000);
        }
        if (createorder_box_weight != null && createorder_box_weight.Text != null && createorder_box_weight.Text != "" && float.TryParse(createorder_box_weight.Text, out f))
        {
            order.WeightBox = (int)(f * 1000);
        }
        if (createorder_count_in_box != null && createorder_count_in_box.Text != null && createorder_count_in_box.Text != "" && int.TryParse(createorder_count_in_box.Text, out i))
        {
            order.ItemsInBox = i;
        }
        if (createorder_box_in_order != null && createorder_box_in_order.Text != null && createorder_box_in_order.Text != "" && int.TryParse(createorder_box_in_order.Text, out i))
        {
            order.BoxTotal = i;
        }
        if (createorder_box_in_pallet != null && createorder_box_in_pallet.Text != null && createorder_box_in_pallet.Text != "" && int.TryParse(createorder_box_in_pallet.Text, out i))
        {
            order.BoxInPalett = i;
        }

        // Checks that the date text can be read; on failure the user is told and the order gets
        // the current date instead.
        var dt = Common_Class.GetDateTime(order.OrderDate);
        if (dt == null)
        {
            Common_Class.MessageBoxShow(mParent, "Не удалось распознать дату: " + order.OrderDate, "Ошибка", K_MessageBox.MessageBoxButtons.Ok,K_MessageBox.MessageBoxType.Error);
            order.OrderDateDT = DateTime.Now;
            // Rewrites the text from the fallback so the text and DateTime forms of the date
            // agree.
            order.OrderDate = order.OrderDateDT.ToShortDateString();
        }
        else
        {
            order.OrderDateDT = (DateTime)dt;
        }

        // Takes the extra fields from dopParams, which holds the stored values or the latest ones
        // returned by the extra-fields dialog.
        order.OrderField1 = dopParams[0];
        order.OrderField2 = dopParams[1];
        order.OrderField3 = dopParams[2];
        order.OrderField4 = dopParams[3];
        order.OrderField5 = dopParams[4];
        order.OrderField6 = dopParams[5];
        order.OrderField7 = dopParams[6];
        order.OrderField8 = dopParams[7];
        order.OrderField9 = dopParams[8];
        order.OrderField10 = dopParams[9];

        if (mSql != null)
        {
            // Without a database connection nothing is saved, but the caller still closes the
            // window and sets NeedToRedraw.
            mSql.UpdateOrders(order);
        }
    }
    
    // Заполнить поля формы данными задания
    private void FillWindow(long ID)
    {
        // Looks up the order by ID in the orders loaded by the constructor; if none matches, the
        // form keeps its defaults and dopParams stays empty.
        int index = -1;
        if (mShild.orders == null)
            mShild.orders = new List<OrderClass>();
        for (int i = 0; i < mShild.orders.Count; i++)
        {
            if (mShild.orders[i].ID == ID)
                index = i;
        }
        if (index < 0)
            return;
        var currentOrder = mShild.orders[index];
        dopParams[0] = currentOrder.OrderField1;
        dopParams[1] = currentOrder.OrderField2;
        dopParams[2] = currentOrder.OrderField3;
        dopParams[3] = currentOrder.OrderField4;
        dopParams[4] = currentOrder.OrderField5;
        dopParams[5] = currentOrder.OrderField6;
        dopParams[6] = currentOrder.OrderField7;
        dopParams[7] = currentOrder.OrderField8;
        dopParams[8] = currentOrder.OrderField9;
        dopParams[9] = currentOrder.OrderField10;
        createorder_order_num.Text = currentOrder.OrderNum.ToString();
        createorder_order_name.Text = currentOrder.OrderName;
        createorder_order_date.Text = currentOrder.OrderDate;
        createorder_usedate_formark.IsChecked = currentOrder.isUseOrderDate != 0;
        createorder_is_active.IsChecked = currentOrder.isUse != 0;
        createorder_in_work.IsChecked = currentOrder.inWork != 0;
        createorder_is_close.IsChecked = currentOrder.isClosed != 0;
        createorder_isprint_shild.IsChecked = currentOrder.isUsePrinterLocal != 0;
        createorder_isuse_camera.IsChecked = currentOrder.isUseCamera != 0;
        createorder_isuse_scale.IsChecked = currentOrder.isUseScale != 0;

        // A LineID of 0 means no line, which clears the selection; a nonzero ID not in the list
        // leaves the selection unchanged.
        if (currentOrder.LineID == 0)
            createorder_line_cb.SelectedIndex = -1;
        else
        {
            for (int i = 0; i < LinesCopies.Count; i++)
            {
                if (currentOrder.LineID == LinesCopies[i].ID)
                    createorder_line_cb.SelectedIndex = i;
            }                
        }

        if (mShild.productions == null)
            mShild.productions = new List<ProductionClass>();
        for (int i = 0; i < mShild.productions.Count; i++)
        {
            // If no product ID matches, the product combobox keeps its current selection.
            if (mShild.productions[i].ID == currentOrder.ProductionId)
                createorder_product_cb.SelectedIndex = i;
        }

        createorder_expiration_date.Text = currentOrder.StorLife.ToString();
        createorder_range.Text = currentOrder.Serial;
        createorder_batch.Text = currentOrder.Batch;
        createorder_customer.Text = currentOrder.Customer;
        // Empty barcode values are shown as "0", the same default FillDefault writes for a new
        // order.
        createorder_ean128.Text = currentOrder.CustomEAN128 != "" ? currentOrder.CustomEAN128 : "0";
        createorder_ean13.Text = currentOrder.CustomEAN13 != "" ? currentOrder.CustomEAN13 : "0";
        createorder_itf14.Text = currentOrder.CustomITF14 != "" ? currentOrder.CustomITF14 : "0";
        // Reverses the thousandths scaling used when saving: 1250 is shown as 1.25.
        createorder_order_weight_cur.Text = (currentOrder.WeightCurrent / 1000f).ToString();
        createorder_order_weight_max.Text = (currentOrder.WeightTotal / 1000f).ToString();
        createorder_box_weight.Text = (currentOrder.WeightBox / 1000f).ToString();
        createorder_count_in_box.Text = currentOrder.ItemsInBox.ToString();
        createorder_box_in_order.Text = currentOrder.BoxTotal.ToString();
        createorder_box_in_pallet.Text = currentOrder.BoxInPalett.ToString();
    }
    
    // Заполнить Combobox линий
    private void FillLines()
    {
        // Clears the combobox and LinesCopies together so their positions stay aligned.
        createorder_line_cb.Items.Clear();
        LinesCopies.Clear();
        if (mShild.lines == null)
            mShild.lines = new List<LineInfoClass>();
        for (int i = 0; i < mShild.lines.Count; i++)
        {
            LinesCopies.Add(new List_Copy()
            {
                index = i,
                ID = mShild.lines[i].LineId
            });
            // The combobox shows the line ID itself; the same ID is kept in LinesCopies at the
            // same position.
            createorder_line_cb.Items.Add(mShild.lines[i].LineId);
        }
    }
    
    // Заполнить Combobox продуктов
    private void FillProducts()
    {
        createorder_product_cb.Items.Clear();
        if (mShild.productions == null)
            mShild.productions = new List<ProductionClass>();
        for (int i = 0; i < mShild.productions.Count; i++)
        {
            // Only names are shown, so the selected position is what links back to the product
            // record.
            createorder_product_cb.Items.Add(mShild.productions[i].Name);
        }
        
    }
    
    // Редактирование доп.полей
    private async void EditDopParams_Clicked(object? sender, RoutedEventArgs args)
    {
        // A new order has no stored record, so the dialog gets a temporary order carrying the
        // current dopParams values.
        OrderClass order = new OrderClass();
        order.OrderField1 = dopParams[0];
        order.OrderField2 = dopParams[1];
        order.OrderField3 = dopParams[2];
        order.OrderField4 = dopParams[3];
        order.OrderField5 = dopParams[4];
        order.OrderField6 = dopParams[5];
        order.OrderField7 = dopParams[6];
        order.OrderField8 = dopParams[7];
        order.OrderField9 = dopParams[8];
        order.OrderField10 = dopParams[9];
        if (orderId != -1)
        {
            int index = -1;
            if (mShild.orders == null)
                mShild.orders = new List<OrderClass>();
            for (int i = 0; i < mShild.orders.Count; i++)
            {
                if (mShild.orders[i].ID == orderId)
                    index = i;
            }
            if (index < 0)
                return;
            // When editing, the dialog gets the stored order object from mShild.orders instead of
            // the dopParams copy; if the ID is not found, the dialog is not opened.
            order = mShild.orders[index];
        }

        K_OrderDopParam win = new K_OrderDopParam(mParent, order);

        await win.ShowDialog(mParent);

        // The dialog's fields are copied back however the dialog was closed, because no result
        // value is checked.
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
    
    // Редактирование списка линий
    private async void EditLineList_Clicked(object? sender, RoutedEventArgs args)
    {
        // The line list is edited through the shared mShild and mSql; the line combobox is not
        // refilled here, so it keeps the lines loaded when this window opened.
        K_EditLineList win = new K_EditLineList(mParent, mShild, mParam, mSql);
        await win.ShowDialog(mParent);
    }
}
