using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class CustomerTests
{
    private const string Sid = CustomerServer.Sid;
    /// <summary>
    /// A tiny fixed frame that every default capture returns, so uploaded frames can be compared
    /// with it.
    /// </summary>
    private static readonly string Jpeg = Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9]);

    /// <summary>
    /// Both HttpClients go to the same in-memory server and are made with disposeHandler false, so
    /// disposing either leaves the server usable. Inputs are cloned because the element has to stay
    /// readable after the JSON document it came from is gone.
    /// </summary>
    internal static CustomerForm Client(CustomerServer server, string? directory = null, List<(JsonElement Input, Rectangle Bounds)>? inputs = null,
        List<string>? notices = null, Func<Rectangle, int, int, Task<string>>? capture = null, bool resume = false) =>
        new(new ClientRuntime(new HttpClient(server, false), new HttpClient(server, false), capture ?? ((_, _, _) => Task.FromResult(Jpeg)),
            (input, bounds) => inputs?.Add((input.Clone(), bounds)), directory, text => notices?.Add(text)), resume) { Opacity = 0 };

    /// <summary>A client in support: the server offers a dashboard session, which it takes.</summary>
    internal static async Task<CustomerForm> Supporting(CustomerServer server, string? directory = null, List<(JsonElement Input, Rectangle Bounds)>? inputs = null, List<string>? notices = null, Func<Rectangle, int, int, Task<string>>? capture = null)
    {
        // One tick must be enough to take the offer: exactly one approve is expected right after
        // it.
        var form = Client(server, directory, inputs, notices, capture);
        server.Poll = CustomerServer.Offer("dashboard-auto");
        await form.TickAsync();
        Assert.Single(server.Bodies("client-approve"));
        return form;
    }

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control => Ui.Find(root, match);

    /// <summary>Raises Click as a mouse click does, also on a hidden window.</summary>
    internal static void Click(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    /// <summary>
    /// Lowercase hex, the same form as the sha256 values the client sends and the server compares.
    /// </summary>
    internal static string Hash(byte[] bytes) => string.Concat(SHA256.Create().ComputeHash(bytes).Select(value => value.ToString("x2")));

    /// <summary>
    /// A new folder per call, so tests never read each other's files.
    /// </summary>
    internal static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "customer-test-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void RegressionChecksPass() => Ui.Run(async () => Assert.Contains("Ending support restores the customer window", await CustomerForm.VerifyRuntime()));

    [Fact]
    public void LauncherEnablesWaitingNumbersAndAsksForTheChosenCounselor() => Ui.Run(async () =>
    {
        // Operator 2 waits but is busy and must stay disabled; number 3 is not listed at all and
        // so is never offered.
        using var server = new CustomerServer { Poll = new { status = (object?)null, operators = new object[] { new { number = 1, available = true }, new { number = 2, available = true, is_busy = true } } } };
        var form = Client(server);
        form.Show();
        var one = Find<CustomerNumberButton>(form, button => button.Text == "1");
        await Ui.Until(() => one.Enabled, "the waiting counselor was not offered");
        var two = Find<CustomerNumberButton>(form, button => button.Text == "2");
        Assert.True(two.Busy && !two.Enabled);
        Assert.False(Find<CustomerNumberButton>(form, button => button.Text == "3").Enabled);
        one.PerformClick();
        await Ui.Until(() => server.Bodies("client-request").Length == 1, "the chosen counselor was not asked for");
        Assert.Equal(1, server.Bodies("client-request")[0].GetProperty("number").GetInt32());
        Assert.Contains("1번 상담원의 연결을 기다리고 있습니다.", Find<Label>(form, label => label.Text.Contains("번 상담원")).Text);
        // The chosen number also has to reach the server in later polls, not only in the request.
        await Ui.Until(() => server.Bodies("poll").Last().GetProperty("number").GetInt32() == 1, "the poll did not carry the chosen number");
        form.Close();
    });

    [Fact]
    public void DashboardOfferFromTheOwnCompanyStartsSupportAndHidesTheLauncher() => Ui.Run(async () =>
    {
        using var server = new CustomerServer { Poll = CustomerServer.Offer("dashboard-auto") };
        using var form = Client(server);
        form.Show();
        await Ui.Until(() => server.Bodies("client-approve").Length == 1 && !form.Visible, "the dashboard offer did not start support");
        Assert.Equal(Sid, server.Bodies("client-approve")[0].GetProperty("sid").GetString());
        Assert.Equal("화면 공유 · 원격제어 중", Find<Label>(form, label => label.Text.StartsWith("화면 공유")).Text);
        await Ui.Until(() => server.Bodies("upload").Length > 0, "no frame was sent");
        Assert.All(server.Bodies("upload"), upload => Assert.Equal(Sid, upload.GetProperty("sid").GetString()));
        form.Close();
    });

    [Fact]
    public void OfferThatNeedsApprovalAsksAndNoRefusesIt() => Ui.Run(async () =>
    {
        using var server = new CustomerServer { Poll = CustomerServer.Offer("approval-required") };
        using var form = Client(server);
        string? prompt = null;
        // A modal message box keeps pumping messages, so this timer still ticks and can answer the
        // box while TickAsync is waiting for it.
        var poll = new System.Windows.Forms.Timer { Interval = 20 };
        poll.Tick += (_, _) =>
        {
            // Mono's message box is a form of its own with Yes and No buttons.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && open.GetType().Name == "MessageBoxForm") is not { } box) return;
            // Disposed first so that a later tick cannot find the same box and click it again.
            poll.Dispose();
            prompt = box.Text;
            Click(OperatorForm.Descendants(box).OfType<Button>().Single(button => button.Text is "No" or "아니요"));
        };
        poll.Start();
        await form.TickAsync();
        Assert.Equal(CustomerIdentity.DisplayName + " 원격지원 요청", prompt);
        Assert.Single(server.Bodies("client-reject"));
        Assert.Empty(server.Bodies("client-approve"));
        // After a refusal there is no session, so sending the screen must upload nothing.
        await form.SendScreenAsync();
        Assert.Empty(server.Bodies("upload"));
    });

    [Fact]
    public void ProxySettingsRefuseAManualEntryWithoutAServerAndKeepOneWithIt() => Ui.Run(() =>
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME: the saved file stays in a test folder.
        var folder = Folder();
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            using var window = new ClientProxyWindow();
            window.Show();
            var list = Find<TableLayoutPanel>(window, _ => true);
            ((ComboBox)list.GetControlFromPosition(1, 0)).SelectedIndex = 1;
            string? message = null;
            FeatureTests.Answer("OK", text => message = text);
            Click(Find<Button>(window, button => button.Text == "저장"));
            Assert.Equal("프록시 서버 이름 또는 IP를 입력해 주세요.", message);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // The spaces around the name are there to check that the saved server name is trimmed.
            list.GetControlFromPosition(1, 1).Text = " proxy.test ";
            ((NumericUpDown)list.GetControlFromPosition(1, 2)).Value = 3128;
            list.GetControlFromPosition(1, 3).Text = "kim";
            list.GetControlFromPosition(1, 4).Text = "secret";
            Click(Find<Button>(window, button => button.Text == "저장"));
            Assert.Equal(new ClientProxyOptions("manual", "proxy.test", 3128, "kim", "secret"), ClientProxyOptions.Load());
            var proxy = Assert.IsType<System.Net.WebProxy>(ClientProxyOptions.RelayProxy());
            Assert.Equal((new Uri("http://proxy.test:3128/"), "kim"), (proxy.Address, ((System.Net.NetworkCredential)proxy.Credentials!).UserName));
        }
        finally
        {
            // Restored in finally so that later tests see the real data folder even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.Delete(folder, true);
        }
        return Task.CompletedTask;
    });

    [Fact]
    public void FramesGoOverHttpWithoutARelayAndAStoppedSessionUploadsNothing() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        var pending = new TaskCompletionSource<string>();
        var captures = 0;
        // The second capture hangs on pending, so the second send is still capturing when the
        // session is reset below.
        using var form = Client(server, capture: (_, _, _) => ++captures == 2 ? pending.Task : Task.FromResult(Jpeg));
        server.Poll = CustomerServer.Offer("dashboard-auto");
        await form.TickAsync();
        await form.SendScreenAsync();
        // The relay is asked for once; the frame then goes over HTTP as a single upload.
        Assert.Single(server.Bodies("relay-ticket"));
        var upload = Assert.Single(server.Bodies("upload"));
        Assert.Equal((Jpeg, -1), (upload.GetProperty("jpeg").GetString(), upload.GetProperty("monitor").GetInt32()));
        var sending = form.SendScreenAsync();
        // The reset and tick happen while the capture is unfinished; once it completes, its frame
        // must not be uploaded because the session is gone.
        form.ResetLocal();
        await form.TickAsync();
        pending.SetResult(Jpeg);
        await sending;
        Assert.Single(server.Bodies("upload"));
    });

    [Fact]
    public void InputsUseTheMonitorBoundsAndStopWhileTheCustomerBlocksControl() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        var inputs = new List<(JsonElement Input, Rectangle Bounds)>();
        using var form = await Supporting(server, inputs: inputs);
        // The move is at the middle of monitor 0, and the handler must get the bounds of that same
        // screen.
        server.Poll = CustomerServer.Session(inputs: [new { type = "move", x = 0.5, y = 0.5, monitorIndex = 0 }]);
        await form.TickAsync();
        var (input, bounds) = Assert.Single(inputs);
        Assert.Equal("move", input.GetProperty("type").GetString());
        Assert.Equal(Screen.AllScreens[0].Bounds, bounds);
        var pause = Find<Button>(form, button => button.Text == "제어 차단");
        Click(pause);
        await Ui.Until(() => server.Bodies("client-feature").Any(body => body.GetProperty("kind").GetString() == "permissions"), "blocking control was not reported");
        Assert.Equal("제어 허용", pause.Text);
        // The poll still carries the same move, but with control blocked it must not be delivered
        // again.
        await form.TickAsync();
        Assert.Single(inputs);
    });

    [Fact]
    public void OperatorFileIsSavedAndAcknowledgedAndAWrongHashIsRefused() => Ui.Run(async () =>
    {
        var directory = Folder();
        var bytes = Encoding.UTF8.GetBytes("상담원이 보낸 파일");
        string good = new('3', 32), bad = new('4', 32);
        object Record(string id, string name, string sha256, string? target_id = null) => new { transfer_id = id, name, size = bytes.Length, sha256, version = 1, uploader = "operator", status = "ready", target_id };
        using var server = new CustomerServer { Download = bytes };
        using var form = await Supporting(server, directory);
        // The good file goes to a drop target; a full store gives up its oldest targets, not the newest.
        var dropped = Directory.CreateDirectory(Path.Combine(directory, "놓은 폴더")).FullName;
        var targets = (FileDropTargetStore)typeof(CustomerForm).GetField("dropTargets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        // Thirty-four targets are remembered; the good file names number 32, one of the newest, so
        // it has to outlive eviction of the oldest.
        for (var index = 0; index < 34; index++) targets.Remember(index.ToString("x48"), Sid, dropped);
        // The bad transfer declares a hash of all zeros, which the downloaded bytes cannot match.
        server.Poll = CustomerServer.Session(transfers: new Dictionary<string, object> { [good] = Record(good, "받은 파일.txt", Hash(bytes), 32.ToString("x48")), [bad] = Record(bad, "손상 파일.txt", new string('0', 64)) });
        await form.TickAsync();
        await Ui.Until(() => server.Bodies("client-file-get").Length == 2, "the transfers did not run");
        // The second download is refused after it arrives, so it gets a moment to be checked.
        await Task.Delay(300);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dropped, "받은 파일.txt")));
        // A file that fails its hash check is not left in the folder.
        Assert.False(File.Exists(Path.Combine(directory, "손상 파일.txt")));
        // Only the good transfer is acknowledged, and the acknowledgement gives the path where the
        // file was saved.
        var ack = Assert.Single(server.Bodies("client-file-ack"));
        Assert.Equal(good, ack.GetProperty("tid").GetString());
        Assert.Equal(Path.Combine(dropped, "받은 파일.txt"), ack.GetProperty("destination").GetString());
        Directory.Delete(directory, true);
    });

    [Fact]
    public void DroppedFileReachesTheOperatorInChunksWithItsHash() => Ui.Run(async () =>
    {
        var path = Path.Combine(Folder(), "고객 파일.bin");
        // The size is chosen so that the file goes in exactly two chunks, as the wait below
        // expects. The fixed seed keeps the content the same on every run.
        var bytes = new byte[200 * 1024 + 5];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        using var server = new CustomerServer();
        using var form = await Supporting(server);
        // Calls the form's drop handler directly, the same way a real file drop onto the form
        // would.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);
        await Ui.Until(() => server.Bodies("client-file-chunk").Length == 2, "the dropped file was not sent");
        var start = Assert.Single(server.Bodies("client-file-start"));
        Assert.Equal(("고객 파일.bin", bytes.Length, Hash(bytes)), (start.GetProperty("name").GetString(), start.GetProperty("size").GetInt32(), start.GetProperty("sha256").GetString()));
        // Joined in order, the chunks must give back the file byte for byte.
        Assert.Equal(bytes, server.Bodies("client-file-chunk").SelectMany(chunk => Convert.FromBase64String(chunk.GetProperty("data").GetString()!)).ToArray());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    });

    [Fact]
    public void ChatOpensOnTheOperatorsMessageAndSendsTheCustomersText() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        using var form = await Supporting(server);
        server.Poll = CustomerServer.Session(messages: [new { id = "m1", from = "operator", text = "안녕하세요, 상담원입니다." }]);
        await form.TickAsync();
        await form.TickAsync();
        var chat = Application.OpenForms.OfType<ChatWindow>().Single();
        Assert.Equal("상담원: 안녕하세요, 상담원입니다.", Find<TextBox>(chat, box => box.ReadOnly).Text);
        Find<TextBox>(chat, box => !box.ReadOnly).Text = "네, 도와주세요.";
        Find<Button>(chat, button => button.Text == "보내기").PerformClick();
        await Ui.Until(() => server.Bodies("client-chat").Length == 1, "the customer's text was not sent");
        Assert.Equal((Sid, "네, 도와주세요."), (server.Bodies("client-chat")[0].GetProperty("sid").GetString(), server.Bodies("client-chat")[0].GetProperty("text").GetString()));
        // Closed by the customer, it opens again for the operator's next message.
        chat.Close();
        server.Poll = CustomerServer.Session(messages: [new { id = "m2", from = "operator", text = "다시 연락드립니다." }]);
        await form.TickAsync();
        await form.TickAsync();
        chat = Application.OpenForms.OfType<ChatWindow>().Single();
        Assert.Equal("상담원: 다시 연락드립니다.", Find<TextBox>(chat, box => box.ReadOnly).Text);
        // Resetting the local session also disposes the open chat window.
        form.ResetLocal();
        Assert.True(chat.IsDisposed);
    });

    [Fact]
    public void StopButtonEndsSupportOnceAndStopsWaiting() => Ui.Run(async () =>
    {
        using var server = new CustomerServer { Poll = new { status = (object?)null, operators = new object[] { new { number = 1, available = true } } } };
        using var form = Client(server);
        form.Show();
        var one = Find<CustomerNumberButton>(form, button => button.Text == "1");
        await Ui.Until(() => one.Enabled, "the waiting counselor was not offered");
        one.PerformClick();
        server.Poll = CustomerServer.Offer("dashboard-auto");
        await Ui.Until(() => server.Bodies("client-approve").Length == 1 && !form.Visible, "support did not start");
        // After the stop the server offers nothing more, so the launcher stays up.
        server.Poll = new { status = (object?)null };
        Click(Find<Button>(form, button => button.Text == "지원 종료"));
        await Ui.Until(() => server.Bodies("client-disconnect").Length == 1, "stopping did not reach the server");
        Assert.True(form.Visible);
        Assert.Equal(Sid, server.Bodies("client-disconnect")[0].GetProperty("sid").GetString());
        // The dashboard asks again for customers that still wait, so the number is given up too.
        var polls = server.Bodies("poll").Length;
        await Ui.Until(() => server.Bodies("poll").Length > polls, "polling did not go on");
        Assert.Equal(0, server.Bodies("poll").Last().GetProperty("number").GetInt32());
        form.Close();
        // Closing the form after stopping must not send a second disconnect.
        Assert.Single(server.Bodies("client-disconnect"));
    });

    [Fact]
    public void OperatorCloseDisconnectsOnceShowsOneNoticeAndExits() => Ui.Run(async () =>
    {
        using var server = new CustomerServer();
        var notices = new List<string>();
        using var form = await Supporting(server, notices: notices);
        var closed = new TaskCompletionSource<bool>();
        form.FormClosed += (_, _) => closed.TrySetResult(true);
        // An exit for some other session id is ignored: no notice is shown and the client stays
        // open.
        server.Poll = new { customer_exit = new { reason = "operator-closed", session_id = new string('f', 48) } };
        await form.TickAsync();
        Assert.Empty(notices);
        server.Poll = new { customer_exit = new { reason = "operator-closed", session_id = Sid } };
        await form.TickAsync();
        await Ui.Until(() => closed.Task.IsCompleted, "the client did not exit");
        Assert.Equal(["원격연결이 종료되었습니다."], notices);
        // Exactly one disconnect and one notice are expected, even though an exit was delivered
        // twice.
        Assert.Single(server.Bodies("client-disconnect"));
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void ResumeStartTakesTheSavedSessionBackAndARefusedLeaseIsDropped() => Ui.Run(async () =>
    {
        var directory = Folder();
        var lease = Path.Combine(directory, "valsavel-test-resume-v2.bin");
        // The lease is saved protected for the current user, so only the same user can read it.
        void Save() => File.WriteAllBytes(lease, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new CustomerForm.ResumeLease(Sid, new string('e', 48), 1, CustomerIdentity.Account, false, "")), null, DataProtectionScope.CurrentUser));
        using var server = new CustomerServer();
        Save();
        using (var form = Client(server, directory, resume: true))
        {
            await form.TickAsync();
            var resume = Assert.Single(server.Bodies("client-resume"));
            Assert.Equal((Sid, new string('e', 48)), (resume.GetProperty("sid").GetString(), resume.GetProperty("resumeToken").GetString()));
            // A lease is used once: it is deleted as soon as the resume is sent.
            Assert.False(File.Exists(lease));
            await form.SendScreenAsync();
            Assert.Equal(Sid, server.Bodies("upload").Single().GetProperty("sid").GetString());
        }
        Save();
        // The second lease is refused with 403; the launcher must come back and the lease must
        // still be dropped.
        server.Failing["client-resume"] = System.Net.HttpStatusCode.Forbidden;
        using (var form = Client(server, directory, resume: true))
        {
            form.Show();
            await Ui.Until(() => server.Bodies("client-resume").Length == 2 && form.Visible, "a refused resume did not bring the launcher back");
            Assert.False(File.Exists(lease));
            form.Close();
        }
        // Without a saved lease there is nothing to resume: the first answered poll shows the launcher.
        var polls = server.Bodies("poll").Length;
        using (var form = Client(server, directory, resume: true))
        {
            form.Show();
            await Ui.Until(() => server.Bodies("poll").Length > polls && form.Visible, "a resume start without a lease stayed hidden");
            // The third start has no lease and sends no resume, so the count stays at 2.
            Assert.Equal(2, server.Bodies("client-resume").Length);
            form.Close();
        }
        Directory.Delete(directory, true);
    });
}
