/*
 * Runs SqlServerManager against a TdsServer started for each test instance. The constructor
 * generates the creation script for the Shop namespace and runs it, so every test starts with
 * empty City, Person and Tag tables. The OnSqlError handler is attached only after that script has
 * run, so _errors holds failures from the test body alone. Tests that expect no failures end by
 * asserting it is empty. The tests cover raw statements and typed getters, error reporting, entity
 * CRUD, upserts and seeds, paged listing with filters, and the creation and update scripts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using BackEnd.Tests.Shop;
using SqlServerStandIn;
using Welsalor.DbManager;
using Welsalor.DbManager.DataSource;
using Welsalor.DbManager.Enums;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// One stand-in server per test, its tables made from the creation script as a user would.
    /// </summary>
    public class SqlServerManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own server and
        /// tables; Connect reads the actual port back from Port.
        /// </summary>
        private readonly TdsServer _server = TdsServer.Start(0);
        private readonly SqlServerManager _db;
        /// <summary>
        /// Filled by the OnSqlError handler and stays empty unless a statement fails after the
        /// constructor.
        /// </summary>
        private readonly List<ExecutionError> _errors = new List<ExecutionError>();

        public SqlServerManagerTests()
        {
            _db = Connect();
            RunScript(_db, _db.GetCreationScript(typeof(Person).Assembly, "BackEnd.Tests.Shop"));
            // Subscribed after the schema script, so its statements are never recorded in _errors.
            _db.OnSqlError += (sender, error) => _errors.Add(error);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private SqlServerManager Connect()
        {
            return new SqlServerManager("Server=127.0.0.1," + _server.Port + ";Database=Test;User Id=sa;Password=x");
        }

        // Split at GO lines, as script tools do.
        private static void RunScript(SqlServerManager db, string script)
        {
            // Multiline makes ^ and $ match at each line, so only a line holding GO alone splits
            // the script. Blank batches are skipped, and a failing batch fails the test with
            // LastException's message.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim() != ""))
                Assert.True(db.ExecuteSql(batch).Success, db.LastException?.Message);
        }

        private Person NewPerson(string name, int age, int? cityId = null)
        {
            // Visits is above the int range (5,000,000,000 > 2,147,483,647) to prove the bigint
            // column round-trips; Score and Born stay null unless a test sets them.
            return new Person { Name = name, Age = age, Visits = 5000000000L, Active = true, Salary = 1250.5m, Weight = 72.25, CityId = cityId };
        }

        [Fact]
        public void Queries_ExecuteSqlScalarsListsAndDataSet()
        {
            // Note is made by raw SQL, not from an entity, so these checks cover only ExecuteSql
            // and the getters.
            Assert.True(_db.ExecuteSql("CREATE TABLE [Note] ([Id] int, [Text] nvarchar(50), [Amount] decimal(10, 2))").Success);
            var insert = _db.ExecuteSql("INSERT INTO [Note] ([Id], [Text], [Amount]) VALUES (@Id, @Text, @Amount)",
                new DbParam("Id", 1), new DbParam("Text", "jedna"), new DbParam("Amount", 10.25m));
            Assert.Equal(1, insert.RowsAffected);
            _db.ExecuteSql("INSERT INTO [Note] ([Id], [Text], [Amount]) VALUES (2, 'dva', 3.5)");
            // The update touches both rows, so RowsAffected is 2 and the amounts become 10.25 + 1
            // = 11.25 and 3.5 + 1 = 4.5.
            Assert.Equal(2, _db.ExecuteSql("UPDATE [Note] SET [Amount] = [Amount] + @Add", new DbParam("Add", 1m)).RowsAffected);

            Assert.Equal("dva", _db.GetScalar("SELECT [Text] FROM [Note] WHERE [Id] = @Id", new DbParam("Id", 2)));
            // The second argument is the value returned when the query fails, which the error test
            // relies on.
            Assert.Equal(2, _db.GetScalarInt("SELECT COUNT(*) FROM [Note]", -1));
            Assert.Equal("jedna", _db.GetScalarString("SELECT [Text] FROM [Note] WHERE [Id] = 1", "chyba"));
            Assert.Equal(11.25m, _db.GetScalarDecimal("SELECT [Amount] FROM [Note] WHERE [Id] = 1", -1));
            Assert.Equal(new[] { 1, 2 }, _db.GetListInt("SELECT [Id] FROM [Note] ORDER BY [Id]"));
            Assert.Equal(new[] { "dva", "jedna" }, _db.GetListString("SELECT [Text] FROM [Note] ORDER BY [Text]"));
            Assert.Equal(new[] { 11.25m, 4.5m }, _db.GetListDecimal("SELECT [Amount] FROM [Note] ORDER BY [Id]"));

            // Only row 1 has Amount above 5 (11.25 against 4.5), so the table holds a single row.
            var table = _db.GetDataSet("SELECT [Id], [Text] FROM [Note] WHERE [Amount] > @Min ORDER BY [Id]", new DbParam("Min", 5)).Tables[0];
            Assert.Single(table.Rows.Cast<System.Data.DataRow>());
            Assert.Equal("jedna", table.Rows[0]["Text"]);
            Assert.Empty(_errors);
        }

        [Fact]
        public void Queries_ABadStatementIsReportedAndGettersGiveTheirErrorValues()
        {
            // Kept so the test can check that LastParams holds this same instance.
            var parameter = new DbParam("Id", 1);

            // Missing is not a table, so Success is false. The failure is recorded in
            // LastException, LastSql and LastParams and raised once through OnSqlError.
            Assert.False(_db.ExecuteSql("SELECT * FROM [Missing] WHERE [Id] = @Id", parameter).Success);

            Assert.NotNull(_db.LastException);
            Assert.Equal("SELECT * FROM [Missing] WHERE [Id] = @Id", _db.LastSql);
            Assert.Same(parameter, _db.LastParams.Single());
            Assert.Equal("SELECT * FROM [Missing] WHERE [Id] = @Id", _errors.Single().LastSql);
            Assert.Same(_db.LastException, _errors.Single().Exception);
            // Failing getters return the given fallback or an empty list rather than throwing.
            Assert.Equal(-7, _db.GetScalarInt("SELECT nothing FROM [Missing]", -7));
            Assert.Empty(_db.GetListInt("SELECT nothing FROM [Missing]"));
            Assert.Empty(_db.GetListString("SELECT nothing FROM [Missing]"));
        }

        [Fact]
        public void FillDropDownList_AddsTheFirstItemOneItemPerRowAndMarksTheSelected()
        {
            _db.InsertEntity(new City { Name = "Brno" });
            _db.InsertEntity(new City { Name = "Praha" });
            var list = new DropDownList();

            // The arguments are the value field, text field, selected value, and the text and
            // value of a first item added before the rows. "2" is the Id of Praha, the second city
            // inserted.
            var result = _db.FillDropDownList("SELECT [Id], [Name] FROM [City] ORDER BY [Name]", list, "Id", "Name", "2", "-- vyberte --", "");

            Assert.True(result.Success);
            Assert.Equal(new[] { "-- vyberte --", "Brno", "Praha" }, list.Items.Cast<ListItem>().Select(i => i.Text));
            Assert.Equal("2", list.SelectedValue);
        }

        [Fact]
        public void Entities_InsertGetUpdateDeleteAndList()
        {
            var city = new City { Name = "Brno" };
            Assert.True(_db.InsertEntity(city).Success);
            // InsertEntity writes the new identity back into city.Id, so the foreign key points at
            // Brno.
            var person = NewPerson("Jana", 31, city.Id);
            person.Score = 7;
            person.Born = new DateTime(1990, 5, 17, 8, 30, 0);

            Assert.True(_db.InsertEntity(person).Success);
            // The identity starts at 1 on fresh tables, and the insert writes the key into the
            // entity.
            Assert.Equal(1, person.Id);

            var loaded = _db.GetEntity<Person>(person.Id);
            Assert.Equal("Jana", loaded.Name);
            Assert.Equal(31, loaded.Age);
            Assert.Equal(7, loaded.Score);
            Assert.Equal(5000000000L, loaded.Visits);
            Assert.True(loaded.Active);
            Assert.Equal(new DateTime(1990, 5, 17, 8, 30, 0), loaded.Born);
            Assert.Equal(1250.5m, loaded.Salary);
            Assert.Equal(72.25, loaded.Weight);
            // CityName comes from the foreign key join and Neighbours from the SQL subquery; Jana
            // is the only person in Brno, so the count is 1.
            Assert.Equal("Brno", loaded.CityName);
            Assert.Equal(1, loaded.Neighbours);
            Assert.Same(_db, loaded.GetManager());

            // Setting Score to null checks that UpdateEntity writes NULL rather than skipping the
            // column.
            loaded.Score = null;
            loaded.Age = 32;
            Assert.True(_db.UpdateEntity(loaded).Success);
            var updated = _db.GetEntity<Person>("SELECT * FROM [Person] WHERE [Name] = @Name", new DbParam("Name", "Jana"));
            Assert.Null(updated.Score);
            Assert.Equal(32, updated.Age);

            _db.InsertEntity(NewPerson("Petr", 40));
            Assert.Equal(new[] { "Jana", "Petr" }, _db.GetEntityList<Person>().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("Petr", _db.GetEntityList<Person>("SELECT * FROM [Person] WHERE [Age] > @Age", new DbParam("Age", 35)).Single().Name);
            Assert.Same(_db, _db.GetEntityList<Person>().First().GetManager());

            // DeleteEntity marks the deleted object with key -1. person still holds Id 1, so the
            // later lookup proves the row is gone.
            Assert.True(_db.DeleteEntity(updated).Success);
            Assert.Equal(-1, updated.Id);
            Assert.Null(_db.GetEntity<Person>(person.Id));
            Assert.Empty(_errors);
        }

        [Fact]
        public void DeleteEntity_OfAStringKeyRemovesTheRowAndMarksTheKey()
        {
            var tag = new Tag { Code = "new", Label = "Nové" };
            Assert.True(_db.InsertEntity(tag).Success);

            Assert.True(_db.DeleteEntity(tag).Success);

            // A string key is marked the same way, with "-1" as text.
            Assert.Equal("-1", tag.Code);
            Assert.Equal(0, _db.GetScalarInt("SELECT COUNT(*) FROM [Tag]", -1));
        }

        [Fact]
        public void InsertEntity_OfAClassWithoutTableNameFailsWithTheLibrarysMessage()
        {
            // BaseEntity has no DbTableName, so insert and update return failed results instead of
            // throwing, and no OnSqlError event is raised.
            var result = _db.InsertEntity(new BaseEntity());

            Assert.False(result.Success);
            Assert.Equal("Entita neobsahuje DbTableNameAttribute, tedy nelze namapovat na konkrétní tabulku.", result.ShortMessage);
            Assert.False(_db.UpdateEntity(new BaseEntity()).Success);
            Assert.Empty(_errors);
        }

        [Fact]
        public void Upserts_AddIfNotExistsAddOrUpdateAndSeeds()
        {
            var first = NewPerson("Jana", 31);
            // The first call inserts. The second finds a row with the same Name and copies its Id
            // into again instead of adding a row.
            Assert.True(_db.AddEntityIfNotExists(first, p => p.Name).Success);
            var again = NewPerson("Jana", 99);
            Assert.True(_db.AddEntityIfNotExists(again, p => p.Name).Success);
            Assert.Equal(first.Id, again.Id);
            var nullScore = NewPerson("Nula", 5);
            // Matching on Score: nullScore's Score is null, and so is Jana's, so the null
            // comparison finds Jana's row and the count stays 1.
            Assert.True(_db.AddEntityIfNotExists(nullScore, p => p.Score).Success);
            Assert.Equal(first.Id, nullScore.Id);
            Assert.Equal(1, _db.GetScalarInt("SELECT COUNT(*) FROM [Person]", -1));

            var upsert = NewPerson("Petr", 40);
            // Inserts Petr. The second call finds him by Name, takes his Id and writes the new age
            // of 41.
            Assert.True(_db.AddOrUpdateEntity(upsert, p => p.Name).Success);
            var changed = NewPerson("Petr", 41);
            Assert.True(_db.AddOrUpdateEntity(changed, p => p.Name).Success);
            Assert.Equal(upsert.Id, changed.Id);
            Assert.Equal(41, _db.GetEntity<Person>(upsert.Id).Age);

            var seedA = NewPerson("Seed A", 1);
            // Seeds bring their own Ids instead of taking identity values.
            seedA.Id = 10;
            var seedB = NewPerson("Seed B", 2);
            seedB.Id = 11;
            Assert.True(_db.SeedEntities(seedA, seedB).Success);
            Assert.Equal("Seed B", _db.GetEntity<Person>(11).Name);

            seedB.Name = "Seed B2";
            // SeedEntitiesNoUpdate leaves existing rows untouched, so the name stays Seed B;
            // SeedEntities then overwrites it with Seed B2.
            Assert.True(_db.SeedEntitiesNoUpdate(seedA, seedB).Success);
            Assert.Equal("Seed B", _db.GetEntity<Person>(11).Name);
            Assert.True(_db.SeedEntities(seedA, seedB).Success);
            Assert.Equal("Seed B2", _db.GetEntity<Person>(11).Name);
            // Four rows in total: the repeated seed and upsert calls added no duplicates.
            Assert.Equal(new[] { "Jana", "Petr", "Seed A", "Seed B2" }, _db.GetListString("SELECT [Name] FROM [Person] ORDER BY [Name]"));
            Assert.Empty(_errors);
        }

        [Fact]
        public void Paging_FiltersSortsPagesAndTotals()
        {
            // Bara is 17, the only person below the Age >= 18 filter.
            foreach (var name in new[] { "Adam", "Bara", "Cyril", "Dana", "Emil", "Filip", "Gita", "Hana" })
                _db.InsertEntity(NewPerson(name, name == "Bara" ? 17 : 30));
            // Every Score is null, so the Or composite passes every row, and Age >= 18 leaves 7
            // people. Sorted by Name descending they are Hana, Gita, Filip, Emil, Dana, Cyril,
            // Adam. Page 2 of size 3 is items 4–6, so Page is one-based here, and ceil(7 / 3) = 3
            // pages.
            var request = new DataSourceRequest { Page = 2, PageSize = 3 };
            request.Filters.Add(new FilterDescriptor { Member = "Age", Operator = FilterOperator.IsGreaterThanOrEqualTo, Value = 18 });
            var composite = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.Or };
            composite.FilterDescriptors.Add(new FilterDescriptor { Member = "Name", Operator = FilterOperator.Contains, Value = "a" });
            composite.FilterDescriptors.Add(new FilterDescriptor { Member = "Score", Operator = FilterOperator.IsNull });
            request.Filters.Add(composite);
            request.Sorts.Add(new SortDescriptor { Member = "Name", SortDirection = ListSortDirection.Descending });

            var page = _db.GetEntityListPaged<Person>(request);

            Assert.Equal(new[] { "Emil", "Dana", "Cyril" }, page.Items.Select(p => p.Name));
            Assert.Equal(7, page.TotalItems);
            Assert.Equal(3, page.TotalPages);

            // With no sorts the list is ordered by Id, which is insert order; page 3 holds items 7
            // and 8 of 8.
            var byKey = _db.GetEntityListPaged<Person>(new DataSourceRequest { Page = 3, PageSize = 3 });
            Assert.Equal(new[] { "Gita", "Hana" }, byKey.Items.Select(p => p.Name));
            Assert.Equal(8, byKey.TotalItems);

            // Age > 20 leaves 7 people. Page 1 takes the first five by Name, and TotalItems comes
            // from the count query, not from the page.
            var bySql = _db.GetEntityListPaged<Person>("SELECT * FROM [Person] WHERE [Age] > @Age ORDER BY [Name]", 1, 5, new DbParam("Age", 20));
            Assert.Equal(new[] { "Adam", "Cyril", "Dana", "Emil", "Filip" }, bySql.Items.Select(p => p.Name));
            Assert.Equal(7, bySql.TotalItems);
            Assert.Empty(_errors);
        }

        [Fact]
        public void Paging_AFilterOnAnUnmappedColumnThrowsBeforeAnySqlRuns()
        {
            var request = new DataSourceRequest { Page = 1, PageSize = 3 };
            var composite = new CompositeFilterDescriptor();
            // The member is not a mapped column, so building the filter throws ArgumentException.
            composite.FilterDescriptors.Add(new FilterDescriptor { Member = "Name]; DROP TABLE [Person", Operator = FilterOperator.IsEqualTo, Value = 1 });
            request.Filters.Add(composite);

            // The LastSql reference is kept so the test can show afterwards that no statement ran.
            var lastSql = _db.LastSql;

            Assert.Throws<ArgumentException>(() => _db.GetEntityListPaged<Person>(request));

            Assert.Same(lastSql, _db.LastSql);
        }

        [Fact]
        public void SchemaScripts_CreationAndUpdate()
        {
            // The strings below include the exact spacing of each column line, so any change to
            // the generator's spacing fails them.
            var script = Connect().GetCreationScript(typeof(Person).Assembly, "BackEnd.Tests.Shop");

            Assert.Contains("CREATE TABLE [Person] ([Id] [int] IDENTITY(1,1) NOT NULL,", script);
            Assert.Contains("[Name] [nvarchar](100) NOT NULL ,", script);
            Assert.Contains("[Score] [int] NULL ,", script);
            Assert.Contains("[Visits] [bigint] NOT NULL ,", script);
            Assert.Contains("[Active] [bit] NOT NULL DEFAULT (1),", script);
            Assert.Contains("[Born] [datetime] NULL ,", script);
            Assert.Contains("[Salary] [decimal](18, 2) NOT NULL ,", script);
            Assert.Contains("[Weight] [float] NOT NULL ,", script);
            Assert.Contains("CONSTRAINT [PK_Person] PRIMARY KEY CLUSTERED", script);
            // Line endings are normalised to \r\n so the comparison holds whatever
            // Environment.NewLine is.
            Assert.Contains("ALTER TABLE [dbo].[Person]  WITH CHECK ADD  CONSTRAINT [FK_Person__City] FOREIGN KEY([CityId])\r\nREFERENCES [dbo].[City] ([Id])\r\nON DELETE CASCADE", script.Replace(Environment.NewLine, "\r\n"));

            // The update script compares ShopUpdate with the live tables: City gains Zip through
            // ALTER TABLE, and Street is created.
            var update = _db.GetUpdateScript(typeof(Person).Assembly, "BackEnd.Tests.ShopUpdate");

            Assert.Contains("ALTER TABLE [City] ADD", update);
            Assert.Contains("[Zip] [nvarchar](max) NOT NULL", update);
            // Name already exists on City, so it must not appear before the CREATE TABLE part,
            // where the ALTER statements are.
            Assert.DoesNotContain("[Name] [nvarchar](max) NOT NULL", update.Substring(0, update.IndexOf("CREATE TABLE", StringComparison.Ordinal)));
            Assert.Contains("CREATE TABLE [Street]", update);
            // Once the update has run, a second generation yields only the generator header, so
            // the script is empty when the database matches the entities.
            RunScript(_db, update);
            Assert.Equal("", _db.GetUpdateScript(typeof(Person).Assembly, "BackEnd.Tests.ShopUpdate").Replace("/****** DbManager Script Generator 1.0.1 ******/", "").Trim());
        }
    }
}
