/*
 * Builds the operator-side WinForms pieces: a read-only report grid that exports to CSV,
 * custom-painted banner, icons, buttons, labels and panels, an HTTP client for the support
 * server's API, and a hidden regression runner. Most painted controls scale their geometry by
 * monitor DPI divided by 96, and several reuse the rounded path from CustomerNumberButton.
 * OperatorApi keeps one cookie jar and one CSRF token across calls. Login sets the token that
 * later calls send, its cookies can then be copied into a WebView2 view, and RenewLogin replays
 * the last login from a DPAPI-protected copy of the password.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;

namespace RemoteSupport2528;

internal sealed class OperatorReportWindow : Form
{
    public OperatorReportWindow(string title, string[] columns, string[][] rows)
    {
        Icon = AppIcons.Agent;
        Text = title; Size = new(790, 470); StartPosition = FormStartPosition.CenterParent; Font = new("Malgun Gothic", 10.0f);
        var table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
        // Each column's header text doubles as its name, so the grid holds the same strings that
        // the CSV export writes.
        foreach (var column in columns) table.Columns.Add(column, column);
        foreach (var row in rows) table.Rows.Add(row.Cast<object>().ToArray());
        var save = new Button { Text = "CSV 파일로 저장", Dock = DockStyle.Bottom, Height = 42 };
        save.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "CSV 파일|*.csv", FileName = "valsavel-지원이력.csv" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Writes the header row first, then every data row, with each cell passed through Csv
            // and the cells joined by commas. The UTF8Encoding(true) writes a byte-order mark,
            // which spreadsheet programs use to detect UTF-8 and read the Korean text correctly.
            File.WriteAllLines(dialog.FileName, new[] { columns }.Concat(rows).Select(row => string.Join(",", row.Select(Csv))), new UTF8Encoding(true));
        };
        // The Fill grid is added before the Bottom button. WinForms docks from the back of the
        // z-order, so the button takes its 42-pixel strip first and the grid fills what is left.
        Controls.Add(table);
        Controls.Add(save);
        OperatorTypography.Apply(this);
    }

    /// <summary>
    /// Always wraps the value in double quotes and doubles any quote inside it, so commas and
    /// quotes stay within one cell. A leading =, +, - or @ gets an apostrophe so spreadsheets read
    /// the cell as text, not as a formula. For example, =SUM becomes "'=SUM", a"b becomes "a""b",
    /// and an empty string becomes "".
    /// </summary>
    internal static string Csv(string value) => "\"" + ((value.Length > 0 && "=+-@".Contains(value[0])) ? "'" : "") + value.Replace("\"", "\"\"") + "\"";
}

internal sealed class OperatorLoginBanner : Panel
{
    /// <summary>
    /// A copy of the embedded banner image, or null when the resource is absent. The control owns
    /// it and disposes it in Dispose.
    /// </summary>
    private readonly Image? photo;
    internal string Company { get; private set; } = "";

    private readonly Label heading = new() { Dock = DockStyle.Fill, BackColor = Color.Transparent, ForeColor = Color.FromArgb(24, 83, 116), Font = new("Malgun Gothic", 9F), TextAlign = ContentAlignment.BottomLeft, Padding = new(20, 85, 150, 14) };

    public OperatorLoginBanner()
    {
        DoubleBuffered = true;
        using var stream = typeof(OperatorLoginBanner).Assembly.GetManifestResourceStream("RemoteSupport2528.agent-banner.png");
        if (stream is not null)
        {
            using var image = Image.FromStream(stream);
            // Image.FromStream needs its stream to stay open while the image is in use, so the
            // pixels are copied into a separate Bitmap before the stream and the temporary image
            // are disposed.
            photo = new Bitmap(image);
        }
        Controls.Add(heading);
        // Calling with an empty name gives the heading its default text and makes the background
        // draw the generic brand mark.
        SetCompany("");
    }

    internal void SetCompany(string company)
    {
        Company = company;
        // Repaints because OnPaintBackground picks the company mark or the generic mark from
        // Company.
        Invalidate();
        heading.Text = (company.Length > 0 ? company + " " : "") + "에이전트 프로그램";
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Without the embedded image, the banner falls back to a horizontal gradient from light
        // blue to white.
        if (photo is not null) e.Graphics.DrawImage(photo, ClientRectangle);
        else using (var gradient = new LinearGradientBrush(ClientRectangle, Color.FromArgb(214, 242, 251), Color.White, 0f))
            e.Graphics.FillRectangle(gradient, ClientRectangle);
        // Turns monitor DPI into a scale factor. At 144 DPI the factor is 1.5, so the brand
        // rectangle becomes 30, 52.5, 255 by 66.
        var dpi = MonitorDpi.Of(this) / 96f;
        if (Company.Length > 0)
            AppBrand.DrawCompany(e.Graphics, new RectangleF(20 * dpi, 35 * dpi, 170 * dpi, 44 * dpi), Company);
        else
            AppBrand.Draw(e.Graphics, new RectangleF(20 * dpi, 35 * dpi, 170 * dpi, 44 * dpi));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) photo?.Dispose();
        base.Dispose(disposing);
    }
}

internal sealed class OperatorCredentialIcon : Control
{
    private readonly bool password;
    public OperatorCredentialIcon(bool password) => this.password = password;

    /// <summary>
    /// Draws a glyph centred in the control. The non-password form is two stacked filled ellipses.
    /// The password form is an arc over a rounded filled rectangle with a short white stroke
    /// through it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var dpi = MonitorDpi.Of(this) / 96f;
        var x = Width / 2f;
        var y = Height / 2f;
        using var paint = new SolidBrush(Color.FromArgb(155, 165, 173));
        using var line = new Pen(paint, 2 * dpi);
        if (!password)
        {
            e.Graphics.FillEllipse(paint, x - 4 * dpi, y - 9 * dpi, 8 * dpi, 8 * dpi);
            e.Graphics.FillEllipse(paint, x - 7 * dpi, y, 14 * dpi, 11 * dpi);
            return;
        }
        // Sweeping 180 degrees from a start of 180 draws the upper half of the ellipse only, so
        // the arc opens downward onto the rectangle below it.
        e.Graphics.DrawArc(line, x - 4 * dpi, y - 9 * dpi, 8 * dpi, 11 * dpi, 180, 180);
        using var path = CustomerNumberButton.Rounded(new RectangleF(x - 6 * dpi, y - 2 * dpi, 12 * dpi, 11 * dpi), 2 * dpi);
        e.Graphics.FillPath(paint, path);
        using var dot = new Pen(Color.White, 1.2f * dpi);
        e.Graphics.DrawLine(dot, x, y + 2 * dpi, x, y + 6 * dpi);
    }
}

/// <summary>
/// Kind picks the glyph: 2 draws a toothed outline, 0 a rectangle with three lines, and any other
/// value an ellipse with a tail and three dots. The parameterless constructor uses kind 0.
/// </summary>
internal sealed class OperatorRoundMenuButton(int kind) : Button
{
    private readonly int kind = kind;
    public OperatorRoundMenuButton() : this(0) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clears to BackColor because the filled circle does not cover the corners of the button.
        e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var dpi = MonitorDpi.Of(this) / 96f;
        var x = Width / 2f;
        var y = Height / 2f;
        var r = 14 * dpi;
        using var fill = new SolidBrush(Color.FromArgb(213, 230, 239));
        e.Graphics.FillEllipse(fill, x - r, y - r, 2 * r, 2 * r);
        using var pen = new Pen(Color.White, 1.7f * dpi);
        if (kind == 2)
        {
            // Builds 32 points around the centre, one every 11.25 degrees, starting straight up. i
            // % 4 < 2 keeps two points at radius 10 and then two at 7.5, which gives eight teeth.
            var points = Enumerable.Range(0, 32).Select(i =>
            {
                var theta = i * Math.PI / 16 - Math.PI / 2;
                var radius = (i % 4 < 2 ? 10f : 7.5f) * dpi;
                return new PointF(x + (float)Math.Cos(theta) * radius, y + (float)Math.Sin(theta) * radius);
            }).ToArray();
            e.Graphics.DrawPolygon(pen, points);
            e.Graphics.DrawEllipse(pen, x - 3 * dpi, y - 3 * dpi, 6 * dpi, 6 * dpi);
        }
        else if (kind == 0)
        {
            e.Graphics.DrawRectangle(pen, x - 6 * dpi, y - 7 * dpi, 12 * dpi, 14 * dpi);
            for (var i = -1; i <= 1; i++) e.Graphics.DrawLine(pen, x - 3 * dpi, y + i * 3 * dpi, x + 3 * dpi, y + i * 3 * dpi);
        }
        else
        {
            e.Graphics.DrawEllipse(pen, x - 8 * dpi, y - 6 * dpi, 16 * dpi, 12 * dpi);
            e.Graphics.DrawLine(pen, x - 4 * dpi, y + 5 * dpi, x - 6 * dpi, y + 9 * dpi);
            for (var i = -1; i <= 1; i++) e.Graphics.FillEllipse(Brushes.White, x + i * 4 * dpi - dpi, y - dpi, 2 * dpi, 2 * dpi);
        }
    }
}

internal sealed class OperatorSoftButton : Button
{
    private bool hovering;
    public OperatorSoftButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovering = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovering = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var dpi = MonitorDpi.Of(this) / 96f;
        // Insets the shape by one scaled pixel so the border pen stays inside the bounds. The
        // floor of 1 keeps the gradient rectangle non-empty, because LinearGradientBrush rejects a
        // zero-size rectangle.
        var rect = new RectangleF(dpi, dpi, Math.Max(1f, Width - 2 * dpi), Math.Max(1f, Height - 2 * dpi));
        // Treats a strong blue with little red as the dark style. For example, (0,120,215) counts
        // as dark, while white (255,255,255) fails the red test.
        var dark = BackColor.B > 100 && BackColor.R < 60;
        using var path = CustomerNumberButton.Rounded(rect, 4 * dpi);
        // The 90-degree gradient runs top to bottom. Hovering changes only the top colour in the
        // dark style, and only the bottom colour in the light style.
        using var fill = new LinearGradientBrush(rect,
            dark ? (hovering ? Color.FromArgb(40, 166, 211) : Color.FromArgb(32, 153, 198)) : Color.White,
            dark ? Color.FromArgb(0, 126, 178) : (hovering ? Color.FromArgb(230, 238, 244) : Color.FromArgb(233, 237, 241)), 90f);
        // Clearing to the parent's colour lets the rounded corners blend in. If there is no
        // parent, a fixed light gray is used.
        e.Graphics.Clear(Parent?.BackColor ?? Color.FromArgb(235, 237, 239));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(fill, path);
        using var border = new Pen(dark ? Color.FromArgb(0, 121, 174) : Color.FromArgb(203, 212, 221), dpi);
        e.Graphics.DrawPath(border, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Round(rect), Enabled ? ForeColor : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Padding of 1 keeps child cells off the painted rounded border. The horizontal line at half
/// height splits the panel into two equal rows.
/// </summary>
internal sealed class OperatorCredentialsPanel : TableLayoutPanel
{
    public OperatorCredentialsPanel() { DoubleBuffered = true; Padding = new Padding(1); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var dpi = MonitorDpi.Of(this) / 96f;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = CustomerNumberButton.Rounded(new RectangleF(dpi / 2, dpi / 2, Width - dpi, Height - dpi), 5 * dpi);
        using var pen = new Pen(Color.FromArgb(207, 214, 220), dpi);
        e.Graphics.DrawPath(pen, path);
        e.Graphics.DrawLine(pen, dpi, Height / 2f, Width - dpi, Height / 2f);
    }
}

internal sealed class OperatorNoticeLink : Label
{
    public OperatorNoticeLink()
    {
        Cursor = Cursors.Hand;
        // Reports itself to accessibility tools as a link, although it remains a Label and has no
        // click behaviour of its own.
        AccessibleRole = AccessibleRole.Link;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

internal sealed class OperatorSingleLineLabel : Label
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // Shrinks the drawing area by the label's Padding, with a 1-pixel floor so a very small
        // label still gets a valid rectangle.
        var area = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
        TextRenderer.DrawText(e.Graphics, Text, Font, area, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

internal sealed class OperatorCompanyLogo : Label
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // Caps the logo width at 190 logical pixels, scaled by DPI, and uses the full height.
        var area = new RectangleF(0, 0, Math.Min(Width, 190 * MonitorDpi.Of(this) / 96f), Height);
        // Only the validity check uses the lowercased text. A valid value is drawn as typed, and
        // anything else falls back to the generic brand mark.
        if (CustomerIdentity.Valid(Text.ToLowerInvariant())) AppBrand.DrawCompany(e.Graphics, area, Text);
        else AppBrand.Draw(e.Graphics, area);
    }
}

internal sealed class OperatorApi : IDisposable
{
    private readonly HttpClient http;
    private readonly CookieContainer cookies = new();
    private byte[]? renewalSecret;
    private string renewalUser = "";

    public int AuthenticationRevision { get; private set; }

    public string Csrf { get; private set; } = "";
    public string Account { get; private set; } = "";

    public OperatorApi(HttpMessageHandler? handler = null)
    {
        // With no handler, the client uses the shared cookie jar and returns redirects unfollowed.
        // A caller-supplied handler is not disposed with the client, so the caller keeps ownership
        // of it.
        http = handler is null
            ? new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false })
            : new HttpClient(handler, false);
    }

    /// <summary>
    /// Sends a GET when there is no body, otherwise POSTs the body serialized as JSON. Each call is
    /// limited to 8 seconds, linked to the caller's token. Any non-success status throws
    /// ApiRequestException with the server's error text, or a default message, plus the status
    /// code.
    /// </summary>
    public async Task<JsonElement> Call(string action, object? body = null, CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "https://remote-support.example/api.php?action=" + action);
        if (Csrf.Length > 0) request.Headers.Add("X-CSRF-Token", Csrf);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var response = await http.SendAsync(request, timeout.Token);
        // Counts responses that carry Set-Cookie, so callers can tell that the session cookies
        // changed since they last looked.
        if (response.Headers.Contains("Set-Cookie")) AuthenticationRevision++;
        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(timeout.Token), cancellationToken: timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new ApiRequestException(json.RootElement.TryGetProperty("error", out var message) ? message.GetString() : "서버 연결 실패", (int)response.StatusCode);
        // Clone detaches the result from the JsonDocument, which is disposed when this method
        // returns.
        return json.RootElement.Clone();
    }

    public async Task Login(string username, string password)
    {
        // The CSRF token must be stored before the session call so that call sends it in its
        // header.
        var login = await Call("login", new { username, password, remember = true });
        Csrf = login.GetProperty("csrf").GetString()!;
        // Zeroes the previous protected secret before replacing it. The new password copy is
        // encrypted with DPAPI under the current Windows user.
        if (renewalSecret is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(renewalSecret);
        renewalSecret = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        renewalUser = username;
        var session = await Call("session");
        Account = session.GetProperty("account").GetString()!;
    }

    public void CopyCookies(CoreWebView2 view)
    {
        foreach (Cookie item in cookies.GetCookies(new Uri("https://remote-support.example")))
        {
            // Each cookie is pinned to the API host, marked Secure and SameSite Strict, and keeps
            // its HttpOnly flag and path.
            var copy = view.CookieManager.CreateCookie(item.Name, item.Value, "remote-support.example", item.Path);
            copy.IsHttpOnly = item.HttpOnly;
            copy.IsSecure = true;
            copy.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            // DateTime.MinValue marks a session cookie, so no expiry is set and the copy also ends
            // with the browser session.
            if (item.Expires != DateTime.MinValue) copy.Expires = item.Expires.ToUniversalTime();
            view.CookieManager.AddOrUpdateCookie(copy);
        }
    }

    /// <summary>
    /// Returns false when no login has happened yet, or when decryption or the repeated login fails
    /// for any reason. The decrypted bytes are zeroed whether or not the login succeeds.
    /// </summary>
    public async Task<bool> RenewLogin()
    {
        if (renewalSecret is null) return false;
        byte[]? plain = null;
        try
        {
            plain = System.Security.Cryptography.ProtectedData.Unprotect(renewalSecret, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            await Login(renewalUser, Encoding.UTF8.GetString(plain));
            return true;
        }
        catch { return false; }
        finally { if (plain is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Clears the stored secret and user name before disposing the client. Any later call will fail
    /// on the disposed client.
    /// </summary>
    public void Dispose()
    {
        if (renewalSecret is not null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(renewalSecret); renewalSecret = null; }
        renewalUser = "";
        http.Dispose();
    }
}

internal sealed class OperatorBrandPanel : Panel
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(20, 40, 80), Color.FromArgb(37, 99, 235), 18);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        // Font sizes are pixel fractions of the panel height. At a height of 100 the sizes are 36,
        // 14 and 10 pixels.
        using var big = new Font("Segoe UI", Height * 0.36f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sub = new Font("Malgun Gothic", Height * 0.14f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var tag = new Font("Segoe UI", Height * 0.10f, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(e.Graphics, "valsavel", big, new Point((int)(Width * 0.05), (int)(Height * 0.10)), Color.White);
        TextRenderer.DrawText(e.Graphics, "상담원 매니저", sub, new Point((int)(Width * 0.053), (int)(Height * 0.66)), Color.FromArgb(206, 224, 255));
        // The tag is right-aligned and vertically centred in a box that starts at 60% of the width
        // and spans 35%.
        TextRenderer.DrawText(e.Graphics, "REMOTE SUPPORT", tag, new Rectangle((int)(Width * 0.6), 0, (int)(Width * 0.35), Height), Color.FromArgb(170, 219, 255), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }
}

internal static class OperatorRegression
{
    /// <summary>
    /// Runs the synthetic manager scenario inside an invisible 1×1 form and writes the JSON result
    /// to path. On failure it sets exit code 1 and writes the exception instead.
    /// </summary>
    internal static void Run(string path)
    {
        using var host = new Form { ShowInTaskbar = false, Opacity = 0, Size = new Size(1, 1) };
        host.Shown += async (_, _) =>
        {
            try { File.WriteAllText(path, JsonSerializer.Serialize(new { ok = true, observed = await OperatorForm.RunSyntheticManagerAsync() }, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Environment.ExitCode = 1; File.WriteAllText(path, JsonSerializer.Serialize(new { ok = false, error = ex.ToString() })); }
            finally { host.Close(); }
        };
        // Blocks until the Shown handler closes the host in its finally block, which happens after
        // the result file has been written.
        Application.Run(host);
    }
}
