using System;

namespace Welsalor.DbManager.Attributes
{
    /// <summary>
    /// A value read from another table through a foreign key column of the main table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbLoadedPropertyByForeignKey : Attribute
    {
        public string PropertyName { get; set; }
        public string ForeignKeyColumn { get; set; }
        public string ReferenceTable { get; set; }
        public string ReferenceColumn { get; set; }
        public string LoadedColumn { get; set; }

        public DbLoadedPropertyByForeignKey(string propertyName, string foreignKeyColumn, string referenceTable, string referenceColumn, string loadedColumn)
        {
            PropertyName = propertyName;
            ForeignKeyColumn = foreignKeyColumn;
            ReferenceTable = referenceTable;
            ReferenceColumn = referenceColumn;
            LoadedColumn = loadedColumn;
        }

        /// <summary>
        /// For example (SELECT [City].[Name] FROM [City] WHERE [City].[Id] = [Person].[CityId]) AS [CityName]
        /// </summary>
        public string GetSelectSql(string mainTableName)
        {
            return String.Format("(SELECT [{0}].[{1}] FROM [{0}] WHERE [{0}].[{2}] = [{3}].[{4}]) AS [{5}]",
                ReferenceTable, LoadedColumn, ReferenceColumn, mainTableName, ForeignKeyColumn, PropertyName);
        }
    }
}
