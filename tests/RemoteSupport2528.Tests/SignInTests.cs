using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

public class SignInTests
{
    [Fact]
    public void SignInClaimsFirstFreeNumberAndSavesTheLogin() => Ui.Run(async () =>
    {
        using var server = new SyntheticOperatorServer { Waiting = [] };
        using var form = Ui.Manager(server);
        // With remember checked, the login is written to the saved file.
        form.remember.Checked = true;
        await Ui.SignIn(form);
        // With no number taken, sign-in claims 1, and it does so with a single waiting request.
        Assert.True(server.Waiting.SetEquals([1]));
        Assert.Equal(1, server.WaitingRequests);
        Assert.False(form.loginPanel.Visible);
        Assert.Equal("DNDS · elmevio 상담원", form.identity.Text);
        Assert.Equal("123401", form.grid.Rows[0].Cells["code"].Value);
        Assert.StartsWith("1번 상담원 대기 중", form.message.Text);
        // The saved file is decrypted in the current user's scope with no extra entropy.
        var saved = JsonSerializer.Deserialize<string[]>(ProtectedData.Unprotect(File.ReadAllBytes(form.savedLogin), null, DataProtectionScope.CurrentUser));
        Assert.Equal(["elmevio", "synthetic"], saved);
        // The password box is cleared once the login is saved.
        Assert.Equal("", form.password.Text);
        // Deleted so the saved login does not carry over into later tests.
        File.Delete(form.savedLogin);
    });

    [Fact]
    public void RefusedLoginShowsTheServerErrorAndStaysOnLogin() => Ui.Run(async () =>
    {
        using var refusing = new Refusing();
        using var form = new OperatorForm(testing: true, () => new OperatorApi(refusing)) { Opacity = 0, ShowInTaskbar = false };
        form.Show();
        form.username.Text = "elmevio";
        form.password.Text = "wrong";
        form.login.PerformClick();
        // Done once login is enabled again and the in-progress text is gone.
        await Ui.Until(() => form.login.Enabled && form.message.Text != "로그인 중...", "login did not finish");
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", form.message.Text);
        // A refused login leaves no api object and no timer running.
        Assert.Null(form.api);
        Assert.True(form.loginPanel.Visible);
        Assert.False(form.timer.Enabled);
    });

    private sealed class Refusing : HttpMessageHandler
    {
        /// <summary>
        /// Every request is refused with 401 and an error body, whose text the form must show.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
            {
                Content = new StringContent("{\"error\":\"아이디 또는 비밀번호가 올바르지 않습니다.\"}", Encoding.UTF8, "application/json")
            });
    }
}
