/*
 * Runs the connector's data services against a SQLite file that lives only for one test. On Unix,
 * .NET takes LocalApplicationData from XDG_DATA_HOME, so the constructor redirects it there; on
 * Windows the variable has no effect. Dispose deletes the folder afterwards. The tests check three
 * things: BaseService creates the database and a repeatable schema, SettingService keeps one row
 * per key, and PohodaJobRecordService queues, updates and lists job records.
 */
using System;
using System.IO;
using System.Linq;
using SelroTec.PohodaConnector.Data.Entities;
using SelroTec.PohodaConnector.Data.Services;
using Xunit;

namespace BackEnd.Tests
{
    // Only the program's non-UI services; LocalApplicationData points at a fresh folder per test.
    public class PohodaConnectorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and
        /// database.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "pohoda-" + Guid.NewGuid().ToString("N"));

        public PohodaConnectorTests()
        {
            Directory.CreateDirectory(_dataHome);
            // This has to happen before any service is created, because the services resolve the
            // database location from it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Directory.Delete(_dataHome, true);
        }

        /// <summary>
        /// Every text field gets a non-null value and only Guid varies, so records can be told
        /// apart by it.
        /// </summary>
        private static PohodaJobRecord NewRecord(string guid)
        {
            return new PohodaJobRecord
            {
                Guid = guid, TypeName = "t", ModuleName = "m", XmlRequest = "<r/>", XmlResponse = "", ResultMessage = "",
                DetailSeoUrl = "", PohodaDb = "db", Jwt = "j", Inserted = DateTime.Now
            };
        }

        [Fact]
        public void BaseService_CreatesTheDatabaseAndEnsureDbSchemaMakesBothTablesOnce()
        {
            var service = new BaseService();
            // The constructor alone is expected to create the database file at this path under the
            // data folder.
            Assert.True(File.Exists(Path.Combine(_dataHome, "SelroTec.PohodaConnector", "data", "Pohodaconnector.db")));

            service.EnsureDbSchema();
            // The second run checks that an existing schema causes no failure and no duplicate
            // tables.
            service.EnsureDbSchema();

            // The subquery sorts the names and group_concat joins them into one string, so one
            // assertion checks both which tables exist and that there are exactly two. SQLite's
            // own tables are left out by the sqlite prefix.
            var tables = "SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' ORDER BY name)";
            Assert.Equal("PohodaJob,Setting", service.Db.GetScalar(tables));
            // No failure is expected to show as an empty string, not null.
            Assert.Equal("", service.GetLastException());
        }

        [Fact]
        public void SettingService_InsertsThenUpdatesAndReadsValues()
        {
            // The schema is created through a separate BaseService on the same file before
            // SettingService is used.
            new BaseService().EnsureDbSchema();
            var settings = new SettingService();

            Assert.True(settings.SetSettingValue(SettingService.SettingKeyBaseUrl, "http://a"));
            Assert.True(settings.SetSettingValue(SettingService.SettingKeyBaseUrl, "http://b"));

            // The key is looked up with surrounding spaces, so the service is expected to trim
            // keys. The value shows that the second write replaced the first.
            Assert.Equal("http://b", settings.GetSettingValueByKey(" BaseUrl "));
            // SQLite counts come back as 64-bit integers, hence 1L. A single row confirms the
            // second write updated rather than inserted.
            Assert.Equal(1L, settings.Db.GetScalar("SELECT COUNT(*) FROM [Setting]"));
            Assert.Null(settings.GetSettingValueByKey(SettingService.SettingKeyPohodaPassword));
        }

        [Fact]
        public void PohodaJobRecordService_QueuesMarksAndListsJobs()
        {
            new BaseService().EnsureDbSchema();
            var jobs = new PohodaJobRecordService();
            // 22 records, two more than the 20 that GetLastRecords is expected to return.
            for (var i = 1; i <= 22; i++)
                Assert.True(jobs.InsertPohodaJobRecord(NewRecord("g" + i)));

            var unprocessed = jobs.GetUnprocessedRecords();
            Assert.Equal("g1", unprocessed.First().Guid);
            // Unprocessed records are expected oldest first and all 22 of them, so this list has
            // no 20-row cap.
            Assert.Equal(22, unprocessed.Count);

            var first = unprocessed.First();
            // Whole seconds, so the final exact comparison with the reloaded value does not depend
            // on how fractions are stored.
            first.Processed = new DateTime(2024, 3, 5, 14, 7, 9);
            first.HasError = true;
            Assert.True(jobs.UpdatePohodaJobRecord(first));
            // After the update g1 no longer counts as unprocessed, so g2 leads.
            Assert.Equal("g2", jobs.GetUnprocessedRecords().First().Guid);

            var last = jobs.GetLastRecords();
            Assert.Equal(20, last.Count);
            // The last records are expected newest first, so g22 leads the 20.
            Assert.Equal("g22", last.First().Guid);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), jobs.Db.GetEntity<PohodaJobRecord>(first.Id).Processed);
        }
    }
}
