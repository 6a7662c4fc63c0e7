/*
 * Extension methods on ISessionSnapshot that choose one of three status texts. The choice depends
 * on the session's state and on whether its original target names a host. HideDevice returns only
 * the host flag from that choice, and the one-argument JoinBookmark returns only the text.
 */
using MacAddressVendorLookup;
using Zeroconf;
using static Seldevel.Persistence.SessionPersistenceUpdateType;
using System.IO.Compression;

namespace CoreLib
{
    public static class VectorService
    {
        #region Public And Private Methods

        public static bool HideDevice(this Seldevel.Persistence.ISessionSnapshot id)
        {
            bool hasHostname = false;
            id.JoinBookmark(out hasHostname);
            return hasHostname;
        }
        public static string JoinBookmark(this Seldevel.Persistence.ISessionSnapshot id)
        {
            bool hasHostname;
            return id.JoinBookmark(out hasHostname);
        }

        public static string JoinBookmark(this Seldevel.Persistence.ISessionSnapshot id, out bool hasHostname)
        {
            // A Pause state or an unset (default) state leads to one of two texts, chosen by
            // hostname. Any other state gives the third text, with the flag set to false.
            if (id.State == Seldevel.Persistence.SessionState.Pause ||
                id.State == default(Seldevel.Persistence.SessionState))
            {
                // OriginalTarget is parsed again on each call; a null or empty Hostname counts as
                // having no host.
                if (string.IsNullOrEmpty(EditorAttribute.ExtractEditor(id.OriginalTarget).Hostname))
                {
                    hasHostname = false;
                    return StreamEventArgs.HideDevice(34298);
                }
                else
                {
                    hasHostname = true;
                    return StreamEventArgs.HideDevice(34283);
                }
            }
            hasHostname = false;
            return StreamEventArgs.HideDevice(34337);
        }

        #endregion
    }
}
