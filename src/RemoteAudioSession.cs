using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RemoteSupport2528;

/// <summary>
/// Two-way support audio in 16 kHz, 16-bit mono PCM, exchanged as base64 chunks through the call
/// it is given: {operation:"push", kind, data} sends a chunk, {operation:"pull", kind, after}
/// returns {after, chunks:[...]} with the chunks queued since the cursor. The operator side sends
/// its microphone as "voice" and plays the customer's "sound"; the customer side plays the
/// operator's "voice" and sends its system sound, captured by loopback, as "sound".
/// </summary>
internal sealed class RemoteAudioSession : IDisposable
{
    private static readonly WaveFormat pcm = new(16000, 16, 1);
    private readonly Func<object, Task<JsonElement>> call;
    private readonly bool customer;
    private readonly Action<string> failed;
    private IWaveIn? capture;
    private CancellationTokenSource? playing;
    private IWavePlayer? output;
    private bool disposed;

    internal RemoteAudioSession(Func<object, Task<JsonElement>> call, bool customer, Action<string> failed)
    {
        this.call = call;
        this.customer = customer;
        this.failed = failed;
    }

    internal bool Voice { get; private set; }
    internal bool Sound { get; private set; }

    internal void SetVoice(bool enabled)
    {
        if (disposed || Voice == enabled) return;
        // The operator's voice is what this side sends; the customer only plays it.
        if (customer) SetPlayback("voice", enabled); else SetCapture(enabled);
        Voice = enabled;
    }

    internal void SetSound(bool enabled)
    {
        if (disposed || Sound == enabled) return;
        if (customer) SetCapture(enabled); else SetPlayback("sound", enabled);
        Sound = enabled;
    }

    private void SetCapture(bool enabled)
    {
        if (!enabled)
        {
            capture?.StopRecording();
            capture?.Dispose();
            capture = null;
            return;
        }
        var kind = customer ? "sound" : "voice";
        IWaveIn source = customer ? new WasapiLoopbackCapture() : new WaveInEvent { WaveFormat = pcm, BufferMilliseconds = 40 };
        // Pushes are chained so chunks reach the server in capture order, one request at a time.
        var sending = Task.CompletedTask;
        source.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            var chunk = customer ? ToMono16K(e.Buffer, e.BytesRecorded, source.WaveFormat) : e.Buffer.Take(e.BytesRecorded).ToArray();
            sending = sending.ContinueWith(async _ =>
            {
                try { await call(new { operation = "push", kind, data = Convert.ToBase64String(chunk) }); }
                catch (Exception error) { Fail(error); }
            }).Unwrap();
        };
        source.RecordingStopped += (_, e) => { if (e.Exception is not null) Fail(e.Exception); };
        source.StartRecording();
        capture = source;
    }

    private void SetPlayback(string kind, bool enabled)
    {
        playing?.Cancel();
        playing = null;
        output?.Dispose();
        output = null;
        if (!enabled) return;
        var jitter = new PcmJitterBuffer();
        var player = new WaveOutEvent { DesiredLatency = 120 };
        player.Init(jitter);
        player.Play();
        output = player;
        var stop = playing = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            long after = 0;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var reply = await call(new { operation = "pull", kind, after });
                    if (stop.IsCancellationRequested) return;
                    if (reply.TryGetProperty("after", out var cursor)) after = cursor.GetInt64();
                    var received = false;
                    if (reply.TryGetProperty("chunks", out var chunks))
                        foreach (var chunk in chunks.EnumerateArray()) { jitter.AddSamples(Convert.FromBase64String(chunk.GetString() ?? "")); received = true; }
                    // An empty reply waits a little before asking again instead of spinning.
                    if (!received) await Task.Delay(40, stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception error) { Fail(error); }
        });
    }

    private void Fail(Exception error)
    {
        if (!disposed) failed(error.Message);
    }

    /// <summary>
    /// Down-mixes any channel count to mono and resamples to 16 kHz 16-bit PCM. IEEE float and
    /// 16-bit PCM input are read; channels are averaged, so opposite channels cancel out.
    /// </summary>
    internal static byte[] ToMono16K(byte[] buffer, int count, WaveFormat format)
    {
        var channels = format.Channels;
        var width = format.BitsPerSample / 8;
        var frames = count / (width * channels);
        var mono = new float[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var offset = (frame * channels + channel) * width;
                sum += format.Encoding == WaveFormatEncoding.IeeeFloat ? BitConverter.ToSingle(buffer, offset) : BitConverter.ToInt16(buffer, offset) / 32768f;
            }
            mono[frame] = sum / channels;
        }
        var samples = (int)((long)frames * 16000 / format.SampleRate);
        var result = new byte[samples * 2];
        for (var index = 0; index < samples; index++)
        {
            // Linear interpolation between the two nearest source frames.
            var position = (double)index * format.SampleRate / 16000;
            var first = (int)position;
            var next = Math.Min(first + 1, frames - 1);
            var value = mono[first] + (mono[next] - mono[first]) * (float)(position - first);
            var sample = (short)Math.Round(Math.Clamp(value, -1f, 1f) * 32767);
            result[index * 2] = (byte)sample;
            result[index * 2 + 1] = (byte)(sample >> 8);
        }
        return result;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { capture?.StopRecording(); } catch { }
        capture?.Dispose();
        capture = null;
        playing?.Cancel();
        playing = null;
        output?.Dispose();
        output = null;
    }
}
