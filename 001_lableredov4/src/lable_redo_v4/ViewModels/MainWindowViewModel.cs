/*
 * Main window view model that exposes a fixed greeting for binding.
 */
namespace lable_redo_v4.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    public string Greeting { get; } = "Welcome to Avalonia!";

    public MainWindowViewModel()
    {
    }
}
