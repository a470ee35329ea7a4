using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class ViewerTests
{
    private static readonly string id = new('a', 32), sid = new('b', 48);

    /// <summary>
    /// No browser is started, and monitor -1 is the default.
    /// </summary>
    private static RemoteViewerForm Viewer(SyntheticOperatorServer server, int monitor = -1) =>
        new(new OperatorApi(server), id, sid, "고객 PC", initializeBrowser: false, monitorIndex: monitor) { Opacity = 0, ShowInTaskbar = false };

    private static JsonElement Message(object body) => JsonSerializer.SerializeToElement(body);

    [Fact]
    public void FullscreenFollowsThePinChoiceAndRestoresTheWindow() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer();
        using var viewer = Viewer(server);
        viewer.Show();
        var border = viewer.FormBorderStyle;
        // The pin is set first, so the next fullscreen also goes topmost.
        await viewer.HandleViewerUiMessage(Message(new { id, sid, action = "fullscreen-topmost", enabled = true }), "valsavel-viewer-window");
        // A message for another session is ignored, and the border stays.
        await viewer.HandleViewerUiMessage(Message(new { id, sid = new string('c', 48), action = "fullscreen" }), "valsavel-viewer-window");
        Assert.Equal(border, viewer.FormBorderStyle);
        await viewer.HandleViewerUiMessage(Message(new { id, sid, action = "fullscreen" }), "valsavel-viewer-window");
        Assert.Equal(FormBorderStyle.None, viewer.FormBorderStyle);
        Assert.Equal(Screen.FromControl(viewer).Bounds, viewer.Bounds);
        Assert.True(viewer.TopMost);
        // A second fullscreen restores the border and drops topmost.
        await viewer.HandleViewerUiMessage(Message(new { id, sid, action = "fullscreen" }), "valsavel-viewer-window");
        Assert.Equal(border, viewer.FormBorderStyle);
        Assert.False(viewer.TopMost);
        viewer.CloseAfterLogout();
    });

    [Fact]
    public void ClosingAsksFirstAndEndsTheSessionOnceOnYes() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer();
        using var viewer = Viewer(server);
        // Declining the prompt keeps the viewer open and stops nothing.
        viewer.ConfirmViewerClose = () => false;
        await viewer.HandleViewerUiMessage(Message(new { id, sid, action = "close" }), "valsavel-viewer-window");
        Assert.False(viewer.IsDisposed);
        Assert.Equal(0, server.Stops);
        viewer.ConfirmViewerClose = () => true;
        await viewer.RequestCloseAsync();
        // The second request is ignored, so support is stopped only once.
        await viewer.RequestCloseAsync();
        Assert.True(viewer.IsDisposed);
        Assert.Equal(1, server.Stops);
    });

    [Fact]
    public void CustomerDisconnectNotifiesOnceWithoutStoppingSupport() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer();
        using var viewer = Viewer(server);
        var notices = 0;
        viewer.ConnectionEndedNotification = () => notices++;
        // Any prompt on disconnect would throw and fail the test.
        viewer.ConfirmViewerClose = () => throw new InvalidOperationException("asked on disconnect");
        // An end notice for another session is ignored.
        await viewer.HandleViewerUiMessage(Message(new { id, sid = new string('c', 48) }), "valsavel-viewer-ended");
        Assert.False(viewer.IsDisposed);
        await viewer.HandleViewerUiMessage(Message(new { id, sid }), "valsavel-viewer-ended");
        // A repeated notice shows nothing more, and support is never stopped.
        await viewer.HandleViewerUiMessage(Message(new { id, sid }), "valsavel-viewer-ended");
        Assert.Equal(1, notices);
        Assert.True(viewer.IsDisposed);
        Assert.Equal(0, server.Stops);
    });

    [Fact]
    public void MonitorWindowsSwitchThroughThePrimaryAndCombineWithoutStopping() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer();
        using var primary = Viewer(server);
        using var child = Viewer(server, 1);
        // The child is wired to the primary by hand, as the primary would wire it.
        child.MonitorParent = primary;
        primary.monitorWindows[1] = child;
        // Reuse switches the primary itself; the "fit" scale leaves InitialViewerScale null.
        await child.HandleViewerUiMessage(Message(new { id, sid, monitor = 1, reuse = true, scale = "fit" }), "valsavel-viewer-open-monitor");
        Assert.Equal(1, primary.SelectedMonitorIndex);
        Assert.Null(primary.InitialViewerScale);
        await child.HandleViewerUiMessage(Message(new { id, sid, monitor = 0, scale = 1.5 }), "valsavel-viewer-open-monitor");
        Assert.Equal(0, primary.SelectedMonitorIndex);
        Assert.Equal(1.5, primary.InitialViewerScale);
        // Monitor 16 leaves the selection as it was.
        await child.HandleViewerUiMessage(Message(new { id, sid, monitor = 16 }), "valsavel-viewer-open-monitor");
        Assert.Equal(0, primary.SelectedMonitorIndex);
        // Combining closes the child and empties the primary's monitor windows.
        await child.HandleViewerUiMessage(Message(new { id, sid }), "valsavel-viewer-combine-monitors");
        Assert.True(primary.CombinedMonitorView);
        Assert.True(child.IsDisposed);
        Assert.Empty(primary.monitorWindows);
        // Ending an already closed child must not stop support.
        await child.EndAsync();
        Assert.Equal(0, server.Stops);
        primary.CloseAfterLogout();
    });
}
