using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personnel.Config;
using UnityEngine;

namespace Personnel.Cards;

/// <summary>
/// Client for NPC Vault, the website that shares NPC cards.
///
/// Two planes, same as the website and the web API:
///   Browse/download is anonymous — nothing here needs a login to install a card.
///   Linking this game to the site is the Link flow: the game POSTs for a code, you
///   confirm it on the website while signed in, the game picks up a bearer token.
///   The token lives in UserData/Personnel/vault.json; it is the site's, not ours —
///   disconnect on either side.
/// </summary>
public static partial class VaultClient
{
    /// <summary>The published production host.</summary>
    public const string DefaultBaseUrl = "https://npc-vault.example";

    /// <summary>HTTP runs on a worker thread, completions are queued for Pump.
    /// One shared client keeps connections alive between requests.</summary>
    private static readonly HttpClient Http = MakeClient();
    private static readonly ConcurrentQueue<Action> Completions = new();

    /// <summary>Who drives an outbound request right now, appended to the User-Agent:
    /// set by CallerScope, read where the request is built and kept across awaits by
    /// the runtime. Null means Personnel itself — the inbox loop always runs as
    /// Personnel's own traffic.</summary>
    private static readonly AsyncLocal<string> CallerAgent = new();

    private const int InboxSeconds = 30;

    private static string _token;
    private static int _inboxRunning;

    private static CancellationTokenSource _connectCts;

    /// <summary>Fires on the main thread whenever the connection appears or disappears.</summary>
    public static event Action ConnectionChanged;

    public static string BaseUrl => (Preferences.VaultUrl ?? DefaultBaseUrl).TrimEnd('/');

    /// <summary>Token read at startup; new connections set it themselves.</summary>
    public static bool IsConnected => !string.IsNullOrEmpty(_token);

    public static string UserName { get; private set; }

    private static string TokenPath =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "vault.json");

    /// <summary>Sent on every request so the site's access log shows who is calling.</summary>
    private static string OwnAgent => "Personnel/2.7.0";

    private static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(OwnAgent);
        return client;
    }

    /// <summary>Sets the product that calls next, or null for Personnel itself; the
    /// previous caller comes back when the returned scope is disposed.</summary>
    internal static IDisposable CallerScope(string product)
    {
        // The previous value is captured so nested scopes unwind in order. AsyncLocal keeps the
        // value per async flow, so concurrent requests do not see each other's caller.
        var before = CallerAgent.Value;
        CallerAgent.Value = product;
        return new Restore(() => CallerAgent.Value = before);
    }

    /// <summary>Builds a request. The shared client's default headers are fixed, so a
    /// caller's product rides the request's own User-Agent.</summary>
    private static HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        // The header is replaced only when a caller is set. Otherwise the client's default
        // "Personnel/2.7.0" agent goes out alone.
        var agent = CallerAgent.Value;
        if (!string.IsNullOrEmpty(agent))
            req.Headers.TryAddWithoutValidation("User-Agent", OwnAgent + " " + agent);
        return req;
    }

    /// <summary>Puts a value back when its scope ends.</summary>
    private sealed class Restore : IDisposable
    {
        private Action _undo;

        public Restore(Action undo) => _undo = undo;

        public void Dispose()
        {
            // Dispose is idempotent; the undo runs once and later calls do nothing.
            _undo?.Invoke();
            _undo = null;
        }
    }

    // ------------------------------------------------------------------ startup

    /// <summary>Reads the stored token and starts the inbox loop once connected.</summary>
    internal static void Initialize()
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                var stored = JObject.Parse(File.ReadAllText(TokenPath));
                var storedBase = stored.Value<string>("baseUrl");
                // A token for a host we no longer use is not ours to report in.
                if (storedBase == BaseUrl)
                {
                    _token = stored.Value<string>("token");
                    UserName = stored.Value<string>("userName");
                    Core.Log?.Msg($"NPC Vault: connected as {UserName ?? "unknown"} ({BaseUrl}).");
                }
                else
                    Core.Log?.Msg($"NPC Vault: stored connection is for {storedBase}, not {BaseUrl}; not connected.");
            }
            else
                Core.Log?.Msg("NPC Vault: not connected. Type 'personnel connect' in the console to link this game.");
        }
        catch (Exception e)
        {
            Core.Log?.Warning($"NPC Vault: could not read {TokenPath}: {e.Message}; not connected.");
        }

        if (IsConnected) StartInboxLoop();
    }

    /// <summary>Runs queued continuations on the main thread (Core.OnUpdate), up to
    /// sixteen per frame so a burst of responses does not trickle in.</summary>
    internal static void Pump()
    {
        // At most 16 callbacks run per frame; the rest wait for the next Pump. A throwing callback
        // is logged and does not stop the others.
        for (int i = 0; i < 16 && Completions.TryDequeue(out var action); i++)
        {
            try { action(); }
            catch (Exception e) { Core.Log?.Warning("NPC Vault: callback threw: " + e.Message); }
        }
    }

    private static void Post(Action a)
    {
        if (a != null) Completions.Enqueue(a);
    }

    // ------------------------------------------------------------------ connect

    /// <summary>Starts the Link flow: requests a code, waits for the website, then
    /// picks up and stores a token. Progress arrives through onUpdate on the main
    /// thread; calling again abandons the previous attempt.</summary>
    public static void BeginConnect(Action<VaultConnectState> onUpdate)
    {
        // Cancelling the previous source stops its delay or poll with OperationCanceledException.
        // That attempt only logs and never reports to its onUpdate.
        _connectCts?.Cancel();
        // The lambda captures its own cts. An older attempt keeps checking its cancelled source
        // even after _connectCts points to a newer one.
        var cts = _connectCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // No login is needed to ask for a code — the code is the login.
                var start = await SendJson(HttpMethod.Post, "/api/v1/devices/start",
                    new JObject(), auth: false, cts.Token);
                var deviceCode = start.Value<string>("deviceCode");
                var userCode = start.Value<string>("userCode");
                // Only the user code is escaped; verifyUrl is used as the site sent it.
                var verify = start.Value<string>("verifyUrl") + "?code=" + Uri.EscapeDataString(userCode);
                // The interval is never under 2 s, whatever the site sends. With no interval the
                // wait is 5 s, and with no expiresIn the code lives 600 s.
                var interval = Math.Max(2, start.Value<int?>("interval") ?? 5);
                var stop = DateTime.UtcNow.AddSeconds(start.Value<int?>("expiresIn") ?? 600);

                Core.Log?.Msg("NPC Vault: confirm code " + userCode + " at " + verify);
                Post(() => onUpdate?.Invoke(new VaultConnectState
                {
                    State = VaultConnectState.Phase.Waiting,
                    UserCode = userCode,
                    VerifyUrl = verify,
                }));

                while (!cts.IsCancellationRequested && DateTime.UtcNow < stop)
                {
                    await Task.Delay(interval * 1000, cts.Token);
                    var (status, body) = await Send(HttpMethod.Post, "/api/v1/devices/poll",
                        new JObject { ["deviceCode"] = deviceCode }, auth: false, cts.Token);
                    // 410 Gone ends polling as an expiry, not as a failure, so the player is told
                    // to start again.
                    if (status == HttpStatusCode.Gone) break;
                    if (status != HttpStatusCode.OK)
                        throw new VaultException(status, body);

                    var json = JObject.Parse(body);
                    // Any other status in a 200 body means not confirmed yet, so the loop waits
                    // another interval.
                    if (json.Value<string>("status") == "ok")
                    {
                        // _token is set on a worker thread; the main thread sees IsConnected
                        // change before ConnectionChanged fires in the posted callback.
                        _token = json.Value<string>("token");
                        UserName = json.Value<string>("userName");
                        SaveToken();
                        Core.Log?.Msg("NPC Vault: connected as " + UserName + ".");
                        StartInboxLoop();
                        Post(() =>
                        {
                            onUpdate?.Invoke(new VaultConnectState
                            {
                                State = VaultConnectState.Phase.Connected,
                                UserName = UserName,
                            });
                            RaiseConnectionChanged();
                        });
                        return;
                    }
                }

                // The loop also exits when cancellation lands between iterations without throwing.
                // That case logs like the catch below and posts nothing.
                if (cts.IsCancellationRequested)
                    Core.Log?.Msg("NPC Vault: connect cancelled.");
                else
                {
                    Core.Log?.Warning("NPC Vault: the connect code expired before it was confirmed.");
                    Post(() => onUpdate?.Invoke(new VaultConnectState
                    {
                        State = VaultConnectState.Phase.Expired,
                        Message = "The code expired. Start again.",
                    }));
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Core.Log?.Msg("NPC Vault: connect cancelled.");
            }
            catch (Exception e)
            {
                Core.Log?.Error("NPC Vault: connect failed: " + Describe(e));
                Post(() => onUpdate?.Invoke(new VaultConnectState
                {
                    State = VaultConnectState.Phase.Failed,
                    Message = Describe(e),
                }));
            }
        });
    }

    /// <summary>Forgets the connection. Token is revoked on the vault too when we have one.</summary>
    public static void Disconnect(Action<bool> done = null)
    {
        // The token is copied before it is cleared, so the revoke below can still authenticate
        // after IsConnected turns false.
        var token = _token;
        _token = null;
        UserName = null;
        try
        {
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
        }
        catch (Exception e)
        {
            Core.Log?.Warning("NPC Vault: could not delete " + TokenPath + ": " + e.Message);
        }
        Core.Log?.Msg("NPC Vault: disconnected on this side.");
        RaiseConnectionChanged();

        // With no token there is nothing to revoke on the site, so done runs at once on the
        // caller's thread. In every other case it runs on the main thread through Pump.
        if (token == null)
        {
            done?.Invoke(true);
            return;
        }

        _ = Task.Run(async () =>
        {
            var ok = false;
            try
            {
                using var req = Request(HttpMethod.Delete, BaseUrl + "/api/v1/devices/me");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var res = await Http.SendAsync(req);
                ok = res.IsSuccessStatusCode;
                if (ok) Core.Log?.Msg("NPC Vault: token revoked on the vault.");
                else Core.Log?.Warning($"NPC Vault: revoke answered {(int)res.StatusCode}; remove the device on the website if it still shows.");
            }
            catch (Exception e)
            {
                Core.Log?.Warning("NPC Vault: revoke failed (" + Describe(e) + "); remove the device on the website if it still shows.");
            }
            // done gets true only when the site confirmed the revoke. The local disconnect has
            // already happened either way.
            Post(() => done?.Invoke(ok));
        });
    }

    // ------------------------------------------------------------ browse / grabs

    /// <summary>GET a path and hand back the response body on the main thread.</summary>
    public static void GetJson(string pathAndQuery, Action<bool, string> done)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var (status, body) = await Send(HttpMethod.Get, pathAndQuery, null, false, CancellationToken.None);
                if (status != HttpStatusCode.OK) throw new VaultException(status, body);
                Post(() => done?.Invoke(true, body));
            }
            catch (Exception e)
            {
                Core.Log?.Warning("NPC Vault: GET " + pathAndQuery + " failed: " + Describe(e));
                Post(() => done?.Invoke(false, Describe(e)));
            }
        });
    }

    // ------------------------------------------------------------------ card install

    /// <summary>Downloads a card and installs it; the result arrives on the main thread.</summary>
    public static void Install(string code, Action<CardImportResult> done)
    {
        _ = Task.Run(async () =>
        {
            var result = await DownloadAndImport(code, "vault " + code);
            Post(() => done?.Invoke(result));
        });
    }

    /// <summary>Downloads the PNG for a card code through the site (/c/{code}.png) and
    /// imports it with CardLibrary.Import. Failures come back as a result with an error,
    /// never as null.</summary>
    private static async Task<CardImportResult> DownloadAndImport(string code, string source)
    {
        // The code is checked before it is put into the URL path, because it is concatenated
        // unescaped.
        if (!CardLibrary.IsValidCode(code))
        {
            Core.Log?.Warning("NPC Vault: refused to download '" + code + "', not a card code.");
            return new CardImportResult { Error = CardReadError.Invalid, Message = "Not a card code." };
        }
        try
        {
            using var req = Request(HttpMethod.Get, BaseUrl + "/c/" + code + ".png");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                Core.Log?.Warning($"NPC Vault: download of {code} answered {(int)res.StatusCode}.");
                // Every download failure is reported as NotPng, including HTTP errors and
                // exceptions, so callers always get a non-null result with a message.
                return new CardImportResult { Error = CardReadError.NotPng,
                    Message = $"The vault answered {(int)res.StatusCode} for card {code}." };
            }
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // Integer division: a 1500-byte card logs as 1 KB, and anything under 1024 bytes logs
            // as 0 KB.
            Core.Log?.Msg($"NPC Vault: downloaded card {code} ({bytes.Length / 1024} KB).");
            return CardLibrary.Import(bytes, source, code);
        }
        catch (Exception e)
        {
            Core.Log?.Error("NPC Vault: download of " + code + " failed: " + Describe(e));
            return new CardImportResult { Error = CardReadError.NotPng, Message = Describe(e) };
        }
    }

    // ------------------------------------------------------------------ upload

    /// <summary>Uploads a card PNG and hands the result back on the main thread.</summary>
    public static void Upload(byte[] png, Action<VaultUploadResult> done)
    {
        // The refusal runs synchronously on the caller's thread, unlike the results from a real
        // upload.
        if (!IsConnected)
        {
            Core.Log?.Warning("NPC Vault: upload refused, this game is not connected.");
            done?.Invoke(new VaultUploadResult { Message = "Connect this game to NPC Vault first." });
            return;
        }
        _ = Task.Run(async () =>
        {
            var result = new VaultUploadResult();
            try
            {
                using var req = Request(HttpMethod.Post, BaseUrl + "/api/v1/cards");
                req.Content = new ByteArrayContent(png);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                // _token is read when the request is built; a Disconnect racing this upload can
                // leave it null.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

                using var res = await Http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                var json = TryParse(body);
                if (res.StatusCode == HttpStatusCode.Created)
                {
                    result.Ok = true;
                    result.Code = json?.Value<string>("code");
                    result.Url = json?.Value<string>("url");
                    result.Message = "Published.";
                    Core.Log?.Msg("NPC Vault: card published as " + result.Code + ".");
                }
                else if (res.StatusCode == HttpStatusCode.Conflict)
                {
                    // A 409 means the same card already exists. The site's code is reused to build
                    // the card link, and Ok stays false.
                    result.Duplicate = true;
                    result.Code = json?.Value<string>("code");
                    result.Url = BaseUrl + "/c/" + result.Code;
                    result.Message = "This NPC is already on NPC Vault.";
                    Core.Log?.Msg("NPC Vault: upload is a duplicate of " + result.Code + ".");
                }
                else
                {
                    // The site's own message is preferred; when the body is not JSON, TryParse
                    // returns null and the status number is shown instead.
                    result.Message = json?.Value<string>("message") ?? $"The vault answered {(int)res.StatusCode}.";
                    Core.Log?.Warning($"NPC Vault: upload refused ({(int)res.StatusCode}): {result.Message}");
                }
            }
            catch (Exception e)
            {
                result.Message = Describe(e);
                Core.Log?.Error("NPC Vault: upload failed: " + result.Message);
            }
            Post(() => done?.Invoke(result));
        });
    }

    // ------------------------------------------------------------------ inbox

    private static void StartInboxLoop()
    {
        // Only one inbox loop may run: the exchange returns the old flag, so a second call while
        // it is 1 returns at once. The loop clears the flag itself when it sees no token.
        if (Interlocked.Exchange(ref _inboxRunning, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // The loop is Personnel's own traffic, whoever started it.
            CallerAgent.Value = null;
            Core.Log?.Msg($"NPC Vault: checking the inbox every {InboxSeconds} s.");
            // The loop ends only when the token is gone. Disconnect clears it, and so does a 401
            // from CheckInbox. There can be up to InboxSeconds of lag before it notices.
            while (IsConnected)
            {
                try { await CheckInbox(); }
                catch (Exception e) { Core.Log?.Warning("NPC Vault: inbox check failed: " + Describe(e)); }
                await Task.Delay(InboxSeconds * 1000);
            }
            // The flag is cleared after the loop exits. A connect that completes between the last
            // IsConnected check and this line finds the flag still at 1 and starts no loop.
            Interlocked.Exchange(ref _inboxRunning, 0);
            Core.Log?.Msg("NPC Vault: inbox check stopped (not connected).");
        });
    }

    private static async Task CheckInbox()
    {
        var (status, body) = await Send(HttpMethod.Get, "/api/v1/inbox", null, true, CancellationToken.None);
        if (status == HttpStatusCode.Unauthorized)
        {
            Core.Log?.Warning("NPC Vault: the vault no longer accepts this game's token (revoked on the website?). Disconnecting.");
            // Disconnect raises ConnectionChanged and runs a done callback, so it is posted to the
            // main thread instead of being called from this worker.
            Post(() => Disconnect());
            return;
        }
        if (status != HttpStatusCode.OK) throw new VaultException(status, body);

        var items = JObject.Parse(body)["items"] as JArray ?? new JArray();
        foreach (JObject item in items)
        {
            var id = item.Value<string>("id");
            var code = item.Value<string>("code");
            // The ack is sent whether or not the install succeeded. A failed item is still
            // acknowledged, and the player only sees "could not be installed".
            var result = await DownloadAndImport(code, "inbox " + code);
            var (ackStatus, ackBody) = await Send(HttpMethod.Post,
                "/api/v1/inbox/" + Uri.EscapeDataString(id) + "/ack", null, true, CancellationToken.None);
            if (ackStatus != HttpStatusCode.NoContent && ackStatus != HttpStatusCode.OK)
                Core.Log?.Warning($"NPC Vault: inbox ack for {code} answered {(int)ackStatus}: {ackBody}");
            else
                Core.Log?.Msg($"NPC Vault: inbox item {id} ({code}) acknowledged.");

            // The restart hint is shown only for a new install while CardLibrary has a restart
            // pending. A card that was already installed needs no restart.
            Post(() => Toast("NPC Vault",
                result.Ok
                    ? (CardLibrary.PendingRestart && !result.AlreadyInstalled
                        ? result.Message + " Restart to meet them."
                        : result.Message)
                    : "A sent card could not be installed."));
        }
    }

    // ------------------------------------------------------------------ HTTP plumbing

    static async Task<(HttpStatusCode status, string body)> Send(
        HttpMethod method, string path, JObject json, bool auth, CancellationToken ct)
    {
        using var req = Request(method, BaseUrl + path);
        if (json != null)
            req.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
        if (auth)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        using var res = await Http.SendAsync(req, ct);
        var body = await res.Content.ReadAsStringAsync();
        return (res.StatusCode, body);
    }

    static async Task<JObject> SendJson(HttpMethod method, string path, JObject json, bool auth, CancellationToken ct)
    {
        var (status, body) = await Send(method, path, json, auth, ct);
        // Any 2xx counts as success; the body must then be a JSON object or Parse throws.
        if ((int)status < 200 || (int)status > 299)
            throw new VaultException(status, body);
        return JObject.Parse(body);
    }

    private static void SaveToken()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            File.WriteAllText(TokenPath, new JObject
            {
                ["baseUrl"] = BaseUrl,
                ["token"] = _token,
                ["userName"] = UserName,
            }.ToString());
        }
        catch (Exception e)
        {
            Core.Log?.Error($"NPC Vault: could not store the token in {TokenPath}: {e.Message}. The connection lasts until the game closes.");
        }
    }

    private static JObject TryParse(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Strings over 200 characters are cut to 200 plus "..."; null becomes "".
    /// </summary>
    private static string Trim(string s) => s == null ? "" : s.Length <= 200 ? s : s[..200] + "...";

    private static string Describe(Exception ex)
    {
        // HttpClient's timeout surfaces as TaskCanceledException, so it is worded as no answer in
        // time.
        if (ex is TaskCanceledException) return "the vault did not answer in time";
        // GetBaseException unwraps aggregate and inner exceptions to the innermost message.
        return ex.GetBaseException().Message;
    }

    private static void RaiseConnectionChanged()
    {
        try { ConnectionChanged?.Invoke(); }
        catch (Exception e) { Core.Log?.Warning("NPC Vault: ConnectionChanged handler threw: " + e.Message); }
    }

    /// <summary>Game notification; falls back to the log when there is no save loaded
    /// (NotificationsManager is null at the menu).</summary>
    internal static void Toast(string title, string text)
    {
        try
        {
            var nm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance;
            // The singleton is null at the menu, so the text goes to the log instead.
            if (nm != null)
            {
                nm.SendNotification(title, text, null, 5f, false);
                return;
            }
            Core.Log?.Msg("NPC Vault (no notification outside a save): " + text);
        }
        catch (Exception e) { Core.Log?.Warning("NPC Vault: notification failed (" + e.Message + "): " + text); }
    }
}
