namespace RemoteSupport2528;

/// <summary>
/// A non-success reply from the support server. It derives from Exception, not
/// InvalidOperationException, so callers can tell a server refusal from a local one.
/// </summary>
internal sealed class ApiRequestException(string? message, int statusCode) : Exception(message ?? "서버 연결 실패")
{
    internal int StatusCode { get; } = statusCode;
}
