using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WelteNia.AvatarKit;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.VoiceOver;
using Newtonsoft.Json;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using Personnel.Appearance;
using Personnel.Model;
using S1API.Rendering;
using UnityEngine;

namespace Personnel.Replacements
{
    /// <summary>
    /// Applies and undoes the NPC replacements: one pack NPC takes over the look, voice and role
    /// values of one vanilla character.
    ///
    /// THE vanilla NPC is kept (same ID), only its looks change: avatar settings from the card,
    /// impostor texture, voiceover database and pitch, and for a customer, dealer or supplier the
    /// role values. A customer's personality values change on a COPY of its customer data, because
    /// many customers share the template asset.
    ///
    /// Restore reapplies the captured vanilla values. The capture lives until the save is left.
    /// </summary>
    internal static class VanillaReplacer
    {
        /// <summary>What was vanilla about one replaced NPC, for the restore.</summary>
        internal sealed class Original
        {
            public AvatarLook.Snapshot Look;                       // colors and child objects
            public AvatarSettings LookSettings;                    // Clone template
            public Texture2D Impostor;
            public VODatabase Voice;
            public float Pitch;
            public CustomerData CustomerData;                      // customers: the vanilla data asset
            public bool Tasted;                                    // customers: the card set taste values
            public float? Cut, SigningFee;                         // dealers
            public float? MinOrderLimit, MaxOrderLimit;            // suppliers
        }

        private static bool _pending;

        private static readonly Dictionary<string, Original> _originals =
            new Dictionary<string, Original>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> _applied =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Vanilla ID -> pack def id, for the log and the demo.</summary>
        public static IReadOnlyDictionary<string, string> Applied => _applied;

        /// <summary>The un-replaced look of a replaced NPC (what it would wear), or null.</summary>
        public static AvatarSettings OriginalLook(string vanillaId)
            => _originals.TryGetValue(vanillaId ?? "", out var o) ? o.LookSettings : null;

        /// <summary>The full vanilla snapshot of a replaced NPC, or null - what it looked AND played
        /// like before the replacement (the snapshot lives as long as the replacement is active).</summary>
        public static Original OriginalOf(string vanillaId)
            => _originals.TryGetValue(vanillaId ?? "", out var o) ? o : null;

        // --------------------------------------------------------------- scene hook -----
        /// <summary>Called when a scene is initialized.</summary>
        internal static void OnSceneInitialized(string sceneName)
        {
            if (sceneName != "Main")
            {
                // left the save: the NPC objects are gone, so are our references and the capture
                _originals.Clear();
                // Only the references are dropped here; no NPC is restored, as the objects left
                // with the save.
                _applied.Clear();
                return;
            }
            // _pending keeps a second Main initialization from starting another polling coroutine
            // while one is running.
            if (_pending) return;
            _pending = true;
            MelonCoroutines.Start(ApplyWhenLoaded());
        }

        private static IEnumerator ApplyWhenLoaded()
        {
            // the vanilla NPCs are spawned only after the game data is loaded - poll
            float until = Time.realtimeSinceStartup + 180f;
            // Polls every 0.5 s for at most 180 s of real time, so a paused game does not stretch
            // the wait.
            while (Time.realtimeSinceStartup < until &&
                   (LoadManager.InstanceExists == false || LoadManager.Instance.IsGameLoaded == false))
                yield return new WaitForSeconds(0.5f);

            // _pending is cleared before the outcome check so a later Main scene can poll again
            // after a timeout.
            _pending = false;
            if (LoadManager.InstanceExists == false || LoadManager.Instance.IsGameLoaded == false)
            {
                Core.Log?.Warning("[replace] the save did not finish loading within 180 s - no vanilla NPC was replaced.");
                yield break;
            }
            ApplyAll();
        }

        /// <summary>Applies every replacement the registry holds (replaced vanilla NPCs restored
        /// first, so a swap from one pack's card to another's works).</summary>
        public static int ApplyAll()
        {
            // wanted counts registry entries; applied counts only entries whose look succeeded,
            // since Apply returns the look result.
            int applied = 0, wanted = ReplacementRegistry.All.Count;
            foreach (var kv in ReplacementRegistry.All)
                if (Apply(kv.Key, kv.Value)) applied++;
            // customers that are no longer replaced get their vanilla taste back
            TasteState.ResetLeftovers(ReplacementRegistry.All.Keys);
            if (wanted > 0 || applied > 0)
                Core.Log?.Msg($"[replace] {applied} of {wanted} vanilla NPC replacement(s) applied.");
            else
                Core.Log?.Msg("[replace] no pack replaces a vanilla NPC.");
            return applied;
        }

        /// <summary>Replaces one vanilla NPC with one pack's card. False: ID unknown in this save,
        /// NPC blocked, role mismatch or the look could not be applied.</summary>
        public static bool Apply(string vanillaId, NpcDef def)
        {
            var npc = Find(vanillaId);
            if (npc == null)
            {
                Core.Log?.Warning($"[replace] '{def.DisplayName}' ({def.Source}): no NPC '{vanillaId}' in this save - skipped.");
                return false;
            }
            var blocked = ReplacementRules.BlockReason(npc);
            if (blocked != null)
            {
                Core.Log?.Warning($"[replace] '{vanillaId}' is {blocked} - '{def.DisplayName}' ({def.Source}) not applied.");
                return false;
            }
            string slot = ReplacementRules.RoleOf(npc), role = ReplacementRules.RoleOf(def);
            if (ReplacementRules.RoleFits(role, slot) == false)
            {
                Core.Log?.Warning($"[replace] '{def.DisplayName}' ({def.Source}) is a {role}, '{vanillaId}' is a {slot} - roles differ, not applied.");
                return false;
            }

            // A card switch restores first so Capture below records the vanilla values, not the
            // previous card's; capturing over an active replacement would make the later restore
            // bring back the old card.
            if (_applied.ContainsKey(vanillaId)) Restore(vanillaId);   // card switch: capture vanilla first

            // Capture runs before any Apply step touches the NPC; each part is caught on its own,
            // so a failed part leaves that field null and restore skips it.
            _originals[vanillaId] = Capture(npc);

            bool lookOk = ApplyLook(npc, def, vanillaId);
            ApplyImpostor(npc, def, vanillaId);
            ApplyVoice(npc, def, vanillaId);
            ApplyRole(npc, def, slot, vanillaId);

            // The ID counts as applied even when the look failed, so a later Apply or restore
            // still finds the capture.
            _applied[vanillaId] = def.Key;
            Core.Log?.Msg($"[replace] '{vanillaId}' ({npc.FirstName} {npc.LastName}) now looks like '{def.DisplayName}' from pack '{def.Source}' (look {(lookOk ? "applied" : "FAILED")}, role {slot}).");
            return lookOk;
        }

        /// <summary>Gives a replaced NPC back its vanilla look, voice and role. False when it was not
        /// replaced or the NPC is gone.</summary>
        public static bool Restore(string vanillaId)
        {
            if (_originals.TryGetValue(vanillaId ?? "", out var original) == false)
            {
                Core.Log?.Warning($"[replace] restore '{vanillaId}': it is not replaced.");
                return false;
            }
            var npc = Find(vanillaId);
            if (npc == null)
            {
                Core.Log?.Warning($"[replace] restore '{vanillaId}': NPC is gone.");
                return false;
            }

            // A null Look snapshot means the capture failed; restore then reports a failed look
            // but still resets the other parts.
            bool lookOk = original.Look != null && AvatarLook.Restore(npc.Avatar, original.Look);
            try { npc.Avatar?.SetImpostorTexture(original.Impostor); }
            catch (Exception e) { Core.Log?.Warning($"[replace] restore '{vanillaId}': impostor ({e.Message})."); }

            try
            {
                var em = npc.VoiceOverEmitter;
                if (em != null && original.Voice != null)
                {
                    // Voice and pitch are restored only when a database was captured; a missing
                    // emitter at capture leaves both untouched.
                    em.SetDatabase(original.Voice, true);
                    em.SetDefaultPitch(original.Pitch);
                }
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] restore '{vanillaId}': voice ({e.Message})."); }

            try
            {
                var cust = npc.GetComponent<Customer>();
                if (cust != null && original.CustomerData != null)
                    cust.customerData = original.CustomerData;
                // a card's taste is also in the live affinity data: back to the vanilla template
                if (cust != null && original.Tasted && cust.currentAffinityData?.ProductAffinities != null)
                    original.CustomerData?.DefaultAffinityData?.CopyTo(cust.currentAffinityData);

                var dealer = npc.TryCast<Dealer>();
                if (dealer?.DealerData != null)
                {
                    if (original.Cut.HasValue) dealer.DealerData.SalesCutPercentage = original.Cut.Value;
                    if (original.SigningFee.HasValue) dealer.DealerData.SigningFee = original.SigningFee.Value;
                }
                var supplier = npc.TryCast<Supplier>();
                if (supplier?.SupplierData != null)
                {
                    if (original.MinOrderLimit.HasValue)
                        supplier.SupplierData.MinimumDeaddropOrderLimit = original.MinOrderLimit.Value;
                    if (original.MaxOrderLimit.HasValue)
                        supplier.SupplierData.MaximumDeaddropOrderLimit = original.MaxOrderLimit.Value;
                }
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] restore '{vanillaId}': role values ({e.Message})."); }

            // _originals keeps its entry after a restore, so OriginalOf and OriginalLook still
            // answer until the save is left.
            _applied.Remove(vanillaId);
            Core.Log?.Msg($"[replace] '{vanillaId}' restored to vanilla (look {(lookOk ? "ok" : "FAILED")}).");
            return lookOk;
        }

        // ---------------------------------------------------------------- plumbing ----
        internal static NPC Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try { return NPCManager.GetNPC(id); }
            catch (Exception e) { Core.Log?.Warning($"[replace] looking up '{id}' failed ({e.GetType().Name}: {e.Message})."); return null; }
        }

        private static Original Capture(NPC npc)
        {
            var o = new Original();
            try { o.Look = AvatarLook.Capture(npc.Avatar); }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{npc.ID}': capturing the look failed ({e.Message}) - restore will not work."); }
            try { o.LookSettings = AvatarLook.CaptureSettings(npc.Avatar); }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{npc.ID}': capturing the look settings failed ({e.Message}) - no template."); }
            try { o.Impostor = npc.NPCData?.Appearance?.Impostor; }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{npc.ID}': reading the impostor failed ({e.Message})."); }
            try
            {
                var em = npc.VoiceOverEmitter;
                if (em != null) { o.Voice = em._currentDatabase; o.Pitch = em._defaultPitch; }
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{npc.ID}': reading the voice failed ({e.Message})."); }
            try
            {
                var cust = npc.GetComponent<Customer>();
                o.CustomerData = cust?.customerData;

                var dealer = npc.TryCast<Dealer>();
                if (dealer?.DealerData != null)
                {
                    o.Cut = dealer.DealerData.SalesCutPercentage;
                    o.SigningFee = dealer.DealerData.SigningFee;
                }
                var supplier = npc.TryCast<Supplier>();
                if (supplier?.SupplierData != null)
                {
                    o.MinOrderLimit = supplier.SupplierData.MinimumDeaddropOrderLimit;
                    o.MaxOrderLimit = supplier.SupplierData.MaximumDeaddropOrderLimit;
                }
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{npc.ID}': reading role values failed ({e.Message})."); }
            return o;
        }

        private static bool ApplyLook(NPC npc, NpcDef def, string id)
        {
            AvatarSettings settings = null;
            try
            {
                settings = AvatarSettingsFactory.BuildAvatarSettings(def);
                return AvatarLook.Apply(npc.Avatar, settings);
            }
            catch (Exception e)
            {
                Core.Log?.Error($"[replace] '{id}': applying the look of '{def.DisplayName}' failed ({e.GetType().Name}: {e.Message}).");
                return false;
            }
            finally
            {
                // The factory's settings object is only a template for AvatarLook.Apply and is
                // destroyed whether the apply succeeded, failed or threw.
                if (settings != null) UnityEngine.Object.Destroy(settings);   // template is already consumed
            }
        }

        private static void ApplyImpostor(NPC npc, NpcDef def, string id)
        {
            try
            {
                // far view from the voice source when the card names one, else the default impostor
                Texture2D tex = null;
                // The far view follows the voice source NPC; without a source, or when it has no
                // impostor, the avatar's default impostor is used.
                var src = def.Voice?.From != null ? Find(def.Voice.From) : null;
                if (src != null) tex = src.NPCData?.Appearance?.Impostor;
                if (tex == null) tex = npc.Avatar?._impostor?._defaultImpostorTexture;
                npc.Avatar?.SetImpostorTexture(tex);
                Core.Log?.Msg($"[replace] '{id}': far view uses {(src != null && tex != null ? $"the impostor of '{def.Voice.From}'" : "the default impostor")}.");
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{id}': setting the far view failed ({e.Message}) - it shows the vanilla NPC."); }
        }

        private static void ApplyVoice(NPC npc, NpcDef def, string id)
        {
            if (def.Voice == null)
            {
                Core.Log?.Msg($"[replace] '{id}': no voice in the card - keeps its own.");
                return;
            }
            try
            {
                var em = npc.VoiceOverEmitter;
                if (em == null)
                {
                    Core.Log?.Warning($"[replace] '{id}': has no voice emitter - voice not changed.");
                    return;
                }
                float? pitch = def.Voice.Pitch;
                if (def.Voice.From != null)
                {
                    var src = Find(def.Voice.From);
                    var db = src?.VoiceOverEmitter?._currentDatabase;
                    if (db == null)
                        Core.Log?.Warning($"[replace] '{id}': voice source '{def.Voice.From}' not found - keeps its own voice lines.");
                    else
                    {
                        em.SetDatabase(db, true);
                        // Without a card pitch the source's default pitch is taken, so the copied
                        // voice sounds like the source.
                        if (pitch.HasValue == false) pitch = src.VoiceOverEmitter._defaultPitch;
                    }
                }
                // Pitch is clamped to 0.1..4; with no card pitch and no found source the emitter
                // keeps its own pitch.
                if (pitch.HasValue) em.SetDefaultPitch(Mathf.Clamp(pitch.Value, 0.1f, 4f));
                Core.Log?.Msg($"[replace] '{id}': voice from '{def.Voice.From ?? id}', pitch {(pitch.HasValue ? pitch.Value.ToString("0.##") : "own")}.");
            }
            catch (Exception e) { Core.Log?.Warning($"[replace] '{id}': changing the voice failed ({e.Message})."); }
        }

        private static void ApplyRole(NPC npc, NpcDef def, string role, string id)
        {
            try
            {
                // customer values apply to any role that is a customer too; dealer and supplier
                // values only to their own role
                if (def.Customer != null)
                {
                    var cust = npc.GetComponent<Customer>();
                    if (cust != null) ApplyCustomer(cust, def.Customer, id);
                }
                if (role == "dealer" && def.Dealer != null)
                {
                    var dealer = npc.TryCast<Dealer>();
                    var data = dealer?.DealerData;
                    // The return also skips the supplier block, which is harmless since an NPC
                    // that reaches this dealer branch has the dealer role.
                    if (data == null) { Core.Log?.Warning($"[replace] '{id}': dealer has no dealer data - cut not changed."); return; }
                    if (def.Dealer.Cut.HasValue) data.SalesCutPercentage = Mathf.Clamp01(def.Dealer.Cut.Value);
                    if (def.Dealer.SigningFee.HasValue) data.SigningFee = Mathf.Clamp(def.Dealer.SigningFee.Value, 0f, 10000f);
                    Core.Log?.Msg($"[replace] '{id}': dealer cut {data.SalesCutPercentage:0.##}, signing fee {data.SigningFee:0}.");
                    // home and dealer type are not changed at runtime
                    if (def.Dealer.Home != null || def.Dealer.Type != null)
                        Core.Log?.Msg($"[replace] '{id}': home and dealer type stay vanilla.");
                }
                if (role == "supplier" && def.Supplier != null)
                {
                    var supplier = npc.TryCast<Supplier>();
                    var data = supplier?.SupplierData;
                    if (data == null) { Core.Log?.Warning($"[replace] '{id}': supplier has no supplier data - limits not changed."); return; }
                    if (def.Supplier.MinOrderLimit.HasValue) data.MinimumDeaddropOrderLimit = Mathf.Max(0f, def.Supplier.MinOrderLimit.Value);
                    // The max limit is floored at the min just written (or the vanilla min when
                    // the card leaves min open), so min 500 and max 200 gives 500-500.
                    if (def.Supplier.MaxOrderLimit.HasValue) data.MaximumDeaddropOrderLimit = Mathf.Max(data.MinimumDeaddropOrderLimit, def.Supplier.MaxOrderLimit.Value);
                    Core.Log?.Msg($"[replace] '{id}': supplier dead drop limits {data.MinimumDeaddropOrderLimit:0}-{data.MaximumDeaddropOrderLimit:0}; assortment stays vanilla.");
                }
            }
            catch (Exception e) { Core.Log?.Error($"[replace] '{id}': applying role values failed ({e.GetType().Name}: {e.Message})."); }
        }

        /// <summary>
        /// Personality values of a customer, clamped to sane bounds, written onto a copy of its
        /// customer data. Taste values go onto the copy's template and the runtime affinity data.
        /// </summary>
        private static void ApplyCustomer(Customer cust, NpcCustomer c, string id)
        {
            var src = cust.customerData;
            if (src == null) { Core.Log?.Warning($"[replace] '{id}': customer has no customer data - role values not changed."); return; }
            // A COPY, not the shared template: many customers use the same customerData asset.
            var data = UnityEngine.Object.Instantiate(src);
            // DontUnloadUnusedAsset keeps the runtime copy from being unloaded while only this
            // customer references it.
            data.hideFlags = HideFlags.DontUnloadUnusedAsset;
            data.name = src.name + " (Personnel)";

            if (c.Spending != null)
            {
                data.MinWeeklySpend = Mathf.Max(0f, c.Spending.Min);
                // Max weekly spend is raised to at least the clamped min, so min 300 and max 100
                // gives 300-300.
                data.MaxWeeklySpend = Mathf.Max(data.MinWeeklySpend, c.Spending.Max);
            }
            if (c.OrdersPerWeek != null)
            {
                data.MinOrdersPerWeek = Mathf.Clamp((int)c.OrdersPerWeek.Min, 0, 7);
                // Max is never below Min: a card with min 5 and max 3 gives 5-5, and both are
                // clamped to 0..7, so min 9 gives 7-7.
                data.MaxOrdersPerWeek = Mathf.Clamp(Mathf.Max((int)c.OrdersPerWeek.Min, (int)c.OrdersPerWeek.Max), 0, 7);
            }
            if (!string.IsNullOrWhiteSpace(c.PreferredOrderDay))
            {
                if (Enum.TryParse<EDay>(c.PreferredOrderDay, true, out var day)) data.PreferredOrderDay = day;
                else Core.Log?.Warning($"[replace] '{id}': order day '{c.PreferredOrderDay}' unknown - kept.");
            }
            // OrderTime is clamped as a 24-hour hhmm value in 0..2359; the minutes part is not
            // checked, so 1275 passes as is.
            if (c.OrderTime.HasValue) data.OrderTime = Mathf.Clamp(c.OrderTime.Value, 0, 2359);
            if (!string.IsNullOrWhiteSpace(c.Standards))
            {
                if (Enum.TryParse<ECustomerStandard>(c.Standards, true, out var st)) data.Standards = st;
                else Core.Log?.Warning($"[replace] '{id}': standards '{c.Standards}' unknown - kept.");
            }
            if (c.AllowDirectApproach.HasValue) data.CanBeDirectlyApproached = c.AllowDirectApproach.Value;
            if (c.GuaranteeFirstSample.HasValue) data.GuaranteeFirstSampleSuccess = c.GuaranteeFirstSample.Value;
            if (c.MutualRelationRequirement != null)
            {
                // Min and max relation requirement are clamped separately to 0..5; unlike spend
                // and orders, max is not raised to min.
                data.MinMutualRelationRequirement = Mathf.Clamp(c.MutualRelationRequirement.Min, 0f, 5f);
                data.MaxMutualRelationRequirement = Mathf.Clamp(c.MutualRelationRequirement.Max, 0f, 5f);
            }
            if (c.CallPoliceChance.HasValue) data.CallPoliceChance = Mathf.Clamp01(c.CallPoliceChance.Value);
            if (c.DependenceBase.HasValue) data.BaseAddiction = Mathf.Clamp01(c.DependenceBase.Value);
            if (c.DependenceMultiplier.HasValue) data.DependenceMultiplier = Mathf.Clamp(c.DependenceMultiplier.Value, 0f, 2f);

            if (c.PreferredProperties != null && c.PreferredProperties.Count > 0)
                SetProperties(data, c.PreferredProperties, id);

            // affinities: only listed values are touched, open ones stay vanilla; the runtime
            // affinity data gets them too, and the ID is tracked for a later reset
            int tasted = 0;
            if (c.Affinities != null && c.Affinities.Count > 0)
            {
                // Taste goes onto both the copy's default template and the live affinity data; the
                // count in the log is from the template only.
                tasted = SetAffinities(data.DefaultAffinityData, c.Affinities, id);
                SetAffinities(cust.currentAffinityData, c.Affinities, id);
                // Mark records the ID per save, so a later load where no card replaces it can
                // reset the taste through ResetLeftovers.
                TasteState.Mark(id);
                if (_originals.TryGetValue(id, out var o)) o.Tasted = true;
            }
            // The copy is assigned only after every value is written, so an early return above
            // leaves the vanilla data in place.
            cust.customerData = data;
            Core.Log?.Msg($"[replace] '{id}': customer values set (spend {data.MinWeeklySpend:0}-{data.MaxWeeklySpend:0}, orders {data.MinOrdersPerWeek}-{data.MaxOrdersPerWeek}, day {data.PreferredOrderDay}, standards {data.Standards}, {tasted} taste value(s)).");
        }

        /// <summary>
        /// Writes the card's listed taste values onto affinity data; open values are not touched.
        /// Returns how many values were written.
        /// </summary>
        private static int SetAffinities(CustomerAffinityData data, Dictionary<string, float> wanted, string id)
        {
            // Missing affinity data writes nothing and returns 0; a drug type with no existing
            // slot is logged and skipped, so no new slot is ever added.
            if (data?.ProductAffinities == null) return 0;
            int n = 0;
            foreach (var kv in wanted)
            {
                if (Enum.TryParse<EDrugType>(kv.Key, true, out var drug) == false)
                { Core.Log?.Warning($"[replace] '{id}': drug type '{kv.Key}' unknown - taste value skipped."); continue; }
                bool hit = false;
                for (int i = 0; i < data.ProductAffinities.Count; i++)
                {
                    var pa = data.ProductAffinities[i];
                    // Only the first slot of a drug type is set, clamped to -1..1.
                    if (pa != null && pa.DrugType == drug) { pa.Affinity = Mathf.Clamp(kv.Value, -1f, 1f); hit = true; n++; break; }
                }
                if (!hit) Core.Log?.Warning($"[replace] '{id}': no taste slot for '{kv.Key}' - skipped.");
            }
            return n;
        }

        private static void SetProperties(CustomerData d, List<string> ids, string id)
        {
            var list = new Il2CppSystem.Collections.Generic.List<Effect>();
            var wanted = new List<string>(ids);
            string[] assets = { "Properties/Tier1", "Properties/Tier2", "Properties/Tier3",
                                "Properties/Tier4", "Properties/Tier5" };
            foreach (var path in assets)
            {
                // The five property tiers are searched in order; RemoveAll drops every
                // case-insensitive match of an ID, so a property listed twice is added once.
                var tier = Resources.LoadAll<Effect>(path);
                if (tier == null) continue;
                foreach (var effect in tier)
                    if (effect != null && wanted.RemoveAll(w => string.Equals(w, effect.ID, StringComparison.OrdinalIgnoreCase)) > 0)
                        list.Add(effect);
            }
            if (wanted.Count > 0)
                Core.Log?.Warning($"[replace] '{id}': unknown preferred properties {string.Join(", ", wanted)} - skipped.");
            // The list replaces the preferred properties completely, even when every listed ID was
            // unknown and the list is empty.
            d.PreferredProperties = list;
        }

        /// <summary>
        /// Tracks per save which customers got a card's taste. A tracked ID that is no longer
        /// replaced gets the vanilla taste back once the NPC is in the world - through its runtime
        /// data. Runs in ApplyAll, after the cards apply, so a card that keeps the ID keeps going.
        /// </summary>
        private static class TasteState
        {
            private static string FilePath =>
                Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "replacement-taste.json");

            /// <summary>The per-save section key: the loaded save's folder path, or "".</summary>
            private static string SaveKey()
            {
                try
                {
                    // The loaded save's folder path is the section key in the shared JSON file, so
                    // each save tracks its own IDs.
                    return LoadManager.InstanceExists ? LoadManager.Instance.LoadedGameFolderPath ?? "" : "";
                }
                catch (Exception e) { Core.Log?.Warning($"[replace] reading the save folder failed ({e.Message})."); return ""; }
            }

            private static Dictionary<string, List<string>> Read()
            {
                // A missing file or a null result gives an empty map; a parse error is logged and
                // also gives an empty map.
                try { return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(FilePath)) ?? new() : new(); }
                catch (Exception e)
                {
                    Core.Log?.Warning($"[replace] {FilePath} unreadable ({e.Message}) - starts empty.");
                    return new Dictionary<string, List<string>>();
                }
            }

            private static void Write(Dictionary<string, List<string>> all)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e) { Core.Log?.Error($"[replace] {FilePath} could not be written ({e.Message})."); }
            }

            /// <summary>A replaced customer's ID is saved as modified.</summary>
            public static void Mark(string npcId)
            {
                var save = SaveKey();
                // Without a save key nothing is tracked, so this taste is not reset automatically
                // later.
                if (save.Length == 0) { Core.Log?.Warning($"[replace] '{npcId}': no save folder known - taste is not tracked for a later reset."); return; }
                var all = Read();
                if (all.TryGetValue(save, out var ids) == false) all[save] = ids = new List<string>();
                if (ids.Exists(x => string.Equals(x, npcId, StringComparison.OrdinalIgnoreCase))) return;
                ids.Add(npcId);
                Write(all);
            }

            /// <summary>Resets the taste of every tracked ID that is not in the active set.</summary>
            public static void ResetLeftovers(IEnumerable<string> active)
            {
                var save = SaveKey();
                if (save.Length == 0) return;
                var all = Read();
                if (all.TryGetValue(save, out var ids) == false || ids.Count == 0) return;
                var keep = new HashSet<string>(active, StringComparer.OrdinalIgnoreCase);

                int done = 0;
                // The loop walks backward so RemoveAt does not skip the next entry.
                for (int i = ids.Count - 1; i >= 0; i--)
                {
                    var npcId = ids[i];
                    if (keep.Contains(npcId)) continue;
                    var cust = VanillaReplacer.Find(npcId)?.GetComponent<Customer>();
                    var template = cust?.customerData?.DefaultAffinityData;
                    // IDs that cannot be reset now stay tracked and are tried again on the next
                    // ApplyAll.
                    if (template?.ProductAffinities == null || cust.currentAffinityData?.ProductAffinities == null) { Core.Log?.Warning($"[replace] '{npcId}': no longer replaced, but its taste could not be reset (NPC or data missing)."); continue; }
                    // The template here is the NPC's current customerData, which is the vanilla
                    // asset once no card holds it.
                    template.CopyTo(cust.currentAffinityData);   // vanilla values
                    ids.RemoveAt(i);
                    done++;
                    Core.Log?.Msg($"[replace] '{npcId}': no longer replaced - taste back to vanilla.");
                }
                // An emptied save section is removed; the file is rewritten only when at least one
                // ID was reset.
                if (ids.Count == 0) all.Remove(save);
                if (done > 0) Write(all);
            }
        }

        // --------------------------------------------- contact-list picture ---------
        /// <summary>Portraits for the contact-list mugshots of replaced NPCs, cached per path.</summary>
        private static readonly Dictionary<string, Sprite> _portraits =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Before an NPC is initialized, a replaced ID whose card has a portrait gets that portrait
        /// as its mugshot. Anything else falls through to vanilla untouched.
        /// </summary>
        [HarmonyPatch(typeof(NPC), "InitializeNPC")]
        internal static class InitializeNpcPatch
        {
            static void Prefix(NPCData data)
            {
                // everything in one guarded step: a broken patch must not break vanilla
                try
                {
                    string id = data?.BasicInfo?.ID;
                    if (string.IsNullOrEmpty(id)) return;
                    if (ReplacementRegistry.TryGet(id, out var def) == false) return;   // vanilla ID, no replacement
                    // Blocked IDs keep their vanilla picture.
                    if (ReplacementRules.BlockReason(id) != null) return;               // blocked: Apply logs the reason once
                    if (string.IsNullOrEmpty(def.PortraitPath))
                    { Core.Log?.Msg($"[replace] '{id}': card has no portrait - contact picture stays vanilla."); return; }
                    var mugshot = Portrait(def);
                    if (mugshot == null) return;
                    // This prefix runs before InitializeNPC, so the mugshot is in the data when
                    // the NPC reads it.
                    data.Appearance.Mugshot = mugshot;
                    Core.Log?.Msg($"[replace] '{id}': contact picture set from '{Path.GetFileName(def.PortraitPath)}'.");
                }
                catch (Exception e)
                { Core.Log?.Warning($"[replace] contact picture prefix failed ({e.GetType().Name}: {e.Message})."); }
            }
        }

        /// <summary>The portrait file as a mugshot sprite, cached per path.</summary>
        private static Sprite Portrait(NpcDef def)
        {
            // A cached sprite that Unity destroyed compares to null and is loaded again.
            if (_portraits.TryGetValue(def.PortraitPath, out var cached) && cached != null) return cached;
            var tex = TextureUtils.LoadTextureFromFile(def.PortraitPath, FilterMode.Bilinear, TextureWrapMode.Clamp);
            if (tex == null)
            { Core.Log?.Error($"[replace] '{def.Replaces}': portrait '{def.PortraitPath}' could not be loaded."); return null; }
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            // The texture is also flagged, since the sprite needs it to stay loaded for the cache.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;   // kept across scene unloads
            _portraits[def.PortraitPath] = sprite;
            return sprite;
        }
    }
}
