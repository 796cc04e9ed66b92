// The servers page, joining with a saved password, the password store and the last-seen stamps.
using System;
using System.IO;
using System.Linq;
using Hlidskjalf.Example;
using Runeskald.Net;
using Runeskald.Pure;
using Xunit;

namespace Hlidskjalf.Tests
{
    public class ServerTests : HostTest
    {
        /// <summary>
        /// These are the saved servers laid out by LayServers; their addresses also name the rows.
        /// </summary>
        private ServerJoinData _alpha, _beta, _gamma, _delta;
        private PlayerProfile _astrid;

        /// <summary>
        /// Lays one character, two favourite entries and three recent ones. Beta sits in both
        /// lists, so the page counts four distinct servers: alpha, beta, gamma and delta.
        /// </summary>
        private void LayServers()
        {
            _astrid = GameHost.Character("astrid", "Astrid", 2);
            _alpha = GameHost.SavedServer("favorite", "alpha.test:2456");
            _beta = GameHost.SavedServer("favorite", "beta.test:2456");
            GameHost.SavedServer("recent", "beta.test:2456");
            _gamma = GameHost.SavedServer("recent", "gamma.test:2456");
            _delta = GameHost.SavedServer("recent", "delta.test:2456");
        }

        [Fact]
        public void Servers_page_lists_favourites_then_recent_with_status_and_card()
        {
            LayServers();
            // Alpha's card holds two bosses and three lines. The expected label shows day 40, "2
            // of 7 bosses" and only the first two lines, and says "your mods fit" because the card
            // requires nothing.
            GameServers.Declare(new GameServer
            {
                Join = _alpha, Name = "Alpha", Players = 1, Limit = 10,
                Card = new ServerCard
                {
                    Message = "Skal", Color = "#FFD700", Day = 40, Bosses = new() { "Eikthyr", "The Elder" },
                    Lines = { new CardLine("PvP off"), new CardLine("Raids"), new CardLine("Unseen") }
                }
            });
            // Gamma's card requires some.mod 1.2, which its remembered card shows later.
            var gamma = new GameServer { Join = _gamma, Name = "Gamma", Card = new ServerCard { Requires = { ["some.mod"] = "1.2" } } };
            GameServers.Declare(gamma);
            Directory.CreateDirectory(Store);
            // A servers-seen.txt line is the server key, a tab and UTC ticks; this one marks beta
            // as seen online 3 hours ago.
            File.WriteAllText(Path.Combine(Store, "servers-seen.txt"),
                PasswordStore.KeyOf(_beta) + "\t" + DateTime.UtcNow.AddHours(-3).Ticks + "\n");
            // A visit to gamma leaves its card remembered; then gamma goes down.
            Start(() => { GameStart.JoinServer(_astrid, _gamma, null); gamma.Online = false; });
            // Epsilon is saved after the plug-in has started. Reopening the screen picks it up,
            // which makes five servers.
            GameHost.SavedServer("recent", "epsilon.test:2456");
            CharacterScreen.Open(null);

            // Favourites come first, then recent entries, with beta listed once.
            Click(Right, "Servers (5)");
            Assert.Equal(new[] { "Server:alpha.test:2456", "Server:beta.test:2456", "Server:gamma.test:2456", "Server:delta.test:2456", "Server:epsilon.test:2456" },
                Right.GetComponentsInChildren<UnityEngine.UI.Button>().Select(b => b.gameObject.name).Where(n => n.StartsWith("Server:")));
            // A server that has not answered yet reads "checking..." until status frames pass; 61
            // frames are enough here.
            Assert.Contains("checking...", Label("Server:epsilon.test:2456"));
            GameHost.Frames(61);
            Assert.Equal("Alpha   online now  -  1 player online (1/10)\nSkal  -  day 40  -  2 of 7 bosses  -  PvP off  -  Raids  -  your mods fit",
                Label("Server:alpha.test:2456"));
            // Beta's stamp from the file gives "last seen online 3 h ago". Gamma is now offline
            // but keeps the card from the visit and reads "last visited just now".
            Assert.StartsWith("beta.test:2456   last seen online 3 h ago", Label("Server:beta.test:2456"));
            Assert.Equal("gamma.test:2456   last visited just now\nneeds some.mod 1.2  -  last visit", Label("Server:gamma.test:2456"));
            Assert.StartsWith("delta.test:2456   offline", Label("Server:delta.test:2456"));
            Assert.StartsWith("epsilon.test:2456   offline", Label("Server:epsilon.test:2456"));
        }

        [Fact]
        public void Join_hands_the_saved_password_to_this_handshake_only()
        {
            LayServers();
            // Alpha is declared with the password pw.
            GameServers.Declare(new GameServer { Join = _alpha, Name = "Alpha", Password = "pw" });
            Start();
            // The game's password is set to old first. After the join with pw, the handshake must
            // have carried pw while the game's own value is still old.
            GameStart.SetPassword("old");
            GameStart.JoinServer(_astrid, _alpha, "pw");
            Assert.Equal("pw", ZNet.instance.SentPassword);
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Assert.Equal("old", FejdStartup.ServerPassword);

            // Through the screen, with nothing saved: the game asks and the typed password connects.
            GameStart.SetPassword(null);
            // With nothing saved, Join from the screen leaves the asking to the game. The password
            // typed into it then connects.
            CharacterScreen.Open(null);
            Click(Right, "Servers (4)");
            Pick("Server:alpha.test:2456");
            Click(Right, "Join");
            Assert.True(ZNet.instance.PasswordAsked);
            ZNet.instance.OnPasswordEntered("pw");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        }

        [Fact]
        public void A_refused_password_is_forgotten_and_other_errors_keep_it()
        {
            LayServers();
            // Alpha starts offline, so the first join fails on connecting and not on the password.
            var alpha = new GameServer { Join = _alpha, Name = "Alpha", Password = "pw", Online = false };
            GameServers.Declare(alpha);
            // The stored line makes PasswordStore.Has true for alpha before any join.
            StorePasswordLine(_alpha);
            Start();
            GameStart.SetPassword("old");
            GameStart.JoinServer(_astrid, _alpha, "stale");
            // A failed connection keeps the saved password.
            Assert.Equal(ZNet.ConnectionStatus.ErrorConnectFailed, ZNet.GetConnectionStatus());
            Assert.True(PasswordStore.Has(_alpha));

            // Once alpha is online, the wrong password gives ErrorPassword and shows the game's
            // failed panel. It also forgets the saved password and puts the game's own password
            // back to old.
            alpha.Online = true;
            GameStart.JoinServer(_astrid, _alpha, "stale");
            Assert.Equal(ZNet.ConnectionStatus.ErrorPassword, ZNet.GetConnectionStatus());
            Assert.True(Fs.m_connectionFailedPanel.activeSelf);
            Assert.False(PasswordStore.Has(_alpha));
            Assert.Equal("old", FejdStartup.ServerPassword);
        }

        [Fact]
        public void Remember_toggle_Forget_password_and_Remove_server()
        {
            LayServers();
            StorePasswordLine(_beta);
            Start();
            Click(Right, "Servers (4)");
            // The first toggle on the servers page is the remember switch; turning it on sets
            // RememberPasswords.
            UnityEngine.UI.Toggle remember = Right.GetComponentInChildren<UnityEngine.UI.Toggle>();
            remember.isOn = true;
            Assert.True(HlidskjalfPlugin.RememberPasswords.Value);

            // Beta's row notes its saved password. Forget password removes it from the store and
            // from the row, then disables the button.
            Pick("Server:beta.test:2456");
            Assert.Contains("password saved", Label("Server:beta.test:2456"));
            Click(Right, "Forget password");
            Assert.False(PasswordStore.Has(_beta));
            Assert.DoesNotContain("password saved", Label("Server:beta.test:2456"));
            Assert.False(Button(Right, "Forget password").interactable);

            // A new saved line for beta makes Remove warn that the password goes too. Confirming
            // takes beta out of both saved list files and out of the store.
            StorePasswordLine(_beta);
            Pick("Server:beta.test:2456");
            Click(Right, "Remove");
            Assert.Contains("Its saved password is forgotten too.", Text(Dialog("HlidskjalfConfirm")));
            Click(Dialog("HlidskjalfConfirm"), "Remove");
            foreach (string list in new[] { "favorite", "recent" })
                Assert.DoesNotContain("beta.test", File.ReadAllText(ServerListGui.GetServerListLocations(list)[0]));
            Assert.False(PasswordStore.Has(_beta));
            Assert.Null(GameHost.Find("Server:beta.test:2456"));
            Assert.NotNull(GameHost.Find("Server:delta.test:2456"));
            // Button throws unless exactly one button reads "Servers (3)", so this checks that the
            // count fell from 4 to 3.
            Button(Right, "Servers (3)");
        }

        [Fact]
        public void Password_store_reads_its_file_skips_lines_without_tab_and_stores_nothing_off_Windows()
        {
            GameHost.Character("astrid", "Astrid", 2);
            Start();
            // Only a and b get saved lines, with a line without a tab between them; c has none.
            ServerJoinData a = Server("a.test"), b = Server("b.test");
            StorePasswordLine(a);
            File.AppendAllLines(Path.Combine(Store, "passwords.dat"), new[] { "no tab here" });
            StorePasswordLine(b);
            // The tabless line is skipped and reading goes on, so b is still found.
            Assert.True(PasswordStore.Has(a) && PasswordStore.Has(b));
            // Forget reports whether a line was removed: false for c, true for a.
            Assert.False(PasswordStore.Forget(Server("c.test")));
            Assert.True(PasswordStore.Forget(a));
            // Clearing _saved makes the next call read passwords.dat again, so a must be gone from
            // the file and not only from memory.
            SetStatic(typeof(PasswordStore), "_saved", null);
            Assert.False(PasswordStore.Has(a));
            Assert.True(PasswordStore.Has(b));

            // Available is false in this run. Save then keeps nothing, and Get gives null for b
            // even though Has finds b.
            Assert.False(PasswordStore.Available);
            PasswordStore.Save(PasswordStore.KeyOf(a), "secret");
            Assert.False(PasswordStore.Has(a));
            Assert.Null(PasswordStore.Get(b));
        }

        [Fact]
        public void Last_seen_writes_at_most_once_in_30_seconds_flushes_and_reads_back()
        {
            GameHost.Character("astrid", "Astrid", 2);
            Start();
            string file = Path.Combine(Store, "servers-seen.txt");
            // The first stamp is written at once because the constructor set _lastWrite to its
            // minimum.
            ServerSeen.Online(Server("a.test"));
            Assert.Contains("Dedicated:a.test\t", File.ReadAllText(file));
            // A second stamp within 30 seconds stays in memory until Flush writes it.
            ServerSeen.Online(Server("b.test"));
            Assert.DoesNotContain("b.test", File.ReadAllText(file));
            ServerSeen.Flush();
            Assert.Contains("Dedicated:b.test\t", File.ReadAllText(file));

            // Clearing _seen makes LastOnline read the file back. Then b's stamp must fall within
            // the last minute, and c, never stamped, gives false.
            SetStatic(typeof(ServerSeen), "_seen", null);
            Assert.True(ServerSeen.LastOnline(Server("b.test"), out DateTime utc));
            Assert.InRange(DateTime.UtcNow - utc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.False(ServerSeen.LastOnline(Server("c.test"), out _));
        }
    }
}
