/*
 * Gives a class its table name, which SqlUtils reads, inherited ones included, null when absent.
 */
using System;

namespace Welsalor.DbManager.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DbTableNameAttribute : Attribute
    {
        public string TableName { get; set; }

        public DbTableNameAttribute(string tableName)
        {
            TableName = tableName;
        }
    }
}
