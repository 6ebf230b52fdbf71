/*
 * Dialog window that stores the clicked open option in result and then closes, so the caller reads
 * result once the window has shut.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace lable_redo_v4.Views;

public partial class K_OpenProject : Window
{
    /// <summary>
    /// Set only by the two choice handlers; Cancel closes without assigning it.
    /// </summary>
    public OpenTypeResult result;

    public K_OpenProject(MainWindow _parent)
    {
        InitializeComponent();
        Owner = _parent;
        this.EnableEscapeClose(_parent);
    }

    private void NewDB_Clicked(object? sender,RoutedEventArgs args)
    {
        result = OpenTypeResult.NewDB;
        this.Close();
    }

    private void CreateSLD_Clicked(object? sender,RoutedEventArgs args)
    {
        result = OpenTypeResult.CreateSLD;
        this.Close();
    }

    private void Cancel_Clicked(object? sender,RoutedEventArgs args)
    {
        this.Close();
    }
}
