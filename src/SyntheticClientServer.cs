using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web;
namespace RemoteSupport2528;
/// <summary>
/// Test double for the support server as the customer client sees it: requests never leave the
/// process, each action gets a JSON reply, and counters and flags let VerifyRuntime script and
/// check the outcome. Every instance serves the same session id.
/// </summary>
sealed class SyntheticClientServer:HttpMessageHandler{
 internal int Polls,Uploads,Downloads,Acks,NoticeErrors,RelayTickets;
 /// <summary>
 /// Any status other than OK is returned for every action, with a JSON error body.
 /// </summary>
 internal HttpStatusCode Status=HttpStatusCode.OK;
 internal string Sid=new('c',48);
 internal byte[] Payload=[];
 internal bool FailAck,JointSupport;
 internal JsonElement? Transfer;
 internal string? LastCaptureMode;
 protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){
  var query=HttpUtility.ParseQueryString(request.RequestUri!.Query);
  var action=query["action"];
  using var body=request.Content is null?null:JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellation));
  object result=new{ok=true};
  var status=HttpStatusCode.OK;
  // A failed acknowledgement still counts, so a retry shows up as a second ack.
  if(action=="client-file-ack")Acks++;
  if(Status!=HttpStatusCode.OK){status=Status;result=new{error="Synthetic outage"};}
  // The session is already active and never an offer, so the client only serves it when it has
  // approved this id itself. One input per poll, on monitor 0.
  else if(action=="poll"){Polls++;result=new{status=(object?)null,session=new{id=Sid,state="active",source="dashboard-auto",transfers=Transfer is JsonElement transfer?(object)transfer:new{},joint=JointSupport},inputs=new[]{new{type="move",x=0.5,y=0.5,monitorIndex=0}},command=(object?)null};}
  else if(action=="upload")Uploads++;
  // The relay is never available, so frames go over HTTP.
  else if(action=="relay-ticket"){RelayTickets++;status=HttpStatusCode.ServiceUnavailable;result=new{error="Synthetic relay unavailable"};}
  else if(action=="client-file-get"){Downloads++;var part=int.Parse(query["part"]!);var offset=Math.Min(Payload.Length,part*192*1024);result=new{data=Convert.ToBase64String(Payload,offset,Math.Min(192*1024,Payload.Length-offset))};}
  else if(action=="client-file-ack"&&FailAck){status=HttpStatusCode.ServiceUnavailable;result=new{error="Synthetic acknowledgement failure"};}
  else if(action=="client-feature"){var root=body!.RootElement;var data=root.GetProperty("data");var kind=root.GetProperty("kind").GetString();if(kind=="capture")LastCaptureMode=data.GetProperty("mode").GetString();else if(kind=="notice"&&data.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.True)NoticeErrors++;}
  return new(status){Content=new StringContent(JsonSerializer.Serialize(result),Encoding.UTF8,"application/json")};
 }
}
/// <summary>
/// Offline server for the customer preview: a launcher with a mix of free, busy and absent
/// counselor numbers and no session; every other action succeeds.
/// </summary>
sealed class PreviewServer:HttpMessageHandler{
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){
  object result=HttpUtility.ParseQueryString(request.RequestUri!.Query)["action"]=="poll"
   ?new{status=(object?)null,operators=Enumerable.Range(1,15).Where(number=>number%4!=0).Select(number=>new{number,available=true,is_busy=number%3==0}).ToArray()}
   :new{ok=true};
  return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(JsonSerializer.Serialize(result),Encoding.UTF8,"application/json")});
 }
}
/// <summary>
/// Holds its first response until Release is completed, so a check can look at the client while
/// its first request is still pending; later requests get "{}" at once.
/// </summary>
sealed class DelayedStartupServer:HttpMessageHandler{
 internal TaskCompletionSource<HttpResponseMessage> Release=new(TaskCreationOptions.RunContinuationsAsynchronously);
 int requests;
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation)=>
  Interlocked.Increment(ref requests)==1?Release.Task.WaitAsync(cancellation):Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")});
}
/// <summary>
/// Never answers a relay ticket: the request waits until the client cancels it, which completes
/// Cancelled. Uploads succeed and are counted.
/// </summary>
sealed class DelayedRelayServer:HttpMessageHandler{
 internal int Uploads,Tickets;
 internal TaskCompletionSource Cancelled=new(TaskCreationOptions.RunContinuationsAsynchronously);
 protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){
  var action=HttpUtility.ParseQueryString(request.RequestUri!.Query)["action"];
  if(action=="relay-ticket"){Tickets++;try{await Task.Delay(Timeout.Infinite,cancellation);}finally{Cancelled.TrySetResult();}}
  if(action=="upload")Uploads++;
  return new(HttpStatusCode.OK){Content=new StringContent("{\"ok\":true}",Encoding.UTF8,"application/json")};
 }
}
/// <summary>
/// Every poll reports that the operator closed session Sid; disconnects are counted.
/// </summary>
sealed class EndedCustomerServer:HttpMessageHandler{
 internal string Sid=new('b',48);
 internal int Disconnects;
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){
  var action=HttpUtility.ParseQueryString(request.RequestUri!.Query)["action"];
  object result=new{ok=true};
  if(action=="poll")result=new{customer_exit=new{reason="operator-closed",session_id=Sid}};
  else if(action=="client-disconnect")Disconnects++;
  return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(JsonSerializer.Serialize(result),Encoding.UTF8,"application/json")});
 }
}
