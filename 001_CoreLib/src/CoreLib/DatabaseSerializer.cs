/*
 * Accumulates the latency samples that belong to one time bucket. EnableEditor sorts each sample
 * into lost, not participating or measured, and for measured ones updates the minimum, the
 * maximum, a running average and the count. The derived properties report the loss percentage and
 * whether any usable data exists. NetworkProvider sets Period, Jitter and the sample index range
 * around those calls.
 */
using Remoting;

using Utils;

namespace CoreLib
{
	[ConstructClass(ConstructType.Mirror)]
	public class DatabaseSerializer : Seldevel.Model.IDataPointBucket
	{
		public long Period
		{
			get; set;
		}

		public bool IsStartTrace
		{
			get; set;
		}

		public int UnitNumber
		{
			get; set;
		}

		public float FirstLatency
		{
			get; set;
		}

		public float LatencyMinimum
		{
			get; set;
		}

		public float LatencyMaximum
		{
			get; set;
		}

		public float Jitter
		{
			get; set;
		}

		public bool HideDevice => DialogHelper.JoinBookmark(FirstLatency);

		public bool FirstIsNotParticipating => DialogHelper.OrderXmlFile(FirstLatency);

		public float AverageLatency
		{
			get; set;
		} = DialogHelper.currentData;

		public short LatencyCount
		{
			get; set;
		}

		public bool HasNotParticipating
		{
			get; set;
		}

		/// <summary>
		/// This is the share of lost samples among all samples. With 3 measured and 1 lost it is
		/// 100 * 1 / 4 = 25. With no measured samples it is 100 if any were lost and 0 otherwise.
		/// </summary>
		public float LostPacketPc => LatencyCount == 0 ? (LostPacketCount > 0 ? 100 : 0) : 100f * LostPacketCount / (LatencyCount + LostPacketCount);

		public short LostPacketCount
		{
			get; set;
		}

		public bool JoinBookmark => LostPacketCount > 0;

		public bool HasData => LatencyCount > 0 && !HasNotParticipating;

		public void EnableEditor(float latency)
		{
			if (DialogHelper.JoinBookmark(latency))
			{
				LostPacketCount = (short)(LostPacketCount + 1);
			}
			else if (DialogHelper.OrderXmlFile(latency))
			{
				HasNotParticipating = true;
			}
			else
			{
				// Zero marks an unset minimum or maximum. After a latency of exactly 0, the next
				// measured sample therefore replaces it.
				if (LatencyMinimum == 0f || latency < LatencyMinimum)
				{
					LatencyMinimum = latency;
				}
				if (LatencyMaximum == 0f || latency > LatencyMaximum)
				{
					LatencyMaximum = latency;
				}
				// The previous total (average times count) plus the new latency is divided by the
				// incremented count. For example, an average of 10 over 2 samples plus a new 16
				// gives 36 / 3 = 12.
				float x = AverageLatency * LatencyCount + latency;
				AverageLatency = x / (LatencyCount = (short)(LatencyCount + 1));
				// A NaN mean falls back to the same DialogHelper.currentData value that the
				// property starts with.
				if (float.IsNaN(AverageLatency))
				{
					AverageLatency = DialogHelper.currentData;
				}
			}
		}

		public int SampleSetIndexEnd
		{
			get; set;
		}

		public int SampleSetIndexStart
		{
			get; set;
		}
	}
}
