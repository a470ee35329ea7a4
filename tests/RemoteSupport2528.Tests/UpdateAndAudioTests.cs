using System.Text.Json;
using NAudio.Wave;

namespace RemoteSupport2528.Tests;

public class UpdateAndAudioTests
{
    [Fact]
    public void StartupUpdateSelectsVerifiesAndReplaces()
    {
        var report = Path.GetTempFileName();
        try
        {
            StartupUpdate.Check(report);
            using var result = JsonDocument.Parse(File.ReadAllText(report));
            Assert.True(result.RootElement.GetProperty("route").GetBoolean());
            Assert.True(result.RootElement.GetProperty("replace").GetBoolean());
        }
        finally { File.Delete(report); }
    }

    [Fact]
    public void JitterBufferKeepsPcmAndRecoversFromUnderrunAndBacklog() => PcmJitterBuffer.Verify();

    [Fact]
    public void LoopbackAudioIsDownmixedToSixteenKilohertzMono()
    {
        // 3840 bytes of 32-bit float stereo are 480 frames, 10 ms at 48 kHz. At 16 kHz that is 160
        // samples, 320 bytes of 16-bit mono.
        var stereo = new byte[3840];
        for (var index = 0; index < stereo.Length; index += 8)
        {
            BitConverter.GetBytes(0.5f).CopyTo(stereo, index);
            BitConverter.GetBytes(0.25f).CopyTo(stereo, index + 4);
        }
        var mono = RemoteAudioSession.ToMono16K(stereo, stereo.Length, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        Assert.Equal(320, mono.Length);
        // Each sample averages the channels, (0.5 + 0.25) / 2 = 0.375, scaled by 32767.
        Assert.All(Enumerable.Range(0, 160), sample => Assert.Equal((short)Math.Round(0.375 * 32767), BitConverter.ToInt16(mono, sample * 2)));
    }
}
