/*
 * Declares a nested holder inside SQL_MSSQL that pairs an index set at construction with LastId
 * and NewId, which start at zero.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Transactions;
using lable_redo_v4;
using lable_redo_v4.Views;
using System.Data;

namespace sql_lr4
{
    partial class SQL_MSSQL
    {
        private class Renum
        {
            public long index;
            public long LastId;
            public long NewId;
            public Renum(long i) { index = i; }
        }
    }
}
