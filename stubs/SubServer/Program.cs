// Stand-in for the SolraFen subscription server (sign-in, account, service account, payment,
// invoices, referral, update manifest) -- not the real service. It keeps everything in memory:
// a login ticket counts as scanned on its second status poll, asking for the service-account QR
// counts as following it, and no call can pay an order. The update manifest is unsigned; the
// client takes it only with its own switch SOLRAFEN_ALLOW_UNSIGNED_UPDATE.
// Start: dotnet run --project stubs/SubServer --urls http://127.0.0.1:5080 [--UpdateDir <folder named after the version>]
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using QRCoder;

// Serves an HTTP API from dictionaries that most handlers guard with the single gate lock. A
// client creates a login ticket and polls auth/status until the ticket is confirmed, which returns
// a session token; that token then keys the account, device, follow-status, invoice and referral
// endpoints. Binding a machine code of 16 hex digits moves it off any account that held it before.
// Prepay records an order under a generated trade number, tied to the plan, the machine and the
// account when the session token matches; pay/status reports that order as pending, or as closed
// when the number is unknown. On every request the update endpoints read the folder given as
// UpdateDir, report the folder's name as the version and hash each file with SHA-256; the file
// route serves each file by the relative path the manifest lists.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
var app = builder.Build();

const int InviteeDays = 5, InviterDays = 5, MaxReferralDays = 365;
Plan[] plans =
[
    new("month", "月度会员", 30, 2900, null, null, "subscription"),
    new("quarter", "季度会员", 90, 7900, 8700, null, "subscription"),
    new("year", "年度会员", 365, 26800, 34800, "推荐", "subscription"),
    new("perpetual", "永久授权", 36500, 69800, null, null, "perpetual"),
];
string[] freeModules = ["快速选择焊点", "快速选择过渡点", "快速选择焊缝", "帮助文档"];
string[] standardModules = ["焊点导出", "焊点排序", "批量添加 OLP 备注", "机器人替换", "气缸建模", "铰链建模"];
string[] premiumModules = ["轨迹规划", "轨迹碰撞检查", "伺服焊枪定义"];

var gate = new object();
var tickets = new Dictionary<string, Ticket>();
var sessions = new Dictionary<string, Account>();
var devices = new Dictionary<string, Account>();
var codes = new Dictionary<string, Account>();
var orders = new Dictionary<string, Order>();
var updateDir = app.Configuration["UpdateDir"];

app.MapPost("/api/v1/auth/qr/create", () =>
{
    lock (gate)
    {
        var ticket = NewId(12);
        tickets[ticket] = new Ticket();
        return Results.Json(new { ok = true, ticket, login_page = "" });
    }
});

app.MapGet("/api/v1/auth/qr.png", (string ticket) =>
{
    lock (gate)
        return tickets.ContainsKey(ticket) ? Png("solrafen-login:" + ticket) : Results.NotFound();
});

app.MapGet("/api/v1/auth/status", (string ticket) =>
{
    lock (gate)
    {
        if (!tickets.TryGetValue(ticket, out var t)) return Results.Json(new { status = "expired" });
        if (t.Polls++ == 0) return Results.Json(new { status = "pending" });
        if (t.Token == null)
        {
            // Each confirmed ticket is a new WeChat account.
            var openid = "o" + RandomNumberGenerator.GetString(Alphabet.OpenId, 27);
            var account = new Account { OpenId = openid, Nickname = "微信用户_" + openid[^6..] };
            do account.Code = RandomNumberGenerator.GetString(Alphabet.Code, 6);
            while (codes.ContainsKey(account.Code));
            codes[account.Code] = account;
            t.Token = NewId(16);
            sessions[t.Token] = account;
        }
        return Results.Json(new { status = "confirmed", token = t.Token });
    }
});

app.MapGet("/api/v1/account/status", (string token) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(token, out var a)) return BadToken();
        return Results.Json(new
        {
            ok = true,
            user = new { nickname = a.Nickname, openid = a.OpenId, status = "active" },
            payload = new { avatar = "", sub_status = "none", plan_name = "", expires_at = 0L, device_count = a.Machines.Count },
            mp_subscribed = a.MpFollowed,
        });
    }
});

app.MapPost("/api/v1/account/logout", (JsonElement body) =>
{
    lock (gate)
        return sessions.Remove(Str(body, "sessionToken")) ? Results.Json(new { ok = true }) : BadToken();
});

app.MapGet("/api/v1/device/status", (string machine_code) =>
{
    lock (gate)
    {
        devices.TryGetValue(machine_code, out var a);
        return Results.Json(new
        {
            ok = true,
            payload = new
            {
                bound_nickname = a?.Nickname ?? "",
                avatar = "",
                sub_status = "none",
                plan_name = "",
                expires_at = 0L,
                device_status = a == null ? "unbound" : "active",
                sub_scope = "",
                session_state = a != null && sessions.ContainsValue(a) ? "active" : "no_session",
            },
        });
    }
});

app.MapPost("/api/v1/device/bind", (JsonElement body) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(Str(body, "token"), out var a)) return BadToken();
        var machine = Str(body, "machineCode") is { Length: > 0 } m ? m : Str(body, "machine_code");
        if (!IsMachineCode(machine)) return Refuse("BAD_MACHINE_CODE", "机器码格式不合法");
        if (devices.TryGetValue(machine, out var previous)) previous.Machines.Remove(machine);
        devices[machine] = a;
        a.Machines.Add(machine);
        return Results.Json(new { ok = true, user = new { nickname = a.Nickname, openid = a.OpenId } });
    }
});

app.MapGet("/api/v1/mp/status", (string token) =>
{
    lock (gate)
        return sessions.TryGetValue(token, out var a) ? Results.Json(new { ok = true, required = true, subscribed = a.MpFollowed }) : BadToken();
});

app.MapGet("/api/v1/mp/qrcode", (string token, HttpRequest req) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(token, out var a)) return BadToken();
        var subscribed = a.MpFollowed;
        // Asking for the follow QR counts as following: the next mp/status answers subscribed.
        a.MpFollowed = true;
        return Results.Json(new { ok = true, subscribed, qr_url = $"{Base(req)}/api/v1/mp/qr.png?openid={a.OpenId}" });
    }
});

app.MapGet("/api/v1/mp/qr.png", (string openid) => Png("solrafen-follow:" + openid));

app.MapGet("/api/v1/pay/plans", () => Results.Json(new
{
    plans = plans.Select(p => new
    {
        id = p.Id, name = p.Name, days = p.Days, price_cents = p.PriceCents,
        orig_price_cents = p.OrigPriceCents, tag = p.Tag, group = p.Group,
    }),
}));

app.MapPost("/api/v1/pay/prepay", (JsonElement body) =>
{
    lock (gate)
    {
        var plan = plans.FirstOrDefault(p => p.Id == Str(body, "plan_id"));
        if (plan == null) return Results.Json(new { error = "UNKNOWN_PLAN" }, statusCode: 400);
        var machine = Str(body, "machine_code");
        if (!IsMachineCode(machine)) return Results.Json(new { error = "BAD_MACHINE_CODE" }, statusCode: 400);
        var order = new Order("SF" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + NewId(4), plan, machine,
            sessions.GetValueOrDefault(Str(body, "session_token")));
        orders[order.No] = order;
        return Results.Json(new { out_trade_no = order.No });
    }
});

app.MapGet("/api/v1/pay/qr", (string out_trade_no) =>
{
    lock (gate)
        return orders.ContainsKey(out_trade_no) ? Png("solrafen-pay:" + out_trade_no) : Results.NotFound();
});

app.MapGet("/api/v1/pay/status", (string out_trade_no) =>
{
    lock (gate)
        return Results.Json(new { status = orders.TryGetValue(out_trade_no, out var o) ? o.Status : "closed" });
});

app.MapGet("/api/v1/invoice/orders", (string token) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(token, out var a)) return BadToken(401);
        return Results.Json(new
        {
            orders = orders.Values.Where(o => o.Account == a && o.Status == "paid").Select(o => new
            {
                out_trade_no = o.No, plan_name = o.Plan.Name, days = o.Plan.Days, amount_cents = o.Plan.PriceCents,
                paid_at = "", invoiced = o.Invoiced, invoice_status = o.Invoiced ? "pending" : "",
            }),
            invoices = Array.Empty<object>(),
        });
    }
});

app.MapPost("/api/v1/invoice/apply", (JsonElement body) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(Str(body, "token"), out var a)) return BadToken(401);
        var picked = body.TryGetProperty("out_trade_nos", out var nos) && nos.ValueKind == JsonValueKind.Array
            ? nos.EnumerateArray().Select(n => n.GetString() ?? "").ToList() : [];
        if (picked.Count == 0) return Refuse("NO_ORDER", "请选择要开票的订单");
        foreach (var no in picked)
            if (!orders.TryGetValue(no, out var o) || o.Account != a || o.Status != "paid")
                return Refuse("ORDER_NOT_PAID", "订单未支付，不能开票：" + no);
        foreach (var no in picked) orders[no].Invoiced = true;
        return Results.Json(new { ok = true });
    }
});

app.MapGet("/api/v1/modules/catalog", () => Results.Json(new
{
    counts = new { free = freeModules.Length, standard = standardModules.Length, premium = premiumModules.Length },
    free = freeModules.Select(name => new { name }),
}));

app.MapGet("/api/v1/referral/me", (string token, HttpRequest req) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(token, out var a)) return BadToken(401);
        return Results.Json(new
        {
            code = a.Code, share_url = ShareUrl(req, a.Code), inviter_days = InviterDays, invitee_days = InviteeDays,
            invited = a.Invited, days_earned = a.DaysEarned, max_days = MaxReferralDays, used_code = a.UsedCode != null,
        });
    }
});

app.MapGet("/api/v1/referral/qr.png", (string code, HttpRequest req) =>
{
    lock (gate)
        return codes.ContainsKey(code) ? Png(ShareUrl(req, code)) : Results.NotFound();
});

app.MapPost("/api/v1/referral/apply", (JsonElement body) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(Str(body, "token"), out var a)) return BadToken(401);
        var code = Str(body, "code").Trim().ToUpperInvariant();
        if (!codes.TryGetValue(code, out var inviter)) return Refuse("BAD_CODE", "邀请码无效，请核对后重试");
        if (inviter == a) return Refuse("OWN_CODE", "不能填写自己的邀请码");
        if (a.UsedCode != null) return Refuse("ALREADY_USED", "你已填写过好友的邀请码（每人限一次）");
        a.UsedCode = code;
        inviter.Invited++;
        // The days are only counted on the inviter; they change no subscription.
        int granted = Math.Min(InviterDays, MaxReferralDays - inviter.DaysEarned);
        inviter.DaysEarned += granted;
        return Results.Json(new { ok = true, days_invitee = InviteeDays, days_inviter = granted, capped = granted < InviterDays });
    }
});

app.MapGet("/api/v1/update/manifest", (HttpRequest req) =>
{
    var files = UpdateFiles();
    return Results.Json(new
    {
        version = string.IsNullOrEmpty(updateDir) ? "0.0.0" : Path.GetFileName(Path.TrimEndingDirectorySeparator(updateDir)),
        releaseDate = string.IsNullOrEmpty(updateDir) ? "" : Directory.GetLastWriteTime(updateDir).ToString("yyyy-MM-dd"),
        changelog = string.Join("\n", files.Select(f => f.Name)),
        files = files.Select(f => new
        {
            name = f.Name,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f.Path))).ToLowerInvariant(),
            url = $"{Base(req)}/api/v1/update/files/" + string.Join("/", f.Name.Split('/').Select(Uri.EscapeDataString)),
        }),
    });
});

app.MapGet("/api/v1/update/files/{**name}", (string name) =>
{
    var file = UpdateFiles().FirstOrDefault(f => f.Name == name);
    return file.Path == null ? Results.NotFound() : Results.File(File.ReadAllBytes(file.Path), "application/octet-stream");
});

app.Run();

// Files of the update folder, named by their path inside it ("PluginWebView2/x.dll").
List<(string Name, string Path)> UpdateFiles() => string.IsNullOrEmpty(updateDir) ? [] :
    Directory.GetFiles(updateDir, "*", SearchOption.AllDirectories).Order()
        .Select(p => (Path.GetRelativePath(updateDir, p).Replace('\\', '/'), p)).ToList();

static string Base(HttpRequest req) => $"{req.Scheme}://{req.Host}";
static string ShareUrl(HttpRequest req, string code) => $"{Base(req)}/invite?code={code}";
static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static bool IsMachineCode(string s) => Regex.IsMatch(s, "^[0-9A-Fa-f]{16}$");
static string Str(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
static IResult Png(string text) => Results.File(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 8), "image/png");
static IResult Refuse(string error, string message) => Results.Json(new { ok = false, error, message }, statusCode: 400);
static IResult BadToken(int status = 200) =>
    Results.Json(new { ok = false, error = "BAD_TOKEN", message = "会话已失效，请重新登录" }, statusCode: status);

record Plan(string Id, string Name, int Days, int PriceCents, int? OrigPriceCents, string? Tag, string Group);

record Order(string No, Plan Plan, string Machine, Account? Account)
{
    public string Status { get; } = "pending";
    public bool Invoiced { get; set; }
}

class Ticket
{
    public int Polls;
    public string? Token;
}

class Account
{
    public string OpenId = "", Nickname = "", Code = "";
    public bool MpFollowed;
    public string? UsedCode;
    public int Invited, DaysEarned;
    public HashSet<string> Machines = [];
}

static class Alphabet
{
    public const string OpenId = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    public const string Code = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
}
