/*
 * Backs a task window with two bindable lists: a list of orders, each a row of ReactiveUI
 * properties, and a two-column property table for the current order. CurrentOrderDataFactory
 * builds the table rows by pairing fixed Russian captions with string values passed in by the
 * caller. Every property setter goes through RaiseAndSetIfChanged, so bound views get a
 * notification only when a value actually changes.
 */
using System.Collections.ObjectModel;
using ReactiveUI;

namespace lable_redo_v4.ViewModels;
public class F_TaskWindowViewModel : ReactiveObject
{
    private ObservableCollection<OrderData> _orders;
    /// <summary>
    /// Replacing the whole collection raises a change for Orders, while adds and removes inside it
    /// are reported by ObservableCollection itself.
    /// </summary>
    public ObservableCollection<OrderData> Orders
    {
        get => _orders;
        set => this.RaiseAndSetIfChanged(ref _orders, value);
    }

	private ObservableCollection<CurrentOrderData> _currentOrders;
	/// <summary>
	/// Holds the rows of the property table. The constructor does not assign it, so it stays null
	/// until a caller sets it.
	/// </summary>
	public ObservableCollection<CurrentOrderData> CurrentOrders
	{
		get => _currentOrders;
		set => this.RaiseAndSetIfChanged(ref _currentOrders, value);
	}

	public F_TaskWindowViewModel()
    {
        // Seeds two sample orders. The arguments follow the OrderData constructor: id, opened,
        // active, line, number, name, date, product.
        Orders = new ObservableCollection<OrderData>
        {
            new(1, true, true, 1, 1, "Заказ 1", "2023-01-01", "Продукт 1"),
            new(2, false, true, 2, 2, "Заказ 2", "2023-01-02", "Продукт 2")
        };

        var factory = new CurrentOrderDataFactory();
    }

    /// <summary>
    /// One row of the orders list, with an id, two state flags, line and order numbers, and text
    /// fields for the name, date and product.
    /// </summary>
    public class OrderData : ReactiveObject
    {
        private long _orderID;
        public long OrderID
        {
            get => _orderID;
            set => this.RaiseAndSetIfChanged(ref _orderID, value);
        }

        private bool _orderIsOpened;
        public bool OrderIsOpened
        {
            get => _orderIsOpened;
            set => this.RaiseAndSetIfChanged(ref _orderIsOpened, value);
        }

        private bool _orderIsActive;
        public bool OrderIsActive
        {
            get => _orderIsActive;
            set => this.RaiseAndSetIfChanged(ref _orderIsActive, value);
        }

		private int _orderLineNumber;
		public int OrderLineNumber
		{
			get => _orderLineNumber;
			set => this.RaiseAndSetIfChanged(ref _orderLineNumber, value);
		}

		private int _orderNumber;
        public int OrderNumber
        {
            get => _orderNumber;
            set => this.RaiseAndSetIfChanged(ref _orderNumber, value);
        }

        private string _orderName = "";
        public string OrderName
        {
            get => _orderName;
            set => this.RaiseAndSetIfChanged(ref _orderName, value);
        }

        /// <summary>
        /// The date is kept as text, for example "2023-01-01", and is not parsed into a date type.
        /// </summary>
        private string _orderDate = "";
        public string OrderDate
        {
            get => _orderDate;
            set => this.RaiseAndSetIfChanged(ref _orderDate, value);
        }

        private string _orderProduct = "";
        public string OrderProduct
        {
            get => _orderProduct;
            set => this.RaiseAndSetIfChanged(ref _orderProduct, value);
        }

        /// <summary>
        /// Values are assigned through the public setters, so construction also raises change
        /// notifications, which have no listeners yet.
        /// </summary>
        public OrderData(long id, bool isOpened, bool orderisActive, int lineNumber, int number, string name, string date, string product)
        {
            OrderID = id;
            OrderIsOpened = isOpened;
            OrderIsActive = orderisActive;
			OrderLineNumber = lineNumber;
            OrderNumber = number;
            OrderName = name;
            OrderDate = date;
            OrderProduct = product;
        }
    }


    /// <summary>
    /// Builds the property table for one order from strings the caller has already formatted. It
    /// does no parsing or checking, so empty or null values go straight into the rows.
    /// </summary>
    public class CurrentOrderDataFactory
    {
        public ObservableCollection<CurrentOrderData> Create(
            string _idValue,
            string _lineNumberValue,
            string _orderNumberValue,
            string _orderNameValue,
            string _inWorkValue,
            string _orderDateValue,
            string _productValue,
            string _maxBoxesValue,
            string _maxWeightValue,
            string _maxItemsPerBoxValue,
            string _maxBoxWeight,
            string _maxBoxinPallet,
            string _InputCount,
            string _CurrentWeight,
            string _CurrentBoxClosed,
            string _CurrentPalletClosed,
            string _CurrentPalletClosedWeight,
            string _UseOrderDate,
            string _Orderer,
            string _Serial,
            string _IsActive,
            string _OnLine,
            string _IsClosed,
            string _Batch,
            string _Ean13,
            string _Ean128,
            string _Itf14,
            string _Field1,
            string _Field2,
            string _Field3,
            string _Field4,
            string _Field5,
            string _Field6,
            string _Field7,
            string _Field8,
            string _Field9,
            string _Field10)
        {
			// Row numbers 1 to 36 set the display order, which differs from the parameter order:
			// the order number comes first, then the name, then the line number. Each row is a new
			// CurrentOrderData, so every call returns a fresh collection instead of updating an
			// existing one.
			return new ObservableCollection<CurrentOrderData>
			{
				new(1, "Номер задания", _orderNumberValue),
				new(2, "Название задания", _orderNameValue),
				new(3, "Номер линии", _lineNumberValue),
				new(4, "В работе", _inWorkValue),
				new(5, "Дата задания", _orderDateValue),
				new(6, "Товар", _productValue),
				new(7, "Максимальное количество коробов в задании", _maxBoxesValue),
				new(8, "Максимальный вес задания, кг", _maxWeightValue),
				new(9, "Максимальное количество вложений в коробе", _maxItemsPerBoxValue),
				new(10, "Максимальный вес короба, кг", _maxBoxWeight),
				new(11, "Максимальнколичество коробов в палете", _maxBoxinPallet),
				new(12, "Общее количество вложений", _InputCount),
				new(13, "Текущий вес задания, кг", _CurrentWeight),
				new(14, "Текущее количество закрытых коробов", _CurrentBoxClosed),
				new(15, "Текущее количество закрытых палет", _CurrentPalletClosed),
				new(16, "Текущий вес закрытых палет, кг", _CurrentPalletClosedWeight),
				new(17, "Использовать дату задания", _UseOrderDate),
				new(18, "Заказчик", _Orderer),
				new(19, "Серия", _Serial),
				new(20, "Активен", _IsActive),
				new(21, "На линии", _OnLine),
				new(22, "Закрыт", _IsClosed),
				new(23, "Партия", _Batch),
				new(24, "EAN13", _Ean13),
				new(25, "EAN128", _Ean128),
				new(26, "ITF14", _Itf14),
				new(27, "Поле 1", _Field1),
				new(28, "Поле 2", _Field2),
				new(29, "Поле 3", _Field3),
				new(30, "Поле 4", _Field4),
				new(31, "Поле 5", _Field5),
				new(32, "Поле 6", _Field6),
				new(33, "Поле 7", _Field7),
				new(34, "Поле 8", _Field8),
				new(35, "Поле 9", _Field9),
				new(36, "Поле 10", _Field10)
			};
		}
    }

	/// <summary>
	/// One caption-and-value row of the property table, where PropertyNumber is the position the
	/// factory gave it.
	/// </summary>
	public class CurrentOrderData : ReactiveObject
    {
		private int _propertyNumber;
		private string _propertyName = "";
		private string _propertyValue = "";
		public int PropertyNumber
		{
			get => _propertyNumber;
			set => this.RaiseAndSetIfChanged(ref _propertyNumber, value);
		}

        public string PropertyName
        {
            get => _propertyName;
            set => this.RaiseAndSetIfChanged(ref _propertyName, value);
        }
        public string PropertyValue
        {
            get => _propertyValue;
            set => this.RaiseAndSetIfChanged(ref _propertyValue, value);
        }

        /// <summary>
        /// The value is stored as given, so a null argument replaces the empty-string default of
        /// the field.
        /// </summary>
        public CurrentOrderData(int _number, string _name, string _value)
        {
			PropertyNumber = _number;
            PropertyName = _name;
			PropertyValue = _value;
        }
    }
}
