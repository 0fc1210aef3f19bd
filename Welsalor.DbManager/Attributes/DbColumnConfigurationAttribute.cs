using System;
using Welsalor.DbManager.Enums;

namespace Welsalor.DbManager.Attributes
{
    /// <summary>
    /// Column settings for the creation script; a null value of a not-nullable column is left out
    /// of inserts and updates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbColumnConfigurationAttribute : Attribute
    {
        public bool Nullable { get; set; }
        public NvarcharMaxLength NvarcharLenght { get; set; } = NvarcharMaxLength.Max;
        public int DecimalPrecision { get; set; } = 18;
        public int DecimalScale { get; set; } = 2;

        /// <summary>
        /// SQL put into DEFAULT (…) as it stands.
        /// </summary>
        public string DefaultValue { get; set; }
    }
}
