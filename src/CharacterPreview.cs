/*
 * Renders the start menu's character model through a private camera into a render texture, which a
 * UI RawImage shows, while keeping the model invisible to every other camera. CreateView must run
 * first to make the widget and texture. Show calls the game's private preview setup through
 * reflection, then Film(true) creates the camera lazily and enables it. Camera callbacks,
 * registered once, switch the model's renderers on just before our camera culls and off after it
 * renders. Clear stops filming, restores the model and its lights, then calls the game's own clear
 * method.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace Hlidskjalf
{
    internal static class CharacterPreview
    {
        private static bool _warned;
        /// <summary>
        /// Every access re-checks the three reflected members, but the warning is logged only the
        /// first time one is missing.
        /// </summary>
        private static bool Ready
        {
            get
            {
                bool ok = Setup != null && ClearMethod != null && Instance != null;
                if (!ok && !_warned)
                {
                    _warned = true;
                    HlidskjalfPlugin.Log.LogWarning(
                        "This game version has changed its character preview code; the character is not shown.");
                }
                return ok;
            }
        }
        /// <summary>
        /// Reflection looks the method up by exact name and PlayerProfile parameter, and the result
        /// is null if no match exists, which Ready then reports.
        /// </summary>
        private static readonly MethodInfo Setup =
            AccessTools.Method(typeof(FejdStartup), "SetupCharacterPreview", new[] { typeof(PlayerProfile) });
        private static readonly MethodInfo ClearMethod =
            AccessTools.Method(typeof(FejdStartup), "ClearCharacterPreview");
        private static readonly FieldInfo Instance =
            AccessTools.Field(typeof(FejdStartup), "m_playerInstance");
        // Our own camera, filmed into our own texture; it copies the game's main camera's
        // clear flags, background and HDR setting.
        private static Camera _camera;
        // Our own texture, at twice the widget's size.
        private static RenderTexture _texture;
        private static RawImage _image;
        private static bool _hooked;

        internal static RawImage CreateView(Transform parent, Vector2 size)
        {
            var go = new GameObject("CharacterView", typeof(RectTransform), typeof(RawImage), typeof(TurnOnDrag));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            _image = go.GetComponent<RawImage>();
            _image.color = Color.white;
            _image.raycastTarget = true;
            // The cast truncates before doubling, and depth is 24 bits; a 200 by 300.7 widget gets
            // a 400 by 600 texture.
            _texture = new RenderTexture((int)size.x * 2, (int)size.y * 2, 24, RenderTextureFormat.ARGB32);
            _texture.name = "HlidskjalfCharacterView";
            _texture.antiAliasing = 4;
            _image.texture = _texture;
            return _image;
        }

        // Dragging over the view turns the model left and right.
        private sealed class TurnOnDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
        {
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                var body = Character();
                // A horizontal drag turns the model about its up axis at half a degree per pixel;
                // dragging 40 pixels right rotates it by -20 degrees.
                if (body != null) body.transform.Rotate(0f, -e.delta.x * 0.5f, 0f);
            }
        }

        internal static void Show(PlayerProfile profile)
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || profile == null || !Ready) return;
            // Invoke wraps the game's exceptions in an outer exception, so the inner message is
            // logged, and filming still starts after a failure.
            try { Setup.Invoke(fs, new object[] { profile }); }
            catch (System.Exception e) { HlidskjalfPlugin.Log.LogWarning("Character preview: " + (e.InnerException ?? e).Message); }
            // Film the model ourselves into our own widget.
            Film(true);
        }

        internal static void Clear()
        {
            Film(false);
            FejdStartup fs = FejdStartup.instance;
            // Film(false) has already run, so the camera stops and the model is restored even when
            // this guard skips the game's clear because no model exists.
            if (fs == null || !Ready || Instance.GetValue(fs) == null) return;
            try { ClearMethod.Invoke(fs, null); }
            catch (System.Exception e) { HlidskjalfPlugin.Log.LogWarning("Character preview: " + (e.InnerException ?? e).Message); }
        }

        internal static void Film(bool on)
        {
            FejdStartup fs = FejdStartup.instance;
            // Filming cannot start before CreateView has made the texture.
            if (on && (fs == null || _texture == null)) return;
            if (on && _camera == null) MakeCamera(fs);
            if (_camera != null) _camera.enabled = on;
            if (!on) Visible(true);
            // The callbacks are registered at most once for the process, even when the first call
            // turns filming off, and they stay registered.
            if (_hooked) return;
            _hooked = true;
            // Show the model while our camera films it, and hide it again from every camera
            // that follows.
            Camera.onPreCull += c => { if (c != null && c == _camera) Visible(true); };
            Camera.onPostRender += c => { if (c != null && c == _camera) Visible(false); };
        }

        // Hide the character from every camera but ours. Does nothing if there is no preview.
        internal static void HideFromScene() { Visible(false); }

        /// <summary>
        /// Holds only the lights this class switched off, so lights that were already disabled stay
        /// disabled when shown again.
        /// </summary>
        private static readonly List<Light> _lightsOff = new List<Light>();
        // Hiding the model switches off its own lights, and showing it brings them back.
        private static void Visible(bool on)
        {
            GameObject model = Character();
            // Lights are restored before the model check, so they come back even if the model is
            // gone.
            if (on) { foreach (var l in _lightsOff) if (l != null) l.enabled = true; _lightsOff.Clear(); }
            if (model == null) return;
            // forceRenderingOff hides renderers without deactivating objects, and inactive
            // children are included.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !on;
            if (!on)
                foreach (var l in model.GetComponentsInChildren<Light>())
                    if (l.enabled) { l.enabled = false; _lightsOff.Add(l); }
        }

        private static void MakeCamera(FejdStartup fs)
        {
            Transform point = fs.m_characterPreviewPoint;
            // Without a preview point no camera is made, and each later Film(true) call tries
            // again.
            if (point == null) return;
            var main = fs.m_mainCamera != null ? fs.m_mainCamera.GetComponent<Camera>() : null;
            var go = new GameObject("HlidskjalfCharacterCamera");
            go.transform.SetParent(fs.transform, false);
            _camera = go.AddComponent<Camera>();
            if (main != null)
            {
                _camera.clearFlags = main.clearFlags;
                _camera.backgroundColor = main.backgroundColor;
                // Everything the main camera sees, except the UI layer.
                _camera.cullingMask = main.cullingMask & ~(1 << 5);
                _camera.allowHDR = main.allowHDR;
            }
            _camera.fieldOfView = 30f;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 600f;
            _camera.targetTexture = _texture;   // filmed here, shown through the widget
            // A depth of -10 makes it render before cameras with higher depth.
            _camera.depth = -10f;
            // Stand in front of the preview point, a little above it, and look at the
            // character about a metre up.
            Vector3 aim = point.position + Vector3.up * 1.05f;
            // The aim is 0.3 m below the camera over 4.2 m, a downward tilt of about 4 degrees.
            go.transform.position = point.position + point.forward * 4.2f
                + Vector3.up * 1.35f;
            go.transform.LookAt(aim);
        }

        private static GameObject Character()
        {
            FejdStartup fs = FejdStartup.instance;
            // This is null when the game instance or field is missing, or when the field's value
            // is null or not a GameObject.
            return fs != null && Instance != null ? Instance.GetValue(fs) as GameObject : null;
        }
    }
}
