namespace RemoteSupport2528.Tests;

public class LayoutTests
{
    /// <summary>
    /// Turns a 96-DPI size into monitor pixels, e.g. 400 at 144 DPI is 600.
    /// </summary>
    private static Size Fixed(OperatorForm form, int width, int height) =>
        new((int)Math.Round(width * MonitorDpi.Of(form) / 96F), (int)Math.Round(height * MonitorDpi.Of(form) / 96F));

    [Fact]
    public void DisplayScaleChangesReturnToTheFixedLoginAndDashboardLayouts() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [2, 3, 4, 5, 6] };
        server.ReleaseLogout.TrySetResult();
        using var form = Ui.Manager(server);
        // A 1.5 scale stands for a display scale change; restoring must undo it.
        form.Scale(new SizeF(1.5F, 1.5F));
        form.RestoreManagerLayout();
        form.PerformLayout();
        Assert.Equal(Fixed(form, 400, 448), form.ClientSize);
        // Equal minimum and maximum sizes keep the window from being resized.
        Assert.Equal(form.MinimumSize, form.MaximumSize);
        Assert.Equal(148F * MonitorDpi.Of(form) / 96F, form.Controls.OfType<TableLayoutPanel>().Single().RowStyles[1].Height, 1);
        Assert.InRange(form.login.Bounds.Bottom, 1, form.login.Parent!.ClientSize.Height);
        // The rounded region still covers a point 4 by 2 logical pixels inside the bottom-left
        // corner.
        Assert.True(form.Region!.IsVisible(4 * MonitorDpi.Of(form) / 96F, form.Height - 2 * MonitorDpi.Of(form) / 96F));

        await Ui.SignIn(form);
        // Stopped, so no refresh changes the grid while it is measured.
        form.timer.Stop();
        form.Scale(new SizeF(1.5F, 1.5F));
        form.RestoreManagerLayout();
        form.PerformLayout();
        Assert.Equal(Fixed(form, 448, 422), form.ClientSize);
        Assert.Equal(6, form.grid.Rows.Count);
        // Six rows exist but the fixed height shows five.
        Assert.Equal(5, form.grid.DisplayedRowCount(false));
        Assert.Equal(GraphicsUnit.Pixel, form.grid.DefaultCellStyle.Font.Unit);
    });

    [Fact]
    public void SettingsMenuEndsWithVersionThenExit() => Ui.Run(() =>
    {
        using var form = new OperatorForm(testing: true);
        var labels = Ui.Find<OperatorRoundMenuButton>(form, button => button.AccessibleName == "환경설정").ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
        Assert.Equal(["현재 버전 확인", "종료"], labels.Skip(labels.Length - 2));
        Assert.Equal("현재 버전 0.7.0.32", OperatorForm.CurrentVersionText);
        Assert.True(CustomerIdentity.Valid("elmevio"));
        // Any other identity is refused, and the check is case-sensitive.
        Assert.False(CustomerIdentity.Valid("other"));
        Assert.False(CustomerIdentity.Valid("ELMEVIO"));
        return Task.CompletedTask;
    });
}
