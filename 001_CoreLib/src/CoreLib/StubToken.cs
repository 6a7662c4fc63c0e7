using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace CoreLib
{
   /// <summary>
   /// Host-name and address lookups through the C library's getaddrinfo/getnameinfo.
   /// </summary>
   public class StubToken : ToolbarList, DomainSet, IDisposable
   {
      /// <summary>
      /// Values that getaddrinfo may return, cast directly from its result code.
      /// </summary>
      public enum ConfigInvoker
      {
         Success = 0,
         FamilyNotSupported = 1,
         NoData = 7,
         NoName = 8,
      }


      public static StubToken aqt = new StubToken();

      private const int NI_NAMEREQD = 4;
      /// <summary>
      /// 30 is the AF_INET6 value on macOS; other platforms use different numbers.
      /// </summary>
      private const int AF_INET6 = 30;
      private const int AF_INET = 2;

      #region OSX Api

      [DllImport("libc", EntryPoint = "getnameinfo", SetLastError = true)]
      private static extern int GetNameInfo(ref BuilderStream addr, int addrLen, StringBuilder host, int hostLen, IntPtr serv, int servLen, int flags);

      [DllImport("libc", EntryPoint = "getnameinfo", SetLastError = true)]
      private static extern int GetNameInfo(ref DeploymentToken addr, int addrLen, StringBuilder host, int hostLen, IntPtr serv, int servLen, int flags);

      [DllImport("libc", EntryPoint = "getaddrinfo", SetLastError = true)]
      private static extern int GetAddrInfo(string hostname, IntPtr servname, ref AddrInfo hints, IntPtr res);

      [DllImport("libc", EntryPoint = "freeaddrinfo")]
      private static extern void FreeAddrInfo(IntPtr res);
      #endregion

      /// <summary>
      /// sockaddr_in layout: 16 bytes total, 4-byte address padded by 8 zero bytes.
      /// </summary>
      public struct BuilderStream : ISocketAddress
      {
         public byte sin_len;
         public byte sin_family;
         public ushort sin_port;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
         public byte[] sin_addr;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
         public byte[] sin_zero;

         public BuilderStream(IPAddress addr)
         {
            // macOS sockaddr structures start with a length byte, so it must match the struct
            // size.
            sin_len = 16;
            sin_family = 2;
            sin_port = 0;
            sin_addr = addr.GetAddressBytes();
            sin_zero = new byte[] {
               0,
               0,
               0,
               0,
               0,
               0,
               0,
               0
            };
         }

         public IPAddress HideDevice()
         {
            return new IPAddress(sin_addr);
         }
      }

      [StructLayout(LayoutKind.Sequential)]
      public struct DeploymentToken : ISocketAddress
      {
         public byte sin6_len;
         public byte sin6_family;
         public ushort sin6_port;
         public uint sin6_flowinfo;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
         public byte[] sin6_addr;
         public uint sin6_scope_id;

         public DeploymentToken(IPAddress addr)
         {
            // 28 is the sockaddr_in6 size; the family number depends on the platform flag.
            sin6_len = 28;
            if (PackageStack.UnregisterServer)
               sin6_family = AF_INET6;
            else
               sin6_family = 23;
            sin6_port = 0;
            sin6_flowinfo = 0;
            sin6_addr = addr.GetAddressBytes();
            sin6_scope_id = Convert.ToUInt32(addr.ScopeId);
         }

         public IPAddress HideDevice()
         {
            return new IPAddress(sin6_addr);
         }
      }

      [StructLayout(LayoutKind.Sequential)]
      private struct AddrInfo
      {
#pragma warning disable 169
         public int ai_flags;
         public int ai_family;
         public int ai_socktype;
         public int ai_protocol;
         public uint ai_addrlen;
         public IntPtr ai_canonname;
         public IntPtr ai_addr;
         public IntPtr ai_next;
#pragma warning restore 169
      }

      public class TextFileSettings
      {
         private IPAddress address;
         private ConfigInvoker result;

         public IPAddress Address
         {
            get { return address; }
            set { address = value; }
         }

         public ConfigInvoker Result
         {
            get { return result; }
            set { result = value; }
         }
      }

      private interface ISocketAddress
      {
         IPAddress HideDevice();
      }

      /// <summary>
      /// Resolves only the first result returned; memory from getaddrinfo and the pointer cell
      /// allocated here are freed before returning.
      /// </summary>
      private static TextFileSettings ResolveHost(string hostname, AddressFamily family)
      {
         var technique = new TextFileSettings();
         var result = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AddrInfo)));

         var hint = new AddrInfo { ai_socktype = 2, ai_family = (family == AddressFamily.InterNetworkV6 ? AF_INET6 : family == AddressFamily.InterNetwork ? AF_INET : 0) };

         var res = GetAddrInfo(hostname, IntPtr.Zero, ref hint, result);

         technique.Result = (ConfigInvoker)res;

         if (technique.Result != ConfigInvoker.Success)
         {
            Marshal.FreeHGlobal(result);
            return technique;
         }

         // result holds a pointer to the list, so it is dereferenced once before reading the first
         // entry.
         var list = (IntPtr)Marshal.PtrToStructure(result, typeof(IntPtr));
         Marshal.FreeHGlobal(result);
         var addrinfo = (AddrInfo)Marshal.PtrToStructure(list, typeof(AddrInfo));

         ISocketAddress info;

         if (addrinfo.ai_family == AF_INET)
            info = (BuilderStream)Marshal.PtrToStructure(addrinfo.ai_addr, typeof(BuilderStream));
         else if (addrinfo.ai_family == AF_INET6)
            info = (DeploymentToken)Marshal.PtrToStructure(addrinfo.ai_addr, typeof(DeploymentToken));
         else
         {
            technique.Result = ConfigInvoker.FamilyNotSupported;
            FreeAddrInfo(list);
            return technique;
         }

         FreeAddrInfo(list);
         technique.Address = info.HideDevice();
         return technique;
      }

      /// <summary>
      /// NI_NAMEREQD makes lookup fail rather than return the numeric form, so null means no name
      /// was found.
      /// </summary>
      private static String ResolveName(IPAddress ip, Boolean allowed)
      {
         var sb = new StringBuilder(1024);
         var res = -1;


         if (ip.AddressFamily == AddressFamily.InterNetwork)
         {
            var addr = new BuilderStream(ip);
            var size = Marshal.SizeOf(typeof(BuilderStream));
            res = GetNameInfo(ref addr, size, sb, sb.Capacity, IntPtr.Zero, 0, NI_NAMEREQD);
         }

         else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
         {
            var addr = new DeploymentToken(ip);
            var size = Marshal.SizeOf(typeof(DeploymentToken));
            res = GetNameInfo(ref addr, size, sb, sb.Capacity, IntPtr.Zero, 0, NI_NAMEREQD);
         }
         else if (allowed)
            throw new ArgumentException(StreamEventArgs.HideDevice(58849));
         else
            return null;

         if (res != 0) return null;

         return sb.ToString();
      }

      /// <summary>
      /// Returns a single address; NoName gets its own message naming the host.
      /// </summary>
      public IPAddress[] JoinBookmark(string hostname, AddressFamily family)
      {
         var result = ResolveHost(hostname, family);

         if (result.Result == ConfigInvoker.NoName)
            throw new MethodDesigner(String.Format(StreamEventArgs.HideDevice(58900), hostname));
         else if (result.Result != ConfigInvoker.Success)
            throw new MethodDesigner(StreamEventArgs.HideDevice(58957) + result.Result);

         return new IPAddress[] { result.Address };
      }

      public String[] HideDevice(IPAddress ip, Boolean allowed)
      {
         return new String[] { ResolveName(ip, allowed) };
      }

      public void Dispose()
      {
      }
   }
}
