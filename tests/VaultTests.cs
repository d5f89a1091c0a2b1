/*
 * Drives VaultClient against an NPC Vault server run in this process on a loopback port. The tests
 * cover linking by confirming a code on the verify page, token storage and revocation, uploads and
 * installs, and inbox delivery. Every wait goes through Wait, which pumps the client's callbacks
 * every 100 ms until a condition holds or time runs out. Site is lazy, so the server starts once
 * per process on first use. Each test calls UseSite to get fresh user data and preferences that
 * point at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using Personnel.Cards;
using Personnel.Config;
using Phase = Personnel.Cards.VaultClient.VaultConnectState.Phase;

namespace Personnel.Tests
{
    public class VaultTests
    {
        /// <summary>
        /// File name of the card already stored on the server; the inbox test sends this code to a
        /// user.
        /// </summary>
        private const string StoredCode = "sent23";
        private static readonly HttpClient Web = new();
        /// <summary>
        /// Lazy, so StartSite runs only once, however many tests read Site.Value.
        /// </summary>
        private static readonly Lazy<string> Site = new(StartSite);

        /// <summary>Runs the vault stand-in in this process on a free port, with one card stored.</summary>
        private static string StartSite()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is then stopped so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "personnel-tests", "vault-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(data, StoredCode + ".png"), Support.Card("{\"id\":\"sent\",\"name\":\"Sent Sam\"}"));
            // A background thread does not keep the test process alive after the tests end.
            new Thread(() => NpcVault.Program.Main(new[] { port.ToString(), "--data", data, "--interval", "2" })) { IsBackground = true }.Start();
            var url = "http://127.0.0.1:" + port;
            // Polls the card list until it answers with success. Exceptions count as not ready,
            // since the server may not be listening yet.
            Wait(() => { try { return Web.GetAsync(url + "/api/v1/cards").Result.IsSuccessStatusCode; } catch (Exception) { return false; } });
            return url;
        }

        /// <summary>A fresh UserData whose MelonPreferences.cfg points the vault at the stand-in.</summary>
        private static void UseSite()
        {
            // Drops any link left by an earlier test so that state does not carry into this one.
            if (VaultClient.IsConnected) VaultClient.Disconnect();
            var userData = Support.NewUserData();
            File.WriteAllText(Path.Combine(userData, "MelonPreferences.cfg"), $"[Personnel]\nVaultUrl = \"{Site.Value}\"\n");
            // Re-reads preferences so the client picks up the VaultUrl just written.
            Preferences.Load();
        }

        /// <summary>Pumps the client's callbacks until the condition holds.</summary>
        private static void Wait(Func<bool> done, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // Fails with "timed out" once the deadline passes; the default is 15 seconds.
                Assert.True(DateTime.UtcNow < until, "timed out");
                VaultClient.Pump();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Turns a callback API into a blocking call. A separate got flag is used because
        /// default(T) can be a real answer, such as false.
        /// </summary>
        private static T Await<T>(Action<Action<T>> start)
        {
            T result = default;
            var got = false;
            start(r => { result = r; got = true; });
            Wait(() => got);
            return result;
        }

        private static string TokenPath => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "vault.json");

        /// <summary>personnel connect as a user would: code shown, confirmed on the verify page; the stored vault.json.</summary>
        private static JObject Link(string user)
        {
            VaultClient.VaultConnectState state = null;
            VaultClient.BeginConnect(s => state = s);
            Wait(() => state != null);
            Assert.Equal(Phase.Waiting, state.State);
            Assert.Equal(Site.Value + "/verify?code=" + state.UserCode, state.VerifyUrl);
            // Posting the code and a user name to /verify does what the user would do in the
            // browser. After that, the pending connect finishes.
            Assert.Equal(HttpStatusCode.OK, Post("/verify", new() { ["code"] = state.UserCode, ["user"] = user }));
            Wait(() => state.State != Phase.Waiting);
            Assert.Equal((Phase.Connected, user), (state.State, state.UserName));
            // Returns the token file the client wrote, so callers can read the token, base URL and
            // user name.
            return JObject.Parse(File.ReadAllText(TokenPath));
        }

        private static HttpStatusCode Post(string path, Dictionary<string, string> fields) =>
            Web.Send(new HttpRequestMessage(HttpMethod.Post, Site.Value + path) { Content = new FormUrlEncodedContent(fields) }).StatusCode;

        private static HttpResponseMessage Inbox(string token)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, Site.Value + "/api/v1/inbox");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return Web.Send(req);
        }

        [Fact]
        public void LinkStoresTokenAndDisconnectRevokesIt()
        {
            UseSite();
            var stored = Link("alice");
            var token = (string)stored["token"];
            Assert.True(VaultClient.IsConnected);
            Assert.Equal((Site.Value, "alice"), ((string)stored["baseUrl"], (string)stored["userName"]));
            Assert.Equal(HttpStatusCode.OK, Inbox(token).StatusCode);

            // The callback reports whether revocation succeeded. Afterwards the file is gone and
            // the old token gets 401.
            var revoked = Await<bool>(done => VaultClient.Disconnect(done));
            Assert.True(revoked);
            Assert.False(VaultClient.IsConnected);
            Assert.False(File.Exists(TokenPath));
            Assert.Equal(HttpStatusCode.Unauthorized, Inbox(token).StatusCode);
        }

        [Fact]
        public void InstallAndUploadAnswerEachCase()
        {
            UseSite();
            var png = Support.Card("{\"id\":\"vault_bo\",\"name\":\"Bo\"}");
            VaultClient.VaultUploadResult refused = null;
            // Before any link exists, Upload answers inside the call itself, so refused is read
            // right away without Await.
            VaultClient.Upload(png, r => refused = r);
            Assert.False(refused.Ok || refused.Duplicate);
            Assert.Equal("Connect this game to NPC Vault first.", refused.Message);

            Link("bob");
            var published = Await<VaultClient.VaultUploadResult>(done => VaultClient.Upload(png, done));
            Assert.True(published.Ok, published.Message);
            Assert.Equal(Site.Value + "/c/" + published.Code, published.Url);
            // Uploading the same bytes again is reported as Duplicate, not Ok, and carries the
            // first upload's code.
            var duplicate = Await<VaultClient.VaultUploadResult>(done => VaultClient.Upload(png, done));
            Assert.True(duplicate.Duplicate && !duplicate.Ok, duplicate.Message);
            Assert.Equal(published.Code, duplicate.Code);

            var installed = Await<CardImportResult>(done => VaultClient.Install(published.Code, done));
            Assert.True(installed.Ok, installed.Message);
            // Single holds because UseSite gave this test an empty library.
            Assert.Equal(("Bo", published.Code), (Assert.Single(CardLibrary.List()).Name, installed.Code));
            Assert.True(Directory.Exists(Path.Combine(CardLibrary.PackDir, published.Code)));
            // No card is stored under this code, so the install reports the vault's 404.
            var unknown = Await<CardImportResult>(done => VaultClient.Install("zzzzzz", done));
            Assert.False(unknown.Ok);
            Assert.Equal("The vault answered 404 for card zzzzzz.", unknown.Message);

            // GetJson reports (ok, body) through two callback arguments. They are packed into a
            // tuple so Await can return them.
            var info = Await<(bool Ok, string Body)>(done => VaultClient.GetJson("/api/v1/cards/" + published.Code, (ok, body) => done((ok, body))));
            Assert.True(info.Ok, info.Body);
            Assert.Equal("bob", (string)JObject.Parse(info.Body)["uploader"]);
            var missing = Await<(bool Ok, string Body)>(done => VaultClient.GetJson("/api/v1/cards/zzzzzz", (ok, body) => done((ok, body))));
            Assert.False(missing.Ok);
            // On failure the body holds an error message rather than JSON.
            Assert.StartsWith("the vault answered 404", missing.Body);
            VaultClient.Disconnect();
        }

        [Fact]
        public void InboxCardIsInstalledAndAcknowledged()
        {
            UseSite();
            // The card is sent to carol before she links, so it is waiting in her inbox when the
            // client connects.
            Assert.Equal(HttpStatusCode.Created, Post("/api/v1/send", new() { ["user"] = "carol", ["code"] = StoredCode }));

            var token = (string)Link("carol")["token"];
            // The loop checks at once when it starts, then every 30 s.
            Wait(() => CardLibrary.List().Any(c => c.Code == StoredCode), 45);
            Assert.Equal("Sent Sam", CardLibrary.List().Single().Name);
            // Once the card is installed, the inbox empties, which shows the client acknowledged
            // the item.
            Wait(() => Inbox(token).Content.ReadAsStringAsync().Result == "{\"items\":[]}");
            VaultClient.Disconnect();
        }
    }
}
