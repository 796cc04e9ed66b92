/*
 * A small working replacement for the menu library Runeskald's server cards (Runeskald.Net,
 * Runeskald.Pure, Runeskald.Compat), written from the plug-in's calls: not the library itself. A
 * server may publish a card (in this host, the GameServer stand-in holds it); Request answers with
 * it and checks the mods it requires against the loaded plug-ins, and a server that publishes none
 * is answered with the card remembered from the player's last visit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Runeskald.Pure
{
    public enum ModRequirement { Required, Optional }
    public enum VersionMatch { Minimum, Exact }

    public class CardLine
    {
        public string Text;
        public CardLine(string text) { Text = text; }
    }
}

namespace Runeskald.Compat
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RuneskaldModAttribute : Attribute
    {
        public Pure.ModRequirement Requirement { get; }
        public Pure.VersionMatch Versions { get; }
        public RuneskaldModAttribute(Pure.ModRequirement requirement, Pure.VersionMatch match) { Requirement = requirement; Versions = match; }
    }
}

namespace Runeskald.Net
{
    public enum CardSource { None, Published, Remembered }
    public enum CardVerdict { Unknown, Compatible, Incompatible }

    public class ServerCard
    {
        public string Message;
        public string Color;
        public int? Day;
        /// <summary>The bosses beaten on the server, or null when it does not say.</summary>
        public List<string> Bosses;
        public List<Pure.CardLine> Lines = new List<Pure.CardLine>();
        /// <summary>Mods the server requires: plug-in GUID and the lowest version that fits.</summary>
        public Dictionary<string, string> Requires = new Dictionary<string, string>();
    }

    public class Problem
    {
        public string Message;
    }

    public class ServerCardAnswer
    {
        public ServerCard Card;
        public CardSource Source;
        public CardVerdict Verdict;
        public List<Problem> Problems = new List<Problem>();
    }

    public static class ServerCards
    {
        private static readonly Dictionary<ServerJoinData, (ServerCard Card, DateTime Utc)> Visits = new Dictionary<ServerJoinData, (ServerCard, DateTime)>();

        public static IReadOnlyList<string> KnownBosses { get; } =
            new[] { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        public static void Request(ServerJoinData server, Action<ServerCardAnswer> callback)
        {
            GameServer host = GameServers.Find(server);
            DateTime visited = default;
            ServerCard published = host != null && host.Online ? host.Card : null;
            ServerCard card = published ?? Remembered(server, ref visited);
            var answer = new ServerCardAnswer
            {
                Card = card,
                Source = card == null ? CardSource.None : published != null ? CardSource.Published : CardSource.Remembered
            };
            if (card != null)
            {
                answer.Problems = Check(card);
                answer.Verdict = answer.Problems.Count == 0 ? CardVerdict.Compatible : CardVerdict.Incompatible;
            }
            callback(answer);
        }

        public static ServerCard Remembered(ServerJoinData server, ref DateTime visitedUtc)
        {
            if (!Visits.TryGetValue(server, out var visit)) return null;
            visitedUtc = visit.Utc;
            return visit.Card;
        }

        /// <summary>Called when a join has connected: the server's card is kept with the time of the visit.</summary>
        internal static void Visited(GameServer server)
        {
            if (server.Card != null) Visits[server.Join] = (server.Card, DateTime.UtcNow);
        }

        private static List<Problem> Check(ServerCard card)
        {
            var loaded = Resources.FindObjectsOfTypeAll<BaseUnityPlugin>().Where(p => p.Info != null)
                .GroupBy(p => p.Info.GUID).ToDictionary(g => g.Key, g => g.First().Info.Version);
            var problems = new List<Problem>();
            foreach (var need in card.Requires)
            {
                var wanted = new System.Version(need.Value);
                if (!loaded.TryGetValue(need.Key, out System.Version have))
                    problems.Add(new Problem { Message = $"needs {need.Key} {wanted}" });
                else if (have < wanted)
                    problems.Add(new Problem { Message = $"needs {need.Key} {wanted} (you have {have})" });
            }
            return problems;
        }
    }
}
