/*
 * Opens a maximized WebView2 window that loads console.html from a local folder through a virtual
 * host, with every api.php request answered by canned data. Page script errors and unhandled
 * rejections are posted back and appended to preview-errors.txt in that folder. Setup runs in the
 * form's Shown handler, and any exception shows a message box and closes the form.
 */
using System.Text.Json;
using System.Web; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;

namespace RemoteSupport2528;
static class ToolbarPreview
{
    internal static void Run(string folder)
    {
        using var form=new Form(); form.Text="valsavel 상단 메뉴 검증 · 오프라인 테스트"; form.WindowState=FormWindowState.Maximized;
        var browser=new WebView2{Dock=DockStyle.Fill}; form.Controls.Add(browser);
        // A fixed user-data folder under the temp path keeps this preview's browser profile
        // separate.
        form.Shown+=async (_,_)=>{try{var data=Path.Combine(Path.GetTempPath(),"valsavel-toolbar-preview");var environment=await CoreWebView2Environment.CreateAsync(null,data,null);await browser.EnsureCoreWebView2Async(environment);var view=browser.CoreWebView2;
view.WebMessageReceived+=(_,e)=>File.AppendAllText(Path.Combine(folder,"preview-errors.txt"),e.WebMessageAsJson+Environment.NewLine);
// Injected before any page script runs, so errors raised while the console loads are captured too.
await view.AddScriptToExecuteOnDocumentCreatedAsync("window.addEventListener('error',e=>chrome.webview.postMessage({error:e.message,line:e.lineno,source:e.filename}));window.addEventListener('unhandledrejection',e=>chrome.webview.postMessage({error:String(e.reason)}));");
// The filter must be registered for WebResourceRequested to fire for api.php; other paths are
// served straight from folder.
view.SetVirtualHostNameToFolderMapping("support.example",Path.GetFullPath(folder),CoreWebView2HostResourceAccessKind.Allow);view.AddWebResourceRequestedFilter("https://support.example/api.php*",CoreWebView2WebResourceContext.All);
string id=new('a',32);string sid=new('b',48);
// The response is chosen by the action query parameter; unknown or missing actions get {ok:true},
// and the viewer id in list matches the one in the start URL.
view.WebResourceRequested+=(_,e)=>{var action=HttpUtility.ParseQueryString(new Uri(e.Request.Uri).Query)["action"]??"";object value=action switch{
"session"=>new{status="offline",position="dnds"},
"list"=>new{viewers=new[]{new{id,sessionId=sid,name="오프라인 메뉴 검증",status="active",capture=true,input=true,monitorCount=1}},groups=Array.Empty<object>(),primary=new{keys=new[]{1},map=new Dictionary<string,string>{{"1","123456"}}}},
"details"=>new{status=new{agentVersion="0.6.9",capabilities=new[]{"audio","monitor-windows","presentation","shortcuts"},displays=new[]{new{index=0,name="모니터 1",width=1920,height=1080,primary=true},new{index=1,name="모니터 2",width=1080,height=1920,primary=false}},help=Array.Empty<object>(),displayError=new{message="오프라인 테스트"}},help=true,pendingToolbarActions=Array.Empty<object>(),toolbar=new{},files=Array.Empty<object>()},
_=>new{ok=true}};
// relay-ticket keeps its JSON body but gets status 503; frame serves test-frame.jpg, which must
// exist in folder or the read throws inside the handler.
int code=action=="relay-ticket"?503:200;if(action=="frame"){var bytes=File.ReadAllBytes(Path.Combine(folder,"test-frame.jpg"));e.Response=view.Environment.CreateWebResourceResponse(new MemoryStream(bytes),200,"OK","Content-Type: image/jpeg");}else{var bytes=JsonSerializer.SerializeToUtf8Bytes(value);e.Response=view.Environment.CreateWebResourceResponse(new MemoryStream(bytes),code,"OK","Content-Type: application/json");}};
// All permission prompts are denied, and navigation is cancelled unless it stays on the virtual
// host.
view.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;view.NavigationStarting+=(_,e)=>{if(!e.Uri.StartsWith("https://support.example/"))e.Cancel=true;};browser.Source=new Uri($"https://support.example/console.html?viewer={id}&agentVersion=0.6.9&resumeViewer=1");}catch(Exception exception){MessageBox.Show(exception.Message);form.Close();}};
        Application.Run(form);
    }
}
