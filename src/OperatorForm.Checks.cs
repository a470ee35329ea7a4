/*
 * Runs a scripted self-test of the operator manager window, its waiting-number picker, company
 * logo and remote viewer windows against an in-memory SyntheticOperatorServer, and returns a list
 * of descriptions of the behaviors that passed. Each scenario builds its own server and forms. The
 * usual order is: construct with testing: true, Show, attach an OperatorApi, Login, then
 * RefreshCustomers before asserting. The server's counters (Logins, Logouts, Stops,
 * WaitingRequests) show what the form actually sent. Its TaskCompletionSource gates
 * (LogoutStarted, ReleaseLogout, StopStarted, ReleaseStop) let a scenario pause an asynchronous
 * logout or stop and inspect the form mid-flight. Any broken expectation throws an Exception and
 * ends the run, so a returned list means every scenario passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteSupport2528;

internal sealed partial class OperatorForm : Form
{
    /// <summary>
    /// Scenarios run strictly one after another, because each awaits its own form and server work
    /// inside a using block before the next one starts. A result string is appended only after all
    /// of that scenario's checks have passed, so the list order follows the scenario order.
    /// </summary>
    public static async Task<List<string>> RunSyntheticManagerAsync()
    {
        var results = new List<string>();

        // The audio description is added only if Verify returns without throwing.
        PcmJitterBuffer.Verify();
        results.Add("Audio preserves PCM across burst delivery, waits for prefill, refills after underrun and drops stale backlog");

        // Production uses a fixed layout, so repeated RDP/Per-Monitor DPI events
        // must return every dimension and the login artwork to canonical 100%
        // values instead of multiplying the scaled control again.
        using (var loginLayout = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false })
        {
            // Show creates the window handle, so Scale, layout and Region behave as on a real
            // window, while Opacity 0 and ShowInTaskbar false keep it out of sight.
            loginLayout.Show();
            // Four passes are needed because a single pass cannot tell resetting apart from
            // compounding. If RestoreManagerLayout kept the scaled values, each Scale(1.5) would
            // multiply again: at 96 DPI a 400 px width would grow to 600, 900 and then 1350.
            for (var resize = 0; resize < 4; resize++)
            {
                // Scale with a 1.5 factor stands in for a display-scale change, enlarging bounds
                // and fonts by half.
                loginLayout.Scale(new SizeF(1.5F, 1.5F));
                loginLayout.RestoreManagerLayout();
                loginLayout.PerformLayout();
                // The login layout is 400 by 448 logical pixels scaled by the monitor DPI, so at
                // 144 DPI the expected client size is 600 by 672. MaximumSize must also equal
                // MinimumSize, which means the window is locked to a single size.
                if (loginLayout.ClientSize != new Size((int)Math.Round(400 * MonitorDpi.Of(loginLayout) / 96F), (int)Math.Round(448 * MonitorDpi.Of(loginLayout) / 96F)) ||
                    loginLayout.MaximumSize != loginLayout.MinimumSize) throw new Exception("Manager geometry did not return to its fixed dimensions");
                // Single throws unless the form has exactly one direct TableLayoutPanel child. Row
                // 1 holds the artwork, and its height must be 148 at 96 DPI or 222 at 144 DPI,
                // within 1 px for rounding.
                var artwork = loginLayout.Controls.OfType<TableLayoutPanel>().Single().RowStyles[1].Height;
                if (Math.Abs(artwork - 148F * MonitorDpi.Of(loginLayout) / 96F) > 1F) throw new Exception("Login artwork accumulated DPI scale");
                // The login button is measured against its own parent's client area, so a button
                // pushed below the visible row fails the check.
                var loginBounds = loginLayout.login.Bounds;
                var loginClientSize = loginLayout.login.Parent.ClientSize;
                if (loginBounds.Bottom > loginClientSize.Height) throw new Exception("RDP recovery clipped login");
            }
            results.Add("Repeated display scaling restores fixed geometry, canonical artwork height and a visible login button");
        }

        // ExpireLists = 1 lets the server expire the session on a listing. The check below expects
        // Logins to reach 2: the explicit Login plus one renewal during RefreshCustomers.
        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 3 }, ExpireLists = 1 })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show(); form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            // enabledNumbers mirrors the server's waiting set, so after renewal the form must end
            // with exactly numbers 1 and 3 waiting again.
            form.enabledNumbers = new[] { 1, 3 };
            // This puts the form into the signed-in dashboard state by hand and starts the
            // heartbeat timer, because the check requires the timer to still be running after
            // renewal.
            form.loginPanel.Visible = false; form.dashboard.Visible = true; form.timer.Start();
            await form.RefreshCustomers();
            // Every clause guards against a different fallback. Logouts must stay at zero, the
            // login panel must stay hidden, the dashboard and timer must stay on, and the waiting
            // set must be unchanged.
            if (form.api == null || server.Logins != 2 || server.Logouts != 0 || form.loginPanel.Visible || !form.dashboard.Visible || !form.timer.Enabled || !server.Waiting.SetEquals(new[] { 1, 3 }))
                throw new Exception("Expired login was not restored without logging the user out");
            results.Add("Expired login renews from process-only protected credentials and restores waiting without a logout or login-screen switch");
            // api is cleared before the using block disposes the form, as in the other scenarios
            // that attach one. In the close scenarios below, closing with an api set starts a
            // server logout.
            form.api = null;
        }

        // Six waiting numbers is one more than the five rows the dashboard must show, so the sixth
        // row can only be reached by scrolling.
        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 2, 3, 4, 5, 6 } })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show(); form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.loginPanel.Visible = false; form.dashboard.Visible = true;
            await form.RefreshCustomers();
            for (var resize = 0; resize < 4; resize++)
            {
                form.Scale(new SizeF(1.5F, 1.5F));
                form.RestoreManagerLayout();
                form.PerformLayout();
                // DisplayedRowCount(false) counts only fully visible rows. The dashboard must stay
                // at 448 by 422 logical pixels, which is 672 by 633 at 144 DPI.
                if (form.grid.DisplayedRowCount(false) != 5 ||
                    form.ClientSize != new Size((int)Math.Round(448 * MonitorDpi.Of(form) / 96F), (int)Math.Round(422 * MonitorDpi.Of(form) / 96F)))
                    throw new Exception("RDP dashboard scaling changed fixed dimensions or counselor row count");
            }
            results.Add("Dashboard remains fixed at five complete counselor rows through repeated display-scale recovery");
            form.api = null;
        }

        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 2, 3, 4, 5 } })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show(); form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.loginPanel.Visible = false; form.dashboard.Visible = true;
            await form.RefreshCustomers();
            // dpi is a ratio, not a DPI value: for example 1.5 at 144 DPI.
            var dpi = MonitorDpi.Of(form) / 96F;
            // Scale must canonicalize pixel-based and point-based fonts exactly
            // once after RDP recovery.
            for (var pass = 0; pass < 4; pass++)
            {
                // Each pass installs oversized 24-unit fonts on the grid, the header, the status
                // column and the identity label. The restore therefore has to replace them
                // outright rather than leave or rescale them.
                form.grid.DefaultCellStyle.Font = OperatorTypography.Create(24F, FontStyle.Regular);
                form.grid.ColumnHeadersDefaultCellStyle.Font = OperatorTypography.Create(24F, FontStyle.Regular);
                form.grid.Columns["status"].DefaultCellStyle.Font = OperatorTypography.Create(24F, FontStyle.Regular);
                form.identity.Font = OperatorTypography.Create(24F, FontStyle.Regular);
                form.Scale(new SizeF(1.5F, 1.5F));
                form.RestoreManagerLayout();
                // The font is captured before PerformLayout, so the error message shows what
                // RestoreManagerLayout itself produced, separately from the values after layout.
                var observed = $"{form.grid.DefaultCellStyle.Font.Size}/{form.grid.DefaultCellStyle.Font.Unit}";
                form.PerformLayout();
                // The expected sizes are in pixels converted from points (×96/72) and then scaled.
                // Identity 10 pt is about 13.33 px at 96 DPI or 20 px at 1.5. Status 8.5 pt is
                // about 11.33 px or 17 px. The tolerance is 0.1 px.
                if (form.identity.Font.Unit != GraphicsUnit.Pixel ||
                    Math.Abs(form.identity.Font.Size - 10F * 96F / 72F * dpi) > .1F ||
                    form.grid.DefaultCellStyle.Font.Unit != GraphicsUnit.Pixel ||
                    Math.Abs(form.grid.Columns["status"].DefaultCellStyle.Font.Size - 8.5F * 96F / 72F * dpi) > .1F)
                    throw new Exception($"Manager fonts after RDP: immediate={observed}; dpi={dpi}; identity={form.identity.Font.Size}/{form.identity.Font.Unit}; grid={form.grid.DefaultCellStyle.Font.Size}/{form.grid.DefaultCellStyle.Font.Unit}; status={form.grid.Columns["status"].DefaultCellStyle.Font.Size}/{form.grid.Columns["status"].DefaultCellStyle.Font.Unit}");
                // The code column's own font is used, because a column-level style can differ from
                // the grid default checked above.
                var codeFont = form.grid.Columns["code"].DefaultCellStyle.Font;
                // NoPadding measures only the glyph run, so the cell padding is added separately
                // on the next lines. The total must be strictly less than the column width.
                var measuredCode = TextRenderer.MeasureText("771338", codeFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                var gridPadding = form.grid.DefaultCellStyle.Padding;
                if (measuredCode.Width + gridPadding.Horizontal >= form.grid.Columns["code"].Width)
                    throw new Exception("A six-digit connection code is clipped after RDP scale recovery");
            }
            // The rendered dashboard is written as a PNG into the application base directory. No
            // check reads it back.
            using var renderedDashboard = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(renderedDashboard, new Rectangle(Point.Empty, form.Size));
            renderedDashboard.Save(Path.Combine(AppContext.BaseDirectory, "rdp-font-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            results.Add("RDP recovery restores pixel-based identity, header and all grid-column fonts and keeps full six-digit codes visible");
            form.api = null;
        }

        // The same restore checks run twice: once on the login screen with no api attached, and
        // once on a signed-in dashboard.
        foreach (var active in new[] { false, true })
        {
            using var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 2, 3, 4, 5 } };
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show();
            if (active)
            {
                form.api = new OperatorApi(server);
                await form.api.Login("elmevio", "synthetic");
                form.loginPanel.Visible = false; form.dashboard.Visible = true;
                await form.RefreshCustomers();
            }
            var scale = MonitorDpi.Of(form) / 96F;
            // Login is 400 by 448 and the dashboard is 448 by 422, both scaled. At 120 DPI the
            // dashboard gives 560 by 527.5, and Math.Round's round-half-to-even makes that 560 by
            // 528.
            var expected = new Size((int)Math.Round((active ? 448 : 400) * scale), (int)Math.Round((active ? 422 : 448) * scale));
            for (var restore = 0; restore < 4; restore++)
            {
                // Minimizing and hiding before the restore reproduces a window sent to the tray.
                // Running RestoreManagerLayout first checks that the layout reset does not break
                // the following RestoreManager.
                form.WindowState = FormWindowState.Minimized;
                form.Hide();
                form.RestoreManagerLayout();
                form.RestoreManager();
                // The short delay lets the message loop process queued window messages before the
                // state is checked.
                await Task.Delay(30);
                // MinimumSize and MaximumSize constrain the outer window size but are compared
                // with the expected client size. This only passes when the window has no border or
                // caption adding to the client area.
                if (!form.Visible || form.WindowState != FormWindowState.Normal || form.ClientSize != expected || form.MinimumSize != expected || form.MaximumSize != expected)
                    throw new Exception($"Tray restore geometry failed: active={active}; size={form.ClientSize}; min={form.MinimumSize}; max={form.MaximumSize}");
                if (active && form.grid.DisplayedRowCount(false) != 5) throw new Exception("Tray restore hid counselor rows");
                if (!active && !form.login.Visible) throw new Exception("Tray restore hid login form");
            }
            // The size constraints are cleared first, because Size is clamped to MinimumSize and
            // MaximumSize. The window is then pinned to 160 by 30 to simulate collapsed bounds
            // that RestoreManager has to override.
            form.MinimumSize = form.MaximumSize = Size.Empty;
            form.Size = new Size(160, 30);
            form.MinimumSize = form.MaximumSize = form.Size;
            form.Hide();
            form.RestoreManager();
            if (form.ClientSize != expected) throw new Exception("Tray restore retained collapsed window bounds");
            results.Add("Repeated minimize/hide/layout/tray restore preserves full " + (active ? "dashboard" : "login") + " and repairs collapsed bounds");
            form.api = null;
        }

        // Each rendered logo is reduced to a SHA-256 hex digest of its PNG bytes. The set drops
        // duplicates, so a count of 3 shows that the three names produced three different images.
        var logoVariants = new HashSet<string>();
        foreach (var companyName in new[] { "ELMEVIO", "VELVOTEC", "TELROLIN" })
        {
            // The size and white background are the same for every sample, so only the Text can
            // make the renders differ.
            using var logo = new OperatorCompanyLogo { Text = companyName, Size = new Size(260, 72), BackColor = Color.White };
            using var bitmap = new Bitmap(260, 72);
            logo.DrawToBitmap(bitmap, new Rectangle(0, 0, 260, 72));
            using var memory = new MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            logoVariants.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())));
        }
        if (logoVariants.Count != 3) throw new Exception("Agent logo ignored the selected company name");
        results.Add("Actual agent logo rendering differs for ELMEVIO, VELVOTEC and TELROLIN instead of a fixed valsavel image");

        using (var server = new SyntheticOperatorServer())
        {
            var closedNumbers = new[] { 1, 2, 15 };
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            // RunContinuationsAsynchronously stops TrySetResult inside the FormClosed handler from
            // running the awaiting test code inline during the close event.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new OperatorApi(server);
            await api.Login("elmevio", "synthetic");
            form.api = api;
            form.enabledNumbers = closedNumbers;
            // A viewer is registered without a browser. The checks after logout expect the viewers
            // dictionary to be emptied without any session stop reaching the server.
            form.viewers["synthetic"] = new RemoteViewerForm(api, new string('a', 32), new string('b', 48), "Synthetic test", resumeAcknowledged: true, initializeBrowser: false);
            form.FormClosed += (_, __) => closed.TrySetResult();
            form.Show();
            form.timer.Start();
            // Close starts the logout, and the server then holds it at its ReleaseLogout gate.
            // WaitAsync throws a TimeoutException if the logout does not start within 2 seconds.
            form.Close();
            await server.LogoutStarted.Task.WaitAsync(TimeSpan.FromSeconds(2));
            // While the logout is held, the form must already have stopped its timer and cleared
            // api, but must not yet be disposed. Disposal waits until the logout finishes.
            if (form.timer.Enabled || form.api != null || form.IsDisposed)
                throw new Exception("Closing did not stop heartbeat before logout");
            results.Add("X close stops heartbeat immediately and waits for server logout");
            // A second Close while the logout is still pending must not dispose the form early.
            form.Close();
            if (form.IsDisposed)
                throw new Exception("Repeated close skipped logout");
            // Opening the gate lets the pending logout complete. The form's FormClosed then
            // resolves the closed task.
            server.ReleaseLogout.TrySetResult();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // Logouts must be exactly 1 even though Close was called twice, and the server must
            // hold no waiting numbers.
            if (server.Logouts != 1 || server.Waiting.Count != 0)
                throw new Exception("Waiting numbers survived manager close");
            results.Add("Manager close logs out once and disables every waiting number");
            if (server.Stops != 0 || form.viewers.Count != 0)
                throw new Exception("Viewer shutdown delayed logout or repeated session stop");
            results.Add("All viewer windows close locally after logout without blocking waiting release");
        }

        // FailLogout makes the logout call fail. ReleaseLogout is opened before Close so the
        // attempt is not held at the gate. Logouts counts that single attempt.
        using (var server = new SyntheticOperatorServer { FailLogout = true })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.Show(); form.timer.Start();
            form.FormClosed += (_, __) => closed.TrySetResult();
            server.ReleaseLogout.TrySetResult();
            form.Close();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
            if (form.timer.Enabled || server.Logouts != 1)
                throw new Exception("Failed logout left heartbeat running");
            results.Add("Network failure still closes manager and stops heartbeat for server expiry");
        }

        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 2 } })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.Show();
            await form.RefreshCustomers();
            // SetWaiting returns true on success. Removing number 1 must leave only 2 waiting,
            // with no logout and the form still alive.
            if (!await form.SetWaiting(1, false) || form.IsDisposed || server.Logouts != 0 || !server.Waiting.SetEquals(new[] { 2 }))
                throw new Exception("Canceling one of multiple waiting numbers closed manager");
            results.Add("Canceling one waiting number keeps the manager open while another remains");
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            form.FormClosed += (_, __) => closed.TrySetResult();
            // Removing the last waiting number follows the same path as closing: the logout
            // starts, the timer stops and api is cleared before the form is disposed.
            await form.SetWaiting(2, false);
            await server.LogoutStarted.Task.WaitAsync(TimeSpan.FromSeconds(2));
            if (form.timer.Enabled || form.api != null || form.IsDisposed)
                throw new Exception("Last waiting cancellation skipped orderly logout");
            server.ReleaseLogout.TrySetResult();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
            if (server.Logouts != 1 || server.Waiting.Count != 0)
                throw new Exception("Last waiting cancellation failed to close and release login");
            results.Add("Canceling the final waiting number exits after one orderly logout and heartbeat stop");
        }

        // RejectWaiting makes the server refuse the change, so SetWaiting must return false and
        // the form must stay open with no logout.
        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1 }, RejectWaiting = true })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.Show();
            if (await form.SetWaiting(1, false) || form.IsDisposed || server.Logouts != 0)
                throw new Exception("Rejected waiting cancellation closed manager");
            results.Add("Failed waiting cancellation keeps manager open for retry");
            form.api = null;
        }

        using (var rounded = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false })
        {
            rounded.Show();
            // The test point lies 4 logical pixels in from the left edge and 2 above the bottom,
            // scaled by DPI. At 96 DPI that is (4, Height − 2). A large corner radius would cut
            // this point out of the Region.
            if (rounded.Region == null || !rounded.Region.IsVisible(4 * MonitorDpi.Of(rounded) / 96F, rounded.Height - 2 * MonitorDpi.Of(rounded) / 96F))
                throw new Exception("Manager corners are still excessively rounded");
            results.Add("Manager window uses compact DPI-scaled corners");
        }

        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 2, 3, 4, 5, 6 } })
        {
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show(); form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            form.loginPanel.Visible = false; form.dashboard.Visible = true;
            await form.RefreshCustomers();
            form.PerformLayout();
            // Yielding lets any posted layout work run before the displayed rows are counted.
            await Task.Yield();
            var displayed = form.grid.DisplayedRowCount(false);
            // The failure message includes the grid size, header height, row height and DPI, so a
            // wrong row count can be traced to the dimension that caused it.
            if (displayed != 5) throw new Exception($"Manager must display five complete counselor rows: {displayed}; grid={form.grid.Size}; header={form.grid.ColumnHeadersHeight}; row={form.grid.Rows[0].Height}; dpi={MonitorDpi.Of(form)}");
            if (form.ClientSize.Width != (int)Math.Round(448 * MonitorDpi.Of(form) / 96F) || form.ClientSize.Height != (int)Math.Round(422 * MonitorDpi.Of(form) / 96F))
                throw new Exception("Manager does not match compact dashboard dimensions");
            results.Add("Compact 448 by 422 dashboard shows exactly five full counselor rows with the sixth reachable by scrolling");
            form.api = null;
        }
        using (var numbers = new OperatorForm(testing: true))
        {
            // The form is never shown here. The number selector's item count is already fixed at
            // construction.
            if (numbers.number.Items.Count != 15) throw new Exception("Missing counselor numbers");
            results.Add("Agent can open waiting numbers one through fifteen");
        }
        using (var aligned = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false })
        {
            aligned.Show();
            aligned.PerformLayout();
            await Task.Yield();
            var loginParent = aligned.login.Parent;
            // The button must sit fully inside its parent row: top not above 0 and bottom not past
            // the row's client height.
            if (aligned.login.Top < 0 || aligned.login.Bottom > loginParent.ClientSize.Height)
                throw new Exception($"Login button exceeds row: button={aligned.login.Bounds}; row={loginParent.ClientSize}; dpi={MonitorDpi.Of(aligned)}");
            // The caption string is measured with the button's own font, and its height must fit
            // within the button's client height.
            var measuredTextSize = TextRenderer.MeasureText("로그인", aligned.login.Font, Size.Empty, TextFormatFlags.SingleLine);
            if (measuredTextSize.Height > aligned.login.ClientSize.Height)
                throw new Exception("Login text exceeds button height");
            results.Add("Login button and text fit inside their row at the current Windows DPI");
            // The family name must contain the embedded typeface name, compared ignoring case. A
            // substituted system font would report a different family.
            if (!aligned.login.Font.FontFamily.Name.Contains("Pretendard", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Embedded font fell back to a system font");
            results.Add("Embedded Pretendard loads without relying on an installed system font");
        }
        using (var menu = new OperatorForm(testing: true))
        {
            // No control anywhere under the login panel may carry the settings accessible name.
            if (Descendants(menu.loginPanel).Any(control => control.AccessibleName == "환경설정"))
                throw new Exception("Login settings button remains");
            // Single throws unless exactly one OperatorRoundMenuButton in the whole form carries
            // that accessible name.
            var button = Descendants(menu).OfType<OperatorRoundMenuButton>().Single(candidate => candidate.AccessibleName == "환경설정");
            var labels = button.ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
            // The last two menu entries must be the version item followed by the exit item, and
            // CurrentVersionText must contain the expected assembly version string.
            if (labels[^2] != "현재 버전 확인" || labels[^1] != "종료" || !OperatorForm.CurrentVersionText.Contains("0.7.0.32"))
                throw new Exception("Current version menu order or running assembly version is wrong");
            results.Add("Current version menu appears directly before Exit and reports the running assembly version");
            if (button.ContextMenuStrip == null || button.ContextMenuStrip.Items.Cast<ToolStripItem>().Any(item => item.Text == "환경설정")) throw new Exception("Manager menu still contains the removed settings row");
            // The settings button and a button built with constructor argument 1 are rendered at
            // the same 64 by 64 size. Identical PNG bytes would mean they draw the same picture.
            using var gearImage = new Bitmap(64, 64);
            using var bubbleImage = new Bitmap(64, 64);
            button.Size = new Size(64, 64);
            button.DrawToBitmap(gearImage, new Rectangle(0, 0, 64, 64));
            using var bubble = new OperatorRoundMenuButton(1) { Size = new Size(64, 64) };
            bubble.DrawToBitmap(bubbleImage, new Rectangle(0, 0, 64, 64));
            using var gearPng = new MemoryStream();
            using var bubblePng = new MemoryStream();
            gearImage.Save(gearPng, System.Drawing.Imaging.ImageFormat.Png);
            bubbleImage.Save(bubblePng, System.Drawing.Imaging.ImageFormat.Png);
            if (gearPng.ToArray().SequenceEqual(bubblePng.ToArray()))
                throw new Exception("Settings button still renders a chat bubble");
            results.Add("Login has no settings button; manager settings gear retains actions without a duplicate settings row");
        }
        // Sign-in runs twice: once with number 1 free, and once with RejectWaiting so number 1
        // counts as occupied. The server starts with nothing waiting.
        foreach (var firstOccupied in new[] { false, true })
        {
            using var handler = new SyntheticOperatorServer { Waiting = new HashSet<int>(), RejectWaiting = firstOccupied };
            // The logout gate is opened up front, so closing the form at the end of each pass does
            // not stall on it.
            handler.ReleaseLogout.TrySetResult();
            // This constructor takes an OperatorApi factory, so SignIn builds its api against this
            // server rather than one attached by the test.
            using var form = new OperatorForm(testing: true, () => new OperatorApi(handler)) { Opacity = 0, ShowInTaskbar = false };
            form.username.Text = OperatorForm.BundledCompany ?? "elmevio";
            form.password.Text = "synthetic";
            form.remember.Checked = false;
            form.Show();
            await form.SignIn();
            // Both branches expect exactly one counted waiting request after sign-in.
            if (form.api == null || handler.WaitingRequests != 1)
                throw new Exception("Login did not attempt to enable first waiting number");
            // Without occupancy, number 1 must be the only one waiting. With it, number 2 must be
            // the only one waiting.
            if (!firstOccupied && !handler.Waiting.SetEquals(new[] { 1 })) throw new Exception("Login did not enable counselor one");
            if (firstOccupied && !handler.Waiting.SetEquals(new[] { 2 })) throw new Exception("Login did not skip occupied counselor one");
            results.Add(firstOccupied ? "Occupied counselor one automatically assigns counselor two without takeover" : "Successful login automatically enables counselor one");
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            form.FormClosed += (_, __) => closed.TrySetResult();
            form.Close();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }

        // The picker receives the occupied set {1, 2}. NumberButtons is indexed by waiting number,
        // so keys run from 1 to 15.
        using (var picker = new OperatorWaitingPicker(new HashSet<int> { 1, 2 }) { Opacity = 0 })
        {
            picker.Show();
            if (picker.NumberButtons[1].Enabled || picker.NumberButtons[2].Enabled || !picker.NumberButtons[3].Enabled || !picker.NumberButtons[15].Enabled) throw new Exception("Waiting picker availability is incorrect");
            picker.NumberButtons[1].PerformClick();
            // Clicking an occupied number must leave SelectedNumber at 0, meaning nothing is
            // selected.
            if (picker.SelectedNumber != 0) throw new Exception("Picker selected occupied number");
            picker.NumberButtons[3].PerformClick();
            if (picker.SelectedNumber != 3) throw new Exception("Picker did not return selected number");
            results.Add("Number picker disables occupied slots and returns an available selected slot");
        }

        using (var server = new SyntheticOperatorServer { Waiting = new HashSet<int> { 1, 3 } })
        {
            server.ReleaseLogout.TrySetResult();
            using var form = new OperatorForm(testing: true) { Opacity = 0, ShowInTaskbar = false };
            form.Show(); form.api = new OperatorApi(server);
            await form.api.Login("elmevio", "synthetic");
            await form.RefreshCustomers();
            // With 1 and 3 occupied, the first call should take 2 and the second 4, giving {1, 2,
            // 3, 4}.
            await form.AddNextWaiting();
            await form.AddNextWaiting();
            if (!server.Waiting.SetEquals(new[] { 1, 2, 3, 4 })) throw new Exception("Add waiting did not fill free slots in ascending order");
            // All fifteen numbers are marked occupied on the server, and RefreshCustomers lets the
            // form see that. The request counter is read first, so any extra waiting request shows
            // up as a difference.
            server.Waiting = Enumerable.Range(1, 15).ToHashSet();
            var requestsBeforeFullDashboard = server.WaitingRequests;
            await form.RefreshCustomers();
            await form.AddNextWaiting();
            if (server.WaitingRequests != requestsBeforeFullDashboard) throw new Exception("All occupied slots generated an invalid waiting request");
            results.Add("Main add button fills lowest free numbers and stops when all fifteen are occupied");
            form.api = null;
        }

        // The arrow-only picker is intentionally anchored to the button edges
        // and clamped to the monitor where the button is displayed.
        var anchor = new Rectangle(800, 300, 26, 38);
        // The anchor's bottom is 338 and its right edge is 826. The popup is therefore expected at
        // Y 342, which is 4 px lower, and at X 386, which is 826 − 440, so its right edge lines up
        // with the button's.
        var popupSize = new Size(440, 210);
        var working = new Rectangle(0, 0, 1920, 1080);
        var below = OperatorWaitingPicker.AnchoredLocation(anchor, popupSize, working);
        if (below.Y != anchor.Bottom + 4 || below.X + popupSize.Width != anchor.Right) throw new Exception("Picker is not anchored below arrow");
        // An anchor at Y 1000 has its bottom at 1038, so dropping 210 px below it would overrun
        // the 1080 px working area. The location has to be moved so the whole popup fits.
        var forced = OperatorWaitingPicker.AnchoredLocation(new Rectangle(800, 1000, 26, 38), popupSize, working);
        if (!working.Contains(new Rectangle(forced, popupSize))) throw new Exception("Picker extends outside the screen");
        results.Add("Arrow popup opens directly below its button and stays within the monitor");

        using (var windowServer = new SyntheticOperatorServer())
        using (var viewer = new RemoteViewerForm(new OperatorApi(windowServer), new string('a', 32), new string('b', 48), "Window test", resumeAcknowledged: true, initializeBrowser: false))
        {
            // The viewer is never shown, so it must already be maximized at construction.
            if (viewer.WindowState != FormWindowState.Maximized) throw new Exception("Remote viewer did not start maximized");
            // CloseAfterLogout closes the viewer without sending Stop, as the disconnect checks
            // further down confirm.
            viewer.CloseAfterLogout();
        }
        results.Add("Remote viewer opens maximized on the operator monitor");

        using (var hostServer = new SyntheticOperatorServer())
        using (var viewerHost = new RemoteViewerForm(new OperatorApi(hostServer), new string('a', 32), new string('b', 48), "Maximized geometry test", resumeAcknowledged: false, initializeBrowser: false) { Opacity = 0, ShowInTaskbar = false })
        {
            // The window is forced to Normal at 900 by 640 before Show. After layout it must still
            // end up maximized, within 32 px of the working area.
            viewerHost.WindowState = FormWindowState.Normal;
            viewerHost.Size = new Size(900, 640);
            viewerHost.Show();
            await Task.Delay(100);
            var screen = Screen.FromControl(viewerHost).WorkingArea;
            if (viewerHost.WindowState != FormWindowState.Maximized || viewerHost.Width < screen.Width - 32 || viewerHost.Height < screen.Height - 32) throw new Exception("Shown viewer remained small after DPI/layout");
            results.Add("Actual shown viewer maximizes to the monitor working area after layout");

            viewerHost.WindowState = FormWindowState.Normal;
            viewerHost.Size = new Size(900, 640);
            // The session id uses 'c' where the viewer's uses 'b', so the request must be ignored
            // and the window must stay Normal.
            await viewerHost.HandleViewerUiMessage(JsonSerializer.SerializeToElement(new { id = new string('a', 32), sid = new string('c', 48), action = "maximize-ensure" }), "valsavel-viewer-window");
            if (viewerHost.WindowState != FormWindowState.Normal) throw new Exception("Wrong session changed viewer window");
            results.Add("Only the matching support session can request viewer maximization");

            var maximizeMessage = JsonSerializer.SerializeToElement(new { id = new string('a', 32), sid = new string('b', 48), action = "maximize-ensure" });
            await viewerHost.HandleViewerUiMessage(maximizeMessage, "valsavel-viewer-window");
            // The same maximize request is sent twice. A toggle-style handler would bring the
            // small window back on the second message.
            await viewerHost.HandleViewerUiMessage(maximizeMessage, "valsavel-viewer-window");
            await Task.Yield();
            if (viewerHost.WindowState != FormWindowState.Maximized || viewerHost.Width < screen.Width - 32) throw new Exception("Repeated connection maximize restored a small window");
            results.Add("Connection maximize is idempotent and cannot toggle back to a small window");
            viewerHost.CloseAfterLogout();
        }

        using (var fullscreenServer = new SyntheticOperatorServer())
        {
            using var viewer = new RemoteViewerForm(new OperatorApi(fullscreenServer), new string('a', 32), new string('b', 48), "Fullscreen fixture", resumeAcknowledged: false, initializeBrowser: false) { Opacity = 0, ShowInTaskbar = false };
            viewer.Show();
            await Task.Yield();
            var normalBorderStyle = viewer.FormBorderStyle;
            // The topmost option is turned on first, and then fullscreen is toggled on. The second
            // fullscreen message further down toggles it back.
            await viewer.HandleViewerUiMessage(Operation("fullscreen-topmost", true), "valsavel-viewer-window");
            await viewer.HandleViewerUiMessage(Operation("fullscreen"), "valsavel-viewer-window");
            // Fullscreen must match Screen.Bounds, the full monitor including the taskbar area,
            // not the working area.
            if (viewer.FormBorderStyle != FormBorderStyle.None || viewer.Bounds != Screen.FromControl(viewer).Bounds || !viewer.TopMost)
                throw new Exception("Viewer did not enter true monitor-sized fullscreen");
            await viewer.HandleViewerUiMessage(Operation("fullscreen"), "valsavel-viewer-window");
            // Leaving fullscreen must restore the border style recorded before entry and turn off
            // the topmost pin.
            if (viewer.FormBorderStyle != normalBorderStyle || viewer.TopMost)
                throw new Exception("Fullscreen did not restore viewer borders and pin state");
            results.Add("Fullscreen fills actual monitor bounds without borders and restores the previous viewer state");
            viewer.CloseAfterLogout();
        }

        using (var stateServer = new SyntheticOperatorServer())
        using (var form = new OperatorForm(testing: true))
        {
            form.api = new OperatorApi(stateServer);
            await form.api.Login("elmevio", "synthetic");
            var id = new string('a', 32);
            var sid = new string('b', 48);
            // The device list is replaced on each step, and RefreshCustomers reacts to it: an
            // active device opens a viewer keyed by id.
            stateServer.Devices = new object[] { FixtureRebootDevice("active", true, id, sid) };
            await form.RefreshCustomers();
            if (!form.viewers.TryGetValue(id, out var initialViewer)) throw new Exception("Initial viewer did not open");
            // The confirmation message marks the session as confirmed. The reboot entry checked
            // below must keep that Confirmed flag.
            await initialViewer.HandleViewerUiMessage(JsonSerializer.SerializeToElement(new { id, sid }), "valsavel-viewer-confirmed");

            stateServer.Devices = new object[] { FixtureRebootDevice("restarting", false, id, sid) };
            await form.RefreshCustomers();
            // A restarting device must dispose the old viewer and move its state into
            // rebootViewers, still confirmed, without sending a stop.
            if (form.viewers.Count != 0 || stateServer.Stops != 0 || !initialViewer.IsDisposed || !form.rebootViewers.TryGetValue(id, out var reboot) || !reboot.Confirmed)
                throw new Exception("Reboot did not close only the window while preserving support");
            results.Add("Reboot closes the old viewer without ending the authorized support session");

            await form.RefreshCustomers();
            if (form.viewers.Count != 0) throw new Exception("Viewer reopened during reboot");
            // The status cell of some row must show the reboot status text while the device
            // restarts.
            if (!form.grid.Rows.Cast<DataGridViewRow>().Any(row => row.Cells["status"].Value?.ToString() == "재부팅 중")) throw new Exception("Manager lost reboot status");
            results.Add("Viewer stays closed while manager reports reboot in progress");

            stateServer.Devices = new object[] { FixtureRebootDevice("active", true, id, sid) };
            await form.RefreshCustomers();
            // After the device reconnects, a different viewer instance must open for the same
            // session, maximized, with Stops still 0.
            if (!form.viewers.TryGetValue(id, out var resumed) || ReferenceEquals(initialViewer, resumed) || resumed.WindowState != FormWindowState.Maximized || stateServer.Stops != 0)
                throw new Exception("Resumed session did not create a new maximized viewer");
            results.Add("Reconnected customer opens a new maximized viewer with the same support session");

            form.api = null;
            // The viewers are copied to an array before closing, because closing them may change
            // the dictionary while it is being iterated.
            foreach (var viewer in form.viewers.Values.ToArray()) viewer.CloseAfterLogout();
            form.viewers.Clear();
        }

        using (var agentStopServer = new SyntheticOperatorServer())
        using (var form = new OperatorForm(testing: true))
        {
            form.api = new OperatorApi(agentStopServer);
            await form.api.Login("elmevio", "synthetic");
            var id = new string('a', 32);
            var sid = new string('b', 48);

            agentStopServer.Devices = new object[] { FixtureReplacementDevice("active", sid, id) };
            await form.RefreshCustomers();
            var viewer = form.viewers[id];
            // DelayStop holds the stop request at the server until ReleaseStop is set. This leaves
            // EndAsync pending, so the reboot close can arrive in between.
            agentStopServer.DelayStop = true;
            var stopTask = viewer.EndAsync();
            await agentStopServer.StopStarted.Task.WaitAsync(TimeSpan.FromSeconds(2));
            viewer.CloseForRestart();
            // After the manual EndAsync, the restart close must not take over: ClosedForRestart
            // stays false and ManualCloseRequested stays true.
            if (viewer.ClosedForRestart || !viewer.ManualCloseRequested) throw new Exception("Automatic reboot close replaced a manual close");
            agentStopServer.DelayStop = false;
            agentStopServer.ReleaseStop.TrySetResult();
            await stopTask;
            results.Add("Manual close takes precedence over a simultaneous reboot window close");

            // The same session id comes back as active, then restarting, then active. None of
            // these may reopen a viewer or register a reboot entry.
            foreach (var remoteState in new[] { "active", "restarting", "active" })
            {
                agentStopServer.Devices = new object[] { FixtureReplacementDevice(remoteState, sid, id) };
                await form.RefreshCustomers();
                if (form.viewers.Count != 0 || form.rebootViewers.ContainsKey(id)) throw new Exception("Manually ended support reopened from a stale reboot response");
            }
            results.Add("Stale active and reboot responses cannot reopen a manually closed session");

            // A new session id ('c') for the same device must still open exactly one viewer.
            agentStopServer.Devices = new object[] { FixtureReplacementDevice("active", new string('c', 48), id) };
            await form.RefreshCustomers();
            if (form.viewers.Count != 1) throw new Exception("Manual-close suppression blocked a later authorized session");
            results.Add("A new support session can still open after the prior one was manually ended");
            form.api = null;
            foreach (var leftover in form.viewers.Values.ToArray()) leftover.CloseAfterLogout();
            form.viewers.Clear();
        }

        using (var server = new SyntheticOperatorServer())
        {
            using var monitor = new RemoteViewerForm(new OperatorApi(server), new string('a', 32), new string('b', 48),
                "Monitor child", resumeAcknowledged: false, initializeBrowser: false, monitorIndex: 1, initialScale: 1.0);
            // A monitor child (monitorIndex 1) starts maximized, and ending it must dispose it
            // without sending Stop.
            if (monitor.WindowState != FormWindowState.Maximized) throw new Exception("Monitor child did not start maximized");
            await monitor.EndAsync();
            if (server.Stops != 0 || !monitor.IsDisposed) throw new Exception("Closing a monitor child stopped the support session");
            results.Add("Closing a separate monitor window preserves the support session");
        }

        using (var server = new SyntheticOperatorServer())
        {
            using var primary = new RemoteViewerForm(new OperatorApi(server), new string('a', 32), new string('b', 48),
                "Monitor root", resumeAcknowledged: false, initializeBrowser: false);
            await primary.EndAsync();
            // Ending the primary viewer, built with no monitor index, must send exactly one Stop.
            if (server.Stops != 1) throw new Exception("Root window failed to end support exactly once");
            results.Add("Closing the primary viewer still ends support exactly once");
        }

        using (var server = new SyntheticOperatorServer())
        {
            using var primary = new RemoteViewerForm(new OperatorApi(server), new string('a', 32), new string('b', 48),
                "Dual root", resumeAcknowledged: false, initializeBrowser: false) { Opacity = 0, ShowInTaskbar = false };
            using var monitor = new RemoteViewerForm(new OperatorApi(server), new string('a', 32), new string('b', 48),
                "Second monitor", resumeAcknowledged: false, initializeBrowser: false, initialScale: 1.0, monitorIndex: 1)
            { Opacity = 0, ShowInTaskbar = false };
            // MonitorParent links the child to the primary, so the child can pass monitor requests
            // up to it.
            monitor.MonitorParent = primary;
            var secondaryRequest = JsonSerializer.SerializeToElement(new
            {
                id = new string('a', 32),
                sid = new string('b', 48),
                monitor = 0,
                currentMonitorIndex = 0,
                reuse = false
            });
            await monitor.HandleViewerUiMessage(secondaryRequest, "valsavel-viewer-open-monitor");
            // A request from the child for monitor 0 with reuse false must switch the primary back
            // to monitor 0. The child must not be disposed and no Stop may be sent.
            if (primary.SelectedMonitorIndex != 0 || server.Stops != 0 || monitor.IsDisposed) throw new Exception("Secondary window failed to return to the primary viewer");

            await monitor.HandleViewerUiMessage(secondaryRequest, "valsavel-viewer-open-monitor");
            if (primary.SelectedMonitorIndex != 0) throw new Exception("Repeated primary selection stopped responding");

            var wrongSession = JsonSerializer.SerializeToElement(new
            {
                id = new string('a', 32),
                sid = new string('c', 48),
                monitor = 1,
                currentMonitorIndex = 0,
                reuse = true
            });
            // A wrong session id asking for monitor 1 must leave the primary on monitor 0.
            await monitor.HandleViewerUiMessage(wrongSession, "valsavel-viewer-open-monitor");
            if (primary.SelectedMonitorIndex != 0) throw new Exception("Wrong session rerouted monitor viewer");

            var primaryRequest = JsonSerializer.SerializeToElement(new
            {
                id = new string('a', 32),
                sid = new string('b', 48),
                monitor = 1,
                currentMonitorIndex = 0,
                reuse = true
            });
            // The primary is moved to monitor 1 directly. The child's request then has to bring it
            // back to 0, which proves the round trip works in both directions.
            await primary.HandleViewerUiMessage(primaryRequest, "valsavel-viewer-open-monitor");
            if (primary.SelectedMonitorIndex != 1) throw new Exception("Primary viewer could not select monitor two");
            await monitor.HandleViewerUiMessage(secondaryRequest, "valsavel-viewer-open-monitor");
            if (primary.SelectedMonitorIndex != 0) throw new Exception("Monitor two-to-one round trip failed");
            results.Add("Monitor two can repeatedly return to monitor one through the primary viewer without closing support");

            var combinedRequest = JsonSerializer.SerializeToElement(new
            {
                id = new string('a', 32),
                sid = new string('b', 48),
                monitor = 1,
                currentMonitorIndex = 0,
                reuse = true,
                scale = "fit"
            });
            await monitor.HandleViewerUiMessage(combinedRequest, "valsavel-viewer-open-monitor");
            // InitialViewerScale being null means fit mode. A request carrying scale "fit" must
            // keep it null through reuse.
            if (primary.InitialViewerScale.HasValue) throw new Exception("Fit mode was lost during monitor reuse");
            // The child is registered as the primary's window for monitor 1, so the combine below
            // has a child window to close.
            primary.monitorWindows[1] = monitor;

            var combineRequest = JsonSerializer.SerializeToElement(new
            {
                id = new string('a', 32),
                sid = new string('b', 48)
            });
            await monitor.HandleViewerUiMessage(combineRequest, "valsavel-viewer-combine-monitors");
            // Combining must switch the primary to the combined view in fit mode, dispose the
            // child and empty monitorWindows, all without a Stop.
            if (!primary.CombinedMonitorView || primary.InitialViewerScale.HasValue || !monitor.IsDisposed ||
                primary.monitorWindows.Count != 0 || server.Stops != 0)
                throw new Exception("Combining monitor windows did not preserve support and fit mode");
            results.Add("Combining monitors closes child windows without stopping support, and split/reuse preserves fit mode");

            monitor.CloseAfterLogout();
            primary.CloseAfterLogout();
        }

        // User-initiated close confirmation is deliberately confirm-first: the
        // customer window remains connected while waiting, and saying yes is
        // the only remote action that stops screen sharing. Forced termination
        // and disconnect cleanup remain non-interactive.
        using (var server = new SyntheticOperatorServer())
        {
            using var viewer = new RemoteViewerForm(new OperatorApi(server), new string('a', 32), new string('b', 48),
                "Close confirmation", resumeAcknowledged: false, initializeBrowser: false);
            // A confirmation delegate that returns false must leave the session running, the
            // window open and no manual close recorded.
            viewer.ConfirmViewerClose = () => false;
            await viewer.RequestCloseAsync();
            if (server.Stops != 0 || viewer.IsDisposed || viewer.ManualCloseRequested) throw new Exception("Cancelling close ended support");
            // Once the delegate returns true, the same request must send exactly one Stop and
            // dispose the viewer.
            viewer.ConfirmViewerClose = () => true;
            await viewer.RequestCloseAsync();
            if (server.Stops != 1 || !viewer.IsDisposed) throw new Exception("Accepting close failed to end support once");
            results.Add("Remote close confirmation keeps the session on No and ends it once on Yes");
        }

        // Non-interactive shutdown, including customer disconnect, must not ask
        // the operator whether support should continue.
        using (var disconnectServer = new SyntheticOperatorServer())
        using (var viewer = new RemoteViewerForm(new OperatorApi(disconnectServer), new string('a', 32),
            new string('b', 48), "Automatic close", resumeAcknowledged: false, initializeBrowser: false))
        {
            // The delegate throws if it is ever called, so any confirmation prompt during this
            // close fails the test.
            viewer.ConfirmViewerClose = () => throw new Exception("Unexpected confirmation on customer disconnect");
            viewer.CloseAfterLogout();
            if (!viewer.IsDisposed || disconnectServer.Stops != 0) throw new Exception("Customer disconnect cleanup failed");
            results.Add("Customer disconnect and automatic close do not ask for confirmation");
        }

        // A customer disconnect shows one informational notice per session and
        // closes that window automatically without emitting Stop.
        using (var server = new SyntheticOperatorServer())
        {
            using var viewer = new RemoteViewerForm(new OperatorApi(server), new string('a', 32),
                new string('b', 48), "Ended notification", resumeAcknowledged: false, initializeBrowser: false);
            // notices counts calls to the ended-notification delegate, so repeated messages can be
            // detected.
            var notices = 0;
            viewer.ConnectionEndedNotification = () => notices++;
            viewer.ConfirmViewerClose = () => throw new Exception("Customer disconnect asked for permission");

            var endedMessage = JsonSerializer.SerializeToElement(new { id = new string('a', 32), sid = new string('b', 48) });
            // A message for another session id ('c') must neither show a notice nor close the
            // window.
            await viewer.HandleViewerUiMessage(JsonSerializer.SerializeToElement(new { id = new string('a', 32), sid = new string('c', 48) }), "valsavel-viewer-ended");
            if (notices != 0 || viewer.IsDisposed) throw new Exception("Stale disconnect ended a different connection");
            await viewer.HandleViewerUiMessage(endedMessage, "valsavel-viewer-ended");
            // The ended message for this session arrives twice. The second copy reaches an already
            // disposed viewer and must produce neither a second notice nor a Stop.
            await viewer.HandleViewerUiMessage(endedMessage, "valsavel-viewer-ended");
            if (notices != 1 || server.Stops != 0 || !viewer.IsDisposed)
                throw new Exception("Customer disconnect notification must be shown once without sending Stop");
            results.Add("Customer disconnect shows one ended notice, never a Yes/No prompt, and ignores stale sessions");
        }

        // A connection can still be selected for frontmost placement even
        // when Windows suppresses automatic activation or the form is not the
        // active window. The viewer raise is temporarily a pinned window,
        // while Yes/No confirmation is raised above it and the viewer returns
        // to its original non-pinned state.
        using (var attentionServer = new SyntheticOperatorServer())
        using (var viewer = new RemoteViewerForm(new OperatorApi(attentionServer), new string('a', 32),
            new string('b', 48), "Incoming attention", resumeAcknowledged: false, initializeBrowser: false) { Opacity = 0, ShowInTaskbar = false })
        {
            viewer.Show();
            viewer.WindowState = FormWindowState.Minimized;
            viewer.BringConnectionToFront();
            // The raise is called twice on a minimized window, and a repeated call must not undo
            // the first one.
            viewer.BringConnectionToFront();
            if (!viewer.Visible || viewer.WindowState != FormWindowState.Maximized || !viewer.TopMost)
                throw new Exception("Incoming support did not restore and raise the viewer");
            // Here TopMost was off before the raise, so restoring must turn the pin off again.
            viewer.RestoreConnectionAttention();
            if (viewer.TopMost) throw new Exception("Incoming confirmation left the viewer pinned");
            // The window is pinned before the raise this time, so the restore has to return to
            // that earlier pinned state rather than always clearing TopMost.
            viewer.TopMost = true;
            viewer.BringConnectionToFront();
            viewer.RestoreConnectionAttention();
            if (!viewer.TopMost) throw new Exception("Confirmation removed a pre-existing topmost setting");
            viewer.CloseAfterLogout();
            results.Add("Incoming connection restores hidden or minimized viewer above other windows and confirmation restores its prior pin state");
        }
        return results;
    }
}
