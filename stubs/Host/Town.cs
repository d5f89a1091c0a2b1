// The host stand-in's Main scene (for the game's world): a small fixed town, and the Resources assets the game has.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Avatar.Impostors;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Movement;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.VoiceOver;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace Personnel.Host;

/// <summary>
/// The town: map regions with delivery spots, buildings with doors, seat sets, the police station, vanilla NPCs of
/// each role (two customers sharing one customer data asset, a dealer, a supplier, an officer, a civilian and a
/// story NPC), the local player and the HUD with its notifications.
/// </summary>
internal sealed class Town
{
    private const string Layers = "Avatar/Layers/";
    private const string Accessories = "Avatar/Accessories/";
    private const string Belt = Accessories + "Waist/PoliceBelt/PoliceBelt";

    private static readonly string[] FaceLayers =
        { "Face_Neutral", "Face_Smile", "Face_Frown", "FacialHair_Stubble", "FacialHair_Goatee", "EyeShadow", "Freckles", "Tired", "Scar" };
    private static readonly string[] BodyLayers =
    {
        "Top/TShirt", "Top/ButtonUp", "Top/Hoodie", "Top/PoliceShirt", "Bottom/Jeans", "Bottom/Shorts", "Bottom/Trousers",
        "Bottom/PoliceTrousers", "Tattoos/Arm", "Tattoos/Chest", "Body/Underwear",
    };
    private static readonly string[] AccessoryPaths =
        { "Head/Cap/Cap", "Head/PoliceCap/PoliceCap", "Feet/Sneakers/Sneakers", "Feet/Boots/Boots", "Chest/Vest/Vest", "Face/Glasses/Glasses" };
    private static readonly string[][] PropertyTiers =
    {
        new[] { "calming", "refreshing" }, new[] { "energizing", "munchies" }, new[] { "focused", "euphoric" },
        new[] { "sneaky", "athletic" }, new[] { "glowing", "zombifying" },
    };

    private static Texture2D _defaultImpostor;

    private readonly List<(NPC Npc, NPCData Data)> _npcs = new();
    private readonly Dictionary<string, NPCEnterableBuilding> _buildings = new();
    private Transform _npcRoot;
    private CustomerData _customerData;

    public IReadOnlyList<(NPC Npc, NPCData Data)> Npcs => _npcs;

    /// <summary>The game's assets, loaded by path: weapons, property tiers, avatar layers and accessories (once).</summary>
    internal static void RegisterAssets()
    {
        if (_defaultImpostor != null) return;
        _defaultImpostor = new Texture2D(128, 256) { name = "Impostor_Default" };
        foreach (var weapon in new[] { "Baton", "BrokenBottle", "Knife", "M1911", "M1911_Gold", "PumpShotgun", "Revolver", "Taser" })
            Asset("Avatar/Equippables/" + weapon).AddComponent<AvatarWeapon>();
        for (var tier = 0; tier < PropertyTiers.Length; tier++)
            foreach (var id in PropertyTiers[tier])
            {
                var effect = ScriptableObject.CreateInstance<Effect>();
                effect.ID = effect.name = id;
                Resources.Register($"Properties/Tier{tier + 1}/{id}", effect);
            }
        foreach (var layer in FaceLayers.Select(l => "Face/" + l).Concat(BodyLayers))
            Resources.Register(Layers + layer, new Texture2D(512, 512) { name = layer.Substring(layer.LastIndexOf('/') + 1) });
        foreach (var path in AccessoryPaths) Asset(Accessories + path).AddComponent<AvatarAttachment>();
        var belt = Asset(Belt);
        belt.AddComponent<AvatarAttachment>();
        belt.AddComponent<PoliceBelt>();
    }

    // A prefab: registered before its components are added, so it never wakes.
    private static GameObject Asset(string path)
    {
        var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        Resources.Register(path, go);
        return go;
    }

    /// <summary>Builds the town into the active scene.</summary>
    internal static Town Build()
    {
        var town = new Town();
        town.BuildMap();
        town.BuildNpcs();
        BuildPlayer();
        BuildHud();
        return town;
    }

    /// <summary>What the game does once the save's data is read: every vanilla NPC gets its data.</summary>
    internal void InitializeNpcs()
    {
        foreach (var (npc, data) in _npcs) Runner.Call(() => npc.InitializeNPC(data));
    }

    private static GameObject Child(Transform parent, string name, Vector3 local = default)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    private void BuildMap()
    {
        new GameObject("@NPCManager").AddComponent<NPCManager>();
        var map = new GameObject("Map").AddComponent<Map>();
        map.Regions = new[]
        {
            Region(map.transform, EMapRegion.Northtown, new Rect(-100f, 0f, 100f, 100f)),
            Region(map.transform, EMapRegion.Downtown, new Rect(0f, 0f, 100f, 100f)),
            Region(map.transform, EMapRegion.Westville, new Rect(-100f, -100f, 100f, 100f)),
        };
        Building(map.transform, "Motel", new Vector3(-40f, 0f, 30f), 1);
        SeatSet(Building(map.transform, "Bar", new Vector3(40f, 0f, 30f), 2).transform, "Seats", 3);
        Building(map.transform, "Warehouse", new Vector3(-60f, 0f, -60f), 2);
        SeatSet(Child(map.transform, "Park", new Vector3(-50f, 0f, -30f)).transform, "Benches", 2);
        var station = Building(map.transform, "Police Station", new Vector3(70f, 0f, 70f), 1).gameObject.AddComponent<PoliceStation>();
        station.SpawnPoint = Child(station.transform, "SpawnPoint", new Vector3(0f, 0f, -8f)).transform;
        map.PoliceStation = station;
    }

    private static MapRegionData Region(Transform map, EMapRegion region, Rect area)
    {
        var folder = Child(map, region.ToString(), new Vector3(area.center.x, 0f, area.center.y));
        var spot = Child(folder.transform, "DeliveryLocation_" + region, new Vector3(10f, 0f, 10f)).AddComponent<DeliveryLocation>();
        spot.CustomerStandPoint = Child(spot.transform, "CustomerStandPoint", new Vector3(0f, 0f, 1.5f)).transform;
        return new MapRegionData { Region = region, Area = area, RegionDeliveryLocations = new[] { spot } };
    }

    private NPCEnterableBuilding Building(Transform map, string name, Vector3 at, int doors)
    {
        var building = Child(map, name, at).AddComponent<NPCEnterableBuilding>();
        building.BuildingName = name;
        var list = new StaticDoor[doors];
        for (var i = 0; i < doors; i++)
        {
            list[i] = Child(building.transform, "Door" + i, new Vector3(i * 4f, 0f, -5f)).AddComponent<StaticDoor>();
            list[i].AccessPoint = Child(list[i].transform, "AccessPoint", new Vector3(0f, 0f, -1.5f)).transform;
        }
        building.Doors = list;
        _buildings[name] = building;
        return building;
    }

    private static void SeatSet(Transform parent, string name, int count)
    {
        var set = Child(parent, name, new Vector3(0f, 0f, 3f)).AddComponent<AvatarSeatSet>();
        var seats = new AvatarSeat[count];
        for (var i = 0; i < count; i++)
        {
            seats[i] = Child(set.transform, "Seat" + i, new Vector3(i * 1f, 0f, 0f)).AddComponent<AvatarSeat>();
            seats[i].AccessPoint = Child(seats[i].transform, "AccessPoint", new Vector3(0f, 0f, 1f)).transform;
        }
        set.Seats = seats;
    }

    private void BuildNpcs()
    {
        _npcRoot = new GameObject("NPCs").transform;
        _customerData = CustomerAsset();
        Action<NPC, NPCData> customer = (npc, _) => npc.gameObject.AddComponent<Customer>().customerData = _customerData;
        // Connections name NPCs built earlier (the game keeps those of the same region).
        Npc<NPC>("mia_kowalski", "Mia", "Kowalski", EMapRegion.Northtown, new Vector3(-35f, 0f, 40f), "Motel", 1.15f,
            Look(1f, new[] { "Face_Smile", "Freckles" }, new[] { "Top/ButtonUp", "Bottom/Jeans" }, "Feet/Sneakers/Sneakers"), customer);
        Npc<NPC>("kyle_cooley", "Kyle", "Cooley", EMapRegion.Northtown, new Vector3(-30f, 0f, 20f), "Motel", 0.95f,
            Look(0f, new[] { "Face_Neutral", "FacialHair_Stubble", "Tired" }, new[] { "Top/Hoodie", "Bottom/Jeans" },
                "Head/Cap/Cap", "Feet/Sneakers/Sneakers"), customer, "mia_kowalski");
        Npc<Dealer>("benji_coleman", "Benji", "Coleman", EMapRegion.Downtown, new Vector3(20f, 0f, 40f), "Bar", 0.9f,
            Look(0f, new[] { "Face_Frown", "FacialHair_Goatee" }, new[] { "Top/TShirt", "Bottom/Trousers", "Tattoos/Arm" },
                "Chest/Vest/Vest", "Feet/Boots/Boots"),
            (dealer, _) => { dealer.DealerData.SalesCutPercentage = 0.2f; dealer.DealerData.SigningFee = 500f; });
        Npc<Supplier>("albert_hoover", "Albert", "Hoover", EMapRegion.Westville, new Vector3(-60f, 0f, -40f), "Warehouse", 0.85f,
            Look(0f, new[] { "Face_Neutral", "FacialHair_Stubble", "Scar" }, new[] { "Top/ButtonUp", "Bottom/Trousers" }, "Face/Glasses/Glasses"),
            (supplier, _) => { supplier.SupplierData.MinimumDeaddropOrderLimit = 100f; supplier.SupplierData.MaximumDeaddropOrderLimit = 1000f; });
        Npc<PoliceOfficer>("officer_smith", "Officer", "Smith", EMapRegion.Downtown, new Vector3(65f, 0f, 60f), "Police Station", 1f,
            Look(0f, new[] { "Face_Neutral" }, new[] { "Top/PoliceShirt", "Bottom/PoliceTrousers" },
                "Head/PoliceCap/PoliceCap", "Feet/Boots/Boots", "Waist/PoliceBelt/PoliceBelt"),
            (officer, data) =>
            {
                officer._defaultNPCData = ScriptableObject.CreateInstance<BaseNPCDataObject>();
                officer._defaultNPCData.name = "NPCData_officer_smith";
                officer._defaultNPCData.Data = data;
            });
        Npc<NPC>("lucy_park", "Lucy", "Park", EMapRegion.Downtown, new Vector3(30f, 0f, 10f), "Bar", 1.1f,
            Look(1f, new[] { "Face_Smile", "EyeShadow" }, new[] { "Top/TShirt", "Bottom/Shorts" }, "Feet/Sneakers/Sneakers"));
        Npc<NPC>("ming", "Ming", "", EMapRegion.Northtown, new Vector3(-20f, 0f, 60f), "Motel", 1.05f,
            Look(0f, new[] { "Face_Neutral" }, new[] { "Top/ButtonUp", "Bottom/Trousers" }));
    }

    // The customer data asset several customers share, with every value and a taste for a few drug types.
    private static CustomerData CustomerAsset()
    {
        var data = ScriptableObject.CreateInstance<CustomerData>();
        data.name = "CustomerData_Northtown";
        data.MinWeeklySpend = 150f;
        data.MaxWeeklySpend = 400f;
        data.MinOrdersPerWeek = 1;
        data.MaxOrdersPerWeek = 3;
        data.PreferredOrderDay = EDay.Friday;
        data.OrderTime = 1830;
        data.Standards = ECustomerStandard.Low;
        data.CanBeDirectlyApproached = true;
        data.GuaranteeFirstSampleSuccess = false;
        data.MinMutualRelationRequirement = 0.5f;
        data.MaxMutualRelationRequirement = 2.5f;
        data.CallPoliceChance = 0.15f;
        data.BaseAddiction = 0.1f;
        data.DependenceMultiplier = 1.1f;
        foreach (var (drug, affinity) in new[] { (EDrugType.Marijuana, 0.6f), (EDrugType.Methamphetamine, -0.3f), (EDrugType.Cocaine, 0.1f) })
            data.DefaultAffinityData.ProductAffinities.Add(new ProductTypeAffinity { DrugType = drug, Affinity = affinity });
        foreach (var effect in Resources.LoadAll<Effect>("Properties"))
            if (effect.ID is "calming" or "energizing") data.PreferredProperties.Add(effect);
        return data;
    }

    private static AvatarSettings Look(float gender, string[] face, string[] body, params string[] accessories)
    {
        var look = ScriptableObject.CreateInstance<AvatarSettings>();
        look.Gender = gender;
        look.SkinColor = new Color(0.78f, 0.6f, 0.48f);
        look.HairColor = new Color(0.25f, 0.18f, 0.1f);
        foreach (var layer in face)
            look.FaceLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = Layers + "Face/" + layer, layerTint = new Color(0.1f, 0.08f, 0.06f) });
        foreach (var layer in body)
            look.BodyLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = Layers + layer, layerTint = Color.white });
        foreach (var path in accessories)
            look.AccessorySettings.Add(new AvatarSettings.AccessorySetting { path = Accessories + path, color = Color.white });
        return look;
    }

    // An NPC is built inactive and woken once whole; role adds what its role needs before that.
    private void Npc<T>(string id, string first, string last, EMapRegion region, Vector3 at, string building, float pitch,
        AvatarSettings look, Action<T, NPCData> role = null, params string[] connections) where T : NPC
    {
        var root = Child(_npcRoot, last.Length > 0 ? first + last : first, at);
        root.SetActive(false);
        var network = root.AddComponent<NetworkObject>();
        network._SceneId_k__BackingField = (ulong)(1000 + _npcs.Count);
        var npc = root.AddComponent<T>();
        (npc.ID, npc.FirstName, npc.LastName, npc.Region) = (id, first, last, region); // the scene's baked identity
        npc.BakedGUID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(id))).ToString();
        root.AddComponent<NavMeshAgent>();
        root.AddComponent<NPCMovement>();
        root.AddComponent<NPCHealth>();
        BuildAvatar(root.transform, look);

        var voice = Child(root.transform, "VoiceEmitter").AddComponent<VOEmitter>();
        voice._currentDatabase = ScriptableObject.CreateInstance<VODatabase>();
        voice._currentDatabase.name = "VO_" + first;
        voice._defaultPitch = pitch;
        var behaviour = Child(root.transform, "Behaviour");
        behaviour.AddComponent<NPCBehaviour>();
        Child(behaviour.transform, "CombatBehaviour").AddComponent<CombatBehaviour>();
        var awareness = Child(root.transform, "Awareness");
        awareness.AddComponent<NPCAwareness>();
        Child(awareness.transform, "VisionCone", new Vector3(0f, 1.7f, 0f)).AddComponent<VisionCone>();
        var schedule = Child(root.transform, "Schedule");
        Child(schedule.transform, "WalkAround").AddComponent<NPCAction>();
        Child(schedule.transform, "StayInBuilding").AddComponent<NPCEvent_StayInBuilding>().Building = _buildings[building];

        var data = new NPCData { Region = region };
        data.BasicInfo.ID = id;
        data.BasicInfo.FirstName = first;
        data.BasicInfo.LastName = last;
        data.BasicInfo.HasLastName = last.Length > 0;
        data.Appearance.Impostor = new Texture2D(128, 256) { name = "Impostor_" + id };
        data.Behaviour.DefaultAggression = 0.1f;
        data.Relation.Delta = connections.Length > 0 ? 0f : 1.5f;
        data.Relation.Unlocked = connections.Length == 0;
        foreach (var other in connections) data.Relation.Connections.Add(other);
        role?.Invoke(npc, data);
        root.SetActive(true);
        _npcs.Add((npc, data));
    }

    // Body container with bones and meshes, the far-view impostor, the animator and the worn look.
    private static void BuildAvatar(Transform npc, AvatarSettings look)
    {
        var go = Child(npc, "Avatar");
        var avatar = go.AddComponent<Avatar>();
        go.AddComponent<AvatarEffects>();
        var anchors = go.AddComponent<AttachmentAnchorProvider>();
        avatar.Animation = go.AddComponent<AvatarAnimation>();
        avatar.Animation._animator = go.AddComponent<Animator>();
        avatar._attachmentAnchorProvider = anchors;

        var body = Child(go.transform, "BodyContainer").transform;
        avatar.BodyContainer = body;
        avatar.HipBone = Child(body, "Hips", new Vector3(0f, 1f, 0f)).transform;
        avatar.LowestSpine = Child(avatar.HipBone, "LowestSpine", new Vector3(0f, 0.1f, 0f)).transform;
        anchors.LowerSpine = Child(avatar.LowestSpine, "LowerSpine", new Vector3(0f, 0.15f, 0f)).transform;
        avatar.MiddleSpine = Child(anchors.LowerSpine, "MiddleSpine", new Vector3(0f, 0.2f, 0f)).transform;
        anchors.Head = Child(avatar.MiddleSpine, "Head", new Vector3(0f, 0.4f, 0f)).transform;
        avatar.LeftShoulder = Child(avatar.MiddleSpine, "LeftShoulder", new Vector3(-0.2f, 0.25f, 0f)).transform;
        avatar.RightShoulder = Child(avatar.MiddleSpine, "RightShoulder", new Vector3(0.2f, 0.25f, 0f)).transform;
        anchors.LeftFoot = Child(avatar.HipBone, "LeftFoot", new Vector3(-0.1f, -0.95f, 0f)).transform;
        anchors.RightFoot = Child(avatar.HipBone, "RightFoot", new Vector3(0.1f, -0.95f, 0f)).transform;
        avatar.Appearance = new AvatarAppearance
        {
            _faceMesh = Child(anchors.Head, "FaceMesh").AddComponent<SkinnedMeshRenderer>(),
            _bodyMeshes = new[] { "Torso", "Arms", "Legs" }.Select(part => Child(body, part + "Mesh").AddComponent<SkinnedMeshRenderer>()).ToArray(),
        };

        var impostor = Child(go.transform, "Impostor").AddComponent<AvatarImpostor>();
        impostor._defaultImpostorTexture = impostor.Texture = _defaultImpostor;
        impostor.gameObject.SetActive(false);
        avatar._impostor = impostor;
        avatar.LoadAvatarSettings(look);
        Object.Destroy(look);
    }

    private static void BuildPlayer()
    {
        var go = new GameObject("Player_Local");
        go.SetActive(false);
        go.transform.position = new Vector3(10f, 0f, 10f);
        go.AddComponent<NetworkObject>();
        go.AddComponent<PlayerHealth>();
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerMovement>();
        go.SetActive(true);
        Player.Local = player;
    }

    private static void BuildHud()
    {
        var hud = new GameObject("HUD");
        var canvas = hud.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = hud.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        hud.AddComponent<HUD>().canvas = canvas;

        var notifications = Child(hud.transform, "Notifications").AddComponent<NotificationsManager>();
        var entries = Child(notifications.transform, "Entries").AddComponent<RectTransform>();
        entries.anchorMin = entries.anchorMax = entries.pivot = new Vector2(1f, 0f);
        entries.anchoredPosition = new Vector2(-20f, 20f);
        entries.sizeDelta = new Vector2(420f, 0f);
        var layout = entries.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(4, 4, 4, 4);
        layout.spacing = 6f;
        layout.childAlignment = TextAnchor.LowerRight;
        layout.childForceExpandHeight = false;
        entries.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        notifications.EntryContainer = entries;
        notifications.NotificationPrefab = NotificationPrefab();

        new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        var overlay = new GameObject("BlackOverlay").AddComponent<BlackOverlay>();
        overlay.group = overlay.gameObject.AddComponent<CanvasGroup>();
        overlay.group.alpha = 0f;
        new GameObject("CharacterCreator").AddComponent<CharacterCreator>();
    }

    // One notification entry: an icon, a title and a subtitle in a Container, sized by a layout element.
    private static GameObject NotificationPrefab()
    {
        var root = Asset("UI/HUD/Notification");
        root.AddComponent<LayoutElement>().preferredHeight = 70f;
        ((RectTransform)root.transform).sizeDelta = new Vector2(420f, 70f);
        var container = Child(root.transform, "Container").AddComponent<RectTransform>();
        container.anchorMin = Vector2.zero;
        container.anchorMax = Vector2.one;
        container.sizeDelta = Vector2.zero;
        container.anchoredPosition = new Vector2(30f, 0f);
        var icon = Child(container, "AppIcon").AddComponent<RectTransform>();
        icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
        icon.sizeDelta = new Vector2(50f, 50f);
        icon.anchoredPosition = new Vector2(30f, 0f);
        Text(container, "Title", new Vector2(0f, 0.5f), Vector2.one, 22f);
        Text(container, "Subtitle", Vector2.zero, new Vector2(1f, 0.5f), 18f);
        return root;
    }

    private static void Text(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, float size)
    {
        var text = Child(parent, name).AddComponent<TextMeshProUGUI>();
        text.fontSize = size;
        text.enableWordWrapping = false;
        var rect = text.rectTransform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = Vector2.zero;
        rect.offsetMin = new Vector2(70f, 0f);
    }
}
