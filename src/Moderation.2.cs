/*
 * Runs LanviVan's moderation over Photon events. The host sends each guest its public key, the
 * guest answers with a secret wrapped under that key, and from then on every request, status,
 * notice and ban list travels as a sealed frame that only that pair's Session can open. OnEvent
 * sends the three event codes to the receive methods. Tick, which must be called regularly, keeps
 * the host side current by pruning players who left and re-sending key hellos, and on a guest it
 * drops the channel when the master client changes. Guest requests pass a permission check in
 * HostHandle, after which Perform applies them on the host and answers with a notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LanviVan.Secure;
using UnityEngine;

namespace LanviVan
{
    // Moderators, who answers to whom – and the network messages that move it.
    //
    // Every moderation message travels inside an authenticated, encrypted
    // session (LanviVan.Secure). The host's public key goes to each guest,
    // and each guest answers with a secret wrapped under it.
    //
    // Consequences, which this file relies on:
    //   * Without a session with the host nobody can become a moderator.
    //   * Everything from a peer is attributed to that peer's own
    //     authenticated session.
    //   * A message failing authentication is dropped.
    //
    // Every decision is made by exactly one process: the MasterClient
    // (host) decides, then tells the target.
    internal static class Moderation
    {
        // Photon event codes.
        private const byte EventHostHello = 191;   // host → each guest: host key
        private const byte EventGuestHello = 192;  // guest → host: wrapped secret
        private const byte EventSealed = 193;      // someone → someone: one authenticated message

        /// <summary>
        /// Sent as the first element of both hellos and compared on receipt; a hello carrying any
        /// other value is ignored, so host and guest must agree on it.
        /// </summary>
        private const byte Protocol = 1;

        // ── State ─────────────────────────────────────────────────────────
        private static bool _hooked;

        // The host's identity – computed once, then only read.
        private static volatile HostKey _hostKey;
        /// <summary>
        /// Set before the worker is queued, so EnsureHostKey queues at most one key build per run,
        /// even if that build throws and _hostKey stays null.
        /// </summary>
        private static bool _keyRequested;

        // Host side: one session per guest that has answered, keyed by actor.
        private static readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Actors holding moderator rights on the host. An actor is removed when its session is
        /// replaced or it leaves the room, so rights never carry over to a new session.
        /// </summary>
        private static readonly HashSet<int> _modActors = new HashSet<int>(); // session-only
        // Steam ids ever made a moderator in this lobby.
        private static readonly HashSet<string> _wasModerator = new HashSet<string>();
        /// <summary>
        /// Time.time at which the host may send the next key hello to each actor. Together with
        /// _helloAttempts it spaces hellos 3 s apart for the first five sends and 30 s apart after
        /// that.
        /// </summary>
        private static readonly Dictionary<int, float> _nextHello = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> _helloAttempts = new Dictionary<int, int>();
        /// <summary>
        /// Time of the last guest hello accepted from each actor; ReceiveGuestHello uses it to drop
        /// answers that arrive less than two seconds apart.
        /// </summary>
        private static readonly Dictionary<int, float> _lastGuestHello = new Dictionary<int, float>();

        // Guest side: the one channel trusted – the one to the master client.
        private static Session _mine;
        /// <summary>
        /// Actor number of the master client the guest session was made with, or -1 when there is
        /// none. StillSameHost compares it with the room's current master client to decide whether
        /// _mine still counts.
        /// </summary>
        private static int _mineHostActor = -1;
        /// <summary>
        /// Modulus and nonce of the host hello already answered; a repeated hello carrying the same
        /// pair is ignored so the running session isn't replaced.
        /// </summary>
        private static byte[] _mineHostModulus;
        private static byte[] _mineHostNonce;
        /// <summary>
        /// What the host's last Status message said about this guest. Both are reset to false
        /// whenever a guest session is made or forgotten.
        /// </summary>
        private static bool _selfIsModerator;
        private static bool _selfHasAccess;

        // ── Logic ─────────────────────────────────────────────────────────
        // True on the host's machine (solo or MasterClient), and on a guest the
        // host has actually made a moderator.
        public static bool CanModerate =>
            Plugin.Ready && (SemiFunc.IsMasterClientOrSingleplayer() || (_selfIsModerator && _mine != null));

        /// <summary>
        /// Null until a host hello has been answered; only ReceiveHostHello sets _mine.
        /// </summary>
        public static string SelfFingerprint => _mine?.Fingerprint;

        /// <summary>
        /// Filled only by Toggle, which returns early unless it runs on the host.
        /// </summary>
        public static int ModeratorCount => _modActors.Count;

        /// <summary>
        /// A live view of the host's session keys, not a copy; enumerating it while sessions are
        /// added or removed throws.
        /// </summary>
        internal static IEnumerable<int> SessionActors => _sessions.Keys;

        public static int SecureGuestCount => _sessions.Count;

        /// <summary>
        /// On the host the answer comes from _modActors by the avatar's actor number. A guest only
        /// knows its own status, so any other avatar reads false there.
        /// </summary>
        public static bool IsModerator(PlayerAvatar p)
        {
            if (p == null) return false;
            if (SemiFunc.IsMasterClientOrSingleplayer()) return _modActors.Contains(ActorOf(p));
            // On a guest we can only know our OWN state, from the host.
            return p.isLocal && _selfIsModerator && _mine != null;
        }

        // Whether this player has an authenticated session with us (host side).
        public static bool HasLanviVan(PlayerAvatar p)
        {
            if (p == null) return false;
            // ActorOf gives -1 for an avatar with no owning view, so such an avatar reports no
            // session.
            int actor = ActorOf(p);
            return _sessions.ContainsKey(actor);
        }

        // A human-checkable fingerprint of a player's session, or null if they
        // don't have one.
        public static string FingerprintFor(PlayerAvatar p)
        {
            if (p == null) return null;
            int actor = ActorOf(p);
            return _sessions.TryGetValue(actor, out Session s) ? s.Fingerprint : null;
        }

        // Ever made a moderator in this lobby? The Steam id outlives a rejoin,
        // so it is what's checked.
        public static bool WasModerator(PlayerAvatar p)
        {
            // A missing or empty Steam id never counts as a former moderator, which matches Toggle
            // recording only non-empty ids.
            string sid = SemiFunc.PlayerGetSteamID(p);
            return !string.IsNullOrEmpty(sid) && _wasModerator.Contains(sid);
        }

        // Two present players sharing a Steam id. Unreachable in a real game
        // (Steam won't let one account hold two sessions); a non-zero count is
        // evidence someone is forging an id.
        public static bool SteamIdClash(PlayerAvatar p)
        {
            string sid = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(sid)) return false;
            // Counts every present avatar with this id, the player itself included, so one match
            // is the normal case and only two or more report a clash.
            int n = 0;
            foreach (var q in SemiFunc.PlayerGetAll())
                if (q != null && SemiFunc.PlayerGetSteamID(q) == sid) n++;
            return n > 1;
        }

        // Per Steam id, which survives leaving and rejoining: does this person's
        // LanviVan take part in the shared features?
        // Default for someone new is allowed unless LockOtherPlayers is on.
        public static bool AccessFor(PlayerAvatar p)
        {
            string sid = SemiFunc.PlayerGetSteamID(p);
            // The host's explicit choice for this Steam id wins. A player without an entry, or
            // without a Steam id at all, falls back to the global lock setting.
            if (!string.IsNullOrEmpty(sid) && AccessList().TryGetValue(sid, out bool a)) return a;
            return !Plugin.LockOtherPlayers.Value;
        }

        // Kept in Plugin.GuestAccessList as "steamid:1|steamid:0".
        private static Dictionary<string, bool> AccessList()
        {
            // Rebuilt from the config string on every call, so an edit to the setting takes effect
            // at once and no parsed copy is cached.
            var map = new Dictionary<string, bool>();
            foreach (string row in (Plugin.GuestAccessList.Value ?? "").Split('|'))
            {
                int colon = row.IndexOf(':');
                // colon > 0 skips rows with no colon or with nothing before it. For "abc:1" the id
                // is "abc" and the value "1" means allowed; any other value means blocked. A later
                // row for the same id overwrites an earlier one.
                if (colon > 0)
                {
                    string sid = row.Substring(0, colon).Trim(), v = row.Substring(colon + 1).Trim();
                    if (sid.Length > 0) map[sid] = v == "1";
                }
            }
            return map;
        }

        private static void SaveAccessList(Dictionary<string, bool> map)
        {
            // Writes the whole map back in the same "id:1|id:0" form that AccessList parses, in
            // the dictionary's enumeration order.
            Plugin.GuestAccessList.Value =
                string.Join("|", map.Select(kv => kv.Key + ":" + (kv.Value ? "1" : "0")));
        }

        public static void ToggleAccess(PlayerAvatar p)
        {
            // Only the host may flip access, and never for its own local avatar.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || p == null || p.isLocal) return;
            string sid = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(sid)) return;
            // The new value is the opposite of the effective one. For example, with no entry and
            // LockOtherPlayers off, the player counts as allowed, so the first toggle writes
            // "sid:0" and blocks them.
            bool allowed = !AccessFor(p);
            var map = AccessList();
            map[sid] = allowed;
            SaveAccessList(map);
            DevActions.Notify(SemiFunc.PlayerGetName(p) +
                              ": LanviVan shared features " + (allowed ? "allowed." : "blocked."));
            // Tells the guest its new access at once. SendStatus does nothing when they have no
            // session yet; ReceiveGuestHello sends the status once a session exists.
            SendStatus(ActorOf(p));
        }

        // Subscribe once. The key is made on a thread, so the game doesn't
        // stall while it is computed.
        public static void Hook()
        {
            // The guard keeps repeated calls from subscribing OnEvent to EventReceived twice,
            // which would handle every event twice.
            if (_hooked) return;
            _hooked = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            EnsureHostKey();
            Plugin.Log.LogInfo("[LanviVan] Secure moderation channel open.");
        }

        private static void EnsureHostKey()
        {
            if (_keyRequested) return;
            _keyRequested = true;
            // The key is published through the volatile _hostKey only after it is fully built.
            // Readers copy it to a local and treat null as not ready, so greeting and unwrapping
            // wait until then.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    DateTime t0 = DateTime.UtcNow;
                    _hostKey = new HostKey();
                    Plugin.Log.LogInfo($"[LanviVan] Host key ready ({(DateTime.UtcNow - t0).TotalMilliseconds:0} ms).");
                }
                catch (Exception ex)
                {
                    // On failure _hostKey stays null while _keyRequested stays true, so no second
                    // build is attempted this run and GreetNewGuests sends nothing.
                    Plugin.Log.LogError("[LanviVan] Couldn't make a host key — moderators and per-person access are unavailable this run: " + ex.Message);
                }
            });
        }

        private static void OnEvent(EventData e)
        {
            try
            {
                // Codes other than these three fall through untouched. An exception thrown while
                // parsing a payload is caught below, so a bad event is logged and dropped instead
                // of escaping into Photon's event dispatch.
                switch (e.Code)
                {
                    case EventHostHello: ReceiveHostHello(e); break;
                    case EventGuestHello: ReceiveGuestHello(e); break;
                    case EventSealed: ReceiveSealed(e); break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[LanviVan] Dropped a malformed secure-channel event {e.Code}: {ex.Message}");
            }
        }

        // To one specific actor, or to the MasterClient when none is given.
        private static void Raise(byte code, object payload, int toActor)
        {
            if (!SemiFunc.IsMultiplayer()) return;
            try
            {
                // A positive actor gets a targeted event. Zero or a negative value sends to
                // whoever is master client at that moment, not to a remembered actor.
                var o = toActor > 0
                    ? new RaiseEventOptions { TargetActors = new[] { toActor } }
                    : new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                // Reliable delivery, so Photon resends lost handshakes and sealed frames instead
                // of dropping them.
                PhotonNetwork.RaiseEvent(code, payload, o, SendOptions.SendReliable);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Secure channel send failed: " + ex.Message); }
        }

        // ── Host: key → guests → their keys → authenticated use ──────────
        // Only guests without a session yet, with bounded retries.
        private static void GreetNewGuests()
        {
            // Copied once so the whole pass uses one key even if the worker publishes it mid-loop;
            // null means no key yet, so nothing is sent.
            var key = _hostKey;
            var room = PhotonNetwork.CurrentRoom;
            if (key == null || room == null) return;

            float now = Time.time;
            int mine = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            foreach (var p in room.Players.Values)
            {
                int a = p.ActorNumber;
                // Skips ourselves and anyone already in session, so a guest stops being greeted as
                // soon as its answer is accepted.
                if (a == mine || _sessions.ContainsKey(a)) continue;
                if (_nextHello.TryGetValue(a, out float due) && now < due) continue;

                // The delay is chosen from the count before this send. Sends one to five are each
                // followed by a 3 s wait, and the sixth and later ones by 30 s. The count only
                // resets when Tick sees the actor gone from the room.
                int attempts = _helloAttempts.TryGetValue(a, out int n) ? n : 0;
                _helloAttempts[a] = attempts + 1;
                _nextHello[a] = now + (attempts < 5 ? 3f : 30f);

                // Payload order is protocol, modulus, exponent, nonce; ReceiveHostHello reads
                // exactly these four slots.
                Raise(EventHostHello,
                    new object[] { Protocol, key.Modulus, key.Exponent, key.Nonce }, a);
            }
        }

        private static void ReceiveGuestHello(EventData e)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var key = _hostKey;
            if (key == null) return;

            // The sender as reported by Photon, not a value from the payload, so the session is
            // bound to the actor who sent the event.
            int actor = e.Sender;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.GetPlayer(actor, false) == null) return; // not in the room

            // At most one answer every two seconds from each guest.
            float now = Time.time;
            // The slot is checked and stamped before any parsing, so even a malformed answer uses
            // up that actor's two-second window.
            if (_lastGuestHello.TryGetValue(actor, out float last) && now - last < 2f) return;
            _lastGuestHello[actor] = now;

            if (!(e.CustomData is object[] d) || d.Length < 2) return;
            // Convert.ToByte accepts any numeric type. A value it cannot convert throws, and
            // OnEvent logs and drops the event.
            if (Convert.ToByte(d[0]) != Protocol || !(d[1] is byte[] wrapped)) return;

            // Unwrap returns null when the blob cannot be opened with this host's key; only in
            // that case is the actor refused.
            byte[] agreed = key.Unwrap(wrapped);
            if (agreed == null)
            {
                Plugin.Log.LogWarning($"[LanviVan] Refused a handshake from actor {actor} — it did not decrypt " +
                                      "with this host's key.");
                return;
            }

            // A new answer replaces any earlier session for this actor, so a guest that handshakes
            // again gets a fresh session and, on the next lines, loses moderator rights.
            _sessions[actor] = new Session(agreed, actor, host: true, key.Modulus);
            // Wiped once the Session is built, so the raw secret doesn't remain in this array.
            Array.Clear(agreed, 0, agreed.Length);
            _modActors.Remove(actor);  // a new session starts with nothing
            var who = AvatarForActor(actor);
            Plugin.Log.LogInfo($"[LanviVan] Secure session with {Name(who, actor)} (fingerprint {_sessions[actor].Fingerprint}).");
            // Status goes first, so the guest learns its access and moderator flags, and the
            // current ban list follows; both are sealed with the session just made.
            SendStatus(actor);
            SendBanList(actor);
        }

        private static void ReceiveHostHello(EventData e)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return; // we ARE the host
            // Only the current master client's hello is accepted; a hello from any other actor is
            // ignored.
            if (!IsFromHost(e)) return;

            if (!(e.CustomData is object[] d) || d.Length < 4) return;
            if (Convert.ToByte(d[0]) != Protocol) return;
            if (!(d[1] is byte[] modulus) || !(d[2] is byte[] exponent) || !(d[3] is byte[] hostNonce)) return;

            // Already answered this exact key (re-hellos repeat it)? Then the
            // running session is still right.
            if (_mine != null && _mineHostActor == e.Sender &&
                SameBytes(_mineHostModulus, modulus) && SameBytes(_mineHostNonce, hostNonce)) return;

            // A guest without an actor number skips answering; the host's retries give it another
            // chance later.
            int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            if (me <= 0) return;

            // WrapSecret returns the blob to send and hands the shared secret back through agreed;
            // a null result means the offered key was refused.
            byte[] wrapped = SecureChannel.WrapSecret(modulus, exponent, hostNonce, out byte[] agreed);
            if (wrapped == null)
            {
                Plugin.Log.LogWarning("[LanviVan] The host offered a key this version refuses — no secure channel.");
                return;
            }

            // Replaces any previous guest session and clears both flags, so the guest holds no
            // rights until the host's Status arrives over the new session.
            _mine = new Session(agreed, me, host: false, hostModulus: modulus);
            Array.Clear(agreed, 0, agreed.Length);
            _mineHostActor = e.Sender;
            _mineHostModulus = modulus;
            _mineHostNonce = hostNonce;
            _selfIsModerator = false;
            _selfHasAccess = false;

            // Sent straight to the hello's sender, which is the same actor now recorded in
            // _mineHostActor.
            Raise(EventGuestHello, new object[] { Protocol, wrapped }, e.Sender);
            Plugin.Log.LogInfo($"[LanviVan] Secure channel to the host (fingerprint {_mine.Fingerprint}).");
        }

        // ── Every moderation message ──────────────────────────────────────
        // Host → one peer, or guest → host, authenticated with that session.
        private static void SendSealed(int actor, byte[] plaintext)
        {
            // The host seals with the target actor's own session. A guest ignores actor and always
            // seals to its host. When no matching session exists, nothing is sent.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (_sessions.TryGetValue(actor, out Session s))
                    Raise(EventSealed, s.Seal(plaintext), actor);
            }
            else if (_mine != null && StillSameHost())
            {
                Raise(EventSealed, _mine.Seal(plaintext), _mineHostActor);
            }
        }

        private static void ReceiveSealed(EventData e)
        {
            // Sealed frames arrive as raw byte arrays; any other payload type is dropped before a
            // session is looked up.
            if (!(e.CustomData is byte[] frame)) return;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only a peer WITH a session can reach us; everything else is noise.
                if (!_sessions.TryGetValue(e.Sender, out Session s)) return;
                if (!s.TryOpen(frame, out byte[] plain))
                {
                    Plugin.Log.LogWarning($"[LanviVan] Refused a message from {Name(AvatarForActor(e.Sender), e.Sender)} that failed authentication.");
                    return;
                }
                // Attributed to the sender's session.
                HostHandle(e.Sender, new MessageReader(plain));
                return;
            }

            // Guest: only the channel to the MasterClient is trusted at all.
            if (_mine == null || e.Sender != _mineHostActor || !IsFromHost(e)) return;
            if (!_mine.TryOpen(frame, out byte[] message)) { Plugin.Log.LogWarning("[LanviVan] Refused a host message that failed authentication."); return; }
            GuestHandle(new MessageReader(message));
        }

        // ── Handling ──────────────────────────────────────────────────────
        private static void GuestHandle(MessageReader reader)
        {
            // Each case reads fields in exactly the order the host's MessageWriter wrote them.
            switch ((Msg)reader.Type)
            {
                case Msg.Status:
                    // Our own MasterClient. Nobody else can reach us with this.
                    bool access = reader.Bool(), mod = reader.Bool();
                    if (access != _selfHasAccess)
                        DevActions.Notify(access ? "The host has allowed your LanviVan's shared features."
                                                 : "The host has blocked your LanviVan's shared features — local visuals still work.");
                    if (mod != _selfIsModerator)
                        DevActions.Notify(mod ? "The host has made you a moderator." : "You are no longer a moderator.");
                    _selfHasAccess = access;
                    _selfIsModerator = mod;
                    break;
                case Msg.BanList:
                    // When ShareBanList is off the list is ignored; the unread fields need no
                    // draining because each reader holds a single message.
                    if (Plugin.ShareBanList.Value)
                    {
                        // Capped at 5000 to match the limit in SendBanList, so a frame claiming
                        // more entries yields only its first 5000.
                        int count = Math.Min(reader.Int(), 5000);
                        int took = 0;
                        for (int i = 0; i < count; i++)
                        {
                            string steam = reader.Text(), identities = reader.Text();
                            // Remember reports whether it took the entry; only those are counted
                            // in the log line.
                            if (BanManager.Remember(steam, identities)) took++;
                        }
                        if (took > 0) Plugin.Log.LogInfo($"[LanviVan] Took {took} ban(s) from the host's list.");
                    }
                    break;
                case Msg.Notice:
                    DevActions.Notify(reader.Text());
                    break;
                case Msg.Mirror:
                case Msg.Settings:
                    // Mirror and Settings are passed on with the same reader, positioned just past
                    // the type byte.
                    Relay.GuestReceive((Msg)reader.Type, reader);
                    break;
            }
        }

        private static void HostHandle(int fromActor, MessageReader reader)
        {
            // Relay traffic between the host and a guest.
            var relay = (Msg)reader.Type;
            // Relay messages bypass the Request permission check below and are passed on with the
            // sender's actor.
            if (relay == Msg.Invoke || relay == Msg.Watch || relay == Msg.SetConfig)
            { Relay.HostReceive(fromActor, relay, reader); return; }

            // From here a session exists and is authenticated; this message is
            // attributed to its sender.
            if ((Msg)reader.Type != Msg.Request) return;

            Act act = (Act)reader.Byte();
            // guestMayAsk is true for kick, ban, unban and the punishments, and those need
            // moderator rights. Other acts also pass for a guest whose Steam id has access. For
            // example, Heal from a non-moderator with access is performed, while Kick is refused.
            bool guestMayAsk = act == Act.Kick || act == Act.Ban || act == Act.Unban || IsPunishment(act);
            bool allowed = _modActors.Contains(fromActor) || (!guestMayAsk && AccessForActor(fromActor));
            if (!allowed)
            {
                Plugin.Log.LogWarning($"[LanviVan] Ignored a {act} from {Name(AvatarForActor(fromActor), fromActor)} " +
                                      "— not allowed.");
                SendNotice(fromActor, guestMayAsk ? "Only moderators can kick, ban or punish." : "You are not a moderator here.");
                return;
            }

            // The target fields are read only after the check passes; a refused request leaves
            // them unread.
            int actor = reader.Int();
            string steam = reader.Text();
            Perform(act, actor, steam, fromActor);
        }

        private static void SendStatus(int actor)
        {
            if (actor <= 0 || !_sessions.ContainsKey(actor)) return;
            var p = AvatarForActor(actor);
            // A guest whose avatar can't be found gets the global default instead of a per-id
            // entry.
            bool access = p != null ? AccessFor(p) : !Plugin.LockOtherPlayers.Value;
            // The body is two bools, access then moderator, which GuestHandle reads in that order.
            SendSealed(actor, new MessageWriter((byte)Msg.Status).Bool(access).Bool(_modActors.Contains(actor)).ToArray());
        }

        // Shown on the target's screen.
        internal static void SendNotice(int actor, string text)
        {
            if (actor > 0) SendSealed(actor, new MessageWriter((byte)Msg.Notice).Text(text).ToArray());
        }

        private static void SendBanList(int actor)
        {
            // The bans are copied into a list, then capped at 5000 entries to match the guest's
            // read limit.
            var list = new List<KeyValuePair<string, string>>(BanManager.Bans).Take(5000).ToList();
            var w = new MessageWriter((byte)Msg.BanList).Int(list.Count);
            // Each Steam id and identity text is cut to 256 characters before sending.
            foreach (var kv in list) w.Text(Clip(kv.Key)).Text(Clip(kv.Value));
            SendSealed(actor, w.ToArray());
        }

        // A guest sending to the host (the only thing a guest sends in the clear
        // is the handshake; every program message goes here).
        internal static void SendToHost(byte[] plaintext)
        {
            // On a guest, SendSealed takes its guest branch, which ignores the actor and seals to
            // the current host.
            if (_mine != null && StillSameHost()) SendSealed(_mineHostActor, plaintext);
        }

        // Host sending to one guest with a session.
        internal static void SendToGuest(int actor, byte[] plaintext)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && _sessions.ContainsKey(actor))
                SendSealed(actor, plaintext);
        }

        internal static bool AccessForActor(int actor)
        {
            // Access needs both a session and a present avatar; a player missing either has none,
            // whatever the access list says.
            if (!_sessions.ContainsKey(actor)) return false;
            var p = AvatarForActor(actor);
            return p != null && AccessFor(p);
        }

        /// <summary>
        /// Null or empty becomes "", and longer strings keep their first 256 characters. A
        /// 300-character id, for example, is sent as its first 256.
        /// </summary>
        private static string Clip(string s) => string.IsNullOrEmpty(s) ? "" : (s.Length <= 256 ? s : s.Substring(0, 256));

        // ── Public entry points ───────────────────────────────────────────

        // Host only: toggle appointed-ness for one person.
        public static void Toggle(PlayerAvatar target)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            { DevActions.Notify("Only the host appoints moderators."); return; }
            int a = ActorOf(target);
            // A null target yields actor -1 and returns here before isLocal is read; the host's
            // own avatar is skipped silently.
            if (a <= 0 || target.isLocal) return;
            // Only players with a session can be appointed, because their Status can reach them
            // only through it.
            if (!_sessions.ContainsKey(a))
            { DevActions.Notify($"{SemiFunc.PlayerGetName(target)} doesn't have LanviVan — they can't moderate."); return; }

            string name = SemiFunc.PlayerGetName(target);
            // Remove doubles as the test. True means they were a moderator and no longer are;
            // otherwise they are added and their Steam id is kept.
            if (_modActors.Remove(a))
                DevActions.Notify($"{name} is no longer a moderator.");
            else
            {
                _modActors.Add(a);
                string sid = SemiFunc.PlayerGetSteamID(target);
                if (!string.IsNullOrEmpty(sid)) _wasModerator.Add(sid);   // outlives a rejoin
                DevActions.Notify($"{name} is now a moderator.");
            }

            // Logged host-side so a silent promotion is noticeable.
            Plugin.Log.LogInfo($"[LanviVan] Moderators: {string.Join(", ", _modActors.Select(x => Name(AvatarForActor(x), x)))}");
            SendStatus(a);
        }

        public static void ClearAll()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Copied before clearing, so each former moderator is still sent a Status showing they
            // lost the role.
            var old = _modActors.ToList();
            _modActors.Clear();
            foreach (int a in old) SendStatus(a);
        }

        // Host side: the ban list to every guest with a session.
        public static void BroadcastBanList()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Each guest with a session gets its own sealed copy, built by SendBanList.
            foreach (int a in _sessions.Keys.ToList()) SendBanList(a);
        }

        // The one request path for acting on a player.
        public static void Request(Act act, PlayerAvatar target)
        {
            if (target == null) return;
            // A target that has left yields actor -1. Unban still works through the Steam id,
            // while the other acts reply that the player has already left.
            Request(act, ActorOf(target), SemiFunc.PlayerGetSteamID(target));
        }

        public static void Request(Act act, int targetActor, string targetSteamId)
        {
            // On the host the act runs directly. actorOfBy -1 marks it as the host's own, which
            // skips the refusals Perform applies to guests.
            if (SemiFunc.IsMasterClientOrSingleplayer()) { Perform(act, targetActor, targetSteamId, actorOfBy: -1); return; }
            bool guestMayAsk = act == Act.Kick || act == Act.Ban || act == Act.Unban || IsPunishment(act);
            // Mirrors HostHandle's rule on the guest: moderators may ask for anything, others only
            // for non-removal, non-punishment acts while they have access. The host checks again
            // on receipt.
            if (_mine != null && StillSameHost() && (_selfIsModerator || (!guestMayAsk && SelfHasAccess)))
            {
                // Wire layout is type, act byte, target actor, then the clipped Steam id;
                // HostHandle reads them in the same order.
                SendSealed(_mineHostActor, new MessageWriter((byte)Msg.Request).Byte((byte)act).Int(targetActor).Text(Clip(targetSteamId)).ToArray());
                DevActions.Notify("Asked the host…");
                return;
            }
            // A guest with access asking for a removal or punishment is told it needs moderator
            // rights; every other refusal uses the general message.
            DevActions.Notify(guestMayAsk && SelfHasAccess ? "Only moderators can kick, ban or punish." : "You are not a moderator here.");
        }

        /// <summary>
        /// These acts require moderator rights for a guest, and a guest can never aim them at the
        /// host.
        /// </summary>
        private static bool IsPunishment(Act act) =>
            act == Act.Kill || act == Act.KillLoop || act == Act.ForceCrouch || act == Act.NoCrouch || act == Act.NoTumble;

        /// <summary>
        /// The access the host last reported counts only while the channel to that same host is
        /// still alive.
        /// </summary>
        public static bool SelfHasAccess => HostRunsLanviVan && _selfHasAccess;

        // ── Act on a target (main thread of the host) ─────────────────────
        private static void Perform(Act act, int targetActor, string targetSteamId, int actorOfBy)
        {
            // Any actorOfBy at or below zero means the host itself acted.
            bool byHost = actorOfBy <= 0;
            string by = byHost ? "the host" : Name(AvatarForActor(actorOfBy), actorOfBy);
            var target = targetActor > 0 ? AvatarForActor(targetActor) : null;

            // Perform runs on the host, so the host's avatar is local here; a guest may not switch
            // off the host's godmode.
            if (!byHost && act == Act.GodOff && target != null && (target.isLocal || IsHost(target)))
            { Reply(actorOfBy, "You can't take the host's godmode away."); return; }

            if (!byHost && IsPunishment(act) && target != null && (target.isLocal || IsHost(target)))
            {
                Plugin.Log.LogWarning($"[LanviVan] {by} tried {act} on the host — refused.");
                Reply(actorOfBy, "Nobody can punish the host.");
                return;
            }

            // Kicking and banning never reach the host, and a moderator can't
            // remove another moderator.
            if (act == Act.Kick || act == Act.Ban)
            {
                // Removals need the avatar, so a target that has already left only gets a reply.
                if (target == null) { Reply(actorOfBy, "They've already left."); return; }
                if (target.isLocal || IsHost(target))
                {
                    Plugin.Log.LogWarning($"[LanviVan] {by} tried to remove the host — refused.");
                    Reply(actorOfBy, "Nobody can remove the host.");
                    return;
                }
                // The host may remove a moderator; only a request from a guest is refused here.
                if (!byHost && _modActors.Contains(targetActor))
                {
                    Plugin.Log.LogWarning($"[LanviVan] {by} tried to remove another moderator — refused.");
                    Reply(actorOfBy, "Moderators can't remove other moderators.");
                    return;
                }
            }

            // Each per-player act needs the avatar. When it is gone the caller is told and nothing
            // is logged. Ban and Unban re-send the ban list to every guest with a session.
            switch (act)
            {
                case Act.Kick: BanManager.Kick(target); break;
                case Act.Ban: BanManager.Ban(target); BroadcastBanList(); break;
                case Act.Unban:
                    // Unban without a Steam id returns with no reply and no log line.
                    if (string.IsNullOrEmpty(targetSteamId)) return;
                    BanManager.Unban(targetSteamId); BroadcastBanList();
                    break;
                case Act.GodOn: if (target != null) DevActions.SetPlayerGod(target, true); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.GodOff: if (target != null) DevActions.SetPlayerGod(target, false); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Heal: if (target != null) DevActions.HealPlayer(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Revive: if (target != null) DevActions.RevivePlayer(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.NoTumble: if (target != null) PlayerPunish.ToggleNoTumble(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.ForceCrouch: if (target != null) PlayerPunish.ToggleForceCrouch(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.NoCrouch: if (target != null) PlayerPunish.ToggleBlockCrouch(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.KillLoop: if (target != null) PlayerPunish.ToggleLoop(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Kill: if (target != null) PlayerPunish.Kill(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                // Fly flips flight and keeps noclip as it is, and Noclip does the reverse, so the
                // two toggle independently.
                case Act.Fly: if (target != null) FlightController.SetForPlayer(target, !FlightController.HasFlight(target), FlightController.HasNoclip(target)); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Noclip: if (target != null) FlightController.SetForPlayer(target, FlightController.HasFlight(target), !FlightController.HasNoclip(target)); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Sprint: if (target != null) DevActions.ToggleInfiniteSprint(target); else { Reply(actorOfBy, "They've already left."); return; } break;
                case Act.Battery: if (target != null) DevActions.ToggleInfiniteItemEnergy(target); else { Reply(actorOfBy, "They've already left."); return; } break;
            }

            // When the target has left, as with Unban, the Steam id is shown instead of a name.
            string name = target != null ? SemiFunc.PlayerGetName(target) : targetSteamId;
            string state = StateAfter(act, target);
            Plugin.Log.LogInfo($"[LanviVan] {by}: {act} on {name}{state}.");
            // The reply reaches the asking guest as a sealed notice, or appears on screen when the
            // host acted.
            Reply(actorOfBy, $"Done: {act} on {name}{state}.");
        }

        // Whether we (a guest) hold a live secure channel to the current host.
        public static bool HostRunsLanviVan =>
            _mine != null && StillSameHost();

        // What the target is left with afterwards, named in one line so the
        // moderator can confirm it from their own screen.
        private static string StateAfter(Act act, PlayerAvatar target)
        {
            // Only the toggling acts report a state; acts such as Kick or Heal add nothing to the
            // line.
            if (target == null) return "";
            bool? on = null;
            switch (act)
            {
                case Act.NoTumble: on = PlayerPunish.IsTumbleBlocked(target); break;
                case Act.ForceCrouch: on = PlayerPunish.IsForcedCrouch(target); break;
                case Act.NoCrouch: on = PlayerPunish.IsCrouchBlocked(target); break;
                case Act.KillLoop: on = PlayerPunish.IsLooping(target); break;
                case Act.Fly: on = FlightController.HasFlight(target); break;
                case Act.Noclip: on = FlightController.HasNoclip(target); break;
                case Act.Sprint: on = DevActions.HasInfiniteSprint(target); break;
                case Act.Battery: on = DevActions.HasInfiniteEnergy(target); break;
            }
            // For example, a Fly that has just turned flight on adds " — now ON" to the line.
            return on.HasValue ? (on.Value ? " — now ON" : " — now OFF") : "";
        }

        private static void Reply(int actorOfBy, string text)
        {
            // Positive actors are guests and get a sealed notice; the host's own acts are shown
            // locally.
            if (actorOfBy > 0) SendNotice(actorOfBy, text);
            else DevActions.Notify(text);
        }

        internal static int ActorOf(PlayerAvatar p)
        {
            var pv = p != null ? p.photonView : null;
            // Returns -1 when the avatar, its view or the view's owner is missing; callers treat
            // any value at or below zero as no actor.
            return pv != null && pv.Owner != null ? pv.Owner.ActorNumber : -1;
        }

        internal static PlayerAvatar AvatarForActor(int actor)
        {
            if (actor <= 0) return null;
            // A linear scan over all avatars; the first whose owner has that actor number is
            // returned.
            foreach (var p in SemiFunc.PlayerGetAll())
                if (p != null && ActorOf(p) == actor) return p;
            return null;
        }

        private static string Name(PlayerAvatar p, int actor) =>
            p != null ? SemiFunc.PlayerGetName(p) : $"actor {actor}";

        private static bool IsFromHost(EventData e)
        {
            var room = PhotonNetwork.CurrentRoom;
            // Compares the event's sender with the room's current master client, so a hello from a
            // former host after a handover is ignored.
            return room != null && room.MasterClientId == e.Sender;
        }

        private static bool StillSameHost()
        {
            var room = PhotonNetwork.CurrentRoom;
            // Turns false as soon as the master client changes. Sends stop at once, and Tick drops
            // the guest session on its next run.
            return room != null && room.MasterClientId == _mineHostActor;
        }

        private static bool IsHost(PlayerAvatar p)
        {
            var pv = p != null ? p.photonView : null;
            return pv != null && pv.Owner != null && pv.Owner.IsMasterClient;
        }

        /// <summary>
        /// Both arrays must be non-null and the same length; the byte comparison itself runs in
        /// constant time.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b) =>
            a != null && b != null && a.Length == b.Length && SecureChannel.ConstantTimeEquals(a, 0, b, 0, a.Length);

        // ── Lifecycle ─────────────────────────────────────────────────────
        public static void Tick()
        {
            // Does nothing offline or outside a room.
            if (!SemiFunc.IsMultiplayer()) return;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return;

            // Guests only watch for a change of host; all other upkeep runs on the master client.
            if (!PhotonNetwork.IsMasterClient)
            {
                if (_mine != null && !StillSameHost())
                {
                    ForgetGuestSide();
                    Plugin.Log.LogInfo("[LanviVan] The host changed — secure channel closed.");
                }
                return;
            }

            // Host: drop sessions/moderators of people who have left.
            foreach (int a in _sessions.Keys.ToList())
                if (room.GetPlayer(a, false) == null) { _sessions.Remove(a); _modActors.Remove(a); }
            // Hello timers are pruned by their own keys, because actors who never answered have no
            // session entry to prune by.
            foreach (int a in _nextHello.Keys.ToList())
                if (room.GetPlayer(a, false) == null) { _nextHello.Remove(a); _helloAttempts.Remove(a); _lastGuestHello.Remove(a); }

            // Greeting runs after pruning, so actors who have left aren't sent a hello.
            GreetNewGuests();
        }

        // Sessions and moderators of a lobby die with that lobby.
        public static void ForgetIfLeftLobby()
        {
            // Runs only once out of a room, and only when there is something to clear, so the log
            // line appears once per departure.
            if (PhotonNetwork.InRoom) return;
            if (_sessions.Count == 0 && _mine == null && _modActors.Count == 0) return;
            Reset();
            Plugin.Log.LogInfo("[LanviVan] Left the lobby — secure sessions and moderators cleared.");
        }

        public static void Reset()
        {
            // Clears relay and takeover-guard state too, as well as the Steam ids otherwise
            // remembered across rejoins.
            Relay.Reset();
            HostTakeoverGuard.Reset();
            _sessions.Clear();
            _modActors.Clear();
            _wasModerator.Clear();
            _nextHello.Clear(); _helloAttempts.Clear(); _lastGuestHello.Clear();
            ForgetGuestSide();
        }

        private static void ForgetGuestSide()
        {
            _mine = null; _mineHostActor = -1;
            _mineHostModulus = null; _mineHostNonce = null;
            _selfIsModerator = false; _selfHasAccess = false;
        }

        // ── Wire constants (must match the payload contract exactly) ──────
        internal enum Act : byte
        {
            /// <summary>
            /// Sent as one byte right after the Request type; Perform's switch and StateAfter both
            /// key off these values.
            /// </summary>
            Kick = 0, Ban = 1, Unban = 2, GodOn = 3, GodOff = 4, Heal = 5, Revive = 6,
            NoTumble = 7, ForceCrouch = 8, NoCrouch = 9, KillLoop = 10, Kill = 11,
            Fly = 12, Noclip = 13, Sprint = 14, Battery = 15,
        }

        internal enum Msg : byte
        {
            /// <summary>
            /// The first byte of every sealed plaintext. Values 1 to 5 travel host to guest and are
            /// read by GuestHandle; 10 to 13 travel guest to host and are read by HostHandle.
            /// </summary>
            Status = 1, BanList = 2, Notice = 3, Mirror = 4, Settings = 5,
            Request = 10, Invoke = 11, Watch = 12, SetConfig = 13,
        }
    }
}
