// 대체 구현(stand-in): 중계 서버. 호스트(/host), 휴대폰(/view?id=&key=), Claude(/claude?id=)의 JSON 프레임을 이어 준다.
// 사용법: relay [포트] (기본 8787, 이 PC 안에서만)
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? args[0] : "8787";
var http = new HttpListener();
http.Prefixes.Add($"http://localhost:{port}/");
http.Start();
Console.WriteLine($"[relay] localhost:{port}");
var hosts = new ConcurrentDictionary<string, Conn>();   // PC ID → 마지막 hello
var peers = new ConcurrentDictionary<string, Conn>();   // 휴대폰·Claude
int next = 0;
while (true)
{
    var ctx = await http.GetContextAsync();
    _ = Task.Run(() => Serve(ctx));
}

async Task Serve(HttpListenerContext ctx)
{
    string path = ctx.Request.Url!.AbsolutePath, id = ctx.Request.QueryString["id"] ?? "";
    bool online = hosts.TryGetValue(id, out var host) && host.Ws.State == WebSocketState.Open;
    if (path != "/host" && !(online && (path == "/claude" || path == "/view" && host!.Key == ctx.Request.QueryString["key"])))
    {
        Console.WriteLine($"[relay] 거절 {path} {id}");
        ctx.Response.StatusCode = 403;
        ctx.Response.Close();
        return;
    }
    var me = new Conn((await ctx.AcceptWebSocketAsync(null)).WebSocket, ctx, id, path);
    try
    {
        if (path == "/host") await Host(me);
        else await Peer(me);
    }
    catch (Exception ex) { Console.WriteLine($"[relay] {path} {id}: {ex.Message}"); }
}

async Task Host(Conn me)
{
    var hello = (await me.Read())!;
    me.Id = (string)hello["id"]!; me.Key = (string)hello["key"]!; me.Name = (string)hello["name"]!;
    hosts.TryGetValue(me.Id, out var old);
    hosts[me.Id] = me;
    Console.WriteLine($"[relay] 호스트 {me.Id} \"{me.Name}\"");
    foreach (var p in peers.Values.Where(p => p.Id == me.Id && p.Path == "/view"))
    {
        // 키가 바뀌면 옛 링크의 휴대폰을 끊고, 이름이 바뀌면 알린다
        if (old != null && old.Key != me.Key) p.Ctx.Response.Abort();
        else if (old?.Name != me.Name) await p.Send(new { type = "name", name = me.Name });
    }
    while (await me.Read() is JsonNode f)
        if (peers.TryGetValue((string)f["to"]!, out var p) && p.Id == me.Id) await p.Send(f["m"]);
}

async Task Peer(Conn me)
{
    string from = "p" + Interlocked.Increment(ref next);
    peers[from] = me;
    Console.WriteLine($"[relay] {me.Path} {from} → {me.Id}");
    try
    {
        if (me.Path == "/view") await me.Send(new { type = "name", name = hosts[me.Id].Name });
        while (await me.Read() is JsonNode m)
            await hosts[me.Id].Send(new { t = me.Path == "/view" ? "signal" : "claude", from, m });
    }
    finally
    {
        peers.TryRemove(from, out _);
        Console.WriteLine($"[relay] {from} 나감");
        await hosts[me.Id].Send(new { t = "signal", from, m = new { type = "bye" } });
    }
}

class Conn(WebSocket ws, HttpListenerContext ctx, string id, string path)
{
    public WebSocket Ws = ws;
    public HttpListenerContext Ctx = ctx;
    public string Id = id, Path = path, Key = "", Name = "";
    private readonly SemaphoreSlim _sending = new(1, 1);

    public async Task Send(object? o)
    {
        await _sending.WaitAsync();
        try { await Ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o)), WebSocketMessageType.Text, true, default); }
        catch { }
        finally { _sending.Release(); }
    }

    public async Task<JsonNode?> Read()
    {
        var buf = new byte[8192];
        using var ms = new MemoryStream();
        ValueWebSocketReceiveResult r;
        do
        {
            r = await Ws.ReceiveAsync(buf.AsMemory(), default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray());
    }
}
