/*
 * Stands in for the operator web service as an HttpMessageHandler, answering by the action named
 * in the query string with JSON and counting each kind of request. Tests set flags to force
 * expired logins, failed logouts or a contested number 1. They use the TaskCompletionSource pairs
 * to see a logout or stop begin and to hold it until released.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace RemoteSupport2528;
sealed class SyntheticOperatorServer:HttpMessageHandler{
 /// <summary>
 /// Continuations run asynchronously, so a test awaiting StopStarted does not run inline inside the
 /// handler's request.
 /// </summary>
 internal TaskCompletionSource StopStarted=new(TaskCreationOptions.RunContinuationsAsynchronously);
 internal TaskCompletionSource ReleaseStop=new(TaskCreationOptions.RunContinuationsAsynchronously);
 internal int Logins,ExpireLists,Logouts,Stops,WaitingRequests;
 internal bool DelayStop,FailLogout,RejectWaiting;
 internal object[] Devices={};
 internal HashSet<int> Waiting=[1,2,15];
 internal TaskCompletionSource LogoutStarted=new(TaskCreationOptions.RunContinuationsAsynchronously);
 internal TaskCompletionSource ReleaseLogout=new(TaskCreationOptions.RunContinuationsAsynchronously);
 protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){
  var query=request.RequestUri!.Query;
  object result=new{ok=true};
  var status=HttpStatusCode.OK;
  // Actions match by substring, in order. The first ExpireLists list requests get 401. waiting-set
  // with on true picks the lowest free number (3 with the default set 1, 2, 15), skipping 1 under
  // RejectWaiting; finding none, or a manual request for 1 under RejectWaiting, gives 409. Logout
  // waits for ReleaseLogout before failing or clearing Waiting.
  if(query.Contains("action=login")){Logins++;result=new{csrf="synthetic"};}
  else if(query.Contains("action=session"))result=new{account="dnds"};
  else if(query.Contains("action=list")&&ExpireLists-->0){status=HttpStatusCode.Unauthorized;result=new{error="Synthetic expired login"};}
  else if(query.Contains("action=list"))result=new{@operator=new{numbers=Waiting.Order().ToArray(),codes=Waiting.ToDictionary(number=>number.ToString(),number=>(123400+number).ToString())},devices=Devices,audit=Array.Empty<object>()};
  else if(query.Contains("action=public-operators"))result=new{operators=Enumerable.Range(1,15).Select(number=>new{number,active=Waiting.Contains(number)||RejectWaiting&&number==1})};
  else if(query.Contains("action=waiting-set")){WaitingRequests++;using var body=JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellation));var root=body.RootElement;var number=root.GetProperty("number").GetInt32();var auto=root.TryGetProperty("on",out var automatic)&&automatic.GetBoolean();if(auto)number=Enumerable.Range(1,15).FirstOrDefault(n=>!Waiting.Contains(n)&&(!RejectWaiting||n!=1));if(number==0||!auto&&RejectWaiting&&number==1){status=HttpStatusCode.Conflict;result=new{error="이미 다른 상담원이 사용하는 번호입니다."};}else{if(!root.TryGetProperty("active",out var active)||active.GetBoolean())Waiting.Add(number);else Waiting.Remove(number);result=new{ok=true,@operator=new{number,numbers=Waiting.Order().ToArray()}};}}
  else if(query.Contains("action=logout")){Logouts++;LogoutStarted.TrySetResult();await ReleaseLogout.Task.WaitAsync(cancellation);if(FailLogout){status=HttpStatusCode.ServiceUnavailable;result=new{error="Synthetic outage"};}else Waiting.Clear();}
  else if(query.Contains("action=stop")){Stops++;StopStarted.TrySetResult();if(DelayStop)await ReleaseStop.Task.WaitAsync(cancellation);}
  // Every reply, including the error ones, is serialized as a UTF-8 JSON body with the chosen
  // status.
  return new(status){Content=new StringContent(JsonSerializer.Serialize(result),Encoding.UTF8,"application/json")};
 }
}
