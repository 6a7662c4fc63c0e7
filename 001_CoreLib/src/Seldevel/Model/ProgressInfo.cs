/*
 * Remotable progress tracker. Callers report through UpdateProgress and
 * SetCurrentOperationCompleted, which raise events for subscribers. Cancel signals the shared
 * CancelTokenSource.
 */
namespace Seldevel.Model{using System.Collections.Generic;using System.Linq;using System;using Remoting;using System.Threading;using System.Threading.Tasks;using System.Reactive.Subjects;using System.Runtime.Serialization;using CoreLib;[HasSurrogateType(typeof(ProgressInfoProxy))]public class ProgressInfo:RemotableService,IProgressInfo{public event Action CurrentOperationsCompleted;public readonly CancellationTokenSource CancelTokenSource=new CancellationTokenSource();public event ViewProvider ProgressChanged;public string LoaderID{get{return ContractID;}}
public string LastStatusMessage{get;private set;}
public ProgressInfo(IServerTransport transport):base(transport,StreamEventArgs.HideDevice(50307),false){}
public float TotalOperations{get;set;}
public float CompletedOperations{get;set;}
/// <summary>
/// The handler is copied to a local first, so an unsubscribe between the null check and the call
/// cannot leave it null.
/// </summary>
public void SetCurrentOperationCompleted(){var handler=CurrentOperationsCompleted;if(handler!=null)handler();}
/// <summary>
/// A null message leaves LastStatusMessage unchanged, but the event still fires with a null
/// StatusMessage.
/// </summary>
public void UpdateProgress(float percentComplete,string statusMessage=null){if(statusMessage!=null)LastStatusMessage=statusMessage;var handler=ProgressChanged;if(handler!=null)handler(new ProgressChangedEventArgs{ProgressPercent=percentComplete,StatusMessage=statusMessage});}
public void Cancel(){CancelTokenSource.Cancel();}
string IProgressInfo.ContractID{get{return base.ContractID;}set{base.ContractID=value;}}}}
