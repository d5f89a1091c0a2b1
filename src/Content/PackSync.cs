using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Personnel.Content
{
    // Compares the NPC pack load list with the lobby host's, so a join with different packs is named instead of
    // leaving the NPCs and their inventories to desync unexplained.
    internal static class PackSync
    {
        // Lobby-data key the host publishes its pack list under.
        internal const string LobbyKey = "personnel_packs";

        // Lobby data is capped at 2048 bytes per key; past this the list travels as a count plus a combined
        // fingerprint, which still catches a different list.
        private const int MaxListLength = 2048;

        // Compare again while in a lobby, to catch a push that lands late.
        private const float PollSeconds = 2f;

        // How long a client waits for the host's list before giving up on it.
        private const float HostListWaitSeconds = 60f;

        // How long the world-load notice stays up.
        private const float NoticeSeconds = 15f;

        // Names spelled out in a message before the rest are counted.
        private const int NoticeNamesShown = 3;

        // Seconds the screen must stay free of overlays and dialogs before a queued notice is shown, so it does
        // not appear behind a load or a prompt and vanish unseen.
        private const float NoticeDelaySeconds = 2f;

        // Sorting order of the notice canvas.
        private const int NoticeSortingOrder = 50;

        // Left inset of the notice text.
        private const float NoticeTextLeft = 10f;

        // Our notice, kept apart from the game's so it can be removed independently.
        private static GameObject _noticeRoot;

        // When the notice is hidden.
        private static float _noticeUntil;

        /// <summary>
        /// The time of the next lobby check.
        /// </summary>
        private static float _nextPoll;
        /// <summary>
        /// The lobby the list was last published to, or 0.
        /// </summary>
        private static ulong _publishedLobby;
        /// <summary>
        /// The lobby already compared, or 0; its result is final until Clear or leaving.
        /// </summary>
        private static ulong _checkedLobby;
        /// <summary>
        /// The lobby whose empty host list started the wait timer.
        /// </summary>
        private static ulong _waitingLobby;
        private static float _waitingSince;

        // The last state this check reported, so a state that holds for minutes is logged once, not every poll.
        private static string _lastState;

        // A result waiting for the world to be loaded to be shown.
        private static string _pendingTitle;
        private static string _pendingText;

        // The last result's wording, kept alongside the queue: the queue is emptied once the notice is shown,
        // and the result must be able to be shown again.
        private static string _lastTitle;
        private static string _lastText;

        // The packs this load run read, in the order they were recorded.
        private static readonly List<Pack> Loaded = new List<Pack>();

        // The last result this check produced.
        internal static string LastResult { get; private set; } = "not compared yet";

        /// <summary>
        /// A pack name and its content fingerprint, as recorded locally or parsed from the host's
        /// list.
        /// </summary>
        private sealed class Pack
        {
            public string Name;
            public string Fingerprint;
        }

        // Resets the loaded packs and the lobby state, so a second load does not compare against the first.
        internal static void Clear()
        {
            // _waitingLobby is not reset here; it is reset when the player leaves a lobby.
            Loaded.Clear();
            _publishedLobby = 0UL;
            _checkedLobby = 0UL;
        }

        // One pack this load run read, with its content fingerprint.
        internal static void Record(string packName, IList<string> npcIds)
        {
            // A pack with no NPCs is never recorded, so it takes no part in either side's list or
            // fingerprint.
            if (npcIds == null || npcIds.Count == 0)
            {
                return;
            }

            Loaded.Add(new Pack { Name = packName, Fingerprint = Fingerprint(npcIds) });
        }

        // The loaded packs in their recorded order: "1|Name*Fingerprint|Name*Fingerprint". When that exceeds
        // MaxListLength, the short form "1#count#combinedFingerprint" is used instead.
        internal static string Serialize()
        {
            StringBuilder full = new StringBuilder("1");
            foreach (Pack p in Loaded)
            {
                full.Append('|').Append(p.Name).Append('*').Append(p.Fingerprint);
            }

            // This compares the character count, and the "1" version prefix counts toward it.
            if (full.Length <= MaxListLength)
            {
                return full.ToString();
            }

            // The combined fingerprint hashes every "Name*Fingerprint" entry in order, so a
            // different list, content or order gives a different value.
            string combined = Fingerprint(Loaded.Select(p => p.Name + "*" + p.Fingerprint).ToList());
            return $"1#{Loaded.Count}#{combined}";
        }

        // Called on the main thread. Shows a queued notice once the screen is free, hides an expired one, and
        // compares the loaded packs with the host's.
        internal static void Tick()
        {
            HideExpiredNotice();
            ShowPendingNotice();

            // Notice handling above runs every call, but reading the lobby is throttled to once
            // every PollSeconds.
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }

            _nextPoll = Time.unscaledTime + PollSeconds;
            Lobby lobby;
            ulong id;
            bool isHost;
            try
            {
                lobby = Singleton<Lobby>.Instance;
                if (lobby == null)
                {
                    State("info", "no lobby object yet; packs not compared.");
                    return;
                }

                if (!lobby.IsInLobby)
                {
                    State("info", "not in a lobby; packs not compared.");
                    // Leaving forgets the lobby ids, so rejoining the same lobby publishes or
                    // compares again.
                    _publishedLobby = 0UL;
                    _checkedLobby = 0UL;
                    _waitingLobby = 0UL;
                    return;
                }

                // TryCast gives null when the service is not a Steam one.
                SteamLobbyService service = lobby._lobbyService?.TryCast<SteamLobbyService>();
                if (service is null)
                {
                    State("info", "the game runs without a Steam lobby service; packs not compared.");
                    return;
                }

                id = service._lobbyID;
                isHost = lobby.IsHost;
            }
            catch (Exception e)
            {
                State("error", $"lobby state could not be read: {e.Message}");
                return;
            }

            // The Steam lobby id may still be 0 just after joining; nothing is published or
            // compared against it.
            if (id == 0)
            {
                State("info", "in a lobby whose id is not resolved yet; packs not compared.");
                return;
            }

            if (isHost)
            {
                Publish(id);
            }
            else
            {
                Compare(id);
            }
        }

        private static void Publish(ulong lobbyId)
        {
            // Publishing happens once per lobby id. A failure below leaves _publishedLobby
            // unchanged, so the next poll tries again.
            if (_publishedLobby == lobbyId)
            {
                return;
            }

            string list = Serialize();
            try
            {
                CSteamID id = new CSteamID(lobbyId);
                if (!SteamMatchmaking.SetLobbyData(id, LobbyKey, list))
                {
                    State("error", $"Steam refused the pack list for lobby {lobbyId}; clients cannot compare their packs.");
                    return;
                }

                // Read the value back, so a list Steam did not store is reported instead of assumed.
                if (SteamMatchmaking.GetLobbyData(id, LobbyKey) != list)
                {
                    State("error", $"the pack list on lobby {lobbyId} reads back differently; clients cannot compare their packs.");
                    return;
                }
            }
            catch (Exception e)
            {
                State("error", $"the pack list could not be written to lobby {lobbyId}: {e.Message}");
                return;
            }

            _publishedLobby = lobbyId;
            // This clears the dedup so that a later state is logged even if it matches one logged
            // before the publish.
            _lastState = null;
            LastResult = $"host: published {Loaded.Count} pack(s)";
            Core.Log?.Msg($"[packs] published {Loaded.Count} NPC pack(s) to lobby {lobbyId} for joining clients: {Names(Loaded.Select(p => p.Name))}.");
        }

        private static void Compare(ulong lobbyId)
        {
            // The result is final per lobby id. Clear or leaving the lobby resets it.
            if (_checkedLobby == lobbyId)
            {
                return;
            }

            string host;
            try
            {
                host = SteamMatchmaking.GetLobbyData(new CSteamID(lobbyId), LobbyKey);
            }
            catch (Exception e)
            {
                State("error", $"the host's pack list could not be read from lobby {lobbyId}: {e.Message}");
                return;
            }

            if (string.IsNullOrEmpty(host))
            {
                // The wait timer starts at the first empty read for this lobby, not at the join.
                if (_waitingLobby != lobbyId)
                {
                    _waitingLobby = lobbyId;
                    _waitingSince = Time.unscaledTime;
                }

                if (Time.unscaledTime - _waitingSince < HostListWaitSeconds)
                {
                    State("info", $"waiting for the host's pack list on lobby {lobbyId}.");
                    return;
                }

                // After the wait, the lobby is marked checked, so polling stops asking. No notice
                // is queued for a host without a list.
                _checkedLobby = lobbyId;
                LastResult = "client: the host published no pack list";
                Core.Log?.Warning(
                    $"[packs] the host published no NPC pack list on lobby {lobbyId} within {HostListWaitSeconds:0} s " +
                    "(host without Personnel, or an older Personnel); packs not compared.");
                return;
            }

            _checkedLobby = lobbyId;
            _lastState = null;
            string mine = Serialize();
            // Serialize keeps the recorded order, so equal strings mean the same packs, the same
            // content and the same order. Any difference after this point is broken down into
            // missing, extra, changed or order.
            if (host == mine)
            {
                LastResult = $"client: match ({Loaded.Count} pack(s))";
                Core.Log?.Msg($"[packs] NPC packs match the host's ({Loaded.Count} pack(s)).");
                return;
            }

            // The short form names no packs, so the difference can only be reported as a whole.
            if (!TryParse(host, out List<Pack> hostPacks))
            {
                LastResult = "client: differ (host list too long to name packs)";
                Core.Log?.Error(
                    $"[packs] NPC packs differ from the host's (host list: {host}, ours: {Loaded.Count} pack(s)). " +
                    "NPCs and the items they hold desync until both sides load the same packs.");
                Queue("NPC packs differ from the host", "Install the same Personnel packs as the host.");
                return;
            }

            // GroupBy runs before ToDictionary because a list may name one pack twice, and
            // ToDictionary would throw on the duplicate key. Names match ignoring case, and a
            // duplicate keeps its first fingerprint.
            Dictionary<string, string> hostByName = hostPacks
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Fingerprint, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> mineByName = Loaded
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Fingerprint, StringComparer.OrdinalIgnoreCase);

            // These keep the host's order; extra and changed keep ours.
            List<string> missing = hostPacks.Where(p => !mineByName.ContainsKey(p.Name)).Select(p => p.Name).ToList();
            List<string> extra = Loaded.Where(p => !hostByName.ContainsKey(p.Name)).Select(p => p.Name).ToList();
            // "changed" only holds names present on both sides.
            List<string> changed = Loaded
                .Where(p => hostByName.TryGetValue(p.Name, out string h) && h != p.Fingerprint)
                .Select(p => p.Name)
                .ToList();

            // The strings differ, but every name matches with the same fingerprint, so the order
            // is what differs.
            if (missing.Count == 0 && extra.Count == 0 && changed.Count == 0)
            {
                LastResult = "client: same packs, other load order";
                Core.Log?.Error(
                    $"[packs] NPC packs load in another order than on the host (host: {Names(hostPacks.Select(p => p.Name))}; " +
                    $"ours: {Names(Loaded.Select(p => p.Name))}). NPCs and the items they hold desync.");
                Queue("NPC packs load in another order than on the host", "Rename the pack folders the same as the host's.");
                return;
            }

            LastResult = $"client: missing [{string.Join(", ", missing)}] extra [{string.Join(", ", extra)}] changed [{string.Join(", ", changed)}]";
            Core.Log?.Error(
                $"[packs] NPC packs differ from the host's: missing {Names(missing)}; extra {Names(extra)}; " +
                $"different content {Names(changed)}. NPCs and the items they hold desync until both sides load the same packs.");

            List<string> parts = new List<string>();
            if (missing.Count > 0) parts.Add("Missing: " + Short(missing));
            if (extra.Count > 0) parts.Add("Extra: " + Short(extra));
            if (changed.Count > 0) parts.Add("Different: " + Short(changed));

            Queue("NPC packs differ from the host", string.Join(". ", parts) + ".");
        }

        // The host's list format: "1|pack*fingerprint|pack*fingerprint", or "1" alone for no packs.
        // The short form "1#count#fingerprint" names no packs and is not parsed.
        private static bool TryParse(string value, out List<Pack> packs)
        {
            packs = new List<Pack>();
            // "1" alone is a host with no recorded packs and parses to an empty list.
            if (!value.StartsWith("1|", StringComparison.Ordinal) && value != "1")
            {
                return false;
            }

            foreach (string part in value.Split('|').Skip(1))
            {
                // LastIndexOf is used because the fingerprint is hex and never holds '*', so a
                // pack name that contains '*' still splits correctly.
                int star = part.LastIndexOf('*');
                // An entry with no '*' or with an empty name is skipped, not treated as a failed
                // parse.
                if (star <= 0) continue;
                packs.Add(new Pack { Name = part.Substring(0, star), Fingerprint = part.Substring(star + 1) });
            }

            return true;
        }

        private static void Queue(string title, string text)
        {
            // A newer result overwrites one still pending, so only the latest is shown.
            _pendingTitle = _lastTitle = title;
            _pendingText = _lastText = text;
            Core.Log?.Msg($"[packs] notice queued until the world is loaded: \"{title}\" / \"{text}\".");
        }

        // Time the screen first became free in the current streak. A queued notice waits for a quiet stretch of
        // NoticeDelaySeconds so it does not flash behind a transition.
        private static float _visibleSince = -1f;

        private static void ShowPendingNotice()
        {
            if (_pendingTitle is null)
            {
                return;
            }

            try
            {
                if (Player.Local == null)
                {
                    // Resetting the streak means the quiet stretch starts over once the player
                    // exists.
                    _visibleSince = -1f;
                    return;
                }

                // The notice waits while the game loads, a loading screen or black overlay covers the screen,
                // the intro has not finished, or the character creator is open.
                LoadManager loadManager = Singleton<LoadManager>.Instance;
                LoadingScreen loadingScreen = Singleton<LoadingScreen>.Instance;
                BlackOverlay overlay = Singleton<BlackOverlay>.Instance;
                var editor = Singleton<Il2CppScheduleOne.CharacterCreator.CharacterCreator>.Instance;
                // An overlay that is fading counts as shown until its alpha falls to 0.05 or
                // below.
                bool overlayShown = overlay != null && (overlay.isShown || overlay.group != null && overlay.group.alpha > 0.05f);
                bool busy = (loadManager != null && loadManager.IsLoading)
                         || (loadingScreen != null && loadingScreen.IsOpen)
                         || overlayShown
                         || !Player.Local._hasCompletedIntro
                         || (editor != null && editor.IsOpen);
                if (busy)
                {
                    _visibleSince = -1f;
                    return;
                }

                if (_visibleSince < 0f)
                {
                    _visibleSince = Time.unscaledTime;
                }

                if (Time.unscaledTime - _visibleSince < NoticeDelaySeconds)
                {
                    return;
                }

                // False means the prefab is not loaded yet; the notice stays queued and is tried
                // again on the next call.
                if (!ShowNotice(_pendingTitle, _pendingText))
                {
                    return;
                }

                Core.Log?.Msg($"[packs] notice shown: \"{_pendingTitle}\" / \"{_pendingText}\".");
            }
            catch (Exception e)
            {
                Core.Log?.Error($"[packs] notice \"{_pendingTitle}\" could not be shown: {e.Message}");
            }

            // This is reached after a shown notice or a thrown exception, so a notice that throws
            // is dropped rather than retried every frame. The early returns above keep it queued.
            _pendingTitle = null;
            _pendingText = null;
        }

        // Shows the notice as the vanilla notification does - an instance of the HUD's notification prefab -
        // on our own canvas, and removes it NoticeSeconds later.
        // Returns false when the notification prefab is not available yet and the notice has to be tried again.
        private static bool ShowNotice(string title, string text)
        {
            NotificationsManager manager = Singleton<NotificationsManager>.Instance;
            if (manager == null || manager.NotificationPrefab == null || manager.EntryContainer == null)
            {
                State("info", "the notification prefab is not loaded yet; the pack notice waits.");
                return false;
            }

            // Only one notice root exists at a time; a new notice destroys the previous one first.
            HideNotice("replaced by a new notice");

            // Our own canvas so the notice fades on a timer of our choosing, scaled like the HUD's canvas.
            GameObject root = new GameObject("Personnel_PackNotice");
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = NoticeSortingOrder;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();

            CanvasScaler hudScaler = Singleton<HUD>.Instance?.canvas?.GetComponent<CanvasScaler>();
            if (hudScaler != null)
            {
                scaler.uiScaleMode = hudScaler.uiScaleMode;
                scaler.referenceResolution = hudScaler.referenceResolution;
                scaler.screenMatchMode = hudScaler.screenMatchMode;
                scaler.matchWidthOrHeight = hudScaler.matchWidthOrHeight;
            }
            else
            {
                Core.Log?.Warning("[packs] no HUD canvas scaler to copy; the notice uses the default scaling.");
            }

            // A list of our own, placed and laid out like the vanilla notification container, holds the entry.
            RectTransform container = manager.EntryContainer;
            GameObject entries = new GameObject("Entries");
            RectTransform entriesRect = entries.AddComponent<RectTransform>();
            entriesRect.SetParent(root.transform, false);
            entriesRect.anchorMin = container.anchorMin;
            entriesRect.anchorMax = container.anchorMax;
            entriesRect.pivot = container.pivot;
            entriesRect.anchoredPosition = container.anchoredPosition;
            entriesRect.sizeDelta = container.sizeDelta;

            VerticalLayoutGroup layout = container.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                VerticalLayoutGroup copy = entries.AddComponent<VerticalLayoutGroup>();
                // The padding values are copied into a new RectOffset rather than assigning the
                // container's own RectOffset instance.
                copy.padding = new RectOffset(layout.padding.left, layout.padding.right, layout.padding.top, layout.padding.bottom);
                copy.spacing = layout.spacing;
                copy.childAlignment = layout.childAlignment;
                copy.childControlWidth = layout.childControlWidth;
                copy.childControlHeight = layout.childControlHeight;
                copy.childForceExpandWidth = layout.childForceExpandWidth;
                copy.childForceExpandHeight = layout.childForceExpandHeight;
            }
            else
            {
                Core.Log?.Warning("[packs] the vanilla notification list has no layout group; the notice keeps its prefab size.");
            }

            ContentSizeFitter fitter = container.GetComponent<ContentSizeFitter>();
            if (fitter != null)
            {
                ContentSizeFitter copy = entries.AddComponent<ContentSizeFitter>();
                copy.horizontalFit = fitter.horizontalFit;
                copy.verticalFit = fitter.verticalFit;
            }

            GameObject entryGo = UnityEngine.Object.Instantiate(manager.NotificationPrefab, entriesRect);
            RectTransform entryRect = entryGo.transform.Find("Container")?.TryCast<RectTransform>();
            if (entryRect == null)
            {
                UnityEngine.Object.Destroy(root);
                Core.Log?.Error("[packs] the notification prefab has no Container; the pack notice is not shown.");
                // This returns true on purpose: the prefab will not gain a Container, so the
                // queued notice is dropped instead of retried every frame.
                return true;
            }

            // A pack notice has no icon: the entry moves to the left edge and the icon is hidden.
            entryRect.anchoredPosition = new Vector2(0f, entryRect.anchoredPosition.y);
            Transform icon = entryRect.Find("AppIcon");
            if (icon != null)
            {
                icon.gameObject.SetActive(false);
            }

            TextMeshProUGUI titleText = entryRect.Find("Title")?.GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI subtitleText = entryRect.Find("Subtitle")?.GetComponent<TextMeshProUGUI>();
            // Moving the left offset reclaims the space the hidden icon took.
            if (titleText != null) { titleText.text = title; titleText.rectTransform.offsetMin = new Vector2(NoticeTextLeft, titleText.rectTransform.offsetMin.y); }
            else Core.Log?.Warning("[packs] the notification prefab has no Title text.");
            if (subtitleText != null) { subtitleText.text = text; subtitleText.rectTransform.offsetMin = new Vector2(NoticeTextLeft, subtitleText.rectTransform.offsetMin.y); FitSubtitle(entryGo, entriesRect, subtitleText); }
            else Core.Log?.Warning("[packs] the notification prefab has no Subtitle text.");

            _noticeRoot = root;
            _noticeUntil = Time.unscaledTime + NoticeSeconds;
            return true;
        }

        // Makes the notice subtitle wrap: the rect grows by the extra height of the wrapped text, shifted up by
        // half of it, and the entry's layout element grows with it.
        private static void FitSubtitle(GameObject entry, RectTransform list, TextMeshProUGUI subtitle)
        {
            subtitle.enableWordWrapping = true;
            subtitle.overflowMode = TextOverflowModes.Overflow;

            // The rect width is only valid after a layout pass. Without this pass it can read 0 or
            // the prefab's width, and the wrapped height would be measured against the wrong
            // width.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);

            RectTransform rect = subtitle.rectTransform;
            float width = rect.rect.width;
            if (width <= 0f)
            {
                Core.Log?.Warning($"[packs] the notice subtitle has no width yet ({width}); it keeps the prefab height.");
                return;
            }

            // A height of 0 leaves the height unconstrained, so y is the full height of the text
            // wrapped at this width. Growth is what that height exceeds the current rect by.
            float growth = subtitle.GetPreferredValues(subtitle.text, width, 0f).y - rect.rect.height;
            if (growth <= 0f)
            {
                Core.Log?.Msg($"[packs] the notice subtitle fits one line ({width:0} wide).");
                return;
            }

            rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.y + growth);
            // With a centered pivot, growing sizeDelta extends the rect by half in each direction.
            // Moving it up by half the growth keeps the bottom edge in place and puts all the
            // growth on top. For example, 20 px of growth gives sizeDelta.y + 20 and
            // anchoredPosition.y + 10.
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y + growth / 2f);

            LayoutElement layout = entry.GetComponent<LayoutElement>();
            if (layout != null)
            {
                // The layout group sizes the entry from this value, so without the added growth
                // the wrapped text would spill past the entry.
                layout.preferredHeight += growth;
            }
            else
            {
                Core.Log?.Warning("[packs] the notification prefab has no layout element; the wrapped subtitle may overlap the title.");
            }

            Core.Log?.Msg($"[packs] the notice subtitle wraps: {width:0} wide, {growth:0} px taller.");
        }

        private static void HideExpiredNotice()
        {
            if (_noticeRoot != null && Time.unscaledTime >= _noticeUntil)
            {
                HideNotice($"shown for {NoticeSeconds:0} s");
            }
        }

        private static void HideNotice(string reason)
        {
            if (_noticeRoot == null)
            {
                return;
            }

            // Destroy takes effect at the end of the frame. Clearing the field now keeps a second
            // call in the same frame from destroying it again.
            UnityEngine.Object.Destroy(_noticeRoot);
            _noticeRoot = null;
            Core.Log?.Msg($"[packs] notice hidden: {reason}.");
        }

        // Queues the last result's notice again. Returns false when there is no result to show yet.
        internal static bool RequeueLastNotice()
        {
            if (string.IsNullOrEmpty(_lastTitle))
            {
                return false;
            }

            Queue(_lastTitle, _lastText);
            return true;
        }

        // Logs a state only when it differs from the last one logged, so waiting in a lobby does not fill the
        // log every poll.
        private static void State(string level, string message)
        {
            // Only consecutive repeats are suppressed; A, B, A logs all three.
            if (message == _lastState)
            {
                return;
            }

            _lastState = message;
            string line = "[packs] " + message;
            // Levels other than "error" and "warn" log as plain messages.
            if (level == "error") Core.Log?.Error(line);
            else if (level == "warn") Core.Log?.Warning(line);
            else Core.Log?.Msg(line);
        }

        private static string Names(IEnumerable<string> names)
        {
            List<string> list = names.ToList();
            // An empty list prints "none" so the log line still reads as a sentence.
            return list.Count == 0 ? "none" : string.Join(", ", list);
        }

        /// <summary>
        /// Five names give "a, b, c and 2 more".
        /// </summary>
        private static string Short(List<string> names) =>
            names.Count <= NoticeNamesShown
                ? string.Join(", ", names)
                : string.Join(", ", names.Take(NoticeNamesShown)) + $" and {names.Count - NoticeNamesShown} more";

        // FNV-1a over the parts, each followed by a newline. Tells two packs with the same number of NPCs apart,
        // not just by name.
        private static string Fingerprint(IList<string> parts)
        {
            uint hash = 2166136261;
            foreach (string part in parts)
            {
                for (int i = 0; i < part.Length; i++)
                {
                    // The hash XORs whole UTF-16 chars, not UTF-8 bytes. Both sides use this same
                    // function, so the values agree between host and client.
                    hash ^= part[i];
                    // uint multiplication wraps modulo 2^32 in the default unchecked context,
                    // which is what FNV-1a relies on.
                    hash *= 16777619;
                }

                // The separator keeps ["ab","c"] and ["a","bc"] from hashing alike. An empty list
                // leaves the offset basis unchanged.
                hash ^= '\n';
                hash *= 16777619;
            }

            // This is always 8 lowercase hex digits, so a fingerprint never contains '*' or '|'.
            return hash.ToString("x8");
        }
    }
}
