/*
 * Drives the game's start screen, FejdStartup.instance, through its public methods and through
 * private members looked up once by reflection. Starting a world or joining a server first chooses
 * the character the game's way, then sets the world or server and calls the game's own start or
 * join. Joining also opens a PasswordPatches session before connecting. World and character
 * deletion go through the game's save system and clear its cache so later lists are reread. Calls
 * that need the start screen do nothing without it, except Quit, which then quits the application.
 * Start, join and create also do nothing while Ready is false.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Hlidskjalf
{
    // The menu's seam onto the game's start screen: characters are chosen, worlds
    // started and servers joined through the game's own code. Reflected members that
    // this game version lacks leave Ready false.
    internal static class GameStart
    {
        /// <summary>
        /// Each lookup yields null when the game lacks that member; Ready checks the five used by
        /// start and join, so Invoke is never reached on a null.
        /// </summary>
        private static readonly MethodInfo SetSelectedProfile =
            AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile", new[] { typeof(string) });

        private static readonly MethodInfo SelectCharacter = AccessTools.Method(typeof(FejdStartup), "SelectCharacter",
                                                                                new[] { typeof(string), typeof(FileHelpers.FileSource) });

        private static readonly FieldInfo QueuedJoin = AccessTools.Field(typeof(FejdStartup), "m_queuedJoinServer");
        private static readonly FieldInfo WorldField = AccessTools.Field(typeof(FejdStartup), "m_world");
        /// <summary>
        /// Only SelectedProfileName reads these two and checks them itself, so they are not part of
        /// Ready.
        /// </summary>
        private static readonly FieldInfo ProfilesField = AccessTools.Field(typeof(FejdStartup), "m_profiles");
        private static readonly FieldInfo ProfileIndexField = AccessTools.Field(typeof(FejdStartup), "m_profileIndex");
        private static readonly MethodInfo PasswordSetter = AccessTools.PropertySetter(typeof(FejdStartup), "ServerPassword");

        internal static bool Ready
        {
            get
            {
                // The lookups never change after type load, so the answer is fixed for the run.
                bool ok = SetSelectedProfile != null && SelectCharacter != null && QueuedJoin != null &&
                          WorldField != null && PasswordSetter != null;
                // _warned limits the error to one log line however often Ready is read.
                if (!ok && !_warned)
                {
                    _warned = true;
                    HlidskjalfPlugin.Log.LogError("This game version has changed its start menu code; starting from this menu is off. Turn OpenOnStart off to use the game's own menu.");
                }
                return ok;
            }
        }

        private static bool _warned;

        // The game's own sequence for choosing a character in the character grid.
        private static bool Choose(FejdStartup fs, PlayerProfile profile)
        {
            // Both steps take the profile's file name; the second also needs its file source.
            SetSelectedProfile.Invoke(fs, new object[] { profile.GetFilename() });
            SelectCharacter.Invoke(fs, new object[] { profile.GetFilename(), profile.m_fileSource });
            // Clears any server the game had queued, so choosing a character does not also set off
            // a pending join.
            QueuedJoin.SetValue(fs, ServerJoinData.None);
            // Always true; no caller uses the result.
            return true;
        }

        internal static void StartWorld(PlayerProfile profile, World world)
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || !Ready || profile == null || world == null) return;
            Choose(fs, profile);
            WorldField.SetValue(fs, world);
            // Both toggles are cleared before OnWorldStart, so the world starts with the open and
            // public server options off whatever they last showed.
            fs.m_openServerToggle.isOn = false;
            fs.m_publicServerToggle.isOn = false;
            fs.OnWorldStart();
        }

        internal static void JoinServer(PlayerProfile profile, ServerJoinData server, string password)
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || !Ready || profile == null) return;
            Choose(fs, profile);
            // Must come before SetServerToJoin and JoinServer: it records the game's current
            // password and installs the saved one while the connection has not yet started.
            PasswordPatches.Begin(server, password);
            fs.SetServerToJoin(server);
            fs.JoinServer();
        }

        // The game's own sequence for New World, without its popup panels.
        internal static World CreateWorld(string name, string seed, bool cloud)
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || !Ready) return null;
            fs.m_newWorldName.text = name;
            fs.m_newWorldSeed.text = seed;
            // The main menu's visibility is recorded here and restored after the game's own step,
            // and the start and create panels are hidden again.
            bool mainMenuActive = fs.m_mainMenu.activeSelf;
            fs.OnNewWorldDone(!cloud);
            fs.m_startGamePanel.SetActive(false);
            fs.m_createWorldPanel.SetActive(false);
            fs.m_mainMenu.SetActive(mainMenuActive);
            // Finds the new world by name in a freshly read world list; null when none matches,
            // the first match when names repeat.
            return SaveSystem.GetWorldList().FirstOrDefault(w => w != null && w.m_name == name);
        }

        internal static void DeleteWorld(World world)
        {
            if (world == null) return;
            World.RemoveWorld(world.m_name, world.m_fileSource);
            // Clearing the cache makes the next GetWorldList reflect the removal.
            SaveSystem.InvalidateCache(SaveDataType.World);
        }

        internal static void DeleteCharacter(PlayerProfile profile)
        {
            if (profile == null) return;
            // Deletes at most one save: the first not yet deleted whose primary file is in the
            // profile's file source and whose name equals the profile's file name, ignoring case.
            foreach (SaveWithBackups s in SaveSystem.GetSavesByType(SaveDataType.Character))
            {
                SaveFile primary = s?.PrimaryFile;
                if (primary == null || s.IsDeleted || primary.m_source != profile.m_fileSource ||
                    !string.Equals(s.Name, profile.GetFilename(), StringComparison.OrdinalIgnoreCase)) continue;
                SaveSystem.Delete(primary);
                break;
            }
            // Cleared even when nothing matched.
            SaveSystem.InvalidateCache(SaveDataType.Character);
        }

        internal static void SetPassword(string password)
        {
            // A static property's setter, so it is invoked with a null target; nothing happens
            // when the game lacks it.
            if (PasswordSetter != null) PasswordSetter.Invoke(null, new object[] { password });
        }

        // Opens the game's own new-character panel.
        internal static void NewCharacter()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null) return;
            // Does not check Ready, since it uses no reflected members.
            fs.OnStartGame();
            fs.OnCharacterNew();
        }

        // The character the game currently has selected: the file name of its profile.
        internal static string SelectedProfileName()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || ProfilesField == null || ProfileIndexField == null) return null;
            var profiles = ProfilesField.GetValue(fs) as System.Collections.Generic.List<PlayerProfile>;
            // An index outside the list, such as -1 with three profiles, gives null rather than
            // throwing.
            int index = (int)ProfileIndexField.GetValue(fs);
            return profiles != null && index >= 0 && index < profiles.Count ? profiles[index].GetFilename() : null;
        }

        internal static void Options()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs != null) fs.OnButtonSettings();
        }

        internal static void Quit()
        {
            FejdStartup fs = FejdStartup.instance;
            // With no start screen the application quits directly.
            if (fs != null) fs.OnAbort();
            else UnityEngine.Application.Quit();
        }
    }
}
