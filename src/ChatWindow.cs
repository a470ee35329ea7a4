namespace RemoteSupport2528;

/// <summary>
/// Chat with the counselor. Sent text is not echoed here: the server returns it as the customer's
/// own message, so the log shows only what the server really accepted.
/// </summary>
internal sealed class ChatWindow : Form
{
    private readonly Func<string, Task> send;
    private readonly TextBox log = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = Color.White
    };
    private readonly TextBox input = new() { Dock = DockStyle.Fill };
    private readonly Button sendButton = new() { Text = "보내기", Dock = DockStyle.Right, Width = 80 };

    internal ChatWindow(Func<string, Task> send)
    {
        this.send = send;
        Text = CustomerIdentity.DisplayName + " · 상담원 채팅";
        Icon = AppIcons.Customer;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(420, 480);
        MinimumSize = new Size(300, 240);
        Panel bar = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(4) };
        bar.Controls.Add(input);
        bar.Controls.Add(sendButton);
        Controls.Add(log);
        Controls.Add(bar);
        // Enter in the input box presses the send button.
        AcceptButton = sendButton;
        sendButton.Click += async (_, _) => await Send();
        Shown += (_, _) => input.Focus();
    }

    internal void AddMessage(string sender, string text) => Append(sender + ": " + text);

    private void Append(string line)
    {
        if (IsDisposed) return;
        log.AppendText((log.TextLength > 0 ? Environment.NewLine : "") + line);
    }

    private async Task Send()
    {
        string text = input.Text.Trim();
        if (text.Length == 0) return;
        // Disabled while sending, so a second Enter cannot send the same text twice.
        sendButton.Enabled = false;
        try
        {
            await send(text);
            if (!IsDisposed) input.Clear();
        }
        catch (Exception error)
        {
            // Shown in the chat instead of thrown, since nothing above the click handler catches it.
            Append("알림: " + error.Message);
        }
        finally
        {
            if (!IsDisposed) sendButton.Enabled = true;
        }
    }
}
