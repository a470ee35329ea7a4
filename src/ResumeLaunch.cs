using System.Security.Cryptography;

namespace RemoteSupport2528;

/// <summary>How the client starts itself again after a reboot to resume the same support.</summary>
internal static class ResumeLaunch
{
    // A helper without a version is as untrusted as an old one.
    internal static bool HelperIsCurrent(Version required, Version? helper) => helper is not null && helper >= required;

    /// <summary>
    /// Copies the running client into root/account/&lt;SHA-256 of its bytes&gt;/, so the command
    /// written before the reboot starts exactly this build even if the original file is replaced
    /// or removed meanwhile.
    /// </summary>
    internal static string CacheClient(string source, string root, string account)
    {
        // Read once, so the bytes written are the bytes the folder is named after.
        byte[] bytes = File.ReadAllBytes(source);
        string hash = Hash(bytes);
        string folder = Path.Combine(root, account, hash);
        string target = Path.Combine(folder, Path.GetFileName(source));
        if (File.Exists(target))
        {
            // A leftover read-only flag would make later cleanup and replacement fail.
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            if (Hash(File.ReadAllBytes(target)) == hash) return target;
            File.Delete(target);
        }
        Directory.CreateDirectory(folder);
        // Written beside the final name and then moved, so an interrupted copy is never started.
        string pending = target + ".pending";
        File.WriteAllBytes(pending, bytes);
        File.Move(pending, target);
        return target;
    }

    internal static string Command(string client, string account, int number) =>
        "\"" + client + "\" --resume --account " + account + " --number " + number;

    private static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
    }
}
