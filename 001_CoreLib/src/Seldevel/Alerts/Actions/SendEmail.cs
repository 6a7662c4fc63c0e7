/*
 * Sends an alert email whose subject, HTML body and plain-text body are rendered from Mustache
 * templates. While the HTML and text bodies render, each attach tag reports an AttachToken into a
 * shared list. The list is de-duplicated, and each token becomes an attachment: a PNG graph image
 * or a PP2 data export. Failed attachments append their error text to both bodies, and the email
 * is sent through SmtpUtil. PerformAction hands the action to one lazily created EmailSendQueue
 * shared by every instance, and PerformStop cancels it there. Reflection over
 * AlertTemplateDataSource builds the variable list offered to template editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Seldevel.Common;
using Seldevel.Controller;
using Mustache;
using Seldevel.Licensing;
using Seldevel.Settings;
using Seldevel.Traffic.Daq;
using Utils;
using Newtonsoft.Json.Linq;
using Seldevel.Traffic.MultiCollector;
using MetaUI;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Reflection;
using Seldevel.Utils;
using Seldevel.Rendering;
using NGraphics;
using Seldevel.Localization;
using Seldevel.Alerts.Actions.Rendering;
using CoreLib;
using Seldevel.Model;

namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// Alert action that renders and sends one email per send request, with attachments derived
    /// from tags in its body templates.
    /// </summary>
    public class SendEmail : AlertAction
    {
        /// <summary>
        /// Default window for attach_data when its tag gives no of_last; image tags default to 60
        /// minutes through TimeSpan.FromMinutes in CreateFromToken instead.
        /// </summary>
        public const string DEFAULT_OF_LAST = "60 minutes";
        /// <summary>
        /// Image width in pixels when an image tag has no width parameter; for time graphs it also
        /// sets PlotPointCount.
        /// </summary>
        public const double DEFAULT_IMAGE_WIDTH = 700;
        /// <summary>
        /// Image height when an image tag has no height parameter; trace-only images ignore it and
        /// size themselves.
        /// </summary>
        public const double DEFAULT_TIMEGRAPH_HEIGHT = 200;
        #region Fields

        /// <summary>
        /// Internal so the send queue can reach it; OnQueueComplete sets it back to
        /// DateTime.MinValue.
        /// </summary>
        internal DateTime _nextRetry = DateTime.MinValue;
        /// <summary>
        /// One queue for all SendEmail instances, created on first use by PerformAction or
        /// PerformStop.
        /// </summary>
        internal static Lazy<EmailSendQueue> Servicer = new Lazy<EmailSendQueue>(() => new EmailSendQueue());

        #endregion

        #region Constructors

        public SendEmail()
        {
        }

        #endregion

        #region Properties

        public override string TypeID => "_sys_plugin_send_email";

        public override string TypeName => "Send email";

        // UI options
        [Setting("20", ProductOS.NotSpecified, true)]
        public double RetrySeconds { get; set; }

        /// <summary>
        /// Passed unchanged to SmtpUtil.SendEmail as the recipient and echoed in
        /// LastPerformResultDescription.
        /// </summary>
        [Setting]
        public string SendEmailTo { get; set; }

        /// <summary>
        /// Rendered with no data source and no attach tags, so attach tags here produce no
        /// attachments.
        /// </summary>
        [Setting("{{Host.PreferredName}} Down!", ProductOS.NotSpecified, true)]
        public string EmailSubjectTemplate { get; set; }

        /// <summary>
        /// In the HTML render attach_data writes nothing and only adds a file, while
        /// attach_timegraph writes a CID reference that the img src points at.
        /// </summary>
        [Setting("<h2>Alert \"{{AlertName}}\" fired for {{Host.FullDisplayName}}</h2>\n{{#attach_data '{of_last:\"60 seconds\",samples:100}'}}\n<img src=\"{{#attach_timegraph '{of_last:\"60 seconds\",width:700,height:200}'}}\" /> ", ProductOS.NotSpecified, true)]
        public string EmailBodyTemplate { get; set; }

        /// <summary>
        /// Rendered after IsHtml is set to false; attach tags in it write empty text but still add
        /// attachments.
        /// </summary>
        [Setting(@"Alert ""{{AlertName}}"" fired for {{Host.FullDisplayName}}\n\n{{HistoryData}}", ProductOS.NotSpecified, true)]
        public string EmailTextBodyTemplate { get; set; }

        #endregion

        #region C# Properties

        /// <summary>
        /// Supplies machine and OS details for attach_data; must be assigned before such a token is
        /// processed, or the call throws and the error text lands in the email body.
        /// </summary>
        public delegate void PP2ExportPlatformInfoDelegate(out string machineInfo, out OperatingSystem platform, out string os, out string build);
        /// <summary>
        /// Creates the drawing surface for image attachments; must be assigned before any image
        /// token is processed.
        /// </summary>
        public delegate IImageCanvas CreatePlatformCanvasDelegate(Size size);

        /* C# properties can't be filled in from sqlite, this is a not the best workaround.
         */
        [MetaSettingIgnore]
        public CreatePlatformCanvasDelegate CreatePlatformCanvas { get; set; }

        [MetaSettingIgnore]
        public PP2ExportPlatformInfoDelegate PP2ExportPlatformInfo { get; set; }

        #endregion

        #region Functions

        #region Template rendering
        /// <summary>
        /// Inline Mustache tag that, each time it renders, reports an AttachToken with its parsed
        /// parameters to a callback and writes ReplacementString in place of the tag.
        /// </summary>
        public class AttachTagDefinition : InlineTagDefinition
        {
            public string ReplacementString { get; set; }
            public string TagName { get; }

            private Action<AttachToken> _tagProcessed;

            /// <summary>
            /// The tag name is appended to a pattern prefix from Common to form the tag's match
            /// text.
            /// </summary>
            public AttachTagDefinition(string tagName, Action<AttachToken> tagProcessed) : base(Common.REGEX_SINGLE_WORD + tagName)
            {
                TagName = tagName;
                _tagProcessed = tagProcessed;
            }

            protected override IEnumerable<TagParameter> GetParameters()
            {
                // One optional argument; its empty default lets a bare tag render with an empty
                // parameter dictionary.
                yield return new TagParameter("params") { IsRequired = false, DefaultValue = "" };
            }

            public override void GetText(TextWriter writer, Dictionary<string, object> arguments, Mustache.Scope context)
            {
                // The argument is JSON in single quotes, e.g. '{of_last:"60
                // seconds",samples:100}'; Json.NET accepts the unquoted keys and yields
                // {of_last:"60 seconds", samples:100}, and malformed JSON throws out of the
                // render.
                var json = arguments["params"].ToString();
                var paramsDict = String.IsNullOrWhiteSpace(json) ? new Dictionary<string, object>() : JObject.Parse(json).ToObject<Dictionary<string, object>>();
                // The callback is optional; RenderTemplate's preview passes null, so nothing is
                // collected there.
                _tagProcessed?.Invoke(new AttachToken() { Token = TagName, Params = paramsDict });
                writer.Write(ReplacementString ?? "");
            }



        }
        /// <summary>
        /// Builds a compiler that knows the four attach tags; reads the Collector field for file
        /// names, so Collector must be set before it is called.
        /// </summary>
        private FormatCompiler CreateAttachmentFormatCompiler(bool isHtml, Action<AttachToken> attachmentTokenFound = null)
        {
            var formatCompiler = new FormatCompiler();


            var attachDefs = new[] {
                new AttachTagDefinition("attach_data", attachmentTokenFound),
                new AttachTagDefinition("attach_screenshot", attachmentTokenFound),
                new AttachTagDefinition("attach_tracegraph", attachmentTokenFound),
                new AttachTagDefinition("attach_timegraph", attachmentTokenFound) }.ToList();
            // In HTML the image tags get replacement text, a CID-prefixed reference to their
            // attachment file name for an img source. attach_data renders empty: its file is
            // only attached.
            if (isHtml)
            {
                // attach_data is skipped because a data file has no inline form.
                foreach (var attachDef in attachDefs.Where(a => a.TagName != "attach_data"))
                {
                    var fileName = AlertAction.GetAttachmentFilename(Collector, attachDef.TagName);
                    // Name comes from GetAttachmentFilename, the same helper CreateFromToken uses
                    // when it builds the attachment, so the img source and the attached file name
                    // are derived alike.
                    attachDef.ReplacementString = $"{Common.CID_PREFIX}{fileName.EnableEditor()}";
                }
            }

            attachDefs.ForEach(a => formatCompiler.RegisterTag(a, true));

            return formatCompiler;
        }
        /// <summary>
        /// Renders a template for a given session and host without collecting attachments; it sets
        /// the Collector and Host fields as a side effect.
        /// </summary>
        public string RenderTemplate(string template, string sessionID, int hostID, bool isHtml, bool allowParsingFailure)
        {
            var collectorID = PingServer.GetCollectorIDBySessionID(sessionID);
            // The collector must resolve as a DirectorySet for the GetHost call below.
            Collector = PingServer.GetCollectorByID(collectorID) as DirectorySet;
            Host = Collector.GetHost(hostID);
            var formatCompiler = CreateAttachmentFormatCompiler(isHtml, null);

            return RenderTemplate(template, null, formatCompiler, false);
        }

        #endregion

        /// <summary>
        /// Renders subject, HTML body and text body in that order, turns the collected attach
        /// tokens into attachments, then sends.
        /// </summary>
        async Task DoSendEmailTask(IPingServer pingServer, ILicenseService licenseService, IAlertSystem alertSystem)
        {

            // Both body renders append to this one list through their callbacks.
            var attachTokens = new List<AttachToken>();
            void tokenClosure(AttachToken token) => attachTokens.Add(token);

            var templateDataSource = CreateDefaultTemplateDataSource();
            AlertConditionConfig alertAlertConditionConfig = Alert.Condition.GetConfig();
            var emailAlertTemplateDataSource = EmailAlertTemplateDataSource.Create(templateDataSource, alertAlertConditionConfig);
            // Subject uses no data source and no attach compiler.
            var eSubject = RenderTemplate(EmailSubjectTemplate, null, null, true);

            var attachmentFormatCompiler = CreateAttachmentFormatCompiler(true, tokenClosure);

            var eBodyHtml = RenderTemplate(EmailBodyTemplate, emailAlertTemplateDataSource, attachmentFormatCompiler, false);

            void tokenClosure2(AttachToken token) => attachTokens.Add(token);
            var attachmentFormatCompiler2 = CreateAttachmentFormatCompiler(false, tokenClosure2);

            // The same data source serves both bodies; switching it to text mode here affects
            // everything rendered after.
            emailAlertTemplateDataSource.IsHtml = false;
            var eBodyText = RenderTemplate(EmailTextBodyTemplate, emailAlertTemplateDataSource, attachmentFormatCompiler2, false);
            


            // Removes repeats so a tag used twice, or in both bodies with equal parameters, yields
            // one attachment; e.g. attach_timegraph with {of_last:"5 minutes"} in both bodies
            // produces one PNG.
            attachTokens = attachTokens.Distinct(new AttachTokenComparer()).ToList();
            var attachments = new List<SmtpAttachment>();

            foreach (var attachToken in attachTokens)
            {
                try
                {
                    // Returns null for token names it does not handle; those are skipped.
                    var attachment = CreateFromToken(attachToken, pingServer,  licenseService, emailAlertTemplateDataSource);
                    if (attachment != null)
                        attachments.Add(attachment);
                }
                catch (Exception ex)
                {
                    // Keeps the innermost message, then appends it to both bodies under the token
                    // name so the email still goes out without that attachment.
                    while (ex != null && ex.InnerException != null)
                        ex = ex.InnerException;

                    eBodyText = eBodyText + "--" + attachToken.Token + ": " + ex.Message;
                    eBodyHtml = eBodyHtml + "--" + attachToken.Token + ": " + ex.Message + "--";
                }

            }


            // Awaited, so send failures surface to whoever awaits this task.
            await SmtpUtil.SendEmail(alertSystem.EmailSettings, SendEmailTo, eSubject, eBodyText, eBodyHtml, attachments);

        }



        /// <summary>
        /// Maps one attach token to an attachment: the three image tags to a rendered PNG,
        /// attach_data to a PP2 export stream.
        /// </summary>
        SmtpAttachment CreateFromToken(AttachToken attachToken, IPingServer pingServer, ILicenseService licenseService, AlertTemplateDataSource templateDataSource)
        {

            if (attachToken.Token == "attach_screenshot" || attachToken.Token == "attach_timegraph" || attachToken.Token == "attach_tracegraph")
            {
                // An image window runs from of_last before the end of the data range set in
                // GetScreenshot, 60 minutes when absent.
                var ofLast = TimeSpan.FromMinutes(60);
                if (attachToken.Params.TryGetValue("of_last", out var _ofLast))
                    ofLast = TimeSpanParser.TimeSpanFromString(_ofLast.ToString());

                double sizeWidth = DEFAULT_IMAGE_WIDTH;
                double sizeHeight = DEFAULT_TIMEGRAPH_HEIGHT;
                if (attachToken.Params.TryGetValue("width", out var _sizeWidth))
                    sizeWidth = Convert.ToDouble(_sizeWidth);

                if (attachToken.Params.TryGetValue("height", out var _sizeHeight))
                    sizeHeight = Convert.ToDouble(_sizeHeight);



                // attach_screenshot asks for both graphs, attach_timegraph for the time graph only
                // and attach_tracegraph for the trace graph only.
                var timegraph = attachToken.Token == "attach_screenshot" || attachToken.Token == "attach_timegraph";
                var tracegraph = attachToken.Token == "attach_screenshot" || attachToken.Token == "attach_tracegraph";

                var fileName = GetAttachmentFilename(templateDataSource.Collector, attachToken.Token);

                return GetScreenshot(ofLast, sizeWidth, sizeHeight, pingServer, licenseService, templateDataSource, timegraph, tracegraph, fileName);


            }
            else if (attachToken.Token == "attach_data")
            {
                PP2ExportPlatformInfo(out var machineInfo, out var platform, out string os, out string build);
                var isFree = licenseService.GetCurrent().IsFreeMode();
                if (!isFree)
                    machineInfo = string.Empty; // Don't include this in non-free versions of the registered app.

                // When the tag gives no samples value, -1 is passed to SavePP2.
                var traceCount = -1;
                // JSON integers arrive as 64-bit values; Convert.ToInt32 narrows them, e.g.
                // samples:100 gives 100.
                if (attachToken.Params.TryGetValue("samples", out var _samples))
                    traceCount = Convert.ToInt32(_samples);

                if (!attachToken.Params.TryGetValue("of_last", out var _ofLast))
                    _ofLast = DEFAULT_OF_LAST;

                // The export window is anchored to the collector's data, not the clock: with data
                // ending at 12:00 and of_last "60 minutes", it covers 11:00 to 12:00.
                var effectiveRange = templateDataSource.Collector.GetDataTemporals();

                var ofLast = TimeSpanParser.TimeSpanFromString(_ofLast.ToString());
                var savePeriod = new AspectEditor { End = effectiveRange.End.Ticks, Start = (effectiveRange.End - ofLast).Ticks };
                var fileName = GetAttachmentFilename(templateDataSource.Collector, attachToken.Token);
                var pointStream = new System.IO.MemoryStream();
                // Blocks on the export task; both bounds are treated as UTC ticks.
                var pp2 = pingServer.SavePP2(templateDataSource.Collector.CollectorID, new DateTime(savePeriod.Start, DateTimeKind.Utc), new DateTime(savePeriod.End, DateTimeKind.Utc), traceCount, licenseService.GetCurrent()).Result;
                pointStream.Write(pp2, 0, pp2.Length);
                // Rewound so the mail code reads the export from the start.
                pointStream.Position = 0;
                return new SmtpAttachment { FileName = fileName, DataStream = pointStream };
            }
            return null;

        }
        /// <summary>
        /// Builds a view stack over the collector, sets every period to ofLast ending at the newest
        /// data, draws the requested graphs onto a platform canvas and returns the PNG as an
        /// attachment.
        /// </summary>
        SmtpAttachment GetScreenshot(TimeSpan ofLast, double sizeWidth, double sizeHeight, IPingServer pingServer, ILicenseService licenseService, AlertTemplateDataSource templateDataSource, bool includeTimegraph, bool includeTracegraph, string fileName)
        {
            
            // Blocks on both async calls, since this method is synchronous.
            var statDefs = pingServer.GetAllHostStatDefs().GetAwaiter().GetResult();
            var isMagnetoEnabled = pingServer.IsMagnetoEnabledAsync().GetAwaiter().GetResult(); // Just call to get the cached state 

            var statDefControl = new StoreSite(statDefs);
            var settings = ReferenceSite.JoinBookmark(TextFileOptions.None, licenseService.GetCurrent().EffectiveMode, null);
            settings.StatDefs = statDefControl;

            var displaySettings = DisplaySettings.GetDefaults();
            var configStack = new ConfigStack(pingServer,
                licenseService,
                displaySettings,
                new GeneralSettings(),
                settings,
                new MenuAttribute((action, _) => action.Invoke()));
            // Engine errors raised while building views are forwarded to TriggerContextException.
            configStack.EngineException += (ex) => TriggerContextException(ex);
            configStack.JoinWindow(templateDataSource.Collector, false);

            // The returned range supplies the right edge and the oldest and newest trace bounds
            // for all periods below.
            var range = configStack.FreeToolbox();
            configStack.WorkingSetSource.DefaultFocusPeriod = ofLast;
            configStack.WorkingSetSource.FocusPeriod = ofLast;
            configStack.WorkingSetSource.TimeGraphPeriod = ofLast;
            configStack.WorkingSetSource.TimeGraphRightTime = range.End;

            configStack.WorkingSetSource.MostRecentTrace = range.End;
            configStack.WorkingSetSource.OldestTrace = range.Start;

            ClientSet graphViewModel = null;
            DialogTree multiGraphViewModel = null;

            try
            {
                if (includeTimegraph)
                {
                    graphViewModel = configStack.DisableDevice(templateDataSource.Host);
                    // One plotted point per pixel of width, e.g. 700 points for the default
                    // 700-pixel image.
                    graphViewModel.PlotPointCount = (int)sizeWidth;
                    
                    // We want all host samples, not ones borrowed from other hosts.
                    graphViewModel.CleanMemory(true); 
                }
                if (includeTracegraph)
                {
                    multiGraphViewModel = configStack.TraceGraphViewModel;
                    // Refreshes the trace graph at the newest data time so it reflects the same
                    // moment as the time graph.
                    multiGraphViewModel.RefreshNow( range.End);
                }

                // multiGraphViewModel is still null when only a time graph was asked for.
                var graphRenderer = new ClientEditor(multiGraphViewModel, configStack.DriveGroup, displaySettings);

                IImageCanvas canvas = null;
                System.IO.MemoryStream stream;
                // The renderer lays out the combined image and calls back for a canvas of its
                // chosen size; drawing at twice the pixels, e.g. 700 by 200 gives a 1400 by 400
                // canvas scaled by 2.
                if (includeTimegraph & includeTracegraph)
                {
                    graphRenderer.CheckDirectory(sizeWidth, sizeHeight, settings, null, (w, h) =>
                    {
                        var pixelRatio = 2;
                        canvas = CreatePlatformCanvas(new Size(w * pixelRatio, h * pixelRatio));
                        canvas.Scale(pixelRatio);
                        return canvas;
                    });
                }
                else if (includeTracegraph)
                {
                    // Height comes from the renderer, not the height parameter.
                    var size = new Size(sizeWidth, graphRenderer.RebuildDockingPane());
                    canvas = CreatePlatformCanvas(size);
                    graphRenderer.CheckSymbol(canvas, size, settings, null);
                }
                else if (includeTimegraph)
                {
                    var size = new Size(sizeWidth, sizeHeight);
                    canvas = CreatePlatformCanvas(size);
                    graphRenderer.ShowConfig(graphViewModel, canvas, size);
                }

                stream = new System.IO.MemoryStream();
                // The canvas from whichever branch ran is encoded as PNG and the stream rewound
                // for reading.
                canvas.GetImage().SaveAsPng(stream);
                stream.Position = 0;
                return new SmtpAttachment { FileName = fileName, DataStream = stream };
            }
            finally
            {
                // Runs on success or failure so the trace worker stops and the time graph model is
                // released.
                multiGraphViewModel?.CancelWorker();
                graphViewModel?.Dispose();
            }
        }



        // 1/19/19 Changed this from 'void' to 'Task'. See comments in FireAlert for more info.
        public Task SendEmailAsync()
        {
            // Uses the action's current PingServer, LicenseService and AlertSystem at the time of
            // the call.
            return DoSendEmailTask(this.PingServer, this.LicenseService, this.AlertSystem);
        }

        /// <summary>
        /// Called by the send queue when it takes this action off the queue, sent or failed.
        /// </summary>
        internal void OnQueueComplete()
        {
            // Marks the action as having no pending retry time.
            _nextRetry = DateTime.MinValue;
        }

        #region AlertAction overrides

        /// <summary>
        /// Starts a send on the thread pool and returns null, or the innermost message if starting
        /// it throws.
        /// </summary>
        public override string PerformTestAlert()
        {
            try
            {
                var task = Task.Run((Func<Task>)SendEmailAsync);
            }
            catch (Exception ex)
            {
                while (ex != null && ex.InnerException != null)
                    ex = ex.InnerException;
                return ex.Message;
            }
            return null;
        }


        public override void PerformAction(DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // Set before queuing, so it reads the same whether or not the send later succeeds.
            LastPerformResultDescription = $"E-mail sent to {SendEmailTo}";


            // Sending happens on the shared queue, not on the calling thread.
            Servicer.Value.QueueSend(this);
        }

        protected override void PerformStart()
        {
        }

        protected override void PerformStop()
        {
            // Removes this action from the shared queue when the alert stops.
            Servicer.Value.CancelSend(this);
        }

        #region IHumanReadable Members

        /// <summary>
        /// Returns a JSON object mapping display text to insert text, e.g. "Host.PreferredName" to
        /// "{{Host.PreferredName}}", plus four fixed helper examples whose keys hold a readable
        /// label.
        /// </summary>
        public string GetTemplateVariables()
        {
            // 5/29/18 changed from Alert.TemplateTextOld
            var result = BuildTemplateVariableList(typeof(AlertTemplateDataSource))
                .ToDictionary(x => x, x => "{{" + x + "}}");

            result.Add("{{HistoryData:/hostname and last 10 minutes formatted text/}}", "{{HistoryData:{hostname:\"localhost\",of_last:\"10 minutes\"}}}");
            result.Add("{{HistoryData:/hostname and last 5 minutes comma seperated text/}}", "{{HistoryData:{hostname:\"localhost\",of_last:\"5 minutes\",format:\"csv\"}}}");
            result.Add("{{attach_tracegraph:/hostname and last 5 minutes image with tracegraph/}}", "{{#attach_tracegraph '{hostname:\"localhost\",of_last:\"5 minutes\",width:700,height:200}'}}");
            result.Add("{{attach_timegraph:/hostname and last 5 minute image with timegraph/}}", "{{#attach_timegraph '{hostname:\"localhost\",of_last:\"5 minutes\",width:700,height:200}'}}");

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Recurses through property types: non-object type codes such as strings, numbers, enums
        /// and DateTime become leaves, IAlertHistoryData becomes a data node with its helper
        /// parameter names as children, and other types become groups of their public instance
        /// properties.
        /// </summary>
        TemplateVariableNode BuildTemplateVariableTree(Type objectType, string name)
        {
            TemplateVariableNode node = null;

            // https://docs.microsoft.com/en-us/dotnet/api/system.typecode?redirectedfrom=MSDN&view=netframework-4.7.2
            if (Type.GetTypeCode(objectType) != TypeCode.Object)
            {
                // Primitive data
                node = new TemplateVariableNode { Name = name, IsDataNode = true, Children = Enumerable.Empty<TemplateVariableNode>() };
            }
            else if (objectType == typeof(IAlertHistoryData))
            {
                // Special mustache helpers
                var paramNames = new[] { "hostname", "of_last", "of_first", "format", "aggregate", "tag"};
                // Each listed parameter becomes a leaf under the history node, so Collapse yields
                // the node name and each dotted parameter path.
                var paramNodes = new List<TemplateVariableNode>();
                node = new TemplateVariableNode { Name = name, IsDataNode = true, Children = paramNodes };
                foreach (var paramName in paramNames)
                {
                    paramNodes.Add(new TemplateVariableNode { Name = paramName, IsDataNode = true, Children = Enumerable.Empty<TemplateVariableNode>() });
                }

            }
            else
            {
                // Display as sub-map
                var childDict = objectType.GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => !x.IsDefined(typeof(BrowsableAttribute)))
                    .GroupBy(x => x.Name)
                    .ToDictionary(x => x.First().Name, x => x.First().PropertyType);

                // Properties marked with any BrowsableAttribute are left out; GroupBy keeps the
                // first of same-named properties so the dictionary does not see duplicate keys.
                var children = new List<TemplateVariableNode>();
                node = new TemplateVariableNode { Name = name, IsDataNode = false, Children = children };

                foreach (var childData in childDict)
                {
                    var child = BuildTemplateVariableTree(childData.Value, childData.Key);
                    if (child != null)
                        children.Add(child);
                }
            }

            return node;

        }
        /// <summary>
        /// Lists every dotted variable path reachable from the public properties of the given type,
        /// leaving out properties marked with BrowsableAttribute.
        /// </summary>
        IEnumerable<string> BuildTemplateVariableList(Type contextType)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.typecode?redirectedfrom=MSDN&view=netframework-4.7.2

            var properties = contextType.GetTypeInfo().GetProperties();
            var propertyDict = properties.Where(x => !x.IsDefined(typeof(BrowsableAttribute)))
                .ToDictionary(x => x.Name, x => x.PropertyType);
            var result = new List<string>();
            foreach (var prop in propertyDict)
            {
                var node = BuildTemplateVariableTree(prop.Value, prop.Key);
                if (node != null)
                    result.AddRange(node.Collapse());
            }


            return result;

        }
        #endregion
        #endregion

        #endregion
        #region Child classes
        /// <summary>
        /// Tree of template variable names that Collapse flattens into dotted paths.
        /// </summary>
        public class TemplateVariableNode
        {
            public string Name { get; set; }
            public bool IsDataNode { get; set; }
            public bool IsHelper { get; set; }
            public IEnumerable<TemplateVariableNode> Children { get; set; }

            /// <summary>
            /// Starts the walk with an empty prefix, so top-level names get no leading dot.
            /// </summary>
            public IEnumerable<string> Collapse()
            {
                return Collapse(string.Empty);
            }
            /// <summary>
            /// Appends this node's name to the prefix with a dot unless it is the first segment,
            /// yields the path if this is a data node, then yields all paths from its children;
            /// e.g. group Host with data child PreferredName yields "Host.PreferredName".
            /// </summary>
            protected IEnumerable<string> Collapse(string prefix)
            {
                var childName = prefix;
                if (!IsHelper)
                {
                    var dot = "";
                    if (string.IsNullOrEmpty(childName))
                        dot = "";
                    else
                        dot = ".";
                    childName = prefix + string.Format("{0}{1}", dot, Name);
                }
                if (IsDataNode)
                    yield return !IsHelper ? childName : $"{ Name}:{prefix}";
                foreach (var child in Children)
                {
                    var grandChildren = child.Collapse(childName);

                    // Children that yield no paths are skipped.
                    if (!grandChildren.Any())
                        continue;

                    foreach (var childOrGrandChild in grandChildren)
                        yield return childOrGrandChild;
                }

            }
        }
        /// <summary>
        /// Treats two tokens as equal when they have the same tag name and the same parameter text;
        /// GetHashCode returns 0 for all, so Distinct relies on Equals for every pair.
        /// </summary>
        private class AttachTokenComparer : IEqualityComparer<AttachToken>
        {
            public AttachTokenComparer()
            {
            }

            string CollapseParams(Dictionary<string, object> dict)
            {
                // Joins parameters in enumeration order, e.g. {of_last:"60 seconds",samples:100}
                // gives "of_last=60 seconds,samples=100".
                return String.Join(",", dict.Select(p => $"{p.Key}=" + $"{ p.Value}"));
            }
            public bool Equals(AttachToken x, AttachToken y)
            {
                if (x.Token == y.Token)
                {
                    return CollapseParams(x.Params) == CollapseParams(y.Params);
                }
                return false;
            }

            public int GetHashCode(AttachToken obj)
            {
                return 0;
            }
        }

        #endregion
    }
}
