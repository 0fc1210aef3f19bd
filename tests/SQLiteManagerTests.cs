/*
 * Tests the SQLiteManager attribute mapper against a new SQLite file for every test. The
 * constructor creates the file and two tables: Item, with typed columns, and Tag, whose key comes
 * from BaseEntity. Dispose closes the connection and then deletes the folder. The cases cover
 * parameterised statements and scalars, the full insert, load, update and delete cycle, paging
 * with a trailing count query, and failures that are reported through return values and
 * LastException.
 */
using System;
using System.IO;
using Welsalor.DbManager;
using Welsalor.DbManager.Attributes;
using Xunit;

namespace BackEnd.Tests
{
    public class SQLiteManagerTests : IDisposable
    {
        /// <summary>
        /// DbTableName names the table and DbPrimaryProperty the key column. Closed is nullable to
        /// match the one NULL column.
        /// </summary>
        [DbTableName("Item")]
        public class Item
        {
            [DbPrimaryProperty("Id")]
            public long Id { get; set; }

            [DbProperty("Name")]
            public string Name { get; set; }

            [DbProperty("Count")]
            public int Count { get; set; }

            [DbProperty("Active")]
            public bool Active { get; set; }

            [DbProperty("Created")]
            public DateTime Created { get; set; }

            [DbProperty("Closed")]
            public DateTime? Closed { get; set; }
        }

        [DbTableName("Tag")]
        public class Tag : BaseEntity
        {
            [DbProperty("Name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// A new folder per instance, and xUnit creates an instance per test, so no test sees
        /// another's rows.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid().ToString("N"));
        private readonly SQLiteManager _db;

        public SQLiteManagerTests()
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "test.db");
            SQLiteManager.CreateFile(file);
            _db = new SQLiteManager("Data Source=" + file + ";Version=3");
            // AUTOINCREMENT numbers Item rows from 1. Tag's INTEGER PRIMARY KEY is SQLite's rowid
            // alias, so its first row is 1 as well.
            Assert.True(_db.ExecuteSql("CREATE TABLE [Item] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] NVARCHAR NOT NULL, [Count] INT NOT NULL, [Active] BOOL NOT NULL, [Created] DATETIME NOT NULL, [Closed] DATETIME NULL)"));
            Assert.True(_db.ExecuteSql("CREATE TABLE [Tag] ([Id] INTEGER PRIMARY KEY, [Name] NVARCHAR)"));
        }

        public void Dispose()
        {
            // Closing comes first because the open file can block the delete on systems that lock
            // it. This also runs after a test that closed the connection itself, so a second close
            // must not throw.
            _db.CloseConnection();
            Directory.Delete(_folder, true);
        }

        private Item NewItem(string name, int count)
        {
            // Every NOT NULL column gets a value. Closed stays null, and Created uses whole
            // seconds so it compares exactly after the round trip.
            return new Item { Name = name, Count = count, Active = true, Created = new DateTime(2024, 3, 5, 14, 7, 9) };
        }

        [Fact]
        public void ExecuteSqlWithParameters_AndGetScalar()
        {
            // The parameter is named without the @ that the SQL uses, and is expected to bind to
            // @Name.
            Assert.True(_db.ExecuteSql("INSERT INTO [Tag] ([Name]) VALUES (@Name)", new DbParam("Name", "a")));
            Assert.True(_db.ExecuteSql("INSERT INTO [Tag] ([Name]) VALUES (@Name)", new DbParam("Name", "b")));

            // Both rows differ from the empty string, so the count is 2, returned as a 64-bit
            // integer.
            Assert.Equal(2L, _db.GetScalar("SELECT COUNT(*) FROM [Tag] WHERE [Name] <> @Name", new DbParam("Name", "")));
            // A query with no row is expected to give null rather than DBNull.
            Assert.Null(_db.GetScalar("SELECT [Name] FROM [Tag] WHERE [Name] = 'none'"));
        }

        [Fact]
        public void InsertGetUpdateAndDeleteEntity_RoundTripTypedColumns()
        {
            var item = NewItem("first", 3);
            Assert.True(_db.InsertEntity(item));
            // InsertEntity writes the new row id back into the entity, and AUTOINCREMENT makes the
            // first one 1.
            Assert.Equal(1L, item.Id);

            var loaded = _db.GetEntity<Item>(item.Id);
            Assert.Equal("first", loaded.Name);
            Assert.Equal(3, loaded.Count);
            Assert.True(loaded.Active);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), loaded.Created);
            // The NULL column comes back as a null DateTime?.
            Assert.Null(loaded.Closed);

            loaded.Closed = new DateTime(2024, 3, 6);
            loaded.Count = 4;
            Assert.True(_db.UpdateEntity(loaded));
            // This overload runs the given SQL with its parameters and maps the matching row.
            var bySql = _db.GetEntity<Item>("SELECT * FROM [Item] WHERE [Name] = @Name", new DbParam("Name", "first"));
            Assert.Equal(4, bySql.Count);
            Assert.Equal(new DateTime(2024, 3, 6), bySql.Closed);

            Assert.True(_db.DeleteEntity(bySql));
            // DeleteEntity is expected to set the entity's Id to -1.
            Assert.Equal(-1L, bySql.Id);
            // A missing id gives null, not an exception.
            Assert.Null(_db.GetEntity<Item>(item.Id));
        }

        [Fact]
        public void InsertEntity_WritesTheRowIdIntoAnIntKey()
        {
            var tag = new Tag { Name = "x" };

            Assert.True(_db.InsertEntity(tag));

            Assert.Equal(1, tag.Id);
            // A successful call leaves LastException null.
            Assert.Null(_db.LastException);
        }

        [Fact]
        public void GetEntityList_AndGetEntityListPaged()
        {
            foreach (var name in new[] { "a", "b", "c", "d", "e" })
                _db.InsertEntity(NewItem(name, 1));

            Assert.Equal(5, _db.GetEntityList<Item>("SELECT * FROM [Item]").Count);

            // The paging clause sits between the ordered select and a count query aliased
            // TotalItems. Page 1 with size 2 skips a and b and returns c and d, and 5 items at 2
            // per page give TotalPages 3.
            var sql = "SELECT * FROM [Item] ORDER BY [Id]" + _db.GetPageSql(1, 2) + "SELECT COUNT(*) AS TotalItems FROM [Item]";
            var page = _db.GetEntityListPaged<Item>(sql, 1, 2);
            Assert.Equal(new[] { "c", "d" }, page.Items.ConvertAll(i => i.Name));
            Assert.Equal(5, page.TotalItems);
            Assert.Equal(3, page.TotalPages);

            // Without the count query TotalItems stays 0, while the page still holds its 2 items.
            var withoutTotal = _db.GetEntityListPaged<Item>("SELECT * FROM [Item] ORDER BY [Id]" + _db.GetPageSql(0, 2), 0, 2);
            Assert.Equal(2, withoutTotal.Items.Count);
            Assert.Equal(0, withoutTotal.TotalItems);
        }

        [Fact]
        public void FailingStatements_ReturnFalseAndKeepTheException()
        {
            // Failures do not throw: ExecuteSql returns false and keeps the exception, whose
            // message names the missing table.
            Assert.False(_db.ExecuteSql("INSERT INTO [Missing] VALUES (1)"));
            Assert.Contains("Missing", _db.LastException.Message);

            // LastException is reset by hand so the next check sees only what the next call
            // stores.
            _db.LastException = null;
            // A failing scalar query is expected to give false rather than null.
            Assert.Equal(false, _db.GetScalar("SELECT nothing FROM [Missing]"));
            Assert.NotNull(_db.LastException);

            _db.LastException = null;
            // A bare Item leaves Name null, which the NOT NULL column refuses, so the insert
            // fails.
            Assert.False(_db.InsertEntity(new Item()));
            Assert.NotNull(_db.LastException);

            Assert.Null(_db.GetEntity<Item>(42));

            _db.CloseConnection();
            // Once the connection is closed, statements are expected to fail and return false.
            Assert.False(_db.ExecuteSql("SELECT 1"));
        }
    }
}
