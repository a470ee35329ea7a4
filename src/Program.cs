using System.Text.Json;

namespace RemoteSupport2528;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The update helper is a copy of this program started from the update folder.
        if (args.Contains("--apply-startup-update")) return StartupUpdate.Apply();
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
        }
        return 2;
    }
}
