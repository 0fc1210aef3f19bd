/*
 * Comparison of a filter; the text ones become LIKE patterns, and IsNull and IsNotNull take no
 * value.
 */
namespace Welsalor.DbManager.Enums
{
    public enum FilterOperator
    {
        IsEqualTo,
        IsNotEqualTo,
        IsLessThan,
        IsLessThanOrEqualTo,
        IsGreaterThan,
        IsGreaterThanOrEqualTo,
        StartsWith,
        EndsWith,
        Contains,
        DoesNotContain,
        IsNull,
        IsNotNull
    }
}
