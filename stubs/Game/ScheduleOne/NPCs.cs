// Stand-in for the game's NPC classes: identity, data, registry, relations, movement, combat and senses.
using System;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Movement;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;
using UnityEngine.AI;
using AvatarFx = Il2CppScheduleOne.AvatarFramework.Avatar;
using StringList = Il2CppSystem.Collections.Generic.List<string>;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : NetworkBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public EMapRegion Region;
        public string BakedGUID = "";
        public AvatarFx Avatar;
        public VOEmitter VoiceOverEmitter;
        public NPCMovement Movement;
        public NPCBehaviour Behaviour;
        public NPCAwareness Awareness;
        public NPCHealth Health;
        public bool IsConscious = true;
        public Sprite MugshotSprite;
        public NPCRelationData RelationData = new NPCRelationData();
        public NPCAggression AggressionController = new NPCAggression();
        public BaseNPCDataObject _defaultNPCData;

        public NPCData NPCData { get; private set; }
        public bool HasNPCData { get; private set; }
        public Guid GUID { get; private set; }
        public float Aggression => AggressionController.CurrentValue;

        protected override void Awake()
        {
            if (Avatar == null) Avatar = GetComponentInChildren<AvatarFx>(true);
            if (VoiceOverEmitter == null) VoiceOverEmitter = GetComponentInChildren<VOEmitter>(true);
            if (Movement == null) Movement = GetComponentInChildren<NPCMovement>(true);
            if (Behaviour == null) Behaviour = GetComponentInChildren<NPCBehaviour>(true);
            if (Awareness == null) Awareness = GetComponentInChildren<NPCAwareness>(true);
            if (Health == null) Health = GetComponentInChildren<NPCHealth>(true);
            ReadGuid();
        }

        // A spawned NPC takes its identity from its default data.
        public override void OnStartServer()
        {
            if (_defaultNPCData != null) InitializeNPC(_defaultNPCData.GetOriginalData());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeNPC(NPCData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            NPCData = data;
            if (data.BasicInfo != null)
            {
                ID = data.BasicInfo.ID ?? "";
                FirstName = data.BasicInfo.FirstName ?? "";
                LastName = data.BasicInfo.HasLastName ? data.BasicInfo.LastName ?? "" : "";
            }
            if (data.Appearance != null)
            {
                MugshotSprite = data.Appearance.Mugshot;
                if (Avatar != null && data.Appearance.Impostor != null) Avatar.SetImpostorTexture(data.Appearance.Impostor);
            }
            Region = data.Region;
            if (data.Behaviour != null) AggressionController.SetDefaultValue(data.Behaviour.DefaultAggression);
            if (data.Relation != null)
            {
                RelationData.Unlocked = data.Relation.Unlocked;
                RelationData.Connections.Clear();
                var ids = data.Relation.Connections;
                for (var i = 0; ids != null && i < ids.Count; i++)
                {
                    // Only NPCs that exist and live in this NPC's region are kept.
                    var other = NPCManager.GetNPC(ids[i]);
                    if (other != null && other != this && other.Region == Region && !RelationData.Connections.Contains(other))
                        RelationData.Connections.Add(other);
                }
            }
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
            ReadGuid();
            HasNPCData = true;
        }

        private void ReadGuid()
        {
            if (Guid.TryParse(BakedGUID, out var guid)) GUID = guid;
        }

        protected override void OnDestroy() => NPCManager.NPCRegistry.Remove(this);
    }

    public class NPCManager : Singleton<NPCManager>
    {
        public static readonly Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();

        public static NPC GetNPC(string id)
        {
            for (var i = 0; i < NPCRegistry.Count; i++)
            {
                var npc = NPCRegistry[i];
                if (npc != null && string.Equals(npc.ID, id, StringComparison.OrdinalIgnoreCase)) return npc;
            }
            return null;
        }
    }

    // The default aggression and a temporary effect on top of it.
    public sealed class NPCAggression : Il2CppSystem.Object
    {
        public float DefaultValue;
        public float TemporaryOffset;

        public float CurrentValue => Mathf.Clamp01(DefaultValue + TemporaryOffset);
        public void SetDefaultValue(float value) => DefaultValue = value;
    }

    public class NPCHealth : MonoBehaviour
    {
        public bool IsDead;
    }

    public class NPCAwareness : MonoBehaviour
    {
        public VisionCone VisionCone;

        protected override void Awake()
        {
            if (VisionCone == null) VisionCone = GetComponentInChildren<VisionCone>(true);
        }
    }

    // Sees a player within Range metres and FieldOfView degrees around its forward direction.
    public class VisionCone : MonoBehaviour
    {
        public float Range = 20f;
        public float FieldOfView = 120f;

        public bool IsPlayerVisible(Player player)
        {
            if (player == null) return false;
            var toPlayer = player.transform.position - transform.position;
            return toPlayer.magnitude <= Range && Vector3.Angle(transform.forward, toPlayer) <= FieldOfView / 2f;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    public sealed class BasicInfo : Il2CppSystem.Object
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public bool HasLastName;
    }

    public sealed class NPCAppearanceInfo : Il2CppSystem.Object
    {
        public Sprite Mugshot;
        public Texture2D Impostor;
    }

    public sealed class NPCBehaviourInfo : Il2CppSystem.Object
    {
        public float DefaultAggression;
    }

    // Connections are NPC ids; the game keeps those that name an NPC of the same region.
    public sealed class NPCRelationInfo : Il2CppSystem.Object
    {
        public float Delta;
        public bool Unlocked;
        public StringList Connections = new StringList();
    }

    public sealed class NPCData : Il2CppSystem.Object
    {
        public BasicInfo BasicInfo = new BasicInfo();
        public NPCAppearanceInfo Appearance = new NPCAppearanceInfo();
        public NPCBehaviourInfo Behaviour = new NPCBehaviourInfo();
        public NPCRelationInfo Relation = new NPCRelationInfo();
        public EMapRegion Region;
    }

    public class BaseNPCDataObject : ScriptableObject
    {
        public NPCData Data = new NPCData();

        public NPCData GetOriginalData() => Data;
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public sealed class NPCRelationData : Il2CppSystem.Object
    {
        public enum EUnlockType { DirectApproach, Recommendation }

        public bool Unlocked;
        public EUnlockType UnlockType;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new Il2CppSystem.Collections.Generic.List<NPC>();

        public void Unlock(EUnlockType type, bool notify = true)
        {
            Unlocked = true;
            UnlockType = type;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Movement
{
    public class NPCMovement : MonoBehaviour
    {
        public enum WalkResult { Failed, Interrupted, Stopped, Partial, Success }

        public NavMeshAgent _agent;
        public bool _hasDestination;
        public Il2CppSystem.Action<WalkResult> _moveResultCallback;
        private float _successThreshold = 1f;

        public Vector3 CurrentDestination { get; private set; }

        protected override void Awake()
        {
            if (_agent == null) _agent = GetComponent<NavMeshAgent>();
        }

        // A new request restarts the path calculation; an interrupting one replaces the waiting callback. Interrupting
        // while the path is still pending resets the pending walk: its callback is dropped and nobody hears the walk end.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDestination(Vector3 pos, Il2CppSystem.Action<WalkResult> callback = null, bool interruptExistingCallback = true,
            float successThreshold = 1f, float cacheValidTime = 1f)
        {
            if (interruptExistingCallback && _hasDestination && _agent != null && _agent.pathPending) callback = null;
            if (interruptExistingCallback || _moveResultCallback == null) _moveResultCallback = callback;
            CurrentDestination = pos;
            _successThreshold = successThreshold;
            _hasDestination = true;
            if (_agent == null || !_agent.SetDestination(pos)) Finish(WalkResult.Failed);
        }

        // Once the path is in, the walk completes (the NPC arrives) and the callback hears how it went.
        protected override void Update()
        {
            if (!_hasDestination || _agent == null || _agent.pathPending) return;
            // In this stub the NPC is placed at the agent's destination in the same frame its path
            // is ready, so each walk ends at once; in the game the agent moves the NPC there over
            // many frames.
            transform.position = _agent.destination;
            Finish((transform.position - CurrentDestination).magnitude <= _successThreshold ? WalkResult.Success : WalkResult.Partial);
        }

        private void Finish(WalkResult result)
        {
            _hasDestination = false;
            var callback = _moveResultCallback;
            _moveResultCallback = null;
            callback?.Invoke(result);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class NPCBehaviour : MonoBehaviour
    {
        public CombatBehaviour CombatBehaviour;

        protected override void Awake()
        {
            if (CombatBehaviour == null) CombatBehaviour = GetComponentInChildren<CombatBehaviour>(true);
        }
    }

    public class CombatBehaviour : MonoBehaviour
    {
        public AvatarWeapon DefaultWeapon;
        public NetworkObject Target;

        public bool Enabled { get; set; }

        public void SetDefaultWeapon(AvatarWeapon weapon) => DefaultWeapon = weapon;

        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            Target = target;
            Enabled = true;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    public class NPCAction : MonoBehaviour
    {
    }

    public class NPCEvent_StayInBuilding : NPCAction
    {
        public NPCEnterableBuilding Building;
    }
}
