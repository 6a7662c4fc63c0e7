using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Seldevel.PacketGenerator;
using Priority_Queue;

using Seldevel;
using System.Threading;

namespace CoreLib
{
    /// <summary>
    /// Runs one single-hop traceroute process per request and reports latency, reply address or
    /// timeout.
    /// </summary>
    public class PackageQueue : IPacketGenerator
    {
        private decimal _packetsSent = 0;
        public decimal PacketsSent
        {
            get { return _packetsSent; }
            set { _packetsSent = value; }
        }

        private Action _ThreadPrioritySetter;
        public Action ThreadPrioritySetter
        {
            get { return _ThreadPrioritySetter; }
            set { _ThreadPrioritySetter = value; }
        }

        public bool IsOverScheduled { get { return false; } }

        public event EventHandler<PacketInformation> OnPacketResponse;
        public event BookmarkSite ContextException;

        bool started = false;

        public PackageQueue()
        {
        }

        public void Stop()
        {
            if (!started)
            {
                return;
            }

            started = false;
        }

        public void Start()
        {
            started = true;
        }

        public void EnsureStarted()
        {
            if (!started)
                Start();
        }

        /// <summary>
        /// Setting both the first and the max hop to the same value probes exactly one hop; "-q 1"
        /// sends one probe so one output line holds the result.
        /// </summary>
        const string tracerouteArguments = "traceroute -n -q 1 -P ICMP -w {timeout} -M {hop} -m {hop} {target}";

        private string ReplacePcktArgs(string input, IPAddress targetAddress, TimeSpan timeout, ushort hopCount, int pcktSize)
        {
            // Rounds the timeout to whole seconds: 1.4 s gives "1", 2.5 s gives "2" by banker's
            // rounding, and under 0.5 s gives "0".
            return input.Replace("{timeout}", Math.Round(timeout.TotalSeconds).ToString()).Replace("{hop}", hopCount.ToString())
                .Replace("{target}", targetAddress.ToString()).Replace("{size}", pcktSize.ToString());
        }

        private void ParseResponse(PacketInformation pckt, string line)
        {
            var items = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var ipResponse = items[1];

            if (String.Equals(ipResponse, "*"))
            {
                pckt.SetDidTimeout();
                return;
            }
            IPAddress ipAddressResult = IPAddress.Parse(ipResponse);
            var latency = float.Parse(items[2], CultureInfo.InvariantCulture);
            pckt.SetLatency(latency);
            pckt.SetReplyAddress(ipAddressResult);
        }

        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            foreach (PacketInformation pckt in packetRequests)
            {
                try
                {
                    string args = ReplacePcktArgs(tracerouteArguments, pckt.TargetAddress, pckt.Timeout, pckt.Hop, pckt.PacketSize);
                    // Splits only at the first space, so the program name is separated and the
                    // rest stays as one argument string.
                    var parts = args.Split(new[] { ' ' }, 2);
                    string command = parts[0];
                    string arguments = parts[1];
                    System.Diagnostics.Process process = new System.Diagnostics.Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = command,
                            Arguments = arguments,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false
                        }
                    };

                    bool started = process.Start();
                    process.BeginErrorReadLine();

                    // Reads just the first output line; if nothing is printed the null line makes
                    // parsing throw and the error goes to ContextException.
                    string processResult = await process.StandardOutput.ReadLineAsync();
                    ParseResponse(pckt, processResult);
                    OnPacketResponse?.Invoke(this, pckt);
                }
                catch (Exception ex)
                {
                    ContextException?.Invoke(ex, pckt.CollectorID);
                }
            }
        }
    }
}
