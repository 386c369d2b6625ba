using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Rules for the game's own competitive arena modes (brawl and Sumo).
    //
    // A mini-game loadout sets every player's upgrades for the length of the
    // mode; Begin captures the levels they had, and End puts them back.
    // Sumo keeps every player tumbling while a round runs and can clear the
    // items in the scene. Players can be given extra lives, and a player who
    // leaves the arena is moved back in, or counted out when that fails.
    static class ArenaRules
    {
        // Upgrade tokens; each matches one of the game's playerUpgrade<Name>
        // stat dictionaries.
        internal static readonly string[] Upgrades = new[]
        {
            "Health", "Stamina", "ExtraJump", "Launch", "MapPlayerCount", "Range", "Speed",
            "Strength", "Throw", "TumbleWings", "CrouchRest", "TumbleClimb", "DeathHeadBattery",
        };

        /// <summary>
        /// Captured levels by steam id, then by upgrade token. Null means no loadout is held, and
        /// End then has nothing to restore.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> _snapshot;
        /// <summary>
        /// Earliest time of the next Sumo pass. Tick sets it 0.5 s ahead after each pass.
        /// </summary>
        private static float _nextPass;

        // Lives left per player, and when each dead player is due back.
        private static readonly Dictionary<string, int> _livesLeft = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> _dueBack = new Dictionary<string, float>();
        /// <summary>
        /// The Arena instance the lives belong to. A different instance starts the count over.
        /// </summary>
        private static Arena _livesArena;
        /// <summary>
        /// Only ever increases; TrySpawnSpot takes it modulo the platform count to pick the next
        /// platform.
        /// </summary>
        private static int _spawnTurn;

        public static bool Sumo { get; private set; }
        internal static bool LoadoutHeld => _snapshot != null;

        // Apply a loadout for the mode. The players' own levels are captured
        // once, for End to restore.
        public static void Begin(string spec, bool sumo)
        {
            Sumo = sumo;
            _endgame = false;
            // Powers come off first, so the levels captured below hold no infinite-sprint grant.
            if (Plugin.ClearPowersForGames.Value) PowersReset.ClearAll("an arena game is starting", forArena: true);
            // Levels are captured only on the first Begin. A second Begin while a loadout is held
            // keeps the original levels, so End restores those and not the earlier loadout's.
            if (_snapshot == null) _snapshot = Capture();
            // Any upgrade missing from the spec is set to 0, so the loadout replaces every upgrade
            // in Upgrades.
            ApplyTargets(ParseTargets(spec));
            Plugin.Log.LogInfo("[LanviVan] Mini-game loadout applied (" + (sumo ? "sumo" : "arena") + "): " + spec);
        }

        public static void End()
        {
            Sumo = false;
            _arrived = false;
            // ForgetLives also clears _endgame.
            ForgetLives();
            // Nothing is restored after Discard or BeginEndgame, or when Begin never ran.
            if (_snapshot == null) return;
            // Only players present at capture are restored. A player who joined later keeps the
            // loadout levels.
            foreach (var e in _snapshot)
            {
                var levelsBefore = e.Value;
                foreach (var key in Upgrades)
                {
                    int v;
                    int levelBefore = levelsBefore.TryGetValue(key, out v) ? v : 0;
                    SetTarget(e.Key, key, levelBefore);
                }
            }
            Plugin.Log.LogInfo("[LanviVan] Upgrades restored for " + _snapshot.Count + " player(s).");
            // Cleared after restoring, so a second End changes nothing.
            _snapshot = null;
        }
        // Set by BeginEndgame: nothing is restored afterwards and no extra
        // lives are given.
        static bool _endgame;

        // True once the arena has been reached with Sumo on, so leaving it
        // afterwards ends Sumo.
        static bool _arrived;

        // Keeps the arena from going to Game Over while somebody is still owed
        // a respawn.
        [HarmonyLib.HarmonyPatch(typeof(Arena), "StateSet")]
        internal static class ArenaGameOverGuard
        {
            /// <summary>
            /// Only stops the log line from repeating. It does not change what is blocked.
            /// </summary>
            static bool _holding;

            static bool Prefix(Arena.States state)
            {
                // Only the change to GameOver is intercepted. Every other state passes through.
                if (!Plugin.Ready || state != Arena.States.GameOver) return true;
                if (!ArenaRules.RespawnPending())
                {
                    _holding = false;
                    return true;
                }
                if (!_holding)
                {
                    _holding = true;
                    Plugin.Log.LogInfo("[LanviVan] Holding the arena open — somebody is still owed a life.");
                }
                // Returning false skips the game's StateSet. This call is dropped, not queued.
                return false;
            }
        }

        // Like Begin, but with nothing captured to restore later.
        public static void BeginEndgame(string spec, bool sumo)
        {
            Sumo = sumo;
            _endgame = true;
            // Unlike Begin, this resets arrival, so a new endgame Sumo waits to see the arena
            // again.
            _arrived = false;
            // A loadout captured by an earlier Begin is dropped here without being restored.
            _snapshot = null;   // nothing to restore afterwards
            // Powers come off before the loadout, whose levels the infinite-sprint grant would offset.
            if (Plugin.ClearPowersForGames.Value) PowersReset.ClearAll("an arena game is starting", forArena: true);
            ApplyTargets(ParseTargets(spec));
            Plugin.Log.LogInfo("[LanviVan] Endgame " + (sumo ? "sumo" : "arena") + " loadout: " + spec);
        }

        // Drop the mode and the captured levels without restoring them.
        public static void Discard()
        {
            Sumo = false;
            ForgetLives();
            _arrived = false;
            _snapshot = null;
        }

        // Called every frame: lives, keeping players in the arena and, in Sumo,
        // keeping them down.
        public static void Tick()
        {
            // The arena and its scene checks only run on the host.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            bool inArena = SemiFunc.RunIsArena();

            // Sumo belongs to the arena: leaving it ends Sumo. Arrival has to be
            // seen first, so the mode isn't ended before the arena has loaded.
            if (Sumo)
            {
                if (inArena)
                {
                    _arrived = true;
                }
                else if (_arrived)
                {
                    Sumo = false;
                    _arrived = false;
                }
            }

            // Runs outside the arena as well, so the lives are forgotten once the arena is gone.
            LivesTick();
            if (inArena)
            {
                KeepEveryoneIn();
            }

            if (!Sumo || !inArena) return;
            if (Time.time < _nextPass) return;
            // Two passes a second. Each pass sets a 3 s tumble, which outlasts the 0.5 s gap, so
            // nobody gets up between passes.
            _nextPass = Time.time + 0.5f;

            var arena = Arena.instance;
            if (arena == null || !RoundStarted(arena)) return;

            KeepEveryoneDown();
            if (Plugin.SumoNoItems.Value) ClearItems();
        }

        internal static bool RoundStarted(Arena arena)
        {
            return arena != null && arena.currentState != Arena.States.Lobby
                && arena.currentState != Arena.States.Winner;
        }

        // In Sumo every player stays on the ground for the rest of a round.
        private static void KeepEveryoneDown()
        {
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                var tumble = p != null ? p.tumble : null;
                // Dead, disabled and unspawned players are left alone, so nobody who is being
                // revived or placed is forced to tumble.
                if (tumble == null || p.isDisabled || p.deadSet || !p.spawned) continue;
                try
                {
                    if (!p.isTumbling) tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(3f);
                }
                catch (Exception e) { Faults.Note(e, "KeepEveryoneDown"); }
            }
        }

        // --- keeping people in, and keeping them alive --------------------

        // How many times a player has been moved back into the current arena.
        internal static int Rescues(PlayerAvatar p)
        {
            string steamId = p != null ? SemiFunc.PlayerGetSteamID(p) : null;
            int count;
            if (steamId == null || !_rescues.TryGetValue(steamId, out count)) return 0;
            return count;
        }

        // A player who falls far below the lowest spawn point, or is never put
        // at a spawn point, is moved back into the arena; after MaxRescues moves
        // (or when no move is possible) they are counted out, so the round can
        // still end. Checked every 0.25 s against the map's lowest spawn point,
        // so it holds for whichever map is drawn.
        private static Arena _netArena;
        private static float _netSince;
        private static float _nextNet;
        /// <summary>
        /// Measured from the lowest spawn point. With the lowest spawn at y=10, anything under
        /// y=-110 is outside.
        /// </summary>
        private const float VoidDepth = 120f;      // this far under the lowest spawn point is outside
        private const float VoidDwell = 3f;        // and for this long
        private const float UnspawnedGrace = 20f;  // time allowed to be put at a spawn point

        // Moves back in before a player is counted out instead.
        private const int MaxRescues = 3;

        private static readonly Dictionary<string, float> _outsideSince = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> _rescues = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> _countedOutAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> _firstSeen = new Dictionary<string, float>();

        private static void KeepEveryoneIn()
        {
            var arena = Arena.instance;
            var level = LevelGenerator.Instance;
            if (arena == null || level == null || !level.Generated) return;

            // A new Arena instance means a new arena, and every count restarts.
            if (arena != _netArena)
            {
                _netArena = arena;
                _netSince = Time.time;
                _outsideSince.Clear();
                _rescues.Clear();
                _countedOutAt.Clear();
                _firstSeen.Clear();
            }

            if (Time.time < _nextNet) return;
            _nextNet = Time.time + 0.25f;

            var spawns = UnityEngine.Object.FindObjectsOfType<SpawnPoint>();
            if (spawns.Length == 0) return;
            // The lowest spawn point's height minus VoidDepth.
            float voidLine = spawns.Min(s => s.transform.position.y) - VoidDepth;

            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                string key = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(key)) continue;
                // The first sighting starts the UnspawnedGrace clock for a player.
                if (!_firstSeen.ContainsKey(key)) _firstSeen[key] = Time.time;

                // Counted out, or down: nothing to keep here.
                if (p.isDisabled || p.deadSet) { _outsideSince.Remove(key); continue; }

                // Counted out a moment ago: give the game time to settle it.
                float handled;
                // For 10 s after being counted out the player is skipped, so CountOut doesn't run
                // again while the death is settling.
                if (_countedOutAt.TryGetValue(key, out handled) && Time.time - handled < 10f) continue;

                float y;
                string where;
                if (!p.spawned)
                {
                    // Never put at a spawn point: after the grace period this is
                    // handled like being outside.
                    if (Time.time - Mathf.Max(_netSince, _firstSeen[key]) < UnspawnedGrace) continue;
                    where = "not put at a spawn point " + UnspawnedGrace.ToString("0") + " s after arriving";
                }
                else
                {
                    // While tumbling, the tumble body carries the position, so that transform is
                    // measured.
                    y = (p.isTumbling && p.tumble != null ? p.tumble.transform : p.transform).position.y;
                    if (y >= voidLine) { _outsideSince.Remove(key); continue; }
                    float since;
                    // The first check below the line only starts the clock. The player has to stay
                    // under it for VoidDwell (3 s) before anything is done.
                    if (!_outsideSince.TryGetValue(key, out since)) { _outsideSince[key] = Time.time; continue; }
                    if (Time.time - since < VoidDwell) continue;
                    where = "at y=" + y.ToString("0") + ", " + (voidLine - y + VoidDepth).ToString("0") + " m under the lowest spawn point";
                }
                _outsideSince.Remove(key);

                // Every attempt counts, including ones that failed. With MaxRescues = 3, the
                // fourth time a player is outside they are counted out.
                int tries = _rescues.TryGetValue(key, out tries) ? tries + 1 : 1;
                _rescues[key] = tries;
                string name = SemiFunc.PlayerGetName(p);

                Vector3 spot;
                // MoveIn only runs once a spot has been found. If there is no spot or the move
                // fails, the player is counted out.
                if (tries <= MaxRescues && RescueSpot(arena, spawns, p, out spot) && MoveIn(p, spot))
                {
                    Plugin.Log.LogInfo("[LanviVan] Arena: " + name + " was outside it (" + where + "); moved back in (move " + tries + " of " + MaxRescues + ").");
                    continue;
                }

                // No spot to move them to, or too many moves already.
                Plugin.Log.LogWarning("[LanviVan] Arena: " + name + " is outside it (" + where + ") and could not be kept in; counting them out.");
                // Starts the 10 s skip above.
                _countedOutAt[key] = Time.time;
                CountOut(p);
            }
        }

        // Where to put a player the arena has lost: on a platform while a round
        // runs, otherwise (or when no platform is left) at the spawn point
        // farthest from every other player.
        static bool RescueSpot(Arena arena, SpawnPoint[] spawns, PlayerAvatar who, out Vector3 spot)
        {
            spot = Vector3.zero;
            // While a round runs, a platform spot comes first, which also advances the platform
            // rotation.
            if (RoundStarted(arena) && TrySpawnSpot(out spot)) return true;

            var others = SemiFunc.PlayerGetAll().Where(o => o != null && o != who && o.spawned).ToList();
            SpawnPoint best = null;
            float bestDistance = -1;
            foreach (var s in spawns)
            {
                if (s == null) continue;
                // With no other players, every spawn scores 0 and the first non-null spawn is
                // picked, because it beats -1.
                float nearest = others.Count == 0 ? 0
                    : others.Min(o => Vector3.Distance(o.transform.position, s.transform.position));
                if (nearest > bestDistance) { bestDistance = nearest; best = s; }
            }
            if (best == null) return false;
            // Slightly above the spawn point.
            spot = best.transform.position + Vector3.up * 0.3f;
            return true;
        }

        // Move a player the way /tp does, then stop whatever motion the body
        // still had.
        private static bool MoveIn(PlayerAvatar p, Vector3 spot)
        {
            // If the teleport fails the body is left alone and the caller counts the player out.
            if (!DevActions.TeleportPlayer(p, spot, p.transform.rotation)) return false;

            try
            {
                var body = p.tumble != null && p.tumble.physGrabObject != null ? p.tumble.physGrabObject.rb : null;
                if (body != null) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
            catch (Exception e) { Faults.Note(e); }
            return true;
        }

        // Kill the player the game's own way (PlayerDeath(-1)). A protected
        // player loses the protection for that moment so the death goes through.
        private static void CountOut(PlayerAvatar p)
        {
            string steamId = SemiFunc.PlayerGetSteamID(p);
            bool wasProtected = DevActions.IsProtected(steamId);
            // Protection is lifted only around this death. The finally puts it back even when
            // PlayerDeath throws.
            if (wasProtected) DevActions.ProtectedPlayers.Remove(steamId);
            try
            {
                // Both excuses are opened before the kill so that the kill itself gets through.
                AntiCheat.Excuse(p, 5f);
                SeekBridge.AllowKill(steamId, 5f);
                p.PlayerDeath(-1);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Arena: couldn't count " + SemiFunc.PlayerGetName(p) + " out: " + e.Message);
            }
            finally
            {
                if (wasProtected) DevActions.ProtectedPlayers.Add(steamId);
            }
        }

        // Remove the items in the scene: grabbable objects carrying
        // ItemAttributes that don't belong to a player or a hinged structure.
        // Networked ones are destroyed through Photon on the master client,
        // the rest locally.
        private static void ClearItems()
        {
            int n = 0;
            foreach (var physGrabObject in SceneScan.All<PhysGrabObject>(2f))
            {
                if (physGrabObject == null) continue;
                var go = physGrabObject.gameObject;
                // The checks skip player bodies, death heads and hinged structures before the item
                // test. These can hold ItemAttributes in their children too.
                if (go.GetComponentInChildren<PlayerTumble>(true) != null) continue;   // belongs to a player
                if (go.GetComponentInChildren<PlayerDeathHead>(true) != null) continue; // belongs to a player
                if (go.GetComponentInChildren<PhysGrabHinge>(true) != null) continue;   // dismantlable structure
                if (go.GetComponentInChildren<ItemAttributes>(true) == null) continue;  // not an item
                try
                {
                    var pv = physGrabObject.GetComponent<PhotonView>();
                    // Tick only runs on the master client or in single player. This branch covers
                    // single player and objects without a PhotonView.
                    if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(pv);
                    else UnityEngine.Object.Destroy(go);
                    n++;
                }
                catch (Exception e) { Faults.Note(e); }
            }
            if (n > 0) Plugin.Log.LogInfo("[LanviVan] Sumo: cleared " + n + " item(s).");
        }

        // --- lives and respawn ---------------------------------------------

        private static void ForgetLives()
        {
            _endgame = false;
            _livesArena = null;
            _livesLeft.Clear();
            _dueBack.Clear();
        }

        // Extra lives per player in the current arena mode. 0 in an endgame
        // mode and on race levels.
        internal static int Allowance()
        {
            if (_endgame)
                return 0;
            if (IsRaceLevel())
                return 0;
            // A negative setting counts as 0 lives.
            return Mathf.Max(0, Sumo ? Plugin.SumoExtraLives.Value : Plugin.BrawlExtraLives.Value);
        }

        private static bool IsRaceLevel()
        {
            try
            {
                var rm = RunManager.instance;
                return rm != null && MiniGames.IsRace(rm.levelCurrent);
            }
            catch (Exception e)
            {
                Faults.Note(e);
                // A failed check counts as "not a race", so lives are still given.
                return false;
            }
        }

        // Lives a player has left: -1 before the count starts, 0 once spent.
        internal static int LivesLeft(PlayerAvatar p)
        {
            string steamId = p != null ? SemiFunc.PlayerGetSteamID(p) : null;
            if (string.IsNullOrEmpty(steamId))
                return -1;
            int left;
            // -1 also covers a missing steam id and a player not counted yet.
            return _livesLeft.TryGetValue(steamId, out left) ? left : -1;
        }

        // Somebody is dead but still owed a respawn that is due (or at most
        // HoldGrace seconds overdue), so the round must not end around them.
        internal static bool RespawnPending()
        {
            if (Allowance() <= 0) return false;
            float now = Time.time;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                // Only dead or disabled players can be owed a respawn.
                if (p == null || (!p.isDisabled && !p.deadSet)) continue;
                string steamId = SemiFunc.PlayerGetSteamID(p);
                int left;
                float due;
                // For example, a respawn due at t=30 keeps the arena open until t=35, even if no
                // platform was found for it.
                if (!string.IsNullOrEmpty(steamId) && _livesLeft.TryGetValue(steamId, out left) && left > 0
                    && _dueBack.TryGetValue(steamId, out due) && now < due + HoldGrace)
                    return true;
            }
            return false;
        }

        // How long past its due time a respawn still holds the arena open.
        private const float HoldGrace = 5f;

        // Bring dead players back on an arena platform once the respawn delay
        // has passed, one life at a time, until their lives are spent.
        private static void LivesTick()
        {
            var arena = Arena.instance;
            if (arena == null)
            {
                // No arena any more: forget the lives.
                if (_livesArena != null) ForgetLives();
                return;
            }
            // A new arena resets lives, due times and the platform rotation.
            if (arena != _livesArena)
            {
                _livesArena = arena;
                _livesLeft.Clear();
                _dueBack.Clear();
                _spawnTurn = 0;
            }
            int spawnLives = Allowance();
            if (spawnLives <= 0) return;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                string steamId = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(steamId)) continue;
                // The allowance is read when a player is first counted. A later change to the
                // setting leaves existing counts as they are.
                if (!_livesLeft.ContainsKey(steamId)) _livesLeft[steamId] = spawnLives;
                if (!p.isDisabled && !p.deadSet)
                {
                    // Being alive clears the due time, so the next death starts a fresh delay.
                    _dueBack.Remove(steamId);
                    continue;
                }
                if (_livesLeft[steamId] <= 0) continue;   // out for good
                float due;
                if (!_dueBack.TryGetValue(steamId, out due))
                {
                    // The delay counts from the first tick that sees the death.
                    _dueBack[steamId] = Time.time + Mathf.Max(0f, Plugin.ArenaRespawnDelay.Value);
                    continue;
                }
                if (Time.time < due) continue;
                // Wait until there is a death head to move and a platform to
                // put them on.
                if (p.playerDeathHead == null || p.playerDeathHead.physGrabObject == null) continue;
                Vector3 spot;
                if (!TrySpawnSpot(out spot)) continue;
                _dueBack.Remove(steamId);
                // The life is taken before Respawn runs.
                _livesLeft[steamId]--;
                Respawn(p, spot, _livesLeft[steamId]);
            }
        }

        private static void Respawn(PlayerAvatar p, Vector3 where, int left)
        {
            try
            {
                // Move the death head to the spot first and stop it, so the
                // player is revived there.
                var head = p.playerDeathHead.physGrabObject;
                // The head is moved and stopped first, so Revive brings the player back at the
                // spot.
                head.Teleport(where, head.transform.rotation);
                if (head.rb != null) { head.rb.velocity = Vector3.zero; head.rb.angularVelocity = Vector3.zero; }
                AntiCheat.Excuse(p, 5f);
                // The teleport and heal follow Revive and act on the revived player.
                p.Revive(false);
                DevActions.TeleportPlayer(p, where, p.transform.rotation);
                DevActions.HealPlayer(p, 0);
                // In Sumo a player comes back down on the ground like everyone else.
                if (Sumo && p.tumble != null)
                {
                    p.tumble.TumbleRequest(true, false);
                    p.tumble.TumbleOverrideTime(3f);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Couldn't put " + SemiFunc.PlayerGetName(p) + " back in: " + e.Message);
                return;
            }
            // When left is 0, this was the last life.
            DevActions.NotifyF(left > 0 ? "{0} is back in, {1} live(s) left." : "{0} is back in on their last life.",
                SemiFunc.PlayerGetName(p), left);
        }

        // Above the middle of a standing arena platform. Rotated between
        // platforms (_spawnTurn) so a run of deaths does not pile everyone onto one.
        private static bool TrySpawnSpot(out Vector3 spot)
        {
            spot = Vector3.zero;
            // At least 1 m above the platform top, whatever the setting says.
            float height = Mathf.Max(1f, Plugin.ArenaRespawnHeight.Value);
            var platforms = UnityEngine.Object.FindObjectsOfType<ArenaPlatform>()
                .Where(pl => pl != null && pl.meshRenderer != null &&
                    (pl.currentState == ArenaPlatform.States.Middle || pl.currentState == ArenaPlatform.States.Active))
                .ToList();
            if (platforms.Count == 0) return false;
            // For example, with 3 platforms successive turns pick 0, 1, 2, 0 and so on.
            var p = platforms[Mathf.Abs(_spawnTurn++) % platforms.Count];
            Bounds b = p.meshRenderer.bounds;
            spot = new Vector3(b.center.x, b.max.y + height, b.center.z);
            return true;
        }

        // Every player's current upgrade levels, by steam id.
        private static Dictionary<string, Dictionary<string, int>> Capture()
        {
            var all = new Dictionary<string, Dictionary<string, int>>();
            var sm = StatsManager.instance;
            if (sm == null) return all;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                string steamId = SemiFunc.PlayerGetSteamID(p);
                // If a steam id shows up twice, the first player's levels are kept.
                if (string.IsNullOrEmpty(steamId) || all.ContainsKey(steamId)) continue;
                var levels = new Dictionary<string, int>();
                foreach (var key in Upgrades)
                    levels[key] = Level(sm, key, steamId);
                all[steamId] = levels;
            }
            return all;
        }

        // "Health=10,Stamina=10,..." into a target level per upgrade.
        internal static Dictionary<string, int> ParseTargets(string spec)
        {
            var targets = new Dictionary<string, int>();
            // Every upgrade starts at 0, so an empty or blank spec zeroes them all.
            foreach (var key in Upgrades) targets[key] = 0;
            if (string.IsNullOrWhiteSpace(spec)) return targets;
            foreach (var part in spec.Split(','))
            {
                string pair = part.Trim();
                int eq = pair.IndexOf('=');
                // Parts without '=' or with an empty name before it are skipped.
                if (eq <= 0) continue;
                string name = pair.Substring(0, eq).Trim();
                string key = Upgrades.FirstOrDefault(u => u.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                {
                    Plugin.Log.LogWarning("[LanviVan] Mini-game loadout: no upgrade called '" + name + "'.");
                    continue;
                }
                int value;
                // A value that won't parse leaves the upgrade at 0. Negative values become 0.
                if (int.TryParse(pair.Substring(eq + 1).Trim(), out value))
                    targets[key] = Mathf.Max(0, value);
            }
            return targets;
        }

        private static void ApplyTargets(Dictionary<string, int> targets)
        {
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                string steamId = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(steamId)) continue;
                foreach (var kv in targets)
                    SetTarget(steamId, kv.Key, kv.Value);
            }
        }

        // Set one player's level through the game's own tester upgrade command
        // (the same one /upgrade uses).
        private static void SetTarget(string steamId, string token, int level)
        {
            var sm = StatsManager.instance;
            var pm = PunManager.instance;
            if (sm == null || pm == null) return;
            // The command takes a change, not a level. For example, going from 3 to 10 sends +7,
            // and going from 10 to 3 sends -7.
            int delta = level - Level(sm, token, steamId);
            if (delta == 0) return;
            // Our own change is marked and excused, so neither the upgrade
            // sharing nor the anti-cheat takes it for a player's doing.
            UpgradeShare.MarkEcho(steamId, token, 3f);
            AntiCheat.Excuse(steamId, 5f);
            try
            {
                // Sent to every client so they all apply the same change. In single player the
                // method is called directly.
                if (SemiFunc.IsMultiplayer() && pm.photonView != null)
                    pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, steamId, token, delta);
                else
                    pm.TesterUpgradeCommandRPC(steamId, token, delta);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Couldn't set " + token + " for " + steamId + ": " + e.Message);
            }
        }

        private static int Level(StatsManager sm, string token, string steamId)
        {
            if (sm.dictionaryOfDictionaries == null) return 0;
            Dictionary<string, int> value;
            int level;
            // The game's stat dictionary is named "playerUpgrade" + token. A missing dictionary or
            // player reads as level 0.
            return sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + token, out value)
                && value != null && value.TryGetValue(steamId, out level) ? level : 0;
        }
    }
}
