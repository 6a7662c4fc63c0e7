using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Seldevel.Utils;
namespace MetaUI
{
	/// <summary>
	/// Used to build a tree of settings organized by category
	/// 
	/// Path - \CategoryName\CategoryName\SettingName
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public partial class MetaSetting
	{
		[JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
		public string Name { get; set; }
		[JsonProperty("Value", NullValueHandling = NullValueHandling.Ignore)]
		public string ValueStr { get; private set; }
		[JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
		public MetaSettingType ValueType { get; set; } = MetaSettingType.None;
		[JsonProperty("ComplexType", NullValueHandling = NullValueHandling.Ignore)]
		public string ComplexType { get; set; }
		[JsonProperty("Children", NullValueHandling = NullValueHandling.Ignore)]
		public List<MetaSetting> Children { get; set; }
		public MetaSettings Tree { get; set; }


		// We don't serialize this property,
		// the string form of the value is serialized through ValueStr.
		// The Type is stored in ValueType, so we can serialize/deserialize the desired type
		private object _value { get; set; }
		/// <summary>
		/// Gets or sets the value class type for this setting.
		/// </summary>
		public object Value
		{
			get
			{
				return GetValue();
			}
			set
			{
				SetValue(value);
			}
		}
		public MetaSetting Parent { get; set; }
		public event SettingChangedHandler OnChange;
		/// <summary>
		/// Used to Save/Load from the backing data object
		/// </summary>
		public object BackingObject { get; set; }
		public MetaSetting this[string setting]
		{
			get
			{
				return GetSetting(setting);
			}
		}
		public MetaSetting GetSetting(string name)
		{
			if (Name == name || Path == name)
			{
				return this;
			}

			//See if the value needs to consider the List indexer [] that might be on this setting
			if (Name != null) { 
				// Prefix match lets a request such as "Name[2]" reach this element, which then
				// answers only when its own position in the parent list equals the bracketed
				// index.
				if (name.StartsWith(Name))
				{
					if (Parent != null && Parent.ValueType == MetaSettingType.List)
					{
						// LastIndexOf for the left bracket, and the right one is searched after it,
						// so with nested brackets the slice is the last bracketed index.
						int LeftBracket = name.LastIndexOf('[');
						int RightBracket = name.IndexOf(']', LeftBracket + 1);
						if (LeftBracket >= 0 && RightBracket >= 0)
						{
							string num = name.Substring(LeftBracket + 1, RightBracket - LeftBracket - 1);
							int i = 0;
							if (int.TryParse(num, out i))
							{
								if (Parent.Children.IndexOf(this) == i)
								{
									return this;					
								}
							}
						}
					}
				}
			}
			if (Name != null)
			{
				if (name.StartsWith(Name))
				{
					// Only a top-level list resolves an index into its own children; a list nested
					// in a list leaves that to the element check above, so an index is not applied
					// twice.
					if (ValueType == MetaSettingType.List && (Parent == null || Parent.ValueType != MetaSettingType.List))
					{
						int LeftBracket = name.LastIndexOf('[');
						int RightBracket = name.IndexOf(']', LeftBracket + 1);
						if (LeftBracket >= 0 && RightBracket >= 0)
						{
							string num = name.Substring(LeftBracket + 1, RightBracket - LeftBracket - 1);
							int i = 0;
							if (int.TryParse(num, out i))
							{
								// An index at or past Count falls through to the recursive search
								// rather than throwing; a negative parsed index is not caught
								// here.
								if (Children.Count > i)
								{
									return Children[i];
								}
							}
						}
					}
				}
			}
			// Depth-first search in child order, so the first match wins when names repeat in
			// different branches.
			if (Children != null)
			{
				foreach (var setting in Children)
				{
					var found = setting.GetSetting(name);
					if (found != null)
					{
						return found;
					}
				}
			}
			return null;
		}



		// Used to cache the path of this setting
		private string _path;
		public string Path
		{
			get
			{
				// Cached on first read and never cleared, so changing Name or Parent afterwards
				// leaves a stale path. Example: root "A" with child "B" gives "A\B".
				if (string.IsNullOrEmpty(_path))
				{
					if (Parent != null)
					{
						_path = _path + Parent.Path;
					}

					//If ParentPath is currently empty
					if (string.IsNullOrEmpty(_path))
					{
						_path = Name;
					}
					else
					{
						_path = _path + "\\" + Name;
					}
				}

				return _path;
			}
		}

		public void AddChild(MetaSetting setting)
		{
			if (Children == null)
			{
				Children = new List<MetaSetting>();
			}
			// Parent must be set before Init so the child's path and change events resolve through
			// this node.
			setting.Parent = this;
			Children.Add(setting);
			setting.Init(Tree);
		}
	
		/// <summary>
		/// This Setting's children may be an object that is getting child
		/// settings from, and we'd like to add the children without creating
		/// another parent for them
		/// </summary>
		public void AddWithChildren(MetaSetting newSetting, bool overwrite)
		{
			//Try to find with the same name
			MetaSetting sameChild = null;
			if (Children != null)
			{
				foreach (var child in Children)
				{
					if (child.Name == newSetting.Name)
					{
						sameChild = child;
						break;
					}
				}
			}
			
			if (sameChild != null)
			{
				// Overwrite replaces the whole matching subtree; otherwise only the new setting's
				// children are merged, matched by name at each level.
				if (overwrite)
				{
					Children.Remove(sameChild);
					AddChild(newSetting);
				}
				else
				{
					//Found it, copy our children into this Setting
					//Add this also recursively-- if it finds children match it will add -theirs
					//only-- so AddWithChildren is the best use here.
					if (newSetting.Children != null)
					{
						foreach (var setting in newSetting.Children)
						{
							sameChild.AddWithChildren(setting, overwrite);
						}
					}
				}
			}
			else
			{
				//Not found, can safely add it
				AddChild(newSetting);
			}
		}

		private static bool IsPrimitive(Type type)
		{
			// Enums, strings, decimals, dates and time spans count as leaf values even though some
			// are not CLR primitives.
			return (type.GetTypeInfo().IsPrimitive ||
				type.GetTypeInfo().IsEnum ||
				type == typeof(System.String) ||
				type == typeof(System.Double) ||
				type == typeof(System.Decimal) ||
				type == typeof(System.DateTime) ||
				type == typeof(System.TimeSpan)); 
		}

		public void Load(Type type, object value)
		{
			if(value != null)
			{
				// The runtime type of a non-null value wins over the declared type, so a property
				// declared as object is still classified by what it holds.
				type = value.GetType();
			}
			if(IsPrimitive(type))
			{
				// A leaf has no object of its own; it borrows the parent's so SetValueAndPersist
				// can write the property back. Parent must be non-null here.
				BackingObject = this.Parent.BackingObject;
				SetType(type);
				SetValue(value);
				return;
			}
			// A null complex value leaves Children null, which Save reads as "set the member to
			// null".
			if (value == null)
			{
				return;
			}
			this.BackingObject = value;
			this.Children = new List<MetaSetting>();
			this.ComplexType = type.AssemblyQualifiedName;

			if(IsList(type, value))
			{
				ValueType = MetaSettingType.List;

				//Loop via IEnumerable so we get boxed values
				var enm = ((System.Collections.IEnumerable)value).GetEnumerator();
				while(enm.MoveNext())
				{
					var v = enm.Current;
					// Null list entries are skipped, so child positions can differ from the source
					// list's indexes.
					if (v != null)
					{
						MetaSetting child = new MetaSetting();
						// List elements are named by their type name, so several children share
						// one name and are told apart only by list position.
						child.Name = v.GetType().Name;
						child.Parent = this;
						child.Load(v.GetType(), v);
						Children.Add(child);
					}
				}
			}
			else
			{
				if(type == typeof(Dictionary<string, object>))
				{
					var dict = (IDictionary<string, object>)value;
					foreach (var p in dict)
					{
						object obj = p.Value;

						MetaSetting child = new MetaSetting();
						child.Name = p.Key;
						child.Parent = this;

						if(obj != null)
						{
							child.Load(obj.GetType(), obj);
						}
						Children.Add(child);
					}
				}
				else if(value is System.Collections.DictionaryEntry arg)
				{
					SetValue(arg);
					// A DictionaryEntry is stored as an Int32-typed setting; the entry passes
					// through Convert.ChangeType in SetValue.
					SetType(typeof(System.Int32));
					this.BackingObject = value;
					return;
				}
				else
				{
					// Without the option attribute every writable public property is included
					// unless marked with the ignore attribute.
					var backing = type.GetTypeInfo().GetCustomAttribute<MetaSettingOptionAttribute>()?.MemberInclusion ?? MemberInclusion.OptOut;
					PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

					for (var i = 0; i < properties.Count(); i++)
					{
						PropertyInfo p = properties[i];

						// Read-only properties are skipped because Save could not write them back.
						if (p.CanWrite)
						{
							if (backing == MemberInclusion.OptIn)
							{
								if (p.GetCustomAttributes<MetaSettingSerializeAttribute>(true).Count() == 0)
								{
									continue;
								}
							}
							if (backing == MemberInclusion.OptOut)
							{
								if (p.GetCustomAttributes<MetaSettingIgnoreAttribute>(true).Count() > 0)
								{
									continue;
								}
							}

							object obj = p.GetValue(value);

							MetaSetting child = new MetaSetting();
							child.Name = p.Name;
							child.Parent = this;
							child.Load(p.PropertyType, obj);
							Children.Add(child);
						}
					}
				}
			}


		}

		/// <summary>
		/// Dumps our settings in to the backing object
		/// </summary>
		public void Save(object target)
		{
			if(target == null)
			{
				return;
			}
			Type targetType = target.GetType();

			if(IsList(targetType, target))
			{
				//Try and figure out the backing type to see if any children can be created
				Type genericType = targetType.GetProperty("Item").PropertyType;

				var IList = (System.Collections.IList)target;
				if(Children == null)
				{
					IList.Clear();
				}
				if(Children != null)
				{
					// Trim first so the target ends with exactly one entry per child; extra slots
					// are then filled by Add.
					while(IList.Count > Children.Count)
					{
						IList.RemoveAt(IList.Count - 1);
					}

					int i = 0;
					while(i < Children.Count)
					{
						MetaSetting child = Children[i];

						//Backed by primitive values
						if(IsPrimitive(genericType))
						{
							object val = child.GetValue();
							if (IList.Count <= i)
							{
								IList.Add(val);
							}
							else
							{
								IList[i] = val;
							}
						}
						else 
						{
							//Try and get BackingObject
							if(child.BackingObject != null)
							{
								child.Save(child.BackingObject);
								object val = child.BackingObject;
								if (IList.Count <= i)
								{
									IList.Add(val);
								}
								else
								{
									IList[i] = val;
								}
							}
							else
							{
								//Try and create instance
								Type childtype = Type.GetType(child.ComplexType);
								object val = null;
								if (IList.Count <= i)
								{
									val = Activator.CreateInstance(childtype);
									IList.Add(val);
								}
								else if (IList[i].GetType() == childtype)
								{
									val = IList[i];
								}
								else
								{
									IList[i] = val = Activator.CreateInstance(childtype);
								}
								child.Save(val);
							}
						}
						i += 1;
					}
				}
			} 
			else
			{
				PropertyInfo[] properties = targetType.GetProperties();

				foreach (var child in Children)
				{
					//IDictionary
					if (targetType == typeof(Dictionary<string, object>))
					{
						var dict = (IDictionary<string, object>)target;
						//First see if we're a known type that can be set
						if(child._value != null && IsPrimitive(child._value.GetType()))
						{
							dict[child.Name] = child._value;
						}
						else if(child.Children == null)
						{
							dict[child.Name] = null;
						}
						else
						{
							//Else let's try and dictionary lookup for a target
							object instance = null;
							dict.TryGetValue(child.Name, out instance);
							if(instance == null)
							{
								//Try to create a new object instance, but what kind?
								instance = Activator.CreateInstance(Type.GetType(child.ComplexType));
								dict[child.Name] = instance;
							}
							child.Save(instance);
						}
					}

					// Dictionaries are filled by key above, so their own public properties are
					// not matched against a child's name.
					PropertyInfo p = targetType == typeof(Dictionary<string, object>) ? null : properties.FirstOrDefault(x => x.Name == child.Name);
					if (p != null)
					{
						//Primitive properties we can just set
						if (IsPrimitive(p.PropertyType))
						{
							p.SetValue(target, child.Value);
						}
						else if (p.PropertyType.GetTypeInfo().IsSubclassOf(typeof(System.Enum)))
						{
							// Enum properties are treated as primitive above, so this branch is
							// reached only by types that IsPrimitive rejects.
							var m = p.PropertyType.GetMethod("ConvertEnumType");
							if (m == null)
							{
								throw new Exception("Your Enum type " + p.PropertyType.Name + " must have an extension function to convert the saved type into the appropriate enum:\n\npublic static ENUM_NAME ConvertEnumType(int val);");
							}

							var v = m.Invoke(p.PropertyType, new object[] { child.Value });
							p.SetValue(target, v);
						}
						else
						{
							//Basic null checks
							if (child.Children == null)
							{
								p.SetValue(target, child.Value);
							}
							else
							{
								//Complex lists and types
								object instance = p.GetValue(target);
								if (instance == null)
								{
									//Create instance
									instance = Activator.CreateInstance(Type.GetType(child.ComplexType));
									p.SetValue(target, instance);
								}

								child.Save(instance);
							}
						}
					}
				}

			}
		}

		/// <summary>
		/// Sets the type to use in this setting
		/// </summary>
		public void SetType(Type type)
		{
			if (type == typeof(String))
			{
				ValueType = MetaSettingType.String;
			}
			else if (type == typeof(Int16))
			{
				ValueType = MetaSettingType.Int16;
			}
			else if (type == typeof(Int32))
			{
				ValueType = MetaSettingType.Int32;
			}
			else if (type == typeof(Int64))
			{
				ValueType = MetaSettingType.Int64;
			}
			else if (type == typeof(UInt16))
			{
				ValueType = MetaSettingType.UInt16;
			}
			else if (type == typeof(UInt32))
			{
				ValueType = MetaSettingType.UInt32;
			}
			else if (type == typeof(UInt64))
			{
				ValueType = MetaSettingType.UInt64;
			}
			else if (type.GetTypeInfo().IsEnum)
			{
				ValueType = MetaSettingType.Int32;
			}
			else if (type == typeof(Single))
			{
				ValueType = MetaSettingType.Float;
			}
			else if (type == typeof(Boolean))
			{
				ValueType = MetaSettingType.Bool;
			}
			else if (type == typeof(Double))
			{
				ValueType = MetaSettingType.Double;
			}
			else if (type == typeof(Decimal))
			{
				ValueType = MetaSettingType.Decimal;
			}
			else if (type == typeof(TimeSpan))
			{
				ValueType = MetaSettingType.Timespan;
			}
			else if (type == typeof(DateTime))
			{
				ValueType = MetaSettingType.DateTime;
			}

			SetValueTypeType();
		}

		/// <summary>
		/// Is used to set the non-string value object of this object.
		/// Note that we assume ValueType was set correctly, we'll convert
		/// the value to that type.
		/// 
		/// This also additionally changes the string value based on the change.
		/// </summary>
		public void SetValue(object value)
		{
			//Here we convert to the ValueType - required when we receive a string without
			//a ValueType specified previously
			if(ValueTypeType != null && value != null)
			{
				// Converts to the declared type, so a string "5" on an Int32 setting is stored as
				// 5; an unconvertible value throws here before ValueStr or listeners change.
				_value = Convert.ChangeType(value, ValueTypeType);
			}
			else
			{
				_value = value;
			}
			// ValueStr always mirrors the stored value; null becomes an empty string rather than
			// null.
			ValueStr = (_value == null) ? string.Empty : _value.ToString();

			FireSettingChanged();

		}

		public void FireSettingChanged()
		{
			OnChange?.Invoke(this);

			var parentSetting = this.Parent;
			// Every ancestor is notified in order from nearest to root, then the tree once.
			while (parentSetting != null)
			{
				parentSetting.OnChange?.Invoke(parentSetting);
				parentSetting = parentSetting.Parent;
			}

			//The tree needs invoked at least
			if (Tree != null)
			{
				Tree.FireSettingChanged(this);
			}
		}

		/// <summary>
		/// Used to peform mass saving operations using BackingObject else you should use Save()
		/// </summary>
		public void SetValueAndPersist(object value)
		{
			SetValue(value);

			//Save it
			if (BackingObject != null)
			{
				PropertyInfo p = BackingObject.GetType().GetProperty(this.Name);
				if (p != null)
				{
					// Writes the raw argument, not the converted value, so the property must
					// accept the caller's type.
					p.SetValue(BackingObject, value);
				}
			}
		}

		public T GetValue<T>()
		{
			if (this._value == null)
			{
				return default(T);
			}

			// Throws InvalidCastException when T differs from the stored type, for example
			// GetValue<long> on an Int32 setting.
			return (T)GetValue(typeof(T));
		}

		public object GetValue()
		{
			//Pass the value type as we're returning this object, 
			//if it's cast later the value is maintained
			return _value;
		}
		public object GetValue(Type type)
		{
			if (this.Value != null)
			{
				return this._value;
			}
			else
			{
				return GetDefault(type);
			}
		}
		private static object GetDefault(Type type)
		{
			if(type.GetTypeInfo().IsValueType)
			{
				return Activator.CreateInstance(type);
			}
			return null;
		}
		public object StringToValueType(string value, DisplayFormat format = DisplayFormat.NotSpecified)
		{
			object notSupported = null;
			switch(ValueType)
			{
				case MetaSettingType.String:
					notSupported = value;
					break;
				case MetaSettingType.Timespan:
					if(format == DisplayFormat.Milliseconds)
					{
						Int64 ms = 0;
						// Unparsable text leaves the result null in this mode, unlike the other
						// numeric cases.
						if(Int64.TryParse(value, out ms))
						{
							notSupported = TimeSpan.FromMilliseconds(ms);
						}
					}
					else if (format == DisplayFormat.DisplayTime)
					{
						notSupported = Seldevel.Utils.TimeSpanParser.TimeSpanFromString(value);
					}
					else
					{
						TimeSpan ts = new TimeSpan();
						// Failed parses in these cases yield the type's default, such as
						// TimeSpan.Zero or 0, rather than null.
						TimeSpan.TryParse(value, out ts);
						notSupported = ts;
					}
					break;
				case MetaSettingType.DateTime:
					DateTime dt = new DateTime();
					DateTime.TryParse(value, out dt);
					notSupported = dt;
					break;
				case MetaSettingType.Double:
					Double d = 0;
					Double.TryParse(value, out d);
					notSupported = d;
					break;
				case MetaSettingType.Decimal:
					Decimal de = 0;
					Decimal.TryParse(value, out de);
					notSupported = de;
					break;
				case MetaSettingType.Float:
					float f = 0f;
					float.TryParse(value, out f);
					notSupported = f;
					break;
				case MetaSettingType.Int16:
					Int16 i16 = 0;
					Int16.TryParse(value, out i16);
					notSupported = i16;
					break;
				case MetaSettingType.Int32:
					Int32 i32 = 0;
					Int32.TryParse(value, out i32);
					notSupported = i32;
					break;
				case MetaSettingType.Int64:
					Int64 i64 = 0;
					Int64.TryParse(value, out i64);
					notSupported = i64;
					break;
				case MetaSettingType.UInt16:
					UInt16 u16 = 0;
					UInt16.TryParse(value, out u16);
					notSupported = u16;
					break;
				case MetaSettingType.UInt32:
					UInt32 u32 = 0;
					UInt32.TryParse(value, out u32);
					notSupported = u32;
					break;
				case MetaSettingType.UInt64:
					UInt64 u64 = 0;
					UInt64.TryParse(value, out u64);
					notSupported = u64;
					break;
				case MetaSettingType.Bool:
					bool b = false;
					Boolean.TryParse(value, out b);
					notSupported = b;
					break;
					
					
			}

			// Unlisted types, including None, return null.
			return notSupported;
		}

		public void SetValueFromString(string value)
		{
			this.SetValue(StringToValueType(value));
		}

		private void SetValueTypeType()
		{
			switch(ValueType)
			{
				case MetaSettingType.String:
					ValueTypeType = typeof(String);
					break;
				case MetaSettingType.Timespan:
					ValueTypeType = typeof(TimeSpan);
					break;
				case MetaSettingType.DateTime:
					ValueTypeType = typeof(DateTime);
					break;
				case MetaSettingType.Double:
					ValueTypeType = typeof(Double);
					break;
				case MetaSettingType.Decimal:
					ValueTypeType = typeof(Decimal);
					break;
				case MetaSettingType.Float:
					ValueTypeType = typeof(float);
					break;
				case MetaSettingType.Int16:
					ValueTypeType = typeof(Int16);
					break;
				case MetaSettingType.Int32:
					ValueTypeType = typeof(Int32);
					break;
				case MetaSettingType.Int64:
					ValueTypeType = typeof(Int64);
					break;
				case MetaSettingType.UInt16:
					ValueTypeType = typeof(UInt16);
					break;
				case MetaSettingType.UInt32:
					ValueTypeType = typeof(UInt32);
					break;
				case MetaSettingType.UInt64:
					ValueTypeType = typeof(UInt64);
					break;
				case MetaSettingType.Bool:
					ValueTypeType = typeof(Boolean);
					break;
				case MetaSettingType.None:
					ValueTypeType = null;
					break;
			}
		}
		/// <summary>
		/// Null while ValueType is None, in which case SetValue stores values unconverted.
		/// </summary>
		private System.Type ValueTypeType;

		/// <summary>
		/// Sets the Tree reference and Type on ourselves
		/// </summary>
		public void Init(MetaSettings tree)
		{
			this.Tree = tree;
			
			// After deserialization only ValueStr is set; this rebuilds the typed value from it.
			if(ValueType != MetaSettingType.None)
			{
				SetValueTypeType();
				if (this.Value == null)
				{
					if (ValueStr != null)
					{
						this.SetValueFromString(this.ValueStr);
					}
				}
			}
			
			if(Children != null)
			{
				foreach(var child in Children)
				{
					// Deserialized children lack Parent links, so they are restored before
					// recursing.
					child.Parent = this;
					child.Init(tree);
				}
			}
		}
	}
}
