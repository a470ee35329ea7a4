namespace RemoteSupport2528;

/// <summary>Application icons loaded with their manifest filename case.</summary>
internal static class AppIcons
{
    /// <summary>
    /// Each icon loads once on first use, and concurrent first calls share one load.
    /// </summary>
    private static readonly Lazy<Icon> customer = new(() => Load("customer.ico"));
    private static readonly Lazy<Icon> agent = new(() => Load("agent.ico"));

    internal static Icon Customer => customer.Value;
    internal static Icon Agent => agent.Value;

    // return: Cloned icon that remains valid after the embedded stream closes.
    private static Icon Load(string name)
    {
        using var stream = typeof(AppIcons).Assembly
            .GetManifestResourceStream("RemoteSupport2528.Icons." + name)
            ?? throw new InvalidOperationException("프로그램 아이콘을 찾을 수 없습니다.");
        // Request the 256×256 entry of the icon file.
        using var icon = new Icon(stream, 256, 256);
        return (Icon)icon.Clone();
    }
}
