/*
 * Runs a fixed sequence of self-checks and writes a JSON report to reportPath, returning 0 on
 * success and 1 on the first failure. Each check throws on failure and appends a description on
 * success, so the report lists what passed before any error. The checks exercise ReceivedFileStore
 * in a throwaway temp folder, a DPAPI round trip, expected rejections from SecureDesktopWorker,
 * and repeated disposal of SecureDesktopClient over real named pipes. The temp folder's files are
 * deleted afterwards whatever the outcome.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Drawing;

namespace RemoteSupport2528;
internal static class ProgramSelfTests
{
 internal static int Run(string reportPath)
 {
  // A fresh GUID per run keeps concurrent runs from sharing files.
  var directory=Path.Combine(Path.GetTempPath(),"valsavel-file-test-"+Guid.NewGuid().ToString("N"));
  var checks=new List<string>();
  // Any exception ends the run with ok=false, its message and the checks passed so far.
  try{
   var bytes=System.Text.Encoding.UTF8.GetBytes("valsavel 한글 파일 수신 검증");
   var hash=Convert.ToHexString(SHA256.HashData(bytes));
   var first=ReceivedFileStore.SaveAsync(directory,"한글 수신.txt",bytes,bytes.Length,hash).GetAwaiter().GetResult();
   if(!File.ReadAllBytes(first).SequenceEqual(bytes)) throw new Exception("File content mismatch");
   checks.Add("Verified incoming UTF-8 filename and bytes");
   // The same name again must not overwrite: attempt 0 hits an existing file, so the save lands on
   // "한글 수신 (1).txt" and the first file must still hold the original bytes.
   var second=ReceivedFileStore.SaveAsync(directory,"한글 수신.txt",bytes,bytes.Length,hash).GetAwaiter().GetResult();
   if(first==second||!File.ReadAllBytes(first).SequenceEqual(bytes)) throw new Exception("Existing file overwritten");
   checks.Add("Duplicate receive preserves original and creates new filename");
   var rejected=false;
   // A hash that does not match the content must be refused, and no file may be left behind.
   try{ReceivedFileStore.SaveAsync(directory,"bad.txt",bytes,bytes.Length,new string('0',64)).GetAwaiter().GetResult();}
   catch(InvalidOperationException){rejected=true;}
   if(!rejected||File.Exists(Path.Combine(directory,"bad.txt"))) throw new Exception("Corrupt file accepted");
   checks.Add("Invalid SHA256 rejected without saving");
   rejected=false;
   // Path.GetFileName strips the "../" part, so the name differs from its input and is refused.
   try{ReceivedFileStore.SaveAsync(directory,"../escape.txt",bytes,bytes.Length,hash).GetAwaiter().GetResult();}
   catch(InvalidOperationException){rejected=true;}
   if(!rejected) throw new Exception("Path traversal accepted");
   checks.Add("File path traversal rejected");
   rejected=false;
   // The stem CON matches the reserved-name pattern even with an extension.
   try{ReceivedFileStore.SaveAsync(directory,"CON.txt",bytes,bytes.Length,hash).GetAwaiter().GetResult();}
   catch(InvalidOperationException){rejected=true;}
   if(!rejected) throw new Exception("Reserved name accepted");
   checks.Add("Windows reserved filename rejected");
   // The token is cancelled before the call, so SaveAsync must throw after validation and before
   // creating any file.
   using(var cancellation=new CancellationTokenSource()){cancellation.Cancel();rejected=false;
   try{ReceivedFileStore.SaveAsync(directory,"cancelled.txt",bytes,bytes.Length,hash,cancellation.Token).GetAwaiter().GetResult();}
   catch(OperationCanceledException){rejected=true;}if(!rejected||File.Exists(Path.Combine(directory,"cancelled.txt")))throw new Exception("Cancelled transfer saved");}
   checks.Add("Stopped support cancels file save");
   // Data protected for the current user must decrypt back to the same bytes.
   if(!System.Security.Cryptography.ProtectedData.Unprotect(System.Security.Cryptography.ProtectedData.Protect(bytes,null,System.Security.Cryptography.DataProtectionScope.CurrentUser),null,System.Security.Cryptography.DataProtectionScope.CurrentUser).SequenceEqual(bytes))throw new Exception("DPAPI round trip failed");
   checks.Add("Windows user-bound encrypted credential round trip");
   // The worker is expected to refuse a message whose type it does not support.
   rejected=false;try{using var doc=JsonDocument.Parse("{\"type\":\"shell.exec\",\"command\":\"anything\"}");SecureDesktopWorker.ValidateInput(doc.RootElement);}catch(InvalidOperationException){rejected=true;}
   if(!rejected)throw new Exception("Privileged worker accepted arbitrary operation");checks.Add("Privileged desktop worker rejects arbitrary operations");
   // A 32768 by 32768 capture rectangle is expected to be refused.
   rejected=false;try{SecureDesktopWorker.ValidateBounds(new Rectangle(0,0,32768,32768));}catch(InvalidOperationException){rejected=true;}
   if(!rejected)throw new Exception("Privileged worker accepted unbounded capture");checks.Add("Privileged desktop capture bounds constrained");
   // An x of 2 is expected to be refused as a cursor position.
   rejected=false;try{using var doc=JsonDocument.Parse("{\"type\":\"move\",\"x\":2,\"y\":0}");SecureDesktopWorker.ValidateInput(doc.RootElement);}catch(InvalidOperationException){rejected=true;}
   if(!rejected)throw new Exception("Privileged worker accepted invalid cursor");checks.Add("Privileged desktop worker validates cursor coordinates");
   PipeDisposalChecks(checks).GetAwaiter().GetResult();
   ToolbarChecks.Verify(checks);
   BootSupportChecks.Verify(checks).GetAwaiter().GetResult();
   // Only the success report is indented.
   File.WriteAllText(reportPath,JsonSerializer.Serialize(new{ok=true,checks},new JsonSerializerOptions{WriteIndented=true}));return 0;
  }catch(Exception e){File.WriteAllText(reportPath,JsonSerializer.Serialize(new{ok=false,error=e.Message,checks}));return 1;}
  finally{if(Directory.Exists(directory)){foreach(var file in Directory.GetFiles(directory))File.Delete(file);Directory.Delete(directory,false);}}
 }
 /// <summary>
 /// Each loop runs twice, with and without an early close, over a freshly named single-instance
 /// pipe pair.
 /// </summary>
 private static async Task PipeDisposalChecks(List<string>checks)
 {
  foreach(var closedFirst in new[]{false,true})
  {
   var name="valsavel-test-"+Guid.NewGuid().ToString("N");
   using var pipe=new System.IO.Pipes.NamedPipeServerStream(name,System.IO.Pipes.PipeDirection.InOut,1,System.IO.Pipes.PipeTransmissionMode.Byte,System.IO.Pipes.PipeOptions.Asynchronous);
   using var peer=new System.IO.Pipes.NamedPipeClientStream(".",name,System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous);
   // Both ends connect together, since waiting for the server alone would block without a client.
   await Task.WhenAll(pipe.WaitForConnectionAsync(),peer.ConnectAsync());
   var client=new SecureDesktopClient(pipe,"test");
   if(closedFirst)pipe.Dispose();
   // Disposing twice must not throw, and the client must report itself disconnected afterwards.
   client.Dispose();client.Dispose();if(client.Connected)throw new Exception("Disposed pipe still connected");
   checks.Add(closedFirst?"Already closed secure pipe cleanup is safe and repeatable":"Connected secure pipe cleanup is safe and repeatable");
  }
  foreach(var closedFirst in new[]{false,true})
  {
   var name="valsavel-test-"+Guid.NewGuid().ToString("N");
   using var pipe=new System.IO.Pipes.NamedPipeServerStream(name,System.IO.Pipes.PipeDirection.InOut,1,System.IO.Pipes.PipeTransmissionMode.Byte,System.IO.Pipes.PipeOptions.Asynchronous);
   using var peer=new System.IO.Pipes.NamedPipeClientStream(".",name,System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous);
   await Task.WhenAll(pipe.WaitForConnectionAsync(),peer.ConnectAsync());
   var client=new SecureDesktopClient(pipe,"test");
   // Only the early-close case starts a capture, leaving a request pending when the client is
   // disposed.
   var capture=closedFirst?client.Capture(new Rectangle(0,0,1,1),640,30,32):null;
   if(closedFirst)
   {
    // leaveOpen keeps disposing the reader from closing peer, which the enclosing using still
    // disposes.
    using var reader=new StreamReader(peer,System.Text.Encoding.UTF8,false,4096,true);
    // Reading one line proves the capture request actually reached the pipe within three seconds.
    if(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(3))==null)throw new Exception("Pending pipe request not sent");
   }
   else peer.Dispose();
   client.Dispose();client.Dispose();
   if(capture!=null)
   {
    // A timeout is not in the filter, so a capture that never finishes propagates out and fails
    // the run.
    var cancelled=false;try{await capture.WaitAsync(TimeSpan.FromSeconds(3));}catch(Exception e)when(e is IOException or ObjectDisposedException or OperationCanceledException){cancelled=true;}
    if(!cancelled)throw new Exception("Pending secure request was not cancelled");
   }
   checks.Add(closedFirst?"Disposing secure pipe cancels pending capture without UI cleanup exception":"Disconnected secure pipe cleanup does not throw");
  }
 }
}
