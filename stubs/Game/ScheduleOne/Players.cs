// Stand-in for the game's players, HUD screens, character creator and lobby.
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerHealth : MonoBehaviour
    {
        public bool IsAlive = true;
    }

    public class Player : NetworkBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Player> PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();

        // Host setting: the player this game controls.
        public static Player Local { get; set; }

        public string PlayerName = "Player";
        public bool IsArrested;
        public bool IsUnconscious;
        public PlayerHealth Health;
        public bool _hasCompletedIntro = true;

        protected override void Awake()
        {
            if (Health == null) Health = GetComponentInChildren<PlayerHealth>(true);
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
        }

        protected override void OnDestroy()
        {
            PlayerList.Remove(this);
            if (Local == this) Local = null;
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        // Moves the local player (else this object); snapping puts it on the ground.
        public void Teleport(Vector3 position, Quaternion rotation, bool snapToGround)
        {
            var body = Player.Local != null ? Player.Local.transform : transform;
            if (snapToGround) position.y = 0f;
            body.position = position;
            body.rotation = rotation;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public GameObject NotificationPrefab;
        public RectTransform EntryContainer;

        /// <summary>
        /// This stub only writes the title and subtitle to the log and ignores icon, duration and
        /// playSound, while the game's manager shows the notification on screen.
        /// </summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) =>
            Debug.Log($"Notification: {title} - {subtitle}");
    }

    public class HUD : Singleton<HUD>
    {
        public Canvas canvas;
    }

    public class LoadingScreen : Singleton<LoadingScreen>
    {
        public bool IsOpen;
    }

    public class BlackOverlay : Singleton<BlackOverlay>
    {
        public bool isShown;
        public CanvasGroup group;
    }
}

namespace Il2CppScheduleOne.CharacterCreator
{
    public class CharacterCreator : Singleton<CharacterCreator>
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.Networking
{
    public abstract class LobbyService : Il2CppSystem.Object
    {
    }

    public sealed class SteamLobbyService : LobbyService
    {
        public ulong _lobbyID;
    }

    public class Lobby : Singleton<Lobby>
    {
        public LobbyService _lobbyService;

        public bool IsInLobby { get; set; }
        public bool IsHost { get; set; }

        // Host driver: be in this Steam lobby, as its host or as a client (a client is not the server).
        public void JoinSteamLobby(ulong lobbyId, bool asHost)
        {
            _lobbyService = new SteamLobbyService { _lobbyID = lobbyId };
            IsInLobby = true;
            IsHost = asHost;
            InstanceFinder.IsServer = asHost;
        }
    }
}
