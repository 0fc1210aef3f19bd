/*
 * Pairs a parameter name with its value; SQLiteManager binds each as a SQLiteParameter.
 */
namespace Welsalor.DbManager
{
    public class DbParam
    {
        public DbParam(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public object Value { get; set; }
    }
}
