/*
 * A dialog for choosing a trial print mode: it sizes itself to a quarter of the primary screen's
 * width and a third of its height, centers over its parent, and stores the clicked mode in result
 * before closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using lable_redo_v4;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using static System.Net.Mime.MediaTypeNames;
using ReactiveUI;
using System.Reactive;

namespace lable_redo_v4.Views;

public partial class K_TrialPrinting : Window
{
    /// <summary>
    /// If the window closes without one of the three buttons, result keeps the enum's default
    /// value.
    /// </summary>
    public Common.PrintModes result;
    public K_TrialPrinting(MainWindow _parent)
    {
        InitializeComponent();
        this.Owner = _parent;
        var _scr = Screens.Primary;
        if (_scr != null) // Проверяем, что Screen существует
        {
            var _bounds = _scr.Bounds;
            double _w = _bounds.Width / 4;
            double _h = _bounds.Height / 3;
            this.Width = _w;
            this.Height = _h;
            // For example, a 1920x1080 screen gives 480x360, so a 1200x800 parent at (100,100)
            // puts this window at (460,320).
            this.Position = new PixelPoint(
                (int)(_parent.Position.X + ((_parent.Bounds.Width - _w) / 2)),
                (int)(_parent.Position.Y + ((_parent.Bounds.Height - _h) / 2))
            );
        }
        this.EnableEscapeClose(_parent);
    }

    private void Cancel_Clicked(object? sender, RoutedEventArgs args)
    {
        // Cancel is stored explicitly, so it differs from closing without any button.
        result = Common.PrintModes.Cancel;
        this.Close();
    }

    private void Text_Clicked(object? sender, RoutedEventArgs args)
    {
        result = Common.PrintModes.Text;
        this.Close();
    }

    private void Image_Clicked(object? sender, RoutedEventArgs args)
    {
        result = Common.PrintModes.Graph;
        this.Close();
    }
}
