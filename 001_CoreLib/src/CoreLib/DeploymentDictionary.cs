/*
 * Typed stat definition whose default value has type T0 and whose type code always comes from T0.
 * Implicit conversions copy the name, default, ID and position to and from the untyped
 * WindowDesigner. The indexer reads or writes this stat's value on a host stat.
 */
namespace CoreLib{using System.Collections.Generic;using System.Linq;using System;using System.ComponentModel;using System.Xml.Linq;using Jint.Native;using Newtonsoft.Json.Linq;using System.Runtime.Serialization;using Remoting;[HasSurrogateType(typeof(WindowDesigner))]public class DeploymentDictionary<T0>:Seldevel.Model.IHostStatDef{T0 defaultValue;int statDefId;string name;int relativePosition;public DeploymentDictionary(string name,T0 defaultValue){Name=name;DefaultValue=defaultValue;}
public T0 DefaultValue{get{return defaultValue;}set{defaultValue=value;}}
/// <summary>
/// The untyped setter casts to T0, so an object of another type throws.
/// </summary>
object Seldevel.Model.IHostStatDef.DefaultValue{get{return DefaultValue;}set{DefaultValue=(T0)value;}}
public int StatDefID{get{return statDefId;}set{statDefId=value;}}
public string Name{get{return name;}set{name=value;}}
/// <summary>
/// Derived from T0 on every read, and setting it always throws InvalidOperationException.
/// </summary>
public TypeCode TypeCode{get{return Utils.SerializationHelper.GetTypeCode(typeof(T0));}set{throw new InvalidOperationException();}}
public int RelativePosition{get{return relativePosition;}set{relativePosition=value;}}
/// <summary>
/// A null default becomes default(T0), for example 0 for int; a non-null default of another type
/// throws on the cast.
/// </summary>
public static implicit operator DeploymentDictionary<T0>(WindowDesigner def){return new DeploymentDictionary<T0>(def.Name,def.DefaultValue!=null?(T0)def.DefaultValue:default(T0)){StatDefID=def.StatDefID,RelativePosition=def.RelativePosition};}
public static implicit operator WindowDesigner(DeploymentDictionary<T0>def){return new WindowDesigner(def.Name,def.DefaultValue){StatDefID=def.StatDefID,RelativePosition=def.RelativePosition};}
/// <summary>
/// Reading with a null hostStat, or a present host with no value, returns fallback;
/// setting with a null hostStat is not guarded.
/// </summary>
[System.Runtime.CompilerServices.IndexerName("UnregisterServer")]public T0 this[Seldevel.Model.IRouteHostStat hostStat,T0 fallback=default(T0)]{get{if(hostStat==null)return fallback;return hostStat.GetValue<T0>(this,fallback);}set{hostStat.SetValue<T0>(this,value);}}}}
