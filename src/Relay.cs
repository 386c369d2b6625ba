/*
 * Routes menu actions and state reads from a guest client to the host, so they execute on the host
 * and answers come back. Install puts a Harmony prefix on each listed static method. On a guest
 * that is mirroring, an action prefix encodes the arguments plus the guest's camera position and
 * facing and sends them instead of running locally. A query prefix answers from a mirror
 * dictionary and adds the question to a watch list. Tick drives both sides: guests send the watch
 * list when it changes and flush queued setting edits, while the host re-evaluates each guest's
 * questions and sends back results tagged with the list's generation, plus lobby config rows when
 * their text changes. HostInvoke decodes an action and runs it inside RunAs, so Me, MePosition and
 * LookForward resolve to the guest for the length of that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using LanviVan.Secure;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Lets a guest with Access use the host's LanviVan. A guest's action is sent to the
/// host as a method signature plus its arguments and runs there as that guest, so every
/// owner check, host check and "master only" guard still executes on the host.
/// Readouts and lobby settings are mirrored back to the guest the same way.
/// </summary>
internal static class Relay
{
    /// <summary>
    /// The avatar whose relayed request is running on the host. It is only set inside RunAs, so
    /// null means the local player is acting.
    /// </summary>
    internal static PlayerAvatar Requester { get; private set; }

    /// <summary>
    /// Inside a relayed call this resolves to the requesting guest, otherwise to the local player,
    /// so relayed methods that read Me act on the guest without taking a player parameter.
    /// </summary>
    public static PlayerAvatar Me => Requester ?? SemiFunc.PlayerGetLocal();
    public static Vector3 MePosition
    {
        // Falls back to the main camera, then the world origin, when there is no avatar to read.
        get { var a = Me; return a != null ? a.transform.position : (Camera.main != null ? Camera.main.transform.position : Vector3.zero); }
    }
    /// <summary>
    /// During a relayed call this is the guest's sent facing if HostInvoke accepted it, else the
    /// guest avatar's forward. Outside one it is the local camera's forward, then the local
    /// avatar's, then world forward.
    /// </summary>
    public static Vector3 LookForward =>
        Requester != null ? _eyeFwd ?? Requester.transform.forward
        : Camera.main != null ? Camera.main.transform.forward
        : (SemiFunc.PlayerGetLocal() != null ? SemiFunc.PlayerGetLocal().transform.forward : Vector3.forward);

    /// <summary>
    /// Eye data for the relayed call in progress. Null outside RunAs, or when HostInvoke rejected
    /// the values the guest sent.
    /// </summary>
    private static Vector3? _eyePos, _eyeFwd;

    /// <summary>
    /// Saves the three context values and restores them in finally, so an exception from body or a
    /// nested RunAs for another avatar still leaves the outer context as it was.
    /// </summary>
    internal static void RunAs(PlayerAvatar who, Vector3? eyePos, Vector3? eyeFwd, Action body)
    {
        var prevWho = Requester; var prevPos = _eyePos; var prevFwd = _eyeFwd;
        Requester = who; _eyePos = eyePos; _eyeFwd = eyeFwd;
        try { body(); } finally { Requester = prevWho; _eyePos = prevPos; _eyeFwd = prevFwd; }
    }

    /// <summary>
    /// Sends a message back to the guest the current call runs as. When the host presses
    /// their own button, Requester is null and nothing is echoed.
    /// </summary>
    internal static void Echo(string message)
    {
        if (Requester == null) return;
        // A notice goes out only for a positive actor number, so an avatar that maps to no actor
        // gets nothing.
        var actor = Moderation.ActorOf(Requester);
        if (actor > 0) Moderation.SendNotice(actor, message);
    }

    /// <summary>The formatted twin of <see cref="Echo"/>: the guest formats the English line in their own language.</summary>
    internal static void EchoF(string english, params object[] args)
    {
        // Same guard as Echo; the arguments travel with the English text unformatted.
        if (Requester == null) return;
        var actor = Moderation.ActorOf(Requester);
        if (actor > 0) Moderation.SendNoticeF(actor, english, args);
    }

    /// <summary>
    /// True only on a ready multiplayer client that is not master and holds Access. This is the
    /// switch every prefix checks before diverting a call to the host.
    /// </summary>
    public static bool Mirroring
    {
        get
        {
            // An exception from any of these checks counts as not mirroring, so patched methods
            // then run locally.
            try { return Plugin.Ready && SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient && Moderation.SelfHasAccess; }
            catch { return false; }
        }
    }
    /// <summary>
    /// The full menu is offered either when HostGate is active or when this guest is mirroring the
    /// host.
    /// </summary>
    public static bool MenuFull => HostGate.Active || Mirroring;

    // ------------------------------------------------------------------ host side

    /// <summary>
    /// The name both sides use for a relayed method: declaring type, method name and
    /// parameter types.
    /// </summary>
    private static string Sig(MethodInfo m) =>
        m.DeclaringType.Name + "." + m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ")";

    /// <summary>
    /// Runs once: patches qualifying action methods with ActionPrefix, then qualifying query
    /// methods with the prefix that matches their return type, and logs how many of each were
    /// relayed.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // Register would already skip signatures it has seen, but this guard also keeps a second
        // call from repeating every warning.
        if (_installed) return; _installed = true;
        var actions = 0; var readouts = 0;
        // One HarmonyMethod serves every action; ActionPrefix tells them apart by looking up
        // __originalMethod in _byMethod.
        var actionPrefix = new HarmonyMethod(typeof(Relay).GetMethod(nameof(ActionPrefix), BindingFlags.NonPublic | BindingFlags.Static));
        foreach (var (type, names) in ActionNames)
        foreach (var m in Find(type, names))
        {
            // Actions must be void, because the prefix skips the original and would leave any
            // result at its default, and HostInvoke refuses non-void signatures anyway.
            if (m.ReturnType != typeof(void)) { Plugin.Log.LogWarning("[LanviVan] Relay: " + Sig(m) + " returns a value — not relayed."); continue; }
            // Every parameter has to be encodable by ArgCodec, since arguments cross the network
            // as bytes.
            if (!m.GetParameters().All(p => ArgCodec.Supports(p.ParameterType)))
            { Plugin.Log.LogWarning("[LanviVan] Relay: " + Sig(m) + " has an argument it can't send — not relayed."); continue; }
            if (Register(m, harmony, actionPrefix)) actions++;
        }
        foreach (var (type, names) in QueryNames)
        foreach (var m in Find(type, names))
        {
            // Harmony binds __result by its type, so each supported return type needs its own
            // typed prefix; null means the type cannot be mirrored.
            var prefix = QueryPrefixFor(m.ReturnType);
            if (prefix == null || !m.GetParameters().All(p => ArgCodec.Supports(p.ParameterType)))
            { Plugin.Log.LogWarning("[LanviVan] Relay: can't mirror " + Sig(m) + "."); continue; }
            // The prefix is looked up by name among Relay's non-public static methods.
            var hm = new HarmonyMethod(typeof(Relay).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static));
            if (Register(m, harmony, hm)) readouts++;
        }
        Plugin.Log.LogInfo($"[LanviVan] Relay ready: {actions} action(s), {readouts} readout(s).");
    }

    /// <summary>
    /// Yields every non-generic static overload of each name, public or not. Overloads are yielded
    /// separately and get distinct signatures through their parameter types. A name with no match
    /// logs a warning and yields nothing.
    /// </summary>
    private static IEnumerable<MethodInfo> Find(Type type, string[] names)
    {
        foreach (var name in names)
        {
            // Only static methods are gathered, which matches Invoke(null, args) on both sides.
            var ms = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                         .Where(m => m.Name == name && !m.IsGenericMethod).ToList();
            if (ms.Count == 0) Plugin.Log.LogWarning("[LanviVan] Relay: " + type.Name + "." + name + " not found.");
            foreach (var m in ms) yield return m;
        }
    }

    /// <summary>
    /// Builds the table entry, patches the method, then records it in both lookups. Because the
    /// maps are written after Patch, a failed patch leaves them untouched and returns false.
    /// </summary>
    private static bool Register(MethodInfo m, Harmony harmony, HarmonyMethod prefix)
    {
        try
        {
            // LocalForSelf is matched by method name alone, so it applies to every overload with
            // that name.
            var entry = new Entry { Sig = Sig(m), Method = m, Params = m.GetParameters(), LocalForSelf = LocalForSelf.Contains(m.Name) };
            // A signature that is already registered is neither patched nor counted; the first
            // registration wins.
            if (_bySig.ContainsKey(entry.Sig)) return false;
            harmony.Patch(m, prefix: prefix);
            _bySig[entry.Sig] = entry;
            _byMethod[m] = entry;
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Relay: couldn't patch " + Sig(m) + ": " + e.Message); return false; }
    }

    /// <summary>
    /// Only these six types have matching branches in WriteResult and ReadResult; any other return
    /// type yields null and Install skips the method.
    /// </summary>
    private static string QueryPrefixFor(Type t)
    {
        if (t == typeof(bool)) return nameof(QueryBool);
        if (t == typeof(int)) return nameof(QueryInt);
        if (t == typeof(long)) return nameof(QueryLong);
        if (t == typeof(float)) return nameof(QueryFloat);
        if (t == typeof(string)) return nameof(QueryString);
        if (t == typeof(string[])) return nameof(QueryStrings);
        return null;
    }

    /// <summary>
    /// Returns true to let the original run locally, or false after sending the call to the host,
    /// so on a mirroring guest the local method body never executes.
    /// </summary>
    private static bool ActionPrefix(MethodBase __originalMethod, object[] __args)
    {
        // On the host, and on guests without Access, actions run normally.
        if (!Mirroring) return true;
        if (!_byMethod.TryGetValue(__originalMethod, out var entry)) return true;
        try
        {
            // The arguments go into a separate writer so they travel as one byte block, which
            // HostInvoke decodes with a fresh reader against the signature's parameter list.
            var args = new MessageWriter(0);
            // An argument slot missing from __args is encoded as null.
            foreach (var (p, i) in entry.Params.Select((p, i) => (p, i))) ArgCodec.Write(args, p.ParameterType, i < __args.Length ? __args[i] : null);
            // "Here" is where the guest's lens is, not ours — a delivered ball should land
            // in front of them. Their facing comes with it.
            var cam = Camera.main; var p0 = cam != null ? cam.transform.position : MePosition; var f0 = cam != null ? cam.transform.forward : LookForward;
            // Layout: type byte, signature text, eye position x y z, facing x y z, argument bytes.
            // HostInvoke reads them in exactly this order.
            Moderation.SendToHost(new MessageWriter((byte)Moderation.Msg.Invoke).Text(entry.Sig).Float(p0.x).Float(p0.y).Float(p0.z).Float(f0.x).Float(f0.y).Float(f0.z).Bytes(args.ToArray()).ToArray());
        }
        catch (Exception e) { DevActions.Notify("Couldn't send that to the host: " + e.Message); }
        // Still false after a failed send, so the action is never performed locally by a mirroring
        // guest.
        return false;
    }

    /// <summary>
    /// Each typed wrapper exists only so Harmony can inject __result with the matching type; all of
    /// them forward to Query&lt;T&gt;.
    /// </summary>
    private static bool QueryBool(MethodBase __originalMethod, object[] __args, ref bool __result) => Query(__originalMethod, __args, ref __result);
    private static bool QueryInt(MethodBase __originalMethod, object[] __args, ref int __result) => Query(__originalMethod, __args, ref __result);
    private static bool QueryLong(MethodBase __originalMethod, object[] __args, ref long __result) => Query(__originalMethod, __args, ref __result);
    private static bool QueryFloat(MethodBase __originalMethod, object[] __args, ref float __result) => Query(__originalMethod, __args, ref __result);
    private static bool QueryString(MethodBase __originalMethod, object[] __args, ref string __result) => Query(__originalMethod, __args, ref __result);
    private static bool QueryStrings(MethodBase __originalMethod, object[] __args, ref string[] __result) => Query(__originalMethod, __args, ref __result);

    /// <summary>
    /// On a mirroring guest with the menu open, answers from the host's mirror, keyed by signature
    /// plus encoded arguments. A new question returns default(T) until the host's reply arrives.
    /// Returning true runs the method locally instead.
    /// </summary>
    private static bool Query<T>(MethodBase method, object[] args, ref T result)
    {
        // With the menu shut, queries run locally and LastAsked is not refreshed, so their entries
        // age out in GuestTick.
        if (!LanviVanRuntime.MenuOpen || !Mirroring) return true;
        if (!_byMethod.TryGetValue(method, out var entry)) return true;
        // Asked about this client's own avatar: answered locally, not from the host's mirror.
        if (entry.LocalForSelf && args != null && args.OfType<PlayerAvatar>().Any(p => p != null && p.isLocal)) return true;
        byte[] argv;
        // If the arguments cannot be encoded, the query falls back to local execution.
        try { var w = new MessageWriter(0); for (var i = 0; i < entry.Params.Length; i++) ArgCodec.Write(w, entry.Params[i].ParameterType, i < args.Length ? args[i] : null); argv = w.ToArray(); }
        catch { return true; }
        // The same method asked about different arguments, such as two different players, gets
        // separate watch and mirror slots because the base64 of the arguments is part of the key.
        var key = entry.Sig + "|" + Convert.ToBase64String(argv);
        if (!_watch.TryGetValue(key, out var watched))
        {
            // Once 200 questions are watched, new ones run locally instead of growing the list;
            // HostWatch applies the same cap.
            if (_watch.Count >= MaxWatched) return true;
            // Comes back on the next watch cycle. Only a NEW question needs the round
            // trip and the frame it takes — a question we've already asked is answered
            // from the mirror below.
            _watch[key] = watched = new Watched { Key = key, Sig = entry.Sig, Args = argv };
            _watchDirty = true;
        }
        // Refreshed on every ask; GuestTick drops entries not asked for more than 4 seconds.
        watched.LastAsked = Time.unscaledTime;
        // A missing or differently typed mirror value gives default(T): false, 0, or null for
        // strings.
        result = _mirror.TryGetValue(key, out var v) && v is T t ? t : default;
        return false;
    }

    /// <summary>
    /// Every 500 ms, tells the host what is being asked, but only when that changed.
    /// Questions nobody asked for a few seconds are dropped, so with the menu shut this
    /// soon sends nothing at all.
    /// </summary>
    private static void GuestTick()
    {
        // When mirroring stops, all guest-side caches are wiped so old host answers are not shown
        // later; the Count check limits the clearing to once.
        if (!Mirroring)
        {
            if (_watch.Count > 0 || _mirror.Count > 0 || _settings.Count > 0 || _pendingSettings.Count > 0)
            { _watch.Clear(); _mirror.Clear(); _settings.Clear(); _sentWatch.Clear(); _pendingSettings.Clear(); _optimisticUntil.Clear(); }
            return;
        }
        // Queued settings are flushed at most every 0.25 s. Several edits to one id inside that
        // window collapse to the latest value, because _pendingSettings is keyed by id.
        if (_pendingSettings.Count > 0 && Time.unscaledTime >= _nextSettingsFlush)
        {
            _nextSettingsFlush = Time.unscaledTime + 0.25f;
            // Each pending row goes out as its own SetConfig message.
            foreach (var pair in _pendingSettings) Moderation.SendToHost(new MessageWriter((byte)Moderation.Msg.SetConfig).Text(pair.Key).Text(pair.Value).ToArray());
            _pendingSettings.Clear();
        }
        // The watch list is reconsidered only every WatchInterval (0.5 s).
        if (Time.unscaledTime < _nextWatchSend) return;
        _nextWatchSend = Time.unscaledTime + WatchInterval;
        var now = Time.unscaledTime;
        // A question last asked at t=10 is removed on the first cycle after t=14, along with its
        // mirrored answer.
        foreach (var stale in _watch.Values.Where(w => now - w.LastAsked > 4f).Select(w => w.Key).ToList())
        { _watch.Remove(stale); _mirror.Remove(stale); _watchDirty = true; }
        // An unchanged list sends nothing; the host keeps answering the list it already has.
        if (!_watchDirty) return;
        _watchDirty = false;
        // Mirror replies are matched to this snapshot by index, so it is replaced only here, at
        // the moment a new list is sent.
        _sentWatch = _watch.Values.ToList();
        // The generation rises with every send and the host echoes it, letting GuestReceive
        // discard answers to an older list.
        _watchGen++;
        // Layout: type, generation, count, then signature text and argument bytes per item,
        // matching what HostWatch reads.
        var w = new MessageWriter((byte)Moderation.Msg.Watch).Int(_watchGen).Int(_sentWatch.Count);
        foreach (var x in _sentWatch) w.Text(x.Sig).Bytes(x.Args);
        Moderation.SendToHost(w.ToArray());
    }

    /// <summary>
    /// Handles the host's Mirror and Settings messages; any other type is ignored.
    /// </summary>
    internal static void GuestReceive(Moderation.Msg type, MessageReader r)
    {
        if (type == Moderation.Msg.Mirror)
        {
            var gen = r.Int(); var count = r.Int();
            // A reply to an earlier watch list says nothing about now.
            if (gen != _watchGen || count != _sentWatch.Count) return;
            // Each slot starts with a flag. False means the host could not answer, and the
            // previous mirrored value stays. A true slot is decoded by the registered method's
            // return type.
            for (var i = 0; i < count; i++) if (r.Bool()) { var e = _bySig[_sentWatch[i].Sig]; _mirror[_sentWatch[i].Key] = ReadResult(r, e.Method.ReturnType); }
        }
        else if (type == Moderation.Msg.Settings)
        {
            // The row count is capped at 2000, which bounds the loop whatever count arrives.
            var count = Math.Min(r.Int(), MaxSettings);
            // A reply from before a change of ours was in flight when that change
            // arrived. Overwriting then makes the row jump to the old value and jump
            // back a few hundred milliseconds later.
            var now = Time.unscaledTime;
            for (var i = 0; i < count; i++)
            {
                var id = r.Text(); var value = r.Text();
                // A row changed locally less than 1.5 s ago (see SendSetting) keeps the local
                // value.
                if (_optimisticUntil.TryGetValue(id, out var until) && now < until) continue;
                _settings[id] = value;
            }
        }
    }

    /// <summary>
    /// A guest's request lands here. Everything that can fail, fails as a message to
    /// that guest and changes nothing.
    /// </summary>
    internal static void HostReceive(int actor, Moderation.Msg type, MessageReader r)
    {
        // Every message type is gated on the sender's Access before any decoding happens.
        if (!Moderation.AccessForActor(actor))
        {
            // Watch is dropped without a notice, since guests send it repeatedly while their menu
            // is open.
            if (type == Moderation.Msg.Invoke || type == Moderation.Msg.SetConfig)
                Moderation.SendNotice(actor, "The host hasn't given you Access.");
            return;
        }
        switch (type)
        {
            case Moderation.Msg.Invoke: HostInvoke(actor, r); break;
            case Moderation.Msg.Watch: HostWatch(actor, r); break;
            case Moderation.Msg.SetConfig: HostSetConfig(actor, r); break;
        }
    }

    /// <summary>
    /// The action bucket holds Budget (8) tokens.
    /// </summary>
    private static bool Throttle(int actor) => Throttle(actor, _buckets, Budget);

    /// <summary>
    /// Token bucket per actor. It starts full, refills at size × Refill tokens per second up to
    /// size, and each call spends one token. It returns true, meaning throttled, when fewer than
    /// one token is left. With 8 and 0.75, a guest can burst 8 actions and then about 6 per second.
    /// </summary>
    private static bool Throttle(int actor, Dictionary<int, Bucket> buckets, float size)
    {
        // An actor seen for the first time starts with a full bucket.
        if (!buckets.TryGetValue(actor, out var b)) buckets[actor] = b = new Bucket { Tokens = size, Stamp = Time.unscaledTime };
        var now = Time.unscaledTime;
        b.Tokens = Mathf.Min(size, b.Tokens + (now - b.Stamp) * size * Refill);
        b.Stamp = now;
        if (b.Tokens < 1f) return true;
        b.Tokens -= 1f;
        return false;
    }

    /// <summary>
    /// Reads the Invoke message in ActionPrefix's order, then throttles, checks the signature and
    /// avatar, decodes arguments, refuses forbidden host targets, validates the eye data, and
    /// finally runs the method as the guest.
    /// </summary>
    private static void HostInvoke(int actor, MessageReader r)
    {
        var sig = r.Text();
        var eyePos = new Vector3(r.Float(), r.Float(), r.Float());
        var eyeFwd = new Vector3(r.Float(), r.Float(), r.Float());
        // The argument block is kept as raw bytes until the signature tells which parameter types
        // to decode.
        var argv = r.Bytes();

        var who = Moderation.AvatarForActor(actor);
        var name = who != null ? SemiFunc.PlayerGetName(who) : $"actor {actor}";

        // The throttle comes before the signature lookup, so requests for unknown signatures also
        // spend tokens.
        if (Throttle(actor)) { Moderation.SendNotice(actor, "Slow down — the host is still catching up."); return; }

        // _bySig holds queries too; the void check keeps them from being invoked as actions.
        if (!_bySig.TryGetValue(sig, out var entry) || entry.Method.ReturnType != typeof(void))
        {
            Plugin.Log.LogWarning("[LanviVan] " + name + " asked for '" + sig + "', which isn't something guests can do.");
            Moderation.SendNotice(actor, "The host's LanviVan doesn't offer that. Are you both on the same version?");
            return;
        }
        // Without an avatar for the actor, nothing runs and no notice is sent.
        if (who == null) return;

        object[] args;
        try
        {
            var rd = new MessageReader(argv);
            args = new object[entry.Params.Length];
            // Decoded with the host's own parameter types; a mismatch throws and is reported to
            // the guest.
            for (var i = 0; i < args.Length; i++) args[i] = ArgCodec.Read(rd, entry.Params[i].ParameterType);
        }
        catch (Exception e) { Moderation.SendNotice(actor, "The host couldn't make sense of that: " + e.Message); return; }

        // A player argument that is the host is refused unless that parameter is on the
        // allowed list.
        var me = SemiFunc.PlayerGetLocal();
        // Keys are "MethodName.parameterName": HealPlayer with target set to the host passes,
        // while any player parameter not listed is refused when it names the host. The loop does
        // nothing when there is no local avatar.
        for (var i = 0; me != null && i < args.Length; i++)
            if (args[i] is PlayerAvatar target && target == me && !HostTargetAllowed.Contains(entry.Method.Name + "." + entry.Params[i].Name))
            { Plugin.Log.LogWarning("[LanviVan] Refused " + name + "'s " + entry.Method.Name + " aimed at the host."); Moderation.SendNotice(actor, "You can't do that to the host."); return; }

        // The sent eye position is used only if it lies within 5 m of the guest's avatar (squared
        // distance under 25). For a guest at the origin, an eye at (3,4,0) has squared distance 25
        // and is rejected.
        var eP = (eyePos - who.transform.position).sqrMagnitude < 25f ? (Vector3?)eyePos : null;
        // A facing is accepted only if its length exceeds 0.1 (squared 0.01), and is then
        // normalized.
        var eF = eyeFwd.sqrMagnitude > 0.01f ? (Vector3?)eyeFwd.normalized : null;
        Plugin.Log.LogInfo($"[LanviVan] {name} (Access): {entry.Method.Name}.");
        RunAs(who, eP, eF, () =>
        {
            // A static method is invoked with a null target; exceptions it throws arrive wrapped
            // in TargetInvocationException, whose inner message is reported.
            try { entry.Method.Invoke(null, args); }
            catch (TargetInvocationException te)
            {
                var inner = te.InnerException ?? te;
                Plugin.Log.LogWarning($"[LanviVan] {name}'s {entry.Method.Name} failed: {inner.Message}");
                Moderation.SendNotice(actor, "That failed on the host: " + inner.Message);
            }
        });
    }

    /// <summary>
    /// What a guest currently has its LanviVan open onto. There is no "closed" message:
    /// the guest lets questions nobody asks age out and sends the smaller set.
    /// </summary>
    private static void HostWatch(int actor, MessageReader r)
    {
        // Replaces this actor's whole watch set with the received list, capped at MaxWatched
        // items.
        var gen = r.Int(); var count = Math.Min(r.Int(), MaxWatched);
        var set = new GuestWatch { Gen = gen };
        for (var i = 0; i < count; i++)
        {
            var sig = r.Text(); var argv = r.Bytes();
            // Unknown signatures, and known ones that return no value, keep their slot so
            // the answers line up with the guest's list.
            if (_bySig.TryGetValue(sig, out var e) && e.Method.ReturnType != typeof(void)) set.Items.Add((e, argv));
            else set.Items.Add((null, argv));
        }
        // LastSettingsText carries over so a new watch list does not resend unchanged settings.
        // LastSent does not carry over, so the first mirror for the new generation is always sent.
        if (_guestWatch.TryGetValue(actor, out var prev)) set.LastSettingsText = prev.LastSettingsText;
        _guestWatch[actor] = set;
    }

    /// <summary>
    /// Runs every WatchInterval. It adds an empty watch set for each session actor with Access,
    /// then answers each guest's questions and sends settings.
    /// </summary>
    private static void HostTick()
    {
        if (Time.unscaledTime < _nextMirror) return;
        _nextMirror = Time.unscaledTime + WatchInterval;
        // Settings go to guests even when they're not watching anything.
        foreach (var a in Moderation.SessionActors.ToList())
            if (!_guestWatch.ContainsKey(a) && Moderation.AccessForActor(a)) _guestWatch[a] = new GuestWatch();
        // Iterates a copy of the keys because actors without Access are removed during the loop.
        foreach (var actor in _guestWatch.Keys.ToList())
        {
            // A guest that lost Access is dropped and receives no more mirrors or settings.
            if (!Moderation.AccessForActor(actor)) { _guestWatch.Remove(actor); continue; }
            var set = _guestWatch[actor];
            // Layout: generation, count, then per slot a flag and, when true, the result. The
            // count equals the guest's list length because unknown slots were kept.
            var w = new MessageWriter((byte)Moderation.Msg.Mirror).Int(set.Gen).Int(set.Items.Count);
            foreach (var (entry, argv) in set.Items)
            {
                object result = null; var ok = false;
                // A null entry (unknown or void signature) leaves ok false, so that slot reports
                // no answer.
                if (entry != null)
                {
                    try
                    {
                        var rd = new MessageReader(argv);
                        var args = new object[entry.Params.Length];
                        for (var i = 0; i < args.Length; i++) args[i] = ArgCodec.Read(rd, entry.Params[i].ParameterType);
                        // Read-only, and not run as the asker.
                        result = entry.Method.Invoke(null, args);
                        ok = true;
                    }
                    catch { ok = false; }
                }
                // A flag is written for every slot so the guest's indices stay aligned with its
                // list.
                w.Bool(ok);
                if (ok) WriteResult(w, entry.Method.ReturnType, result);
                // false: the host couldn't answer; the guest keeps whatever it had.
            }
            var buf = w.ToArray();
            // The whole reply is compared byte for byte with the last one sent, so a guest
            // watching values that do not change receives one message and then silence.
            if (set.LastSent == null || !buf.SequenceEqual(set.LastSent)) { set.LastSent = buf; Moderation.SendToGuest(actor, buf); }
            // Settings are checked for each guest on every cycle, independent of whether the
            // mirror changed.
            SendSettingsIfChanged(actor, set);
        }
    }

    // ----------------------------------------------------------- lobby settings

    /// <summary>Private things — where changes are saved, who's banned — stay the host's.</summary>
    internal static bool IsLobbySetting(ConfigDefinition def) =>
        def != null && !LocalSections.Contains(def.Section) && !PrivateKeys.Contains(def.Key);

    /// <summary>Section + key is what tells two mods' keys apart.</summary>
    private static string IdOf(ConfigDefinition def) => def.Section + "/" + def.Key;

    /// <summary>
    /// Collects lobby settings as id and serialized value, drops any row whose id or value exceeds
    /// 256 characters, and sends them only when the joined text differs from what this guest last
    /// received.
    /// </summary>
    private static void SendSettingsIfChanged(int actor, GuestWatch gw)
    {
        // With no config loaded, nothing is sent.
        var cfg = Plugin.Cfg; if (cfg == null) return;
        // Compared as the full text, not as a hash.
        var rows = cfg.Keys.Where(IsLobbySetting)
                      .Select(d => (id: IdOf(d), val: cfg[d].GetSerializedValue()))
                      .Where(p => p.id.Length <= MaxString && p.val.Length <= MaxString).ToList();
        // The joined text serves only for change detection; the message carries the rows
        // separately.
        var settingsText = string.Join("\n", rows.Select(p => p.id + "=" + p.val));
        // On the first call LastSettingsText is null, which differs from any string, so a guest
        // always gets the settings once.
        if (settingsText == gw.LastSettingsText) return;
        gw.LastSettingsText = settingsText;
        var w = new MessageWriter((byte)Moderation.Msg.Settings).Int(rows.Count);
        foreach (var (id, val) in rows) w.Text(id).Text(val);
        Moderation.SendToGuest(actor, w.ToArray());
    }

    /// <summary>
    /// Applies one setting change from a guest. The result reaches every guest through
    /// SendSettingsIfChanged on the next host cycle.
    /// </summary>
    private static void HostSetConfig(int actor, MessageReader r)
    {
        var id = r.Text(); var val = r.Text();
        // Looked up by the ID the guest was sent, never reconstructed from the text.
        var def = Plugin.Cfg?.Keys.FirstOrDefault(d => IdOf(d) == id);
        var who = Moderation.AvatarForActor(actor);
        var name = who != null ? SemiFunc.PlayerGetName(who) : $"actor {actor}";
        // Unknown ids, local sections and private keys are all refused with the same notice.
        if (def == null || !IsLobbySetting(def))
        { Plugin.Log.LogWarning("[LanviVan] Refused " + name + "'s change to '" + id + "' — not a lobby setting."); Moderation.SendNotice(actor, "That setting can only be changed by the host."); return; }
        // The setting bucket holds 20 tokens refilling at 15 per second; a throttled change is
        // dropped without a notice.
        if (Throttle(actor, _settingBuckets, MaxSettingBudget)) return;
        try
        {
            // SetSerializedValue parses the text by the entry's type; a failure is reported, and
            // the logged value is the one read back after parsing.
            Plugin.Cfg[def].SetSerializedValue(val);
            Plugin.Log.LogInfo("[LanviVan] " + name + " (Access) set " + id + " = " + Plugin.Cfg[def].GetSerializedValue() + ".");
        }
        catch (Exception e) { Moderation.SendNotice(actor, "The host couldn't set that: " + e.Message); }
    }

    /// <summary>
    /// From the mirror rather than from anything local. A guest's own copies of these
    /// files drift — an upgrade writes a new default over them, or one was edited — and
    /// the host's copy is the one that counts.
    /// </summary>
    internal static bool TryHostSetting(ConfigEntryBase entry, out string serialized)
    {
        // Stays null when the method returns false.
        serialized = null;
        // True only while mirroring, for a lobby setting whose host value has arrived; otherwise
        // the local value applies.
        return entry != null && Mirroring && IsLobbySetting(entry.Definition)
            && _settings.TryGetValue(IdOf(entry.Definition), out serialized);
    }

    /// <summary>
    /// Queues a lobby setting for the host and shows it locally until the host's copy
    /// has had time to catch up.
    /// </summary>
    internal static bool SendSetting(ConfigEntryBase entry, string serialized)
    {
        // False means nothing was queued and the setting is not relayed.
        if (entry == null || !Mirroring || !IsLobbySetting(entry.Definition)) return false;
        var id = IdOf(entry.Definition);
        // Written into _settings at once, so TryHostSetting shows the new value before the host
        // confirms it.
        _settings[id] = serialized;
        _pendingSettings[id] = serialized;
        // Host rows for this id are ignored for 1.5 s. Set at t=10, flushed by t=10.25, it is
        // answered well before t=11.5, when host rows are accepted again.
        _optimisticUntil[id] = Time.unscaledTime + 1.5f;
        return true;
    }

    // --------------------------------------------------------------- values

    private static void WriteResult(MessageWriter w, Type t, object v)
    {
        // A null or differently typed value is written as false, 0 or an empty string, keeping the
        // layout ReadResult expects.
        if (t == typeof(bool)) { w.Bool(v is bool b && b); return; }
        if (t == typeof(int)) { w.Int(v is int i ? i : 0); return; }
        if (t == typeof(long)) { w.Long(v is long l ? l : 0L); return; }
        // NaN and infinity are sent as 0.
        if (t == typeof(float)) { w.Float(v is float f && !float.IsNaN(f) && !float.IsInfinity(f) ? f : 0f); return; }
        // Strings are clipped to 256 characters; null becomes "".
        if (t == typeof(string)) { w.Text(Clip(v as string)); return; }
        if (t == typeof(string[]))
        {
            // At most 64 items are sent, preceded by the count that ReadResult reads.
            var items = (v as string[] ?? new string[0]).Take(MaxListItems).ToArray();
            w.Int(items.Length);
            foreach (var s in items) w.Text(Clip(s));
        }
    }

    /// <summary>
    /// Inverse of WriteResult, read in the same order for each type; list counts are capped at 64.
    /// </summary>
    private static object ReadResult(MessageReader r, Type t)
    {
        if (t == typeof(bool)) return r.Bool();
        if (t == typeof(int)) return r.Int();
        if (t == typeof(long)) return r.Long();
        if (t == typeof(float)) return r.Float();
        if (t == typeof(string)) return r.Text();
        if (t == typeof(string[]))
        {
            var n = Math.Min(r.Int(), MaxListItems);
            var items = new string[n];
            for (var i = 0; i < n; i++) items[i] = r.Text();
            return items;
        }
        throw new InvalidDataException("unknown result type");
    }

    /// <summary>
    /// Null or empty gives ""; a 300-character string is cut to its first 256.
    /// </summary>
    internal static string Clip(string s) => string.IsNullOrEmpty(s) ? "" : s.Length > MaxString ? s.Substring(0, MaxString) : s;

    // ----------------------------------------------------------- per-frame driver

    public static void Tick()
    {
        // Does nothing in single player or before the plugin is ready.
        if (!Plugin.Ready || !SemiFunc.IsMultiplayer()) return;
        // The master client runs only the host side and every other client only the guest side.
        if (PhotonNetwork.IsMasterClient) HostTick(); else GuestTick();
    }

    /// <summary>Per scene: everything keyed to actor numbers would point at the wrong people.</summary>
    public static void Reset()
    {
        // Also empties the throttle buckets, so every actor starts the new scene with full ones.
        _watch.Clear(); _mirror.Clear(); _settings.Clear(); _sentWatch.Clear();
        _guestWatch.Clear(); _buckets.Clear(); _settingBuckets.Clear();
        _pendingSettings.Clear(); _optimisticUntil.Clear();
    }

    // --------------------------------------------------------------- the tables

    /// <summary>Actions. Each of these already accepts a player as a parameter and checks ownership itself.</summary>
    private static readonly (Type type, string[] names)[] ActionNames =
    {
        (typeof(DevActions), new[] { nameof(DevActions.SpawnEnemy), nameof(DevActions.SpawnItem), nameof(DevActions.SpawnValuable), nameof(DevActions.MaxUpgrades), nameof(DevActions.SetLevel), nameof(DevActions.GiveCash), nameof(DevActions.ToggleGodMode), nameof(DevActions.ToggleInfiniteEnergy), nameof(DevActions.Heal), nameof(DevActions.HealPlayer), nameof(DevActions.HealEveryone), nameof(DevActions.RevivePlayer), nameof(DevActions.Revive), nameof(DevActions.ToggleOneShot), nameof(DevActions.SpawnOneShotGun), nameof(DevActions.ToggleInfiniteItemEnergy), nameof(DevActions.TeleportAllItems), nameof(DevActions.KillAllMonsters), nameof(DevActions.DestroyAllDoors), nameof(DevActions.OpenNextExtraction), nameof(DevActions.CompleteExtraction), nameof(DevActions.ReturnToLobby), nameof(DevActions.SaveRunNow), nameof(DevActions.StartTruck), nameof(DevActions.SpawnCosmeticCrate), nameof(DevActions.FillExtraction), nameof(DevActions.ClearFilled), nameof(DevActions.RemoveUpgrade), nameof(DevActions.ClearUpgrades), nameof(DevActions.ClearUpgradesEveryone), nameof(DevActions.RemoveUpgradeEveryone), nameof(DevActions.GiveUpgrade), nameof(DevActions.GiveUpgradeToEveryone), nameof(DevActions.ToggleInfiniteSprint), nameof(DevActions.TeleportToExtraction), nameof(DevActions.TeleportToCurrentExtraction), nameof(DevActions.TeleportToPlayer), nameof(DevActions.TeleportToTruck), nameof(DevActions.SendAllToTruck), nameof(DevActions.TeleportPlayerToPlayer), nameof(DevActions.SendAllToExtraction), nameof(DevActions.BringDeadHeadsToMe), nameof(DevActions.BringPlayerToMe), nameof(DevActions.BringAllToMe), nameof(DevActions.SetPlayerGod), nameof(DevActions.GodmodeEveryone) }),
        (typeof(ItemControl), new[] { nameof(ItemControl.SetAll), nameof(ItemControl.InvertAll), nameof(ItemControl.Cancel), nameof(ItemControl.TeleportCategories) }),
        (typeof(FlightController), new[] { nameof(FlightController.SetForPlayer), nameof(FlightController.ToggleTow) }),
        (typeof(MapPicker), new[] { nameof(MapPicker.Cycle), nameof(MapPicker.Choose), nameof(MapPicker.GoNow), nameof(MapPicker.Clear), "set_" + nameof(MapPicker.Sticky) }),
        (typeof(MiniGames), new[] { nameof(MiniGames.Play), nameof(MiniGames.Leave), nameof(MiniGames.CycleEndgameChoice), nameof(MiniGames.SetEndgameChoice) }),
        (typeof(MonsterMonitor), new[] { nameof(MonsterMonitor.ResetDirectorTimers), nameof(MonsterMonitor.SpawnNow), nameof(MonsterMonitor.ForceDespawn), nameof(MonsterMonitor.RemoveForGood), nameof(MonsterMonitor.Kill), nameof(MonsterMonitor.BringHere), nameof(MonsterMonitor.GoTo) }),
        (typeof(PlayerPunish), new[] { nameof(PlayerPunish.Kill), nameof(PlayerPunish.ToggleLoop), nameof(PlayerPunish.StopAllLoops), nameof(PlayerPunish.ToggleNoTumble), nameof(PlayerPunish.ToggleForceCrouch), nameof(PlayerPunish.ToggleBlockCrouch) }),
        (typeof(SeekBridge), new[] { nameof(SeekBridge.CycleMode), nameof(SeekBridge.SetBool), nameof(SeekBridge.SetString), nameof(SeekBridge.CycleString), nameof(SeekBridge.ToggleHunter), nameof(SeekBridge.ClearHunters), nameof(SeekBridge.StartRound), nameof(SeekBridge.NextLevel), nameof(SeekBridge.StopRound) }),
        (typeof(MapUpgrades), new[] { nameof(MapUpgrades.SpawnForLevel) }),
        (typeof(Banishment), new[] { nameof(Banishment.ToggleBanish), nameof(Banishment.ReleaseAll) }),
        (typeof(ClownExtraction), new[] { nameof(ClownExtraction.SaveCurrentSpot), nameof(ClownExtraction.ClearSavedSpot), nameof(ClownExtraction.UseDefaultSpot) }),
    };

    /// <summary>Questions about game state. These only read, so they're safe to ask just about anyone.</summary>
    private static readonly (Type type, string[] names)[] QueryNames =
    {
        (typeof(DevActions), new[] { nameof(DevActions.IsPlayerGod), nameof(DevActions.HasInfiniteEnergy), nameof(DevActions.HasInfiniteSprint), nameof(DevActions.GetUpgradeLevel), "get_" + nameof(DevActions.DoorsPending), "get_" + nameof(DevActions.FilledCount), "get_" + nameof(DevActions.OneShotEnabled) }),
        (typeof(PlayerPunish), new[] { nameof(PlayerPunish.IsLooping), nameof(PlayerPunish.IsForcedCrouch), nameof(PlayerPunish.IsCrouchBlocked), nameof(PlayerPunish.IsTumbleBlocked) }),
        (typeof(FlightController), new[] { nameof(FlightController.HasFlight), nameof(FlightController.HasNoclip), nameof(FlightController.IsTowing) }),
        (typeof(ItemControl), new[] { "get_" + nameof(ItemControl.Busy), "get_" + nameof(ItemControl.Remaining) }),
        (typeof(MapPicker), new[] { "get_" + nameof(MapPicker.Sticky), "get_" + nameof(MapPicker.Chosen), nameof(MapPicker.Names) }),
        (typeof(SeekBridge), new[] { "get_" + nameof(SeekBridge.Present), "get_" + nameof(SeekBridge.Enabled), "get_" + nameof(SeekBridge.Phase), "get_" + nameof(SeekBridge.Headline), "get_" + nameof(SeekBridge.RoundRunning), "get_" + nameof(SeekBridge.Tally), "get_" + nameof(SeekBridge.HasModes), "get_" + nameof(SeekBridge.Mode), "get_" + nameof(SeekBridge.SeekerCount), "get_" + nameof(SeekBridge.ConvertCaught), nameof(SeekBridge.RoleOf), nameof(SeekBridge.Has), nameof(SeekBridge.GetBool), nameof(SeekBridge.GetString), nameof(SeekBridge.MapNames), nameof(SeekBridge.IsHunterPicked) }),
        (typeof(Wealth), new[] { "get_Currency", "get_Overflowing" }),
        (typeof(CartDimension), new[] { "get_TotalBanked" }),
        (typeof(ArenaRules), new[] { nameof(ArenaRules.Allowance), nameof(ArenaRules.LivesLeft) }),
        (typeof(Banishment), new[] { nameof(Banishment.IsBanished), "get_Count" }),
    };

    /// <summary>
    /// Answered about the asker's own avatar, not the host's: when the avatar passed is
    /// this client's own, the question is answered locally instead of from the mirror.
    /// </summary>
    private static readonly HashSet<string> LocalForSelf = new() { "HasFlight", "HasNoclip" };

    /// <summary>Method.parameter pairs that may name the host as their player.</summary>
    private static readonly HashSet<string> HostTargetAllowed = new()
    { "HealPlayer.target", "RevivePlayer.target", "TeleportToPlayer.target", "TeleportPlayerToPlayer.destination", "GiveUpgrade.target", "ToggleInfiniteItemEnergy.target", "ToggleInfiniteSprint.target", "GoTo.ep" };

    /// <summary>
    /// One relayed method: its wire signature, reflection data, and whether questions about the
    /// caller's own avatar stay local.
    /// </summary>
    private sealed class Entry { public string Sig; public MethodInfo Method; public ParameterInfo[] Params; public bool LocalForSelf; }
    /// <summary>
    /// Guest-side record of a watched question; Key is also the mirror key, and LastAsked drives
    /// the 4-second expiry.
    /// </summary>
    private sealed class Watched { public string Key, Sig; public byte[] Args; public float LastAsked; }
    /// <summary>
    /// Token count and the time it was last refilled, both in unscaled seconds.
    /// </summary>
    private sealed class Bucket { public float Tokens, Stamp; }
    /// <summary>
    /// Host-side state per guest. Items stay aligned by index with the guest's list, Gen is echoed
    /// in replies, and LastSent and LastSettingsText suppress repeated messages.
    /// </summary>
    private sealed class GuestWatch { public int Gen; public byte[] LastSent; public string LastSettingsText; public List<(Entry entry, byte[] argv)> Items = new(); }

    /// <summary>
    /// Caps both the guest's watch list and the host's per-guest list.
    /// </summary>
    private const int MaxWatched = 200;
    private const int MaxSettings = 2000;
    private const int MaxString = 256;
    private const int MaxListItems = 64;
    /// <summary>
    /// Shared by the guest's watch sends and the host's mirror cycle.
    /// </summary>
    private const float WatchInterval = 0.5f;
    private const float Budget = 8f;
    /// <summary>
    /// Refill is a fraction of the bucket size per second: 8 × 0.75 gives 6 tokens per second.
    /// </summary>
    private const float Refill = 0.75f;
    private const float MaxSettingBudget = 20f;

    private static bool _installed;
    private static int _watchGen;
    /// <summary>
    /// Set when a question is added or expires, cleared once the list is sent.
    /// </summary>
    private static bool _watchDirty;
    /// <summary>
    /// These schedule times are in unscaled time, so a changed time scale does not slow the cycles.
    /// </summary>
    private static float _nextWatchSend;
    private static float _nextMirror;
    private static float _nextSettingsFlush;

    /// <summary>
    /// Holds actions and queries alike; both sides resolve wire signatures through it.
    /// </summary>
    private static readonly Dictionary<string, Entry> _bySig = new();
    /// <summary>
    /// Used by the prefixes to find the entry for the method Harmony intercepted.
    /// </summary>
    private static readonly Dictionary<MethodBase, Entry> _byMethod = new();
    private static readonly Dictionary<string, Watched> _watch = new();
    private static readonly Dictionary<string, object> _mirror = new();
    /// <summary>
    /// Not readonly because GuestTick replaces it with a fresh snapshot on each send.
    /// </summary>
    private static List<Watched> _sentWatch = new();
    private static readonly Dictionary<int, Bucket> _buckets = new();
    private static readonly Dictionary<int, Bucket> _settingBuckets = new();
    private static readonly Dictionary<int, GuestWatch> _guestWatch = new();

    /// <summary>Sections that stay on each client.</summary>
    private static readonly HashSet<string> LocalSections = new() { "Visuals", "Menu", "Hotkeys", "Performance", "Compatibility", "Voice", "Amounts" };
    /// <summary>
    /// Keys kept on the host regardless of which section they sit in.
    /// </summary>
    private static readonly HashSet<string> PrivateKeys = new() { "HostOnlyEverything", "LockOtherPlayers", "GuestAccess", "SaveInPublicLobbies", "ShareBanList", "LateRepoHostOnly" };
    private static readonly Dictionary<string, string> _settings = new();          // guest: host's lobby settings
    private static readonly Dictionary<string, string> _pendingSettings = new();   // guest: rows not yet sent
    private static readonly Dictionary<string, float> _optimisticUntil = new();    // guest: id → local-override expiry
}
