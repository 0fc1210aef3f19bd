/*
 * Common empty base of single and composite filter descriptors.
 */
namespace Welsalor.DbManager.DataSource.SupportClasses
{
    public abstract class FilterDescriptorBase : IFilterDescriptor
    {
    }
}
