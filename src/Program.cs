using System.ServiceProcess;
using System.Text.Json;

namespace RemoteSupport2528;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The update helper is a copy of this program started from the update folder.
        if (args.Contains("--apply-startup-update")) return StartupUpdate.Apply();
        // The service side sets up no Windows Forms: the self-test and the probe block on async code.
        switch (args.FirstOrDefault())
        {
            case "--service":
                ServiceBase.Run(new SupportService());
                return 0;
            case "--secure-desktop-worker":
                return SecureDesktopWorker.Run(args[1], args[2]);
            case "--self-test":
                return ProgramSelfTests.Run(args[1]);
            case "--boot-probe":
                // A fixture, {"endpoint", "binding"}, has the service try its transport against the
                // verification server; without one it shows the sign-in screen's monitors.
                try
                {
                    JsonElement? fixture = args.Length > 2 ? JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(args[2])) : null;
                    JsonElement answer = BootSupport.Probe(fixture).GetAwaiter().GetResult();
                    File.WriteAllText(args[1], answer.GetRawText());
                    return answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True ? 0 : 1;
                }
                catch (Exception error) { File.WriteAllText(args[1], JsonSerializer.Serialize(new { ok = false, error = error.ToString() })); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        switch (args.FirstOrDefault())
        {
            case "--operator":
                // On true the update helper has taken over and restarts the new version.
                if (StartupUpdate.Run(args)) return 0;
                Application.Run(new OperatorForm());
                return 0;
            case "--operator-regression":
                OperatorRegression.Run(args[1]);
                return Environment.ExitCode;
            case "--startup-update-check":
                try { StartupUpdate.Check(args[1]); return 0; }
                catch (Exception error) { File.WriteAllText(args[1], JsonSerializer.Serialize(new { ok = false, error = error.ToString() })); return 1; }
            case "--operator-preview":
                Application.Run(OperatorForm.CreatePreview(args.Skip(1).Contains("dashboard")));
                return 0;
            case "--toolbar-preview":
                ToolbarPreview.Run(args[1]);
                return Environment.ExitCode;
            case "--h264-check":
                H264DecoderChecks.Run(args[1], args[2], args[3]);
                return Environment.ExitCode;
            case "--client-regression":
                ClientRegression.Run(args[1]);
                return Environment.ExitCode;
            case "--client-preview":
                Application.Run(CustomerForm.CreatePreview());
                return 0;
            case "--desktop-artifact-check":
                return DesktopArtifactChecks.Run(args[1]);
            case null or "--account" or "--number" or "--resume" or "--elevation" or "--wait-parent":
                return RunCustomer(args);
        }
        return 2;
    }

    /// <summary>
    /// The customer client, with the arguments that its desktop shortcut, resume entry and
    /// elevation write: --account X --number N, --resume, --elevation and --wait-parent PID.
    /// </summary>
    static int RunCustomer(string[] args)
    {
        string? Value(string name) => Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        // An elevated or restarted copy waits for the client that started it, so two clients never
        // hold the session, tray and hotkeys at once.
        if (int.TryParse(Value("--wait-parent"), out var parent))
        {
            try { using var process = System.Diagnostics.Process.GetProcessById(parent); process.WaitForExit(30000); }
            catch (ArgumentException) { }
        }
        if (Value("--account") is { } account)
        {
            if (!CustomerIdentity.Valid(account))
            {
                MessageBox.Show("등록되지 않은 회사입니다: " + account, "원격지원", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            CustomerIdentity.Account = account;
        }
        CustomerIdentity.Number = int.TryParse(Value("--number"), out var number) && number is >= 1 and <= 15 ? number : 0;
        Application.Run(new CustomerForm(null, args.Contains("--resume")));
        return 0;
    }
}
