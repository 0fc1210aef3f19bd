/*
 * Key/value access to the Setting table through the inherited Db. The four constants are the keys
 * read by Api and PohodaJobRecordService for the server URL and the executable path, login and
 * password. Lookups trim the key passed in; a missing key yields null.
 */
using Welsalor.DbManager;
using SelroTec.PohodaConnector.Data.Entities;
using SelroTec.PohodaConnector.Data.Services;
using System;

namespace SelroTec.PohodaConnector.Data.Services
{
    public class SettingService : BaseService
    {
        public const string SettingKeyBaseUrl = "BaseUrl";
        public const string SettingKeyPohodaExePath = "PohodaExePath";
        public const string SettingKeyPohodaLogin = "PohodaLogin";
        public const string SettingKeyPohodaPassword = "PohodaPassword";

        public string GetSettingValueByKey(string key)
        {
            // The value column is NOT NULL, so a found row always gives a string.
            var val = this.Db.GetScalar("SELECT [Value] FROM [Setting] WHERE [Key]=@Key", new DbParam("Key", key.Trim()));
            if(val == null)
            {
                return null;
            }

            return val.ToString();
        }
        public Setting GetSettingByKey(string key)
        {
            return this.Db.GetEntity<Setting>("SELECT * FROM [Setting] WHERE [Key]=@Key", new DbParam("Key", key.Trim()));
        }

        /// <summary>
        /// Upsert: updates the existing row for the key, or inserts a new one with Id 0 so the
        /// database assigns the key; returns the Db result.
        /// </summary>
        public bool SetSettingValue(string key, string value)
        {
            Setting setting = this.GetSettingByKey(key);
            if(setting == null)
            {

                setting = new Setting
                {
                    Value = value,
                    Id = 0,
                    Key = key
                };
                return Db.InsertEntity(setting);
            }

            setting.Value = value;
            return Db.UpdateEntity(setting);
        }

    }
}
