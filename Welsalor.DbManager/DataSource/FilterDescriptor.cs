/*
 * One condition: Member compared to Value by Operator; IsNull and IsNotNull need no Value.
 */
using Welsalor.DbManager.DataSource.SupportClasses;
using Welsalor.DbManager.Enums;

namespace Welsalor.DbManager.DataSource
{
    public class FilterDescriptor : FilterDescriptorBase
    {
        public string Member { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }
    }
}
