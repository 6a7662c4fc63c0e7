/*
 * Holds twelve shared strings. Each is looked up once through StreamEventArgs.HideDevice when the
 * class is first used. Because the fields are static readonly, later reads return the same string
 * without repeating the lookup.
 */
namespace CoreLib
{
    public static class TreeNodeAttribute
    {
        public static readonly string keywordsInitialized = StreamEventArgs.HideDevice(56334);
        public static readonly string currentData = StreamEventArgs.HideDevice(56389);
        public static readonly string logID = StreamEventArgs.HideDevice(56470);
        public static readonly string queryHeader = StreamEventArgs.HideDevice(56535);
        public static readonly string handlerHandle = StreamEventArgs.HideDevice(56608);
        public static readonly string currentAddress = StreamEventArgs.HideDevice(56754);
        public static readonly string versionCount = StreamEventArgs.HideDevice(56890);
        public static readonly string idLength = StreamEventArgs.HideDevice(56955);
        public static readonly string lastReason = StreamEventArgs.HideDevice(57036);
        public static readonly string lockMap = StreamEventArgs.HideDevice(57119);
        public static readonly string lockEnabled = StreamEventArgs.HideDevice(57198);
        public static readonly string filterDisposed= StreamEventArgs.HideDevice(57283);
    }
}
