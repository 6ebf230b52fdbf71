/*
 * Keeps the grid rows (viewModel.Lines) and the list lines paired by index. FillLines reloads both
 * from the database. StoreEdits compares row i with lines[i] and writes back only the rows that
 * differ. Add and save call StoreEdits before reloading. Delete removes the selected line by its
 * ID and then reloads.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using lable_redo_v4.ViewModels;
using sql_lr4;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    /// <summary>
    /// The project's production lines: number and description are edited in the grid and saved
    /// with UpdateLineInfo; lines are added and deleted in the database at once.
    /// </summary>
    public partial class K_EditLineList : Window
    {
        private readonly MainWindow mParent;
        private readonly DataBaseClass mShild;
        private readonly SQL_Data? mSql;
        private readonly K_EditLineListViewModel viewModel = new K_EditLineListViewModel();

        /// <summary>Row i of the grid shows lines[i].</summary>
        private List<LineInfoClass> lines = new List<LineInfoClass>();

        public K_EditLineList(MainWindow parent, DataBaseClass shild, Settings param, SQL_Data? sql)
        {
            mParent = parent;
            mShild = shild;
            mSql = sql;
            InitializeComponent();
            DataContext = viewModel;
            FillLines();
        }

        private void FillLines()
        {
            // If ReadLineInfo returns null, the lines already in mShild are kept. Otherwise the
            // new list is also put into the shared DataBaseClass.
            if (mSql != null) mShild.lines = mSql.ReadLineInfo() ?? mShild.lines;
            mShild.lines ??= new List<LineInfoClass>();
            // A separate list holding the same LineInfoClass objects, which StoreEdits changes in
            // place.
            lines = mShild.lines.ToList();
            viewModel.Lines = new ObservableCollection<K_EditLineListViewModel.LineData>(lines.Select(l =>
                new K_EditLineListViewModel.LineData(l.LineId, l.LineInfo) { IsUse = l.inWork != 0 }));
        }

        private void AddLine_Clicked(object? sender, RoutedEventArgs args)
        {
            if (mSql == null) return;
            // Edits not saved yet are stored first, as the grid is read again from the database.
            StoreEdits();
            int number = lines.Count == 0 ? 1 : lines.Max(l => l.LineId) + 1;
            mSql.UpdateLineInfo(new LineInfoClass(number));
            FillLines();
        }

        private async void DeleteLine_Clicked(object? sender, RoutedEventArgs args)
        {
            int row = editline_list.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. The upper bound covers a grid row with
            // no matching entry in lines.
            if (mSql == null || row < 0 || row >= lines.Count) return;
            if (await Common_Class.MessageBoxShowAsync(mParent, "Удалить линию " + lines[row].LineId + "?", "Удаление линии",
                    MessageBoxButtons.YesNo, MessageBoxType.Question) != MessageBoxResult.Yes) return;
            // Deletes by ID, not by the LineId number shown in the confirmation.
            mSql.DeleteLineInfo(lines[row].ID);
            FillLines();
        }

        private void SaveLines_Clicked(object? sender, RoutedEventArgs args)
        {
            if (mSql == null) return;
            StoreEdits();
            FillLines();
        }

        private void StoreEdits()
        {
            var rows = viewModel.Lines.ToList();
            // Stops at the shorter of the two lists, so any rows beyond lines are ignored.
            for (int i = 0; i < rows.Count && i < lines.Count; i++)
            {
                if (lines[i].LineId == rows[i].Number && lines[i].LineInfo == rows[i].Discribtion) continue;
                lines[i].LineId = rows[i].Number;
                lines[i].LineInfo = rows[i].Discribtion ?? "";
                // Both callers return early when mSql is null, so it is set here.
                mSql!.UpdateLineInfo(lines[i]);
            }
        }

        private void Close_Clicked(object? sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
