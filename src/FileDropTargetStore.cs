namespace RemoteSupport2528;
/// <summary>
/// Holds at most 32 targets keyed by id. Each one is bound to a single session and lives for one
/// hour.
/// </summary>
internal sealed class FileDropTargetStore{readonly Dictionary<string,(string Session,string Path,DateTime Expires)>targets=new();
/// <summary>
/// When full, the oldest target, the first to expire, is evicted to make room.
/// </summary>
internal void Remember(string id,string session,string path){path=FileDropTargetResolver.ExistingDirectory(path);if(targets.Count>=32)targets.Remove(targets.OrderBy(target=>target.Value.Expires).First().Key);targets[id]=(session,path,DateTime.UtcNow.AddHours(1));}
/// <summary>
/// The folder is checked again here, because it may have been removed since it was remembered.
/// </summary>
internal string Resolve(string id,string session){if(!targets.TryGetValue(id,out var target)||target.Session!=session||target.Expires<DateTime.UtcNow)throw new InvalidOperationException("전송 대상 폴더가 만료되었습니다. 파일을 다시 드래그해 주세요.");return FileDropTargetResolver.ExistingDirectory(target.Path);}
internal void Clear()=>targets.Clear();}
