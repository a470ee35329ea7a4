/*
 * Checks H.264 decoding in a hidden WebView2 window: decoder-check.html is served from the given
 * folder under a virtual host and opened with the sample name in its query. The JSON the page
 * posts back is written to the report file, and its ok field sets the exit code. A 30-second timer
 * and the setup catch block write a failure report instead. Each of these paths closes the form,
 * which ends Application.Run.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RemoteSupport2528;

static class H264DecoderChecks
{
    internal static void Run(string folder, string report, string sample)
    {
        using var host = new Form { Opacity = 0, ShowInTaskbar = false, Width = 80, Height = 80 };
        var view = new WebView2 { Dock = DockStyle.Fill };
        host.Controls.Add(view);
        using var timeout = new System.Windows.Forms.Timer { Interval = 30000 };
        timeout.Tick += (_, _) => { File.WriteAllText(report, "{\"ok\":false,\"error\":\"Video decoder timeout\"}"); Environment.ExitCode = 1; host.Close(); };
        host.Shown += async (_, _) =>
        {
            try
            {
                // A fixed user-data folder under the temp directory keeps this browser profile
                // apart from any other.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "valsavel-h264-decoder-check"));
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.SetVirtualHostNameToFolderMapping("h264-check.invalid", Path.GetFullPath(folder), CoreWebView2HostResourceAccessKind.DenyCors);
                view.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    // Messages from any origin other than the mapped host are ignored.
                    if (!e.Source.StartsWith("https://h264-check.invalid/", StringComparison.Ordinal))
                        return;
                    using var result = JsonDocument.Parse(e.WebMessageAsJson);
                    File.WriteAllText(report, result.RootElement.GetRawText());
                    Environment.ExitCode = result.RootElement.GetProperty("ok").GetBoolean() ? 0 : 1;
                    timeout.Stop();
                    host.Close();
                };
                // The timer starts only after the message handler is attached and before
                // navigation, so it also covers page loading.
                timeout.Start();
                view.Source = new Uri("https://h264-check.invalid/decoder-check.html?sample=" + Uri.EscapeDataString(sample));
            }
            catch (Exception ex)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                Environment.ExitCode = 1;
                host.Close();
            }
        };
        Application.Run(host);
    }
}
