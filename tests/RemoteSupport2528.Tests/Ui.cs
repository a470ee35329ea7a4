using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteSupport2528.Tests;

/// <summary>
/// One STA thread with a message loop for every test, as the program has: forms, awaits and
/// modal dialogs all run on it.
/// </summary>
internal static class Ui
{
    private static readonly Lazy<Form> host = new(() =>
    {
        Form? form = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            form = new Form { ShowInTaskbar = false, Opacity = 0, Size = new Size(1, 1) };
            form.Shown += (_, _) => ready.Set();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return form!;
    });

    private static string? stuck;

    internal static void Run(Func<Task> body, [CallerMemberName] string test = "")
    {
        // Once the UI thread has not come back, the later tests fail at once and name where it stuck.
        if (stuck is not null) throw new TimeoutException(stuck);
        var done = new TaskCompletionSource<bool>();
        host.Value.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            string open;
            try { open = string.Join(", ", Application.OpenForms.Cast<Form>().Select(form => form.GetType().Name + " \"" + form.Text + "\"")); }
            catch (Exception error) { open = error.Message; }
            throw new TimeoutException(stuck = "UI test " + test + " did not finish; open windows: " + open);
        }
        if (done.Task.Exception is { } failed) ExceptionDispatchInfo.Capture(failed.InnerException!).Throw();
    }

    /// <summary>Waits on the UI thread, letting its messages run, until the condition holds.</summary>
    internal static async Task Until(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 5000) throw new TimeoutException(what);
            await Task.Delay(20);
        }
    }

    /// <summary>Answers the next modal window of type T once it is shown, then closes it.</summary>
    internal static void OnDialog<T>(Action<T> answer) where T : Form
    {
        var poll = new System.Windows.Forms.Timer { Interval = 20 };
        poll.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible) is not { } dialog) return;
            poll.Dispose();
            answer(dialog);
            if (!dialog.IsDisposed) dialog.Close();
        };
        poll.Start();
    }

    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        OperatorForm.Descendants(root).OfType<T>().Single(match);

    /// <summary>A shown manager backed by the in-process synthetic server.</summary>
    internal static OperatorForm Manager(SyntheticOperatorServer server)
    {
        var form = new OperatorForm(testing: true, () => new OperatorApi(server)) { Opacity = 0, ShowInTaskbar = false };
        form.Show();
        return form;
    }

    /// <summary>Signs in through the login button, as an operator does.</summary>
    internal static async Task SignIn(OperatorForm form)
    {
        form.username.Text = "elmevio";
        form.password.Text = "synthetic";
        form.login.PerformClick();
        await Until(() => form.dashboard.Visible && form.timer.Enabled, "sign-in did not reach the dashboard");
    }

    /// <summary>A signed-in manager whose poll timer is stopped, so each test refreshes itself.</summary>
    internal static async Task<OperatorForm> SignedIn(SyntheticOperatorServer server)
    {
        var form = Manager(server);
        await SignIn(form);
        form.timer.Stop();
        return form;
    }

    internal static void Menu(OperatorForm form, string item) =>
        Find<OperatorRoundMenuButton>(form, button => button.AccessibleName == "환경설정").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(entry => entry.Text == item).PerformClick();
}
