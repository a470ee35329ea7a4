using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RemoteSupport2528;

internal sealed class PrivacyScreen : Form
{
    internal PrivacyScreen()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        // Spans every monitor; a manual start position keeps the bounds given here.
        StartPosition = FormStartPosition.Manual;
        Bounds = SystemInformation.VirtualScreen;
        BackColor = Color.Black;

        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "원격지원 중 · F12로 지원을 종료할 수 있습니다.",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font("Malgun Gothic", 18F)
        });
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            // No-activate, tool-window and click-through extended styles, so the overlay never
            // takes focus or mouse input.
            p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020;
            return p;
        }
    }

    internal void Open()
    {
        // The affinity call needs a real window handle before the form is shown.
        CreateControl();
        // 0x11 excludes the window from screen capture, so the technician still sees the desktop
        // beneath it. Failure throws before Show, so the screen never covers the desktop when it
        // cannot be hidden from capture.
        if (!SetWindowDisplayAffinity(Handle, 0x00000011))
        {
            throw new InvalidOperationException("이 Windows 환경에서는 원격지 화면 가리기를 지원하지 않습니다.");
        }

        Show();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
}
