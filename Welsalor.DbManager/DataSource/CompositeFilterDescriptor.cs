/*
 * Groups filters, which may themselves be composite, joined by one logical operator; an unset
 * operator is And, the enum's first value.
 */
using System.Collections.Generic;
using Welsalor.DbManager.DataSource.SupportClasses;
using Welsalor.DbManager.Enums;

namespace Welsalor.DbManager.DataSource
{
    public class CompositeFilterDescriptor : FilterDescriptorBase
    {
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }
        public List<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
    }
}
