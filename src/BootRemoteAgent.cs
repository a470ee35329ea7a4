using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528;

/// <summary>
/// The service's side of support before logon: with a stored binding, after the reboot it was
/// stored for, it resumes the customer's session and serves it from the sign-in screen (capture,
/// inputs, frames of the default and the requested monitors) until a customer client claims the
/// transport. A refused resume or the operator's close removes the binding for good.
/// </summary>
internal sealed class BootRemoteAgent : IDisposable
{
    private const string Api = "https://remote-support.example/api.php?action=";
    private const int FrameWidth = 1280, FrameQuality = 50;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly Func<BootBinding?> grants;
    private readonly Action<string> revoke;
    private readonly Func<(int Session, bool GuiOwnsTransport)> ownership;
    private readonly Func<int, CancellationToken, Task<IBootDesktop>> openDesktop;
    private readonly string endpoint;
    private IBootDesktop? desktop;
    private int desktopSession;
    private List<(int Index, Rectangle Bounds, bool Primary)> monitors = new();
    // The revision whose grant was resumed: a grant is used once, however often the loop runs.
    private string resumed = "";
    private int disposed;

    /// <summary>
    /// Null parts are the service's own: the stored binding, its removal by revision, the console
    /// session with the customer client's claim, a worker in that session, and the support API.
    /// </summary>
    internal BootRemoteAgent(HttpClient? http, Func<BootBinding?>? grants, Action<string>? revoke,
        Func<(int Session, bool GuiOwnsTransport)>? ownership, Func<int, CancellationToken, Task<IBootDesktop>>? openDesktop, string? endpoint)
    {
        // Each request stays short: a customer client that claims the transport waits for the one
        // in progress, and gives the service 5 seconds in all.
        ownsHttp = http is null;
        this.http = http ?? ClientProxyOptions.CreateClient(TimeSpan.FromSeconds(3));
        this.grants = grants ?? BootSupport.Load;
        this.revoke = revoke ?? (revision => BootSupport.Clear(revision));
        this.ownership = ownership ?? (() => ((int)BootSupport.WTSGetActiveConsoleSessionId(), BootSupport.GuiOwnsTransport()));
        this.openDesktop = openDesktop ?? (async (session, cancellation) => await SecureDesktopClient.ConnectSession(session, cancellation));
        this.endpoint = endpoint ?? Api;
    }

    /// <summary>Serves until cancelled, and returns normally then, with the desktop closed.</summary>
    internal async Task Run(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                bool serving = false;
                try
                {
                    // A cleared binding releases the worker as well.
                    if (grants() is BootBinding binding) serving = await Cycle(binding, revoke, cancellation) == 2;
                    else CloseDesktop();
                }
                catch (Exception failure) when (failure is not OperationCanceledException || !cancellation.IsCancellationRequested)
                {
                    // A failed step is tried again on a new desktop; only the server's answer ends a grant.
                    ClientDiagnostics.Record("boot-agent", failure);
                    CloseDesktop();
                }
                await Task.Delay(serving ? 300 : 1000, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            CloseDesktop();
        }
    }

    /// <summary>
    /// One pass with a diagnostic binding against the verification server, through the same steps
    /// as Run. It never removes anything: a refusal is only reported.
    /// </summary>
    internal async Task<JsonElement> VerifyTransport(BootBinding binding, CancellationToken cancellation)
    {
        BootSupport.Validate(binding);
        bool refused = false;
        int polled = await Cycle(binding, _ => refused = true, cancellation);
        if (refused) throw new InvalidOperationException("진단 서버가 부팅 연결을 거절했습니다.");
        if (polled == 0) throw new InvalidOperationException("진단 서버에 연결하지 않았습니다: 재부팅 대기 중이거나 고객 프로그램이 연결을 맡고 있습니다.");
        return JsonSerializer.SerializeToElement(new { ok = true, endpoint, resumed = resumed == binding.Revision, serving = polled > 1, desktop = (desktop as SecureDesktopClient)?.DesktopName, monitors = monitors.Count });
    }

    /// <summary>
    /// return: 0 when idle or stopped, 1 after a poll without a session to serve, 2 after serving one.
    /// </summary>
    private async Task<int> Cycle(BootBinding binding, Action<string> remove, CancellationToken cancellation)
    {
        // A binding stored for a reboot waits for that reboot, whatever its grant's expiry says:
        // only the server's clock decides whether a grant is still good.
        if (binding.AwaitBoot.Length > 0 && BootSupport.WaitingForReboot(binding, BootSupport.BootIdentifier())) return 0;
        (int session, bool guiOwns) = ownership();
        if (guiOwns || session < 0)
        {
            CloseDesktop();
            return 0;
        }
        if (desktop is null || desktopSession != session)
        {
            CloseDesktop();
            desktop = await openDesktop(session, cancellation);
            desktopSession = session;
            JsonElement inventory = await desktop.Inventory();
            monitors = inventory.GetProperty("monitors").EnumerateArray()
                .Select(monitor => (monitor.GetProperty("index").GetInt32(), new Rectangle(monitor.GetProperty("x").GetInt32(), monitor.GetProperty("y").GetInt32(),
                    monitor.GetProperty("width").GetInt32(), monitor.GetProperty("height").GetInt32()), monitor.GetProperty("primary").GetBoolean())).ToList();
        }
        Rectangle primary = monitors.Where(monitor => monitor.Primary).Select(monitor => monitor.Bounds).DefaultIfEmpty(monitors[0].Bounds).First();
        if (binding.Sid.Length > 0 && resumed != binding.Revision)
        {
            // The session is taken back only once the sign-in screen can be shown to the operator.
            string ready = await desktop.Capture(primary, FrameWidth, FrameQuality);
            if (await Post("client-resume", new { sid = binding.Sid, resumeToken = binding.ResumeToken }, binding, cancellation) is not { } answer) return 0;
            if (answer.Status is 401 or 403)
            {
                remove(binding.Revision);
                CloseDesktop();
                return 0;
            }
            if (answer.Status is < 200 or > 299) throw new IOException("재연결 요청 실패: HTTP " + answer.Status);
            resumed = binding.Revision;
            if (await Post("upload", new { sid = binding.Sid, monitor = -1, jpeg = ready }, binding, cancellation) is null) return 0;
        }
        if (await Post("poll", new { account = binding.Account, sid = binding.Sid }, binding, cancellation) is not { } poll) return 0;
        if (poll.Status is < 200 or > 299) throw new IOException("상태 확인 실패: HTTP " + poll.Status);
        JsonElement reply = poll.Body;
        // The operator's close ends this support for good; nothing else in the answer is served.
        // It comes as a command, or as a customer exit for this binding's own session.
        if (reply.TryGetProperty("command", out var command) && command.ValueKind == JsonValueKind.Object
            && command.TryGetProperty("action", out var action) && action.GetString() == "operator-closed"
            || reply.TryGetProperty("customer_exit", out var exit) && exit.ValueKind == JsonValueKind.Object
            && exit.TryGetProperty("reason", out var reason) && reason.GetString() == "operator-closed"
            && exit.TryGetProperty("session_id", out var closed) && closed.GetString() == binding.Sid)
        {
            remove(binding.Revision);
            CloseDesktop();
            return 0;
        }
        if (!reply.TryGetProperty("session", out var current) || current.ValueKind != JsonValueKind.Object
            || !current.TryGetProperty("state", out var state) || state.GetString() != "active") return 1;
        string sid = current.GetProperty("id").GetString() ?? "";
        if (sid != binding.Sid && !(reply.TryGetProperty("company", out var company) && company.GetString() == binding.Account)) return 1;
        if (reply.TryGetProperty("inputs", out var inputs) && inputs.ValueKind == JsonValueKind.Array)
            foreach (JsonElement input in inputs.EnumerateArray())
            {
                Rectangle bounds = input.TryGetProperty("monitorIndex", out var index) && index.ValueKind == JsonValueKind.Number
                    && monitors.FindIndex(monitor => monitor.Index == index.GetInt32()) is var found and >= 0 ? monitors[found].Bounds : primary;
                try { await desktop.Input(input, bounds); }
                catch (IOException error) { ClientDiagnostics.Record("boot-input", error); }
            }
        if (await Post("upload", new { sid, monitor = -1, jpeg = await desktop.Capture(primary, FrameWidth, FrameQuality) }, binding, cancellation) is null) return 0;
        // The viewers of other monitors each keep a request for theirs on the server.
        if (current.TryGetProperty("monitors", out var requested) && requested.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty request in requested.EnumerateObject())
            {
                if (!int.TryParse(request.Name, out int number) || monitors.FindIndex(monitor => monitor.Index == number) is not (var found and >= 0)) continue;
                if (await Post("upload", new { sid, monitor = number, jpeg = await desktop.Capture(monitors[found].Bounds, FrameWidth, FrameQuality) }, binding, cancellation) is null) return 0;
            }
        return 2;
    }

    /// <summary>
    /// One request, holding the transport gate: a customer client that claims the transport waits
    /// for it, and from then on its claim is seen here and nothing more is sent. Null then.
    /// </summary>
    private async Task<(int Status, JsonElement Body)?> Post(string action, object body, BootBinding binding, CancellationToken cancellation)
    {
        await BootSupport.TransportGate.WaitAsync(cancellation);
        try
        {
            if (ownership().GuiOwnsTransport)
            {
                CloseDesktop();
                return null;
            }
            cancellation.ThrowIfCancellationRequested();
            using HttpRequestMessage request = new(HttpMethod.Post, endpoint + action) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", binding.Credential);
            using HttpResponseMessage response = await http.SendAsync(request, cancellation);
            string text = await response.Content.ReadAsStringAsync();
            return ((int)response.StatusCode, text.Length > 0 && response.IsSuccessStatusCode ? JsonSerializer.Deserialize<JsonElement>(text) : default);
        }
        finally
        {
            BootSupport.TransportGate.Release();
        }
    }

    private void CloseDesktop()
    {
        IBootDesktop? closing = desktop;
        desktop = null;
        try { closing?.Dispose(); }
        catch (Exception error) { ClientDiagnostics.Record("boot-desktop", error); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        CloseDesktop();
        if (ownsHttp) http.Dispose();
    }
}
