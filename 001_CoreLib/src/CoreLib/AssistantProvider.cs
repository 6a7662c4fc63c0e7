/*
 * Defines a stat whose value comes from JavaScript run in its own Jint engine. The constructor
 * reads from the JSON definition the names of the stats the script needs, the stat's name and the
 * script text, and runs the script once so its functions exist in the engine. EnableEditor then
 * passes the current values of those stats into the engine and calls a script function for the
 * result.
 */
namespace CoreLib{using System.Collections.Generic;using System.Linq;using System;using Jint.Native;using Jint.Native.Object;using Jint;using Newtonsoft.Json.Linq;using System.Runtime.Serialization;using Remoting;using Seldevel.Controller;[HasSurrogateType(typeof(WindowDesigner))]public class AssistantProvider:Seldevel.Model.IHostStatDef{int statDefId;string name;TypeCode typeCode;object defaultValue;int relativePosition;readonly Engine engine;readonly JObject settings;readonly string[]statsNeeded;public AssistantProvider(JObject definition){engine=new Engine();settings=definition;statsNeeded=((JToken)Settings[StreamEventArgs.HideDevice(50284)]).Values<string>().ToArray();Name=((JToken)definition).Value<string>(StreamEventArgs.HideDevice(2164));TypeCode=Utils.SerializationHelper.GetTypeCode(Type.GetTypeFromHandle(EmulatorLoader.HideDevice()));Engine.Execute(((JToken)definition).Value<string>(StreamEventArgs.HideDevice(8931)));}
public int StatDefID{get{return statDefId;}set{statDefId=value;}}
public string Name{get{return name;}set{name=value;}}
public TypeCode TypeCode{get{return typeCode;}set{typeCode=value;}}
public object DefaultValue{get{return defaultValue;}set{defaultValue=value;}}
public int RelativePosition{get{return relativePosition;}set{relativePosition=value;}}
Engine Engine{get{return engine;}}
JObject Settings{get{return settings;}}
string[]StatsNeeded{get{return statsNeeded;}}
/// <summary>
/// The engine lock is held from setting the globals through the call, so two callers cannot mix
/// each other's inputs. Each needed stat is read from the view and set as a global whose name is
/// formatted from the stat name. A number or string result is returned, and any other result type
/// that passes the check throws. When the check fails, StreamTree.keywordsInitialized is returned.
/// </summary>
public object EnableEditor(ViewList view){lock(Engine){foreach(string statName in StatsNeeded){var def=view.StatDefs[statName];var value=view[def];Engine.SetValue(string.Format(StreamEventArgs.HideDevice(50151),statName),value);}JsValue result=Engine.Invoke(StreamEventArgs.HideDevice(50158),new BuilderService());if(PaneOptions.HideDevice(result,PackageSet.keywordsInitialized)){if(result.IsNumber())return result.AsNumber();else if(result.IsString())return result.AsString();else throw new Exception(StreamEventArgs.HideDevice(50187));}else return StreamTree.keywordsInitialized;}}
/// <summary>
/// Copies the name, default, ID and position; the engine and the script settings are not carried
/// over.
/// </summary>
public static implicit operator WindowDesigner(AssistantProvider def){return new WindowDesigner(def.Name,def.DefaultValue){StatDefID=def.StatDefID,RelativePosition=def.RelativePosition};}}}
