/*
 * Click handlers for the editor's two delete buttons. Each checks that its list has a selection
 * whose index falls inside the matching copies collection, then asks a Yes/No question in a dialog
 * owned by mParent. Only a Yes answer starts the delete: field_list pairs with fieldsList_Copies
 * and DeleteField, and lable_list pairs with shildsList_Copies and DeleteShild.
 */
using Avalonia.Controls;

namespace lable_redo_v4.Views;

public partial class F_LableWindow : UserControl
{
    private async void DeletefieldButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, so that case is rejected, and so is any
        // index at or past fieldsList_Copies.Count.
        if (field_list == null || field_list.SelectedIndex < 0 ||
            field_list.SelectedIndex >= fieldsList_Copies.Count)
        {
            Common.Common_Class.MessageBoxShow(mParent, "Ошибка: не выбран удаляемый объект или индекс выходит за пределы списка");
            return;
        }
        
        // The handler waits here for the user's answer, and any answer except Yes changes nothing.
        var result = await Common.Common_Class.MessageBoxShowAsync(
            mParent, 
            "Удалить поле " + field_list?.SelectedItem + "?", 
            "Удаление поля", 
            K_MessageBox.MessageBoxButtons.YesNo,
            K_MessageBox.MessageBoxType.Question);
        
        if (result == K_MessageBox.MessageBoxResult.Yes)
        {
            DeleteField();
        }
    }

    private async void DeletelableButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Same guard as for fields, but checked against shildsList_Copies.
        if (lable_list == null || lable_list.SelectedIndex < 0 ||
            lable_list.SelectedIndex >= shildsList_Copies.Count)
        {
            Common.Common_Class.MessageBoxShow(mParent, "Ошибка: не выбран удаляемый объект или индекс выходит за пределы списка");
            return;
        }
        
        var result = await Common.Common_Class.MessageBoxShowAsync(
            mParent, 
            "Удалить этикетку " + lable_list?.SelectedItem + "?", 
            "Удаление зтикетки", 
            K_MessageBox.MessageBoxButtons.YesNo,
            K_MessageBox.MessageBoxType.Question);
        
        if (result == K_MessageBox.MessageBoxResult.Yes)
        {
            DeleteShild();
        }
    }

}
