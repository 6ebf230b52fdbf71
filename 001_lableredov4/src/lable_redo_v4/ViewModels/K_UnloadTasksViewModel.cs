/*
 * Lists orders to unload, each with its own Unload check box, and keeps a SelectAll flag in step
 * with them. The view model subscribes to every order in the current collection and raises
 * SelectAll again whenever one order's Unload changes. Setting SelectAll writes the flag to all
 * orders and raises a single notification at the end.
 */
using ReactiveUI;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;

namespace lable_redo_v4.ViewModels;

public class K_UnloadTasksViewModel : ReactiveObject
{
    private ObservableCollection<UnloadOrderData> _orders;
    private readonly PropertyChangedEventHandler orderSelectionChanged;
    private bool updatingSelection;

    public ObservableCollection<UnloadOrderData> Orders
    {
        get => _orders;
        set
        {
            // When the same instance is assigned again, re-subscribing is skipped, since it would
            // attach the handler twice to each order.
            if (ReferenceEquals(_orders, value))
                return;

            // Detaching from the old orders stops replaced items from still affecting SelectAll.
            if (_orders is not null)
            {
                foreach (var order in _orders)
                {
                    order.PropertyChanged -= orderSelectionChanged;
                }
            }

            this.RaiseAndSetIfChanged(ref _orders, value);

            if (_orders is not null)
            {
                foreach (var order in _orders)
                {
                    order.PropertyChanged += orderSelectionChanged;
                }
            }

            this.RaisePropertyChanged(nameof(SelectAll));
        }
    }

    public bool SelectAll
    {
        // A null or empty list reads as false, because All would return true when there are no
        // items.
        get => Orders is { Count: > 0 } && Orders.All(order => order.Unload);
        set
        {
            if (Orders is null)
                return;

            // This flag stops the per-order handler from raising SelectAll once for each item. The
            // finally block clears it and raises the notification once, even if a setter throws.
            updatingSelection = true;
            try
            {
                foreach (var order in Orders)
                {
                    order.Unload = value;
                }
            }
            finally
            {
                updatingSelection = false;
                this.RaisePropertyChanged(nameof(SelectAll));
            }
        }
    }

    public K_UnloadTasksViewModel()
    {
        // The handler is assigned before Orders is set below, because the setter subscribes it to
        // each order. If it were still null, the subscriptions would attach nothing.
        orderSelectionChanged = (_, args) =>
        {
            if (!updatingSelection && args.PropertyName == nameof(UnloadOrderData.Unload))
            {
                this.RaisePropertyChanged(nameof(SelectAll));
            }
        };

        Orders = new ObservableCollection<UnloadOrderData>
        {
            new(1, 111, "Один", "Продукт 1"),
            new(2, 222, "Два", "Продукт 2", "12"),
            new(2, 333, "Три", "Продукт 3")
        };
    }

    public class UnloadOrderData : ReactiveObject
    {
        private bool unload;
        public bool Unload
        {
            get => unload;
            set => this.RaiseAndSetIfChanged(ref unload, value);
        }

        public long ID { get; set; }
        public int Num { get; set; }
        public string Name { get; set; }
        public string ProdName { get; set; }
        /// <summary>
        /// RecNum stays empty unless the five-argument constructor supplies it.
        /// </summary>
        public string RecNum { get; set; }


		public UnloadOrderData(long _id, int _num, string _name, string _prod)
        {
            Unload = false;
			ID = _id;
            Num = _num;
			Name = _name;
			ProdName = _prod;
			RecNum = "";
		}

		public UnloadOrderData(long _id, int _num, string _name, string _prod, string _rec)
		{
			Unload = false;
			ID = _id;
			Num = _num;
			Name = _name;
			ProdName = _prod;
			RecNum = _rec;
		}
	}
}
