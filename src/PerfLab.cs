/*
 * This measures the game's performance from inside the mod. PerfMonitor.Tick runs each frame: it
 * turns unscaled frame times into per-second fps, average and worst frame time, and samples
 * Unity's FrameTimingManager once a second. On the logging interval it also counts scene objects
 * and writes a snapshot with a bottleneck verdict, and DrawOverlay shows the same cached figures.
 * PerfTiming is fed by Start and Stop pairs around patched methods, which add Stopwatch ticks to
 * per-slot totals. Its FrameTick prints and clears those totals every five seconds, together with
 * Scheduler's.
 */
using System;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Profiling;

namespace LanviVan
{
    /// <summary>
    /// Performance measurement: an overlay (fps/frame-time, frame timings, body population, verdict)
    /// and, when PerfLogging is on, a log snapshot every PerfLogInterval seconds (at least 3).
    /// </summary>
    internal static class PerfMonitor
    {
        /// <summary>
        /// While this is false DrawOverlay draws nothing, but Tick keeps sampling.
        /// </summary>
        public static bool OverlayVisible;

        /// <summary>
        /// _accum and _frames collect unscaled seconds and the frame count over the current
        /// one-second window.
        /// </summary>
        private static float _accum;
        private static int _frames;
        private static float _fps;
        private static float _msAvg;
        private static float _msWorst;
        /// <summary>
        /// This is the largest single frame in ms within the current window, copied to _msWorst
        /// when the window closes.
        /// </summary>
        private static float _worstThisSecond;
        private static float _nextSecond;
        private static double _cpuFrameMs, _cpuMainMs, _gpuMs;
        private static bool _timingsAvailable;

        private static int _rigidbodies, _awakeBodies, _grabObjects, _valuables, _enemies;
        private static float _monoMb;
        private static float _nextLog;
        /// <summary>
        /// LogSnapshot caches this value, so the overlay's verdict changes only when a snapshot is
        /// taken.
        /// </summary>
        private static string _verdict = "sampling…";

        public static void Tick()
        {
            if (!Plugin.Ready) return;
            // Unscaled time keeps pauses and time scaling from distorting the figures.
            float dt = Time.unscaledDeltaTime;
            _accum += dt;
            _frames++;
            float ms = dt * 1000f;
            if (ms > _worstThisSecond) _worstThisSecond = ms;

            // Once a second, 60 frames over 1.0 s give 60 fps and an average of 16.7 ms. The
            // window restarts even when it was empty.
            if (Time.unscaledTime >= _nextSecond)
            {
                _nextSecond = Time.unscaledTime + 1f;
                if (_frames > 0 && _accum > 0f)
                {
                    _fps = _frames / _accum;
                    _msAvg = (_accum / _frames) * 1000f;
                    _msWorst = _worstThisSecond;
                }
                _accum = 0f;
                _frames = 0;
                _worstThisSecond = 0f;
                SampleFrameTimings();
            }

            if (Plugin.PerfLogging.Value && Time.unscaledTime >= _nextLog)
            {
                // The interval is clamped to at least 3 s, so a setting of 1 still logs every 3 s.
                // Object counts refresh only here or in LogNow.
                _nextLog = Time.unscaledTime + Mathf.Max(3f, Plugin.PerfLogInterval.Value);
                RefreshCounts();
                LogSnapshot();
            }
        }

        private static void SampleFrameTimings()
        {
            // With frame timings off, availability is cleared so the overlay and the log drop the
            // cpu and gpu figures.
            if (!Plugin.PerfFrameTimings.Value) { _timingsAvailable = false; return; }
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                var buf = new FrameTiming[1];
                if (FrameTimingManager.GetLatestTimings(1, buf) > 0)
                {
                    _cpuFrameMs = buf[0].cpuFrameTime;
                    _cpuMainMs = buf[0].cpuMainThreadFrameTime;
                    _gpuMs = buf[0].gpuFrameTime;
                    // gpuFrameTime stays 0 when the platform cannot time the GPU
                    _timingsAvailable = _cpuFrameMs > 0 || _gpuMs > 0;
                }
                else _timingsAvailable = false;
            }
            catch (Exception e) { Faults.Note(e); _timingsAvailable = false; }
        }

        private static void RefreshCounts()
        {
            try
            {
                // FindObjectsByType walks the whole scene, which is why this runs only on the log
                // interval or on demand.
                var bodies = UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
                _rigidbodies = bodies.Length;
                // Bodies that are neither asleep nor kinematic count as awake, and Verdict
                // compares this figure against 60.
                _awakeBodies = bodies.Count(b => b != null && !b.IsSleeping() && !b.isKinematic);
                _grabObjects = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Length;
                _valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length;
                _enemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Length;
                // Dividing Mono heap bytes by 1024 times 1024 gives megabytes.
                _monoMb = Profiler.GetMonoUsedSizeLong() / 1048576f;
            }
            catch (Exception e) { Faults.Note(e); }
        }

        /// <summary>
        /// When timings are available, the GPU and CPU ratios decide before the body count. A gpu
        /// of 25 ms against a cpu frame of 20 ms exceeds 23 ms, which is 1.15 times the cpu frame,
        /// so it reads GPU-bound if the average frame time is over 20 ms.
        /// </summary>
        private static string Verdict()
        {
            if (_msAvg <= 0f) return "sampling…";
            bool slow = _msAvg > 20f;                       // under 50 fps
            if (_timingsAvailable && _gpuMs > 0)
            {
                if (_gpuMs > _cpuFrameMs * 1.15) return slow ? "GPU-bound (rendering is the limit; lower resolution/SSAO/SSR)"
                                                             : "GPU-leaning, but frame rate is fine";
                // A main thread using over 70% of the CPU frame, such as 15 ms of 20 ms against a
                // limit of 14, points at work on one core.
                if (_cpuMainMs > _cpuFrameMs * 0.70) return slow ? "CPU main-thread bound (game logic/physics on one core; extra cores can't help)"
                                                                 : "CPU main-thread leaning, frame rate fine";
            }
            // Without a timing verdict, a slow frame with more than 60 awake bodies blames
            // physics.
            if (slow && _awakeBodies > 60) return $"Likely physics ({_awakeBodies} awake rigidbodies on the main thread)";
            if (slow) return "Slow: few awake bodies, so look at rendering or enemy/AI load";
            return "healthy";
        }

        private static void LogSnapshot()
        {
            _verdict = Verdict();
            string extra = _timingsAvailable
                ? $"cpuFrame={_cpuFrameMs:0.0}ms cpuMain={_cpuMainMs:0.0}ms gpu={_gpuMs:0.0}ms | "
                : "";
            Plugin.Log.LogInfo($"[LanviVan/PERF] fps={_fps:0.0} avg={_msAvg:0.0}ms worst={_msWorst:0.0}ms | {extra}"
                + $"rigidbodies={_rigidbodies} (awake {_awakeBodies}) physGrab={_grabObjects} "
                + $"valuables={_valuables} enemies={_enemies} mono={_monoMb:0}MB | "
                + $"lanvivan={Scheduler.LastFrameMs:0.00}ms deferred={Scheduler.Deferrals} "
                + $"slowest: {Scheduler.Worst(3)} | SUSPECT: {_verdict}");
        }

        public static void DrawOverlay()
        {
            if (!OverlayVisible) return;
            // This is a 320 by 190 box, 10 px from the top-right corner.
            GUILayout.BeginArea(new Rect(Screen.width - 330, 10, 320, 190), GUI.skin.box);
            GUILayout.Label($"<b>Performance</b>   {_fps:0} fps", Rich);
            GUILayout.Label($"frame avg {_msAvg:0.0} ms   worst {_msWorst:0.0} ms", Rich);
            if (_timingsAvailable)
                GUILayout.Label($"cpu {_cpuFrameMs:0.0}  main {_cpuMainMs:0.0}  gpu {_gpuMs:0.0} ms", Rich);
            GUILayout.Label($"bodies {_rigidbodies} (awake {_awakeBodies})", Rich);
            GUILayout.Label($"grab {_grabObjects}  valuables {_valuables}  enemies {_enemies}", Rich);
            GUILayout.Label($"<color=#8cf>lanvivan {Scheduler.LastFrameMs:0.00} ms</color>   "
                          + $"<color=#888>deferred {Scheduler.Deferrals}</color>", Rich);
            GUILayout.Label("<color=#888>slowest: " + Scheduler.Worst(2) + "</color>", Rich);
            GUILayout.Label("<color=#fc6>" + _verdict + "</color>", Rich);
            GUILayout.Label("<color=#888>counts refresh on the log interval</color>", Rich);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Rich text lets the labels use bold and color tags.
        /// </summary>
        private static GUIStyle Rich => new GUIStyle(GUI.skin.label) { richText = true };

        /// <summary>
        /// This ignores the interval: it samples timings and counts at once, logs, then shows the
        /// verdict as a notification. It leaves _nextLog as it was.
        /// </summary>
        public static void LogNow()
        {
            SampleFrameTimings();
            RefreshCounts();
            LogSnapshot();
            DevActions.NotifyF("Perf snapshot logged: {0}", _verdict);
        }
    }

    /// <summary>
    /// Per-slot CPU accounting: each covered method accumulates Stopwatch ticks into its own slot;
    /// every five seconds one line prints, per slot, calls and time per frame, time per call and the
    /// worst call, followed by the total per frame and the scheduler's totals.
    /// </summary>
    internal static class PerfTiming
    {
        /// <summary>
        /// While this is false, Start returns 0, and Stop, Mark and FrameTick return at once.
        /// </summary>
        internal static bool On;
        internal enum Slot
        {
            RuntimeUpdate, RuntimeLateUpdate, RuntimeOnGUI,
            OrbImpactUpdate, BatteryUpdate, CurrencyUI,
            PlayerFixedUpdate, SpinSerialize, InputGuard, MenuButtonHover,
            MapKeyGuard, TokenSpeed, AmbientLight, LevelChanged, MapUpgrades,
            /// <summary>
            /// Count is not a slot, and only sizes the three per-slot arrays.
            /// </summary>
            Count
        }
        private static readonly long[] _ticks = new long[(int)Slot.Count];
        private static readonly long[] _calls = new long[(int)Slot.Count];
        private static readonly long[] _worst = new long[(int)Slot.Count];
        private static int _frames;
        private static float _nextReport;
        private static float _windowStart;
        /// <summary>
        /// This is microseconds per Stopwatch tick: a 10 MHz Stopwatch gives 0.1 µs per tick.
        /// </summary>
        private static readonly double TicksToUs = 1e6 / Stopwatch.Frequency;

        /// <summary>
        /// A return of 0 marks an untimed call, which Stop and Mark then ignore.
        /// </summary>
        internal static long Start() => On ? Stopwatch.GetTimestamp() : 0L;
        internal static void Stop(Slot slot, long t0)
        {
            if (t0 == 0L) return;
            long dt = Stopwatch.GetTimestamp() - t0;
            int i = (int)slot;
            _ticks[i] += dt;
            _calls[i]++;
            // The worst call is kept in ticks and converted only when it is printed.
            if (dt > _worst[i]) _worst[i] = dt;
        }
        internal static void Mark(string what, long t0)
        {
            if (t0 == 0L) return;
            double us = (Stopwatch.GetTimestamp() - t0) * TicksToUs;
            Plugin.Log.LogInfo($"[LanviVan/TIMING] {what} {us / 1000.0:0.00} ms");
        }
        /// <summary>
        /// This takes two timestamps the caller already holds and logs the span between them in ms,
        /// without the zero check that Stop and Mark make.
        /// </summary>
        internal static void LogSpan(string what, long from, long to)
        {
            Plugin.Log.LogInfo($"[LanviVan/TIMING] {what} {(to - from) * TicksToUs / 1000.0:0.00} ms");
        }

        internal static void FrameTick()
        {
            if (!On) return;
            _frames++;
            float now = Time.unscaledTime;
            // The first call after timing turns on only opens the window. _nextReport holding 0
            // means no window has started yet.
            if (_nextReport <= 0f) { _nextReport = now + 5f; _windowStart = now; return; }
            if (now < _nextReport) return;
            // Per-frame figures divide by _frames, which is at least 1 here because it is
            // incremented above.
            double windowSeconds = now - _windowStart;
            var sb = new System.Text.StringBuilder(512);
            sb.Append("[LanviVan/TIMING] window=").Append(windowSeconds.ToString("0.0")).Append("s frames=").Append(_frames);
            double moduleUs = 0, updUs = 0;
            for (int i = 0; i < (int)Slot.Count; i++)
            {
                if (_calls[i] == 0) continue;
                double usTotal = _ticks[i] * TicksToUs;
                // RuntimeUpdate is left out of moduleUs and added back below, so the total per
                // frame is the sum of every slot.
                if (i != (int)Slot.RuntimeUpdate) moduleUs += usTotal;
                sb.Append(" | ").Append((Slot)i)
                  .Append(" calls/f=").Append(((double)_calls[i] / _frames).ToString("0.##"))
                  .Append(" us/f=").Append((usTotal / _frames).ToString("0.0"))
                  .Append(" us/call=").Append((usTotal / _calls[i]).ToString("0.00"))
                  .Append(" worst=").Append((_worst[i] * TicksToUs).ToString("0"));
            }
            updUs = _ticks[(int)Slot.RuntimeUpdate] * TicksToUs;
            // For example, 300 frames with 1500 us across all slots give a total us/f of 5.0.
            sb.Append(" || total us/f=").Append(((moduleUs + updUs) / _frames).ToString("0.0"));
            sb.Append(" | sched ").Append(Scheduler.TotalsPerFrame(_frames));
            Plugin.Log.LogInfo(sb.ToString());
            // All totals are cleared together with Scheduler's, so the next line covers exactly
            // the next window.
            Array.Clear(_ticks, 0, _ticks.Length);
            Array.Clear(_calls, 0, _calls.Length);
            Array.Clear(_worst, 0, _worst.Length);
            Scheduler.ResetTotals();
            _frames = 0;
            _windowStart = now;
            _nextReport = now + 5f;
        }

    }

}
