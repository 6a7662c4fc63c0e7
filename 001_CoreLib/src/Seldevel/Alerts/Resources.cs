namespace Seldevel.Alerts
{
	/// <summary>
	/// Resource texts the alert classes read; short ones made up from their names.
	/// </summary>
	public static class R
	{
		public static string AtlasPerfService_Constants_ScreenShotAlertAction_Attachment => "screenshot";
		public static string AtlasPerfService_AlertException_Image => "{0}_{1}.png";
		public static string FileName_DateString => "yyyyMMdd_HHmm";
		public static string AtlasPerfService_DataSets_Song_Attachment => "data";
		public static string AtlasPerfService_DataSets_B1_Attachment => "data_b1";
		public static string AtlasPerfService_DataSets_B2_Attachment => "data_b2";
		public static string AlertCondition_AlreadyStarted => "Alert condition already started.";
		public static string AlertCondition_NotStarted => "Alert condition not started.";
	}

	public static class Common
	{
		/// <summary>Prefix of an inline tag's name pattern: the name must stand as one word.</summary>
		public const string REGEX_SINGLE_WORD = @"\b";
		public const string CID_PREFIX = "cid:";

		/// <summary>Escapes a file name for use in a content-ID reference.</summary>
		public static string EnableEditor(this string fileName) => System.Uri.EscapeDataString(fileName);
	}

	public static class TextResources
	{
		public static string Alerts_WebRestCallTypeName => "Web call";
		public static string Alerts_TrayNotificationTypeName => "Tray notification";
		public static string Alerts_TrayNotificationTriggerArriveMessage => "Alert {0}";
		public static string TestAction_Stubbed => "Queued.";
		public static string TestAction_TestTrayNotificationTitle => "Test notification";
		public static string TestAction_Preview => "Preview";
		public static string TestAction_SetIconToRedPreview => "The tray icon turns red.";
	}
}
