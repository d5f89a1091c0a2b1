/*
 * Holds one NPC definition: its identity, its origin and optional role blocks; only Appearance and
 * Extensions are initialized, so every other block is null until set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Personnel.Model
{
    public sealed class NpcDef
    {
        public string Id;
        public string DisplayName;
        public string Source;
        public string PackDir;
        /// <summary>
        /// When set, the police roster uses SaveId instead of Id as the NPC's game id and GUID
        /// seed.
        /// </summary>
        public string SaveId;
        public string Replaces;
        public NpcVoice Voice;
        public NpcAppearance Appearance = new NpcAppearance();
        public NpcBehavior Behavior;
        public NpcSpawn Spawn;
        public NpcContact Contact;
        public NpcRelationships Relationships;
        public NpcCustomer Customer;
        public NpcDealer Dealer;
        public NpcSupplier Supplier;
        /// <summary>
        /// A non-null Police block is what makes the roster build an extra officer.
        /// </summary>
        public NpcPolice Police;
        public string PortraitPath;
        public NpcLines Lines;
        public NpcInventory Inventory;
        public List<NpcScheduleAction> Schedule;
        public IReadOnlyDictionary<string, string> Extensions = new Dictionary<string, string>();

        // A stable handle for logs: the source prefixes the id, so two
        // addons that pick the same one stay distinguishable.
        public string Key { get { return (Source ?? "?") + "/" + (Id ?? "?"); } }
    }
}
