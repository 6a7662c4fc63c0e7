/*
 * Gives every settings class reflection-driven defaults and a JSON form that holds only values
 * differing from those defaults. The constructor sets each [Setting] property from its default, so
 * Newtonsoft deserialization, which runs that constructor and then applies the JSON, restores
 * omitted values; the Deserialize helpers then call Initialize. Defaults come from the
 * SettingAttribute matching the running product OS, unless UpdatePropDefault stored an override
 * for the type, shared by all instances. Serialization walks [Setting] properties recursively,
 * calling OnSerializing and OnSerialized around each SettingsBase it visits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using Seldevel.Common;

namespace Seldevel.Settings
{
	public abstract partial class SettingsBase
	{
		public SettingsBase()
		{
			foreach (PropertyInfo property in GetType().GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute))))
			{
				object propDefaultValue = GetPropertyDefault(property);
				if (propDefaultValue != null)
				{
					if (propDefaultValue.GetType() != property.PropertyType)
					{
						// Converts attribute defaults to the property type, so "5" becomes 5.0 for
						// a double and "true" becomes true for a bool; Convert.ChangeType uses the
						// current culture and throws for types it cannot reach.
						propDefaultValue = Convert.ChangeType(propDefaultValue, property.PropertyType);
					}
				}
				property.SetValue(this, propDefaultValue);
			}
		}

		private object GetPropertyDefault(PropertyInfo property)
		{
			object propDefaultValue = null;
			// Overrides are looked up by ReflectedType, which is the runtime type because
			// properties come from GetType(); this matches the key UpdatePropDefault writes, so an
			// override on one subclass does not reach another.
			if (updatedDefaults.TryGetValue((property.ReflectedType, property.Name), out propDefaultValue))
				return propDefaultValue;
			object[] attributes = property.GetCustomAttributes(typeof(SettingAttribute), false);
			for (int attributeIndex = 0; attributeIndex < attributes.Length; attributeIndex++)
			{
				var attr = (SettingAttribute)attributes[attributeIndex];
				// A NotSpecified attribute sets the value but scanning continues, so a later one
				// replaces it; an attribute for the running product OS wins and stops the scan.
				// [NotSpecified "1"] then [that OS "2"] gives "2"; with no OS match, "1"; with
				// neither, null.
				if (attr.Platform == ProductOS.NotSpecified)
				{
					propDefaultValue = attr.DefaultValue;
				}
				else if (attr.Platform == CoreLib.EmulatorSite.ProductInfo.ProductOS)
				{
					propDefaultValue = attr.DefaultValue;
					break;
				}
			}
			return propDefaultValue;
		}

		/// <summary>
		/// Reflection hands back a new attribute instance on every call, so changed defaults are
		/// kept here, by settings type and property name, and win over the attributes' defaults.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), object> updatedDefaults = new System.Collections.Concurrent.ConcurrentDictionary<(Type, string), object>();

		/// <summary>
		/// Changes the property's default for this settings type: later instances start with it
		/// and serializing leaves out values equal to it.
		/// </summary>
		protected void UpdatePropDefault(string propName, object defaultValue)
		{
			// The store is static and concurrent, so the change is seen from any thread and
			// applies to every instance of this runtime type, including existing ones the next
			// time they are serialized.
			updatedDefaults[(GetType(), propName)] = defaultValue;
		}

		public virtual void Initialize()
		{
		}

		public virtual void OnSerializing()
		{
		}

		public virtual void OnSerialized()
		{
		}

		public string Serialize()
		{
			return JsonConvert.SerializeObject(SerializeAsJObject(), Formatting.Indented);
		}

		public JObject SerializeAsJObject()
		{
			JObject root = new JObject();
			LoadJObject(this.GetType(), this, root);
			return root;
		}

		/// <summary>
		/// The type argument is ignored; JObject is excluded because, as a JContainer, it also
		/// implements IList and would otherwise be written as an array.
		/// </summary>
		private static bool IsList(Type type, object value) => value is System.Collections.IList && !(value is JObject);

		private bool IsPrimitive(Type type)
		{
			return type.GetTypeInfo().IsPrimitive
				|| type == typeof(string)
				|| type == typeof(decimal)
				|| type == typeof(TimeSpan)
				|| type == typeof(DateTime)
				|| type.GetTypeInfo().IsEnum;
		}

		private void LoadJObject(Type type, object value, JObject parent)
		{
			if (value != null)
			{
				type = value.GetType();
			}
			SettingsBase settingsBase = value as SettingsBase;
			if (settingsBase != null)
			{
				settingsBase.OnSerializing();
			}
			foreach (PropertyInfo prop in type.GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute))))
			{
				object propDefaultValue = GetPropertyDefault(prop);
				if (propDefaultValue != null && propDefaultValue.GetType() != prop.PropertyType)
				{
					propDefaultValue = Convert.ChangeType(propDefaultValue, prop.PropertyType);
				}
				object propValue = prop.GetValue(value);
				// Only values differing from the converted default are written. Boxed primitives
				// and strings compare by value; lists and objects without an Equals override
				// compare by reference, so they are written whenever they are not the default
				// instance itself.
				if (!object.Equals(propDefaultValue, propValue))
				{
					if (IsPrimitive(prop.PropertyType))
					{
						parent.Add(prop.Name, new JValue(propValue));
					}
					else if (IsList(prop.PropertyType, propValue))
					{
						JArray valArray = new JArray();
						var enumerator = ((System.Collections.IEnumerable)propValue).GetEnumerator();
						while (enumerator.MoveNext())
						{
							var item = enumerator.Current;
							// Null and plain items (strings, numbers) are written as values.
							if (item == null || IsPrimitive(item.GetType()))
							{
								valArray.Add(new JValue(item));
								continue;
							}
							JObject valObject = new JObject();
							// Every other item is written as a nested object through the same
							// default-skipping walk.
							LoadJObject(item.GetType(), item, valObject);
							valArray.Add(valObject);
						}
						parent.Add(prop.Name, valArray);
					}
					else if (propValue is System.Collections.IDictionary)
					{
						// Dictionaries and plain objects go through JObject.FromObject, which
						// writes all their members without skipping defaults; only nested
						// SettingsBase values recurse through this walk.
						parent.Add(prop.Name, JObject.FromObject(propValue));
					}
					else if (!(propValue is SettingsBase) && propValue is object)
					{
						JObject valObject = JObject.FromObject(propValue);
						parent.Add(prop.Name, valObject);
					}
					else
					{
						JObject valObject = new JObject();
						LoadJObject(prop.PropertyType, propValue, valObject);
						parent.Add(prop.Name, valObject);
					}
				}
			}
			if (settingsBase != null)
			{
				settingsBase.OnSerialized();
			}
		}


		public virtual void CopyFrom(SettingsBase copyFrom)
		{
			// Both objects must share a runtime type. Only the first SettingAttribute's CanCopy is
			// checked, and values are assigned as they are, so lists and nested objects end up
			// shared between the two instances.
			if (copyFrom.GetType() != GetType())
			{
				throw new Exception("SettingBase copy field failed!");
			}
			var props = GetType().GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute)));
			foreach (PropertyInfo property in props)
			{
				var attri = (SettingAttribute)property.GetCustomAttributes(typeof(SettingAttribute), false).FirstOrDefault();
				if (attri.CanCopy)
				{
					property.SetValue(this, property.GetValue(copyFrom));
				}
			}
		}

		public static T Deserialize<T>(string json) where T : SettingsBase
		{
			T result = JsonConvert.DeserializeObject<T>(json);
			// Initialize runs after the JSON has been applied, so it sees the loaded values.
			result.Initialize();
			return result;
		}

		public static T Deserialize<T>(JObject json) where T : SettingsBase
		{
			T result = json.ToObject<T>();
			result.Initialize();
			return result;
		}

		public static object Deserialize(JObject json, Type type)
		{
			// The result is cast to SettingsBase, so a type not derived from it throws
			// InvalidCastException after parsing.
			var result = json.ToObject(type);
			((SettingsBase)result).Initialize();
			return result;
		}

		public static object Deserialize(string json, Type type)
		{
			var result = JsonConvert.DeserializeObject(json, type);
			((SettingsBase)result).Initialize();
			return result;
		}

		public static void DeserializeInto(string json, object intoObject)
		{
			// Unlike the Deserialize overloads, this fills an existing object and does not call
			// Initialize.
			JsonConvert.PopulateObject(json, intoObject);
			return;
		}
	}
}
