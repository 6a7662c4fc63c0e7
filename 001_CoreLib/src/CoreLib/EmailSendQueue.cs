/*
 * Sends queued email alerts one at a time on a long-running background task. QueueSend and
 * CancelSend change a static list under a lock and signal an auto-reset event. The worker wakes on
 * that signal, or every five seconds, and then drains the list from the front, waiting on each
 * send before it removes that email. The list and the event are static, so all instances share one
 * queue, but each constructor starts another worker loop.
 */
using MetaUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Utils;
using Seldevel;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Net;
using Seldevel.Settings;

namespace CoreLib
{
	class EmailSendQueue
	{
		public EmailSendQueue() {
			Process();
		}

		private static List<SendEmail> emailQueue = new List<SendEmail>();
		/// <summary>
		/// Starts signalled, so the first wait returns at once and drains anything already queued.
		/// </summary>
		private static AutoResetEvent workFlag = new AutoResetEvent(true);

		private void Process()
		{
			Task.Factory.StartNew(() => {
				while (true)
				{
					if (workFlag.WaitOne(5 * 1000)) {
						int emailCount = 0;

						do
						{
							lock (emailQueue)
							{
								emailCount = emailQueue.Count;
							}

							if (emailCount > 0)
							{
								SendEmail sendEmail = null;
								try
								{
									Task t = null;

									lock (emailQueue)
									{
										sendEmail = emailQueue[0];
									}

									// The send runs outside the lock, so a slow send does not
									// block QueueSend or CancelSend.
									t = sendEmail.SendEmailAsync();

									if (t != null) { 
										t.Wait();
										Log_v1.LogDebug("Sent email.");
									}
									else
										Log_v1.LogDebug("Sent email queued but was remote. No response to get.");

									lock (emailQueue)
									{
										sendEmail.OnQueueComplete();
										emailQueue.Remove(sendEmail);
									}

								}
								catch (Exception e)
								{
									Log_v1.LogError("Exception while attempting to send email alert {0}.", e.Message);
									Log_v1.LogException(e);

									// just remove the one that failed; hope the others go through
									lock (emailQueue)
									{
										sendEmail?.OnQueueComplete();
										emailQueue.Remove(sendEmail);
									}
								}
							}
						} while (emailCount > 0); // keep sending as long as we have some
					}
					else
						Log_v1.LogDebug("No send email alerts; timed out.");
				}
			}, TaskCreationOptions.LongRunning);
		}

		internal void QueueSend(SendEmail sendEmail)
		{
			lock (emailQueue) {
				// Duplicates, as judged by the list's equality check, are ignored.
				if (emailQueue.IndexOf(sendEmail) >= 0)
					return;

				emailQueue.Add(sendEmail);
				workFlag.Set();
			}
		}

		internal void CancelSend(SendEmail sendEmail)
		{
			lock (emailQueue)
			{
				emailQueue.Remove(sendEmail);
				workFlag.Set();
			}
		}
	}
}
