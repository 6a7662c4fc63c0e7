/*
 * Converts the public properties marked EditableProperty on a settings subclass to and from a flat
 * map of property name to invariant-culture string, held under the group's GroupName. The
 * constructor applies SerializableSetting default strings through the same string-to-object path
 * that loading uses, so a fresh instance of the subclass is the baseline. Serialize writes only
 * values whose string differs from that baseline's, and DeserializeInto falls back to it when a
 * stored string will not parse. Subclasses need a parameterless constructor, because Serialize,
 * Clone, DeserializeInto and Deserialize all create instances with Activator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CoreLib;

namespace Seldevel.Common
{
    /// <summary>
    ///     Classes derived from this class will be how to persist your settings to persist your settings
    /// </summary>
    public abstract class SerializableSettings
    {
        /// <summary>
        /// Shared by the DateTime writer and reader, so changing it stops values already saved from
        /// being read. Precision stops at milliseconds, so finer ticks are dropped on a round trip.
        /// </summary>
        const string dateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Populates the default values for the settings that have them.
        ///- On its own, this constructor does nothing else! (i.e. doesn't "load" the settings, doesn't attach to event handlers, etc)
        ///- Upon this constructor being called, all of the settings that have default value attributes will be given those default values.
        /// </summary>
        /// <param name="settingsGroupName"></param>
        public SerializableSettings(string settingsGroupName)
        {
            GroupName = settingsGroupName;
            // Only properties marked EditableProperty take part, and each must also carry
            // SerializableSetting, whose DefaultValue string is parsed to the property's type,
            // e.g. "30" on an int property becomes 30.
            foreach(var prop in GetType().GetProperties().Where(prop => prop.IsDefined(typeof (EditableProperty))))
            {
                var defaultValue = prop.GetCustomAttribute<SerializableSetting>().DefaultValue;
                // A null DefaultValue leaves whatever the property's own initializer set.
                if(defaultValue != null)
                {
                    var obj = settingStringToObject(defaultValue, prop.PropertyType);
                    prop.SetValue(this, obj);
                }
            }
        }
        /// <summary>
        /// Keyed by exact runtime type, so values of any other type, including bool, string and
        /// enums, go through ToString instead. Invariant culture keeps decimal points and digits
        /// the same across machine locales, and DateTime is converted to UTC before formatting.
        /// </summary>
        static Dictionary<Type, Func<object, string>> settingSerializers = new Dictionary<Type, Func<object, string>>()
        {
            {typeof (int),      (i => ((int)i).ToString(CultureInfo.InvariantCulture))},
            {typeof (long),     (i => ((long)i).ToString(CultureInfo.InvariantCulture))},
            {typeof (float),    (i => ((float)i).ToString(CultureInfo.InvariantCulture))},
            {typeof (double),   (i => ((double)i).ToString(CultureInfo.InvariantCulture))},
            {typeof (byte),     (i => ((byte)i).ToString(CultureInfo.InvariantCulture))},
            {typeof (TimeSpan), (i => ((TimeSpan)i).ToString("c", CultureInfo.InvariantCulture))},
            {typeof (DateTime), (i => ((DateTime)i).ToUniversalTime().ToString(dateTimeFormat, CultureInfo.InvariantCulture))},
            { typeof (List<string>), (i => String.Join(",", (List<string>)i)) }
        };
        /// <summary>
        /// Readers that mirror the writers; string and bool appear only here because their ToString
        /// output already parses back. DateTime text is marked as UTC, matching the conversion on
        /// write. A parse failure throws, which DeserializeInto catches per property.
        /// </summary>
        static Dictionary<Type, Func<string, object>> settingDeserializers = new Dictionary<Type, Func<string, object>>()
        {
            {typeof (string),  (i => i)},
            {typeof (int),     (i => int.Parse(i, CultureInfo.InvariantCulture))},
            {typeof (long),    (i => long.Parse(i, CultureInfo.InvariantCulture))},
            {typeof (float),   (i => float.Parse(i, CultureInfo.InvariantCulture))},
            {typeof (double),  (i => double.Parse(i, CultureInfo.InvariantCulture))},
            {typeof (byte),    (i => byte.Parse(i, CultureInfo.InvariantCulture))},
            {typeof (bool),    (i => bool.Parse(i))},
            {typeof (TimeSpan), (i => TimeSpan.ParseExact(i, "c", CultureInfo.InvariantCulture))},
            {typeof (DateTime), (i => DateTime.SpecifyKind(DateTime.ParseExact(i, dateTimeFormat, CultureInfo.InvariantCulture ), DateTimeKind.Utc))},
            {typeof (List<string>), (i => new List<string>(i.Split(',')))}
        };

        static string settingObjectToString(object obj)
        {
            // Null becomes the empty string, so in Serialize a null property and one holding an
            // empty string compare as equal.
            if(obj == null)
                return "";
            var type = obj.GetType();
            if(settingSerializers.ContainsKey(type))
                return settingSerializers[type](obj);
            return obj.ToString();
        }

        static object settingStringToObject(string settingString, Type type)
        {
            // Enums are checked first because each enum is its own type and cannot sit in the
            // table; Enum.Parse accepts the member names that ToString writes.
            if (type.GetTypeInfo().IsEnum)
                return Enum.Parse(type, settingString);
            if(settingDeserializers.ContainsKey(type))
                return settingDeserializers[type](settingString);
            // Any other type needs a public constructor taking a single string, otherwise
            // Activator throws.
            return Activator.CreateInstance(type, settingString);
        }

        public static T GetDefault<T>()
        {
            // Uses the parameterless constructor, so for a settings subclass the result already
            // carries its attribute defaults.
            return (T)Activator.CreateInstance(typeof(T));
        }

        public string GroupName { get; private set; }

        public T Clone<T>()
        {
            var type = GetType();
            // T must equal the runtime type exactly, not a base or derived type.
            if (typeof(T) != type)
                throw new Exception("cannot clone a subclass of SerializableSettings if T parameter not type of that subclass");
            var newT = Activator.CreateInstance<T>();
            foreach (var prop in type.GetProperties().Where(prop => prop.IsDefined(typeof(EditableProperty))))
            {
                // Values are copied by assignment, so reference-typed settings such as a
                // List<string> end up shared between the original and the clone.
                prop.SetValue(newT, prop.GetValue(this));
            }
            return newT;
        }

        public Dictionary<string,string> Serialize()
        {
            var type = GetType();
            // A fresh instance holds the defaults, and a property is written only when its string
            // form differs, e.g. an int at 5 with default 5 is omitted, while at 7 it is stored as
            // "7". Comparing strings rather than objects makes lists and dates compare by content.
            var defaultInstance = Activator.CreateInstance(type);
            var props = type.GetProperties()
                            .Where(prop => prop.IsDefined(typeof (EditableProperty)));
            var dict = new Dictionary<string, string>();
            foreach(var prop in props)
            {
                var name = prop.Name;
                var currentString = settingObjectToString(prop.GetValue(this));
                var defaultString = settingObjectToString(prop.GetValue(defaultInstance));
                if(currentString != defaultString)
                    dict.Add(name, currentString);
            }     
            return dict;
        }

        public static SerializableSettings DeserializeInto(object instance,
                                                            Dictionary<string, string> dict,
                                                            out ServerTable[] parsingExceptions) //rarely need to call this directly, but calling Deserialize<T> can lead to stupid ass generic type inference math errors
        {
            var type = instance.GetType();
            var props = type.GetProperties().Where(prop => prop.IsDefined(typeof(EditableProperty)));
            var exceptionsList = new List<ServerTable>();
            // A fresh instance supplies the fallback when a stored string fails to parse. The
            // value goes through string and back, so a list default is rebuilt instead of shared
            // with that instance.
            var notOnFile = Activator.CreateInstance(type);
            foreach (var prop in props)
            {
                // Properties with no entry in the map keep their current value; the instance is
                // changed in place and the same object is returned.
                if (dict.ContainsKey(prop.Name))
                {
                    try
                    {
                        var propValue = settingStringToObject(dict[prop.Name], prop.PropertyType);
                        prop.SetValue(instance, propValue);
                    }
                    catch(Exception)
                    {
                        var defaultValue = settingStringToObject(settingObjectToString(prop.GetValue(notOnFile)), prop.PropertyType);
                        prop.SetValue(instance, defaultValue);
                    }
                }
            }

            parsingExceptions = exceptionsList.ToArray();
            return instance as SerializableSettings;
        }
        public static T Deserialize<T>(Dictionary<string, string> dict,
                                       out ServerTable[] parsingExceptions)
        {
            // The double cast is needed because T has no constraint tying it to
            // SerializableSettings.
            return (T)(object)DeserializeInto(Activator.CreateInstance<T>(), dict, out parsingExceptions);
        }
    }
}
