/*
 * Entry point started by BepInEx. Awake stores the logger for the other classes, binds the three
 * settings, applies the password hooks and links the character screen into the menu library. Other
 * classes read the static Log and config entries, so they rely on Awake having run first.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Hlidskjalf
{
    /// <summary>
    /// The dependency attribute makes BepInEx load this plugin only alongside the menu library at
    /// version 1.6.0 or later.
    /// </summary>
    [BepInPlugin(PluginGuid, Name, PluginVersion)]
    [BepInDependency("dalsalix.runeskald", "1.6.0")]
    [Runeskald.Compat.RuneskaldModAttribute(Runeskald.Pure.ModRequirement.Optional, Runeskald.Pure.VersionMatch.Minimum)]
    public class HlidskjalfPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalsalix.Hlidskjalf";
        public const string Name = "Hlidskjalf";
        public const string PluginVersion = "0.3.0";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> OpenOnStart;
        internal static ConfigEntry<bool> RememberPasswords;
        internal static ConfigEntry<string> Background;

        private void Awake()
        {
            // Set first so everything below, and every other class, can log.
            Log = Logger;
            OpenOnStart = Config.Bind("General", "OpenOnStart", true,
                "This menu takes the place of the game's start menu (characters, worlds, servers, Options, Quit). Off: the game's own start menu, with a Characters button that opens this menu.");
            // AcceptableValueList limits the setting to these three names.
            Background = Config.Bind("General", "Background", "Still",
                new ConfigDescription("Behind the menu: Still (a still picture of the game's dawn camp scene, without your character), LoadingArt (the game's loading-screen painting) or Live (the moving start scene).",
                                      new AcceptableValueList<string>("Still", "LoadingArt", "Live")));
            RememberPasswords = Config.Bind("General", "RememberPasswords", false,
                "Remember the password of servers you join from the character screen. Passwords are stored encrypted for your Windows user in BepInEx/Hlidskjalf, never in this file. The tick box on the screen changes this setting.");

            // Patches only the handlers in PasswordPatches, not the whole assembly.
            new Harmony(PluginGuid).CreateClassProcessor(typeof(PasswordPatches)).Patch();

            // The button, placed below the menu's entries with order -10, opens CharacterScreen
            // with a null argument.
            Runeskald.UI.MainMenu.AddButton("Characters",
                () => CharacterScreen.Open(null), Runeskald.UI.MenuPlace.Below, -10);
            // Attached to the plugin's own GameObject, so the watcher lives as long as the plugin.
            gameObject.AddComponent<CharacterScreen.Watcher>();
            Runeskald.UI.GameUI.ControlsReady += scene =>
            {
                // Only the main menu scene's ready event reaches the character screen.
                if (scene == Runeskald.UI.UiScene.MainMenu) CharacterScreen.OnMenuReady();
            };
            Logger.LogInfo($"{Name} {PluginVersion} loaded");
        }
    }
}
