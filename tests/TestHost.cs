// Starts the plug-in through the example's host for each test, with fresh files and state.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Hlidskjalf.Example;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hlidskjalf.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor below rebuilds the host and
    /// the plug-in's static state before every test.
    /// </summary>
    public abstract class HostTest
    {
        /// <summary>
        /// Each process gets one folder, deleted and rebuilt per test. The tests run one at a time
        /// because they share this folder and static fields.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "hlidskjalf-tests-" + Environment.ProcessId);
        /// <summary>
        /// The plug-in's own files, passwords.dat and servers-seen.txt, are expected in this folder
        /// under Root.
        /// </summary>
        protected static readonly string Store = Path.Combine(Root, "BepInEx", "Hlidskjalf");
        protected FejdStartup Fs;

        protected HostTest()
        {
            // Removes files left over from the previous test so each test starts with no saves.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            GameHost.Reset(Root);
            FileHelpers.CloudStorageSupportedAndEnabled = false;
            // Nulls the cached password and seen maps and clears the _unread flags. _lastWrite at
            // its minimum lets the first seen stamp be written at once.
            SetStatic(typeof(PasswordStore), "_saved", null);
            SetStatic(typeof(PasswordStore), "_unread", false);
            SetStatic(typeof(ServerSeen), "_seen", null);
            SetStatic(typeof(ServerSeen), "_unread", false);
            SetStatic(typeof(ServerSeen), "_lastWrite", DateTime.MinValue);
            // _page is set through Enum.ToObject because its enum type is not named here; it gets
            // the value 0.
            var page = typeof(CharacterScreen).GetField("_page", BindingFlags.NonPublic | BindingFlags.Static);
            page.SetValue(null, Enum.ToObject(page.FieldType, 0));
        }

        protected static void SetStatic(Type type, string field, object value)
        {
            // Reaches only non-public static fields; an unknown name makes GetField return null,
            // and SetValue on it throws.
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        protected static object Private(object target, string member)
        {
            // Reads a non-public instance field declared on the target's runtime type.
            return target.GetType().GetField(member, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>Lays out the start screen, loads the plug-ins; settings may be changed before the first frame.</summary>
        protected void Start(Action beforeFrames = null)
        {
            // beforeFrames runs after loading but before the two frames, so settings it changes
            // are in place when the screen first decides whether to open.
            Fs = GameHost.LayStartScreen();
            GameHost.LoadPlugins();
            beforeFrames?.Invoke();
            GameHost.Frames(2);
        }

        protected static Transform Left => GameHost.Find("HlidskjalfCharacters").transform;
        protected static Transform Right => GameHost.Find("HlidskjalfWhereTo").transform;
        protected static Transform Dialog(string name) => GameHost.Find(name).transform;
        protected static void Click(Transform root, string label) { GameHost.Click(root, label); }
        protected static string Text(Transform root) { return string.Join("\n", GameHost.Texts(root)); }
        /// <summary>
        /// Invokes the row button's click handlers directly, with no pointer event.
        /// </summary>
        protected static void Pick(string row) { GameHost.Find(row).GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); }
        /// <summary>
        /// The first text under a row is taken as its label.
        /// </summary>
        protected static string Label(string row) { return GameHost.Texts(GameHost.Find(row).transform)[0]; }

        protected static UnityEngine.UI.Button Button(Transform root, string label)
        {
            // Single throws unless exactly one button carries the label; inactive texts count too.
            return root.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>(true).text == label);
        }

        protected static ServerJoinData Server(string address) { return new ServerJoinData(ServerJoinData.JoinType.Dedicated, address); }

        /// <summary>Writes a saved password line as passwords.dat holds it: key and sealed value, each Base64.</summary>
        protected static void StorePasswordLine(ServerJoinData s)
        {
            Directory.CreateDirectory(Store);
            // The key is Base64 of the UTF-8 server key, followed by a tab and a fixed Base64
            // value. Clearing _saved afterwards makes the store reread the file.
            File.AppendAllLines(Path.Combine(Store, "passwords.dat"),
                new[] { Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(PasswordStore.KeyOf(s))) + "\tc2VhbGVk" });
            SetStatic(typeof(PasswordStore), "_saved", null);
        }
    }
}
