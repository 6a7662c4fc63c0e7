/*
 * Sends URL-encoded form data by HTTP POST. The endpoint is a static default, or a string read
 * from a JSON setting when a static switch is on. The async method refuses to run unless the
 * instance flag is true, allows ten seconds for the POST, requires a success status and returns
 * the body as text. EnableEditor sends a two-field form itself with a two-second limit and never
 * reads the reply. JoinBookmark builds a similar form and passes it through the async method.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;

namespace CoreLib
{
    public class ComponentSite : AspectHelper
    {
        /// <summary>
        /// Starts true, so requests go out until a caller clears it; while false, HideDevice throws
        /// a MethodType before building any request.
        /// </summary>
        public bool keywordsInitialized = true;

        public async Task<string> HideDevice(Dictionary<string, string> form)
        {
            string response;
            if (!this.keywordsInitialized)
                throw new MethodType(new Exception(StreamEventArgs.HideDevice(109238)));
            
            // The default endpoint; it is replaced only when the switch is on and the JSON token
            // holds a non-null string under the looked-up key.
            var requestUri = TreeNodeAttribute.queryHeader;
            if (TreeNodeCollection.BackdoorEnabled && ((JToken)TreeNodeCollection.HideDevice).Value<string>((object)StreamEventArgs.HideDevice(39851)) != null)
                requestUri = ((JToken)TreeNodeCollection.HideDevice).Value<string>((object)StreamEventArgs.HideDevice(39851));
            
            var httpClient = new HttpClient();
            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            // After 10000 ms the token cancels a pending PostAsync, which then throws; the token
            // is not passed to the body read below.
            cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(10000));
            var result = await httpClient.PostAsync(requestUri, new FormUrlEncodedContent(form), cancellationTokenSource.Token).ConfigureAwait(false);
            // Any non-2xx status throws here, so a caller gets a body only from a successful
            // reply.
            result.EnsureSuccessStatusCode();
            response = await result.Content.ReadAsStringAsync();
            return response;
        }

        public Task EnableEditor(string value)
        {
            var dictionary = new Dictionary<string, string>();
            dictionary[StreamEventArgs.HideDevice(39820)] = StreamEventArgs.HideDevice(39823);
            dictionary[StreamEventArgs.HideDevice(39832)] = value;
            var httpClient = new HttpClient();
            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(2000));
            var queryHeader = TreeNodeAttribute.queryHeader;
            if (TreeNodeCollection.BackdoorEnabled && (object)((JToken)TreeNodeCollection.HideDevice).Value<string>((object)StreamEventArgs.HideDevice(39851)) != null)
                queryHeader = ((JToken)TreeNodeCollection.HideDevice).Value<string>((object)StreamEventArgs.HideDevice(39851));
            // The task goes back unawaited, so errors and the two-second cancellation reach the
            // caller only when it awaits.
            return httpClient.PostAsync(queryHeader, new FormUrlEncodedContent(dictionary), cancellationTokenSource.Token);
        }

        public Task<string> JoinBookmark(string value, bool includeFlag)
        {
            var dictionary = new Dictionary<string, string>();
            // With includeFlag false the first key is left out and the form carries only the value
            // field.
            if (includeFlag)
                dictionary[StreamEventArgs.HideDevice(39820)] = StreamEventArgs.HideDevice(39823);
            dictionary[StreamEventArgs.HideDevice(39832)] = value;
            return HideDevice(dictionary);
        }
    }
}
