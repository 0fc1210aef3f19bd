/*
 * Maps one row of the local Setting table, a key and its string value, used by SettingService.
 */
using Welsalor.DbManager.Attributes;

namespace SelroTec.PohodaConnector.Data.Entities
{
    [DbTableName("Setting")]
    public class Setting
    {
        [DbPrimaryProperty("Id")]
        public long Id { get; set; }

        [DbProperty("Key")]
        public string Key { get; set; }

        [DbProperty("Value")]
        public string Value { get; set; }

    }
}
