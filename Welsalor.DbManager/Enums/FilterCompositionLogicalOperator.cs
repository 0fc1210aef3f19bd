/*
 * How a composite joins its filters, as SQL AND or OR.
 */
namespace Welsalor.DbManager.Enums
{
    public enum FilterCompositionLogicalOperator
    {
        And,
        Or
    }
}
