/*
 * Gives the primary key column of a property; SqlUtils lists it first among selected columns.
 */
using System;

namespace Welsalor.DbManager.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DbPrimaryPropertyAttribute : Attribute
    {
        public string ColumnName { get; set; }

        public DbPrimaryPropertyAttribute(string columnName)
        {
            ColumnName = columnName;
        }
    }
}
