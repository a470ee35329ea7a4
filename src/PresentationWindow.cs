/*
 * Polls the supplied call delegate every 500 ms and shows each base64 JPEG reply in a zooming
 * picture box. A busy flag stops ticks from overlapping. More than three consecutive inactive or
 * failed reads close the window, which stops the timer, disposes the image and invokes the closed
 * callback.
 */
using System.Drawing;using System.Text.Json;
namespace RemoteSupport2528;
sealed class PresentationWindow:Form
{
 private readonly PictureBox picture=new(){Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(15,26,43)};
 private readonly System.Windows.Forms.Timer timer=new(){Interval=500};
 private readonly Func<object,Task<JsonElement>> call;private readonly Action closed;private bool busy,disposing;private int empty;
 internal PresentationWindow(Func<object,Task<JsonElement>>call,Action closed){this.call=call;this.closed=closed;Text="상담원 화면 · 전송 창을 닫으면 화면 받기가 종료됩니다";Size=new(1000,700);StartPosition=FormStartPosition.CenterScreen;Controls.Add(picture);timer.Tick+=async delegate{await Tick();};Shown+=delegate{timer.Start();};FormClosed+=delegate{timer.Stop();timer.Dispose();picture.Image?.Dispose();closed();};}
 /// <summary>
 /// The decoded image is copied into a new Bitmap so the memory stream can be disposed, and the
 /// previous image is disposed after the swap.
 /// </summary>
 async Task Tick(){if(busy||disposing||IsDisposed)return;busy=true;try{var lastFrame=await call(new{action="read"});if(IsDisposed)return;var active=lastFrame.GetProperty("active");if(!active.GetBoolean()){if(++empty>3)Finish();return;}empty=0;var encoded=lastFrame.GetProperty("jpeg");using var bytes=new MemoryStream(Convert.FromBase64String(encoded.GetString()!));using var original=Image.FromStream(bytes);var previous=picture.Image;picture.Image=new Bitmap(original);previous?.Dispose();}catch{if(++empty>3)Finish();}finally{busy=false;}}
 internal void Finish(){disposing=true;if(!IsDisposed)Close();}
}
