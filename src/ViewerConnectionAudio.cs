/*
 * Plays the embedded connection sound on a loop while at least one owner has called Start without
 * a matching Stop. The static owner set is the only count of active owners, and the last Stop ends
 * playback.
 */
using System.Media;

namespace RemoteSupport2528;
static class ViewerConnectionAudio
{
    static readonly HashSet<Guid> pending=new();
    static SoundPlayer? sound;static Stream? source;
    internal static void Start(Guid owner)
    {
        // The owner is recorded even when playback is already running or the load later fails, so
        // every Start still needs a Stop.
        if(!pending.Add(owner)||sound!=null){return;}
        try
        {
            source=typeof(ViewerConnectionAudio).Assembly.GetManifestResourceStream("RemoteSupport2528.connection.wav");
            if(source==null){return;}
            sound=new SoundPlayer(source);
            sound.Load();
            sound.PlayLooping();
        }
        catch
        {
            sound?.Dispose();sound=null;
            source?.Dispose();source=null;
        }
    }
    internal static void Stop(Guid owner)
    {
        pending.Remove(owner);
        // Later owners keep the sound playing; only the last removal disposes the player and
        // stream.
        if(pending.Count>0){return;}
        try{sound?.Stop();sound?.Dispose();}catch{}
        sound=null;
        source?.Dispose();source=null;
    }
}
