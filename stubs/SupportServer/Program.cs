// Stand-in for the support server that the operator manager talks to, for running it on this
// machine: https://remote-support.example/api.php?action=... and the update downloads under
// https://valsavel.example/downloads/. All state is in memory and lost when it stops.
// It also answers the customer client's actions and has console-* actions for
// driving a customer with curl after an operator login.
// Usage: dotnet run --project stubs/SupportServer -- DOWNLOADS_FOLDER (after stubs/setup-server.sh)
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var downloads = Path.GetFullPath(args.FirstOrDefault(arg => !arg.StartsWith('-')) ?? "downloads");
var certificate = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "certs", "server.pfx");
var users = JsonSerializer.Deserialize<User[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonSerializerOptions.Web)!;
var sessions = new Dictionary<string, (User User, string Csrf)>();
// Waiting numbers by account and number, with the operator holding each and its connection code.
var waiting = new Dictionary<(string Account, int Number), (string User, string Code)>();
var devices = new Dictionary<string, Device>();
// Customers by credential, and support sessions by sid (kept after they end, for console-state).
var customers = new Dictionary<string, Customer>();
var supports = new Dictionary<string, Support>();
var audit = new List<object>();
var audio = new Dictionary<(string Sid, string Kind), List<string>>();
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/downloads/{**file}", (string file) =>
{
    var path = Path.GetFullPath(Path.Combine(downloads, file));
    return path.StartsWith(downloads + Path.DirectorySeparatorChar) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Map("/api.php", async (HttpContext context) =>
{
    var action = context.Request.Query["action"].ToString();
    var body = context.Request.ContentLength > 0 ? (await JsonDocument.ParseAsync(context.Request.Body)).RootElement : default;
    lock (gate)
    {
        if (action is "poll" or "upload" or "relay-ticket" || action.StartsWith("client-")) return CustomerAction(action, body, context);
        if (action == "login")
        {
            var user = users.FirstOrDefault(user => user.Username == Text(body, "username") && user.Password == Text(body, "password"));
            if (user is null) return Error(401, "아이디 또는 비밀번호가 올바르지 않습니다.");
            var token = Token(32);
            sessions[token] = (user, Token(24));
            context.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict });
            Record("login " + user.Username, "");
            return Results.Json(new { csrf = sessions[token].Csrf });
        }
        if (!sessions.TryGetValue(context.Request.Cookies["session"] ?? "", out var session)) return Error(401, "로그인이 필요합니다.");
        if (HttpMethods.IsPost(context.Request.Method) && context.Request.Headers["X-CSRF-Token"] != session.Csrf) return Error(403, "요청을 확인할 수 없습니다.");
        var (me, account) = (session.User.Username, session.User.Account);
        int[] Mine() => waiting.Where(entry => entry.Key.Account == account && entry.Value.User == me).Select(entry => entry.Key.Number).Order().ToArray();
        switch (action)
        {
            case "session":
                return Results.Json(new { account });
            case "list":
                return Results.Json(new
                {
                    @operator = new { numbers = Mine(), codes = Mine().ToDictionary(number => number.ToString(), number => waiting[(account, number)].Code) },
                    devices = devices.Values.Where(device => device.Account == account).Select(device => new
                    {
                        id = device.Id, name = device.Name, status = device.Status, online = DateTimeOffset.UtcNow - device.LastSeen < TimeSpan.FromSeconds(10), sid = device.Sid,
                        requestedForMe = device.Operator == me, preferredNumber = device.Number
                    }),
                    audit = audit.AsEnumerable().Reverse().Take(100)
                });
            case "public-operators":
                return Results.Json(new { operators = Enumerable.Range(1, 15).Select(number => new { number, active = waiting.ContainsKey((context.Request.Query["account"].ToString(), number)) }) });
            case "waiting-set":
            {
                var number = body.GetProperty("number").GetInt32();
                if (number is < 1 or > 15) return Error(400, "대기 번호가 올바르지 않습니다.");
                bool Free(int candidate) => !waiting.TryGetValue((account, candidate), out var holder) || holder.User == me;
                // "on" asks for the requested number or, when it is held, the next unheld one above it.
                if (Flag(body, "on")) number = Enumerable.Range(number, 16 - number).FirstOrDefault(candidate => !waiting.ContainsKey((account, candidate)));
                if (number == 0 || !Free(number)) return Error(409, "이미 다른 상담원이 사용하는 번호입니다.");
                if (!body.TryGetProperty("active", out var active) || active.GetBoolean())
                {
                    if (!waiting.ContainsKey((account, number))) { waiting[(account, number)] = (me, RandomNumberGenerator.GetInt32(1_000_000).ToString("D6")); Record($"대기 {number}번 시작 · {me}", ""); }
                }
                else if (waiting.Remove((account, number))) Record($"대기 {number}번 종료 · {me}", "");
                return Results.Json(new { ok = true, @operator = new { number, numbers = Mine() } });
            }
            case "logout":
                foreach (var number in Mine()) waiting.Remove((account, number));
                sessions.Remove(context.Request.Cookies["session"]!);
                Record("logout " + me, "");
                return Results.Json(new { ok = true });
            case "request":
            case "stop":
            {
                if (!devices.TryGetValue(Text(body, "id"), out var device) || device.Account != account) return Error(404, "고객 PC를 찾을 수 없습니다.");
                if (action == "request")
                {
                    device.Sid = Token(24);
                    device.Status = "active";
                    device.Resume = null;
                    supports[device.Sid] = new Support(device.Sid, device.Id, me, account, Text(body, "source") is { Length: > 0 } source ? source : "dashboard-auto");
                    Record("원격지원 요청", device.Id);
                    return Results.Json(new { sid = device.Sid });
                }
                if (device.Sid != Text(body, "sid")) return Error(409, "이미 종료된 원격지원입니다.");
                supports[device.Sid!].State = "ended";
                device.Exit = device.Sid;
                device.Sid = null;
                device.Status = "idle";
                device.Resume = null;
                Record("원격지원 종료", device.Id);
                return Results.Json(new { ok = true });
            }
            case "feature":
            {
                if (!supports.TryGetValue(Text(body, "sid"), out var support) || devices[support.DeviceId].Account != account) return Error(404, "원격지원을 찾을 수 없습니다.");
                support.Features.Add(new { feature = Text(body, "name"), value = Json(body, "value"), requestId = Token(16) });
                Record("기능 " + Text(body, "name"), Text(body, "id"));
                return Results.Json(new { ok = true });
            }
            case "console-input":
            case "console-chat":
            case "console-file":
            case "console-state":
            case "console-presentation":
            {
                var sid = body.ValueKind == JsonValueKind.Object ? Text(body, "sid") : context.Request.Query["sid"].ToString();
                if (!supports.TryGetValue(sid, out var support) || devices[support.DeviceId].Account != account) return Error(404, "고객 PC를 찾을 수 없습니다.");
                // Reading one monitor's frames is what a monitor window of the console does: the
                // customer's poll then asks for that monitor for the next 10 seconds.
                if (action == "console-state" && body.ValueKind == JsonValueKind.Object && body.TryGetProperty("monitor", out _) && Number(body, "monitor") is var watched and >= 0 and <= 15)
                    support.MonitorRequests[watched] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (action == "console-state")
                    return Results.Json(new
                    {
                        state = support.State,
                        frames = support.Frames.OrderBy(frame => frame.Key).Select(frame => new { monitor = frame.Key, bytes = frame.Value.Jpeg.Length, jpeg = Convert.ToBase64String(frame.Value.Jpeg), time = frame.Value.Time }),
                        features = support.Results,
                        files = support.Transfers.Values.Where(file => file.Uploader == "customer").Select(file => new { name = file.Name, size = file.Data.Length, sha256 = file.Sha256, data = Convert.ToBase64String(file.Data) }),
                        transfers = support.Transfers.Values.Where(transfer => transfer.Uploader == "operator").Select(transfer => new { transfer_id = transfer.Id, name = transfer.Name, size = transfer.Data.Length, status = transfer.Status, destination = transfer.Destination }),
                        messages = support.Messages
                    });
                if (devices[support.DeviceId].Sid != sid) return Error(409, "이미 종료된 원격지원입니다.");
                if (action == "console-input")
                {
                    if (Json(body, "input") is not { ValueKind: JsonValueKind.Object } input) return Error(400, "입력이 올바르지 않습니다.");
                    support.Inputs.Add(input);
                    return Results.Json(new { ok = true });
                }
                if (action == "console-presentation")
                {
                    // The operator's screen shown to the customer; no jpeg ends the presentation.
                    support.Presentation = Bytes(body, "jpeg");
                    return Results.Json(new { ok = true });
                }
                if (action == "console-chat")
                {
                    support.Messages.Add(new { id = Token(8), from = "operator", text = Text(body, "text") });
                    return Results.Json(new { ok = true });
                }
                if (Text(body, "name").Length == 0 || Bytes(body, "data") is not { } data) return Error(400, "파일이 올바르지 않습니다.");
                var transfer = new Transfer(Token(16), Text(body, "name"), data, Convert.ToHexStringLower(SHA256.HashData(data)), "operator")
                {
                    TargetId = Text(body, "target_id") is { Length: > 0 } target ? target : null, Paste = Flag(body, "paste")
                };
                support.Transfers[transfer.Id] = transfer;
                Record("파일 보내기 " + transfer.Name, support.DeviceId);
                return Results.Json(new { ok = true, transfer = Describe(transfer) });
            }
            case "audio":
                return Audio(body);
        }
        return Error(400, "알 수 없는 요청입니다.");
    }
});

app.Run();

// The customer client's actions: a bearer credential instead of the session cookie.
IResult CustomerAction(string action, JsonElement body, HttpContext context)
{
    if (action == "client-register")
    {
        if (!users.Any(user => user.Account == Text(body, "account")) || Text(body, "name").Length == 0) return Error(400, "등록 정보가 올바르지 않습니다.");
        var credential = Token(16) + "." + Token(24);
        customers[credential] = new Customer(credential[..32], Text(body, "account"), Text(body, "name"));
        return Results.Json(new { credential });
    }
    var bearer = context.Request.Headers.Authorization.ToString();
    if (!bearer.StartsWith("Bearer ") || !customers.TryGetValue(bearer[7..], out var customer)) return Error(401, "등록되지 않은 고객 PC입니다.");
    devices.TryGetValue(customer.Id, out var device);
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    switch (action)
    {
        case "poll":
        {
            device ??= devices[customer.Id] = new Device(customer.Id, customer.Account, customer.Name);
            device.LastSeen = DateTimeOffset.UtcNow;
            if (Text(body, "name") is { Length: > 0 } name) device.Name = name;
            device.Number = (int)Number(body, "number");
            device.Operator = waiting.TryGetValue((device.Account, device.Number), out var preferred) ? preferred.User : "";
            var support = device.Sid is { } sid ? supports[sid] : null;
            var inputs = support?.Inputs.ToArray() ?? [];
            var features = support?.Features.ToArray() ?? [];
            support?.Inputs.Clear();
            support?.Features.Clear();
            var exit = device.Exit is { } closed ? new { reason = "operator-closed", session_id = closed } : null;
            device.Exit = null;
            return Results.Json(new
            {
                status = (object?)null,
                company = device.Account,
                operators = Enumerable.Range(1, 15).Select(number => waiting.TryGetValue((device.Account, number), out var holder)
                    ? new { number, available = true, is_busy = devices.Values.Any(other => other != device && other.Sid is { } busy && supports[busy].State == "active" && supports[busy].Operator == holder.User) }
                    : new { number, available = false, is_busy = false }),
                session = support is null ? null : new
                {
                    id = support.Id, state = support.State, source = support.Source, company = support.Company,
                    transfers = support.Transfers.ToDictionary(transfer => transfer.Key, transfer => Describe(transfer.Value)),
                    messages = support.Messages, joint = false,
                    monitors = support.MonitorRequests.Where(request => request.Value > now - 10).ToDictionary(request => request.Key.ToString(), request => request.Value)
                },
                inputs, features, command = (object?)null, customer_exit = exit
            });
        }
        case "client-request":
        {
            var number = (int)Number(body, "number");
            if (!waiting.TryGetValue((customer.Account, number), out var holder)) return Error(409, "대기 중인 상담원이 아닙니다.");
            device ??= devices[customer.Id] = new Device(customer.Id, customer.Account, customer.Name);
            (device.Number, device.Operator) = (number, holder.User);
            Record($"상담 요청 {number}번", device.Id);
            return Results.Json(new { ok = true });
        }
        case "relay-ticket":
            return Error(503, "중계 서버를 사용할 수 없습니다.");
        case "client-resume":
            if (device?.Resume is not { } grant || grant.Sid != Text(body, "sid") || grant.Token != Text(body, "resumeToken") || grant.Expires < now) return Error(403, "Expired resume grant");
            (device.Sid, device.Status, supports[grant.Sid].State) = (grant.Sid, "active", "active");
            return Results.Json(new { ok = true });
    }
    var current = action == "client-file-get" ? context.Request.Query["sid"].ToString() : Text(body, "sid");
    if (device is null || current.Length == 0 || device.Sid != current) return Error(409, "이미 종료된 원격지원입니다.");
    var session = supports[current];
    var tid = action == "client-file-get" ? context.Request.Query["transferId"].ToString() : Text(body, "tid");
    switch (action)
    {
        case "client-approve":
            session.State = "active";
            Record("원격지원 수락", device.Id);
            return Results.Json(new { ok = true });
        case "client-reject":
        case "client-disconnect":
            (session.State, device.Sid, device.Status, device.Resume) = ("ended", null, "idle", null);
            Record(action == "client-reject" ? "원격지원 거절" : "고객 연결 종료", device.Id);
            return Results.Json(new { ok = true });
        case "upload":
            if (Bytes(body, "jpeg") is not { Length: > 0 } jpeg) return Error(400, "화면이 올바르지 않습니다.");
            session.Frames[Number(body, "monitor")] = (jpeg, now);
            return Results.Json(new { ok = true });
        case "client-file-start":
        {
            var size = Number(body, "size");
            if (Text(body, "name").Length == 0 || size is < 0 or > 64 * 1024 * 1024) return Error(400, "파일이 올바르지 않습니다.");
            var upload = new Transfer(Token(16), Text(body, "name"), new byte[size], Text(body, "sha256").ToLowerInvariant(), "customer");
            session.Uploads[upload.Id] = upload;
            return Complete(session, upload) ?? Results.Json(new { transfer = new { id = upload.Id } });
        }
        case "client-file-chunk":
        {
            if (!session.Uploads.TryGetValue(tid, out var upload)) return Error(404, "파일 전송을 찾을 수 없습니다.");
            var offset = Number(body, "offset");
            if (Bytes(body, "data") is not { } data || offset < 0 || offset > upload.Received || offset + data.Length > upload.Data.Length) return Error(400, "파일 조각이 올바르지 않습니다.");
            data.CopyTo(upload.Data, offset);
            upload.Received = Math.Max(upload.Received, offset + data.Length);
            return Complete(session, upload) ?? Results.Json(new { ok = true });
        }
        case "client-file-get":
        {
            const int part = 196608;
            if (!session.Transfers.TryGetValue(tid, out var transfer) || transfer.Uploader != "operator") return Error(404, "파일 전송을 찾을 수 없습니다.");
            if (!int.TryParse(context.Request.Query["part"], out var index) || index < 0 || index > 0 && (long)index * part >= transfer.Data.Length) return Error(400, "파일 조각이 올바르지 않습니다.");
            return Results.Json(new { data = Convert.ToBase64String(transfer.Data, (int)Math.Min((long)index * part, transfer.Data.Length), (int)Math.Clamp(transfer.Data.Length - (long)index * part, 0, part)) });
        }
        case "client-file-ack":
            if (!session.Transfers.TryGetValue(tid, out var acknowledged) || acknowledged.Uploader != "operator") return Error(404, "파일 전송을 찾을 수 없습니다.");
            (acknowledged.Status, acknowledged.Destination) = ("done", Text(body, "destination"));
            return Results.Json(new { ok = true });
        case "client-file-cancel":
            session.Uploads.Remove(tid);
            session.Transfers.Remove(tid);
            return Results.Json(new { ok = true });
        case "client-chat":
            session.Messages.Add(new { id = Token(8), from = "customer", text = Text(body, "text") });
            return Results.Json(new { ok = true });
        case "client-feature":
            session.Results.Add(new { kind = Text(body, "kind"), data = Json(body, "data"), requestId = Text(body, "requestId"), time = now });
            return Results.Json(new { ok = true });
        case "client-audio":
            return Audio(body);
        case "client-presentation":
            return Results.Json(new { active = session.Presentation is not null, jpeg = session.Presentation is { } shown ? Convert.ToBase64String(shown) : null });
        case "client-restarting":
            device.Resume = (current, Token(24), now + 600);
            device.Status = "restarting";
            return Results.Json(new { resumeToken = device.Resume.Value.Token, expires = device.Resume.Value.Expires });
    }
    return Error(400, "알 수 없는 요청입니다.");
}

// Once all of a customer's upload is there, its SHA-256 is checked and it becomes a finished transfer.
static IResult? Complete(Support session, Transfer upload)
{
    if (upload.Received < upload.Data.Length) return null;
    session.Uploads.Remove(upload.Id);
    if (Convert.ToHexStringLower(SHA256.HashData(upload.Data)) != upload.Sha256) return Error(400, "파일 무결성 검증에 실패했습니다.");
    upload.Status = "done";
    session.Transfers[upload.Id] = upload;
    return null;
}

// Voice and sound chunks of a session, pushed by one side and pulled by the other from a cursor.
IResult Audio(JsonElement body)
{
    var queue = audio.TryGetValue((Text(body, "sid"), Text(body, "kind")), out var found) ? found : audio[(Text(body, "sid"), Text(body, "kind"))] = [];
    if (Text(body, "op") == "push") queue.Add(Text(body, "data"));
    var after = body.TryGetProperty("after", out var cursor) ? (int)Math.Min(cursor.GetInt64(), queue.Count) : 0;
    return Results.Json(new { after = queue.Count, chunks = Text(body, "op") == "pull" ? queue.Skip(after) : [] });
}

void Record(string name, string device) => audit.Add(new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), @event = name, device });
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
static bool Flag(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
static string Token(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
static long Number(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;
static JsonElement? Json(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.Clone() : null;
static byte[]? Bytes(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.TryGetBytesFromBase64(out var bytes) ? bytes : null;
// A transfer as the customer's poll sees it; target_id and paste only when the operator gave them.
static Dictionary<string, object> Describe(Transfer transfer)
{
    var described = new Dictionary<string, object> { ["transfer_id"] = transfer.Id, ["name"] = transfer.Name, ["size"] = transfer.Data.Length, ["sha256"] = transfer.Sha256, ["version"] = 1, ["uploader"] = transfer.Uploader, ["status"] = transfer.Status };
    if (transfer.TargetId is not null) described["target_id"] = transfer.TargetId;
    if (transfer.Paste) described["paste"] = true;
    return described;
}

record User(string Username, string Password, string Account);
record Customer(string Id, string Account, string Name);

class Device(string id, string account, string name)
{
    public string Id => id;
    public string Account => account;
    public string Name { get; set; } = name;
    public string Status { get; set; } = "idle";
    public DateTimeOffset LastSeen { get; set; }
    public string? Sid { get; set; }
    public string Operator { get; set; } = "";
    public int Number { get; set; }
    // The grant from client-restarting, and the sid of an operator-closed session not yet told to the customer.
    public (string Sid, string Token, long Expires)? Resume { get; set; }
    public string? Exit { get; set; }
}

// A support session: an offer until the customer approves, then active, "ended" once over.
class Support(string id, string deviceId, string @operator, string company, string source)
{
    public string Id => id;
    public string DeviceId => deviceId;
    public string Operator => @operator;
    public string Company => company;
    public string Source => source;
    public string State { get; set; } = "offer";
    public Dictionary<string, Transfer> Transfers { get; } = [];
    public Dictionary<string, Transfer> Uploads { get; } = [];
    public Dictionary<long, (byte[] Jpeg, long Time)> Frames { get; } = [];
    public List<object> Messages { get; } = [];
    public List<JsonElement> Inputs { get; } = [];
    public List<object> Features { get; } = [];
    public List<object> Results { get; } = [];
    public Dictionary<long, long> MonitorRequests { get; } = [];
    public byte[]? Presentation { get; set; }
}

class Transfer(string id, string name, byte[] data, string sha256, string uploader)
{
    public string Id => id;
    public string Name => name;
    public byte[] Data => data;
    public string Sha256 => sha256;
    public string Uploader => uploader;
    public string Status { get; set; } = "ready";
    public string? TargetId { get; init; }
    public bool Paste { get; init; }
    public string Destination { get; set; } = "";
    public long Received { get; set; }
}
