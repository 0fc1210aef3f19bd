/*
 * Gives derived entities an integer Id mapped as the primary-key column "Id".
 */
using Welsalor.DbManager.Attributes;

namespace Welsalor.DbManager
{
    public class BaseEntity
    {
        [DbPrimaryProperty("Id")]
        public int Id { get; set; }
        protected SqlServerManager SqlServerManager { get; set; }
    }
}
