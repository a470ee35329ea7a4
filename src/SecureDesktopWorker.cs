using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RemoteSupport2528;

/// <summary>
/// The worker that SessionLauncher starts as Local System in a customer's session. It connects to
/// the pipe it was given, proves itself with the nonce, then answers one request per line on the
/// input desktop, which is the sign-in or UAC screen while one is shown: the monitors, a capture,
/// or an input. It runs nothing else, and it checks every input and area itself, because the
/// requests come from a less privileged process.
/// </summary>
internal static class SecureDesktopWorker
{
    private const int UoiName = 2;
    private const uint GenericAll = 0x10000000;
    private static readonly UTF8Encoding Utf8 = new(false);
    private static IntPtr desktop;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr desktop);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder information, int length, out int needed);

    /// <summary>Accepts only what the customer's own injection knows: keys and pointer events inside the monitor.</summary>
    internal static void ValidateInput(JsonElement input)
    {
        string type = Text(input, "type");
        bool valid = type switch
        {
            "key" => Text(input, "key").Length is >= 1 and <= 16 && new[] { "ctrl", "shift", "alt", "win" }.All(name => !input.TryGetProperty(name, out var flag) || flag.ValueKind is JsonValueKind.True or JsonValueKind.False),
            "move" or "down" or "up" or "wheel" => Fraction(input, "x") && Fraction(input, "y")
                && (type is not ("down" or "up") || Text(input, "button") is "left" or "right" or "middle")
                && (type != "wheel" || input.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Number && Math.Abs(delta.GetDouble()) <= short.MaxValue),
            _ => false
        };
        if (!valid) throw new InvalidOperationException("보안 데스크톱에서 허용하지 않는 입력입니다: " + type);
    }

    /// <summary>Monitors lie within Windows' 16-bit desktop coordinates, and none is larger than 16384 pixels a side.</summary>
    internal static void ValidateBounds(Rectangle bounds)
    {
        if (bounds.Width is < 1 or > 16384 || bounds.Height is < 1 or > 16384
            || bounds.Left < short.MinValue || bounds.Top < short.MinValue || bounds.Right > short.MaxValue || bounds.Bottom > short.MaxValue)
            throw new InvalidOperationException("보안 데스크톱 화면 영역이 올바르지 않습니다.");
    }

    /// <summary>Returns 0 when the client closes the pipe, 2 for arguments that SessionLauncher never writes.</summary>
    internal static int Run(string pipeName, string nonce)
    {
        if (!Regex.IsMatch(pipeName, "^valsavel\\.Secure\\.[0-9a-f]{32}$") || !Regex.IsMatch(nonce, "^[0-9a-f]{48}$")) return 2;
        try
        {
            using NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut);
            pipe.Connect(10000);
            using StreamReader reader = new(pipe, Utf8, false, 4096, true);
            using StreamWriter writer = new(pipe, Utf8, 4096, true) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine(JsonSerializer.Serialize(new { nonce, desktop = FollowInputDesktop() }));
            while (reader.ReadLine() is string line)
            {
                long id = 0;
                string answer;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(line);
                    JsonElement request = document.RootElement;
                    id = request.GetProperty("id").GetInt64();
                    answer = JsonSerializer.Serialize(new { id, ok = true, result = Answer(request) });
                }
                catch (Exception error)
                {
                    ClientDiagnostics.Record("secure-desktop-worker", error);
                    answer = JsonSerializer.Serialize(new { id, ok = false, error = error.Message });
                }
                writer.WriteLine(answer);
            }
            return 0;
        }
        catch (Exception gone) when (gone is IOException or TimeoutException)
        {
            // The client never came or went away: nothing is left to serve.
            return 0;
        }
    }

    private static object Answer(JsonElement request)
    {
        string op = Text(request, "op");
        // The sign-in and UAC screens are desktops of their own; each request goes to the one shown now.
        FollowInputDesktop();
        if (op == "inventory")
            return new { monitors = Screen.AllScreens.Select((screen, index) => new { index, x = screen.Bounds.X, y = screen.Bounds.Y, width = screen.Bounds.Width, height = screen.Bounds.Height, primary = screen.Primary }).ToArray() };
        Rectangle bounds = new(request.GetProperty("x").GetInt32(), request.GetProperty("y").GetInt32(), request.GetProperty("width").GetInt32(), request.GetProperty("height").GetInt32());
        ValidateBounds(bounds);
        if (op == "capture") return Capture(bounds, request.GetProperty("targetWidth").GetInt32(), request.GetProperty("quality").GetInt32(), request.GetProperty("bits").GetInt32());
        if (op != "input") throw new InvalidOperationException("지원하지 않는 보안 데스크톱 요청입니다: " + op);
        JsonElement input = request.GetProperty("input");
        ValidateInput(input);
        Native.Input(input, bounds);
        return true;
    }

    // As the customer client captures: scaled down to width only, colours reduced, then JPEG.
    private static string Capture(Rectangle bounds, int width, int quality, int bits)
    {
        using Bitmap screen = CustomerForm.CaptureGdi(bounds);
        return CustomerForm.EncodeFrame(screen, width, quality, bits);
    }

    // return: the input desktop's name, e.g. "Winlogon" or "Default".
    private static string FollowInputDesktop()
    {
        IntPtr input = OpenInputDesktop(0, false, GenericAll);
        if (input == IntPtr.Zero || !SetThreadDesktop(input))
        {
            var error = new System.ComponentModel.Win32Exception();
            if (input != IntPtr.Zero) CloseDesktop(input);
            throw error;
        }
        if (desktop != IntPtr.Zero) CloseDesktop(desktop);
        desktop = input;
        StringBuilder name = new(256);
        return GetUserObjectInformation(input, UoiName, name, name.Capacity * 2, out _) ? name.ToString() : "";
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static bool Fraction(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.GetDouble() is >= 0 and <= 1;
}
