/*
 * Adds the customer-side support features to the form: a button panel for chat and control
 * toggling, a one-time machine inventory, operator chat, capture-mode switching, and file transfer
 * in both directions. Most paths capture the session id first and recheck HasSession after each
 * await, so work begun for one session stops once that session changes, the form exits or a local
 * stop is set. Incoming files are chained through fileTransferQueue so they run one at a time on
 * the UI context. Restart and elevation both obtain a resume token, store an encrypted resume
 * lease at resumeFile and close the form; if that fails they return the token with client-resume
 * and delete the lease.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace RemoteSupport2528;

internal sealed partial class CustomerForm : Form
{
    /// <summary>
    /// Without a test runtime the lease sits under local application data. With one, it goes to the
    /// runtime's receive directory or the temp folder, keeping test leases apart from the per-user
    /// file.
    /// </summary>
    private string resumeFile => runtime is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"valsavel","resume-v2.bin")
        : Path.Combine(runtime.ReceiveDirectory ?? Path.GetTempPath(),"valsavel-test-resume-v2.bin");

    /// <summary>
    /// True only while the given sid is still the approved session and neither exiting nor
    /// localStop is set. Callers capture sid before awaiting, then recheck it to drop stale work.
    /// </summary>
    private bool HasSession(string sid)=>!exiting&&!localStop&&approvedSession==sid;

    private Rectangle CaptureBounds
    {
        get
        {
            // A negative selectedMonitor means the whole virtual desktop. Otherwise the index is
            // clamped to the existing screens, so selectedMonitor 3 with two screens yields
            // screens[1].
            if (selectedMonitor >= 0)
            {
                Screen[] screens=Screen.AllScreens;
                return screens[Math.Clamp(selectedMonitor,0,screens.Length-1)].Bounds;
            }
            return SystemInformation.VirtualScreen;
        }
    }

    private void InitializeFeatures()
    {
        // The customer shell is built only for a real run, not when a test runtime is attached.
        if(runtime is null) InitializeCustomerShell();
        if(Assembly.GetExecutingAssembly().GetName().Name?.Contains("Portable")==true)
            Text=CustomerIdentity.DisplayName+" 원격지원 · 무설치 고객용";
        FlowLayoutPanel featurePanel=new(){Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(0,6,0,0)};
        featurePanel.Controls.Add(chatButton);
        featurePanel.Controls.Add(pauseControl);
        BuildCustomerLayout(featurePanel);
        AllowDrop=true;
        // Drops are accepted as copies only while a session is approved and the data carries
        // files.
        DragEnter+=(_,e)=>e.Effect=approvedSession.Length>0 && (e.Data?.GetDataPresent(DataFormats.FileDrop)??false)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        DragDrop+=async(_,e)=>{
            if(e.Data?.GetData(DataFormats.FileDrop) is string[] files)
            {
                // The session is captured once, and the loop stops as soon as it changes. Paths
                // that are not existing files, such as folders, are skipped. Each file is sent
                // with alreadySelected set, so no confirmation dialog appears. A failure is shown
                // in detail and the next file is still tried.
                string sid=approvedSession;
                foreach(string path in files.Where(File.Exists))
                {
                    if(!HasSession(sid))break;
                    try{await SendFile(path,sid,true);}catch(Exception error){detail.Text=error.Message;}
                }
            }
        };
        chatButton.Click+=(_,_)=>ShowChat();
        // With no approved session a click does nothing.
        pauseControl.Click+=async(_,_)=>{
            if(approvedSession.Length==0)return;
            string sid=approvedSession;
            // The flag flips before the server is told, and Native.ReleaseAll runs on every
            // toggle. If the report fails, control is forced off rather than restored to its
            // previous value.
            allowControl=!allowControl;
            Native.ReleaseAll();
            UpdateFeatureButtons();
            try{await FeatureResult(sid,"permissions",new { allowControl });}
            catch(Exception error){allowControl=false;UpdateFeatureButtons();detail.Text=error.Message;}
        };
    }

    private void UpdateFeatureButtons()
    {
        // Both buttons are enabled only during an approved session. controlMenu may be null, so
        // its label is updated only when it exists.
        pauseControl.Enabled=chatButton.Enabled=approvedSession.Length>0;
        pauseControl.Text=allowControl?"제어 차단":"제어 허용";
        if(controlMenu is not null)
            controlMenu.Text=allowControl?"원격제어 막기  Ctrl+Alt+Home":"원격제어 허용  Ctrl+Alt+Home";
        // The status line is rewritten only during a session, so it is left alone between
        // sessions.
        if(approvedSession.Length>0)status.Text=allowControl?"화면 공유 · 원격제어 중":"화면 공유 중 · 제어 차단";
    }

    private void ResetFeatures()
    {
        // Cancelling before disposing makes operations still holding the old token see
        // cancellation. A fresh source then serves the next session.
        supportCancellation.Cancel();
        supportCancellation.Dispose();
        supportCancellation=new CancellationTokenSource();
        presentation?.Finish();
        presentation=null;
        inventorySent=false;
        // Per-session capture settings return to their defaults: control allowed, monitor 0, width
        // 0, quality 55 and 32-bit colour.
        allowControl=true;
        selectedMonitor=0;
        captureWidth=0;
        captureQuality=55;
        captureBits=32;
        annotations?.Dispose();
        annotations=null;
        chat?.Dispose();
        chat=null;
        localDrawing=false;
        // These sets are cleared so transfer ids and message ids from the finished session cannot
        // block or short-circuit work in the next one.
        scheduledReceives.Clear();
        savedReceipts.Clear();
        savedDestinations.Clear();
        dropTargets.Clear();
        cancelledTransfers.Clear();
        shownMessages.Clear();
        UpdateFeatureButtons();
    }

    private void ShowChat()
    {
        // A new window is created only when none exists or the old one was closed. Otherwise the
        // existing window is brought forward.
        if(chat is null || chat.IsDisposed)
        {
            chat=new ChatWindow(async text=>{
                // The session is read when a message is sent, not when the window is created. A
                // window that outlives its session therefore throws instead of posting to an old
                // sid.
                string sid=approvedSession;
                if(sid.Length==0)throw new InvalidOperationException("원격지원이 연결되어 있지 않습니다.");
                await Call("client-chat",new{sid,text});
            });
            chat.Show(this);
        }
        else
        {
            chat.Show();
            chat.Activate();
        }
    }

    private async Task FeatureResult(string sid,string kind,object data,string requestId="")
    {
        // Results for a session that is no longer current are dropped silently. requestId stays
        // empty for reports the operator did not request.
        if(!HasSession(sid))return;
        await Call("client-feature",new { sid,kind,data,requestId });
    }

    private object Inventory()
    {
        // Processor 0's name is read from the registry and becomes an empty string when the value
        // is missing.
        string cpu=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0","ProcessorNameString","")?.ToString()?.Trim()??"";
        return new{version=Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),elevated=PrivilegeSupport.Elevated,secureDesktop=secureDesktop?.Connected==true,
            capabilities=new[]{"presentation","audio","monitor-windows","shortcuts","chat","files","clipboard","monitors","processes","system","power","draw","drop-target","capture-mode"},
            captureMode=useDxgi?"dxgi":"gdi",captureModes=new[]{"gdi","dxgi"},
            monitors=Screen.AllScreens.Select((s,i)=>new{index=i,label="모니터 "+(i+1),width=s.Bounds.Width,height=s.Bounds.Height,primary=s.Primary}).ToArray(),
            system=new{computer=Environment.MachineName,os=RuntimeInformation.OSDescription,architecture=RuntimeInformation.OSArchitecture.ToString(),processor=cpu,logicalProcessors=Environment.ProcessorCount,user=Environment.UserName,runtime=RuntimeInformation.FrameworkDescription},
            drives=DriveInfo.GetDrives().Where(d=>d.IsReady).Select(d=>new{name=d.Name,type=d.DriveType.ToString(),total=d.TotalSize,free=d.AvailableFreeSpace}).ToArray()};
    }

    private async Task FeaturesTick(JsonElement session,string sid)
    {
        if(!HasSession(sid))return;
        UpdateFeatureButtons();
        // Inventory is sent once per session. The flag is set only after a successful send, so a
        // failed send is retried on the next tick. ResetFeatures and ChangeCaptureMode clear the
        // flag.
        if(!inventorySent)
        {
            await FeatureResult(sid,"inventory",Inventory());
            inventorySent=true;
        }
        if(session.TryGetProperty("messages",out JsonElement messages))
            foreach(JsonElement message in messages.EnumerateArray())
            {
                string id=message.GetProperty("id").GetString()!;
                // shownMessages deduplicates by id, so a message listed again in a later tick is
                // shown only once.
                if(shownMessages.Add(id))
                {
                    // An operator message opens the chat window when none is open. The customer's
                    // own echoed messages appear only if a window already exists.
                    if((chat is null || chat.IsDisposed) && message.GetProperty("from").GetString()=="operator")ShowChat();
                    chat?.AddMessage(message.GetProperty("from").GetString()=="operator"?"상담원":"나",message.GetProperty("text").GetString()??"");
                }
            }
    }

    private async Task ChangeCaptureMode(string mode,string sid,string requestId)
    {
        // Only "gdi" and "dxgi" are accepted. Any other mode throws before state changes.
        if(mode!="gdi"&&mode!="dxgi")throw new InvalidOperationException("지원하지 않는 화면 캡처 방식입니다.");
        if(runtime is not null)
        {
            if(runtime.ChangeCapture is null)throw new InvalidOperationException("이 검사에서는 캡처 방식 전환을 지원하지 않습니다.");
            await runtime.ChangeCapture(mode);
        }
        else if(mode=="dxgi")
        {
            // A real switch to DXGI first performs one capture off the UI thread and disposes it
            // at once. If DXGI fails, the exception escapes before useDxgi changes.
            Rectangle bounds=CaptureBounds;
            using Bitmap preflight=await Task.Run(()=>DxgiCapture.Capture(bounds));
        }
        // The session is rechecked because the capture or runtime call may have outlasted it.
        if(!HasSession(sid))return;
        useDxgi=mode=="dxgi";
        if(!useDxgi)DxgiCapture.Clear();
        // Clearing the flag makes the next tick resend inventory, which reports the new
        // captureMode.
        inventorySent=false;
        await FeatureResult(sid,"capture",new{mode,message=(useDxgi?"DirectX":"GDI")+" 화면 캡처로 전환했습니다.",restarting=false},requestId);
    }

    private bool Confirm(string message,string sid)
    {
        // The session is checked before and after the modal box, since it can end while the box is
        // open. No is the default button. Every refusal throws, so a normal return is always true.
        if(!HasSession(sid)||System.Windows.Forms.MessageBox.Show(this,message,CustomerIdentity.DisplayName+" 고객 확인",MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes||!HasSession(sid))
            throw new InvalidOperationException("고객이 요청을 거절했거나 연결이 종료되었습니다.");
        return true;
    }

    private void QueueTransfer(Func<Task> transfer,string sid)
    {
        // Each transfer is chained after the previous tail whether that tail succeeded or failed.
        // Unwrap makes the new tail wait for the async transfer itself. This must be called on the
        // UI thread, because the continuation scheduler is taken from the current synchronization
        // context.
        Task previous=fileTransferQueue;
        fileTransferQueue=previous.ContinueWith(_=>transfer(),TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        _=fileTransferQueue.ContinueWith(task=>{
            // A fault after the session ended is recorded under the after-close key and then again
            // under the general key. A fault during the session is recorded only once.
            if(task.IsFaulted && !HasSession(sid))
                ClientDiagnostics.Record("queued-file-transfer-after-close",task.Exception?.GetBaseException()??task.Exception!);
            if(task.IsFaulted)ClientDiagnostics.Record("queued-file-transfer",task.Exception?.GetBaseException()??task.Exception!);
        },TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task SendFile(string path,string sid,bool alreadySelected=false,bool clipboard=false,string clipboardGroup="")
    {
        path=Path.GetFullPath(path);
        FileInfo file=new(path);
        // The limit is 64 * 1024 * 1024 = 67,108,864 bytes, because the whole file is read into
        // memory, hashed and re-encoded.
        if(!file.Exists || file.Length>64*1024*1024)throw new InvalidOperationException("존재하는 64MB 이하의 파일을 선택해 주세요.");
        if(!alreadySelected && !Confirm("상담원이 다음 파일의 다운로드를 요청했습니다.\n\n"+path+"\n\n이 파일을 상담원에게 전송하시겠습니까?",sid))return;
        using ClientTransfer progress=TrackTransfer(file.Name,"보내기",file.Length);
        CancellationToken cancellation=progress.Token;
        byte[] bytes=await File.ReadAllBytesAsync(path,cancellation);
        if(!HasSession(sid))return;
        // The SHA-256 hash is sent as lowercase hex. The server returns the transfer id needed by
        // every chunk and by remote cancellation.
        string sha=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        JsonElement start=await Call("client-file-start",new{sid,name=file.Name,size=bytes.Length,sha256=sha,clipboard,clipboardGroup},true,cancellation,bulkHttp);
        string tid=start.GetProperty("transfer").GetProperty("id").GetString()!;
        // The cancel hook is attached only once the server has issued an id it can cancel.
        progress.UserCancelled=()=>CancelRemoteTransfer(tid,sid);
        // Chunks are 192 KiB (196,608 bytes) and sent as base64. A 500,000-byte file goes out at
        // offsets 0, 196,608 and 393,216, the last chunk carrying 106,784 bytes, with progress
        // reported as 196,608, 393,216 and 500,000.
        for(int offset=0;offset<bytes.Length;offset+=192*1024)
        {
            if(!HasSession(sid))return;
            string chunk=Convert.ToBase64String(bytes,offset,Math.Min(192*1024,bytes.Length-offset));
            await Call("client-file-chunk",new { sid,tid,offset,data=chunk },true,cancellation,bulkHttp);
            progress.Report(Math.Min(bytes.Length,offset+192*1024));
        }
        progress.Complete();
    }

    private async Task ReceiveFile(string tid,JsonElement? sessionTransfer,string sid)
    {
        CancellationToken cancellation=supportCancellation.Token;
        // An id already saved in this session is only acknowledged again with its recorded
        // destination, so a repeated schedule never writes the file twice.
        if(savedReceipts.Contains(tid))
        {
            await Call("client-file-ack",new{sid,tid,destination=savedDestinations.GetValueOrDefault(tid,"")},true,cancellation,bulkHttp);
            return;
        }
        JsonElement transfer;
        // The snapshot taken at scheduling is preferred. The live pendingTransfers map serves only
        // when no snapshot was passed.
        if(sessionTransfer is not null)transfer=sessionTransfer.Value;
        else if(!pendingTransfers.TryGetValue(tid,out transfer))
            throw new InvalidOperationException("파일 정보를 찾을 수 없습니다. 다음 지원 요청을 기다려 주세요.");
        string fileName=transfer.GetProperty("name").GetString()!;
        using ClientTransfer progress=TrackTransfer(fileName,"받기",transfer.GetProperty("size").GetInt32());
        progress.UserCancelled=()=>CancelRemoteTransfer(tid,sid);
        // After the progress entry exists, its token replaces the session token. User cancellation
        // and session reset then both stop the download.
        cancellation=progress.Token;
        string receiveDirectory=runtime?.ReceiveDirectory ?? Path.Combine(GetDownloadsDirectory(),"valsavel 받은 파일");
        // A non-empty target_id sends the file to a directory resolved through dropTargets instead
        // of the default receive folder.
        if(transfer.TryGetProperty("target_id",out var rawTarget) && !string.IsNullOrEmpty(rawTarget.GetString()))
            receiveDirectory=dropTargets.Resolve(rawTarget.GetString()!,sid);
        Directory.CreateDirectory(receiveDirectory);
        using MemoryStream memory=new();
        // Ceiling division over 196,608-byte parts. A 500,000-byte file needs (500,000 + 196,607)
        // / 196,608 = 3 parts, and a zero-byte file needs none.
        int parts=(transfer.GetProperty("size").GetInt32()+192*1024-1)/(192*1024);
        for(int part=0;part<parts;part++)
        {
            if(!HasSession(sid))return;
            using HttpRequestMessage request=new(HttpMethod.Get,Api+"client-file-get&sid="+Uri.EscapeDataString(sid)+"&transferId="+tid+"&part="+part);
            // Each part is a separate GET on the bulk client carrying the bearer credential.
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",credential);
            using HttpResponseMessage response=await bulkHttp.SendAsync(request,cancellation);
            response.EnsureSuccessStatusCode();
            using JsonDocument json=await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
            byte[] decoded=Convert.FromBase64String(json.RootElement.GetProperty("data").GetString()!);
            await memory.WriteAsync(decoded);
            progress.Report(memory.Length);
        }
        byte[] received=memory.ToArray();
        string hash=Convert.ToHexString(SHA256.HashData(received));
        // Both length and hash must match the metadata. The comparison ignores case because
        // ToHexString produces uppercase hex.
        if(received.Length!=transfer.GetProperty("size").GetInt32()
            || !hash.Equals(transfer.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("파일 무결성 검증에 실패했습니다.");
        if(!HasSession(sid))return;
        cancellation.ThrowIfCancellationRequested();
        // SaveAsync returns the path actually written, and that path is recorded, shown and
        // acknowledged.
        string destination=await ReceivedFileStore.SaveAsync(receiveDirectory,fileName,received,
            transfer.GetProperty("size").GetInt32(),transfer.GetProperty("sha256").GetString()!,cancellation);
        // The receipt is recorded before the ack. If the ack fails, a later schedule takes the
        // re-ack path instead of downloading again.
        savedReceipts.Add(tid);
        savedDestinations[tid]=destination;
        detail.Text="파일 수신 완료: "+destination;
        // Only a literal true paste flag, with the session still current, puts the saved file on
        // the clipboard as a file-drop list and triggers Native.Paste.
        if(transfer.TryGetProperty("paste",out var paste) && paste.ValueKind==JsonValueKind.True && HasSession(sid))
        {
            System.Collections.Specialized.StringCollection files=new();files.Add(destination);
            System.Windows.Forms.Clipboard.SetFileDropList(files);Native.Paste();
        }
        progress.Complete();
        await Call("client-file-ack",new{sid,tid,destination},true,cancellation,bulkHttp);
        // The notice is best-effort. The file is already saved and acknowledged, so a failure here
        // is only logged.
        try{await FeatureResult(sid,"notice",new{message="파일 저장 완료: "+destination});}
        catch(Exception noticeError){ClientDiagnostics.Record("file-saved-notice",noticeError);}
    }

    private void ScheduleReceive(string tid,string sid)
    {
        // Cancelled ids and ids already queued are ignored. The set entry is removed in finally,
        // so a later tick can schedule the id again.
        if(cancelledTransfers.Contains(tid) || !scheduledReceives.Add(tid))return;
        // The metadata is cloned so it stays valid after the session document is gone and
        // pendingTransfers is rebuilt.
        JsonElement? metadata=pendingTransfers.TryGetValue(tid,out JsonElement value)?value.Clone():null;
        QueueTransfer(async()=>{try{await ReceiveFile(tid,metadata,sid);}finally{scheduledReceives.Remove(tid);}},sid);
    }

    private void UpdateTransfers(JsonElement session)
    {
        // The map is rebuilt from each snapshot. A missing or non-object transfers value leaves it
        // empty.
        pendingTransfers.Clear();
        if(session.TryGetProperty("transfers",out JsonElement transfers) && transfers.ValueKind==JsonValueKind.Object)
            foreach(JsonProperty property in transfers.EnumerateObject())
            {
                pendingTransfers[property.Name]=property.Value.Clone();
                // Only ready uploads from the operator are pulled, tagged with the session
                // approved at this moment.
                if(property.Value.GetProperty("status").GetString()=="ready"
                    && property.Value.GetProperty("uploader").GetString()=="operator")
                    ScheduleReceive(property.Name,approvedSession);
            }
    }

    private async Task RestartAndResume(string sid)
    {
        if(!HasSession(sid))return;
        // An unelevated real client does not restart directly. It goes through the elevation path
        // with the consent prompt skipped, and the elevated instance carries the restart intent.
        if(runtime is null && !PrivilegeSupport.Elevated)
        {
            await RequestAdministrator(sid,"",true);
            return;
        }
        JsonElement restart=await Call("client-restarting",new{ sid });
        string resumeToken=restart.GetProperty("resumeToken").GetString()!;
        try
        {
            // The lease is built from the server's token and expiry, and it is marked as a plain
            // restart rather than an elevation restart.
            ResumeLease committed=new(sid,resumeToken,restart.GetProperty("expires").GetInt64(),CustomerIdentity.Account,false,"");
            await ScheduleRestart(committed);
        }
        catch
        {
            // On any failure the token is handed back so the server can keep the session. The
            // lease file is deleted and, for an elevated real client, the stored boot data is
            // overwritten with an empty session before rethrowing.
            try{await Call("client-resume",new{ sid,resumeToken });}catch{}
            DeleteResumeLease();
            if(runtime is null && PrivilegeSupport.Elevated)
                await BootSupport.Store(credential,CustomerIdentity.Account,"","",0,false);
            throw;
        }
    }

    private async Task ScheduleRestart(ResumeLease lease)
    {
        // Leases flagged for restart after elevation are refused here.
        if(lease.RestartAfterElevation)
            throw new InvalidOperationException("사용하지 않은 관리자 전환 재부팅 의도는 직접 실행할 수 없습니다.");
        string sid=lease.Sid,resumeToken=lease.ResumeToken;
        Directory.CreateDirectory(Path.GetDirectoryName(resumeFile)!);
        // The lease is JSON encrypted with DPAPI for the current user, so only this Windows
        // account can read it back.
        File.WriteAllBytes(resumeFile,ProtectedData.Protect(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(lease)),null,DataProtectionScope.CurrentUser));
        using Microsoft.Win32.RegistryKey runOnce=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce")!;
        // A RunOnce entry pointing at a cached copy of the client is added only when no resume
        // task is installed.
        if(!PrivilegeSupport.HasResumeTask())
        {
            string client=ResumeLaunch.CacheClient(Environment.ProcessPath!,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "valsavel","ResumeClients"),CustomerIdentity.Account);
            runOnce.SetValue("2528SupportResume",ResumeLaunch.Command(client,
                CustomerIdentity.Account,CustomerIdentity.Number));
        }
        // An elevated real client must also register pre-logon reconnection. If that registration
        // fails, the restart is abandoned before shutdown is invoked.
        if(runtime is null && PrivilegeSupport.Elevated
            && !await BootSupport.Store(credential,CustomerIdentity.Account,sid,resumeToken,lease.Expires,true))
            throw new InvalidOperationException("로그인 전 재연결 서비스 등록에 실패했습니다. 클라이언트를 다시 설치하고 관리자 권한으로 실행해 주세요.");
        ClientDiagnostics.Note("power-restart-dispatch",
            "Explicit operator reboot; boot="+BootSupport.BootIdentifier()+"; version="+
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3));
        ProcessStartInfo shutdownStart=new(Path.Combine(Environment.SystemDirectory,"shutdown.exe"))
        {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // shutdown.exe is asked to reboot in 5 seconds with a comment naming the client and
        // version.
        shutdownStart.ArgumentList.Add("/r");shutdownStart.ArgumentList.Add("/t");shutdownStart.ArgumentList.Add("5");
        shutdownStart.ArgumentList.Add("/c");shutdownStart.ArgumentList.Add(CustomerIdentity.DisplayName+" remote support restart v"+(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??"unknown"));
        using Process shutdown=Process.Start(shutdownStart)??throw new IOException("Windows 재부팅 요청을 시작하지 못했습니다.");
        // Both output streams are read before waiting, so a full pipe cannot stall the process. If
        // it has not exited within 10 seconds, the wait throws and the caller's rollback runs.
        Task<string> outputTask=shutdown.StandardOutput.ReadToEndAsync(),errorTask=shutdown.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout=new(TimeSpan.FromSeconds(10));
        await shutdown.WaitForExitAsync(timeout.Token);
        string output=await outputTask,error=await errorTask,message=(output+" "+error).Trim();
        // A non-zero exit code fails with the tool's output trimmed to at most 400 characters.
        if(shutdown.ExitCode!=0)throw new IOException("Windows가 재부팅 요청을 거절했습니다 (코드 "+shutdown.ExitCode+"). "+message[..Math.Min(400,message.Length)]);
        ClientDiagnostics.Note("power-restart-scheduled","Windows accepted the explicit reboot request.");
        restartPlanned=true;
        timer.Stop();
        // localStop makes HasSession false, so pending work stops before local state is reset and
        // the form closes.
        localStop=true;
        ResetLocal();
        Close();
    }

    private async Task TryResume()
    {
        await ResumeCore();
        // If no resume is pending and no session was approved, the normal post-support state is
        // restored.
        if(pendingResume is null && approvedSession.Length==0)RestoreAfterSupport();
    }

    private async Task RequestAdministrator(string sid,string requestId,
        bool restartAfterElevation=false)
    {
        if(!HasSession(sid))return;
        // An already elevated client only reports that fact.
        if(PrivilegeSupport.Elevated)
        {
            await FeatureResult(sid,"notice",new{message="고객 프로그램이 이미 관리자 권한으로 실행 중입니다."},requestId);
            return;
        }
        DialogResult consent=DialogResult.Yes;
        // The consent prompt is shown only for an operator request. When called for a restart,
        // consent is taken as already given.
        if(!restartAfterElevation)
        {
            Activate();
            consent=System.Windows.Forms.MessageBox.Show(this,
            "상담원이 관리자 권한을 요청했습니다.\n\n" +
            "승인하면 Windows 관리자 승인 절차를 진행하고 현재 원격지원에 다시 연결합니다.\n" +
            "관리자 권한으로 실행하시겠습니까?",
            CustomerIdentity.DisplayName+" · 관리자 권한 요청",MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
        }
        if(consent!=DialogResult.Yes || !HasSession(sid))
        {
            // A refusal is reported only if the session still exists to receive it.
            if(HasSession(sid))
                await FeatureResult(sid,"notice",new{message="고객이 관리자 권한 요청을 거절했습니다."},requestId);
            return;
        }
        JsonElement restart=await Call("client-restarting",new{ sid,reason="elevation" });
        string resumeToken=restart.GetProperty("resumeToken").GetString()!;
        try
        {
            // For a restart after elevation, the lease also stores the current boot identifier.
            ResumeLease lease=new(sid,resumeToken,restart.GetProperty("expires").GetInt64(),
                CustomerIdentity.Account,restartAfterElevation,
                restartAfterElevation?BootSupport.BootIdentifier():"");
            Directory.CreateDirectory(Path.GetDirectoryName(resumeFile)!);
            File.WriteAllBytes(resumeFile,ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(lease),null,DataProtectionScope.CurrentUser));
            // The client relaunches itself through runas with resume arguments and this process
            // id, passed as --wait-parent.
            ProcessStartInfo start=new(Environment.ProcessPath!)
            {
                UseShellExecute=true,
                Verb="runas",
                Arguments="--elevation --resume --account "+CustomerIdentity.Account+" --number "+CustomerIdentity.Number+" --wait-parent "+Environment.ProcessId
            };
            using Process? elevated=Process.Start(start);
            if(elevated is null)throw new InvalidOperationException("관리자 실행을 시작하지 못했습니다.");
            // The form closes only after Windows has started the elevated process.
            restartPlanned=true;
            timer.Stop();
            localStop=true;
            ResetLocal();
            Close();
        }
        catch(Exception error)
        {
            try{await Call("client-resume",new{ sid,resumeToken });}catch{}
            DeleteResumeLease();
            // Error 1223, a cancelled Windows approval, gets the kept-normal-rights message. Any
            // other error is reported with its text. Both replies set requestPermission.
            await FeatureResult(sid,"notice",new{message=error is System.ComponentModel.Win32Exception win && win.NativeErrorCode==1223
                ? "Windows 관리자 승인이 취소되었습니다. 기존 일반 권한 지원을 유지합니다."
                : "관리자 권한 전환 실패: "+error.Message,requestPermission=true},requestId);
        }
    }
}
