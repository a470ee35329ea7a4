using System.Diagnostics;
using System.ServiceProcess;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528;

internal sealed class SupportService : ServiceBase
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly List<Process> workers = new();
    public SupportService() { ServiceName = "Support2528"; CanStop = true; AutoLog = false; }
    protected override void OnStart(string[] args) { Task.Run(Serve); Task.Run(async () => { try { using var agent = new BootRemoteAgent(null, null, null, null, null, null); await agent.Run(cancellation.Token); } catch (Exception failure) { ClientDiagnostics.Record("boot-service-start", failure); } }); }
    /// <summary>
    /// Each Kill failure is ignored so the remaining workers are still stopped.
    /// </summary>
    protected override void OnStop() { cancellation.Cancel(); lock (workers) { foreach (var p in workers) try { if (!p.HasExited) p.Kill(); } catch { } } }
    private async Task Serve()
    {
        while (!cancellation.IsCancellationRequested)
        {
            Exception? failure = null;
            try
            {
                using var pipe = PrivilegeSupport.CreateAdminPipe("valsavel.Support.Control.v1");
                await pipe.WaitForConnectionAsync(cancellation.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                // No BOM, so the client's first line starts with the JSON itself.
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(cancellation.Token);
                // An empty stream or a line over 2048 characters gets no reply. The continue
                // disposes this pipe instance and the loop opens a fresh one.
                if (line is null || line.Length > 2048) continue;
                using var doc = JsonDocument.Parse(line);
                // The caller is identified by the process on the other end of the pipe, not by
                // anything in the request.
                if (!SessionLauncher.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var callerPid)) throw new System.ComponentModel.Win32Exception();
                using var caller = Process.GetProcessById((int)callerPid);
                // Session 0 is the non-interactive service session, so only callers in a user
                // session are served.
                if (caller.SessionId == 0) throw new InvalidOperationException("대화형 고객 세션이 필요합니다.");
                if (doc.RootElement.TryGetProperty("action", out var opElement) && opElement.GetString() == "boot-probe")
                {
                    if (doc.RootElement.TryGetProperty("fixture", out var fixture) && fixture.ValueKind == JsonValueKind.Object)
                    {
                        try
                        {
                            var endpoint = fixture.GetProperty("endpoint").GetString();
                            if (endpoint is null || !System.Text.RegularExpressions.Regex.IsMatch(endpoint, "^https://valsavel\\.example/__manager-verification-[a-f0-9]{32}/api\\.php\\?action=$")) throw new InvalidOperationException("분리된 진단 서버만 허용합니다.");
                            var probeBinding = JsonSerializer.Deserialize<BootBinding>(fixture.GetProperty("binding"))!;
                            using var probe = new BootRemoteAgent(null, null, null, null, null, endpoint);
                            // This budget is not linked to service shutdown, so a probe can run
                            // its full 20 seconds during stop.
                            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                            var result = await probe.VerifyTransport(probeBinding, budget.Token);
                            await writer.WriteLineAsync(result.GetRawText());
                        }
                        catch (Exception failed) { await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = false, error = failed.ToString() })); }
                        continue;
                    }
                    try
                    {
                        var sessionId = (int)BootSupport.WTSGetActiveConsoleSessionId();
                        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                        budget.CancelAfter(TimeSpan.FromSeconds(20));
                        using var desktop = await SecureDesktopClient.ConnectSession(sessionId, budget.Token);
                        var inventory = await desktop.Inventory();
                        // Only the first monitor is captured. An empty list throws and is answered
                        // with ok false.
                        var monitor = inventory.GetProperty("monitors")[0];
                        var bounds = new System.Drawing.Rectangle(monitor.GetProperty("x").GetInt32(), monitor.GetProperty("y").GetInt32(), monitor.GetProperty("width").GetInt32(), monitor.GetProperty("height").GetInt32());
                        var frame = await desktop.Capture(bounds, 800, 35, 32);
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = true, boot = BootSupport.BootIdentifier(), session = sessionId, desktop = desktop.DesktopName, monitors = inventory.GetProperty("monitors").GetArrayLength(), bytes = Convert.FromBase64String(frame).Length }));
                    }
                    catch (Exception failed)
                    {
                        ClientDiagnostics.Record("boot-probe", failed);
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = false, error = failed.ToString() }));
                    }
                    continue;
                }
                if (doc.RootElement.TryGetProperty("action", out var boot) && (boot.GetString() == "boot-save" || boot.GetString() == "boot-clear" || boot.GetString() == "boot-claim"))
                {
                    if (boot.GetString() == "boot-clear") BootSupport.Clear(null);
                    else if (boot.GetString() == "boot-save") BootSupport.Save(JsonSerializer.Deserialize<BootBinding>(doc.RootElement.GetProperty("binding")) ?? throw new InvalidOperationException("부팅 정보 오류"));
                    // Save and claim both hand the GUI role to the caller; clear does not.
                    if (boot.GetString() != "boot-clear") BootSupport.ClaimGui((int)callerPid);
                    // Waiting on the gate and releasing it at once holds the reply until any
                    // current holder of TransportGate lets go, without keeping the gate.
                    await BootSupport.TransportGate.WaitAsync(cancellation.Token);
                    BootSupport.TransportGate.Release();
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = true }));
                    continue;
                }
                if (doc.RootElement.TryGetProperty("action", out var op) && op.GetString() == "sas")
                {
                    SecureAttention.SendFromService(pipe);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = true }));
                    continue;
                }
                var name = doc.RootElement.GetProperty("pipe").GetString()!;
                var nonce = doc.RootElement.GetProperty("nonce").GetString()!;
                // Malformed names or nonces are dropped without a reply.
                if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^valsavel\\.Secure\\.[0-9a-f]{32}$") || !System.Text.RegularExpressions.Regex.IsMatch(nonce, "^[0-9a-f]{48}$")) continue;
                var pid = SessionLauncher.StartWorker(caller.SessionId, name, nonce, false);
                // Exited workers are disposed and pruned before the new one is tracked. A
                // HasExited that throws counts as exited.
                lock (workers) { workers.RemoveAll(p => { bool exited; try { exited = p.HasExited; } catch { exited = true; } if (exited) p.Dispose(); return exited; }); workers.Add(Process.GetProcessById(pid)); }
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = true }));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception caught)
            {
                ClientDiagnostics.Record("service-control", caught);
                failure = caught;
            }
            // Failures pause 300 ms before the next pipe is created, so a repeating error cannot
            // spin the loop. ContinueWith swallows the cancellation of the delay, and the while
            // condition then ends the loop.
            if (failure is not null) await Task.Delay(300, cancellation.Token).ContinueWith(_ => { });
        }
    }
}
