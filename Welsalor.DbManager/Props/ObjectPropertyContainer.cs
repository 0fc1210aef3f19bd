/*
 * Lets the result columns of a query be matched to the properties that receive them. Build reads
 * each property's mapping attributes in four passes over the same array, one per attribute kind,
 * and stores the names in a dictionary that ignores letter case. Later lookups only read that
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Welsalor.DbManager.Attributes;

namespace Welsalor.DbManager.Props
{
    /// <summary>
    /// Result column to property lookup, built once per query. A column matches in the order
    /// DbProperty column, primary key column, foreign-key PropertyName, SQL ColumnName, letter
    /// case ignored; the first match wins.
    /// </summary>
    public class ObjectPropertyContainer
    {
        private readonly Dictionary<string, PropertyInfo> _properties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

        public static ObjectPropertyContainer Build(PropertyInfo[] properties)
        {
            var container = new ObjectPropertyContainer();
            foreach (var property in properties)
            {
                // A property without the attribute yields null through ?., which Add skips.
                container.Add(SqlUtils.GetAttribute<DbPropertyAttribute>(property)?.ColumnName, property);
            }
            foreach (var property in properties)
            {
                container.Add(SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(property)?.ColumnName, property);
            }
            foreach (var property in properties)
            {
                container.Add(SqlUtils.GetAttribute<DbLoadedPropertyByForeignKey>(property)?.PropertyName, property);
            }
            foreach (var property in properties)
            {
                container.Add(SqlUtils.GetAttribute<DbLoadedPropertyBySql>(property)?.ColumnName, property);
            }
            return container;
        }

        private void Add(string columnName, PropertyInfo property)
        {
            // Example: DbProperty column Id on one property and key column ID on another share a
            // key, so the property from the first pass keeps it.
            if (columnName != null && !_properties.ContainsKey(columnName))
                _properties.Add(columnName, property);
        }

        public PropertyInfo GetPropertyByColumnName(string columnName)
        {
            PropertyInfo property;
            // An unknown column gives null; a null columnName makes the dictionary throw
            // ArgumentNullException.
            return _properties.TryGetValue(columnName, out property) ? property : null;
        }
    }
}
