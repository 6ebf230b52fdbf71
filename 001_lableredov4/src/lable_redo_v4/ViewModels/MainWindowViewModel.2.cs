/*
 * Main window view model exposing one fixed, read-only greeting string.
 */
namespace lable_redo_v4.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    public string Greeting { get; } = "Welcome to Avalonia!";
}
