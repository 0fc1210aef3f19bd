/*
 * Gives the column a property maps to, used both for selecting and for matching result columns.
 */
using System;

namespace Welsalor.DbManager.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DbPropertyAttribute : Attribute
    {
        public string ColumnName { get; set; }

        public DbPropertyAttribute(string columnName)
        {
            ColumnName = columnName;
        }
    }
}
