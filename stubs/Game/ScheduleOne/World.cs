// Stand-in for the game's world: the map and its regions, buildings and doors, the police, voices.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using GameMap = Il2CppScheduleOne.Map.Map;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public sealed class MapRegionData : Il2CppSystem.Object
    {
        public EMapRegion Region;
        // The region's extent on the ground: x is world x, y is world z.
        public Rect Area;
        public Il2CppReferenceArray<DeliveryLocation> RegionDeliveryLocations = new DeliveryLocation[0];
    }

    public class Map : Singleton<Map>
    {
        public PoliceStation PoliceStation;
        public Il2CppReferenceArray<MapRegionData> Regions = new MapRegionData[0];

        public MapRegionData GetRegionData(EMapRegion region)
        {
            foreach (var data in Regions)
                if (data != null && data.Region == region) return data;
            return null;
        }

        // The region whose area holds the point, else the one whose area centre is nearest.
        public EMapRegion GetRegionFromPosition(Vector3 position)
        {
            var point = new Vector2(position.x, position.z);
            MapRegionData nearest = null;
            var best = float.MaxValue;
            foreach (var data in Regions)
            {
                if (data == null) continue;
                if (data.Area.Contains(point)) return data.Region;
                var d = data.Area.center - point;
                if (d.x * d.x + d.y * d.y < best) { best = d.x * d.x + d.y * d.y; nearest = data; }
            }
            return nearest?.Region ?? EMapRegion.Northtown;
        }
    }

    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName = "";
        public Il2CppReferenceArray<StaticDoor> Doors = new StaticDoor[0];
    }
}

namespace Il2CppScheduleOne.Doors
{
    public class StaticDoor : MonoBehaviour
    {
        public Transform AccessPoint;
    }
}

namespace Il2CppScheduleOne.Law
{
    public class PoliceStation : MonoBehaviour
    {
        public Transform SpawnPoint;
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceBelt : MonoBehaviour
    {
    }

    public class PoliceOfficer : NPC
    {
        public static readonly Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();

        public PoliceBelt _PoliceBelt_k__BackingField;

        public PoliceBelt PoliceBelt => _PoliceBelt_k__BackingField;

        protected override void Awake()
        {
            base.Awake();
            if (_PoliceBelt_k__BackingField == null) _PoliceBelt_k__BackingField = GetComponentInChildren<PoliceBelt>(true);
            if (!Officers.Contains(this)) Officers.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Officers.Remove(this);
        }

        // Off duty: the officer goes into the police station and is switched off there.
        public void Deactivate()
        {
            var station = GameMap.InstanceExists ? GameMap.Instance.PoliceStation : null;
            if (station != null) transform.position = station.transform.position;
            gameObject.SetActive(false);
        }
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public class VODatabase : ScriptableObject
    {
    }

    public class VOEmitter : MonoBehaviour
    {
        public VODatabase _currentDatabase;
        public float _defaultPitch = 1f;

        public void SetDatabase(VODatabase database, bool writeDefault = true) => _currentDatabase = database;
        public void SetDefaultPitch(float pitch) => _defaultPitch = pitch;
    }
}
