/*
 * Hands each alert action call to a CoreLib.ServerSet created in the constructor. Before each call
 * it binds the same named values on Engine: the name, the action, its alert, the alert system,
 * collector, host, ping server and a RenderTemplate function. It then executes the engine function
 * of the same name. Failures in PerformAction, PerformStart and PerformStop go to
 * TriggerContextException, while the test call lets them propagate.
 */
using System;
using System.Dynamic;
using Seldevel;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Settings;
using MetaUI;
using Newtonsoft.Json.Converters;

namespace Seldevel.Alerts.Actions
{
	public class ScriptedAlertAction : AlertAction
	{
		public ScriptedAlertAction()
		{
			Engine = new CoreLib.ServerSet(null, new[] {
				typeof(ExpandoObjectConverter)
			}, false);
		}

		/// <summary>
		/// A free-form settings object whose fields are not read anywhere in this class.
		/// </summary>
		[Setting]
		public ExpandoObject Settings { get; set; }

		[MetaSettingIgnore]
		public CoreLib.ServerSet Engine { get; private set; }


		public override string TypeID => "ScriptedAlertAction";

		public override string TypeName => "Scripted Alert Action";

		public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			try
			{
				Engine.Var("Name", Name).Var("AlertAction", this).Var("Alert", Alert).Var("AlertSystem", AlertSystem).Var("Collector", Collector)
					.Var("Host", Host).Var("PingServer", PingServer).Var("RenderTemplate", new Func<string, string>((template) => { return RenderTemplate(template); }));

				Engine.Execute("PerformAction", state, didChange, traceEventArgs);
			} catch (Exception e)
			{
				TriggerContextException(e);
			}
		}

		public override string PerformTestAlert()
		{
			Engine.Var("Name", Name).Var("AlertAction", this).Var("Alert", Alert).Var("AlertSystem", AlertSystem).Var("Collector", Collector)
				.Var("Host", Host).Var("PingServer", PingServer).Var("RenderTemplate", new Func<string, string>((template) => { return RenderTemplate(template); }));

			// Unlike the other calls, the test also passes Alert, Collector and Host as arguments
			// and returns the engine's result as a string.
			return Engine.Execute("PerformTestAlert", Alert, Collector, Host).ToString();
		}

		protected override void PerformStart()
		{
			try { 
				Engine.Var("Name", Name).Var("AlertAction", this).Var("Alert", Alert).Var("AlertSystem", AlertSystem).Var("Collector", Collector)
					.Var("Host", Host).Var("PingServer", PingServer).Var("RenderTemplate", new Func<string, string>((template) => { return RenderTemplate(template); }));

				// The results of PerformStart and PerformStop are not used.
				var startRes = Engine.Execute("PerformStart");
			} catch (Exception e)
			{
				TriggerContextException(e);
			}
		}

		protected override void PerformStop()
		{
			try
			{
				Engine.Var("Name", Name).Var("AlertAction", this).Var("Alert", Alert).Var("AlertSystem", AlertSystem).Var("Collector", Collector)
					.Var("Host", Host).Var("PingServer", PingServer).Var("RenderTemplate", new Func<string, string>((template) => { return RenderTemplate(template); }));

				var stopRes = Engine.Execute("PerformStop");
			}
			catch (Exception e)
			{
				TriggerContextException(e);
			}
		}
	}
}
