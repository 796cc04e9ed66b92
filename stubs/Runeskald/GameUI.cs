/*
 * A small working replacement for the menu library Runeskald's UI part (Runeskald.UI), written
 * from the plug-in's calls: not the library itself. Its plug-in makes a canvas once the game's
 * start screen is there and raises ControlsReady(UiScene.MainMenu); the Create calls build windows,
 * lists, buttons, texts, toggles and input fields on the Unity stand-in, and MainMenu puts extra
 * buttons into the game's main menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI
{
    public enum UiScene { MainMenu, InGame }
    public enum GameFont { Regular, Bold }
    public enum MenuPlace { Above, Below }

    public static class GameUI
    {
        private static RectTransform _canvas;
        public static bool ControlsAvailable => _canvas != null;
        public static event Action<UiScene> ControlsReady;

        internal static void Ready(UiScene scene)
        {
            _canvas = (RectTransform)new GameObject("RuneskaldCanvas", typeof(RectTransform)).transform;
            _canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
            MainMenu.Place();
            ControlsReady?.Invoke(scene);
        }

        internal static void Reset() { _canvas = null; ControlsReady = null; }

        /// <summary>A window on the canvas, with the title on top when one is given; it starts active only when asked.</summary>
        public static RectTransform CreateWindow(string name, Vector2 size, string title, bool active)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_canvas, false);
            rt.sizeDelta = size;
            if (title != null)
            {
                TextMeshProUGUI t = CreateText(rt, title, 28f, GameFont.Bold, TextAlignmentOptions.Center);
                t.gameObject.name = "Title";
            }
            go.SetActive(active);
            return rt;
        }

        /// <summary>Returns the list's content; its parent's parent is the scroll view.</summary>
        public static RectTransform CreateScrollList(Transform parent, Vector2 size)
        {
            RectTransform view = Part("ScrollView", parent, size, typeof(ScrollRect));
            RectTransform viewport = Part("Viewport", view, size);
            RectTransform content = Part("Content", viewport, new Vector2(size.x, 0f));
            view.GetComponent<ScrollRect>().content = content;
            return content;
        }

        public static Button CreateButton(Transform parent, string text, Action action, Vector2 size = default)
        {
            RectTransform rt = Part("Button", parent, size, typeof(Image), typeof(Button));
            CreateText(rt, text, 20f, GameFont.Bold, TextAlignmentOptions.Center);
            var button = rt.GetComponent<Button>();
            button.onClick.AddListener(() => action?.Invoke());
            return button;
        }

        public static TextMeshProUGUI CreateText(Transform parent, string text, float size, GameFont font, TextAlignmentOptions alignment)
        {
            var t = Part("Text", parent, default, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.font = Font(font);
            t.alignment = alignment;
            return t;
        }

        public static Toggle CreateToggle(Transform parent, bool on, Action<bool> changed)
        {
            var toggle = Part("Toggle", parent, new Vector2(30f, 30f), typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
            toggle.isOn = on;
            toggle.onValueChanged.AddListener(v => changed?.Invoke(v));
            return toggle;
        }

        public static TMP_InputField CreateInputField(Transform parent, string text, string placeholder, Vector2 size)
        {
            var field = Part("InputField", parent, size, typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            field.textComponent = CreateText(field.transform, "", 18f, GameFont.Regular, TextAlignmentOptions.Left);
            if (placeholder != null) CreateText(field.transform, placeholder, 18f, GameFont.Regular, TextAlignmentOptions.Left).gameObject.name = "Placeholder";
            field.text = text;
            return field;
        }

        public static void AddTooltip(GameObject target, string title, string text)
        {
            Tooltip tip = target.GetComponent<Tooltip>() ?? target.AddComponent<Tooltip>();
            tip.Title = title;
            tip.Text = text;
        }

        public static void CloseOnEscape(GameObject target) { target.AddComponent<EscapeCloser>(); }

        /// <summary>The game's font asset of that weight; null while the game has not loaded it.</summary>
        public static TMP_FontAsset Font(GameFont font)
        {
            return Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f.name.EndsWith("-" + font));
        }

        private static RectTransform Part(string name, Transform parent, Vector2 size, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }
    }

    public class Tooltip : MonoBehaviour
    {
        public string Title;
        public string Text;
    }

    internal class EscapeCloser : MonoBehaviour
    {
        private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) gameObject.SetActive(false); }
    }

    public static class MainMenu
    {
        private sealed class Entry { public string Text; public Action Action; public MenuPlace Place; public int Order; }

        private static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>A button in the game's main menu, placed once the menu is ready.</summary>
        public static void AddButton(string text, Action action, MenuPlace place, int order)
        {
            Entries.Add(new Entry { Text = text, Action = action, Place = place, Order = order });
            if (GameUI.ControlsAvailable) Place();
        }

        internal static void Reset() { Entries.Clear(); }

        /// <summary>Above: before the game's entries; Below: after them; each side in order of Order.</summary>
        internal static void Place()
        {
            Transform menu = FejdStartup.instance?.m_mainMenu?.transform;
            if (menu == null) return;
            foreach (Entry e in Entries.OrderBy(e => e.Order))
            {
                Transform old = menu.Cast<Transform>().FirstOrDefault(t => t.gameObject.name == "MenuButton:" + e.Text);
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                Button b = GameUI.CreateButton(menu, e.Text, e.Action);
                b.gameObject.name = "MenuButton:" + e.Text;
            }
            var above = Entries.Where(e => e.Place == MenuPlace.Above).OrderByDescending(e => e.Order);
            foreach (Entry e in above)
                menu.Cast<Transform>().First(t => t.gameObject.name == "MenuButton:" + e.Text).SetAsFirstSibling();
        }
    }

    /// <summary>The menu library's own plug-in, which the host loads before the plug-ins that use it.</summary>
    [BepInPlugin("dalsalix.runeskald", "Runeskald", "1.6.0")]
    public class RuneskaldPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            GameUI.Reset();
            MainMenu.Reset();
            ZNet.Connected -= Net.ServerCards.Visited;
            ZNet.Connected += Net.ServerCards.Visited;
        }

        private void Update()
        {
            if (!GameUI.ControlsAvailable && FejdStartup.instance != null) GameUI.Ready(UiScene.MainMenu);
        }
    }
}
