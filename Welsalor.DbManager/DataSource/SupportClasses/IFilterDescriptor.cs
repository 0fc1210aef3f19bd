/*
 * Marker type letting lists hold single and composite filters together.
 */
namespace Welsalor.DbManager.DataSource.SupportClasses
{
    public interface IFilterDescriptor
    {
    }
}
