using System.Collections.Generic;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Reports when a player's microphone is uncomfortable to listen to.
///
/// Everything here already runs on your own machine. The game's voice chat measures every
/// player's microphone — `PlayerVoiceChat.clipLoudnessNoTTS` — to drive their on-screen mic
/// indicator. This only *reads* that number and reports on it. Nothing is sent over the network.
///
/// One detail makes the reading honest. The game boosts a quiet microphone automatically
/// (`microphoneVolumeMultiplier`), so the same mouth scores very differently on different
/// hardware. Dividing that multiplier back out gives the level that gets reported.
/// </summary>
internal static class VoiceMonitor
{
    /// <summary>
    /// One per actor number. Entries are dropped only by Reset, so a player who leaves keeps their
    /// last reading, and LastSeen shows when it was taken.
    /// </summary>
    internal sealed class Track
    {
        public string Name = "?";
        public float Raw;        // gain-corrected, not smoothed
        public float Current;    // gain-corrected and smoothed — what gets reported
        public float Peak;
        /// <summary>
        /// Seconds over the threshold that count toward the next report. The count drains at half
        /// speed while quiet.
        /// </summary>
        public float LoudSeconds;
        /// <summary>
        /// Starts far in the past so IsHot stays false until the first loud sample.
        /// </summary>
        public float LastLoudAt = -100f;
        public float LastSeen;
    }

    internal struct Incident
    {
        public string Name;
        public float Level;
        public float At;
    }

    // Two readings of the same microphone: one jumps with every syllable (that is the mic
    // meter — leave it alone) and one tracks how loud the voice actually sounds.
    private const float Smoothing = 0.45f;   // time constant of the smoothing, in seconds

    private static readonly Dictionary<int, Track> _tracks = new();
    private static readonly List<Incident> _incidents = new();
    private static float _lastSample;

    internal static IEnumerable<Track> Tracks => _tracks.Values;
    internal static IReadOnlyList<Incident> Incidents => _incidents;

    /// <summary>Track for a player's body, or null before anyone has spoken. Used to draw.</summary>
    public static Track For(PlayerAvatar p)
    {
        if (p == null || p.photonView == null || p.photonView.Owner == null) return null;
        return _tracks.TryGetValue(p.photonView.Owner.ActorNumber, out var t) ? t : null;
    }

    public static void Reset()
    {
        _tracks.Clear();
        _incidents.Clear();
    }

    /// <summary>Called every frame from Plugin.OnUpdate. Never sends anything.</summary>
    public static void Tick()
    {
        if (!(Plugin.Ready && Plugin.VoiceMonitorEnabled.Value)) return;

        var rm = RunManager.instance;
        if (rm == null || rm.voiceChats == null) return;

        var now = Time.unscaledTime;
        // The first call only starts the clock, so no sample is ever taken over an unknown
        // interval.
        if (_lastSample <= 0f) { _lastSample = now; return; }
        var dt = _lastSample > 0f ? now - _lastSample : 0f;
        if (dt < 0.05f) return; // sample at most every 50 ms
        // A stall longer than half a second, such as a pause or a window switch, counts as 0.5 s.
        // It cannot fill the loud clock or drain the peak in one step.
        dt = Mathf.Min(dt, 0.5f);
        _lastSample = now;

        var threshold = Plugin.VoiceLoudThreshold.Value;
        // The blend does not depend on frame rate: at dt = 0.05 s it is about 0.105, and at the
        // 0.5 s cap about 0.67.
        var blend = 1f - Mathf.Exp(-dt / Smoothing);

        foreach (var vc in rm.voiceChats)
        {
            if (vc == null || vc.photonView == null || vc.photonView.Owner == null) continue;
            var actor = vc.photonView.Owner.ActorNumber;

            // The name is refreshed every sample, so a rename or an avatar that spawns late shows
            // up.
            if (!_tracks.TryGetValue(actor, out var t)) _tracks[actor] = t = new Track();
            t.Name = vc.playerAvatar != null ? SemiFunc.PlayerGetName(vc.playerAvatar)
                                             : vc.photonView.Owner.NickName;
            t.LastSeen = now;

            // Highest priority, so the audio source is not dropped while many voices play
            // and its reading keeps updating. Local only.
            KeepPlaying(vc);

            // What the game's mic-boost did to this mouth. Divide it out to get the level that
            // actually gets heard; clamp so a reading from a frame with no boost cannot divide
            // by something silly.
            var gain = Mathf.Max(0.01f, vc.microphoneVolumeMultiplier);
            // The clamp means the boost is divided out by at most 100 times.
            var raw = vc.clipLoudnessNoTTS / gain;

            t.Raw = raw;
            t.Current += (raw - t.Current) * blend;
            var cur = t.Current;

            // Peak jumps up with the smoothed level at once and falls linearly at VoicePeakDecay
            // per second.
            t.Peak = Mathf.Max(cur, t.Peak - dt * Plugin.VoicePeakDecay.Value);

            // The threshold is tested against the smoothed level, not Raw, so single syllables do
            // not count.
            if (cur >= threshold)
            {
                t.LoudSeconds += dt;
                t.LastLoudAt = now;
                if (t.LoudSeconds >= Plugin.VoiceNotifySeconds.Value)
                {
                    t.LoudSeconds = 0f; // re-arm; an ongoing shout is reported again after another stretch
                    Record(t, cur, threshold);
                }
            }
            else
            {
                // fall back off gently, so a dying syllable does not reset the clock
                t.LoudSeconds = Mathf.Max(0f, t.LoudSeconds - dt * 0.5f);
            }
        }
    }

    private static void Record(Track track, float level, float threshold)
    {
        _incidents.Add(new Incident { Name = track.Name, Level = level, At = Time.unscaledTime });
        // Only the 20 most recent incidents are kept, and the oldest is dropped first.
        if (_incidents.Count > 20) _incidents.RemoveAt(0);

        Plugin.Log.LogInfo($"[LanviVan/VOICE] {track.Name} loud: {level:0.000} (threshold {threshold:0.000}).");

        if (Plugin.VoiceNotify.Value)
        {
            // Goes out through the same place as every other host notice.
            DevActions.Notify($"{track.Name} is very loud ({level:0.00}).");
        }
    }

    private static void KeepPlaying(PlayerVoiceChat vc)
    {
        var src = vc.audioSource;
        // In AudioSource, priority 0 is the highest. The check avoids rewriting it every sample.
        if (src != null && src.priority != 0) src.priority = 0;
    }

    /// <summary>True while a reading above threshold is still being shown.</summary>
    public static bool IsHot(Track t) =>
        t != null && (Time.unscaledTime - t.LastLoudAt) < 3f;

    internal static void DrawWarning()
    {
        if (!(Plugin.VoiceMonitorEnabled.Value && Plugin.VoiceNotify.Value)) return;
        if (_incidents.Count == 0) return;

        var last = _incidents[_incidents.Count - 1];
        // Only the newest incident is shown, and only for 5 seconds after it was recorded.
        if (Time.unscaledTime - last.At > 5f) return;

        // The clamped scale keeps the font between 12 and 48.
        var ui = Mathf.Clamp(Plugin.MenuScale.Value, 0.75f, 3f);
        var style = new GUIStyle(GUI.skin.box)
        {
            richText = true,
            fontSize = Mathf.RoundToInt(16f * ui),
            alignment = TextAnchor.MiddleCenter,
        };
        var msg = $"<color=#f66>LOUD</color>  {last.Name}  ({last.Level:0.00})";
        var size = style.CalcSize(new GUIContent(msg));
        // Adding 24 to the width and taking 12 off x leaves a 12-pixel margin on each side while
        // staying centred. The box sits 12 pixels from the top.
        GUI.Box(new Rect((Screen.width - size.x) / 2f - 12f, 12f, size.x + 24f, size.y + 8f), msg, style);
    }
}
