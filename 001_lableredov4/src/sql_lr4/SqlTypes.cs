/*
 * Lists database engine kinds, plus None and Unknown markers.
 */
namespace sql_lr4
{
    public enum SqlTypes
    {
        /// <summary>
        /// As the first member, None is the default value, 0.
        /// </summary>
        None,
        MSSQL,
        MySQL,
        SQLite,
        PgSQL,
        Unknown,
    }
}
