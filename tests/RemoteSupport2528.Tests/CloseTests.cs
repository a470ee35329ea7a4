namespace RemoteSupport2528.Tests;

public class CloseTests
{
    [Fact]
    public void CloseLogsOutOnceReleasesNumbersAndClosesViewersLocally() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [2] };
        using var form = Ui.Manager(server);
        await Ui.SignIn(form);
        var id = new string('a', 32);
        server.Devices = [new { id, name = "고객 PC", status = "active", online = true, sid = new string('b', 48), requestedForMe = true, preferredNumber = 1 }];
        Ui.Menu(form, "새로고침");
        await Ui.Until(() => form.viewers.Count == 1, "viewer did not open");
        var viewer = form.viewers[id];
        form.Close();
        await Ui.Until(() => server.LogoutStarted.Task.IsCompleted, "close did not log out");
        Assert.False(form.timer.Enabled);
        Assert.Null(form.api);
        // A second close while the logout is still held open must not start another logout, so
        // Logouts stays at 1.
        form.Close();
        server.ReleaseLogout.TrySetResult();
        await Ui.Until(() => form.loginPanel.Visible, "logout did not finish");
        Assert.Equal(1, server.Logouts);
        Assert.Empty(server.Waiting);
        Assert.True(viewer.IsDisposed);
        Assert.Empty(form.viewers);
        // Viewers close locally only: ending the form sends no stop for their sessions.
        Assert.Equal(0, server.Stops);
    });

    [Fact]
    public void FailedLogoutStillStopsTheHeartbeat() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [], FailLogout = true };
        // Released before sign-in so the failing logout answers at once instead of waiting.
        server.ReleaseLogout.TrySetResult();
        using var form = Ui.Manager(server);
        await Ui.SignIn(form);
        form.Close();
        await Ui.Until(() => form.loginPanel.Visible, "logout did not finish");
        Assert.Equal(1, server.Logouts);
        Assert.False(form.timer.Enabled);
        Assert.Null(form.api);
    });
}
