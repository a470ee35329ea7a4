using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528;

sealed partial class CustomerForm : Form
{
    const string Api = "https://remote-support.example/api.php?action=";
    const int HotkeyStop = 1, HotkeyControl = 2;

    readonly bool resumeStartup;
    Task? registration;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint window, int id);

    static class Palette
    {
        internal static readonly Color Dark = Color.FromArgb(15, 26, 43);
        internal static readonly Color Blue = Color.FromArgb(0, 131, 185);
        internal static readonly Color Red = Color.FromArgb(215, 57, 77);
    }

    internal sealed record ResumeLease(string Sid, string ResumeToken, long Expires, string Account, bool RestartAfterElevation, string ElevationBoot);

    // Payloads of feature results; the property names are the JSON the server reads.
    sealed record Notice(string message);
    sealed record ErrorNotice(string message, bool error);
    sealed record FileEntry(string name, string path, bool directory, long size, string modified);

    static Button Btn(string text, Color back)
    {
        var button = new Button { Text = text, BackColor = back, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, AutoSize = true, Height = 34, Margin = new Padding(6, 0, 0, 0) };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// A null runtime is the real client: its HTTP clients follow the customer's proxy settings and
    /// it captures and injects on this desktop. Tests and the preview hand in their own runtime.
    /// </summary>
    internal CustomerForm(ClientRuntime? runtime, bool resumeStartup)
    {
        this.runtime = runtime!;
        this.resumeStartup = resumeStartup;
        http = runtime?.Control ?? ClientProxyOptions.CreateClient(TimeSpan.FromSeconds(30));
        bulkHttp = runtime?.Bulk ?? ClientProxyOptions.CreateClient(TimeSpan.FromMinutes(10));
        supportCancellation = new CancellationTokenSource();
        approvedSession = "";
        Font = new Font("Malgun Gothic", 10f);
        pauseControl = Btn("제어 차단", Palette.Dark);
        stop = Btn("지원 종료", Palette.Red);
        status = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Palette.Dark, Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold) };
        detail = new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.TopCenter, ForeColor = Color.DimGray };
        name = new TextBox { Text = Environment.MachineName, Dock = DockStyle.Fill };
        timer = new System.Windows.Forms.Timer { Interval = 1000 };
        screenTimer = new System.Windows.Forms.Timer { Interval = 300 };
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(420, 520);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Icon = AppIcons.Customer;
        Text = CustomerIdentity.DisplayName + " 원격지원";
        // A resume start lives in the tray until the session is back or has failed.
        ShowInTaskbar = !resumeStartup;
        timer.Tick += OnTimer;
        screenTimer.Tick += OnScreenTimer;
        stop.Click += OnStopSupport;
        // Hide() only sticks once the form is shown, so the start runs on Shown and not on Load.
        Shown += OnLoad;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
        if (resumeStartup)
        {
            try { pendingResume = JsonSerializer.Deserialize<ResumeLease>(ProtectedData.Unprotect(File.ReadAllBytes(resumeFile), null, DataProtectionScope.CurrentUser)); }
            catch (Exception error) when (error is IOException or CryptographicException or JsonException) { ClientDiagnostics.Record("resume-lease", error); }
        }
        InitializeFeatures();
        UpdateFeatureButtons();
        RefreshLauncherMessage();
    }

    Task<JsonElement> Call(string action, object body) => Call(action, body, false, CancellationToken.None, http);

    /// <summary>
    /// Posts JSON with the customer credential. Control calls get the same 8-second limit as the
    /// manager's; long-running file calls are bounded by their own token and the bulk client only.
    /// </summary>
    async Task<JsonElement> Call(string action, object body, bool longRunning, CancellationToken cancellation, HttpClient client)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Api + action) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (credential is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        if (!longRunning) timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var response = await client.SendAsync(request, timeout.Token);
        // Error replies carry their message in "error", so the body is read before the status.
        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(), cancellationToken: timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new ApiRequestException(json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error", out var message) ? message.GetString() : null, (int)response.StatusCode);
        return json.RootElement.Clone();
    }

    /// <summary>
    /// One poll: its session, inputs, transfers, chat and feature requests. It never throws, runs
    /// once at a time, and stops after each await once the client is exiting.
    /// </summary>
    internal async Task TickAsync()
    {
        if (busy || exiting) return;
        busy = true;
        try
        {
            if (pendingResume is not null)
            {
                await TryResume();
                if (exiting || IsDisposed) return;
            }
            if (runtime is null)
            {
                if (credential is null) LoadCredential();
                if (registration is not null) await registration;
                if (credential is null || exiting) return;
                if (PrivilegeSupport.Elevated && !bootRegistered && DateTime.UtcNow >= nextBootRegistration)
                {
                    // Registration talks to the local service and is retried a few minutes later
                    // when the service is not there.
                    nextBootRegistration = DateTime.UtcNow.AddMinutes(5);
                    _ = BootSupport.Store(credential, CustomerIdentity.Account).ContinueWith(task => bootRegistered = task.Status == TaskStatus.RanToCompletion && task.Result, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            JsonElement poll;
            try
            {
                poll = await Call("poll", new { account = CustomerIdentity.Account, number = preferredNumber, name = name.Text, version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), elevated = runtime is null && PrivilegeSupport.Elevated, sid = approvedSession });
            }
            catch (ApiRequestException error) when (error.StatusCode == 401)
            {
                // A revoked credential ends support at once; the real client registers again.
                ClientDiagnostics.Record("poll", error);
                ResetLocal();
                credential = null;
                if (runtime is null) File.Delete(CredentialFile);
                detail.Text = "고객 인증이 만료되어 다시 등록합니다.";
                return;
            }
            catch (Exception error)
            {
                ClientDiagnostics.Record("poll", error);
                detail.Text = "서버에 다시 연결하는 중입니다.";
                return;
            }
            if (exiting || IsDisposed) return;
            lastSuccess = DateTime.UtcNow;
            if (detail.Text.StartsWith("서버에 다시 연결")) detail.Text = "";
            JsonElement? command = poll.TryGetProperty("command", out var commandValue) && commandValue.ValueKind == JsonValueKind.Object ? commandValue : null;
            if (HasOperatorTermination(poll, command))
            {
                await EndFromOperator();
                return;
            }
            if (poll.TryGetProperty("operators", out _)) UpdateOperators(poll);
            if (poll.TryGetProperty("session", out var session) && session.ValueKind == JsonValueKind.Object)
            {
                string sid = session.GetProperty("id").GetString()!;
                // Only an offer can start support; an active session that this client did not
                // approve is never taken over.
                if (approvedSession.Length == 0 && session.TryGetProperty("state", out var state) && state.GetString() == "offer")
                    await AnswerOffer(session, sid);
                if (HasSession(sid)) await ServeSession(poll, session, sid);
            }
            else if (approvedSession.Length == 0 && pendingResume is null && !initialNumberRequested && CustomerIdentity.Number > 0)
            {
                initialNumberRequested = true;
                await ChooseOperator(CustomerIdentity.Number);
            }
            // A resume start with nothing left to resume comes back as the launcher.
            if (approvedSession.Length == 0 && pendingResume is null && customerAutoHidden && !exiting) RestoreAfterSupport();
        }
        catch (Exception error)
        {
            ClientDiagnostics.Record("tick", error);
            if (!IsDisposed) detail.Text = error.Message;
        }
        finally { busy = false; }
    }

    async Task AnswerOffer(JsonElement session, string sid)
    {
        string company = session.TryGetProperty("company", out var value) ? value.GetString() ?? "" : "";
        bool accepted = CanStartAutomatically(session, company) || MessageBox.Show(this,
            "상담원이 원격지원 연결을 요청했습니다.\n\n화면 공유와 원격제어를 허용하시겠습니까?",
            CustomerIdentity.DisplayName + " 원격지원 요청", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (exiting || approvedSession.Length > 0) return;
        if (!accepted)
        {
            await Call("client-reject", new { sid });
            return;
        }
        await Call("client-approve", new { sid });
        if (exiting || approvedSession.Length > 0) return;
        approvedSession = sid;
        lastSupportSid = sid;
        initialNumberRequested = true;
        UpdateFeatureButtons();
        HideForSupport(true);
    }

    async Task ServeSession(JsonElement poll, JsonElement session, string sid)
    {
        // An elevated client also serves the UAC and sign-in screens, through a worker that the
        // service starts on the input desktop; without the service it asks again a minute later.
        if (runtime is null && PrivilegeSupport.Elevated && secureDesktop?.Connected != true && DateTime.UtcNow >= nextSecureDesktop)
        {
            nextSecureDesktop = DateTime.UtcNow.AddMinutes(1);
            _ = SecureDesktopClient.RequestWorker(supportCancellation!.Token).ContinueWith(task =>
            {
                // An exiting client has closed its own already; a broken one is replaced.
                if (exiting)
                {
                    task.Result?.Dispose();
                    return;
                }
                secureDesktop?.Dispose();
                secureDesktop = task.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        jointSupportActive = session.TryGetProperty("joint", out var joint) && joint.ValueKind == JsonValueKind.True;
        monitorRequests.Clear();
        if (session.TryGetProperty("monitors", out var monitors) && monitors.ValueKind == JsonValueKind.Object)
            foreach (var monitor in monitors.EnumerateObject())
                if (int.TryParse(monitor.Name, out var index)) monitorRequests.Add(index);
        if (poll.TryGetProperty("inputs", out var inputs) && inputs.ValueKind == JsonValueKind.Array)
            foreach (var input in inputs.EnumerateArray())
            {
                // Inputs that arrive while the customer blocks control are dropped, not queued.
                if (!allowControl || !HasSession(sid)) break;
                try { await Inject(input); }
                catch (Exception error) { ClientDiagnostics.Record("input", error); }
            }
        UpdateTransfers(session);
        await FeaturesTick(session, sid);
        if (poll.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array)
            foreach (var request in features.EnumerateArray())
                if (HasSession(sid)) await HandleFeature(request, sid);
    }

    /// <summary>
    /// Coordinates are fractions of the monitor the operator is looking at: the one named by
    /// monitorIndex, else the captured area.
    /// </summary>
    async Task Inject(JsonElement input)
    {
        Rectangle bounds = PointBounds(input);
        if (runtime is not null) runtime.Input(input, bounds);
        else if (secureDesktop?.Connected == true) await secureDesktop.Input(input, bounds);
        else Native.Input(input, bounds);
    }

    Rectangle PointBounds(JsonElement point) =>
        point.TryGetProperty("monitorIndex", out var monitor) && monitor.ValueKind == JsonValueKind.Number ? MonitorBounds(monitor.GetInt32()) : CaptureBounds;

    // Clamped, because monitors can be unplugged after the operator asked for one.
    static Rectangle MonitorBounds(int index)
    {
        Screen[] screens = Screen.AllScreens;
        return screens[Math.Clamp(index, 0, screens.Length - 1)].Bounds;
    }

    /// <summary>
    /// Sends one frame. The session and its generation are taken before the capture, so a frame
    /// finished after a stop or a new session is dropped. Capture and upload failures are kept
    /// apart: only a failed DirectX capture falls back to GDI.
    /// </summary>
    internal async Task SendScreenAsync()
    {
        if (screenBusy || exiting || approvedSession.Length == 0) return;
        screenBusy = true;
        string sid = approvedSession;
        int generation = sessionGeneration;
        try
        {
            // Joint viewers each read HTTP frames, so the single-viewer relay is not used then.
            if (!jointSupportActive) StartRelay(sid);
            string frame;
            try { frame = await CaptureFrame(CaptureBounds); }
            catch (Exception error)
            {
                ClientDiagnostics.Record("capture", error);
                if (useDxgi && HasSession(sid) && generation == sessionGeneration)
                {
                    useDxgi = false;
                    DxgiCapture.Clear();
                    inventorySent = false;
                    await FeatureResult(sid, "capture", new { mode = "gdi", message = "DirectX 화면 캡처에 실패해 GDI 화면 캡처로 전환했습니다.", restarting = false });
                }
                return;
            }
            if (!HasSession(sid) || generation != sessionGeneration) return;
            try
            {
                await SendFrame(sid, frame);
                foreach (int index in monitorRequests.ToArray())
                {
                    string extra = await CaptureFrame(MonitorBounds(index));
                    if (!HasSession(sid) || generation != sessionGeneration) return;
                    await Call("upload", new { sid, monitor = index, jpeg = extra });
                }
            }
            catch (Exception error) { ClientDiagnostics.Record("upload", error); }
        }
        catch (Exception error) { ClientDiagnostics.Record("screen", error); }
        finally { screenBusy = false; }
    }

    async Task SendFrame(string sid, string frame)
    {
        if (!jointSupportActive && frameRelay?.Connected == true)
        {
            await frameRelay.SendFrameAsync(Convert.FromBase64String(frame));
            // The relay carries the live view; an HTTP copy every few seconds keeps the server's
            // latest frame fresh.
            if (DateTime.UtcNow - lastHttpMirror < TimeSpan.FromSeconds(5)) return;
        }
        lastHttpMirror = DateTime.UtcNow;
        await Call("upload", new { sid, monitor = -1, jpeg = frame });
    }

    /// <summary>
    /// Starts the relay handshake without waiting for it: frames go over HTTP until it is
    /// connected. The ticket request carries the stop token itself, because the relay asks for
    /// tickets without one; ResetLocal cancels it.
    /// </summary>
    void StartRelay(string sid)
    {
        if (frameRelay is not null || DateTime.UtcNow < relayRetryAt) return;
        CancellationTokenSource stopRelay = relayConnectStop = new CancellationTokenSource();
        Sdk.FrameRelay relay = frameRelay = new Sdk.FrameRelay(async () =>
        {
            JsonElement ticket = await Call("relay-ticket", new { sid }, false, stopRelay.Token, http);
            return new Sdk.RelayTicket(ticket.GetProperty("url").GetString()!, ticket.GetProperty("ticket").GetString()!);
        }, runtime is null ? ClientProxyOptions.RelayProxy() : null);
        relayConnecting = relay.ConnectAsync(stopRelay.Token).ContinueWith(task =>
        {
            if (task.Status == TaskStatus.RanToCompletion) return;
            ClientDiagnostics.Record("relay", task.Exception?.GetBaseException() ?? new OperationCanceledException());
            relay.Dispose();
            if (frameRelay != relay) return;
            frameRelay = null;
            relayRetryAt = DateTime.UtcNow.AddSeconds(30);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    async Task<string> CaptureFrame(Rectangle bounds)
    {
        if (runtime is not null) return await runtime.Capture(bounds, captureWidth, captureQuality);
        if (secureDesktop?.Connected == true) return await secureDesktop.Capture(bounds, captureWidth, captureQuality, captureBits);
        bool dxgi = useDxgi;
        int width = captureWidth, quality = captureQuality, bits = captureBits;
        return await Task.Run(() =>
        {
            using Bitmap screen = dxgi ? DxgiCapture.Capture(bounds) : CaptureGdi(bounds);
            return EncodeFrame(screen, width, quality, bits);
        });
    }

    /// <summary>The frame as a base64 JPEG, scaled down to width (0 keeps the size), colours reduced to bits.</summary>
    internal static string EncodeFrame(Bitmap screen, int width, int quality, int bits)
    {
        // Frames are only ever scaled down.
        int targetWidth = width > 0 && width < screen.Width ? width : screen.Width;
        int targetHeight = Math.Max(1, (int)((long)screen.Height * targetWidth / screen.Width));
        using Bitmap frame = new(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(frame))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(screen, 0, 0, targetWidth, targetHeight);
        }
        FrameColors.Apply(frame, bits);
        using MemoryStream jpeg = new();
        using EncoderParameters parameters = new(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        frame.Save(jpeg, JpegEncoder, parameters);
        return Convert.ToBase64String(jpeg.ToArray());
    }

    static readonly ImageCodecInfo JpegEncoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

    internal static Bitmap CaptureGdi(Rectangle bounds)
    {
        Bitmap bitmap = new(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Drops the session on this side only: no server call and no window closed, so it is safe
    /// while a frame is pending and on a form that was never shown.
    /// </summary>
    internal void ResetLocal()
    {
        sessionGeneration++;
        approvedSession = "";
        jointSupportActive = false;
        ResetFeatures();
        relayConnectStop?.Cancel();
        relayConnectStop = null;
        frameRelay?.Dispose();
        frameRelay = null;
        relayConnecting = null;
        monitorRequests.Clear();
        pendingTransfers.Clear();
        privacyScreen?.Close();
        privacyScreen = null;
        customerAudio?.Dispose();
        customerAudio = null;
        if (keepAwake)
        {
            keepAwake = false;
            SetThreadExecutionState(0x80000000);
        }
        Native.ReleaseAll();
        UnregisterHotkeys();
        RestoreAfterSupport();
    }

    async Task StopSupport()
    {
        string sid = approvedSession;
        if (sid.Length == 0) return;
        localStop = true;
        ResetLocal();
        await Disconnect(sid);
        DeleteResumeLease();
        // The customer is no longer waiting either, so the dashboard does not ask again at once.
        preferredNumber = 0;
        RefreshLauncherMessage();
        localStop = false;
    }

    // A failed disconnect is only recorded: ending support here does not wait on the server.
    async Task Disconnect(string sid)
    {
        try { await Call("client-disconnect", new { sid }); }
        catch (Exception error) { ClientDiagnostics.Record("disconnect", error); }
    }

    /// <summary>
    /// Numbers the server lists as available can be chosen; a busy counselor shows red and
    /// disabled, and unlisted numbers are grey.
    /// </summary>
    internal void UpdateOperators(JsonElement poll)
    {
        Dictionary<int, JsonElement> listed = new();
        if (poll.TryGetProperty("operators", out var operators) && operators.ValueKind == JsonValueKind.Array)
            foreach (var entry in operators.EnumerateArray()) listed[entry.GetProperty("number").GetInt32()] = entry;
        foreach (var pair in operatorButtons)
        {
            bool available = listed.TryGetValue(pair.Key, out var entry) && entry.TryGetProperty("available", out var value) && value.ValueKind == JsonValueKind.True;
            bool busyCounselor = available && entry.TryGetProperty("is_busy", out var busyValue) && busyValue.ValueKind == JsonValueKind.True;
            pair.Value.Enabled = available && !busyCounselor;
            ((CustomerNumberButton)pair.Value).Busy = busyCounselor;
        }
    }

    async Task ChooseOperator(int number)
    {
        preferredNumber = number;
        RefreshLauncherMessage();
        try { await Call("client-request", new { number }); }
        catch (Exception error) { detail.Text = error.Message; }
    }

    /// <summary>
    /// The operator's close counts for this client's own session only: the approved one, or the
    /// last one when support has already stopped here.
    /// </summary>
    internal bool HasOperatorTermination(JsonElement poll, JsonElement? command)
    {
        string own = approvedSession.Length > 0 ? approvedSession : lastSupportSid ?? "";
        if (own.Length == 0) return false;
        if (command is JsonElement given && given.TryGetProperty("action", out var action) && action.GetString() == "operator-closed") return true;
        return poll.TryGetProperty("customer_exit", out var exit) && exit.ValueKind == JsonValueKind.Object
            && exit.TryGetProperty("reason", out var reason) && reason.GetString() == "operator-closed"
            && exit.TryGetProperty("session_id", out var session) && session.GetString() == own;
    }

    /// <summary>
    /// Capture stops and the server hears one disconnect before the single end notice; then the
    /// client exits.
    /// </summary>
    async Task EndFromOperator()
    {
        closingFromOperator = true;
        exiting = true;
        string sid = approvedSession.Length > 0 ? approvedSession : lastSupportSid ?? "";
        timer.Stop();
        screenTimer.Stop();
        ResetLocal();
        await Disconnect(sid);
        serverDisconnected = true;
        DeleteResumeLease();
        const string notice = "원격연결이 종료되었습니다.";
        if (runtime is null) MessageBox.Show(notice, CustomerIdentity.DisplayName + " 원격지원", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else runtime.EndNotice?.Invoke(notice);
        Close();
    }

    internal async Task HandleFeature(JsonElement request, string sid)
    {
        string requestId = request.TryGetProperty("requestId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "";
        try
        {
            string feature = request.GetProperty("feature").GetString() ?? "";
            JsonElement value = request.TryGetProperty("value", out var given) ? given : default;
            bool Enabled() => value.GetProperty("enabled").GetBoolean();
            switch (feature)
            {
                case "gdi":
                case "dxgi":
                    await ChangeCaptureMode(feature, sid, requestId);
                    break;
                case "draw":
                    // Strokes are fractions of the captured area, as the operator saw it.
                    if (annotations is null || annotations.IsDisposed) annotations = new AnnotationWindow(CaptureBounds);
                    if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("clear", out var clear) && clear.ValueKind == JsonValueKind.True) annotations.ClearStrokes();
                    else annotations.AddStroke(value.GetProperty("points").EnumerateArray().Select(ReadPoint).ToArray(),
                        value.TryGetProperty("color", out var color) ? ColorTranslator.FromHtml(color.GetString()!) : Palette.Red,
                        value.TryGetProperty("width", out var width) ? (float)width.GetDouble() : 3f);
                    annotations.Show();
                    break;
                case "monitor":
                    // -1 captures every monitor at once.
                    int monitor = value.GetProperty("index").GetInt32();
                    if (monitor < -1 || monitor >= Screen.AllScreens.Length) throw new InvalidOperationException("없는 모니터입니다.");
                    selectedMonitor = monitor;
                    Rectangle captured = CaptureBounds;
                    await FeatureResult(sid, "monitor", new { index = monitor, width = captured.Width, height = captured.Height }, requestId);
                    break;
                case "quality":
                    int bits = value.GetProperty("bits").GetInt32(), quality = value.GetProperty("quality").GetInt32(), targetWidth = value.GetProperty("width").GetInt32();
                    if (bits is not (0 or 32 or 6 or 8 or 16) || quality is < 1 or > 100 || targetWidth < 0) throw new InvalidOperationException("지원하지 않는 화면 품질입니다.");
                    (captureBits, captureQuality, captureWidth) = (bits, quality, targetWidth);
                    await FeatureResult(sid, "quality", new { width = targetWidth, quality, bits }, requestId);
                    break;
                case "presentation":
                    if (!Enabled()) { presentation?.Finish(); presentation = null; }
                    else if (presentation is null)
                    {
                        presentation = new PresentationWindow(body => Call("client-presentation", new { sid, action = JsonSerializer.SerializeToElement(body).GetProperty("action").GetString() }), () => presentation = null);
                        presentation.Show();
                    }
                    await FeatureResult(sid, "presentation", new { active = presentation is not null }, requestId);
                    break;
                case "audio.voice":
                case "audio.sound":
                    // Mapped like the viewer's audio call; the operator's voice is played here and this PC's sound sent.
                    customerAudio ??= new RemoteAudioSession(async body =>
                    {
                        JsonElement audio = JsonSerializer.SerializeToElement(body);
                        return await Call("client-audio", new
                        {
                            sid,
                            op = audio.GetProperty("operation").GetString(),
                            after = audio.TryGetProperty("after", out var after) ? after.GetInt64() : 0,
                            kind = audio.TryGetProperty("kind", out var kind) ? kind.GetString() : null,
                            data = audio.TryGetProperty("data", out var data) ? data.GetString() : null
                        });
                    }, true, message => { if (!IsDisposed) BeginInvoke(new Action(async () =>
                    {
                        customerAudio?.Dispose();
                        customerAudio = null;
                        try { await FeatureResult(sid, "notice", new ErrorNotice(message, true)); } catch (Exception notice) { ClientDiagnostics.Record("audio-notice", notice); }
                    })); });
                    if (feature == "audio.voice") customerAudio.SetVoice(Enabled()); else customerAudio.SetSound(Enabled());
                    await FeatureResult(sid, "audio", new { voice = customerAudio.Voice, sound = customerAudio.Sound }, requestId);
                    break;
                case "privacy":
                    if (Enabled())
                    {
                        privacyScreen ??= new PrivacyScreen();
                        try { privacyScreen.Open(); }
                        catch { privacyScreen.Dispose(); privacyScreen = null; throw; }
                    }
                    else { privacyScreen?.Close(); privacyScreen = null; }
                    await FeatureResult(sid, "privacy", new { active = privacyScreen is not null }, requestId);
                    break;
                case "shortcut":
                    // The same path and the same block as the poll's inputs.
                    if (!allowControl) throw new InvalidOperationException("고객이 원격제어를 막았습니다.");
                    string shortcut = value.GetProperty("name").GetString()!;
                    await Inject(ToolbarShortcuts.Create(shortcut));
                    await FeatureResult(sid, "shortcut", new { name = shortcut }, requestId);
                    break;
                case "keep-awake":
                    keepAwake = Enabled();
                    SetThreadExecutionState(keepAwake ? 0x80000003 : 0x80000000);
                    await FeatureResult(sid, "notice", new Notice(keepAwake ? "PC가 절전 모드로 들어가지 않게 했습니다." : "절전 방지를 해제했습니다."), requestId);
                    break;
                case "lock":
                    if (!LockWorkStation()) throw new InvalidOperationException("PC를 잠그지 못했습니다.");
                    await FeatureResult(sid, "notice", new Notice("PC를 잠갔습니다."), requestId);
                    break;
                case "restart":
                    Confirm("상담원이 PC 재시작을 요청했습니다.\n\n재시작 후 원격지원에 다시 연결합니다. 지금 재시작하시겠습니까?", sid);
                    await RestartAndResume(sid);
                    break;
                case "elevate":
                    await RequestAdministrator(sid, requestId);
                    break;
                case "sas":
                    // Ctrl+Alt+Del can't be injected: the service sends it for the secure desktop.
                    if (!await BootSupport.Command(new { action = "sas" })) throw new InvalidOperationException("Ctrl+Alt+Del을 보내지 못했습니다. 원격지원 서비스가 관리자 권한으로 실행 중인지 확인해 주세요.");
                    await FeatureResult(sid, "notice", new Notice("Ctrl+Alt+Del을 보냈습니다."), requestId);
                    break;
                case "virus-scan":
                    // Not awaited: the scan's end is reported by itself, and polling goes on meanwhile.
                    _ = SendVirusScanStart(sid, requestId);
                    break;
                case "file-request":
                    string requested = value.GetProperty("path").GetString()!;
                    fileTransferQueue = RunQueuedTransfer(fileTransferQueue, sid, () => SendRequestedFile(requested, sid));
                    break;
                case "clipboard-files":
                    string[] copied = Clipboard.GetFileDropList().Cast<string>().ToArray();
                    if (copied.Length == 0) throw new InvalidOperationException("클립보드에 복사한 파일이 없습니다.");
                    foreach (string path in copied) fileTransferQueue = RunQueuedTransfer(fileTransferQueue, sid, () => SendFilePreview(path, sid, requestId));
                    break;
                case "folder":
                    string folder = value.GetProperty("path").GetString()!;
                    var entries = await Task.Run(() => new DirectoryInfo(folder).EnumerateFileSystemInfos().Select(DescribeEntry).ToArray());
                    await FeatureResult(sid, "files", new { path = folder, entries }, requestId);
                    break;
                case "drop-target":
                    // The operator's next file lands in the Explorer folder under this point.
                    Point point = FileDropTargetResolver.MapPoint(PointBounds(value), value.GetProperty("x").GetDouble(), value.GetProperty("y").GetDouble());
                    string targetId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), target = FileDropTargetResolver.Resolve(point);
                    dropTargets.Remember(targetId, sid, target);
                    await FeatureResult(sid, "drop-target", new { targetId, folder = Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar)) }, requestId);
                    break;
                default:
                    throw new InvalidOperationException("지원하지 않는 기능입니다: " + feature);
            }
        }
        catch (Exception error)
        {
            ClientDiagnostics.Record("feature", error);
            try { await FeatureResult(sid, "notice", new ErrorNotice(error.Message, true), requestId); }
            catch (Exception notice) { ClientDiagnostics.Record("feature-notice", notice); }
        }
    }

    /// <summary>
    /// The lease is not checked against the local clock: the server decides whether the grant is
    /// still valid. A refusal drops the lease; any other failure keeps it for the next tick.
    /// </summary>
    internal async Task ResumeCore()
    {
        if (pendingResume is not ResumeLease lease) return;
        try { await Call("client-resume", new { sid = lease.Sid, resumeToken = lease.ResumeToken }); }
        catch (ApiRequestException error) when (error.StatusCode is 403 or 404 or 409 or 410)
        {
            ClientDiagnostics.Record("resume", error);
            pendingResume = null;
            DeleteResumeLease();
            return;
        }
        catch (Exception error)
        {
            ClientDiagnostics.Record("resume", error);
            return;
        }
        if (exiting) return;
        pendingResume = null;
        DeleteResumeLease();
        approvedSession = lease.Sid;
        lastSupportSid = lease.Sid;
        initialNumberRequested = true;
        UpdateFeatureButtons();
        HideForSupport(false);
        // An elevation that was the first step of a reboot goes on to the reboot, in this boot only.
        if (runtime is null && lease.RestartAfterElevation && PrivilegeSupport.Elevated)
        {
            try
            {
                if (ShouldRestartAfterElevation(lease, BootSupport.BootIdentifier())) await RestartAndResume(lease.Sid);
            }
            catch (Exception error)
            {
                ClientDiagnostics.Record("resume-restart", error);
                await FeatureResult(lease.Sid, "notice", new ErrorNotice("재부팅 요청 실패: " + error.Message, true));
            }
        }
    }

    static bool CanStartAutomatically(JsonElement session, string account)
        => session.TryGetProperty("source", out var source) && source.GetString() == "dashboard-auto" && account == CustomerIdentity.Account;

    static bool ShouldRestartAfterElevation(ResumeLease lease, string boot)
        => lease.RestartAfterElevation && lease.ElevationBoot.Length > 0 && lease.ElevationBoot == boot;

    /// <summary>
    /// Borderless rounded window with its own title bar, and the tray icon with its menu. It does
    /// not rely on the launcher controls, which may be built before or after it.
    /// </summary>
    internal void InitializeCustomerShell()
    {
        FormBorderStyle = FormBorderStyle.None;
        Panel title = new() { Dock = DockStyle.Top, Height = 36, BackColor = Palette.Dark };
        titleLabel = new Label { Dock = DockStyle.Fill, Text = Text, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
        CustomerWindowButton minimize = new(false) { Dock = DockStyle.Right, Width = 40, BackColor = Palette.Dark, AccessibleName = "최소화" };
        CustomerWindowButton close = new(true) { Dock = DockStyle.Right, Width = 40, BackColor = Palette.Dark, AccessibleName = "닫기" };
        title.MouseDown += OnDragMouseDown;
        titleLabel.MouseDown += OnDragMouseDown;
        minimize.Click += OnMinimizeClick;
        close.Click += OnCloseClick;
        title.Controls.Add(titleLabel);
        title.Controls.Add(minimize);
        title.Controls.Add(close);
        Controls.Add(title);
        SizeChanged += OnShapeChanged;
        HandleCreated += OnShapeChanged;
        ContextMenuStrip menu = new();
        menu.Items.Add(CustomerIdentity.DisplayName + " 정보", null, (_, _) => MessageBox.Show(this,
            CustomerIdentity.DisplayName + " 원격지원\n버전 " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) + "\n고객 번호 " + (customerId ?? "-") + "\nPC " + Environment.MachineName,
            CustomerIdentity.DisplayName + " 정보", MessageBoxButtons.OK, MessageBoxIcon.Information));
        controlMenu = new ToolStripMenuItem("원격제어 막기  Ctrl+Alt+Home", null, (_, _) => InvokeOnClick(pauseControl, EventArgs.Empty));
        drawMenu = new ToolStripMenuItem("화면에 그리기", null, (_, _) => ToggleLocalDrawing());
        menu.Items.Add(controlMenu);
        menu.Items.Add(drawMenu);
        menu.Items.Add("파일 전송 기록", null, (_, _) =>
        {
            if (transferWindow is null || transferWindow.IsDisposed) transferWindow = new TransferWindow(transferHistory);
            transferWindow.Show();
            transferWindow.Activate();
        });
        menu.Items.Add("프록시 설정", null, (_, _) =>
        {
            using ClientProxyWindow proxy = new();
            proxy.ShowDialog(this);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("지원 종료", null, OnStopSupport);
        menu.Items.Add("프로그램 종료", null, (_, _) => Close());
        customerTray = new NotifyIcon { Icon = AppIcons.Customer, Text = CustomerIdentity.DisplayName + " 원격지원", Visible = true, ContextMenuStrip = menu };
        customerTray.DoubleClick += (_, _) =>
        {
            Show();
            Activate();
        };
    }

    void ToggleLocalDrawing()
    {
        localDrawing = !localDrawing;
        if (annotations is null || annotations.IsDisposed) annotations = new AnnotationWindow(CaptureBounds);
        annotations.LocalDrawing = localDrawing;
        if (localDrawing) annotations.Show();
        else annotations.ClearStrokes();
        drawMenu!.Checked = localDrawing;
    }

    /// <summary>The launcher: company badge, guide, the fifteen counselor numbers and status.</summary>
    void BuildCustomerLayout(FlowLayoutPanel featurePanel)
    {
        accountBar = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        accountBar.Paint += (_, e) => AppBrand.DrawCompany(e.Graphics, new RectangleF(16, 10, accountBar.Width - 32, accountBar.Height - 20), CustomerIdentity.Account);
        accountBar.MouseDown += OnDragMouseDown;
        launchGuide = new Label { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Palette.Dark, Text = LaunchInstructions };
        TableLayoutPanel numbers = new() { Dock = DockStyle.Top, Height = 150, ColumnCount = 5, RowCount = 3, Padding = new Padding(16, 4, 16, 4) };
        for (int column = 0; column < 5; column++) numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        for (int row = 0; row < 3; row++) numbers.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
        foreach (int number in Enumerable.Range(1, 15))
        {
            int slot = number;
            CustomerNumberButton button = new() { Text = number.ToString(), Enabled = false, Dock = DockStyle.Fill, Margin = new Padding(4), Font = new Font(Font.FontFamily, 13f, FontStyle.Bold), AccessibleName = number + "번 상담원" };
            button.Click += (_, _) => OnOperatorChosen(slot);
            operatorButtons[slot] = button;
            numbers.Controls.Add(button, (number - 1) % 5, (number - 1) / 5);
        }
        TableLayoutPanel nameRow = new() { Dock = DockStyle.Top, Height = 34, ColumnCount = 2, Padding = new Padding(16, 2, 16, 2) };
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        nameRow.Controls.Add(new Label { Text = "표시 이름", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        nameRow.Controls.Add(name, 1, 0);
        name.TextChanged += OnLauncherChanged;
        CheckBox shortcut = new() { Text = "바탕화면 바로가기", Dock = DockStyle.Top, Height = 28, Padding = new Padding(18, 0, 0, 0) };
        try { shortcut.Checked = CustomerDesktopShortcut.Exists(CustomerIdentity.Account, null); }
        catch (Exception error) { ClientDiagnostics.Record("shortcut", error); }
        shortcut.CheckedChanged += (_, _) => OnShortcutChanged(shortcut);
        featurePanel.Controls.Add(stop);
        Panel body = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        // Top-docked controls stack in reverse order of adding.
        body.Controls.Add(shortcut);
        body.Controls.Add(detail);
        body.Controls.Add(status);
        body.Controls.Add(nameRow);
        body.Controls.Add(numbers);
        body.Controls.Add(launchGuide);
        body.Controls.Add(accountBar);
        Controls.Add(featurePanel);
        Controls.Add(body);
        // The fill panel is laid out last so the title bar and the feature row keep their room,
        // whether the shell was built before or after the launcher.
        body.BringToFront();
    }

    internal void HideForSupport(bool notify)
    {
        customerAutoHidden = true;
        Hide();
        if (customerTray is not null)
        {
            customerTray.Visible = true;
            customerTray.Text = CustomerIdentity.DisplayName + " 원격지원 중 · F12로 종료";
            if (notify) customerTray.ShowBalloonTip(4000, CustomerIdentity.DisplayName + " 원격지원", "상담원이 연결되었습니다. F12를 누르면 지원을 종료합니다.", ToolTipIcon.Info);
        }
        RegisterHotkeys();
        RefreshLauncherMessage();
    }

    void RestoreAfterSupport()
    {
        if (customerTray is not null) customerTray.Text = CustomerIdentity.DisplayName + " 원격지원";
        RefreshLauncherMessage();
        if (!customerAutoHidden || exiting || IsDisposed) return;
        customerAutoHidden = false;
        if (!ShowInTaskbar) ShowInTaskbar = true;
        Show();
        Activate();
    }

    /// <summary>F12 stops support and Ctrl+Alt+Home toggles control, also while the window is hidden.</summary>
    void RegisterHotkeys()
    {
        if (registeredHotkey) return;
        const uint NoRepeat = 0x4000, Alt = 0x1, Control = 0x2;
        registeredHotkey = RegisterHotKey(Handle, HotkeyStop, NoRepeat, (uint)Keys.F12) | RegisterHotKey(Handle, HotkeyControl, NoRepeat | Alt | Control, (uint)Keys.Home);
    }

    void UnregisterHotkeys()
    {
        if (!registeredHotkey) return;
        registeredHotkey = false;
        UnregisterHotKey(Handle, HotkeyStop);
        UnregisterHotKey(Handle, HotkeyControl);
    }

    protected override void WndProc(ref Message message)
    {
        const int WmHotkey = 0x0312;
        if (message.Msg == WmHotkey && message.WParam == (nint)HotkeyStop) OnStopSupport(this, EventArgs.Empty);
        else if (message.Msg == WmHotkey && message.WParam == (nint)HotkeyControl) InvokeOnClick(pauseControl, EventArgs.Empty);
        base.WndProc(ref message);
    }

    string CredentialFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valsavel", "credential-" + CustomerIdentity.Account + ".bin");

    /// <summary>
    /// The credential is kept per company under DPAPI for this Windows user; without one a
    /// registration is started, which the next tick waits for.
    /// </summary>
    void LoadCredential()
    {
        try { credential = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CredentialFile), null, DataProtectionScope.CurrentUser)); }
        catch (Exception error) when (error is IOException or CryptographicException) { credential = null; }
        if (credential is null)
        {
            registration ??= Register();
            return;
        }
        customerId = credential.Split('.')[0];
        // An elevated client takes the transport over from the pre-logon agent.
        if (PrivilegeSupport.Elevated) _ = BootSupport.Claim();
    }

    async Task Register()
    {
        try
        {
            JsonElement reply = await Call("client-register", new { account = CustomerIdentity.Account, name = Environment.MachineName });
            string registered = reply.GetProperty("credential").GetString()!;
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialFile)!);
            File.WriteAllBytes(CredentialFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(registered), null, DataProtectionScope.CurrentUser));
            credential = registered;
            customerId = registered.Split('.')[0];
        }
        catch (Exception error)
        {
            ClientDiagnostics.Record("register", error);
            detail.Text = "서버에 연결하지 못했습니다. 잠시 후 다시 시도합니다.";
        }
        finally { registration = null; }
    }

    void RefreshLauncherMessage()
    {
        launchGuide.Text = approvedSession.Length > 0 ? "상담원과 원격지원 중입니다.\nF12를 누르면 지원을 종료합니다."
            : pendingResume is not null ? "이전 원격지원에 다시 연결하는 중입니다."
            : preferredNumber > 0 ? preferredNumber + "번 상담원의 연결을 기다리고 있습니다.\n상담원 화면에 '" + name.Text + "'(으)로 표시됩니다."
            : LaunchInstructions;
        if (approvedSession.Length == 0) status.Text = preferredNumber > 0 ? "연결 대기 중" : "";
        stop.Enabled = approvedSession.Length > 0;
    }

    static string GetDownloadsDirectory()
    {
        Guid downloads = new("374DE290-123F-4565-9164-39C4925E467B");
        if (SHGetKnownFolderPath(ref downloads, 0, 0, out nint path) == 0)
        {
            try { return Marshal.PtrToStringUni(path)!; }
            finally { Marshal.FreeCoTaskMem(path); }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    ClientTransfer TrackTransfer(string name, string direction, long size)
    {
        // Linked to the support token, so ending support cancels the transfer too.
        ClientTransfer transfer = new(name, direction, size, supportCancellation.Token);
        transferHistory.Insert(0, transfer);
        return transfer;
    }

    async Task CancelRemoteTransfer(string tid, string sid)
    {
        cancelledTransfers.Add(tid);
        if (HasSession(sid)) await Call("client-file-cancel", new { sid, tid });
    }

    void DeleteResumeLease()
    {
        try { File.Delete(resumeFile); }
        catch (Exception error) { ClientDiagnostics.Record("resume-lease", error); }
        if (runtime is not null) return;
        try
        {
            using Microsoft.Win32.RegistryKey? runOnce = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
            runOnce?.DeleteValue("2528SupportResume", false);
        }
        catch (Exception error) { ClientDiagnostics.Record("resume-lease", error); }
    }

    /// <summary>
    /// Closing during support tells the server once before the window goes; a close for a planned
    /// restart keeps the session and its lease for the next start.
    /// </summary>
    async void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        exiting = true;
        string sid = approvedSession;
        bool disconnect = sid.Length > 0 && !restartPlanned && !serverDisconnected && !closingFromOperator;
        // A normal exit of the elevated client also stops the pre-logon agent from reconnecting.
        bool disable = runtime is null && !restartPlanned && !serverDisconnected && !closingFromOperator && PrivilegeSupport.Elevated;
        if (!disconnect && !disable) return;
        e.Cancel = true;
        serverDisconnected = true;
        timer.Stop();
        screenTimer.Stop();
        ResetLocal();
        if (disconnect)
        {
            await Disconnect(sid);
            DeleteResumeLease();
        }
        // Disable reports a missing service as false; it does not throw.
        if (disable) await BootSupport.Disable();
        Close();
    }

    void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        UnregisterHotkeys();
        if (customerTray is not null)
        {
            customerTray.Visible = false;
            customerTray.Dispose();
        }
        timer.Dispose();
        screenTimer.Dispose();
        relayConnectStop?.Cancel();
        frameRelay?.Dispose();
        customerAudio?.Dispose();
        secureDesktop?.Dispose();
        privacyScreen?.Close();
        annotations?.Dispose();
        transferWindow?.Dispose();
    }
}
