// Stand-in for the support server that the operator manager talks to, for running it on this
// machine: https://remote-support.example/api.php?action=... and the update downloads under
// https://valsavel.example/downloads/. All state is in memory and lost when it stops.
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
                        id = device.Id, name = device.Name, status = device.Status, online = device.Online, sid = device.Sid,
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
                    Record("원격지원 요청", device.Id);
                    return Results.Json(new { sid = device.Sid });
                }
                if (device.Sid != Text(body, "sid")) return Error(409, "이미 종료된 원격지원입니다.");
                device.Sid = null;
                device.Status = "idle";
                Record("원격지원 종료", device.Id);
                return Results.Json(new { ok = true });
            }
            case "feature":
                Record("기능 " + Text(body, "name"), Text(body, "id"));
                return Results.Json(new { ok = true });
            case "audio":
            {
                var queue = audio.TryGetValue((Text(body, "sid"), Text(body, "kind")), out var found) ? found : audio[(Text(body, "sid"), Text(body, "kind"))] = [];
                if (Text(body, "op") == "push") queue.Add(Text(body, "data"));
                var after = body.TryGetProperty("after", out var cursor) ? (int)Math.Min(cursor.GetInt64(), queue.Count) : 0;
                return Results.Json(new { after = queue.Count, chunks = Text(body, "op") == "pull" ? queue.Skip(after) : [] });
            }
        }
        return Error(400, "알 수 없는 요청입니다.");
    }
});

app.Run();

void Record(string name, string device) => audit.Add(new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), @event = name, device });
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
static bool Flag(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
static string Token(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

record User(string Username, string Password, string Account);

class Device(string id, string account, string name)
{
    public string Id => id;
    public string Account => account;
    public string Name => name;
    public string Status { get; set; } = "idle";
    public bool Online { get; set; } = true;
    public string? Sid { get; set; }
    public string Operator { get; set; } = "";
    public int Number { get; set; }
}
