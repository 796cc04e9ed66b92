/*
 * Does the host's part: lays out the game's start screen on the stand-ins, then loads the menu
 * library's plug-in and Hlidskjalf the way BepInEx does, by adding them to a GameObject. The tests
 * start the plug-in through this same host.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Runeskald.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hlidskjalf.Example
{
    public static class GameHost
    {
        /// <summary>Starts over with no objects, saves, servers or prefs; files go under root.</summary>
        public static void Reset(string root)
        {
            Host.Reset();
            SaveSystem.Clear();
            GameServers.Clear();
            PlatformPrefs.Clear();
            ZNet.Reset();
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            SaveSystem.Folder = Path.Combine(root, "saves");
            ServerListGui.Folder = Path.Combine(root, "servers");
            Version.Current = "0.221.4";
        }

        /// <summary>The game's start screen: main menu, character select and its panels, camera, preview point, art and fonts.</summary>
        public static FejdStartup LayStartScreen()
        {
            var menu = new GameObject("FejdStartup");
            FejdStartup fs = menu.AddComponent<FejdStartup>();
            GameObject Panel(string name, bool on)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(menu.transform, false);
                go.SetActive(on);
                return go;
            }
            fs.m_mainMenu = Panel("MainMenu", true);
            foreach (string entry in new[] { "Start game", "Settings", "Exit" })
                Runeskald.UI.GameUI.CreateButton(fs.m_mainMenu.transform, entry, null).gameObject.name = entry;
            fs.m_characterSelectScreen = Panel("CharacterSelect", false);
            fs.m_selectCharacterPanel = Panel("SelectCharacter", true);
            fs.m_selectCharacterPanel.transform.SetParent(fs.m_characterSelectScreen.transform, false);
            fs.m_newCharacterPanel = Panel("NewCharacter", false);
            fs.m_newCharacterPanel.transform.SetParent(fs.m_characterSelectScreen.transform, false);
            fs.m_startGamePanel = Panel("StartGame", false);
            fs.m_createWorldPanel = Panel("CreateWorld", false);
            fs.m_settingsPanel = Panel("Settings", false);
            fs.m_connectionFailedPanel = Panel("ConnectionFailed", false);
            fs.m_connectionFailedError = fs.m_connectionFailedPanel.AddComponent<TextMeshProUGUI>();
            fs.m_versionLabel = Panel("Version", true).AddComponent<TextMeshProUGUI>();
            fs.m_versionLabel.text = "Version " + Version.GetVersionString();
            fs.m_openServerToggle = Panel("OpenServer", true).AddComponent<Toggle>();
            fs.m_publicServerToggle = Panel("PublicServer", true).AddComponent<Toggle>();
            fs.m_newWorldName = Panel("NewWorldName", true).AddComponent<TMP_InputField>();
            fs.m_newWorldSeed = Panel("NewWorldSeed", true).AddComponent<TMP_InputField>();
            fs.m_manageSavesMenu = Panel("ManageSaves", false).AddComponent<ManageSavesMenu>();
            fs.m_mainCamera = new GameObject("Main Camera", typeof(Camera));
            fs.m_characterPreviewPoint = new GameObject("PreviewPoint").transform;
            fs.m_characterPreviewPoint.position = new Vector3(0f, 30f, 5f);
            // The game's art and fonts, as blank placeholders.
            foreach (string art in new[] { "Valheim_DeepNorth_Logo", "load_bkg" })
                Sprite.Create(new Texture2D(2048, 1024), new Rect(0f, 0f, 2048f, 1024f), new Vector2(0.5f, 0.5f)).name = art;
            foreach (string font in new[] { "GameSerif-Bold", "GameSerif-Regular" })
                new TMP_FontAsset().name = font;
            return fs;
        }

        /// <summary>Loads the plug-ins as BepInEx does, the menu library first.</summary>
        public static HlidskjalfPlugin LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<RuneskaldPlugin>();
            return manager.AddComponent<HlidskjalfPlugin>();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Frame();
        }

        public static GameObject Find(string name)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name);
        }

        /// <summary>Clicks the shown, enabled button under root whose label reads text, as a person would.</summary>
        public static void Click(Transform root, string text)
        {
            Button b = root.GetComponentsInChildren<Button>()
                .FirstOrDefault(x => x.interactable && x.GetComponentInChildren<TMP_Text>(true)?.text == text);
            if (b == null) throw new InvalidOperationException($"No button \"{text}\" to click");
            b.onClick.Invoke();
        }

        /// <summary>The texts a person sees in a window: every active text under it, rich-text tags left out.</summary>
        public static string[] Texts(Transform window)
        {
            return window.GetComponentsInChildren<TMP_Text>()
                .Select(t => System.Text.RegularExpressions.Regex.Replace(t.text, "<[^>]*>", "").Replace("\u200B", ""))
                .Where(t => t.Length > 0).ToArray();
        }

        /// <summary>A save laid out in code: a character with seconds played per world, last saved hoursAgo.</summary>
        public static PlayerProfile Character(string file, string name, double? hoursAgo, params (string World, float Seconds)[] played)
        {
            var p = new PlayerProfile(file, name, FileHelpers.FileSource.Local);
            foreach (var w in played) p.m_playerStats[0].m_knownWorlds[w.World] = w.Seconds;
            SaveSystem.Add(p, hoursAgo == null ? DateTime.MinValue : DateTime.UtcNow.AddHours(-hoursAgo.Value));
            return p;
        }

        public static World World(string name, FileHelpers.FileSource source = FileHelpers.FileSource.Local)
        {
            var w = new World(name, "seed" + name, source);
            SaveSystem.Add(w, DateTime.UtcNow);
            return w;
        }

        /// <summary>Writes a server into the game's saved list "favorite" or "recent".</summary>
        public static ServerJoinData SavedServer(string list, string address)
        {
            var server = new ServerJoinData(ServerJoinData.JoinType.Dedicated, address);
            var saved = new LocalServerList(list, ServerListGui.GetServerListLocations(list));
            saved.Add(server);
            saved.Save(false);
            return server;
        }
    }
}
