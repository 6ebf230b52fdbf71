/*
 * Implements a settings window for editing one production record without touching it until the
 * user confirms. The constructor takes the parent window and the product and keeps the object
 * returned by Copy() as a working copy. It then sizes and centres the window against the parent
 * and loads the copy into the controls. Store validates the controls in a fixed order and writes
 * them into the copy, stopping at the first bad field and showing its message. On success it
 * passes the copy to the original's Fill, sets result and closes. The two checkbox handlers stop
 * the QS and unique-id options from both staying checked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using lable_redo_v4;
using System;
using System.Linq;

namespace lable_redo_v4.Views;

public partial class K_ProductSettings : Window
{
    /// <summary>
    /// Read by the caller after the window closes: true only after a successful store, false after
    /// Cancel, and otherwise still at its default false.
    /// </summary>
    public bool result;
    /// <summary>
    /// Every control reads from and writes to this object, so rejected or cancelled edits never
    /// reach mProduct.
    /// </summary>
    private ProductionClass ProductCopy;
    /// <summary>
    /// The record supplied by the caller; it changes only through Fill in Store_Clicked.
    /// </summary>
    private ProductionClass mProduct;
    private MainWindow mParent;

    /// <summary>
    /// The copy is taken before InitializeComponent, and Fill_Fields runs after it, because
    /// Fill_Fields needs both the copy and the created controls.
    /// </summary>
    public K_ProductSettings(MainWindow _parent, ProductionClass _product)
    {

        mParent = _parent;
        mProduct = _product;
        ProductCopy = _product.Copy();
        InitializeComponent();
        Owner = mParent;

        // If no primary screen is reported, the window keeps the size and position from its
        // markup.
        var scr = Screens.Primary;
        if (scr != null)
        {
            var r = scr.Bounds;
            // The window takes a fixed share of the screen. For example, a 1920x1080 screen gives
            // a width of about 1066.67 and a height of 720.
            var w = r.Width / 1.8;
            var h = r.Height / 1.5;
            Width = w;
            Height = h;
            // Centres the window on the parent, and the int casts truncate. With the parent at
            // (100,50) and bounds 1600x900, x = 100 + (1600-1066.67)/2 = 366 and y = 50 +
            // (900-720)/2 = 140.
            Position = new((int)(mParent.Position.X + ((mParent.Bounds.Width - w) / 2)), (int)(mParent.Position.Y + ((mParent.Bounds.Height - h) / 2)));
        }

        Fill_Fields();

        this.EnableEscapeClose(mParent, false);

    }

    private void Store_Clicked(object sender, RoutedEventArgs args)
    {
        // Store_PrinterFields returns an empty string when every field is valid, otherwise the
        // message for the first failing field.
        var Res = Store_PrinterFields();
        if (Res == "")
        {
            // A failed earlier attempt may already have written some fields into the copy, but
            // each new attempt reads every control again before anything reaches mProduct.
            mProduct.Fill(ProductCopy);
            result = true;
            Close();
        }
        else Common.Common_Class.MessageBoxShow(mParent, Res);
    }

    private void Cancel_Clicked(object sender, RoutedEventArgs args)
    {
        result = false;
        Close();
    }

    private void Fill_Fields()
    {
        settings_product_name.Text = ProductCopy.Name;
        settings_gtin.Text = ProductCopy.GTIN;
        settings_plu.Text = ProductCopy.PLU.ToString();
        // A stored "0" is shown as ten zeros. This matches Store_PrinterFields, which saves an
        // empty TNVD field as ten zeros.
        settings_code_tnvd.Text = ProductCopy.Tnvd == "0" ? "0000000000" : ProductCopy.Tnvd;
        settings_code_1c.Text = ProductCopy.Code1C;
        settings_shild_name.Text = ProductCopy.NameForShild;
        // Price is held as an integer in hundredths, so 12345 is shown as 123.45 in the current
        // culture's format.
        settings_price.Text = ((float)ProductCopy.Price / 100).ToString();
        settings_container_weight.Text = ProductCopy.Tare.ToString();
        settings_expiration_date.Text = ProductCopy.StorLife.ToString();
        settings_box_weight.Text = ProductCopy.BoxTare.ToString();
        settings_line_number.Text = ProductCopy.LineId.ToString();
        // The option flags are stored as ints, and any nonzero value shows as checked.
        settings_qc.IsChecked = ProductCopy.isUseQS != 0;
        settings_unic_id.IsChecked = ProductCopy.isUseUuid != 0;
        settings_use_for_work.IsChecked = ProductCopy.isUse != 0;
        settings_stop_for_weighing.IsChecked = ProductCopy.isStaticWeigth != 0;
        settings_not_check_barcode.IsChecked = ProductCopy.isNotCheckBarCode != 0;
        settings_min_weight.Text = ProductCopy.WinMin.ToString();
        settings_max_weight.Text = ProductCopy.WinMax.ToString();
        settings_fix_weight.Text = ProductCopy.FixWeight.ToString();
        settings_fix_weight_box.Text = ProductCopy.FixBoxWeight.ToString();
        settings_gtin_2.Text = ProductCopy.GTIN_2;
        settings_dop_code.Text = ProductCopy.Prefix.ToString();
        // ParametrGroup is 1-based while SelectedIndex is 0-based, so group 3 selects index 2.
        // Group 0, a negative group or a group above the item count selects nothing (-1).
        settings_param_groupp.SelectedIndex = (ProductCopy.ParametrGroup >= 0 && ProductCopy.ParametrGroup <= settings_param_groupp.Items.Count)? ProductCopy.ParametrGroup - 1 : -1;
    }

    /// <summary>
    /// Checks run top to bottom and return at the first error. A control whose Text is null is
    /// skipped, so the copy keeps its earlier value for that field.
    /// </summary>
    private string Store_PrinterFields()
    {

        if (settings_product_name != null)
        {
            if (settings_product_name.Text != null)
            {
                // Trim is used only for the emptiness test, and the name is stored untrimmed.
                if (settings_product_name.Text.Trim() != "")
                    ProductCopy.Name = settings_product_name.Text;
                else return "Наименование продукта не может быть пустым!";
            }
        }

        if (settings_gtin != null)
        {
            if (settings_gtin.Text != null)
            {
                string str = settings_gtin.Text;
                // All returns true for an empty string, so an empty GTIN passes this digit check
                // and is then rejected by the length check.
                if (!str.All(Char.IsDigit))
                {
                    return "GTIN должен содержать только цифры!";
                }
                if (str.Length != 14)
                {
                    return "GTIN должен содержать 14 символов!";
                }
                ProductCopy.GTIN = str;
            }
        }

        if (settings_plu != null)
        {
            if (settings_plu.Text != null)
            {
                // Unlike the weight fields below, an empty PLU fails TryParse and produces the
                // error. int.TryParse also accepts a leading sign and surrounding spaces, so "-5"
                // is accepted.
                bool res = int.TryParse(settings_plu.Text, out int _plu);
                if (res)
                {
                    ProductCopy.PLU = _plu;
                }
                else
                {
                    return "PLU может содержать только цифры!";
                }
            }
        }

        if (settings_code_tnvd != null)
        {
            if (settings_code_tnvd.Text != null)
            {
                if (!settings_code_tnvd.Text.All(Char.IsDigit))
                {
                    return "TNVD должен содержать только цифры!";
                }
                // Only an empty value or exactly ten digits pass. An empty value is saved as ten
                // zeros.
                if (settings_code_tnvd.Text.Length != 10 && settings_code_tnvd.Text.Length != 0)
                {
                    return "TNVD должен содержать 10 символов!";
                }
                if (settings_code_tnvd.Text.Length == 0) ProductCopy.Tnvd = "0000000000";
                else ProductCopy.Tnvd = settings_code_tnvd.Text;
            }
        }

        if (settings_code_1c != null)
        {
            if (settings_code_1c.Text != null)
            {
                ProductCopy.Code1C = settings_code_1c.Text;
            }
        }

        if (settings_shild_name != null)
        {
            if (settings_shild_name.Text != null)
            {
                if (settings_shild_name.Text.Trim() != "")
                    ProductCopy.NameForShild = settings_shild_name.Text;
                else return "Наименование этикетки не может быть пустым!";
            }
        }

        if (settings_price != null)
        {
            if (settings_price.Text != null)
            {
                // Parses with the current culture and converts to hundredths, and the int cast
                // drops extra decimals: "12.345" becomes 1234. An empty price fails parsing and
                // returns the error.
                bool res = decimal.TryParse(settings_price.Text, out decimal _price);
                if (res)
                {
                    ProductCopy.Price = (int)(_price * 100);
                }
                else
                {
                    return "Цена может содержать только цифры!";
                }
            }
        }

        if (settings_container_weight != null)
        {
            if (settings_container_weight.Text != null)
            {
                // An empty field means 0. The tare, storage life, box, line, weight and prefix
                // fields all follow this same pattern.
                if (settings_container_weight.Text == "")
                {
                    ProductCopy.Tare = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_container_weight.Text, out int _weight);
                    if (res)
                    {
                        ProductCopy.Tare = _weight;
                    }
                    else
                    {
                        return "Вес тары может содержать только цифры!";
                    }
                }
            }

        }

        if (settings_expiration_date != null)
        {
            if (settings_expiration_date.Text != null)
            {
                if (settings_expiration_date.Text == "")
                {
                    ProductCopy.StorLife = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_expiration_date.Text, out int _sl);
                    if (res)
                    {
                        ProductCopy.StorLife = _sl;
                    }
                    else
                    {
                        return "Срок годности может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_box_weight != null)
        {
            if (settings_box_weight.Text != null)
            {
                if (settings_box_weight.Text == "")
                {
                    ProductCopy.BoxTare = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_box_weight.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.BoxTare = _w;
                    }
                    else
                    {
                        return "Вес короба может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_line_number != null)
        {
            if (settings_line_number.Text != null)
            {
                if (settings_line_number.Text == "")
                {
                    ProductCopy.LineId = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_line_number.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.LineId = _w;
                    }
                    else
                    {
                        return "№ линии может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_min_weight != null)
        {
            if (settings_min_weight.Text != null)
            {
                if (settings_min_weight.Text == "")
                {
                    ProductCopy.WinMin = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_min_weight.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.WinMin = _w;
                    }
                    else
                    {
                        return "Минимальный вес может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_max_weight != null)
        {
            if (settings_max_weight.Text != null)
            {
                if (settings_max_weight.Text == "")
                {
                    ProductCopy.WinMax = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_max_weight.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.WinMax = _w;
                    }
                    else
                    {
                        return "Максимальный вес может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_fix_weight != null)
        {
            if (settings_fix_weight.Text != null)
            {
                if (settings_fix_weight.Text == "")
                {
                    ProductCopy.FixWeight = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_fix_weight.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.FixWeight = _w;
                    }
                    else
                    {
                        return "Фиксированный вес может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_fix_weight_box != null)
        {
            if (settings_fix_weight_box.Text != null)
            {
                if (settings_fix_weight_box.Text == "")
                {
                    ProductCopy.FixBoxWeight = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_fix_weight_box.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.FixBoxWeight = _w;
                    }
                    else
                    {
                        return "Фиксированный вес вложения в коробке может содержать только цифры!";
                    }
                }
            }
        }

        if (settings_gtin_2 != null)
        {
            if (settings_gtin_2.Text != null)
            {
                string str = settings_gtin_2.Text;
                if (!str.All(Char.IsDigit))
                {
                    return "GTIN_2 должен содержать только цифры!";
                }
                // Unlike GTIN, this second code may be left empty. Otherwise it must be exactly 14
                // digits.
                if (str.Length != 14 && str.Length != 0)
                {
                    return "GTIN_2 должен содержать 14 символов!";
                }
                ProductCopy.GTIN_2 = str;
            }
        }

        if (settings_dop_code != null)
        {
            if (settings_dop_code.Text != null)
            {
                if (settings_dop_code.Text == "")
                {
                    ProductCopy.Prefix = 0;
                }
                else
                {
                    bool res = int.TryParse(settings_dop_code.Text, out int _w);
                    if (res)
                    {
                        ProductCopy.Prefix = _w;
                    }
                    else
                    {
                        return "Дополнительный код может содержать только цифры!";
                    }
                }
            }
        }

        // IsChecked is a nullable bool, so an indeterminate state (null) is stored as 0, the same
        // as unchecked.
        if (settings_qc != null)
        {
            ProductCopy.isUseQS = (settings_qc.IsChecked == true) ? 1 : 0;
        }

        if (settings_unic_id != null)
        {
            ProductCopy.isUseUuid = (settings_unic_id.IsChecked == true) ? 1 : 0;
        }

        if (settings_use_for_work != null)
        {
            ProductCopy.isUse = (settings_use_for_work.IsChecked == true) ? 1 : 0;
        }

        if (settings_stop_for_weighing != null)
        {
            ProductCopy.isStaticWeigth = (settings_stop_for_weighing.IsChecked == true) ? 1 : 0;
        }

        if (settings_not_check_barcode != null)
        {
            ProductCopy.isNotCheckBarCode = (settings_not_check_barcode.IsChecked == true) ? 1 : 0;
        }

        if (settings_param_groupp != null)
        {
            // Reverses the mapping in Fill_Fields: index 2 becomes group 3, and no selection (-1)
            // becomes group 0.
            ProductCopy.ParametrGroup = settings_param_groupp.SelectedIndex + 1;
        }

        return "";
    }

    /// <summary>
    /// When QS is checked while the unique-id box is also checked, the unique-id box is cleared, so
    /// the option just chosen wins.
    /// </summary>
    private void CheckBoxQS_Changed(object sender, RoutedEventArgs e)
    {
        if (settings_qc.IsChecked == true)
        {
            if (settings_unic_id.IsChecked == true)
            {
                settings_unic_id.IsChecked = false;
            }
        }
    }

    /// <summary>
    /// Mirror of the QS handler: checking the unique-id box clears QS. If clearing a box
    /// programmatically fires the other handler, that handler finds one box already unchecked and
    /// does nothing.
    /// </summary>
    private void CheckBoxID_Changed(object sender, RoutedEventArgs e)
    {
        if (settings_qc.IsChecked == true)
        {
            if (settings_unic_id.IsChecked == true)
            {
                settings_qc.IsChecked = false;
            }
        }
    }
}
