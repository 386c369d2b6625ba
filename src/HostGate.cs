using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Restricts every LanviVan function to the host, unless
/// <see cref="Plugin.HostOnlyEverything"/> is turned off.
/// </summary>
internal static class HostGate
{
    public const string Refusal = "LanviVan is host-only: you aren't hosting this lobby.";

    /// <summary>True only while we are allowed to use the mod.</summary>
    public static bool Active
    {
        get
        {
            if (!Plugin.Ready) return false;
            // With host-only off, any client may use the mod once Ready. An exception counts as
            // not allowed.
            if (!Plugin.HostOnlyEverything.Value) return true;
            try { return SemiFunc.IsMasterClientOrSingleplayer(); }
            catch (Exception e) { Faults.Note(e); return false; }
        }
    }
}
