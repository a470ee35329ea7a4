/*
 * Runs the operator manager window: a login panel that, after sign-in, gives way to a dashboard
 * grid of waiting numbers, plus a tray icon and modal report windows. SignIn builds a candidate
 * OperatorApi through createApi and stores it in api only after Login succeeds and no close has
 * begun. SetWaiting, ShowHistory and ShowCounselorStatus each return early while api is null.
 * Closing runs in two passes: FormClosing cancels the first close, awaits EndLogin, then sets
 * exitRequested and closes again. The closePending flag makes SignIn and SetWaiting stand down
 * while that is in progress.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace RemoteSupport2528;

sealed partial class OperatorForm : Form
{
    /// <summary>
    /// Awaits RefreshCustomers before reading recentAudit, then shows one modal row per audit item;
    /// without a login it only sets the status message.
    /// </summary>
    async Task ShowHistory()
    {
        if (api is null) { message.Text = "로그인 후 지원 이력을 확인할 수 있습니다."; return; }
        await RefreshCustomers();
        using var report = new OperatorReportWindow("최근 원격지원 이력", ["시각", "활동", "고객 ID"], recentAudit.Select(item =>
        {
            // The "time" value is Unix seconds shown in local time, so 0 appears as 1970-01-01
            // 00:00:00 moved by the local offset. The activity text uses "event", falls back to
            // "message", and is empty when neither exists.
            string[] row = [DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("time").GetInt64()).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                item.TryGetProperty("event", out JsonElement eventName) ? eventName.GetString() ?? "" : item.TryGetProperty("message", out JsonElement messageName) ? messageName.GetString() ?? "" : "",
                item.TryGetProperty("device", out JsonElement device) ? device.ToString() : ""];
            return row;
        }).ToArray());
        report.ShowDialog(this);
    }

    /// <summary>
    /// Queries "public-operators" for the current account, escaped for the query string. Any
    /// failure, from the call or from a missing "operators", "number" or "active" property, ends up
    /// as text in the status message.
    /// </summary>
    async Task ShowCounselorStatus()
    {
        if (api is null) { message.Text = "로그인 후 상담원 접속상태를 확인할 수 있습니다."; return; }
        try
        {
            JsonElement result = await api.Call("public-operators&account=" + Uri.EscapeDataString(api.Account));
            using var report = new OperatorReportWindow("상담원 접속상태 · " + api.Account.ToUpperInvariant(),
                ["번호", "접속상태"], result.GetProperty("operators").EnumerateArray().Select(item => new[]
                {
                    item.GetProperty("number").ToString(), item.GetProperty("active").GetBoolean() ? "원격지원 대기 중" : "대기 꺼짐"
                }).ToArray());
            report.ShowDialog(this);
        }
        catch (Exception exception) { message.Text = exception.Message; }
    }

    /// <summary>
    /// Reads the assembly's "SupportAccount" metadata and returns it only when
    /// CustomerIdentity.Valid accepts it, otherwise null; the constructor uses a non-null value to
    /// fill in and lock the username box.
    /// </summary>
    internal static string? BundledCompany
    {
        get
        {
            string? value = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(item => item.Key == "SupportAccount")?.Value;
            return CustomerIdentity.Valid(value) ? value : null;
        }
    }

    public OperatorForm() : this(false) { }
    /// <summary>
    /// In testing mode savedLogin is a fresh temp file named with a GUID, and the tray icon,
    /// LoadLogin and the session-switch hook are skipped. apiFactory lets the caller supply the
    /// OperatorApi; by default one is built with a null argument.
    /// </summary>
    internal OperatorForm(bool testing, Func<OperatorApi>? apiFactory = null)
    {
        testingMode = testing;
        createApi = apiFactory ?? (() => new OperatorApi(null));
        if (testing) savedLogin = Path.Combine(Path.GetTempPath(), "valsavel-agent-test-login-" + Guid.NewGuid().ToString("N") + ".bin");
        // Layout stays suspended until the ResumeLayout and PerformLayout calls at the end of the
        // constructor, so all control setup is laid out in one pass.
        SuspendLayout();
        Icon = AppIcons.Agent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = "valsavel · 원격지원 매니저";
        ClientSize = new Size(760, 660);
        MinimumSize = new Size(720, 620);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Malgun Gothic", 10F);
        BackColor = Color.FromArgb(245, 248, 253);
        var header = new OperatorBrandPanel { Dock = DockStyle.Top, Height = 132 };
        loginPanel.Padding = new Padding(80, 30, 80, 20);
        loginPanel.BackColor = Color.White;
        // The seven auto-size rows match the seven controls placed at rows 0 to 6 below.
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 7 };
        for (int i = 0; i < 7; i++) { fields.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
        loginPanel.AutoScroll = true;
        username.Margin = password.Margin = new Padding(0, 8, 0, 14);
        login.Margin = new Padding(0, 12, 0, 6);
        login.MinimumSize = new Size(0, 50);
        username.Font = password.Font = new Font("Segoe UI", 13F);
        username.BorderStyle = password.BorderStyle = BorderStyle.FixedSingle;
        login.FlatAppearance.BorderSize = 0;
        login.Font = new Font("Malgun Gothic", 11F, FontStyle.Bold);
        login.BackColor = Color.FromArgb(37, 99, 235);
        remember.ForeColor = Color.FromArgb(100, 116, 139);
        fields.Controls.Add(new Label { Text = "아이디", AutoSize = true }, 0, 0);
        fields.Controls.Add(username, 0, 1);
        fields.Controls.Add(new Label { Text = "비밀번호", AutoSize = true }, 0, 2);
        fields.Controls.Add(password, 0, 3);
        fields.Controls.Add(remember, 0, 4);
        fields.Controls.Add(login, 0, 5);
        fields.Controls.Add(new Label { Text = "로그인 후 상담원 번호를 하나씩 추가하세요.\n고객이 접속하면 원격 화면이 별도 창으로 열립니다.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, Padding = new Padding(0, 18, 0, 0) }, 0, 6);
        loginPanel.Controls.Add(fields);
        // Number and code columns get relative fill weights of 20 and 55; the other two keep the
        // default.
        grid.Columns.Add("number", "번호"); grid.Columns[0].FillWeight = 20;
        grid.Columns.Add("status", "접속 상태");
        grid.Columns.Add("code", "접속코드"); grid.Columns[2].FillWeight = 55;
        grid.Columns.Add("customer", "고객 PC");
        grid.RowTemplate.Height = 48;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersHeight = 44;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(235, 241, 251), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Malgun Gothic", 10F, FontStyle.Bold), Padding = new Padding(12, 0, 0, 0) };
        grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.White, ForeColor = Color.FromArgb(30, 41, 59), SelectionBackColor = Color.FromArgb(226, 236, 255), SelectionForeColor = Color.FromArgb(29, 78, 216), Padding = new Padding(12, 0, 0, 0), Font = new Font("Malgun Gothic", 11F) };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 255);
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(237, 242, 248);
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        identity.ForeColor = Color.FromArgb(51, 65, 85);
        identity.Font = new Font("Malgun Gothic", 11F);
        identity.Padding = new Padding(0, 2, 0, 12);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(0, 15, 0, 0), WrapContents = true };
        // Waiting numbers offered are 1 to 15; index 0 selects 1.
        foreach (int value in Enumerable.Range(1, 15)) number.Items.Add(value);
        number.SelectedIndex = 0;
        var addWaiting = new Button { Text = "대기 추가", AutoSize = true };
        var cancelWaiting = new Button { Text = "대기 취소", AutoSize = true };
        var background = new Button { Text = "백그라운드", AutoSize = true };
        var copyCode = new Button { Text = "코드 복사", AutoSize = true };
        copyCode.Click += (_, _) =>
        {
            // Copies only when the selected row's code cell holds a string of exactly six
            // characters; any other value does nothing.
            string? code = grid.CurrentRow?.Cells["code"].Value as string;
            if (code is not null && code.Length == 6)
            {
                Clipboard.SetText(code);
                message.Text = "접속코드를 복사했습니다. 고객에게 안내해 주세요.";
            }
        };
        foreach (Button button in new[] { addWaiting, cancelWaiting, copyCode, background })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(217, 226, 239);
            button.BackColor = Color.White;
            button.ForeColor = Color.FromArgb(51, 65, 85);
            button.Padding = new Padding(12, 5, 12, 5);
            button.Margin = new Padding(6, 0, 0, 0);
        }
        addWaiting.BackColor = Color.FromArgb(37, 99, 235);
        addWaiting.ForeColor = Color.White;
        addWaiting.FlatAppearance.BorderSize = 0;
        message.BackColor = Color.FromArgb(237, 242, 250);
        message.ForeColor = Color.FromArgb(71, 85, 105);
        message.Height = 48;
        actions.Controls.AddRange(new Control[] { number, addWaiting, cancelWaiting, copyCode, background });
        dashboard.Controls.Add(grid);
        dashboard.Controls.Add(identity);
        dashboard.Controls.Add(actions);
        // WinForms docks from the back of the z-order, which here is the last control added, so
        // the header takes its edge first.
        Controls.Add(loginPanel);
        Controls.Add(dashboard);
        Controls.Add(message);
        Controls.Add(header);
        if (!testing)
        {
            ContextMenuStrip trayMenu = new();
            trayMenu.Items.Add("관리 창 열기", null, (_, _) => RestoreManager());
            trayMenu.Items.Add("종료", null, (_, _) => Close());
            tray = new NotifyIcon { Icon = AppIcons.Agent, Text = "valsavel 상담원 관리", ContextMenuStrip = trayMenu, Visible = true };
            tray.DoubleClick += (_, _) => RestoreManager();
        }
        login.Click += async (_, _) => await SignIn();
        // SuppressKeyPress keeps Enter from reaching the text box after it starts SignIn.
        password.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SignIn(); } };
        addWaiting.Click += async (_, _) => await SetWaiting((int)number.SelectedItem!, true);
        // Cancelling needs an int Tag on the current row; a row without one is ignored.
        cancelWaiting.Click += async (_, _) => { if (grid.CurrentRow?.Tag is int id) await SetWaiting(id, false); };
        background.Click += (_, _) => Hide();
        grid.CellDoubleClick += (_, _) =>
        {
            // The customer cell's Tag is the key into viewers; that customer's open viewer is
            // shown and brought forward.
            string? id = grid.CurrentRow?.Cells["customer"].Tag as string;
            if (id is not null && viewers.TryGetValue(id, out RemoteViewerForm? viewer)) { viewer.Show(); viewer.Activate(); }
        };
        timer.Tick += async (_, _) => await RefreshCustomers();
        // Minimizing hides the window to the tray only while logged in.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized && api is not null) Hide(); };
        // The first close is cancelled so EndLogin can finish; closePending drops repeated close
        // attempts meanwhile. exitRequested then lets the second Close through.
        FormClosing += async (_, close) =>
        {
            if (exitRequested) return;
            close.Cancel = true;
            if (closePending) return;
            closePending = true;
            Enabled = false;
            message.Text = "대기 번호를 끄고 종료하는 중입니다.";
            await EndLogin();
            exitRequested = true;
            if (!IsDisposed) Close();
        };
        // Releases the timer, the tray icon and the active api once the form is gone.
        FormClosed += (_, _) => { timer.Dispose(); tray?.Dispose(); api?.Dispose(); };
        if (!testing) LoadLogin();
        string? bundledAccount = BundledCompany;
        if (bundledAccount is not null)
        {
            username.Text = bundledAccount;
            username.ReadOnly = true;
        }
        message.Text = "valsavel.co.kr · 로그인 후 대기 번호를 켜 주세요.";
        if (!testing)
        {
            // Only reconnect and unlock reasons matter. SystemEvents raises this event off the UI
            // thread, so the work is marshalled with BeginInvoke. The InvalidOperationException
            // catch covers a handle destroyed between the check and the call.
            SessionSwitchEventHandler onSession = (_, e) =>
            {
                if (e.Reason is not (SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect or SessionSwitchReason.SessionUnlock)) return;
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(() => { RestoreManagerLayout(); _ = RefreshCustomers(); });
                }
                catch (InvalidOperationException) { }
            };
            SystemEvents.SessionSwitch += onSession;
            // SystemEvents is static, so the handler is removed on close; otherwise the event
            // would keep a reference to the closed form.
            FormClosed += (_, _) => SystemEvents.SessionSwitch -= onSession;
        }
        ApplyReferenceManagerLayout();
        OperatorTypography.Apply(this);
        // The status column gets a smaller 8.5 font, set after the form-wide typography pass.
        grid.Columns["status"]!.DefaultCellStyle.Font = OperatorTypography.Create(8.5F, FontStyle.Regular);
        if (tray?.ContextMenuStrip is { } trayStrip) OperatorTypography.Apply(trayStrip);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Clears the size limits, shows the window and lays it out, then queues a second layout pass
    /// for after the window has finished showing.
    /// </summary>
    void RestoreManager()
    {
        if (IsDisposed) return;
        MinimumSize = MaximumSize = Size.Empty;
        Show(); WindowState = FormWindowState.Normal; RestoreManagerLayout();
        if (IsHandleCreated) BeginInvoke(() => { if (!IsDisposed && Visible) RestoreManagerLayout(); });
        BringToFront(); Activate();
    }

    /// <summary>
    /// Expects a DPAPI-protected JSON array of username then password for the current Windows user.
    /// Any failure, such as a corrupt file, another user's data or a short array, is ignored and
    /// leaves the fields as they were.
    /// </summary>
    void LoadLogin()
    {
        try
        {
            if (!File.Exists(savedLogin)) return;
            var login = JsonSerializer.Deserialize<string[]>(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(savedLogin), null, System.Security.Cryptography.DataProtectionScope.CurrentUser))!;
            username.Text = login[0]; password.Text = login[1]; remember.Checked = true;
        }
        catch { }
    }

    async Task SignIn()
    {
        // The button's Enabled state serves as a re-entrancy guard, so Enter and the button cannot
        // start two logins at once.
        if (!login.Enabled) return;
        login.Enabled = false;
        message.Text = "로그인 중...";
        OperatorApi candidate = createApi();
        try
        {
            await candidate.Login(username.Text.Trim(), password.Text);
            // If closing began while Login was awaited, the new session is logged out and disposed
            // rather than kept.
            if (closePending || IsDisposed)
            {
                try { await candidate.Call("logout", new { }); } catch { }
                candidate.Dispose();
                return;
            }
            api = candidate;
            // When remember is checked, the trimmed username and the password are saved encrypted
            // for the current user; when unchecked, any earlier saved file is deleted.
            if (remember.Checked)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savedLogin)!);
                File.WriteAllBytes(savedLogin, System.Security.Cryptography.ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new[] { username.Text.Trim(), password.Text }), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            else if (File.Exists(savedLogin)) File.Delete(savedLogin);
            password.Clear();
            loginPanel.Visible = false; dashboard.Visible = true;
            UpdateOperatorIdentity();
            // The timer starts only if the form is still open after the claim; the message names
            // the claimed number when there is one.
            int? claimedNumber = await ClaimNextWaiting();
            if (!IsDisposed && !closePending)
            {
                timer.Start();
                if (claimedNumber is int claimed) message.Text = $"{claimed}번 상담원 대기 중 · X 버튼으로 종료하면 대기 번호도 꺼집니다.";
            }
        }
        catch (Exception exception) { if (ReferenceEquals(api, candidate)) api = null; candidate.Dispose(); message.Text = exception.Message; }
        finally { if (!IsDisposed) login.Enabled = true; }
    }

    /// <summary>
    /// Returns true when the server call completes while the same api is still current; returns
    /// false when not logged in, ending, closing, superseded or failed.
    /// </summary>
    async Task<bool> SetWaiting(int selectedNumber, bool enabled)
    {
        if (api is null || ending || closePending) return false;
        try
        {
            // api is captured before the await so a result that comes back after the session has
            // been replaced is discarded.
            OperatorApi current = api;
            JsonElement result = await current.Call("waiting-set", new { number = selectedNumber, active = enabled, exclusive = true, replace = true });
            if (current != api || IsDisposed || closePending) return false;
            // Turning a number off when the reply lists no remaining numbers closes the form,
            // which goes through the two-pass FormClosing flow.
            if (!enabled && result.TryGetProperty("operator", out JsonElement operatorInfo) && operatorInfo.TryGetProperty("numbers", out JsonElement numbers) && numbers.GetArrayLength() == 0)
            {
                Close();
                return true;
            }
            await RefreshCustomers();
            return true;
        }
        catch (Exception exception) { if (!IsDisposed) message.Text = exception.Message; return false; }
    }
}
