// Stand-in for the game's own assembly (global namespace): the managers, players,
// enemies, valuables, extraction points, items and menu pieces the plug-in reads and patches.
// Plain behaviour only: fields hold state, methods do what their call plainly does (Hurt lowers
// health, ChangeLevel loads the next level, TesterUpgradeCommandRPC moves an upgrade...). The
// small world they live in is built by GameStandIn (Game.World.cs), which also dumps it as text.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

// ====================================================================== helpers

/// <summary>Answers computed from the world: players, master client, run level.</summary>
public static class SemiFunc
{
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.all.Where(p => p != null).ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;
    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : null;
    public static PlayerAvatar PlayerGetLocal() => PlayerAvatar.all.FirstOrDefault(p => p != null && p.isLocal);
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) => PlayerAvatar.all.FirstOrDefault(p => p != null && p.steamID == steamID);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) => PlayerAvatar.all.FirstOrDefault(p => p != null && p.photonView != null && p.photonView.ViewID == photonID);

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode != 0;
    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() { var rm = RunManager.instance; return rm != null && rm.levelCurrent != null && rm.levels.Contains(rm.levelCurrent); }
    public static bool RunIsArena() { var rm = RunManager.instance; return rm != null && IsLevelArena(rm.levelCurrent); }
    public static bool IsLevelShop(Level level) { var rm = RunManager.instance; return rm != null && level != null && rm.levelShop.Contains(level); }
    public static bool IsLevelArena(Level level) { var rm = RunManager.instance; return rm != null && level != null && rm.levelArena.Contains(level); }
    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsOfType<LevelPoint>().ToList();
}

/// <summary>A prefab reference: a Resources path and the prefab it loads.</summary>
public class PrefabRef
{
    readonly GameObject prefab;
    internal PrefabRef(string resourcePath, GameObject prefab) { ResourcePath = resourcePath; this.prefab = prefab; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath) ?? prefab;
    public string PrefabName => ResourcePath == null ? null : ResourcePath.Substring(ResourcePath.LastIndexOf('/') + 1);
    public string ResourcePath { get; }
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class Level : ScriptableObject { public List<LevelValuables> ValuablePresets = new List<LevelValuables>(); }

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public class Value : ScriptableObject { public float valueMin, valueMax; }
public class Item : ScriptableObject { public string itemName, itemNameLocalized; public PrefabRef prefab; }
public class EnemySetup : ScriptableObject { public List<PrefabRef> spawnObjects = new List<PrefabRef>(); }

// ====================================================================== managers

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Friends, Public }
    public static GameManager instance;
    /// <summary>0 = single player, 1 = networked.</summary>
    public int gameMode;
    public int maxPlayers = 6, maxPlayersPhoton = 20;
    internal LobbyTypes lobbyType = LobbyTypes.Private;
    void Awake() { instance = this; }
    public void SetMaxPlayers(int amount) { maxPlayers = amount; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Main, Start }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    internal float startTimer; // stand-in only
    void Awake() { instance = this; }

    /// <summary>A level that has just loaded starts (the truck's intro) for a moment before play.</summary>
    internal void LevelStarted() { currentState = gameState.Start; startTimer = 0.5f; } // stand-in only
    void Update() { if (currentState == gameState.Start && (startTimer -= Time.deltaTime) <= 0f) currentState = gameState.Main; }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    void Awake() { instance = this; PhotonNetwork.MasterClientSwitched += OnMasterClientSwitched; }
    void OnDestroy() { PhotonNetwork.MasterClientSwitched -= OnMasterClientSwitched; }

    /// <summary>Takes the player out of the room and removes their avatar.</summary>
    public void KickPlayer(Player player)
    {
        if (player == null || PhotonNetwork.CurrentRoom == null) return;
        var avatar = SemiFunc.PlayerGetAll().FirstOrDefault(p => p.photonView != null && p.photonView.OwnerActorNr == player.ActorNumber);
        PhotonNetwork.CurrentRoom.RemovePlayer(player);
        GameStandIn.Log("Kicked " + player.NickName + " (actor " + player.ActorNumber + ").");
        if (avatar != null) GameStandIn.RemoveAvatar(avatar);
    }

    /// <summary>Stand-in only: a player without a process joins the room mid-run and spawns.</summary>
    public void PlayerJoin(string nickName) { GameStandIn.AddLatePlayer(nickName); } // stand-in only

    /// <summary>The host is gone: the game leaves the room for the main menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched(Player _newMasterClient)
    {
        GameStandIn.Log("Master client switched to " + (_newMasterClient != null ? _newMasterClient.NickName : "nobody") + " - the host left, leaving the room.");
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Steamworks.Data.Lobby currentLobby;
    void Awake() { instance = this; }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableSmall, enemyValuableMedium, enemyValuableBig;
    void Awake() { instance = this; }
}

public class DebugCommandHandler : MonoBehaviour
{
    public static DebugCommandHandler instance;
    public bool godMode;
    internal bool infiniteEnergy;
    void Awake() { instance = this; }

    /// <summary>Runs a console command: upgrade, levelnum, cash, godmode, energy, health.</summary>
    public bool Execute(string command, bool fromChat)
    {
        var parts = (command ?? "").Trim().TrimStart('/').Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        var local = SemiFunc.PlayerGetLocal();
        int n = 0;
        bool hasN = parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out n);
        switch (parts[0].ToLowerInvariant())
        {
            case "upgrade":
                if (parts.Length < 3 || !hasN || local == null || PunManager.instance == null) return false;
                if (!PunManager.UpgradeMethods.ContainsKey(parts[1])) return false;
                if (SemiFunc.IsMultiplayer() && PunManager.instance.photonView != null)
                    PunManager.instance.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, local.steamID, parts[1], n);
                else PunManager.instance.TesterUpgradeCommandRPC(local.steamID, parts[1], n);
                return true;
            case "levelnum":
                if (!hasN || n < 1 || RunManager.instance == null) return false;
                RunManager.instance.levelsCompleted = n - 1;
                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                return true;
            case "cash":
                if (!hasN || StatsManager.instance == null) return false;
                StatsManager.instance.runStats["currency"] = n;
                return true;
            case "godmode":
                godMode = !godMode;
                if (local != null && local.playerHealth != null) local.playerHealth.godMode = godMode;
                return true;
            case "energy":
                infiniteEnergy = !infiniteEnergy;
                return true;
            case "health":
                if (!hasN || local == null || local.playerHealth == null) return false;
                local.playerHealth.health = Mathf.Clamp(n, 1, local.playerHealth.maxHealth);
                return true;
        }
        return false;
    }
}

public class DebugConsoleUI : MonoBehaviour
{
    public static DebugConsoleUI instance;
    internal string responseText = "";
    internal float responseTimer;
    void Awake() { instance = this; }
    void Update() { if (responseTimer > 0f && (responseTimer -= Time.deltaTime) <= 0f) responseText = ""; }

    /// <summary>Shows a console line (printed, since nothing renders).</summary>
    public void SetResponseText(string message, Color color, float time)
    {
        responseText = message ?? "";
        responseTimer = time;
        System.Console.WriteLine("[Screen] " + responseText);
    }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    internal float disableAimingTimer, disableMovementTimer, disableControlsTimer;
    internal List<InputKey> controlsExcept = new List<InputKey>();
    readonly Dictionary<InputKey, bool> heldLastFrame = new Dictionary<InputKey, bool>();

    void Awake() { instance = this; }

    void Update()
    {
        float dt = Time.deltaTime;
        disableAimingTimer = Mathf.Max(0f, disableAimingTimer - dt);
        disableMovementTimer = Mathf.Max(0f, disableMovementTimer - dt);
        disableControlsTimer = Mathf.Max(0f, disableControlsTimer - dt);
    }

    void LateUpdate() { foreach (InputKey k in System.Enum.GetValues(typeof(InputKey))) heldLastFrame[k] = Raw(k, c => c.isPressed); }

    static Key[] KeysOf(InputKey key)
    {
        switch (key)
        {
            case InputKey.Jump: return new[] { Key.Space };
            case InputKey.Sprint: return new[] { Key.LeftShift };
            case InputKey.Crouch: return new[] { Key.LeftCtrl };
            case InputKey.Forward: return new[] { Key.W };
            case InputKey.Backward: return new[] { Key.S };
            default: return new[] { Key.W, Key.A, Key.S, Key.D };
        }
    }

    static bool Raw(InputKey key, System.Func<UnityEngine.InputSystem.Controls.KeyControl, bool> test)
    {
        var kb = Keyboard.current;
        return kb != null && KeysOf(key).Any(k => kb[k] != null && test(kb[k]));
    }

    bool Allowed(InputKey key)
    {
        bool movement = key == InputKey.Movement || key == InputKey.Forward || key == InputKey.Backward;
        if (movement && disableMovementTimer > 0f) return false;
        return disableControlsTimer <= 0f || controlsExcept.Contains(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => Allowed(key) && Raw(key, c => c.wasPressedThisFrame);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => Allowed(key) && Raw(key, c => c.isPressed);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => Allowed(key) && heldLastFrame.TryGetValue(key, out bool was) && was && !Raw(key, c => c.isPressed);

    /// <summary>WASD as a stick: x right, y forward.</summary>
    public Vector2 GetMovement()
    {
        var kb = Keyboard.current;
        if (kb == null || !Allowed(InputKey.Movement)) return Vector2.zero;
        float x = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
        float y = (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f);
        return new Vector2(x, y);
    }

    public void DisableAiming(float time) { disableAimingTimer = Mathf.Max(disableAimingTimer, time); }
    public void DisableMovement(float time) { disableMovementTimer = Mathf.Max(disableMovementTimer, time); }
    public void DisableControlsExcept(float time, List<InputKey> exceptInputs)
    {
        disableControlsTimer = Mathf.Max(disableControlsTimer, time);
        controlsExcept = exceptInputs != null ? new List<InputKey>(exceptInputs) : new List<InputKey>();
    }
}

public enum InputKey { Jump, Sprint, Movement, Crouch, Forward, Backward }

// ====================================================================== run, stats, upgrades

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu }
    public static RunManager instance;
    public Level levelCurrent, debugLevel, previousRunLevel;
    public Level levelLobby, levelLobbyMenu, levelMainMenu, levelRecording, levelSplashScreen, levelTutorial;
    public List<Level> levels = new List<Level>(), levelShop = new List<Level>(), levelArena = new List<Level>();
    public bool restarting;
    public DefaultPool multiplayerPool;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();
    /// <summary>Run levels finished so far; the next run level is levels[levelsCompleted % count].</summary>
    internal int levelsCompleted;

    void Awake() { instance = this; multiplayerPool = PhotonNetwork.PrefabPool; }

    /// <summary>Picks the next level and loads it on the next frame: debugLevel when set (but an arena it
    /// names is not entered again on leaving it), else the lobby menu for LobbyMenu, else the next in the
    /// run (lobby -> run level -> shop -> lobby; the arena goes to the lobby menu, a failed level to the
    /// arena).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        bool wasRunLevel = levelCurrent != null && levels.Contains(levelCurrent), wasArena = SemiFunc.IsLevelArena(levelCurrent);
        if (_completedLevel && wasRunLevel) levelsCompleted++;
        Level next;
        if (debugLevel != null && !(wasArena && debugLevel == levelCurrent)) next = debugLevel;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) next = levelLobbyMenu;
        else if (_changeLevelType == ChangeLevelType.RunLevel) next = NextRunLevel();
        else if (wasArena) next = levelLobbyMenu;
        else if (_levelFailed) next = levelArena.Count > 0 ? levelArena[0] : levelLobbyMenu;
        else if (levelCurrent == levelLobbyMenu) next = levelLobby;
        else if (levelCurrent == levelLobby) next = NextRunLevel();
        else if (wasRunLevel) next = levelShop.Count > 0 ? levelShop[0] : levelLobby;
        else next = levelLobby;
        if (wasRunLevel) previousRunLevel = levelCurrent;
        GameStandIn.Log("Changing level: " + (levelCurrent != null ? levelCurrent.name : "-") + " -> " + (next != null ? next.name : "-")
            + " (completed=" + _completedLevel + ", failed=" + _levelFailed + ", " + _changeLevelType + ").");
        levelCurrent = next;
        restarting = true;
    }

    Level NextRunLevel() => levels.Count == 0 ? levelLobby : levels[levelsCompleted % levels.Count];

    void Update()
    {
        if (!restarting) return;
        GameStandIn.GenerateLevel(levelCurrent);
        restarting = false;
        if (GameDirector.instance != null) GameDirector.instance.LevelStarted();
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes> { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Friends };
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> playerUpgradeRange;
    /// <summary>The run's figures (level, currency in $K, totalHaul); read and written by src/Wealth.cs.</summary>
    public Dictionary<string, int> runStats;
    internal string saveFileCurrent = "SAVE - LanviVan";

    /// <summary>Stand-in only: the folder saves go to (default: the BepInEx sandbox's saves/).</summary>
    public static string SaveFolder { get; set; } // stand-in only

    void Awake()
    {
        instance = this;
        runStats = Dict("runStats");
        foreach (var token in PunManager.UpgradeMethods.Keys) Dict("playerUpgrade" + token);
        playerUpgradeRange = Dict("playerUpgradeRange");
        Dict("playerHealth");
        RunStartStats();
    }

    Dictionary<string, int> Dict(string key)
    {
        if (!dictionaryOfDictionaries.TryGetValue(key, out var d)) dictionaryOfDictionaries[key] = d = new Dictionary<string, int>();
        return d;
    }

    internal static string Folder => SaveFolder ?? System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "saves");
    internal string SavePath => System.IO.Path.Combine(Folder, saveFileCurrent + ".txt");

    /// <summary>Adds a player with every upgrade at 0 (stand-in world builder).</summary>
    internal void PlayerAdd(string steamID, int health)
    {
        foreach (var kv in dictionaryOfDictionaries)
            if (kv.Key.StartsWith("playerUpgrade") && !kv.Value.ContainsKey(steamID)) kv.Value[steamID] = 0;
        Dict("playerHealth")[steamID] = health;
    }

    /// <summary>A new run: level 1, no money, upgrades back to 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        runStats["level"] = 1;
        runStats["currency"] = 0;
        runStats["totalHaul"] = 0;
        foreach (var kv in dictionaryOfDictionaries)
            if (kv.Key.StartsWith("playerUpgrade")) foreach (var id in kv.Value.Keys.ToList()) kv.Value[id] = 0;
    }

    /// <summary>Writes every dictionary to the save file, when this lobby type may save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave()
    {
        var gm = GameManager.instance;
        if (gm != null && gm.gameMode != 0 && !savedLobbyTypes.Contains(gm.lobbyType))
        {
            GameStandIn.Log("Not saving: a " + gm.lobbyType + " lobby doesn't save.");
            return;
        }
        System.IO.Directory.CreateDirectory(Folder);
        var sb = new System.Text.StringBuilder();
        foreach (var kv in dictionaryOfDictionaries)
        {
            sb.Append('[').Append(kv.Key).Append("]\n");
            foreach (var e in kv.Value) sb.Append(e.Key).Append(" = ").Append(e.Value).Append('\n');
        }
        System.IO.File.WriteAllText(SavePath, sb.ToString());
        GameStandIn.Log("Saved " + SavePath);
    }

    /// <summary>Reads the save file back into the dictionaries (nothing happens without one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        if (!System.IO.File.Exists(SavePath)) return;
        Dictionary<string, int> current = null;
        foreach (var raw in System.IO.File.ReadAllLines(SavePath))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) { current = Dict(line.Substring(1, line.Length - 2)); continue; }
            int eq = line.IndexOf(" = ");
            if (current != null && eq > 0 && int.TryParse(line.Substring(eq + 3), out int v)) current[line.Substring(0, eq)] = v;
        }
        GameStandIn.Log("Loaded " + SavePath);
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;
    /// <summary>Upgrade token (the "playerUpgrade" dictionary suffix) to the method that moves it.</summary>
    internal static readonly Dictionary<string, string> UpgradeMethods = new Dictionary<string, string>
    {
        { "Health", "UpgradePlayerHealth" }, { "Stamina", "UpgradePlayerEnergy" }, { "ExtraJump", "UpgradePlayerExtraJump" },
        { "Launch", "UpgradePlayerTumbleLaunch" }, { "TumbleClimb", "UpgradePlayerTumbleClimb" }, { "TumbleWings", "UpgradePlayerTumbleWings" },
        { "Speed", "UpgradePlayerSprintSpeed" }, { "CrouchRest", "UpgradePlayerCrouchRest" }, { "Strength", "UpgradePlayerGrabStrength" },
        { "Throw", "UpgradePlayerThrowStrength" }, { "Range", "UpgradePlayerGrabRange" }, { "MapPlayerCount", "UpgradeMapPlayerCount" },
        { "DeathHeadBattery", "UpgradeDeathHeadBattery" },
    };

    void Awake() { instance = this; if (photonView == null) photonView = GetComponent<PhotonView>(); }

    /// <summary>The tester command: changes one upgrade of one player by a delta, through its Upgrade* method.</summary>
    public void TesterUpgradeCommandRPC(string _steamID, string _upgradeName, int _upgradeNum, PhotonMessageInfo _info = default)
    {
        if (_upgradeName == null || !UpgradeMethods.TryGetValue(_upgradeName, out var method))
        {
            GameStandIn.Log("Unknown upgrade '" + _upgradeName + "'.");
            return;
        }
        GetType().GetMethod(method).Invoke(this, new object[] { _steamID, _upgradeNum });
    }

    // Adds value to the player's level and returns the new level.
    int Add(string token, string steamID, int value)
    {
        var sm = StatsManager.instance;
        if (sm == null || steamID == null) return 0;
        if (!sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + token, out var d))
            sm.dictionaryOfDictionaries["playerUpgrade" + token] = d = new Dictionary<string, int>();
        d.TryGetValue(steamID, out int level);
        d[steamID] = level + value;
        return level + value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerHealth(string _steamID, int value)
    {
        Add("Health", _steamID, value);
        var p = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (p == null || p.playerHealth == null) return;
        p.playerHealth.maxHealth = Mathf.Max(1, p.playerHealth.maxHealth + 20 * value);
        p.playerHealth.health = Mathf.Clamp(p.playerHealth.health + 20 * value, 1, p.playerHealth.maxHealth);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerEnergy(string _steamID, int value) => Add("Stamina", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerExtraJump(string _steamID, int value) => Add("ExtraJump", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerTumbleLaunch(string _steamID, int value) => Add("Launch", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerTumbleClimb(string _steamID, int value)
    {
        int level = Add("TumbleClimb", _steamID, value);
        var p = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (p != null) p.upgradeTumbleClimb = level;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerTumbleWings(string _steamID, int value) => Add("TumbleWings", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerSprintSpeed(string _steamID, int value) => Add("Speed", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerCrouchRest(string _steamID, int value) => Add("CrouchRest", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerGrabStrength(string _steamID, int value) => Add("Strength", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradePlayerThrowStrength(string _steamID, int value) => Add("Throw", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerGrabRange(string _steamID, int value)
    {
        int level = Add("Range", _steamID, value);
        var p = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (p != null && p.physGrabber != null) p.physGrabber.grabRange = PhysGrabber.BaseRange + level;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpgradeMapPlayerCount(string _steamID, int value) => Add("MapPlayerCount", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradeDeathHeadBattery(string _steamID, int value)
    {
        int level = Add("DeathHeadBattery", _steamID, value);
        var p = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (p != null) p.upgradeDeathHeadBattery = level;
    }
}

// ====================================================================== level directors

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() { Instance = this; }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul, haulGoal, extractionPoints;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    void Awake() { instance = this; }

    /// <summary>The haul counted in the active extraction point.</summary>
    void Update() { currentHaul = extractionPointCurrent != null ? extractionPointCurrent.haulCurrent : 0; }

    public void ExtractionPointsUnlock()
    {
        foreach (var go in extractionPointList)
            if (go != null && go.GetComponent<ExtractionPoint>() is ExtractionPoint ep) ep.UpdateLock(false);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public float despawnedDecreaseMinutes = 3f, despawnedDecreaseMultiplier = 1f, despawnedDecreaseTimer = 180f, despawnedTimeMultiplier = 1f;
    void Awake() { instance = this; }
    void Update() { if (despawnedDecreaseTimer > 0f) despawnedDecreaseTimer -= Time.deltaTime; }
}

public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup { public PrefabRef prefab; public string rarity; }
    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    public int cosmeticWorldObjectTargetAmount;
    void Awake() { instance = this; }
}

public class EnvironmentDirector : MonoBehaviour
{
    internal Color ambient = Color.white;
    void Update() { AmbientLightLogic(); }

    /// <summary>Ambient light from the local player's room (dim outside any room).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmbientLightLogic()
    {
        var room = PlayerController.instance.playerAvatarScript.RoomVolumeCheck;
        ambient = room.inTruck ? Color.white : new Color(0.4f, 0.4f, 0.5f);
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour { public static TruckSafetySpawnPoint instance; void Awake() { instance = this; } }
public class SpawnPoint : MonoBehaviour { }
public class LevelPoint : MonoBehaviour { }
public class RoomVolumeCheck : MonoBehaviour { internal bool inTruck = true; }

// ====================================================================== players

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled, deadSet, spawned, isTumbling;
    public float LastNavMeshPositionTimer;
    public Vector3 LastNavmeshPosition;
    public RoomVolumeCheck RoomVolumeCheck;
    public float upgradeDeathHeadBattery, upgradeTumbleClimb;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    internal string steamID, playerName;
    internal Vector3 sentPosition;
    internal Quaternion sentRotation = Quaternion.identity;
    internal int serialized;
    float serializeTimer;

    void Awake() { if (!all.Contains(this)) all.Add(this); }
    void OnDestroy() { all.Remove(this); }

    void Update()
    {
        // The last spot stood on, refreshed while alive and on the ground.
        if (spawned && !deadSet && !isTumbling && transform.position.y > -20f) { LastNavmeshPosition = transform.position; LastNavMeshPositionTimer = 0f; }
        else LastNavMeshPositionTimer += Time.deltaTime;
        if (isTumbling && tumble != null) transform.position = tumble.transform.position;
        if (deadSet && playerDeathHead != null) transform.position = playerDeathHead.transform.position;
    }

    /// <summary>The game's spawn of a player at a spot (the first since its avatar was made, or again).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation) => SpawnRPC(position, rotation, !spawned, default);

    /// <summary>Places the player (both the avatar and, for the local one, the controller).</summary>
    public void SpawnRPC(Vector3 _position, Quaternion _rotation, bool _firstSpawn, PhotonMessageInfo _info)
    {
        transform.SetPositionAndRotation(_position, _rotation);
        if (tumble != null) tumble.transform.SetPositionAndRotation(_position, _rotation);
        if (isLocal && PlayerController.instance != null) PlayerController.instance.transform.SetPositionAndRotation(_position, _rotation);
        if (_firstSpawn) { LastNavmeshPosition = _position; LastNavMeshPositionTimer = 0f; }
        spawned = true;
    }

    /// <summary>Dies: health 0, disabled, the death head left where the body was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (tumble != null && isTumbling) tumble.TumbleSet(false, false);
        if (playerDeathHead != null) { playerDeathHead.transform.position = transform.position; playerDeathHead.gameObject.SetActive(true); }
        GameStandIn.Log(playerName + " died" + (enemyIndex >= 0 ? " (enemy " + enemyIndex + ")." : "."));
    }

    /// <summary>Comes back at the death head with a sliver of health.</summary>
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet && !isDisabled) return;
        var at = playerDeathHead != null ? playerDeathHead.transform.position : transform.position;
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null) playerHealth.health = Mathf.Max(1, playerHealth.health);
        SpawnRPC(at + Vector3.up * 0.5f, transform.rotation, false, default);
        GameStandIn.Log(playerName + " revived" + (_revivedByTruck ? " by the truck." : "."));
    }

    /// <summary>Stand-in only: the avatar's links to its parts are gone, as in the game before it has
    /// spawned them (the room check, and its tumble wings' tumble and grab object).</summary>
    public void Unlink() // stand-in only
    {
        RoomVolumeCheck = null;
        foreach (var wings in GetComponentsInChildren<ItemUpgradePlayerTumbleWingsLogic>(true)) { wings.playerTumble = null; wings.physGrabObject = null; }
    }

    /// <summary>Writes the pose the other players see (the local one's from its controller).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream == null || !stream.IsWriting) return;
        var src = isLocal && PlayerController.instance != null ? PlayerController.instance.transform : transform;
        sentPosition = src.position;
        sentRotation = src.rotation;
        serialized++;
    }

    void LateUpdate()
    {
        // Ten network updates a second for the local player in a room.
        if (!isLocal || !PhotonNetwork.InRoom || (serializeTimer -= Time.deltaTime) > 0f) return;
        serializeTimer = 0.1f;
        OnPhotonSerializeView(new PhotonStream(true), new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
    }

    /// <summary>Stand-in only: this player's own client calls PhotonNetwork.SetMasterClient on itself
    /// (a cheat client can); the switch reaches this process as Photon's master event (208) from it.</summary>
    public void TakeMasterClient() // stand-in only
        => PhotonNetwork.Deliver(new ExitGames.Client.Photon.EventData { Code = 208, Sender = photonView.OwnerActorNr, CustomData = photonView.OwnerActorNr });
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public float showSelfOverrideTimer;
    void Update() { if (showSelfOverrideTimer > 0f) showSelfOverrideTimer -= Time.deltaTime; }
}

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, Red, Green, Love, CeilingEye, Inverted }
    public bool godMode;
    public int health = 100, maxHealth = 100;
    public PlayerAvatar playerAvatar;
    internal EyeOverrideState eyeOverride;
    internal float eyeOverrideTimer;
    internal int eyeOverridePriority = -1;

    void Update()
    {
        if (eyeOverrideTimer > 0f && (eyeOverrideTimer -= Time.deltaTime) <= 0f) { eyeOverride = EyeOverrideState.None; eyeOverridePriority = -1; }
    }

    /// <summary>Loses health; at 0 the player dies. God mode takes nothing; saving grace leaves 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace)
    {
        if (godMode || damage <= 0 || playerAvatar == null || playerAvatar.deadSet) return;
        health -= damage;
        if (savingGrace && health <= 0) health = 1;
        if (health <= 0) { health = 0; playerAvatar.PlayerDeath(-1); }
    }

    /// <summary>Hurts another player (no owner process to send to here, so it lands at once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace) => Hurt(damage, savingGrace);

    public void Heal(int healAmount, bool effect)
    {
        if (playerAvatar != null && playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + Mathf.Max(0, healAmount));
    }

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);

    public void EyeMaterialOverride(EyeOverrideState _state, float _time, int _priority)
    {
        if (eyeOverrideTimer > 0f && _priority < eyeOverridePriority) return;
        eyeOverride = _state;
        eyeOverrideTimer = _time;
        eyeOverridePriority = _priority;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    internal float tumbleOverrideTimer;
    internal PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>(); }

    void Update()
    {
        if (tumbleOverrideTimer > 0f) tumbleOverrideTimer -= Time.deltaTime;
        if (playerAvatar != null && !playerAvatar.isTumbling) transform.SetPositionAndRotation(playerAvatar.transform.position, playerAvatar.transform.rotation);
    }

    /// <summary>Keeps the player tumbling for at least this long.</summary>
    public void TumbleOverrideTime(float _time) { tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, _time); }

    /// <summary>Asks for a tumble to start or end (sent to everyone in a networked game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("TumbleRequestRPC", RpcTarget.All, _isTumbling, _playerInput);
        else TumbleRequestRPC(_isTumbling, _playerInput);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequestRPC(bool _isTumbling, bool _playerInput)
    {
        // An override keeps the tumble going against a request to stand up.
        if (!_isTumbling && tumbleOverrideTimer > 0f) return;
        TumbleSet(_isTumbling, _playerInput);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        if (playerAvatar == null) return;
        if (_isTumbling && playerAvatar.deadSet) return;
        playerAvatar.isTumbling = _isTumbling;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = !_isTumbling;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    void Awake() { if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>(); }
    void Update() { if (playerAvatar != null && !playerAvatar.deadSet) transform.position = playerAvatar.transform.position; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public AudioSource audioSource;
    public float clipLoudnessNoTTS, microphoneVolumeMultiplier = 1f;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    void OnEnable() { var rm = RunManager.instance; if (rm != null && !rm.voiceChats.Contains(this)) rm.voiceChats.Add(this); }
    void OnDestroy() { RunManager.instance?.voiceChats.Remove(this); }
}

public class PlayerEyes : MonoBehaviour
{
    internal Transform lookAt;
    internal Vector3 lookAtPoint;

    /// <summary>Turns the eyes to another player's grab point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookAtTransform(Transform _otherPhysGrabPoint)
    {
        lookAt = _otherPhysGrabPoint;
        lookAtPoint = _otherPhysGrabPoint.position;
    }
}

public class PlayerCollision : MonoBehaviour { public static PlayerCollision instance; void Awake() { instance = this; } }

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public bool Crouching;
    public float CustomGravity = 30f;
    public GameObject CollisionController, CollisionGrounded, PlayerCollision;
    internal const float WalkSpeed = 3f, SprintSpeed = 5f;

    void Awake() { instance = this; if (rb == null) rb = GetComponent<Rigidbody>(); }

    /// <summary>Walks from the input (the rigidbody then moves by its velocity).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var im = InputManager.instance;
        Crouching = im != null && im.KeyHold(InputKey.Crouch);
        if (rb == null || rb.isKinematic || !rb.useGravity) return;
        Vector2 move = im != null ? im.GetMovement() : Vector2.zero;
        float speed = (im != null && im.KeyHold(InputKey.Sprint) ? SprintSpeed : WalkSpeed) * (Crouching ? 0.5f : 1f);
        rb.velocity = (transform.forward * move.y + transform.right * move.x) * speed;
    }

    void LateUpdate()
    {
        var a = playerAvatarScript;
        if (a != null && !a.deadSet && !a.isTumbling) a.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}

public class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public Light spotlight;
    void Awake() { Instance = this; }
}

// ====================================================================== grabbing

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    internal const float BaseRange = 4f;
    public float grabRange = BaseRange;
    public bool isLocal;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    internal PhysGrabObject grabbed;
    internal float climbEnergyUse, climbStrength;

    void Awake() { if (photonView == null) photonView = GetComponent<PhotonView>(); if (playerAvatar == null) playerAvatar = GetComponent<PlayerAvatar>(); }

    /// <summary>Carries what is held in front of the player, and runs the climb logic while tumbling.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (grabbed == null) { grabbed = null; return; } // also drops a destroyed object
        if (!grabbed.playerGrabbing.Contains(this)) { grabbed = null; return; }
        var t = playerAvatar != null ? playerAvatar.transform : transform;
        if (grabbed.rb == null || grabbed.rb.constraints != RigidbodyConstraints.FreezeAll)
            grabbed.transform.position = t.position + t.forward * 1.5f + Vector3.up * 1f;
        if (playerAvatar != null && playerAvatar.isTumbling) { GrabStateClimb(); ClimbPhysLogic(); }
    }

    /// <summary>Climb energy drain: one step per TumbleClimb level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStateClimb()
    {
        float use = 1f;
        for (int i = 0; i < (int)playerAvatar.upgradeTumbleClimb; i++) use *= 0.95f;
        climbEnergyUse = use;
    }

    /// <summary>Climb pull strength: one step per TumbleClimb level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClimbPhysLogic()
    {
        float strength = 1f;
        for (int i = 0; i < (int)playerAvatar.upgradeTumbleClimb; i++) strength += 0.1f;
        climbStrength = strength;
    }

    /// <summary>Lets go of the object with that view id (-1 or 0: whatever is held).</summary>
    public void ReleaseObjectRPC(bool _physGrabEnded, float _releaseTimer, int _objectViewID, int _otherViewID)
    {
        var obj = grabbed;
        if (obj == null) return;
        if (_objectViewID > 0 && (obj.photonView == null || obj.photonView.ViewID != _objectViewID)) return;
        obj.Release(this);
        grabbed = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    public PhotonView photonView;
    public PlayerAvatar lastPlayerGrabbing;
    internal float overrideDeactivateResetTimer;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (overrideDeactivateResetTimer > 0f) overrideDeactivateResetTimer -= Time.deltaTime;
        playerGrabbing.RemoveAll(g => g == null);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Any(g => g.isLocal);
    }

    public void OverrideDeactivateReset() { overrideDeactivateResetTimer = 0.5f; }

    /// <summary>Moves the whole object at once, at rest.</summary>
    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.SetPositionAndRotation(_position, _rotation);
        if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }

    /// <summary>A player (by their grabber's view id) starts holding this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID)
    {
        var view = PhotonView.Find(playerPhotonID);
        var grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
        if (grabber == null) return;
        if (grabber.grabbed != null && grabber.grabbed != this) grabber.grabbed.Release(grabber);
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabber.grabbed = this;
        grabbed = true;
        grabbedLocal |= grabber.isLocal;
        lastPlayerGrabbing = grabber.playerAvatar;
        var tumble = GetComponent<PlayerTumble>();
        if (tumble != null && grabber.playerAvatar != null)
            grabber.playerAvatar.GetComponentInChildren<PlayerEyes>(true)?.LookAtTransform(transform);
    }

    internal void Release(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Any(g => g != null && g.isLocal);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float indestructibleSpawnTimer = 5f;
    public bool destroyDisable;

    /// <summary>After the spawn grace, a valuable that fell out of the world is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (indestructibleSpawnTimer > 0f) { indestructibleSpawnTimer -= Time.deltaTime; return; }
        if (destroyDisable || transform.position.y > -50f || GetComponent<ValuableObject>() == null) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        GameStandIn.Log("'" + name + "' fell out of the world and broke.");
        GameStandIn.Remove(gameObject);
    }
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool dead;
    /// <summary>Breaks the door off: it comes loose and is gone a moment later.</summary>
    public void DestroyHinge()
    {
        if (dead) return;
        dead = true;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = false;
        GameStandIn.Log("Hinge '" + name + "' broke.");
    }
}

public class ToiletFun : MonoBehaviour { public Rigidbody hingeRigidBody; }

public class PhysGrabCart : MonoBehaviour
{
    public Transform inCart;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public ValueScreen valueScreen;
    internal int haulCurrent;

    /// <summary>Lists the solid objects inside the cargo box and shows their worth.</summary>
    void Update()
    {
        itemsInCart.Clear();
        if (inCart == null) return;
        Vector3 c = inCart.position, h = inCart.localScale * 0.5f;
        int sum = 0;
        foreach (var pgo in Object.FindObjectsOfType<PhysGrabObject>())
        {
            if (pgo.gameObject == gameObject || pgo.GetComponentInChildren<PhysGrabCart>(true) != null) continue;
            if (!pgo.GetComponentsInChildren<Collider>(true).Any(col => col.enabled && !col.isTrigger)) continue;
            var p = pgo.transform.position - c;
            if (Mathf.Abs(p.x) > h.x || Mathf.Abs(p.y) > h.y || Mathf.Abs(p.z) > h.z) continue;
            itemsInCart.Add(pgo);
            var vo = pgo.GetComponent<ValuableObject>();
            if (vo != null) sum += Mathf.RoundToInt(vo.dollarValueCurrent);
        }
        haulCurrent = sum;
        if (valueScreen != null) valueScreen.UpdateValue(sum);
    }
}

public class ValueScreen : MonoBehaviour
{
    internal int valueShown;
    /// <summary>Shows a dollar figure on the screen's text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateValue(int newValue)
    {
        valueShown = newValue;
        var text = GetComponent<TextMeshProUGUI>();
        if (text != null) text.text = "$" + newValue;
    }
}

// ====================================================================== valuables, extraction

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent, dollarValueOriginal;
    public int dollarValueOverride;
    public bool dollarValueSet;
    public Value valuePreset;
    internal PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); }
    void Start() { if (!dollarValueSet && SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic(); }

    /// <summary>Rolls the value from the preset (or takes the override) and sends it to the others.</summary>
    public void DollarValueSetLogic()
    {
        float v = dollarValueOverride != 0 ? dollarValueOverride
            : valuePreset != null ? Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 100f;
        dollarValueOriginal = dollarValueCurrent = v;
        dollarValueSet = true;
        if (SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClient() && photonView != null)
            photonView.RPC("DollarValueSetRPC", RpcTarget.Others, v);
    }

    public void DollarValueSetRPC(float _value)
    {
        dollarValueOriginal = dollarValueCurrent = _value;
        dollarValueSet = true;
    }
}

public class EnemyValuable : MonoBehaviour { }
public class CosmeticWorldObject : MonoBehaviour { }
public class ItemValuableBox : MonoBehaviour { }

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Failed, Extracting, Holding, Complete }
    public State currentState;
    public int haulCurrent, haulGoal;
    public bool haulGoalFetched, isShop;
    public GameObject platform, roomVolume;
    public Transform safetySpawn;
    public PhotonView photonView;
    internal bool locked;
    internal float stateTimer;
    internal const float StepTime = 1f;

    void Awake() { if (photonView == null) photonView = GetComponent<PhotonView>(); }

    /// <summary>Counts the haul inside; the master moves Active -> Holding -> Extracting -> Success.</summary>
    void Update()
    {
        stateTimer += Time.deltaTime;
        if (currentState == State.Active || currentState == State.Holding || currentState == State.Extracting)
            haulCurrent = Mathf.RoundToInt(ValuablesInside().Sum(v => v.dollarValueCurrent));
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (currentState == State.Active && haulGoal > 0 && haulCurrent >= haulGoal) StateSet(State.Holding);
        else if (currentState == State.Holding && stateTimer >= StepTime) StateSet(State.Extracting);
        else if (currentState == State.Extracting && stateTimer >= StepTime) Extract();
    }

    internal List<ValuableObject> ValuablesInside()
    {
        var list = new List<ValuableObject>();
        var col = roomVolume != null ? roomVolume.GetComponent<Collider>() : null;
        if (col == null) return list;
        var b = col.bounds;
        foreach (var vo in Object.FindObjectsOfType<ValuableObject>())
        {
            var p = vo.transform.position; Vector3 lo = b.min, hi = b.max;
            if (p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z) list.Add(vo);
        }
        return list;
    }

    void Extract()
    {
        int total = 0;
        foreach (var vo in ValuablesInside()) { total += Mathf.RoundToInt(vo.dollarValueCurrent); GameStandIn.Remove(vo.gameObject); }
        var sm = StatsManager.instance;
        if (sm != null) { sm.runStats["totalHaul"] += total; sm.runStats["currency"] += total / 1000; }
        GameStandIn.Log("Extracted $" + total + " at '" + name + "'.");
        StateSet(State.Success);
    }

    public void HaulGoalSet(int value) { haulGoal = value; haulGoalFetched = true; }
    public void UpdateLock(bool _lock) { locked = _lock; }

    /// <summary>Pressing the button starts an idle, unlocked point.</summary>
    public void OnClick() { if (!locked && currentState == State.Idle) StateSet(State.Active); }

    /// <summary>Moves the point to a state (on this machine; the guests' points run their own).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState) { StateSetRPC(newState); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(State state)
    {
        currentState = state;
        stateTimer = 0f;
        var rd = RoundDirector.instance;
        if (state == State.Active)
        {
            if (!haulGoalFetched && rd != null) HaulGoalSet(rd.extractionPoints > 0 ? rd.haulGoal / rd.extractionPoints : rd.haulGoal);
            if (rd != null) { rd.extractionPointCurrent = this; rd.extractionPointActive = true; }
        }
        else if ((state == State.Success || state == State.Failed || state == State.Complete) && rd != null && rd.extractionPointCurrent == this)
        {
            rd.extractionPointCurrent = null;
            rd.extractionPointActive = false;
        }
        GameStandIn.Log("Extraction point '" + name + "' is now " + state + ".");
    }
}

public class ClownTrap : MonoBehaviour
{
    public bool trapActive, trapTriggered;
    internal PhysGrabObject physGrabObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { physGrabObject = GetComponentInParent<PhysGrabObject>() ?? GetComponent<PhysGrabObject>(); }

    /// <summary>Picking the clown up sets it off.</summary>
    void Update() { if (!trapTriggered && physGrabObject != null && physGrabObject.grabbed) TrapActivate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivate() { trapActive = true; trapTriggered = true; GameStandIn.Log("The clown trap went off."); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStop() { trapActive = false; }
}

// ====================================================================== enemies

public enum EnemyState { Despawn = 1 } // 0: no particular state

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Small, Medium, Big }
    public Enemy Enemy;
    public Difficulty difficulty;
    public bool Spawned, SetupDone, firstSpawnPointUsed;
    public float SpawnedTimer, DespawnedTimer, valuableSpawnTimer;
    public PhotonView photonView;
    internal const float StayTime = 420f, AwayTime = 120f;

    void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
        var ed = EnemyDirector.instance;
        if (ed != null && !ed.enemiesSpawned.Contains(this)) ed.enemiesSpawned.Add(this);
    }

    void OnDestroy() { EnemyDirector.instance?.enemiesSpawned.Remove(this); }

    void Start()
    {
        if (!Spawned && DespawnedTimer <= 0f) { Spawned = true; if (SpawnedTimer <= 0f) SpawnedTimer = StayTime; }
    }

    /// <summary>On the master: despawns when told to or when its stay runs out; comes back when its away time does.</summary>
    void Update()
    {
        if (valuableSpawnTimer > 0f) valuableSpawnTimer -= Time.deltaTime;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if ((Enemy != null && Enemy.CurrentState == EnemyState.Despawn) || SpawnedTimer <= 0f) Despawn();
        }
        else if ((DespawnedTimer -= Time.deltaTime) <= 0f) Respawn();
    }

    public void SpawnedTimerSet(float _time) { SpawnedTimer = _time; }
    public void DespawnedTimerSet(float _time, bool _min) { DespawnedTimer = _min ? Mathf.Min(DespawnedTimer, _time) : _time; }

    /// <summary>Leaves the level for a while; a killed enemy first drops its orb.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (!Spawned) return;
        var health = Enemy != null ? Enemy.Health : null;
        var at = Enemy != null && Enemy.CenterTransform != null ? Enemy.CenterTransform.position : transform.position;
        if (health != null && health.healthCurrent <= 0 && health.spawnValuable && valuableSpawnTimer > 0f)
        {
            health.spawnValuable = false;
            GameStandIn.SpawnOrb(difficulty, at);
        }
        Spawned = false;
        var ed = EnemyDirector.instance;
        DespawnedTimer = AwayTime * (ed != null ? ed.despawnedTimeMultiplier : 1f);
        if (Enemy != null) { Enemy.CurrentState = 0; Enemy.gameObject.SetActive(false); }
        GameStandIn.Log("'" + name + "' despawned.");
    }

    void Respawn()
    {
        var points = SemiFunc.LevelPointsGetAll();
        if (points.Count > 0) transform.position = points[Random.Range(0, points.Count)].transform.position;
        if (Enemy != null)
        {
            Enemy.gameObject.SetActive(true);
            if (Enemy.Health != null) Enemy.Health.healthCurrent = Enemy.Health.health;
        }
        Spawned = true;
        SpawnedTimer = StayTime;
        GameStandIn.Log("'" + name + "' spawned.");
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public bool HasHealth;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;

    void Awake()
    {
        if (Health == null) Health = GetComponent<EnemyHealth>();
        HasHealth = Health != null;
        if (Rigidbody == null) Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
    }

    /// <summary>The enemy was put somewhere else: the whole enemy moves there.</summary>
    public void EnemyTeleported(Vector3 _teleportPosition)
    {
        var parent = GetComponentInParent<EnemyParent>();
        (parent != null ? parent.transform : transform).position = _teleportPosition;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public float damageResistance;
    public bool spawnValuable = true;

    /// <summary>Loses damage less its resistance; at 0 the enemy dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        var parent = GetComponentInParent<EnemyParent>();
        if (healthCurrent <= 0 || (parent != null && !parent.Spawned)) return;
        healthCurrent -= Mathf.Max(0, Mathf.RoundToInt(_damage * (1f - Mathf.Clamp(damageResistance, 0f, 1f))));
        if (healthCurrent <= 0) Death(_hurtDirection);
    }

    public void Death(Vector3 _deathDirection)
    {
        healthCurrent = 0;
        var parent = GetComponentInParent<EnemyParent>();
        GameStandIn.Log("'" + (parent != null ? parent.name : name) + "' was killed.");
        if (parent == null) return;
        parent.valuableSpawnTimer = Mathf.Max(parent.valuableSpawnTimer, 10f);
        if (SemiFunc.IsMasterClientOrSingleplayer()) parent.Despawn();
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    void Awake() { if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>(); }
}

public class HurtCollider : MonoBehaviour { public int enemyDamage = 10; }

// ====================================================================== items

public class ItemAttributes : MonoBehaviour { public string itemName, instanceName; }
public class ItemToggle : MonoBehaviour { public int playerTogglePhotonID = -1; }
public class ItemUpgrade : MonoBehaviour { public bool isPlayerUpgrade; }
public class ItemUpgradeDeathHeadBattery : MonoBehaviour { }
public class ItemUpgradeMapPlayerCount : MonoBehaviour { }
public class ItemUpgradePlayerCrouchRest : MonoBehaviour { }
public class ItemUpgradePlayerEnergy : MonoBehaviour { }
public class ItemUpgradePlayerExtraJump : MonoBehaviour { }
public class ItemUpgradePlayerGrabRange : MonoBehaviour { }
public class ItemUpgradePlayerGrabStrength : MonoBehaviour { }
public class ItemUpgradePlayerGrabThrow : MonoBehaviour { }
public class ItemUpgradePlayerHealth : MonoBehaviour { }
public class ItemUpgradePlayerSprintSpeed : MonoBehaviour { }
public class ItemUpgradePlayerTumbleClimb : MonoBehaviour { }
public class ItemUpgradePlayerTumbleLaunch : MonoBehaviour { }
public class ItemUpgradePlayerTumbleWings : MonoBehaviour { }
public class ItemDrone : MonoBehaviour { }
public class ItemMelee : MonoBehaviour { }
public class ItemMine : MonoBehaviour { }
public class ItemVehicle : MonoBehaviour { }

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public Light lightWings;
    public PhysGrabObject physGrabObject;
    public PlayerTumble playerTumble;
    public Transform transformWings;
    bool shown;

    /// <summary>With the wings upgrade, a tumbling player shows wings and glides (falls slower).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var avatar = playerTumble.playerAvatar;
        int level = 0;
        StatsManager.instance?.dictionaryOfDictionaries["playerUpgradeTumbleWings"].TryGetValue(avatar.steamID, out level);
        bool on = avatar.isTumbling && level > 0;
        if (on != shown)   // the wings change when the tumble state does
        {
            shown = on;
            if (transformWings != null) transformWings.gameObject.SetActive(on);
            if (lightWings != null) lightWings.enabled = on;
        }
        var rb = physGrabObject.rb;
        if (on && rb != null && rb.velocity.y < -1f) rb.velocity = new Vector3(rb.velocity.x, -1f, rb.velocity.z);
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    internal const float DrainPerSecond = 5f;

    /// <summary>Drains while the item is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var pgo = GetComponent<PhysGrabObject>();
        if (pgo != null && pgo.grabbed && batteryLife > 0f) batteryLife = Mathf.Max(0f, batteryLife - DrainPerSecond * Time.deltaTime);
    }
}

public class ItemEquippable : MonoBehaviour
{
    internal InventorySpot spot;

    /// <summary>Goes into the given inventory spot of the local player.</summary>
    public void RequestEquip(int _spot, int _requestingPlayerId)
    {
        var inv = Inventory.instance;
        if (inv == null || _spot < 0 || _spot >= inv.inventorySpots.Count) return;
        RequestUnequip();
        spot = inv.inventorySpots[_spot];
        if (spot.CurrentItem != null) spot.CurrentItem.RequestUnequip();
        spot.CurrentItem = this;
    }

    public void RequestUnequip()
    {
        if (spot != null && spot.CurrentItem == this) spot.CurrentItem = null;
        spot = null;
    }
}

public class ItemGun : MonoBehaviour
{
    public HurtCollider hurtCollider;
    internal const float Range = 15f, ShotCost = 10f;

    void Awake() { if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true); }

    bool bulletInFlight;

    /// <summary>Fires: costs battery; the bullet lands on the gun's next Update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC()
    {
        var battery = GetComponent<ItemBattery>();
        if (battery != null) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - ShotCost);
        bulletInFlight = true;
    }

    /// <summary>A bullet in flight hurts the nearest spawned enemy in range with the hurt collider's damage.</summary>
    void Update()
    {
        if (!bulletInFlight) return;
        bulletInFlight = false;
        EnemyHealth target = null;
        float best = Range * Range;
        foreach (var ep in Object.FindObjectsOfType<EnemyParent>())
        {
            if (!ep.Spawned || ep.Enemy == null || ep.Enemy.Health == null) continue;
            float d = (ep.transform.position - transform.position).sqrMagnitude;
            if (d <= best) { best = d; target = ep.Enemy.Health; }
        }
        GameStandIn.Log("'" + name + "' fired" + (target != null ? "." : " and hit nothing."));
        if (target != null && hurtCollider != null) target.Hurt(hurtCollider.enemyDamage, transform.forward);
    }
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float grenadeTimer, tickTime = 3f;
    internal bool exploded;
    internal const float BlastRadius = 5f, BlastDamage = 200f;

    /// <summary>Lights the fuse; it goes off when the timer reaches tickTime.</summary>
    public void TickStart() { if (isActive || exploded) return; isActive = true; grenadeTimer = 0f; }

    void Update()
    {
        if (exploded) { GameStandIn.Remove(gameObject); return; }
        if (!isActive) return;
        grenadeTimer += Time.deltaTime;
        if (grenadeTimer >= tickTime && SemiFunc.IsMasterClientOrSingleplayer()) TickEndRPC();
    }

    /// <summary>Explodes: hurts enemies in the blast and is gone the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickEndRPC()
    {
        if (exploded) return;
        isActive = false;
        exploded = true;
        GameStandIn.Log("'" + name + "' exploded.");
        foreach (var ep in Object.FindObjectsOfType<EnemyParent>())
            if (ep.Spawned && ep.Enemy != null && ep.Enemy.Health != null && (ep.transform.position - transform.position).sqrMagnitude <= BlastRadius * BlastRadius)
                ep.Enemy.Health.Hurt((int)BlastDamage, Vector3.up);
    }
}

public class ChargingStation : MonoBehaviour
{
    public float chargeFloat = 1f;
    public int chargeInt = 10, chargeTotal = 10;
    internal const float Radius = 2f;

    /// <summary>Each charge fills one nearby item battery.</summary>
    void Update()
    {
        if (chargeInt <= 0) return;
        foreach (var battery in Object.FindObjectsOfType<ItemBattery>())
        {
            if (chargeInt <= 0) break;
            if (battery.batteryLife >= 100f || (battery.transform.position - transform.position).sqrMagnitude > Radius * Radius) continue;
            battery.batteryLife = 100f;
            chargeInt--;
            chargeFloat = chargeTotal > 0 ? (float)chargeInt / chargeTotal : 0f;
        }
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();
    public bool spotsFeched;
    void Awake() { instance = this; }
    void Start() { inventorySpots = GetComponentsInChildren<InventorySpot>(true).ToList(); spotsFeched = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InventorySpot GetSpotByIndex(int index) => inventorySpots[index];
}

public class InventorySpot : MonoBehaviour { public ItemEquippable CurrentItem; }

// ====================================================================== cameras, HUD, shop

public class CameraAim : MonoBehaviour
{
    internal float aimYaw, aimPitch;

    /// <summary>Turns toward the local player's facing, at most 10000 degrees a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var me = PlayerAvatar.instance;
        if (me == null) return;
        var im = InputManager.instance;
        if (im == null || im.disableAimingTimer <= 0f)   // held aiming stops the turning; the camera still follows
        {
            Vector3 want = me.transform.rotation.eulerAngles;
            float maxStep = 10000f * Time.deltaTime;
            aimYaw += Mathf.Clamp(Turn(aimYaw, want.y), -maxStep, maxStep);
            aimPitch += Mathf.Clamp(Turn(aimPitch, want.x), -maxStep, maxStep);
        }
        transform.SetPositionAndRotation(me.transform.position + Vector3.up * 1.5f, Quaternion.Euler(aimPitch, aimYaw, 0f));
    }

    // The shortest signed turn from one angle to another, in degrees.
    static float Turn(float from, float to) { float d = (to - from) % 360f; return d > 180f ? d - 360f : d < -180f ? d + 360f : d; }
}

public class SpectateCamera : MonoBehaviour
{
    internal float headEnergy, headEnergyRecharge;

    void Update()
    {
        var me = PlayerAvatar.instance;
        if (me != null && me.deadSet) HeadEnergyLogic();
    }

    /// <summary>The death head's energy: one recharge step per DeathHeadBattery level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HeadEnergyLogic()
    {
        var player = PlayerAvatar.instance;
        float recharge = 0.1f;
        for (int i = 0; i < (int)player.upgradeDeathHeadBattery; i++) recharge += 0.05f;
        headEnergyRecharge = recharge;
        headEnergy = Mathf.Min(1f, headEnergy + recharge * Time.deltaTime);
    }
}

public class MapToolController : MonoBehaviour
{
    internal bool mapOpen;
    internal int framesOpen; // stand-in only: frames the map was up, for the world dump
    /// <summary>Holding Tab holds the map up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { var kb = Keyboard.current; mapOpen = kb != null && kb[Key.Tab].isPressed; if (mapOpen) framesOpen++; }
}

public class CurrencyUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    void Awake() { if (Text == null) Text = GetComponent<TextMeshProUGUI>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { FetchCurrency(); }

    /// <summary>Shows the run's money ($K).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FetchCurrency()
    {
        int k = 0;
        StatsManager.instance?.runStats.TryGetValue("currency", out k);
        if (Text != null) Text.text = "$" + k + "K";
    }
}

public class CosmeticShopMachine : MonoBehaviour
{
    public float stateTimer = 10f;
    internal int dispensed;
    internal const float CycleTime = 10f;

    /// <summary>Counts down; each time it runs out a token comes out and the cycle restarts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f) return;
        dispensed++;
        stateTimer = CycleTime;
    }
}

// ====================================================================== arena

public class Arena : MonoBehaviour
{
    public enum States { Lobby, GameOver, Winner }
    public static Arena instance;
    public States currentState;
    internal float stateTimer;
    internal const float GameOverTime = 3f;
    void Awake() { instance = this; }

    /// <summary>On the master: everybody down means game over; game over leaves for the lobby menu.</summary>
    void Update()
    {
        stateTimer += Time.deltaTime;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var players = SemiFunc.PlayerGetAll();
        if (currentState != States.GameOver && players.Count > 0 && players.All(p => p.deadSet)) StateSet(States.GameOver);
        if (currentState == States.GameOver && stateTimer >= GameOverTime && RunManager.instance != null && !RunManager.instance.restarting)
        {
            stateTimer = float.MinValue;
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(States state)
    {
        if (currentState == state) return;
        currentState = state;
        stateTimer = 0f;
        GameStandIn.Log("Arena is now " + state + ".");
    }
}

public class ArenaPlatform : MonoBehaviour
{
    public enum States { Middle, Active }
    public MeshRenderer meshRenderer;
    public States currentState = States.Active;
    void Awake() { if (meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>(); }
}

// ====================================================================== menus

public enum MenuPageIndex { Escape, Settings, Pause }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    void Awake() { instance = this; }

    /// <summary>Stand-in only: opens a page (Settings opens the controls settings page).</summary>
    public void PageOpen(MenuPageIndex page) // stand-in only
    {
        PageCloseAll();
        var go = new GameObject(page == MenuPageIndex.Settings ? "Menu Page Settings Controls" : "Menu Page " + page);
        go.AddComponent<RectTransform>();
        go.transform.parent = transform;
        currentMenuPage = go.AddComponent<MenuPage>();
        currentMenuPage.menuPageIndex = page;
        if (page == MenuPageIndex.Settings) go.AddComponent<MenuPageSettingsControls>();
    }

    /// <summary>Stand-in only: the game's language setting: selects one of its locales (or a new one with that code).</summary>
    public void LanguageSet(string code) // stand-in only
    {
        var locales = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales?.Locales;
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = locales?.FirstOrDefault(l => l.Identifier.Code == code)
            ?? new UnityEngine.Localization.Locale { Identifier = new UnityEngine.Localization.LocaleIdentifier(code) };
    }

    /// <summary>Stand-in only: closes the open page.</summary>
    public void PageCloseAll() // stand-in only
    {
        if (currentMenuPage != null) Object.Destroy(currentMenuPage.gameObject);
        currentMenuPage = null;
    }
}

public class MenuPage : MonoBehaviour { public MenuPageIndex menuPageIndex; }

public class MenuPageSettingsControls : MonoBehaviour
{
    internal static readonly (string Title, InputKey Key, string KeyName)[] Rows =
    {
        ("Forward", InputKey.Forward, "W"), ("Backward", InputKey.Backward, "S"), ("Jump", InputKey.Jump, "Space"),
        ("Sprint", InputKey.Sprint, "Left Shift"), ("Crouch", InputKey.Crouch, "Left Ctrl"),
    };
    internal const float RowPitch = 32f;

    /// <summary>Lays out the page: a scroll box holding one keybind row per control.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var box = UI("Scroll Box", transform);
        box.gameObject.AddComponent<MenuScrollBox>();
        var scroller = UI("Scroller", UI("Mask", box));
        UI("[ALWAYS TOP CHILD]", scroller).localPosition = new Vector3(0f, 0f, 0f);
        for (int i = 0; i < Rows.Length; i++)
        {
            var row = UI("Keybind " + Rows[i].Title, scroller);
            row.localPosition = new Vector3(0f, -40f - i * RowPitch, 0f);
            row.gameObject.AddComponent<MenuKeybind>().inputKey = Rows[i].Key;
            var title = UI("Title", row).gameObject.AddComponent<TextMeshProUGUI>();
            title.text = Rows[i].Title;
            var buttonGo = UI("Button", row).gameObject;
            var button = buttonGo.AddComponent<MenuButton>();
            button.button = buttonGo.AddComponent<UnityEngine.UI.Button>();
            button.buttonText = buttonGo.AddComponent<TextMeshProUGUI>();
            button.buttonText.text = Rows[i].KeyName;
            var big = row.gameObject.AddComponent<MenuBigButton>();
            big.menuButton = button;
            big.buttonTitle = Rows[i].Title;
            big.buttonName = Rows[i].KeyName;
        }
        box.GetComponent<MenuScrollBox>().RecalculateScrollHeight(false);
    }

    static Transform UI(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.parent = parent;
        go.transform.localPosition = Vector3.zero;
        return go.transform;
    }
}

public class MenuScrollBox : MonoBehaviour
{
    internal float scrollHeight, scrollPosition;

    /// <summary>The scrollable height: down to the lowest row under the box.</summary>
    public void RecalculateScrollHeight(bool _scrollToBottom)
    {
        float lowest = 0f;
        foreach (var t in GetComponentsInChildren<RectTransform>(false))
            if (t != transform) lowest = Mathf.Min(lowest, t.localPosition.y);
        scrollHeight = -lowest;
        if (_scrollToBottom) scrollPosition = scrollHeight;
    }
}

public class MenuKeybind : MonoBehaviour { internal InputKey inputKey; }

public class MenuBigButton : MonoBehaviour
{
    public enum State { Idle, Selected }
    public State state;
    public string buttonName, buttonTitle;
    public MenuButton menuButton;
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public bool hovering;
    public UnityEngine.UI.Button button;

    void Update() { ProcessHover(); }

    /// <summary>Stand-in only: a click on the button (its onClick listeners run).</summary>
    public void Click() { if (button != null) button.onClick.Invoke(); } // stand-in only

    /// <summary>No pointer here: a button on the open page counts as hovered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessHover()
    {
        var page = GetComponentInParent<MenuPage>();
        hovering = page != null && MenuManager.instance != null && MenuManager.instance.currentMenuPage == page;
    }
}
