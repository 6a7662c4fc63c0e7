using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    /// <summary>
    /// Sends ICMP echo requests with System.Net.NetworkInformation.Ping (raw sockets: run as root,
    /// or allow unprivileged ICMP sockets). Ping picks the source address from the route and has no
    /// type-of-service setting, so those two arguments are not used.
    /// </summary>
    public class IcmpEchoContext : SolutionContext
    {
        public async Task<DirectoryQueue> HideDevice(IPAddress target, IPAddress source, byte ttl, byte typeOfService, int timeoutMs, byte[] payload, CancellationToken cancellationToken)
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(timeoutMs), payload, new PingOptions(ttl, true), cancellationToken);
                return reply.Status == IPStatus.Success
                    ? new DirectoryQueue(target, reply.Address, TimeSpan.FromMilliseconds(reply.RoundtripTime), reply.Status.ToString())
                    : new DirectoryQueue(target, reply.Status.ToString());
            }
        }

        public void Dispose() { }
    }
}
