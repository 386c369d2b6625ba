using System;
using System.Collections.Generic;

namespace LanviVan.Rules;

/// <summary>
/// Photon's per-owner network view ID budget — pure arithmetic, no Photon types. Owner N holds the
/// IDs <c>N * max + 1</c> to <c>N * max + max - 1</c>; owner 0 is the room.
/// <para>
/// Spawned monsters use the room's IDs first. With the host pool on they may then take the host's
/// own IDs, but only down to a reserve of one third of that pool: the last third is kept for the
/// orbs and items the game itself spawns once the room's IDs run out.
/// </para>
/// </summary>
public static class ViewIdBudget
{
    /// <summary>Where a spawn takes its view IDs from.</summary>
    public enum Pool
    {
        /// <summary>The room's shared IDs (owner 0).</summary>
        Room,
        /// <summary>The host's own IDs.</summary>
        Host,
        /// <summary>Neither pool has room: the spawn is refused.</summary>
        None,
    }

    /// <summary>Photon's IDs per owner (PhotonNetwork.MAX_VIEW_IDS); sub-ID 0 is never used.</summary>
    private const int PoolSize = 1000;

    /// <summary>
    /// Host IDs our own spawns must leave free: a third of the host's 999 usable IDs, so spawned
    /// monsters get at most the other two thirds.
    /// </summary>
    private const int HostReserve = (PoolSize - 1) / 3;

    /// <summary>
    /// Free IDs in <paramref name="owner"/>'s pool, given the IDs in use. IDs of other owners are
    /// ignored; a repeated ID is counted once.
    /// </summary>
    public static int Free(List<int> ids, int owner, int max)
    {
        if (max <= 1 || owner < 0) return 0;
        long first = (long)owner * max + 1, last = (long)owner * max + max - 1;
        var used = new HashSet<int>();
        if (ids != null)
            foreach (var id in ids)
                if (id >= first && id <= last) used.Add(id);
        return max - 1 - used.Count;
    }

    /// <summary>
    /// How many more spawns of <paramref name="views"/> IDs each fit: all of the room's free IDs,
    /// plus the host's free IDs above the reserve when <paramref name="useHost"/>.
    /// </summary>
    public static int Capacity(int roomFree, int hostFree, int views, bool useHost)
    {
        views = Math.Max(1, views);
        int n = Math.Max(0, roomFree) / views;
        if (useHost) n += HostSpendable(hostFree) / views;
        return n;
    }

    /// <summary>The pool the next spawn takes: the room while it fits, then the host's spendable IDs.</summary>
    public static Pool Choose(int roomFree, int hostFree, int views, bool useHost)
    {
        views = Math.Max(1, views);
        if (roomFree >= views) return Pool.Room;
        if (useHost && HostSpendable(hostFree) >= views) return Pool.Host;
        return Pool.None;
    }

    /// <summary>
    /// Whether the game's own room-object spawn of <paramref name="want"/> IDs has to move to the
    /// host's pool. <paramref name="room"/> tells whether the room could take it (then this is
    /// false). The game's spawns may use the whole host pool, the reserve included.
    /// False with <paramref name="room"/> false means the spawn fails.
    /// </summary>
    public static bool GameOverflow(int roomFree, int hostFree, int want, bool useHost, out bool room)
    {
        want = Math.Max(1, want);
        room = roomFree >= want;
        if (room) return false;
        return useHost && hostFree >= want;
    }

    private static int HostSpendable(int hostFree) => Math.Max(0, hostFree - HostReserve);
}
