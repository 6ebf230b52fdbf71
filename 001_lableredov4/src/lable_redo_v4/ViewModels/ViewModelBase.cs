/*
 * Shared base for view models, built on the toolkit's ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace lable_redo_v4.ViewModels;

public partial class ViewModelBase : ObservableObject
{
    public ViewModelBase()
    {
    }
}
