/*
 * Stores received bytes under a validated file name in a folder without overwriting existing
 * files. The name, reserved-device stem, size, and SHA-256 are checked before any disk write. The
 * folder is created if needed, and numbered names are tried until an exclusive create succeeds. A
 * failed or cancelled write removes the partial file.
 */
using System.Security.Cryptography;using System.Text.RegularExpressions;
namespace RemoteSupport2528;
internal static class ReceivedFileStore{static readonly Regex reserved=new("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase);
 internal static async Task<string>SaveAsync(string directory,string fileName,byte[]bytes,int expectedSize,string expectedSha256,CancellationToken cancellation=default){
  // Comparing with Path.GetFileName rejects any directory part, including "..\" or "a/b".
  if(string.IsNullOrWhiteSpace(fileName)||Path.GetFileName(fileName)!=fileName||fileName.IndexOfAny(Path.GetInvalidFileNameChars())>=0||fileName.EndsWith('.')||fileName.EndsWith(' ')||fileName=="."||fileName=="..")throw new InvalidOperationException("파일 이름이 올바르지 않습니다.");
  var stem=Path.GetFileNameWithoutExtension(fileName);if(reserved.IsMatch(stem))throw new InvalidOperationException("예약된 파일 이름은 사용할 수 없습니다.");
  // The size cap is 64 MiB, 67,108,864 bytes; the hex hash compares case-insensitively.
  if(bytes.Length!=expectedSize||bytes.Length>64*1024*1024||!Convert.ToHexString(SHA256.HashData(bytes)).Equals(expectedSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("파일 무결성 검증에 실패했습니다.");
  cancellation.ThrowIfCancellationRequested();
  Directory.CreateDirectory(directory);var ext=Path.GetExtension(fileName);const int attempts=10000;
  for(int i=0;i<attempts;i++){
   var candidate=Path.Combine(directory,i==0?fileName:$"{stem} ({i}){ext}");
   FileStream output;
   // CreateNew fails if the name is taken; only that case moves on, and other IO errors propagate.
   try{output=new FileStream(candidate,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous);}catch(IOException)when(File.Exists(candidate)){continue;}
   // A failed or cancelled write deletes the partial file before the exception is rethrown.
   try{using(output){await output.WriteAsync(bytes,cancellation);await output.FlushAsync(cancellation);}}catch{if(File.Exists(candidate))File.Delete(candidate);throw;}
   return candidate;
  }
  // Reached after the plain name plus suffixes 1 through 9999 are all taken.
  throw new IOException("중복되지 않는 파일 이름을 만들 수 없습니다.");
 }
}
