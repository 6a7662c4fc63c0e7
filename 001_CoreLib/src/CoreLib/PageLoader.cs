/*
 * Resolves the IP address for the host described by an EditorAttribute. An explicit address other
 * than IPAddress.None is returned as is; otherwise the resolver's JoinBookmark is called with
 * Hostname and EnableEditor, and SelectAddress picks one result. EnableEditor does this
 * synchronously, while UnregisterServer runs the lookup on the thread pool and awaits it.
 * Selection keeps only IPv4 and IPv6 addresses and throws MethodDesigner when none remain or when
 * the required family is absent.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using MagHubClient;
using LocalizationResources;
using MagHubShared;
using System.Linq;
using System.Diagnostics;

namespace CoreLib
{
    public class PageLoader
    {
        public PageLoader()
        {

        }

        private static IPAddress SelectAddress(IPAddress[] addresses, EditorAttribute settings)
        {
            // Only InterNetwork and InterNetworkV6 survive, so every index and match below works
            // on IP addresses alone.
            var mIPAddrs = addresses.Where((addr) => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).ToArray();

            if (mIPAddrs.Length == 0)
            {
                throw new MethodDesigner(StreamEventArgs.HideDevice(1488));
            }
            // When IPDirective differs from MemoryList.keywordsInitialized, at least one address
            // must map through XmlFileHelper.HideDevice to that directive; otherwise this fails
            // before any address is chosen.
            if (settings.IPDirective != MemoryList.keywordsInitialized && !mIPAddrs.Any((addr) => XmlFileHelper.HideDevice(addr.AddressFamily) == settings.IPDirective))
            {
                throw new MethodDesigner(string.Format(StreamEventArgs.HideDevice(1575), settings.UnregisterServer, StreamEventArgs.HideDevice(1642)));
            }

            // With no directive or a single candidate, the first filtered address wins; for
            // example, resolved [IPv6, IPv4] with no directive returns the IPv6 address.
            if (settings.IPDirective == MemoryList.keywordsInitialized || mIPAddrs.Length == 1)
            {
                return mIPAddrs[0];
            }
            foreach (var mIPAddr in mIPAddrs)
            {
                if (XmlFileHelper.HideDevice(mIPAddr.AddressFamily) == settings.IPDirective)
                {
                    return mIPAddr;
                }
            }
            return mIPAddrs[0];
        }

        private static IPAddress[] ResolveAddresses(ToolbarList resolver, EditorAttribute settings)
        {
            return resolver.JoinBookmark(settings.Hostname, settings.EnableEditor);
        }

        [DebuggerStepThrough]
        public static IPAddress EnableEditor(ToolbarList resolver, EditorAttribute settings)
        {
            // A configured address skips name resolution entirely.
            if (!settings.IPAddress.Equals(IPAddress.None))
            {
                return settings.IPAddress;
            }
            return SelectAddress(ResolveAddresses(resolver, settings), settings);
        }

        public static async Task<IPAddress> UnregisterServer(ToolbarList resolver, EditorAttribute settings)
        {
            if (!settings.IPAddress.Equals(IPAddress.None))
            {
                return settings.IPAddress;
            }
            // The blocking lookup runs on a pool thread; a MethodDesigner thrown by SelectAddress
            // reaches the caller through the awaited task.
            return SelectAddress(await Task.Run(() => ResolveAddresses(resolver, settings)), settings);
        }
    }
}
