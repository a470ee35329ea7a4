/*
 * Captures a screen rectangle that may span several monitors by combining frames taken with DXGI
 * desktop duplication. Capture intersects the requested bounds with each screen, creates and
 * caches one Desktop per monitor device name on first use, and draws the overlapping part of that
 * monitor's frame into the result. All cache access runs under one lock, and any failure disposes
 * every cached Desktop so the next call rebuilds them. Each Desktop copies frames through a
 * CPU-readable staging texture and keeps its latest frame.
 */
using Vortice.Direct3D;using Vortice.Direct3D11;using Vortice.DXGI;using System.Drawing.Imaging;using Vortice.Mathematics;
namespace RemoteSupport2528;
internal static class DxgiCapture{
    private static readonly object gate=new();
    private static readonly Dictionary<string,Desktop> desktops=new();
    /// <summary>
    /// Offsets map the overlap into both spaces: with bounds at (100,0) and a screen at (1920,0),
    /// an overlap starting at x=1920 is drawn at x=1820 and read from x=0 of that monitor's frame.
    /// </summary>
    internal static Bitmap Capture(Rectangle bounds){lock(gate){var bitmap=new Bitmap(bounds.Width,bounds.Height,PixelFormat.Format32bppArgb);try{using var graphics=Graphics.FromImage(bitmap);foreach(var screen in Screen.AllScreens){var area=Rectangle.Intersect(bounds,screen.Bounds);if(area.IsEmpty)continue;if(!desktops.TryGetValue(screen.DeviceName,out var desktop))desktops[screen.DeviceName]=desktop=new Desktop(screen.DeviceName);using var part=desktop.Read();graphics.DrawImage(part,new Rectangle(area.X-bounds.X,area.Y-bounds.Y,area.Width,area.Height),new Rectangle(area.X-screen.Bounds.X,area.Y-screen.Bounds.Y,area.Width,area.Height),GraphicsUnit.Pixel);}return bitmap;}catch{bitmap.Dispose();Clear();throw;}}}
    internal static void Clear(){lock(gate){foreach(var desktop in desktops.Values)desktop.Dispose();desktops.Clear();}}
    private sealed class Desktop:IDisposable{
        private readonly ID3D11Device device;private readonly ID3D11DeviceContext context;private readonly IDXGIOutputDuplication duplication;private readonly ModeRotation rotation;private ID3D11Texture2D? staging;private Bitmap? last;
        /// <summary>
        /// Scans every adapter and output for the one whose device name matches; if duplication
        /// fails, the new device and context are released before rethrowing.
        /// </summary>
        internal Desktop(string name){using var factory=DXGI.CreateDXGIFactory1<IDXGIFactory1>();for(uint a=0;factory.EnumAdapters1(a,out var adapter).Success;a++){using(adapter){for(uint o=0;adapter.EnumOutputs(o,out var output).Success;o++){using(output){if(output.Description.DeviceName!=name)continue;D3D11.D3D11CreateDevice(adapter,DriverType.Unknown,DeviceCreationFlags.BgraSupport,new[]{FeatureLevel.Level_11_0,FeatureLevel.Level_10_0},out device,out context).CheckError();using var output1=output.QueryInterface<IDXGIOutput1>();try{duplication=output1.DuplicateOutput(device);}catch{context.Dispose();device.Dispose();throw;}rotation=output.Description.Rotation;return;}}}}throw new InvalidOperationException("DirectX 모니터 출력 장치를 찾지 못했습니다.");}
        /// <summary>
        /// Waits up to 120 ms for a frame; a failure with this code while a previous frame exists
        /// returns a copy of it, and any other failure throws. The staging texture is recreated
        /// only when the frame size changes. Rows are copied one at a time because the mapped row
        /// pitch and the bitmap stride can differ from width×4. The image is then rotated to match
        /// the output's rotation.
        /// </summary>
        internal Bitmap Read(){var result=duplication.AcquireNextFrame(120,out var frame,out var resource);if(result.Failure){if(result.Code==unchecked((int)0x887A0027)&&last!=null)return(Bitmap)last.Clone();result.CheckError();}try{using(resource){using var texture=resource.QueryInterface<ID3D11Texture2D>();var description=texture.Description;if(staging==null||staging.Description.Width!=description.Width||staging.Description.Height!=description.Height){staging?.Dispose();description.Usage=ResourceUsage.Staging;description.BindFlags=0;description.CPUAccessFlags=CpuAccessFlags.Read;description.MiscFlags=0;staging=device.CreateTexture2D(description);}context.CopyResource(staging,texture);var map=context.Map(staging,0,MapMode.Read);Bitmap bitmap=new((int)description.Width,(int)description.Height,PixelFormat.Format32bppArgb);try{var data=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{var row=new byte[bitmap.Width*4];for(int y=0;y<bitmap.Height;y++){System.Runtime.InteropServices.Marshal.Copy(map.DataPointer+y*(int)map.RowPitch,row,0,row.Length);System.Runtime.InteropServices.Marshal.Copy(row,0,data.Scan0+y*data.Stride,row.Length);}}finally{bitmap.UnlockBits(data);}}catch{bitmap.Dispose();throw;}finally{context.Unmap(staging,0);}if(rotation==ModeRotation.Rotate90)bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);else if(rotation==ModeRotation.Rotate180)bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);else if(rotation==ModeRotation.Rotate270)bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
last?.Dispose();
last=bitmap;
// The caller gets a clone, so disposing it leaves the kept frame intact; the finally releases the
// acquired frame on every path after a successful acquire.
return(Bitmap)bitmap.Clone();}}finally{duplication.ReleaseFrame();}}
        public void Dispose(){last?.Dispose();staging?.Dispose();duplication.Dispose();context.Dispose();device.Dispose();}}}
