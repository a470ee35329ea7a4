namespace RemoteSupport2528.Tests;

public class WaitingTests
{
    private static Button Action(OperatorForm form, string text) => Ui.Find<Button>(form, button => button.Text == text);

    [Fact]
    public void AddNextFillsLowestFreeNumbersAndStopsWhenAllAreTaken() => Ui.Run(async () =>
    {
        // Sign-in takes 1, and 3 is already taken, so adds must claim 2 and then skip 3 to claim
        // 4.
        using var server = new SyntheticOperatorServer { Waiting = [3] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        var add = Action(form, "대기 추가");
        foreach (var expected in new[] { 2, 4 })
        {
            add.PerformClick();
            // Waiting for add to be enabled again keeps the next click from being dropped.
            await Ui.Until(() => server.Waiting.Contains(expected) && add.Enabled, "add did not claim " + expected);
        }
        Assert.True(server.Waiting.SetEquals([1, 2, 3, 4]));
        Assert.Equal(4, form.grid.Rows.Count);
        // All 15 numbers are taken.
        server.Waiting = Enumerable.Range(1, 15).ToHashSet();
        Ui.Menu(form, "새로고침");
        await Ui.Until(() => form.grid.Rows.Count == 15, "refresh did not list all numbers");
        var requests = server.WaitingRequests;
        add.PerformClick();
        await Ui.Until(() => form.message.Text == "추가할 수 있는 대기 번호가 없습니다.", "full dashboard was not reported");
        // When every number is taken, the form reports it without sending a waiting request.
        Assert.Equal(requests, server.WaitingRequests);
    });

    [Fact]
    public void PickerOffersFreeNumbersAndClaimsTheChosenOne() => Ui.Run(async () =>
    {
        // Sign-in takes 1 next to the taken 2, so the picker must disable both and leave 7 free.
        using var server = new SyntheticOperatorServer { Waiting = [2] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        bool[]? enabled = null;
        Ui.OnDialog<OperatorWaitingPicker>(picker =>
        {
            enabled = [picker.NumberButtons[1].Enabled, picker.NumberButtons[2].Enabled, picker.NumberButtons[7].Enabled];
            picker.NumberButtons[7].PerformClick();
        });
        Ui.Find<Button>(form, button => button.AccessibleName == "대기번호 지정").PerformClick();
        await Ui.Until(() => server.Waiting.Contains(7), "picked number was not claimed");
        Assert.Equal([false, false, true], enabled);
        // Rows are listed in number order, each tagged with its number.
        Assert.Equal([1, 2, 7], form.grid.Rows.Cast<DataGridViewRow>().Select(row => (int)row.Tag!));
    });

    [Fact]
    public void CancelReleasesTheSelectedNumberAndTheLastOneLogsOut() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [2] };
        // ReleaseLogout is left unset here so the logout can be held open below.
        using var form = await Ui.SignedIn(server);
        var cancel = Action(form, "대기 취소");
        form.grid.CurrentCell = form.grid.Rows[0].Cells[0];
        cancel.PerformClick();
        await Ui.Until(() => form.grid.Rows.Count == 1, "cancel did not refresh the list");
        Assert.True(server.Waiting.SetEquals([2]));
        Assert.NotNull(form.api);
        Assert.Equal(0, server.Logouts);
        form.grid.CurrentCell = form.grid.Rows[0].Cells[0];
        cancel.PerformClick();
        // The logout is held, yet api and timer must already be cleared before it completes.
        await Ui.Until(() => server.LogoutStarted.Task.IsCompleted, "last cancel did not log out");
        Assert.Null(form.api);
        Assert.False(form.timer.Enabled);
        server.ReleaseLogout.TrySetResult();
        await Ui.Until(() => server.Waiting.Count == 0 && form.loginPanel.Visible, "last cancel did not release the login");
        Assert.Equal(1, server.Logouts);
    });

    [Fact]
    public void RefusedCancelKeepsTheNumberAndShowsTheReason() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        // Every later waiting change is refused by the server.
        server.RejectWaiting = true;
        form.grid.CurrentCell = form.grid.Rows[0].Cells[0];
        Action(form, "대기 취소").PerformClick();
        await Ui.Until(() => form.message.Text == "이미 다른 상담원이 사용하는 번호입니다.", "refusal was not shown");
        // The refused cancel leaves number 1 held, no logout, and the dashboard shown.
        Assert.True(server.Waiting.SetEquals([1]));
        Assert.Equal(0, server.Logouts);
        Assert.True(form.dashboard.Visible);
    });

    [Fact]
    public void CopyCodePutsTheSelectedSixDigitCodeOnTheClipboard() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [4] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        // Rows are 1 and 4, so this selects number 4.
        form.grid.CurrentCell = form.grid.Rows[1].Cells[0];
        Action(form, "코드 복사").PerformClick();
        Assert.Equal("123404", Clipboard.GetText());
        Assert.Equal("접속코드를 복사했습니다. 고객에게 안내해 주세요.", form.message.Text);
    });
}
