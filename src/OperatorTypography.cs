/*
 * Loads the two bundled font files from embedded resources, registers each with GDI for this
 * process and with a private font collection, and exposes the resulting family. Create and
 * CreatePixels hand out cached Font objects keyed by size and by a style reduced to regular or
 * bold, so every caller asking for the same key shares one Font. Apply walks a control tree and
 * swaps each font, including grid cell-style fonts, for the matching cached one.
 */
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace RemoteSupport2528;

static class OperatorTypography
{
 internal static FontFamily Family{get;}
 static readonly PrivateFontCollection fonts=new();
 /// <summary>
 /// Unmanaged copies of the font files, kept here and not freed, since both the GDI registration
 /// and the private collection read from that memory.
 /// </summary>
 static readonly List<IntPtr> buffers=[];
 static readonly Dictionary<(float Size,FontStyle Style),Font> cache=[];
 static readonly Dictionary<(float Pixels,FontStyle Style),Font> pixelCache=[];
 static OperatorTypography()
 {
  foreach(var file in new[]{"Pretendard-Regular.ttf","Pretendard-Bold.ttf"}){
   using var stream=typeof(OperatorTypography).Assembly.GetManifestResourceStream("RemoteSupport2528.Fonts."+file)??throw new InvalidOperationException("프로그램 글꼴을 찾을 수 없습니다.");
   using var source=new MemoryStream();
   stream.CopyTo(source);
   var bytes=source.ToArray();
   var pointer=Marshal.AllocHGlobal(bytes.Length);
   Marshal.Copy(bytes,0,pointer,bytes.Length);
   buffers.Add(pointer);
   uint installed=0;
   // installed receives how many fonts GDI took from the buffer; zero counts as a failure, just
   // like a null handle.
   if(AddFontMemResourceEx(pointer,(uint)bytes.Length,IntPtr.Zero,ref installed)==IntPtr.Zero||installed==0)throw new InvalidOperationException("프로그램 글꼴을 읽지 못했습니다.");
   fonts.AddMemoryFont(pointer,bytes.Length);
  }
  // First throws if neither file yields a family whose name contains the expected font name.
  Family=fonts.Families.First(family=>family.Name.Contains("Pretendard",StringComparison.OrdinalIgnoreCase));
  // libgdiplus (Mono) cannot measure a family of a private collection; the copy registered for
  // this process by AddFontMemResourceEx above is then taken by name.
  try{Family.GetLineSpacing(FontStyle.Regular);}catch(ArgumentException){Family=new FontFamily(Family.Name);}
 }
 [DllImport("gdi32.dll")]static extern IntPtr AddFontMemResourceEx(IntPtr bytes,uint size,IntPtr reserved,ref uint count);
 // Only regular and bold private fonts are installed above; FontStyle.Bold is the sole supported variation.
 internal static Font Create(float size,FontStyle style=FontStyle.Regular)
 {
  // Any style with the bold flag becomes plain bold and anything else becomes regular, e.g.
  // Bold|Italic gives Bold and Italic gives Regular, so there are at most two cache entries per
  // size.
  style=style.HasFlag(FontStyle.Bold)?FontStyle.Bold:FontStyle.Regular;
  var key=(size,style);if(!cache.TryGetValue(key,out var font))cache[key]=font=new(Family,size,style,GraphicsUnit.Point);return font;
 }
 internal static Font CreatePixels(float pixels,FontStyle style=FontStyle.Regular)
 {
  style=style.HasFlag(FontStyle.Bold)?FontStyle.Bold:FontStyle.Regular;
  // Kept apart from the point cache because one number means two sizes, e.g. 10 px is smaller than
  // 10 pt at 96 DPI.
  var key=(pixels,style);if(!pixelCache.TryGetValue(key,out var font))pixelCache[key]=font=new(Family,pixels,style,GraphicsUnit.Pixel);return font;
 }
 internal static void Apply(Control control)
 {
  control.Font=Create(control.Font.SizeInPoints,control.Font.Style);
  // A null cell-style font is rebuilt at the control's own size in regular style; column styles
  // are only touched when the column already has one.
  if(control is DataGridView grid){grid.DefaultCellStyle.Font=Rebuild(grid.DefaultCellStyle.Font);grid.ColumnHeadersDefaultCellStyle.Font=Rebuild(grid.ColumnHeadersDefaultCellStyle.Font);foreach(DataGridViewColumn column in grid.Columns)if(column.HasDefaultCellStyle&&column.DefaultCellStyle.Font is{}font)column.DefaultCellStyle.Font=Rebuild(font);}
  foreach(Control child in control.Controls)Apply(child);
  return;
  Font Rebuild(Font? font)=>Create(font?.SizeInPoints??control.Font.SizeInPoints,font?.Style??FontStyle.Regular);
 }
 internal static void ShowLicense(IWin32Window owner)
 {
  using var stream=typeof(OperatorTypography).Assembly.GetManifestResourceStream("RemoteSupport2528.Fonts.License.txt")!;
  using var reader=new StreamReader(stream);using var form=new Form{Icon=AppIcons.Agent,Text="Pretendard · SIL Open Font License",Size=new(680,480),StartPosition=FormStartPosition.CenterParent};
  form.Controls.Add(new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=reader.ReadToEnd(),Font=Create(10)});
  form.ShowDialog(owner);
 }
}
