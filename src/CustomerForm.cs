using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace RemoteSupport2528;
sealed partial class CustomerForm : Form
    {
    CancellationTokenSource? supportCancellation;
    /// <summary>
    /// Builds the window offline: both HTTP clients send to a PreviewServer instead of the network,
    /// the callback that returns a task always yields an empty string, and the other callback does
    /// nothing.
    /// </summary>
    internal static CustomerForm CreatePreview()
    {
        var server = new PreviewServer();
        // The false argument leaves the handler open when each client is disposed, so the two
        // clients can share one PreviewServer.
        var form = new CustomerForm(new ClientRuntime(new HttpClient(server,false), new HttpClient(server,false), (_, _, _) => Task.FromResult(""), (_, _) => {}), false){
            credential="preview",Text="valsavel 원격지원 · 오프라인 화면 검증"
        };
        // Writes the layout once the form is first shown, because DPI scaling and the client size
        // are only final by then. Each new preview overwrites the same file in the temp folder.
        form.Shown += (_,_)=>File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(),"valsavel-preview-layout.json"),System.Text.Json.JsonSerializer.Serialize(new{
            dpi=MonitorDpi.Of(form),formWidth=form.Width,formHeight=form.Height,clientWidth=form.ClientSize.Width,clientHeight=form.ClientSize.Height,scaleWidth=form.AutoScaleDimensions.Width,scaleHeight=form.AutoScaleDimensions.Height,minimumWidth=form.MinimumSize.Width,maximumWidth=form.MaximumSize.Width,workArea=Screen.FromControl(form).WorkingArea.ToString(),
            stop=new{visible=form.stop.Visible,disposed=form.stop.IsDisposed,width=form.stop.Width,height=form.stop.Height,bounds=form.stop.Bounds.ToString()}
        },new JsonSerializerOptions{WriteIndented=true}));
        return form;
    }
    SecureDesktopClient? secureDesktop;
    DateTime nextSecureDesktop;
    bool restartPlanned;
    ResumeLease? pendingResume;
    int selectedMonitor=0;
    /// <summary>
    /// Capture settings start at 1280 pixels wide, quality 80 and 8 bits, with remote control
    /// allowed.
    /// </summary>
    int captureWidth=1280;int captureQuality=80;int captureBits=8;bool allowControl=true;
    bool useDxgi=false;
    PrivacyScreen? privacyScreen;
    bool inventorySent;
    readonly FileDropTargetStore dropTargets=new();readonly Dictionary<string,string> savedDestinations=new();
    ChatWindow? chat;AnnotationWindow? annotations;readonly Button pauseControl;
    readonly Button chatButton=Btn("💬 채팅",Palette.Dark);readonly HashSet<string> shownMessages=new();
    /// <summary>
    /// fileTransferQueue begins as a completed task so the first transfer can be chained onto it
    /// without a null check.
    /// </summary>
    Task fileTransferQueue=Task.CompletedTask;readonly Dictionary<string,JsonElement> pendingTransfers=new();readonly HashSet<string> scheduledReceives=new();readonly HashSet<string> savedReceipts=new();
    const string LaunchInstructions="상담원 번호를 누르거나 연결을 기다려 주세요.\n같은 회사 상담원이 승인창 없이 연결할 수 있습니다.";
    int preferredNumber;bool initialNumberRequested;
    readonly Dictionary<int,Button> operatorButtons=new();
    /// <summary>
    /// Marked non-null here even though it starts as null, so it must be assigned before it is
    /// first used.
    /// </summary>
    Label launchGuide=null!;
    Label titleLabel=null!;
    Panel accountBar=null!;
    [DllImport("shell32.dll")]static extern int SHGetKnownFolderPath(ref Guid id,uint flags,nint token,out nint path);
    Sdk.FrameRelay? frameRelay;Task? relayConnecting;CancellationTokenSource? relayConnectStop;DateTime relayRetryAt;DateTime lastHttpMirror;
    NotifyIcon? customerTray;ToolStripMenuItem? controlMenu,drawMenu;bool keepAwake,localDrawing,customerAutoHidden,closingFromOperator,serverDisconnected;
    readonly BindingList<ClientTransfer> transferHistory=new();TransferWindow? transferWindow;readonly HashSet<string> cancelledTransfers=new();
    [DllImport("user32.dll")]static extern bool LockWorkStation();
    PresentationWindow? presentation;
    readonly HttpClient http,bulkHttp;readonly ClientRuntime runtime;readonly System.Windows.Forms.Timer timer,screenTimer;bool screenBusy;
    [DllImport("user32.dll")]static extern bool ReleaseCapture();[DllImport("user32.dll")]static extern nint SendMessage(nint handle,uint message,nint wParam,nint lParam);[DllImport("kernel32.dll")]static extern uint SetThreadExecutionState(uint flags);
    int sessionGeneration;
    readonly System.Windows.Forms.Label status,detail;readonly System.Windows.Forms.TextBox name;readonly System.Windows.Forms.Button stop;
    bool jointSupportActive;readonly HashSet<int> monitorRequests=new();
    string? credential,approvedSession,customerId,lastSupportSid;bool busy,exiting,localStop;DateTime lastSuccess;bool registeredHotkey;bool bootRegistered;DateTime nextBootRegistration;
    RemoteAudioSession? customerAudio;
    }
