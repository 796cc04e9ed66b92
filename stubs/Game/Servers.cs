/*
 * Stand-in for the game's saved server lists and matchmaking (ServerJoinData, LocalServerList,
 * ServerListGui, ServerMatchmakingData, MultiBackendMatchmaking), and for the game servers
 * themselves (GameServers): not the game and no network. The host declares which servers exist,
 * online or not, with their name, players, password and published card; a list's Tick asks the
 * matchmaking stand-in about its servers, which are unknown until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ServerJoinData
{
    public enum JoinType { None, Dedicated, PlayFab }

    public static readonly ServerJoinData None = new ServerJoinData(JoinType.None, "");
    public JoinType m_type;
    private readonly string m_address;

    public ServerJoinData(JoinType type, string address)
    {
        m_type = type;
        m_address = address ?? "";
    }

    public bool IsValid => m_type != JoinType.None && m_address.Length > 0;
    public override string ToString() { return m_address; }
    public override bool Equals(object o) { return o is ServerJoinData s && s.m_type == m_type && s.m_address == m_address; }
    public override int GetHashCode() { return HashCode.Combine(m_type, m_address); }
}

/// <summary>A game server the host declares; the stand-in for the server on the other end.</summary>
public class GameServer
{
    public ServerJoinData Join;
    public string Name;
    public bool Online = true;
    public int Players;
    public int Limit = 10;
    public string Password;
    /// <summary>The card it publishes for the menu library, or null.</summary>
    public Runeskald.Net.ServerCard Card;
}

public static class GameServers
{
    private static readonly Dictionary<ServerJoinData, GameServer> Declared = new Dictionary<ServerJoinData, GameServer>();
    public static void Declare(GameServer server) { Declared[server.Join] = server; }
    public static GameServer Find(ServerJoinData join) { return join != null && Declared.TryGetValue(join, out GameServer s) ? s : null; }
    public static void Clear() { Declared.Clear(); MultiBackendMatchmaking.Known.Clear(); }
}

public enum OnlineStatus { Unknown, Online, Offline }

public static class OnlineStatusExtensions
{
    public static bool IsOnline(this OnlineStatus status) { return status == OnlineStatus.Online; }
}

public struct ServerMatchmakingData
{
    public bool IsValid;
    public OnlineStatus m_onlineStatus;
    public string m_serverName;
    public uint m_playerCount;
    public uint m_playerLimit;
}

public static class MultiBackendMatchmaking
{
    internal static readonly Dictionary<ServerJoinData, ServerMatchmakingData> Known = new Dictionary<ServerJoinData, ServerMatchmakingData>();

    /// <summary>Asks about each server; a server nobody declared answers as offline.</summary>
    internal static void Refresh(IEnumerable<ServerJoinData> servers)
    {
        foreach (ServerJoinData s in servers)
        {
            GameServer g = GameServers.Find(s);
            bool up = g != null && g.Online;
            Known[s] = new ServerMatchmakingData
            {
                IsValid = true,
                m_onlineStatus = up ? OnlineStatus.Online : OnlineStatus.Offline,
                m_serverName = up ? g.Name : null,
                m_playerCount = up ? (uint)g.Players : 0,
                m_playerLimit = up ? (uint)g.Limit : 0
            };
        }
    }

    public static string GetServerName(ServerJoinData s) { return Known.TryGetValue(s, out var d) ? d.m_serverName : null; }
    public static ServerMatchmakingData GetServerMatchmakingData(ServerJoinData s) { return Known.TryGetValue(s, out var d) ? d : default; }
}

public static class ServerListGui
{
    /// <summary>Set by the host: the folder the saved server lists live in.</summary>
    public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "servers");

    public static string[] GetServerListLocations(string name) { return new[] { Path.Combine(Folder, name + "_servers.txt") }; }
}

/// <summary>A saved server list, one server a line: its kind, a tab and its address.</summary>
public class LocalServerList : IDisposable
{
    private readonly List<ServerJoinData> _servers = new List<ServerJoinData>();
    private readonly string[] _locations;
    public string Name { get; }

    public LocalServerList(string name, string[] locations)
    {
        Name = name;
        _locations = locations;
        string file = locations.FirstOrDefault(File.Exists);
        if (file == null) return;
        foreach (string line in File.ReadAllLines(file))
        {
            string[] parts = line.Split('\t');
            if (parts.Length == 2 && Enum.TryParse(parts[0], out ServerJoinData.JoinType type))
                _servers.Add(new ServerJoinData(type, parts[1]));
        }
    }

    public int Count => _servers.Count;
    public ServerJoinData this[int index] => _servers[index];
    public bool Contains(ServerJoinData s) { return _servers.Contains(s); }
    public void Add(ServerJoinData s) { _servers.Add(s); }
    public void Remove(ServerJoinData s) { _servers.Remove(s); }

    public void Save(bool cloud)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_locations[0]));
        File.WriteAllLines(_locations[0], _servers.Select(s => s.m_type + "\t" + s).ToArray());
    }

    public void Tick() { MultiBackendMatchmaking.Refresh(_servers); }
    public void Dispose() { }
}
