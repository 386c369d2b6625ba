using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanviVan;

/// <summary>
/// PLAYERS — flight and no-clip.
///
/// Fly — only our player's own rigidbody. Gravity is turned off and the
/// velocity is driven directly. No-clip also disables the player's colliders
/// and moves the transform instead; flying works without it.
///
/// The host can grant either to another player (it only applies if they run
/// this mod too) and can tow a player along behind someone.
/// </summary>
internal static class FlightController
{
    /// <summary>
    /// These codes must match on every client running the mod and stay clear of other custom events
    /// in the room. Photon reserves 200 and above.
    /// </summary>
    internal const byte EventCode = 197;
    internal const byte CrouchEventCode = 196;
    internal const byte EnergyEventCode = 195;

    /// <summary>What the host has granted each player, by SteamID.</summary>
    internal static readonly Dictionary<string, bool> GrantedFlight = new Dictionary<string, bool>();
    internal static readonly Dictionary<string, bool> GrantedNoclip = new Dictionary<string, bool>();

    public static bool Flying;
    public static bool Noclip;

    private static bool _applied;
    private static float _originalGravity;
    private static bool _originalUseGravity;
    private static readonly List<Collider> _disabled = new List<Collider>();

    /// <summary>
    /// Once per frame: entering a state saves gravity and zeroes it; leaving
    /// the state restores both. Called from Update.
    /// </summary>
    public static void Tick()
    {
        if (!Plugin.Ready)
            return;

        PlayerController pc = PlayerController.instance;
        if (pc == null || pc.rb == null)
        {
            // Player destroyed while flying (died/left) — forget the state so a
            // respawned controller isn't driven through a dead one.
            RestoreColliders();
            _applied = false;
            return;
        }

        bool wanted = Flying || Noclip;

        // Gravity is saved only on entry. Saving every frame would capture the zero written below,
        // and leaving would then restore zero.
        if (wanted && !_applied)
        {
            _originalGravity    = pc.CustomGravity;
            _originalUseGravity = pc.rb.useGravity;
            _applied            = true;
        }
        else if (!wanted && _applied)
        {
            pc.CustomGravity = _originalGravity;
            pc.rb.useGravity = _originalUseGravity;
            // No-clip leaves the body kinematic. It is cleared on every exit, even when only
            // flight was on.
            pc.rb.isKinematic = false;
            // The tumble body is kinematic unless the player is actually
            // tumbling, so put it back that way.
            PlayerAvatar avatarRestore = PlayerAvatar.instance;
            if (avatarRestore != null && avatarRestore.tumble != null)
            {
                Rigidbody tumbleBody = avatarRestore.tumble.GetComponent<Rigidbody>();
                if (tumbleBody != null)
                    tumbleBody.isKinematic = !avatarRestore.isTumbling;
            }
            RestoreColliders();
            _applied = false;
            return;
        }

        if (!wanted)
            return;

        // Switching from no-clip to plain flight while airborne turns the colliders back on
        // without leaving the flying state.
        if (Noclip)
            DisableColliders(pc);
        else
            RestoreColliders();

        pc.CustomGravity = 0f;
        pc.rb.useGravity = false;
    }

    /// <summary>
    /// Called once per physics step. Flight drives the rigidbody's velocity;
    /// no-clip holds the rigidbody kinematic and moves the transform.
    /// </summary>
    public static void ApplyMovement(PlayerController pc)
    {
        if (!Plugin.Ready || (!Flying && !Noclip) || !_applied)
            return;
        if (pc == null || pc.rb == null)
            return;

        // Held every physics step, not just on state change — anything that
        // re-asserts gravity loses to a fresh zero here.
        pc.CustomGravity = 0f;
        pc.rb.useGravity = false;

        // ReadMoveDirection never exceeds length 1, so speed never exceeds FlightSpeed. At speed
        // 10, W plus Space gives 10, not 14.1.
        Vector3 velocity = ReadMoveDirection() * Plugin.FlightSpeed.Value;

        if (Noclip)
        {
            PlayerAvatar avatar = PlayerAvatar.instance;

            // While tumbling, the tumble body is held kinematic with its
            // physics cancelled and moved along with the player.
            if (avatar != null && avatar.isTumbling && avatar.tumble != null)
            {
                Rigidbody tumbleBody = avatar.tumble.GetComponent<Rigidbody>();
                if (tumbleBody != null)
                {
                    tumbleBody.isKinematic = true;
                    tumbleBody.velocity = Vector3.zero;
                    tumbleBody.angularVelocity = Vector3.zero;
                }

                // Its colliders go off as well, and are restored together with
                // the player's own.
                foreach (Collider c in avatar.tumble.GetComponentsInChildren<Collider>(true))
                {
                    // Triggers are left alone. Colliders already off are skipped, so a collider
                    // disabled on an earlier step isn't recorded twice.
                    if (c != null && c.enabled && !c.isTrigger)
                    {
                        c.enabled = false;
                        _disabled.Add(c);
                    }
                }

                // Distance per step is velocity × fixedDeltaTime. For example, 10 m/s at 0.02 s
                // moves 0.2 m.
                avatar.tumble.transform.position += velocity * Time.fixedDeltaTime;
            }

            // Kinematic so physics doesn't fight the transform move. Velocities are zeroed so no
            // momentum is carried into the moment no-clip ends.
            pc.rb.isKinematic = true;
            pc.rb.velocity = Vector3.zero;
            pc.rb.angularVelocity = Vector3.zero;

            pc.transform.position += velocity * Time.fixedDeltaTime;
            return;
        }

        // This undoes the kinematic flag left by an earlier no-clip step when only flight remains.
        if (pc.rb.isKinematic)
            pc.rb.isKinematic = false;

        pc.rb.velocity = velocity;
        pc.rb.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Camera-relative: W goes where you're looking (vertically too — look up,
    /// press W, rise). Jump rises and sprint descends; without the game's input
    /// manager, Space rises and Ctrl descends.
    /// </summary>
    private static Vector3 ReadMoveDirection()
    {
        Camera cam = Camera.main;
        // With no main camera, world axes stand in, so W flies along world +Z.
        Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;

        Vector2 move = Vector2.zero;
        float vertical = 0f;

        // Two sources: the game's InputManager when it exists, the raw
        // keyboard otherwise.
        InputManager input = InputManager.instance;
        if (input != null)
        {
            move = input.GetMovement();
            if (input.KeyHold(InputKey.Jump))
                vertical += 1f;
            if (input.KeyHold(InputKey.Sprint))
                vertical -= 1f;
        }
        else
        {
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.wKey.isPressed) move.y += 1f;
                if (kb.sKey.isPressed) move.y -= 1f;
                if (kb.dKey.isPressed) move.x += 1f;
                if (kb.aKey.isPressed) move.x -= 1f;
                if (kb.spaceKey.isPressed) vertical += 1f;
                if (kb.leftCtrlKey.isPressed) vertical -= 1f;
            }
        }

        Vector3 dir = forward * move.y + right * move.x + Vector3.up * vertical;
        // The length is capped at 1 but never scaled up. W plus D (length √2) is normalised, while
        // a partial stick tilt keeps its analogue magnitude.
        return dir.sqrMagnitude > 1f ? dir.normalized : dir;
    }

    /// <summary>
    /// Every collider that owns the player: root, the PlayerCollision object,
    /// and the controller's collision references.
    /// </summary>
    private static void DisableColliders(PlayerController pc)
    {
        if (_disabled.Count > 0)
            return; // already off

        Collect(pc.gameObject);
        if (PlayerCollision.instance != null)
            Collect(PlayerCollision.instance.gameObject);
        if (pc.PlayerCollision != null)
            Collect(pc.PlayerCollision.gameObject);
        if (pc.CollisionController != null)
            Collect(pc.CollisionController.gameObject);
        if (pc.CollisionGrounded != null)
            Collect(pc.CollisionGrounded.gameObject);

        Plugin.Log.LogInfo($"[LanviVan] Noclip: disabled {_disabled.Count} player collider(s).");
    }

    private static void Collect(GameObject root)
    {
        if (root == null)
            return;

        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            // Colliders that were already off are not collected, so restoring never turns on one
            // the game disabled itself.
            if (c == null || !c.enabled || c.isTrigger)
                continue;
            // The collected roots can overlap. Each collider is recorded once, so restore touches
            // it once.
            if (_disabled.Contains(c))
                continue;

            c.enabled = false;
            _disabled.Add(c);
        }
    }

    private static void RestoreColliders()
    {
        foreach (Collider c in _disabled)
        {
            if (c != null)
                c.enabled = true;
        }
        // The guard in DisableColliders checks Count, so clearing is what allows the next no-clip
        // to collect afresh.
        _disabled.Clear();
    }


    public static void ToggleSelfFlight()
    {
        Flying = !Flying;
        DevActions.Notify(Flying ? "Flight: ON (Space up, Ctrl down)." : "Flight: OFF.");
    }

    public static void ToggleSelfNoclip()
    {
        Noclip = !Noclip;
        DevActions.Notify(Noclip ? "No-collision: ON (you also hover)." : "No-collision: OFF.");
    }

    /// <summary>Host-only, targeted: stored by SteamID, applied directly when
    /// the target is us and sent to the target otherwise.</summary>
    public static void SetForPlayer(PlayerAvatar target, bool flight, bool noclip)
    {
        if (target == null || !DevActions.Allowed())
            return;

        string steamId = SemiFunc.PlayerGetSteamID(target);
        if (string.IsNullOrEmpty(steamId))
            return;

        // Grants are stored before anything is sent, so HasFlight reports them even for a player
        // without the mod.
        GrantedFlight[steamId] = flight;
        GrantedNoclip[steamId] = noclip;

        // Flying looks exactly like speed/warping — excuse it so the grant
        // doesn't trip the anti-cheat.
        AntiCheat.Excuse(steamId, 10f);

        if (target.isLocal)
        {
            Flying = flight;
            Noclip = noclip;
        }
        else if (SemiFunc.IsMultiplayer())
        {
            // The order must match OnEvent: id, flight, then noclip. Every other client receives
            // the packet and keeps it only if the id is its own.
            object[] data = { steamId, flight, noclip };
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        DevActions.Notify($"{SemiFunc.PlayerGetName(target)}: fly={flight}, noclip={noclip} "
                          + "(only applies if they run LanviVan).");
    }

    public static bool HasFlight(PlayerAvatar p)
    {
        if (p == null) return false;
        if (p.isLocal) return Flying;
        // A player with no entry counts as not granted.
        return GrantedFlight.TryGetValue(SemiFunc.PlayerGetSteamID(p), out bool on) && on;
    }

    public static bool HasNoclip(PlayerAvatar p)
    {
        if (p == null) return false;
        if (p.isLocal) return Noclip;
        return GrantedNoclip.TryGetValue(SemiFunc.PlayerGetSteamID(p), out bool on) && on;
    }

    /// <summary>
    /// Towing — someone else follows along, through walls (TickTow just
    /// teleports them step by step). Only the host can set it.
    /// </summary>
    internal static string TowedId;

    /// <summary>The tow's reference point — the player who requested it through
    /// the relay, or null when the host's own camera is followed.</summary>
    private static PlayerAvatar _tower;
    private static bool _towerIsGuest;

    private static float _nextTow;

    public static bool IsTowing(PlayerAvatar p)
    {
        // Checking TowedId first keeps a player whose SteamID is null from matching when no tow is
        // running.
        return p != null && TowedId != null && TowedId == SemiFunc.PlayerGetSteamID(p);
    }

    public static void ToggleTow(PlayerAvatar target)
    {
        if (target == null || !DevActions.Allowed())
            return;

        string steamId = SemiFunc.PlayerGetSteamID(target);
        if (TowedId == steamId)
        {
            TowedId = null;
            DevActions.Notify("Stopped towing " + SemiFunc.PlayerGetName(target) + ".");
            return;
        }

        TowedId = steamId;
        // Requester is null when the host toggled the tow directly. In that case the tow follows
        // the host's camera.
        _tower = Relay.Requester;
        _towerIsGuest = _tower != null;
        DevActions.Notify("Towing " + SemiFunc.PlayerGetName(target) + " — they follow you, through walls.");
    }

    /// <summary>Stops any tow without a notice. Returns whether one was
    /// running.</summary>
    public static bool StopTow()
    {
        if (TowedId == null)
            return false;
        TowedId = null;
        _tower = null;
        _towerIsGuest = false;
        return true;
    }

    /// <summary>Host only, fifteen times a second: moves the towed player one
    /// step toward a point in front of whoever they follow.</summary>
    public static void TickTow()
    {
        if (TowedId == null || !Plugin.Ready)
            return;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        if (Time.time < _nextTow)
            return;
        // Steps come about 0.067 s apart. With TowStep at 2, the towed player moves up to 30 m/s.
        _nextTow = Time.time + 1f / 15f;

        PlayerAvatar target = SemiFunc.PlayerAvatarGetFromSteamID(TowedId);
        if (target == null)
        {
            TowedId = null; // they left
            return;
        }

        Vector3 anchor;

        if (_towerIsGuest)
        {
            // If the tower is dead/left, just drop the tow.
            if (_tower == null)
            {
                TowedId = null;
                _towerIsGuest = false;
                return;
            }
            // The anchor sits 1.2 m up and 2.5 m ahead of the tower's body.
            anchor = _tower.transform.position + Vector3.up * 1.2f + _tower.transform.forward * 2.5f;
        }
        else
        {
            Camera cam = Camera.main;
            PlayerAvatar local = SemiFunc.PlayerGetLocal();
            if (cam == null || local == null)
                return;
            anchor = cam.transform.position + cam.transform.forward * 2.5f;
        }

        Vector3 cur = target.transform.position;
        // The floor of 0.5 means a zero or negative TowStep still makes progress. MoveTowards
        // stops exactly on the anchor without overshooting.
        float maxStep = Mathf.Max(0.5f, Plugin.TowStep.Value);
        Vector3 pos = Vector3.MoveTowards(cur, anchor, maxStep);
        DevActions.TeleportPlayer(target, pos, target.transform.rotation);
    }
    /// <summary>MasterClient only — sends the infinite-energy list to everyone
    /// else. The receiver filters by Sender == MasterClientId anyway.</summary>
    public static void SendEnergyState()
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient)
            return;

        // The list is sent whole as a snapshot, and the receiver replaces its set with it. That is
        // how removals reach guests.
        string[] ids = new List<string>(DevActions.InfiniteEnergy).ToArray();
        object[] data = { ids };
        PhotonNetwork.RaiseEvent(EnergyEventCode, data,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    /// <summary>
    /// Sends a player's forced/blocked crouch state to everyone else. Nothing
    /// is sent offline or for our own player; receivers only accept it from
    /// the MasterClient.
    /// </summary>
    public static void SendCrouchState(PlayerAvatar target)
    {
        if (target == null)
            return;

        string steamId = SemiFunc.PlayerGetSteamID(target);
        if (string.IsNullOrEmpty(steamId))
            return;

        bool force = PlayerPunish.ForceCrouch.Contains(steamId);
        bool block = PlayerPunish.BlockCrouch.Contains(steamId);

        // Our own player's crouch state already lives in the local sets, so nothing is sent for
        // it.
        if (!SemiFunc.IsMultiplayer() || target.isLocal)
            return;

        object[] data = { steamId, force, block };
        PhotonNetwork.RaiseEvent(CrouchEventCode, data,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }


    private static bool _hooked;

    public static void HookEvents()
    {
        // Without this guard, a second subscription would handle every event twice.
        if (_hooked)
            return;
        _hooked = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code == EnergyEventCode)
        {
            // Outside a room the sender check is skipped and the packet is accepted.
            if (PhotonNetwork.CurrentRoom != null
                && e.Sender != PhotonNetwork.CurrentRoom.MasterClientId)
                return;

            if (e.CustomData is object[] arr && arr.Length >= 1 && arr[0] is string[] ids)
            {
                DevActions.InfiniteEnergy.Clear();
                foreach (string id in ids)
                    DevActions.InfiniteEnergy.Add(id);
            }
            return;
        }

        if (e.Code == CrouchEventCode)
        {
            // Only the host's own state counts — ignore a stray packet
            // from anyone else rather than letting it lock/unlock you.
            if (PhotonNetwork.CurrentRoom != null
                && e.Sender != PhotonNetwork.CurrentRoom.MasterClientId)
                return;

            if (e.CustomData is object[] arr && arr.Length >= 3)
            {
                string id = arr[0] as string;
                // A missing or non-bool value reads as false, so a malformed packet clears the
                // flag rather than setting it.
                bool force = arr[1] is bool b1 && b1;
                bool block = arr[2] is bool b2 && b2;
                if (id != null)
                {
                    if (force)
                        PlayerPunish.ForceCrouch.Add(id);
                    else
                        PlayerPunish.ForceCrouch.Remove(id);

                    if (block)
                        PlayerPunish.BlockCrouch.Add(id);
                    else
                        PlayerPunish.BlockCrouch.Remove(id);
                }
            }
            return;
        }

        if (e.Code != EventCode)
            return;

        // Only the host's own flags count.
        if (PhotonNetwork.CurrentRoom != null
            && e.Sender != PhotonNetwork.CurrentRoom.MasterClientId)
            return;

        if (e.CustomData is not object[] data || data.Length < 3)
            return;

        string steam = data[0] as string;
        PlayerAvatar local = SemiFunc.PlayerGetLocal();
        // Grants are broadcast, so each client drops any packet carrying someone else's id.
        if (local == null || steam != SemiFunc.PlayerGetSteamID(local))
            return;

        Flying = data[1] is bool f && f;
        Noclip = data[2] is bool n && n;
        DevActions.Notify($"Host set your fly={Flying}, noclip={Noclip}.");
    }
}
