using System;

namespace LanviVan.Rules;

/// <summary>
/// Decides what a change of host means — a pure state machine, no Unity types, so it is
/// testable without a game. The answer is derived from the recorded legitimate host, not
/// from a property of the player who became host.
/// <para>
/// A host change where the old host left is genuine and the new host becomes legitimate.
/// A change back to the legitimate host while the old one is still present is a reclaim.
/// Any other change while the old host is still present is a hijack.
/// </para>
/// </summary>
public sealed class TakeoverPolicy
{
    public enum Outcome
    {
        /// <summary>Nothing changed — the common case.</summary>
        Steady,
        /// <summary>The old host left genuinely; the run is legitimately the new host's now.</summary>
        GenuineDeparture,
        /// <summary>Authority went back to the legitimate host.</summary>
        Reclaimed,
        /// <summary>Nobody left; the game moved authority to a new actor.</summary>
        Hijack,
    }

    /// <summary>The host under whose identity the run is known. 0 = nobody knows anyone yet.</summary>
    public int LegitimateHost { get; private set; }

    // What the host actually WAS — private, so it is only ever set together with the
    // legitimacy record in Start, or by Evaluate.
    private int _priorMaster;

    /// <summary>
    /// Start(0) leaves this unwatched, and so does ForgetHost.
    /// </summary>
    public bool Watching => LegitimateHost != 0;

    /// <summary>A run began under this host.</summary>
    public void Start(int currentMaster)
    {
        LegitimateHost = currentMaster;
        // Both are set together, so the first Evaluate compares against this host.
        _priorMaster = currentMaster;
    }

    /// <summary>
    /// Judge the change the game just applied. <paramref name="isPresent"/> answers whether
    /// an actor is still in the world — the departure test.
    /// LegitimateHost only moves on a genuine departure.
    /// </summary>
    public Outcome Evaluate(int newHost, Func<int, bool> isPresent)
    {
        var oldHost = _priorMaster;
        // The prior master moves on every call, hijacks included, so the next change is judged
        // against whoever actually held authority.
        _priorMaster = newHost;
        if (newHost == oldHost) return Outcome.Steady;

        // What has to be true is the old host being gone from the world.
        if (!isPresent(oldHost))
        {
            // The old host left for real, so the run belongs to the new host from here.
            LegitimateHost = newHost;
            return Outcome.GenuineDeparture;
        }

        // Reached only while the old host is still present. Start(1), then Evaluate(2) with 1
        // present, is a Hijack. A following Evaluate(1) with 2 present is Reclaimed.
        if (newHost == LegitimateHost) return Outcome.Reclaimed;

        return Outcome.Hijack;
    }

    /// <summary>The host left the room — there is nothing left to steal from.</summary>
    public void ForgetHost() => LegitimateHost = 0;

    /// <summary>A run ended.</summary>
    public void Reset()
    {
        // Unlike ForgetHost, this also clears the prior master.
        LegitimateHost = 0;
        _priorMaster = 0;
    }
}
