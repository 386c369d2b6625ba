using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Host commands. Everything runs on "me", the host/server the game ticks even when
    // nobody else is in the lobby.
    internal static class DevActions
    {
        /// <summary>
        /// Changed only through ToggleOneShot; SpawnOneShotGun flips it on when it is off, so the
        /// spawned gun always comes with one-shot active.
        /// </summary>
        internal static bool OneShotEnabled { get; private set; }
        // Steam ids with items set to burn no energy.
        public static readonly HashSet<string> InfiniteEnergy = new HashSet<string>();

        // Door sweep. Hinges are queued in one frame, then taken out a few at a time in
        // later frames, so there is no single frame-time spike.
        private static readonly List<PhysGrabHinge> _doorQueue = new List<PhysGrabHinge>();
        /// <summary>
        /// Reset to zero whenever a new sweep is queued, raised once per hinge that DestroyHinge
        /// actually broke, and reported when the queue drains.
        /// </summary>
        private static int _doorsTornOut;
        /// <summary>
        /// Caps hinges handled per Tick; a sweep of 10 hinges takes three Ticks (4, 4, 2).
        /// </summary>
        private const int DoorsPerFrame = 4;

        /// <summary>
        /// One extraction point waiting for its topped-up haul to be counted; Tick polls it until
        /// the haul registers or the deadline passes.
        /// </summary>
        private sealed class PendingCompletion
        {
            public ExtractionPoint Point;
            /// <summary>
            /// The per-point share of the haul goal worked out in CompleteExtraction; Tick lowers
            /// it to the haul actually counted before applying it.
            /// </summary>
            public int GoalPer;
            /// <summary>
            /// Absolute Time.time deadline after which Tick stops waiting and forces the point to
            /// Success.
            /// </summary>
            public float GiveUpAt;
        }
        /// <summary>
        /// Only one completion can be pending; a second CompleteExtraction call replaces the
        /// earlier one.
        /// </summary>
        private static PendingCompletion _pending;

        // Temporary spawns. Whatever is tracked here is removed for good once it dies.
        private static readonly List<EnemyParent> _tempEnemies = new List<EnemyParent>();

        // Everything the fill spawns, so "Clear filled objects" removes exactly those.
        private static readonly List<GameObject> _filled = new List<GameObject>();

        // Infinite sprint: the Stamina levels granted per Steam id, so they can be taken back.
        private static readonly Dictionary<string, int> _sprintGranted = new Dictionary<string, int>();
        /// <summary>
        /// Steam ids given godmode through SetPlayerGod; read by IsProtected and IsPlayerGod.
        /// </summary>
        public static readonly HashSet<string> ProtectedPlayers = new HashSet<string>();

        /// <summary>
        /// Nesting count of open Quiet scopes; Show hides on-screen notices while it is above zero,
        /// so nested scopes work as long as each one is disposed.
        /// </summary>
        private static int _quiet;

        /// <summary>
        /// Three gates in order: HostGate must be active, the host lockout must be off, and the
        /// game must report master client or singleplayer with a RunManager present. Pass notify
        /// false for a silent check; each refusal names its own reason.
        /// </summary>
        public static bool Allowed(bool notify = true)
        {
            if (!HostGate.Active)
            {
                if (notify) Notify("LanviVan is host-only: you aren't hosting this lobby.");
                return false;
            }
            if (HostLockout.LockedByHost) { if (notify) Notify("The host has disabled this mod's shared features here."); return false; }
            try
            {
                // An exception from the game check is recorded by Faults.Note and then treated as
                // a refusal, falling through to the generic message below.
                if (RunManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer()) return true;
            }
            catch (Exception ex) { Faults.Note(ex, "Allowed"); }
            if (notify) Notify("Host / singleplayer only.");
            return false;
        }


        /// <summary>
        /// Returns true when the caller must stop; it shows one generic notice and logs the
        /// specific reason from LevelChangeBusyReason.
        /// </summary>
        internal static bool LevelChangeBusy()
        {
            var why = LevelChangeBusyReason();
            if (why == null) return false;
            Notify("Already changing level. Wait for it to load.");
            Plugin.Log.LogInfo("[LanviVan] Level change refused: " + why + ".");
            return true;
        }
        /// <summary>
        /// Null means a level change may start: no restart is running, a GameDirector exists and it
        /// is in the Main state. Any other outcome is a readable reason string for the log.
        /// </summary>
        internal static string LevelChangeBusyReason()
        {
            var r = RunManager.instance;
            if (r != null && r.restarting) return "the scene is already restarting";
            var d = GameDirector.instance;
            if (d == null) return "no level is loaded";
            if (d.currentState != GameDirector.gameState.Main) return "the level is in state " + d.currentState + ", not Main";
            return null;
        }

        /// <summary>The host's view direction flattened onto the ground plane.</summary>
        public static Vector3 FacingFlat()
        {
            // Looking nearly straight up or down leaves a flattened vector shorter than 0.1
            // (squared below 0.01), which cannot be normalised reliably, so world forward is used
            // instead.
            var f = Relay.LookForward; f.y = 0f;
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        /// <summary>A point <paramref name="dist"/> metres ahead of the host, dropped onto the
        /// ground when there is one and lifted slightly above it.</summary>
        public static Vector3 InFrontOfPlayer(float dist = 2f)
        {
            // Starts at the host's eye, moves dist metres along the flattened view direction, then
            // snaps down to the ground when a ray finds some.
            var eye = Relay.MePosition;
            var fwd = Relay.LookForward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            var target = eye + fwd * dist;
            // The ray starts 1.5 m above the target and runs 8 m down, so it finds ground from 1.5
            // m above to 6.5 m below the eye-height point; layer 2 and trigger colliders are left
            // out. With no hit, the point stays at eye height.
            if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out var hit, 8f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                target = hit.point;
            // Lifting 0.3 m keeps the spawned object from starting inside the floor it was snapped
            // to.
            return target + Vector3.up * 0.3f;
        }


        /// <summary>
        /// Yaw-only rotation matching the host's view, so spawns face the same way as the host;
        /// looking straight up or down gives the identity rotation.
        /// </summary>
        public static Quaternion SpawnRotation()
        {
            var f = Relay.LookForward; f.y = 0f;
            return f.sqrMagnitude < 0.01f ? Quaternion.identity : Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        // ====== spawning ======

        public static void SpawnEnemy(EnemySetup setup)
        {
            // A missing setup or spawn list ends the call with no notice; the count comes from
            // config and is clamped to 1..100.
            if (!Allowed() || setup == null || setup.spawnObjects == null) return;
            int n = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            int done = 0;
            // Each one goes somewhere else, so a batch doesn't stack on one spot.
            for (int i = 0; i < n; i++)
            {
                // The batch stops at the first failure, which SpawnEnemyOnce reports only when the
                // very first object of the setup could not be created.
                if (!SpawnEnemyOnce(setup, i, n)) break;
                done++;
            }
            // A short batch is put down to the shared network-ID limit, and the notice gives both
            // numbers.
            if (done < n)
                NotifyF("Spawned {0} of {1}. The game has no free network IDs left: spawned enemies, items and extraction fill share about 1000. Clear the fill or kill some enemies to free some.", done, n);
            else
                NotifyF(Plugin.SpawnEnemiesPermanent.Value
                    ? "Spawned {0}x '{1}', permanent (respawns when killed)."
                    : "Spawned {0}x '{1}', temporary (stays until killed, then gone).",
                    n, setup.name);
        }

        // Batches fan out in a small circle around the spot in front of the host.
        private static Vector3 BatchOffset(int index, int total)
        {
            // Spreads index over a full circle whose radius grows 0.05 m per index: with total 4,
            // index 1 gets angle π/2 and radius 0.85, giving (0, 0, 0.85). A single spawn gets no
            // offset.
            if (total <= 1) return Vector3.zero;
            float ang = (float)index / total * Mathf.PI * 2f;
            float r = 0.8f + index * 0.05f;
            return new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
        }

        private static bool SpawnEnemyOnce(EnemySetup setup, int index, int total)
        {
            // The position is computed once, so every object of one setup spawns on the same spot.
            var pos = InFrontOfPlayer();
            pos += BatchOffset(index, total);
            int spawned = 0;
            foreach (var obj in setup.spawnObjects)
            {
                if (obj == null) continue;
                // Networked games go through NetSpawn, passing the SpawnUseHostPool setting;
                // offline the prefab is instantiated locally.
                var go = Networked ? NetSpawn.Instantiate(obj.ResourcePath, obj.Prefab, pos, SpawnRotation(), Plugin.SpawnUseHostPool.Value, null)
                                   : UnityEngine.Object.Instantiate(obj.Prefab, pos, SpawnRotation());
                // Returns true when an earlier object of this setup already spawned, so a partly
                // created group still counts as one success and the batch stops at the next call.
                if (go == null) return spawned > 0;
                var parent = go.GetComponent<EnemyParent>();
                if (parent != null)
                {
                    // Before the enemy runs, it is marked as already set up, told it teleported to
                    // the chosen spot and its first spawn point is marked as used.
                    parent.SetupDone = true;
                    go.GetComponentInChildren<Enemy>()?.EnemyTeleported(pos);
                    parent.firstSpawnPointUsed = true;
                    // Only non-permanent spawns are tracked, and TickTempSpawns later removes them
                    // for good after they die.
                    if (!Plugin.SpawnEnemiesPermanent.Value) TrackTempSpawn(parent);
                }
                spawned++;
            }
            return true;
        }


        /// <summary>
        /// A gameMode of zero is treated as local play, where plain Instantiate is used instead of
        /// network spawning.
        /// </summary>
        private static bool Networked => GameManager.instance != null && GameManager.instance.gameMode != 0;

        // ====== item spawner ======

        public static void SpawnItem(Item item)
        {
            // Same pattern as SpawnEnemy: one item per batch slot around the spot in front of the
            // host, stopping at the first spawn that returns null.
            if (!Allowed() || item == null || item.prefab == null) return;
            int n = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            int done = 0;
            for (int i = 0; i < n; i++)
            {
                var pos = InFrontOfPlayer() + BatchOffset(i, n);
                var go = Networked ? NetSpawn.Instantiate(item.prefab.ResourcePath, item.prefab.Prefab, pos, SpawnRotation())
                                   : UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, SpawnRotation());
                if (go == null) break;
                done++;
            }
            if (done < n)
                NotifyF("Spawned {0} of {1}. The game has no free network IDs left: spawned enemies, items and extraction fill share about 1000. Clear the fill or kill some enemies to free some.", done, n);
            else
                NotifyF("Spawned {0}x '{1}' in front of you.", n, item.name);
        }

        /// <summary>
        /// Each spawned valuable has DollarValueSetLogic run right away, so its value is set as
        /// soon as it appears.
        /// </summary>
        public static void SpawnValuable(PrefabRef pf)
        {
            if (!Allowed() || pf == null) return;
            int n = Mathf.Clamp(Plugin.SpawnCount.Value, 1, 100);
            int done = 0;
            for (int i = 0; i < n; i++)
            {
                var pos = InFrontOfPlayer() + BatchOffset(i, n);
                var go = Networked ? NetSpawn.Instantiate(pf.ResourcePath, pf.Prefab, pos, SpawnRotation())
                                   : UnityEngine.Object.Instantiate(pf.Prefab, pos, SpawnRotation());
                if (go == null) break;
                done++;
                var vo = go.GetComponent<ValuableObject>();
                if (vo != null) vo.DollarValueSetLogic();
            }
            if (done < n)
                NotifyF("Spawned {0} of {1}. The game has no free network IDs left: spawned enemies, items and extraction fill share about 1000. Clear the fill or kill some enemies to free some.", done, n);
            else
                NotifyF("Spawned {0}x valuable in front of you.", n);
        }

        // ====== levels / upgrades / economy ======

        public static void MaxUpgrades(int amount)
        {
            // Two paths: a request tied to a player gives that player every shared upgrade
            // directly, otherwise the host runs one console upgrade command per upgrade stat.
            if (!Allowed()) return;
            if (Relay.Requester != null)
            {
                var who = Relay.Requester;
                int n = 0;
                // The per-upgrade notices from GiveUpgrade are silenced so only the summary below
                // shows on screen; they are still logged.
                using (Quiet())
                    foreach (var name in SharedUpgrades.UpgradeNames) { GiveUpgrade(who, name, amount); n++; }
                NotifyF("Gave {0} +{1} of {2} upgrades.", SemiFunc.PlayerGetName(who), amount, n);
                return;
            }
            // One upgrade command per upgrade dictionary entry.
            var sm = StatsManager.instance;
            if (sm == null || sm.dictionaryOfDictionaries == null) { Notify("No StatsManager yet."); return; }
            var names = sm.dictionaryOfDictionaries.Keys
                .Where(k => k.StartsWith("playerUpgrade"))
                .Select(k => k.Substring("playerUpgrade".Length)).ToList();
            // Every player is excused for 5 s before the commands run, covering the stat jumps
            // they cause.
            AntiCheat.ExcuseEveryone(5f);
            // Counts only commands the console handler accepted, so the notice shows accepted out
            // of attempted.
            int done = names.Count(n => RunCommand($"upgrade {n} {amount}"));
            NotifyF("Gave +{0} of {1}/{2} upgrades.", amount, done, names.Count);
        }

        public static void SetLevel(int n)
        {
            // The notice appears only when the levelnum command was accepted.
            if (Allowed() && RunCommand($"levelnum {n}")) NotifyF("Jumping to level {0}.", n);
        }

        public static void GiveCash(long n)
        {
            if (!Allowed()) return;
            // With BigMoney on, the full long value goes to Wealth.SetCurrency and the console
            // command is skipped.
            if (Plugin.BigMoney.Value) { Wealth.SetCurrency(n); NotifyF("Balance set to ${0}K.", Wealth.Format(n)); return; }
            // The cash command takes an int.
            int amount = n > int.MaxValue ? int.MaxValue : n < 0 ? 0 : (int)n;
            if (RunCommand($"cash {amount}")) NotifyF("Cash set to {0}.", amount);
        }

        public static void ToggleGodMode()
        {
            if (!Allowed()) return;
            // A request tied to a player toggles that player's protection; otherwise the game's
            // own godmode command runs for the host.
            if (Relay.Requester != null) { SetPlayerGod(Relay.Requester, !IsPlayerGod(Relay.Requester)); return; }
            RunCommand("godmode");
        }

        public static void ToggleInfiniteEnergy()
        {
            if (!Allowed()) return;
            // A request tied to a player toggles that player's infinite sprint rather than running
            // the energy command.
            if (Relay.Requester != null) { ToggleInfiniteSprint(Relay.Requester); return; }
            RunCommand("energy");
        }

        public static void Heal()
        {
            if (!Allowed()) return;
            var me = Relay.Me;
            // The host's own avatar is healed through HealPlayer; the console health command is
            // used only when no local health component exists.
            if (me != null && me.playerHealth != null) { HealPlayer(me); return; }
            RunCommand("health 100");
        }

        public static void HealPlayer(PlayerAvatar target, int amount = 0)
        {
            if (!Allowed() || target == null || target.playerHealth == null) return;
            AntiCheat.Excuse(target, 5f);
            // An amount of zero means heal to full: maxHealth 100 gives 100, and the Max keeps it
            // at least 1. A positive amount is used as given, so 25 heals 25.
            int n = amount > 0 ? amount : Mathf.Max(1, target.playerHealth.maxHealth);
            // The local player and singleplayer use Heal; remote players in multiplayer are healed
            // through HealOther.
            if (target.isLocal || !SemiFunc.IsMultiplayer()) target.playerHealth.Heal(n, true);
            else target.playerHealth.HealOther(n, true);
            NotifyF(amount > 0 ? "Healed {0} +{1}." : "Healed {0} to full ({1}).",
                SemiFunc.PlayerGetName(target), n);
        }

        public static void HealEveryone(int amount = 0)
        {
            if (!Allowed()) return;
            foreach (var p in SemiFunc.PlayerGetAll())
                if (p != null) HealPlayer(p, amount);
        }

        public static void RevivePlayer(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            // A player counts as dead when disabled or marked deadSet; anyone else is refused with
            // a notice.
            if (!target.isDisabled && !target.deadSet)
            {
                NotifyF("{0} isn't dead.", SemiFunc.PlayerGetName(target));
                return;
            }
            AntiCheat.Excuse(target, 5f);
            target.Revive(false);
            NotifyF("Revived {0}.", SemiFunc.PlayerGetName(target));
        }
        public static void Revive()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                if (!p.isDisabled && !p.deadSet) continue;
                AntiCheat.Excuse(p, 5f);
                p.Revive(false);
                n++;
            }
            // The same count argument serves both messages; the second one simply ignores it.
            NotifyF(n > 0 ? "Revived {0} player(s)." : "Nobody needs reviving.", n);
        }

        public static void ToggleOneShot()
        {
            // Turning it off is never refused.
            if (!OneShotEnabled && !Allowed()) return;
            // Reaching here means either one-shot was on (turning off is always allowed) or
            // Allowed passed.
            OneShotEnabled = !OneShotEnabled;
            Notify(OneShotEnabled ? "One-shot: ON. Any hit kills."
                                  : "One-shot: OFF.");
        }

        public static void SpawnOneShotGun()
        {
            if (!Allowed()) return;
            var sm = StatsManager.instance;
            if (sm == null || sm.itemDictionary == null) { Notify("No item dictionary yet."); return; }

            // Any gun works as a body for the power. The config names which one.
            string want = Plugin.GunItemName.Value.ToLowerInvariant();
            // Two passes: first a name match whose prefab holds an ItemGun somewhere, inactive
            // children included; failing that, any item whose name contains the configured text.
            var item = sm.itemDictionary.Values.FirstOrDefault(x =>
                x != null && x.name.ToLowerInvariant().Contains(want) && x.prefab != null && x.prefab.Prefab != null
                && x.prefab.Prefab.GetComponentInChildren<ItemGun>(true) != null)
                ?? sm.itemDictionary.Values.FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Contains(want));
            if (item == null || item.prefab == null) { NotifyF("No item matching '{0}'. Try a different Gun/GunItemName.", want); return; }

            var pos = InFrontOfPlayer();
            // Networked games create a Photon room object here instead of going through NetSpawn;
            // the result is passed to RenameGun unchecked, and RenameGun returns on null.
            var go = GameManager.instance != null && GameManager.instance.gameMode != 0
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, SpawnRotation())
                : UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, SpawnRotation());
            // Renames the spawned instance and also the shared Item entry from the dictionary,
            // clearing its localized name.
            RenameGun(go, item);

            // The gun is only useful with one-shot on.
            if (!OneShotEnabled) ToggleOneShot();
            NotifyF("Spawned '{0}'. One-shot is ON.", Plugin.GunDisplayName.Value);
        }

        private static void RenameGun(GameObject go, Item item)
        {
            if (go == null) return;
            string nice = Plugin.GunDisplayName.Value;
            try
            {
                var attrs = go.GetComponent<ItemAttributes>();
                if (attrs != null)
                {
                    attrs.itemName = nice;
                    attrs.instanceName = nice;
                }
                if (item != null)
                {
                    item.itemName = nice;
                    item.itemNameLocalized = null;
                }
                go.name = "LanviVan " + nice;
            }
            catch (Exception ex)
            {
                // The spawn itself is already done, this is only the label.
                Plugin.Log.LogWarning($"[LanviVan] Gun rename failed (cosmetic only): {ex.Message}");
            }
        }

        /// <summary>
        /// Looks the player up by Steam id in InfiniteEnergy; a null player counts as not having
        /// it.
        /// </summary>
        public static bool HasInfiniteEnergy(PlayerAvatar p) => p != null
            && InfiniteEnergy.Contains(SemiFunc.PlayerGetSteamID(p));

        /// <summary>Toggles whether one player's items use energy.</summary>
        public static void ToggleInfiniteItemEnergy(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;
            // Remove returning true means the id was present, so that is the "turn off" side of
            // the toggle.
            if (InfiniteEnergy.Remove(id))
                NotifyF("{0}: item energy back to normal.", SemiFunc.PlayerGetName(target));
            else
            {
                InfiniteEnergy.Add(id);
                NotifyF("{0}: items no longer use energy.", SemiFunc.PlayerGetName(target));
            }
            // The energy state is pushed out through FlightController after every change,
            // whichever way the toggle went.
            FlightController.SendEnergyState();
        }
        public static void TeleportAllItems()
        {
            if (!Allowed()) return;
            // Everything lands around a point 2.5 m ahead, with the pile laid out relative to the
            // flattened view direction.
            var dest = InFrontOfPlayer(2.5f);
            var facing = FacingFlat();
            // Laid out as a pile in front of the host, across the view.
            var across = Vector3.Cross(Vector3.up, facing).normalized;
            int n = 0;
            int slot = 0;
            foreach (var o in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
            {
                // Only objects LootFilter accepts as loose cargo are moved; slot advances only for
                // those, so the layout has no gaps.
                if (!LootFilter.IsLooseCargo(o)) continue;
                // PileLayout turns the slot number into sideways, upward and backward offsets,
                // which are then put on the host's own axes.
                LanviVan.Rules.PileLayout.Offset(slot, out float acrossM, out float upB, out float backB);
                var p = across * acrossM + facing * backB + Vector3.up * upB;
                // Teleport moves the grabbable as a whole rather than just its transform.
                o.Teleport(dest + p + Vector3.up * 0.3f, o.transform.rotation);

                n++;
                slot++;
            }
            NotifyF("Teleported {0} item(s) to you.", n);
        }

        /// <summary>
        /// Returns true when the enemy was hurt, killed or set to despawn, and false when there is
        /// no Enemy under the parent.
        /// </summary>
        public static bool KillOne(EnemyParent parent)
        {
            if (parent == null) return false;
            var enemy = parent.GetComponentInChildren<Enemy>(true);
            if (enemy == null) return false;

            // Enemies with no health component cannot be hurt, so they are sent to the Despawn
            // state instead.
            var eh = enemy.Health;
            if (eh == null)
            {
                // No health to damage. Make it despawn, dropping an orb if configured.
                var pos = enemy.CenterTransform != null ? enemy.CenterTransform.position : parent.transform.position;
                // An orb is dropped first when configured, at the enemy's centre or, lacking that,
                // at its parent.
                if (Plugin.AlwaysDropOrbs.Value) EnemyOrbs.SpawnOrbAt(pos, EnemyOrbs.OrbTierFor(parent));
                enemy.CurrentState = EnemyState.Despawn;
                return true;
            }

            // Damage is compensated for the enemy's resistance so one hit takes all its
            // health; a fully resistant enemy goes straight to Death.
            float resist = Mathf.Min(eh.damageResistance, 1f);
            if (resist >= 1f)
                eh.Death(Vector3.zero);
            else
                eh.Hurt(Mathf.Max(1, Mathf.CeilToInt(eh.healthCurrent / (1f - resist))), Vector3.zero);
            return true;
        }
        public static void KillAllMonsters()
        {
            if (!Allowed()) return;
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) { Notify("No enemy director yet."); return; }
            int n = 0;
            // Iterates a copy so any change to enemiesSpawned during the kills does not disturb
            // the loop.
            foreach (var parent in ed.enemiesSpawned.ToList())
            {
                if (parent == null || parent.GetComponentInChildren<Enemy>(true) == null) continue;
                if (KillOne(parent)) n++;
            }
            NotifyF(n > 0 ? "Killed {0} monster(s)." : "No monsters on the map.", n);
        }

        /// <summary>
        /// Hinges still queued; zero once a sweep has finished.
        /// </summary>
        public static int DoorsPending => _doorQueue.Count;

        /// <summary>
        /// Only builds the queue; TickDoorSweep tears the doors out over the following frames.
        /// </summary>
        public static void DestroyAllDoors()
        {
            if (!Allowed()) return;
            // A toilet lid is a hinge too; ToiletFun is the component it carries, so those are skipped.
            var toilets = new HashSet<GameObject>();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<ToiletFun>())
                if (t != null && t.hingeRigidBody != null) toilets.Add(t.hingeRigidBody.gameObject);

            // Clearing first means a new sweep replaces one already running rather than adding to
            // it.
            _doorQueue.Clear();
            foreach (var hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
            {
                if (hinge == null || hinge.dead || toilets.Contains(hinge.gameObject)) continue;
                _doorQueue.Add(hinge);
            }
            _doorsTornOut = 0;
            // Nothing queued means the sweep is over at once and Tick does nothing.
            if (_doorQueue.Count == 0) { Notify("No doors left standing."); return; }
            NotifyF("Tearing out {0} door(s)…", _doorQueue.Count);
            Plugin.Log.LogInfo($"[LanviVan] Door sweep: {_doorQueue.Count} hinge(s) queued.");
        }

        private static void TickDoorSweep()
        {
            // No sweep running; the common case in every Tick.
            if (_doorQueue.Count == 0) return;

            for (int i = 0; i < DoorsPerFrame && _doorQueue.Count > 0; i++)
            {
                // Taking from the end keeps each removal cheap and needs no index bookkeeping.
                var h = _doorQueue[_doorQueue.Count - 1];
                _doorQueue.RemoveAt(_doorQueue.Count - 1);
                // Hinges destroyed or already dead since they were queued are skipped and not
                // counted.
                if (h == null || h.dead) continue;

                try
                {
                    var detector = h.GetComponent<PhysGrabObjectImpactDetector>();
                    // The impact detector's destroyDisable flag is cleared on the door before the
                    // hinge is broken.
                    if (detector != null) detector.destroyDisable = false;

                    // DestroyHinge breaks the door off the way the game does itself.
                    h.DestroyHinge();
                    _doorsTornOut++;
                }
                catch (Exception ex) { Faults.Note(ex, "TickDoorSweep"); }
            }

            // The final notice fires in the Tick that empties the queue, even when the last hinges
            // were skipped.
            if (_doorQueue.Count == 0)
                NotifyF("{0} door(s) destroyed.", _doorsTornOut);
        }

        public static void OpenNextExtraction()
        {
            if (!Allowed()) return;
            var rd = RoundDirector.instance;
            if (rd == null || rd.extractionPointList == null) { Notify("No round director."); return; }

            // All points are unlocked and the active flag cleared before choosing, so the chosen
            // point can be started.
            rd.ExtractionPointsUnlock();
            rd.extractionPointActive = false;

            // Picks the nearest point to the host, by squared distance, that is not the shop and
            // is still Idle.
            ExtractionPoint best = null;
            float bd = float.MaxValue;
            var me = Relay.MePosition;
            foreach (var ept in rd.extractionPointList)
            {
                if (ept == null) continue;
                var e = ept.GetComponent<ExtractionPoint>();
                if (e == null || e.isShop) continue;
                if (e.currentState != ExtractionPoint.State.Idle) continue;
                float d = (ept.transform.position - me).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            if (best == null) { Notify("No idle extraction point left to open."); return; }
            // The chosen point is unlocked and then started through its own OnClick, the same
            // entry a player's click uses.
            best.UpdateLock(false);
            best.OnClick();
            NotifyF("Started the next extraction point.");
        }

        public static void CompleteExtraction()
        {
            if (!Allowed()) return;
            var rd = RoundDirector.instance;
            var ep = CurrentExtraction();
            if (rd == null || ep == null) { Notify("No extraction point found."); return; }

            // Integer share of the goal per point: goal 10,000 over 3 points gives 3,333; with no
            // points counted the whole goal is used. A current haul of 1,000 then needs a top-up
            // of 2,333.
            int per = rd.extractionPoints > 0 ? rd.haulGoal / rd.extractionPoints : rd.haulGoal;
            int topUp = per - rd.currentHaul;
            if (topUp > 0)
            {
                // The catalogue is built on demand so the first valuable prefab can be used to
                // carry the top-up.
                SpawnCatalog.EnsureBuilt();
                var valuable = SpawnCatalog.Valuables
                    .Select(e => e.Payload as PrefabRef)
                    .FirstOrDefault(x => x != null && x.Prefab != null);
                if (valuable == null) { Notify("No valuable prefab available to top the extraction up with."); return; }
                if (!TryGetExtractionBounds(ep, out var b)) { Notify("Couldn't work out the extraction's volume."); return; }
                // The top-up is placed at the centre of the volume's footprint, 0.5 m above its
                // floor.
                var pos = new Vector3(b.center.x, b.min.y + 0.5f, b.center.z);
                var go = SpawnAt(valuable, pos);
                var vo = go != null ? go.GetComponent<ValuableObject>() : null;
                if (vo == null) { Notify("Top-up valuable failed to spawn."); return; }
                // The override fixes the valuable's worth to exactly the missing amount before its
                // value logic runs.
                vo.dollarValueOverride = topUp;
                vo.DollarValueSetLogic();
                Plugin.Log.LogInfo($"[LanviVan] Extraction top-up: spawned ${topUp} at {pos}.");
            }

            // How long Tick waits for the top-up to show in the haul before forcing success.
            const float waitS = 3f;

            // ForceRelease runs on the point first; Tick then applies the goal once the haul is
            // counted.
            ClownExtraction.ForceRelease(ep);
            _pending = new PendingCompletion { Point = ep, GoalPer = per, GiveUpAt = Time.time + waitS };
            // A haul already at or above the share gives a negative top-up, shown as +$0.
            NotifyF("Extraction topped up (+${0}) and completing.", Mathf.Max(0, topUp));
        }
        /// <summary>Marks a spawned enemy as temporary, so it is removed for good once it dies.</summary>
        public static void TrackTempSpawn(EnemyParent ep)
        {
            // Duplicates are ignored, so tracking the same enemy twice is harmless.
            if (ep != null && !_tempEnemies.Contains(ep)) _tempEnemies.Add(ep);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the entry after a removed one.
        /// </summary>
        private static void TickTempSpawns()
        {
            if (_tempEnemies.Count == 0) return;
            for (int i = _tempEnemies.Count - 1; i >= 0; i--)
            {
                var ep = _tempEnemies[i];
                // Enemies destroyed by other means simply drop out of the list.
                if (ep == null) { _tempEnemies.RemoveAt(i); continue; }
                var e = ep.Enemy;
                // Dead means it has a health component and its health is at or below zero; enemies
                // with no health are never treated as dead here.
                if (e != null && e.HasHealth && e.Health != null && e.Health.healthCurrent <= 0)
                {
                    // Dead: removed once it has despawned, before it can respawn.
                    if (!ep.Spawned) { _tempEnemies.RemoveAt(i); DestroyEnemy(ep); }
                    continue;
                }
                if (ep.Spawned && ep.SpawnedTimer < 300f) ep.SpawnedTimerSet(600f); // keep it from despawning
            }
        }

        /// <summary>
        /// In multiplayer, on the master client, a networked enemy is removed through Photon so it
        /// disappears for everyone; otherwise it is destroyed locally.
        /// </summary>
        private static void DestroyEnemy(EnemyParent ep)
        {
            try
            {
                var pv = ep.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(pv);
                else UnityEngine.Object.Destroy(ep.gameObject);
                Plugin.Log.LogInfo($"[LanviVan] Temporary spawn '{ep.name}' removed — it won't respawn.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LanviVan] Couldn't remove temporary spawn: {ex.Message}"); }
        }

        /// <summary>
        /// Runs the per-frame jobs in order: temporary spawns, one slice of the door sweep, then
        /// the pending extraction completion.
        /// </summary>
        public static void Tick()
        {
            TickTempSpawns();
            TickDoorSweep();
            if (_pending == null) return;
            var rd = RoundDirector.instance;
            var ep = _pending.Point;
            // A missing round director or a destroyed point cancels the pending completion.
            if (rd == null || ep == null) { _pending = null; return; }

            // Never asks for more than has been counted: GoalPer 3,333 with a haul of 3,333 sets
            // the goal to 3,333, while a haul of 0 keeps waiting.
            int per = Mathf.Min(_pending.GoalPer, rd.currentHaul);
            if (per > 0)
            {
                // Because per is at most the current haul, the new goal is already met.
                ep.HaulGoalSet(per);
                Plugin.Log.LogInfo($"[LanviVan] Extraction completing on a counted haul of ${rd.currentHaul}.");
                _pending = null;
                return;
            }
            // After the 3 s wait with nothing counted, the point is pushed straight to Success.
            if (Time.time >= _pending.GiveUpAt)
            {
                ep.StateSet(ExtractionPoint.State.Success);
                Plugin.Log.LogWarning("[LanviVan] Extraction top-up was never counted — forcing Success.");
                _pending = null;
            }
        }

        /// <summary>
        /// Refused when there is no run or a level change is already under way.
        /// </summary>
        public static void ReturnToLobby()
        {
            if (!Allowed()) return;
            var rm = RunManager.instance;
            if (rm == null) { Notify("No run in progress."); return; }
            if (LevelChangeBusy()) return;

            // Arena runs are not saved; in mini-games the lobby menu is loaded directly, otherwise
            // the arena's normal level change is used.
            if (SemiFunc.RunIsArena())
            {
                // Mini-games go straight back to the lobby menu.
                if (MiniGames.Active)
                {
                    // The debug level is cleared and the current level set to the lobby menu
                    // before the change, so the change loads that menu.
                    rm.debugLevel = null;
                    rm.levelCurrent = rm.levelLobbyMenu;
                    rm.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
                }
                else
                {
                    rm.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
                }
                Notify("Returning to the lobby…");
                return;
            }
            // Normal runs are saved silently before leaving for the lobby menu.
            SaveRunNow(quiet: true);
            rm.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
            Notify("Returning to the lobby…");
        }

        /// <summary>
        /// Not behind Allowed; any machine with a StatsManager can save. A failed save is reported
        /// on screen even when quiet is set.
        /// </summary>
        public static void SaveRunNow(bool quiet = false)
        {
            var sm = StatsManager.instance;
            if (sm == null) { if (!quiet) Notify("No stats manager yet."); return; }

            try
            {
                sm.SaveFileSave();
                if (!quiet) Notify("Run saved.");
                Plugin.Log.LogInfo("[LanviVan] Run saved on request.");
            }
            catch (Exception ex) { Notify("Save failed. See the log."); Plugin.Log.LogWarning($"[LanviVan] Save failed: {ex.Message}"); }
        }

        /// <summary>
        /// Allowed has already required a RunManager, so the instance is used here without another
        /// check.
        /// </summary>
        public static void StartTruck()
        {
            if (!Allowed()) return;
            if (LevelChangeBusy()) return;
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            Notify("Truck departing…");
        }

        public static void SpawnCosmeticCrate(int rarityIndex)
        {
            if (!Allowed()) return;
            var vd = ValuableDirector.instance;
            // Setups exist only inside a level, which the refusal message says.
            if (vd == null || vd.cosmeticWorldObjectSetups == null || vd.cosmeticWorldObjectSetups.Count == 0)
            {
                Notify("No cosmetic-crate setups available (enter a level).");
                return;
            }
            // An out-of-range rarity is pulled to the nearest valid one: 7 with four setups
            // becomes 3.
            rarityIndex = Mathf.Clamp(rarityIndex, 0, vd.cosmeticWorldObjectSetups.Count - 1);
            var setup = vd.cosmeticWorldObjectSetups[rarityIndex];
            if (setup == null || setup.prefab == null) { Notify("Crate prefab missing."); return; }

            var pos = InFrontOfPlayer();
            if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, pos, SpawnRotation());
            else
                UnityEngine.Object.Instantiate(setup.prefab.Prefab, pos, SpawnRotation());
            // The director's target amount is raised by one after each spawned crate.
            vd.cosmeticWorldObjectTargetAmount++;
            NotifyF("Spawned {0} cosmetic crate.", setup.rarity);
        }

        // ====== extraction tools =======

        /// <summary>Size of a prefab's real geometry in its own space, so the packer sizes crates
        /// from what they are instead of assuming a fixed cube.</summary>
        private static Vector3 PrefabSize(GameObject prefab)
        {
            // A missing prefab is treated as a 0.5 m cube.
            if (prefab == null) return Vector3.one * 0.5f;
            // Collider.bounds is a world-axis box, so walk the real colliders back into the
            // prefab's own space with InverseTransformPoint and take the union there.
            var root = prefab.transform;
            bool any = false;
            Bounds local = new Bounds(Vector3.zero, Vector3.zero);
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;    // a trigger isn't something you stand on
                if (!LocalShapeOf(c, out var centre, out var size)) continue;
                // Each collider's centre goes to world space through its own transform and back
                // into the root's space; its size is scaled by the collider's lossyScale.
                var lc = root.InverseTransformPoint(c.transform.TransformPoint(centre));
                var ls = Vector3.Scale(size, c.transform.lossyScale);
                var b = new Bounds(lc, ls);
                // The first box found seeds the union, because encapsulating into the zero box
                // would drag the origin in.
                if (!any) { local = b; any = true; } else local.Encapsulate(b);
            }
            if (!any)
            {
                // No collider at all: fall back to its own renderers the same way.
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    var lc = root.InverseTransformPoint(r.transform.TransformPoint(r.localBounds.center));
                    var ls = Vector3.Scale(r.localBounds.size, r.transform.lossyScale);
                    var b = new Bounds(lc, ls);
                    if (!any) { local = b; any = true; } else local.Encapsulate(b);
                }
            }
            // With neither colliders nor renderers found the 0.5 m cube is used again.
            var hs = any ? local.size : Vector3.one * 0.5f;
            // Clamp to something sane so a huge prefab can't claim the whole volume.
            return new Vector3(Mathf.Clamp(hs.x, 0.2f, 2f), Mathf.Clamp(hs.y, 0.2f, 2f), Mathf.Clamp(hs.z, 0.2f, 2f));
        }

        /// <summary>Reads a collider's own centre and local size without touching its transform.
        /// Returns false for the shapes this doesn't model, which then falls back to the renderer.</summary>
        private static bool LocalShapeOf(Collider col, out Vector3 centre, out Vector3 size)
        {
            // Shapes not listed, and mesh colliders with no mesh, return false and are skipped by
            // PrefabSize.
            switch (col)
            {
                case BoxCollider box:
                    centre = box.center;  size = box.size;   return true;
                case SphereCollider s:
                    centre = s.center;    size = Vector3.one * s.radius * 2f; return true;
                case CapsuleCollider cap:
                    // Capsule size is radius/height, box size is a diameter, hence the doubling.
                    centre = cap.center;  size = new Vector3(cap.radius * 2f, cap.height, cap.radius * 2f); return true;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    // A mesh collider uses its mesh's own bounds, which are already in the
                    // collider's local space.
                    centre = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; return true;
            }
            centre = Vector3.zero; size = Vector3.zero; return false;
        }

        /// <summary>Real size from its room volume's collider, else its platform's renderer
        /// padded to the haulable height.</summary>
        private static bool TryGetExtractionBounds(ExtractionPoint ep, out Bounds bounds)
        {
            bounds = default;
            if (ep == null) return false;
            // The room volume's collider gives world bounds directly; the platform renderer is
            // only the second choice.
            if (ep.roomVolume != null)
            {
                var col = ep.roomVolume.GetComponent<Collider>() ?? ep.roomVolume.GetComponentInChildren<Collider>(true);
                if (col != null) { bounds = col.bounds; return true; }
            }
            if (ep.platform != null)
            {
                var rend = ep.platform.GetComponentInChildren<Renderer>(true);
                if (rend != null)
                {
                    bounds = rend.bounds;
                    // Platform renderers are thin/flat, give it the same haulable height the fill uses.
                    bounds.size = new Vector3(bounds.size.x, Mathf.Max(2.5f, bounds.size.y), bounds.size.z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The extraction point being worked on: the running one, else the nearest.</summary>
        public static ExtractionPoint CurrentExtraction()
        {
            // The running extraction wins; otherwise the nearest point in the list by squared
            // distance, shop points and any state included.
            var rd = RoundDirector.instance;
            if (rd == null) return null;
            if (rd.extractionPointCurrent != null) return rd.extractionPointCurrent;
            ExtractionPoint best = null;
            float bd = float.MaxValue;
            var me = Relay.MePosition;
            foreach (var go in rd.extractionPointList)
            {
                if (go == null) continue;
                var e = go.GetComponent<ExtractionPoint>();
                if (e == null) continue;
                float d = (go.transform.position - me).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Fills the current extraction point with packed crates and money valuables worth up to
        /// targetMoney, each spawn recorded in _filled.
        /// </summary>
        public static void FillExtraction(int targetMoney)
        {
            if (!Allowed()) return;
            // NetSpawn.Refused is compared before and after the spawns to count network refusals
            // during this call.
            int refusedBefore = NetSpawn.Refused;
            var ep = CurrentExtraction();
            if (ep == null) { Notify("No extraction point found."); return; }
            if (!TryGetExtractionBounds(ep, out var b))
            { Notify("Couldn't work out the extraction's volume."); return; }

            var vd = ValuableDirector.instance;
            if (vd == null || vd.cosmeticWorldObjectSetups == null || vd.cosmeticWorldObjectSetups.Count == 0)
            { Notify("Crate setups not available yet."); return; }

            // Crate kinds come from a comma-separated config list, trimmed, empties dropped and
            // matched case-insensitively to the rarity names: " Common, rare" gives {Common,
            // rare}.
            var wanted = new HashSet<string>(
                Plugin.FillCrateTypes.Value
                    .Split(',').Select(t => t.Trim()).Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            var crates = vd.cosmeticWorldObjectSetups
                .Where(s => s != null && s.prefab != null && s.prefab.Prefab != null
                         && wanted.Contains(s.rarity.ToString()))
                .Select(s => s.prefab)
                .ToList();
            // The money is carried by the smallest valuable in the catalogue.
            var moneyPrefab = SpawnCatalog.Valuables
                .Select(e => e.Payload as PrefabRef)
                .Where(p => p != null && p.Prefab != null)
                .OrderBy(p => PrefabSize(p.Prefab).sqrMagnitude)
                .FirstOrDefault();

            // No matching crate kinds is not an error; the fill then places only money.
            bool noCrateSetups = crates.Count == 0;
            foreach (var pf in crates)
            {
                Plugin.Log.LogInfo($"[LanviVan] Fill size: crate '{pf.PrefabName}' = {PrefabSize(pf.Prefab)}");
            }
            if (moneyPrefab != null) Plugin.Log.LogInfo($"[LanviVan] Fill size: money '{moneyPrefab.PrefabName}' = {PrefabSize(moneyPrefab.Prefab)}");

            // Footprint from the extraction's volume, height capped by config unless the full height is wanted.
            float h = Plugin.FillFullHeight.Value ? b.size.y : Mathf.Min(b.size.y, Plugin.FillHeight.Value);
            // 0.2 m is taken off each footprint side in total (0.1 per edge), never below 0.5: a
            // 3.0 x 2.0 volume gives 2.8 x 1.8.
            float footX = Mathf.Max(0.5f, b.size.x - 0.2f);
            float footZ = Mathf.Max(0.5f, b.size.z - 0.2f);

            // The packer starts at the volume's lower corner, just above its floor.
            var anchor = new Vector3(b.center.x - footX * 0.5f, b.min.y + 0.15f, b.center.z - footZ * 0.5f);

            var rd = RoundDirector.instance;
            int current = rd != null ? Mathf.Max(0, rd.currentHaul) : 0;
            // Keeps the haul below two billion.
            int headroom = 2000000000 - current;
            int money = Mathf.Clamp(targetMoney, 0, Mathf.Max(0, headroom));
            int cap = Plugin.FillMaxObjects.Value;
            // Each valuable carries up to $100M, with at most 12 of them.
            int moneyObjects = moneyPrefab == null || money <= 0 ? 0
                : Mathf.Clamp(Mathf.CeilToInt(money / 100000000f), 1, Mathf.Min(cap, 12));
            // One packer serves the money and every crate kind, so later prefabs stack on the
            // layers above earlier ones and all share the cap.
            var packer = new FillPacker(anchor, footX, footZ, h, Mathf.Max(0f, Plugin.FillGap.Value), cap);

            int moneyPlaced = 0;
            var moneyValuables = new List<ValuableObject>();
            if (moneyObjects > 0)
            {
                int moneyFailsBefore = NetSpawn.Refused;
                moneyPlaced = packer.Pack(moneyPrefab, moneyObjects, (pos, rot) =>
                {
                    var go = SpawnAt(moneyPrefab, pos, rot);
                    var v = go != null ? go.GetComponent<ValuableObject>() : null;
                    if (v != null) moneyValuables.Add(v);
                });
                // Slots the packer filled but NetSpawn refused are taken back out of the placed
                // count.
                moneyPlaced -= NetSpawn.Refused - moneyFailsBefore;
            }
            // The target split across the valuables that actually exist, so the packer fitting fewer of
            // them still carries as much of the money as it can.
            long moneySpawned = 0;
            if (moneyValuables.Count > 0)
            {
                // Even split capped at $100M each, with the remainder topped up front to back:
                // $250M over 3 gives 83,333,333 each and the first gets one more. If only 2 exist,
                // each gets $100M and $50M is left unassigned, which the shortfall note reports.
                int perValuable = Mathf.Min(100000000, money / moneyValuables.Count);
                int extra = money - perValuable * moneyValuables.Count;
                for (int i = 0; i < moneyValuables.Count; i++)
                {
                    int v = perValuable;
                    if (extra > 0) { int add = Mathf.Min(extra, 100000000 - v); v += add; extra -= add; }
                    var vo = moneyValuables[i];
                    vo.dollarValueOverride = v;
                    vo.DollarValueSetLogic();
                    moneySpawned += v;
                }
            }

            var kinds = new List<string>();
            int cratesSpawned = 0;
            if (!noCrateSetups)
            {
                // Crates fill whatever the valuables didn't use, spread across the chosen kinds.
                int leftCap = Mathf.Max(0, cap - moneyPlaced);
                int perType = Mathf.Max(1, leftCap / crates.Count);
                for (int ci = 0; ci < crates.Count; ci++)
                {
                    var pf = crates[ci];
                    int want = ci == crates.Count - 1 ? Mathf.Max(0, cap - moneyPlaced - cratesSpawned) : perType;
                    int refusedAtTypeStart = NetSpawn.Refused;
                    int placed = packer.Pack(pf, want, (pos, rot) => SpawnAt(pf, pos, rot));
                    // Refusals during this kind's packing are subtracted as with the money.
                    placed -= NetSpawn.Refused - refusedAtTypeStart;
                    cratesSpawned += placed;
                    if (placed > 0) kinds.Add($"{placed}x {pf.PrefabName}");
                    // Once the cap or the height is reached the remaining kinds are skipped.
                    if (packer.Full) break;
                }
            }

            // FilledCount counts surviving instances from every fill so far.
            int present = FilledCount;
            // The shortfall note appears only when money was asked for and less of it was assigned
            // to valuables.
            string againstFootprint = money > 0 && moneySpawned < money
                ? SoloShared.Loc.F("  (asked for ${0}, but the volume filled up first)", Wealth.Format(money)) : "";

            // The extra note appears when earlier fills still exist beyond what this call placed.
            string presentNote = present > moneyPlaced + cratesSpawned
                ? SoloShared.Loc.F("  ({0} filled objects now present. Use Clear if it chugs.)", present) : "";
            int refusedHere = NetSpawn.Refused - refusedBefore;
            // Refused spawns get the network-ID notice with placed and attempted counts, before
            // the summary below.
            if (refusedHere > 0)
                NotifyF("Spawned {0} of {1}. The game has no free network IDs left: spawned enemies, items and extraction fill share about 1000. Clear the fill or kill some enemies to free some.",
                    moneyPlaced + cratesSpawned, moneyPlaced + cratesSpawned + refusedHere);
            NotifyF("Filled extraction: {0} crate(s) + {1} valuable(s) worth ${2}.{3}{4}",
                cratesSpawned, moneyPlaced, Wealth.Format(moneySpawned), againstFootprint, presentNote);
            Plugin.Log.LogInfo($"[LanviVan] FillExtraction: area {b.size}, footprint {footX:0.00}x{footZ:0.00}, "
                               + $"height {h:0.00}, money {moneyPlaced} (${moneySpawned}), crates {cratesSpawned} "
                               + $"[{string.Join(", ", kinds)}], cap {cap}.");
        }

        /// <summary>Objects the fill has spawned that still exist.</summary>
        public static int FilledCount => _filled.Count(g => g != null);

        /// <summary>
        /// Unrotated spawns, used for the extraction top-up; they are recorded in _filled too, so
        /// ClearFilled also removes top-ups.
        /// </summary>
        private static GameObject SpawnAt(PrefabRef pf, Vector3 pos) => SpawnAt(pf, pos, Quaternion.identity);

        // Spawned at rest, so the packed layers don't tumble.
        private static GameObject SpawnAt(PrefabRef pf, Vector3 pos, Quaternion rot)
        {
            // Every object created here is added to _filled, which is how ClearFilled can remove
            // exactly the fill's objects.
            if (pf == null || pf.Prefab == null) return null;
            var go = Networked
                ? NetSpawn.Instantiate(pf.ResourcePath, pf.Prefab, pos, rot)
                : UnityEngine.Object.Instantiate(pf.Prefab, pos, rot);
            if (go != null)
            {
                _filled.Add(go);
                var rb = go.GetComponent<Rigidbody>();
                // Kinematic bodies are left alone; others start with no motion and asleep.
                if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.Sleep(); }
            }
            return go;
        }

        /// <summary>Lays copies of a prefab in a grid over the footprint, layer by layer,
        /// turning them a quarter when that fits more per layer.</summary>
        private sealed class FillPacker
        {
            /// <summary>
            /// Lower corner of the footprint, just above the floor; grid cells are laid out from
            /// here in +x and +z.
            /// </summary>
            private readonly Vector3 _origin;
            private readonly float _footX;
            private readonly float _footZ;
            private readonly float _height;
            private readonly float _gap;
            private readonly int _cap;
            /// <summary>
            /// Height already used by finished layers, carried across Pack calls so each prefab
            /// starts above the last.
            /// </summary>
            private float _y;
            /// <summary>
            /// Objects placed by every Pack call so far, compared against _cap.
            /// </summary>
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
            /// Full once the cap is reached or the layers have used the whole height.
            /// </summary>
            public bool Full => _placed >= _cap || _y >= _height;

            /// <summary>
            /// Places up to wanted copies of one prefab, layer by layer, calling place for each
            /// cell, and returns how many cells it handed out.
            /// </summary>
            public int Pack(PrefabRef pf, int wanted, Action<Vector3, Quaternion> place)
            {
                if (pf == null || pf.Prefab == null || wanted <= 0 || Full) return 0;
                var size = PrefabSize(pf.Prefab);
                // Each cell is the measured size (at least 0.05 m) plus the configured gap on
                // every axis.
                float cellX = Mathf.Max(0.05f, size.x) + _gap;
                float cellZ = Mathf.Max(0.05f, size.z) + _gap;
                float cellY = Mathf.Max(0.05f, size.y) + _gap;
                int cols = Mathf.FloorToInt(_footX / cellX);
                int rows = Mathf.FloorToInt(_footZ / cellZ);
                int colsTurned = Mathf.FloorToInt(_footX / cellZ);
                int rowsTurned = Mathf.FloorToInt(_footZ / cellX);
                // Tries both orientations and keeps the one that fits more per layer: footprint
                // 2.8 x 1.8 with cells 0.6 x 1.0 gives 4 x 1 = 4 unturned against 2 x 3 = 6
                // turned, so the copies are turned 90 degrees.
                bool turned = colsTurned * rowsTurned > cols * rows;
                // Max(1) still places one per row and one row when a cell is bigger than the
                // footprint, letting it overhang.
                int perRow = Mathf.Max(1, turned ? colsTurned : cols);
                int rowCount = Mathf.Max(1, turned ? rowsTurned : rows);
                float stepX = turned ? cellZ : cellX;
                float stepZ = turned ? cellX : cellZ;
                var rot = turned ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;

                int placed = 0;
                while (placed < wanted && !Full)
                {
                    // Stops before a layer that would rise above the allowed height.
                    if (_y + cellY > _height) break;
                    // Both loops also stop mid-layer when enough are placed or the shared cap is
                    // hit.
                    for (int z = 0; z < rowCount && placed < wanted && _placed < _cap; z++)
                    {
                        for (int x = 0; x < perRow && placed < wanted && _placed < _cap; x++)
                        {
                            // Positions are cell centres: column x at origin + (x + 0.5) * stepX,
                            // and the layer's middle height.
                            var pos = new Vector3(_origin.x + x * stepX + stepX * 0.5f,
                                                  _origin.y + _y + cellY * 0.5f,
                                                  _origin.z + z * stepZ + stepZ * 0.5f);
                            place(pos, rot);
                            placed++;
                            _placed++;
                        }
                    }
                    // The whole layer height is used up even when a layer ends part-filled, so the
                    // next prefab starts on a fresh layer.
                    _y += cellY;
                }
                return placed;
            }
        }

        // ====== fill cleanup ======

        /// <summary>Removes everything the fill spawned, by reference so it can't catch anything else.</summary>
        public static void ClearFilled()
        {
            // Not behind Allowed; it only touches objects recorded in _filled.
            int n = 0;
            // Iterates a copy, and entries already destroyed are skipped and not counted.
            foreach (var go in _filled.ToList())
            {
                if (go == null) continue;
                // A plain Destroy on a PUN object only deletes it here, so networked ones go through PUN.
                try
                {
                    var pv = go.GetComponent<Photon.Pun.PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.IsMasterClient)
                        Photon.Pun.PhotonNetwork.Destroy(pv);
                    else
                        UnityEngine.Object.Destroy(go);
                    n++;
                }
                catch (Exception ex) { Faults.Note(ex, "ClearFilled"); }
            }
            // The record is emptied even for entries whose removal threw, so each object is
            // attempted at most once.
            _filled.Clear();
            NotifyF("Removed {0} filled object(s).", n);
            Plugin.Log.LogInfo($"[LanviVan] ClearFilled removed {n} objects.");
        }

        // ====== upgrades ======

        public static void RemoveUpgrade(PlayerAvatar target, string upgradeName, int amount)
        {
            // Takes at most what the player has: level 3 with amount 5 takes 3, and a level of 0
            // gives a notice instead.
            if (amount <= 0) return;
            int have = GetUpgradeLevel(target, upgradeName);
            int take = Mathf.Min(amount, have);
            if (take <= 0) { NotifyF("{0}: {1} is already 0.", SemiFunc.PlayerGetName(target), upgradeName); return; }
            GiveUpgrade(target, upgradeName, -take);
        }

        /// <summary>
        /// Walks the shared upgrade names and removes each upgrade's full level, counting only the
        /// upgrades that were above zero.
        /// </summary>
        public static void ClearUpgrades(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            int n = 0;
            foreach (var name in SharedUpgrades.UpgradeNames)
            {
                int have = GetUpgradeLevel(target, name);
                if (have > 0) { GiveUpgrade(target, name, -have); n++; }
            }
            NotifyF(n > 0 ? "Cleared {0} upgrade(s) from {1}." : "{1} had no upgrades.",
                n, SemiFunc.PlayerGetName(target));
        }

        public static void ClearUpgradesEveryone()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // Each player's ClearUpgrades posts its own notice; n counts players reached, not
                // upgrades removed.
                ClearUpgrades(p);
                n++;
            }
            NotifyF("Cleared upgrades for {0} player(s).", n);
        }

        public static void RemoveUpgradeEveryone(string upgradeName, int amount)
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // n counts players the removal was tried on, including those who had none of it.
                RemoveUpgrade(p, upgradeName, amount);
                n++;
            }
            NotifyF("Took {0} {1} from {2} player(s).", amount, upgradeName, n);
        }
        public static void GiveUpgrade(PlayerAvatar target, string upgradeName, int amount)
        {
            // Zero amounts and players with no Steam id do nothing, since upgrades are keyed by
            // Steam id.
            if (!Allowed() || target == null || string.IsNullOrEmpty(upgradeName) || amount == 0) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;
            var pm = PunManager.instance;
            if (pm == null) { Notify("PunManager not ready."); return; }
            // The player is excused and the change marked as an echo for 3 s before it is sent.
            AntiCheat.Excuse(id, 5f);
            UpgradeShare.MarkEcho(id, upgradeName, 3f);
            int before = GetUpgradeLevel(target, upgradeName);

            // Networked games send the tester upgrade RPC to everyone; otherwise it is called directly.
            if (SemiFunc.IsMultiplayer() && pm.photonView != null)
                pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, upgradeName, amount);
            else
                pm.TesterUpgradeCommandRPC(id, upgradeName, amount, default);

            // The level is read again right after sending, and an unchanged value is flagged with
            // "(no change!)".
            int after = GetUpgradeLevel(target, upgradeName);
            if (after != before)
                Notify($"{SemiFunc.PlayerGetName(target)}: {upgradeName} {before} -> {after}");
            else
                NotifyF("{0}: {1} {2} -> {3}  (no change!)",
                    SemiFunc.PlayerGetName(target), upgradeName, before, after);
            Plugin.Log.LogInfo($"[LanviVan] GiveUpgrade {upgradeName} {amount:+#;-#;0} to " +
                $"'{SemiFunc.PlayerGetName(target)}' ({id}): {before} -> {after}" +
                $" [mp={SemiFunc.IsMultiplayer()} master={SemiFunc.IsMasterClient()}]");
        }

        public static void GiveUpgradeToEveryone(string upgradeName, int amount)
        {
            if (!Allowed()) return;
            foreach (var p in SemiFunc.PlayerGetAll())
                if (p != null) GiveUpgrade(p, upgradeName, amount);
        }

        /// <summary>
        /// Ready only once the avatar has both its tumble and grabber components.
        /// </summary>
        public static bool IsUpgradeReady(PlayerAvatar p) => p != null
            && p.tumble != null && p.physGrabber != null;

        /// <summary>Upgrade dictionaries are keyed by Steam id.</summary>
        public static int GetUpgradeLevel(PlayerAvatar p, string upgradeName)
        {
            try
            {
                var sm = StatsManager.instance;
                if (sm == null || sm.dictionaryOfDictionaries == null || p == null) return 0;
                if (!sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgradeName, out var dict) || dict == null) return 0;
                return dict.TryGetValue(SemiFunc.PlayerGetSteamID(p), out var v) ? v : 0;
            }
            catch (Exception ex) { Faults.Note(ex, "GetUpgradeLevel"); return 0; }
        }

        /// <summary>
        /// Having a recorded grant is what marks sprint as infinite; the Stamina level itself is
        /// not checked.
        /// </summary>
        public static bool HasInfiniteSprint(PlayerAvatar p) => p != null
            && _sprintGranted.ContainsKey(SemiFunc.PlayerGetSteamID(p));

        public static void ToggleInfiniteSprint(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;

            // The recorded amount is taken back rather than the current config, so a grant of 50
            // is reversed as -50 even if the setting changed since.
            if (_sprintGranted.TryGetValue(id, out int granted))
            {
                GiveUpgrade(target, "Stamina", -granted);
                _sprintGranted.Remove(id);
                NotifyF("{0}: sprint energy back to normal.", SemiFunc.PlayerGetName(target));
            }
            else
            {
                // At least one level is granted even if the config is 0 or negative.
                int n = Mathf.Max(1, Plugin.InfiniteSprintAmount.Value);
                GiveUpgrade(target, "Stamina", n);
                _sprintGranted[id] = n;
                NotifyF("{0}: sprint energy is now effectively unlimited.", SemiFunc.PlayerGetName(target));
            }
        }

        /// <summary>Steam ids the host gave infinite sprint to.</summary>
        public static List<string> InfiniteSprintIds() => new List<string>(_sprintGranted.Keys);

        /// <summary>Takes every sprint grant back off and forgets it.</summary>
        public static int ClearInfiniteSprint()
        {
            int n = 0;
            // Iterates a copy so entries can be removed inside the loop.
            foreach (var kv in new List<KeyValuePair<string, int>>(_sprintGranted))
            {
                var p = SemiFunc.PlayerAvatarGetFromSteamID(kv.Key);
                // Only if that player is still around.
                if (p != null) GiveUpgrade(p, "Stamina", -kv.Value);
                // The grant is forgotten whether or not the player was found to take it back.
                _sprintGranted.Remove(kv.Key);
                n++;
            }
            return n;
        }


        /// <summary>Moves a player to a point, moving their tumble body too while they tumble.</summary>
        public static bool TeleportPlayer(PlayerAvatar target, Vector3 position, Quaternion rotation)
        {
            // Returns false for a null target or when the move could not be sent or threw.
            if (target == null) return false;
            try
            {
                AntiCheat.Excuse(target, 5f);
                // A tumbling player travels with their physgrab object, so move that as well.
                if (target.isTumbling && target.tumble != null && target.tumble.physGrabObject != null)
                    target.tumble.physGrabObject.Teleport(position, target.tumble.transform.rotation);
                // The actual move is done by replaying the game's spawn at the new position.
                return RaiseSpawn(target, position, rotation);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LanviVan] Teleport failed: {ex.Message}"); return false; }
        }


        /// <summary>
        /// Offline the spawn RPC method is called directly; online it is sent to all clients;
        /// without a photon view nothing is sent and false comes back.
        /// </summary>
        internal static bool RaiseSpawn(PlayerAvatar target, Vector3 position, Quaternion rotation)
        {
            if (!SemiFunc.IsMultiplayer())
                target.SpawnRPC(position, rotation, false, default);
            else if (target.photonView != null)
                target.photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, false);
            else
                return false;
            return true;
        }

        /// <summary>
        /// Keeps the host's current rotation; not behind Allowed itself, its callers check it.
        /// </summary>
        public static bool TeleportSelfTo(Vector3 position)
        {
            var me = Relay.Me;
            return me != null && TeleportPlayer(me, position, me.transform.rotation);
        }

        /// <summary>
        /// Points may carry the component on themselves or a child; duplicates are dropped, and an
        /// empty result falls back to every ExtractionPoint in the scene.
        /// </summary>
        public static List<ExtractionPoint> AllExtractions()
        {
            var list = new List<ExtractionPoint>();
            var rd = RoundDirector.instance;
            if (rd != null && rd.extractionPointList != null)
                foreach (var go in rd.extractionPointList)
                {
                    if (go == null) continue;
                    var e = go.GetComponent<ExtractionPoint>() ?? go.GetComponentInChildren<ExtractionPoint>(true);
                    if (e != null && !list.Contains(e)) list.Add(e);
                }
            if (list.Count == 0) list.AddRange(UnityEngine.Object.FindObjectsOfType<ExtractionPoint>());
            return list;
        }

        public static void TeleportToExtraction(ExtractionPoint ep)
        {
            // When Allowed refuses, this message is shown as well as Allowed's own.
            if (!Allowed() || ep == null) { Notify("No extraction point."); return; }
            // A little in front of the point, dropped onto the ground below.
            var above = ep.transform.position + ep.transform.forward * 2.5f + Vector3.up * 0.5f;
            if (Physics.Raycast(above + Vector3.up * 2f, Vector3.down, out var hit, 10f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                above = hit.point + Vector3.up * 0.3f;
            if (TeleportSelfTo(above)) Notify("Teleported to the extraction point.");
        }

        public static void TeleportToCurrentExtraction()
        {
            var ep = CurrentExtraction();
            if (ep == null) { Notify("No extraction is active."); return; }
            TeleportToExtraction(ep);
        }

        public static void TeleportToPlayer(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            // 1.5 m behind the target and 0.3 m up, with no ground check.
            var dest = target.transform.position - target.transform.forward * 1.5f + Vector3.up * 0.3f;
            if (TeleportSelfTo(dest)) NotifyF("Teleported to {0}.", SemiFunc.PlayerGetName(target));
        }

        public static bool TryGetTruck(out Vector3 where)
        {
            var truck = TruckSafetySpawnPoint.instance;
            // The truck's safety spawn point, raised 0.4 m, stands in for the truck.
            if (truck != null) { where = truck.transform.position + Vector3.up * 0.4f; return true; }
            where = default; return false;
        }

        public static void TeleportToTruck()
        {
            if (!Allowed()) return;
            if (!TryGetTruck(out var dest)) { Notify("No truck in this level."); return; }
            if (TeleportSelfTo(dest)) Notify("Teleported to the truck.");
        }

        public static void SendAllToTruck()
        {
            if (!Allowed()) return;
            if (!TryGetTruck(out var dest)) { Notify("No truck in this level."); return; }
            int i = 0, n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // A small grid around the truck marker rather than on top of it.
                var at = dest + new Vector3(((i % 4) - 1.5f) * 0.9f, 0f, (i / 4) * 0.9f);
                if (TeleportPlayer(p, at, p.transform.rotation)) n++;
                i++;
            }
            NotifyF("Sent {0} player(s) to the truck.", n);
        }

        public static void TeleportPlayerToPlayer(PlayerAvatar who, PlayerAvatar destination)
        {
            if (!Allowed() || who == null || destination == null) return;
            if (who == destination) { Notify("That is the same player."); return; }
            var dest = destination.transform.position - destination.transform.forward * 1.5f + Vector3.up * 0.3f;
            // Dropped onto the ground under the spot when a ray finds it within 10 m of a start
            // 2.3 m above it.
            if (Physics.Raycast(dest + Vector3.up * 2f, Vector3.down, out var hit, 10f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                dest = hit.point + Vector3.up * 0.3f;
            NotifyF(TeleportPlayer(who, dest, destination.transform.rotation) ? "Moved {0} to {1}." : "Couldn't move {0}.",
                SemiFunc.PlayerGetName(who), SemiFunc.PlayerGetName(destination));
        }

        public static void SendAllToExtraction()
        {
            if (!Allowed()) return;
            var ep = CurrentExtraction();
            if (ep == null)
            {
                var points = AllExtractions();
                if (points.Count == 0) { Notify("No extraction point found."); return; }
                // With no running or nearest point, the first point from AllExtractions is used.
                ep = points[0];
            }
            int i = 0, n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // One row along the point's right side, 2 m in front and 0.8 m apart; only i % 4
                // is used, so player 4 gets the same spot as player 0.
                var at = ep.transform.position + ep.transform.forward * 2f + ep.transform.right * ((i % 4) - 1.5f) * 0.8f + Vector3.up * 0.4f;
                if (TeleportPlayer(p, at, p.transform.rotation)) n++;
                i++;
            }
            NotifyF("Sent {0} player(s) to the extraction.", n);
        }

        public static void BringDeadHeadsToMe()
        {
            if (!Allowed()) return;
            int n = 0;
            foreach (var ph in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
            {
                if (ph == null || ph.physGrabObject == null) continue;
                var av = ph.playerAvatar;
                // Only heads whose player is dead, disabled or gone.
                if (av != null && !av.isDisabled && !av.deadSet) continue;
                ph.physGrabObject.OverrideDeactivateReset();
                // The head is made non-kinematic before it is moved.
                if (ph.physGrabObject.rb != null) ph.physGrabObject.rb.isKinematic = false;
                // Up to eight heads around a point 1.5 m ahead at half the batch radius: head 0
                // sits 0.4 m to the side.
                var dest = InFrontOfPlayer(1.5f) + BatchOffset(n, 8) * 0.5f;
                ph.physGrabObject.Teleport(dest, ph.transform.rotation);
                n++;
            }
            NotifyF(n > 0 ? "Brought {0} head(s) to you." : "No dead players.", n);
        }


        public static void BringPlayerToMe(PlayerAvatar target)
        {
            if (!Allowed() || target == null) return;
            var pa = Relay.Me; var rot = pa != null ? pa.transform.rotation : Quaternion.identity;
            NotifyF(TeleportPlayer(target, InFrontOfPlayer(), rot) ? "Teleported {0} to you." : "Couldn't move {0}.", SemiFunc.PlayerGetName(target));
        }

        public static void BringAllToMe()
        {
            if (!Allowed()) return;
            var pa = Relay.Me; var rot = pa != null ? pa.transform.rotation : Quaternion.identity;
            int n = 0;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || p == pa) continue;
                // Each player lands 0.7 m farther than the last, 2, 2.7, 3.4 m and so on; the
                // distance grows only after a successful move.
                if (TeleportPlayer(p, InFrontOfPlayer(2f + n * 0.7f), rot)) n++;
            }
            NotifyF("Brought {0} player(s) to you.", n);
        }

        // ====== godmode ======

        public static bool IsProtected(string steamId) => steamId != null && ProtectedPlayers.Contains(steamId);

        public static void SetPlayerGod(PlayerAvatar avatar, bool on)
        {
            if (!Allowed() || avatar == null) return;
            string id = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(id)) return;
            // Add and Remove are idempotent, so setting the same state twice is harmless.
            if (on) ProtectedPlayers.Add(id); else ProtectedPlayers.Remove(id);
            AntiCheat.Excuse(id, 5f);
            // The local player also gets the game's own god mode flag.
            if (avatar.isLocal && avatar.playerHealth != null) avatar.playerHealth.godMode = on;
            NotifyF(on ? "{0}: godmode ON." : "{0}: godmode OFF.", SemiFunc.PlayerGetName(avatar));
        }

        public static bool IsPlayerGod(PlayerAvatar avatar) => avatar != null
            && ProtectedPlayers.Contains(SemiFunc.PlayerGetSteamID(avatar));

        public static void GodmodeEveryone(bool on)
        {
            if (!Allowed()) return;
            // Null players are filtered inside SetPlayerGod, which also posts a notice per player.
            foreach (var p in SemiFunc.PlayerGetAll()) SetPlayerGod(p, on);
            Notify(on ? "Godmode ON for everyone." : "Godmode cleared for everyone.");
        }

        private static bool RunCommand(string command)
        {
            var dch = DebugCommandHandler.instance;
            if (dch == null) { Notify("Debug command handler not ready."); return false; }
            // A refused command is logged as a warning and reported as false; callers use that to
            // skip their success notice.
            bool ok = dch.Execute(command, true);
            if (!ok) Plugin.Log.LogWarning($"[LanviVan] Command refused: /{command}");
            return ok;
        }

        // Suppresses on-screen notices while it is open; they are still logged.
        private sealed class QuietScope : IDisposable { public void Dispose() => _quiet--; }
        internal static IDisposable Quiet() { _quiet++; return new QuietScope(); }

        /// <summary>
        /// Always logged in English; shown translated and echoed in its original text unless a
        /// Quiet scope is open.
        /// </summary>
        public static void Notify(string msg)
        {
            Plugin.Log.LogInfo("[LanviVan] " + msg);
            if (Show(SoloShared.Loc.T(msg)))
                Relay.Echo(msg);
        }

        /// <summary>Translated on this machine, logged in English, and echoed with the original
        /// line and its arguments.</summary>
        public static void NotifyF(string english, params object[] args)
        {
            // The log gets the English text with arguments filled in, while the screen gets the
            // translated form.
            Plugin.Log.LogInfo("[LanviVan] " + SoloShared.Loc.English(english, args));
            if (Show(SoloShared.Loc.F(english, args)))
                Relay.EchoF(english, args);
        }

        /// <summary>
        /// Returns false only while quiet; a missing console UI still returns true, so the echo
        /// goes out anyway.
        /// </summary>
        private static bool Show(string msg)
        {
            if (_quiet > 0) return false;
            try
            {
                // Shown in cyan for 2 s on the debug console response line.
                if (DebugConsoleUI.instance != null)
                    DebugConsoleUI.instance.SetResponseText("[LanviVan] " + msg, Color.cyan, 2f);
            }
            catch (Exception ex) { Faults.Note(ex, "Show"); }
            return true;
        }
    }
}
