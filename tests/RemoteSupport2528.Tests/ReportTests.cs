using System.Text;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class ReportTests
{
    /// <summary>
    /// Reads the first grid the report holds as cell text, with empty cells as "", so whole reports
    /// compare as plain string arrays.
    /// </summary>
    private static string[][] Rows(OperatorReportWindow report) =>
        Ui.Find<DataGridView>(report, _ => true).Rows.Cast<DataGridViewRow>()
            .Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value?.ToString() ?? "").ToArray()).ToArray();

    [Fact]
    public void HistoryListsTheServerAuditTrail() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [] };
        // Released up front so a logout during teardown does not wait on this test.
        server.ReleaseLogout.TrySetResult();
        using var audited = new Audited(server);
        using var form = new OperatorForm(testing: true, () => new OperatorApi(audited)) { Opacity = 0, ShowInTaskbar = false };
        form.Show();
        await Ui.SignIn(form);
        // With the timer stopped, no periodic request runs while the report is open.
        form.timer.Stop();
        string[][]? rows = null;
        // Registered before the click, because the click is what opens the report.
        Ui.OnDialog<OperatorReportWindow>(report => rows = Rows(report));
        Ui.Find<OperatorRoundMenuButton>(form, button => button.AccessibleName == "지원 이력").PerformClick();
        await Ui.Until(() => rows is not null, "history report did not open");
        // The report shows audit times in local time, so the expected text is built the same way
        // from the seconds Audited inserts.
        var time = DateTimeOffset.FromUnixTimeSeconds(1765000000).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        // The second entry has a message but no event, so the message takes the event column and
        // the device cell stays empty.
        Assert.Equal([[time, "support-start", "device-1"], [time, "세션 종료", ""]], rows);
    });

    [Fact]
    public void CounselorStatusShowsWhichNumbersAreWaiting() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [3] };
        server.ReleaseLogout.TrySetResult();
        using var form = await Ui.SignedIn(server);
        string[][]? rows = null;
        string? title = null;
        Ui.OnDialog<OperatorReportWindow>(report => { rows = Rows(report); title = report.Text; });
        Ui.Find<OperatorRoundMenuButton>(form, button => button.AccessibleName == "상담원 접속상태").PerformClick();
        await Ui.Until(() => rows is not null, "counselor report did not open");
        Assert.Equal("상담원 접속상태 · DNDS", title);
        Assert.Equal(15, rows!.Length);
        Assert.Equal(["1", "원격지원 대기 중"], rows[0]);
        Assert.Equal(["2", "대기 꺼짐"], rows[1]);
        Assert.Equal(["3", "원격지원 대기 중"], rows[2]);
    });

    [Fact]
    public void CsvQuotesFieldsAndDisarmsFormulas()
    {
        Assert.Equal("\"a\"\"b\"", OperatorReportWindow.Csv("a\"b"));
        Assert.Equal("\"'=SUM(A1)\"", OperatorReportWindow.Csv("=SUM(A1)"));
        Assert.Equal("\"'@cmd\"", OperatorReportWindow.Csv("@cmd"));
        Assert.Equal("\"\"", OperatorReportWindow.Csv(""));
    }

    /// <summary>Adds an audit trail to the synthetic server's list replies.</summary>
    private sealed class Audited(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            var response = await base.SendAsync(request, cancellation);
            // Only successful list replies get the audit; every other action passes through
            // unchanged.
            if (!request.RequestUri!.Query.Contains("action=list") || !response.IsSuccessStatusCode) return response;
            // The whole body is rebuilt from a dictionary so every field the synthetic server sent
            // survives next to the added audit.
            var list = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await response.Content.ReadAsStringAsync())!;
            list["audit"] = JsonSerializer.SerializeToElement(new object[]
            {
                new { time = 1765000000L, @event = "support-start", device = "device-1" },
                new { time = 1765000000L, message = "세션 종료" }
            });
            // Only the content is replaced; status and headers stay those of the inner reply.
            response.Content = new StringContent(JsonSerializer.Serialize(list), Encoding.UTF8, "application/json");
            return response;
        }
    }
}
