using System;
using System.Collections.Generic;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Represents a single page of results when used for paging, or a pagination friendly way to return
    /// a list of results when not performing paging.
    /// </summary>
    /// <typeparam name="T">The type of items to page</typeparam>
    public class PagedList<T>
    {
        /// <summary>
        /// Creates a new instance of the PaginatedList class and initializes
        /// the properties.
        /// </summary>
        /// <param name="items">The items in this page or collection</param>
        /// <param name="currentPage">The 1-based index of this page in the total paging</param>
        /// <param name="itemsPerPage">The maximum number of items per page</param>
        /// <param name="totalItems">The total number of items across all pages</param>
        /// <param name="context">The context to use on any webpage controls</param>
        public PagedList(List<T> items, int currentPage, int itemsPerPage, int totalItems, object context = null) {
            // Items are kept as given, not copied.
            Items = items;
            CurrentPage = currentPage;
            ItemsPerPage = itemsPerPage;
            Context = context;
            TotalItems = totalItems;
            // Rounds up so a partial last page counts, for example 25 items at 10 per page give 3
            // pages; an ItemsPerPage of 0 throws DivideByZeroException.
            TotalPages = (int)Math.Ceiling((decimal)TotalItems / (decimal)ItemsPerPage);
        }

        /// <summary>
        /// Creates a new instance of the PaginatedList class and sets the following
        /// properties to the specified values:
        /// TotalPages to 0
        /// CurrentPage to 1
        /// ItemsPerPage to 1
        /// TotalItems to 0
        /// Context to null
        /// Items to new List of type T
        /// 
        /// You will have to initialize the properties listed above before
        /// you can use this class to properly page results.
        /// </summary>
        public PagedList() {
            // TotalPages is left at 0 here, unlike the other constructor which derives it.
            Items = new List<T>();
            CurrentPage = 1;
            ItemsPerPage = 1;
            TotalItems = 0;
            Context = null;
        }

        /// <summary>
        /// Holds the value passed in; this class does not itself fix it as 0-based or 1-based.
        /// </summary>
        public int CurrentPage { get; private set; }

        /// <summary>
        /// Gets the total number of page across all items a pages
        /// </summary>
        public int TotalPages { get; private set; }

        /// <summary>
        /// Gets the total number of items across all pages
        /// </summary>
        public int TotalItems { get; private set; }

        /// <summary>
        /// Gets the items per page
        /// </summary>
        public int ItemsPerPage { get; private set; }

        /// <summary>
        /// Gets the items on this page or total items in result
        /// </summary>
        public List<T> Items { get; private set; }

        /// <summary>
        /// A object to use as the context for any webpage controls
        /// </summary>
        public object Context { get; private set; }
    }
}
