/*
 * Holds the reference table and column of a foreign key and whether deletes and updates cascade;
 * the constructor sets only the two names, so both cascade flags stay false unless set.
 */
using System;

namespace Welsalor.DbManager.Attributes
{
    /// <summary>
    /// Stands beside DbProperty on a foreign key column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbForeignKeyPropertyAttribute : Attribute
    {
        public string ReferenceTable { get; set; }
        public string ReferenceColumn { get; set; }
        public bool CascadeDelete { get; set; }
        public bool CascadeUpdate { get; set; }

        public DbForeignKeyPropertyAttribute(string referenceTable, string referenceColumn)
        {
            ReferenceTable = referenceTable;
            ReferenceColumn = referenceColumn;
        }
    }
}
