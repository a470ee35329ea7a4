/*
 * Provides the client's logging and HTTP setup. ClientDiagnostics appends stage-tagged lines to a
 * log whose folder depends on whether the process runs as SYSTEM. ClientProxyOptions keeps proxy
 * settings encrypted for the current user and turns them into a proxy object or a configured
 * HttpClient. Load swallows every read, decrypt or parse error and returns defaults. RelayProxy
 * and CreateClient reread the file on each call, so a Save affects only clients built afterwards.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace RemoteSupport2528;

internal static class ClientDiagnostics
{
    /// <summary>
    /// Serializes the throttle state and the rotate-and-append sequence across threads.
    /// </summary>
    private static readonly object gate = new();
    private static string lastStage = "";
    private static DateTime lastWrite;

    /// <summary>
    /// SYSTEM processes log under the machine-wide common application data folder, other accounts
    /// under their own local application data.
    /// </summary>
    internal static string DirectoryPath { get { using var identity = WindowsIdentity.GetCurrent(); return Path.Combine(Environment.GetFolderPath(identity.IsSystem
        ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "valsavel", "Logs"); } }

    /// <summary>
    /// Errors are throttled per stage; Note is not throttled but still resets lastStage and
    /// lastWrite, restarting the window for a later Record of that stage.
    /// </summary>
    internal static void Record(string stage, Exception error) => Write(stage, error.GetType().Name + ": " + error.Message, true);

    internal static void Note(string stage, string message) => Write(stage, message, false);

    private static void Write(string stage, string message, bool throttle)
    {
        try
        {
            lock (gate)
            {
                // For example, Record("proxy") at 0 s writes, the same stage at 5 s is dropped,
                // and at 12 s it writes again.
                if (throttle && stage == lastStage && DateTime.UtcNow - lastWrite < TimeSpan.FromSeconds(10)) return;
                lastStage = stage;
                lastWrite = DateTime.UtcNow;
                Directory.CreateDirectory(DirectoryPath);
                var path = Path.Combine(DirectoryPath, "client.log");
                // Past 1 MiB the log moves to client.log.previous, replacing any older copy, so at
                // most two files exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                    File.Move(path, path + ".previous", true);
                File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + " [" + stage + "] " + message + Environment.NewLine);
            }
        }
        catch { }
    }
}

internal sealed record ClientProxyOptions(string Mode = "system", string Host = "", int Port = 8080, string Username = "", string Password = "")
{
    /// <summary>
    /// Always the calling user's local folder, even under SYSTEM, unlike the log directory.
    /// </summary>
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valsavel", "proxy.bin");

    internal static ClientProxyOptions Load()
    {
        try
        {
            // Decrypted with CurrentUser scope and no extra entropy, so a file written by another
            // account fails and yields defaults.
            return JsonSerializer.Deserialize<ClientProxyOptions>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))
                ?? new ClientProxyOptions();
        }
        catch { return new ClientProxyOptions(); }
    }

    internal static void Save(ClientProxyOptions options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(options), null, DataProtectionScope.CurrentUser));
    }

    internal static IWebProxy? RelayProxy()
    {
        var options = Load();
        // "none" gives a WebProxy with no address. A valid manual host gives an addressed proxy
        // with optional credentials, and every other case returns null.
        if (options.Mode == "none") return new WebProxy();
        if (options.Mode == "manual"
            && Uri.TryCreate("http://" + options.Host + ":" + options.Port, UriKind.Absolute, out var address) && address.Host.Length > 0)
            return new WebProxy(address) { Credentials = options.Username.Length > 0 ? new NetworkCredential(options.Username, options.Password) : null };
        return null;
    }

    internal static HttpClient CreateClient(TimeSpan timeout)
    {
        var options = Load();
        // Redirects are not followed; connections per server are capped at 8.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 8 };
        if (options.Mode == "none")
        {
            handler.UseProxy = false;
        }
        else if (options.Mode == "manual")
        {
            // An unusable manual host is logged and the handler keeps its default proxy settings,
            // the same as the "system" mode.
            if (!Uri.TryCreate("http://" + options.Host + ":" + options.Port, UriKind.Absolute, out var address) || address.Host.Length == 0)
            {
                ClientDiagnostics.Record("proxy", new InvalidOperationException("잘못된 프록시 설정으로 Windows 기본 설정을 사용합니다."));
            }
            else
            {
                handler.Proxy = new WebProxy(address) { Credentials = options.Username.Length > 0 ? new NetworkCredential(options.Username, options.Password) : null };
                handler.UseProxy = true;
            }
        }
        return new HttpClient(handler) { Timeout = timeout };
    }
}
