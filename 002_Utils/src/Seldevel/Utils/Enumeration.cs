/*
 * Base class for enum-like types whose members are public static fields of a subclass, each
 * carrying an int value and a display name. Lookups reflect over the declared public static fields
 * of T, so every such field must hold an instance of T, and they return the first match in
 * reflection order. The strict lookups throw when nothing matches, while the OrFirst variants fall
 * back to the first field. Equality and ordering use the value, and equality also requires the
 * same runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Seldevel.Utils
{
    public abstract class Enumeration : IComparable
    {

        private readonly int _value;
        private readonly string _displayName;

        protected Enumeration() { }

        protected Enumeration(int value, string displayName)
        {
            _value = value;
            _displayName = displayName;
        }

        public int Value
        {
            get { return _value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public override string ToString() { return DisplayName; }

        public static IEnumerable<T> GetAll<T>() where T : Enumeration
        {
            // DeclaredOnly excludes fields inherited from base types; a public static field of
            // another type in T makes the Cast throw when enumerated.
            return typeof(T).GetTypeInfo().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(f => f.GetValue(null))
                .Cast<T>();
        }

        public static IEnumerable<Enumeration> GetAll(Type type)
        {
            foreach (var info in type.GetTypeInfo().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                object instance = null;
                var locatedValue = (Enumeration)info.GetValue(instance);

                yield return locatedValue;
            }
        }


        public override bool Equals(object obj)
        {
            var other = obj as Enumeration;

            if (other == null)
            {
                return false;
            }

            // Two members with the same value in different subclasses are unequal, though they
            // share a hash code.
            return GetType().Equals(obj.GetType()) && _value.Equals(other.Value);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        /// <summary>
        /// E.g. values 5 and 2 give 3 in either order.
        /// </summary>
        public static int AbsoluteDifference(Enumeration firstValue, Enumeration secondValue)
        {
            return Math.Abs(firstValue.Value - secondValue.Value);
        }

        public static T FromValue<T>(int value) where T : Enumeration
        {
            return parse<T, int>(value, nameof(value), item => item.Value == value);
        }

        public static T FromDisplayName<T>(string displayName) where T : Enumeration
        {
            return parse<T, string>(displayName, nameof(displayName), item => item.DisplayName == displayName);
        }

        private static T parse<T, K>(K value, string description, Func<T, bool> predicate) where T : Enumeration
        {
            var locatedItem = GetAll<T>().FirstOrDefault(predicate);

            if (locatedItem == null)
            {
                // The message names the rejected input and which parameter it was, e.g. Value '7'
                // is not a valid value.
                throw new Exception($"Value '{value}' is not a valid {description} in '{typeof(T)}'");
            }

            return locatedItem;
        }

        private static T parseWithDefault<T, K>(K value, string description, Func<T, bool> predicate) where T : Enumeration
        {
            var locatedItem = GetAll<T>().FirstOrDefault(predicate);

            if (locatedItem == null)
            {
                // First throws when T declares no public static fields.
                locatedItem = GetAll<T>().First();
            }

            return locatedItem;
        }
        public virtual int CompareTo(object other)
        {
            // Throws when other is null or not an Enumeration.
            return Value.CompareTo(((Enumeration)other).Value);
        }
        public static T FromValueOrFirst<T>(int value) where T : Enumeration
        {
            return parseWithDefault<T, int>(value, nameof(value), item => item.Value == value);
        }

        public static T FromDisplayNameOrFirst<T>(string displayName) where T : Enumeration
        {
            return parseWithDefault<T, string>(displayName, nameof(displayName), 
                item => item.DisplayName == displayName);
        }

    }
}
