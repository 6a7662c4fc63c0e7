/*
 * Plays a configured sound through a callback supplied from outside, since the action itself holds
 * only the file name. Start checks that the callback is set, and each play checks it again before
 * passing SoundFile to it unchanged.
 */
using MetaUI;
using System;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions
{
	public class PlaySound : AlertAction
	{
		public PlaySound()
		{
		}

		public override string TypeID => "PlaySound";

		public override string TypeName => "Play Sound";

		[Setting("buzzer.mp3")]
		public string SoundFile { get; set; }

		public delegate void HandleSoundCallbackDelegate(string soundFilePath);

		[MetaSettingIgnore]
		public HandleSoundCallbackDelegate HandleSoundCallback { get; set; }

		private void CheckHandlerSet()
		{
			if (HandleSoundCallback == null)
				throw new Exception("Missing sound handler. Can't play sound without one.");
		}

		/// <summary>
		/// Start only checks that the handler is set. A missing handler fails start rather than
		/// waiting for the first alert.
		/// </summary>
		protected override void PerformStart()
		{
			CheckHandlerSet();
		}

		public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			LastPerformResultDescription = string.Format("Attempting to play sound \"{0}\".", SoundFile);

			DoPlay();
		}

		private void DoPlay()
		{
			// Checked again here because HandleSoundCallback is a public settable property and
			// could be cleared after start.
			CheckHandlerSet();

			HandleSoundCallback(SoundFile);
		}

		public override string PerformTestAlert()
		{
			// The test plays the sound and returns null; any error from the callback propagates.
			DoPlay();

			return null;
		}

		protected override void PerformStop()
		{
		}
	}
}
