/*
 * Edits a label's name, width, height and gap in a dialog. The constructor takes a copy with
 * Copy(false), and the text boxes are filled from that copy and parsed back into it. Store_Clicked
 * checks for empty fields and duplicate names, then calls Store_ShildParam. Only when that returns
 * an empty string is the copy pushed into the original with Fill and result set to true. Callers
 * read result after the window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using lable_redo_v4.Common;
using static lable_redo_v4.Views.MainWindow;
using static lable_redo_v4.Common.Common_Class;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using static lable_redo_v4.Common.UI_Utils;

namespace lable_redo_v4.Views;

public partial class K_ShildSettings : Window
{
    ShildClass mShildClass;
    ShildClass ShildCopy;
    MainWindow mParent;
    DataBaseClass mShild;
    public bool result;
    public K_ShildSettings(MainWindow _parent, ShildClass _shildClass, DataBaseClass _shild)
    {
        mParent = _parent;
        mShildClass = _shildClass;
        mShild = _shild;

        // Edits go to this copy, so Cancel or a failed validation leaves the passed object
        // unchanged.
        ShildCopy = _shildClass.Copy(false);

        InitializeComponent();

        // Центрируем относительно родительского окна
        Owner = mParent;
        var currentScreen = Screens.Primary;
        if (currentScreen != null)
        {
            // Рассчитываем размеры окна
            var maxSize = currentScreen.Bounds;
            // Size is a third of the primary screen. For 1920x1080 that gives 640 by 337.5, and
            // with a parent at X=100 that is 1200 wide, the left edge lands at 100 + (1200 - 640)
            // / 2 = 380.
            var width = maxSize.Width / 3;
            var height = maxSize.Height / 3.2;

            this.Width = width;
            this.Height = height;

            // Центрируем окно в области родительского окна
            this.Position = new PixelPoint(
                (int)(mParent.Position.X + (mParent.Bounds.Width - width) / 2),
                (int)(mParent.Position.Y + (mParent.Bounds.Height - height) / 2)
            );
        }

        Fill_Fields();

        this.EnableEscapeClose(mParent);

    }
    private void Store_Clicked(object sender, RoutedEventArgs args)
    {
        // Only exactly empty text is caught here; a whitespace-only name reaches Store_ShildParam
        // and is rejected there after trimming.
        if (shild_name.Text == "" || shild_width.Text == "" || shild_height.Text == "" || shild_gap.Text == "")
        {
            Common_Class.MessageBoxShow(mParent, "Есть пустые поля");
            return;
        }

        for (int i = 0; i < mShild.shild.Count; i++)
        {
            // Comparing ids skips the label being edited, so keeping its own name is not a clash.
            if (mShild.shild[i].id != mShildClass.id && mShild.shild[i].shildName == shild_name.Text)
            {
                Common_Class.MessageBoxShow(mParent, "Этикетка с таким имененм уже существует");
                return;
            }
        }

        string err_mess = Store_ShildParam();
        if (err_mess == "")
        {
            // Fill runs only after every field parsed, so the original never receives a partial
            // set of values.
            mShildClass.Fill(ShildCopy);
            result = true;
            Close();
        }
        else
        {
            Common_Class.MessageBoxShow(mParent, err_mess);
        }
    }
    private void Cancel_Clicked(object sender, RoutedEventArgs args)
    {
        result = false;
        Close();
    }

    private void Fill_Fields()
    {
        shild_name.Text = ShildCopy.shildName;
        shild_width.Text = ShildCopy.shildWidth.ToString();
        shild_height.Text = ShildCopy.shildHeight.ToString();
        shild_gap.Text = ShildCopy.shildGap.ToString();
    }
    /// <summary>
    /// Returns the first error found, or an empty string when all four fields were accepted; fields
    /// written before an error stay in the copy only.
    /// </summary>
    private string Store_ShildParam()
    {
        if (shild_name != null && shild_name.Text != null) 
        {
            if (shild_name.Text.Trim() != "") 
            { 
                ShildCopy.shildName = shild_name.Text; 
            }
            else 
            { 
                return "Наименование этикетки не может быть пустым!"; 
            }
        }
        if (shild_width != null && shild_width.Text != null) 
        {
            int parsed;
            if (Int32.TryParse(shild_width.Text, out parsed))
            {
                ShildCopy.shildWidth = parsed;
            }
            else { return "Высота может содержать только цифры!"; }
        }
        if (shild_height != null && shild_height.Text != null) 
        {
            int parsed;
            if (Int32.TryParse(shild_height.Text, out parsed))
            {
                ShildCopy.shildHeight = parsed;
            }
            else { return "Высота может содержать только цифры!"; }
        }
        if (shild_gap != null && shild_gap.Text != null) 
        {
            int parsed;
            if (Int32.TryParse(shild_gap.Text, out parsed))
            {
                ShildCopy.shildGap = parsed;
            }
            else { return "Высота может содержать только цифры!"; }
        }

        return "";
    }
}
