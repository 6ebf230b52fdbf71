/*
 * Backs a task window with two ReactiveUI-notified collections: Orders, which holds order rows,
 * and CurrentOrders, which holds numbered name and value rows describing one order. The
 * constructor fills Orders with two fixed OrderData entries. CurrentOrderDataFactory.Create turns
 * a set of nullable strings into 36 CurrentOrderData rows that carry Russian captions in a fixed
 * order. OrderData and CurrentOrderData are plain holders whose properties are set once by their
 * constructors.
 */
using ReactiveUI;
using System.Collections.ObjectModel;

namespace lable_redo_v4.ViewModels
{
    public class F_TaskWindowViewModel : ReactiveObject
    {
        private ObservableCollection<OrderData> _orders;
        /// <summary>
        /// RaiseAndSetIfChanged raises PropertyChanged only when a different collection reference
        /// is assigned. Adding or removing items relies on the collection's own change events
        /// instead.
        /// </summary>
        public ObservableCollection<OrderData> Orders
        {
            get => _orders;
            set => this.RaiseAndSetIfChanged(ref _orders, value);
        }
        
        private ObservableCollection<CurrentOrderData> _currentOrders;
        /// <summary>
        /// Holds the numbered rows for one order, of the type that CurrentOrderDataFactory.Create
        /// returns. Assigning a new collection raises a change notification.
        /// </summary>
        public ObservableCollection<CurrentOrderData> CurrentOrders
        {
            get => _currentOrders;
            set => this.RaiseAndSetIfChanged(ref _currentOrders, value);
        }
        
        public F_TaskWindowViewModel()
        {
            // Assigns through the property so that bindings are notified. The first entry is open
            // and active. The second is active but not open. Dates are kept as yyyy-MM-dd strings.
            Orders = new ObservableCollection<OrderData>()
            {
                new OrderData(1, true, true, 1, 1, "Заказ 1", "2023-01-01", "Продукт 1"),
                new OrderData(2, false, true, 2, 2, "Заказ 2", "2023-01-02", "Продукт 2")
            };
            
            CurrentOrderDataFactory factory = new CurrentOrderDataFactory();
        }
        
        /// <summary>
        /// Keeps no state, and each Create call returns a new independent collection.
        /// </summary>
        public class CurrentOrderDataFactory
        {
            /// <summary>
            /// Row numbers follow the list position, not the parameter order. The line number is
            /// the second parameter, but it ends up in row 3, after the order number and the order
            /// name. For example, passing "2" for the line number and "15" for the order number
            /// gives row 1 = "15" and row 3 = "2". Null values pass through unchanged into
            /// PropertyValue.
            /// </summary>
            public ObservableCollection<CurrentOrderData> Create(string? _idValue, string? _lineNumberValue, string? _orderNumberValue, string? _orderNameValue, string? _inWorkValue,
                string? _orderDateValue, string? _productValue, string? _maxBoxesValue, string? _maxWeightValue, string? _maxItemsPerBoxValue, string? _maxBoxWeight,
                string? _maxBoxinPallet, string? _InputCount, string? _CurrentWeight, string? _CurrentBoxClosed, string? _CurrentPalletClosed, string? _CurrentPalletClosedWeight, string? _UseOrderDate,
                string? _Orderer, string? _Serial, string? _IsActive, string? _OnLine, string? _IsClosed, string? _Batch, string? _Ean13, string? _Ean128, string? _Itf14,
                string? _Field1, string? _Field2, string? _Field3, string? _Field4, string? _Field5, string? _Field6, string? _Field7, string? _Field8, string? _Field9, string? _Field10)
            {
                // The captions are fixed, and the numbers run from 1 to 36 in the order listed
                // here.
                var list = new ObservableCollection<CurrentOrderData>()
                {
                    new CurrentOrderData(1, "Номер задания", _orderNumberValue),
                    new CurrentOrderData(2, "Название задания", _orderNameValue),
                    new CurrentOrderData(3, "Номер линии", _lineNumberValue),
                    new CurrentOrderData(4, "В работе", _inWorkValue),
                    new CurrentOrderData(5, "Дата задания", _orderDateValue),
                    new CurrentOrderData(6, "Товар", _productValue),
                    new CurrentOrderData(7, "Максимальное количество коробов в задании", _maxBoxesValue),
                    new CurrentOrderData(8, "Максимальный вес задания", _maxWeightValue),
                    new CurrentOrderData(9, "Максимальное количество вложений в коробе", _maxItemsPerBoxValue),
                    new CurrentOrderData(10, "Максимальный вес короба", _maxBoxWeight),
                    new CurrentOrderData(11, "Максимальнколичество коробов в палете", _maxBoxinPallet),
                    new CurrentOrderData(12, "Общее количество вложений", _InputCount),
                    new CurrentOrderData(13, "Текущий вес задания", _CurrentWeight),
                    new CurrentOrderData(14, "Текущее количество закрытых коробов", _CurrentBoxClosed),
                    new CurrentOrderData(15, "Текущее количество закрытых палет", _CurrentPalletClosed),
                    new CurrentOrderData(16, "Текущий вес закрытых палет", _CurrentPalletClosedWeight),
                    new CurrentOrderData(17, "Использовать дату задания", _UseOrderDate),
                    new CurrentOrderData(18, "Заказчик", _Orderer),
                    new CurrentOrderData(19, "Серия", _Serial),
                    new CurrentOrderData(20, "Активен", _IsActive),
                    new CurrentOrderData(21, "На линии", _OnLine),
                    new CurrentOrderData(22, "Закрыт", _IsClosed),
                    new CurrentOrderData(23, "Партия", _Batch),
                    new CurrentOrderData(24, "EAN13", _Ean13),
                    new CurrentOrderData(25, "EAN128", _Ean128),
                    new CurrentOrderData(26, "ITF14", _Itf14),
                    new CurrentOrderData(27, "Поле 1", _Field1),
                    new CurrentOrderData(28, "Поле 2", _Field2),
                    new CurrentOrderData(29, "Поле 3", _Field3),
                    new CurrentOrderData(30, "Поле 4", _Field4),
                    new CurrentOrderData(31, "Поле 5", _Field5),
                    new CurrentOrderData(32, "Поле 6", _Field6),
                    new CurrentOrderData(33, "Поле 7", _Field7),
                    new CurrentOrderData(34, "Поле 8", _Field8),
                    new CurrentOrderData(35, "Поле 9", _Field9),
                    new CurrentOrderData(36, "Поле 10", _Field10)
                };
                // The caller receives a fresh collection that it can assign to CurrentOrders.
                return list;
            }
        }
        
        /// <summary>
        /// One row of Orders. Its auto-properties raise no change notification, so edits to an
        /// existing instance are not announced to bindings.
        /// </summary>
        public class OrderData
        {
            public long OrderID { get; set; }
            public bool OrderIsOpened { get; set; }
            public bool OrderIsActive { get; set; }
            public int OrderLineNumber { get; set; }
            public int OrderNumber { get; set; }
            public string OrderName { get; set; }
            public string OrderDate { get; set; }
            public string OrderProduct { get; set; }
            
            /// <summary>
            /// Copies each argument as given. The date stays a string and is not parsed.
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
        /// One numbered caption and value row. PropertyValue may hold null when Create receives a
        /// null value.
        /// </summary>
        public class CurrentOrderData
        {
            public int PropertyNumber { get; set; }
            public string PropertyName { get; set; }
            public string PropertyValue { get; set; }
            
            public CurrentOrderData(int _number, string _name, string _value)
            {
                PropertyNumber = _number;
                PropertyName = _name;
                PropertyValue = _value;
            }
        }
    }
}
