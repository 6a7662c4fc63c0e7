/*
 * Stores one host's statistics in an object array whose slot layout comes from StoreSite. Each
 * stat definition's RelativePosition selects its slot, and InitStat fills every slot with its
 * definition's default. StatValues packs the array to and from MessagePack bytes with the
 * contractless resolver, where an empty array and empty bytes stand for each other. The typed
 * getters convert a stored value when it is not already the requested type.
 */
using System;
using System.Linq;
using System.Text;
using Seldevel.Model;
using Remoting;
using MessagePack.Resolvers;
using MessagePack;

namespace CoreLib
{
	[ConstructClass(ConstructType.Register)]
	public class ViewList : IRouteHostStat
	{
		private int hostID;
		private StoreSite statDefs;
		private WindowTable hostStatusMode;
		private DateTime rangeStart;
		private DateTime rangeEnd;
		private object[] values;

		/// <summary>
		/// Both range times start at DateTime.MinValue, and values stays empty until stat
		/// definitions are applied.
		/// </summary>
		public ViewList()
		{
			values = new object[0];
			this.RangeStart = DateTime.MinValue;
			this.RangeEnd = DateTime.MinValue;
		}

		public ViewList(int hostID, WindowTable hostStatusMode, StoreSite statDefs)
			: this()
		{
			this.HostID = hostID;
			this.HostStatusMode = hostStatusMode;
			this.StatDefs = statDefs;

			// statDefs must be non-null here, because InitStat throws otherwise.
			this.InitStat();
		}

		public int HostID
		{
			get { return hostID; }
			set { hostID = value; }
		}

		public StoreSite StatDefs
		{
			get { return statDefs; }
			set { statDefs = value; }
		}

		public WindowTable HostStatusMode
		{
			get { return hostStatusMode; }
			set { hostStatusMode = value; }
		}

		public DateTime RangeStart
		{
			get { return rangeStart; }
			set { rangeStart = value; }
		}

		public DateTime RangeEnd
		{
			get { return rangeEnd; }
			set { rangeEnd = value; }
		}

		public byte[] StatValues
		{
			get { return this.GetStatValues(); }
			set { this.SetStatValues(value); }
		}

		private void SetStatValues(byte[] row)
		{
			// Re-initializing with defaults only lasts when the row is empty. A non-empty row
			// replaces the whole array, so the array's length then follows the serialized data
			// rather than the definitions.
			if (StatDefs != null)
				InitStat();

			if (row == null || row.Length == 0)
			{
				values = new object[0];
				return;
			}

			this.values = MessagePackSerializer.Deserialize<object[]>(row, ContractlessStandardResolver.Options);
		}

		private byte[] GetStatValues()
		{
			if (values.Length == 0)
				return new byte[0];

			return MessagePackSerializer.Serialize(typeof(object[]), values, ContractlessStandardResolver.Options);
		}

		public T GetValue<T>(DeploymentDictionary<T> columnType, T defaultValue = default(T))
		{
			if (columnType == null)
				return defaultValue;
			// RelativePosition must fall inside the values array; with the empty array from the
			// parameterless constructor, any lookup throws.
			var v = values[columnType.RelativePosition];
			if (v == null)
				return defaultValue;
			else if (v is T)
				return (T)v;
			else
			{
				// An enum target is converted to its underlying integer type first, and that value
				// is then cast to T.
				if (typeof(T).IsEnum)
					return (T)Convert.ChangeType(v, typeof(T).GetEnumUnderlyingType());
				else
					return (T)Convert.ChangeType(v, typeof(T));
			}
		}

		public T GetValue<T>(IHostStatDef columnType, T defaultValue = default(T))
		{
			if (columnType == null)
				return defaultValue;
			var v = values[columnType.RelativePosition];
			if (v == null)
				return defaultValue;

			if (v is T)
				return (T)v;

			// For a Nullable target, conversion aims at the underlying type. For example, a stored
			// long read as int? is converted to int, which then unboxes as int?.
			var underlyTye = Nullable.GetUnderlyingType(typeof(T));
			if (underlyTye != null)
			{
				if (v.GetType() == underlyTye)
					return (T)v;

				return (T)Convert.ChangeType(v, underlyTye);
			}

			try
			{
				return (T)Convert.ChangeType(v, typeof(T));
			}
			catch (Exception e)
			{
				// A failed conversion is rethrown as an ArgumentException carrying the stat name
				// and both types, with the original exception as its inner exception.
				throw new System.ArgumentException(
					string.Format(
					ScreenCore.Find(494), //"Error in {0}: could not convert a {2} to {1}." 
					columnType.Name,
					typeof(T),
					v.GetType()), e);
			}
		}

		public void SetValue<T>(DeploymentDictionary<T> columnType, T value)
		{
			if (columnType != null)
				values[columnType.RelativePosition] = value;
		}

		public void SetValue(IHostStatDef columnType, object value)
		{
			// columnType must not be null here, since it is dereferenced without a check.
			values[columnType.RelativePosition] = value;
		}

		public object this[IHostStatDef ColumnType]
		{
			get
			{
				if (ColumnType == null)
					return null;
				return this.values[ColumnType.RelativePosition];
			}
			set
			{
				if (ColumnType != null)
					this.values[ColumnType.RelativePosition] = value;
			}
		}

		private void InitStat()
		{
			if (StatDefs == null)
				throw new Exception(ScreenCore.Find(500)); //"statDefs is null."

			// The array size equals the number of enabled definitions. Each default is then
			// written through the indexer at its RelativePosition, which relies on the positions
			// running from 0 to count-1.
			var defs = StatDefs.EnableEditor();
			values = new object[defs.Count()];
			foreach (var def in defs)
			{
				this[def] = def.DefaultValue;
			}
		}

		public string UnregisterServer()
		{
			var sb = new StringBuilder();
			sb.Append(ScreenCore.Find(969));
			sb.AppendFormat(ScreenCore.Find(521), this[StatDefs.Jitter], this[StatDefs.Average], this[StatDefs.Minimum], this[StatDefs.Maximum], this[StatDefs.LastLatency]);
			return sb.ToString();
		}

		public override string ToString()
		{
			return string.Format(ScreenCore.Find(535), HostID, this[StatDefs.LastLatency], this[StatDefs.Average], this[StatDefs.Minimum], this[StatDefs.Maximum], this[StatDefs.Jitter]);
		}

		public void ClearStats()
		{
			this.InitStat();
		}

		public object LoadPackage()
		{
			// The copy is shallow: the clone shares the same values array and StatDefs. Writes
			// through either instance's indexer show in both until SetStatValues or InitStat
			// replaces one of the arrays.
			var result = MemberwiseClone();
			return result;
		}
	}
}
