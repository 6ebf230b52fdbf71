/*
 * Lets the user browse, add, edit and delete the project's products and bind each product to up to
 * three saved labels. The product list and the three label combos are built from mShild, and
 * productsList_Copies and shildsList_Copies map shown rows back to list positions and ids.
 * Selecting a product copies its fields into the editor and sets the combos under
 * suppressShildChange, so filling them from code writes nothing back; a combo changed by the user
 * stores the label id straight into the product. Adding and editing go through the
 * K_ProductSettings dialog, and this control makes no database calls itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using sql_lr4;

namespace lable_redo_v4.Views
{
    public partial class F_ProductWindow : UserControl
    {
        /// <summary>
        /// Owner window: receives openedWindow and serves as parent for dialogs, the overlay and
        /// message boxes.
        /// </summary>
        private MainWindow mParent;
        /// <summary>
        /// Project data; products are added, edited, flagged or removed directly in
        /// mShild.productions.
        /// </summary>
        private DataBaseClass mShild;
        private SQL_Data? mSql;
        private bool dbIsLoading;

        /// <summary>
        /// Entry i describes row i of product_list; index is the position in mShild.productions.
        /// Products flagged isDeleted are not listed.
        /// </summary>
        List<List_Copy> productsList_Copies = new List<List_Copy>();

        /// <summary>
        /// Entry i describes item i + 1 of the three label combos; item 0 is "Нет". Only saved
        /// labels (id above 0) are listed, as products are stored before new labels get their id.
        /// </summary>
        List<List_Copy> shildsList_Copies = new List<List_Copy>();

        /// <summary>
        /// While true, ProductShild_Changed ignores the combos, so filling them from code does not
        /// change the product.
        /// </summary>
        bool suppressShildChange;

        public F_ProductWindow(MainWindow _parent, DataBaseClass _shild, SQL_Data? _sql, bool _dbIsLoading)
        {
            mParent = _parent;
            mShild = _shild;
            mSql = _sql;
            dbIsLoading = _dbIsLoading;
            InitializeComponent();

            mParent.openedWindow = Common.OpenedWindow.wProduct;

            // The label lists are filled first, because Fill_ProductList ends in Fill_ProductInfo,
            // which looks up label ids in shildsList_Copies.
            Fill_ShildLists();
            Fill_ProductList(-1);
        }


        /// <summary>
        /// Заполнение списка товаров; selectedIndex - позиция в mShild.productions (-1 = первый товар)
        /// </summary>
        void Fill_ProductList(int selectedIndex)
        {
            // Both lists are cleared together so that row i of product_list and entry i of
            // productsList_Copies stay in step.
            productsList_Copies.Clear();
            product_list.Items.Clear();

            if (mShild?.productions != null)
            {
                for (int i = 0; i < mShild.productions.Count; i++)
                {
                    if (mShild.productions[i].isDeleted)
                        continue;

                    productsList_Copies.Add(new List_Copy { ID = mShild.productions[i].ID, index = i, Name = mShild.productions[i].Name });
                    product_list.Items.Add(mShild.productions[i].Name);
                }
            }

            // A deleted or absent position, including -1, selects the first row; with no products
            // shown, row stays -1 and the editor is hidden.
            int row = productsList_Copies.FindIndex(p => p.index == selectedIndex);
            if (row < 0 && productsList_Copies.Count > 0)
                row = 0;
            product_list.SelectedIndex = row;

            // Called directly so the editor shows the product at the new row whether or not a
            // selection event fires.
            Fill_ProductInfo();
        }

        /// <summary>
        /// Заполнение списков этикеток (товара, итоговой, паллеты)
        /// </summary>
        void Fill_ShildLists()
        {
            // Set before clearing, so any selection change caused by Clear and Add is ignored by
            // ProductShild_Changed and cannot overwrite the selected product's label ids.
            suppressShildChange = true;
            shildsList_Copies.Clear();

            if (mShild?.shild != null)
            {
                for (int i = 0; i < mShild.shild.Count; i++)
                {
                    if (mShild.shild[i].isDeleted || mShild.shild[i].id <= 0)
                        continue;
                    shildsList_Copies.Add(new List_Copy { ID = mShild.shild[i].id, index = i, Name = mShild.shild[i].shildName });
                }
            }

            // All three combos share one item order, so item k in any of them is
            // shildsList_Copies[k - 1].
            foreach (var comboBox in new[] { product_shild, product_shild_resume, product_shild_pallett })
            {
                comboBox.Items.Clear();
                comboBox.Items.Add("Нет");
                foreach (var shildCopy in shildsList_Copies)
                    comboBox.Items.Add(shildCopy.Name);
            }
            suppressShildChange = false;
        }

        ProductionClass? GetSelectedProduct()
        {
            int row = product_list.SelectedIndex;
            if (mShild?.productions == null || row < 0 || row >= productsList_Copies.Count)
                return null;
            // The row is mapped through productsList_Copies, because hidden deleted products make
            // row numbers differ from list positions.
            return mShild.productions[productsList_Copies[row].index];
        }

        /// <summary>
        /// Параметры выбранного товара
        /// </summary>
        void Fill_ProductInfo()
        {
            var product = GetSelectedProduct();
            product_param_menu.IsVisible = product != null;
            if (product == null)
                return;

            product_name.Text = product.Name;
            product_shild_name.Text = product.NameForShild;
            product_gtin.Text = product.GTIN;
            product_plu.Text = product.PLU.ToString();
            product_storlife.Text = product.StorLife.ToString();
            // Any nonzero isUse shows as "Да".
            product_is_use.Text = product.isUse != 0 ? "Да" : "Нет";

            suppressShildChange = true;
            // FindIndex gives -1 for an id not listed (unbound, deleted or unsaved label), so + 1
            // selects item 0 "Нет"; a label at list position 2 selects item 3.
            product_shild.SelectedIndex = shildsList_Copies.FindIndex(s => s.ID == product.ShildID) + 1;
            product_shild_resume.SelectedIndex = shildsList_Copies.FindIndex(s => s.ID == product.ShildResumeID) + 1;
            product_shild_pallett.SelectedIndex = shildsList_Copies.FindIndex(s => s.ID == product.ShildPalletID) + 1;
            suppressShildChange = false;
        }

        private void ProductList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            Fill_ProductInfo();
        }

        private void ProductShild_Changed(object? sender, SelectionChangedEventArgs e)
        {
            if (suppressShildChange || sender is not ComboBox comboBox)
                return;

            var product = GetSelectedProduct();
            if (product == null)
                return;

            // "Нет" (item 0) unbinds the label.
            long shildId = comboBox.SelectedIndex > 0 ? shildsList_Copies[comboBox.SelectedIndex - 1].ID : -1;

            // The id is written straight into the product object in mShild, with no confirmation
            // step.
            if (comboBox == product_shild)
                product.ShildID = shildId;
            else if (comboBox == product_shild_resume)
                product.ShildResumeID = shildId;
            else if (comboBox == product_shild_pallett)
                product.ShildPalletID = shildId;
        }

        private async void AddProduct_Clicked(object? sender, RoutedEventArgs args)
        {
            if (mShild == null)
                return;
            if (mShild.productions == null)
                mShild.productions = new List<ProductionClass>();

            // Новый товар (ID = 0) записывается в БД при сохранении проекта
            string name = "Новый товар";
            // Deleted products count too. Example: with "Новый товар" and "Новый товар 2" present,
            // the loop ends at "Новый товар 3".
            for (int n = 2; mShild.productions.Any(p => p.Name == name); n++)
                name = "Новый товар " + n;

            // The product is added only after the dialog accepts it and its name is still unique,
            // so cancelling leaves mShild unchanged.
            var product = new ProductionClass(-1, true, name);

            if (!await ShowProductSettings(product))
                return;

            // The dialog may have changed the name, so uniqueness is checked again.
            if (IsNameUsed(product))
                return;

            mShild.productions.Add(product);
            Fill_ProductList(mShild.productions.Count - 1);
        }

        private async void EditProduct_Clicked(object? sender, RoutedEventArgs args)
        {
            await EditSelectedProduct();
        }

        private async void ProductList_DoubleTapped(object? sender, TappedEventArgs e)
        {
            await EditSelectedProduct();
        }

        private async Task EditSelectedProduct()
        {
            var product = GetSelectedProduct();
            if (product == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Не выбран товар");
                return;
            }

            // Taken before the dialog so the same product can be reselected after the list is
            // rebuilt.
            int index = productsList_Copies[product_list.SelectedIndex].index;
            // The dialog edits the product object in place, so this copy is what Fill rolls back
            // to.
            var before = product.Copy();

            if (!await ShowProductSettings(product))
                return;

            // A product not yet saved is matched to the database by name, so the name must stay
            // unique.
            if (product.ID == 0 && IsNameUsed(product))
                product.Fill(before);

            // Rebuilt even after a rollback, so the list and editor show the product's current
            // name.
            Fill_ProductList(index);
        }

        /// <summary>
        /// Окно настроек товара; true - изменения приняты
        /// </summary>
        private async Task<bool> ShowProductSettings(ProductionClass product)
        {
            var win = new K_ProductSettings(mParent, product);
            mParent.ShowOverlay();
            try
            {
                await win.ShowDialog(mParent);
            }
            finally
            {
                mParent.HideOverlay();
            }
            // Read after the finally has hidden the overlay, which happens even if showing the
            // dialog throws.
            return win.result;
        }

        /// <summary>
        /// Проверка названия нового товара: при сохранении товар с ID = 0 объединяется с
        /// товаром БД с тем же названием
        /// </summary>
        private bool IsNameUsed(ProductionClass product)
        {
            // Compares exact names against every other product, deleted ones included.
            if (mShild.productions.Any(p => p != product && p.Name == product.Name))
            {
                Common.Common_Class.MessageBoxShow(mParent, "Товар с таким названием уже есть в проекте!");
                return true;
            }
            return false;
        }

        private async void DeleteProduct_Clicked(object? sender, RoutedEventArgs args)
        {
            var product = GetSelectedProduct();
            if (product == null)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Не выбран товар");
                return;
            }

            if (await Common.Common_Class.MessageBoxShowAsync(mParent, "Удалить товар «" + product.Name + "»?", "Удаление товара",
                K_MessageBox.MessageBoxButtons.YesNo,
                K_MessageBox.MessageBoxType.Question, true) != K_MessageBox.MessageBoxResult.Yes)
                return;

            // A product never saved is simply dropped; a saved one is flagged and removed from the
            // database when the project is saved.
            if (product.ID == 0)
                mShild.productions.Remove(product);
            else
                product.isDeleted = true;

            Fill_ProductList(-1);
        }

        /// <summary>
        /// Row record for both mapping lists: ID is the database id, index the position in the
        /// source list, Name the shown text.
        /// </summary>
        private class List_Copy
        {
            public long ID { get; set; }
            public int index { get; set; }
            public string Name { get; set; } = "";
        }
    }
}
