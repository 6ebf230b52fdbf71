// Models/StaffClass.cs

using System;
using System.Collections.Generic;

namespace lable_redo_v4
{
    /// <summary>
    /// Holds one staff record together with a snapshot of its tracked fields, so changes can be
    /// found and written back by database column name. AcceptChanges copies the current values into
    /// the snapshot and clears the IsNew and IsDeleted flags. GetChangedFields compares each
    /// tracked field with its snapshot and returns the column names that differ. GetOriginalValue
    /// and GetCurrentValue read a field by one of those names, and ApplyDatabaseValue writes a
    /// database value into both copies at once. Until AcceptChanges first runs, the snapshot holds
    /// 0 and "", so any field with a non-default value already counts as changed.
    /// </summary>
    [Serializable]
    public class StaffClass
    {
        public int LineId;
        /// <summary>
        /// Not part of change tracking: a new UniqueId never appears in GetChangedFields.
        /// </summary>
        public Guid UniqueId = Guid.Empty;

        public string Login = "";
        public int Permission;
        public string FullName = "";
        public string Comment = "";
        public string Password = "";
        public string Ean13 = "";
        public string Field1 = "";
        /// <summary>
        /// Both dates take the local time when the object is built and are not tracked for changes.
        /// </summary>
        public DateTime EnterDate = DateTime.Now;
        public DateTime CreateDate = DateTime.Now;
        public int StaffId;
        /// <summary>
        /// Not compared with any snapshot; AcceptChanges sets both flags back to false.
        /// </summary>
        public bool IsNew;
        public bool IsDeleted;

        // --- Отслеживание изменений ---
        // Сохраняем ТОЛЬКО значения, которые были при открытии
        private int originalLineId = 0;
        /// <summary>
        /// Each snapshot field pairs with one public field, and the same database column name
        /// selects it in every method below.
        /// </summary>
        private string originalLogin = "";
        private int originalPermission = 0;
        private string originalFullName = "";
        private string originalComment = "";
        private string originalPassword = "";
        private int originalStaffId = 0;
        private string originalEan13 = "";
        private string originalField1 = "";

        /// <summary>
        /// Вызывается после загрузки или сохранения в базу
        /// Обновляет текущие значения как новое оригинальное состояние
        /// </summary>
        public void AcceptChanges()
        {
            // After this copy GetChangedFields returns an empty list until some tracked field is
            // modified again.
            originalLineId = LineId;
            originalLogin = Login;
            originalFullName = FullName;
            originalComment = Comment;
            originalPassword = Password;
            originalPermission = Permission;
            originalStaffId = StaffId;
            originalEan13 = Ean13;
            originalField1 = Field1;

            IsNew = false;
            IsDeleted = false;
        }

        /// <summary>
        /// Возвращает список полей, которые изменились
        /// </summary>
        public List<string> GetChangedFields()
        {
            // Names are added in a fixed order, and strings are compared by exact value, so a
            // Login changed from "ann" to "Ann" yields the single entry "StaffLogin".
            var changes = new List<string>();

            if (LineId != originalLineId)
                changes.Add("LineID");

            if (Login != originalLogin)
                changes.Add("StaffLogin");

            if (FullName != originalFullName)
                changes.Add("StaffFullName");

            if (Comment != originalComment)
                changes.Add("Comment");

            if (Password != originalPassword)
                changes.Add("pwd");

            if (Permission != originalPermission)
                changes.Add("StaffPermission");

            if (StaffId != originalStaffId)
                changes.Add("StaffId");

            if (Ean13 != originalEan13)
                changes.Add("StaffEAN13");

            if (Field1 != originalField1)
                changes.Add("StaffField1");

            return changes;
        }

        /// <summary>
        /// Возвращает оригинальное значение поля по его короткому имени из базы.
        /// </summary>
        public object GetOriginalValue(string columnName)
        {
            // Accepts the same nine column names that GetChangedFields produces; any other name
            // throws, so a list built by GetChangedFields can be passed through here safely.
            switch (columnName)
            {
                case "LineID":
                    return originalLineId;

                case "StaffLogin":
                    return originalLogin;

                case "StaffFullName":
                    return originalFullName;

                case "Comment":
                    return originalComment;

                case "pwd":
                    return originalPassword;

                case "StaffPermission":
                    return originalPermission;

                case "StaffId":
                    return originalStaffId;

                case "StaffEAN13":
                    return originalEan13;

                case "StaffField1":
                    return originalField1;

                default:
                    throw new ArgumentOutOfRangeException(nameof(columnName), columnName, "Неизвестное поле пользователя.");
            }
        }

        /// <summary>
        /// Mirrors GetOriginalValue for the live fields; numbers come back as boxed int and text as
        /// string.
        /// </summary>
        public object GetCurrentValue(string columnName)
        {
            switch (columnName)
            {
                case "LineID": return LineId;
                case "StaffLogin": return Login;
                case "StaffFullName": return FullName;
                case "Comment": return Comment;
                case "pwd": return Password;
                case "StaffPermission": return Permission;
                case "StaffId": return StaffId;
                case "StaffEAN13": return Ean13;
                case "StaffField1": return Field1;
                default: throw new ArgumentOutOfRangeException(nameof(columnName), columnName, "Неизвестное поле пользователя.");
            }
        }

        /// <summary>
        /// Setting the field and its snapshot together makes that column stop counting as changed,
        /// while other pending edits are still reported.
        /// </summary>
        public void ApplyDatabaseValue(string columnName, object value)
        {
            switch (columnName)
            {
                // Convert.ToInt32 turns null into 0 and the string "12" into 12, and throws when
                // the value cannot be converted.
                case "LineID": LineId = originalLineId = Convert.ToInt32(value); break;
                // A null value becomes "", so the text fields never hold null.
                case "StaffLogin": Login = originalLogin = Convert.ToString(value) ?? ""; break;
                case "StaffFullName": FullName = originalFullName = Convert.ToString(value) ?? ""; break;
                case "Comment": Comment = originalComment = Convert.ToString(value) ?? ""; break;
                case "pwd": Password = originalPassword = Convert.ToString(value) ?? ""; break;
                case "StaffPermission": Permission = originalPermission = Convert.ToInt32(value); break;
                case "StaffId": StaffId = originalStaffId = Convert.ToInt32(value); break;
                case "StaffEAN13": Ean13 = originalEan13 = Convert.ToString(value) ?? ""; break;
                case "StaffField1": Field1 = originalField1 = Convert.ToString(value) ?? ""; break;
                default: throw new ArgumentOutOfRangeException(nameof(columnName), columnName, "Неизвестное поле пользователя.");
            }
        }
    }
}
