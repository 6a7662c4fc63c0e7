/*
 * Plain, untyped stat definition that the other definition types convert to, and the form
 * StoreSite stores; it holds a name, an ID, a position and a boxed default.
 */
namespace CoreLib{using System.Collections.Generic;using System.Linq;using System;using System.Runtime.Serialization;using Remoting;[ConstructClass(ConstructType.RemotableType)]public class WindowDesigner:Seldevel.Model.IHostStatDef{TypeCode typeCode;string name;int statDefId;int relativePosition;object defaultValue;
public WindowDesigner(){}
public WindowDesigner(string name,object defaultValue){Name=name;DefaultValue=defaultValue;}
/// <summary>
/// With a non-null default, the type code comes from the value itself and the stored field is
/// ignored; the field only counts when the default is null.
/// </summary>
public TypeCode TypeCode{get{var defVal=DefaultValue;return defVal==null?typeCode:Utils.SerializationHelper.GetTypeCode(defVal);}set{typeCode=value;}}
public string Name{get{return name;}set{name=value;}}
public int StatDefID{get{return statDefId;}set{statDefId=value;}}
public bool LoadPackage(string otherName){return Name.Equals(otherName,StringComparison.OrdinalIgnoreCase);}
public int RelativePosition{get{return relativePosition;}set{relativePosition=value;}}
public object DefaultValue{get{return defaultValue;}set{defaultValue=value;}}
public static WindowDesigner ExtractEditor(Seldevel.Model.IHostStatDef source){return new WindowDesigner(source.Name,source.DefaultValue){StatDefID=source.StatDefID,RelativePosition=source.RelativePosition};}
public override string ToString(){return Name;}
/// <summary>
/// Equality uses the ID and type code but not the name, which fits GetHashCode hashing the ID
/// alone.
/// </summary>
public override bool Equals(object obj){var def=obj as Seldevel.Model.IHostStatDef;if(def==null)return false;return def.StatDefID==StatDefID&&def.TypeCode==TypeCode;}
public override int GetHashCode(){return StatDefID.GetHashCode();}}}
