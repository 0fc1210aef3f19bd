/*
 * Maps City, Person and Tag to tables through attributes that set column types, defaults, keys and
 * loaded values. The Shop and ShopUpdate namespaces each describe a whole schema. ShopUpdate
 * repeats City with an added Zip column and adds Street, which is the difference an update script
 * has to produce.
 */
using System;
using Welsalor.DbManager;
using Welsalor.DbManager.Attributes;
using Welsalor.DbManager.Enums;

// Entity classes whose namespaces the schema scripts read.
namespace BackEnd.Tests.Shop
{
    [DbTableName("City")]
    public class City : BaseEntity
    {
        [DbProperty("Name")]
        public string Name { get; set; }
    }

    [DbTableName("Person")]
    public class Person : BaseEntity
    {
        /// <summary>
        /// The length of 100 becomes [nvarchar](100) in the creation script; a string column with
        /// no configuration, such as Zip, comes out as nvarchar(max).
        /// </summary>
        [DbProperty("Name")]
        [DbColumnConfiguration(NvarcharLenght = (NvarcharMaxLength)100)]
        public string Name { get; set; }

        [DbProperty("Age")]
        public int Age { get; set; }

        [DbProperty("Score")]
        public int? Score { get; set; }

        [DbProperty("Visits")]
        public long Visits { get; set; }

        /// <summary>
        /// DefaultValue "1" is written as DEFAULT (1) on the bit column.
        /// </summary>
        [DbProperty("Active")]
        [DbColumnConfiguration(DefaultValue = "1")]
        public bool Active { get; set; }

        [DbProperty("Born")]
        public DateTime? Born { get; set; }

        [DbProperty("Salary")]
        public decimal Salary { get; set; }

        [DbProperty("Weight")]
        public double Weight { get; set; }

        /// <summary>
        /// CascadeDelete adds ON DELETE CASCADE to the FK_Person__City constraint.
        /// </summary>
        [DbProperty("CityId")]
        [DbForeignKeyProperty("City", "Id", CascadeDelete = true)]
        public int? CityId { get; set; }

        [DbLoadedPropertyByForeignKey("CityName", "CityId", "City", "Id", "Name")]
        public string CityName { get; set; }

        /// <summary>
        /// The [Person] reference ties the count to the outer row, so a person who is alone in a
        /// city gets 1.
        /// </summary>
        [DbLoadedPropertyBySql("Neighbours", "SELECT COUNT(*) FROM [Person] p WHERE p.[CityId] = [Person].[CityId]")]
        public int Neighbours { get; set; }

        /// <summary>
        /// Lets tests check that a loaded entity keeps the manager that loaded it.
        /// </summary>
        public SqlServerManager GetManager()
        {
            return SqlServerManager;
        }
    }

    /// <summary>
    /// Tag has no BaseEntity Id, so the string column Code is its only key.
    /// </summary>
    [DbTableName("Tag")]
    public class Tag
    {
        [DbPrimaryProperty("Code")]
        [DbColumnConfiguration(NvarcharLenght = (NvarcharMaxLength)20)]
        public string Code { get; set; }

        [DbProperty("Label")]
        public string Label { get; set; }
    }
}

namespace BackEnd.Tests.ShopUpdate
{
    [DbTableName("City")]
    public class City : BaseEntity
    {
        [DbProperty("Name")]
        public string Name { get; set; }

        [DbProperty("Zip")]
        public string Zip { get; set; }
    }

    [DbTableName("Street")]
    public class Street : BaseEntity
    {
        [DbProperty("Name")]
        public string Name { get; set; }
    }
}
