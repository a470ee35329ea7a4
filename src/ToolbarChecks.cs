/*
 * Runs offline self-checks and appends a description to checks for each passing group. Each
 * toolbar shortcut is passed through the input validator, then the Ctrl+Shift and Win modifiers
 * are spot-checked. Balanced stereo float audio must downmix to 16 kHz silence. Colour
 * quantisation must stay in byte range and give four levels per channel. Any failure throws and
 * stops the remaining checks.
 */
using System.Text.Json;
using NAudio.Wave;

namespace RemoteSupport2528;
static class ToolbarChecks
{
    internal static void Verify(List<string> checks)
    {
        // Only validation is called here, so no key presses are sent; an unknown name would make
        // Create throw.
        foreach(var shortcut in new[]{"desktop","start","explorer","run","taskmanager","alt-tab","system","task-view","printscreen"})
        {
            SecureDesktopWorker.ValidateInput(ToolbarShortcuts.Create(shortcut));
        }
        var taskManager=ToolbarShortcuts.Create("taskmanager");
        if(!taskManager.GetProperty("ctrl").GetBoolean()||!taskManager.GetProperty("shift").GetBoolean()){throw new Exception("Task manager modifiers lost");}
        var desktop=ToolbarShortcuts.Create("desktop");
        if(!desktop.GetProperty("win").GetBoolean()){throw new Exception("Desktop shortcut lost Windows modifier");}
        checks.Add("All nine toolbar shortcut plans validate without executing input");
        // 3840 bytes are 480 frames of two 4-byte floats, 10 ms at 48 kHz; left +0.5 and right
        // -0.5 average to zero.
        var stereo=new byte[3840];
        for(var index=0;index<stereo.Length;index+=8)
        {
            BitConverter.GetBytes(0.5f).CopyTo(stereo,index);
            BitConverter.GetBytes(-0.5f).CopyTo(stereo,index+4);
        }
        var mono=RemoteAudioSession.ToMono16K(stereo,stereo.Length,WaveFormat.CreateIeeeFloatWaveFormat(48000,2));
        // 10 ms at 16 kHz is 160 samples, so 320 means 16-bit samples, and a correct average
        // leaves every element zero.
        if(mono.Length!=320||mono.Any(sample=>sample!=0)){throw new Exception("Stereo float audio downmix failed");}
        checks.Add("48 kHz stereo float loopback converts to 16 kHz mono PCM");
        for(var value=0;value<256;value++)
        {
            if(FrameColors.Quantize((byte)value,2)>255){throw new Exception("Quantization overflow");}
        }
        // Two levels per channel quantise to four values, so 64 colours over three channels.
        if(Enumerable.Range(0,256).Select(value=>FrameColors.Quantize((byte)value,2)).Distinct().Count()!=4){throw new Exception("64 color levels failed");}
        using var bitmap=new Bitmap(3,2);
        bitmap.SetPixel(1,1,Color.FromArgb(255,91,155,217));
        FrameColors.Apply(bitmap,6);
        var result=bitmap.GetPixel(1,1);
        // With four levels spanning 0–255 the allowed values are 0, 85, 170 and 255, hence the
        // modulo 85 test.
        if(result.R%85!=0||result.G%85!=0||result.B%85!=0){throw new Exception("Bitmap color reduction failed");}
        checks.Add("Color reduction uses four levels per channel for 64 colors");
    }
}
