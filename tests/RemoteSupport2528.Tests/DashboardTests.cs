using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class DashboardTests
{
    /// <summary>
    /// Fixed values, so every device in a test shares one id and one session id.
    /// </summary>
    private static readonly string id = new('a', 32), sid = new('b', 48);

    private static object Device(string status, bool online, string session) =>
        new { id, name = "고객 PC", status, online, sid = session, requestedForMe = true, preferredNumber = 1 };

    private static async Task Refresh(OperatorForm form, SyntheticOperatorServer server)
    {
        Ui.Menu(form, "새로고침");
        // The message is cleared afterwards, so the next refresh cannot pass this wait on stale
        // text.
        await Ui.Until(() => form.message.Text.StartsWith("대기 "), "refresh did not finish");
        form.message.Text = "";
    }

    [Fact]
    public void RebootClosesTheViewerKeepsTheSessionAndReopensIt() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [] };
        // Released up front, so any logout the form makes completes without the test stepping in.
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        server.Devices = [Device("active", true, sid)];
        await Refresh(form, server);
        var first = form.viewers[id];
        Assert.Equal("원격지원 중", form.grid.Rows[0].Cells["status"].Value);
        Assert.Equal("고객 PC", form.grid.Rows[0].Cells["customer"].Value);
        // The viewer is confirmed before the reboot; the pair stored for the reboot keeps this as
        // true.
        await first.HandleViewerUiMessage(JsonSerializer.SerializeToElement(new { id, sid }), "valsavel-viewer-confirmed");

        server.Devices = [Device("restarting", false, sid)];
        await Refresh(form, server);
        Assert.True(first.IsDisposed);
        Assert.Empty(form.viewers);
        Assert.Equal((sid, true), form.rebootViewers[id]);
        Assert.Equal("재부팅 중", form.grid.Rows[0].Cells["status"].Value);

        server.Devices = [Device("active", true, sid)];
        await Refresh(form, server);
        Assert.NotSame(first, form.viewers[id]);
        Assert.Empty(form.rebootViewers);
        // No stop is sent: the reboot keeps the session and only the viewer is replaced.
        Assert.Equal(0, server.Stops);
        form.viewers[id].CloseAfterLogout();
    });

    [Fact]
    public void ManuallyEndedSessionStaysClosedUntilANewSessionStarts() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        server.Devices = [Device("active", true, sid)];
        await Refresh(form, server);
        await form.viewers[id].EndAsync();
        Assert.Equal(1, server.Stops);
        Assert.Empty(form.viewers);

        // The same session is still active, so it is stopped again rather than reopened.
        await Refresh(form, server);
        Assert.Empty(form.viewers);
        Assert.Equal(2, server.Stops);

        // A new session id is what lets a viewer open again.
        server.Devices = [Device("active", true, new string('c', 48))];
        await Refresh(form, server);
        Assert.Single(form.viewers);
        form.viewers[id].CloseAfterLogout();
    });

    [Fact]
    public void ExpiredLoginIsRenewedAndWaitingRestoredWithoutLogout() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [5] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        var session = form.api;
        // One list call comes back expired; the form signs in again without logging out and keeps
        // the same api object.
        server.ExpireLists = 1;
        Ui.Menu(form, "새로고침");
        await Ui.Until(() => form.message.Text == "로그인 연결을 복구했습니다.", "login was not renewed");
        Assert.Equal(2, server.Logins);
        Assert.Equal(0, server.Logouts);
        Assert.Same(session, form.api);
        Assert.True(server.Waiting.SetEquals([1, 5]));
        Assert.True(form.dashboard.Visible);
    });
}
