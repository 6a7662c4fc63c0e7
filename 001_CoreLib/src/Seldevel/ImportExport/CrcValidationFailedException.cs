/*
 * Exception that picks one of two fixed messages depending on whether a CRC was present, and keeps
 * that flag in HasCrc for handlers.
 */
using System;
using CoreLib;
using Seldevel.Interfaces;

namespace Seldevel.ImportExport
{
    public class CrcValidationFailedException : Exception
    {
        public bool HasCrc { get; private set; }

        public CrcValidationFailedException(bool hasCrc) : base(ToCrcExceptionMessage(hasCrc))
        {
            HasCrc = hasCrc;
        }

        public static string ToCrcExceptionMessage(bool hasCrc)
        {
            return hasCrc
               ? StreamEventArgs.HideDevice(44864)
               : StreamEventArgs.HideDevice(44757);
        }
    }
}
