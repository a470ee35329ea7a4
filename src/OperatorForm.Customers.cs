/*
 * Keeps the operator dashboard in step with the server and turns each online customer session into
 * its own RemoteViewerForm window. RefreshCustomers reads the "list" action, rebuilds one grid row
 * per enabled waiting number, and opens, reopens or closes viewers. Three maps carry decisions
 * from one refresh to the next: viewers holds the open windows, rebootViewers holds sessions
 * closed for a restart, and manuallyEndedSessions holds sessions the operator ended. EndLogin
 * clears all of that state, and FormClosing awaits it before the window really closes. Waiting
 * numbers are claimed through "waiting-set", either by letting the server assign one or by a
 * picker dialog.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace RemoteSupport2528;

internal sealed partial class OperatorForm : Form
{
    private async Task RefreshCustomers()
    {
        // The refreshing flag stops overlapping refreshes from timer, button and session events,
        // and the finally block always clears it. A refresh is also skipped while logged out or
        // during EndLogin.
        if (api is null || refreshing || ending) return;

        refreshing = true;
        // Snapshot of the client. After every await, current != api shows that a logout or new
        // login has replaced it, and the rest of the results is then thrown away.
        var current = api;
        try
        {
            var unauthorized = false;
            try
            {
                var result = await current.Call("list");
                if (current != api || ending || IsDisposed) return;
                // Viewers are handed the client that just answered, so they keep using the same
                // authentication.
                foreach (var viewer in viewers.Values.ToArray()) viewer.RefreshAuthentication(current);
                var op = result.GetProperty("operator");
                // A missing "numbers" property means no enabled numbers, not an error.
                enabledNumbers = op.TryGetProperty("numbers", out var numbers) ? numbers.EnumerateArray().Select(n => n.GetInt32()).ToArray() : [];
                // Clone detaches each element from the parsed response, so the elements stay
                // usable after later awaits.
                var customers = result.GetProperty("devices").EnumerateArray().Select(d => d.Clone()).ToArray();
                recentAudit = result.TryGetProperty("audit", out var audit) ? audit.EnumerateArray().Select(item => item.Clone()).ToArray() : [];
                // Remembers the selected row's waiting number so the same row can be reselected
                // after the grid is rebuilt.
                var selectedWaiting = grid.CurrentRow?.Tag as int?;
                grid.Rows.Clear();
                foreach (var n in enabledNumbers)
                {
                    // A customer belongs to row n if it asked for this operator under number n and
                    // is online or restarting. A restarting device may report offline but still
                    // keeps its row.
                    var mineOnline = customers.Where(d => d.GetProperty("requestedForMe").GetBoolean() && d.GetProperty("preferredNumber").GetInt32() == n &&
                        (d.GetProperty("online").GetBoolean() || d.GetProperty("status").GetString() == "restarting")).ToArray();
                    // Codes are keyed by the number as a string, for example "3". A missing map, a
                    // missing key or a null value all give an empty code.
                    string code = op.TryGetProperty("codes", out var codes) && codes.ValueKind == JsonValueKind.Object
                        && codes.TryGetProperty(n.ToString(), out var value) ? value.GetString() ?? "" : "";
                    // The status label follows a priority: restarting wins over active, and active
                    // wins over waiting.
                    var status = mineOnline.Any(d => d.GetProperty("status").GetString() == "restarting") ? "재부팅 중"
                               : mineOnline.Any(d => d.GetProperty("status").GetString() == "active") ? "원격지원 중"
                               : "원격지원 대기 중";
                    var row = grid.Rows.Add(n, status, code, string.Join(", ", mineOnline.Select(d => d.GetProperty("name").GetString())));
                    grid.Rows[row].Tag = n;

                    var active = mineOnline.Any(d => d.GetProperty("status").GetString() == "active" || d.GetProperty("status").GetString() == "restarting");
                    grid.Rows[row].DefaultCellStyle.ForeColor = active ? Color.FromArgb(215, 57, 77) : Color.FromArgb(38, 101, 232);
                    // Only the first matching customer's id goes into the cell tag, and
                    // Grid_RowEnter uses it to bring that viewer forward.
                    if (mineOnline.Length > 0) grid.Rows[row].Cells["customer"].Tag = mineOnline[0].GetProperty("id").GetString();
                    if (selectedWaiting == n) grid.CurrentCell = grid.Rows[row].Cells[0];
                }
                // Second pass over every device, deciding whether to open, skip or close a viewer.
                foreach (var customer in customers)
                {
                    var id = customer.GetProperty("id").GetString()!;
                    var status = customer.GetProperty("status").GetString()!;
                    var currentSid = customer.TryGetProperty("sid", out var sidProperty) && sidProperty.ValueKind == JsonValueKind.String
                        ? sidProperty.GetString() : null;
                    // manuallyEndedSessions maps a device id to the session id the operator ended.
                    // While the server still reports that same sid, "stop" is sent again. A 403,
                    // 404 or 409 reply counts as already stopped, and either way no viewer opens.
                    if (manuallyEndedSessions.TryGetValue(id, out var closedSid))
                    {
                        if (currentSid == closedSid)
                        {
                            try
                            {
                                await current.Call("stop", new { id, sid = closedSid });
                                continue;
                            }
                            catch (ApiRequestException error) when (error.StatusCode is 403 or 404 or 409)
                            {
                                continue;
                            }
                        }
                        // The sid has changed, but the device is idle and still requested for this
                        // operator. The entry is kept so the next check does not auto-reconnect
                        // it. In any other state the entry is dropped and the device is treated
                        // normally.
                        if (status == "idle" && customer.GetProperty("requestedForMe").GetBoolean()) continue;
                        manuallyEndedSessions.Remove(id);
                    }
                    // A viewer the operator is closing is not replaced or touched.
                    if (viewers.TryGetValue(id, out var manualViewer) && manualViewer.ManualCloseRequested) continue;

                    if (status == "restarting")
                    {
                        // Closing for restart makes that viewer's FormClosed handler record the
                        // sid in rebootViewers, so the reopened window after the reboot can carry
                        // the confirmation.
                        if (viewers.TryGetValue(id, out var restartingViewer)) restartingViewer.CloseForRestart();
                        continue;
                    }
                    // Offline devices, and devices that already have a viewer, need nothing more.
                    if (!customer.GetProperty("online").GetBoolean() || viewers.ContainsKey(id)) continue;
                    string? sid = customer.TryGetProperty("sid", out sidProperty) && sidProperty.ValueKind == JsonValueKind.String
                        ? sidProperty.GetString() : null;
                    // An idle device waiting on one of this operator's enabled numbers gets a
                    // fresh session through "request", and the returned sid replaces the listed
                    // one.
                    if (status == "idle" && customer.GetProperty("requestedForMe").GetBoolean() && enabledNumbers.Contains(customer.GetProperty("preferredNumber").GetInt32()))
                    {
                        var reconnect = await current.Call("request", new { id });
                        sid = reconnect.GetProperty("sid").GetString();
                    }
                    // The "request" await may have crossed a logout, so the client is checked
                    // again.
                    if (sid is null || current != api || ending) continue;
                    // The earlier confirmation carries over only when the restart was for the same
                    // sid. The entry is removed either way, so it is used at most once.
                    var confirmedReboot = rebootViewers.TryGetValue(id, out var previousReboot) &&
                        previousReboot.Sid == sid && previousReboot.Confirmed;
                    rebootViewers.Remove(id);
                    var viewer = new RemoteViewerForm(current, id, sid, customer.GetProperty("name").GetString(), !testingMode, confirmedReboot);
                    // In testing mode the viewer is created invisible and out of the taskbar.
                    if (testingMode)
                    {
                        viewer.Opacity = 0;
                        viewer.ShowInTaskbar = false;
                    }
                    // Recording the sid here makes later refreshes stop the session instead of
                    // reopening it.
                    viewer.SupportEndRequested += () => { manuallyEndedSessions[id] = sid; rebootViewers.Remove(id); };
                    viewers[id] = viewer;
                    viewer.FormClosed += (_, _) =>
                    {
                        // A restart close is remembered only if the operator had not ended the
                        // session. The viewer is removed from the map only if it is still the
                        // stored instance, because a newer viewer for the same id may already have
                        // replaced it.
                        if (viewer.ClosedForRestart && !manuallyEndedSessions.ContainsKey(id)) rebootViewers[id] = (sid, viewer.HasConfirmedConnection);
                        if (viewers.TryGetValue(id, out var storedViewer) && storedViewer == viewer) viewers.Remove(id);
                    };
                    viewer.Show();
                }
                if (enabledNumbers.Length > 0)
                {
                    // Preselects the lowest free number in 1..15. For enabled {1,2,4} it picks 3.
                    // If all 15 are taken, FirstOrDefault gives 0 and the selection stays as it
                    // was.
                    var next = Enumerable.Range(1, 15).FirstOrDefault(n => !enabledNumbers.Contains(n));
                    if (next > 0) number.SelectedItem = next;
                }
                message.Text = $"대기 {enabledNumbers.Length}개 · 원격 화면 {viewers.Count}개 · 연결되면 새 창으로 자동 열림";
            }
            catch (ApiRequestException error) when (error.StatusCode == 401)
            {
                unauthorized = true;
            }
            catch (Exception error)
            {
                message.Text = "연결 확인 중: " + error.Message;
            }
            // On 401 the login is renewed and each previously enabled number is turned back on.
            // Each "waiting-set" is first sent without on. A 409 reply leads to a second call that
            // also sends on = true.
            if (unauthorized)
            {
                try
                {
                    // Copied before the await so the list being re-enabled is the one that was
                    // known when the 401 arrived.
                    var waiting = enabledNumbers.ToArray();
                    if (await current.RenewLogin() && current == api && !ending && !closePending && !IsDisposed)
                    {
                        foreach (var n in waiting)
                        {
                            try { await current.Call("waiting-set", new { number = n, code = true, turbo = true, screenShare = true }); }
                            catch (ApiRequestException error) when (error.StatusCode == 409)
                            { await current.Call("waiting-set", new { number = n, on = true, code = true, turbo = true, screenShare = true }); }
                        }
                        message.Text = "로그인 연결을 복구했습니다.";
                        return;
                    }
                    if (current == api && !IsDisposed) message.Text = "로그인 연결을 다시 확인하고 있습니다. 계정 정보가 변경됐다면 프로그램을 종료한 뒤 다시 로그인해 주세요.";
                }
                catch (Exception error)
                {
                    if (!IsDisposed) message.Text = "로그인 연결 재확인 중: " + error.Message;
                }
            }
        }
        finally
        {
            refreshing = false;
        }
    }

    private async Task EndLogin()
    {
        // A second caller during logout waits for the first to finish instead of running teardown
        // twice.
        if (ending)
        {
            if (logoutCompletion is not null) await logoutCompletion.Task;
            return;
        }
        ending = true;
        // RunContinuationsAsynchronously keeps waiting callers from running inline inside
        // TrySetResult.
        logoutCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        timer.Stop();
        var current = api;
        // api is cleared before the await, so every stale-client check elsewhere fails from this
        // point on.
        api = null;
        try
        {
            if (current is not null)
            {
                // The logout call is limited to three seconds. Any failure is only recorded, and
                // the teardown below still runs.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try { await current.Call("logout", new { }, timeout.Token); }
                catch (Exception error) { ClientDiagnostics.Record("operator-logout", error); }
            }
        }
        finally
        {
            // Teardown runs whether or not logout succeeded. Viewers are closed from a copy
            // because their FormClosed handlers remove themselves from the map.
            foreach (var viewer in viewers.Values.ToArray()) viewer.CloseAfterLogout();
            viewers.Clear();
            rebootViewers.Clear();
            manuallyEndedSessions.Clear();
            current?.Dispose();
            if (!IsDisposed)
            {
                grid.Rows.Clear();
                dashboard.Visible = false;
                loginPanel.Visible = true;
            }
            enabledNumbers = [];
            // ending is cleared and waiters are released only after all state has been reset.
            ending = false;
            logoutCompletion.TrySetResult();
        }
    }

    internal static OperatorForm CreatePreview(bool dashboard)
    {
        // Builds a form backed by SyntheticOperatorServer rather than a real server. The synthetic
        // server is disposed when the form closes.
        var synthetic = new SyntheticOperatorServer();
        synthetic.ReleaseLogout.TrySetResult();
        var form = new OperatorForm(true);
        form.managerTitle.Text += " · 미리보기";
        form.FormClosed += (_, _) => synthetic.Dispose();
        if (dashboard)
        {
            // In dashboard mode, once the form is shown it logs in to the synthetic server,
            // switches to the dashboard and runs one refresh.
            form.Shown += async (_, _) =>
            {
                form.api = new OperatorApi(synthetic);
                await form.api.Login("dnds", "synthetic");
                form.username.Text = "dnds";
                form.loginPanel.Visible = false;
                form.dashboard.Visible = true;
                form.UpdateOperatorIdentity();
                await form.RefreshCustomers();
            };
        }
        return form;
    }

    private async Task<HashSet<int>> UnavailableWaiting(OperatorApi current)
    {
        // The account is escaped before being added to the query string.
        var available = await current.Call("public-operators&account=" + Uri.EscapeDataString(current.Account));
        // Blocked numbers are those that any operator has marked active, plus this operator's own
        // enabled numbers.
        var result = available.GetProperty("operators").EnumerateArray()
            .Where(item => item.GetProperty("active").GetBoolean())
            .Select(item => item.GetProperty("number").GetInt32()).ToHashSet();
        result.UnionWith(enabledNumbers);
        return result;
    }

    private async Task<int?> ClaimNextWaiting()
    {
        var current = api;
        if (current is null || ending || closePending) return null;
        try
        {
            // The request always sends number = 1, and the number actually granted is read from
            // the reply.
            var result = await current.Call("waiting-set", new { number = 1, on = true, code = true, turbo = true, screenShare = true });
            if (current != api || IsDisposed || ending || closePending) return null;
            var assigned = result.GetProperty("operator").GetProperty("number").GetInt32();
            // A number outside 1..15 is rejected before it reaches the number selector.
            if (assigned is < 1 or > 15) throw new InvalidOperationException("서버가 올바르지 않은 상담원 번호를 반환했습니다.");
            number.SelectedItem = assigned;
            await RefreshCustomers();
            return assigned;
        }
        catch (Exception error)
        {
            if (!IsDisposed) message.Text = error.Message;
            return null;
        }
    }

    private async Task AddNextWaiting()
    {
        var current = api;
        // waitingActionBusy stops double clicks on this button and the picker from running two
        // claims at once.
        if (current is null || ending || closePending || waitingActionBusy) return;
        waitingActionBusy = true;
        try
        {
            HashSet<int> blocked;
            try
            {
                blocked = await UnavailableWaiting(current);
                if (current != api || IsDisposed || ending || closePending) return;
                // Only asks the server to assign a number when at least one of 1..15 is not
                // blocked.
                if (!Enumerable.Range(1, 15).Any(n => !blocked.Contains(n)))
                {
                    message.Text = "추가할 수 있는 대기 번호가 없습니다.";
                    return;
                }
                await ClaimNextWaiting();
            }
            catch (Exception error)
            {
                if (!IsDisposed) message.Text = error.Message;
            }
        }
        finally
        {
            waitingActionBusy = false;
        }
    }

    private async Task ShowWaitingPicker(Control anchor)
    {
        var current = api;
        if (current is null || ending || closePending || waitingActionBusy) return;
        waitingActionBusy = true;
        try
        {
            var blocked = await UnavailableWaiting(current);
            if (current != api || IsDisposed || ending || closePending) return;
            using var picker = new OperatorWaitingPicker(blocked);
            picker.StartPosition = FormStartPosition.Manual;
            // The picker is positioned on Shown, when its final size is known, next to the anchor
            // control and kept inside the screen work area.
            picker.Shown += (_, _) =>
            {
                var workArea = Screen.FromControl(anchor).WorkingArea;
                picker.Location = OperatorWaitingPicker.AnchoredLocation(
                    anchor.RectangleToScreen(anchor.ClientRectangle), picker.Size, workArea);
            };
            // The result is applied only if the same login is still active after the dialog
            // closes.
            if (picker.ShowDialog(this) == DialogResult.OK && current == api && !ending && !closePending)
            {
                number.SelectedItem = picker.SelectedNumber;
                await SetWaiting(picker.SelectedNumber, true);
            }
        }
        catch (Exception error)
        {
            if (!IsDisposed) message.Text = error.Message;
        }
        finally
        {
            waitingActionBusy = false;
        }
    }

    // Logical-to-pixel outer margins.
    private static Padding Pad(Padding p, float dpi) => new(
        (int)Math.Round(p.Left * dpi), (int)Math.Round(p.Top * dpi),
        (int)Math.Round(p.Right * dpi), (int)Math.Round(p.Bottom * dpi));

    internal static Button SoftButton(string text, Func<Task> run, bool primary = false)
    {
        var button = new OperatorSoftButton
        {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 0, 0, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(0, 131, 185) : Color.White,
            ForeColor = primary ? Color.White : Color.FromArgb(50, 68, 84),
            Font = new Font("Malgun Gothic", 10)
        };
        // The button stays disabled while run is in progress, so a second click cannot start it
        // again. It is re-enabled only if it still exists.
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try { await run(); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
        return button;
    }

    private void CopyCode_Click(object? _, EventArgs __)
    {
        var code = grid.CurrentRow?.Cells["code"].Value as string;
        // Only a six-character code is copied. An empty code or a row without one does nothing.
        if (code is { Length: 6 }) { Clipboard.SetText(code); message.Text = "접속코드를 복사했습니다. 고객에게 안내해 주세요."; }
    }

    private void ShowManager_Click(object? _, EventArgs __) => RestoreManager();

    private void Exit_Click(object? _, EventArgs __) => Close();

    private void Tray_DoubleClick(object? _, EventArgs __) => RestoreManager();

    private async void Login_Click(object? _, EventArgs __) => await SignIn();

    private async void Window_KeyDown(object? _, KeyEventArgs e)
    {
        // SuppressKeyPress stops the Enter key from also reaching the focused control.
        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SignIn(); }
    }

    private async void AddWaiting_Click(object? _, EventArgs __) => await SetWaiting((int)number.SelectedItem!, true);

    private async void StopWaiting_Click(object? _, EventArgs __)
    {
        // The row tag holds the waiting number set during RefreshCustomers.
        if (grid.CurrentRow?.Tag is int n) await SetWaiting(n, false);
    }

    private void HideManager_Click(object? _, EventArgs __) => Hide();

    private void Grid_RowEnter(object? _, DataGridViewCellEventArgs e)
    {
        // The current row is still the previous one while the row is entered.
        if (grid.Rows[e.RowIndex].Cells["customer"].Tag is string id && viewers.TryGetValue(id, out var viewer))
        {
            // Show is needed before Activate because the viewer may be hidden.
            viewer.Show();
            viewer.Activate();
        }
    }

    private async void Refresh_Click(object? _, EventArgs __) => await RefreshCustomers();

    private void Operator_Resize(object? _, EventArgs __)
    {
        // Minimizing hides the window only while logged in. The login screen stays minimized in
        // the taskbar.
        if (WindowState == FormWindowState.Minimized && api is not null) Hide();
    }

    private async void OperatorForm_FormClosing(object? _, FormClosingEventArgs e)
    {
        // The first close is cancelled so logout can finish. exitRequested then lets the second
        // Close go through, and closePending ignores repeated close attempts in between.
        if (exitRequested) return;
        e.Cancel = true;
        if (closePending) return;
        closePending = true;
        Enabled = false;
        message.Text = "대기 번호를 끄고 종료하는 중입니다.";
        await EndLogin();
        exitRequested = true;
        if (!IsDisposed) Close();
    }

    private void OperatorForm_FormClosed(object? _, FormClosedEventArgs __)
    {
        // Disposes the timer, the tray icon and any client left over.
        timer.Dispose();
        tray?.Dispose();
        api?.Dispose();
    }

    private void OperatorForm_SessionSwitch(object? _, SessionSwitchEventArgs e)
    {
        // After an unlock or reconnect, layout and data are refreshed on the UI thread, because
        // this event does not necessarily arrive on it.
        if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(() =>
                {
                    RestoreManagerLayout();
                    // The refresh is not awaited. Errors are handled inside RefreshCustomers.
                    _ = RefreshCustomers();
                });
            }
            catch (InvalidOperationException)
            {
                // The form began closing between the handle check and BeginInvoke.
            }
        }
    }

    private void OperatorForm_VisibleChanged()
    {
        if (!IsDisposed && Visible) RestoreManagerLayout();
    }

    internal static IEnumerable<Control> Descendants(Control root)
    {
        // Walks the control tree depth-first, yielding each parent before its children.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var grandchild in Descendants(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// Builds an operation element with a fixed 32-character id and a 48-character sid for tests.
    /// </summary>
    internal static JsonElement Operation(string action, bool enabled = false) => JsonSerializer.SerializeToElement(new
    {
        id = new string('a', 32),
        sid = new string('b', 48),
        action,
        enabled
    });

    private static object FixtureRebootDevice(string phase, bool online, string id, string? sid) => new
    {
        id,
        name = "Reboot fixture",
        status = phase,
        online,
        sid,
        requestedForMe = true,
        preferredNumber = 1,
        restartConfirmed = true
    };

    /// <summary>
    /// The replacement fixture reports offline only while restarting, and the caller chooses its
    /// sid.
    /// </summary>
    private static object FixtureReplacementDevice(string phase, string? currentSid, string id) => new
    {
        id,
        name = "Close race fixture",
        status = phase,
        online = phase != "restarting",
        sid = currentSid,
        requestedForMe = true,
        preferredNumber = 1,
        restartConfirmed = true
    };
}
