using System.Net;
using System.Text;
using System.Text.Json;

namespace RemoteSupport2528.Tests;

/// <summary>
/// An in-process support server for the customer tests: it records every request and answers the
/// poll with whatever the test sets, relay tickets with an error, downloads from Download and
/// everything else with {ok:true} unless the action is listed in Failing.
/// </summary>
internal sealed class CustomerServer : HttpMessageHandler
{
    internal const string Sid = "5555555555555555555555555555555555555555555555aa";
    internal readonly List<(string Action, JsonElement Body)> Requests = [];
    internal readonly Dictionary<string, HttpStatusCode> Failing = [];
    internal object Poll = new { status = (object?)null };
    internal byte[] Download = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var action = request.RequestUri!.Query.Split('&')[0].Substring("?action=".Length);
        var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync()).RootElement.Clone();
        Requests.Add((action, body));
        // Answers come later, as over a network, never inside the caller's own event.
        await Task.Yield();
        object result = new { ok = true };
        var status = Failing.TryGetValue(action, out var failing) ? failing : action == "relay-ticket" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK;
        if (status != HttpStatusCode.OK) result = new { error = "test failure" };
        else if (action == "poll") result = Poll;
        else if (action == "client-file-start") result = new { transfer = new { id = new string('7', 32) } };
        else if (action == "client-file-get") result = new { data = Convert.ToBase64String(Download) };
        return new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(result), Encoding.UTF8, "application/json") };
    }

    internal JsonElement[] Bodies(string action) => Requests.Where(entry => entry.Action == action).Select(entry => entry.Body).ToArray();

    /// <summary>A session offer from this client's own company.</summary>
    internal static object Offer(string source) => new { session = new { id = Sid, state = "offer", source, company = CustomerIdentity.Account } };

    /// <summary>An approved session's poll: the session with the given extras, plus root fields.</summary>
    internal static object Session(object? transfers = null, object[]? messages = null, object[]? inputs = null, object[]? features = null, object? monitors = null) => new
    {
        status = (object?)null,
        session = new { id = Sid, state = "active", source = "dashboard-auto", transfers = transfers ?? new { }, messages = messages ?? [], joint = false, monitors = monitors ?? new { } },
        inputs = inputs ?? [],
        features = features ?? [],
        command = (object?)null
    };
}
