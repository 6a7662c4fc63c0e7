/*
 * Alert action that sends an HTTP request built from templated settings; query values in the
 * address and, for methods other than GET, the body are rendered before sending. PerformAction
 * only builds and enqueues a request. A long-running servicer started by PerformStart sends queued
 * requests one at a time in order, retrying the front one after RetrySeconds until it is sent.
 * PerformStop cancels and signals both events so the servicer exits, while PerformTestAlert
 * bypasses the queue and returns the response text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Common;
using MetaUI;

namespace Seldevel.Alerts.Actions {
  public class WebRestCall : AlertAction {
    public override string TypeID { get { return "WebRestCall"; } }
    public override string TypeName { get { return TextResources.Alerts_WebRestCallTypeName; } }

    [Setting("https://api.rest-dummy.test/?hostname={{Host.PreferredName}}", ProductOS.NotSpecified, isEditable: true)]
    public string RestAddress { get; set; }

    [Setting("GET", ProductOS.NotSpecified, isEditable: true)]
    public string RestMethod { get; set; }

    [Setting("Form", ProductOS.NotSpecified, isEditable: true)]
    public string RestDataType { get; set; }

    [Setting("example_only=true\ntarget_description={{Host.FullDisplayName}}\nmessage=Alert on {{DestinationHost.PreferredName}}!", ProductOS.NotSpecified, isEditable: true)]
    public string Body { get; set; }

    [Setting("60", ProductOS.NotSpecified, isEditable: true)]
    public int RetrySeconds { get; set; }

    [Setting("true", ProductOS.NotSpecified, isEditable: true)]
    public bool DiscardDuplicateFailures { get; set; }

    /// <summary>
    /// Created in PerformStart, so PerformAction must not run before it; the servicer peeks and
    /// only dequeues after a successful send.
    /// </summary>
    ConcurrentQueue<RestRequestIem> _restRequestQueue;

    /// <summary>
    /// Manual-reset so it stays signalled while items may remain; the servicer resets it only after
    /// finding the queue empty.
    /// </summary>
    ManualResetEvent _waitEvent = new ManualResetEvent(false);
    /// <summary>
    /// Waited on with a RetrySeconds timeout after a failed send; PerformStop sets it to end that
    /// wait early.
    /// </summary>
    AutoResetEvent _retryEvent = new AutoResetEvent(false);
    CancellationTokenSource _cancelToken = new CancellationTokenSource();

    public override string PerformTestAlert() {
      string retVal;
      try {
        // Runs the request on the thread pool and blocks for it; on failure the innermost
        // exception's message becomes the return value.
        retVal = Task.Run(async () => {
          RestRequestIem restRequestItem = this.CreateRestRequestItem();
          return await this.PerformRestRequest(restRequestItem);
        }).GetAwaiter().GetResult();
      }
      catch (Exception ex) {
        while (ex.InnerException != null)
          ex = ex.InnerException;

        retVal = ex.Message;
      }

      // A 1500-character result returns its first 1000 characters plus "(...)".
      if (retVal.Length > 1000)
        retVal = retVal.Substring(0, 1000) + @"(...)";

      return retVal;
    }

    private RestRequestIem CreateRestRequestItem() {
      var uriBuilder = new UriBuilder(RestAddress);
      // Elements are split on '&'; empty ones, as in "a=1&&b=2", are skipped and '&' goes only
      // between kept elements.
      string[] queryElements = uriBuilder.Query.TrimStart(new char[] { '?' }).Split(new char[] { '&' });

      StringBuilder query = new StringBuilder();

      // Note we cannot just set uriBuilder.Query to the query string or else we'll have the issue 
      // where any value with a [ or ] in it will get an additional %5B and %5D.
      foreach (string queryElement in queryElements) {
        if (!string.IsNullOrEmpty(queryElement)) {
          int charIndex = queryElement.IndexOf('=');

          if (query.Length > 0)
            query.Append(@"&");

          // Only values after an '=' at index 1 or later are rendered; elements without '=' or
          // with a leading '=' are copied unchanged, and keys are never rendered.
          if (charIndex > 0) {
            // Unescaped first so the renderer sees plain text, then the rendered result is escaped
            // again for the URL.
            string queryValue = Uri.UnescapeDataString(queryElement.Substring(charIndex + 1));
            queryValue = Uri.EscapeDataString(this.RenderTemplate(queryValue, null, null, false));

            query.Append(queryElement.Substring(0, charIndex) + @"=" + queryValue);
          }
          else
            query.Append(queryElement);
        }
      }

      uriBuilder.Query = query.ToString();
      string address = uriBuilder.ToString();

      HttpContent data = null;

      // Comparisons are case-sensitive, so "get" still builds a body; a null or empty RestDataType
      // means Form, and an unknown value becomes the media type itself.
      if (!string.Equals(RestMethod, @"GET")) {
        if (string.IsNullOrEmpty(RestDataType) || string.Equals(RestDataType, @"Form"))
          data = this.BodyAsFormContent(this.Body);
        else if (string.Equals(RestDataType, @"Json"))
          data = this.BodyAsJson(this.Body);
        else if (string.Equals(RestDataType, @"XML"))
          data = this.BodyAsXML(this.Body);
        else if (string.Equals(RestDataType, @"Text"))
          data = this.BodyAsStringType(this.Body, @"text/plain");
        else if (string.Equals(RestDataType, @"JavaScript"))
          data = this.BodyAsStringType(this.Body, @"application/javascript");
        else
          data = this.BodyAsStringType(this.Body, RestDataType);
      }

      return new RestRequestIem() { Address = address, Data = data };
    }

    private async Task<string> PerformRestRequest(RestRequestIem restRequestItem) {
      HttpResponseMessage resp;
      {
        HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(this.RestMethod), restRequestItem.Address);
        string userInfo = new Uri(restRequestItem.Address).UserInfo;
        // User info in the address becomes a Basic header; "user:pw" is sent as "dXNlcjpwdw==".
        if (!string.IsNullOrEmpty(userInfo)) {
          string val = Convert.ToBase64String(Encoding.ASCII.GetBytes(userInfo));
          req.Headers.Authorization = new AuthenticationHeaderValue(@"Basic", val);
        }

        if (restRequestItem.Data != null)
          req.Content = restRequestItem.Data;

        // A new HttpClient is made per request; an error status does not throw, so only send
        // failures reach the servicer's retry.
        resp = await new HttpClient(new HttpClientHandler()) { }.SendAsync(req);
      }

      // Yields text like "Status Code: 404 NotFound" followed by two newlines and the response
      // body.
      string retVal = string.Format("Status Code: {0} {1}{2}{2}", (int)resp.StatusCode, resp.StatusCode.ToString(), Environment.NewLine, Environment.NewLine);

      try {
        retVal = retVal + await resp.Content.ReadAsStringAsync();
      }
      catch (Exception ex) {
        retVal = retVal + string.Format(@"Failed to get response; {0}", ex.Message);
      }

      return retVal;
    }

    /// <summary>
    /// Takes an input text, and will convert it into a dictionary where each key-value pair is on its own line separeted by an equal (=) sign.
    /// </summary>
    /// <param name="body">The input string to convert.</param>
    /// <returns>A FormUrlEncodedContent object filled with the details from the input body.</returns>
    public FormUrlEncodedContent BodyAsFormContent(string body) {
      Dictionary<string, string> dictionary = new Dictionary<string, string>();

      // Blank lines are dropped; a trailing '\r' from CRLF text stays on the value because values
      // are not trimmed.
      foreach (string kvp in body.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
        if (!string.IsNullOrEmpty(kvp.Trim())) {
          // Splits on the first '=' only: "a=b=c" gives key a and value "b=c", and "key=" maps to
          // an empty string. Keys are trimmed and a repeated key keeps its last value.
          string[] keyValue = kvp.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
          if (keyValue.Length == 2) {
            if (keyValue[1].Contains(@"{{"))
              dictionary[keyValue[0].Trim()] = this.RenderTemplate(keyValue[1], null, null, false);
            else
              dictionary[keyValue[0].Trim()] = keyValue[1];
          }
          else
            dictionary[keyValue[0].Trim()] = @"";
        }
      }
      return new FormUrlEncodedContent(dictionary);
    }

    /// <summary>
    /// Renders the value in the passed params as a tempate content.
    /// </summary>
    /// <param name="input">The json to search for and render as a tempate if need be.</param>
    private void RenderJsonAsTemplates(Newtonsoft.Json.Linq.JToken input) {
      // Iterating a JProperty yields its value, so arrays and objects recurse through the
      // property; a string is rendered only when it is a property value, not a bare array element.
      foreach (Newtonsoft.Json.Linq.JToken child in input) {
        if (child is JProperty) {
          JProperty jTokenParam = (JProperty)child;
          if (jTokenParam.Value.Type == JTokenType.String && jTokenParam.Value.ToString().Contains(@"{{")) {
            jTokenParam.Value = new JValue(this.RenderTemplate(jTokenParam.Value.ToString(), null, null, false));
          }
          else if (jTokenParam.Value.Type == JTokenType.Array) {
            RenderJsonAsTemplates(jTokenParam);
          }
          else if (jTokenParam.Value.Type == JTokenType.Object) {
            RenderJsonAsTemplates(jTokenParam);
          }
        }
        else if (child != null) {
          RenderJsonAsTemplates(child);
        }
      }
    }

    /// <summary>
    /// JObject.Parse needs an object at the top level, so an array or malformed text throws; the
    /// edited tree is reserialized without indentation.
    /// </summary>
    public StringContent BodyAsJson(string body) {
      // Parse Json.
      var json = JObject.Parse(body);


      RenderJsonAsTemplates(json);

      return new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
    }

    public StringContent BodyAsXML(string body) {
      // Parse XML.
      var reader = new MemoryStream(UTF8Encoding.UTF8.GetBytes(body));
      var xmlDoc = new XmlDocument() { XmlResolver = null };
      // DTDs are prohibited and no resolver is set, so a body with a DOCTYPE throws instead of
      // loading.
      xmlDoc.Load(XmlReader.Create(reader, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
      XPathNavigator proc = xmlDoc.CreateNavigator();

      // Render any template text in the document.
      foreach (XPathNavigator nav in proc.Select("//text()")) {
        if (nav.Value?.Contains(@"{{") ?? false) {
          nav.SetValue(RenderTemplate(nav.Value, null, null, false));
        }
      }

      // Attributes are not text nodes, so each element with attributes is walked separately with a
      // clone, leaving the selection's navigator in place.
      foreach (XPathNavigator wayold in proc.Select("//*[(@*)]")) {
        if (wayold.HasAttributes) {
          XPathNavigator older = wayold.Clone();
          bool gotOlder = older.MoveToFirstAttribute();
          while (true) {
            if (older.Value?.Contains(@"{{") ?? false) {
              older.SetValue(RenderTemplate(older.Value, null, null, false));
            }

            if (!older.MoveToNextAttribute())
              break;
          }
        }
      }

      return new StringContent(proc.OuterXml, Encoding.UTF8, "application/xml");
    }

    /// <summary>
    /// Renders only when the body contains "{{", then sends it as UTF-8 with the given media type.
    /// </summary>
    public StringContent BodyAsStringType(string body, string type) {
      if (body.Contains(@"{{"))
        body = this.RenderTemplate(body, null, null, false);

      return new StringContent(body, Encoding.UTF8, type);
    }

    /// <summary>
    /// Cancellation is checked only after the wait event fires, which is why PerformStop sets that
    /// event.
    /// </summary>
    private void RestCallServicer(CancellationToken cancelToken) {
      while (true) {
        this._waitEvent.WaitOne();

        if (cancelToken.IsCancellationRequested)
          return;

        RestRequestIem restRequestItem;
        // When the queue is empty, the event is reset so the loop sleeps instead of spinning. An
        // item queued between TryPeek and Reset sets the event again.
        if (!this._restRequestQueue.TryPeek(out restRequestItem)) {
          this._waitEvent.Reset();
          if (!this._restRequestQueue.IsEmpty)
            this._waitEvent.Set();
        }
        else {
          try {
            // Blocks until the send finishes; a failing item stays at the front, holding back
            // later ones until a retry succeeds or PerformStop runs.
            this.PerformRestRequest(restRequestItem).Wait();
            this._restRequestQueue.TryDequeue(out restRequestItem);
          }
          catch (Exception ex) {
            this._retryEvent.WaitOne(TimeSpan.FromSeconds(this.RetrySeconds));
          }
        }
      }
    }

    /// <summary>
    /// State and didChange are ignored, so any call queues a request; with DiscardDuplicateFailures
    /// set, calls made while a request is still queued or retrying are dropped.
    /// </summary>
    public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs) {
      this.LastPerformResultDescription = TextResources.TestAction_Stubbed;


      if (this.DiscardDuplicateFailures) {
        if (!this._restRequestQueue.IsEmpty)
          return;
      }

      var item = this.CreateRestRequestItem();
      this._restRequestQueue.Enqueue(item);
      this._waitEvent.Set();
    }

    protected override void PerformStart() {
      // A fresh queue and token are made on each start; the servicer task is not kept, so
      // PerformStop reaches it only through the token and events.
      this._restRequestQueue = new ConcurrentQueue<RestRequestIem>();
      this._cancelToken = new CancellationTokenSource();
      // The servicer keeps the token it was started with, so one stopped before a restart ends.
      var cancelToken = this._cancelToken.Token;
      var senderThread = Task.Factory.StartNew(() => this.RestCallServicer(cancelToken), TaskCreationOptions.LongRunning);
    }

    protected override void PerformStop() {
      // Cancel before signalling so the woken servicer sees cancellation and returns; a send
      // already in progress finishes first.
      this._cancelToken.Cancel();
      this._waitEvent.Set();
      this._retryEvent.Set();
    }

    private class RestRequestIem {
      public string Address { get; set; }
      public HttpContent Data { get; set; }
    }
  }
}
