/*
 * Harmony patches that guard game methods against missing objects, force lethal enemy damage on
 * the host, route extraction-point and clown-trap events into ClownExtraction, and reset or
 * redisplay Wealth. The file also holds two per-frame helpers. PerfMonitor.Tick gathers frame
 * statistics once a second and, on the log interval, scene counts and a slowdown verdict;
 * DrawOverlay only shows what Tick last stored. PhysicsTuner.Apply stores the vanilla physics
 * globals on its first active call, overwrites them from config, and puts them back when tuning is
 * turned off. SleepPass separately forces distant idle rigidbodies to sleep.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
namespace LanviVan
{
    // PlayerEyes.LookAtTransform is handed a look target that may already be destroyed. While the guard setting is
    // on, a missing target skips the look, and any exception that still comes out of it is swallowed and logged once.
    [HarmonyPatch(typeof(PlayerEyes), nameof(PlayerEyes.LookAtTransform))]
    internal static class PlayerEyesNullGuard
    {
        /// <summary>
        /// Returning true lets LookAtTransform run. It always runs while the plugin is not ready or
        /// the guard is off. Unity's overloaded != treats a destroyed Transform as null, so a
        /// destroyed target also skips the look.
        /// </summary>
        static bool Prefix(Transform _otherPhysGrabPoint)
        {
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;
            return _otherPhysGrabPoint != null;
        }

        // Catch belt-and-braces for whatever slips past the guard and just logs — the eye loses one look update,
        // the game keeps running.
        static Exception Finalizer(Exception __exception)
        {
            // Returning __exception unchanged lets the original error propagate. Returning null
            // swallows it, which happens only while the guard is on.
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return __exception;
            if (__exception != null) LogOnce(__exception);
            return null;
        }

        /// <summary>
        /// Static and never reset, so only the first suppressed exception of the whole session is
        /// logged.
        /// </summary>
        static bool _reported;
        static void LogOnce(Exception e)
        {
            if (_reported) return;
            _reported = true;
            Plugin.Log.LogWarning($"[LanviVan] Suppressed a PlayerEyes error (looking at something that no longer exists): {e.GetType().Name}. Further ones stay quiet.");
        }
    }

    // EnvironmentDirector.AmbientLightLogic reads the local player's avatar and its RoomVolumeCheck. When either is
    // missing, the call is skipped so the ambient light holds steady instead of throwing every frame; this is logged
    // once.
    [HarmonyPatch(typeof(EnvironmentDirector), "AmbientLightLogic")]
    internal static class AmbientLightNullGuard
    {
        static bool Prefix()
        {
            // Shares the GuardPlayerEyes setting, so one switch turns both null guards on or off.
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;

            var pc = PlayerController.instance;
            // Unity's null checks also catch a destroyed controller or avatar. The original runs
            // only when both the avatar and its RoomVolumeCheck exist.
            var avatar = pc != null ? pc.playerAvatarScript : null;
            if (avatar != null && avatar.RoomVolumeCheck != null) return true;

            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogWarning("[LanviVan] No player avatar to read a room from — holding the ambient light steady instead of letting EnvironmentDirector throw every frame. Further ones stay quiet.");
            }
            // False skips AmbientLightLogic for this call only; the check is repeated on the next
            // call, so lighting resumes once an avatar appears.
            return false;
        }
        static bool _reported;
    }

    // ------------------------------------------------------------------
    // One-hit enemies — while DevActions.OneShotEnabled is set, the host's enemy hits kill outright
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class EnemyHurtOneShotPatch
    {
        /// <summary>
        /// The ref parameter carries the replaced value into Hurt. The damage is raised only on the
        /// master client or in singleplayer; every other hit keeps its original damage.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (DevActions.OneShotEnabled && SemiFunc.IsMasterClientOrSingleplayer())
                _damage = 1000000;
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), "StateSetRPC")]
    internal static class ExtractionActivatePatch
    {
        /// <summary>
        /// As a postfix this runs after the RPC has applied the state. Only Active and Failed are
        /// forwarded; every other state is ignored.
        /// </summary>
        static void Postfix(ExtractionPoint __instance, ExtractionPoint.State state)
        {
            if (state == ExtractionPoint.State.Active)
                ClownExtraction.OnPointActivated(__instance);
            else if (state == ExtractionPoint.State.Failed)
                ClownExtraction.OnPointFailed(__instance);
        }
    }

    // Holds back an extraction's completion while ClownExtraction says it must not complete yet.
    [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
    internal static class ExtractionHoldPatch
    {
        static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State newState)
        {
            // Only a transition to Complete is checked, and only while HostGate.Active. Returning
            // false cancels that StateSet call, so the point keeps its current state until a later
            // call is allowed through.
            if (!HostGate.Active || newState != ExtractionPoint.State.Complete) return true;
            return !ClownExtraction.ShouldBlockCompletion(__instance);
        }
    }

    // Register clown traps for disarm logic
    [HarmonyPatch(typeof(ClownTrap), "Start")]
    internal static class ClownTrapStartPatch
    {
        /// <summary>
        /// Registers the trap after its own Start has run.
        /// </summary>
        static void Postfix(ClownTrap __instance) { ClownExtraction.RegisterFromTrap(__instance); }
    }

    [HarmonyPatch(typeof(ClownTrap), "TrapActivate")]
    internal static class ClownTrapActivatePatch
    {
        /// <summary>
        /// Returning false skips TrapActivate for a trap that ClownExtraction reports as disarmed.
        /// </summary>
        static bool Prefix(ClownTrap __instance) { return !ClownExtraction.IsDisarmed(__instance); }
    }

    [HarmonyPatch(typeof(ClownTrap), "TrapStop")]
    internal static class ClownTrapStopPatch
    {
        /// <summary>
        /// Same check for TrapStop, so a disarmed trap is neither started nor stopped by the game.
        /// </summary>
        static bool Prefix(ClownTrap __instance) { return !ClownExtraction.IsDisarmed(__instance); }
    }

    // ------------------------------------------------------------------
    // Wealth — forgotten on run start and on load; shown in the currency display when it overflows.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    internal static class WealthRunStartPatch
    {
        /// <summary>
        /// Runs after the game has reset its run stats.
        /// </summary>
        static void Postfix() => Wealth.Forget();
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
    internal static class WealthLoadPatch
    {
        static void Postfix() => Wealth.Forget();
    }

    // Only the display is rewritten; the currency value itself is left alone.
    [HarmonyPatch(typeof(CurrencyUI))]
    internal static class CurrencyUIBigNumberPatch
    {
        /// <summary>
        /// Patched after both Update and FetchCurrency, so whichever path last writes the text, the
        /// overflow form replaces it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void AfterUpdate(CurrencyUI __instance) => Rewrite(__instance);

        [HarmonyPostfix]
        [HarmonyPatch("FetchCurrency")]
        static void AfterFetch(CurrencyUI __instance) => Rewrite(__instance);

        static void Rewrite(CurrencyUI ui)
        {
            // Does nothing unless Wealth reports an overflow, so normal amounts keep the game's
            // own text.
            if (ui == null || !Wealth.Overflowing) return;
            var text = ui.Text;
            if (text != null) text.text = "$" + Wealth.Format(Wealth.Currency) + "K";
        }
    }

    // ------------------------------------------------------------------
    // Performance monitor — frame timing, object counts, and a read on *why* it is slow
    // ------------------------------------------------------------------
    // The answer is written to the log and to the in-game overlay, labelled SUSPECT rather than known.
    internal static class PerfMonitor
    {
        /// <summary>
        /// Read only by DrawOverlay, which draws nothing while this is false.
        /// </summary>
        public static bool OverlayVisible;

        /// <summary>
        /// _accum sums unscaled frame time and _frames counts frames since the last one-second
        /// roll-over. _nextSecond starts at 0, so the first Tick rolls over at once.
        /// </summary>
        static float _accum;
        static int _frames;
        static float _fps, _msAvg, _msWorst, _worstThisSecond, _nextSecond;
        static double _cpuFrameMs, _cpuMainMs, _gpuMs;
        static bool _timingsAvailable;
        static int _rigidbodies, _awakeBodies, _grabObjects, _valuables, _enemies;
        static float _monoMb;
        static float _nextLog;
        /// <summary>
        /// Cached and changed only by LogSnapshot, so the overlay shows the verdict from the last
        /// log.
        /// </summary>
        static string _verdict = "sampling…";

        public static void Tick()
        {
            if (!Plugin.Ready) return;
            // Unscaled time keeps pauses and time-scale changes from distorting the figures.
            float dt = Time.unscaledDeltaTime;
            _accum += dt;
            _frames++;
            float ms = dt * 1000f;
            if (ms > _worstThisSecond) _worstThisSecond = ms;

            if (Time.unscaledTime >= _nextSecond)
            {
                _nextSecond = Time.unscaledTime + 1f;
                if (_frames > 0 && _accum > 0f)
                {
                    // Example: 60 frames accumulating 1.0 s give fps 60 and an average of 1.0 / 60
                    // × 1000 ≈ 16.7 ms. The guard keeps the previous values when no time has
                    // accumulated.
                    _fps = _frames / _accum;
                    _msAvg = _accum / _frames * 1000f;
                    _msWorst = _worstThisSecond;
                }
                _accum = 0f;
                _frames = 0;
                _worstThisSecond = 0f;
                // Frame timings are refreshed once a second, together with the fps figures.
                SampleFrameTimings();
            }

            if (Plugin.PerfLogging.Value && Time.unscaledTime >= _nextLog)
            {
                // The interval is clamped to at least 3 seconds; a configured 1 becomes 3.
                _nextLog = Time.unscaledTime + Mathf.Max(3f, Plugin.PerfLogInterval.Value);
                // Counts are refreshed only here, so between logs the overlay shows stale counts,
                // as its last line says.
                RefreshCounts();
                LogSnapshot();
            }
        }

        static void SampleFrameTimings()
        {
            if (!Plugin.PerfFrameTimings.Value)
            {
                _timingsAvailable = false;
                return;
            }
            try
            {
                // CaptureFrameTimings must run before GetLatestTimings, or there is nothing to
                // read.
                FrameTimingManager.CaptureFrameTimings();
                var timings = new FrameTiming[1];
                // GetLatestTimings returns how many entries it wrote; 0 means no timing data this
                // time.
                if (FrameTimingManager.GetLatestTimings(1u, timings) > 0u)
                {
                    _cpuFrameMs = timings[0].cpuFrameTime;
                    _cpuMainMs = timings[0].cpuMainThreadFrameTime;
                    _gpuMs = timings[0].gpuFrameTime;
                    // All-zero timings count as unavailable, so the overlay hides them.
                    _timingsAvailable = _cpuFrameMs > 0d || _gpuMs > 0d;
                }
                else _timingsAvailable = false;
            }
            catch
            {
                // Any exception from the timing API simply disables the timing figures.
                _timingsAvailable = false;
            }
        }

        static void RefreshCounts()
        {
            try
            {
                // Scans every active Rigidbody in the scene. This is why it runs only on the log
                // interval or on demand.
                var bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
                _rigidbodies = bodies.Length;
                // Awake means non-null, not sleeping and not kinematic. Kinematic bodies are
                // excluded because they are not simulated by the solver.
                _awakeBodies = bodies.Count(b => b != null && !b.IsSleeping() && !b.isKinematic);
                _grabObjects = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Length;
                _valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length;
                _enemies = UnityEngine.Object.FindObjectsOfType<EnemyParent>().Length;
                // Bytes to MiB: 1048576 = 1024 × 1024.
                _monoMb = Profiler.GetMonoUsedSizeLong() / 1048576f;
            }
            catch { }
        }

        static string Verdict()
        {
            // _msAvg stays 0 until the first one-second roll-over has seen frames.
            if (_msAvg <= 0f) return "sampling…";
            // 20 ms per frame is 50 fps. A slower average counts as slow.
            bool slow = _msAvg > 20f;
            if (_timingsAvailable && _gpuMs > 0d)
            {
                // GPU-bound when GPU time exceeds CPU frame time by more than 15%. Example: cpu 20
                // ms gives 23 ms, so a gpu time of 24 ms qualifies.
                if (_gpuMs > _cpuFrameMs * 1.15)
                    return slow ? "GPU-BOUND (rendering is the limit — lower resolution/SSAO/SSR)"
                                : "GPU-leaning, but frame rate is fine";
                // Main-thread bound when the main thread takes over 70% of the CPU frame. It is
                // checked only when the GPU test did not match.
                if (_cpuMainMs > _cpuFrameMs * 0.7)
                    return slow ? "CPU MAIN-THREAD BOUND (game logic/physics on one core — extra cores can't help)"
                                : "CPU main-thread leaning, frame rate fine";
            }
            // Reached without timings, or when neither ratio matched. More than 60 awake bodies
            // then points at physics.
            if (slow && _awakeBodies > 60)
                return $"LIKELY PHYSICS ({_awakeBodies} awake rigidbodies on the main thread)";
            if (slow) return "SLOW — few awake bodies, so look at rendering or enemy/AI load";
            return "healthy";
        }

        static void LogSnapshot()
        {
            // The only place _verdict is refreshed.
            _verdict = Verdict();
            string timings = _timingsAvailable
                ? $"cpuFrame={_cpuFrameMs:0.0}ms cpuMain={_cpuMainMs:0.0}ms gpu={_gpuMs:0.0}ms | "
                : "";
            Plugin.Log.LogInfo($"[LanviVan/PERF] fps={_fps:0.0} avg={_msAvg:0.0}ms worst={_msWorst:0.0}ms | {timings}" +
                $"rigidbodies={_rigidbodies} (awake {_awakeBodies}) physGrab={_grabObjects} " +
                $"valuables={_valuables} enemies={_enemies} mono={_monoMb:0}MB | " +
                $"lanvivan={Scheduler.LastFrameMs:0.00}ms deferred={Scheduler.Deferrals} " +
                "slowest: " + Scheduler.Worst(3) + " | SUSPECT: " + _verdict);
        }

        public static void DrawOverlay()
        {
            if (!OverlayVisible) return;
            // GUILayout calls belong in OnGUI. The box sits 330 px from the right edge and 10 px
            // down, and is 320 × 190.
            GUILayout.BeginArea(new Rect(Screen.width - 330, 10f, 320f, 190f), GUI.skin.box);
            GUILayout.Label($"<b>PERFORMANCE</b>   {_fps:0} fps", Rich);
            GUILayout.Label($"frame avg {_msAvg:0.0} ms   worst {_msWorst:0.0} ms", Rich);
            if (_timingsAvailable)
                GUILayout.Label($"cpu {_cpuFrameMs:0.0}  main {_cpuMainMs:0.0}  gpu {_gpuMs:0.0} ms", Rich);
            GUILayout.Label($"bodies {_rigidbodies} (awake {_awakeBodies})", Rich);
            GUILayout.Label($"grab {_grabObjects}  valuables {_valuables}  enemies {_enemies}", Rich);
            GUILayout.Label($"<color=#8cf>lanvivan {Scheduler.LastFrameMs:0.00} ms</color>   " +
                $"<color=#888>deferred {Scheduler.Deferrals}</color>", Rich);
            GUILayout.Label("<color=#888>slowest: " + Scheduler.Worst(2) + "</color>", Rich);
            GUILayout.Label("<color=#fc6>" + _verdict + "</color>", Rich);
            GUILayout.Label("<color=#888>counts refresh on the log interval</color>", Rich);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Builds a fresh copy of the skin's label style on every access, with rich text on so the
        /// bold and color tags render.
        /// </summary>
        static GUIStyle Rich => new GUIStyle(GUI.skin.label) { richText = true };

        /// <summary>
        /// Samples timings and counts immediately instead of waiting for the intervals, then logs
        /// and notifies with the fresh verdict.
        /// </summary>
        public static void LogNow()
        {
            SampleFrameTimings();
            RefreshCounts();
            LogSnapshot();
            DevActions.Notify("Perf snapshot logged — " + _verdict);
        }
    }

    // ------------------------------------------------------------------
    // Physics tuning — sleep thresholds, deferred sleeping, solver iterations
    // ------------------------------------------------------------------
    internal static class PhysicsTuner
    {
        /// <summary>
        /// True while tuned values are in force and the _orig fields hold the values they replaced.
        /// </summary>
        static bool _applied;
        static float _origSleep, _origMaxDelta, _origFixed;
        static int _origSolver, _origSolverVel;
        static Rigidbody[] _bodies = new Rigidbody[0];
        static float _nextRefresh;
        static float _nextSleepPass;
        static int _lastSleptReported = -1;

        public static void Apply()
        {
            if (!Plugin.Ready) return;
            // Turning tuning off restores the baseline once; later calls return without touching
            // anything.
            if (!Plugin.PhysicsTuningEnabled.Value)
            {
                if (_applied) Restore();
                return;
            }
            // The baseline is captured only when not already applied. Repeated Apply calls
            // therefore never record tuned values as the vanilla ones.
            if (!_applied)
            {
                _origSleep = Physics.sleepThreshold;
                _origMaxDelta = Time.maximumDeltaTime;
                _origFixed = Time.fixedDeltaTime;
                _origSolver = Physics.defaultSolverIterations;
                _origSolverVel = Physics.defaultSolverVelocityIterations;
                _applied = true;
                Plugin.Log.LogInfo($"[LanviVan/PHYS] baseline sleep={_origSleep} maxDelta={_origMaxDelta} " +
                    $"fixed={_origFixed} solver={_origSolver}/{_origSolverVel}");
            }
            Physics.sleepThreshold = Plugin.PhysicsSleepThreshold.Value;
            Time.maximumDeltaTime = Plugin.PhysicsMaxDeltaTime.Value;
            Physics.defaultSolverIterations = Plugin.PhysicsSolverIterations.Value;
            Physics.defaultSolverVelocityIterations = Plugin.PhysicsSolverVelocityIterations.Value;
            // The tick rate is clamped to at least 10 Hz. A rate of 50 gives 0.02 s; 5 becomes 10,
            // giving 0.1 s.
            float wantFixed = 1f / Mathf.Max(10f, Plugin.PhysicsTickRate.Value);
            // Time.fixedDeltaTime is written only when it actually differs from the wanted step.
            if (!Mathf.Approximately(Time.fixedDeltaTime, wantFixed))
                Time.fixedDeltaTime = wantFixed;
        }

        public static void Restore()
        {
            // Without a captured baseline there is nothing to restore.
            if (!_applied) return;
            Physics.sleepThreshold = _origSleep;
            Time.maximumDeltaTime = _origMaxDelta;
            Time.fixedDeltaTime = _origFixed;
            Physics.defaultSolverIterations = _origSolver;
            Physics.defaultSolverVelocityIterations = _origSolverVel;
            _applied = false;
            Plugin.Log.LogInfo("[LanviVan/PHYS] restored vanilla physics settings.");
        }

        // ------------------------------------------------------------------
        // Deferred sleeping — put distant idle bodies to sleep faster than the
        // global threshold allows. A non-grabbed, non-held, slow body more than
        // SleepDistance from every player gets put to sleep for real, so it
        // stops costing solver time until something bumps it.
        //
        // A body that a player has physgrabbed is left alone.
        public static void SleepPass()
        {
            if (!Plugin.Ready || !Plugin.PhysicsSleepDistant.Value) return;
            // Throttled to one pass every 0.5 s of unscaled time.
            if (Time.unscaledTime < _nextSleepPass) return;
            _nextSleepPass = Time.unscaledTime + 0.5f;
            if (Time.unscaledTime >= _nextRefresh)
            {
                // The body list is refreshed every 5 s. Bodies created in between are missed until
                // the next refresh, and destroyed ones are skipped by the null check.
                _nextRefresh = Time.unscaledTime + 5f;
                _bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
            }
            var players = SemiFunc.PlayerGetAll();
            // With no players nobody can be out of range, so nothing is put to sleep.
            if (players == null || players.Count == 0) return;
            float maxD = Plugin.PhysicsSleepDistance.Value;
            // Distances are compared squared to avoid square roots. A distance of 30 gives 900.
            float maxD2 = maxD * maxD;
            int slept = 0;
            foreach (var rb in _bodies)
            {
                if (rb == null || rb.isKinematic || rb.IsSleeping()) continue;
                // A squared speed of 0.05 is about 0.22 per second. Faster linear or angular
                // motion keeps the body awake.
                if (rb.velocity.sqrMagnitude > 0.05f) continue;
                if (rb.angularVelocity.sqrMagnitude > 0.05f) continue;
                var grab = rb.GetComponent<PhysGrabObject>();
                if (grab != null && (grab.grabbed || grab.playerGrabbing.Count > 0)) continue;
                Vector3 p = rb.position;
                bool near = false;
                foreach (var pl in players)
                {
                    if (pl == null) continue;
                    // Being within range of any single player keeps the body awake.
                    if ((pl.transform.position - p).sqrMagnitude < maxD2) { near = true; break; }
                }
                if (near) continue;
                rb.Sleep();
                slept++;
            }
            // Logs only when the count changes, so a steady count does not spam the log. A pass
            // that sleeps nothing resets the tracked value silently, so the next non-zero pass
            // logs again.
            if (slept != _lastSleptReported)
            {
                _lastSleptReported = slept;
                if (slept > 0) Plugin.Log.LogInfo($"[LanviVan/PHYS] slept {slept} distant idle object(s).");
            }
        }
    }
}
