/*
 * Holds a sentinel's name, IDs, online flag and security key for the client side, built field by
 * field from a MagHubShared.SentinelInfo.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class ClientSentinelInfo : IClientSentinelInfo
      {
          public ClientSentinelInfo()
          {
          }

                     public string Name { get; set; }

        public long ID { get; set; }

        public string UniqueID { get; set; }

        public bool IsOnline { get; set; }

        public string SecurityKey { get; set; }

        /// <summary>
        /// Copies ID, IsOnline, Name, SecurityKey and UniqueID; a null s throws
        /// NullReferenceException.
        /// </summary>
        public static ClientSentinelInfo FromSentinelInfo(MagHubShared.SentinelInfo s)
        {
            return new ClientSentinelInfo
            {
                ID = s.ID,
                IsOnline = s.IsOnline,
                Name = s.Name,
                SecurityKey = s.SecurityKey,
                UniqueID = s.UniqueID
            };
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy; every field is a string, long or bool, so the copy
        /// shares no mutable state with the original.
        /// </summary>
        public ClientSentinelInfo Clone()
        {
            return (ClientSentinelInfo)this.MemberwiseClone();
        }
    }

     
}
