using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
   /// <summary>
   /// Connection details parsed from a typed host entry or from a URI query; either an IP address
   /// (with optional alias) or a hostname (with optional family prefix) is set.
   /// </summary>
   public class EditorAttribute
   {
      private const string IPv4_SIGNAL = "ipv4:";
      private const string IPv6_SIGNAL = "ipv6:";

      private string hostname;
      private MemoryList ipDirective;
      private IPAddress ipAddress;
      private string alias;

      public string HideDevice
      {
         // Prefix text for the current family; anything other than currentData gets the other
         // prefix.
         get { return IPDirective == MemoryList.currentData ? StreamEventArgs.HideDevice(58060) : StreamEventArgs.HideDevice(58049); }
      }

      /// <summary>
      /// An IP address wins over the hostname; IPAddress.None counts as unset.
      /// </summary>
      public string JoinBookmark
      {
         get
         {
            string uri = string.Empty;

            if (IPAddress != null && !IPAddress.Equals(IPAddress.None))
            {
               uri = IPAddress.ToString();

               if (!string.IsNullOrEmpty(Alias))
                  uri = uri + StreamEventArgs.HideDevice(1708) + Alias;
            }
            else if (IPDirective == 0)
               uri = Hostname;
            else
               uri = (IPDirective == MemoryList.currentData ? StreamEventArgs.HideDevice(58060) : StreamEventArgs.HideDevice(58049)) + Hostname;

            return uri;
         }
      }

      public string Hostname
      {
         get { return hostname; }
         private set { hostname = value; }
      }

      public MemoryList IPDirective
      {
         get { return ipDirective; }
         private set { ipDirective = value; }
      }

      /// <summary>
      /// Unspecified when no family prefix was given, so resolution may return either family.
      /// </summary>
      public AddressFamily EnableEditor
      {
         get
         {
            if (IPDirective == MemoryList.currentData)
               return AddressFamily.InterNetwork;
            else if (IPDirective == MemoryList.logID)
               return AddressFamily.InterNetworkV6;

            return AddressFamily.Unspecified;
         }
      }
      public string UnregisterServer
      {
         get { return IPDirective == MemoryList.currentData ? StreamEventArgs.HideDevice(36020) : StreamEventArgs.HideDevice(36011); }
      }

      /// <summary>
      /// Assumes IPAddress is non-null, as both ExtractEditor overloads always set it.
      /// </summary>
      public Uri LoadPackage
      {
         get
         {
            var query = new NameValueCollection();

            if (!IPAddress.Equals(IPAddress.None))
            {
               query.Add(StreamEventArgs.HideDevice(58071), IPAddress.ToString());

               if (!string.IsNullOrEmpty(Alias))
                  query.Add(StreamEventArgs.HideDevice(58076), Alias);
            }
            else
            {
               query.Add(StreamEventArgs.HideDevice(58087), Hostname);

               // The family is written only for hostnames; an address already carries its family.
               if (IPDirective != 0)
                  query.Add(StreamEventArgs.HideDevice(58104), IPDirective == MemoryList.currentData ? StreamEventArgs.HideDevice(58134) : StreamEventArgs.HideDevice(58129));
            }

            return new Uri(StreamEventArgs.HideDevice(58139) + MenuItemEventArgs.JoinBookmark(query));
         }
      }

      public IPAddress IPAddress
      {
         get { return ipAddress; }
         set { ipAddress = value; }
      }

      public string Alias
      {
         get { return alias; }
         private set { alias = value; }
      }

      /// <summary>
      /// Rebuilds details from a URI query; a missing or unparsable address becomes IPAddress.None
      /// and an unknown family value leaves IPDirective at 0.
      /// </summary>
      public static EditorAttribute ExtractEditor(Uri uri)
      {
         EditorAttribute info = new EditorAttribute();
         NameValueCollection query = MenuItemEventArgs.HideDevice(uri.Query);

         info.Hostname = query[StreamEventArgs.HideDevice(58087)] ?? string.Empty;

         IPAddress address;
         info.IPAddress = IPAddress.TryParse(query[StreamEventArgs.HideDevice(58071)], out address) ? address : IPAddress.None;

         var directive = query[StreamEventArgs.HideDevice(58104)];

         if (directive != null)
         {
            directive = directive.ToLowerInvariant();
            if (directive.Equals(StreamEventArgs.HideDevice(58134)))
               info.IPDirective = MemoryList.currentData;
            else if (directive.Equals(StreamEventArgs.HideDevice(58129)))
               info.IPDirective = MemoryList.logID;
         }

         info.Alias = query[StreamEventArgs.HideDevice(58076)];
         return info;
      }

      /// <summary>
      /// Parses a typed entry such as a family prefix, "user@host", or "address alias"; throws
      /// PackageSite on empty, backslash-containing, unspecified or contradictory input.
      /// </summary>
      public static EditorAttribute ExtractEditor(string hostname)
      {
         // Leading and trailing backslashes are dropped first; any left inside the name are
         // rejected below.
         if (hostname.Contains('\\'))
            hostname = hostname.Trim('\\');

         EditorAttribute signal = new EditorAttribute();

         if (string.IsNullOrWhiteSpace(hostname))
            throw new PackageSite(StreamEventArgs.HideDevice(58184), StreamEventArgs.HideDevice(58199));

         if (hostname.Contains('\\'))
            throw new PackageSite(StreamEventArgs.HideDevice(58184), StreamEventArgs.HideDevice(58262));

         // Collapses any run of whitespace to the single separator used when splitting off the
         // alias.
         hostname = string.Join(StreamEventArgs.HideDevice(1708), hostname.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));

         if (hostname.ToLowerInvariant().StartsWith(StreamEventArgs.HideDevice(58060)))
         {
            // Removes five characters, the length of the "ipv4:"/"ipv6:" prefixes.
            hostname = hostname.Remove(0, 5).Trim();
            signal.IPDirective = MemoryList.currentData;
         }
         else if (hostname.ToLowerInvariant().StartsWith(StreamEventArgs.HideDevice(58049)))
         {
            hostname = hostname.Remove(0, 5).Trim();
            signal.IPDirective = MemoryList.logID;
         }

         signal.Alias = "";
         if (hostname.Count(x => x == ' ') > 0)
         {
            String[] split = hostname.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            hostname = split[0].Trim();
            signal.Alias = split[1].Trim();
         }

         if (hostname.Contains('@'))
            hostname = hostname.Split('@')[1].Trim();

         Uri uri;
         if (!Uri.TryCreate(hostname, UriKind.RelativeOrAbsolute, out uri))
            throw new PackageSite(StreamEventArgs.HideDevice(58184), String.Format(StreamEventArgs.HideDevice(58293), hostname));

         var host = uri.IsAbsoluteUri ? uri.Host : uri.OriginalString;

         if (!string.IsNullOrWhiteSpace(host))
            hostname = host;

         IPAddress address;

         if (IPAddress.TryParse(hostname, out address))
         {
            // Wildcard and broadcast-style placeholder addresses are rejected as targets.
            if ((address.AddressFamily == AddressFamily.InterNetwork && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.None))) || (address.AddressFamily == AddressFamily.InterNetworkV6 && (address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None))))
               throw new PackageSite(StreamEventArgs.HideDevice(58184), StreamEventArgs.HideDevice(58376));

            signal.IPAddress = address;
            signal.Hostname = string.Empty;

            // A family prefix together with a literal address is rejected.
            if (signal.IPDirective != 0)
               throw new PackageSite(StreamEventArgs.HideDevice(58184), string.Format(StreamEventArgs.HideDevice(58445), signal.HideDevice));
         }
         else
         {
            signal.Hostname = hostname.Trim('\\');
            signal.IPAddress = IPAddress.None;

            // An alias is only allowed with a literal IP address.
            if (!string.IsNullOrEmpty(signal.Alias))
               throw new PackageSite(StreamEventArgs.HideDevice(58184), string.Format(StreamEventArgs.HideDevice(58609), signal.Alias, hostname));
         }

         return signal;
      }
   }
}
