using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>The companion's full toolkit: monsters, items, upgrades, players, world and progression actions.</summary>
    internal static class DevActions
    {
        internal static bool OneShotEnabled { get; private set; }

        private static PendingCompletion _pending;
        private static int _quiet;

        public static readonly HashSet<string> ProtectedPlayers = new HashSet<string>();
        private static readonly List<PhysGrabHinge> _doorQueue = new List<PhysGrabHinge>();
        private static readonly List<EnemyParent> _tempEnemies = new List<EnemyParent>();
        private static readonly List<GameObject> _filled = new List<GameObject>();
        private static readonly Dictionary<string, int> _sprintGranted = new Dictionary<string, int>();

        // ---- guards ---------------------------------------------------------------------

        /// <summary>True when the local player may run anything; says why otherwise. <paramref name="notify"/>
        /// turns off the chat message for callers that ask on every frame.</summary>
        public static bool Allowed(bool notify = true)
        {
            // "Host-only" means host-only: outside a lobby's host role this mod does nothing.
            if (!HostGate.Active)
            {
                if (notify) Notify("LanviVan is host-only — you aren't hosting this lobby.");
                return false;
            }
            // The host can switch this mod off for the whole lobby.
            if (HostLockout.LockedByHost)
            {
                if (notify) Notify("The host has disabled this mod's shared features here.");
                return false;
            }
            try
            {
                // Game calls made before the run exists may throw, and that is treated as not
                // allowed.
                if (RunManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer()) return true;
            }
            catch { }
            if (notify) Notify("Host / singleplayer only.");
            return false;
        }

        public static Vector3 FacingFlat()
        {
            Vector3 fwd = Relay.LookForward; fwd.y = 0f;
            // If the look direction is nearly vertical (flat length under 0.1), world forward is
            // used so the result is never zero.
            return fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
        }

        public static Vector3 InFrontOfPlayer(float dist = 2f)
        {
            Vector3 basePos = Relay.MePosition;
            Vector3 fwd = Relay.LookForward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 target = basePos + fwd * dist;
            // Casts from 1.5 m above, down at most 8 m, ignoring triggers, to land on the floor.
            // With no hit, the spot stays at the player's height.
            if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                target = hit.point;
            return target + Vector3.up * 0.3f;
        }

        /// <summary>Rotation that faces the player's camera - otherwise spawns come out sideways.</summary>
        public static Quaternion SpawnRotation()
        {
            Vector3 fwd = Relay.LookForward; fwd.y = 0f;
            // Looking straight up or down gives no flat direction, so no rotation is applied.
            return fwd.sqrMagnitude < 0.01f ? Quaternion.identity : Quaternion.LookRotation(fwd.normalized, Vector3.up);
        }

        // ---- monsters & items ------------------------------------------------------------

        /// <summary>Spawns the enemy setup SpawnCount times in front of the player. In online play the object
        /// is networked so the whole lobby sees it. Unless the "permanent" option is on, spawns are tracked
        /// as temporary and removed once killed.</summary>
        public static void SpawnEnemy(EnemySetup setup)
        {
            if (!Allowed() || setup == null || setup.spawnObjects == null) return;
            // Always spawns between 1 and 100, whatever the setting says.
            int count = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            for (int n = 0; n < count; n++) SpawnEnemyOnce(setup, n, count);
            Notify(Plugin.SpawnEnemiesPermanent.Value
                ? $"Spawned {count}x '{setup.name}' — permanent (respawns when killed)."
                : $"Spawned {count}x '{setup.name}' — temporary (stays until killed, then gone).");
        }

        private static Vector3 BatchOffset(int index, int total)
        {
            // A single spawn lands exactly on the target spot.
            if (total <= 1) return Vector3.zero;
            // The spawns are spread round a ring, and the radius grows by 0.05 m per index. For
            // example, with 4 spawns index 1 sits at 90° and 0.85 m, and index 3 at 270° and 0.95
            // m.
            float a = index / (float)total * Mathf.PI * 2f, r = 0.8f + index * 0.05f;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
        }

        private static void SpawnEnemyOnce(EnemySetup setup, int index, int total)
        {
            Vector3 pos = InFrontOfPlayer(2f) + BatchOffset(index, total);
            int spawned = 0;
            foreach (PrefabRef pf in setup.spawnObjects)
            {
                if (pf == null) continue;
                // In online play InstantiateRoomObject makes the object belong to the room rather
                // than to the host, so every client gets it. Offline it is a plain Instantiate.
                GameObject go = GameManager.instance != null && GameManager.instance.gameMode != 0
                    ? PhotonNetwork.InstantiateRoomObject(pf.ResourcePath, pos, SpawnRotation())
                    : UnityEngine.Object.Instantiate(pf.Prefab, pos, SpawnRotation());
                var ep = go.GetComponent<EnemyParent>();
                if (ep != null)
                {
                    ep.SetupDone = true;
                    go.GetComponentInChildren<Enemy>()?.EnemyTeleported(pos);
                    ep.firstSpawnPointUsed = true;
                    if (!Plugin.SpawnEnemiesPermanent.Value) TrackTempSpawn(ep);
                }
                spawned++;
            }
        }

        /// <summary>Drops an item in front of the player, networked in online play.</summary>
        public static void SpawnItem(Item item)
        {
            if (!Allowed() || item == null || item.prefab == null) return;
            int count = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            for (int n = 0; n < count; n++)
            {
                Vector3 pos = InFrontOfPlayer(2f) + BatchOffset(n, count);
                if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                    PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, SpawnRotation());
                else UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, SpawnRotation());
            }
            Notify($"Spawned {count}x '{item.name}' in front of you.");
        }

        /// <summary>Drops a valuable in front of the player, with its value run through the game's own
        /// formula.</summary>
        public static void SpawnValuable(PrefabRef pf)
        {
            if (!Allowed() || pf == null) return;
            int count = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            for (int n = 0; n < count; n++)
            {
                Vector3 pos = InFrontOfPlayer(2f) + BatchOffset(n, count);
                GameObject go = GameManager.instance != null && GameManager.instance.gameMode != 0
                    ? PhotonNetwork.InstantiateRoomObject(pf.ResourcePath, pos, SpawnRotation())
                    : UnityEngine.Object.Instantiate(pf.Prefab, pos, SpawnRotation());
                var vo = go != null ? go.GetComponent<ValuableObject>() : null;
                if (vo != null) vo.DollarValueSetLogic();
            }
            Notify($"Spawned {count}x valuable in front of you.");
        }

        // ---- progression & survival ------------------------------------------------------

        /// <summary>Gives every upgrade +amount: to the requesting player through <see cref="GiveUpgrade"/>,
        /// otherwise to the host through the game's own upgrade command.</summary>
        public static void MaxUpgrades(int amount)
        {
            if (!Allowed()) return;
            if (Relay.Requester != null)
            {
                PlayerAvatar target = Relay.Requester;
                int n = 0;
                // Suppresses each per-upgrade chat line during the batch, so only the summary
                // below shows. The log still records each one.
                using (Quiet())
                    foreach (string up in SharedUpgrades.UpgradeNames)
                    {
                        GiveUpgrade(target, up, amount);
                        n++;
                    }
                Notify($"Gave {SemiFunc.PlayerGetName(target)} +{amount} of {n} upgrades.");
                return;
            }
            var stats = StatsManager.instance;
            if (stats == null || stats.dictionaryOfDictionaries == null) { Notify("No StatsManager yet."); return; }
            var upgradeKeys = new List<string>();
            foreach (string key in stats.dictionaryOfDictionaries.Keys)
                if (key.StartsWith("playerUpgrade")) upgradeKeys.Add(key.Substring("playerUpgrade".Length));
            AntiCheat.ExcuseEveryone(5f);   // one excuse covers the whole batch
            // Count runs the predicate once per key, so each command is sent exactly once. done
            // counts only the commands that were accepted.
            int done = upgradeKeys.Count(name => RunCommand($"upgrade {name} {amount}"));
            Notify($"Gave +{amount} of {done}/{upgradeKeys.Count} upgrades.");
        }

        /// <summary>Jumps the current run to level N (the game's levelnum).</summary>
        public static void SetLevel(int n)
        {
            if (!Allowed()) return;
            if (RunCommand($"levelnum {n}")) Notify($"Jumping to level {n}.");
        }

        public static void GiveCash(long n)
        {
            if (!Allowed()) return;
            if (Plugin.BigMoney.Value) { Wealth.SetCurrency(n); Notify("Balance set to $" + Wealth.Format(n) + "K."); return; }
            // Clamps the long into int range for the cash command. For example, 5,000,000,000
            // becomes 2,147,483,647, and any negative becomes 0.
            int amount = n > int.MaxValue ? int.MaxValue : n < 0 ? 0 : (int)n;
            if (RunCommand($"cash {amount}")) Notify($"Cash set to {amount}.");
        }

        public static void ToggleGodMode()
        {
            if (!Allowed()) return;
            // A requesting player gets the per-player godmode toggle. Otherwise the game's own
            // godmode command runs.
            if (Relay.Requester != null) SetPlayerGod(Relay.Requester, !IsPlayerGod(Relay.Requester));
            else RunCommand("godmode");
        }

        public static void ToggleInfiniteEnergy()
        {
            if (!Allowed()) return;
            // For a requesting player this goes through the stamina upgrade instead.
            if (Relay.Requester != null) ToggleInfiniteSprint(Relay.Requester);
            else RunCommand("energy");
        }

        public static void Heal()
        {
            if (!Allowed()) return;
            PlayerAvatar me = Relay.Me;
            if (me != null && me.playerHealth != null) HealPlayer(me);
            else RunCommand("health 100");
        }

        // ---- always-available actions (keybinds / panel) ---------------------------------

        /// <summary>Heal a player by a fixed amount, or to full when amount is 0. Other players in online play
        /// are healed through HealOther.</summary>
        public static void HealPlayer(PlayerAvatar target, int amount = 0)
        {
            if (!Allowed() || target == null || target.playerHealth == null) return;
            AntiCheat.Excuse(target, 5f);
            // Full heal uses max health, but never less than 1.
            int heal = amount > 0 ? amount : Mathf.Max(1, target.playerHealth.maxHealth);
            // Heal is used for the local player and offline. HealOther is used for anyone else in
            // online play.
            if (target.isLocal || !SemiFunc.IsMultiplayer()) target.playerHealth.Heal(heal, true);
            else target.playerHealth.HealOther(heal, true);
            Notify(amount > 0
                ? $"Healed {SemiFunc.PlayerGetName(target)} +{heal}."
                : $"Healed {SemiFunc.PlayerGetName(target)} to full ({heal}).");
        }

        public static void HealEveryone(int amount = 0)
        {
            if (!Allowed()) return;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null) HealPlayer(p, amount);
        }

        /// <summary>Revive a dead player through the avatar's own Revive.</summary>
        public static void RevivePlayer(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            // A player counts as dead if either isDisabled or deadSet is set.
            if (!target.isDisabled && !target.deadSet) { Notify($"{SemiFunc.PlayerGetName(target)} isn't dead."); return; }
            AntiCheat.Excuse(target, 5f);
            target.Revive(false);
            Notify($"Revived {SemiFunc.PlayerGetName(target)}.");
        }

        public static void Revive()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null && (p.isDisabled || p.deadSet)) { AntiCheat.Excuse(p, 5f); p.Revive(false); n++; }
            Notify(n > 0 ? $"Revived {n} player(s)." : "Nobody needs reviving.");
        }

        // ---- one-shot gun ------------------------------------------------------------------

        /// <summary>One-shot: any hit kills.</summary>
        public static void ToggleOneShot()
        {
            // Switching off is always allowed.
            if (!OneShotEnabled && !Allowed()) return;
            OneShotEnabled = !OneShotEnabled;
            Notify(OneShotEnabled ? "One-shot: ON — any hit kills." : "One-shot: OFF.");
        }

        public static void SpawnOneShotGun()
        {
            if (!Allowed()) return;
            var stats = StatsManager.instance;
            if (stats == null || stats.itemDictionary == null) { Notify("No item dictionary yet."); return; }
            string want = Plugin.GunItemName.Value.ToLowerInvariant();
            // The first pass wants a name match that actually carries an ItemGun somewhere in its
            // prefab. The second pass accepts any name match.
            Item item = stats.itemDictionary.Values
                            .FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Contains(want) // any gun-looking item ...
                                && x.prefab != null && x.prefab.Prefab != null && x.prefab.Prefab.GetComponentInChildren<ItemGun>(true) != null)
                        ?? stats.itemDictionary.Values   // ... else anything matching the name
                            .FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Contains(want));
            if (item == null || item.prefab == null)
                { Notify($"No item matching '{want}'. Try a different Gun/GunItemName."); return; }
            Vector3 pos = InFrontOfPlayer(2f);
            GameObject go = GameManager.instance != null && GameManager.instance.gameMode != 0
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, SpawnRotation())
                : UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, SpawnRotation());
            RenameGun(go, item);
            // Switches one-shot on only if it is off, so spawning a second gun doesn't toggle it
            // back off.
            if (!OneShotEnabled) ToggleOneShot();
            Notify($"Spawned '{Plugin.GunDisplayName.Value}'. One-shot is ON.");
        }

        /// <summary>Cosmetic only - gives the spawned gun the configured display name. Best-effort; every
        /// failure is swallowed.</summary>
        private static void RenameGun(GameObject go, Item item)
        {
            if (go == null) return;
            string name = Plugin.GunDisplayName.Value;
            try
            {
                var attrs = go.GetComponent<ItemAttributes>();
                if (attrs != null) { attrs.itemName = name; attrs.instanceName = name; }
                // This edits the Item entry taken from the item dictionary, not only the spawned
                // instance, so later spawns of that item carry the name too.
                if (item != null) { item.itemName = name; item.itemNameLocalized = null; }
                go.name = "LanviVan " + name;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Gun rename failed (cosmetic only): " + e.Message); }
        }

        // ---- energy --------------------------------------------------------

        /// <summary>SteamIDs whose items never use energy.</summary>
        public static readonly HashSet<string> InfiniteEnergy = new HashSet<string>();

        public static bool HasInfiniteEnergy(PlayerAvatar p) =>
            p != null && InfiniteEnergy.Contains(SemiFunc.PlayerGetSteamID(p));

        /// <summary>Switch one player's item-energy exemption.</summary>
        public static void ToggleInfiniteItemEnergy(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            // A player without a SteamID can't be added to the set, so nothing changes.
            if (string.IsNullOrEmpty(id)) return;
            if (InfiniteEnergy.Remove(id)) Notify($"{SemiFunc.PlayerGetName(target)}: item energy back to normal.");
            else { InfiniteEnergy.Add(id); Notify($"{SemiFunc.PlayerGetName(target)}: items no longer use energy."); }
            // The new state is sent out after every change.
            FlightController.SendEnergyState();
        }

        // ---- item / valuable mass control ------------------------------------------------------------

        /// <summary>Moves every loose valuable / item to in front of the host, in rows of six.
        /// <see cref="PhysGrabObject.Teleport"/> is used, so the whole lobby sees it move.</summary>
        public static void TeleportAllItems()
        {
            if (!Allowed()) return;
            Vector3 spot = InFrontOfPlayer(2.5f);
            Vector3 right = Vector3.Cross(Vector3.up, FacingFlat()).normalized;
            Vector3 fwd = FacingFlat();
            int moved = 0, idx = 0;
            foreach (PhysGrabObject pgo in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
            {
                if (!LootFilter.IsLooseCargo(pgo)) continue;
                int layer = idx / 6, slot = idx % 6;          // wide rows, not one tall pole
                Vector3 offset = right * ((slot - 2.5f) * 0.6f) + fwd * (layer * 0.6f);
                pgo.Teleport(spot + offset + Vector3.up * 0.3f, pgo.transform.rotation);
                moved++; idx++;
            }
            Notify($"Teleported {moved} item(s) to you.");
        }

        /// <summary>Kills one enemy. Bodiless monsters (no EnemyHealth) are put into the despawn state,
        /// optionally dropping an orb first; others take one hit big enough to get through their armour,
        /// or die outright when fully armoured.</summary>
        /// <returns>Whether this killed anything.</returns>
        public static bool KillOne(EnemyParent parent)
        {
            if (parent == null) return false;
            var enemy = parent.GetComponentInChildren<Enemy>(true);
            if (enemy == null) return false;
            var health = enemy.Health;
            if (health == null)
            {
                // The orb drops at the enemy's centre, or at the parent's position when there is
                // no centre transform.
                Vector3 orbAt = enemy.CenterTransform != null ? enemy.CenterTransform.position : parent.transform.position;
                if (Plugin.AlwaysDropOrbs.Value)
                    EnemyOrbs.SpawnOrbAt(orbAt, EnemyOrbs.OrbTierFor(parent));
                enemy.CurrentState = EnemyState.Despawn;
                return true;
            }
            // Armour (damageResistance) soaks part of every hit, so the hurt is scaled up past it.
            float armour = Mathf.Min(health.damageResistance, 1f);
            // Armour is capped at 1 just above. At exactly 1 the division would be by zero and
            // nothing would get through, so Death is called directly.
            if (armour >= 1f) health.Death(Vector3.zero);
            else health.Hurt(Mathf.Max(1, Mathf.CeilToInt(health.healthCurrent / (1f - armour))), Vector3.zero);
            return true;
        }

        /// <summary>Kills every active monster.</summary>
        public static void KillAllMonsters()
        {
            if (!Allowed()) return;
            EnemyDirector director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) { Notify("No enemy director yet."); return; }
            int killed = 0;
            // Iterates a snapshot, so changes to enemiesSpawned during kills don't break the loop.
            foreach (EnemyParent parent in director.enemiesSpawned.ToList())
            {
                if (parent == null || parent.GetComponentInChildren<Enemy>(true) == null) continue;
                if (KillOne(parent)) killed++;
            }
            Notify(killed > 0 ? $"Killed {killed} monster(s)." : "No monsters on the map.");
        }

        // ---- doors -----------------------------------------------------------------

        /// <summary>Doors still left to tear out (spread over a few frames so the game doesn't hitch).</summary>
        public static int DoorsPending => _doorQueue.Count;

        /// <summary>Queues every still-standing hinge for removal, except those whose rigidbody belongs to a
        /// ToiletFun. They go out a few per frame, through the game's own DestroyHinge.</summary>
        public static void DestroyAllDoors()
        {
            if (!Allowed()) return;
            var wallBodies = new HashSet<GameObject>();
            foreach (ToiletFun tf in UnityEngine.Object.FindObjectsOfType<ToiletFun>())
                if (tf != null && tf.hingeRigidBody != null) wallBodies.Add(tf.hingeRigidBody.gameObject);
            // A new call throws away any sweep still in progress and restarts the count below.
            _doorQueue.Clear();
            foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
            {
                // The whole hinge GameObject is skipped when it is the hinge body of a ToiletFun.
                if (hinge == null || hinge.dead || wallBodies.Contains(hinge.gameObject)) continue;
                _doorQueue.Add(hinge);
            }
            _doorsTornOut = 0;
            if (_doorQueue.Count == 0) { Notify("No doors left standing."); return; }
            Notify($"Tearing out {_doorQueue.Count} door(s)…");
            Plugin.Log.LogInfo($"[LanviVan] Door sweep: {_doorQueue.Count} hinge(s) queued.");
        }
        private static int _doorsTornOut;
        private const int DoorsPerFrame = 4;

        private static void TickDoorSweep()
        {
            if (_doorQueue.Count == 0) return;
            // At 4 hinges per tick, 30 doors take 8 ticks.
            for (int n = 0; n < DoorsPerFrame && _doorQueue.Count > 0; n++)
            {
                // Taking from the end keeps RemoveAt cheap, since nothing has to shift.
                var hinge = _doorQueue[_doorQueue.Count - 1];
                _doorQueue.RemoveAt(_doorQueue.Count - 1);
                if (hinge == null || hinge.dead) continue;   // already gone another way
                try
                {
                    var det = hinge.GetComponent<PhysGrabObjectImpactDetector>();
                    if (det != null) det.destroyDisable = false;
                    hinge.DestroyHinge();
                    _doorsTornOut++;
                }
                catch { /* a hinge the game won't remove - keep going */ }
            }
            // The total is reported once, on the tick that empties the queue. Hinges that threw
            // are not counted.
            if (_doorQueue.Count == 0) Notify($"{_doorsTornOut} door(s) destroyed.");
        }

        // ---- more than one extraction ------------------------------------------------------------------

        /// <summary>Unlocks extraction points and starts the closest idle one (shops excluded).</summary>
        public static void OpenNextExtraction()
        {
            if (!Allowed()) return;
            var rd = RoundDirector.instance;
            if (rd == null || rd.extractionPointList == null) { Notify("No round director."); return; }
            // All points are unlocked and the active flag is cleared first, so a new point can be
            // started while another is already going.
            rd.ExtractionPointsUnlock();
            rd.extractionPointActive = false;
            // The closest idle point, not list order.
            ExtractionPoint next = null;
            float bestDist = float.MaxValue;
            Vector3 here = Relay.MePosition;
            foreach (GameObject go in rd.extractionPointList)
            {
                if (go == null) continue;
                var ep = go.GetComponent<ExtractionPoint>();
                if (ep == null || ep.isShop || ep.currentState != ExtractionPoint.State.Idle) continue;
                // Compares squared distances, which orders the points the same as real distances
                // without a square root.
                float d = (go.transform.position - here).sqrMagnitude;
                if (d < bestDist) { bestDist = d; next = ep; }
            }
            if (next == null) { Notify("No idle extraction point left to open."); return; }
            next.UpdateLock(false);
            next.OnClick();
            Notify("Started the next extraction point.");
        }

        // ---- extraction ----------------------------------------------------------------

        /// <summary>Finishes the current extraction: if the haul is short of this point's share of the goal,
        /// a valuable worth the difference is spawned inside the extraction's volume, then the point is
        /// released and <see cref="Tick"/> completes it.</summary>
        public static void CompleteExtraction()
        {
            if (!Allowed()) return;
            var rd = RoundDirector.instance;
            var ep = CurrentExtraction();
            if (rd == null || ep == null) { Notify("No extraction point found."); return; }
            // Integer share of the goal for one point. For example, 10,000 over 3 points gives
            // 3,333. With no points listed, the whole goal is used.
            int per = rd.extractionPoints > 0 ? rd.haulGoal / rd.extractionPoints : rd.haulGoal;
            int needed = per - rd.currentHaul;
            if (needed > 0)
            {
                SpawnCatalog.EnsureBuilt();
                PrefabRef valuable = SpawnCatalog.Valuables.Select(e => e.Payload as PrefabRef).FirstOrDefault(x => x != null && x.Prefab != null);
                if (valuable == null) { Notify("No valuable prefab available to top the extraction up with."); return; }
                if (!TryGetExtractionBounds(ep, out Bounds floor)) { Notify("Couldn't work out the extraction's volume."); return; }
                // Dropped 0.5 m above the floor of the volume, at its centre, so it lands inside.
                Vector3 where = new Vector3(floor.center.x, floor.min.y + 0.5f, floor.center.z);
                GameObject spawned = SpawnAt(valuable, where);
                var spawnedVo = spawned != null ? spawned.GetComponent<ValuableObject>() : null;
                if (spawnedVo == null) { Notify("Top-up valuable failed to spawn."); return; }
                spawnedVo.dollarValueOverride = needed;
                spawnedVo.DollarValueSetLogic();
                Plugin.Log.LogInfo($"[LanviVan] Extraction top-up: spawned ${needed} at {where}.");
            }
            // The point is released only after any top-up has been spawned and valued.
            ClownExtraction.ForceRelease(ep);
            // Gives the top-up valuable 3 seconds to count towards the haul before Tick forces
            // Success.
            _pending = new PendingCompletion { Point = ep, GoalPer = per, GiveUpAt = Time.time + 3f };
            Notify($"Extraction topped up (+${Mathf.Max(0, needed)}) and completing.");
        }

        // ---- temporary enemy spawns --------------------------------------------

        /// <summary>Tracks a temporary enemy spawn, removed once it has died.</summary>
        public static void TrackTempSpawn(EnemyParent ep)
        {
            // Contains keeps out duplicates, so each enemy is tracked once.
            if (ep != null && !_tempEnemies.Contains(ep)) _tempEnemies.Add(ep);
        }

        private static void TickTempSpawns()
        {
            if (_tempEnemies.Count == 0) return;
            // Walks backwards so RemoveAt doesn't shift the entries still to be visited.
            for (int i = _tempEnemies.Count - 1; i >= 0; i--)
            {
                EnemyParent ep = _tempEnemies[i];
                if (ep == null) { _tempEnemies.RemoveAt(i); continue; }
                Enemy enemy = ep.Enemy;
                // A dead spawn is removed once it has despawned.
                if (enemy != null && enemy.HasHealth && enemy.Health != null && enemy.Health.healthCurrent <= 0)
                {
                    // A dead spawn that is still Spawned stays in the list. It is destroyed only
                    // once Spawned goes false, which keeps the despawn from being cut short.
                    if (!ep.Spawned) { _tempEnemies.RemoveAt(i); DestroyEnemy(ep); }
                    continue;
                }
                // A live spawn keeps its spawned timer topped up so the game doesn't cycle it out.
                if (ep.Spawned && ep.SpawnedTimer < 300f) ep.SpawnedTimerSet(600f);
            }
        }

        private static void DestroyEnemy(EnemyParent ep)
        {
            try
            {
                var view = ep.GetComponent<PhotonView>();
                // PhotonNetwork.Destroy only when a view exists and this is the master in
                // multiplayer. Otherwise the object is destroyed locally.
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.Destroy(view);
                else
                    UnityEngine.Object.Destroy(ep.gameObject);
                Plugin.Log.LogInfo($"[LanviVan] Temporary spawn '{ep.name}' removed — it won't respawn.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Couldn't remove temporary spawn: {e.Message}"); }
        }

        public static void Tick()
        {
            TickTempSpawns();
            TickDoorSweep();
            // Temporary spawns and the door sweep run on every tick, whether or not a completion
            // is pending.
            if (_pending == null) return;
            var rd = RoundDirector.instance;
            var ep = _pending.Point;
            // If the point or the round director is gone, the pending completion is dropped
            // instead of retried.
            if (rd == null || ep == null) { _pending = null; return; }
            // The goal is set no higher than this point's share. For example, a share of 3,333
            // with a haul of 5,000 sets 3,333. While the haul still reads 0, it waits until
            // GiveUpAt.
            int counted = Mathf.Min(_pending.GoalPer, rd.currentHaul);
            if (counted > 0)
            {
                ep.HaulGoalSet(counted);
                Plugin.Log.LogInfo($"[LanviVan] Extraction completing on a counted haul of ${rd.currentHaul}.");
                _pending = null;
            }
            else if (Time.time >= _pending.GiveUpAt)
            {
                // The haul never counted in time: force the point to Success.
                ep.StateSet(ExtractionPoint.State.Success);
                Plugin.Log.LogWarning("[LanviVan] Extraction top-up was never counted — forcing Success.");
                _pending = null;
            }
        }

        public static void ReturnToLobby()
        {
            if (!Allowed()) return;
            var run = RunManager.instance;
            if (run == null) { Notify("No run in progress."); return; }
            // Saved quietly before leaving, so the level change doesn't drop progress.
            SaveRunNow(quiet: true);
            run.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
            Notify("Returning to the lobby…");
        }

        public static void SaveRunNow(bool quiet = false)
        {
            var stats = StatsManager.instance;
            if (stats == null) { if (!quiet) Notify("No stats manager yet."); return; }
            try
            {
                stats.SaveFileSave();
                if (!quiet) Notify("Run saved.");
                Plugin.Log.LogInfo("[LanviVan] Run saved on request.");
            }
            catch (Exception e) { Notify("Save failed — see the log."); Plugin.Log.LogWarning($"[LanviVan] Save failed: {e.Message}"); }
        }

        /// <summary>Sends the truck off to the next level.</summary>
        public static void StartTruck()
        {
            if (!Allowed()) return;
            // Allowed has already checked that RunManager.instance is set.
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            Notify("Truck departing…");
        }

        public static void SpawnCosmeticCrate(int rarityIndex)
        {
            if (!Allowed()) return;
            var director = ValuableDirector.instance;
            if (director == null || director.cosmeticWorldObjectSetups == null || director.cosmeticWorldObjectSetups.Count == 0)
                { Notify("No cosmetic-crate setups available (enter a level)."); return; }
            // An out-of-range index picks the nearest end. For example, 9 with 4 setups picks
            // index 3.
            rarityIndex = Mathf.Clamp(rarityIndex, 0, director.cosmeticWorldObjectSetups.Count - 1);
            ValuableDirector.CosmeticWorldObjectSetup setup = director.cosmeticWorldObjectSetups[rarityIndex];
            if (setup == null || setup.prefab == null) { Notify("Crate prefab missing."); return; }
            Vector3 pos = InFrontOfPlayer(2f);
            if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, pos, SpawnRotation());
            else UnityEngine.Object.Instantiate(setup.prefab.Prefab, pos, SpawnRotation());
            director.cosmeticWorldObjectTargetAmount++;
            Notify($"Spawned {setup.rarity} cosmetic crate.");
        }

        // ---- fill an extraction to quota --------------------------------------------

        /// <summary>Resting size of a prefab, from its root - used to step objects out at their own size so
        /// nothing overlaps. Box/sphere/capsule/mesh colliders first; falls back to the renderer bounds.
        /// Each axis is clamped to 0.2..2 m.</summary>
        private static Vector3 PrefabSize(GameObject prefab)
        {
            if (prefab == null) return Vector3.one * 0.5f;
            Transform root = prefab.transform;
            bool any = false;
            Bounds combined = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                if (!LocalShapeOf(col, out Vector3 lc, out Vector3 ls)) continue;
                // The collider centre is moved into the root's space. The size takes the
                // collider's world scale.
                Vector3 c = root.InverseTransformPoint(col.transform.TransformPoint(lc));
                Vector3 s = Vector3.Scale(ls, col.transform.lossyScale);
                Bounds b = new Bounds(c, s);
                if (!any) { combined = b; any = true; } else combined.Encapsulate(b);
            }
            if (!any)
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    Vector3 c = root.InverseTransformPoint(r.transform.TransformPoint(r.localBounds.center));
                    Vector3 s = Vector3.Scale(r.localBounds.size, r.transform.lossyScale);
                    Bounds b = new Bounds(c, s);
                    if (!any) { combined = b; any = true; } else combined.Encapsulate(b);
                }
            // With no solid collider or renderer, the size falls back to a 0.5 m cube. Each axis
            // ends up between 0.2 and 2 m.
            Vector3 size = any ? combined.size : Vector3.one * 0.5f;
            return new Vector3(Mathf.Clamp(size.x, 0.2f, 2f), Mathf.Clamp(size.y, 0.2f, 2f), Mathf.Clamp(size.z, 0.2f, 2f));
        }

        private static bool LocalShapeOf(Collider col, out Vector3 centre, out Vector3 size)
        {
            switch (col)
            {
                case BoxCollider b: centre = b.center; size = b.size; return true;
                case SphereCollider s: centre = s.center; size = Vector3.one * s.radius * 2f; return true;
                case CapsuleCollider c: centre = c.center; size = new Vector3(c.radius * 2f, c.height, c.radius * 2f); return true;
                // A MeshCollider without a mesh has no shape and is skipped.
                case MeshCollider m when m.sharedMesh != null: centre = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; return true;
                default: centre = Vector3.zero; size = Vector3.zero; return false;
            }
        }

        /// <summary>World bounds of an extraction: its room volume's collider, else its platform's renderer
        /// (at least 2.5 m tall).</summary>
        private static bool TryGetExtractionBounds(ExtractionPoint ep, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (ep == null) return false;
            if (ep.roomVolume != null)
            {
                // The room volume's own collider comes first, then a child collider, including
                // inactive ones.
                Collider col = ep.roomVolume.GetComponent<Collider>() ?? ep.roomVolume.GetComponentInChildren<Collider>(true);
                if (col != null) { bounds = col.bounds; return true; }
            }
            if (ep.platform != null)
            {
                Renderer r = ep.platform.GetComponentInChildren<Renderer>(true);
                if (r != null)
                {
                    bounds = r.bounds;
                    // Only the height is raised, to at least 2.5 m. Width and depth keep the
                    // renderer's size.
                    bounds.size = new Vector3(bounds.size.x, Mathf.Max(2.5f, bounds.size.y), bounds.size.z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The round's current extraction point, else the one closest to the local player.</summary>
        public static ExtractionPoint CurrentExtraction()
        {
            var rd = RoundDirector.instance;
            if (rd == null) return null;
            // The round's own current point always wins. Only without one is the nearest point by
            // squared distance used.
            if (rd.extractionPointCurrent != null) return rd.extractionPointCurrent;
            if (rd.extractionPointList == null) return null;
            ExtractionPoint best = null;
            float bestDist = float.MaxValue;
            Vector3 here = Relay.MePosition;
            foreach (GameObject go in rd.extractionPointList)
            {
                if (go == null) continue;
                var ep = go.GetComponent<ExtractionPoint>();
                if (ep == null) continue;
                float d = (go.transform.position - here).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = ep; }
            }
            return best;
        }

        /// <summary>Packs the current extraction with the smallest valuable (carrying the target money, at most
        /// $100M each) and then the configured cosmetic crates, up to the configured height and object cap.</summary>
        public static void FillExtraction(int targetMoney)
        {
            if (!Allowed()) return;
            ExtractionPoint ep = CurrentExtraction();
            if (ep == null) { Notify("No extraction point found."); return; }
            if (!TryGetExtractionBounds(ep, out Bounds area)) { Notify("Couldn't work out the extraction's volume."); return; }
            var director = ValuableDirector.instance;
            if (director == null || director.cosmeticWorldObjectSetups == null || director.cosmeticWorldObjectSetups.Count == 0)
                { Notify("Crate setups not available yet."); return; }
            // A comma list, trimmed, with empty entries dropped, matched case-insensitively
            // against each setup's rarity name.
            var wanted = new HashSet<string>(Plugin.FillCrateTypes.Value.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0), StringComparer.OrdinalIgnoreCase);
            List<PrefabRef> crates = director.cosmeticWorldObjectSetups
                .Where(s => s != null && s.prefab != null && s.prefab.Prefab != null)
                .Where(s => wanted.Contains(s.rarity.ToString()))
                .Select(s => s.prefab)
                .ToList();
            bool noCrates = crates.Count == 0;
            // Uses the smallest valuable, by the squared size of its clamped bounds, so the most
            // copies fit.
            PrefabRef moneyPrefab = SpawnCatalog.Valuables
                .Select(e => e.Payload as PrefabRef)
                .Where(p => p != null && p.Prefab != null)
                .OrderBy(p => PrefabSize(p.Prefab).sqrMagnitude)
                .FirstOrDefault();
            foreach (PrefabRef crate in crates)
                Plugin.Log.LogInfo($"[LanviVan] Fill size: crate '{crate.PrefabName}' = {PrefabSize(crate.Prefab)}");
            if (moneyPrefab != null)
                Plugin.Log.LogInfo($"[LanviVan] Fill size: money '{moneyPrefab.PrefabName}' = {PrefabSize(moneyPrefab.Prefab)}");

            // FillFullHeight uses the whole volume. Otherwise the height is the smaller of the
            // setting and the volume.
            float height = Plugin.FillFullHeight.Value ? area.size.y : Mathf.Min(area.size.y, Plugin.FillHeight.Value);
            // The footprint is 0.1 m in from each side, but never under 0.5 m. For example, a 3 ×
            // 4 m area packs 2.8 × 3.8 m. Packing starts at the corner, 0.15 m above the floor.
            float footX = Mathf.Max(0.5f, area.size.x - 0.2f);
            float footZ = Mathf.Max(0.5f, area.size.z - 0.2f);
            Vector3 origin = new Vector3(area.center.x - footX * 0.5f, area.min.y + 0.15f, area.center.z - footZ * 0.5f);
            var rd = RoundDirector.instance;
            int haul = rd != null ? Mathf.Max(0, rd.currentHaul) : 0;
            // Keeps haul plus the new money at or under 2,000,000,000, inside int range. For
            // example, a $300M haul allows at most $1.7B more. A negative target becomes 0.
            int money = Mathf.Clamp(targetMoney, 0, Mathf.Max(0, 2000000000 - haul));
            int cap = Plugin.FillMaxObjects.Value;
            // One valuable per $100M, rounded up, at least 1 and at most 12 or the cap. For
            // example, $250M plans 3 objects, and $5B still plans only 12.
            int moneyCount = moneyPrefab == null || money <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(money / 1e8f), 1, Mathf.Min(cap, 12));
            var packer = new FillPacker(origin, footX, footZ, height, Mathf.Max(0f, Plugin.FillGap.Value), cap);

            var moneyObjects = new List<ValuableObject>();
            int moneyPlaced = 0;
            if (moneyCount > 0)
                moneyPlaced = packer.Pack(moneyPrefab, moneyCount, (pos, rot) =>
                {
                    GameObject go = SpawnAt(moneyPrefab, pos, rot);
                    var vo = go != null ? go.GetComponent<ValuableObject>() : null;
                    if (vo != null) moneyObjects.Add(vo);
                });
            long moneyTotal = 0;
            if (moneyObjects.Count > 0)
            {
                // Each valuable carries at most $100M. If the packer placed fewer than planned,
                // the leftover can't all be put on, and the total falls short. For example, $250M
                // over 2 placed objects gives $100M each, and $50M is left unassigned.
                int each = Mathf.Min(100000000, money / moneyObjects.Count);
                int rest = money - each * moneyObjects.Count;
                for (int i = 0; i < moneyObjects.Count; i++)
                {
                    int value = each;
                    if (rest > 0)
                    {
                        // The remainder goes first-come onto objects that still have room under
                        // $100M. For example, $250M over 3 objects gives 83,333,333 each, and the
                        // first one takes the extra 1.
                        int extra = Mathf.Min(rest, 100000000 - value);
                        value += extra;
                        rest -= extra;
                    }
                    ValuableObject vo = moneyObjects[i];
                    vo.dollarValueOverride = value;
                    vo.DollarValueSetLogic();
                    moneyTotal += value;
                }
            }

            var summary = new List<string>();
            int cratesPlaced = 0;
            if (!noCrates)
            {
                int room = Mathf.Max(0, cap - moneyPlaced);
                // At least one per type is asked for even when room is 0. The packer's own cap
                // still stops extra objects.
                int perType = Mathf.Max(1, room / crates.Count);
                for (int i = 0; i < crates.Count; i++)
                {
                    PrefabRef pf = crates[i];
                    // The last crate type takes whatever is left of the cap, so rounding and
                    // earlier shortfalls don't waste room. For example, cap 40 with 3 valuables
                    // and 3 types gives 12 per type and 13 for the last one, if the first two
                    // placed all 12 each.
                    int want = i == crates.Count - 1 ? Mathf.Max(0, cap - moneyPlaced - cratesPlaced) : perType;
                    int placed = packer.Pack(pf, want, (pos, rot) => SpawnAt(pf, pos, rot));
                    cratesPlaced += placed;
                    if (placed > 0) summary.Add($"{placed}x {pf.PrefabName}");
                    if (packer.Full) break;
                }
            }

            // FilledCount also includes objects left from earlier fills and top-ups that haven't
            // been cleared.
            int present = FilledCount;
            // The short note is shown only when the spread-out money fell below what was asked,
            // which happens when fewer valuables fit than planned.
            string shortNote = money > 0 && moneyTotal < money ? "  (asked for $" + Wealth.Format(money) + " — the volume filled up first)" : "";
            Notify($"Filled extraction: {cratesPlaced} crate(s) + {moneyPlaced} valuable(s) worth " + "$" + Wealth.Format(moneyTotal) + "." + shortNote
                + (present > moneyPlaced + cratesPlaced ? $"  ({present} filled objects now present — use Clear if it chugs.)" : ""));
            Plugin.Log.LogInfo($"[LanviVan] FillExtraction: area {area.size}, footprint {footX:0.00}x{footZ:0.00}, "
                + $"height {height:0.00}, money {moneyPlaced} (${moneyTotal}), crates {cratesPlaced} "
                + $"[{string.Join(", ", summary)}], cap {cap}.");
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so removed ones drop out of the count.
        /// </summary>
        public static int FilledCount => _filled.Count(g => g != null);

        private static GameObject SpawnAt(PrefabRef pf, Vector3 pos) => SpawnAt(pf, pos, Quaternion.identity);

        private static GameObject SpawnAt(PrefabRef pf, Vector3 pos, Quaternion rot)
        {
            if (pf == null || pf.Prefab == null) return null;
            GameObject go = GameManager.instance != null && GameManager.instance.gameMode != 0
                ? PhotonNetwork.InstantiateRoomObject(pf.ResourcePath, pos, rot)
                : UnityEngine.Object.Instantiate(pf.Prefab, pos, rot);
            if (go != null)
            {
                // Everything spawned through SpawnAt is tracked for ClearFilled, including the
                // top-up valuable from CompleteExtraction.
                _filled.Add(go);
                var rb = go.GetComponent<Rigidbody>();
                // Kinematic bodies are left alone. Others are stopped and put to sleep, so fresh
                // stacks start at rest.
                if (rb != null && !rb.isKinematic)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.Sleep();
                }
            }
            return go;
        }

        public static void ClearFilled()
        {
            int removed = 0;
            foreach (GameObject go in _filled.ToList())
            {
                if (go == null) continue;
                try
                {
                    var view = go.GetComponent<PhotonView>();
                    if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                        PhotonNetwork.Destroy(view);
                    else
                        UnityEngine.Object.Destroy(go);
                    removed++;
                }
                catch { }
            }
            // The list is emptied even for objects that failed to destroy, so they are no longer
            // tracked.
            _filled.Clear();
            Notify($"Removed {removed} filled object(s).");
            Plugin.Log.LogInfo($"[LanviVan] ClearFilled removed {removed} objects.");
        }

        // ---- upgrades --------------------------------------------------------------

        public static void RemoveUpgrade(PlayerAvatar target, string upgradeName, int amount)
        {
            if (amount <= 0) return;
            int level = GetUpgradeLevel(target, upgradeName);
            // The level can't go below 0. For example, level 2 with amount 5 takes 2.
            int take = Mathf.Min(amount, level);
            if (take <= 0) { Notify($"{SemiFunc.PlayerGetName(target)}: {upgradeName} is already 0."); return; }
            GiveUpgrade(target, upgradeName, -take);
        }

        public static void ClearUpgrades(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            int cleared = 0;
            foreach (string up in SharedUpgrades.UpgradeNames)
            {
                int level = GetUpgradeLevel(target, up);
                if (level > 0) { GiveUpgrade(target, up, -level); cleared++; }
            }
            Notify(cleared > 0
                ? $"Cleared {cleared} upgrade(s) from {SemiFunc.PlayerGetName(target)}."
                : $"{SemiFunc.PlayerGetName(target)} had no upgrades.");
        }

        public static void ClearUpgradesEveryone()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                ClearUpgrades(p);
                // Counts every player visited, including those who had nothing to clear.
                n++;
            }
            Notify($"Cleared upgrades for {n} player(s).");
        }

        public static void RemoveUpgradeEveryone(string upgradeName, int amount)
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                RemoveUpgrade(p, upgradeName, amount);
                n++;
            }
            Notify($"Took {amount} {upgradeName} from {n} player(s).");
        }

        /// <summary>Adds (or, with a negative amount, takes) an upgrade for one player through the game's
        /// TesterUpgradeCommandRPC, sent to everyone in online play.</summary>
        public static void GiveUpgrade(PlayerAvatar target, string upgradeName, int amount)
        {
            if (!Allowed() || target == null || string.IsNullOrEmpty(upgradeName) || amount == 0) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;
            var pun = PunManager.instance;
            if (pun == null) { Notify("PunManager not ready."); return; }
            AntiCheat.Excuse(id, 5f);
            // The mark is made before the RPC goes out, so it is already in place when the level
            // changes.
            UpgradeShare.MarkEcho(id, upgradeName, 3f);
            // Before and after are both read locally. With RpcTarget.All, PUN runs the local call
            // right away, so "after" already shows the change as this client applied it.
            int before = GetUpgradeLevel(target, upgradeName);
            if (SemiFunc.IsMultiplayer() && pun.photonView != null)
                pun.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, upgradeName, amount);
            else
                pun.TesterUpgradeCommandRPC(id, upgradeName, amount, default(PhotonMessageInfo));
            int after = GetUpgradeLevel(target, upgradeName);
            Notify($"{SemiFunc.PlayerGetName(target)}: {upgradeName} {before} -> {after}" + (after == before ? "  (no change!)" : ""));
            Plugin.Log.LogInfo($"[LanviVan] GiveUpgrade {upgradeName} {amount:+#;-#;0} to "
                + $"'{SemiFunc.PlayerGetName(target)}' ({id}): {before} -> {after}"
                + $" [mp={SemiFunc.IsMultiplayer()} master={SemiFunc.IsMasterClient()}]");
        }

        public static void GiveUpgradeToEveryone(string upgradeName, int amount)
        {
            if (!Allowed()) return;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null) GiveUpgrade(p, upgradeName, amount);
        }

        public static bool IsUpgradeReady(PlayerAvatar p) =>
            p != null && p.tumble != null && p.physGrabber != null;

        public static int GetUpgradeLevel(PlayerAvatar p, string upgradeName)
        {
            try
            {
                var stats = StatsManager.instance;
                if (stats == null || stats.dictionaryOfDictionaries == null || p == null) return 0;
                // Levels are stored under "playerUpgrade" plus the name, keyed by SteamID. A
                // missing table, a missing player or any exception reads as 0.
                if (!stats.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgradeName, out Dictionary<string, int> levels) || levels == null) return 0;
                return levels.TryGetValue(SemiFunc.PlayerGetSteamID(p), out int level) ? level : 0;
            }
            catch { return 0; }
        }

        // ---- sprint --------------------------------------------------------------

        public static bool HasInfiniteSprint(PlayerAvatar p)
        {
            if (p == null) return false;
            string id = SemiFunc.PlayerGetSteamID(p);
            return id != null && _sprintGranted.ContainsKey(id);
        }

        /// <summary>Grants (or takes back) a large stamina upgrade for one player.</summary>
        public static void ToggleInfiniteSprint(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;
            // Takes back exactly the amount this grant added, so stamina levels the player had
            // before remain. For example, level 3 plus a grant of 50 goes from 53 back to 3.
            if (_sprintGranted.TryGetValue(id, out int granted))
            {
                GiveUpgrade(target, "Stamina", -granted);
                _sprintGranted.Remove(id);
                Notify($"{SemiFunc.PlayerGetName(target)}: sprint energy back to normal.");
                return;
            }
            // The grant is at least one level, even if the setting is 0 or negative.
            int amount = Mathf.Max(1, Plugin.InfiniteSprintAmount.Value);
            GiveUpgrade(target, "Stamina", amount);
            _sprintGranted[id] = amount;
            Notify($"{SemiFunc.PlayerGetName(target)}: sprint energy is now effectively unlimited.");
        }

        public static List<string> InfiniteSprintIds() => new List<string>(_sprintGranted.Keys);

        public static int ClearInfiniteSprint()
        {
            int n = 0;
            foreach (KeyValuePair<string, int> grant in new List<KeyValuePair<string, int>>(_sprintGranted))
            {
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromSteamID(grant.Key);
                // If the player can't be found, the record is dropped without taking the levels
                // back.
                if (p != null) GiveUpgrade(p, "Stamina", -grant.Value);
                _sprintGranted.Remove(grant.Key);
                n++;
            }
            return n;
        }

        // ---- teleports --------------------------------------------------------------

        /// <summary>Moves a player through the avatar's own SpawnRPC (sent to everyone in online play).</summary>
        public static bool TeleportPlayer(PlayerAvatar target, Vector3 position, Quaternion rotation)
        {
            if (target == null) return false;
            try
            {
                AntiCheat.Excuse(target, 5f);
                // A tumbling player's tumble object is moved first, so the body isn't left behind
                // when SpawnRPC places the avatar.
                if (target.isTumbling && target.tumble != null && target.tumble.physGrabObject != null)
                    target.tumble.physGrabObject.Teleport(position, target.tumble.transform.rotation);
                if (!SemiFunc.IsMultiplayer())
                    target.SpawnRPC(position, rotation, default(PhotonMessageInfo));
                else if (target.photonView != null)
                    target.photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation);
                else
                    return false;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Teleport failed: " + e.Message);
                return false;
            }
        }

        public static bool TeleportSelfTo(Vector3 position)
        {
            PlayerAvatar me = Relay.Me;
            return me != null && TeleportPlayer(me, position, me.transform.rotation);
        }

        public static List<ExtractionPoint> AllExtractions()
        {
            var list = new List<ExtractionPoint>();
            var rd = RoundDirector.instance;
            if (rd != null && rd.extractionPointList != null)
                foreach (GameObject go in rd.extractionPointList)
                {
                    if (go == null) continue;
                    // The point may sit on a child object, and duplicates are kept out.
                    var ep = go.GetComponent<ExtractionPoint>() ?? go.GetComponentInChildren<ExtractionPoint>(true);
                    if (ep != null && !list.Contains(ep)) list.Add(ep);
                }
            // If the round lists nothing, every ExtractionPoint in the scene is used instead.
            if (list.Count == 0) list.AddRange(UnityEngine.Object.FindObjectsOfType<ExtractionPoint>());
            return list;
        }

        public static void TeleportToExtraction(ExtractionPoint ep)
        {
            if (!Allowed() || ep == null) { Notify("No extraction point."); return; }
            // The spot is 2.5 m in front of the point. The ray from 2 m higher snaps it onto the
            // floor if one is within 10 m.
            Vector3 pos = ep.transform.position + ep.transform.forward * 2.5f + Vector3.up * 0.5f;
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                pos = hit.point + Vector3.up * 0.3f;
            if (TeleportSelfTo(pos)) Notify("Teleported to the extraction point.");
        }

        public static void TeleportToCurrentExtraction()
        {
            ExtractionPoint ep = CurrentExtraction();
            if (ep == null) { Notify("No extraction is active."); return; }
            TeleportToExtraction(ep);
        }

        public static void TeleportToPlayer(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            if (TeleportSelfTo(target.transform.position - target.transform.forward * 1.5f + Vector3.up * 0.3f))
                Notify($"Teleported to {SemiFunc.PlayerGetName(target)}.");
        }

        public static bool TryGetTruck(out Vector3 where)
        {
            var spawn = TruckSafetySpawnPoint.instance;
            if (spawn != null)
            {
                where = spawn.transform.position + Vector3.up * 0.4f;
                return true;
            }
            where = default(Vector3);
            return false;
        }

        public static void TeleportToTruck()
        {
            if (!Allowed()) return;
            if (!TryGetTruck(out Vector3 truck)) { Notify("No truck in this level."); return; }
            if (TeleportSelfTo(truck)) Notify("Teleported to the truck.");
        }

        public static void SendAllToTruck()
        {
            if (!Allowed()) return;
            if (!TryGetTruck(out Vector3 truck)) { Notify("No truck in this level."); return; }
            int index = 0, moved = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // Four across at 0.9 m, then the next row 0.9 m further along world z. For
                // example, index 5 lands at (−0.45, 0, 0.9) from the truck point.
                Vector3 offset = new Vector3((index % 4 - 1.5f) * 0.9f, 0f, (index / 4) * 0.9f);
                if (TeleportPlayer(p, truck + offset, p.transform.rotation)) moved++;
                index++;
            }
            Notify($"Sent {moved} player(s) to the truck.");
        }

        public static void TeleportPlayerToPlayer(PlayerAvatar who, PlayerAvatar destination)
        {
            if (!Allowed() || who == null || destination == null) return;
            // Refuses to move a player onto themselves.
            if (who == destination) { Notify("That is the same player."); return; }
            Vector3 pos = destination.transform.position - destination.transform.forward * 1.5f + Vector3.up * 0.3f;
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                pos = hit.point + Vector3.up * 0.3f;
            Notify(TeleportPlayer(who, pos, destination.transform.rotation)
                ? $"Moved {SemiFunc.PlayerGetName(who)} to {SemiFunc.PlayerGetName(destination)}."
                : $"Couldn't move {SemiFunc.PlayerGetName(who)}.");
        }

        public static void SendAllToExtraction()
        {
            if (!Allowed()) return;
            ExtractionPoint ep = CurrentExtraction();
            if (ep == null)
            {
                List<ExtractionPoint> all = AllExtractions();
                if (all.Count == 0) { Notify("No extraction point found."); return; }
                ep = all[0];
            }
            int index = 0, moved = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                Vector3 pos = ep.transform.position + ep.transform.forward * 2f + ep.transform.right * (index % 4 - 1.5f) * 0.8f + Vector3.up * 0.4f;
                if (TeleportPlayer(p, pos, p.transform.rotation)) moved++;
                index++;
            }
            Notify($"Sent {moved} player(s) to the extraction.");
        }

        public static void BringDeadHeadsToMe()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (PlayerDeathHead head in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
            {
                if (head == null || head.physGrabObject == null) continue;
                PlayerAvatar owner = head.playerAvatar;
                // Skips heads whose owner is alive. Heads with no owner are still brought.
                if (owner != null && !owner.isDisabled && !owner.deadSet) continue;
                // The head is reset and made non-kinematic before Teleport, so it ends up as a
                // physics object at the new spot.
                head.physGrabObject.OverrideDeactivateReset();
                if (head.physGrabObject.rb != null) head.physGrabObject.rb.isKinematic = false;
                // Heads are spread on a ring of 8 at half the radius. The 9th head wraps back to
                // angle 0, but at a radius of 0.6 m instead of 0.4 m.
                Vector3 pos = InFrontOfPlayer(1.5f) + BatchOffset(n, 8) * 0.5f;
                head.physGrabObject.Teleport(pos, head.transform.rotation);
                n++;
            }
            Notify(n > 0 ? $"Brought {n} head(s) to you." : "No dead players.");
        }

        public static void BringPlayerToMe(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            PlayerAvatar me = Relay.Me;
            Quaternion rot = me != null ? me.transform.rotation : Quaternion.identity;
            Notify(TeleportPlayer(target, InFrontOfPlayer(2f), rot)
                ? $"Teleported {SemiFunc.PlayerGetName(target)} to you."
                : $"Couldn't move {SemiFunc.PlayerGetName(target)}.");
        }

        public static void BringAllToMe()
        {
            if (!Allowed()) return;
            PlayerAvatar me = Relay.Me;
            Quaternion rot = me != null ? me.transform.rotation : Quaternion.identity;
            int moved = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                // The local player is skipped so the host isn't teleported in front of themselves.
                if (p == null || p == me) continue;
                // Each successfully moved player is placed 0.7 m further out, starting at 2 m. A
                // failed move doesn't advance the distance.
                if (TeleportPlayer(p, InFrontOfPlayer(2f + moved * 0.7f), rot)) moved++;
            }
            Notify($"Brought {moved} player(s) to you.");
        }

        // ---- godmode --------------------------------------------------------------

        public static bool IsProtected(string steamId) => steamId != null && ProtectedPlayers.Contains(steamId);

        public static void SetPlayerGod(PlayerAvatar avatar, bool on)
        {
            if (!Allowed() || avatar == null) return;
            string id = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(id)) return;
            if (on) ProtectedPlayers.Add(id);
            else ProtectedPlayers.Remove(id);
            AntiCheat.Excuse(id, 5f);
            // Only the local avatar's health flag is set here. Other players are covered through
            // ProtectedPlayers.
            if (avatar.isLocal && avatar.playerHealth != null) avatar.playerHealth.godMode = on;
            Notify($"{SemiFunc.PlayerGetName(avatar)}: godmode {(on ? "ON" : "OFF")}.");
        }

        public static bool IsPlayerGod(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            return ProtectedPlayers.Contains(SemiFunc.PlayerGetSteamID(avatar));
        }

        public static void GodmodeEveryone(bool on)
        {
            if (!Allowed()) return;
            // Null avatars are dropped inside SetPlayerGod, and each player also gets their own
            // message.
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll()) SetPlayerGod(p, on);
            Notify(on ? "Godmode ON for everyone." : "Godmode cleared for everyone.");
        }

        // ---- plumbing --------------------------------------------------------------

        /// <summary>Runs one of the game's own debug commands.</summary>
        private static bool RunCommand(string command)
        {
            var handler = DebugCommandHandler.instance;
            if (handler == null) { Notify("Debug command handler not ready."); return false; }
            // A refused command is logged as a warning, and false is passed back so callers skip
            // their success message.
            bool ok = handler.Execute(command, true);
            if (!ok) Plugin.Log.LogWarning("[LanviVan] Command refused: /" + command);
            return ok;
        }

        /// <summary>Silences chat/console output (the log still gets it) until the scope is disposed.</summary>
        internal static IDisposable Quiet()
        {
            // A counter rather than a flag, so quiet scopes can nest. Output resumes only when
            // every scope has been disposed.
            _quiet++;
            return new QuietScope();
        }

        public static void Notify(string msg)
        {
            Plugin.Log.LogInfo("[LanviVan] " + msg);
            // The log gets the untranslated text. Translation happens before the quiet check.
            msg = SoloShared.Loc.T(msg);
            if (_quiet > 0) return;
            Relay.Echo(msg);
            try
            {
                if (DebugConsoleUI.instance != null)
                    DebugConsoleUI.instance.SetResponseText("[LanviVan] " + msg, Color.cyan, 2f);
            }
            catch { }
        }

        private sealed class PendingCompletion
        {
            public ExtractionPoint Point;
            public int GoalPer;
            public float GiveUpAt;
        }

        /// <summary>Stacks prefabs in layered rows over a footprint, turning them 90° when that fits more per
        /// layer, until the height or the object cap runs out.</summary>
        private sealed class FillPacker
        {
            private readonly Vector3 _origin;
            private readonly float _footX;
            private readonly float _footZ;
            private readonly float _height;
            private readonly float _gap;
            private readonly int _cap;
            /// <summary>
            /// Height used so far above the origin. It is shared across Pack calls, so crates stack
            /// on top of the money layers. _placed counts every object against the single cap.
            /// </summary>
            private float _y;
            private int _placed;

            public FillPacker(Vector3 origin, float footX, float footZ, float height, float gap, int cap)
            {
                _origin = origin;
                _footX = footX;
                _footZ = footZ;
                _height = height;
                _gap = gap;
                _cap = cap;
            }

            /// <summary>
            /// Full once the cap is reached or the stack has reached the height limit. Pack then
            /// places nothing more.
            /// </summary>
            public bool Full => _placed >= _cap || _y >= _height;

            public int Pack(PrefabRef pf, int wanted, Action<Vector3, Quaternion> place)
            {
                if (pf == null || pf.Prefab == null || wanted <= 0 || Full) return 0;
                Vector3 size = PrefabSize(pf.Prefab);
                // The gap is added to every step, so neighbours are at least that far apart on
                // each axis.
                float stepX = Mathf.Max(0.05f, size.x) + _gap;
                float stepZ = Mathf.Max(0.05f, size.z) + _gap;
                float stepY = Mathf.Max(0.05f, size.y) + _gap;
                int cols = Mathf.FloorToInt(_footX / stepX);
                int rows = Mathf.FloorToInt(_footZ / stepZ);
                int colsTurned = Mathf.FloorToInt(_footX / stepZ);
                int rowsTurned = Mathf.FloorToInt(_footZ / stepX);
                // Turns the prefab only when that strictly fits more per layer. For example, with
                // a 1.3 × 1.1 m footprint and steps of 0.5 × 0.6 m, upright gives 2 × 1 = 2 and
                // turned gives 2 × 2 = 4.
                bool turned = colsTurned * rowsTurned > cols * rows;
                // At least one column and one row, so a prefab wider than the footprint is still
                // placed and overhangs instead of being skipped.
                int useCols = Mathf.Max(1, turned ? colsTurned : cols);
                int useRows = Mathf.Max(1, turned ? rowsTurned : rows);
                float cellX = turned ? stepZ : stepX;
                float cellZ = turned ? stepX : stepZ;
                Quaternion rot = turned ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
                int placed = 0;
                while (placed < wanted && !Full)
                {
                    // A layer is started only if its whole height fits under the limit. A partly
                    // filled layer still moves _y up, so the next prefab starts on a fresh layer
                    // above it.
                    if (_y + stepY > _height) break;
                    for (int row = 0; row < useRows && placed < wanted && _placed < _cap; row++)
                        for (int col = 0; col < useCols && placed < wanted && _placed < _cap; col++)
                        {
                            // Each object sits at the centre of its cell and halfway up its layer.
                            // With the 90° turn, cellX and cellZ swap along with the rotation.
                            Vector3 pos = new Vector3(_origin.x + col * cellX + cellX * 0.5f, _origin.y + _y + stepY * 0.5f, _origin.z + row * cellZ + cellZ * 0.5f);
                            place(pos, rot);
                            placed++;
                            _placed++;
                        }
                    _y += stepY;
                }
                return placed;
            }
        }

        private sealed class QuietScope : IDisposable
        {
            public void Dispose() => _quiet--;
        }
    }
}
