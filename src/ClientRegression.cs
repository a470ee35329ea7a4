/*
 * Runs CustomerForm.VerifyRuntime inside an invisible one-pixel form and writes JSON to the given
 * path: ok with the asserted result, or ok false with the exception text and exit code 1. Closing
 * the form in finally ends Application.Run.
 */
using System.Text.Json;

namespace RemoteSupport2528;

internal static class ClientRegression
{
    internal static void Run(string path)
    {
        using var host = new Form { ShowInTaskbar = false, Opacity = 0, Size = new(1,1) };
        host.Shown += async (_, _) =>
        {
            try
            {
                var asserted = await CustomerForm.VerifyRuntime();
                File.WriteAllText(path, JsonSerializer.Serialize(new { ok = true, asserted }, new JsonSerializerOptions{WriteIndented=true}));
            }
            catch(Exception ex)
            {
                Environment.ExitCode = 1;
                File.WriteAllText(path, JsonSerializer.Serialize(new{ok=false,error=ex.ToString()}));
            }
            finally { host.Close(); }
        };
        Application.Run(host);
    }
}
