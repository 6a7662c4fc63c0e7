namespace CoreLib.Properties
{
	/// <summary>
	/// Resource texts of this library; the labels are short ones made up from their names.
	/// </summary>
	internal static class Resources
	{
		internal static string Label_UnknownHost => "Unknown host";
		internal static string Text_Host => "Host {0}";
		internal static string Exception_HostToReplaceEmptyHostIsNotEmpty => "The host to replace is not the empty host.";
		internal static string InternalError_TargetHostAlreadySetWhenSettingTargetHost => "The target host is already set.";
		internal static string Exception_TargetHostIsNotTargetWhenSettingTargetHost => "The host given as target is not a target host.";
		internal static string InternalError_HostToAddDoesNotHaveValidHostID => "The host to add has no valid host ID: {0}";
		internal static string InternalError_CanOnlySetIPAddressOfTargetHost => "Only the target host's IP address can be set.";

		// Named only inside nameof(...) by ClientSet.
		internal static string _0_0_MagicClass_Resources_Unexecute_Leave_Start, _0_0_Index_Break_End,
			_51_0___deployXml_Dispose_Continue_Continue, _54_0___avatarclient_Switch_For, _0_0___installed___Index_Index,
			f, _00_00, _38_, TooltipHeader, __3, _0_0, Average_, Average, Loss__, _0_0_Offset_End, f_0, f__0, f__1, f__2;
	}
}
