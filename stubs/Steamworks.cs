// Stand-in for Facepunch.Steamworks (the game's Steam library): a Steam id and a lobby as plain
// data. The game stand-in fills them in; nothing talks to Steam.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        /// <summary>Any non-zero id counts as valid.</summary>
        public bool IsValid => Value != 0;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; set; }
        public int MaxMembers { get; set; }
    }
}
