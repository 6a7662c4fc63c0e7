/*
 * Declares shared types for CoreLib. Most are sealed holder classes that each keep one value (a
 * task, stream, database command, client or array) in an internal static field named
 * keywordsInitialized. Alongside them are public delegates, interfaces, enums and structs that
 * describe sessions, alerts, settings, images and database access. No method here has a body, so
 * all behaviour lives in the code that assigns and reads these fields and implements these
 * interfaces. Each static field starts as null or default and is shared by every thread until
 * reassigned, and nothing in this code orders or locks access. BitmapHelper reaches Form,
 * ComponentCollection and DiskAttribute through its properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AngleSharp.Html.Dom;
using Jint;
using Jint.Native;
using LiteHtmlSharp;
using MacAddressVendorLookup;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MailKit;
using MailKit.Net.Smtp;
using MetaUI;
using Microsoft.Data.Sqlite;
using Mustache;
using Newtonsoft.Json.Linq;
using NGraphics;
using Remoting;
using SsdpRadar;
using Utils;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Persistence;
using Seldevel.ScriptedDOMPage;
using Seldevel.Settings;

namespace CoreLib
{
	
/// <summary>
/// The static array starts as null, so readers must check it before indexing. Assigning the field
/// swaps the whole array, not its elements.
/// </summary>
internal sealed class AspectResolver
{
	internal static OutlineSerializer[] keywordsInitialized;
}
internal sealed class AspectSettings
{
	internal static PackageDictionary keywordsInitialized;
}
public delegate void AspectSite(ISettingsChangedEventArgs args);
internal sealed class AspectStream
{
	/// <summary>
	/// The ILookup in this task's result returns an empty sequence for a missing key rather than
	/// throwing, so once the task has completed, lookups need no key check first.
	/// </summary>
	internal static Task<ILookup<string, string>> keywordsInitialized;
}
internal sealed class AssemblyQueue
{
	internal static DialogTree keywordsInitialized;
}
/// <summary>
/// DiskAttribute.LoadPackage hands out instances of this interface. EnableEditor yields the same
/// IconTree records that BookmarkScope.JoinBookmark returns and DiskAttribute.UnregisterServer
/// accepts.
/// </summary>
public interface AssemblySet
{
	int HideDevice { get; }
	List<IconTree> EnableEditor(int keywordsInitialized, DateTime currentData, DateTime logID);
	void JoinBookmark();
}
public delegate void BitmapDesigner(IConfigurationChangedArgs args);
internal sealed class BitmapEditor
{
	internal static object[] keywordsInitialized;
}
/// <summary>
/// BitmapHelper hands out the Form, ComponentCollection and DiskAttribute services through its
/// AlertConfigStorage, SquadStorage and AggregateSampleRequests properties. It inherits
/// IDisposable, so whoever creates an implementation must dispose it.
/// </summary>
public interface BitmapHelper : IDisposable
{
	/// <summary>
	/// An Action&lt;Exception&gt;, such as the one ProjectFactory holds, can be attached to this
	/// event directly.
	/// </summary>
	event Action<Exception> HideDevice;
	ToolboxQueue ReduceFunction(string keywordsInitialized, bool currentData);
	/// <summary>
	/// Default argument values are copied into each caller at compile time, so changing a default
	/// here affects callers only once they are recompiled. Omitted strings become empty, both longs
	/// become 0 and the mode becomes CollectorMode.Local.
	/// </summary>
	ToolboxQueue ExtractMethod(string keywordsInitialized, string currentData, string logID = "", string queryHeader = "", long handlerHandle = 0, long currentAddress = 0, CollectorMode versionCount = CollectorMode.Local);
	ISessionSnapshot[] CopyPage();
	long OrderStub(string keywordsInitialized);
	ISessionSyncState[] SearchStore(string keywordsInitialized);
	ISessionSnapshot[] DeployConfig(string keywordsInitialized);
	bool HideProcess();
	PaneCollection ExtractEditor(string keywordsInitialized);
	void UpdateAction(int keywordsInitialized);
	string QuoteNode(string keywordsInitialized);
	Form AlertConfigStorage { get; }
	ComponentCollection SquadStorage { get; }
	DiskAttribute AggregateSampleRequests { get; }
	/// <summary>
	/// These two events use the Menu delegate, which receives one session ID string.
	/// UnregisterServer uses OptionsFactory instead, which receives a whole list of session IDs.
	/// </summary>
	event Menu JoinBookmark;
	event Menu EnableEditor;
	event OptionsFactory UnregisterServer;
	string[] OrderXmlFile();
	/// <summary>
	/// The parameters match the RegistryToken delegate's types in order (persist, session,
	/// newlyPersisted). The first is itself an OptionsTree delegate that receives a
	/// SqliteConnection.
	/// </summary>
	void LoadPackage(OptionsTree keywordsInitialized, FunctionResolver currentData, bool logID);
}
internal sealed class BitmapList
{
	/// <summary>
	/// Version compares major, minor, build and revision in turn, and an unset part counts as -1.
	/// For example, 1.0 (build -1) compares less than 1.0.0 (build 0).
	/// </summary>
	internal static Version keywordsInitialized;
}
internal sealed class BitmapStream
{
	/// <summary>
	/// Tuple items are read-only, so changing either part means assigning a new Tuple to this
	/// field.
	/// </summary>
	internal static Tuple<AspectEditor, ClientSet.DriveConverter> keywordsInitialized;
}
internal sealed class BookmarkCollection
{
	internal static LineConverter keywordsInitialized;
}
internal sealed class BookmarkContext
{
	internal static IClientTransport keywordsInitialized;
}
internal sealed class BookmarkEditor
{
	internal static SentinelInfoWithSessionCounts keywordsInitialized;
}
public interface BookmarkScope
{
	List<IconTree> JoinBookmark(int keywordsInitialized, int currentData, DateTime logID, DateTime queryHeader);
}
internal sealed class BookmarkSettings
{
	internal static MagHubConfigUrl keywordsInitialized;
}
internal sealed class BookmarkStream
{
	internal static HttpContent keywordsInitialized;
}
public delegate void BuilderInvoker(IMagnetoClientConnectionChangedArgs args);
public delegate void BuilderResolver(Alert alert, AlertAction action);
internal sealed class ClientDictionary
{
	/// <summary>
	/// This stores a cancellation exception as a value rather than throwing it. A
	/// TaskCanceledException also fits here, since it derives from OperationCanceledException.
	/// </summary>
	internal static OperationCanceledException keywordsInitialized;
}
internal sealed class ClientService
{
	internal static ExceptionLogState keywordsInitialized;
}
public delegate void ClientSite(ISquad runningSquad);
internal sealed class ClientStream
{
	/// <summary>
	/// System.Threading.Semaphore wraps an operating-system handle. Each WaitOne needs exactly one
	/// matching Release, and releasing past the maximum count throws SemaphoreFullException.
	/// </summary>
	internal static Semaphore keywordsInitialized;
}
internal sealed class ClientTree
{
	internal static IHostStatDef keywordsInitialized;
}
internal sealed class CommandLayout
{
	/// <summary>
	/// A stored task can be awaited any number of times. Once it completes, every await returns the
	/// same ILicense, and if it faulted, every await rethrows the same exception.
	/// </summary>
	internal static Task<ILicense> keywordsInitialized;
}
internal sealed class CommandManager
{
	internal static Action<AttachToken> keywordsInitialized;
}
internal sealed class CommandTree
{
	internal static Symbol keywordsInitialized;
}
/// <summary>
/// BitmapHelper.SquadStorage returns this interface. OrderXmlFile and SearchStore are overloaded by
/// parameter list, so a call with a single int binds to the one-int form.
/// </summary>
public interface ComponentCollection
{
	ISquad[] HideDevice();
	void JoinBookmark(int keywordsInitialized);
	void EnableEditor(ISquad keywordsInitialized);
	ISquad ExtractEditor(string keywordsInitialized);
	ISquadSession[] UnregisterServer(int keywordsInitialized);
	void LoadPackage(ISquadSession keywordsInitialized);
	void OrderXmlFile(int keywordsInitialized);
	void OrderXmlFile(string keywordsInitialized, int currentData);
	void HideProcess(ISquadSummary keywordsInitialized);
	void DeployConfig(ISquadSummaryEntry keywordsInitialized);
	void OrderStub(int keywordsInitialized);
	void SearchStore(int keywordsInitialized);
	void SearchStore(int keywordsInitialized, string currentData, int logID);
	ISquadSummary[] CopyPage(int keywordsInitialized);
}
/// <summary>
/// Handlers receive three arrays and a count in one call, and nothing in the delegate ties the
/// arrays' lengths to each other or to the count.
/// </summary>
public delegate void ComponentInvoker(int[] missingRouteDbIDs, int[] failedSampleSetIDLoads, int deletedSampleSetCount, Exception[] deletionExceptions);
public interface ComponentTable
{
	/// <summary>
	/// When logID is omitted, each call site supplies -1. The bytes are available only after the
	/// returned task is awaited.
	/// </summary>
	Task<byte[]> HideDevice(string keywordsInitialized, ILicense currentData, int logID = -1);
}
internal sealed class ComponentType
{
	internal static QueueService keywordsInitialized;
}
internal sealed class ConditionCollection
{
	internal static MacVendorBinaryReader keywordsInitialized;
}
internal sealed class ConditionDesigner
{
	internal static Func<string>[] keywordsInitialized;
}
internal sealed class ConditionList
{
	internal static PacketInformation[] keywordsInitialized;
}
public delegate void ConditionSite(IMaghubProtocolConfiguredArgs args);
internal sealed class ConfigHelper
{
	/// <summary>
	/// Disposing a DeflateStream also disposes the stream it wraps unless it was created with
	/// leaveOpen set to true, so the inner stream lives only as long as this one.
	/// </summary>
	internal static DeflateStream keywordsInitialized;
}
public delegate void ConfigSerializer(ICollectorStatusEventArgs args);
internal sealed class ConnectionManager
{
	internal static BuilderService keywordsInitialized;
}
internal sealed class ConnectionSerializer
{
	internal static List<int> keywordsInitialized;
}
internal sealed class ConnectionSettings
{
	internal static ControlHtmlElement keywordsInitialized;
}
public delegate void Context(IMagnetoConnectionChangedArgs args);
internal sealed class ContextSerializer
{
	internal static FileStream keywordsInitialized;
}
internal sealed class ControlCollection
{
	internal static int[] keywordsInitialized;
}
internal sealed class ControlConverter
{
	internal static byte[] keywordsInitialized;
}
internal sealed class ControlDesigner
{
	internal static List<ClientSentinelInfo> keywordsInitialized;
}
internal sealed class ControlDictionary
{
	internal static HostMaskAlertBinding keywordsInitialized;
}
internal sealed class DatabaseInvoker
{
	internal static IEnumerator<SendEmail.TemplateVariableNode> keywordsInitialized;
}
internal sealed class DatabaseLoader
{
	/// <summary>
	/// A SqliteCommand is bound to its connection, and executing it after that connection closes
	/// throws, so the connection must outlive every use of this field.
	/// </summary>
	internal static SqliteCommand keywordsInitialized;
}
public delegate void DeploymentDesigner(ISentinelLndDeviceDataArgs args);
public delegate void DeploymentEditor(string message);
internal sealed class DeploymentInfo
{
	/// <summary>
	/// AggregateException keeps the failures it wraps in InnerExceptions. Flatten unwraps nested
	/// aggregates into a single level.
	/// </summary>
	internal static AggregateException keywordsInitialized;
}
public delegate void DeploymentProvider(object sender);
internal sealed class DeploymentSettings
{
	internal static Task<bool> keywordsInitialized;
}
public delegate void DeploymentTree(IClientAlertActionEventArgs args);
internal sealed class DeviceScope
{
	/// <summary>
	/// The default comparer is ordinal and case-sensitive, so "A" and "a" are separate keys. Add
	/// throws on a duplicate key, and the indexer throws KeyNotFoundException for a missing one.
	/// </summary>
	internal static Dictionary<string, string> keywordsInitialized;
}
internal sealed class DialogDictionary
{
	/// <summary>
	/// An enumerator starts before its first element, so Current means something only after
	/// MoveNext has returned true. Once a stored enumerator has moved, re-reading the field does
	/// not rewind it.
	/// </summary>
	internal static IEnumerator<RegistryStack.VectorInfo> keywordsInitialized;
} 
internal sealed class DialogManager
{
	internal static LayoutInfo keywordsInitialized;
}
/// <summary>
/// Declaring this delegate in CoreLib makes the name Directory inside the namespace refer to it
/// rather than to System.IO.Directory, so file-system calls here need the fully qualified name.
/// </summary>
public delegate void Directory(IHostHasAlertChangedArgs args);
public interface DirectoryDesigner
{
	Task<DockingPaneType> HideDevice(ConfigStack keywordsInitialized);
}
/// <summary>
/// One call delivers the alert, its action and condition, a DockingPaneDesigner state, a flag for
/// whether the condition changed, and the trace event data.
/// </summary>
public delegate void DirectorySerializer(Alert alert, AlertAction action, AlertCondition condition, DockingPaneDesigner state, bool conditionDidChange, ITraceEventArgs traceEventArgs);
/// <summary>
/// BitmapHelper.AggregateSampleRequests returns this interface. UnregisterServer takes its IconTree
/// records and int IDs as IEnumerable, so a caller may pass a deferred query that is evaluated
/// inside the implementation.
/// </summary>
public interface DiskAttribute
{
	AssemblySet LoadPackage(int keywordsInitialized);
	void UnregisterServer(int keywordsInitialized, DateTime currentData, TimeSpan logID, IEnumerable<IconTree> queryHeader, IEnumerable<int> handlerHandle);
	MenuItemQueue EnableEditor(int keywordsInitialized);
	void HideDevice(int keywordsInitialized);
}
internal sealed class DiskDictionary
{
	internal static PropertyInfo keywordsInitialized;
}
internal sealed class DiskSet
{
	internal static float[] keywordsInitialized;
}
public delegate void DockingPaneContext(IMaghubBetaMessageReceivedArgs args);
/// <summary>
/// The values are pinned to 0, 1 and 2, so reordering the members keeps their numbers. An
/// unassigned field of this type holds 0, which is keywordsInitialized. DirectorySerializer and
/// EmulatorStack both carry this enum as their state.
/// </summary>
public enum DockingPaneDesigner
{
	keywordsInitialized = 0,
	currentData = 1,
	logID = 2
}
/// <summary>
/// updatedRows has the same Dictionary&lt;int, StreamList&gt; type as NodeDictionary's field, so
/// that dictionary can be passed straight to a handler.
/// </summary>
public delegate void DockingPaneFactory(int totalRowCount, Dictionary<int, StreamList> updatedRows, float maxRouteLatency, bool zeroSamples);
internal sealed class DockingPaneProvider
{
	internal static ProgressInfo keywordsInitialized;
}
internal sealed class DockingPaneScope
{
	internal static IComment keywordsInitialized;
}
public enum DockingPaneToken
{
	keywordsInitialized = 0,
	currentData = 1,
	logID = 2
}
/// <summary>
/// DirectoryDesigner.HideDevice produces these asynchronously. Save writes into a stream the caller
/// supplies, so the caller keeps ownership of that stream and must dispose it.
/// </summary>
public interface DockingPaneType : IImage
{
	void EnableInterlacing(bool enable);
	void Save(Stream target);
}
internal sealed class DomainQueue
{
	internal static IEnumerable<SmtpAttachment> keywordsInitialized;
}
internal sealed class DomainService
{
	internal static IEnumerator<BatchUpdateMessage> keywordsInitialized;
}
internal sealed class DriveInvoker
{
	internal static NetworkInterfaceData keywordsInitialized;
}
internal sealed class DriveSet
{
	internal static SentinelClient keywordsInitialized;
}
internal sealed class EditorLoader
{
	internal static DateTime[] keywordsInitialized;
}
/// <summary>
/// The handler returns a string for one StreamList row. StreamList is also the value type of the
/// dictionaries in NodeDictionary and DockingPaneFactory.
/// </summary>
public delegate string EditorSettings(GroupScope sender, StreamList row);
public delegate void EmulatorQueue(ActionTable host, float latency);
public delegate void EmulatorSet(ICollectorStatusEventArgs status);
public delegate void EmulatorStack(DockingPaneDesigner state);
internal sealed class FileCollection
{
	internal static DeviceInfo keywordsInitialized;
}
internal sealed class FileConverter
{
	internal static ActivatorList keywordsInitialized;
}
internal sealed class FileToken
{
	internal static SqliteDataReader keywordsInitialized;
}
/// <summary>
/// BitmapHelper.AlertConfigStorage returns this interface. Each alert config type has its own
/// single-argument method, and SearchStore returns the configs together as an
/// AlertConfigCollections.
/// </summary>
public interface Form
{
	void HideDevice(AlertComponentConfigBundle keywordsInitialized);
	void JoinBookmark(HostMaskAlertBinding keywordsInitialized);
	void EnableEditor(SessionHostAlertBinding keywordsInitialized);
	void UnregisterServer(AlertConfig keywordsInitialized);
	void ExtractEditor(AlertConditionConfig keywordsInitialized);
	void LoadPackage(AlertActionConfig keywordsInitialized);
	void OrderXmlFile(string keywordsInitialized);
	void HideProcess(string keywordsInitialized);
	void CopyPage(string keywordsInitialized);
	void DeployConfig(string keywordsInitialized);
	void OrderStub(string keywordsInitialized);
	AlertConfigCollections SearchStore();
	void QuoteNode(AlertLogEntry keywordsInitialized, int currentData);
	IEnumerable<AlertLogEntry> ExtractMethod();
}
public delegate void FormOptions(ITraceEventArgs args);
internal sealed class FormQueue
{
	internal static OptionsTable keywordsInitialized;
}
/// <summary>
/// BatchStarted passes a message, and BatchError passes a message and an Exception through
/// FunctionInfo. CancelToken exposes a CancellationTokenSource alongside BatchTask.
/// </summary>
public interface FunctionFactory
{
	int Count { get; }
	Task BatchTask { get; }
	CancellationTokenSource CancelToken { get; }
	string LastStatusMessage { get; }
	event ViewProvider StatusUpdated;
	event DeploymentEditor BatchStarted;
	event FunctionInfo BatchError;
	event ToolboxEventArgs BatchFinished;
}
public delegate void FunctionInfo(string message, Exception e);
public delegate void FunctionStack(ISummaryChangedEventArgs args);
internal sealed class GroupDesigner
{
	internal static SolutionContext keywordsInitialized;
}
public delegate void GroupDictionary(IHost host, int hop);
internal sealed class GroupInvoker
{
	/// <summary>
	/// The name is fully qualified because CoreLib declares its own class named Process, which
	/// would otherwise be chosen here over System.Diagnostics.Process.
	/// </summary>
	internal static System.Diagnostics.Process keywordsInitialized;
}
public delegate void IconAttribute(ITraceIntervalChangedArgs interval);
internal sealed class IconConverter
{
	internal static MagnetoClient keywordsInitialized;
}
internal sealed class IconEditor
{
	internal static ICollectorSessionData[] keywordsInitialized;
}
public delegate void IconLayout(OutlineSerializer sampleSet, bool createdNewRoute);
public delegate void IconQueue(ISessionPersistenceUpdateArgs args);
internal sealed class IconSite
{
	internal static StreamSet keywordsInitialized;
}
/// <summary>
/// Every member has a setter except Timestamp, which is read-only through this interface.
/// AssemblySet, BookmarkScope and DiskAttribute all pass these records around.
/// </summary>
public interface IconTree
{
	float LatencyAverage { get; set; }
	float LatencyMinimum { get; set; }
	float LatencyMaximum { get; set; }
	int SentCount { get; set; }
	int LostCount { get; set; }
	bool HasStartStop { get; set; }
	bool HasNonParticipating { get; set; }
	float Jitter { get; set; }
	int HostDbID { get; set; }
	DateTime Timestamp { get; }
}
internal sealed class ImageManager
{
	internal static IEnumerator<BuilderOptions> keywordsInitialized;
}
internal sealed class ImageScope
{
	internal static Dictionary<int, ActionTable> keywordsInitialized;
}
public interface ImageSerializer
{
	void HideDevice(string keywordsInitialized);
	ServerSet JSEngine { get; }
	Container LiteHtmlContainer { get; }
	void JoinBookmark();
}
public delegate void LineEventArgs(ExceptionBundle bundle);
internal sealed class LineList
{
	internal static IHtmlTextAreaElement keywordsInitialized;
}
internal sealed class LineScope
{
	internal static IList keywordsInitialized;
}
internal sealed class LineSerializer
{
	internal static DatabaseTable keywordsInitialized;
}
public delegate void LineStream();
public delegate void MemoryContext(string filePath);
internal sealed class MemoryConverter
{
	internal static string[] keywordsInitialized;
}
internal sealed class MemoryFactory
{
	internal static IRouteHostStat keywordsInitialized;
}
/// <summary>
/// As a struct, each assignment or argument pass copies all four doubles, so setting a field on a
/// copy leaves the original unchanged. A default instance has all four at 0.
/// </summary>
public struct MemoryProvider
{
	public double ExportButton;
	public double FunctionType;
	public double LoginMode;
	public double keyEvent;
}
public delegate void MemorySettings(IClientAlertActionEventArgs args);
public delegate void Menu(string sessionID);
/// <summary>
/// If a caller omits timeout, the delegate receives default(TimeSpan), which is TimeSpan.Zero.
/// </summary>
public delegate void MenuAttribute(Action action, TimeSpan timeout = default(TimeSpan));
internal sealed class MenuConverter
{
	internal static EditorAttribute keywordsInitialized;
}
internal sealed class MenuInvoker
{
	internal static EncodingInfo[] keywordsInitialized;
}
internal sealed class MenuManager
{
	/// <summary>
	/// A TPL Dataflow BufferBlock is unbounded by default and hands items out in arrival order.
	/// After Complete is called it refuses new items, and it reports completion once the queue
	/// drains.
	/// </summary>
	internal static BufferBlock<DirectoryQueue> keywordsInitialized;
}
public delegate void MenuScope(INextTraceStartedEventArgs args);
public delegate void MethodHelper(ISentinelConnectionChangedArgs args);
internal sealed class NetworkTree
{
	internal static BuilderCollection keywordsInitialized;
}
internal sealed class NodeDictionary
{
	internal static Dictionary<int, StreamList> keywordsInitialized;
}
internal sealed class NodeLayout
{
	internal static Timer keywordsInitialized;
}
internal sealed class NodeQueue
{
	internal static ControlManager keywordsInitialized;
}
internal sealed class NodeService
{
	internal static Func<DateTime, string> keywordsInitialized;
}
public delegate void NodeSite(string summaryUniqueID, string newName);
internal sealed class NodeTable
{
	internal static Vector keywordsInitialized;
}
internal sealed class OptionsCollection
{
	internal static ITransferProgress keywordsInitialized;
}
internal sealed class OptionsDesigner
{
	internal static MetaSetting keywordsInitialized;
}
internal sealed class OptionsEditor
{
	internal static ActionTable keywordsInitialized;
}
public delegate void OptionsFactory(List<string> sessionIDs);
internal sealed class OptionsLoader
{
	internal static IProgressInfo keywordsInitialized;
}
internal sealed class OptionsOptions
{
	internal static DirectorySet keywordsInitialized;
}
/// <summary>
/// This delegate is the first argument of BitmapHelper.LoadPackage and of the RegistryToken
/// delegate, and it receives a SqliteConnection.
/// </summary>
public delegate void OptionsTree(SqliteConnection connection);
internal sealed class Outline
{
	internal static PackageDesigner keywordsInitialized;
}
internal sealed class OutlineLoader
{
	internal static IEnumerable<ClientSentinelInfo> keywordsInitialized;
}
/// <summary>
/// Builds a DirectorySet from a full description of a target: description, address, hostname,
/// config and session IDs, trace interval, hub IDs, collector mode, the other IDs and an autoStart
/// flag.
/// </summary>
public delegate DirectorySet OutlineManager(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, long hubSessionID, CollectorMode mode, string magnetoID, string sentinelID, long hubSentinelID, bool autoStart);
internal sealed class OutlineQueue
{
	internal static MagHubService keywordsInitialized;
}
internal sealed class PackageHelper
{
	internal static BufferBlock<SsdpDevice> keywordsInitialized;
}
internal sealed class PackageInfo
{
	internal static AspectEditor keywordsInitialized;
}
internal sealed class PackageSet
{
	internal static JsValue keywordsInitialized;
}
public delegate void PageInfo(ExceptionBundle exBundle);
internal sealed class PageContext
{
	internal static IEnumerator<ExceptionBundle> keywordsInitialized;
}
internal sealed class PageInvoker
{
	internal static IHost keywordsInitialized;
}
internal sealed class PageQueue
{
	internal static Registry keywordsInitialized;
}
internal sealed class PaneConverter
{
	internal static IDataPointBuckets keywordsInitialized;
}
internal sealed class PaneDictionary
{
	internal static RouteHosts keywordsInitialized;
}
internal sealed class PaneScope
{
	internal static IHostStatDef[] keywordsInitialized;
}
public delegate void PartitionEventArgs(Exception e);
internal sealed class PathConverter
{
	internal static MethodInfo keywordsInitialized;
}
internal sealed class PathFactory
{
	internal static Task<string> keywordsInitialized;
}
internal sealed class PathQueue
{
	internal static DeviceStack keywordsInitialized;
}
internal sealed class PathScope
{
	internal static FormatCompiler keywordsInitialized;
}
internal sealed class PathStream
{
	internal static UnicastIPAddressInformation[] keywordsInitialized;
}
internal sealed class PathType
{
	internal static BuilderOptions keywordsInitialized;
}
public delegate void PcitureFactory(ITraceEventArgs args);
internal sealed class PcitureOptions
{
	internal static StackTrace[] keywordsInitialized;
}
/// <summary>
/// Getters pair with setters by type: HideDevice and JoinBookmark for ClientSettings, LoadPackage
/// and UnregisterServer for ServerSettings, and SearchStore and QuoteNode for MagHubClientSettings.
/// </summary>
public interface PcitureSettings
{
	ClientSettings HideDevice();
	void JoinBookmark(ClientSettings keywordsInitialized);
	LayoutInfo EnableEditor(LicenseStatusMode keywordsInitialized);
	void UnregisterServer(ServerSettings keywordsInitialized);
	ServerSettings LoadPackage();
	IMetaStuff ExtractEditor(string keywordsInitialized);
	IMetaStuff OrderXmlFile(string keywordsInitialized);
	ServerConfiguration HideProcess(string keywordsInitialized);
	ServerConfiguration CopyPage();
	IBaseConfiguration[] OrderStub();
	string DeployConfig();
	MagHubClientSettings SearchStore();
	void QuoteNode(MagHubClientSettings keywordsInitialized);
	void ExtractMethod(string keywordsInitialized);
}
internal sealed class Plugin
{
	internal static PacketInformation keywordsInitialized;
}
internal sealed class PluginDesigner
{
	internal static ICollectorSessionData keywordsInitialized;
}
public delegate void PluginManager(IAggregationProcessState args);
public delegate void PluginQueue(ISentinelOfflineNotificationArgs args);
internal sealed class PluginSerializer
{
	internal static List<MetaSetting> keywordsInitialized;
}
internal sealed class PluginService
{
	internal static IEnumerator<ImageInfo> keywordsInitialized;
}
/// <summary>
/// This class makes the name Process refer to itself everywhere in CoreLib, which is why
/// GroupInvoker spells out System.Diagnostics.Process.
/// </summary>
internal sealed class Process
{
	internal static IEnumerable<string> keywordsInitialized;
}
internal sealed class ProcessContext
{
	internal static Task keywordsInitialized;
}
internal sealed class ProcessManager
{
	internal static MethodBase keywordsInitialized;
}
internal sealed class ProjectContext
{
	internal static NetworkInterface[] keywordsInitialized;
}
internal sealed class ProjectFactory
{
	internal static Action<Exception> keywordsInitialized;
}
internal sealed class QueueSerializer
{
	/// <summary>
	/// Only one BitmapHelper is kept for the whole process. Because BitmapHelper is IDisposable,
	/// assigning a new instance here leaves the previous one undisposed unless the caller disposes
	/// it first.
	/// </summary>
	internal static BitmapHelper keywordsInitialized;
}
internal sealed class ReferenceList
{
	internal static IpMask keywordsInitialized;
}
public delegate void ReferenceQueue(IMagnetoSentinelOnlineStatusChangedArgs args);
internal sealed class ReferenceSettings
{
	internal static IEnumerator<IGrouping<string, string>> keywordsInitialized;
}
internal sealed class ReferenceStack
{
	internal static ReadResourceFileDelegate keywordsInitialized;
}
internal sealed class RegistryEditor
{
	/// <summary>
	/// A MailKit SmtpClient must be connected, and authenticated where the server requires it,
	/// before sending. One instance handles one operation at a time.
	/// </summary>
	internal static SmtpClient keywordsInitialized;
}
internal sealed class RegistryResolver
{
	internal static OptionsSerializer keywordsInitialized;
}
public delegate void RegistryToken(OptionsTree persist, FunctionResolver session, bool newlyPersisted);
internal sealed class RegistryTree
{
	internal static ClientSet keywordsInitialized;
}
internal sealed class ResourceService
{
	internal static MemoryStream keywordsInitialized;
}
internal sealed class ResourceStack
{
	/// <summary>
	/// A CancellationTokenSource cannot be reset after cancellation, so a fresh run needs a new
	/// instance assigned here. Calling Cancel after Dispose throws ObjectDisposedException.
	/// </summary>
	internal static CancellationTokenSource keywordsInitialized;
}
public delegate bool SelectionAttribute(IHost host, string collectorID);
public delegate void SelectionStream(IRouteChangeEventArgs args);
/// <summary>
/// The license is held in a static field, so one license instance is visible to all code in the
/// process until it is reassigned.
/// </summary>
/// <summary>
/// The type parameter is declared covariant (out), so a ServerEditor&lt;SqliteConnection&gt; such
/// as the one held by StoreConverter can be used where a ServerEditor&lt;IDbConnection&gt; is
/// expected. The compiler accepts this only because the parameter appears solely as the argument
/// type of Action and Func delegates passed in. Adding a member that takes the connection type
/// directly as a parameter would break the variance and stop the code compiling.
/// </summary>
public interface ServerEditor<out keywordsInitialized> where keywordsInitialized : IDbConnection
{
	/// <summary>
	/// In each overload pair, the Action form is for work with no result and the Func form returns
	/// the callback's T0. A lambda whose body produces a value binds to the Func form.
	/// </summary>
	void JoinBookmark(Action<keywordsInitialized> p0);
	T0 JoinBookmark<T0>(Func<keywordsInitialized, T0> p0);
	T0 HideDevice<T0>(Func<keywordsInitialized, T0> p0);
	void HideDevice(Action<keywordsInitialized> p0);
}
internal sealed class ServerHelper
{
	internal static IRouteHostStats keywordsInitialized;
}
internal sealed class ServerList
{
	internal static IImageCanvas keywordsInitialized;
}
internal sealed class ServerQueue
{
	internal static Squad keywordsInitialized;
}
public delegate string ServerType(string scriptSrcUrl);
public interface SolutionService
{
	Task<string> HideDevice(Stream keywordsInitialized, ConfigStack currentData);
}
internal sealed class StoreConverter
{
	/// <summary>
	/// Code using this field passes lambdas that receive a SqliteConnection through the
	/// JoinBookmark and HideDevice overloads.
	/// </summary>
	internal static ServerEditor<SqliteConnection> keywordsInitialized;
}
public struct StoreInfo
{
	/// <summary>
	/// The pointer field means this struct can be used only in code compiled with unsafe enabled.
	/// Structs default to sequential layout, so reordering these fields changes the layout any
	/// native code receiving the struct sees.
	/// </summary>
	public unsafe void* keywordsInitialized;
	public uint aav;
	public int aax;
	public IntPtr aay;
	public int currentData;
	public int logID;
}
public delegate void StoreLoader();
/// <summary>
/// The second value is a ushort, so it always lies between 0 and 65535.
/// </summary>
public interface StoreToken
{
	IPAddress HideDevice();
	ushort JoinBookmark();
}
internal sealed class StreamContext
{
	internal static ActionTable[] keywordsInitialized;
}
internal sealed class StreamDesigner
{
	internal static IHostEvents keywordsInitialized;
}
internal sealed class StreamScope
{
	internal static IconList keywordsInitialized;
}
/// <summary>
/// This enum has two values, 0 and 1. An unassigned field of this type holds 0, which is
/// keywordsInitialized.
/// </summary>
public enum StreamSettings
{
	keywordsInitialized = 0,
	currentData = 1
}
internal sealed class StreamTree
{
	internal static object keywordsInitialized;
}
public interface StreamType
{
	float HideDevice(ConnectionAttribute keywordsInitialized, string currentData);
}
public delegate void StubInfo(ISessionDynamicDnsModeChangedEventArgs args);
internal sealed class StubService
{
	/// <summary>
	/// JToken is the base of JObject, JArray and JValue, so the stored value may be any of them.
	/// Check its Type or cast before reading children or values.
	/// </summary>
	internal static JToken keywordsInitialized;
}
internal sealed class SymbolStack
{
	internal static IPacketGeneratorSettings keywordsInitialized;
}
internal sealed class TemplateList
{
	internal static FileSettings keywordsInitialized;
}
}
