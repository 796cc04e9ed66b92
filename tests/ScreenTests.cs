// One test a job of the screen, through the example's host, the menu library's plug-in and HlidskjalfPlugin.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Hlidskjalf.Example;
using Runeskald.Net;
using Runeskald.Pure;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hlidskjalf.Tests
{
    public class ScreenTests : HostTest
    {
        /// <summary>
        /// This is the colour a row is expected to take once it is picked or newly made. The stub's
        /// Color == compares it exactly, so every component must match.
        /// </summary>
        private static readonly Color Orange = new Color(1f, 0.63f, 0.24f);

        [Fact]
        public void Loading_binds_settings_patches_and_opens_over_the_menu()
        {
            // One character is enough for the screen to open over the menu on load, as the last
            // three asserts expect.
            GameHost.Character("astrid", "Astrid", 2);
            Start();
            Assert.True(HlidskjalfPlugin.OpenOnStart.Value);
            Assert.False(HlidskjalfPlugin.RememberPasswords.Value);
            Assert.Equal("Still", HlidskjalfPlugin.Background.Value);
            // The Background setting is expected to accept exactly these three names, in this
            // order.
            Assert.Equal(new[] { "Still", "LoadingArt", "Live" },
                ((BepInEx.Configuration.AcceptableValueList<string>)HlidskjalfPlugin.Background.Description.AcceptableValues).AcceptableValues);
            // Each of these four game methods must carry a Harmony patch whose owners include the
            // plug-in's GUID.
            foreach (var (type, name) in new[] { (typeof(ZNet), "RPC_ClientHandshake"), (typeof(ZNet), "OnPasswordEntered"),
                                                 (typeof(FejdStartup), "ShowConnectError"), (typeof(FejdStartup), "Awake") })
                Assert.Contains(HlidskjalfPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(type, name)).Owners);
            Transform menu = Fs.m_mainMenu.transform;
            // The Characters button is expected as the last child of the main menu.
            Assert.Equal("MenuButton:Characters", menu.GetChild(menu.childCount - 1).gameObject.name);
            Assert.True(CharacterScreen.Visible);
            Assert.False(Fs.m_mainMenu.activeSelf);
        }

        [Fact]
        public void Loading_leaves_the_game_menu_without_characters_or_with_OpenOnStart_off()
        {
            // With no character laid out, the screen stays shut and the game menu stays up.
            Start();
            Assert.False(CharacterScreen.Visible);
            Assert.True(Fs.m_mainMenu.activeSelf);

            // The second half resets the host and adds a character, so only OpenOnStart, set off
            // before the first frame, keeps the screen shut.
            GameHost.Reset(Root);
            GameHost.Character("astrid", "Astrid", 2);
            Start(() => HlidskjalfPlugin.OpenOnStart.Value = false);
            Assert.False(CharacterScreen.Visible);
            Assert.True(Fs.m_mainMenu.activeSelf);
        }

        [Fact]
        public void Watcher_opens_over_the_menu_and_over_character_select_with_its_character()
        {
            GameHost.Character("astrid", "Astrid", 2);
            GameHost.Character("bjorn", "Bjorn", 30);
            Start();
            // Options closes the screen. Showing the main menu again reopens it one frame later,
            // so the reopening comes from a per-frame watch and not from a click.
            Click(Right, "Options");
            Assert.False(CharacterScreen.Visible);
            Fs.m_mainMenu.SetActive(true);
            GameHost.Frames(1);
            Assert.True(CharacterScreen.Visible);

            // Here the character select screen is shown with bjorn selected through the game's
            // private SetSelectedProfile. One frame later the screen takes over, hides the select
            // screen and offers Bjorn's options.
            Click(Right, "Options");
            Fs.m_mainMenu.SetActive(false);
            Fs.m_characterSelectScreen.SetActive(true);
            AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile").Invoke(Fs, new object[] { "bjorn" });
            GameHost.Frames(1);
            Assert.True(CharacterScreen.Visible);
            Assert.False(Fs.m_characterSelectScreen.activeSelf);
            Assert.Contains("Bjorn - where to?", Text(Right));
        }

        [Fact]
        public void Characters_button_opens_and_Game_menu_brings_the_game_menu_back()
        {
            GameHost.Character("astrid", "Astrid", 2);
            Start(() => HlidskjalfPlugin.OpenOnStart.Value = false);
            // With OpenOnStart off the screen starts shut, so the Characters button in the main
            // menu is what opens it.
            Click(Fs.m_mainMenu.transform, "Characters");
            Assert.True(CharacterScreen.Visible);
            // Game menu closes the screen and makes the main menu active again.
            Click(Right, "Game menu");
            Assert.False(CharacterScreen.Visible);
            Assert.True(Fs.m_mainMenu.activeSelf);
        }

        [Fact]
        public void Character_list_orders_by_last_played_and_picking_refills_the_right()
        {
            // Judging by the labels below, each pair is a world name and seconds played. The
            // expected rows put astrid (2) before bjorn (30) and both characters with null last.
            GameHost.Character("bjorn", "Bjorn", 30, ("Midgard", 7200f));
            GameHost.Character("astrid", "Astrid", 2, ("Midgard", 3600f), ("Jotunheim", 125f));
            GameHost.Character("sigrun", "Sigrun", null);
            GameHost.Character("ulf", "Ulf", null, ("Midgard", 90f)).m_fileSource = FileHelpers.FileSource.Cloud;
            Start();
            string[] rows = Left.GetComponentsInChildren<Button>().Select(b => b.gameObject.name).Where(n => n.StartsWith("Character:")).ToArray();
            Assert.Equal(new[] { "Character:astrid", "Character:bjorn", "Character:sigrun", "Character:ulf" }, rows);
            // Astrid's 3600 + 125 = 3725 s is 62 min 5 s, so it shows as 1 h 2 min with the
            // seconds dropped. Ulf's 90 s likewise shows as 1 min.
            Assert.Equal("Astrid\n1 h 2 min played  -  last played 2 h ago", Label("Character:astrid"));
            Assert.Equal("Bjorn\n2 h 0 min played  -  yesterday", Label("Character:bjorn"));
            // Sigrun has neither playtime nor date and reads "not played yet". Ulf has 90 s but no
            // date, so it reads "no date known", and it gets a cloud note from its file source.
            Assert.Equal("Sigrun\n0 min played  -  not played yet", Label("Character:sigrun"));
            Assert.Equal("Ulf\n1 min played  -  no date known  -  cloud", Label("Character:ulf"));

            // Picking Bjorn turns only its row orange, puts Astrid's back to white and refills the
            // right panel with Bjorn's options.
            Pick("Character:bjorn");
            Assert.Equal(Orange, GameHost.Find("Character:bjorn").GetComponentInChildren<TMPro.TMP_Text>().color);
            Assert.Equal(Color.white, GameHost.Find("Character:astrid").GetComponentInChildren<TMPro.TMP_Text>().color);
            Assert.Contains("Bjorn - where to?", Text(Right));
        }

        [Fact]
        public void Preview_films_the_model_with_its_own_camera_turns_on_drag_and_stops_on_clear()
        {
            GameHost.Character("astrid", "Astrid", 2);
            Start();
            // The game's private player instance is the model the preview films.
            var model = (GameObject)Private(Fs, "m_playerInstance");
            Camera own = GameHost.Find("HlidskjalfCharacterCamera").GetComponent<Camera>();
            Assert.True(own.enabled);
            Assert.Same(GameHost.Find("CharacterView").GetComponent<RawImage>().texture, own.targetTexture);
            Renderer body = model.GetComponentInChildren<Renderer>();
            // Seen lists the renderers a camera draws. The body must be drawn by the plug-in's
            // camera, whose target texture feeds the RawImage, and not by the game's main camera.
            Assert.Contains(body, own.Seen);
            Assert.DoesNotContain(body, Fs.m_mainCamera.GetComponent<Camera>().Seen);
            // The model's own light is expected off while it is previewed.
            Assert.False(model.GetComponentInChildren<Light>().enabled);

            // A 40-pixel horizontal drag turns the model to a yaw of -20 degrees, which is half
            // the drag with the sign flipped.
            GameHost.Find("CharacterView").GetComponent<UnityEngine.EventSystems.IDragHandler>()
                .OnDrag(new UnityEngine.EventSystems.PointerEventData { delta = new Vector2(40f, 0f) });
            Assert.Equal(-20f, model.transform.eulerAngles.y);

            // New character hands over to the game's creation panel. The preview camera stops, the
            // model is destroyed and the screen closes. Unity's == counts a destroyed object as
            // null, so it is used for the model check.
            Click(Left, "New character");
            Assert.False(own.enabled);
            Assert.True(model == null);
            Assert.True(Fs.m_newCharacterPanel.activeSelf);
            Assert.True(Fs.m_characterSelectScreen.activeSelf);
            Assert.False(CharacterScreen.Visible);
        }

        [Fact]
        public void Delete_character_asks_then_chooses_the_next_and_clears_the_preview_when_none_is_left()
        {
            GameHost.Character("astrid", "Astrid", 2);
            GameHost.Character("bjorn", "Bjorn", 30);
            Start();
            // Astrid is the character picked on open, so the first Delete targets her. Nothing is
            // removed until the HlidskjalfConfirm dialog is confirmed.
            Click(Left, "Delete");
            Assert.Contains("Delete the character Astrid?", Text(Dialog("HlidskjalfConfirm")));
            Click(Dialog("HlidskjalfConfirm"), "Delete");
            // Only bjorn's profile is left on disk, Astrid's row is gone, and Bjorn becomes the
            // picked character.
            Assert.Equal(new[] { "bjorn" }, SaveSystem.GetAllPlayerProfiles().Select(p => p.GetFilename()));
            Assert.Null(GameHost.Find("Character:astrid"));
            Assert.Contains("Bjorn - where to?", Text(Right));

            // Deleting the last character must set the m_playerInstance field itself to null, not
            // merely destroy the object. The right panel must also lose its prompt.
            Click(Left, "Delete");
            Click(Dialog("HlidskjalfConfirm"), "Delete");
            Assert.Empty(SaveSystem.GetAllPlayerProfiles());
            Assert.Null(Private(Fs, "m_playerInstance"));
            Assert.DoesNotContain("where to?", Text(Right));
        }

        [Fact]
        public void Cloud_saves_opens_the_save_manager_and_the_screen_again_on_close()
        {
            GameHost.Character("astrid", "Astrid", 2);
            GameHost.Character("bjorn", "Bjorn", 30);
            GameHost.World("Midgard");
            Start();
            Pick("Character:bjorn");
            // Cloud saves on the left opens the game's manage-saves menu on the picked character
            // and closes the screen.
            Click(Left, "Cloud saves");
            ManageSavesMenu saves = Fs.m_manageSavesMenu;
            Assert.True(saves.gameObject.activeSelf);
            Assert.False(CharacterScreen.Visible);
            Assert.Equal((SaveDataType.Character, "bjorn"), (saves.ShownType, saves.Selected));
            // After bjorn is moved, closing the save menu reopens the screen on Bjorn. The row's
            // label now ends with the cloud note, so the list has been rebuilt.
            saves.MoveSelected();
            saves.Close();
            Assert.True(CharacterScreen.Visible);
            Assert.Contains("Bjorn - where to?", Text(Right));
            Assert.EndsWith("cloud", Label("Character:bjorn"));

            // The right panel's Cloud saves button opens the same menu, this time on the picked
            // world.
            Pick("World:Midgard");
            Click(Right, "Cloud saves");
            Assert.Equal((SaveDataType.World, "Midgard"), (saves.ShownType, saves.Selected));
        }

        [Fact]
        public void Local_worlds_order_and_notes_and_Start_starts_the_picked_world()
        {
            // Astrid played Vanaheim for 7200 s and Midgard for 60 s. The expected order puts
            // these two first, longest first, followed by the unplayed Alfheim and midgard2.
            GameHost.Character("astrid", "Astrid", 2, ("Midgard", 60f), ("Vanaheim", 7200f));
            GameHost.World("midgard2");
            GameHost.World("Midgard");
            GameHost.World("Alfheim", FileHelpers.FileSource.Cloud).m_dataError = World.SaveDataError.Corrupt;
            World vanaheim = GameHost.World("Vanaheim");
            Start();
            Assert.Equal(new[] { "World:Vanaheim", "World:Midgard", "World:Alfheim", "World:midgard2" },
                Right.GetComponentsInChildren<Button>().Select(b => b.gameObject.name).Where(n => n.StartsWith("World:")));
            // The corrupt cloud world is expected to read as new, with a note that the game will
            // check it and a cloud note.
            Assert.Equal("Alfheim\nnew  -  the game will check this world  -  cloud", Label("World:Alfheim"));
            // No world is picked on open, so Start stays disabled until a world row is picked.
            Assert.False(Button(Right, "Start").interactable);

            // The open-server toggle is set on here and is expected off after Start. Start hands
            // the picked world and astrid's profile to the game and closes the screen.
            Fs.m_openServerToggle.isOn = true;
            Pick("World:Vanaheim");
            Click(Right, "Start");
            Assert.Same(vanaheim, Fs.StartedWorld);
            Assert.Equal("astrid", Fs.StartedProfile.GetFilename());
            Assert.False(Fs.m_openServerToggle.isOn);
            Assert.False(CharacterScreen.Visible);
        }

        [Fact]
        public void Create_world_refuses_short_and_taken_names_and_makes_the_world_local_or_in_the_cloud()
        {
            GameHost.Character("astrid", "Astrid", 2);
            GameHost.World("Midgard");
            Start();
            Click(Right, "Create world");
            Transform d = Dialog("HlidskjalfNewWorld");
            var name = GameHost.Find("WorldName").GetComponent<TMPro.TMP_InputField>();
            var seed = GameHost.Find("WorldSeed").GetComponent<TMPro.TMP_InputField>();
            // Type goes through the field's input checks, unlike setting text. "Home" has 4
            // characters, one short of the 5 the message asks for.
            name.Type("Home");
            Assert.Contains("The name needs at least 5 letters or digits.", Text(d));
            Assert.False(Button(d, "Create").interactable);
            // Setting text directly still refreshes the message, here because Midgard already
            // exists.
            name.text = "Midgard";
            Assert.Contains("A world with this name exists already.", Text(d));
            Assert.False(Button(d, "Create").interactable);
            name.text = "";
            // Typing "Asgard!" drops the "!", which leaves 6 valid characters.
            name.Type("Asgard!");
            Assert.Equal("Asgard", name.text);
            string before = seed.text;
            // Random must replace the seed with a different one of 1 to 10 characters.
            Click(d, "Random");
            Assert.NotEqual(before, seed.text);
            Assert.InRange(seed.text.Length, 1, 10);
            // With cloud storage off, Create makes a local world with the shown seed and picks it,
            // so its row turns orange and Start is enabled. The game's menu and start panel stay
            // hidden.
            Click(d, "Create");
            World made = SaveSystem.GetWorldList().Single(w => w.m_name == "Asgard");
            Assert.Equal((seed.text, FileHelpers.FileSource.Local), (made.m_seedName, made.m_fileSource));
            Assert.True(Button(Right, "Start").interactable);
            Assert.Equal(Orange, GameHost.Find("World:Asgard").GetComponentInChildren<TMPro.TMP_Text>().color);
            Assert.True(Fs.m_mainMenu.activeSelf == false && !Fs.m_startGamePanel.activeSelf);

            // With cloud storage on, the same dialog makes the new world in the cloud.
            FileHelpers.CloudStorageSupportedAndEnabled = true;
            Click(Right, "Create world");
            GameHost.Find("WorldName").GetComponent<TMPro.TMP_InputField>().text = "Vanaheim";
            Click(Dialog("HlidskjalfNewWorld"), "Create");
            Assert.Equal(FileHelpers.FileSource.Cloud, SaveSystem.GetWorldList().Single(w => w.m_name == "Vanaheim").m_fileSource);
        }

        [Fact]
        public void Delete_world_asks_then_the_world_is_gone()
        {
            GameHost.Character("astrid", "Astrid", 2);
            GameHost.World("Midgard");
            Start();
            // Delete world asks through the same confirm dialog. Removing the only world leaves
            // the "No local worlds" text.
            Pick("World:Midgard");
            Click(Right, "Delete world");
            Click(Dialog("HlidskjalfConfirm"), "Delete");
            Assert.Empty(SaveSystem.GetWorldList());
            Assert.Contains("No local worlds", Text(Right));
        }

        [Fact]
        public void Options_and_Quit_reach_the_game()
        {
            GameHost.Character("astrid", "Astrid", 2);
            Start();
            // Quit is checked through the Application.QuitRequested flag. Options then opens the
            // game's settings panel and closes the screen.
            Click(Right, "Quit");
            Assert.True(Application.QuitRequested);
            Click(Right, "Options");
            Assert.True(Fs.m_settingsPanel.activeSelf);
            Assert.False(CharacterScreen.Visible);
        }

        [Fact]
        public void Background_follows_the_setting_with_logo_and_version()
        {
            GameHost.Character("astrid", "Astrid", 2);
            // Background is set to LoadingArt before the first frame, so the screen opens over the
            // game's load_bkg art along with the logo and version text.
            Start(() => HlidskjalfPlugin.Background.Value = "LoadingArt");
            GameObject background = GameHost.Find("HlidskjalfBackground");
            Sprite art = Resources.FindObjectsOfTypeAll<Sprite>().Single(s => s.name == "load_bkg");
            Assert.True(background.activeSelf);
            Assert.Same(art.texture, background.GetComponent<RawImage>().texture);
            Assert.True(GameHost.Find("HlidskjalfLogo").activeSelf);
            Assert.Equal("Valheim 0.221.4", GameHost.Find("HlidskjalfVersion").GetComponent<TMPro.TMP_Text>().text);

            // Options closes the screen, and a setting changed while it is shut applies at the
            // next Open. Here Live hides the background.
            Click(Right, "Options");
            HlidskjalfPlugin.Background.Value = "Live";
            CharacterScreen.Open(null);
            Assert.False(background.activeSelf);

            // Still keeps the background hidden after 30 frames and shows it by frame 70, with a
            // texture named HlidskjalfStill. The main camera is left with no target texture.
            Click(Right, "Options");
            HlidskjalfPlugin.Background.Value = "Still";
            CharacterScreen.Open(null);
            GameHost.Frames(30);
            Assert.False(background.activeSelf);
            GameHost.Frames(40);
            Assert.True(background.activeSelf);
            Assert.Equal("HlidskjalfStill", background.GetComponent<RawImage>().texture.name);
            Assert.Null(Fs.m_mainCamera.GetComponent<Camera>().targetTexture);
        }
    }
}
