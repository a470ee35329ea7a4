using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RemoteSupport2528;


/// <summary>Protected value granting the service permission to restore this agent's customer CredMan.</summary>
internal static class BootSupport
{
    internal static readonly SemaphoreSlim TransportGate = new(1, 1);
    /// <summary>
    /// Guards the binding file and guiOwner. Monitor locks are reentrant, so Save and Load can run
    /// inside ClaimGui and Clear.
    /// </summary>
    private static readonly object gate = new();
    private static Process? guiOwner;
    
    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();
    
    internal static void ClaimGui(int pid)
    {
        lock (gate)
        {
            guiOwner?.Dispose();
            guiOwner = Process.GetProcessById(pid);
            if (Load() is BootBinding binding)
            {
                // The start time is stored with the pid, so a later process reusing that pid is
                // not taken for the owner.
                Save(binding with { GuiPid = pid, GuiStarted = guiOwner.StartTime.ToUniversalTime().Ticks });
            }
        }
    }
    // return: true while an earlier-started customer GUI still owns the tunnel.
    internal static bool GuiOwnsTransport()
    {
        lock (gate)
        {
            try
            {
                if (guiOwner is { HasExited: false })
                {
                    return true;
                }
                // After a restart guiOwner is empty, so the owner is recovered from the stored
                // binding.
                if (Load() is { GuiPid: > 0 } ownerBinding)
                {
                    var owner = Process.GetProcessById(ownerBinding.GuiPid);
                    // Windows reuses pids, so only an exact start-time match identifies the same
                    // process.
                    if (owner.StartTime.ToUniversalTime().Ticks == ownerBinding.GuiStarted)
                    {
                        guiOwner?.Dispose();
                        guiOwner = owner;
                        return !owner.HasExited;
                    }
                    owner.Dispose();
                }
                return false;
            }
            catch
            {
                // An ambiguous claim never steals an established transport.
                return false;
            }
        }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server,
        int session,
        int info,
        out IntPtr buffer,
        out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr buffer);

    // return: Windows' monotonic reboot counter, never calendar time.
    internal static string BootIdentifier() =>
        Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
            "BootId", null) is int boot
                ? "boot-counter:" + ((uint)boot).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : throw new IOException("Windows 부팅 횟수(BootId)를 확인하지 못해 재부팅 연결을 준비할 수 없습니다.");

    // return: Whether the issue-time boot still equals the current boot.
    internal static bool WaitingForReboot(BootBinding binding, string boot) =>
        binding.AwaitBoot.Length > 0 && binding.AwaitBoot == boot;
    private static string BindingPath => Path.Combine(PrivilegeSupport.ProtectedDirectory, "boot-agent.bin");

    internal static void Validate(BootBinding binding)
    {
        // Lowercase hex only: 32 hex digits, a dot, then 48 hex digits.
        if (!Regex.IsMatch(binding.Credential, "^[a-f0-9]{32}\\.[a-f0-9]{48}$")
            || !CustomerIdentity.Valid(binding.Account)
            || !Regex.IsMatch(binding.Revision, "^[a-f0-9]{32}$"))
        {
            throw new InvalidOperationException("부팅 연결 인증 정보 오류");
        }
        // Approval fields are checked only when Sid is set. An empty Sid means no reconnect
        // approval.
        if (binding.Sid.Length > 0 &&
            (!Regex.IsMatch(binding.Sid, "^[a-f0-9]{48}$")
            || !Regex.IsMatch(binding.ResumeToken, "^[a-f0-9]{48}$")
            || binding.Expires <= 0))
        {
            throw new InvalidOperationException("부팅 재연결 승인 정보가 올바르지 않습니다.");
        }
    }

    // input binding: canonical UTF-8 JSON protected by the local machine DPAPI key.
    internal static void Save(BootBinding binding)
    {
        // Validating first keeps an invalid binding from ever reaching disk.
        Validate(binding);
        lock (gate)
        {
        Directory.CreateDirectory(PrivilegeSupport.ProtectedDirectory);
        // Writing a side file and then moving it over the target means the stored file is never
        // seen half-written.
        var pending = BindingPath + ".pending";
        File.WriteAllBytes(pending, ProtectedData.Protect(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(binding),
            null, DataProtectionScope.LocalMachine));
        // The DPAPI file is already encrypted; the ACL makes only Local System and
        // Administrators eligible to read or replace it before system startup.
        var protection = new FileSecurity();
        // Block inheritance and drop inherited rules, so only the two rules below apply.
        protection.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            protection.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
        }
        // The ACL is set before the move, so the file reaches its final path already restricted.
        new FileInfo(pending).SetAccessControl(protection);
        File.Move(pending, BindingPath, true);
        }
    }

    internal static BootBinding? Load()
    {
        lock (gate)
        {
        // A missing file, failed decryption and bad JSON all return null and cannot be told apart.
        try { return System.Text.Json.JsonSerializer.Deserialize<BootBinding>(
            ProtectedData.Unprotect(File.ReadAllBytes(BindingPath), null, DataProtectionScope.LocalMachine)); }
        catch { return null; }
        }
    }

    // A caller holding a binding passes its revision, so a just-stored
    // replacement binding can never be deleted by this delete.
    // A null revision deletes whatever is stored.
    internal static void Clear(string? revision = null)
    {
        lock (gate)
        {
        // The check and the delete run under one lock, so a Save cannot slip between them.
        if (revision != null && Load()?.Revision != revision)
        {
            return;   // the stored binding changed under the caller: not ours to delete
        }
        if (File.Exists(BindingPath))
        {
            File.Delete(BindingPath);
        }
        }
    }

    // input fixture: only the local diagnostic client may supply a raw service message.
    internal static async Task<System.Text.Json.JsonElement> Probe(System.Text.Json.JsonElement? fixture = null)
    {
        using var pipe = new NamedPipeClientStream(".", "valsavel.Support.Control.v1",
            PipeDirection.InOut, PipeOptions.Asynchronous);
        // The timeout covers connecting and reading the reply, not the write.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        await pipe.ConnectAsync(timeout.Token);
        // The reader and writer leave the pipe open, and the pipe's own using disposes it. The
        // writer emits no BOM.
        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
        using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, true)
        { AutoFlush = true };
        // The protocol is one JSON object per line in each direction.
        await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(
            new { action = "boot-probe", fixture }));
        return System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(
            await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("서비스 진단 응답 없음"));
    }

    // input binding: a connected administrator agent and its natural CredMan identity.
    // return: false when the elevated local service is unavailable.
    internal static async Task<bool> Store(
        string credential,
        string account,
        string sid = "",
        string resumeToken = "",
        long expires = 0,
        bool awaitReboot = false)
    {
        // Without elevation the service is never contacted.
        if (!PrivilegeSupport.Elevated)
        {
            return false;
        }
        // A "N" GUID is 32 lowercase hex digits, matching the Revision rule. BootIdentifier can
        // throw, and that exception is not caught here.
        var binding = new BootBinding(credential, account, sid, resumeToken, expires,
            Guid.NewGuid().ToString("N"), awaitReboot ? BootIdentifier() : "");
        Validate(binding);
        return await Command(new { action = "boot-save", binding });
    }

    // return: whether the elevated service released the Windows credential exactly once.
    internal static Task<bool> Claim() =>
        PrivilegeSupport.Elevated
        ? Command(new { action = "boot-claim" })
        : Task.FromResult(false);

    // return: whether the local service durably disabled diagnostic events and stored credentials.
    internal static Task<bool> Disable() =>
        PrivilegeSupport.Elevated
        ? Command(new { action = "boot-clear" })
        : Task.FromResult(false);

    internal static async Task<bool> Command(object command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "valsavel.Support.Control.v1",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
            using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, true)
            { AutoFlush = true };
            await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(command));
            var response = await reader.ReadLineAsync(timeout.Token);
            // A missing or non-boolean "ok" throws and is reported as false. A closed pipe gives
            // null, which is also false.
            return response is not null
                && System.Text.Json.JsonDocument.Parse(response).RootElement.GetProperty("ok").GetBoolean();
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Record("boot-registration", exception);
            return false;
        }
    }

    /// <summary>
    /// Field order must match WTS_SESSION_INFO for PtrToStructure: id, station-name pointer, state.
    /// </summary>
    private struct SessionInfo
    {
        public int Id;
        public IntPtr Name;
        public int State;
    }

    // return: true when the session reports a signed-in user name.
    // A transient query failure conservatively reports a user.
    internal static bool HasLoggedOnUser(int session)
    {
        if (!WTSQuerySessionInformation(
            IntPtr.Zero, session, 5 /* WTSUserName */,
            out var buffer, out _))
        {
            return true;
        }
        try { return !string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(buffer)); }
        finally { WTSFreeMemory(buffer); }
    }
    internal static bool AnyLoggedOnUser()
    {
        // Version must be 1. An enumeration failure reports a user, as HasLoggedOnUser does.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            return true;
        }
        try
        {
            // Entries lie contiguously, one struct size apart.
            var size = Marshal.SizeOf<SessionInfo>();
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<SessionInfo>(buffer + index * size);
                // Session 0 is Windows' isolated services session, never a user's session.
                if (session.Id > 0 && HasLoggedOnUser(session.Id))
                {
                    return true;
                }
            }
            return false;
        }
        finally
        {
            // The whole array is freed once, after every entry is read.
            WTSFreeMemory(buffer);
        }
    }
}
