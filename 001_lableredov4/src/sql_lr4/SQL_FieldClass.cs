/*
 * Holds one table column's definition, keeping a separate type string and default string for each
 * of four SQL dialects. UpdateSqlTypes copies the pair for the chosen dialect into the public
 * fType and fDefault fields. Until it is called, those two fields stay empty, while fName, fNull
 * and Comment are set directly by the constructors. The three constructors differ only in how many
 * dialect-specific values they take; any value not given per dialect is copied to all four.
 */
namespace sql_lr4 {
    class SQL_FieldClass {
        public string fName = "";
        public string fType = "";
        public string fNull = "";
        public string fDefault = "";
        public string Comment = "";

        private string fTypeMsSQL = "";
        private string fTypeSQLite = "";
        private string fTypeMySQL = "";
        private string fTypePgSQL = "";

        private string fDefaultMsSQL = "";
        private string fDefaultMySQL = "";
        private string fDefaultSQLite = "";
        private string fDefaultPgSQL = "";

        public SQL_FieldClass(string _fName, string _fTypeSQL, string _fNull, string _fDefault, string _comment) {
            fName = _fName;
            // The chained assignment gives every dialect the same type string, so this constructor
            // suits columns whose type is written identically everywhere.
            fTypeMsSQL =
            fTypeSQLite = 
            fTypeMySQL = 
            fTypePgSQL = _fTypeSQL;

            fNull = _fNull;

            // The default is shared in the same way, so all four dialects get one identical
            // default value.
            fDefaultMsSQL =
            fDefaultSQLite =
            fDefaultMySQL =
            fDefaultPgSQL = _fDefault;
            Comment = _comment;
        }
        /// <summary>
        /// Returns false for any value outside the four listed cases, and leaves fType and fDefault
        /// as they were. For the listed cases it returns true after copying both strings.
        /// </summary>
        public bool UpdateSqlTypes(SqlTypes sqlTypes) {
            switch (sqlTypes) {
                case SqlTypes.MSSQL:
                    fType = fTypeMsSQL;
                    fDefault = fDefaultMsSQL;
                    break;
                case SqlTypes.MySQL:
                    fType = fTypeMySQL;
                    fDefault = fDefaultMySQL;
                    break;
                case SqlTypes.SQLite:
                    fType = fTypeSQLite;
                    fDefault = fDefaultSQLite;
                    break;
                case SqlTypes.PgSQL:
                    fType = fTypePgSQL;
                    fDefault = fDefaultPgSQL;
                    break;
                default:
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Types differ per dialect here, but the default is still shared by all four.
        /// </summary>
        public SQL_FieldClass(string _fName, string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL, string _fNull, string _fDefault, string _comment) {
            fName = _fName;
            fTypeMsSQL = _fTypeMsSQL;
            fTypeSQLite = _fTypeSQLite;
            fTypeMySQL = _fTypeMySQL;
            fTypePgSQL = _fTypePgSQL;

            fNull = _fNull;

            fDefaultMsSQL =
            fDefaultSQLite =
            fDefaultMySQL =
            fDefaultPgSQL = _fDefault;
            Comment = _comment;
        }
        /// <summary>
        /// Every type and default is given per dialect, in the order MsSQL, SQLite, MySQL, PgSQL.
        /// </summary>
        public SQL_FieldClass(string _fName, 
                                string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL, 
                                string _fNull, 
                                string _fDefaultMsSQL,string _fDefaultSQLite, string _fDefaultMySQL, string _fDefaultPgSQL, 
                                string _comment) {
            fName = _fName;
            fTypeMsSQL = _fTypeMsSQL;
            fTypeSQLite = _fTypeSQLite;
            fTypeMySQL = _fTypeMySQL;
            fTypePgSQL = _fTypePgSQL;

            fNull = _fNull;

            fDefaultMsSQL = _fDefaultMsSQL;
            fDefaultSQLite = _fDefaultSQLite;
            fDefaultMySQL = _fDefaultMySQL;
            fDefaultPgSQL = _fDefaultPgSQL;
            Comment = _comment;
        }
    };
}
