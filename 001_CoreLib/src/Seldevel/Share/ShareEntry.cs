/*
 * Holds one share record (target, share time, URL), with value equality over all three fields, a
 * text form showing how long ago it was shared, and a local date display.
 */
using System;using System.Collections.Generic;using System.Dynamic;using System.Linq;using System.Text;using System.Text.RegularExpressions;using System.Collections.Specialized;using System.Threading.Tasks;using CoreLib.Properties;using System.Diagnostics;using CoreLib;using Seldevel.Utils;namespace Seldevel.Share {public class ShareEntry {public ShareEntry(){}


public string Target { get; set; }

public DateTime ShareTime { get; set; }

public string URL { get; set; }

/// <summary>
/// Equals returns false for null or non-ShareEntry objects; the hash formats the same three fields
/// into one string, so equal entries hash alike.
/// </summary>
public override string ToString()
{return Target + StreamEventArgs.HideDevice(6467) + TimeSpanParser.TimeSpanToDisplay(DateTime.Now - ShareTime, true) + StreamEventArgs.HideDevice( 6486 );}public override bool Equals(object obj){if(obj as ShareEntry == null || obj == null){return false;}ShareEntry other = obj as ShareEntry;return (other.Target == Target && other.ShareTime == ShareTime && other.URL == URL);}public override int GetHashCode(){return string.Format( StreamEventArgs.HideDevice( 6497 ), Target, ShareTime, URL ).GetHashCode();}public string DisplayDate{get{System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;DateTime local = ShareTime.ToLocalTime();
// ShareTime is converted to local time, then formatted with the current thread culture's short
// date and short time patterns.
return string.Format(StreamEventArgs.HideDevice(4389), local.ToString(culture.DateTimeFormat.ShortDatePattern), local.ToString(culture.DateTimeFormat.ShortTimePattern));
}}}}
