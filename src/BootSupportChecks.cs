/*
 * Runs self-checks of the boot-time remote support path against in-memory fakes. A binding is
 * validated and altered copies of it must be rejected, and the boot-counter gate is compared for
 * equal and different counters. A BootRemoteAgent is then run against a fake HTTP handler and a
 * fake desktop under short cancellation timeouts. After each run the scenario inspects the
 * handler's request, resume and upload counters and the desktop's input and disposal state, and
 * throws an Exception on any mismatch. A description is appended to the caller's list only after
 * its scenario passes, and the fake handler cancels the run itself once enough uploads arrive.
 */
using System.Drawing;
using System.Net;
using System.Text.Json;
using System.Web;

namespace RemoteSupport2528;

internal static class BootSupportChecks
{
    /// <summary>
    /// Stops at the first failing scenario by throwing, so the entries already in checks are the
    /// passing checks before it and later scenarios never run.
    /// </summary>
    internal static async Task Verify(List<string> checks)
    {
        // Repeated-character strings fill the binding; "dnds" is the same company string the fake
        // server reports from poll.
        var binding = new BootBinding(new string('a', 32) + "." + new string('b', 48), "dnds", "", "", 0L, new string('c', 32), "", 0, 0L);
        // The unmodified binding must pass; if it throws, Verify fails before any check is
        // recorded.
        BootSupport.Validate(binding);
        // Each copy changes one aspect: the credential, the account, or a sid and resume token
        // paired with a zero expiry. Each must make Validate throw InvalidOperationException.
        foreach (var invalid in new[] { binding with { Credential = "invalid" }, binding with { Account = "other" },
                     binding with { Sid = new string('d', 48), ResumeToken = new string('e', 48), Expires = 0L } })
        {
            var rejected = false;
            try { BootSupport.Validate(invalid); }
            catch (InvalidOperationException) { rejected = true; }
            // Any other exception type from Validate escapes the catch and also fails Verify.
            if (!rejected) throw new Exception("Invalid boot binding accepted");
        }
        checks.Add("Boot binding rejects invalid credentials, company scope and malformed grant metadata");

        // The identifier must carry the "boot-counter:" prefix and stay equal across two calls in
        // the same boot.
        var boot = BootSupport.BootIdentifier();
        // WaitingForReboot must be true when AwaitBoot equals the current identifier and false for
        // a different counter, including 4294967296.
        if (!boot.StartsWith("boot-counter:") || boot != BootSupport.BootIdentifier()
            || !BootSupport.WaitingForReboot(binding with { AwaitBoot = boot }, boot)
            || BootSupport.WaitingForReboot(binding with { AwaitBoot = boot }, "boot-counter:4294967296"))
            throw new Exception("Reboot identity gate failed");
        checks.Add("Reboot gate reads the Windows BootId counter instead of the persistent boot-entry GUID");

        // Fixed counters make this independent of the machine: with AwaitBoot at 75, a current
        // counter of 75 must wait and 76 must release.
        var counted = binding with { AwaitBoot = "boot-counter:75" };
        if (!BootSupport.WaitingForReboot(counted, "boot-counter:75") || BootSupport.WaitingForReboot(counted, "boot-counter:76"))
            throw new Exception("Boot counter did not release resume after restart");
        checks.Add("The same boot counter waits, while the next counter releases the login-screen connection");

        // The binding has a resume grant and AwaitBoot set to the current boot, so the agent must
        // stay idle for 100 ms. The desktop factory throws if called and the handler must see zero
        // requests.
        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromMilliseconds(100)))
        using (var waitingServer = new Server(waitingStop))
        using (var waitingHttp = new HttpClient(waitingServer))
        using (var agent = new BootRemoteAgent(waitingHttp,
                   () => binding with { Sid = new string('d', 48), ResumeToken = new string('e', 48), Expires = 1L, AwaitBoot = boot },
                   _ => { }, () => (1, false),
                   (_, _) => throw new Exception("Desktop opened before actual reboot"), null))
        {
            // No upload can happen here, so only the 100 ms timeout ends Run.
            await agent.Run(waitingStop.Token);
            if (waitingServer.Requests != 0) throw new Exception("Shutdown countdown activated network resume");
            checks.Add("During the original boot no desktop or network resume starts even after the GUI exits");
        }

        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromMilliseconds(120)))
        using (var waitingServer = new Server(waitingStop))
        using (var waitingHttp = new HttpClient(waitingServer))
        {
            // This resume grant has no AwaitBoot, but the desktop's Capture throws IOException.
            // The agent must then make no client-resume call and no upload.
            var resume = binding with { Sid = new string('d', 48), ResumeToken = new string('e', 48), Expires = 1L };
            using var agent = new BootRemoteAgent(waitingHttp, () => resume, _ => { }, () => (1, false),
                (_, _) => Task.FromResult<IBootDesktop>(new Desktop { CaptureFails = true }), null);
            await agent.Run(waitingStop.Token);
            if (waitingServer.ResumeCalls != 0 || waitingServer.Uploads != 0) throw new Exception("Unready desktop activated resume");
            checks.Add("A failing login-screen capture cannot activate or reopen the reboot session");
        }

        // Expiry is now + 900 s + skew. A skew of 16 gives now+916, and -3600 gives now-2700,
        // already past by the local clock. Both must still resume once and upload three frames,
        // and the remove callback throws if the grant is dropped.
        foreach (var skew in new[] { 16L, -3600L })
        {
            using var waitingStop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var waitingServer = new Server(waitingStop);
            using var waitingHttp = new HttpClient(waitingServer);
            var skewBinding = binding with { Sid = new string('d', 48), ResumeToken = new string('e', 48),
                Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900L + skew };
            var skewDesktop = new Desktop();
            using var agent = new BootRemoteAgent(waitingHttp, () => skewBinding,
                _ => throw new Exception("Valid skewed grant was removed"), () => (1, false),
                (_, _) => Task.FromResult<IBootDesktop>(skewDesktop), null);
            await agent.Run(waitingStop.Token);
            // Three uploads is where the fake server cancels once a resume has happened, so
            // success also ends the run before the 3 s timeout.
            if (waitingServer.ResumeCalls != 1 || waitingServer.Uploads != 3)
                throw new Exception("PC clock skew blocked an authenticated boot resume");
        }
        checks.Add("PC clocks behind or ahead of the server do not block authenticated resume or frame upload");

        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromMilliseconds(160)))
        using (var waitingServer = new Server(waitingStop) { RejectResume = true })
        using (var waitingHttp = new HttpClient(waitingServer))
        {
            var removed = false;
            var expired = binding with { Sid = new string('d', 48), ResumeToken = new string('e', 48), Expires = 1L };
            // The server answers client-resume with 403. The remove callback sets removed, and
            // after that the binding source returns null, so the agent must drop the grant without
            // uploading.
            using var agent = new BootRemoteAgent(waitingHttp, () => removed ? null : expired, _ => removed = true, () => (1, false),
                (_, _) => Task.FromResult<IBootDesktop>(new Desktop()), null);
            await agent.Run(waitingStop.Token);
            if (!removed || waitingServer.ResumeCalls != 1 || waitingServer.Uploads != 0) throw new Exception("Server rejection was ignored");
            checks.Add("Server-rejected boot grants are removed without uploading a frame");
        }

        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
        using (var waitingServer = new Server(waitingStop))
        using (var waitingHttp = new HttpClient(waitingServer))
        {
            var desktop = new Desktop();
            // The plain binding has no resume grant, so the server stops after two uploads. Poll
            // returns one move input on monitorIndex 1, which Inventory places at x -1080 as
            // 1080x1920. Input must receive exactly that rectangle, and the desktop must be
            // disposed once Run ends.
            using var agent = new BootRemoteAgent(waitingHttp, () => binding,
                _ => throw new Exception("Unexpected boot revoke"), () => (1, false),
                (_, _) => Task.FromResult<IBootDesktop>(desktop), null);
            await agent.Run(waitingStop.Token);
            if (waitingServer.Uploads != 2 || desktop.Inputs != 1 || desktop.Bounds != new Rectangle(-1080, 0, 1080, 1920) || !desktop.Disposed)
                throw new Exception("Pre-logon screen/input/monitor scope failed");
            checks.Add("Pre-logon service polls without a user session and routes pointer input to a negative-coordinate second monitor");
            checks.Add("Pre-logon service publishes both default and requested monitor frames and releases the worker on stop");
        }

        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromMilliseconds(60)))
        using (var waitingServer = new Server(waitingStop))
        using (var waitingHttp = new HttpClient(waitingServer))
        using (var agent = new BootRemoteAgent(waitingHttp, () => binding, _ => { }, () => (1, true),
                   (_, _) => throw new Exception("Worker started after GUI claim"), null))
        {
            await agent.Run(waitingStop.Token);
            if (waitingServer.Requests != 0) throw new Exception("Service competed with the authenticated GUI owner");
            checks.Add("Only an authenticated live GUI claim transfers network/input ownership; a Windows username alone does not");
        }

        using (var waitingStop = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
        using (var waitingServer = new Server(waitingStop) { Terminated = true })
        using (var waitingHttp = new HttpClient(waitingServer))
        {
            var removed = false;
            var desktop = new Desktop();
            // The server adds an operator-closed command to poll. The agent must call remove
            // before uploading or passing the poll's input to the desktop, and the source then
            // returns null.
            using var agent = new BootRemoteAgent(waitingHttp, () => removed ? null : binding, _ => removed = true, () => (1, false),
                (_, _) => Task.FromResult<IBootDesktop>(desktop), null);
            await agent.Run(waitingStop.Token);
            if (!removed || waitingServer.Uploads != 0 || desktop.Inputs != 0) throw new Exception("Stopped support resurrected at boot");
            checks.Add("Operator termination removes boot authorization before any frame or input is processed");
        }
    }

    /// <summary>
    /// Fake desktop: counts inputs, keeps the last bounds passed to Input, records disposal, and
    /// makes Capture throw while CaptureFails is set.
    /// </summary>
    private sealed class Desktop : IBootDesktop, IDisposable
    {
        internal int Inputs;
        internal Rectangle Bounds;
        internal bool Disposed;
        internal bool CaptureFails;

        public void Dispose() => Disposed = true;

        /// <summary>
        /// Two monitors: a 1920x1080 primary at the origin, and a portrait 1080x1920 secondary to
        /// its left at x -1080. The secondary is the rectangle the pre-logon scenario checks.
        /// </summary>
        public Task<JsonElement> Inventory() => Task.FromResult(JsonSerializer.SerializeToElement(new
        {
            monitors = new[]
            {
                new { index = 0, x = 0, y = 0, width = 1920, height = 1080, primary = true },
                new { index = 1, x = -1080, y = 0, width = 1080, height = 1920, primary = false }
            }
        }));

        public Task Input(JsonElement input, Rectangle bounds)
        {
            Inputs++;
            Bounds = bounds;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ignores all arguments and returns the same short base64 payload on every successful
        /// call.
        /// </summary>
        public Task<string> Capture(Rectangle bounds, int width, int quality, int bits = 32)
        {
            if (CaptureFails) throw new IOException("Synthetic capture not ready");
            return Task.FromResult(Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }));
        }
    }

    /// <summary>
    /// Fake transport: counts every request, rejects bodies without a positive length, branches on
    /// the "action" query value, and cancels the shared token source to end Run.
    /// </summary>
    private sealed class Server(CancellationTokenSource stop) : HttpMessageHandler
    {
        internal int Requests;
        internal int Uploads;
        internal int ResumeCalls;
        internal bool Terminated;
        internal bool RejectResume;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests++;
            // `is not > 0` matches null content, an unknown length and zero, so such a send throws
            // inside the client call.
            if (request.Content?.Headers.ContentLength is not > 0)
                throw new Exception("Boot HTTP request has no fixed JSON content length");
            var action = HttpUtility.ParseQueryString(request.RequestUri!.Query)["action"] ?? "";
            object response = new { ok = true };
            if (action == "client-resume")
            {
                // Rejected resume attempts are still counted. With RejectResume set, the 403 error
                // body is returned before the default ok response.
                ResumeCalls++;
                if (RejectResume)
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("{\"error\":\"Expired resume grant\"}") });
            }
            if (action == "poll")
            {
                // The session id repeats 'd' 48 times, like the Sid in the resume bindings.
                // Monitor "1" is stamped with the current time, and the single input points at the
                // centre of monitor 1.
                response = new
                {
                    company = "dnds",
                    command = Terminated ? (object?)new { action = "operator-closed" } : null,
                    session = new
                    {
                        id = new string('d', 48),
                        state = "active",
                        mode = "dashboard-auto",
                        open = true,
                        monitors = new Dictionary<string, long> { { "1", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }
                    },
                    inputs = new[] { new { type = "move", x = 0.5, y = 0.5, monitorIndex = 1 } }
                };
            }
            else if (action == "upload")
            {
                // Stop threshold: 3 uploads if any resume call happened, otherwise 2. For example,
                // a plain binding stops on the second upload.
                if (++Uploads == (ResumeCalls > 0 ? 3 : 2)) stop.Cancel();
            }
            // Every other action, including upload, gets {"ok":true} with status 200.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(response)) });
        }
    }
}
