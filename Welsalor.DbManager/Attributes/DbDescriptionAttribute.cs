/*
 * Defines an attribute, allowed at most once per property, that stores a description string given
 * to its constructor.
 */
using System;

namespace Welsalor.DbManager.Attributes {
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DbDescriptionAttribute : Attribute {
        public string Description { get; set; }
        public DbDescriptionAttribute(string description) {
            Description = description;
        }
    }
}
