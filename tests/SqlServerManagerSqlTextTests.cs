/*
 * Checks the exact SQL fragments that SqlServerManager builds from a DataSourceRequest: filter
 * text together with its parameter list, the ORDER BY clause, and the paging tail with its count
 * query. Each assertion compares whole strings, so the spacing around each clause is part of what
 * is tested.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Welsalor.DbManager;
using Welsalor.DbManager.Attributes;
using Welsalor.DbManager.DataSource;
using Welsalor.DbManager.Enums;
using Xunit;

namespace BackEnd.Tests
{
    // These methods build SQL text only; the connection string is never used.
    public class SqlServerManagerSqlTextTests
    {
        /// <summary>
        /// Only the table name and the inherited Id key matter here, because GetOrderString falls
        /// back to that key.
        /// </summary>
        [DbTableName("Person")]
        public class Person : BaseEntity
        {
            [DbProperty("Name")]
            public string Name { get; set; }
        }

        private readonly SqlServerManager _manager = new SqlServerManager("Server=127.0.0.1,1;Database=None");

        [Fact]
        public void GetFilterSql_JoinsTopLevelFiltersWithAndAndCompositesWithTheirOperator()
        {
            // Top-level filters are joined with AND and the composite's children with its Or
            // operator. IsNull adds no parameter, so two parameters come out: Age = 18 and Name,
            // with StartsWith turned into "Jan%".
            var request = new DataSourceRequest();
            request.Filters.Add(new FilterDescriptor { Member = "Age", Operator = FilterOperator.IsGreaterThanOrEqualTo, Value = 18 });
            var composite = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.Or };
            composite.FilterDescriptors.Add(new FilterDescriptor { Member = "Name", Operator = FilterOperator.StartsWith, Value = "Jan" });
            composite.FilterDescriptors.Add(new FilterDescriptor { Member = "Note", Operator = FilterOperator.IsNull });
            request.Filters.Add(composite);
            var parameters = new List<DbParam>();

            var sql = _manager.GetFilterSql(request, parameters);

            Assert.Equal(" ([Age] >= @Age)  AND ( ([Name] LIKE @Name)  OR ([Note] IS NULL))", sql);
            Assert.Equal(2, parameters.Count);
            Assert.Equal(18, parameters[0].Value);
            Assert.Equal("Name", parameters[1].Key);
            Assert.Equal("Jan%", parameters[1].Value);
        }

        [Fact]
        public void GetFilterSql_NumbersTheParameterOfAMemberUsedTwice()
        {
            var request = new DataSourceRequest();
            // Name is used twice, so the second parameter is keyed Name1 and the two LIKE values
            // stay apart. Contains and DoesNotContain both wrap the value as %value%.
            request.Filters.Add(new FilterDescriptor { Member = "Name", Operator = FilterOperator.Contains, Value = "an" });
            request.Filters.Add(new FilterDescriptor { Member = "Name", Operator = FilterOperator.DoesNotContain, Value = "x" });
            var parameters = new List<DbParam>();

            var sql = _manager.GetFilterSql(request, parameters);

            Assert.Equal(" ([Name] LIKE @Name)  AND ([Name] NOT LIKE @Name1)", sql);
            Assert.Equal("%an%", parameters[0].Value);
            Assert.Equal("Name1", parameters[1].Key);
            Assert.Equal("%x%", parameters[1].Value);
        }

        [Fact]
        public void GetOrderString_UsesTheSortsOrElseThePrimaryKeyAscending()
        {
            var request = new DataSourceRequest();
            // With no sorts the key is written bare and unbracketed; given sorts are bracketed and
            // keep the order in which they were added.
            Assert.Equal(" ORDER BY Id ASC", _manager.GetOrderString<Person>(request));

            request.Sorts.Add(new SortDescriptor { Member = "Name", SortDirection = ListSortDirection.Descending });
            request.Sorts.Add(new SortDescriptor { Member = "Id", SortDirection = ListSortDirection.Ascending });
            Assert.Equal(" ORDER BY [Name] DESC, [Id] ASC", _manager.GetOrderString<Person>(request));
        }

        [Fact]
        public void GetPageSql_AddsOffsetFetchAndACountQueryCutBeforeOrderBy()
        {
            // The offset is page times size with no adjustment, 2 × 10 = 20, so page 0 here is the
            // first page.
            var sql = _manager.GetPageSql("SELECT [Id], [Name] FROM [Person] WHERE [Id] > 1 ORDER BY [Id]", 2, 10);

            // The count query keeps the text from FROM up to ORDER BY, dropping both the selected
            // columns and the sort.
            Assert.Equal(" OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY;  ;SELECT COUNT(*) as TotalItems FROM [Person] WHERE [Id] > 1 ", sql);

            // The column name [ValidFrom] contains the letters FROM. The cut must still start at
            // the real FROM clause and keep the @ValidFrom parameter.
            var fromColumn = _manager.GetPageSql("SELECT * FROM [Person] WHERE [ValidFrom] > @ValidFrom ORDER BY [ValidFrom]", 0, 10);

            Assert.EndsWith(";SELECT COUNT(*) as TotalItems FROM [Person] WHERE [ValidFrom] > @ValidFrom ", fromColumn);
        }
    }
}
