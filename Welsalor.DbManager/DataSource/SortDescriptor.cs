/*
 * Orders by Member; an unset SortDirection is Ascending, the enum's default.
 */
using System.ComponentModel;

namespace Welsalor.DbManager.DataSource
{
    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }
}
