/*
 * Hosts the web console for one remote support session in a WebView2 window and links the page to
 * the local desktop. It handles window control, per-monitor child windows, voice and sound
 * toggles, the connection ringtone, and copying files or text between the local clipboard and the
 * page. Every page message enters HandleClipboardBridge, which first offers it to
 * HandleViewerUiMessage and runs the clipboard branches only when that returns false. A window
 * without a monitor index owns child windows in monitorWindows, and those children pass end,
 * combine and open-monitor messages back to MonitorParent. The ending paths all set viewerEnded,
 * which lets FormClosing allow the close instead of asking again.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Collections.Specialized;

namespace RemoteSupport2528;

/// <summary>
/// One window per session, or one child window per remote monitor when monitorIndex is between 0
/// and 15.
/// </summary>
internal sealed class RemoteViewerForm : Form
{
    /// <summary>
    /// Win32 counter that changes whenever the clipboard contents change. Comparing it with
    /// stagedClipboardSequence tells whether the clipboard is still the one last staged.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Sequence recorded after a successful stage. It stays 0 until then and is reset to 0 when the
    /// page reports a failed stage.
    /// </summary>
    private uint stagedClipboardSequence;

    /// <summary>
    /// Runs for every message the page posts. Any exception, including a JSON parse error, a
    /// missing "type", or a size limit below, is returned to the page as a clipboard-error message
    /// rather than thrown.
    /// </summary>
    private async Task HandleClipboardBridge(WebView2 view, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are dropped silently unless they come from exactly https, host valsavel.example
        // and path /console.php.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || source.Scheme != "https" || source.Host != "valsavel.example" || source.AbsolutePath != "/console.php") return;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var body = document.RootElement;
            var type = body.GetProperty("type").GetString();
            // Returns true for every UI message type, even when the id or sid does not match, so
            // only other types reach the clipboard branches below.
            if (await HandleViewerUiMessage(body, type!))
            {
                return;
            }
            if (type == "valsavel-request-clipboard-files")
            {
                // A missing requestId becomes an empty string. Stage and paste are on only for a
                // JSON literal true, so the string "true" counts as false.
                var requestId = body.TryGetProperty("requestId", out var request) ? request.GetString() ?? "" : "";
                var stage = body.TryGetProperty("stage", out var staging) && staging.ValueKind == JsonValueKind.True;
                var paste = body.TryGetProperty("pasteIntoRemote", out var pasting) && pasting.ValueKind == JsonValueKind.True;
                // File.Exists runs before Take, so folders and missing paths are dropped first.
                // For example, 10 entries that include 2 folders still yield at most 8 files.
                var paths = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).Take(8).ToArray() : [];
                var sequence = GetClipboardSequenceNumber();
                // Staging answers with count 0 and sends nothing in three cases: the clipboard has
                // not changed since the last stage, it holds no files, or every file is one this
                // form placed there from the remote side. The last case keeps received files from
                // being sent back.
                if (stage && (sequence == stagedClipboardSequence || paths.Length == 0 || paths.All(copiedFiles.Contains)))
                {
                    view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "valsavel-clipboard-staged", requestId, count = 0 }));
                    return;
                }
                // A non-staging request with no files falls back to text. For example, 2000
                // characters of clipboard text are cut to the first 1500.
                if (paths.Length == 0)
                {
                    var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                    if (text.Length > 1500) text = text[..1500];
                    view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "valsavel-local-clipboard-text", text, pasteIntoRemote = paste }));
                    return;
                }
                // Each file goes to the page in its own base64 message. A file larger than
                // 67,108,864 bytes throws partway through, so files earlier in the list are
                // already posted and no staged message follows.
                foreach (var path in paths)
                {
                    var file = new FileInfo(path);
                    if (file.Length > 64L * 1024 * 1024) throw new InvalidOperationException("64MB 이하의 파일을 복사해 주세요.");
                    var bytes = await File.ReadAllBytesAsync(path);
                    view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "valsavel-local-clipboard-file",
                        name = file.Name,
                        data = Convert.ToBase64String(bytes),
                        pasteIntoRemote = paste,
                        stage,
                        requestId
                    }));
                }
                // Sent only after every file has been posted. The recorded sequence makes a repeat
                // request on an unchanged clipboard return count 0.
                if (stage)
                {
                    stagedClipboardSequence = sequence;
                    view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "valsavel-clipboard-staged",
                        requestId,
                        count = paths.Length
                    }));
                }
            }
            else if (type == "valsavel-clipboard-stage-failed")
            {
                // Clearing the recorded sequence stops the unchanged-clipboard check from blocking
                // the next stage attempt.
                stagedClipboardSequence = 0;
            }
            else if (type == "valsavel-copy-received-file")
            {
                // The "name" property serves as the request id. It is passed to SaveAsync and
                // echoed in the reply.
                var requestId = body.GetProperty("name").GetString()!;
                var group = body.GetProperty("group").GetString()!;
                var content = body.GetProperty("data").GetString()!;
                // Checked before decoding. 90,000,000 base64 characters decode to at most
                // 67,500,000 bytes, and the group name is capped at 80 characters.
                if (content.Length > 90_000_000 || group.Length > 80)
                    throw new InvalidOperationException("파일 복사 데이터가 너무 큽니다.");
                var bytes = Convert.FromBase64String(content);
                // Files are saved under a per-process folder in the temp directory, keyed by the
                // process id. GetInt32 throws when "size" is missing or not an integer, and the
                // error is then reported to the page.
                var path = await ReceivedFileStore.SaveAsync(
                    Path.Combine(Path.GetTempPath(), "2528Clipboard", Environment.ProcessId.ToString()),
                    requestId,
                    bytes,
                    body.GetProperty("size").GetInt32(),
                    body.GetProperty("sha256").GetString());
                // A new group starts a new clipboard set, while the same group appends to it. For
                // example, group a with files x and y gives [x, y], and a later group b with file
                // z gives [z].
                if (clipboardGroup != group)
                {
                    clipboardGroup = group;
                    copiedFiles.Clear();
                }
                copiedFiles.Add(path);
                var list = new StringCollection();
                list.AddRange(copiedFiles.ToArray());
                // The whole collected list replaces the local clipboard. This changes the sequence
                // number, and the stage check uses copiedFiles to recognise these files later.
                Clipboard.SetFileDropList(list);
                view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "valsavel-remote-file-copied", requestId }));
            }
        }
        catch (Exception exception)
        {
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "valsavel-clipboard-error", message = exception.Message }));
        }
    }

    /// <summary>
    /// Group of the last received file. Together with copiedFiles it records the paths this form
    /// has put on the clipboard.
    /// </summary>
    private string clipboardGroup = "";
    private readonly List<string> copiedFiles = [];
    /// <summary>
    /// Child windows keyed by monitor index. Entries are removed when a child closes, and the whole
    /// map is cleared by each closing path.
    /// </summary>
    internal readonly Dictionary<int, RemoteViewerForm> monitorWindows = [];
    /// <summary>
    /// Starts at -1, so the first RefreshAuthentication copies cookies unless the API reports that
    /// same revision.
    /// </summary>
    private int copiedAuthenticationRevision = -1;
    /// <summary>
    /// Owner key passed to both Start and Stop of ViewerConnectionAudio for this window's ringtone.
    /// </summary>
    private readonly Guid notificationOwner = Guid.NewGuid();
    private readonly OperatorApi operatorApi;
    private readonly string deviceId;
    private readonly string sessionId;
    /// <summary>
    /// Once set it is never cleared. It lets FormClosing allow the close, and most entry points
    /// return early once it is true.
    /// </summary>
    private bool viewerEnded;
    private readonly int monitorIndex;
    private WebView2 viewerBrowser = null!;
    /// <summary>
    /// When set, its result replaces the confirmation message box in RequestCloseAsync.
    /// </summary>
    internal Func<bool>? ConfirmViewerClose;
    private bool closeQuestionOpen;
    internal Action? ConnectionEndedNotification;
    private RemoteAudioSession? viewerAudio;
    internal RemoteViewerForm? MonitorParent;
    internal int? SelectedMonitorIndex;
    /// <summary>
    /// Scale requested for the page. Null means "fit", which is what ScaleToken sends to the page.
    /// </summary>
    internal double? InitialViewerScale = 1;
    private bool viewerFullscreen;
    private bool fullscreenTopmost;
    /// <summary>
    /// Bounds, state and border saved on entering fullscreen and restored on leaving it.
    /// </summary>
    private Rectangle savedViewerBounds;
    private FormWindowState savedViewerState;
    private FormBorderStyle savedViewerBorder;
    private bool connectionAttention;
    private bool previousConnectionTopMost;
    /// <summary>
    /// A monitorIndex of -1 means the primary window, and 0 to 15 means a child for that monitor.
    /// Passing initializeBrowser false skips the WebView2 setup, and resumeAcknowledged adds
    /// resumeViewer=1 to the page address.
    /// </summary>
    public RemoteViewerForm(OperatorApi api, string id, string sid, string customerName, bool initializeBrowser = true, bool resumeAcknowledged = false, int monitorIndex = -1, double? initialScale = 1)
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        if (monitorIndex is < -1 or > 15) throw new ArgumentOutOfRangeException(nameof(monitorIndex));
        this.monitorIndex = monitorIndex;
        InitialViewerScale = initialScale;
        Icon = AppIcons.Agent;
        operatorApi = api; deviceId = id; sessionId = sid;
        Text = "valsavel 원격 화면 · " + customerName;
        Width = 1440; Height = 960; MinimumSize = new Size(900, 640);
        StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
        var view = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = true };
        viewerBrowser = view;
        Controls.Add(view);
        // The browser is set up only after the form is shown. Maximize runs once now and once more
        // from the message queue, unless the window has ended by then.
        Shown += async (_, _) =>
        {
            EnsureMaximized();
            BeginInvoke(() => { if (!IsDisposed && !viewerEnded) EnsureMaximized(); });
            if (!initializeBrowser) return;
            try
            {
                // Every window uses the same WebView2 profile folder under local application data.
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valsavel", "OperatorBrowser-v04");
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: root);
                await view.EnsureCoreWebView2Async(environment);
                // The window may have been closed or ended during the awaits above, so setup stops
                // here in that case.
                if (IsDisposed || viewerEnded) return;
                // Cookies are copied before the page address is set, so the first load already
                // carries the operator's login.
                api.CopyCookies(view.CoreWebView2);
                view.CoreWebView2.DocumentTitleChanged += (_, _) =>
                {
                    if (IsDisposed) return;
                    var pageTitle = view.CoreWebView2.DocumentTitle;
                    // Only titles with this prefix replace the window text, and they are capped at
                    // 180 characters.
                    if (pageTitle.StartsWith("valsavel 원격지원 · ")) Text = pageTitle[..Math.Min(180, pageTitle.Length)];
                };
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // The handler catches its own exceptions, so this async lambda does not throw into
                // the event source.
                view.CoreWebView2.WebMessageReceived += async (_, e) => await HandleClipboardBridge(view, e);
                // Registered before navigation, so the flag exists before page scripts run in
                // every document.
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.supportMouseClipboard=true;");
                view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // A camera request keeps WebView2's default handling, and every other permission
                // is denied.
                view.CoreWebView2.PermissionRequested += (_, e) => e.State = e.PermissionKind == CoreWebView2PermissionKind.Camera ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
                view.CoreWebView2.NavigationStarting += (_, e) =>
                {
                    // Navigation is allowed only to https on valsavel.example, on any path. New
                    // windows are suppressed below.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var navigation) || navigation.Scheme != "https" || navigation.Host != "valsavel.example") e.Cancel = true;
                };
                view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                // A child adds its monitor index and monitorChild=1. The scale token is the
                // invariant number, for example 1.25 gives "1.25", or "fit" when the scale is
                // null.
                view.Source = new Uri("https://valsavel.example/console.php?viewer=" + Uri.EscapeDataString(id)
                    + "&agentVersion=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                    + (resumeAcknowledged ? "&resumeViewer=1" : "")
                    + (monitorIndex >= 0 ? "&monitor=" + monitorIndex + "&monitorChild=1" : "")
                    + "&viewerScale=" + ScaleToken(InitialViewerScale));
            }
            catch (Exception exception)
            {
                MessageBox.Show("상담원 화면을 열지 못했습니다. Microsoft Edge WebView2 Runtime 설치 여부와 인터넷 연결을 확인해 주세요.\n\n" + exception.Message, Text);
                // Closing here triggers FormClosing, which asks for confirmation because
                // viewerEnded is still false.
                Close();
            }
        };
        FormClosed += (_, _) => StopConnectionRingtone();
        // The close is cancelled and replaced by the confirmation path. EndAsync sets viewerEnded
        // and then calls Close again, which passes this time.
        FormClosing += async (_, e) =>
        {
            if (viewerEnded) return;
            e.Cancel = true;
            await RequestCloseAsync();
        };
    }

    internal void EnsureMaximized()
    {
        if (IsDisposed || viewerEnded) return;
        if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
    }

    internal bool ManualCloseRequested { get; private set; }
    internal event Action? SupportEndRequested;

    /// <summary>
    /// closeQuestionOpen stops a second dialog from opening, for example when the page's close
    /// action and the window close button arrive together.
    /// </summary>
    internal async Task RequestCloseAsync()
    {
        if (viewerEnded || closeQuestionOpen) return;
        closeQuestionOpen = true;
        try
        {
            // A child window gets wording that says only this monitor closes.
            var confirmed = ConfirmViewerClose?.Invoke()
                ?? MessageBox.Show(this,
                    monitorIndex >= 0
                        ? "이 모니터의 원격창을 닫으시겠습니까?\n다른 모니터의 원격지원은 유지됩니다."
                        : "원격지원을 종료하시겠습니까?",
                    "원격지원 종료 확인",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (confirmed && !viewerEnded) await EndAsync();
        }
        finally
        {
            closeQuestionOpen = false;
        }
    }

    /// <summary>
    /// Flags are set before anything else so the Close calls below are not cancelled by
    /// FormClosing. Only the primary window sends "stop" to the server. Children just close, and
    /// stop errors are ignored.
    /// </summary>
    internal async Task EndAsync()
    {
        if (viewerEnded) return;
        ManualCloseRequested = true;
        viewerEnded = true;
        SupportEndRequested?.Invoke();
        StopConnectionRingtone();
        viewerAudio?.Dispose();
        viewerAudio = null;
        Hide();
        foreach (var monitor in monitorWindows.Values.ToArray()) monitor.CloseAfterLogout();
        monitorWindows.Clear();
        if (monitorIndex >= 0)
        {
            Close();
            return;
        }
        try { await operatorApi.Call("stop", new { id = deviceId, sid = sessionId }); } catch { }
        if (!IsDisposed) Close();
    }

    internal bool ConnectionEndedShown { get; private set; }

    /// <summary>
    /// Called when the remote side ends the session. It sends no "stop" call and leaves
    /// ManualCloseRequested false.
    /// </summary>
    internal void OnConnectionEnded()
    {
        if (viewerEnded || ConnectionEndedShown) return;
        ConnectionEndedShown = true;
        viewerEnded = true;
        StopConnectionRingtone();
        foreach (var monitor in monitorWindows.Values.ToArray()) monitor.CloseAfterLogout();
        monitorWindows.Clear();
        if (ConnectionEndedNotification != null)
            ConnectionEndedNotification();
        else
            MessageBox.Show(this,
                "원격연결이 종료되었습니다.",
                "원격지원 종료",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        CloseAfterLogout();
    }

    internal bool ClosedForRestart { get; private set; }

    /// <summary>
    /// Skipped once the operator has chosen to end, so a restart notice cannot mark a manual close
    /// as a restart.
    /// </summary>
    internal void CloseForRestart()
    {
        if (viewerEnded || ManualCloseRequested) return;
        ClosedForRestart = true;
        CloseAfterLogout();
    }

    /// <summary>
    /// Runs without any guard and first closes children recursively. Setting viewerEnded before
    /// Close lets FormClosing pass, and Dispose follows.
    /// </summary>
    internal void CloseAfterLogout()
    {
        viewerAudio?.Dispose();
        viewerAudio = null;
        foreach (var monitor in monitorWindows.Values.ToArray()) monitor.CloseAfterLogout();
        monitorWindows.Clear();
        viewerEnded = true;
        StopConnectionRingtone();
        if (!IsDisposed)
        {
            Close();
            Dispose();
        }
    }

    /// <summary>
    /// Reports a voice or sound state to the page, tagged with this session's id and sid. It does
    /// nothing before the browser exists or after disposal.
    /// </summary>
    private void PostMedia(string kind, bool enabled, string? error = null)
    {
        if (IsDisposed || viewerBrowser?.CoreWebView2 is null) return;
        viewerBrowser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "valsavel-media-state",
            id = deviceId,
            sid = sessionId,
            kind,
            enabled,
            error
        }));
    }

    /// <summary>
    /// The audio session is created on first use. Its request callback serialises each request to
    /// read operation, after, kind and data, then forwards them to the "audio" call. Its failure
    /// callback, marshalled to the UI thread, drops the session and reports both voice and sound as
    /// off.
    /// </summary>
    private async Task ToggleMedia(JsonElement body)
    {
        var kind = body.TryGetProperty("kind", out var value) ? value.GetString() ?? "" : "";
        if (kind is not "voice" and not "sound") return;
        if (viewerAudio is null)
            viewerAudio = new(async request =>
            {
                var document = JsonSerializer.SerializeToElement(request);
                return await operatorApi.Call("audio", new
                {
                    id = deviceId,
                    sid = sessionId,
                    op = document.GetProperty("operation").GetString(),
                    after = document.TryGetProperty("after", out var after) ? after.GetInt64() : 0,
                    kind = document.TryGetProperty("kind", out var kind) ? kind.GetString() : null,
                    data = document.TryGetProperty("data", out var data) ? data.GetString() : null
                });
            }, false,
            message => { if (!IsDisposed) BeginInvoke(() => { viewerAudio?.Dispose(); viewerAudio = null; PostMedia("voice", false, message); PostMedia("sound", false, message); }); });
        // The requested state is the opposite of the current one. For example, sound that is off
        // leads to a request to enable it.
        var enabled = kind == "voice" ? !viewerAudio.Voice : !viewerAudio.Sound;
        try
        {
            // Voice is started locally before the server call and stopped only after it; a failed
            // call turns the local side off below, as the page is told.
            if (kind == "voice" && enabled) viewerAudio.SetVoice(true);
            await operatorApi.Call("feature", new { id = deviceId, sid = sessionId, name = kind == "voice" ? "audio.voice" : "audio.sound", value = new { enabled } });
            if (kind == "voice" && !enabled) viewerAudio?.SetVoice(false);
            else if (kind == "sound") viewerAudio?.SetSound(enabled);
            PostMedia(kind, enabled);
        }
        catch (Exception exception)
        {
            // Any failure leaves this kind switched off locally, and the page is told why.
            if (kind == "voice") viewerAudio?.SetVoice(false);
            else viewerAudio?.SetSound(false);
            PostMedia(kind, false, exception.Message);
        }
    }

    /// <summary>
    /// Cookies are copied again only when the API's authentication revision differs from the one
    /// last copied.
    /// </summary>
    internal void RefreshAuthentication(OperatorApi current)
    {
        if (IsDisposed) return;
        if (viewerBrowser?.CoreWebView2 is null || copiedAuthenticationRevision == current.AuthenticationRevision) return;
        current.CopyCookies(viewerBrowser.CoreWebView2);
        copiedAuthenticationRevision = current.AuthenticationRevision;
    }

    private static string ScaleToken(double? scale) => scale?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "fit";

    /// <summary>
    /// A missing scale gives 1 and "fit" gives null. Numbers from 0.1 to 3 are kept, and anything
    /// else falls back to 1. For example, 5 gives 1, and the string "2" also gives 1.
    /// </summary>
    private static double? RequestedScale(JsonElement body)
    {
        if (!body.TryGetProperty("scale", out var value)) return 1;
        if (value.ValueKind == JsonValueKind.String && value.GetString() == "fit") return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var scale) && !double.IsNaN(scale) && !double.IsInfinity(scale) && scale >= .1 && scale <= 3 ? scale : 1;
    }

    private async Task SelectMonitorDisplay(int index, double? scale)
    {
        SelectedMonitorIndex = index;
        InitialViewerScale = scale;
        if (viewerBrowser?.CoreWebView2 is not null)
            await viewerBrowser.CoreWebView2.ExecuteScriptAsync("window.selectViewerMonitor?.(" + index + "," + JsonSerializer.Serialize(ScaleToken(scale)) + ")");
        if (!IsDisposed)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
            Show();
            Activate();
        }
    }

    internal bool CombinedMonitorView { get; private set; }

    /// <summary>
    /// Closes every child window and switches this window to a combined view with fit scale.
    /// </summary>
    private async Task CombineMonitorWindows()
    {
        foreach (var monitor in monitorWindows.Values.ToArray()) monitor.CloseAfterLogout();
        monitorWindows.Clear();
        CombinedMonitorView = true;
        InitialViewerScale = null;
        SelectedMonitorIndex = null;
        if (viewerBrowser?.CoreWebView2 is not null)
            await viewerBrowser.CoreWebView2.ExecuteScriptAsync("window.combineViewerMonitors?.()");
        if (!IsDisposed)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
            Show();
            Activate();
        }
    }

    /// <summary>
    /// The window is set to Normal before the screen-sized bounds are applied, so they size the
    /// window itself rather than its restore size.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (!viewerFullscreen)
        {
            savedViewerBounds = Bounds;
            savedViewerState = WindowState;
            savedViewerBorder = FormBorderStyle;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
            viewerFullscreen = true;
            TopMost = fullscreenTopmost;
        }
        else
        {
            // Leaving fullscreen restores the border first, then the bounds, and the saved window
            // state last.
            TopMost = false;
            FormBorderStyle = savedViewerBorder;
            Bounds = savedViewerBounds;
            WindowState = savedViewerState;
            viewerFullscreen = false;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// Runs at most once until RestoreConnectionAttention, and never after the connection is
    /// confirmed. The previous TopMost value is saved so it can be restored.
    /// </summary>
    internal void BringConnectionToFront()
    {
        if (IsDisposed || viewerEnded || HasConfirmedConnection || connectionAttention) return;
        connectionAttention = true;
        previousConnectionTopMost = TopMost;
        EnsureMaximized();
        Show();
        TopMost = true;
        BringToFront();
        Activate();
        viewerBrowser?.Focus();
        SetForegroundWindow(Handle);
    }

    internal void RestoreConnectionAttention()
    {
        if (!connectionAttention) return;
        connectionAttention = false;
        if (!IsDisposed) TopMost = previousConnectionTopMost;
    }

    internal bool HasConfirmedConnection { get; private set; }

    private void StartConnectionRingtone()
    {
        if (!viewerEnded) ViewerConnectionAudio.Start(notificationOwner);
    }

    private void StopConnectionRingtone() => ViewerConnectionAudio.Stop(notificationOwner);

    /// <summary>
    /// Returns false only for types it does not know. Known types with a wrong id or sid are
    /// consumed with no effect.
    /// </summary>
    internal async Task<bool> HandleViewerUiMessage(JsonElement body, string type)
    {
        if (type is not ("valsavel-viewer-ended" or "valsavel-media-toggle" or
            "valsavel-viewer-combine-monitors" or "valsavel-viewer-open-monitor" or
            "valsavel-viewer-connected" or "valsavel-viewer-confirmed" or "valsavel-viewer-notification-stop" or
            "valsavel-viewer-window" or "valsavel-viewer-restarting"))
            return false;
        if (!body.TryGetProperty("id", out var id) || id.GetString() != deviceId ||
            !body.TryGetProperty("sid", out var sid) || sid.GetString() != sessionId)
            return true;
        if (type == "valsavel-viewer-ended")
        {
            // Children forward to their parent, which has the same deviceId and sessionId, so the
            // parent's check passes.
            if (MonitorParent is not null) await MonitorParent.HandleViewerUiMessage(body, type);
            else OnConnectionEnded();
            return true;
        }
        if (type == "valsavel-media-toggle")
        {
            await ToggleMedia(body);
            return true;
        }
        if (type == "valsavel-viewer-combine-monitors")
        {
            if (MonitorParent is not null) await MonitorParent.HandleViewerUiMessage(body, type);
            else await CombineMonitorWindows();
            return true;
        }
        if (type == "valsavel-viewer-open-monitor")
        {
            // An index outside 0 to 15 is ignored.
            if (!body.TryGetProperty("monitor", out var monitorElement) || !monitorElement.TryGetInt32(out var index) || index is < 0 or > 15) return true;
            if (MonitorParent is not null)
            {
                await MonitorParent.HandleViewerUiMessage(body, type);
            }
            else
            {
                var scale = RequestedScale(body);
                CombinedMonitorView = false;
                // A window that already shows one monitor switches its own display instead of
                // opening a child.
                if (monitorIndex >= 0)
                {
                    await SelectMonitorDisplay(index, scale);
                    return true;
                }
                var reuseCurrentWindow = body.TryGetProperty("reuse", out var reuse) && reuse.ValueKind == JsonValueKind.True;
                // The primary monitor defaults to 0. A reuse request, or a request for the primary
                // monitor, changes this window instead of opening a child.
                var primaryMonitor = body.TryGetProperty("primaryMonitor", out var primary) && primary.TryGetInt32(out var parsedPrimary) && parsedPrimary is >= 0 and <= 15 ? parsedPrimary : 0;
                if (reuseCurrentWindow || index == primaryMonitor)
                {
                    await SelectMonitorDisplay(index, scale);
                    return true;
                }
                if (monitorWindows.TryGetValue(index, out var existing) && !existing.IsDisposed)
                {
                    await existing.SelectMonitorDisplay(index, scale);
                    return true;
                }
                // HasConfirmedConnection is passed as resumeAcknowledged, so a child opened after
                // confirmation loads with resumeViewer=1. FormClosed removes the map entry.
                var child = new RemoteViewerForm(operatorApi, deviceId, sessionId, Text + " · 모니터 " + (index + 1), initializeBrowser: true, HasConfirmedConnection, index, scale)
                {
                    MonitorParent = this,
                    SelectedMonitorIndex = index
                };
                monitorWindows[index] = child;
                child.FormClosed += (_, _) => monitorWindows.Remove(index);
                child.Show();
            }
            return true;
        }
        else if (type == "valsavel-viewer-restarting")
        {
            CloseForRestart();
            return true;
        }
        else if (type == "valsavel-viewer-confirmed")
        {
            // Execution falls through to the block below, which restores TopMost and stops the
            // ringtone.
            HasConfirmedConnection = true;
        }
        if (type == "valsavel-viewer-connected")
        {
            BringConnectionToFront();
            StartConnectionRingtone();
        }
        else if (type is "valsavel-viewer-confirmed" or "valsavel-viewer-notification-stop")
        {
            RestoreConnectionAttention();
            StopConnectionRingtone();
        }
        else if (body.TryGetProperty("action", out var action)
            && action.GetString() is { } command)
        {
            switch (command)
            {
                case "minimize": WindowState = FormWindowState.Minimized; break;
                case "maximize":
                    // A maximize request while in fullscreen leaves fullscreen instead of toggling
                    // maximize.
                    if (viewerFullscreen) ToggleFullscreen();
                    else WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "topmost": TopMost = !TopMost; break;
                case "maximize-ensure": EnsureMaximized(); break;
                case "fullscreen": ToggleFullscreen(); break;
                case "fullscreen-topmost":
                    // The setting is stored and applied now only if the window is in fullscreen.
                    // Otherwise it takes effect the next time fullscreen is entered.
                    fullscreenTopmost = body.TryGetProperty("enabled", out var enabled)
                        && enabled.ValueKind == JsonValueKind.True;
                    if (viewerFullscreen) TopMost = fullscreenTopmost;
                    break;
                case "close": await RequestCloseAsync(); break;
            }
        }
        return true;
    }
}
