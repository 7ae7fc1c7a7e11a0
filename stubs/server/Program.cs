// Stand-in for the Remote Plus support server, which is not part of this code. It serves the
// contract in ../shared/API.md as the two programs call it: sessions, keys and tokens in memory,
// the control and tunnel relays, file transfer, history, and technician accounts in accounts.json.
// Mail is "sent" by writing one file per mail into the outbox folder.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;

// Runs a minimal ASP.NET Core app over HTTPS on localhost that maps JSON endpoints under
// /remote/api and two WebSocket relays, with all state held by one Store instance. Requests are
// authorized by a bearer token, which Store matches against the master key, a technician login
// token, a session's customer token, or a one-time ticket from the attach endpoint. A technician
// creates a session, and the customer accepts it by looking up its six-digit key and then its
// invitation; a queue join creates a session that is already accepted. After acceptance, the
// control relay passes JSON text messages between the two sides' control sockets, and the tunnel
// relay passes binary frames between their tunnel sockets. Frames from the customer tunnel wait in
// a channel until a technician attaches, which needs the customer tunnel to be open first. Session
// fields change under lock(store), accounts have their own lock, and each Peer sends one message
// at a time on its socket.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
string root = builder.Environment.ContentRootPath;
string Local(string key) => Path.GetFullPath(Path.Combine(root, cfg[key]!));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
    k.ListenLocalhost(cfg.GetValue("Port", 8443), l => l.UseHttps(X509Certificate2.CreateFromPemFile(Local("CertFile"), Local("KeyFile"))));
});
builder.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.PropertyNamingPolicy = null; o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping; });
var app = builder.Build();
app.UseWebSockets();

var store = new Store(Local("AccountsFile"), Local("Outbox"), cfg["MasterKey"]!);
var api = app.MapGroup("/remote/api");
IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);
IResult Unauthorized() => Err(401, "Phiên đăng nhập không hợp lệ hoặc đã hết hạn.");
IResult NotFound() => Err(404, "Không tìm thấy phiên hỗ trợ.");

api.MapGet("/health", () => new { status = "ok", version = cfg["Version"] ?? "0.5.0", protocol = 4 });

api.MapPost("/auth/login", (Login body) =>
{
    var account = store.Verify(body.Username, body.Password);
    if (account == null) return Err(401, "Sai tài khoản hoặc mật khẩu.");
    string token = Store.Token();
    store.TechTokens[token] = account.Username;
    return Results.Json(new { Token = token, account.Username, account.DisplayName, account.Role });
});
api.MapPost("/auth/logout", (HttpContext c) =>
{
    if (store.Tech(c) == null) return Unauthorized();
    store.TechTokens.TryRemove(Store.Bearer(c), out _);
    return Results.Json(new { });
});
api.MapPost("/auth/change-password", (HttpContext c, ChangePassword body) =>
{
    var tech = store.Tech(c);
    if (tech == null) return Unauthorized();
    if (tech.Username == "") return Err(403, "Master Key không có tài khoản để đổi mật khẩu.");
    if (store.Verify(tech.Username, body.OldPassword) == null) return Err(400, "Mật khẩu hiện tại không đúng.");
    if ((body.NewPassword ?? "").Length < 8) return Err(400, "Mật khẩu mới phải có ít nhất 8 ký tự.");
    store.SetPassword(tech.Username, body.NewPassword!);
    return Results.Json(new { });
});
api.MapPost("/auth/forgot-password", (AccountBody body) =>
{
    var account = store.Find(body.Account);
    if (account == null) return Err(404, "Không tìm thấy tài khoản hoặc email.");
    string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
    store.ResetCodes[account.Username] = (code, DateTime.UtcNow.AddMinutes(10));
    store.Mail(account.Email, "Mã xác nhận đặt lại mật khẩu Remote Plus", "Mã xác nhận của bạn là " + code + " (hiệu lực 10 phút).");
    return Results.Json(new { message = "Đã gửi mã xác nhận 6 số về email của tài khoản " + account.Username + "." });
});
api.MapPost("/auth/reset-password", (AccountBody body) =>
{
    var account = store.Find(body.Account);
    string code = new string((body.Code ?? "").Where(char.IsDigit).ToArray());
    if (account == null || !store.ResetCodes.TryGetValue(account.Username, out var sent) || sent.Expires < DateTime.UtcNow
        || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sent.Code), Encoding.UTF8.GetBytes(code)))
        return Err(400, "Mã xác nhận không đúng hoặc đã hết hạn.");
    if ((body.NewPassword ?? "").Length < 8) return Err(400, "Mật khẩu mới phải có ít nhất 8 ký tự.");
    store.SetPassword(account.Username, body.NewPassword!);
    store.ResetCodes.TryRemove(account.Username, out _);
    return Results.Json(new { message = "Đã đặt lại mật khẩu. Hãy đăng nhập bằng mật khẩu mới." });
});

api.MapGet("/sessions", (HttpContext c) =>
{
    if (store.Tech(c) == null) return Unauthorized();
    lock (store) { store.Sweep(); return Results.Json(store.Sessions.Values.Where(s => !s.Ended).OrderBy(s => s.StartedUtc).Select(s => s.Info()).ToArray()); }
});
api.MapPost("/sessions", (HttpContext c, NewSession body) =>
{
    if (store.Tech(c) == null) return Unauthorized();
    lock (store)
    {
        var s = store.Add(body.Label, string.IsNullOrWhiteSpace(body.Technician) ? "Kỹ thuật viên" : body.Technician!.Trim());
        s.Invitation = Store.Token();
        return Results.Json(new { s.Id, s.SessionKey, Link = "obteren-remote://join?key=" + s.SessionKey, ExpiresUtc = s.ExpiresUtc.ToString("o") });
    }
});
api.MapPost("/keys/lookup", (KeyBody body) =>
{
    lock (store)
    {
        store.Sweep();
        var s = store.Sessions.Values.FirstOrDefault(x => !x.Ended && !x.Accepted && x.SessionKey == body.Key);
        if (s == null) return Err(404, "Mã hỗ trợ không tồn tại hoặc đã hết hạn.");
        return Results.Json(new { s.Invitation, s.Technician, s.Label });
    }
});
api.MapPost("/invites/{invitation}/accept", (string invitation, Accept body) =>
{
    if (body.Consent != true) return Err(400, "Cần sự đồng ý của khách hàng.");
    lock (store)
    {
        store.Sweep();
        var s = store.Sessions.Values.FirstOrDefault(x => !x.Ended && !x.Accepted && x.Invitation == invitation);
        if (s == null) return Err(404, "Lời mời không tồn tại hoặc đã hết hạn.");
        s.Accepted = s.Consent = true;
        s.CustomerToken = Store.Token();
        return Results.Json(s.AcceptedReply());
    }
});
api.MapPost("/queue/join", (QueueJoin body) =>
{
    lock (store)
    {
        var s = store.Add(string.IsNullOrWhiteSpace(body.Label) ? "Hàng đợi" : body.Label!, "Hàng đợi");
        s.Accepted = s.Consent = true;
        s.MachineName = body.Machine;
        s.CustomerToken = Store.Token();
        return Results.Json(s.AcceptedReply());
    }
});
api.MapGet("/sessions/{id}", (HttpContext c, string id) =>
{
    lock (store)
    {
        store.Sweep();
        if (!store.Sessions.TryGetValue(id, out var s)) return NotFound();
        return store.Allowed(c, s) ? Results.Json(s.Info()) : Unauthorized();
    }
});
api.MapPost("/sessions/{id}/end", (HttpContext c, string id) =>
{
    lock (store)
    {
        if (!store.Sessions.TryGetValue(id, out var s)) return NotFound();
        if (!store.Allowed(c, s)) return Unauthorized();
        if (!s.Ended) store.End(s, store.Tech(c) != null ? "KTV kết thúc" : "Khách kết thúc");
        return Results.Json(new { });
    }
});
api.MapPost("/sessions/{id}/attach", (HttpContext c, string id) =>
{
    if (store.Tech(c) == null) return Unauthorized();
    lock (store)
    {
        if (!store.Sessions.TryGetValue(id, out var s) || s.Ended) return NotFound();
        if (s.CustomerTunnel == null) return Err(409, "Máy khách chưa sẵn sàng chia sẻ màn hình.");
        string ticket = Store.Token();
        store.Tickets[ticket] = id;
        return Results.Json(new { Ticket = ticket, ManagedTunnel = true, s.ClipboardAllowed });
    }
});
api.MapPost("/sessions/{id}/files", async (HttpContext c, string id) =>
{
    Session? s;
    lock (store) { if (!store.Sessions.TryGetValue(id, out s) || s.Ended) return NotFound(); }
    if (!store.Allowed(c, s)) return Unauthorized();
    bool fromTech = store.Tech(c) != null;
    var data = new MemoryStream();
    var buffer = new byte[81920];
    for (int n; (n = await c.Request.Body.ReadAsync(buffer)) > 0;)
    {
        if (data.Length + n > 52428800) return Err(413, "File vượt quá giới hạn 50 MB.");
        data.Write(buffer, 0, n);
    }
    string name = Path.GetFileName(Uri.UnescapeDataString(c.Request.Headers["X-File-Name"].ToString()));
    if (name.Length == 0) name = "file.bin";
    string fileId = Guid.NewGuid().ToString("N");
    Peer? other;
    lock (store)
    {
        s.Files[fileId] = (name, data.ToArray());
        s.FileCount++;
        other = fromTech ? s.CustomerControl : s.TechControl;
    }
    if (other != null)
        await other.SendText(Store.Json(new Message { Type = "file_offer", From = "server", Sender = name, Text = fileId, Data = new() { ["size"] = data.Length.ToString() } }));
    return Results.Json(new { FileId = fileId, Name = name, Size = data.Length });
});
api.MapGet("/sessions/{id}/files/{fileId}", (HttpContext c, string id, string fileId) =>
{
    lock (store)
    {
        if (!store.Sessions.TryGetValue(id, out var s)) return NotFound();
        if (!store.Allowed(c, s)) return Unauthorized();
        if (!s.Files.TryGetValue(fileId, out var file)) return Err(404, "Không tìm thấy file.");
        return Results.File(file.Data, "application/octet-stream", file.Name);
    }
});
api.MapGet("/history", (HttpContext c) =>
{
    if (store.Tech(c) == null) return Unauthorized();
    lock (store) { store.Sweep(); return Results.Json(store.History.ToArray()); }
});

api.Map("/sessions/{id}/control/{side}", async (HttpContext c, string id, string side) =>
{
    Session? s;
    lock (store) { store.Sweep(); store.Sessions.TryGetValue(id, out s); }
    if (s == null || s.Ended || !s.Accepted) return NotFound();
    bool customer = side == "customer";
    var tech = customer ? null : store.Tech(c);
    if (customer ? !store.IsCustomer(c, s) : side != "technician" || tech == null) return Unauthorized();
    if (!c.WebSockets.IsWebSocketRequest) return Err(400, "Cần kết nối WebSocket.");
    var peer = new Peer(await c.WebSockets.AcceptWebSocketAsync());
    Peer? old;
    Dictionary<string, string>? sysinfo;
    // One control socket a side: a new one (a reconnect) replaces the old. A queue session gets the
    // technician whose account opens it first; a Master Key has no account name.
    lock (store)
    {
        old = customer ? s.CustomerControl : s.TechControl; if (customer) s.CustomerControl = peer; else s.TechControl = peer; sysinfo = s.Sysinfo;
        if (tech != null && tech.Username != "" && s.Technician == "Hàng đợi") s.Technician = tech.DisplayName;
    }
    if (old != null) await old.Close();
    if (!customer && sysinfo != null) await peer.SendText(Store.Json(new Message { Type = "sysinfo", From = "customer", Data = sysinfo }));
    try
    {
        for (string? raw; (raw = await peer.ReceiveText()) != null;)
        {
            Message? m;
            try { m = JsonSerializer.Deserialize<Message>(raw, Store.ReadOptions); } catch (JsonException) { continue; }
            if (m == null || string.IsNullOrEmpty(m.Type)) continue;
            m.From = side;
            Peer? target;
            lock (store)
            {
                if (customer && m.Type == "screen_state") s.ScreenActive = m.Active;
                if (customer && m.Type == "perm_response" && m.Scope == "clipboard") s.ClipboardAllowed = m.Granted;
                if (customer && m.Type == "sysinfo" && m.Data != null) { s.Sysinfo = m.Data; if (m.Data.TryGetValue("machine", out var machine)) s.MachineName = machine; }
                if (m.Type == "chat") s.ChatCount++;
                target = customer ? s.TechControl : s.CustomerControl;
            }
            if (target != null) await target.SendText(Store.Json(m));
        }
    }
    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
    finally
    {
        lock (store) { if (s.CustomerControl == peer) s.CustomerControl = null; if (s.TechControl == peer) s.TechControl = null; }
        await peer.Close();
    }
    return Results.Empty;
});

api.Map("/sessions/{id}/tunnel/{side}", async (HttpContext c, string id, string side) =>
{
    Session? s;
    lock (store) { store.Sweep(); store.Sessions.TryGetValue(id, out s); }
    if (s == null || s.Ended || !s.Accepted) return NotFound();
    if (!c.WebSockets.IsWebSocketRequest) return Err(400, "Cần kết nối WebSocket.");
    if (side == "customer")
    {
        if (!store.IsCustomer(c, s)) return Unauthorized();
        var peer = new Peer(await c.WebSockets.AcceptWebSocketAsync());
        var held = Channel.CreateUnbounded<byte[]>();
        Peer? old;
        lock (store) { old = s.CustomerTunnel; s.CustomerTunnel = peer; s.Held = held; }
        if (old != null) await old.Close();
        try
        {
            // Frames wait in the channel until the viewer side attaches and drains it.
            for (byte[]? frame; (frame = await peer.ReceiveBinary()) != null;) held.Writer.TryWrite(frame);
        }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException) { }
        finally
        {
            held.Writer.TryComplete();
            Peer? viewer;
            lock (store) { if (s.CustomerTunnel == peer) s.CustomerTunnel = null; viewer = s.TechTunnel; }
            await peer.Close();
            if (viewer != null) await viewer.Close();
        }
    }
    else if (side == "technician")
    {
        Peer? customerPeer; Channel<byte[]>? held;
        lock (store)
        {
            if (!store.Tickets.TryRemove(Store.Bearer(c), out var ticketFor) || ticketFor != id) return Unauthorized();
            customerPeer = s.CustomerTunnel; held = s.Held;
        }
        if (customerPeer == null || held == null) return Err(409, "Máy khách chưa sẵn sàng chia sẻ màn hình.");
        var peer = new Peer(await c.WebSockets.AcceptWebSocketAsync());
        Peer? old;
        lock (store) { old = s.TechTunnel; s.TechTunnel = peer; }
        if (old != null) await old.Close();
        var down = Task.Run(async () => { await foreach (var frame in held.Reader.ReadAllAsync()) await peer.SendBinary(frame); });
        var up = Task.Run(async () => { for (byte[]? frame; (frame = await peer.ReceiveBinary()) != null;) await customerPeer.SendBinary(frame); });
        try { await Task.WhenAny(down, up); }
        finally
        {
            lock (store) { if (s.TechTunnel == peer) s.TechTunnel = null; }
            await peer.Close();
            await customerPeer.Close();
            try { await Task.WhenAll(down, up); } catch { }
        }
    }
    else return NotFound();
    return Results.Empty;
});

app.Run();

record Login(string? Username, string? Password);
record ChangePassword(string? OldPassword, string? NewPassword);
record AccountBody(string? Account, string? Code, string? NewPassword);
record NewSession(string? Label, string? Technician);
record KeyBody(string? Key);
record Accept(bool? Consent, int? Protocol);
record QueueJoin(string? Label, string? Machine, int? Protocol);

sealed class Message
{
    public string? Type { get; set; }
    public string? From { get; set; }
    public string? Sender { get; set; }
    public string? Text { get; set; }
    public string? Scope { get; set; }
    public bool Granted { get; set; }
    public bool Active { get; set; }
    public string? Utc { get; set; }
    public Dictionary<string, string>? Data { get; set; }
}

sealed class Account
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "tech";
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Active { get; set; }
}

sealed class Session
{
    public string Id = Guid.NewGuid().ToString("N"), SessionKey = "", Label = "", Technician = "";
    public string? Invitation, CustomerToken, MachineName;
    public DateTime StartedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddMinutes(15);
    public bool Accepted, Consent, Ended, ScreenActive, ClipboardAllowed;
    public int ChatCount, FileCount;
    public Dictionary<string, string>? Sysinfo;
    public Peer? CustomerControl, TechControl, CustomerTunnel, TechTunnel;
    public Channel<byte[]>? Held;
    public Dictionary<string, (string Name, byte[] Data)> Files = new();
    public string State => Ended ? "ended" : !Accepted ? "invited" : TechTunnel != null ? "connected" : CustomerControl != null ? "chat" : "accepted";
    public object Info() => new
    {
        Id, SessionKey, Label, Technician, State, ExpiresUtc = ExpiresUtc.ToString("o"), Consent,
        CustomerReady = CustomerTunnel != null, ControlReady = CustomerControl != null, ScreenActive, ClipboardAllowed, MachineName
    };
    public object AcceptedReply() => new { Id, SessionKey, CustomerToken, ManagedTunnel = true, Technician };
}

/// <summary>
/// All state of the stand-in. Sessions and their fields change under lock(store).
/// </summary>
sealed class Store
{
    public static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly string accountsFile, outbox, masterKey;
    readonly List<Account> accounts;
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly List<object> History = new();
    public readonly ConcurrentDictionary<string, string> TechTokens = new(), Tickets = new();
    public readonly ConcurrentDictionary<string, (string Code, DateTime Expires)> ResetCodes = new();

    public Store(string accountsFile, string outbox, string masterKey)
    {
        this.accountsFile = accountsFile; this.outbox = outbox; this.masterKey = masterKey;
        accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsFile), ReadOptions) ?? new();
    }

    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Json(object value) => JsonSerializer.Serialize(value, WriteOptions);
    public static string Bearer(HttpContext c) { string h = c.Request.Headers.Authorization.ToString(); return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : ""; }
    static string Hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// The technician behind the request's token; the Master Key is an admin with no account name.
    /// </summary>
    public Account? Tech(HttpContext c)
    {
        string token = Bearer(c);
        if (token.Length > 0 && Same(token, masterKey)) return new Account { Role = "admin", Active = true };
        lock (accounts) return TechTokens.TryGetValue(token, out var name) ? accounts.FirstOrDefault(a => a.Username == name && a.Active) : null;
    }
    public bool IsCustomer(HttpContext c, Session s) => s.CustomerToken != null && Same(Bearer(c), s.CustomerToken);
    public bool Allowed(HttpContext c, Session s) => IsCustomer(c, s) || Tech(c) != null;

    public Account? Find(string? account)
    {
        account = (account ?? "").Trim();
        lock (accounts) return accounts.FirstOrDefault(a => a.Active && account.Length > 0 && (a.Username.Equals(account, StringComparison.OrdinalIgnoreCase) || a.Email.Equals(account, StringComparison.OrdinalIgnoreCase)));
    }
    public Account? Verify(string? username, string? password)
    {
        lock (accounts)
        {
            var a = accounts.FirstOrDefault(x => x.Active && x.Username.Equals((username ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            return a != null && Same(Hash(a.Salt + (password ?? "")), a.PasswordHash) ? a : null;
        }
    }
    public void SetPassword(string username, string password)
    {
        lock (accounts)
        {
            var a = accounts.First(x => x.Username == username);
            a.Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            a.PasswordHash = Hash(a.Salt + password);
            File.WriteAllText(accountsFile, JsonSerializer.Serialize(accounts, FileOptions));
        }
    }
    public void Mail(string to, string subject, string body)
    {
        Directory.CreateDirectory(outbox);
        File.WriteAllText(Path.Combine(outbox, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + to + ".txt"), "To: " + to + "\nSubject: " + subject + "\n\n" + body + "\n");
    }

    public Session Add(string? label, string technician)
    {
        string key;
        do key = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(); while (Sessions.Values.Any(x => !x.Ended && x.SessionKey == key));
        var s = new Session { SessionKey = key, Label = label ?? "", Technician = technician };
        Sessions[s.Id] = s;
        return s;
    }
    /// <summary>
    /// Invitations that nobody accepted within 15 minutes end as expired.
    /// </summary>
    public void Sweep()
    {
        foreach (var s in Sessions.Values.Where(x => !x.Ended && !x.Accepted && x.ExpiresUtc < DateTime.UtcNow).ToList()) End(s, "Hết hạn");
    }
    public void End(Session s, string reason)
    {
        s.Ended = true;
        var now = DateTime.UtcNow;
        History.Insert(0, new
        {
            s.Id, s.SessionKey, s.Label, s.Technician, s.MachineName, StartedUtc = s.StartedUtc.ToString("o"), EndedUtc = now.ToString("o"),
            DurationSec = (int)(now - s.StartedUtc).TotalSeconds, Reason = reason, s.ChatCount, s.FileCount
        });
        foreach (var peer in new[] { s.CustomerControl, s.TechControl, s.CustomerTunnel, s.TechTunnel }) if (peer != null) _ = peer.Close();
    }
}

/// <summary>
/// One WebSocket: sends one at a time, and closes once.
/// </summary>
sealed class Peer(WebSocket ws)
{
    readonly SemaphoreSlim sendLock = new(1, 1);
    int closed;

    public Task SendText(string text) => Send(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
    public Task SendBinary(byte[] data) => Send(data, WebSocketMessageType.Binary);
    async Task Send(byte[] data, WebSocketMessageType type)
    {
        await sendLock.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(data, type, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { sendLock.Release(); }
    }
    public async Task<string?> ReceiveText()
    {
        var data = await Receive(WebSocketMessageType.Text);
        return data == null ? null : Encoding.UTF8.GetString(data);
    }
    public Task<byte[]?> ReceiveBinary() => Receive(WebSocketMessageType.Binary);
    /// <summary>
    /// One whole message of the given type, or null when the socket closes (or sends the other type).
    /// </summary>
    async Task<byte[]?> Receive(WebSocketMessageType type)
    {
        var message = new MemoryStream();
        var buffer = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType != type || message.Length + result.Count > 1048576) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return message.ToArray();
    }
    public async Task Close()
    {
        if (Interlocked.Exchange(ref closed, 1) == 1) return;
        try
        {
            using var timeout = new CancellationTokenSource(2000);
            await sendLock.WaitAsync(timeout.Token);
            try { if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token); }
            finally { sendLock.Release(); }
        }
        catch { ws.Abort(); }
    }
}
