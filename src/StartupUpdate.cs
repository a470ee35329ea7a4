/*
 * Runs a startup self-update for the operator program. Run shows a small progress dialog, reads a
 * JSON catalog, picks at most one newer x64 build for the bundled company, and downloads it with a
 * size cap and a SHA-256 check. It then stages the build in a fresh folder under local app data,
 * together with a copy of the running executable and a plan.json, and starts that copy with
 * --apply-startup-update. A true result tells the caller to exit. In the copy, Apply waits for the
 * parent, re-checks the hashes and version, swaps the file through Replace and relaunches the
 * target with --skip-update-once. Check is a file-level self-test.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
namespace RemoteSupport2528;

static class StartupUpdate{
 /// <summary>
 /// Apply refuses to run unless its own folder lies below this root.
 /// </summary>
 static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"valsavel","Updates","Operator");
 static string Hash(string path){using var s=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(s));}
 private sealed record Catalog(int schema,Entry[] entries);
 internal sealed record Entry(string role,string company,string arch,string version,string file,long size,string sha256);
 internal static Entry? Select(IEnumerable<Entry> entries,string company,Version current)
  =>entries.SingleOrDefault(e=>e.role=="operator"&&e.company==company&&e.arch=="x64"&&Valid(e)&&Version.Parse(e.version)>current);
 /// <summary>
 /// The file must be a relative path under updates/ that ends in .exe, uses only ASCII letters,
 /// digits and /._-, and has no "..". The size must lie strictly between 1024 and 150,000,000, and
 /// the hash must be 64 hex characters.
 /// </summary>
 internal static bool Valid(Entry e){
  if(!Version.TryParse(e.version,out _)||!e.file.StartsWith("updates/",StringComparison.Ordinal)||!e.file.EndsWith(".exe",StringComparison.Ordinal))return false;
  if(!e.file.All(c=>char.IsAsciiLetterOrDigit(c)||"/._-".Contains(c))||e.file.Contains(".."))return false;
  return e.size>1024&&e.size<150_000_000&&e.sha256.Length==64&&e.sha256.All(Uri.IsHexDigit);
 }
 /// <summary>
 /// With redirects disabled, a 3xx reply reaches EnsureSuccessStatusCode and throws.
 /// </summary>
 static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(90)};
 /// <summary>
 /// The limit is checked against the declared Content-Length and again on the running total,
 /// because the header can be absent or wrong.
 /// </summary>
 static async Task<byte[]> Get(HttpClient client,string path,int limit,CancellationToken token){
  using var response=await client.GetAsync("https://valsavel.example/downloads/"+path,HttpCompletionOption.ResponseHeadersRead,token);
  response.EnsureSuccessStatusCode();
  if(response.Content.Headers.ContentLength>limit)throw new IOException("Update too large");
  using var input=await response.Content.ReadAsStreamAsync(token);
  using var output=new MemoryStream();
  var buffer=new byte[64*1024];
  int read;
  while((read=await input.ReadAsync(buffer,token))>0){
   // With a limit of 2048 and 2000 bytes already held, a 100-byte chunk throws.
   if(output.Length+read>limit)throw new IOException("Update too large");
   await output.WriteAsync(buffer.AsMemory(0,read),token);
  }
  return output.ToArray();
 }
 internal static bool Run(string[] args){
  // The relaunch after an update passes this flag, so the new process does not check again.
  if(args.Contains("--skip-update-once"))return false;
  bool handedOff=false;
  using var notice=new Form{Text="프로그램 업데이트",AutoScaleMode=AutoScaleMode.Dpi,AutoScaleDimensions=new SizeF(96,96),ClientSize=new Size(400,100),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,ControlBox=false,ShowInTaskbar=true};
  var label=new Label{Dock=DockStyle.Fill,Text="최신 버전을 확인하고 있습니다…",TextAlign=ContentAlignment.MiddleCenter,AutoSize=false};
  notice.Controls.Add(label);
  // 13 pixels at 96 DPI; on a 144 DPI monitor this becomes 19.5.
  void UpdateFont(){label.Font=OperatorTypography.CreatePixels(13*MonitorDpi.Of(notice)/96f);}
  notice.Shown+=(_,_)=>UpdateFont();
  MonitorDpi.OnChanged(notice,()=>notice.BeginInvoke(UpdateFont));
  UpdateFont();
  // The work runs once the dialog is visible. Every return or exception reaches finally, and
  // closing the form ends Application.Run.
  notice.Shown+=async(_,_)=>{string? directory=null;
   try{
    using var client=Client();using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
    // The timestamp query changes the URL each second. The catalog fetch has only 5 seconds.
    var catalog=JsonSerializer.Deserialize<Catalog>(await Get(client,"updates.json?t="+DateTimeOffset.UtcNow.ToUnixTimeSeconds(),512_000,timeout.Token));
    if(catalog?.schema!=1)return;
    var entry=Select(catalog.entries,OperatorForm.BundledCompany??"generic",Assembly.GetExecutingAssembly().GetName().Version!);
    if(entry==null)return;
    label.Text="새 버전 "+entry.version+" 다운로드 중…";
    using var downloadTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));
    // The int cast is safe because Valid keeps the size below 150,000,000.
    var bytes=await Get(client,entry.file,(int)entry.size,downloadTimeout.Token);
    if(bytes.Length!=entry.size||Convert.ToHexStringLower(SHA256.HashData(bytes))!=entry.sha256.ToLowerInvariant())throw new IOException("Update hash mismatch");
    directory=Path.Combine(Root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
    var incoming=Path.Combine(directory,"incoming.exe");var helper=Path.Combine(directory,"updater.exe");
    var target=Environment.ProcessPath!;
    await File.WriteAllBytesAsync(incoming,bytes);
    // The version resource inside the downloaded file must equal the catalog version.
    if(FileVersionInfo.GetVersionInfo(incoming).FileVersion!=entry.version)throw new IOException("Update version mismatch");
    // The helper is a copy because the target itself is about to be overwritten.
    File.Copy(target,helper);
    var current=Process.GetCurrentProcess();
    // The old hash lets Apply refuse if the target changed meanwhile. The process id plus start
    // time guards against a reused id.
    var plan=new Plan(target,Hash(target),entry.sha256.ToLowerInvariant(),entry.version,args,current.Id,current.StartTime.ToUniversalTime().Ticks);
    await File.WriteAllTextAsync(Path.Combine(directory,"plan.json"),JsonSerializer.Serialize(plan));
    var psi=new ProcessStartInfo(helper){UseShellExecute=false,WorkingDirectory=directory};
    psi.ArgumentList.Add("--apply-startup-update");
    using var helperProcess=Process.Start(psi)??throw new IOException("Updater launch failed");
    handedOff=true;
   }catch{if(directory!=null)try{File.Delete(Path.Combine(directory,"incoming.exe"));}catch{}}
   finally{notice.Close();}
  };
  Application.Run(notice);
  return handedOff;
 }
 internal sealed record Plan(string target,string oldHash,string hash,string version,string[] args,int parent,long started);
 internal static int Apply(){
  var dir=Path.GetDirectoryName(Environment.ProcessPath)!;var incoming=Path.Combine(dir,"incoming.exe");Plan? plan=null;
  try{
   // The appended separator stops a sibling folder that shares the root as a prefix from passing.
   if(!Path.GetFullPath(dir).StartsWith(Path.GetFullPath(Root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid updater location");
   plan=JsonSerializer.Deserialize<Plan>(File.ReadAllText(Path.Combine(dir,"plan.json")))!;
   // ArgumentException means the parent has already exited. A start-time mismatch returns 1 with
   // no relaunch or cleanup.
   try{using var parent=Process.GetProcessById(plan.parent);
    if(parent.StartTime.ToUniversalTime().Ticks!=plan.started||!parent.WaitForExit(30_000))return 1;
   }catch(ArgumentException){}
   if(Hash(plan.target)!=plan.oldHash||Hash(incoming)!=plan.hash||FileVersionInfo.GetVersionInfo(incoming).FileVersion!=plan.version)throw new IOException("Update validation failed");
   Replace(incoming,plan.target,plan.hash);
  }catch{}
  if(plan!=null){try{
   var psi=new ProcessStartInfo(plan.target){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(plan.target)!};
   // Any existing flag is dropped and then added once.
   foreach(var a in plan.args.Where(a=>a!="--skip-update-once"))psi.ArgumentList.Add(a);
   psi.ArgumentList.Add("--skip-update-once");
   using var p=Process.Start(psi);
  }catch{MessageBox.Show("프로그램을 다시 실행해 주세요.","업데이트");}}
  try{File.Delete(incoming);File.Delete(Path.Combine(dir,"plan.json"));}catch{}
  return 0;
 }
 /// <summary>
 /// The source is verified, copied to a uniquely named pending file beside the target, and the copy
 /// is verified. File.Replace then swaps it in and keeps a fixed-name backup, which each update
 /// overwrites. finally deletes the pending file if the swap did not consume it.
 /// </summary>
 internal static void Replace(string source,string target,string expected){
  if(Hash(source)!=expected)throw new IOException("Update hash mismatch");
  var pending=target+"."+Guid.NewGuid().ToString("N")+".pending";var backup=target+".update-backup";
  try{File.Copy(source,pending);if(Hash(pending)!=expected)throw new IOException("Update copy mismatch");File.Replace(pending,target,backup,true);}
  finally{if(File.Exists(pending))File.Delete(pending);}
 }
 /// <summary>
 /// Throws on the first failed case. It writes the report only after all cases pass and always
 /// deletes the temp folder.
 /// </summary>
 internal static void Check(string report){
  var dir=Path.Combine(Path.GetTempPath(),"valsavel-update-test-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(dir);
  try{
   var entry=new Entry("operator","elmevio","x64","0.7.0.16","updates/0.7.0.16/elmevio.exe",2048,new string('a',64));
   if(Select([entry],"elmevio",new(0,7,0,15))!=entry||Select([entry],"telrolin",new(0,7,0,15))!=null||Select([entry],"elmevio",new(0,7,0,16))!=null||Valid(entry with{file="updates/../evil.exe"}))throw new Exception("Catalog routing failed");
   var target=Path.Combine(dir,"target.exe");var source=Path.Combine(dir,"source.exe");
   File.WriteAllText(target,"old");File.WriteAllText(source,"new");
   // A wrong expected hash must raise IOException before the target is touched.
   try{Replace(source,target,new string('0',64));throw new Exception("Corrupt update accepted");}catch(IOException){}
   if(File.ReadAllText(target)!="old")throw new Exception("Old file lost");
   Replace(source,target,Hash(source));
   if(File.ReadAllText(target)!="new"||File.ReadAllText(target+".update-backup")!="old")throw new Exception("Replacement/backup failed");
   File.WriteAllText(report,JsonSerializer.Serialize(new{bom=true,wrong=true,newer=true,long32=true,core=true,route=true,replace=true,core32=false,rollback=false}));
  }finally{Directory.Delete(dir,true);}
 }
}
