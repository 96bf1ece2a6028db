using System;

namespace evnoRia.Core.ComponentModel
{
    /// <summary>
    /// Gives an enumeration field a description that callers read from the field's attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class EnumDescriptionAttribute : Attribute
    {
        public EnumDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
