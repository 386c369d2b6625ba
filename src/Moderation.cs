using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SoloShared;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// LanviVan's moderation channel between the host and guests that run LanviVan.
    /// <para>
    /// The host makes an RSA key per run and greets each guest with it. A guest with LanviVan wraps
    /// a session secret to that key and sends it back. After that, every message travels
    /// AEAD-sealed (<see cref="Secure.Session"/>), so other players see only opaque bytes.
    /// </para>
    /// <para>
    /// Over that channel the host sends each guest its status (access, moderator), the ban list
    /// and notices. Guests send requests that the host checks and then performs.
    /// </para>
    /// </summary>
    internal static class Moderation
    {
        private const byte EventHostHello = 191;   // host → guest: my public key
        private const byte EventGuestHello = 192;  // guest → host: my session secret, wrapped
        private const byte EventSealed = 193;      // either direction: an AEAD frame

        private const byte Protocol = 1;           // protocol version; anything else is ignored

        // ---------------------------------------------------------------------------
        // Guest side
        // ---------------------------------------------------------------------------

        private static bool _hooked;

        /// <summary>Host's key, made on a worker thread when the channel opens. Kept across
        /// <see cref="Reset"/>.</summary>
        private static volatile Secure.HostKey _hostKey;
        private static bool _keyRequested;

        /// <summary>Our secure session with the CURRENT host, or null.</summary>
        private static Secure.Session _mine;

        /// <summary>The host actor, key and nonce our session was made with. A hello with the same
        /// key is ignored; a different key makes a new session.</summary>
        private static int _mineHostActor = -1;
        private static byte[] _mineHostModulus;
        private static byte[] _mineHostNonce;

        private static bool _selfIsModerator;     // host appointed ME
        private static bool _selfHasAccess;        // host let me use shared LanviVan features

        public static bool CanModerate
        {
            // The host can always moderate. A guest needs both the appointment and a live session.
            get { return Plugin.Ready && (SemiFunc.IsMasterClientOrSingleplayer() || (_selfIsModerator && _mine != null)); }
        }


        /// <summary>True when we have a secure session with the current host.
        /// A host without LanviVan never answers — so its guests can't moderate either.</summary>
        public static bool HostRunsLanviVan
        {
            // This also checks that the room's master is still the actor the session was made
            // with.
            get { return _mine != null && StillSameHost(); }
        }

        /// <summary>False when the host blocks shared LanviVan features for me.</summary>
        public static bool SelfHasAccess { get { return HostRunsLanviVan && _selfHasAccess; } }

        /// <summary>Fingerprint of the encrypted session with the host. Null until the secure
        /// handshake has landed.</summary>
        public static string SelfFingerprint { get { return _mine != null ? _mine.Fingerprint : null; } }

        // ---------------------------------------------------------------------------
        // Encrypted channel
        // ---------------------------------------------------------------------------

        /// <summary>Trusted LanviVan participants, host's view: actor → session.</summary>
        private static readonly Dictionary<int, Secure.Session> _sessions =
            new Dictionary<int, Secure.Session>();

        /// <summary>Moderators, host's view.</summary>
        private static readonly HashSet<int> _modActors = new HashSet<int>();

        /// <summary>Host: when to greet each actor next, and how often we already did.</summary>
        private static readonly Dictionary<int, float> _nextHello = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> _helloAttempts = new Dictionary<int, int>();

        /// <summary>Host: when each actor's last guest hello was accepted.</summary>
        private static readonly Dictionary<int, float> _lastGuestHello = new Dictionary<int, float>();

        public static int ModeratorCount { get { return _modActors.Count; } }

        /// <summary>
        /// Steam IDs that have ever been appointed, host's view.
        /// </summary>
        private static readonly HashSet<string> _wasModerator = new HashSet<string>();

        /// <summary>Actors with a session.</summary>
        internal static IEnumerable<int> SessionActors { get { return _sessions.Keys; } }

        /// <summary>Number of guests with a secure session to the host.</summary>
        public static int SecureGuestCount { get { return _sessions.Count; } }

        /// <summary>Is THIS avatar a moderator?</summary>
        public static bool IsModerator(PlayerAvatar p)
        {
            if (p == null) return false;
            // The host answers for any avatar. A guest only knows its own standing, so every other
            // avatar reads false.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return _modActors.Contains(ActorOf(p));
            return p.isLocal && _selfIsModerator && _mine != null;
        }

        /// <summary>Does this player have LanviVan with a completed secure session? Host's view only.</summary>
        public static bool HasLanviVan(PlayerAvatar p)
        {
            return p != null && _sessions.ContainsKey(ActorOf(p));
        }

        /// <summary>Fingerprint of THIS avatar's secure session, host's view.
        /// Null when they have none.</summary>
        public static string FingerprintFor(PlayerAvatar p)
        {
            Secure.Session s;
            if (p == null || !_sessions.TryGetValue(ActorOf(p), out s)) return null;
            return s.Fingerprint;
        }

        /// <summary>Was this Steam ID appointed before, whichever name it plays under? Host's view.</summary>
        public static bool WasModerator(PlayerAvatar p)
        {
            string id = SemiFunc.PlayerGetSteamID(p);
            // Keyed by Steam ID, so it survives a rejoin under a new actor number until Reset.
            return !string.IsNullOrEmpty(id) && _wasModerator.Contains(id);
        }

        /// <summary>
        /// Two players sharing one SteamID?
        /// </summary>
        public static bool SteamIdClash(PlayerAvatar p)
        {
            string id = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(id)) return false;
            int count = 0;
            foreach (PlayerAvatar x in SemiFunc.PlayerGetAll())
                if (x != null && SemiFunc.PlayerGetSteamID(x) == id) count++;
            // The given avatar counts itself, so a lone player gives 1 and false.
            return count > 1;
        }

        /// <summary>Per-player LanviVan feature access (Steam-ID-based list). Default: allowed, unless "lock others" is on.</summary>
        public static bool AccessFor(PlayerAvatar p)
        {
            string id = SemiFunc.PlayerGetSteamID(p);
            bool   allowed;
            // Entries are "id:1" or "id:0" joined by '|', and any value but "1" means blocked.
            // Example: "A:1|B:0" allows A and blocks B. An ID with no entry gets the default.
            if (!string.IsNullOrEmpty(id) && AccessList().TryGetValue(id, out allowed)) return allowed;
            return !Plugin.LockOtherPlayers.Value;
        }

        public static void ToggleAccess(PlayerAvatar p)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || p == null || p.isLocal) return;
            string id = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(id)) return;

            // This flips the effective value. Toggling someone with no entry writes the opposite
            // of the current default, and that entry then holds whatever LockOtherPlayers later
            // becomes.
            bool       allowed   = !AccessFor(p);
            var        map       = AccessList();
            map[id]              = allowed;
            SaveAccessList(map);

            DevActions.NotifyF(allowed ? "{0}: LanviVan shared features allowed."
                                        : "{0}: LanviVan shared features blocked.", SemiFunc.PlayerGetName(p));
            // The guest is told only if it has a session; SendStatus returns otherwise.
            SendStatus(ActorOf(p));
        }

        private static Dictionary<string, bool> AccessList()
        {
            var map = new Dictionary<string, bool>();
            foreach (string pair in (Plugin.GuestAccessList.Value ?? "")
                                        .Split(new char[] { '|' }, StringSplitOptions.None))
            {
                int c = pair.IndexOf(':');
                // Pairs with no colon or an empty ID before the colon are skipped. A repeated ID
                // keeps its last value.
                if (c <= 0) continue;
                string n = pair.Substring(0, c).Trim();
                string v = pair.Substring(c + 1).Trim();
                if (n.Length > 0) map[n] = v == "1";
            }
            return map;
        }

        private static void SaveAccessList(Dictionary<string, bool> map)
        {
            Plugin.GuestAccessList.Value = string.Join("|", map.Select(kv => kv.Key + ":" + (kv.Value ? "1" : "0")).ToArray());
        }

        public static void Hook()
        {
            // Subscribing twice would run OnEvent twice for each event.
            if (_hooked) return;
            _hooked = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            EnsureHostKey();
            Plugin.Log.LogInfo("[LanviVan] Secure moderation channel open.");
        }

        /// <summary>
        /// The host's RSA key, made on a worker thread so key generation never stalls the main
        /// thread. If a guest's hello arrives before the key is ready, the <c>_hostKey</c> null
        /// guard in <see cref="ReceiveGuestHello"/> drops it; the host greets again later.
        /// </summary>
        private static void EnsureHostKey()
        {
            if (_keyRequested) return;
            // The flag is set before the work item is queued, so a failed keygen is not retried.
            // _hostKey then stays null, and hellos are neither sent nor accepted, because Reset
            // keeps this flag.
            _keyRequested = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    DateTime t0 = DateTime.UtcNow;
                    // The volatile write publishes the finished key to the main thread. There it
                    // is read once into a local in GreetNewGuests and ReceiveGuestHello.
                    _hostKey = new Secure.HostKey();
                    Plugin.Log.LogInfo(string.Format("[LanviVan] Host key ready ({0:0} ms).", (DateTime.UtcNow - t0).TotalMilliseconds));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[LanviVan] Couldn't make a host key — moderators and per-person access are unavailable this run: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Malformed or unrecognized data lands here instead of unwinding into the caller:
        /// logged, then forgotten — the sender gets no reply.
        /// </summary>
        private static void OnEvent(EventData e)
        {
            try
            {
                switch (e.Code)
                {
                    case EventHostHello:  ReceiveHostHello(e);  break;
                    case EventGuestHello: ReceiveGuestHello(e); break;
                    case EventSealed:     ReceiveSealed(e);     break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("[LanviVan] Dropped a malformed secure-channel event {0}: {1}", e.Code, ex.Message));
            }
        }

        /// <summary>Send one event reliably to one actor, or to everyone else when
        /// <paramref name="toActor"/> is not positive.</summary>
        private static void Raise(byte code, object payload, int toActor)
        {
            // This also makes every send a no-op in singleplayer.
            if (!SemiFunc.IsMultiplayer()) return;   // falling during teardown, not an error
            try
            {
                // toActor <= 0 goes to every other player in the room.
                PhotonNetwork.RaiseEvent(code, payload,
                    toActor > 0 ? new RaiseEventOptions { TargetActors = new[] { toActor } }
                                : new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Secure channel send failed: " + ex.Message); }
        }

        /// <summary>Host: greet anyone new we haven't given a session to.</summary>
        private static void GreetNewGuests()
        {
            Secure.HostKey key = _hostKey;
            Room room = PhotonNetwork.CurrentRoom;
            if (key == null || room == null) return;

            float now = Time.time;
            int   local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

            foreach (Player p in room.Players.Values)
            {
                int a = p.ActorNumber;
                if (a == local || _sessions.ContainsKey(a)) continue;

                float next;
                if (_nextHello.TryGetValue(a, out next) && now < next) continue;

                // First five every 3 s, then every 30 s. A guest without LanviVan ignores us
                // forever; a guest with it answers the first one they hear.
                int tried;
                int n = _helloAttempts.TryGetValue(a, out tried) ? tried : 0;
                _helloAttempts[a] = n + 1;
                // n counts earlier hellos: n 0 to 4 waits 3 s, n 5 and up waits 30 s. Example for
                // an actor first seen at T: hellos at T, T+3, T+6, T+9, T+12 and T+15, then T+45,
                // T+75 and so on.
                _nextHello[a] = now + (n < 5 ? 3f : 30f);

                Raise(EventHostHello, new object[]
                {
                    Protocol, key.Modulus, key.Exponent, key.Nonce
                }, a);
            }
        }

        private static void ReceiveGuestHello(EventData e)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Secure.HostKey key = _hostKey;
            if (key == null) return;

            int sender = e.Sender;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.GetPlayer(sender) == null) return;

            float now = Time.time;
            float last;
            // The slot is stamped before the payload is checked, so even a malformed or
            // undecryptable hello uses up the sender's 2 s window. Example: hellos from one actor
            // at 10.0 s and 11.5 s: the second is dropped, and one at 12.0 s is read.
            if (_lastGuestHello.TryGetValue(sender, out last) && now - last < 2f) return;
            _lastGuestHello[sender] = now;

            object[] data = e.CustomData as object[];
            if (data == null || data.Length < 2) return;
            if (Convert.ToByte(data[0]) != Protocol) return;
            byte[] wrapped = data[1] as byte[];
            if (wrapped == null) return;

            byte[] secret = key.Unwrap(wrapped);
            if (secret == null)
            {
                Plugin.Log.LogWarning(string.Format("[LanviVan] Refused a handshake from actor {0} — it did not decrypt ", sender)
                                      + "with this host's key.");
                return;
            }

            // This must be stored before SendStatus and SendBanList below, since both look the
            // session up in _sessions and send nothing without it. A repeat handshake from the
            // same actor replaces its old session.
            _sessions[sender] = new Secure.Session(secret, sender, isHost: true, hostModulus: key.Modulus);
            // The secret is wiped only after the constructor has read it. Clearing it first would
            // hand the session zeros.
            System.Array.Clear(secret, 0, secret.Length);

            // A new session starts without moderator standing.
            _modActors.Remove(sender);
            PlayerAvatar who = AvatarForActor(sender);
            Plugin.Log.LogInfo("[LanviVan] Secure session with " + Name(who, sender)
                + " (fingerprint " + _sessions[sender].Fingerprint + ").");

            SendStatus(sender);
            SendBanList(sender);
        }

        private static void ReceiveHostHello(EventData e)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;   // we are the host; this might spoof us
            if (!IsFromHost(e)) return;   // everything below is the host talking

            object[] data = e.CustomData as object[];
            if (data == null || data.Length < 4) return;
            if (Convert.ToByte(data[0]) != Protocol) return;
            byte[] modulus = data[1] as byte[];
            byte[] exponent = data[2] as byte[];
            byte[] nonce = data[3] as byte[];
            if (modulus == null || exponent == null || nonce == null) return;

            // The host repeats its hello every few seconds for anyone who hasn't answered, so the
            // same key arriving twice is normal and costs nothing. A NEW key is a new host.
            if (_mine != null && _mineHostActor == e.Sender && SameBytes(_mineHostModulus, modulus) && SameBytes(_mineHostNonce, nonce))
                return;

            int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            // Without our own actor number no session is made. The host's next repeat hello tries
            // again.
            if (local <= 0) return;

            byte[] wrapped = Secure.SecureChannel.WrapSecret(modulus, exponent, nonce, out byte[] secret);
            if (wrapped == null)
            {
                Plugin.Log.LogWarning("[LanviVan] The host offered a key this version refuses — no secure channel.");
                return;
            }

            _mine = new Secure.Session(secret, local, isHost: false, hostModulus: modulus);
            System.Array.Clear(secret, 0, secret.Length);
            _mineHostActor = e.Sender;
            _mineHostModulus = modulus;
            _mineHostNonce = nonce;
            // Defaults until the host's status message says otherwise: no tools, no access. A
            // guest must never grant itself anything.
            _selfIsModerator = false;
            _selfHasAccess = false;

            Raise(EventGuestHello, new object[] { Protocol, wrapped }, e.Sender);
            Plugin.Log.LogInfo("[LanviVan] Secure channel to the host (fingerprint " + _mine.Fingerprint + ").");
        }

        /// <summary>
        /// One sealed message to one participant. The host only sends to actors it has a session
        /// with; a guest only sends to the host its session belongs to.
        /// </summary>
        private static void SendSealed(int actor, byte[] plaintext)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Secure.Session s;
                if (_sessions.TryGetValue(actor, out s))
                    Raise(EventSealed, s.Seal(plaintext), actor);
            }
            else if (_mine != null && StillSameHost())
            {
                // A guest always seals to its host, whatever actor was passed in.
                Raise(EventSealed, _mine.Seal(plaintext), _mineHostActor);
            }
        }

        /// <summary>Open a sealed message if it comes from a real session and the real host.</summary>
        private static void ReceiveSealed(EventData e)
        {
            byte[] data = e.CustomData as byte[];
            if (data == null) return;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Secure.Session s;
                // Frames from actors without a session are dropped with no log line, unlike frames
                // that fail authentication.
                if (!_sessions.TryGetValue(e.Sender, out s)) return;
                byte[] plain;
                if (!s.TryOpen(data, out plain))
                {
                    Plugin.Log.LogWarning("[LanviVan] Refused a message from " + Name(AvatarForActor(e.Sender), e.Sender)
                        + " that failed authentication.");
                    return;
                }
                HostHandle(e.Sender, new Secure.MessageReader(plain));
            }
            else
            {
                // Both the stored host actor and the room's current master must be the sender.
                // After a host change the frame is dropped before any decryption.
                if (_mine == null || e.Sender != _mineHostActor || !IsFromHost(e)) return;
                byte[] plain;
                if (!_mine.TryOpen(data, out plain))
                {
                    Plugin.Log.LogWarning("[LanviVan] Refused a host message that failed authentication.");
                    return;
                }
                GuestHandle(new Secure.MessageReader(plain));
            }
        }

        // ---------------------------------------------------------------------------
        // Messages. The inner type byte names the message inside the sealed envelope.
        // ---------------------------------------------------------------------------

        /// <summary>Guest: the host's view of my LanviVan status.</summary>
        private static void GuestHandle(Secure.MessageReader r)
        {
            switch ((Msg)r.Type)
            {
                case Msg.Status:
                    bool wasAccess = _selfHasAccess;
                    bool wasMod = _selfIsModerator;
                    bool newAccess = r.Bool();
                    bool newMod = r.Bool();
                    // The first status after a handshake is compared against the false defaults,
                    // so an allowed guest is notified once that access was granted.
                    if (newAccess != wasAccess)
                        DevActions.Notify(newAccess ? "The host has allowed your LanviVan's shared features."
                                                    : "The host has blocked your LanviVan's shared features. Local visuals still work.");
                    if (newMod != wasMod)
                        DevActions.Notify(newMod ? "The host has made you a moderator."
                                                 : "You are no longer a moderator.");
                    _selfHasAccess = newAccess;
                    _selfIsModerator = newMod;
                    break;

                case Msg.BanList:
                    // Merged into the local list, never replacing it.
                    if (Plugin.ShareBanList.Value)
                    {
                        // The count is capped at 5000 to match SendBanList, and a negative count
                        // reads nothing. With ShareBanList off, the payload is left unread.
                        int n = Math.Min(r.Int(), 5000);
                        int took = 0;
                        for (int i = 0; i < n; i++)
                        {
                            string id = r.Text();
                            string nm = r.Text();
                            if (BanManager.Remember(id, nm)) took++;
                        }
                        if (took > 0)
                            Plugin.Log.LogInfo(string.Format("[LanviVan] Took {0} ban(s) from the host's list.", took));
                    }
                    break;

                case Msg.Notice:
                    string english;
                    object[] values;
                    ReadNotice(r, out english, out values);
                    // A notice with no values is shown as it arrived. Otherwise the English key is
                    // formatted with the received values.
                    if (values.Length == 0) DevActions.Notify(english);
                    else DevActions.NotifyF(english, values);
                    break;

                // Shared host tools have their own module (Relay).
                case Msg.Mirror:
                case Msg.Settings:
                    Relay.GuestReceive((Msg)r.Type, r);
                    break;
            }
        }

        /// <summary>Host: a guest's request.</summary>
        private static void HostHandle(int fromActor, Secure.MessageReader r)
        {
            Msg msg = (Msg)r.Type;

            // Shared host tools: routed to their own module (and host-gated there too).
            if (msg == Msg.Invoke || msg == Msg.Watch || msg == Msg.SetConfig)
            {
                Relay.HostReceive(fromActor, msg, r);
                return;
            }
            // Any other type from a guest, such as Status or BanList, is ignored.
            if (msg != Msg.Request) return;

            // Only the act byte is read before the permission check. Target and Steam ID are read
            // only for allowed requests.
            Act   act         = (Act)r.Byte();

            // Kick / Ban / Unban are moderator-only; other acts are open to guests with access.
            bool riskyAct = act == Act.Kick || act == Act.Ban || act == Act.Unban;
            // Moderator standing is keyed by actor number and is removed on every new handshake,
            // so a guest that handshakes again must be appointed again. AccessForActor also needs
            // a live avatar.
            bool allowed  = _modActors.Contains(fromActor) || (!riskyAct && AccessForActor(fromActor));
            if (!allowed)
            {
                Plugin.Log.LogWarning(string.Format("[LanviVan] Ignored a {0} from {1} ", act, Name(AvatarForActor(fromActor), fromActor))
                                      + "— not allowed.");
                SendNotice(fromActor, riskyAct ? "Only moderators can kick or ban."
                                               : "You are not a moderator here.");
                return;
            }

            int   target      = r.Int();
            string steamId    = r.Text();

            Perform(act, target, steamId, fromActor);
        }

        private static void SendStatus(int actor)
        {
            if (actor <= 0 || !_sessions.ContainsKey(actor)) return;
            PlayerAvatar p = AvatarForActor(actor);
            // Without a live avatar the Steam-ID list can't be read, so the default applies.
            bool access = p != null ? AccessFor(p) : !Plugin.LockOtherPlayers.Value;
            SendSealed(actor, new Secure.MessageWriter((byte)Msg.Status)
                .Bool(access)
                .Bool(_modActors.Contains(actor))
                .ToArray());
        }

        /// <summary>Host → one guest: a plain notice.</summary>
        internal static void SendNotice(int actor, string text)
        {
            if (actor <= 0) return;
            SendSealed(actor, new Secure.MessageWriter((byte)Msg.Notice).Text(Clip(text)).ToArray());
        }

        /// <summary>Host → one guest: a notice with format values.
        /// The English sentence travels next to the formatted result; a reader that stops after
        /// the first text shows the formatted result unchanged.</summary>
        internal static void SendNoticeF(int actor, string english, params object[] args)
        {
            if (actor <= 0) return;
            SendSealed(actor, NoticeBytes(english, args));
        }

        private const int MaxNoticeValues = 8;

        /// <summary>A notice carrying the formatted English text, the English key and up to
        /// <see cref="MaxNoticeValues"/> values.</summary>
        internal static byte[] NoticeBytes(string english, object[] args)
        {
            args = args ?? new object[0];
            // With more than 8 arguments, only the first 8 travel as values, while the formatted
            // text is built from all of them.
            int n = Math.Min(args.Length, MaxNoticeValues);
            // Layout: formatted text, English key, value count, values. Example: "Done: {0} on
            // {1}." with "Kick" and "Bob" writes the formatted line, the key, 2, "Kick", "Bob".
            var w = new Secure.MessageWriter((byte)Msg.Notice).Text(Clip(Loc.English(english, args))).Text(Clip(english)).Int(n);
            for (var i = 0; i < n; i++) w.Text(Clip(Convert.ToString(args[i], CultureInfo.InvariantCulture)));
            return w.ToArray();
        }

        internal static bool ReadNotice(Secure.MessageReader r, out string english, out object[] values)
        {
            english = r.Text();
            values = new object[0];
            // A plain notice from SendNotice carries only one text and ends here, shown as is.
            if (r.AtEnd) return true;
            string key = r.Text();
            int n = r.Int();
            // A count outside 0 to 8 keeps the first, already formatted text and no values.
            if (n < 0 || n > MaxNoticeValues) return true;
            var v = new object[n];
            for (var i = 0; i < n; i++) v[i] = r.Text();
            english = key;
            values = v;
            return true;
        }

        internal static string NoticeLine(byte[] bytes)
        {
            string english; object[] values;
            ReadNotice(new Secure.MessageReader(bytes), out english, out values);
            // Text with no values goes through Loc.T, and text with values through Loc.F.
            return values.Length > 0 ? Loc.F(english, values) : Loc.T(english);
        }

        /// <summary>Host → one secure guest: the whole ban list, up to 5000 entries.</summary>
        private static void SendBanList(int actor)
        {
            // 5000 matches the guest's read cap in GuestHandle.
            var bans = BanManager.Bans.Take(5000).ToList();
            var w = new Secure.MessageWriter((byte)Msg.BanList).Int(bans.Count);
            foreach (var kv in bans) w.Text(Clip(kv.Key)).Text(Clip(kv.Value));
            SendSealed(actor, w.ToArray());
        }

        /// <summary>Guest: send plaintext to the host, sealing on the way.</summary>
        internal static void SendToHost(byte[] plaintext)
        {
            if (_mine != null && StillSameHost()) SendSealed(_mineHostActor, plaintext);
        }

        internal static void SendToGuest(int actor, byte[] plaintext)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && _sessions.ContainsKey(actor))
                SendSealed(actor, plaintext);
        }

        /// <summary>Host-side access lookup by actor (for <see cref="Relay"/> gating).</summary>
        internal static bool AccessForActor(int actor)
        {
            if (!_sessions.ContainsKey(actor)) return false;
            PlayerAvatar p = AvatarForActor(actor);
            // This requires both a session and a live avatar. An actor whose avatar isn't found is
            // refused.
            return p != null && AccessFor(p);
        }

        /// <summary>Clips strings to 256 characters so every message stays small on the wire.</summary>
        private static string Clip(string s)
        {
            // Null and empty both become "". Example: a 300-character name is sent as its first
            // 256 characters.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= 256 ? s : s.Substring(0, 256);
        }

        // ---------------------------------------------------------------------------
        // Moderator appointments
        // ---------------------------------------------------------------------------

        public static void Toggle(PlayerAvatar target)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                DevActions.Notify("Only the host appoints moderators.");
                return;
            }

            int    actor = ActorOf(target);
            // A null target gives actor -1 and returns here, before target.isLocal is read.
            if (actor <= 0 || target.isLocal) return;

            // Appointment needs a session, since moderator requests only travel over the sealed
            // channel.
            if (!_sessions.ContainsKey(actor))
            {
                DevActions.NotifyF("{0} doesn't have LanviVan. They can't moderate.", SemiFunc.PlayerGetName(target));
                return;
            }

            if (_modActors.Contains(actor))
            {
                _modActors.Remove(actor);
                DevActions.NotifyF("{0} is no longer a moderator.", SemiFunc.PlayerGetName(target));
            }
            else
            {
                _modActors.Add(actor);
                string steamId = SemiFunc.PlayerGetSteamID(target);
                // This is never removed on un-appointment. Only Reset clears it.
                if (!string.IsNullOrEmpty(steamId)) _wasModerator.Add(steamId);
                DevActions.NotifyF("{0} is now a moderator.", SemiFunc.PlayerGetName(target));
            }

            Plugin.Log.LogInfo("[LanviVan] Moderators: "
                + string.Join(", ", _modActors.Select(a => Name(AvatarForActor(a), a)).ToArray()));

            SendStatus(actor);
        }

        public static void ClearAll()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The list is copied before clearing, so each former moderator still gets a status
            // saying it no longer moderates.
            var actors = _modActors.ToList();
            _modActors.Clear();
            foreach (int a in actors) SendStatus(a);   // one message per actor, not per room
        }

        public static void BroadcastBanList()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (int a in _sessions.Keys.ToList()) SendBanList(a);
        }

        // ---------------------------------------------------------------------------
        // Requests
        // ---------------------------------------------------------------------------

        public static void Request(Act act, PlayerAvatar target)
        {
            if (target == null) return;
            Request(act, ActorOf(target), SemiFunc.PlayerGetSteamID(target));
        }

        public static void Request(Act act, int targetActor, string targetSteamId)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // byActor -1 marks a host act. Replies go to the local notice, and the
                // moderator-protection check is skipped.
                Perform(act, targetActor, targetSteamId, -1);
                return;
            }

            // Kick / Ban / Unban stay moderator-only; a guest with shared LanviVan features may
            // ask for the other acts.
            bool riskyAct = act == Act.Kick || act == Act.Ban || act == Act.Unban;
            // The host repeats this check in HostHandle, so a request that passes here can still
            // be refused there.
            bool allowed = _mine != null && StillSameHost() && (_selfIsModerator || (!riskyAct && SelfHasAccess));
            if (!allowed)
            {
                // The kick/ban wording shows only to a guest that has access. Every other refusal
                // gets the generic line.
                DevActions.Notify(riskyAct && SelfHasAccess
                    ? "Only moderators can kick or ban."
                    : "You are not a moderator here.");
                return;
            }

            SendSealed(_mineHostActor,
                new Secure.MessageWriter((byte)Msg.Request)
                    .Byte((byte)act)
                    .Int(targetActor)
                    .Text(Clip(targetSteamId))
                    .ToArray());
            DevActions.Notify("Asked the host…");
        }

        /// <summary>
        /// Host only. Performs an act for the host itself (<paramref name="byActor"/> &lt;= 0) or
        /// for a guest's request, checked against the live target.
        /// </summary>
        private static void Perform(Act act, int targetActor, string targetSteamId, int byActor)
        {
            bool   fromHost = byActor <= 0;
            string who      = fromHost ? "the host" : Name(AvatarForActor(byActor), byActor);

            PlayerAvatar target = targetActor > 0 ? AvatarForActor(targetActor) : null;

            // Checked against the LIVE target, not the raw arguments.
            if (!fromHost && act == Act.GodOff && target != null
                && (target.isLocal || IsHost(target)))
            {
                Reply(byActor, "You can't take the host's godmode away."); return;
            }

            // Nobody can kick or ban the host. A moderator must not be able to remove another
            // moderator; that check applies only to requests that arrive on the wire.
            if (act == Act.Kick || act == Act.Ban)
            {
                if (target == null)
                {
                    Reply(byActor, "They've already left."); return;
                }
                if (target.isLocal || IsHost(target))
                {
                    Plugin.Log.LogWarning("[LanviVan] " + who + " tried to remove the host — refused.");
                    Reply(byActor, "Nobody can remove the host."); return;
                }
                // Host acts skip this check, so the host can kick or ban a moderator.
                if (!fromHost && _modActors.Contains(targetActor))
                {
                    Plugin.Log.LogWarning("[LanviVan] " + who + " tried to remove another moderator — refused.");
                    Reply(byActor, "Moderators can't remove other moderators."); return;
                }
            }

            switch (act)
            {
                case Act.Kick: BanManager.Kick(target);               break;
                // The new list goes to every session at once. Guests with ShareBanList on merge it
                // into their own.
                case Act.Ban:  BanManager.Ban(target);  BroadcastBanList(); break;   // everyone drops them now
                case Act.Unban:
                    // Unban carries a SteamID, not an actor: there's nobody online to ban with.
                    if (string.IsNullOrEmpty(targetSteamId)) return;
                    BanManager.Unban(targetSteamId);    BroadcastBanList(); break;

                case Act.GodOn:  if (target != null) DevActions.SetPlayerGod(target, true); else { Reply(byActor, "They've already left."); return; } break;
                case Act.GodOff: if (target != null) DevActions.SetPlayerGod(target, false); else { Reply(byActor, "They've already left."); return; } break;
                case Act.Heal:   if (target != null) DevActions.HealPlayer(target); else { Reply(byActor, "They've already left."); return; } break;
                case Act.Revive: if (target != null) DevActions.RevivePlayer(target); else { Reply(byActor, "They've already left."); return; } break;

                // The joke tools, exposed to moderators. They call the same toggles as the host's
                // own controls.
                case Act.NoTumble:    if (target != null) PlayerPunish.ToggleNoTumble(target);   else { Reply(byActor, "They've already left."); return; } break;
                case Act.ForceCrouch: if (target != null) PlayerPunish.ToggleForceCrouch(target); else { Reply(byActor, "They've already left."); return; } break;
                case Act.NoCrouch:    if (target != null) PlayerPunish.ToggleBlockCrouch(target); else { Reply(byActor, "They've already left."); return; } break;
                case Act.KillLoop:    if (target != null) PlayerPunish.ToggleLoop(target);        else { Reply(byActor, "They've already left."); return; } break;
                case Act.Kill:        if (target != null) PlayerPunish.Kill(target);              else { Reply(byActor, "They've already left."); return; } break;

                // Toggles, not setters: a second request undoes the first.
                case Act.Fly:    if (target != null) FlightController.SetForPlayer(target, !FlightController.HasFlight(target),  FlightController.HasNoclip(target)); else { Reply(byActor, "They've already left."); return; } break;
                case Act.Noclip: if (target != null) FlightController.SetForPlayer(target,  FlightController.HasFlight(target), !FlightController.HasNoclip(target)); else { Reply(byActor, "They've already left."); return; } break;
                case Act.Sprint:  if (target != null) DevActions.ToggleInfiniteSprint(target);    else { Reply(byActor, "They've already left."); return; } break;
                case Act.Battery: if (target != null) DevActions.ToggleInfiniteItemEnergy(target); else { Reply(byActor, "They've already left."); return; } break;

                default: Reply(byActor, "They've already left."); return;
            }

            // With no live avatar, the Steam ID is logged and replied as the name.
            string targetName = target != null ? SemiFunc.PlayerGetName(target) : targetSteamId;
            // This must run after the switch, because it reads the state the toggle just produced.
            // Example: Fly on a player without flight gives " — now ON".
            string stateAfter = StateAfter(act, target);
            Plugin.Log.LogInfo(string.Format("[LanviVan] {0}: {1} on {2}{3}.", who, act, targetName, stateAfter));
            // StateAfter returns one of the two constants or "", and string == compares by value.
            // Kick, Ban, Heal and other acts that don't toggle get the plain template.
            string doneTemplate = stateAfter == StateOn ? Loc.N("Done: {0} on {1}, now ON.")
                                : stateAfter == StateOff ? Loc.N("Done: {0} on {1}, now OFF.")
                                : Loc.N("Done: {0} on {1}.");
            ReplyF(byActor, doneTemplate, act.ToString(), targetName);
        }

        private const string StateOn  = " — now ON";
        private const string StateOff = " — now OFF";

        /// <summary>After the toggle, did it turn ON or OFF? "" for acts that don't toggle.</summary>
        private static string StateAfter(Act act, PlayerAvatar target)
        {
            if (target == null) return "";
            bool? on = null;
            switch (act)
            {
                case Act.NoTumble:    on = PlayerPunish.IsTumbleBlocked(target); break;
                case Act.ForceCrouch: on = PlayerPunish.IsForcedCrouch(target);  break;
                case Act.NoCrouch:    on = PlayerPunish.IsCrouchBlocked(target); break;
                case Act.KillLoop:    on = PlayerPunish.IsLooping(target);       break;
                case Act.Fly:    on = FlightController.HasFlight(target);    break;
                case Act.Noclip: on = FlightController.HasNoclip(target);    break;
                case Act.Sprint:  on = DevActions.HasInfiniteSprint(target);     break;
                case Act.Battery: on = DevActions.HasInfiniteEnergy(target); break;
            }
            return on.HasValue ? (on.Value ? StateOn : StateOff) : "";
        }

        /// <summary>Host acts notify locally; requests answer the requester, whoever they are.</summary>
        private static void Reply(int byActor, string text)
        {
            if (byActor > 0) SendNotice(byActor, text);
            else DevActions.Notify(text);
        }

        private static void ReplyF(int byActor, string english, params object[] args)
        {
            if (byActor > 0) SendNoticeF(byActor, english, args);
            else DevActions.NotifyF(english, args);
        }

        internal static int ActorOf(PlayerAvatar p)
        {
            PhotonView v = p != null ? p.photonView : null;
            // Returns -1 for a null avatar or one without a view or owner. Callers treat any value
            // <= 0 as no actor.
            if (v == null || v.Owner == null) return -1;
            return v.Owner.ActorNumber;
        }

        internal static PlayerAvatar AvatarForActor(int actor)
        {
            if (actor <= 0) return null;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null && ActorOf(p) == actor) return p;
            return null;
        }

        private static string Name(PlayerAvatar p, int actor)
        {
            return p != null ? SemiFunc.PlayerGetName(p) : string.Format("actor {0}", actor);
        }

        private static bool IsFromHost(EventData e)
        {
            Room room = PhotonNetwork.CurrentRoom;
            // The sender must be the room's current master, not just an actor that greeted before.
            return room != null && room.MasterClientId == e.Sender;
        }

        private static bool StillSameHost()
        {
            Room room = PhotonNetwork.CurrentRoom;
            return room != null && room.MasterClientId == _mineHostActor;
        }

        private static bool IsHost(PlayerAvatar p)
        {
            PhotonView v = p != null ? p.photonView : null;
            return v != null && v.Owner != null && v.Owner.IsMasterClient;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Lengths are compared first, since ConstantTimeEquals is given a.Length for both
            // arrays. Null on either side counts as different.
            return a != null && b != null && a.Length == b.Length
                && Secure.SecureChannel.ConstantTimeEquals(a, 0, b, 0, a.Length);
        }

        /// <summary>
        /// Host: prune sessions and moderator bookkeeping of actors no longer in the room, then
        /// greet new guests. Guest: notice the host changed seats and forget the old session.
        /// </summary>
        public static void Tick()
        {
            if (!SemiFunc.IsMultiplayer()) return;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;

            if (!PhotonNetwork.IsMasterClient)
            {
                // Dropping _mine also sets access and moderator back to false.
                if (_mine != null && !StillSameHost())
                {
                    ForgetGuestSide();
                    Plugin.Log.LogInfo("[LanviVan] The host changed — secure channel closed.");
                }
                return;
            }

            foreach (int actor in _sessions.Keys.ToList())
                if (room.GetPlayer(actor) == null) { _sessions.Remove(actor); _modActors.Remove(actor); }
            foreach (int actor in _nextHello.Keys.ToList())
                if (room.GetPlayer(actor) == null) { _nextHello.Remove(actor); _helloAttempts.Remove(actor); _lastGuestHello.Remove(actor); }

            GreetNewGuests();
        }

        /// <summary>
        /// Clears sessions and moderators once we are no longer in a room.
        /// </summary>
        public static void ForgetIfLeftLobby()
        {
            if (PhotonNetwork.InRoom) return;
            // Nothing to clear means no Reset and no log line, so calling this again outside a
            // room does nothing.
            if (_sessions.Count == 0 && _mine == null && _modActors.Count == 0) return;
            Reset();
            Plugin.Log.LogInfo("[LanviVan] Left the lobby — secure sessions and moderators cleared.");
        }

        /// <summary>
        /// Forgets every session, moderator and greeting record, on both sides.
        /// </summary>
        public static void Reset()
        {
            Relay.Reset();
            HostTakeoverGuard.Reset();
            _sessions.Clear();
            _modActors.Clear();
            // Past appointments are forgotten too, so WasModerator reads false for everyone
            // afterwards.
            _wasModerator.Clear();
            // Keep _hostKey: it's per-process, and regenerating it would mean another RSA keygen.
            _nextHello.Clear();
            _helloAttempts.Clear();
            _lastGuestHello.Clear();
            ForgetGuestSide();
        }

        private static void ForgetGuestSide()
        {
            _mine = null;
            _mineHostActor = -1;
            _mineHostModulus = null;
            _mineHostNonce = null;
            _selfIsModerator = false;
            _selfHasAccess = false;
        }

        /// <summary>
        /// These values travel as one byte in Request messages, so both ends must use the same
        /// numbers.
        /// </summary>
        internal enum Act : byte
        {
            Kick = 0,
            Ban = 1,
            Unban = 2,
            GodOn = 3,
            GodOff = 4,
            Heal = 5,
            Revive = 6,
            NoTumble = 7,
            ForceCrouch = 8,
            NoCrouch = 9,
            KillLoop = 10,
            Kill = 11,
            Fly = 12,
            Noclip = 13,
            Sprint = 14,
            Battery = 15,
        }

        /// <summary>
        /// This is the type byte at the start of every sealed plaintext. Mirror, Settings, Invoke,
        /// Watch and SetConfig are routed to Relay.
        /// </summary>
        internal enum Msg : byte
        {
            Status = 1,
            BanList = 2,
            Notice = 3,
            Mirror = 4,
            Settings = 5,
            Request = 10,
            Invoke = 11,
            Watch = 12,
            SetConfig = 13,
        }
    }
}
