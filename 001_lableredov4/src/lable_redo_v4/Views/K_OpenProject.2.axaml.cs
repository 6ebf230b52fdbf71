/*
 * Shows a dialog owned by the main window, sized to a quarter of the primary screen's width and a
 * third of its height and centered over the parent. Each choice button stores its option in result
 * and closes the window. Cancel closes without setting it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using PixelPoint = Avalonia.PixelPoint;

namespace lable_redo_v4.Views;

public partial class K_OpenProject : Window
{
    /// <summary>
    /// The caller reads this after the window closes. It keeps its default value if Cancel closed
    /// the window.
    /// </summary>
    public OpenTypeResult result;

    public K_OpenProject(MainWindow _parent)
    {
        InitializeComponent();

        
        /// Сделать главным окном
        Owner = _parent;

        //  размер и позиция k_OpenProject
        Screen screen = Screens.Primary;
        if (screen != null)
        {
            var bounds = screen.Bounds;
            var newWidth = bounds.Width / 4;
            var newHeight = bounds.Height / 3;
            Width = newWidth;
            Height = newHeight;
            // For a 1920x1080 screen the size is 480x360, so a parent at X=100 with width 1000
            // puts the left edge at 100 + (1000 - 480) / 2 = 360.
            Position = new PixelPoint(
                (int)(_parent.Position.X + (_parent.Bounds.Width - newWidth) / 2),
                (int)(_parent.Position.Y + (_parent.Bounds.Height - newHeight) / 2)
            );
        }

        // Обработка нажатия Esc
        this.EnableEscapeClose(_parent);
    }

    private void NewDB_Clicked(object sender, RoutedEventArgs args)
    {
        result = OpenTypeResult.NewDB;
        Close();
    }

    private void CreateSLD_Clicked(object sender, RoutedEventArgs args)
    {
        result = OpenTypeResult.CreateSLD;
        Close();
    }

    private void Cancel_Clicked(object sender, RoutedEventArgs args)
    {
        Close();
    }
}
