// Stand-in for the Photon room server (stand-in only): the host start serves its room on 127.0.0.1
// at a port it is given; a guest start joins it over TCP with its own plug-in. The server gives the
// guest an actor number and the room (players, master, properties), tells everyone of joins and
// leaves, and relays events to their target actor, stamped with the sender's actor number. Frames
// are read on background threads and acted on at the start of each frame, on the main thread
// (Pump, hooked to StandIn.FrameStart). A frame: kind byte, actor int, then the event or the data,
// written with StandInWire.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonServer // stand-in only
    {
        // Hello: guest → server (nick). Welcome: server → guest (its actor, the room). Joined, Left:
        // server → guests. Event: either way (actor = the target). Closed: the link dropped (local).
        const byte Hello = 0, Welcome = 1, Joined = 2, Left = 3, Event = 4, Closed = 5;

        sealed class Link
        {
            public TcpClient Tcp;
            public int Actor;
            public void Send(byte kind, int actor, object data)
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(kind); w.Write(actor);
                if (data is EventData e) StandInWire.WriteEvent(w, e); else StandInWire.Write(w, data);
                try { Tcp.GetStream().Write(ms.GetBuffer(), 0, (int)ms.Length); }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            }
        }

        static readonly ConcurrentQueue<(Link From, byte Kind, int Actor, object Data)> inbox = new ConcurrentQueue<(Link, byte, int, object)>();
        static readonly List<Link> links = new List<Link>();   // host: one per guest; guest: the one to the host
        static bool hosting;
        static int lastActor;

        /// <summary>True while another process is linked (or something from one waits here).</summary>
        public static bool Linked => links.Count > 0 || !inbox.IsEmpty;

        /// <summary>Host: serve the current room on 127.0.0.1:port; false when the port can't be had.</summary>
        public static bool Serve(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException ex) { Console.WriteLine($"[Warning: Photon] Can't serve the room on 127.0.0.1:{port}: {ex.Message}"); return false; }
            hosting = true;
            PhotonNetwork.Transport = (actor, e) => links.FirstOrDefault(l => l.Actor == actor)?.Send(Event, actor, e);
            PhotonNetwork.HasProcess = actor => links.Any(l => l.Actor == actor);
            Background(() => { while (true) Start(new Link { Tcp = listener.AcceptTcpClient() }); });
            Console.WriteLine($"[Info   : Photon] Serving room '{PhotonNetwork.CurrentRoom.Name}' on 127.0.0.1:{port}.");
            return true;
        }

        /// <summary>Guest: connect to 127.0.0.1:port and wait (up to timeoutMs) for the welcome, then
        /// enter the room it describes as a new local player. False if no host answered.</summary>
        public static bool Join(int port, string nick, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var link = new Link { Tcp = new TcpClient() };
            while (!link.Tcp.Connected)
            {
                try { link.Tcp.Connect(IPAddress.Loopback, port); }
                catch (SocketException)
                {
                    if (DateTime.UtcNow > until) return false;
                    Thread.Sleep(100);
                    link.Tcp.Dispose(); link.Tcp = new TcpClient();
                }
            }
            links.Add(link);
            Start(link);
            link.Send(Hello, 0, nick);
            while (true)
            {
                if (inbox.TryDequeue(out var m))
                {
                    if (m.Kind == Closed) break;
                    if (m.Kind != Welcome) continue;
                    var d = (object[])m.Data;
                    var room = new Room((string)d[0], (int)d[1]);
                    Room.Merge(room.CustomProperties, (Hashtable)d[3]);
                    foreach (object[] p in (object[])d[4])
                        room.AddPlayer(new Player((int)p[0], (string)p[1], false) { CustomProperties = (Hashtable)p[2] });
                    room.MasterClientId = (int)d[2];
                    PhotonNetwork.JoinRoom(room, new Player(m.Actor, nick, true));
                    PhotonNetwork.Transport = (actor, e) => link.Send(Event, actor, e);
                    PhotonNetwork.HasProcess = actor => true;   // the host knows; it drops what no process takes
                    Console.WriteLine($"[Info   : Photon] Joined room '{room.Name}' on 127.0.0.1:{port} as actor {m.Actor}; in the room: "
                        + string.Join(", ", room.Players.Values.Where(p => !p.IsLocal).Select(p => $"{p.NickName} (actor {p.ActorNumber}{(p.IsMasterClient ? ", master" : "")})")) + ".");
                    return true;
                }
                if (DateTime.UtcNow > until) break;
                Thread.Sleep(10);
            }
            link.Tcp.Dispose();
            links.Clear();
            return false;
        }

        /// <summary>Acts on what came in since the last frame (main thread).</summary>
        public static void Pump()
        {
            while (inbox.TryDequeue(out var m))
            {
                try { Handle(m.From, m.Kind, m.Actor, m.Data); }
                catch (Exception ex) { Console.WriteLine($"[Error  : Photon] Room server frame {m.Kind} failed: {ex}"); }
            }
            // A guest no longer in the host's room (kicked, or the host left) is disconnected.
            if (hosting)
                foreach (var l in links.Where(l => PhotonNetwork.CurrentRoom?.GetPlayer(l.Actor) == null)) l.Tcp.Dispose();
        }

        static void Handle(Link from, byte kind, int actor, object data)
        {
            var room = PhotonNetwork.CurrentRoom;
            switch (kind)
            {
                case Hello when hosting && room != null:
                    lastActor = Math.Max(lastActor, room.Players.Keys.DefaultIfEmpty(0).Max()) + 1;
                    from.Actor = lastActor;
                    var players = room.Players.Values.OrderBy(p => p.ActorNumber)
                        .Select(p => (object)new object[] { p.ActorNumber, p.NickName, p.CustomProperties }).ToArray();
                    from.Send(Welcome, from.Actor, new object[] { room.Name, room.MaxPlayers, room.MasterClientId, room.CustomProperties, players });
                    foreach (var l in links) l.Send(Joined, from.Actor, new object[] { (string)data, new Hashtable() });
                    links.Add(from);
                    GameStandIn.PlayerJoined(new Player(from.Actor, (string)data, false));
                    break;
                case Joined:
                    var d = (object[])data;
                    GameStandIn.PlayerJoined(new Player(actor, (string)d[0], false) { CustomProperties = (Hashtable)d[1] });
                    break;
                case Left: GameStandIn.PlayerLeft(actor); break;
                case Event:
                    var e = (EventData)data;
                    if (!hosting) { PhotonNetwork.Deliver(e); break; }
                    e.Sender = from.Actor;   // the server says who sent it
                    if (PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber) PhotonNetwork.Deliver(e);
                    else links.FirstOrDefault(l => l.Actor == actor && l != from)?.Send(Event, actor, e);
                    break;
                case Closed:
                    if (!links.Remove(from)) break;
                    from.Tcp.Dispose();
                    if (!hosting)
                    {
                        Console.WriteLine("[Info   : Photon] The room server closed the connection.");
                        foreach (int a in room != null ? room.Players.Keys.Where(a => a != PhotonNetwork.LocalPlayer.ActorNumber).ToList() : new List<int>())
                            GameStandIn.PlayerLeft(a);
                        break;
                    }
                    foreach (var l in links) l.Send(Left, from.Actor, null);
                    GameStandIn.PlayerLeft(from.Actor);
                    break;
            }
        }

        /// <summary>Reads a link's frames into the inbox until it drops.</summary>
        static void Start(Link link) => Background(() =>
        {
            try
            {
                var r = new BinaryReader(link.Tcp.GetStream());
                while (true)
                {
                    byte kind = r.ReadByte();
                    int actor = r.ReadInt32();
                    inbox.Enqueue((link, kind, actor, kind == Event ? StandInWire.ReadEvent(r) : StandInWire.Read(r)));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException || ex is InvalidDataException) { }
            finally { inbox.Enqueue((link, Closed, 0, null)); }
        });

        static void Background(ThreadStart run)
        {
            new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }
    }
}
