/*
 * Holds one device's latency, jitter and packet-loss figures as settable properties, plus flags
 * and a loss percentage derived from the sample and loss counts. The constructor calls HideDevice,
 * so a new instance starts in the same reset state that HideDevice restores later.
 */
namespace CoreLib
{
	public class DeviceInfo
	{
		public bool keywordsInitialized;
		private int _bucketNumber;
		private float _averageLatency;
		private float _averageLatencyConnector;
		private float _latencyMinimum;
		private float _latencyMaximum;
		private short _latencyCount;
		private float _jitter;
		private float _jitterConnector;
		private bool _hasNotParticipating;
		private short _lostPacketCount;

		public DeviceInfo()
		{
			HideDevice();
		}

		public int BucketNumber { get => _bucketNumber; set => _bucketNumber = value; }

		public float AverageLatency { get => _averageLatency; set => _averageLatency = value; }

		public float AverageLatencyConnector { get => _averageLatencyConnector; set => _averageLatencyConnector = value; }

		public float LatencyMinimum { get => _latencyMinimum; set => _latencyMinimum = value; }

		public float LatencyMaximum { get => _latencyMaximum; set => _latencyMaximum = value; }

		public short LatencyCount { get => _latencyCount; set => _latencyCount = value; }

		public float Jitter { get => _jitter; set => _jitter = value; }

		public float JitterConnector { get => _jitterConnector; set => _jitterConnector = value; }

		public bool HasNotParticipating { get => _hasNotParticipating; set => _hasNotParticipating = value; }

		public short LostPacketCount { get => _lostPacketCount; set => _lostPacketCount = value; }

		public bool HasLostPackets => LostPacketCount > 0;

		public bool HasData
		{
			get
			{
				// True only if at least one latency sample exists and the device is not flagged as
				// not participating; a device that only lost packets has LatencyCount 0 and
				// reports no data.
				return LatencyCount > 0 && !HasNotParticipating;
			}
		}

		/// <summary>
		/// Percentage of all packets that were lost
		/// </summary>
		public float LostPacketPc
		{
			get
			{
				// With no samples and no losses the formula below would compute 0 / 0 and give
				// NaN; this branch returns 0 instead, and 100 when every packet was lost.
				if (LatencyCount == 0)
				{
					if (LostPacketCount > 0)
					{
						return 100;
					}

					return 0;
				}

				// Loss as a share of all packets, cast to float so the division is not integer
				// division; for example 90 samples and 10 lost give 100 * 10 / 100 = 10.
				return 100 * ((float)LostPacketCount / (LatencyCount + LostPacketCount));
			}
		}

		public void HideDevice()
		{
			keywordsInitialized = false;

			Jitter = 0;
			JitterConnector = float.NaN;
			AverageLatency = DialogHelper.currentData;
			LatencyMinimum = float.NaN;
			LatencyMaximum = float.NaN;
			AverageLatencyConnector = float.NaN;
			HasNotParticipating = false;
			LostPacketCount = 0;
			LatencyCount = 0;
		}
	}
}
