/*
 * Remotable data holders with public setters: the connection state, open session count and last
 * error for two hub connections, and the percent and message that progress events carry.
 */
namespace Seldevel.Model{using System.Collections.Generic;using System.Linq;using System;using Remoting;using MagHubClient;[ConstructClass(ConstructType.RemotableType)]public class SentinelConnectionInfo:ISentinelConnectionInfo{public SentinelConnectionInfo(){}
public MagHubClientConnectionState ConnectionState{get;set;}
public int OpenSentinelSessions{get;set;}
public string LastConnectionErrorMessage{get;set;}}[ConstructClass(ConstructType.RemotableType)]public class MagnetoConnectionInfo:IMagnetoConnectionInfo{public MagnetoConnectionInfo(){}
public MagHubClientConnectionState ConnectionState{get;set;}
public int OpenMagnetoSessions{get;set;}
public string LastConnectionErrorMessage{get;set;}}[ConstructClass(ConstructType.RemotableType)]public class ProgressChangedEventArgs:IProgressChangedEventArgs{public ProgressChangedEventArgs(){}
/// <summary>
/// ProgressInfo passes its argument through unchecked, so no range is enforced.
/// </summary>
public float ProgressPercent{get;set;}
public string StatusMessage{get;set;}}}
