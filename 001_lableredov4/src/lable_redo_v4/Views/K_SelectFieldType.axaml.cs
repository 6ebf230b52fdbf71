/*
 * A modal picker that leaves the chosen FieldTypes in result, or None when cancelled or closed
 * another way.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace lable_redo_v4.Views;

public partial class K_SelectFieldType : Window
{
    public FieldTypes result = FieldTypes.None;

    public K_SelectFieldType(MainWindow _parent)
    {
        InitializeComponent();
        Owner = _parent;
        this.EnableEscapeClose(_parent);
    }

    /// <summary>
    /// Each type button carries the FieldTypes name in its Tag.
    /// </summary>
    private void FieldType_Clicked(object? sender, RoutedEventArgs args)
    {
        // A Tag that is missing or does not parse leaves result unchanged, so the window closes
        // with None.
        if (sender is Button button && Enum.TryParse(button.Tag as string, out FieldTypes fieldType))
        {
            result = fieldType;
        }
        Close();
    }

    private void Cancel_Clicked(object? sender, RoutedEventArgs args)
    {
        result = FieldTypes.None;
        Close();
    }
}
