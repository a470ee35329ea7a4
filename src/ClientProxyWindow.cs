/*
 * Shows a dialog that loads the saved proxy options, lets the user pick a mode, host, port and
 * credentials, and writes them back through ClientProxyOptions.Save once the save button's check
 * passes. Mode indexes 0, 1 and 2 map to the stored strings system, manual and none.
 */
namespace RemoteSupport2528;

internal sealed class ClientProxyWindow : Form
{
    public ClientProxyWindow()
    {
        Icon = AppIcons.Customer;
        Text = CustomerIdentity.DisplayName + " · 프록시 설정";
        ClientSize = new(460, 430);
        MinimumSize = new(460, 430);
        Font = new("Malgun Gothic", 10);
        StartPosition = FormStartPosition.CenterParent;
        var c = ClientProxyOptions.Load();
        var list = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new(20), AutoSize = true };
        list.ColumnStyles.Add(new(SizeType.Percent, 30));
        list.ColumnStyles.Add(new(SizeType.Percent, 70));
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        mode.Items.AddRange(new object[] { "Windows 프록시 설정 사용", "수동설정", "프록시 이용하지 않기" });
        // Any stored mode other than manual or none, including an unknown one, selects index 0,
        // the system setting.
        mode.SelectedIndex = c.Mode == "manual" ? 1 : c.Mode == "none" ? 2 : 0;
        var host = new TextBox { Text = c.Host, Dock = DockStyle.Fill };
        // Clamping stops a stored port outside 1 to 65535 from making NumericUpDown throw; a
        // stored 0 shows as 1.
        var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Clamp(c.Port, 1, 65535), Dock = DockStyle.Fill };
        var user = new TextBox { Text = c.Username, Dock = DockStyle.Fill };
        var pass = new TextBox { Text = c.Password, UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        var labels = new[] { "설정", "서버", "포트", "아이디", "암호" };
        var controls = new Control[] { mode, host, port, user, pass };
        // Labels and controls are paired by index, so both arrays must stay five long and in
        // matching order.
        for (var i = 0; i < 5; i++) { list.RowStyles.Add(new(SizeType.AutoSize)); list.Controls.Add(new Label { Text = labels[i], AutoSize = true, Margin = new(0, 8, 0, 12) }, 0, i); controls[i].Margin = new(0, 5, 0, 10); list.Controls.Add(controls[i], 1, i); }
        var note = new Label { Text = "설정은 현재 Windows 사용자에게 암호화하여 저장합니다. 적용 후 프로그램을 다시 실행해 주세요.", AutoSize = true, MaximumSize = new(390,0), ForeColor = Color.DimGray };
        list.Controls.Add(note, 0, 5); list.SetColumnSpan(note, 2);
        var save = new Button { Text = "저장", Dock = DockStyle.Bottom, Height = 42 };
        save.Click += (_, _) =>
        {
            if (mode.SelectedIndex == 1 && (string.IsNullOrWhiteSpace(host.Text) || host.Text.Contains('/') || host.Text.Contains('@')))
            {
                MessageBox.Show(this, "프록시 서버 이름 또는 IP를 입력해 주세요.", Text);
                return;
            }
            // Only the host is trimmed; all fields are saved even when the mode ignores them.
            ClientProxyOptions.Save(new(mode.SelectedIndex == 1 ? "manual" : mode.SelectedIndex == 2 ? "none" : "system", host.Text.Trim(), (int)port.Value, user.Text, pass.Text));
            Close();
        };
        Controls.Add(list); Controls.Add(save);
    }
}
