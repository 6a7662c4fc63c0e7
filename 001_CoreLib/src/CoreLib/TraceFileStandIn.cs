using System;
using System.Threading.Tasks;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
    /// <summary>
    /// Stand-in: saving and loading a session as a .pp2 trace file through the session store is
    /// not written yet (the trace-file work); both say so when called. The engine calls them as
    /// members of its store.
    /// </summary>
    internal static class TraceFileStandIn
    {
        public static Task<byte[]> SavePP2(this BitmapHelper store, string sessionID, DateTime start, DateTime end, int maxSampleCount, bool isLimitedTrial) => throw new NotImplementedException("PP2 export from the session store");

        public static Task<ISessionSnapshot> LoadPP2(this BitmapHelper store, byte[] fileBytes, int numOfSamples, ProgressInfo progress, bool importToDB, string newSessionID, string targetDescription) => throw new NotImplementedException("PP2 import into the session store");
    }
}
