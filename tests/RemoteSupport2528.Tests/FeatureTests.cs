using System.Collections.Specialized;
using System.Reflection;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

/// <summary>The operator's feature requests, as the customer's poll hands them to HandleFeature.</summary>
public class FeatureTests
{
    private const string Sid = CustomerServer.Sid;
    /// <summary>
    /// A fixed four-byte image from the capture hook, so no real screen is encoded.
    /// </summary>
    private static readonly string Jpeg = Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9]);

    /// <summary>Delivers one request in the next poll; returns the client's answer to it, if any yet.</summary>
    private static async Task<JsonElement> Request(CustomerServer server, CustomerForm form, string feature, object? value = null, string? requestId = null)
    {
        // A fresh id per request, so only this request's answer is matched.
        requestId ??= Guid.NewGuid().ToString("N");
        server.Poll = CustomerServer.Session(features: [new { feature, value, requestId }]);
        await form.TickAsync();
        // The request rides in one poll only; later ticks must not deliver it again.
        server.Poll = CustomerServer.Session();
        // With no answer yet this is a default JsonElement, as for the scan, which answers later.
        return server.Bodies("client-feature").LastOrDefault(result => result.GetProperty("requestId").GetString() == requestId);
    }

    private static string Message(JsonElement result) => result.GetProperty("data").GetProperty("message").GetString()!;

    /// <summary>Presses a button of the next message box (Mono's is a form of its own), as the customer does; read gets its text.</summary>
    internal static void Answer(string button, Action<string>? read = null)
    {
        // The message box is modal and blocks the caller, so a timer, which still ticks in the
        // modal loop, finds and answers it.
        var poll = new System.Windows.Forms.Timer { Interval = 20 };
        poll.Tick += (_, _) =>
        {
            // Matched by type name, since Mono's message box form is not a public type.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && open.GetType().Name == "MessageBoxForm") is not { } box) return;
            // Disposed first, so only one box is answered per call.
            poll.Dispose();
            // The text is read from a private field of Mono's message box form.
            read?.Invoke((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
            CustomerTests.Click(OperatorForm.Descendants(box).OfType<Button>().Single(found => found.Text == button));
        };
        poll.Start();
    }

    [Fact]
    public void MonitorQualityAndMonitorWindowsChangeWhatIsCaptured() => Ui.Run(async () =>
    {
        var captures = new List<(Rectangle Bounds, int Width, int Quality)>();
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server, capture: (bounds, width, quality) => { captures.Add((bounds, width, quality)); return Task.FromResult(Jpeg); });
        var monitor = await Request(server, form, "monitor", new { index = 0 });
        Assert.Equal(("monitor", Screen.AllScreens[0].Bounds.Width), (monitor.GetProperty("kind").GetString(), monitor.GetProperty("data").GetProperty("width").GetInt32()));
        // An index one past the last screen is out of range and must come back as an error.
        Assert.True((await Request(server, form, "monitor", new { index = Screen.AllScreens.Length })).GetProperty("data").GetProperty("error").GetBoolean());
        Assert.Equal("quality", (await Request(server, form, "quality", new { width = 640, quality = 30, bits = 8 })).GetProperty("kind").GetString());
        // Eight bits is accepted; seven is refused.
        Assert.Equal("지원하지 않는 화면 품질입니다.", Message(await Request(server, form, "quality", new { width = 640, quality = 30, bits = 7 })));
        // A monitor window of the console asks for monitor 0 besides the main view.
        server.Poll = CustomerServer.Session(monitors: new Dictionary<string, long> { ["0"] = 1 });
        await form.TickAsync();
        var uploads = server.Bodies("upload").Length;
        await form.SendScreenAsync();
        // Width 640 and quality 30 come from the earlier accepted quality request.
        Assert.Equal((Screen.AllScreens[0].Bounds, 640, 30), captures.Last());
        // One upload per view: -1 for the main view, then 0 for the monitor window.
        Assert.Equal(new[] { -1, 0 }, server.Bodies("upload").Skip(uploads).Select(upload => upload.GetProperty("monitor").GetInt32()));
    });

    [Fact]
    public void PresentationAndPrivacyWindowsOpenAndCloseOnRequest() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server);
        Assert.True((await Request(server, form, "presentation", new { enabled = true })).GetProperty("data").GetProperty("active").GetBoolean());
        var presentation = Application.OpenForms.OfType<PresentationWindow>().Single();
        await Ui.Until(() => server.Bodies("client-presentation").Length > 0, "the operator's screen was not read");
        Assert.Equal((Sid, "read"), (server.Bodies("client-presentation")[0].GetProperty("sid").GetString(), server.Bodies("client-presentation")[0].GetProperty("action").GetString()));
        await Request(server, form, "presentation", new { enabled = false });
        Assert.True(presentation.IsDisposed);
        Assert.True((await Request(server, form, "privacy", new { enabled = true })).GetProperty("data").GetProperty("active").GetBoolean());
        // The privacy screen covers the whole virtual screen, all monitors included.
        Assert.Equal(SystemInformation.VirtualScreen, Application.OpenForms.OfType<PrivacyScreen>().Single().Bounds);
        // Resetting local state must close the privacy screen.
        form.ResetLocal();
        Assert.Empty(Application.OpenForms.OfType<PrivacyScreen>());
    });

    [Fact]
    public void OperatorStrokesAndTheTraysDrawingShowOnTheOverlay() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server);
        await Request(server, form, "draw", new { points = new[] { new { x = 0.25, y = 0.5 }, new { x = 0.75, y = 0.5 } }, color = "#0000ff", width = 9 });
        // Disposing the form does not close its overlay, which would stay over the later tests.
        using var overlay = Application.OpenForms.OfType<AnnotationWindow>().Single();
        Assert.True(overlay.Visible);
        // The stroke runs across the middle row, so the centre is blue while a point above it
        // stays magenta, the overlay's empty colour.
        Assert.Equal((Color.Blue.ToArgb(), Color.Magenta.ToArgb()), (Pixel(overlay, 0.5, 0.5), Pixel(overlay, 0.5, 0.25)));
        await Request(server, form, "draw", new { clear = true });
        // Clearing removes the operator's stroke.
        Assert.Equal(Color.Magenta.ToArgb(), Pixel(overlay, 0.5, 0.5));
        // The tray's item lays the layer that takes the customer's own drags, and takes it away again.
        form.InitializeCustomerShell();
        using var tray = (NotifyIcon)typeof(CustomerForm).GetField("customerTray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var item = (ToolStripMenuItem)tray.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(entry => entry.Text == "화면에 그리기");
        item.PerformClick();
        var layer = Application.OpenForms.Cast<Form>().Single(open => open.GetType().Name == "DrawingLayer");
        Assert.True(item.Checked && overlay.LocalDrawing && layer.Visible);
        // A vertical drag through the centre, drawn in red by the customer's own layer.
        Mouse(layer, "OnMouseDown", 0.5, 0.25);
        Mouse(layer, "OnMouseMove", 0.5, 0.75);
        Mouse(layer, "OnMouseUp", 0.5, 0.75);
        Assert.Equal(Color.Red.ToArgb(), Pixel(overlay, 0.5, 0.5));
        item.PerformClick();
        Assert.False(item.Checked || overlay.LocalDrawing || layer.Visible);
        // Turning drawing off also takes the customer's strokes away.
        Assert.Equal(Color.Magenta.ToArgb(), Pixel(overlay, 0.5, 0.5));
    });

    /// <summary>
    /// Renders the client area and reads a pixel at fractions of its size, e.g. 0.5 of 800 wide is
    /// x 400.
    /// </summary>
    private static int Pixel(Form overlay, double x, double y)
    {
        using var shot = new Bitmap(overlay.ClientSize.Width, overlay.ClientSize.Height);
        overlay.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
        return shot.GetPixel((int)(x * shot.Width), (int)(y * shot.Height)).ToArgb();
    }

    /// <summary>
    /// The protected mouse handlers are called directly, since no real pointer input is sent;
    /// coordinates are fractions of the client size.
    /// </summary>
    private static void Mouse(Form layer, string handler, double x, double y) => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(layer, [new MouseEventArgs(MouseButtons.Left, 1, (int)(x * layer.ClientSize.Width), (int)(y * layer.ClientSize.Height), 0)]);

    [Fact]
    public void ShortcutIsInjectedAsKeysAndRefusedWhileControlIsBlocked() => Ui.Run(async () =>
    {
        var inputs = new List<(JsonElement Input, Rectangle Bounds)>();
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server, inputs: inputs);
        await Request(server, form, "shortcut", new { name = "taskmanager" });
        var key = Assert.Single(inputs).Input;
        // The taskmanager shortcut becomes one key input, Ctrl+Shift+Escape.
        Assert.Equal(("key", "Escape", true, true), (key.GetProperty("type").GetString(), key.GetProperty("key").GetString(), key.GetProperty("ctrl").GetBoolean(), key.GetProperty("shift").GetBoolean()));
        CustomerTests.Click(Ui.Find<Button>(form, button => button.Text == "제어 차단"));
        Assert.Equal("고객이 원격제어를 막았습니다.", Message(await Request(server, form, "shortcut", new { name = "desktop" })));
        // The refused shortcut adds no input.
        Assert.Single(inputs);
    });

    [Fact]
    public void PowerElevationAndScanRequestsAnswerTheOperator() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server);
        Assert.Equal("PC가 절전 모드로 들어가지 않게 했습니다.", Message(await Request(server, form, "keep-awake", new { enabled = true })));
        Assert.Equal("PC를 잠갔습니다.", Message(await Request(server, form, "lock")));
        // Armed before the request, because the confirmation box opens during it and blocks until
        // answered.
        Answer("No");
        Assert.Equal("고객이 요청을 거절했거나 연결이 종료되었습니다.", Message(await Request(server, form, "restart")));
        // A refused restart tells the server nothing about restarting.
        Assert.Empty(server.Bodies("client-restarting"));
        // Only a process that is not elevated asks the customer.
        if (!PrivilegeSupport.Elevated) Answer("No");
        Assert.Equal(PrivilegeSupport.Elevated ? "고객 프로그램이 이미 관리자 권한으로 실행 중입니다." : "고객이 관리자 권한 요청을 거절했습니다.", Message(await Request(server, form, "elevate")));
        // The scan is not awaited by the poll; without Defender its failure comes back by itself.
        await Request(server, form, "virus-scan", requestId: "scan");
        await Ui.Until(() => server.Bodies("client-feature").Any(result => result.GetProperty("requestId").GetString() == "scan"), "the scan did not answer");
        Assert.Equal("Microsoft Defender 검사 도구를 찾을 수 없습니다.", Message(server.Bodies("client-feature").Last()));
    });

    [Fact]
    public void FolderListingRequestedFileAndClipboardFilesGoToTheOperator() => Ui.Run(async () =>
    {
        var folder = CustomerTests.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "하위 폴더"));
        var path = Path.Combine(folder, "요청 파일.bin");
        var bytes = new byte[1000];
        // Seeded, so the file contents and their hash repeat between runs.
        new Random(3).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server);
        var listing = (await Request(server, form, "folder", new { path = folder })).GetProperty("data");
        Assert.Equal(folder, listing.GetProperty("path").GetString());
        // Sorted by name, since the listing's own order is not checked; a folder reports size 0.
        Assert.Equal(new[] { ("요청 파일.bin", false, 1000L), ("하위 폴더", true, 0L) }, listing.GetProperty("entries").EnumerateArray()
            .Select(entry => (entry.GetProperty("name").GetString()!, entry.GetProperty("directory").GetBoolean(), entry.GetProperty("size").GetInt64())).OrderBy(entry => entry.Item1));
        // The customer agrees to send the file.
        Answer("Yes");
        await Request(server, form, "file-request", new { path });
        // A 1000-byte file goes as one chunk.
        await Ui.Until(() => server.Bodies("client-file-chunk").Length == 1, "the requested file was not sent");
        var start = Assert.Single(server.Bodies("client-file-start"));
        Assert.Equal(("요청 파일.bin", CustomerTests.Hash(bytes), false), (start.GetProperty("name").GetString(), start.GetProperty("sha256").GetString(), start.GetProperty("clipboard").GetBoolean()));
        Clipboard.SetFileDropList(new StringCollection { path });
        await Request(server, form, "clipboard-files", requestId: "copied");
        await Ui.Until(() => server.Bodies("client-file-chunk").Length == 2, "the copied file was not sent");
        var copied = server.Bodies("client-file-start").Last();
        // Clipboard files are grouped under the request id.
        Assert.Equal((true, "copied"), (copied.GetProperty("clipboard").GetBoolean(), copied.GetProperty("clipboardGroup").GetString()));
        Directory.Delete(folder, true);
    });

    [Fact]
    public void MistakenRequestsComeBackAsErrorNoticesAndSupportGoesOn() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        using var form = await CustomerTests.Supporting(server);
        Assert.Equal("지원하지 않는 기능입니다: nosuch", Message(await Request(server, form, "nosuch")));
        // A random folder under temp does not exist and must come back as an error.
        Assert.True((await Request(server, form, "folder", new { path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) })).GetProperty("data").GetProperty("error").GetBoolean());
        // The drop point is checked before Explorer is asked for the folder under it.
        Assert.Equal("파일을 놓은 화면 위치가 올바르지 않습니다.", Message(await Request(server, form, "drop-target", new { x = 1.5, y = 0.5 })));
        var uploads = server.Bodies("upload").Length;
        await form.SendScreenAsync();
        // After the errors the screen still uploads.
        Assert.Equal(uploads + 1, server.Bodies("upload").Length);
    });
}
