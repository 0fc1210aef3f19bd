using Welsalor.DbManager.Attributes;
using System;

namespace SelroTec.PohodaConnector.Data.Entities
{
    /// <summary>
    /// Column names must match the PohodaJob table in BaseService.EnsureDbSchema; an existing table
    /// is never altered, so a new property needs a matching column.
    /// </summary>
    [DbTableName("PohodaJob")]
    public class PohodaJobRecord
    {
        /// <summary>
        /// Long holds the 64-bit key SQLite assigns through AUTOINCREMENT.
        /// </summary>
        [DbPrimaryProperty("Id")]
        public long Id { get; set; }

        [DbProperty("OriginalId")]
        public int OriginalId { get; set; }

        [DbProperty("Guid")]
        public string Guid { get; set; }

        /// <summary>
        /// XML Exportu / importu, který je určen pro Stormware software Pohoda.
        /// </summary>
        [DbProperty("TypeName")]
        public string TypeName { get; set; }

        [DbProperty("ModuleName")]
        public string ModuleName { get; set; }

        /// <summary>
        /// Id stejnojmeného value object v SelroTec datovém modelu.
        /// </summary>
        [DbProperty("PohodaJobTypeId")]
        public int PohodaJobTypeId { get; set; }

        /// <summary>
        /// Every string column is NOT NULL, so set these to at least an empty string before insert;
        /// only Processed may be null.
        /// </summary>
        [DbProperty("XmlRequest")]
        public string XmlRequest { get; set; }

        [DbProperty("XmlResponse")]
        public string XmlResponse { get; set; }

        [DbProperty("ResultMessage")]
        public string ResultMessage { get; set; }

        /// <summary>
        /// Seo Url adresa detailu importovaného a exportovaného know how v SelroTec aplikaci.
        /// </summary>
        [DbProperty("DetailSeoUrl")]
        public string DetailSeoUrl { get; set; }

        [DbProperty("PohodaDb")]
        public string PohodaDb { get; set; }

        [DbProperty("Jwt")]
        public string Jwt { get; set; }

        [DbProperty("CheckDuplicity")]
        public bool CheckDuplicity { get; set; }


        [DbProperty("ErrorsCount")]
        public int ErrorsCount { get; set; }

        [DbProperty("WarningsCount")]
        public int WarningsCount { get; set; }

        // local time of inserted job
        [DbProperty("Inserted")]
        public DateTime Inserted { get; set; }

        // local time when job is processed.
        [DbProperty("Processed")]
        public DateTime? Processed { get; set; }

        [DbProperty("HasError")]
        public bool HasError { get; set; }

    }
}
