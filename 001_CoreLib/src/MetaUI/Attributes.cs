using System;
namespace MetaUI
{
	/// <summary>
	/// Used to indicate how the members of a class are included
	/// by MetaUI code.
	/// </summary>
	public class MetaSettingOptionAttribute : Attribute
	{
		/// <summary>
		/// Selects whether members are included by default (OptOut) or only when marked (OptIn).
		/// </summary>
		public MetaSettingOptionAttribute(MemberInclusion inclusion)
		{
			this.MemberInclusion = inclusion;
		}

		public MemberInclusion MemberInclusion { get; private set; }
	}

	/// <summary>
	/// Indicates a class member that should be backed by Json
	/// Only used when MetaSettingOption is OptIn
	/// </summary>
	public class MetaSettingSerializeAttribute : Attribute
	{
		/// <summary>
		/// Marks a property to include when its class uses OptIn.
		/// </summary>
		public MetaSettingSerializeAttribute()
		{
		}
	}

	/// <summary>
	/// Indicates a class member that SHOULD NOT be backed by Json
	/// Only used when MetaSettingOption is OptOut
	/// </summary>
	public class MetaSettingIgnoreAttribute : Attribute
	{
		/// <summary>
		/// Marks a property to skip when its class uses OptOut, the default.
		/// </summary>
		public MetaSettingIgnoreAttribute()
		{
		}
	}
	
}
