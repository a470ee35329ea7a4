/*
 * Turns a drop position into a real folder path. MapPoint scales normalized coordinates onto a
 * screen rectangle. Resolve finds the top-level window under that point and returns either the
 * desktop folder or the folder open in the matching Explorer window. Both results pass through
 * ExistingDirectory.
 */
using System.Drawing;using System.Runtime.InteropServices;
namespace RemoteSupport2528;
/// <summary>
/// Coordinates must lie in 0..1 and are scaled by Width-1, so 1 lands on the last pixel; Left 100,
/// Width 1920, x 0.5 gives 959.5, rounded to even 960, so 1060.
/// </summary>
internal static class FileDropTargetResolver{internal static Point MapPoint(Rectangle bounds,double x,double y){if(double.IsNaN(x)||double.IsInfinity(x)||double.IsNaN(y)||double.IsInfinity(y)||x<0||x>1||y<0||y>1||bounds.Width<1||bounds.Height<1)throw new InvalidOperationException("파일을 놓은 화면 위치가 올바르지 않습니다.");return new Point(bounds.Left+(int)Math.Round(x*(bounds.Width-1)),bounds.Top+(int)Math.Round(y*(bounds.Height-1)));}
[DllImport("user32.dll")]static extern nint WindowFromPoint(ScreenPoint point);[DllImport("user32.dll")]static extern nint GetAncestor(nint window,uint flags);[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int GetClassName(nint window,System.Text.StringBuilder name,int maximum);
static void Release(object? value){try{if(value!=null&&Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}catch{}}
private struct ScreenPoint{public int X;public int Y;public ScreenPoint(Point p){X=p.X;Y=p.Y;}}
/// <summary>
/// Flag 2 climbs to the root window, so a point over a child control still matches an Explorer
/// HWND; Progman and WorkerW are desktop window classes.
/// </summary>
internal static string Resolve(Point point){var window=GetAncestor(WindowFromPoint(new ScreenPoint(point)),2);var className=new System.Text.StringBuilder(256);GetClassName(window,className,className.Capacity);string c=className.ToString();if(c=="Progman"||c=="WorkerW")return ExistingDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
// ExistingDirectory's InvalidOperationException is rethrown, but any other failure just skips that
// window; COM objects are released innermost first.
dynamic? shell=null,windows=null;try{shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")??throw new InvalidOperationException("탐색기에 연결할 수 없습니다."));windows=shell.Windows();int count=windows.Count;for(int i=0;i<count;i++){dynamic? item=null;dynamic? document=null;dynamic? folder=null;dynamic? self=null;try{item=windows.Item(i);if(item==null||new IntPtr((long)item.HWND)!=window)continue;document=item.Document;folder=document.Folder;self=folder.Self;return ExistingDirectory((string)self.Path);}catch(InvalidOperationException){throw;}catch{}finally{Release(self);Release(folder);Release(document);Release(item);}}}finally{Release(windows);Release(shell);}throw new InvalidOperationException("바탕화면 또는 파일 탐색기의 열린 폴더 안에 파일을 놓아 주세요. 가상 폴더에는 저장할 수 없습니다.");
}
/// <summary>
/// Only an absolute path that parses as a file URI and exists on disk passes.
/// </summary>
internal static string ExistingDirectory(string path){if(!Uri.TryCreate(path,UriKind.Absolute,out var rooted)||!rooted.IsFile||!Directory.Exists(path))throw new InvalidOperationException("파일을 저장할 수 있는 실제 폴더가 아닙니다. 바탕화면이나 탐색기 폴더를 열어 주세요.");return Path.GetFullPath(path);}}
