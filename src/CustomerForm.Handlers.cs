using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteSupport2528;

sealed partial class CustomerForm : Form
{
    const uint WmNcLeftButtonDown = 0xA1;
    const int HtCaption = 2;

    bool changingShortcut;

    static FileEntry DescribeEntry(FileSystemInfo entry)
        => new(entry.Name, entry.FullName, (entry.Attributes & FileAttributes.Directory) != 0, entry is FileInfo file ? file.Length : 0L, entry.LastWriteTimeUtc.ToString("o"));

    static PointF ReadPoint(JsonElement point)
        => new((float)point.GetProperty("x").GetDouble(), (float)point.GetProperty("y").GetDouble());

    async void OnStopSupport(object? s, EventArgs e) => await StopSupport();
    async void OnTimer(object? s, EventArgs e) => await TickAsync();
    async void OnScreenTimer(object? s, EventArgs e) => await SendScreenAsync();
    async void OnLoad(object? sender, EventArgs e)
    {
        if (resumeStartup)
        {
            customerAutoHidden = true;
            Hide();
            if (customerTray != null)
            {
                customerTray.Text = CustomerIdentity.DisplayName + " 원격지원 재연결 중";
            }
        }
        if (runtime == null)
        {
            LoadCredential();
        }
        // One tick runs before the timers start, so a close during it leaves them stopped.
        await TickAsync();
        if (!exiting)
        {
            timer.Start();
            screenTimer.Start();
        }
    }

    async Task SendVirusScanStart(string sessionId, string requestId)
    {
        try
        {
            string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
            if (!File.Exists(tool)) throw new FileNotFoundException("Microsoft Defender 검사 도구를 찾을 수 없습니다.");
            using Process? p = Process.Start(new ProcessStartInfo(tool){Arguments="-Scan -ScanType 1",UseShellExecute=false,CreateNoWindow=true}) ?? throw new IOException("바이러스 검사를 시작하지 못했습니다.");
            await FeatureResult(sessionId,"notice",new Notice("Microsoft Defender 빠른 검사를 시작했습니다."),requestId);
            // Cancelling support stops the wait only; the scan process keeps running.
            await p.WaitForExitAsync(supportCancellation.Token);
            // A nonzero exit code is reported as a notice flagged true, pointing the customer to
            // Windows Security.
            if(HasSession(sessionId))await FeatureResult(sessionId,"notice",new ErrorNotice(p.ExitCode==0?"바이러스 검사 완료":"바이러스 검사 결과를 고객 PC의 Windows 보안에서 확인해 주세요.",p.ExitCode!=0),requestId);
        }
        catch (OperationCanceledException){}
        catch (Exception ex)
        {
            if(HasSession(sessionId))await FeatureResult(sessionId,"notice",new ErrorNotice(ex.Message,true),requestId);
        }
    }

    Task SendRequestedFile(string requestedPath, string sessionId) => SendFile(requestedPath, sessionId, false, false, "");

    Task SendFilePreview(string path, string sessionId, string requestId) => SendFile(path, sessionId, true, true, requestId);

    async Task RunQueuedTransfer(Task previous, string sessionId, Func<Task> transfer)
    {
        try
        {
            // Awaiting the prior transfer first keeps queued transfers strictly in order; a
            // failure in it lands in this catch, so the next transfer is skipped.
            await previous;
            // The session may have ended while waiting, so the transfer runs only if it is still
            // live.
            if (HasSession(sessionId)) await transfer();
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Record("file-transfer", exception);
            if (HasSession(sessionId))
            {
                // A failing notice is swallowed so the queue chain itself never faults.
                try
                {
                    await FeatureResult(sessionId, "notice", new ErrorNotice(exception is OperationCanceledException ? "파일 전송을 취소했습니다." : exception.Message, true), "");
                }
                catch
                {
                }
            }
        }
    }

    void ApplyRoundedRegion()
    {
        // A zero-sized form, as when minimized, would give an empty rounded path.
        if (Width < 1 || Height < 1) return;
        using GraphicsPath path = CustomerNumberButton.Rounded(new RectangleF(0f, 0f, Width, Height), 12 * MonitorDpi.Of(this) / 96f);
        // The old region is disposed only after the new one is assigned, so the form never holds a
        // disposed region.
        Region? previous = Region;
        Region = new Region(path);
        previous?.Dispose();
        Invalidate();
    }

    void OnShapeChanged(object? sender, EventArgs e) => ApplyRoundedRegion();

    void OnDragMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Releasing capture and sending a non-client left button down on the caption lets
            // Windows drag the borderless form.
            ReleaseCapture();
            SendMessage(Handle, WmNcLeftButtonDown, HtCaption, IntPtr.Zero);
        }
    }

    void OnCloseClick(object? sender, EventArgs e) => Close();

    void OnMinimizeClick(object? sender, EventArgs e) => WindowState = FormWindowState.Minimized;

    void OnShortcutChanged(CheckBox shortcut)
    {
        if (changingShortcut) return;
        try
        {
            CustomerDesktopShortcut.Set(CustomerIdentity.Account, shortcut.Checked, Environment.ProcessPath, CustomerIdentity.Number, null);
            CustomerDesktopShortcut.SavePreference(CustomerIdentity.Account, shortcut.Checked);
        }
        catch (Exception exception)
        {
            // The flag stops the programmatic Checked reset from re-entering this handler and
            // retrying the change.
            changingShortcut = true;
            // The box is reset to whether the shortcut actually exists, not simply toggled back.
            shortcut.Checked = CustomerDesktopShortcut.Exists(CustomerIdentity.Account, null);
            changingShortcut = false;
            MessageBox.Show(this, exception.Message, "바탕화면 바로가기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    void OnLauncherChanged(object? sender, EventArgs e) => RefreshLauncherMessage();

    async void OnOperatorChosen(int number) => await ChooseOperator(number);
}
