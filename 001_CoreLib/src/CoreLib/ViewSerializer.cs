/*
 * Abstract base that holds many string fields for subclasses to fill and turns them into labelled
 * report rows. HideDevice emits label/value pairs in a fixed order. Some rows combine several
 * fields: lastReason with fixed text, lockMap/lockEnabled/filterDisposed,
 * handlerHandle/versionCount/currentAddress/idLength, and optionsPosition/fontInstance. Pairs
 * whose value is null or empty are dropped. JoinBookmark turns each remaining pair into one line
 * through IconOptions.HideDevice. EnableEditor and UnregisterServer let subclasses fill a field
 * from code that may throw, so the field ends up with either the result or a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public abstract class ViewSerializer
    {
        public string keywordsInitialized;
        public string currentData;
        public string logID;
        public string queryHeader;
        public string handlerHandle;
        public string currentAddress;
        public string versionCount;
        public string idLength;
        public string lastReason;
        public string lockMap;
        public string lockEnabled;
        public string filterDisposed;
        public string nextOutput;
        public string propStoreInitialized;
        public string windowID;
        public string containerSet;
        public string categoryCount;
        public string captionToken;
        public string fontInstance;
        public string uriID;
        public string optionsPosition;
        public string valuesInitialized;
        public string nodeInitialized;
        public string childFilter;
        public string timerAvailable;
        public List<string> ajr;

        protected ViewSerializer()
        {
        }

        /// <summary>
        /// Virtual, so subclasses can add or reorder rows. Combined rows are filtered only on their
        /// final text, not on each field inside them.
        /// </summary>
        public virtual List<KeyValuePair<string, string>> HideDevice()
        {
            List<KeyValuePair<string, string>> lastSuccessfulOperation = new List<KeyValuePair<string, string>>();
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46340),
                keywordsInitialized));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46359),
                currentData));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46376),
                logID));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46391),
                queryHeader));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46412),
                BitmapSettings.HideDevice(lastReason, StreamEventArgs.HideDevice(3717))));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46455),
                string.Format(StreamEventArgs.HideDevice(46476), lockMap, lockEnabled, filterDisposed)));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46587),
                string.Format(StreamEventArgs.HideDevice(46614), handlerHandle,
                versionCount, currentAddress, idLength)));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46717),
                propStoreInitialized));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46750),
                windowID));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46773),
                containerSet));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46782),
                categoryCount));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46797),
                captionToken));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46808),
                nextOutput));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46825),
                string.Format(StreamEventArgs.HideDevice(46842), optionsPosition, fontInstance)));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46885),
                uriID));
            // One row for valuesInitialized, then one for nodeInitialized.
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46912),
                valuesInitialized));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(46959),
                nodeInitialized));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(47012),
                childFilter));
            lastSuccessfulOperation.Add(new KeyValuePair<string, string>(StreamEventArgs.HideDevice(47049),
                timerAvailable));
            List<KeyValuePair<string, string>> lastRemoteAddressesArray = lastSuccessfulOperation;
            // The lambda's parameter is the pair, not the field of the same name. For example, a
            // row whose windowID is null is removed here.
            return lastRemoteAddressesArray.Where(keywordsInitialized => !string.IsNullOrEmpty(keywordsInitialized.Value)).ToList();
        }

        /// <summary>
        /// Output keeps HideDevice's order and its filtering, so overriding HideDevice also changes
        /// these lines.
        /// </summary>
        public virtual List<string> JoinBookmark()
        {
            List<KeyValuePair<string, string>> expirationCompletionNotification = HideDevice();
            return expirationCompletionNotification.Select(keywordsInitialized => IconOptions.HideDevice(keywordsInitialized.Key,
                StreamEventArgs.HideDevice(5300), keywordsInitialized.Value)).ToList();
        }

        /// <summary>
        /// Lets a subclass write, for example, EnableEditor(ref windowID, () =&gt; ReadWindow()),
        /// so the field gets either the value or fallback text.
        /// </summary>
        protected void EnableEditor(ref string keywordsInitialized, Func<string> currentData,
            Func<Exception, string> logID = null)
        {
            keywordsInitialized = UnregisterServer(currentData, logID);
        }

        /// <summary>
        /// Never lets an exception escape. If the function throws, the fallback handler's text is
        /// used; if the handler is null or throws too, the original exception's message is used.
        /// </summary>
        protected string UnregisterServer(Func<string> keywordsInitialized, Func<Exception, string> currentData = null)
        {
            try
            {
                return keywordsInitialized();
            }
            catch (Exception ex)
            {
                if (currentData != null)
                {
                    try
                    {
                        // Example: the function throws with message "x" and this handler returns
                        // "n/a", so the result is "n/a"; if the handler also threw, the result
                        // would be "x".
                        return currentData(ex);
                    }
                    catch
                    {
                    }
                }

                return ex.Message;
            }
        }
    }
}
