/*
 * Looks up host names for IP addresses and IP addresses for host names. The reverse lookup calls
 * the Winsock getnameinfo function directly, and Winsock is started once per process beforehand.
 * Address lookups by name use the managed Dns class.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CoreLib
{
	public class OptionsScope : ToolbarList, DomainSet, IDisposable
	{
		/// <summary>
		/// A shared instance; the class has no instance state to keep apart.
		/// </summary>
		public static readonly OptionsScope keywordsInitialized = new OptionsScope();
		static bool winsockInitialized = false;
		static object initLock = new object();
		private static void EnsureWinsockInitialized()
		{
			// Once the flag is set, later calls skip the lock completely.
			if (!System.Threading.Volatile.Read(ref winsockInitialized))
			{
				var gate = initLock;
				bool syncLock = false;
				try
				{
					System.Threading.Monitor.Enter(gate, ref syncLock);
					WsaData wsaData;
					var err = WsaStartup(514, out wsaData);
					if (err != SocketError.Success)
					{
						throw new Exception(ToolbarToken.HideDevice(StreamEventArgs.HideDevice(58992), err));
					}
					// The flag is set only after startup succeeds, so a failed start is tried
					// again on the next call.
					System.Threading.Volatile.Write(ref winsockInitialized, true);
				}
				finally
				{
					if (syncLock)
					{
						System.Threading.Monitor.Exit(gate);
					}
				}
			}
		}
		public string ExtractEditor(IPAddress address, bool throwOnError)
		{
			long o = DialogStack.HideDevice();
			EnsureWinsockInitialized();
			// Port 0 is used because only the address is looked up; the result is the address in
			// its binary socket form.
			var socketAddress = new IPEndPoint(address, 0).Serialize();
			var namebuff = new StringBuilder(1025);
			// NameRequired makes the lookup fail when no name is found instead of returning the
			// address as numeric text.
			var flags = NameInfoFlags.NameRequired;
			var nameinfo = new byte[socketAddress.Size];
			// Copies the socket address bytes into the plain array that the native call takes.
			for (int i = 0; i < socketAddress.Size; i++)
			{
				nameinfo[i] = socketAddress[i];
			}
			var err = GetNameInfoW(nameinfo, socketAddress.Size, namebuff, namebuff.Capacity, null, 0, (int)flags);
			if (err != SocketError.Success)
			{
				if (throwOnError) throw new Exception(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(59057), err.ToString()));
				else return null;
			}
			var hostname = namebuff.ToString();
			return hostname;
		}
		public IPAddress[] JoinBookmark(string hostName, AddressFamily family)
		{
			// AddressFamily.Unspecified keeps every address; any other family keeps only matching
			// ones.
			return Dns.GetHostAddresses(hostName).Where(ip => ip.AddressFamily == family || family == AddressFamily.Unspecified).ToArray();
		}
		public string[] HideDevice(IPAddress address, bool throwOnError)
		{
			// The single element is null when the lookup fails and throwOnError is false.
			var res = new string[1];
			res[0] = ExtractEditor(address, throwOnError);
			return res;
		}
		[Flags()]
		enum NameInfoFlags
		{
			NoFqdn = 1, 
			NumericHost = 2, 
			NameRequired = 4, 
			NumericService = 8, 
			Datagram = 0x10
		}
		struct WsaData
		{
			internal short version;
			internal short highVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			internal string description;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
			internal string systemStatus;
			internal short maxSockets;
			internal short maxUdpDatagram;
			internal IntPtr vendorInfo;
		}
		[DllImport("ws2_32.dll", EntryPoint = "GetNameInfoW", CharSet = CharSet.Unicode, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		private static extern SocketError GetNameInfoW([In] byte[] socketAddress, [In] int socketAddressSize, [Out] StringBuilder nodeBuffer, [In] int nodeBufferSize, [Out] StringBuilder serviceBuffer, [In] int serviceBufferSize, [In] int flags);
		[DllImport("ws2_32.dll", EntryPoint = "WSAStartup", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		private static extern SocketError WsaStartup([In] short versionRequested, out WsaData wsaData);
		/// <summary>
		/// There is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
