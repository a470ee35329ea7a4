using System.Runtime.InteropServices;

namespace RemoteSupport2528;

/// <summary>
/// The desktop shortcut that starts this client for one company and counselor station. Only a
/// shortcut carrying this program's marker is ever changed or removed; a same-name shortcut the
/// customer made stays exactly as it is.
/// </summary>
internal static class CustomerDesktopShortcut
{
    internal static string FilePath(string account, string? directory) =>
        Path.Combine(directory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            account.ToUpperInvariant() + " 원격지원.lnk");

    internal static void Set(string account, bool enabled, string? target, int number, string? directory)
    {
        string path = FilePath(account, directory);
        if (File.Exists(path) && !IsManaged(path, account))
            throw new IOException("바탕화면에 같은 이름의 다른 바로가기가 있어 변경하지 않았습니다.\n" + path);
        if (!enabled)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        if (string.IsNullOrEmpty(target) || !File.Exists(target))
            throw new InvalidOperationException("바로가기가 실행할 프로그램 파일을 찾을 수 없습니다.");
        // Saving to the same path replaces the earlier shortcut, so enabling twice leaves one file.
        Use(path, link =>
        {
            link.TargetPath = target;
            link.Arguments = "--account " + account + " --number " + number;
            link.IconLocation = target + ",0";
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Description = Marker(account);
            link.Save();
            return true;
        });
    }

    internal static bool Exists(string account, string? directory)
    {
        string path = FilePath(account, directory);
        try
        {
            return File.Exists(path) && IsManaged(path, account);
        }
        catch (Exception error)
        {
            // Called to reset the checkbox after a failure, so it reports "no shortcut" instead of
            // failing again.
            ClientDiagnostics.Record("desktop-shortcut", error);
            return false;
        }
    }

    /// <summary>
    /// Keeps the customer's choice per company, so a later install or update can tell a removed
    /// shortcut from one that was never made.
    /// </summary>
    internal static void SavePreference(string account, bool enabled)
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valsavel");
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "shortcut-" + account + ".txt"), enabled ? "1" : "0");
    }

    // The marker names the company, so one company's shortcut is never taken for another's.
    private static string Marker(string account) => "valsavel 원격지원 고객 바로가기 (" + account + ")";

    // Loading an existing shortcut only reads it; the file changes only on Save.
    private static bool IsManaged(string path, string account) => Use(path, link => (string?)link.Description == Marker(account));

    private static T Use<T>(string path, Func<dynamic, T> action)
    {
        Type type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows 바로가기 기능(WScript.Shell)을 사용할 수 없습니다.");
        object shell = Activator.CreateInstance(type)!;
        object? link = null;
        try
        {
            link = ((dynamic)shell).CreateShortcut(path);
            return action(link!);
        }
        finally
        {
            // Released at once so the .lnk file is not held open by the COM object.
            if (link is not null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
