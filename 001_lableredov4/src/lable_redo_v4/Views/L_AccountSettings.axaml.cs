/*
 * Loads the staff list from SQL_Data into staff and shows it in the grid through StaffRow wrappers
 * in rows. Grid edits therefore change the StaffClass objects directly. Adding and deleting only
 * mark objects in staff with IsNew or IsDeleted. Nothing reaches the database until
 * SaveStaff_Clicked passes the whole list to UpdateStaff. A successful save, or declining to
 * overwrite a conflict, reloads everything from the database.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using sql_lr4;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    /// <summary>
    /// The staff list of the project database: edited in a grid and saved in one go with
    /// UpdateStaff, which reports rows changed elsewhere as conflicts.
    /// </summary>
    public partial class L_AccountSettings : Window
    {
        private readonly MainWindow mParent;
        private readonly SQL_Data? mSql;
        private List<StaffClass> staff = new List<StaffClass>();
        private readonly ObservableCollection<StaffRow> rows = new ObservableCollection<StaffRow>();

        public L_AccountSettings(MainWindow parent, DataBaseClass? shild, SQL_Data? sql)
        {
            mParent = parent;
            mSql = sql;
            InitializeComponent();
            account_list.ItemsSource = rows;
            FillStaff();
        }

        private void FillStaff()
        {
            // Without a connection the list is empty. Reloading replaces staff, so any marks and
            // unsaved edits are discarded.
            staff = mSql?.ReadStaffForLine(-1) ?? new List<StaffClass>();
            rows.Clear();
            foreach (var s in staff) rows.Add(new StaffRow(s));
        }

        private void AddStaff_Clicked(object? sender, RoutedEventArgs args)
        {
            // A new UniqueId and IsNew mark this object as one not yet in the database.
            var s = new StaffClass { UniqueId = Guid.NewGuid(), IsNew = true };
            staff.Add(s);
            rows.Add(new StaffRow(s));
            account_list.SelectedIndex = rows.Count - 1;
        }

        private void DeleteStaff_Clicked(object? sender, RoutedEventArgs args)
        {
            if (account_list.SelectedItem is not StaffRow row) return;
            // The object stays in staff with IsDeleted set, so UpdateStaff still receives it; only
            // the grid row is removed.
            row.Staff.IsDeleted = true;
            rows.Remove(row);
        }

        private async void SaveStaff_Clicked(object? sender, RoutedEventArgs args)
        {
            if (mSql == null) return;
            // Runs on a worker thread. The first attempt passes false, and the call is repeated
            // with true only after the user agrees to overwrite.
            DatabaseSaveResult result = await Task.Run(() => mSql.UpdateStaff(staff, false));
            if (!result.Success && result.Conflicts.Count > 0)
            {
                // Only the first conflict is shown, with its record name and changed fields, but
                // the answer applies to the whole retry.
                var conflict = result.Conflicts[0];
                var answer = await Common_Class.MessageBoxShowAsync(mParent,
                    $"Пользователь \"{conflict.RecordName}\" изменён в БД другим пользователем ({string.Join(", ", conflict.Fields)}). Перезаписать?",
                    "Конфликт сохранения", MessageBoxButtons.YesNo, MessageBoxType.Question, false);
                if (answer != MessageBoxResult.Yes)
                {
                    // Declining reloads from the database, which drops every local edit, not just
                    // the conflicting one.
                    FillStaff();
                    return;
                }
                result = await Task.Run(() => mSql.UpdateStaff(staff, true));
            }
            if (!result.Success)
            {
                // On failure nothing is reloaded, so the grid keeps the unsaved edits for another
                // attempt.
                Common_Class.MessageBoxShow(mParent,
                    string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Не удалось сохранить пользователей в БД." : result.ErrorMessage,
                    "Сохранение пользователей", MessageBoxButtons.Ok, MessageBoxType.Error);
                return;
            }
            FillStaff();
        }

        private void Close_Clicked(object? sender, RoutedEventArgs args)
        {
            Close();
        }

        /// <summary>Grid row: properties over one StaffClass's fields.</summary>
        public class StaffRow
        {
            public StaffClass Staff { get; }
            public StaffRow(StaffClass staff) { Staff = staff; }
            public int LineId { get => Staff.LineId; set => Staff.LineId = value; }
            public int StaffId { get => Staff.StaffId; set => Staff.StaffId = value; }
            /// <summary>
            /// The text setters turn null into an empty string, so StaffClass never receives null
            /// from the grid.
            /// </summary>
            public string Login { get => Staff.Login; set => Staff.Login = value ?? ""; }
            public string FullName { get => Staff.FullName; set => Staff.FullName = value ?? ""; }
            public string Password { get => Staff.Password; set => Staff.Password = value ?? ""; }
            public int Permission { get => Staff.Permission; set => Staff.Permission = value; }
            public string Ean13 { get => Staff.Ean13; set => Staff.Ean13 = value ?? ""; }
            public string Field1 { get => Staff.Field1; set => Staff.Field1 = value ?? ""; }
            public string Comment { get => Staff.Comment; set => Staff.Comment = value ?? ""; }
        }
    }
}
