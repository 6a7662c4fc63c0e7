using System;

namespace Seldevel.Common
{
    /// <summary>
    /// Marks the properties of a SerializableSettings group that are read from and written to the
    /// settings file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EditableProperty : Attribute
    {
    }
}
