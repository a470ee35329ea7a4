using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace RemoteSupport2528;

/// <summary>Ctrl+Alt+Del for the customer, which only the service may send (SendSAS).</summary>
internal static class SecureAttention
{
    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(IntPtr pipe, out uint sessionId);

    /// <summary>
    /// SendSAS acts on the console session, so only a customer at the console may ask for it.
    /// Windows honours it from a service only when the SoftwareSASGeneration policy allows services.
    /// </summary>
    internal static void SendFromService(NamedPipeServerStream caller)
    {
        if (!GetNamedPipeClientSessionId(caller.SafePipeHandle.DangerousGetHandle(), out uint session)) throw new Win32Exception();
        if (session != BootSupport.WTSGetActiveConsoleSessionId()) throw new InvalidOperationException("콘솔 세션의 고객만 Ctrl+Alt+Del을 보낼 수 있습니다.");
        SendSAS(false);
    }
}
