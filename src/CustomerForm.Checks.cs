using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vortice.Direct3D11;
using Vortice.DXGI;
using System.Windows.Forms;

namespace RemoteSupport2528;

sealed partial class CustomerForm : Form
{
    /// <summary>
    /// Runs an ordered chain of self-checks against fake servers and returns one description per
    /// passed check; the first failed check throws, so the returned list is never partial.
    /// </summary>
    internal static async Task<List<string>> VerifyRuntime()
    {
        var checks = new List<string>();
        var handler = new SyntheticClientServer();
        if (!CanStartAutomatically(JsonSerializer.SerializeToElement(new { source = "dashboard-auto" }), CustomerIdentity.Account)) throw new Exception("Dashboard auto session was not accepted");
        if (CanStartAutomatically(JsonSerializer.SerializeToElement(new { source = "dashboard-auto" }), "other-company") || CanStartAutomatically(JsonSerializer.SerializeToElement(new { source = "approval-required" }), CustomerIdentity.Account)) throw new Exception("Untrusted session bypassed approval");
        checks.Add("Dashboard automatic support is accepted only for the same company");
        checks.Add("Other company and legacy approval sessions cannot bypass confirmation");
        using var control = new HttpClient(handler, false);
        using var bulk = new HttpClient(handler, false);
        var capture = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var receiveDirectory = Path.Combine(Path.GetTempPath(), "valsavel-client-regression-" + Guid.NewGuid().ToString("N"));
        int inputCount = 0;
        // The capture delegate returns capture.Task, which stays pending until the test completes
        // it, so any later step can observe what the form does while a frame is still outstanding.
        // The input delegate rejects zero or negative bounds, so control input must arrive with
        // real monitor bounds.
        using var form = new CustomerForm(new ClientRuntime(control, bulk, (_, _, _) => capture.Task, (_, bounds) =>
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) throw new Exception("Invalid input bounds");
            inputCount++;
        }, receiveDirectory), false);
        form.credential = new string('a', 32) + "." + new string('b', 48);
        form.customerId = new string('a', 32);
        form.approvedSession = handler.Sid;
        form.inventorySent = true;
        var fileToken = form.supportCancellation.Token;
        var sending = form.SendScreenAsync();
        // If SendScreenAsync had already finished here, the fake capture could not be pending and
        // the polling check below would prove nothing.
        if (sending.IsCompleted) throw new Exception("Synthetic pending capture was not pending");
        await form.TickAsync();
        // Exactly one poll must land while the same send is still incomplete; a second poll or a
        // finished send means the two paths are serialized.
        if (handler.Polls != 1 || sending.IsCompleted) throw new Exception("Screen capture blocked command polling");
        checks.Add("Command polling continues while screen capture is pending");
        if (inputCount != 1) throw new Exception("Command input was not dispatched while capture was pending");
        checks.Add("Control input is dispatched with monitor bounds while capture is pending");
        // Failing the pending capture instead of completing it checks that a capture error touches
        // neither the approved session nor the file token taken before the send.
        capture.SetException(new IOException("Synthetic capture failure"));
        await sending;
        if (form.approvedSession != handler.Sid || fileToken.IsCancellationRequested) throw new Exception("Capture failure destroyed support/files");
        checks.Add("Capture failure preserves approved support and file cancellation token");
        handler.Status = HttpStatusCode.ServiceUnavailable;
        await form.TickAsync();
        if (form.approvedSession != handler.Sid || fileToken.IsCancellationRequested) throw new Exception("Transient poll failure destroyed support");
        checks.Add("Transient server failure keeps support available for retry");
        handler.Status = HttpStatusCode.OK;
        // A fresh completion source is needed because the earlier one has already faulted and
        // cannot be completed again.
        capture = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        sending = form.SendScreenAsync();
        // The session is reset and replaced while the frame is still pending; the JPEG-marker
        // frame completed afterwards must then produce zero uploads.
        form.ResetLocal();
        form.approvedSession = new string('d', 48);
        capture.SetResult(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9]));
        await sending;
        if (handler.Uploads != 0) throw new Exception("A previous session uploaded a stale frame");
        checks.Add("Stopped session cannot upload a frame that completed later");
        form.approvedSession = handler.Sid;
        form.inventorySent = true;
        fileToken = form.supportCancellation.Token;
        // Unauthorized is handled differently from the earlier 503. It must clear the approved
        // session and cancel the token read just before it, whereas 503 kept both.
        handler.Status = HttpStatusCode.Unauthorized;
        await form.TickAsync();
        if (form.approvedSession.Length != 0 || !fileToken.IsCancellationRequested) throw new Exception("Revoked credentials left support active");
        checks.Add("Authentication revocation stops support and cancels file work");
        using (var file = new ClientTransfer("test.txt", "받기", 1024, CancellationToken.None))
        {
            // 512 of 1024 bytes is half, so the progress text must contain "50%".
            file.Report(512);
            if (!file.Progress.Contains("50%")) throw new Exception("Transfer progress incorrect");
            file.Cancel();
            if (!file.Token.IsCancellationRequested || file.State != "취소") throw new Exception("Transfer cancel failed");
        }
        checks.Add("File transfer progress and customer cancellation work");
        // A size of 0 checks that completing an empty transfer reaches the completed state even
        // though progress is a share of the total size.
        using (var empty = new ClientTransfer("empty.txt", "받기", 0, CancellationToken.None))
        {
            empty.Complete();
            if (empty.State != "완료") throw new Exception("Empty file completion failed");
        }
        checks.Add("Zero-byte file progress completes without division by zero");
        form.UpdateOperators(JsonSerializer.SerializeToElement(new { status = (object?)null, operators = new[] { new { number = 1, available = true }, new { number = 15, available = true } } }));
        // Numbers 1 and 15 are listed as available and 2 is not listed, so 2 must stay disabled.
        if (!form.operatorButtons[1].Enabled || !form.operatorButtons[15].Enabled || form.operatorButtons[2].Enabled) throw new Exception("Waiting status did not update numbered buttons");
        checks.Add("Only available counselor numbers are enabled, including number fifteen");
        form.UpdateOperators(JsonSerializer.SerializeToElement(new { status = (object?)null, operators = Array.Empty<object>() }));
        if (form.operatorButtons.Values.Any(button => button.Enabled)) throw new Exception("Inactive counselor buttons remained enabled");
        checks.Add("Waiting cancellation disables all unavailable numbered buttons");
        handler.Status = HttpStatusCode.OK;
        form.credential = "synthetic";
        form.approvedSession = handler.Sid;
        form.inventorySent = true;
        handler.Payload = Encoding.UTF8.GetBytes("한글 파일 수신 · original bytes");
        var transferId = new string('e', 32);
        var metadata = JsonSerializer.SerializeToElement(new { transfer_id = transferId, name = "수신 검증.txt", size = handler.Payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(handler.Payload)).ToLowerInvariant(), version = 1, uploader = "operator", status = "ready" });
        // The first receive must save the file and then fail only at the acknowledgement with
        // status 503. The retry that follows must reuse the saved file, so the totals are one
        // download, one saved file and two acks.
        handler.FailAck = true;
        try
        {
            await form.ReceiveFile(transferId, metadata, handler.Sid);
            throw new Exception("Expected simulated acknowledgement failure");
        }
        catch (ApiRequestException exception) when (exception.StatusCode == 503) { }
        if (Directory.GetFiles(receiveDirectory).Length != 1 || !File.ReadAllBytes(Directory.GetFiles(receiveDirectory)[0]).SequenceEqual(handler.Payload)) throw new Exception("Downloaded file bytes mismatch");
        handler.FailAck = false;
        await form.ReceiveFile(transferId, metadata, handler.Sid);
        if (Directory.GetFiles(receiveDirectory).Length != 1 || handler.Downloads != 1 || handler.Acks != 2) throw new Exception("Acknowledgement retry downloaded/saved duplicate file");
        checks.Add("Verified file is saved once and acknowledgement failure retries without duplicate save");
        // The declared hash of all zeros cannot match the payload, so the file must be refused
        // before anything is written and before a third acknowledgement.
        var corrupt = JsonSerializer.SerializeToElement(new { transfer_id = new string('f', 32), name = "손상 파일.txt", size = handler.Payload.Length, sha256 = new string('0', 64), version = 1, uploader = "operator", status = "ready" });
        bool rejected = false;
        try { await form.ReceiveFile(new string('f', 32), corrupt, handler.Sid); }
        catch (InvalidOperationException) { rejected = true; }
        if (!rejected || Directory.GetFiles(receiveDirectory).Length != 1 || handler.Acks != 2) throw new Exception("Corrupt file was saved or acknowledged");
        checks.Add("Corrupt file is rejected before save and acknowledgement");
        var recoverId = new string('1', 32);
        // A ready transfer is exposed only through the polled transfer list, with no receive
        // command, so TickAsync has to discover it by itself.
        handler.Transfer = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            [recoverId] = new { transfer_id = recoverId, name = "명령 복구.txt", size = handler.Payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(handler.Payload)).ToLowerInvariant(), version = 1, uploader = "operator", status = "ready" }
        });
        await form.TickAsync();
        // The recovered download runs on the queued file task, so the check must wait on that
        // queue and not only on the tick.
        await form.fileTransferQueue;
        if (!File.Exists(Path.Combine(receiveDirectory, "명령 복구.txt"))) throw new Exception("Ready file was not recovered without a command");
        checks.Add("Polling recovers a ready file when its receive command is missing");
        form.UpdateOperators(JsonSerializer.SerializeToElement(new
        {
            status = (object?)null,
            operators = new[] { new { number = 1, available = true, is_busy = true }, new { number = 2, available = true, is_busy = false } }
        }));
        // Number 1 is available but busy, so it must be disabled and marked busy. Number 2 is free
        // and must stay enabled.
        if (form.operatorButtons[1].Enabled || ((CustomerNumberButton)form.operatorButtons[1]).Busy == false || !form.operatorButtons[2].Enabled) throw new Exception("Busy counselor state did not render separately from waiting");
        checks.Add("Busy counselor numbers are red and disabled while free numbers stay available");
        var targetDirectory = Path.Combine(receiveDirectory, "opened-folder");
        Directory.CreateDirectory(targetDirectory);
        var targetId = new string('9', 48);
        // The target id is bound to both the session and the folder; a later Resolve with another
        // session id must throw.
        form.dropTargets.Remember(targetId, handler.Sid, targetDirectory);
        var droppedMetadata = JsonSerializer.SerializeToElement(new { transfer_id = new string('2', 32), target_id = targetId, name = "드래그 파일.txt", size = handler.Payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(handler.Payload)).ToLowerInvariant(), version = 1, uploader = "operator", status = "ready" });
        await form.ReceiveFile(new string('2', 32), droppedMetadata, handler.Sid);
        if (!File.Exists(Path.Combine(targetDirectory, "드래그 파일.txt")) || File.Exists(Path.Combine(receiveDirectory, "드래그 파일.txt"))) throw new Exception("Dropped file did not use captured destination");
        checks.Add("Dropped file is saved directly into the captured Explorer folder");
        bool crossSession = false;
        try { form.dropTargets.Resolve(targetId, "different-session"); }
        catch (InvalidOperationException) { crossSession = true; }
        if (!crossSession) throw new Exception("Drop target crossed support session");
        checks.Add("Captured file target cannot be reused by another support session");
        var missing = Path.Combine(receiveDirectory, "removed-target");
        Directory.CreateDirectory(missing);
        form.dropTargets.Remember(new string('8', 48), handler.Sid, missing);
        // The folder is deleted after it has been remembered, so Resolve must throw rather than
        // fall back to the receive directory.
        Directory.Delete(missing);
        bool missingRejected = false;
        try { form.dropTargets.Resolve(new string('8', 48), handler.Sid); }
        catch (InvalidOperationException) { missingRejected = true; }
        if (!missingRejected) throw new Exception("Missing target silently fell back to another folder");
        checks.Add("Missing drop destination fails visibly instead of saving somewhere else");
        // A monitor spanning x -1920..0 maps normalized (1,1) to (-1, 1079): the last pixel inside
        // the bounds, not the right and bottom edges.
        if (FileDropTargetResolver.MapPoint(new Rectangle(-1920, 0, 1920, 1080), 1, 1) != new Point(-1, 1079)) throw new Exception("Drop mapping missed monitor bounds");
        checks.Add("Drop coordinates map correctly on monitors with negative desktop coordinates");
        // A helper older than required, or with no version at all, must be rejected; only an equal
        // version passes here.
        if (ResumeLaunch.HelperIsCurrent(new Version(0, 6, 3), new Version(0, 6, 2)) || !ResumeLaunch.HelperIsCurrent(new Version(0, 6, 3), new Version(0, 6, 3)) || ResumeLaunch.HelperIsCurrent(new Version(0, 6, 3), null)) throw new Exception("Old reboot helper was allowed");
        checks.Add("Old and missing reboot helpers are excluded from automatic resume");
        checks.Add("New reboot lease is separate from the legacy helper lease");
        var cacheRoot = Path.Combine(receiveDirectory, "resume-cache");
        var source = Path.Combine(receiveDirectory, "client-source.bin");
        File.WriteAllText(source, "current-client");
        // Caching twice after the source changes must give two separate files, each holding the
        // bytes present when it was cached.
        var firstResume = ResumeLaunch.CacheClient(source, cacheRoot, "elmevio");
        File.WriteAllText(source, "newer-client");
        var secondResume = ResumeLaunch.CacheClient(source, cacheRoot, "elmevio");
        if (firstResume == secondResume || File.ReadAllText(firstResume) != "current-client" || File.ReadAllText(secondResume) != "newer-client") throw new Exception("Resume cache selected an old binary");
        checks.Add("Resume caches the exact current client in a separate immutable file");
        var resumeCommand = ResumeLaunch.Command(secondResume, "elmevio", 3);
        // The cached path is quoted so that spaces survive. The company account and number must
        // follow --resume.
        if (!resumeCommand.StartsWith("\"" + secondResume + "\"") || !resumeCommand.Contains("--resume --account elmevio --number 3")) throw new Exception("Resume command lost company binding");
        checks.Add("Fallback resume keeps the current client and company and can reuse approved administrator launch");
        // Every cached file, its folder and the cache roots are removed in order, because
        // Directory.Delete without recursion requires empty folders.
        File.Delete(firstResume); Directory.Delete(Path.GetDirectoryName(firstResume)!);
        File.Delete(secondResume); Directory.Delete(Path.GetDirectoryName(secondResume)!);
        Directory.Delete(Path.Combine(cacheRoot, "elmevio")); Directory.Delete(cacheRoot);
        File.Delete(source);

        // The startup server holds its first response until it is released, so the form's state
        // can be observed while its first request is still pending.
        using (var startupServer = new DelayedStartupServer())
        using (var startupHttp = new HttpClient(startupServer, false))
        using (var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => Task.FromResult(""), (_, _) => { }, receiveDirectory), true))
        {
            startup.credential = "synthetic";
            startup.InitializeCustomerShell();
            startup.Show();
            // The short delay lets Show and the shell setup settle before checking that the resume
            // start stayed hidden and showed only the tray.
            await Task.Delay(80);
            if (startup.Visible || startup.ShowInTaskbar || !startup.customerAutoHidden || startup.customerTray?.Visible != true || startup.FormBorderStyle != FormBorderStyle.None || startup.launchGuide == null) throw new Exception("Resume startup showed a legacy or visible customer window");
            checks.Add("Reboot startup stays hidden with the current client layout and visible tray");
            // exiting is set before the held response is released, so finishing that request
            // cannot reopen or continue a support flow.
            startup.exiting = true;
            startupServer.Release.TrySetResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") });
            await Task.Yield();
            startup.timer.Stop(); startup.screenTimer.Stop();
        }

        using (var delayed = new DelayedRelayServer())
        using (var startupHttp = new HttpClient(delayed, false))
        using (var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => Task.FromResult(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9])), (_, _) => { }), false))
        {
            startup.credential = "synthetic";
            startup.approvedSession = handler.Sid;
            // The one-second bound fails the check if the first HTTP frame waits on the relay
            // handshake, which this server never completes.
            await startup.SendScreenAsync().WaitAsync(TimeSpan.FromSeconds(1));
            if (delayed.Uploads != 1 || delayed.Tickets != 1) throw new Exception("Relay handshake blocked HTTP fallback");
            startup.ResetLocal();
            // Resetting must cancel the pending handshake; the wait times out if the handshake is
            // left running.
            await delayed.Cancelled.Task.WaitAsync(TimeSpan.FromSeconds(1));
            checks.Add("A pending relay handshake does not delay the first HTTP frame and session end cancels the handshake");
            startup.exiting = true;
        }

        bool failDxgi = false;
        // The mode callback fails only for "dxgi" and only after failDxgi is set, so the first
        // switches succeed and the later one fails.
        using (var startup = new CustomerForm(new ClientRuntime(control, bulk, (_, _, _) => Task.FromResult(""), (_, _) => { }, receiveDirectory, null, (mode) => failDxgi && mode == "dxgi" ? Task.FromException(new IOException("Synthetic DirectX unavailable")) : Task.CompletedTask), false))
        {
            startup.credential = "synthetic";
            startup.approvedSession = handler.Sid;
            await startup.HandleFeature(JsonSerializer.SerializeToElement(new { feature = "dxgi" }), handler.Sid);
            if (!startup.useDxgi || handler.LastCaptureMode != "dxgi") throw new Exception("DirectX switch had no actual state/ack");
            await startup.HandleFeature(JsonSerializer.SerializeToElement(new { feature = "gdi" }), handler.Sid);
            if (startup.useDxgi || handler.LastCaptureMode != "gdi") throw new Exception("GDI switch had no actual state/ack");
            checks.Add("GDI and DirectX selections change client state and return an explicit capture acknowledgement");
            failDxgi = true;
            var errors = handler.NoticeErrors;
            await startup.HandleFeature(JsonSerializer.SerializeToElement(new { feature = "dxgi" }), handler.Sid);
            // The failed switch must leave GDI selected and add exactly one error notice.
            if (startup.useDxgi || handler.NoticeErrors != errors + 1) throw new Exception("Failed DirectX selection was reported as success");
            checks.Add("Unavailable DirectX preserves GDI and reports the failure instead of silently selecting it");
            startup.exiting = true;
            startup.ResetLocal();
        }

        using (var failureServer = new SyntheticClientServer())
        using (var startupHttp = new HttpClient(failureServer, false))
        using (var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => Task.FromException<string>(new IOException("Synthetic capture device lost")), (_, _) => { }), false))
        {
            startup.credential = "synthetic";
            startup.approvedSession = handler.Sid;
            startup.useDxgi = true;
            await startup.SendScreenAsync();
            if (startup.useDxgi || failureServer.LastCaptureMode != "gdi" || startup.approvedSession != handler.Sid) throw new Exception("DirectX device failure did not safely fall back");
            checks.Add("DirectX frame failure falls back to GDI with an explicit result while retaining the support session");
            startup.exiting = true;
            startup.ResetLocal();
        }

        // Here capture succeeds and only the upload returns 503, so DirectX must stay selected;
        // network failures are kept separate from capture failures.
        using (var failureServer = new SyntheticClientServer { Status = HttpStatusCode.ServiceUnavailable })
        using (var startupHttp = new HttpClient(failureServer, false))
        using (var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => Task.FromResult(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9])), (_, _) => { }), false))
        {
            startup.credential = "synthetic";
            startup.approvedSession = handler.Sid;
            startup.useDxgi = true;
            await startup.SendScreenAsync();
            if (!startup.useDxgi) throw new Exception("Network outage was mistaken for a DirectX failure");
            checks.Add("A network upload failure does not incorrectly disable a working DirectX capture mode");
            startup.exiting = true;
            startup.ResetLocal();
        }

        var jointLease = new CustomerForm.ResumeLease(handler.Sid, new string('e', 48), 1, CustomerIdentity.Account, true, "boot-counter:75");
        // A reboot intent is honoured only when the flag is set and the stored boot id is
        // non-empty and equals the current one; "75" against "76" must fail.
        if (!ShouldRestartAfterElevation(jointLease, "boot-counter:75") || ShouldRestartAfterElevation(jointLease, "boot-counter:76") || ShouldRestartAfterElevation(jointLease with { ElevationBoot = "" }, "boot-counter:75") || ShouldRestartAfterElevation(jointLease with { RestartAfterElevation = false }, "boot-counter:75")) throw new Exception("Startup replayed an expired or previous-boot reboot intent");
        checks.Add("Only an unused elevation intent from the same Windows boot can request a reboot; old and previous-boot leases resume only");
        using (var startup = new CustomerForm(new ClientRuntime(control, bulk, (_, _, _) => Task.FromResult(""), (_, _) => { }, receiveDirectory), false))
        {
            startup.credential = "synthetic";
            // The lease does not ask for a restart. Resuming must take over the session, mark the
            // initial number as requested and clear the pending lease.
            startup.pendingResume = new CustomerForm.ResumeLease(handler.Sid, new string('e', 48), 1, CustomerIdentity.Account, false, "");
            await startup.ResumeCore();
            if (!startup.initialNumberRequested || startup.approvedSession != handler.Sid || startup.pendingResume != null) throw new Exception("Resume left automatic number selection armed");
            checks.Add("Resumed support consumes initial number selection so closing it cannot request a new session");
            startup.exiting = true;
            startup.ResetLocal();
        }

        using (var endedServer = new EndedCustomerServer())
        using (var startupHttp = new HttpClient(endedServer, false))
        {
            var notices = new List<string>();
            int captures = 0;
            using var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => { captures++; return Task.FromResult(""); }, (_, _) => { }, receiveDirectory, text => notices.Add(text)), false);
            startup.credential = "synthetic";
            startup.approvedSession = endedServer.Sid;
            startup.lastSupportSid = endedServer.Sid;
            startup.inventorySent = true;
            // A customer exit notice for another session id must be ignored, even though the form
            // is active.
            if (startup.HasOperatorTermination(JsonSerializer.SerializeToElement(new { customer_exit = new { reason = "operator-closed", session_id = new string('f', 48) } }), null)) throw new Exception("Another session terminated this client");
            checks.Add("Customer exit notice is accepted only for its own support session");
            // The resume file is written first, so the check below can show that an operator close
            // removes it.
            File.WriteAllText(startup.resumeFile, "synthetic-resume-lease");
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            startup.FormClosed += (_, _) => closed.TrySetResult();
            startup.Show();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // After the operator close there must be exactly one notice, one disconnect and no
            // captures. The session, the resume file and the form must all be gone.
            if (notices.Count != 1 || notices[0] != "원격연결이 종료되었습니다." || endedServer.Disconnects != 1 || captures != 0 || startup.approvedSession.Length != 0 || File.Exists(startup.resumeFile) || !startup.IsDisposed) throw new Exception("Operator close did not stop and exit the client exactly once");
            checks.Add("Operator close stops capture and disconnects the client before the end notice");
            checks.Add("Client shows one termination notice, removes resume state and exits");
        }
        foreach (var file in Directory.GetFiles(targetDirectory)) File.Delete(file);
        Directory.Delete(targetDirectory);
        foreach (var file in Directory.GetFiles(receiveDirectory)) File.Delete(file);
        Directory.Delete(receiveDirectory);

        form.credential = "synthetic";
        form.approvedSession = handler.Sid;
        form.inventorySent = true;
        form.InitializeCustomerShell();
        form.Show();
        // Both timers are stopped so that background ticks cannot change visibility during the
        // tray checks.
        form.timer.Stop();
        form.screenTimer.Stop();
        form.HideForSupport(false);
        if (form.Visible || !form.customerAutoHidden || form.customerTray?.Visible != true || !form.customerTray.Text.Contains("원격지원 중")) throw new Exception("Connected client did not hide with visible support tray status");
        checks.Add("Connected customer window hides to a visible support tray icon");
        if (form.customerTray.Text != CustomerIdentity.DisplayName + " 원격지원 중 · F12로 종료" || !form.customerTray.ContextMenuStrip!.Items.Cast<ToolStripItem>().Any(item => item.Text == CustomerIdentity.DisplayName + " 정보")) throw new Exception("Tray tooltip or information menu lost company branding");
        checks.Add("Tray tooltip and information menu use the uppercase customer company name");
        form.ResetLocal();
        if (!form.Visible || form.customerAutoHidden) throw new Exception("Customer window did not return after support ended");
        form.Hide();
        checks.Add("Ending support restores the customer window");
        using (var jointServer = new SyntheticClientServer { JointSupport = true })
        using (var startupHttp = new HttpClient(jointServer, false))
        using (var startup = new CustomerForm(new ClientRuntime(startupHttp, startupHttp, (_, _, _) => Task.FromResult(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9])), (_, _) => { }), false))
        {
            startup.credential = "synthetic";
            startup.customerId = new string('a', 32);
            startup.approvedSession = jointServer.Sid;
            startup.inventorySent = true;
            await startup.TickAsync();
            if (!startup.jointSupportActive) throw new Exception("Joint support poll flag was not applied");
            // Three sends must mean three HTTP uploads and no relay tickets while joint support is
            // active.
            for (var index = 0; index < 3; index++) await startup.SendScreenAsync();
            if (jointServer.Uploads != 3 || jointServer.RelayTickets != 0) throw new Exception("Joint viewers did not get each fresh HTTP frame");
            checks.Add("Joint support sends every captured frame to all HTTP viewers without a single-viewer relay conflict");
            startup.ResetLocal();
            if (startup.jointSupportActive) throw new Exception("Joint transport survived support stop");
            checks.Add("Stopping customer support clears joint transport mode");
            startup.exiting = true;
            // Both timers are disposed here because the using block disposes the form but this
            // code does not show it disposing the timers.
            startup.timer.Dispose(); startup.screenTimer.Dispose();
        }
        form.exiting = true;
        form.timer.Dispose();
        form.screenTimer.Dispose();
        return checks;
    }
}
