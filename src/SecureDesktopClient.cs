using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528;

/// <summary>
/// Client end of the pipe to the worker on a secure desktop (sign-in or UAC screen). Each request
/// is one JSON line {id, op, ...} and each answer one JSON line {id, ok, result | error}; answers
/// may come in any order, so one reader matches them to the waiting request by id.
/// </summary>
internal sealed class SecureDesktopClient : IBootDesktop
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly PipeStream pipe;
    private readonly StreamReader reader;
    // Serializes writes, so two requests never interleave their bytes on the pipe.
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly object gate = new();
    private readonly Dictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    private long nextId;
    private bool closed, disposed;

    internal SecureDesktopClient(PipeStream pipe, string desktopName)
    {
        this.pipe = pipe;
        DesktopName = desktopName;
        reader = new StreamReader(pipe, Utf8, false, 4096, true);
        _ = ReadAnswers();
    }

    /// <summary>
    /// The service's own worker in the given session, for the sign-in screen before logon. The
    /// worker exits when this client closes the pipe.
    /// </summary>
    internal static async Task<SecureDesktopClient> ConnectSession(int sessionId, CancellationToken cancellation)
    {
        // WTSGetActiveConsoleSessionId's 0xFFFFFFFF, no session at the console, arrives as -1.
        if (sessionId < 0) throw new InvalidOperationException("콘솔에 연결된 Windows 세션이 없습니다.");
        (NamedPipeServerStream pipe, string name, string nonce) = CreatePipe();
        try
        {
            SessionLauncher.StartWorker(sessionId, name, nonce, true);
            return await Accept(pipe, nonce, cancellation).ConfigureAwait(false);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>
    /// For the elevated customer client: asks the service for a worker in this session, so support
    /// goes on over the UAC and sign-in screens. Null when none connects; the reason is logged.
    /// </summary>
    internal static async Task<SecureDesktopClient?> RequestWorker(CancellationToken cancellation)
    {
        (NamedPipeServerStream pipe, string name, string nonce) = CreatePipe();
        try
        {
            if (!await BootSupport.Command(new { pipe = name, nonce }).ConfigureAwait(false))
                throw new IOException("서비스가 보안 데스크톱 작업자를 시작하지 않았습니다.");
            return await Accept(pipe, nonce, cancellation).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            pipe.Dispose();
            ClientDiagnostics.Record("secure-desktop", error);
            return null;
        }
    }

    // The pipe keeps Windows' default DACL: only Local System, Administrators and its creator may
    // write to it, and the worker runs as Local System.
    private static (NamedPipeServerStream Pipe, string Name, string Nonce) CreatePipe()
    {
        string name = "valsavel.Secure." + Guid.NewGuid().ToString("N");
        string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        return (new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous), name, nonce);
    }

    /// <summary>
    /// Waits for the worker and checks the nonce on its first line before any request is sent.
    /// </summary>
    internal static async Task<SecureDesktopClient> Accept(NamedPipeServerStream pipe, string nonce, CancellationToken cancellation)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
        // Read byte by byte: the client's own reader must get everything after this line.
        List<byte> line = new();
        byte[] next = new byte[1];
        while (true)
        {
            if (await pipe.ReadAsync(next, 0, 1, timeout.Token).ConfigureAwait(false) == 0) throw new IOException("보안 데스크톱 작업자가 연결을 닫았습니다.");
            if (next[0] == (byte)'\n') break;
            if (line.Count == 1024) throw new IOException("보안 데스크톱 작업자의 인사가 너무 깁니다.");
            line.Add(next[0]);
        }
        using JsonDocument hello = JsonDocument.Parse(line.ToArray());
        string given = hello.RootElement.TryGetProperty("nonce", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        if (!CryptographicOperations.FixedTimeEquals(Utf8.GetBytes(given), Utf8.GetBytes(nonce)))
            throw new UnauthorizedAccessException("보안 데스크톱 작업자를 확인하지 못했습니다.");
        return new SecureDesktopClient(pipe, hello.RootElement.TryGetProperty("desktop", out JsonElement desktop) ? desktop.GetString() ?? "" : "");
    }

    internal string DesktopName { get; }

    internal bool Connected
    {
        get
        {
            lock (gate)
            {
                if (closed) return false;
            }
            try
            {
                return pipe.IsConnected;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public Task<JsonElement> Inventory() => Send(id => new { id, op = "inventory" });

    /// <summary>Returns the frame as a base64 JPEG, scaled to width pixels across.</summary>
    public async Task<string> Capture(Rectangle bounds, int width, int quality, int bits = 32)
    {
        JsonElement result = await Send(id => new
        {
            id,
            op = "capture",
            x = bounds.X,
            y = bounds.Y,
            width = bounds.Width,
            height = bounds.Height,
            targetWidth = width,
            quality,
            bits
        }).ConfigureAwait(false);
        return result.ValueKind == JsonValueKind.String ? result.GetString()! : throw new IOException("보안 데스크톱 화면 응답이 올바르지 않습니다.");
    }

    public Task Input(JsonElement input, Rectangle bounds) => Send(id => new
    {
        id,
        op = "input",
        input,
        x = bounds.X,
        y = bounds.Y,
        width = bounds.Width,
        height = bounds.Height
    });

    /// <summary>
    /// Safe to call more than once and never throws, also when the pipe is already gone: it runs
    /// from cleanup paths. Every request still waiting fails instead of hanging.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        Close(new ObjectDisposedException(nameof(SecureDesktopClient), "보안 데스크톱 연결을 닫았습니다."));
        try
        {
            pipe.Dispose();
        }
        catch (Exception error)
        {
            ClientDiagnostics.Record("secure-desktop-close", error);
        }
        // The write lock is not disposed: a send still finishing after this releases it.
    }

    private async Task<JsonElement> Send(Func<long, object> request)
    {
        long id = Interlocked.Increment(ref nextId);
        byte[] line = Utf8.GetBytes(JsonSerializer.Serialize(request(id)) + "\n");
        TaskCompletionSource<JsonElement> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(SecureDesktopClient));
            if (closed) throw new IOException("보안 데스크톱 작업자와의 연결이 끊어졌습니다.");
            // Registered before writing, so an answer cannot arrive before its request is known.
            pending[id] = answer;
        }
        try
        {
            await writing.WaitAsync().ConfigureAwait(false);
            try
            {
                await pipe.WriteAsync(line, 0, line.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                writing.Release();
            }
        }
        catch (Exception error)
        {
            lock (gate) pending.Remove(id);
            // A pipe that is closed, broken or disconnected reports it in several ways; the caller
            // sees one: IOException.
            if (error is IOException) throw;
            throw new IOException("보안 데스크톱 작업자에게 요청을 보내지 못했습니다.", error);
        }
        return await answer.Task.ConfigureAwait(false);
    }

    private async Task ReadAnswers()
    {
        Exception reason;
        try
        {
            while (true)
            {
                string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                {
                    reason = new IOException("보안 데스크톱 작업자가 연결을 닫았습니다.");
                    break;
                }
                Answer(line);
            }
        }
        catch (Exception error)
        {
            // A line that is not valid JSON also ends here: the stream can no longer be trusted.
            reason = error as IOException ?? new IOException("보안 데스크톱 작업자와의 연결이 끊어졌습니다.", error);
        }
        Close(reason);
    }

    private void Answer(string line)
    {
        using JsonDocument document = JsonDocument.Parse(line);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("id", out JsonElement idElement) || !idElement.TryGetInt64(out long id)) return;
        TaskCompletionSource<JsonElement>? answer;
        lock (gate)
        {
            // A request already failed by Dispose has no entry; its late answer is dropped.
            if (!pending.TryGetValue(id, out answer)) return;
            pending.Remove(id);
        }
        if (root.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True)
            answer.TrySetResult(root.TryGetProperty("result", out JsonElement result) ? result.Clone() : default);
        else
            answer.TrySetException(new IOException("보안 데스크톱 작업자 오류: " + (root.TryGetProperty("error", out JsonElement error) ? error.ToString() : "알 수 없는 오류")));
    }

    // Called by Dispose and when the reader stops; from then on new requests are refused.
    private void Close(Exception reason)
    {
        List<TaskCompletionSource<JsonElement>> failing;
        lock (gate)
        {
            closed = true;
            failing = pending.Values.ToList();
            pending.Clear();
        }
        foreach (TaskCompletionSource<JsonElement> answer in failing) answer.TrySetException(reason);
    }
}
