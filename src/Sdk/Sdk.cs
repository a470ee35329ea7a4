/*
 * Relays JPEG frames over a WebSocket that is authenticated with tickets from the supplied
 * provider. ConnectAsync accepts plain ws only for loopback and allows eight seconds for
 * connecting, sending the auth message and reading a text reply whose type is "ready". Only then
 * does it start two background loops: one raises FrameReceived for binary messages, the other
 * re-sends a fresh ticket every 15 seconds. All sends share one semaphore, so only one SendAsync
 * is in flight at a time. A failure in either loop calls Dispose, which cancels the shared stop
 * token and aborts the socket.
 */
using System.Text.Json;
using System.Net.WebSockets;
namespace RemoteSupport2528.Sdk;
public sealed record RelayTicket(string Url,string Ticket);
public sealed class FrameRelay:IDisposable{
 readonly ClientWebSocket socket=new();readonly SemaphoreSlim sendLock=new(1);readonly CancellationTokenSource stop=new();readonly Func<Task<RelayTicket>> tickets;
 /// <summary>
 /// Connected turns false as soon as Dispose cancels stop, even before the socket state changes;
 /// disposed is an int so Dispose can flip it with Interlocked.
 /// </summary>
 public event Action<byte[]>? FrameReceived;public bool Connected=>!stop.IsCancellationRequested&&socket.State==WebSocketState.Open;Task? receiving;Task? renewing;int disposed;
 public FrameRelay(Func<Task<RelayTicket>> ticketProvider,System.Net.IWebProxy? proxy=null){tickets=ticketProvider;socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);if(proxy!=null)socket.Options.Proxy=proxy;}
 /// <summary>
 /// The linked 8-second source covers all three handshake steps together, and stop is linked in so
 /// a Dispose during connect aborts it; the loops start only after the ready check passes.
 /// </summary>
 public async Task ConnectAsync(CancellationToken cancellation=default){var ticket=await tickets();var uri=new Uri(ticket.Url);if(uri.Scheme!="wss"&&!(uri.Scheme=="ws"&&uri.IsLoopback))throw new InvalidOperationException("WSS is required outside loopback tests.");using var initial=CancellationTokenSource.CreateLinkedTokenSource(cancellation,stop.Token);initial.CancelAfter(TimeSpan.FromSeconds(8));await socket.ConnectAsync(uri,initial.Token);await Authenticate(ticket.Ticket,initial.Token);var result=await Read(initial.Token);using var reply=JsonDocument.Parse(result.Item2);if(result.Item1!=WebSocketMessageType.Text||reply.RootElement.GetProperty("type").GetString()!="ready")throw new InvalidOperationException("Relay authentication failed.");receiving=ReceiveLoop();renewing=RenewLoop();}
 /// <summary>
 /// The 5-second timeout also covers waiting for sendLock, so a send queued behind a slow one can
 /// time out without reaching the socket.
 /// </summary>
 async Task Send(ReadOnlyMemory<byte> bytes,WebSocketMessageType kind,CancellationToken ct){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct,stop.Token);timeout.CancelAfter(TimeSpan.FromSeconds(5));await sendLock.WaitAsync(timeout.Token);try{await socket.SendAsync(new ArraySegment<byte>(bytes.ToArray()),kind,true,timeout.Token);}finally{sendLock.Release();}}
 Task Authenticate(string ticket,CancellationToken ct)=>Send(JsonSerializer.SerializeToUtf8Bytes(new{type="auth",ticket}),WebSocketMessageType.Text,ct);
 /// <summary>
 /// Reassembles fragmented messages in 16384-byte reads until EndOfMessage; a 1,000,000-byte cap
 /// across all fragments matches the largest frame SendFrameAsync accepts, and a Close message
 /// surfaces as WebSocketException.
 /// </summary>
 async Task<(WebSocketMessageType,byte[])> Read(CancellationToken ct){using var data=new MemoryStream();var buffer=new byte[16384];WebSocketReceiveResult result;do{result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),ct);if(result.MessageType==WebSocketMessageType.Close)throw new WebSocketException("Relay closed.");if(data.Length+result.Count>1000000)throw new InvalidOperationException("Relay frame too large.");data.Write(buffer,0,result.Count);}while(!result.EndOfMessage);return (result.MessageType,data.ToArray());}
 /// <summary>
 /// Text messages are read and dropped; handlers run on this loop, so a slow FrameReceived
 /// subscriber delays the next read.
 /// </summary>
 async Task ReceiveLoop(){try{while(!stop.IsCancellationRequested){var received=await Read(stop.Token);if(received.Item1==WebSocketMessageType.Binary)FrameReceived?.Invoke(received.Item2);}}catch(Exception exception) when(exception is WebSocketException or OperationCanceledException or IOException or InvalidOperationException){Dispose();}}
 /// <summary>
 /// Catches everything, so a ticket provider failure or a send timeout during renewal also tears
 /// the connection down.
 /// </summary>
 async Task RenewLoop(){try{while(!stop.IsCancellationRequested){await Task.Delay(15000,stop.Token);var ticket=await tickets();await Authenticate(ticket.Ticket,stop.Token);}}catch{Dispose();}}
 /// <summary>
 /// Accepts 3 to 1,000,000 bytes, the same upper bound the receiver enforces on incoming messages.
 /// </summary>
 public async Task SendFrameAsync(ReadOnlyMemory<byte> jpeg,CancellationToken cancellation=default)
 {if(jpeg.Length is > 1000000 or < 3)throw new ArgumentException("Invalid JPEG frame size.");await Send(jpeg,WebSocketMessageType.Binary,cancellation);}
 /// <summary>
 /// The Interlocked exchange lets only the first caller run the teardown when both loops and user
 /// code call Dispose concurrently.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;stop.Cancel();socket.Abort();socket.Dispose();}
}
