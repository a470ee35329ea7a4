using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class ServiceTests
{
    /// <summary>
    /// One grant shared by every agent test; its session id is the one CustomerServer serves.
    /// </summary>
    private static readonly BootBinding Grant = new(new string('a', 32) + "." + new string('b', 48), "dnds", CustomerServer.Sid, new string('e', 48), 1L, new string('c', 32));

    [Fact]
    public void SelfTestsPass()
    {
        var report = Path.GetTempFileName();
        try
        {
            Assert.Equal(0, ProgramSelfTests.Run(report));
            using var result = JsonDocument.Parse(File.ReadAllText(report));
            Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
            // A passing self-test run must also have run this named check.
            Assert.Contains("Operator termination removes boot authorization before any frame or input is processed", File.ReadAllText(report));
        }
        finally { File.Delete(report); }
    }

    [Fact]
    public async Task BootAgentResumesOnceThenServesAndDropsARefusedOrClosedGrant()
    {
        // Another session's close is not this grant's.
        using var server = new CustomerServer { Poll = new { company = "dnds", session = new { id = CustomerServer.Sid, state = "active", monitors = new Dictionary<string, long>() }, inputs = new[] { new { type = "move", x = 0.5, y = 0.5 } },
            customer_exit = new { reason = "operator-closed", session_id = new string('f', 48) } } };
        var desktop = new Desktop();
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        using (var agent = new BootRemoteAgent(new HttpClient(server, false), () => Grant, _ => throw new Exception("revoked"), () => (1, false), (_, _) => Task.FromResult<IBootDesktop>(desktop), null))
            await agent.Run(stop.Token);
        // Only one resume, however many polls follow.
        var resume = Assert.Single(server.Bodies("client-resume"));
        Assert.Equal(Grant.ResumeToken, resume.GetProperty("resumeToken").GetString());
        Assert.Equal("client-resume", server.Requests[0].Action);
        // The first request after the resume is an upload for monitor -1.
        Assert.Equal(("upload", -1), (server.Requests[1].Action, server.Requests[1].Body.GetProperty("monitor").GetInt32()));
        Assert.True(server.Bodies("poll").Length > 1 && server.Bodies("upload").All(body => body.GetProperty("sid").GetString() == CustomerServer.Sid));
        // Every poll reply carries one move, so the desktop gets exactly one input per poll.
        Assert.Equal(server.Bodies("poll").Length, desktop.Inputs.Count);
        // Each input is mapped onto the bounds of the primary monitor that Desktop reports.
        Assert.All(desktop.Inputs, bounds => Assert.Equal(new Rectangle(0, 0, 1920, 1080), bounds));
        // The desktop is disposed when the run ends.
        Assert.True(desktop.Disposed);

        server.Requests.Clear();
        // With the resume refused, the agent must revoke this grant's revision and send nothing
        // more.
        server.Failing["client-resume"] = HttpStatusCode.Forbidden;
        string? revoked = null;
        using (var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
        using (var agent = new BootRemoteAgent(new HttpClient(server, false), () => revoked is null ? Grant : null, revision => revoked = revision, () => (1, false), (_, _) => Task.FromResult<IBootDesktop>(new Desktop()), null))
            await agent.Run(stop.Token);
        Assert.Equal(Grant.Revision, revoked);
        Assert.Equal(["client-resume"], server.Requests.Select(request => request.Action));

        // The operator's close, sent as the customer's exit from this session, removes the grant.
        server.Requests.Clear();
        server.Failing.Clear();
        server.Poll = new { company = "dnds", customer_exit = new { reason = "operator-closed", session_id = CustomerServer.Sid } };
        revoked = null;
        using (var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
        using (var agent = new BootRemoteAgent(new HttpClient(server, false), () => revoked is null ? Grant : null, revision => revoked = revision, () => (1, false), (_, _) => Task.FromResult<IBootDesktop>(new Desktop()), null))
            await agent.Run(stop.Token);
        Assert.Equal(Grant.Revision, revoked);
        // After the operator's close, the agent makes no request beyond this first poll.
        Assert.Equal(["client-resume", "upload", "poll"], server.Requests.Select(request => request.Action));
    }

    [Fact]
    public async Task ProbeTriesTheTransportOnceAndOnlyReportsARefusal()
    {
        using var server = new CustomerServer { Poll = new { company = "dnds", session = (object?)null } };
        using (var probe = new BootRemoteAgent(new HttpClient(server, false), null, null, () => (1, false), (_, _) => Task.FromResult<IBootDesktop>(new Desktop()), "https://valsavel.example/__manager-verification-" + new string('0', 32) + "/api.php?action="))
        {
            // The poll reply has no session, so the probe resumes but does not report serving.
            var answer = await probe.VerifyTransport(Grant, CancellationToken.None);
            Assert.True(answer.GetProperty("ok").GetBoolean() && answer.GetProperty("resumed").GetBoolean() && !answer.GetProperty("serving").GetBoolean());
            // The answer must fit on one line.
            Assert.DoesNotContain('\n', answer.GetRawText());
        }
        // The probe makes one round of resume, upload and poll, and no more.
        Assert.Equal(["client-resume", "upload", "poll"], server.Requests.Select(request => request.Action));
        server.Failing["client-resume"] = HttpStatusCode.Forbidden;
        // ThrowsAsync wants the exact type, so a call to this revoke callback, which throws a
        // plain Exception, would fail the test; a probe only reports the refusal.
        using (var probe = new BootRemoteAgent(new HttpClient(server, false), null, _ => throw new Exception("revoked"), () => (1, false), (_, _) => Task.FromResult<IBootDesktop>(new Desktop()), null))
            await Assert.ThrowsAsync<InvalidOperationException>(() => probe.VerifyTransport(Grant, CancellationToken.None));
    }

    [Fact]
    public async Task WorkerAnswersItsClientOnTheInputDesktopAndRefusesAWrongNonce()
    {
        var nonce = new string('7', 48);
        using (var client = await Worker(nonce, nonce))
        {
            var monitor = (await client.Inventory()).GetProperty("monitors")[0];
            var bounds = new Rectangle(monitor.GetProperty("x").GetInt32(), monitor.GetProperty("y").GetInt32(), monitor.GetProperty("width").GetInt32(), monitor.GetProperty("height").GetInt32());
            Assert.True(monitor.GetProperty("primary").GetBoolean() && bounds.Width > 0);
            var jpeg = Convert.FromBase64String(await client.Capture(bounds, 320, 40));
            using (var frame = new Bitmap(new MemoryStream(jpeg))) Assert.Equal(320, frame.Width);
            using var move = JsonDocument.Parse("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
            await client.Input(move.RootElement, bounds);
            using var shell = JsonDocument.Parse("{\"type\":\"shell.exec\",\"command\":\"anything\"}");
            Assert.Contains("허용하지 않는 입력", (await Assert.ThrowsAsync<IOException>(() => client.Input(shell.RootElement, bounds))).Message);
            // A capture this large is refused by the worker.
            await Assert.ThrowsAsync<IOException>(() => client.Capture(new Rectangle(0, 0, 32768, 32768), 320, 40));
        }
        // A wrong nonce makes Accept throw, and Worker then disposes the pipe.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Worker(nonce, new string('8', 48)));
    }

    [Fact]
    public async Task ControlPipeAnswersNoCallerOutsideAnInteractiveSession()
    {
        using var service = new SupportService();
        // OnStart and OnStop are protected, so they are reached by reflection.
        typeof(SupportService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, [Array.Empty<string>()]);
        try
        {
            // Mono gives every process session 0, the services' session on Windows, which the
            // service refuses before it acts on the command: the pipe closes without an answer,
            // and when that close comes before the probe's write or read, its IOException tells
            // of a broken pipe instead of the missing answer.
            await Assert.ThrowsAsync<IOException>(() => BootSupport.Probe());
            Assert.False(await BootSupport.Command(new { action = "boot-clear" }));
        }
        finally { typeof(SupportService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, []); }
    }

    /// <summary>
    /// The worker process, started as SessionLauncher starts it, with the nonce it is given. The
    /// program is started from the test assembly's folder, where the build puts it with its libraries.
    /// </summary>
    private static async Task<SecureDesktopClient> Worker(string expected, string given)
    {
        // A fresh pipe name per call keeps workers of different tests apart.
        var name = "valsavel.Secure." + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The path is quoted so a folder with spaces still reaches mono as one argument. Disposing
        // the Process object releases its handle; it does not end the worker.
        using var worker = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location)!, "RemoteSupport2528.exe")}\" --secure-desktop-worker {name} {given}") { UseShellExecute = false })!;
        try { return await SecureDesktopClient.Accept(pipe, expected, CancellationToken.None); }
        catch
        {
            // On success the pipe stays open for the returned client.
            pipe.Dispose();
            throw;
        }
    }

    private sealed class Desktop : IBootDesktop
    {
        /// <summary>
        /// One entry per input, holding the bounds it was given.
        /// </summary>
        internal readonly List<Rectangle> Inputs = [];
        internal bool Disposed;

        public Task<JsonElement> Inventory() => Task.FromResult(JsonSerializer.SerializeToElement(new { monitors = new[] { new { index = 0, x = 0, y = 0, width = 1920, height = 1080, primary = true } } }));

        public Task<string> Capture(Rectangle bounds, int width, int quality, int bits = 32) => Task.FromResult(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9]));

        public Task Input(JsonElement input, Rectangle bounds)
        {
            Inputs.Add(bounds);
            return Task.CompletedTask;
        }

        public void Dispose() => Disposed = true;
    }
}
