// Stand-in for the game's own assembly, part 2: the world. GameStandIn (stand-in only) builds
// the managers, the players, the prefabs (registered with Resources so PhotonNetwork can spawn
// them by path) and one small fixed level per level kind, and dumps the world as text in place
// of a screen. Everything here is plain placement, no game rules.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>Stand-in only: builds the game's world and shows it as text.</summary>
public static class GameStandIn // stand-in only
{
    static readonly HashSet<GameObject> persistent = new HashSet<GameObject>();
    static Catalog catalog;

    /// <summary>Makes the managers, the room (when multiplayer: joined as actor 1 "Host" unless the
    /// start already joined one), players without a process until the room holds `players`, one
    /// avatar per room player, and the first run level ("Level - Wizard").</summary>
    public static void BuildWorld(int players, bool multiplayer)
    {
        persistent.Clear();
        PlayerAvatar.all.Clear();
        catalog ??= new Catalog();

        var gm = Manager<GameManager>("Game Manager");
        gm.gameMode = multiplayer ? 1 : 0;
        gm.lobbyType = multiplayer ? GameManager.LobbyTypes.Public : GameManager.LobbyTypes.Private;
        var rm = Manager<RunManager>("Run Manager");
        catalog.FillRun(rm);
        var sm = Manager<StatsManager>("Stats Manager");
        foreach (var item in catalog.Items) sm.itemDictionary[item.name] = item;
        var pun = Manager<PunManager>("Pun Manager");
        pun.photonView = View(pun.gameObject, 0);
        Manager<NetworkManager>("Network Manager");
        var assets = Manager<AssetManager>("Asset Manager");
        assets.enemyValuableSmall = catalog.Orbs[0];
        assets.enemyValuableMedium = catalog.Orbs[1];
        assets.enemyValuableBig = catalog.Orbs[2];
        Manager<InputManager>("Input Manager");
        Manager<MenuManager>("Menu Manager");
        if (UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales == null)
        {   // the game's languages; English selected
            var provider = new UnityEngine.Localization.Settings.LocalesProvider();
            foreach (string code in new[] { "en", "de", "fr", "ja", "zh-CN", "zh-TW" })
                provider.Locales.Add(new UnityEngine.Localization.Locale { Identifier = new UnityEngine.Localization.LocaleIdentifier(code) });
            UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales = provider;
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = provider.Locales[0];
        }
        Manager<DebugCommandHandler>("Debug Command Handler");
        Manager<DebugConsoleUI>("Debug Console");
        Manager<GameDirector>("Game Director");
        Manager<EnvironmentDirector>("Environment Director");
        var ed = Manager<EnemyDirector>("Enemy Director");
        ed.enemiesDifficulty1.AddRange(catalog.Enemies.Where(e => e.Difficulty == 1).Select(e => e.Setup));
        ed.enemiesDifficulty2.AddRange(catalog.Enemies.Where(e => e.Difficulty == 2).Select(e => e.Setup));
        ed.enemiesDifficulty3.AddRange(catalog.Enemies.Where(e => e.Difficulty == 3).Select(e => e.Setup));
        var vd = Manager<ValuableDirector>("Valuable Director");
        vd.cosmeticWorldObjectSetups.AddRange(catalog.Crates);

        var hud = Keep(new GameObject("HUD"));
        var text = hud.AddComponent<TextMeshProUGUI>();
        hud.AddComponent<CurrencyUI>().Text = text;
        var cam = Keep(new GameObject("Main Camera"));
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraAim>();
        cam.AddComponent<SpectateCamera>();
        var inv = Keep(new GameObject("Inventory"));
        inv.AddComponent<Inventory>();
        for (int i = 0; i < 3; i++) Child(inv, "Inventory Spot " + (i + 1)).AddComponent<InventorySpot>();

        // The room: the local player first (actor 1, master), then players without a process.
        if (multiplayer && !PhotonNetwork.InRoom)
            PhotonNetwork.JoinRoom(new Room("LanviVan", Mathf.Max(players, gm.maxPlayers)), new Player(1, "Host", true));
        if (multiplayer)
        {
            var room = PhotonNetwork.CurrentRoom;
            while (room.PlayerCount < players)
            {
                int actor = room.Players.Keys.DefaultIfEmpty(0).Max() + 1;
                room.AddPlayer(new Player(actor, "Player " + actor, false));
            }
        }
        if (multiplayer)
        {
            foreach (var p in PhotonNetwork.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber))
                CreateAvatar(p.ActorNumber, p.NickName, p.IsLocal);
        }
        else CreateAvatar(1, "Player", true);

        var steam = Manager<SteamLobbyManager>("Steam Lobby Manager");
        if (multiplayer)
            steam.currentLobby = new Steamworks.Data.Lobby { Id = new Steamworks.SteamId { Value = 109775240000000001UL }, MaxMembers = PhotonNetwork.CurrentRoom.MaxPlayers };

        rm.levelCurrent = rm.levels[0];
        GenerateLevel(rm.levelCurrent);
    }

    /// <summary>The world as text: level, players, enemies, valuables, points, carts, doors, items.</summary>
    public static string Dump()
    {
        var sb = new StringBuilder();
        // "grab #N": the object's index among the live PhysGrabObjects (for `game PhysGrabObject N ...`).
        var grabbables = Object.FindObjectsOfType<PhysGrabObject>().ToList();
        string Grab(Component c) { var pgo = c.GetComponent<PhysGrabObject>(); return pgo == null ? "" : "  grab #" + grabbables.IndexOf(pgo) + (pgo.grabbed ? " held" : ""); }

        var rm = RunManager.instance;
        var sm = StatsManager.instance;
        int cur = 0, haul = 0;
        sm?.runStats.TryGetValue("currency", out cur);
        sm?.runStats.TryGetValue("totalHaul", out haul);
        sb.Append("Level: ").Append(rm != null && rm.levelCurrent != null ? rm.levelCurrent.name : "-")
          .Append(rm != null && rm.restarting ? " (loading)" : "")
          .Append("  debugLevel: ").Append(rm != null && rm.debugLevel != null ? rm.debugLevel.name : "-")
          .Append("  mode: ").Append(SemiFunc.IsMultiplayer() ? "multiplayer" : "single player")
          .Append("  currency: $").Append(cur).Append("K  extracted: $").Append(haul)
          .Append(Object.FindObjectsOfType<CurrencyUI>().FirstOrDefault()?.Text is TextMeshProUGUI hudText ? "  hud " + hudText.text : "").Append('\n');
        if (PhotonNetwork.InRoom)
            sb.Append("Room: ").Append(PhotonNetwork.CurrentRoom.Name).Append("  master: actor ").Append(PhotonNetwork.CurrentRoom.MasterClientId)
              .Append("  players: ").Append(PhotonNetwork.CurrentRoom.PlayerCount).Append('/').Append(PhotonNetwork.CurrentRoom.MaxPlayers).Append('\n');
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.Count > 0)
            sb.Append("Room properties: ").Append(string.Join("  ", PhotonNetwork.CurrentRoom.CustomProperties.Select(kv => kv.Key + "=" + kv.Value))).Append('\n');
        sb.Append("Engine: run in background ").Append(Application.runInBackground ? "on" : "off")
          .Append("  sleep ").Append(Physics.sleepThreshold.ToString("0.###")).Append("  max delta ").Append(Time.maximumDeltaTime.ToString("0.###"))
          .Append("  fixed ").Append(Time.fixedDeltaTime.ToString("0.###")).Append("  solver ").Append(Physics.defaultSolverIterations).Append('/').Append(Physics.defaultSolverVelocityIterations)
          .Append("  bodies asleep ").Append(Object.FindObjectsOfType<Rigidbody>().Count(r => r.IsSleeping())).Append('\n');

        var players = SemiFunc.PlayerGetAll();
        sb.Append("Players (").Append(players.Count).Append("):\n");
        foreach (var p in players)
        {
            var h = p.playerHealth;
            sb.Append("  ").Append(p.playerName).Append("  actor ").Append(p.photonView != null ? p.photonView.OwnerActorNr : 0)
              .Append("  view ").Append(p.photonView != null ? p.photonView.ViewID : 0)
              .Append("  steam ").Append(p.steamID)
              .Append("  hp ").Append(h != null ? h.health : 0).Append('/').Append(h != null ? h.maxHealth : 0)
              .Append("  at ").Append(p.transform.position)
              .Append(p.deadSet ? "  DEAD" : p.isDisabled ? "  disabled" : "  alive")
              .Append(p.isTumbling ? "  tumbling" : "")
              .Append(p.isLocal && PlayerController.instance != null && PlayerController.instance.Crouching ? "  crouching" : "")
              .Append(h != null && h.godMode ? "  god" : "")
              .Append(p.isLocal && DebugCommandHandler.instance != null && DebugCommandHandler.instance.infiniteEnergy ? "  infinite energy" : "")
              .Append(h != null && h.eyeOverride != PlayerHealth.EyeOverrideState.None ? "  eyes " + h.eyeOverride : "")
              .Append(p.isLocal ? "  (local)" : "").Append(p.tumble != null ? "  tumble" + Grab(p.tumble) : "").Append('\n');
            var ups = sm == null ? "" : string.Join(" ", PunManager.UpgradeMethods.Keys
                .Select(t => sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + t, out var d) && d.TryGetValue(p.steamID, out var v) && v != 0 ? t + "=" + v : null)
                .Where(s => s != null));
            if (ups.Length > 0) sb.Append("    upgrades: ").Append(ups).Append('\n');
            var pcon = p.isLocal ? PlayerController.instance : null;   // the own body and looks
            var wing = p.GetComponentInChildren<ItemUpgradePlayerTumbleWingsLogic>(true);
            if (pcon != null)
                sb.Append("    self: gravity ").Append(pcon.rb != null && pcon.rb.useGravity ? "on " : "off ").Append(pcon.CustomGravity.ToString("0.#"))
                  .Append("  colliders off ").Append(pcon.GetComponentsInChildren<Collider>(true).Count(c => !c.enabled))
                  .Append("  camera ").Append(Camera.main != null ? Camera.main.transform.position.ToString() : "-")
                  .Append("  torch ").Append(FlashlightController.Instance?.spotlight?.color.ToString() ?? "-")
                  .Append("  wings ").Append(wing != null && wing.transformWings != null && wing.transformWings.gameObject.activeSelf ? "shown" : "hidden")
                  .Append("  sent rotation ").Append(p.sentRotation.eulerAngles).Append('\n');
            if (pcon != null && p.physGrabber != null)   // what the per-level loops and the camera aim came to
                sb.Append("    aim yaw ").Append(Object.FindObjectsOfType<CameraAim>().FirstOrDefault()?.aimYaw.ToString("0.0") ?? "-")
                  .Append("  climb strength ").Append(p.physGrabber.climbStrength.ToString("0.#"))
                  .Append("  head recharge ").Append(Object.FindObjectsOfType<SpectateCamera>().FirstOrDefault()?.headEnergyRecharge.ToString("0.##") ?? "-").Append('\n');
        }

        var enemies = Object.FindObjectsOfType<EnemyParent>();
        sb.Append("Enemies (").Append(enemies.Length).Append("):\n");
        foreach (var e in enemies)
        {
            var hp = e.Enemy != null ? e.Enemy.Health : null;
            sb.Append("  ").Append(e.name).Append("  ").Append(e.difficulty)
              .Append("  hp ").Append(hp != null ? hp.healthCurrent : 0).Append('/').Append(hp != null ? hp.health : 0)
              .Append(e.Spawned ? "  spawned" : "  despawned (back in " + e.DespawnedTimer.ToString("0") + " s)")
              .Append("  at ").Append(e.transform.position).Append('\n');
        }
        if (EnemyDirector.instance is EnemyDirector ed)
            sb.Append("Director: respawn time x").Append(ed.despawnedTimeMultiplier.ToString("0.00")).Append("  decrease x")
              .Append(ed.despawnedDecreaseMultiplier.ToString("0.00")).Append("  next decrease in ").Append(ed.despawnedDecreaseTimer.ToString("0")).Append(" s\n");

        var valuables = Object.FindObjectsOfType<ValuableObject>();
        sb.Append("Valuables (").Append(valuables.Length).Append(", $").Append(valuables.Sum(v => v.dollarValueCurrent).ToString("0")).Append("):\n");
        foreach (var v in valuables)
        {
            sb.Append("  ").Append(v.name).Append("  $").Append(v.dollarValueCurrent.ToString("0")).Append("  at ").Append(v.transform.position)
              .Append(Grab(v)).Append('\n');
        }

        var points = Object.FindObjectsOfType<ExtractionPoint>();
        sb.Append("Extraction points (").Append(points.Length).Append("):\n");
        foreach (var ep in points)
            sb.Append("  ").Append(ep.name).Append("  view ").Append(ep.photonView != null ? ep.photonView.ViewID : 0)
              .Append("  ").Append(ep.currentState).Append("  haul $").Append(ep.haulCurrent).Append("/$").Append(ep.haulGoal)
              .Append(ep.isShop ? "  shop" : "").Append(ep.locked ? "  locked" : "").Append('\n');

        foreach (var cart in Object.FindObjectsOfType<PhysGrabCart>())
            sb.Append("Cart: ").Append(cart.name).Append(Grab(cart)).Append("  items ").Append(cart.itemsInCart.Count)
              .Append("  screen $").Append(cart.valueScreen != null ? cart.valueScreen.valueShown : 0).Append("  at ").Append(cart.transform.position).Append('\n');
        var toilets = new HashSet<GameObject>(Object.FindObjectsOfType<ToiletFun>().Where(t => t.hingeRigidBody != null).Select(t => t.hingeRigidBody.gameObject));
        foreach (var door in Object.FindObjectsOfType<PhysGrabHinge>())
            sb.Append("Door: ").Append(door.name).Append(door.dead ? "  broken" : "  standing").Append(Grab(door)).Append(toilets.Contains(door.gameObject) ? "  (toilet)" : "").Append('\n');
        foreach (var station in Object.FindObjectsOfType<ChargingStation>())
            sb.Append("Charging station: ").Append(station.chargeInt).Append('/').Append(station.chargeTotal).Append('\n');
        var crates = Object.FindObjectsOfType<CosmeticWorldObject>();
        if (crates.Length > 0) sb.Append("Cosmetic crates: ").Append(crates.Length).Append('\n');
        foreach (var machine in Object.FindObjectsOfType<CosmeticShopMachine>())
            sb.Append("Cosmetic machine: next token in ").Append(machine.stateTimer.ToString("0.0")).Append(" s, ").Append(machine.dispensed).Append(" given\n");
        if (Arena.instance != null) sb.Append("Arena: ").Append(Arena.instance.currentState).Append('\n');
        foreach (var map in Object.FindObjectsOfType<MapToolController>()) sb.Append("Map tool: up ").Append(map.framesOpen).Append(" frame(s)\n");

        var items = Object.FindObjectsOfType<ItemAttributes>().Where(a => a.GetComponent<PhysGrabCart>() == null).ToArray();
        sb.Append("Items (").Append(items.Length).Append("):\n");
        foreach (var a in items)
        {
            var battery = a.GetComponent<ItemBattery>();
            var grenade = a.GetComponent<ItemGrenade>();
            sb.Append("  ").Append(a.name).Append(a.instanceName != null && a.instanceName != a.itemName ? "  \"" + a.instanceName + "\"" : "")
              .Append(battery != null ? "  battery " + battery.batteryLife.ToString("0") : "")
              .Append(grenade != null && grenade.isActive ? "  lit" : "")
              .Append("  at ").Append(a.transform.position).Append(Grab(a)).Append('\n');
        }
        var inv = Inventory.instance;
        if (inv != null)
            sb.Append("Inventory: ").Append(string.Join(" | ", inv.inventorySpots.Select((s, i) => (i + 1) + ": " + (s != null && s.CurrentItem != null ? s.CurrentItem.name : "empty")))).Append('\n');
        sb.Append("Cursor: ").Append(Cursor.lockState == CursorLockMode.Locked ? "locked" : "free").Append(Cursor.visible ? ", shown" : ", hidden").Append('\n');
        var menu = MenuManager.instance;
        if (menu != null && menu.currentMenuPage != null)
        {
            sb.Append("Menu page: ").Append(menu.currentMenuPage.menuPageIndex).Append('\n');
            foreach (var row in menu.currentMenuPage.GetComponentsInChildren<MenuBigButton>(false))
                sb.Append("  row '").Append(row.buttonTitle).Append("' [").Append(row.buttonName).Append("] ").Append(row.state)
                  .Append(row.menuButton != null && row.menuButton.hovering ? " hover" : "").Append('\n');
        }
        var console = DebugConsoleUI.instance;
        if (console != null && console.responseText.Length > 0) sb.Append("Console: ").Append(console.responseText).Append('\n');
        return sb.ToString();
    }

    // ------------------------------------------------------------------ helpers for the game types

    internal static void Log(string message) => System.Console.WriteLine("[Game] " + message);

    /// <summary>Destroys an object: through Photon for the master of a networked game, else locally.</summary>
    internal static void Remove(GameObject go)
    {
        if (go == null) return;
        var pv = go.GetComponent<PhotonView>();
        if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(pv);
        else Object.Destroy(go);
    }

    internal static void RemoveAvatar(PlayerAvatar avatar)
    {
        if (avatar == null) return;
        PlayerAvatar.all.Remove(avatar);
        if (avatar.tumble != null) Object.Destroy(avatar.tumble.gameObject);
        if (avatar.playerDeathHead != null) Object.Destroy(avatar.playerDeathHead.gameObject);
        Object.Destroy(avatar.gameObject);
    }

    /// <summary>Stand-in only: a player the room server announces enters the room and gets an
    /// avatar at the next spawn point (as GenerateLevel places the players).</summary>
    public static void PlayerJoined(Player player) // stand-in only
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || room.GetPlayer(player.ActorNumber) != null) return;
        room.AddPlayer(player);
        CreateAvatar(player.ActorNumber, player.NickName, false);
        var spawns = Object.FindObjectsOfType<SpawnPoint>();
        var players = SemiFunc.PlayerGetAll();
        var at = spawns.Length > 0 ? spawns[(players.Count - 1) % spawns.Length].transform.position : Vector3.zero;
        players[players.Count - 1].Spawn(at, Quaternion.identity);
        Log(player.NickName + " (actor " + player.ActorNumber + ") joined the room.");
    }

    /// <summary>Stand-in only: a player the room server says is gone leaves the room; its avatar goes.</summary>
    public static void PlayerLeft(int actor) // stand-in only
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        var avatar = SemiFunc.PlayerGetAll().FirstOrDefault(p => p.photonView != null && p.photonView.OwnerActorNr == actor);
        if (player == null && avatar == null) return;
        Log((player != null ? player.NickName : avatar.playerName) + " (actor " + actor + ") left the room.");
        if (player != null) PhotonNetwork.CurrentRoom.RemovePlayer(player);
        RemoveAvatar(avatar);
    }

    /// <summary>A player without a process joins the room (the next actor number) and gets an avatar.</summary>
    internal static void AddLatePlayer(string nick) =>
        PlayerJoined(new Player(PhotonNetwork.CurrentRoom.Players.Keys.DefaultIfEmpty(0).Max() + 1, nick, false));

    /// <summary>The orb a killed enemy leaves: a room object in a networked game.</summary>
    internal static void SpawnOrb(EnemyParent.Difficulty tier, Vector3 at)
    {
        var am = AssetManager.instance;
        if (am == null) return;
        var prefab = tier == EnemyParent.Difficulty.Big ? am.enemyValuableBig : tier == EnemyParent.Difficulty.Medium ? am.enemyValuableMedium : am.enemyValuableSmall;
        if (prefab == null) return;
        if (!SemiFunc.IsMultiplayer()) Object.Instantiate(prefab, at, Quaternion.identity);
        else if (PhotonNetwork.IsMasterClient) PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, at, Quaternion.identity);
        Log("An orb (" + prefab.name + ") dropped at " + at + ".");
    }

    // ------------------------------------------------------------------ levels

    /// <summary>Clears the old level (every object of the game not kept across levels) and lays
    /// out the new one, then puts the players at its spawn points.</summary>
    internal static void GenerateLevel(Level level)
    {
        var rm = RunManager.instance;
        foreach (var t in Object.FindObjectsOfType<Transform>())
        {
            if (t == null || t.parent != null || persistent.Contains(t.gameObject)) continue;
            if (t.GetComponentsInChildren<MonoBehaviour>(true).Any(IsGameComponent)) Object.Destroy(t.gameObject);
        }
        var root = new GameObject(level != null ? level.name : "Level");
        var gen = root.AddComponent<LevelGenerator>();
        var rd = root.AddComponent<RoundDirector>();
        var b = new LevelBuilder(root.transform, catalog);
        if (rm == null || level == null || level == rm.levelLobbyMenu || level == rm.levelMainMenu || level == rm.levelTutorial
            || level == rm.levelRecording || level == rm.levelSplashScreen) b.Menu();
        else if (rm.levelArena.Contains(level)) b.Arena();
        else if (rm.levelShop.Contains(level)) b.Shop(rd);
        else if (level == rm.levelLobby) b.Lobby();
        else b.Run(level, rd);
        gen.Generated = true;
        if (StatsManager.instance != null && rm != null) StatsManager.instance.runStats["level"] = rm.levelsCompleted + 1;

        var spawns = Object.FindObjectsOfType<SpawnPoint>();
        var players = SemiFunc.PlayerGetAll();
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p.tumble != null && p.isTumbling) p.tumble.TumbleSet(false, false);
            var at = spawns.Length > 0 ? spawns[i % spawns.Length].transform.position : Vector3.zero;
            p.spawned = false;   // the avatar of the new level, not spawned yet
            p.Spawn(at, Quaternion.identity);
        }
        Log("Level '" + root.name + "' generated.");
    }

    static bool IsGameComponent(MonoBehaviour c) => c != null && c.GetType().Assembly == typeof(GameStandIn).Assembly && c.GetType().Namespace == null;

    // ------------------------------------------------------------------ world pieces

    static T Manager<T>(string name) where T : MonoBehaviour => Keep(new GameObject(name)).AddComponent<T>();

    static GameObject Keep(GameObject go) { persistent.Add(go); Object.DontDestroyOnLoad(go); return go; }

    internal static GameObject Child(GameObject parent, string name, Vector3 local = default)
    {
        var go = new GameObject(name);
        go.transform.parent = parent.transform;
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>A PhotonView with the next free id of the owner's block (scene objects: owner 0).</summary>
    internal static PhotonView View(GameObject go, int owner)
    {
        var pv = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
        pv.OwnerActorNr = owner;
        pv.ViewID = PhotonNetwork.AllocateViewID(owner);
        return pv;
    }

    /// <summary>A scene copy of a prefab under the level root, with fresh room view ids.</summary>
    internal static GameObject Place(GameObject prefab, Transform parent, Vector3 at, Quaternion rot)
    {
        var go = Object.Instantiate(prefab, at, rot);
        go.name = prefab.name;
        go.transform.parent = parent;
        foreach (var pv in go.GetComponentsInChildren<PhotonView>(true)) { pv.OwnerActorNr = 0; pv.ViewID = PhotonNetwork.AllocateViewID(0); }
        return go;
    }

    static void CreateAvatar(int actor, string nick, bool local)
    {
        string steamID = (76561198000000000UL + (ulong)actor).ToString();
        var go = Keep(new GameObject("Player - " + nick));
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.steamID = steamID;
        avatar.playerName = nick;
        avatar.photonView = View(go, actor);
        var health = go.AddComponent<PlayerHealth>();
        health.playerAvatar = avatar;
        avatar.playerHealth = health;
        var grabber = go.AddComponent<PhysGrabber>();
        grabber.isLocal = local;
        grabber.playerAvatar = avatar;
        grabber.photonView = avatar.photonView;
        avatar.physGrabber = grabber;
        var voice = go.AddComponent<PlayerVoiceChat>();
        voice.audioSource = go.AddComponent<AudioSource>();
        voice.photonView = avatar.photonView;
        voice.playerAvatar = avatar;
        voice.clipLoudnessNoTTS = local ? 0f : 0.02f * actor;
        avatar.playerAvatarVisuals = Child(go, "Visuals").AddComponent<PlayerAvatarVisuals>();
        Child(go, "Eyes", Vector3.up * 1.6f).AddComponent<PlayerEyes>();
        avatar.RoomVolumeCheck = Child(go, "Room Volume Check").AddComponent<RoomVolumeCheck>();

        var tumbleGo = Keep(new GameObject("Player Tumble - " + nick));
        var tumbleRb = tumbleGo.AddComponent<Rigidbody>();
        tumbleRb.isKinematic = true;
        tumbleGo.AddComponent<CapsuleCollider>();
        View(tumbleGo, actor);
        var tumblePgo = tumbleGo.AddComponent<PhysGrabObject>();
        var tumble = tumbleGo.AddComponent<PlayerTumble>();
        tumble.playerAvatar = avatar;
        tumble.physGrabObject = tumblePgo;
        avatar.tumble = tumble;

        var wings = Child(go, "Tumble Wings").AddComponent<ItemUpgradePlayerTumbleWingsLogic>();
        wings.playerTumble = tumble;
        wings.physGrabObject = tumblePgo;
        var wingsMesh = Child(wings.gameObject, "Wings");
        wings.transformWings = wingsMesh.transform;
        wings.lightWings = wingsMesh.AddComponent<Light>();
        wingsMesh.SetActive(false);

        var headGo = Keep(new GameObject("Player Death Head - " + nick));
        headGo.AddComponent<Rigidbody>();
        headGo.AddComponent<SphereCollider>().radius = 0.3f;
        View(headGo, actor);
        var head = headGo.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.physGrabObject = headGo.AddComponent<PhysGrabObject>();
        avatar.playerDeathHead = head;

        StatsManager.instance?.PlayerAdd(steamID, health.health);
        if (!local) return;

        PlayerAvatar.instance = avatar;
        PhysGrabber.instance = grabber;
        var light = Child(go, "Flashlight", Vector3.up * 1.4f);
        light.AddComponent<FlashlightController>().spotlight = light.AddComponent<Light>();
        var ctrlGo = Keep(new GameObject("Player Controller"));
        ctrlGo.AddComponent<Rigidbody>();
        ctrlGo.AddComponent<CapsuleCollider>();
        var pc = ctrlGo.AddComponent<PlayerController>();
        pc.playerAvatarScript = avatar;
        pc.PlayerCollision = Child(ctrlGo, "Collision");
        pc.PlayerCollision.AddComponent<CapsuleCollider>();
        pc.PlayerCollision.AddComponent<PlayerCollision>();
        pc.CollisionController = Child(ctrlGo, "Collision Controller");
        pc.CollisionController.AddComponent<CapsuleCollider>();
        pc.CollisionGrounded = Child(ctrlGo, "Collision Grounded");
        pc.CollisionGrounded.AddComponent<SphereCollider>().isTrigger = true;
        ctrlGo.AddComponent<MapToolController>();
    }

    // ------------------------------------------------------------------ the catalog (prefabs)

    /// <summary>The prefabs and the scriptable objects that name them, made once per process.</summary>
    internal sealed class Catalog
    {
        internal readonly List<Item> Items = new List<Item>();
        internal readonly List<(EnemySetup Setup, int Difficulty)> Enemies = new List<(EnemySetup, int)>();
        internal readonly List<ValuableDirector.CosmeticWorldObjectSetup> Crates = new List<ValuableDirector.CosmeticWorldObjectSetup>();
        internal readonly GameObject[] Orbs = new GameObject[3];
        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        internal Level Wizard, Manor, Arctic, Shop, Lobby, LobbyMenu, Arena, ArenaRace, MainMenu, Tutorial, Recording, Splash;

        internal Catalog()
        {
            Wizard = Lvl("Level - Wizard"); Manor = Lvl("Level - Manor"); Arctic = Lvl("Level - Arctic");
            Shop = Lvl("Level - Shop"); Lobby = Lvl("Level - Lobby"); LobbyMenu = Lvl("Level - Lobby Menu");
            Arena = Lvl("Level - Arena"); ArenaRace = Lvl("Level - Arena Race"); MainMenu = Lvl("Level - Main Menu");
            Tutorial = Lvl("Level - Tutorial"); Recording = Lvl("Level - Recording"); Splash = Lvl("Level - Splash Screen");

            Valuable(Wizard, "tiny", "Wizard Small Gem", 400, 800, new Vector3(0.2f, 0.2f, 0.2f));
            Valuable(Wizard, "medium", "Wizard Goblin Head", 1500, 3000, new Vector3(0.7f, 0.7f, 0.7f));
            Valuable(Wizard, "big", "Wizard Griffin Statue", 4000, 8000, new Vector3(1.2f, 1.2f, 1.2f));
            Valuable(Manor, "tiny", "Manor Emerald Bracelet", 500, 900, new Vector3(0.2f, 0.1f, 0.2f));
            Valuable(Manor, "medium", "Manor Clown", 1000, 2000, new Vector3(0.5f, 0.9f, 0.5f)).AddComponent<ClownTrap>();
            Valuable(Manor, "tall", "Manor Grandfather Clock", 3000, 6000, new Vector3(0.6f, 1.8f, 0.5f));
            Valuable(Arctic, "tiny", "Arctic Keycard", 300, 500, new Vector3(0.1f, 0.02f, 0.15f));
            Valuable(Arctic, "wide", "Arctic Sample Cooler", 2000, 4000, new Vector3(1.6f, 0.6f, 0.8f));
            Valuable(Arctic, "veryTall", "Arctic Server Rack", 5000, 9000, new Vector3(0.8f, 2.4f, 0.8f));

            string[] tiers = { "Small", "Medium", "Big" };
            for (int i = 0; i < 3; i++)
            {
                var orb = Body("Valuables/Enemy Valuable " + tiers[i], new Vector3(0.3f, 0.3f, 0.3f) * (i + 1));
                orb.AddComponent<EnemyValuable>();
                orb.AddComponent<ValuableObject>().valuePreset = new Value { name = "Value Orb " + tiers[i], valueMin = 1000 * (i + 1), valueMax = 2000 * (i + 1) };
                Orbs[i] = orb;
            }

            Enemy("Gnome", EnemyParent.Difficulty.Small, 1, 20, 0f);
            Enemy("Banger", EnemyParent.Difficulty.Small, 1, 15, 0f);
            Enemy("Bowtie", EnemyParent.Difficulty.Medium, 2, 120, 0.2f);
            Enemy("Robe", EnemyParent.Difficulty.Big, 3, 300, 0.5f);

            var gun = ItemPrefab("Gun Handgun", "Handgun", true);
            gun.AddComponent<ItemGun>().hurtCollider = Child(gun, "Hurt Collider").AddComponent<HurtCollider>();
            ItemPrefab("Grenade Explosive", "Grenade", false).AddComponent<ItemGrenade>();
            ItemPrefab("Melee Sword", "Sword", false).AddComponent<ItemMelee>();
            ItemPrefab("Mine Explosive", "Mine", false).AddComponent<ItemMine>();
            ItemPrefab("Drone Battery", "Recharge Drone", true).AddComponent<ItemDrone>();
            var cart = ItemPrefab("Cart Medium", "Cart", false, new Vector3(1.4f, 0.2f, 1.8f));
            var c = cart.AddComponent<PhysGrabCart>();
            var bed = Child(cart, "In Cart", new Vector3(0f, 0.6f, 0f));
            bed.transform.localScale = new Vector3(1.2f, 0.8f, 1.6f);
            c.inCart = bed.transform;
            var screen = Child(cart, "Value Screen", new Vector3(0f, 1.2f, -0.9f));
            screen.AddComponent<TextMeshProUGUI>();
            c.valueScreen = screen.AddComponent<ValueScreen>();
            var upgrades = new (string Item, System.Type Marker)[]
            {
                ("Player Health", typeof(ItemUpgradePlayerHealth)), ("Player Energy", typeof(ItemUpgradePlayerEnergy)),
                ("Player Extra Jump", typeof(ItemUpgradePlayerExtraJump)), ("Player Tumble Launch", typeof(ItemUpgradePlayerTumbleLaunch)),
                ("Player Tumble Climb", typeof(ItemUpgradePlayerTumbleClimb)), ("Player Tumble Wings", typeof(ItemUpgradePlayerTumbleWings)),
                ("Player Sprint Speed", typeof(ItemUpgradePlayerSprintSpeed)), ("Player Crouch Rest", typeof(ItemUpgradePlayerCrouchRest)),
                ("Player Grab Strength", typeof(ItemUpgradePlayerGrabStrength)), ("Player Grab Throw", typeof(ItemUpgradePlayerGrabThrow)),
                ("Player Grab Range", typeof(ItemUpgradePlayerGrabRange)), ("Map Player Count", typeof(ItemUpgradeMapPlayerCount)),
                ("Death Head Battery", typeof(ItemUpgradeDeathHeadBattery)),
            };
            foreach (var u in upgrades)
            {
                var go = ItemPrefab("Upgrade " + u.Item, u.Item + " Upgrade", false);
                go.AddComponent<ItemToggle>();
                go.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
                go.AddComponent(u.Marker);
            }

            foreach (var rarity in new[] { "Common", "Uncommon", "Rare", "UltraRare" })
            {
                var path = "Cosmetics/Cosmetic World Object " + rarity;
                Body(path, new Vector3(0.5f, 0.5f, 0.5f)).AddComponent<CosmeticWorldObject>();
                Crates.Add(new ValuableDirector.CosmeticWorldObjectSetup { prefab = new PrefabRef(path, Prefabs[path]), rarity = rarity });
            }
        }

        static Level Lvl(string name) => new Level { name = name };

        internal void FillRun(RunManager rm)
        {
            rm.levels.AddRange(new[] { Wizard, Manor, Arctic });
            rm.levelShop.Add(Shop);
            rm.levelArena.AddRange(new[] { Arena, ArenaRace });
            rm.levelLobby = Lobby; rm.levelLobbyMenu = LobbyMenu; rm.levelMainMenu = MainMenu;
            rm.levelTutorial = Tutorial; rm.levelRecording = Recording; rm.levelSplashScreen = Splash;
            foreach (var kv in Prefabs) rm.multiplayerPool.ResourceCache[kv.Key] = kv.Value;
        }

        /// <summary>A prefab: registered first (so it is an asset), then a body with a shape and a view.</summary>
        GameObject Body(string path, Vector3 size)
        {
            var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            // Unity's Resources has no Register method, and Resources.Load only finds assets built
            // into the project. Here objects made at run time are entered under a path, so that
            // loading by path finds them, as PhotonNetwork does when it spawns a prefab.
            Resources.Register(path, go);
            Prefabs[path] = go;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            return go;
        }

        GameObject Valuable(Level level, string size, string name, float min, float max, Vector3 shape)
        {
            var path = "Valuables/Valuable " + name;
            var go = Body(path, shape);
            go.AddComponent<ValuableObject>().valuePreset = new Value { name = "Value " + name, valueMin = min, valueMax = max };
            if (level.ValuablePresets.Count == 0) level.ValuablePresets.Add(new LevelValuables { name = "Valuables " + level.name });
            var preset = level.ValuablePresets[0];
            var list = size == "tiny" ? preset.tiny : size == "small" ? preset.small : size == "medium" ? preset.medium : size == "big" ? preset.big
                : size == "wide" ? preset.wide : size == "tall" ? preset.tall : preset.veryTall;
            list.Add(new PrefabRef(path, go));
            return go;
        }

        GameObject ItemPrefab(string name, string display, bool battery, Vector3? size = null)
        {
            var path = "Items/Item " + name;
            var go = Body(path, size ?? new Vector3(0.3f, 0.3f, 0.6f));
            var attrs = go.AddComponent<ItemAttributes>();
            attrs.itemName = attrs.instanceName = display;
            go.AddComponent<ItemEquippable>();
            if (battery) go.AddComponent<ItemBattery>();
            Items.Add(new Item { name = "Item " + name, itemName = display, itemNameLocalized = display, prefab = new PrefabRef(path, go) });
            return go;
        }

        void Enemy(string name, EnemyParent.Difficulty difficulty, int tier, int health, float resistance)
        {
            var path = "Enemies/Enemy - " + name;
            var go = new GameObject("Enemy - " + name);
            Resources.Register(path, go);
            Prefabs[path] = go;
            go.AddComponent<PhotonView>();
            var parent = go.AddComponent<EnemyParent>();
            parent.difficulty = difficulty;
            var enable = Child(go, "Enable");
            var enemy = enable.AddComponent<global::Enemy>();
            var eh = enable.AddComponent<EnemyHealth>();
            eh.health = eh.healthCurrent = health;
            eh.damageResistance = resistance;
            var body = Child(enable, "Rigidbody", Vector3.up * 0.8f);
            body.AddComponent<PhotonView>();
            body.AddComponent<Rigidbody>();
            body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.6f, 0.8f);
            var pgo = body.AddComponent<PhysGrabObject>();
            var erb = body.AddComponent<EnemyRigidbody>();
            erb.physGrabObject = pgo;
            enemy.Health = eh;
            enemy.HasHealth = true;
            enemy.Rigidbody = erb;
            enemy.CenterTransform = body.transform;
            parent.Enemy = enemy;
            var setup = new EnemySetup { name = "Enemy - " + name };
            setup.spawnObjects.Add(new PrefabRef(path, go));
            Enemies.Add((setup, tier));
        }

        internal GameObject Find(string path) => Prefabs.TryGetValue(path, out var go) ? go : null;
    }

    /// <summary>Lays out one level kind under the level root.</summary>
    sealed class LevelBuilder
    {
        readonly Transform root;
        readonly Catalog cat;
        internal LevelBuilder(Transform root, Catalog cat) { this.root = root; this.cat = cat; }

        GameObject Go(string name, Vector3 at) { var go = Child(root.gameObject, name); go.transform.position = at; return go; }
        GameObject Put(string path, Vector3 at) => Place(cat.Find(path), root, at, Quaternion.identity);

        void Floor(Vector3 at, Vector3 size) => Go("Floor", at - Vector3.up * (size.y * 0.5f)).AddComponent<BoxCollider>().size = size;
        void Spawns(Vector3 centre) { for (int i = 0; i < 4; i++) Go("Spawn Point", centre + new Vector3(i % 2 == 0 ? -1f : 1f, 0f, i < 2 ? -1f : 1f)).AddComponent<SpawnPoint>(); }
        void Truck() { Go("Truck Safety Spawn Point", Vector3.zero).AddComponent<TruckSafetySpawnPoint>(); Spawns(Vector3.zero); }

        ExtractionPoint Point(string name, Vector3 at, bool shop)
        {
            var go = Go(name, at);
            View(go, 0);
            var ep = go.AddComponent<ExtractionPoint>();
            ep.isShop = shop;
            ep.platform = Child(go, "Platform");
            ep.platform.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(4f, 0.2f, 4f));
            ep.roomVolume = Child(go, "Room Volume", Vector3.up * 1.5f);
            var vol = ep.roomVolume.AddComponent<BoxCollider>();
            vol.size = new Vector3(4f, 3f, 4f);
            vol.isTrigger = true;
            ep.safetySpawn = Child(go, "Safety Spawn", new Vector3(0f, 0f, -3f)).transform;
            return ep;
        }

        internal void Menu() { Floor(Vector3.zero, new Vector3(20f, 1f, 20f)); Spawns(Vector3.zero); }

        internal void Lobby()
        {
            Floor(Vector3.zero, new Vector3(40f, 1f, 40f));
            Truck();
            Go("Charging Station", new Vector3(2f, 0f, -2f)).AddComponent<ChargingStation>();
            Put("Items/Item Cart Medium", new Vector3(3f, 0.1f, 2f));
        }

        internal void Shop(RoundDirector rd)
        {
            Lobby();
            var ep = Point("Extraction Point Shop", new Vector3(0f, 0f, 8f), true);
            rd.extractionPointList.Add(ep.gameObject);
            Go("Cosmetic Shop Machine", new Vector3(5f, 0f, 5f)).AddComponent<CosmeticShopMachine>();
            string[] sale = { "Player Health", "Player Energy", "Player Grab Range" };
            for (int i = 0; i < sale.Length; i++) Put("Items/Item Upgrade " + sale[i], new Vector3(-4f + 2f * i, 0.3f, 5f));
        }

        internal void Run(Level level, RoundDirector rd)
        {
            Lobby();
            Vector3[] points = { new Vector3(20f, 0f, 0f), new Vector3(-20f, 0f, 15f), new Vector3(0f, 0f, 35f) };
            for (int i = 0; i < points.Length; i++) rd.extractionPointList.Add(Point("Extraction Point " + (char)('A' + i), points[i], false).gameObject);
            rd.extractionPoints = points.Length;
            rd.haulGoal = 6000;
            Vector3[] levelPoints = { new Vector3(10f, 0f, 10f), new Vector3(-10f, 0f, 10f), new Vector3(15f, 0f, 25f), new Vector3(-15f, 0f, 25f), new Vector3(5f, 0f, 40f), new Vector3(-5f, 0f, 40f) };
            foreach (var p in levelPoints) Go("Level Point", p).AddComponent<LevelPoint>();

            // Two of each of the level's valuables, along the hall.
            var kinds = level.ValuablePresets.SelectMany(v => v.tiny.Concat(v.small).Concat(v.medium).Concat(v.big).Concat(v.wide).Concat(v.tall).Concat(v.veryTall)).ToList();
            int n = 0;
            foreach (var pf in kinds)
                for (int k = 0; k < 2; k++, n++)
                {
                    var go = Place(pf.Prefab, root, new Vector3(-6f + 3f * (n % 5), 0.5f, 12f + 4f * (n / 5)), Quaternion.identity);
                    go.GetComponent<ValuableObject>()?.DollarValueSetLogic();
                }

            var ed = EnemyDirector.instance;
            var first = ed != null ? ed.enemiesDifficulty1.FirstOrDefault() : null;
            var last = ed != null ? ed.enemiesDifficulty3.FirstOrDefault() : null;
            if (first != null) Put(first.spawnObjects[0].ResourcePath, levelPoints[2]);
            if (last != null) Put(last.spawnObjects[0].ResourcePath, levelPoints[5]);

            Put("Items/Item Gun Handgun", new Vector3(-2f, 0.3f, 2f));
            Put("Items/Item Grenade Explosive", new Vector3(-2.5f, 0.3f, 1f));
            Put("Items/Item Grenade Explosive", new Vector3(-1.5f, 0.3f, 1f));
            Put("Items/Item Melee Sword", new Vector3(-3f, 0.3f, 2f));
            Put("Items/Item Drone Battery", new Vector3(-3.5f, 0.3f, 1f));

            Door("Door Kitchen", new Vector3(8f, 1f, 20f));
            Door("Door Hall", new Vector3(-8f, 1f, 20f));
            var toilet = Go("Toilet", new Vector3(12f, 0f, 30f));
            var lid = Door("Toilet Lid", new Vector3(12f, 0.5f, 30f));
            lid.transform.parent = toilet.transform;
            toilet.AddComponent<ToiletFun>().hingeRigidBody = lid.GetComponent<Rigidbody>();
        }

        GameObject Door(string name, Vector3 at)
        {
            var go = Go(name, at);
            View(go, 0);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.1f);
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            go.AddComponent<PhysGrabHinge>();
            return go;
        }

        internal void Arena()
        {
            Go("Arena", Vector3.zero).AddComponent<global::Arena>();
            for (int i = 0; i < 4; i++)
            {
                var at = new Vector3(i % 2 == 0 ? -5f : 5f, 0f, i < 2 ? -5f : 5f);
                var pl = Go("Arena Platform " + (i + 1), at);
                pl.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.down * 0.25f, new Vector3(4f, 0.5f, 4f));
                var col = pl.AddComponent<BoxCollider>();
                col.center = Vector3.down * 0.25f;
                col.size = new Vector3(4f, 0.5f, 4f);
                pl.AddComponent<ArenaPlatform>();
                Go("Spawn Point", at).AddComponent<SpawnPoint>();
            }
            Put("Items/Item Gun Handgun", new Vector3(-5f, 0.3f, -4f));
            Put("Items/Item Gun Handgun", new Vector3(5f, 0.3f, 4f));
            Put("Items/Item Grenade Explosive", new Vector3(-5f, 0.3f, 4f));
            Put("Items/Item Melee Sword", new Vector3(5f, 0.3f, -4f));
        }
    }
}
