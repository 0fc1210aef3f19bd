/*
 * Opens the local SQLite database for the services derived from it. Every new instance checks for
 * the data folder and database file under LocalApplicationData\SelroTec.PohodaConnector, creates
 * them if needed, and builds a fresh SQLiteManager in Db. EnsureDbSchema creates the PohodaJob and
 * Setting tables when absent and has to run before queries against them; their columns match the
 * PohodaJobRecord and Setting properties.
 */
using Welsalor.DbManager;
using SelroTec.PohodaConnector.Data.Entities;
using System;
using System.IO;

namespace SelroTec.PohodaConnector.Data.Services
{
    public class BaseService
    {
        public SQLiteManager Db;
        /// <summary>
        /// Order matters: the folder must exist before the file is created, and the file before the
        /// connection is opened.
        /// </summary>
        public BaseService()
        {
            var basePath = GetBaseAppAppDataPath();

            // Ensure that AppData directory exists.
            var dataPath = Path.Combine(basePath, "data");
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }
            string dbFilePath = Path.Combine(dataPath, "Pohodaconnector.db"); 

            // Ensure that the database file is created for first use.
            if (!File.Exists(dbFilePath))
            {
                SQLiteManager.CreateFile(dbFilePath);
            }

            Db = new SQLiteManager($"Data Source={dbFilePath};Version=3");
        }
        /// <summary>
        /// Also the root for pohoda.ini, the requests and responses folders and last.bat used by
        /// PohodaJobRecordService.
        /// </summary>
        public string GetBaseAppAppDataPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelroTec.PohodaConnector");
        }

        /// <summary>
        /// Returns Db.LastException's message, or an empty string when there is none; appended to
        /// error boxes after a failed update.
        /// </summary>
        public string GetLastException()
        {
            if(Db.LastException != null)
            {
                return Db.LastException.Message;
            }

            return "";
        }

        /// <summary>
        /// A null scalar from sqlite_master means the table is missing. Existing tables are left as
        /// they are, so a column added to the CREATE text does not reach a database that already
        /// has the table.
        /// </summary>
        public void EnsureDbSchema()
        {
            if (Db.GetScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='PohodaJob';") == null)
            {
                // Every string column is NOT NULL, so each string property of PohodaJobRecord must
                // be non-null on insert; Processed is the only nullable column.
                Db.ExecuteSql(@"
                        CREATE TABLE [PohodaJob] (
                        [Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE, 
                        [Guid] NVARCHAR NOT NULL, 
                        [TypeName] NVARCHAR NOT NULL, 
                        [ModuleName] NVARCHAR NOT NULL, 
                        [PohodaJobTypeId] INT NOT NULL, 
                        [XmlRequest] NVARCHAR NOT NULL,
                        [XmlResponse] NVARCHAR NOT NULL,
                        [ResultMessage] NVARCHAR NOT NULL,
                        [DetailSeoUrl] NVARCHAR NOT NULL,
                        [PohodaDb] NVARCHAR NOT NULL,
                        [Jwt] NVARCHAR NOT NULL,
                        [CheckDuplicity] BOOL NOT NULL, 
                        [HasError] BOOL NOT NULL, 
                        [ErrorsCount] INT NOT NULL, 
                        [OriginalId] INT NOT NULL, 
                        [WarningsCount] INT NOT NULL, 
                        [Inserted] DATETIME NOT NULL, 
                        [Processed] DATETIME NULL
                                                    );
");
            }

            if (Db.GetScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='Setting';") == null)
            {
                // Key has no unique constraint; SetSettingValue keeps one row per key by looking
                // it up before inserting.
                Db.ExecuteSql(@"
                        CREATE TABLE [Setting] (
                        [Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE, 
                        [Key] NVARCHAR NOT NULL, 
                        [Value] NVARCHAR NOT NULL

                                                    );
");
            }

        }

    }
}
