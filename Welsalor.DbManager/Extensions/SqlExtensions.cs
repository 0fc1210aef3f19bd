/*
 * Turns filter operators, logical operators and sort directions into pieces of T-SQL. A filter
 * becomes a condition on a bracketed column against a named parameter, so the value itself is
 * never written into the SQL. Any LIKE wildcards come back to the caller through out values,
 * together with a flag saying whether a parameter must be bound at all.
 */
using System;
using System.ComponentModel;
using Welsalor.DbManager.Enums;

namespace Welsalor.DbManager.Extensions
{
    public static class SqlExtensions
    {
        /// <summary>
        /// Condition on [member] with @paramName. The % of the text operators come back through
        /// sqlPrePend and sqlAppend, to be put into the parameter value; IsNull and IsNotNull take
        /// no parameter.
        /// </summary>
        public static string GetSql(this FilterOperator filterOperator, string member, string paramName, out string sqlPrePend, out string sqlAppend, out bool addParam)
        {
            // Defaults for the plain comparisons: no wildcards and one parameter to bind.
            sqlPrePend = "";
            sqlAppend = "";
            addParam = true;
            var column = "[" + member + "]";
            var param = "@" + paramName;

            switch (filterOperator)
            {
                // With member Price and paramName p1 this gives [Price] = @p1.
                case FilterOperator.IsEqualTo:
                    return column + " = " + param;
                case FilterOperator.IsNotEqualTo:
                    return column + " <> " + param;
                case FilterOperator.IsLessThan:
                    return column + " < " + param;
                case FilterOperator.IsLessThanOrEqualTo:
                    return column + " <= " + param;
                case FilterOperator.IsGreaterThan:
                    return column + " > " + param;
                case FilterOperator.IsGreaterThanOrEqualTo:
                    return column + " >= " + param;
                // For StartsWith and value Ab the caller binds Ab%, so [Name] LIKE @p matches text
                // beginning with Ab.
                case FilterOperator.StartsWith:
                    sqlAppend = "%";
                    return column + " LIKE " + param;
                case FilterOperator.EndsWith:
                    sqlPrePend = "%";
                    return column + " LIKE " + param;
                case FilterOperator.Contains:
                    sqlPrePend = "%";
                    sqlAppend = "%";
                    return column + " LIKE " + param;
                case FilterOperator.DoesNotContain:
                    sqlPrePend = "%";
                    sqlAppend = "%";
                    return column + " NOT LIKE " + param;
                case FilterOperator.IsNull:
                    addParam = false;
                    return column + " IS NULL";
                case FilterOperator.IsNotNull:
                    addParam = false;
                    return column + " IS NOT NULL";
            }
            // Reached only by a value outside the enum, such as a cast integer.
            throw new NotImplementedException();
        }

        public static string GetSql(this FilterCompositionLogicalOperator logicalOperator)
        {
            // Any value but Or, an undefined one too, gives AND; the surrounding spaces let it
            // join conditions directly.
            return logicalOperator == FilterCompositionLogicalOperator.Or ? " OR " : " AND ";
        }

        public static string GetSql(this ListSortDirection sortDirection)
        {
            return sortDirection == ListSortDirection.Descending ? "DESC" : "ASC";
        }
    }
}
