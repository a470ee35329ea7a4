using System.Reflection;

namespace RemoteSupport2528;

/// <summary>
/// Control.DeviceDpi and Form.DpiChanged exist on Windows from .NET Framework 4.7 but not in
/// Mono's Windows Forms, where naming either fails the whole calling method. Both are reached
/// through reflection; without them the screen DPI is used and no change is raised.
/// </summary>
internal static class MonitorDpi
{
    private static readonly PropertyInfo? device = typeof(Control).GetProperty("DeviceDpi");
    private static readonly EventInfo? changed = typeof(Form).GetEvent("DpiChanged");
    private static readonly Lazy<int> screen = new(() =>
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    });

    internal static int Of(Control control) => device is null ? screen.Value : (int)device.GetValue(control)!;

    internal static void OnChanged(Form form, Action handler)
    {
        if (changed is null) return;
        EventHandler relay = (_, _) => handler();
        changed.AddEventHandler(form, Delegate.CreateDelegate(changed.EventHandlerType!, relay.Target, relay.Method));
    }
}
