// Stand-in for Photon PUN 2 (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun): one room with
// actor numbers, a master client and custom properties; events, RPCs, network instantiate/destroy
// and view-id bookkeeping for the one local client of this process. Everything is delivered
// in-process; what goes to a remote actor is handed to the stand-in-only PhotonNetwork.Transport
// (dropped while it is null: such players have no process behind them) and comes back in through
// PhotonNetwork.Deliver. StandInWire writes an EventData with BinaryWriter for that trip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    /// <summary>
    /// Reading a missing key throws KeyNotFoundException here, as Dictionary does. Photon's
    /// Hashtable indexer returns null for a missing key instead, so code that may meet an absent
    /// key should use TryGetValue when running against this stub.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        /// <summary>
        /// This value carries no reliability setting, because the struct has no fields. Photon's
        /// SendReliable sets Reliability to true. RaiseEvent in this stub also ignores whatever
        /// SendOptions it is given.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    /// <summary>Stand-in only: writes/reads an EventData and its payload with BinaryWriter/BinaryReader.
    /// Payload types: null, byte, bool, short, int, long, float, double, string, byte[], int[],
    /// string[], object[], Hashtable, Vector3, Quaternion.</summary>
    public static class StandInWire // stand-in only
    {
        public static void WriteEvent(BinaryWriter w, EventData e)
        {
            w.Write(e.Code); w.Write(e.Sender); Write(w, e.CustomData);
        }

        public static EventData ReadEvent(BinaryReader r)
        {
            var e = new EventData { Code = r.ReadByte() };
            e.Sender = r.ReadInt32();
            e.CustomData = Read(r);
            return e;
        }

        public static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write((byte)0); break;
                case byte b: w.Write((byte)1); w.Write(b); break;
                case bool b: w.Write((byte)2); w.Write(b); break;
                case short s: w.Write((byte)3); w.Write(s); break;
                case int i: w.Write((byte)4); w.Write(i); break;
                case long l: w.Write((byte)5); w.Write(l); break;
                case float f: w.Write((byte)6); w.Write(f); break;
                case double d: w.Write((byte)7); w.Write(d); break;
                case string s: w.Write((byte)8); w.Write(s); break;
                case byte[] a: w.Write((byte)9); w.Write(a.Length); w.Write(a); break;
                case int[] a: w.Write((byte)10); w.Write(a.Length); foreach (var x in a) w.Write(x); break;
                case string[] a: w.Write((byte)11); w.Write(a.Length); foreach (var x in a) Write(w, x); break;
                case object[] a: w.Write((byte)12); w.Write(a.Length); foreach (var x in a) Write(w, x); break;
                case Hashtable h:
                    w.Write((byte)13); w.Write(h.Count);
                    foreach (var kv in h) { Write(w, kv.Key); Write(w, kv.Value); }
                    break;
                case Vector3 p: w.Write((byte)14); w.Write(p.x); w.Write(p.y); w.Write(p.z); break;
                case Quaternion q: w.Write((byte)15); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                default: throw new NotSupportedException("StandInWire can't write " + v.GetType().FullName);
            }
        }

        public static object Read(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case 0: return null;
                case 1: return r.ReadByte();
                case 2: return r.ReadBoolean();
                case 3: return r.ReadInt16();
                case 4: return r.ReadInt32();
                case 5: return r.ReadInt64();
                case 6: return r.ReadSingle();
                case 7: return r.ReadDouble();
                case 8: return r.ReadString();
                case 9: return r.ReadBytes(r.ReadInt32());
                case 10: { var a = new int[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32(); return a; }
                case 11: { var a = new string[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = (string)Read(r); return a; }
                case 12: { var a = new object[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = Read(r); return a; }
                case 13:
                {
                    var h = new Hashtable();
                    for (int n = r.ReadInt32(); n > 0; n--) { var k = Read(r); h[k] = Read(r); }
                    return h;
                }
                case 14: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 15: return new Quaternion { x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(), w = r.ReadSingle() };
                default: throw new InvalidDataException("StandInWire: unknown type tag " + tag);
            }
        }
    }
}

namespace Photon.Realtime
{
    public class WebFlags { }

    /// <summary>
    /// Only Others and All exist here. Photon's ReceiverGroup also has MasterClient, so an event
    /// aimed at the master client through Receivers cannot be written against this stub.
    /// </summary>
    public enum ReceiverGroup { Others = 0, All = 1 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Hands one event to every EventReceived handler; a failing
        /// handler is printed and the others still run.</summary>
        public void OnEvent(EventData e) // stand-in only
        {
            var all = EventReceived;
            if (all == null) return;
            foreach (Action<EventData> h in all.GetInvocationList())
            {
                try { h(e); }
                catch (Exception ex) { Console.WriteLine("[Error  : Photon] EventReceived handler failed: " + ex); }
            }
        }
    }

    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal) // stand-in only
        {
            ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        /// <summary>The room this player sits in (set by Room.AddPlayer).</summary>
        public Room RoomReference { get; set; } // stand-in only

        /// <summary>
        /// The change is merged into CustomProperties at once and true is returned, even when
        /// expectedValues is given. In PUN, a check-and-set update in a room is applied only after
        /// the server confirms it. No OnPlayerPropertiesUpdate callback is raised by this stub.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || !Room.Matches(CustomProperties, expectedValues)) return false;
            Room.Merge(CustomProperties, propertiesToSet);
            if (RoomReference != null && RoomReference == Photon.Pun.PhotonNetwork.CurrentRoom)
                Photon.Pun.PhotonNetwork.SendProperties(ActorNumber, propertiesToSet);
            return true;
        }
    }

    public class Room
    {
        public Room(string name, int maxPlayers) // stand-in only
        { Name = name; MaxPlayers = maxPlayers; }

        public string Name { get; }
        public int PlayerCount => Players.Count;
        public int MaxPlayers { get; set; }
        /// <summary>The setter is stand-in only and silent; PhotonNetwork.SetMasterClient notifies.</summary>
        public int MasterClientId { get; set; } // setter: stand-in only
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id <= 0) id = MasterClientId;
            return Players.TryGetValue(id, out var p) ? p : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || !Matches(CustomProperties, expectedProperties)) return false;
            Merge(CustomProperties, propertiesToSet);
            if (this == Photon.Pun.PhotonNetwork.CurrentRoom) Photon.Pun.PhotonNetwork.SendProperties(0, propertiesToSet);
            return true;
        }

        /// <summary>A player joins; the first one in becomes master client.</summary>
        public void AddPlayer(Player player) // stand-in only
        {
            Players[player.ActorNumber] = player;
            player.RoomReference = this;
            if (MasterClientId == 0) MasterClientId = player.ActorNumber;
        }

        /// <summary>A player leaves; if it was the master, the lowest actor number
        /// left takes over (and PhotonNetwork.MasterClientSwitched is raised for the current room).</summary>
        public void RemovePlayer(Player player) // stand-in only
        {
            if (player == null || !Players.Remove(player.ActorNumber)) return;
            player.RoomReference = null;
            if (MasterClientId != player.ActorNumber) return;
            int next = 0;
            foreach (int a in Players.Keys) if (next == 0 || a < next) next = a;
            MasterClientId = next;
            if (next != 0 && this == Photon.Pun.PhotonNetwork.CurrentRoom)
                Photon.Pun.PhotonNetwork.RaiseMasterClientSwitched(Players[next]);
        }

        internal static bool Matches(Hashtable have, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (var kv in expected)
                if (!have.TryGetValue(kv.Key, out var v) ? kv.Value != null : !Equals(v, kv.Value)) return false;
            return true;
        }

        internal static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (var kv in changes)
                if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value;
        }
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// Only All and Others exist here. PUN's RpcTarget also has MasterClient and the buffered and
    /// via-server targets.
    /// </summary>
    public enum RpcTarget { All, Others }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public PhotonMessageInfo(Player sender) // stand-in only
        { Sender = sender; }
    }

    public class PhotonStream
    {
        public PhotonStream(bool write) // stand-in only
        { IsWriting = write; }
        public bool IsWriting { get; }
    }

    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    /// <summary>What NetworkInstantiate needs for one spawn. viewIDs is set for a spawn that came
    /// in over the network (instantiateEvent); otherwise ids are allocated.</summary>
    public struct InstantiateParameters
    {
        public string prefabName;
        public Player creator;
        public Vector3 position;
        public Quaternion rotation;
        public byte group;
        public object[] data;
        public int[] viewIDs; // stand-in only
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;

        /// <summary>Setting it registers the view under the id (0 = unregistered).</summary>
        public int ViewID { get => viewId; set => PhotonNetwork.Register(this, value); }
        internal void SetIdField(int id) => viewId = id;

        /// <summary>Owner's actor number; 0 = room object (Owner is null).</summary>
        public int OwnerActorNr; // stand-in only
        public Player Owner => OwnerActorNr > 0 && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr) : null;
        public object[] InstantiationData { get; set; }

        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);

        /// <summary>All: runs here now, then on every other player's process; Others: only there.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
            if (PhotonNetwork.InRoom) PhotonNetwork.SendToOthers(PhotonNetwork.RpcEvent(ViewID, methodName, parameters));
        }

        /// <summary>Runs here only if the target is the local player, else goes to that player.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) { Console.WriteLine($"[Error  : Photon] RPC '{methodName}' to a null player"); return; }
            if (targetPlayer.IsLocal) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
            else if (PhotonNetwork.InRoom) PhotonNetwork.SendTo(targetPlayer.ActorNumber, PhotonNetwork.RpcEvent(ViewID, methodName, parameters));
            if (!targetPlayer.IsLocal && !PhotonNetwork.HasProcess(targetPlayer.ActorNumber)) // stand-in only: nobody runs that player's game here
                Console.WriteLine($"[Photon] RPC {methodName} to actor {targetPlayer.ActorNumber} (no process there): {string.Join(", ", parameters ?? new object[0])}");
        }

        /// <summary>Invokes the named method (any visibility) on every component of
        /// this view's GameObject that has it, with a trailing PhotonMessageInfo when the method
        /// takes one.</summary>
        public void Execute(string methodName, object[] args, Player sender) // stand-in only
        {
            args = args ?? new object[0];
            bool found = false;
            foreach (var c in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null || c.gameObject != gameObject) continue;
                MethodInfo m = FindRpc(c.GetType(), methodName, args);
                if (m == null) continue;
                found = true;
                object[] call = args;
                if (m.GetParameters().Length == args.Length + 1)
                {
                    call = new object[args.Length + 1];
                    Array.Copy(args, call, args.Length);
                    call[args.Length] = new PhotonMessageInfo(sender);
                }
                try { m.Invoke(c, call); }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"[Error  : Photon] RPC {methodName} on {c.GetType().Name} failed: {ex.InnerException}");
                }
            }
            if (!found)
                Console.WriteLine($"[Error  : Photon] PhotonView {ViewID}: no method '{methodName}' taking {args.Length} argument(s) on its GameObject");
        }

        /// <summary>
        /// The first method found with the right name and compatible argument types is used,
        /// walking up from the concrete type toward MonoBehaviour. Any visibility is accepted and
        /// no attribute is checked, whereas PUN only invokes methods marked [PunRPC].
        /// </summary>
        private static MethodInfo FindRpc(Type t, string name, object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(flags))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    bool info = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (ps.Length != args.Length && !info) continue;
                    bool ok = true;
                    for (int i = 0; i < args.Length && ok; i++)
                        ok = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (ok) return m;
                }
            return null;
        }

        private void OnDestroy() => PhotonNetwork.Unregister(this);
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        // Codes of the stand-in's own network traffic (the plug-in's events use codes below 200).
        private const byte RpcCode = 200, InstantiateCode = 202, DestroyCode = 204, MasterCode = 208, PropertiesCode = 253;

        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> lastSubId = new Dictionary<int, int>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;

        // ---- stand-in only ----------------------------------------------------------------------

        /// <summary>Carries an event to a remote actor's process (actor, event).
        /// Null: remote actors have no process and everything sent to them is dropped.</summary>
        public static Action<int, EventData> Transport; // stand-in only

        /// <summary>Raised when the master client changes (SetMasterClient, or the
        /// master leaving); the game stand-in passes it on to NetworkManager.OnMasterClientSwitched.</summary>
        public static event Action<Player> MasterClientSwitched; // stand-in only

        /// <summary>The pool NetworkInstantiate looks prefabs up in before Resources.Load.</summary>
        public static DefaultPool PrefabPool = new DefaultPool(); // stand-in only

        /// <summary>Enter a room as the given local player.</summary>
        public static void JoinRoom(Room room, Player local) // stand-in only
        {
            if (!room.Players.ContainsKey(local.ActorNumber)) room.AddPlayer(local);
            CurrentRoom = room;
            LocalPlayer = local;
        }

        /// <summary>Leave the room (LocalPlayer becomes null).</summary>
        public static void LeaveRoom() // stand-in only
        {
            var room = CurrentRoom;
            CurrentRoom = null;
            if (room != null && LocalPlayer != null) room.RemovePlayer(LocalPlayer);
            LocalPlayer = null;
        }

        /// <summary>For tests: no room, no registered views, fresh pool.</summary>
        public static void Reset() // stand-in only
        {
            CurrentRoom = null; LocalPlayer = null;
            views.Clear(); lastSubId.Clear();
            PrefabPool = new DefaultPool();
        }

        /// <summary>An event arriving at this process (or sent to itself). Network
        /// traffic of the stand-in is acted on; every event then goes to EventReceived.</summary>
        public static void Deliver(EventData e) // stand-in only
        {
            try
            {
                switch (e.Code)
                {
                    case RpcCode: ReceiveRpc(e); break;
                    case InstantiateCode: ReceiveInstantiate(e); break;
                    case DestroyCode: ReceiveDestroy(e); break;
                    case MasterCode: ApplyMaster((int)e.CustomData); break;
                    case PropertiesCode: ReceiveProperties(e); break;
                }
            }
            catch (Exception ex) { Console.WriteLine($"[Error  : Photon] Event {e.Code} from actor {e.Sender} failed: {ex}"); }
            NetworkingClient.OnEvent(e);
        }

        /// <summary>The next free view id in an owner's pool (owner 0 = room/scene
        /// objects): ids owner*1000+1 .. owner*1000+999, handed out round-robin like PUN.</summary>
        public static int AllocateViewID(int ownerId) => NextViewId(ownerId, null); // stand-in only

        // ---- the plug-in's API -------------------------------------------------------------------

        public static int ViewCount { get { Prune(); return views.Count; } }

        public static IEnumerable<PhotonView> PhotonViewCollection { get { Prune(); return new List<PhotonView>(views.Values); } }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            var room = CurrentRoom;
            if (room == null || masterClientPlayer == null || room.GetPlayer(masterClientPlayer.ActorNumber) == null) return false;
            int actor = masterClientPlayer.ActorNumber;
            ApplyMaster(actor);
            SendToOthers(new EventData { Code = MasterCode, Sender = LocalPlayer.ActorNumber, CustomData = actor });
            return true;
        }

        /// <summary>
        /// With ReceiverGroup.All the local copy goes through Deliver inside this call, before
        /// RaiseEvent returns. In PUN the local client gets its copy back from the server later.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var room = CurrentRoom;
            if (room == null || LocalPlayer == null) return false;
            var e = new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent };
            var o = raiseEventOptions ?? new RaiseEventOptions();
            if (o.TargetActors != null)
                foreach (int a in o.TargetActors) SendTo(a, e);
            else
            {
                if (o.Receivers == ReceiverGroup.All) Deliver(e);
                SendToOthers(e);
            }
            return true;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView == null) { Console.WriteLine("[Error  : Photon] Destroy: the PhotonView is null"); return; }
            if (InRoom && !IsMasterClient && targetView.OwnerActorNr != LocalPlayer.ActorNumber)
            {
                Console.WriteLine($"[Error  : Photon] Destroy of view {targetView.ViewID} refused: neither owner nor master client");
                return;
            }
            int id = targetView.ViewID;
            DestroyLocal(targetView);
            if (InRoom) SendToOthers(new EventData { Code = DestroyCode, Sender = LocalPlayer.ActorNumber, CustomData = id });
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom) { Console.WriteLine($"[Error  : Photon] Failed to Instantiate '{prefabName}': not in a room"); return null; }
            return NetworkInstantiate(Params(prefabName, position, rotation, group, data), false, false);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) { Console.WriteLine($"[Error  : Photon] Failed to InstantiateRoomObject '{prefabName}': not the master client"); return null; }
            return NetworkInstantiate(Params(prefabName, position, rotation, group, data), true, false);
        }

        /// <summary>Clones the prefab (PrefabPool.ResourceCache, else Resources.Load) and gives every
        /// PhotonView in it a view id (the room's pool for roomObject, else the creator's), the owner
        /// and the instantiation data. A local spawn (not instantiateEvent) is sent to the others.
        /// Throws "AllocateViewID() failed..." when the pool is full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject = false, bool instantiateEvent = false)
        {
            string name = parameters.prefabName;
            GameObject prefab = null;
            if (!string.IsNullOrEmpty(name) && !PrefabPool.ResourceCache.TryGetValue(name, out prefab))
            {
                prefab = Resources.Load<GameObject>(name);
                if (prefab != null) PrefabPool.ResourceCache[name] = prefab;
            }
            if (prefab == null) { Console.WriteLine($"[Error  : Photon] Failed to Instantiate prefab: '{name}' not found"); return null; }

            int owner = roomObject ? 0 : parameters.creator != null ? parameters.creator.ActorNumber : 0;
            int count = prefab.GetComponentsInChildren<PhotonView>(true).Length;
            int[] ids = parameters.viewIDs;
            if (ids == null || ids.Length != count)
            {
                ids = new int[count];
                var taken = new List<int>();
                for (int i = 0; i < count; i++) taken.Add(ids[i] = NextViewId(owner, taken));
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, parameters.position, parameters.rotation);
            var clones = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < clones.Length && i < ids.Length; i++)
            {
                clones[i].OwnerActorNr = owner;
                clones[i].InstantiationData = parameters.data;
                clones[i].ViewID = ids[i];
            }
            if (!instantiateEvent && InRoom)
                SendToOthers(new EventData
                {
                    Code = InstantiateCode, Sender = LocalPlayer.ActorNumber,
                    CustomData = new object[] { name, parameters.position, parameters.rotation, parameters.group, parameters.data, ids, roomObject },
                });
            return go;
        }

        // ---- internals ---------------------------------------------------------------------------

        private static InstantiateParameters Params(string name, Vector3 pos, Quaternion rot, byte group, object[] data) =>
            new InstantiateParameters { prefabName = name, creator = LocalPlayer, position = pos, rotation = rot, group = group, data = data };

        internal static void Register(PhotonView v, int id)
        {
            int old = v.ViewID;
            if (old != 0 && views.TryGetValue(old, out var was) && ReferenceEquals(was, v)) views.Remove(old);
            v.SetIdField(id);
            if (id == 0) return;
            if (views.TryGetValue(id, out var other) && other != null && !ReferenceEquals(other, v))
                Console.WriteLine($"[Warning: Photon] PhotonView id {id} was already in use; the newer view takes it");
            views[id] = v;
        }

        internal static void Unregister(PhotonView v)
        {
            if (v.ViewID != 0 && views.TryGetValue(v.ViewID, out var was) && ReferenceEquals(was, v)) views.Remove(v.ViewID);
        }

        internal static PhotonView FindView(int id)
        {
            if (!views.TryGetValue(id, out var v)) return null;
            if (v == null) { views.Remove(id); return null; }
            return v;
        }

        private static void Prune()
        {
            List<int> dead = null;
            foreach (var kv in views) if (kv.Value == null) (dead ??= new List<int>()).Add(kv.Key);
            if (dead != null) foreach (int id in dead) views.Remove(id);
        }

        private static int NextViewId(int owner, List<int> taken)
        {
            if (owner < 0) throw new Exception($"AllocateViewID() failed: no pool for owner {owner}.");
            lastSubId.TryGetValue(owner, out int last);
            for (int k = 0; k < MAX_VIEW_IDS - 1; k++)
            {
                int sub = (last + k) % (MAX_VIEW_IDS - 1) + 1;
                int id = owner * MAX_VIEW_IDS + sub;
                if (FindView(id) != null || (taken != null && taken.Contains(id))) continue;
                lastSubId[owner] = sub;
                return id;
            }
            throw new Exception($"AllocateViewID() failed. All {MAX_VIEW_IDS - 1} view ids of owner {owner} are in use.");
        }

        private static void DestroyLocal(PhotonView v)
        {
            GameObject go = v.gameObject;
            foreach (var c in go.GetComponentsInChildren<PhotonView>(true)) Unregister(c);
            UnityEngine.Object.Destroy(go);
        }

        internal static void RaiseMasterClientSwitched(Player p)
        {
            var all = MasterClientSwitched;
            if (all == null) return;
            foreach (Action<Player> h in all.GetInvocationList())
            {
                try { h(p); }
                catch (Exception ex) { Console.WriteLine("[Error  : Photon] MasterClientSwitched handler failed: " + ex); }
            }
        }

        private static void ApplyMaster(int actor)
        {
            var room = CurrentRoom;
            var p = room != null ? room.GetPlayer(actor) : null;
            if (p == null || room.MasterClientId == actor) return;
            room.MasterClientId = actor;
            RaiseMasterClientSwitched(p);
        }

        internal static EventData RpcEvent(int viewId, string method, object[] args) => new EventData
        {
            Code = RpcCode, Sender = LocalPlayer != null ? LocalPlayer.ActorNumber : 0,
            CustomData = new object[] { viewId, method, args ?? new object[0] },
        };

        internal static void SendProperties(int actor, Hashtable changes) =>
            SendToOthers(new EventData { Code = PropertiesCode, Sender = LocalPlayer != null ? LocalPlayer.ActorNumber : 0, CustomData = new object[] { actor, changes } });

        /// <summary>To one actor: delivered here if it is the local player, handed to Transport if it
        /// is another player in the room, dropped otherwise.</summary>
        /// <summary>Stand-in only: whether a process (a start with its own plug-in) plays that actor; the room server sets it.</summary>
        public static Func<int, bool> HasProcess = actor => false; // stand-in only

        internal static void SendTo(int actor, EventData e)
        {
            var room = CurrentRoom;
            if (room == null) return;
            if (LocalPlayer != null && actor == LocalPlayer.ActorNumber) { Deliver(e); return; }
            if (room.Players.ContainsKey(actor))
            {
                if (HasProcess(actor)) Transport(actor, e);
                else if (e.Code < RpcCode) Console.WriteLine($"[Photon] event {e.Code} to actor {actor} (no process there): {Show(e.CustomData)}"); // stand-in only
            }
        }

        /// <summary>A payload as text for the line above.</summary>
        private static string Show(object v) => v is System.Collections.IList a && !(v is byte[]) // stand-in only
            ? "[" + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>(a), Show)) + "]"
            : v is byte[] b ? b.Length + " bytes" : v == null ? "null" : v.ToString();

        internal static void SendToOthers(EventData e)
        {
            var room = CurrentRoom;
            if (room == null) return;
            foreach (int a in new List<int>(room.Players.Keys))
                if (LocalPlayer == null || a != LocalPlayer.ActorNumber) SendTo(a, e);
        }

        private static void ReceiveRpc(EventData e)
        {
            var d = (object[])e.CustomData;
            var view = FindView((int)d[0]);
            if (view == null) { Console.WriteLine($"[Warning: Photon] RPC '{d[1]}' for view {d[0]}, which does not exist here"); return; }
            view.Execute((string)d[1], (object[])d[2], CurrentRoom != null ? CurrentRoom.GetPlayer(e.Sender) : null);
        }

        private static void ReceiveInstantiate(EventData e)
        {
            var d = (object[])e.CustomData;
            var p = new InstantiateParameters
            {
                prefabName = (string)d[0], position = (Vector3)d[1], rotation = (Quaternion)d[2], group = (byte)d[3],
                data = (object[])d[4], viewIDs = (int[])d[5],
                creator = CurrentRoom != null ? CurrentRoom.GetPlayer(e.Sender) : null,
            };
            NetworkInstantiate(p, (bool)d[6], true);
        }

        private static void ReceiveDestroy(EventData e)
        {
            var v = FindView((int)e.CustomData);
            if (v != null) DestroyLocal(v);
        }

        private static void ReceiveProperties(EventData e)
        {
            var d = (object[])e.CustomData;
            var room = CurrentRoom;
            if (room == null) return;
            int actor = (int)d[0];
            var target = actor == 0 ? room.CustomProperties : room.GetPlayer(actor)?.CustomProperties;
            if (target != null) Room.Merge(target, (Hashtable)d[1]);
        }
    }
}
