/*
 * Stand-in for Steam (Steamworks.NET): the signed-in user is one fixed local SteamID, and lobbies
 * are kept in memory with their member limit and data. No Steam client is reached.
 */
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseFull = 4 }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(76561190000000001UL);
    }

    public static class SteamMatchmaking
    {
        private class Lobby
        {
            public int limit;
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
        }

        private static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();

        /// <summary>
        /// Unlike Steamworks.NET, whose CreateLobby also takes a lobby type and answers later
        /// through a call result, this stub returns the new lobby's ID at once, counting up from a
        /// fixed base.
        /// </summary>
        public static CSteamID CreateLobby(int cMaxMembers)
        {
            var id = new CSteamID(109775240000000000UL + (ulong)lobbies.Count);
            lobbies[id.m_SteamID] = new Lobby { limit = cMaxMembers };
            return id;
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby)) return false;
            lobby.data[pchKey] = pchValue;
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) && lobby.data.TryGetValue(pchKey, out var v) ? v : "";

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) =>
            lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.limit : 0;
    }
}
