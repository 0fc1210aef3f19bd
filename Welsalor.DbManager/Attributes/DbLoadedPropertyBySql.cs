using System;

namespace Welsalor.DbManager.Attributes
{
    /// <summary>
    /// A value read by its own SQL, selected under ColumnName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbLoadedPropertyBySql : Attribute
    {
        public string ColumnName { get; set; }
        public string Sql { get; set; }

        public DbLoadedPropertyBySql(string columnName, string sql)
        {
            ColumnName = columnName;
            Sql = sql;
        }

        public string GetSelectSql()
        {
            return "(" + Sql + ") AS [" + ColumnName + "]";
        }
    }
}
