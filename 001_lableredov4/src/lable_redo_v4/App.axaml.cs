/*
 * Starts the Avalonia application. Initialize loads the XAML markup, and
 * OnFrameworkInitializationCompleted then opens MainWindow under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace lable_redo_v4
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other lifetime, no main window is created.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new Views.MainWindow();
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
