/*
 * Keeps stat definitions keyed by name, ignoring case, together with typed shortcuts to twelve
 * built-in stats and a list of scripted stats. Every addition goes through AddStatDef. It numbers
 * entries with a shared counter and refreshes the typed shortcut whose name matches. HideProcess
 * builds a new set from a list of stat IDs, such as those CopyPage returns, and links it back to
 * the root set through AllStatDefs. Lookups go by name through ExtractEditor or the indexer, or by
 * ID through LoadPackage.
 */
namespace CoreLib{using System.Collections.Generic;using System.Linq;using System;using System.Threading;using System.ComponentModel;using System.Runtime.Serialization;using System.Diagnostics;using Jint.Native;using Jint;using System.Reactive.Subjects;using MagHubClient;using Newtonsoft.Json.Linq;using System.Reflection;using System.Threading.Tasks;using System.Text;using System.Runtime.InteropServices;public class StoreSite{public const string keywordsInitialized="HasAlert";public const string currentData="ConfigName";public const string logID="SentinelName";public const string queryHeader="CollectorStatus";public const string handlerHandle="LastLatency";public const string currentAddress="Jitter";public const string versionCount="Average";public const string idLength="Minimum";public const string lastReason="Maximum";public const string lockMap="TotalPacketCount";public const string lockEnabled="LostPacketCount";public const string filterDisposed="HostHopNumber";readonly Dictionary<string,Seldevel.Model.IHostStatDef>statDefs;readonly bool assignIds;StoreSite allStatDefs;DeploymentDictionary<bool>hasAlert;DeploymentDictionary<string>configName;DeploymentDictionary<string>sentinelName;DeploymentDictionary<Seldevel.Controller.CollectorStatus>collectorStatus;DeploymentDictionary<float>lastLatency;DeploymentDictionary<float>jitter;DeploymentDictionary<float>average;DeploymentDictionary<float>minimum;DeploymentDictionary<float>maximum;DeploymentDictionary<int>totalPacketCount;DeploymentDictionary<int>lostPacketCount;DeploymentDictionary<ushort>hostHopNumber;List<AssistantProvider>scriptedDefs=new List<AssistantProvider>();int lastIndex=-1;
/// <summary>
/// With initializeDefaults true, the twelve built-in stats are added in order and get IDs and
/// positions 0 to 11. Every float stat defaults to NaN except the second float added, which
/// defaults to 0. With false, the set starts empty and entries keep the IDs they already carry.
/// </summary>
public StoreSite(bool initializeDefaults=false){statDefs=new Dictionary<string,Seldevel.Model.IHostStatDef>(20,StringComparer.OrdinalIgnoreCase);assignIds=initializeDefaults;if(initializeDefaults){AddStatDef(new DeploymentDictionary<bool>(StreamEventArgs.HideDevice(50062),false));AddStatDef(new DeploymentDictionary<string>(StreamEventArgs.HideDevice(3349),string.Empty));AddStatDef(new DeploymentDictionary<string>(StreamEventArgs.HideDevice(48069),string.Empty));AddStatDef(new DeploymentDictionary<Seldevel.Controller.CollectorStatus>(StreamEventArgs.HideDevice(49130),Seldevel.Controller.CollectorStatus.Uninitialized));AddStatDef(new DeploymentDictionary<float>(StreamEventArgs.HideDevice(48719),float.NaN));AddStatDef(new DeploymentDictionary<float>(StreamEventArgs.HideDevice(47432),0f));AddStatDef(new DeploymentDictionary<float>(StreamEventArgs.HideDevice(1828),float.NaN));AddStatDef(new DeploymentDictionary<float>(StreamEventArgs.HideDevice(48252),float.NaN));AddStatDef(new DeploymentDictionary<float>(StreamEventArgs.HideDevice(48411),float.NaN));AddStatDef(new DeploymentDictionary<int>(StreamEventArgs.HideDevice(47789),0));AddStatDef(new DeploymentDictionary<int>(StreamEventArgs.HideDevice(47636),0));AddStatDef(new DeploymentDictionary<ushort>(StreamEventArgs.HideDevice(49161),0));}}
/// <summary>
/// Each source definition is copied into a new WindowDesigner, so the set shares no objects with
/// the caller. IDs are kept, but positions are renumbered 0, 1, 2 in enumeration order.
/// </summary>
public StoreSite(IEnumerable<Seldevel.Model.IHostStatDef>defs):this(false){assignIds=false;foreach(var def in defs)AddStatDef(WindowDesigner.ExtractEditor(def));}
/// <summary>
/// The root set a subset was built from; it is null on sets that HideProcess did not create.
/// </summary>
public StoreSite AllStatDefs{get{return allStatDefs;}private set{allStatDefs=value;}}
public List<AssistantProvider>ScriptedDefs{get{return scriptedDefs;}private set{scriptedDefs=value;}}
public DeploymentDictionary<bool>HasAlert{get{return hasAlert;}private set{hasAlert=value;}}
public DeploymentDictionary<string>ConfigName{get{return configName;}private set{configName=value;}}
public DeploymentDictionary<string>SentinelName{get{return sentinelName;}private set{sentinelName=value;}}
public DeploymentDictionary<Seldevel.Controller.CollectorStatus>CollectorStatus{get{return collectorStatus;}private set{collectorStatus=value;}}
public DeploymentDictionary<float>LastLatency{get{return lastLatency;}private set{lastLatency=value;}}
public DeploymentDictionary<float>Jitter{get{return jitter;}private set{jitter=value;}}
public DeploymentDictionary<float>Average{get{return average;}private set{average=value;}}
public DeploymentDictionary<float>Minimum{get{return minimum;}private set{minimum=value;}}
public DeploymentDictionary<float>Maximum{get{return maximum;}private set{maximum=value;}}
public DeploymentDictionary<int>TotalPacketCount{get{return totalPacketCount;}private set{totalPacketCount=value;}}
public DeploymentDictionary<int>LostPacketCount{get{return lostPacketCount;}private set{lostPacketCount=value;}}
public DeploymentDictionary<ushort>HostHopNumber{get{return hostHopNumber;}private set{hostHopNumber=value;}}
/// <summary>
/// Adds the converted form like any other entry. If an entry with the scripted stat's name is
/// stored, the scripted definition takes that entry's RelativePosition for both its
/// RelativePosition and its StatDefID, and is then kept in ScriptedDefs.
/// </summary>
public void HideDevice(AssistantProvider scriptedDef){AddStatDef((PcitureTree.HideDevice(scriptedDef)));Seldevel.Model.IHostStatDef existing;var loaded=statDefs.TryGetValue(scriptedDef.Name,out existing);if(existing!=null){scriptedDef.RelativePosition=existing.RelativePosition;scriptedDef.StatDefID=existing.RelativePosition;}ScriptedDefs.Add(scriptedDef);}
/// <summary>
/// The counter starts at -1, so the first entry gets index 0, and Interlocked.Increment keeps
/// indexes distinct across threads. Adding a name again replaces the old entry but still uses up a
/// new index: with the defaults loaded, any name added again gets position 12. A matching name then
/// sets the typed property through the implicit conversion, which makes a separate copy. A default
/// of the wrong type makes that cast throw.
/// </summary>
void AddStatDef(WindowDesigner def){var name=def.Name;var index=Interlocked.Increment(ref lastIndex);if(assignIds)def.StatDefID=index;def.RelativePosition=index;if(statDefs.ContainsKey(name))statDefs.Remove(name);statDefs.Add(name,def);if(def.LoadPackage(StreamEventArgs.HideDevice(50062)))HasAlert=def;if(def.LoadPackage(StreamEventArgs.HideDevice(3349)))ConfigName=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(49130)))CollectorStatus=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(48069)))SentinelName=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(48719)))LastLatency=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(47432)))Jitter=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(1828)))Average=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(48252)))Minimum=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(48411)))Maximum=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(47789)))TotalPacketCount=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(47636)))LostPacketCount=def;else if(def.LoadPackage(StreamEventArgs.HideDevice(49161)))HostHopNumber=def;}
/// <summary>
/// Lazy view: enumerating it while entries are being added throws, and its order follows the
/// dictionary.
/// </summary>
public IEnumerable<Seldevel.Model.IHostStatDef>EnableEditor(){return statDefs.Select(pair=>pair.Value);}
/// <summary>
/// Snapshot array that later additions do not change.
/// </summary>
public Seldevel.Model.IHostStatDef[]UnregisterServer(){return statDefs.Values.ToArray();}
/// <summary>
/// Linear scan that returns the first entry with this ID, or null. Copied definitions keep their
/// own IDs, which may repeat.
/// </summary>
public Seldevel.Model.IHostStatDef LoadPackage(int statDefId){foreach(var pair in statDefs){if(statDefId==pair.Value.StatDefID)return pair.Value;}return null;}
/// <summary>
/// Name lookup that ignores case and returns null instead of throwing.
/// </summary>
public Seldevel.Model.IHostStatDef ExtractEditor(string name){Seldevel.Model.IHostStatDef def;if(statDefs.TryGetValue(name,out def))return def;return null;}
/// <summary>
/// Throwing version of ExtractEditor; the exception message is built around the requested name.
/// </summary>
[System.Runtime.CompilerServices.IndexerName("OrderXmlFile")]public Seldevel.Model.IHostStatDef this[string name]{get{var def=ExtractEditor(name);if(def!=null)return def;throw new Exception(StreamEventArgs.HideDevice(50079)+name+StreamEventArgs.HideDevice(50100));}}
/// <summary>
/// The result starts empty with ID assignment off, so copies keep their IDs but get new positions:
/// IDs {5, 2} give positions 0 and 1. AllStatDefs is followed to the root, so it never points at
/// another subset. A null array copies every entry. An ID with no match passes null to
/// WindowDesigner.ExtractEditor, which then fails when it reads Name.
/// </summary>
public StoreSite HideProcess(int[]statDefIds){StoreSite result=new StoreSite();result.AllStatDefs=this;while(result.AllStatDefs.AllStatDefs!=null)result.AllStatDefs=result.AllStatDefs.AllStatDefs;if(statDefIds==null){foreach(var def in EnableEditor())result.AddStatDef(WindowDesigner.ExtractEditor(def));}else{foreach(var id in statDefIds){WindowDesigner copy=WindowDesigner.ExtractEditor(LoadPackage(id));result.AddStatDef(copy);}}return result;}
/// <summary>
/// IDs in enumeration order, ready to pass back to HideProcess.
/// </summary>
public int[]CopyPage(){return EnableEditor().Select(def=>def.StatDefID).ToArray();}}}
