/*
 * Smooths incoming 16 kHz 16-bit mono PCM (32000 bytes per second) for NAudio playback. AddSamples
 * appends under a lock, and Read plays silence until a prefill threshold is buffered. An underrun
 * raises the threshold, and a backlog above 15360 bytes (480 ms) is dropped; Verify steps through
 * these cases.
 */
using NAudio.Wave;
namespace RemoteSupport2528;
sealed class PcmJitterBuffer:IWaveProvider
{
 private readonly object gate=new();
 private readonly BufferedWaveProvider buffer=new(new(16000,16,1)){BufferDuration=TimeSpan.FromSeconds(1),ReadFully=false};
 private bool primed;
 private int prefill=5120;
 public WaveFormat WaveFormat=>buffer.WaveFormat;
 internal void AddSamples(byte[]bytes){lock(gate){if(buffer.BufferedBytes+bytes.Length>15360){buffer.ClearBuffer();primed=false;}buffer.AddSamples(bytes,0,bytes.Length);}}
 /// <summary>
 /// Read always zeroes the target and reports the full count, so playback never ends; a short read
 /// unprimes the buffer and adds 40 ms of prefill, capped at 7680 bytes (240 ms).
 /// </summary>
 public int Read(byte[]target,int offset,int count){lock(gate){Array.Clear(target,offset,count);if(!primed){if(buffer.BufferedBytes<prefill)return count;primed=true;}if(buffer.Read(target,offset,count)<count){primed=false;prefill=Math.Min(7680,prefill+1280);}return count;}}
 internal static void Verify()
 {
  var jitter=new PcmJitterBuffer();var frame=Enumerable.Repeat((byte)37,2560).ToArray();var output=new byte[640];
  jitter.AddSamples(frame);jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=0))throw new Exception("Audio started before jitter prefill");
  // The second frame reaches the 5120-byte prefill, and eight 640-byte reads drain it exactly; the
  // ninth read underruns and lifts prefill to 6400, so two more frames stay silent until 1280 more
  // bytes complete it.
  jitter.AddSamples(frame);for(var attempt=0;attempt<8;attempt++){jitter.Read(output,0,output.Length);if(output.Any(b=>b!=37))throw new Exception("PCM changed during burst delivery");}
  jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=0))throw new Exception("Audio underrun did not produce silence");
  jitter.AddSamples(frame);jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=0))throw new Exception("Audio did not rebuffer after underrun");
  jitter.AddSamples(frame);jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=0))throw new Exception("Audio did not learn the underrun jitter margin");
  jitter.AddSamples(Enumerable.Repeat((byte)37,1280).ToArray());jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=37))throw new Exception("Audio did not resume after adaptive refill");
  jitter.AddSamples(new byte[15360]);jitter.Read(output,0,output.Length);
  if(output.Any(b=>b!=0))throw new Exception("Stale audio survived backlog reset");
 }
}
