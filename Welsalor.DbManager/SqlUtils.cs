/*
 * Helpers that read entity mapping attributes through reflection and turn them into table names,
 * key names and SELECT column lists, plus one that finds the property a lambda names.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Welsalor.DbManager.Attributes;

namespace Welsalor.DbManager
{
    public static class SqlUtils
    {
        /// <summary>
        /// Public and non-public instance properties, so that protected ones such as BaseEntity's
        /// SqlServerManager are found too.
        /// </summary>
        public static PropertyInfo[] GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static TAttribute GetAttribute<TAttribute>(MemberInfo member) where TAttribute : Attribute
        {
            // Only the first attribute of the requested type is returned, or null when the member
            // has none.
            return member.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() as TAttribute;
        }

        public static string GetTablePropertyName(Type type)
        {
            var attribute = GetAttribute<DbTableNameAttribute>(type);
            return attribute == null ? null : attribute.TableName;
        }

        public static string GetTablePropertyName<T>()
        {
            return GetTablePropertyName(typeof(T));
        }

        public static string GetPrimaryPropertyName<T>()
        {
            // Takes the first key property found; with several, the one chosen depends on
            // reflection order, and a type with none gives null.
            return GetProperties(typeof(T))
                .Select(p => GetAttribute<DbPrimaryPropertyAttribute>(p))
                .Where(a => a != null)
                .Select(a => a.ColumnName)
                .FirstOrDefault();
        }

        /// <summary>
        /// The primary key and DbProperty columns, for example [Id], [Name].
        /// </summary>
        public static string GetPropertiesToSelect(Type type)
        {
            var properties = GetProperties(type);
            // A property marked both as key and with DbProperty is listed once, as the key; a type
            // with no such properties yields an empty string.
            var columns = properties.Select(p => GetAttribute<DbPrimaryPropertyAttribute>(p)).Where(a => a != null).Select(a => a.ColumnName)
                .Concat(properties.Where(p => GetAttribute<DbPrimaryPropertyAttribute>(p) == null)
                    .Select(p => GetAttribute<DbPropertyAttribute>(p)).Where(a => a != null).Select(a => a.ColumnName));
            return string.Join(", ", columns.Select(c => "[" + c + "]"));
        }

        /// <summary>
        /// The property of x => x.Name, also through the Convert that a value type gets.
        /// </summary>
        public static PropertyInfo GetPropertyFromExpression<T>(Expression<Func<T, object>> expression)
        {
            // For x => x.Age with an int Age, the body is a Convert around x.Age, which is
            // unwrapped here; a body that is no member access, or one that names a field, throws
            // InvalidCastException.
            var body = expression.Body;
            var unary = body as UnaryExpression;
            if (unary != null)
                body = unary.Operand;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }
}
