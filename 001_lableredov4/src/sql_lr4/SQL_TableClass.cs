/*
 * Collects a table definition whose name, identity string and dialect are fixed at construction.
 * Each added field is switched to that dialect before it is stored, and two query lists are
 * gathered separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sql_lr4 {
    class SQL_TableClass {
        SqlTypes sqlType;
        public string tName = "";
        public string tIdentity = "";
        public List<SQL_FieldClass> listFields = new List<SQL_FieldClass>();
        public List<string> listFieldInitQuery = new List<string>();
        public List<string> listFieldNoInitQuery = new List<string>();

        public SQL_TableClass(string _name, string _idn, SqlTypes _sqlType) {
            tName = _name;
            tIdentity = _idn;
            sqlType = _sqlType;
        }
        /// <summary>
        /// The bool from UpdateSqlTypes is not checked, so a field still gets added when the
        /// dialect is not matched. The method returns the field count after the add.
        /// </summary>
        public int AddFileld(SQL_FieldClass _sqlField) {
            _sqlField.UpdateSqlTypes(sqlType);
            listFields.Add( _sqlField);
            return listFields.Count();
        }
        /// <summary>
        /// The returned number is the count of fields, not the size of the query list.
        /// </summary>
        public int AddQuery(string _sqlQuery) {
            listFieldInitQuery.Add(_sqlQuery);
            return listFields.Count();
        }
        public int AddQueryNoInit(string _sqlQuery) {
            listFieldNoInitQuery.Add(_sqlQuery);
            return listFields.Count();
        }
    };
}
