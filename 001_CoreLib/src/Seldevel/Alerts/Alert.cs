/*
 * Ties one condition to a list of actions for a single host. Start subscribes to that host's trace
 * events, obtained from the collector. Each incoming sample is fed to the condition, and the
 * condition's state before and after the sample decides which actions fire, according to each
 * action's state trigger. Client-side actions are only stubbed locally and announced through
 * ClientAlertActionFired, while server-side actions run and are started and stopped with the
 * alert. Stop must follow Start, because it detaches from the host event source that Start stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using MetaUI;
using Seldevel.Logs;
using Seldevel.Model;

namespace Seldevel.Alerts
{
	[MetaSettingOption(MemberInclusion.OptOut)]
	public class Alert
	{
		public string Name { get; set; } = String.Empty;
		/// <summary>
		/// Stays null when the parameterless constructor is used; the other constructors assign it.
		/// </summary>
		protected internal IAlertSystem alertSystem;
		
		/// <summary>
		/// Leaves Actions, Condition, Host and Collector null; Host and Collector have private
		/// setters, so they stay null on an alert built this way.
		/// </summary>
		public Alert()
		{

		}

		public Alert(AlertSystem _alertSystem)
		{
			Actions = new List<AlertAction>();
			alertSystem = _alertSystem;
		}

		/// <summary>
		/// Wires back-references so the condition and every action in the given list point at this
		/// alert; the list reference itself is kept as Actions.
		/// </summary>
		public Alert(
			AlertSystem _alertSystem,
			AlertConfig alertConfig,
			DirectorySet collector,
			ActionTable host,
			AlertCondition condition,
			List<AlertAction> actions)
		{
			alertSystem = _alertSystem;
			AlertID = alertConfig.ID;
			Name = alertConfig.Name;
			Collector = collector;
			Host = host;
			Condition = condition;
			Condition.Alert = this;
			Actions = actions;
			foreach (var action in actions)
			{
				action.Alert = this;
			}
		}

		public int AlertID { get; set; }

		private AlertCondition _alertCondition;

		public AlertCondition Condition
		{
			get { return _alertCondition; }
			// Setting a condition also points it back at this alert; a null value is stored
			// without that step.
			set
			{
				_alertCondition = value;
				if (value != null)
				{
					value.Alert = this;
				}
			}
		}

		public List<AlertAction> Actions { get; set; }
		
		[MetaSettingIgnore]
		public ActionTable Host { get; private set; }

		[MetaSettingIgnore]
		public DirectorySet Collector { get; private set; }
		
		public event DirectorySerializer ClientAlertActionFired;
		public event DirectorySerializer AlertActionFired;
		public event TextFileInvoker AlertLogEventAction;
		[MetaSettingIgnore]
		public bool Started { get; private set; }

		#region Methods

		public AlertAction GetActionByID(int actionID)
		{
			// Returns the first action whose ConfigID matches, or null when none does.
			return Actions.FirstOrDefault(a => a.ConfigID == actionID);
		}

		/// <summary>
		/// Same lookup as GetActionByID, but it yields the list position: the first match wins, and
		/// -1 means the ID is absent.
		/// </summary>
		public int GetActionIndexByID(int actionID)
		{
			for (var i = 0; i < Actions.Count; i++)
			{
				if (Actions[i].ConfigID == actionID)
				{
					return i;
				}
			}

			return -1;
		}
		
		void HostEvents_TraceHop(ITraceEventArgs args)
		{
			// Wraps the raw event arguments so the overload below can read Latency and TraceDate
			// from them.
			HostEvents_TraceHop(new MemoryHelper(args));
		}

		/// <summary>
		/// A sample is compared against the condition state before and after it is applied. When
		/// the previous state was keywordsInitialized (no state yet), meaning this is the first
		/// evaluated sample, no action fires. A failing first sample therefore never fires a start trigger.
		/// </summary>
		void HostEvents_TraceHop(MemoryHelper traceEventArgs)
		{
			try
			{
				// Reading the state both before and after NewSample is what lets the start and end
				// triggers detect a transition.
				var prevConditionState = Condition.CurrentConditionState;
				Condition.NewSample(traceEventArgs.Latency, traceEventArgs.TraceDate);
				var curConditionState = Condition.CurrentConditionState;
				var conditionStateChanged = curConditionState != prevConditionState;

				if (prevConditionState != DockingPaneDesigner.keywordsInitialized)
				{
					foreach (var action in Actions)
					{
						var performAction = false;

						// Example: a sample that moves the state from currentData to logID fires
						// both EachTimeAlertConditionsFail and WhenAlertConditionsStart actions. A
						// following sample that stays in logID fires only the former, since the
						// state did not change.
						if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsFail)
						{
							switch (curConditionState)
							{
								case DockingPaneDesigner.logID:
									performAction = true;
									break;
							}
						}
						else if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsPass &&
							curConditionState == DockingPaneDesigner.currentData)
						{
							performAction = true;
						}
						else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsStart &&
							conditionStateChanged && curConditionState == DockingPaneDesigner.logID)
						{
							performAction = true;
						}
						else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsEnd &&
							conditionStateChanged && curConditionState == DockingPaneDesigner.currentData)
						{
							performAction = true;
						}
						else if (action.StateTrigger == ConditionStateTrigger.AlwaysNotifyAction)
						{
							performAction = true;
						}

						if (performAction)
						{
							// Client-side actions are only stubbed here and reported through
							// ClientAlertActionFired; both kinds then raise AlertActionFired.
							if (action.ClientSide)
							{
								action.StubPerformAction(curConditionState, conditionStateChanged, traceEventArgs);
								ClientAlertActionFired(this, action, Condition, curConditionState, conditionStateChanged, traceEventArgs);
							}
							else
							{
								action.PerformAction(curConditionState, conditionStateChanged, traceEventArgs);
							}
							AlertActionFired(this, action, Condition, curConditionState, conditionStateChanged, traceEventArgs);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is swallowed only when Host and Collector exist and CheckDirectory
				// returns true for the error message; otherwise it is rethrown to the event
				// source.
				if (Host != null && Collector != null &&
					Collector.CheckDirectory("Unable to perform alert " +
					Name + " for host " + Host.FullDisplayName + ": " +
					ex.Message))
				{ }
				else
				{
					throw;
				}
			}
		}

		public void WriteToAlertEventLog(AlertAction action, string message)
		{
			// Copying the delegate to a local keeps the null check and the call on the same
			// instance; with no subscribers the message is dropped.
			var handler = AlertLogEventAction;
			if (handler == null) return;

			handler(this, action, message);
		}

		/// <summary>
		/// Client-side actions are not started, mirroring Stop. Subscribing to TraceHop is the last
		/// step, so samples reach the handler only after the actions and the condition are running.
		/// </summary>
		public void Start()
		{
			if (Started)
			{
				throw new Exception("Alert already started.");
			}

			Started = true;
			foreach (var action in Actions)
			{
				if (!action.ClientSide)
					action.Start();
			}
			Condition.Start();

			Collector.SetHostHasAlert(Host.HostID, true);

			hostEvents = Collector.GetHostEvents(Host.HostID);
			hostEvents.TraceHop += HostEvents_TraceHop;
		}

		public void Stop()
		{
			if (!Started)
			{
				throw new Exception("Alert not started.");
			}

			Started = false;
			foreach (var action in Actions)
			{
				if(!action.ClientSide)
					action.Stop();
			}

			Collector.SetHostHasAlert(Host.HostID, false);

			Condition.Stop();

			// Uses the hostEvents reference saved by Start.
			hostEvents.TraceHop -= HostEvents_TraceHop;
		}

		public AlertConfig GetConfig()
		{
			var result = new AlertConfig()
			{
				ID = AlertID
			};

			// A null Name is written as an empty string.
			result.Name = Name ?? String.Empty;
			result.ConditionID = Condition.ConfigID;
			// Action IDs keep the order of the Actions list.
			result.ActionIDs.AddRange(Actions.Select(a => a.ConfigID));

			return result;
		}

		public AlertComponentConfigBundle GetComponentConfigBundle()
		{
			var result = new AlertComponentConfigBundle()
			{
				AlertConfig = GetConfig()
			};

			result.ConditionConfig = Condition.GetConfig();
			result.ActionConfigs = Actions.Select(a => a.GetConfig()).ToList();

			return result;
		}

		private Seldevel.Controller.IHostEvents hostEvents;

		#endregion
	}
}
