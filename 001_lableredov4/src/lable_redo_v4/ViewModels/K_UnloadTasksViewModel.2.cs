/*
 * Backs a task-unload list. Orders holds UnloadOrderData rows, each with an Unload selection flag,
 * an ID, a number, an order name, a product name and a RecNum string. The constructor fills the
 * list with three fixed rows.
 */
using ReactiveUI;
using System.Collections.ObjectModel;

namespace lable_redo_v4.ViewModels
{
    public class K_UnloadTasksViewModel : ReactiveObject
    {
        private ObservableCollection<UnloadOrderData> _orders;
        public ObservableCollection<UnloadOrderData> Orders
        {
            get => _orders;
            set => this.RaiseAndSetIfChanged(ref _orders, value);
        }
        
        public K_UnloadTasksViewModel()
        {
            // The rows use the four-argument constructor, so each has an empty RecNum and Unload
            // set to false.
            Orders = new ObservableCollection<UnloadOrderData>()
            {
                new UnloadOrderData(1, 111, "Один", "Продукт 1"),
                new UnloadOrderData(2, 222, "Два", "Продукт 2"),
                new UnloadOrderData(2, 333, "Три", "Продукт 3")
            };
        }
        
        public class UnloadOrderData
        {
            public bool Unload { get; set; }
            public long ID { get; set; }
            public int Num { get; set; }
            public string Name { get; set; }
            public string ProdName { get; set; }
            public string RecNum { get; set; }
            
            /// <summary>
            /// Sets RecNum to an empty string, not null, so code reading it needs no null check.
            /// Unload starts false.
            /// </summary>
            public UnloadOrderData(long _id, int _num, string _name, string _prod)
            {
                Unload = false;
                ID = _id;
                Num = _num;
                Name = _name;
                ProdName = _prod;
                RecNum = "";
            }
            
            /// <summary>
            /// Matches the four-argument form except that RecNum comes from the argument. Unload
            /// also starts false here.
            /// </summary>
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
}
