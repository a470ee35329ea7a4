using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteSupport2528;

/// <summary>
/// Starts the secure-desktop worker from the service: a copy of this program running as Local
/// System inside a customer's session, where it can open the sign-in and UAC desktops.
/// </summary>
internal static class SessionLauncher
{
    private const uint TokenAssignPrimary = 0x1, TokenDuplicate = 0x2, TokenQuery = 0x8, TokenAdjustDefault = 0x80, TokenAdjustSessionId = 0x100;
    private const uint MaximumAllowed = 0x02000000, CreateNoWindow = 0x08000000, CreateUnicodeEnvironment = 0x400;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr duplicate);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref int information, int length);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInformation process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountCharsX, CountCharsY, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    /// <summary>
    /// Returns the worker's pid. The service's own worker starts on the sign-in desktop, shown
    /// before logon; a worker that a signed-in customer asked for starts on that customer's desktop.
    /// Either one follows the input desktop by itself afterwards.
    /// </summary>
    internal static int StartWorker(int sessionId, string pipeName, string nonce, bool signIn)
    {
        IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // The service's Local System token, moved into the customer's session.
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            if (!OpenProcessToken(self.Handle, TokenAssignPrimary | TokenDuplicate | TokenQuery | TokenAdjustDefault | TokenAdjustSessionId, out token)
                || !DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary)
                || !SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(int))
                || !CreateEnvironmentBlock(out environment, primary, false))
                throw new Win32Exception();
            StartupInfo startup = new() { Size = Marshal.SizeOf<StartupInfo>(), Desktop = signIn ? @"winsta0\winlogon" : @"winsta0\default" };
            StringBuilder command = new("\"" + Environment.ProcessPath + "\" --secure-desktop-worker " + pipeName + " " + nonce);
            if (!CreateProcessAsUser(primary, Environment.ProcessPath, command, IntPtr.Zero, IntPtr.Zero, false,
                    CreateNoWindow | CreateUnicodeEnvironment, environment, null, ref startup, out ProcessInformation started))
                throw new Win32Exception();
            CloseHandle(started.Thread);
            CloseHandle(started.Process);
            return started.ProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }
}
