/*
 * Wraps a named system semaphore for locking, but falls back to a lock that does nothing when
 * named semaphores are not usable. The static constructor decides this once. It gives up when
 * either of two PackageStack flags is set or when probing for an existing semaphore throws;
 * otherwise it turns support on. Without support no semaphore is created: waits succeed at once,
 * and release and dispose do nothing through their null-conditional calls.
 */
using CoreLib;
using System;
using System.Threading;

namespace CoreLib
{
    public class NodeHelper : IDisposable
    {
        private static readonly bool semaphoreSupportedCore;
        private readonly Semaphore _semaphore;
        static NodeHelper()
        {
            if (PackageStack.ExtractEditor || PackageStack.UnregisterServer)
            {
                semaphoreSupportedCore = false;
                return;
            }
            try
            {
                // Only whether this probe throws matters; a semaphore that is found under the
                // probe name is closed at once.
                if (Semaphore.TryOpenExisting(StreamEventArgs.HideDevice(57372), out var s))
                {
                    s.Dispose();
                }
                semaphoreSupportedCore = true;
            }
            catch
            {
                semaphoreSupportedCore = false;
            }
        }

        private NodeHelper(Semaphore semaphore)
        {
            _semaphore = semaphore;
        }

        public NodeHelper(int initialCount, int maximumCount, string name)
        {
            if (semaphoreSupportedCore)
            {
                _semaphore = new Semaphore(initialCount, maximumCount, name);
            }
        }

        public bool HideDevice(int millisecondsTimeout)
        {
            return !semaphoreSupportedCore || _semaphore.WaitOne(millisecondsTimeout);
        }

        public static bool JoinBookmark(string name, out NodeHelper locker)
        {
            if (semaphoreSupportedCore)
            {
                if (Semaphore.TryOpenExisting(name, out var s))
                {
                    locker = new NodeHelper(s);
                    return true;
                }
            }
            else
            {
                // Without support, opening always succeeds with a wrapper built from
                // ClientStream.keywordsInitialized, so callers still receive a locker.
                locker = new NodeHelper(ClientStream.keywordsInitialized);
                return true;
            }
            locker = null;
            return false;
        }

        public void Dispose()
        {
            _semaphore?.Dispose();
        }

        public void EnableEditor()
        {
            _semaphore?.Release();
        }
    }
}
