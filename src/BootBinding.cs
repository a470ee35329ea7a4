namespace RemoteSupport2528;

/// <summary>Stored sign-in and reconnect approval for the agent after a reboot.</summary>
internal sealed record BootBinding(
    string Credential,
    string Account,
    string Sid,
    string ResumeToken,
    long Expires,
    string Revision,
    string AwaitBoot = "",
    int GuiPid = 0,
    long GuiStarted = 0);
