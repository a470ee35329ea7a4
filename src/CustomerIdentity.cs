namespace RemoteSupport2528;

/// <summary>Company and counselor station that this client serves.</summary>
internal static class CustomerIdentity
{
    /// <summary>
    /// Companies with a support contract. Names are compared as given, so an upper-case name must
    /// be lowered by the caller first.
    /// </summary>
    private static readonly HashSet<string> companies = ["dnds", "elmevio", "velvotec", "telrolin", "smvan"];

    internal static bool Valid(string? account) => account is not null && companies.Contains(account);

    internal static string Account { get; set; } = "dnds";

    /// <summary>The counselor number to ask for at start; 0 means none.</summary>
    internal static int Number { get; set; }

    internal static string DisplayName => Account.ToUpperInvariant();
}
