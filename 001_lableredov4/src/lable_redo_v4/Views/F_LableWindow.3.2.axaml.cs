/*
 * Handles deleting a selected field or label after confirmation. Each click handler checks that
 * its list control has a selection whose index also fits its matching copy list, and shows an
 * error and stops if not. Otherwise it awaits a Yes/No question box and calls the matching delete
 * method only when the answer is Yes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using lable_redo_v4.ViewModels;
using lable_redo_v4.Data;
using lable_redo_v4.Common;
using System;
using K_MessageBox;
using TextHelper;

namespace lable_redo_v4.Views
{
    public partial class F_LableWindow : UserControl
    {
        /// <summary>
        /// Pairs an entry's ID and Name with an OriginalIndex position.
        /// </summary>
        private class ShildField_List_Copy
        {
            public long ID { get; set; }
            public string Name { get; set; }
            public int OriginalIndex { get; set; }
        }

        private async void DeleteField_Click(object sender, RoutedEventArgs e)
        {
            // The upper bound is fieldsList_Copies.Count, so the selection must also index that
            // copy list; when the copy list is empty, every selection fails here.
            if (field_list == null || field_list.SelectedIndex < 0 || field_list.SelectedIndex >= fieldsList_Copies.Count)
            {
                Common_Class.MessageBoxShow(mParent, "Ошибка: не выбран удаляемый объект или индекс выходит за пределы списка");
                return;
            }

            var result = await Common_Class.MessageBoxShowAsync(mParent, $"Удалить поле {field_list?.SelectedItem?.ToString()}?", "Удаление поля", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);
            // Any answer other than Yes leaves the field untouched.
            if (result == K_MessageBox.MessageBoxResult.Yes)
            {
                DeleteField();
            }
        }

        private async void DeleteShild_Click(object? sender, RoutedEventArgs e)
        {
            // This is the same guard as for fields, checked against shildsList_Copies instead.
            if (lable_list == null || lable_list.SelectedIndex < 0 || lable_list.SelectedIndex >= shildsList_Copies.Count)
            {
                Common_Class.MessageBoxShow(mParent, "Ошибка: не выбран удаляемый объект или индекс выходит за пределы списка");
                return;
            }

            var result = await Common_Class.MessageBoxShowAsync(mParent, $"Удалить этикетку {lable_list?.SelectedItem?.ToString()}?", "Удаление зтикетки", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true);
            if (result == K_MessageBox.MessageBoxResult.Yes)
            {
                DeleteShild();
            }
        }
    }
}
