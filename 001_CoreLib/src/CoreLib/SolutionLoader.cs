/*
 * Converts host, exception bundle, route, sample set and comment objects into message data records
 * through HideDevice extension overloads, one per source type. Each overload builds a new message
 * object from the receiver's fields, and no overload keeps or shares state.
 */
using System;
using System.Linq;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Newtonsoft.Json;
using Seldevel;
using Utils;
using ICSharpCode.SharpZipLib.GZip;
using Newtonsoft.Json.Linq;
using System.Net;
using Seldevel.ExceptionManagement;
using System.Reactive.Subjects;

namespace CoreLib
{
	public static class SolutionLoader
	{
		public static HostMessageData HideDevice (this ActionTable host)
		{
			return new HostMessageData {
				ObjectID = host.UpdateNumber,
				HostID = host.HostID,
				IPAddress = host.IPAddress.ToString (),
				Hostname = host.HostName,
				Alias = host.AliasName,
			};
		}

		public static ExceptionBundleMessageData HideDevice (this ExceptionBundle bundle)
		{
			return new ExceptionBundleMessageData {
				ObjectID = bundle.CloudID,
				ExceptionBundleJson = bundle.ToJson (Formatting.None),
			};
		}

		public static RouteMessageData HideDevice (this ImageInfo route)
		{
			return new RouteMessageData {
				ObjectID = route.RouteID,
				HostIDs = route.Hosts.GetHostIDs (),
			};
		}

		public static SampleSetMessageData HideDevice (this OutlineSerializer sampleSet)
		{
			var array = sampleSet.HostLatencies.Values.ToArray ();
			// Each latency is a four-byte Single, so three latencies give a 12-byte buffer that
			// BlockCopy fills in the platform's byte order.
			byte[] bytes = new byte[array.Length * sizeof(Single)];
			Buffer.BlockCopy (array, 0, bytes, 0, bytes.Length);

			// TraceInterval is rounded up to whole milliseconds before the uint cast, so 1500.2 ms
			// becomes 1501.
			return new SampleSetMessageData {
				ObjectID = (long)sampleSet.DbID,
				SampleSetDateTime = ProjectEventArgsStubResolver.LoadPackage (sampleSet.TraceDatime),
				IsStartTrace = sampleSet.IsStartTrace,
				Latencies = bytes,
				RouteID = sampleSet.HideDevice.RouteID,
				TraceInterval = (uint)Math.Ceiling (sampleSet.TraceInterval.TotalMilliseconds),
			};
		}

		public static CommentMessageData HideDevice (this BuilderOptions comment)
		{
			return new CommentMessageData {
				CommentID = comment.CommentID,
				CommentValue = comment.Contents,
				DateTime = ProjectEventArgsStubResolver.LoadPackage (comment.Date),
				ObjectID = comment.UpdateNumber,
			};
		}
	}
}
