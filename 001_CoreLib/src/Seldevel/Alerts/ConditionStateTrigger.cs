/*
 * Fixed set of trigger kinds that decide when an alert action runs, built as a class-based
 * enumeration with numeric values 1 to 5, each with display text.
 */
namespace Seldevel.Alerts
{
	using System.Linq;
	using Utils;

	public class ConditionStateTrigger : Enumeration
	{
		public static readonly ConditionStateTrigger WhenAlertConditionsStart = new ConditionStateTrigger(1, "When alert conditions start");
		public static readonly ConditionStateTrigger WhenAlertConditionsEnd = new ConditionStateTrigger(2, "When alert conditions end");
		public static readonly ConditionStateTrigger EachTimeAlertConditionsFail = new ConditionStateTrigger(3, "Each time alert conditions fail");
		public static readonly ConditionStateTrigger EachTimeAlertConditionsPass = new ConditionStateTrigger(4, "Each time alert conditions pass");
		public static readonly ConditionStateTrigger AlwaysNotifyAction = new ConditionStateTrigger(5, "Always notify action");

		private ConditionStateTrigger(int value, string displayName)
			: base(value, displayName)
		{ }

		/// <summary>
		/// Looks up a trigger by its numeric value through the base class's FromValueOrFirst
		/// helper.
		/// </summary>
		public static ConditionStateTrigger GetFromValue(int value)
		{
			return FromValueOrFirst<ConditionStateTrigger>(value);
		}

		/// <summary>
		/// Returns every trigger except AlwaysNotifyAction, so the four with values 1 to 4, in the
		/// order GetAll yields them.
		/// </summary>
		public static ConditionStateTrigger[] Triggers()
		{
			return GetAll<ConditionStateTrigger>().Where(c => c != AlwaysNotifyAction).ToArray();
		}
	}
}
