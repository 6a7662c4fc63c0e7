/*
 * Reflection helpers over enum values: attribute lookups go through the enum field named by the
 * value's ToString, and value lists come from Enum.GetValues.
 */
using System;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace Utils
{
    public static class EnumExtensions
    {
        public static T GetAttribute<T>(this Enum t) where T : Attribute
        {
            var type = t.GetType();
            var memInfo = type.GetTypeInfo().GetField(t.ToString());
            // Yields null when the field has no T attribute, so GetDisplayName then returns null.
            T attribute = (T)memInfo.GetCustomAttribute(typeof(T));
            return attribute;
        }

        public static string GetDisplayName(this Enum value)
        {
            var attr = value.GetAttribute<DisplayAttribute>();
            return attr?.Name;
        }


        public static T[] GetValues<T>(this Enum t)
        {
            return (T[])Enum.GetValues(t.GetType());
        }
        public static T[] GetValues<T>()
        {
            return (T[])Enum.GetValues(typeof(T));
        }

    }
}
