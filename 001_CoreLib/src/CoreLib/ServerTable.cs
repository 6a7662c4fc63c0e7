/*
 * An exception that wraps an inner exception under a fixed looked-up message and stores the remote
 * type, file and line in its Data dictionary.
 */
using System;

namespace CoreLib
{
    public class ServerTable : Exception
    {
        public ServerTable(Exception innerException, string remoteType, string file, string line) : base(StreamEventArgs.HideDevice(57407), innerException)
        {
            this.Data[StreamEventArgs.HideDevice(57452)] = remoteType;
            this.Data[StreamEventArgs.HideDevice(57477)] = file;
            this.Data[StreamEventArgs.HideDevice(57502)] = line;
        }
    }
}
