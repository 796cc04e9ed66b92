/*
 * The example start: lays out the game's start screen and a few saves in code, loads the plug-ins
 * the way BepInEx does, runs a few frames and prints what the opened screen shows.
 */
using System;
using System.IO;
using Hlidskjalf.Example;
using Runeskald.Net;
using Runeskald.Pure;
using UnityEngine;

string root = Path.Combine(Path.GetTempPath(), "hlidskjalf-example");
// Saved server lists are read back from disk and appended to, so leftovers from an earlier run
// would double the favourite and recent entries.
if (Directory.Exists(root)) Directory.Delete(root, true);
GameHost.Reset(root);

GameHost.Character("astrid", "Astrid", 2, ("Midgard", 3725f), ("Jotunheim", 600f));
GameHost.Character("bjorn", "Bjorn", 30, ("Midgard", 7200f));
// A null hoursAgo stores DateTime.MinValue, leaving Sigrun's save undated.
GameHost.Character("sigrun", "Sigrun", null);
GameHost.World("Midgard");
GameHost.World("Jotunheim");
ServerJoinData favourite = GameHost.SavedServer("favorite", "longship.example:2456");
GameHost.SavedServer("recent", "fjord.example:2456");
// Declared under data equal to the favourite's, so joining or ticking a list finds it; the recent
// server stays undeclared and answers as offline.
GameServers.Declare(new GameServer
{
    Join = favourite, Name = "The Longship", Players = 1, Limit = 10,
    Card = new ServerCard
    {
        Message = "Welcome, wanderer", Day = 112, Bosses = new() { "Eikthyr", "The Elder" },
        Lines = { new CardLine("PvP off"), new CardLine("Weekly raids"), new CardLine("Be kind") }
    }
});

// The start screen must exist before the plug-ins load, and the menu library loads before
// Hlidskjalf.
FejdStartup startup = GameHost.LayStartScreen();
GameHost.LoadPlugins();
GameHost.Frames(3);

void Print(string window)
{
    Transform w = GameHost.Find(window)?.transform;
    Console.WriteLine($"== {window} ({(w != null && w.gameObject.activeSelf ? "open" : "closed")})");
    if (w != null) foreach (string text in GameHost.Texts(w)) Console.WriteLine("  " + text.Replace("\n", "\n    "));
}
Print("HlidskjalfCharacters");
Print("HlidskjalfWhereTo");
// Click throws InvalidOperationException unless an enabled button's label reads exactly this text.
GameHost.Click(GameHost.Find("HlidskjalfWhereTo").transform, "Servers (2)");
GameHost.Frames(2);
Print("HlidskjalfWhereTo");
Console.WriteLine($"== game main menu {(startup.m_mainMenu.activeSelf ? "shown" : "hidden")}");
