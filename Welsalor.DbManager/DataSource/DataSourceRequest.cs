using System.Collections.Generic;
using Welsalor.DbManager.DataSource.SupportClasses;

namespace Welsalor.DbManager.DataSource
{
    /// <summary>
    /// A page of a filtered and sorted list; Page is one-based.
    /// </summary>
    public class DataSourceRequest
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public List<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
        public List<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
    }
}
