// Stand-in for the NPC Vault web site (the real site can't be had here): device linking, card
// upload/browse/download and the inbox, served on 127.0.0.1. Card PNGs live in a folder; tokens,
// device codes and inboxes live in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace NpcVault;

public static class Program
{
    private const string Alphabet = "23456789abcdefghjkmnpqrstuvwxyz";

    private sealed class Device { public string UserCode; public DateTime Expires; public string User; }
    private sealed class Card { public string Uploader; public string Sha; }
    private sealed class Item { public string Id; public string User; public string Code; }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Device> Devices = new();
    private static readonly Dictionary<string, string> Tokens = new();
    private static readonly Dictionary<string, Card> Cards = new();
    private static readonly List<Item> Inbox = new();
    private static string _base, _data;
    private static int _interval = 5, _expires = 600;

    public static void Main(string[] args)
    {
        var port = 5080;
        _data = "vault-data";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) _data = args[++i];
            else if (args[i] == "--interval" && i + 1 < args.Length) _interval = int.Parse(args[++i]);
            else if (args[i] == "--expires" && i + 1 < args.Length) _expires = int.Parse(args[++i]);
            else if (int.TryParse(args[i], out var p)) port = p;
            else { Console.Error.WriteLine("usage: NpcVault [PORT] [--data DIR] [--interval N] [--expires N]"); return; }
        }
        _data = Path.GetFullPath(_data);
        Directory.CreateDirectory(_data);
        foreach (var file in Directory.GetFiles(_data, "*.png"))
        {
            var code = Path.GetFileNameWithoutExtension(file);
            if (IsCode(code)) Cards[code] = new Card { Sha = Sha(File.ReadAllBytes(file)) };
        }
        _base = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        listener.Prefixes.Add(_base + "/");
        listener.Start();
        Console.WriteLine($"NPC Vault stand-in on {_base}, cards in {_data} ({Cards.Count} stored)");
        while (true)
        {
            var ctx = listener.GetContext();
            Task.Run(() => Serve(ctx));
        }
    }

    private static void Serve(HttpListenerContext ctx)
    {
        int status;
        try
        {
            lock (Gate) status = Route(ctx);
        }
        catch (Exception e)
        {
            status = Reply(ctx, 500, new { message = e.Message });
        }
        Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} {status}");
        try { ctx.Response.Close(); } catch (Exception) { }
    }

    private static int Route(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var m = req.HttpMethod;
        var path = req.Url.AbsolutePath.TrimEnd('/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (m == "POST" && path == "/api/v1/devices/start") return Start(ctx);
        if (m == "GET" && path == "/verify") return VerifyForm(ctx, req.QueryString["code"] ?? "");
        if (m == "POST" && path == "/verify") return Verify(ctx, Fields(req));
        if (m == "POST" && path == "/api/v1/devices/poll") return Poll(ctx, Fields(req)["deviceCode"]);
        if (m == "DELETE" && path == "/api/v1/devices/me")
        {
            var token = Bearer(req);
            if (token == null) return Reply(ctx, 401, new { message = "Not signed in." });
            Tokens.Remove(token);
            return Reply(ctx, 204, null);
        }
        if (m == "GET" && parts.Length == 2 && parts[0] == "c" && parts[1].EndsWith(".png"))
        {
            var code = parts[1][..^4];
            if (!IsCode(code) || !Cards.ContainsKey(code)) return Reply(ctx, 404, new { message = "No such card." });
            return Send(ctx, 200, "image/png", File.ReadAllBytes(Path.Combine(_data, code + ".png")));
        }
        if (m == "POST" && path == "/api/v1/cards") return Upload(ctx);
        if (m == "GET" && path == "/api/v1/cards")
            return Reply(ctx, 200, new { items = Cards.OrderBy(c => c.Key).Select(c => Info(c.Key)).ToArray() });
        if (m == "GET" && parts.Length == 4 && path.StartsWith("/api/v1/cards/"))
            return Cards.ContainsKey(parts[3]) ? Reply(ctx, 200, Info(parts[3])) : Reply(ctx, 404, new { message = "No such card." });
        if (path == "/api/v1/inbox" && m == "GET" || parts.Length == 5 && path.StartsWith("/api/v1/inbox/") && parts[4] == "ack" && m == "POST")
        {
            var user = Bearer(req) is { } t ? Tokens[t] : null;
            if (user == null) return Reply(ctx, 401, new { message = "Not signed in." });
            if (m == "GET")
                return Reply(ctx, 200, new { items = Inbox.Where(i => i.User == user).Select(i => new { id = i.Id, code = i.Code }).ToArray() });
            var removed = Inbox.RemoveAll(i => i.User == user && i.Id == parts[3]);
            return removed > 0 ? Reply(ctx, 204, null) : Reply(ctx, 404, new { message = "No such inbox item." });
        }
        if (m == "POST" && path == "/api/v1/send")
        {
            var f = Fields(req);
            var (user, code) = (f["user"]?.Trim(), f["code"]?.Trim().ToLowerInvariant());
            if (string.IsNullOrEmpty(user)) return Reply(ctx, 400, new { message = "A user is needed." });
            if (code == null || !Cards.ContainsKey(code)) return Reply(ctx, 404, new { message = "No such card." });
            var item = new Item { Id = RandomNumberGenerator.GetHexString(12, true), User = user, Code = code };
            Inbox.Add(item);
            return Reply(ctx, 201, new { id = item.Id });
        }
        if (m == "POST" && path == "/api/v1/admin/revoke")
        {
            var user = req.QueryString["user"];
            var gone = Tokens.Where(t => t.Value == user).Select(t => t.Key).ToList();
            gone.ForEach(t => Tokens.Remove(t));
            return Reply(ctx, 200, new { revoked = gone.Count });
        }
        return Reply(ctx, 404, new { message = "Not found." });
    }

    private static int Start(HttpListenerContext ctx)
    {
        string userCode;
        do userCode = NewCode(); while (Devices.Values.Any(d => d.UserCode == userCode));
        var deviceCode = RandomNumberGenerator.GetHexString(40, true);
        Devices[deviceCode] = new Device { UserCode = userCode, Expires = DateTime.UtcNow.AddSeconds(_expires) };
        return Reply(ctx, 200, new { deviceCode, userCode, verifyUrl = _base + "/verify", interval = _interval, expiresIn = _expires });
    }

    private static int Poll(HttpListenerContext ctx, string deviceCode)
    {
        if (deviceCode == null || !Devices.TryGetValue(deviceCode, out var d) || d.Expires < DateTime.UtcNow)
        {
            if (deviceCode != null) Devices.Remove(deviceCode);
            return Reply(ctx, 410, new { status = "expired" });
        }
        if (d.User == null) return Reply(ctx, 200, new { status = "pending" });
        Devices.Remove(deviceCode);
        var token = RandomNumberGenerator.GetHexString(48, true);
        Tokens[token] = d.User;
        return Reply(ctx, 200, new { status = "ok", token, userName = d.User });
    }

    private static int VerifyForm(HttpListenerContext ctx, string code) =>
        Html(ctx, 200, "<h1>Link a game</h1><form method=\"post\" action=\"/verify\">" +
            $"<p>Code <input name=\"code\" value=\"{WebUtility.HtmlEncode(code)}\"></p>" +
            "<p>User name <input name=\"user\"></p><button>Confirm</button></form>");

    private static int Verify(HttpListenerContext ctx, NameValueCollection f)
    {
        var code = f["code"]?.Trim().ToLowerInvariant();
        var user = f["user"]?.Trim();
        if (string.IsNullOrEmpty(user)) return Html(ctx, 400, "<p>A user name is needed.</p>");
        var d = Devices.Values.FirstOrDefault(x => x.UserCode == code && x.User == null && x.Expires >= DateTime.UtcNow);
        if (d == null) return Html(ctx, 404, "<p>Unknown or expired code.</p>");
        d.User = user;
        return Html(ctx, 200, $"<p>Confirmed: the game is linked to {WebUtility.HtmlEncode(user)}.</p>");
    }

    private static int Upload(HttpListenerContext ctx)
    {
        var user = Bearer(ctx.Request) is { } t ? Tokens[t] : null;
        if (user == null) return Reply(ctx, 401, new { message = "Sign in to upload." });
        using var ms = new MemoryStream();
        ctx.Request.InputStream.CopyTo(ms);
        var bytes = ms.ToArray();
        byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(sig))
            return Reply(ctx, 400, new { message = "That is not a PNG." });
        var sha = Sha(bytes);
        var same = Cards.FirstOrDefault(c => c.Value.Sha == sha).Key;
        if (same != null) return Reply(ctx, 409, new { code = same, message = "This card is already on NPC Vault." });
        string code;
        do code = NewCode(); while (Cards.ContainsKey(code));
        File.WriteAllBytes(Path.Combine(_data, code + ".png"), bytes);
        Cards[code] = new Card { Uploader = user, Sha = sha };
        return Reply(ctx, 201, new { code, url = _base + "/c/" + code });
    }

    private static object Info(string code) => new { code, url = _base + "/c/" + code, uploader = Cards[code].Uploader };

    /// <summary>The valid bearer token of the request, or null.</summary>
    private static string Bearer(HttpListenerRequest req)
    {
        var h = req.Headers["Authorization"];
        if (h == null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = h[7..].Trim();
        return Tokens.ContainsKey(token) ? token : null;
    }

    /// <summary>The fields of a form or JSON object body.</summary>
    private static NameValueCollection Fields(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        if (!body.TrimStart().StartsWith('{')) return HttpUtility.ParseQueryString(body);
        var fields = new NameValueCollection();
        foreach (var (k, v) in JsonNode.Parse(body).AsObject()) fields[k] = v?.ToString();
        return fields;
    }

    private static bool IsCode(string s) => s.Length == 6 && s.All(c => Alphabet.Contains(c));

    private static string NewCode() => RandomNumberGenerator.GetString(Alphabet, 6);

    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    private static int Reply(HttpListenerContext ctx, int status, object json) =>
        json == null ? Send(ctx, status, null, Array.Empty<byte>())
            : Send(ctx, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(json));

    private static int Html(HttpListenerContext ctx, int status, string body) =>
        Send(ctx, status, "text/html; charset=utf-8",
            Encoding.UTF8.GetBytes($"<!doctype html><title>NPC Vault</title>{body}"));

    private static int Send(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        if (type != null) ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        if (body.Length > 0) ctx.Response.OutputStream.Write(body);
        return status;
    }
}
