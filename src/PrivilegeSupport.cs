using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;

namespace RemoteSupport2528;

/// <summary>Administrator state of this process and the machine-wide pieces that need it.</summary>
internal static class PrivilegeSupport
{
    // A process keeps its token for life, so the answer is read once.
    private static readonly Lazy<bool> elevated = new(() =>
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    });

    internal static bool Elevated => elevated.Value;

    /// <summary>
    /// The service's control pipe, one waiting instance: only Local System and Administrators may
    /// open it, so a customer that is not elevated never reaches the service.
    /// </summary>
    internal static NamedPipeServerStream CreateAdminPipe(string name)
    {
        // Off Windows a pipe is a Unix socket file, which takes no Windows ACL: Mono creates the
        // pipe and then refuses any PipeSecurity. There the file's own mode decides who connects.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        PipeSecurity security = new();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    internal static string ProtectedDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "valsavel", "Protected");

    /// <summary>
    /// True only when the scheduled resume task exists, is enabled and starts a helper at least as
    /// new as this client; an old helper would not understand the current resume lease. Any doubt
    /// answers false, which makes the caller write its own RunOnce entry instead.
    /// </summary>
    internal static bool HasResumeTask()
    {
        try
        {
            ProcessStartInfo start = new(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
            {
                Arguments = "/Query /TN \"valsavel\\2528SupportResume\" /XML",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using Process? query = Process.Start(start);
            if (query is null) return false;
            // Drained while waiting, so a full pipe cannot stall schtasks.
            Task<string> output = Task.Run(() => query.StandardOutput.ReadToEnd());
            // The caller is on the UI thread, so the wait is short.
            if (!query.WaitForExit(5000))
            {
                try { query.Kill(); } catch { }
                return false;
            }
            if (query.ExitCode != 0 || !output.Wait(1000)) return false;
            XDocument task = XDocument.Parse(output.Result);
            if (task.Descendants().FirstOrDefault(element => element.Name.LocalName == "Enabled" && element.Parent?.Name.LocalName == "Settings")?.Value.Trim() == "false")
                return false;
            string? command = task.Descendants().FirstOrDefault(element => element.Name.LocalName == "Command")?.Value.Trim().Trim('"');
            if (string.IsNullOrEmpty(command)) return false;
            command = Environment.ExpandEnvironmentVariables(command);
            if (!File.Exists(command)) return false;
            FileVersionInfo helper = FileVersionInfo.GetVersionInfo(command);
            Version? version = helper.FileVersion is null ? null : new Version(helper.FileMajorPart, helper.FileMinorPart, helper.FileBuildPart, helper.FilePrivatePart);
            Version required = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            return ResumeLaunch.HelperIsCurrent(required, version);
        }
        catch (Exception failure)
        {
            ClientDiagnostics.Record("resume-task-query", failure);
            return false;
        }
    }
}
