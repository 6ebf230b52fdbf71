/*
 * Empty base view model inheriting change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace lable_redo_v4.ViewModels;

public class ViewModelBase : ObservableObject
{
}
