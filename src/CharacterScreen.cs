/*
 * Builds and runs a two-window start screen on top of the game's own start menu: characters with
 * play time and last play date on the left, local worlds or saved servers for the chosen character
 * on the right. Open builds the UI once, hides the game's main menu, reads the favourite and
 * recent server lists and fills both sides. Hide closes any dialog, turns the windows off and
 * disposes the server lists. Most state lives in static fields shared by the click handlers: the
 * chosen profile, the current page, the picked world or server row and the rebuilt row lists.
 * FillRight rebuilds the right side and clears any pick, so handlers that change data call it
 * again. Watcher opens the screen when the game's menu or character select shows, and
 * ScreenTicker, on the left window, takes the delayed background still, asks servers for cards and
 * refreshes status lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Runeskald.Net;
using Runeskald.Pure;
using Runeskald.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Hlidskjalf
{
  /// <summary>
  /// Your characters on the left, what to play with on the right. Opens by
  /// itself once the start menu is there, unless OpenOnStart is switched off.
  /// </summary>
  internal static class CharacterScreen
  {
    /// <summary>
    /// A character paired with the values its row shows and sorts by. Seconds is the sum over all
    /// known worlds, and LastPlayedUtc is null when no date could be found.
    /// </summary>
    private sealed class ProfileInfo
    {
      public PlayerProfile Profile;
      public double Seconds;
      public DateTime? LastPlayedUtc;
    }

    private enum Page
    {
      Local,
      Servers
    }

    /// <summary>
    /// One row on the servers page. Name starts as the matchmaking name or the address text and is
    /// replaced by the server's reported name once it shows as online. Card stays null until a card
    /// request answers.
    /// </summary>
    private sealed class ServerRow
    {
      public ServerJoinData Server;
      public string Name;
      public TMP_Text Label;
      public Button Button;
      public ServerCardAnswer Card;
    }

    /// <summary>
    /// Left and right windows. Both are null until Build runs, and Visible looks only at the left
    /// one.
    /// </summary>
    private static RectTransform _window;
    private static RectTransform _rightWindow;
    private static RectTransform _left;
    private static RectTransform _right;
    private static TextMeshProUGUI _rightTitle;
    private static Toggle _remember;
    private static GameObject _rememberRow;
    private static Button _tabLocal;
    private static Button _tabServers;
    private static Button _go;
    private static Button _newWorld;
    private static Button _delete;
    private static Button _back;
    private static Button _worldSaves;
    /// <summary>
    /// The character the right side is filled for. _favorites and _recent are open only between
    /// Open and Hide.
    /// </summary>
    private static PlayerProfile _chosen;
    private static LocalServerList _favorites;
    private static LocalServerList _recent;
    /// <summary>
    /// Unscaled time before which AskCards does nothing; FillServers sets it to 0 so the new rows
    /// are asked at once.
    /// </summary>
    private static float _nextCardAsk;
    /// <summary>
    /// Rows rebuilt by each FillRight. Card callbacks check membership here to ignore answers for
    /// rows that no longer exist.
    /// </summary>
    private static readonly List<ServerRow> _serverRows = new List<ServerRow>();
    private static readonly List<Button> _worldRows = new List<Button>();
    /// <summary>
    /// Current selection on the right. FillRight sets both to null because the rows they belong to
    /// are destroyed.
    /// </summary>
    private static World _pickedWorld;
    private static ServerRow _pickedServer;

    /// <summary>
    /// Widths of the left and right windows and their shared height; the logo width is derived from
    /// the two widths.
    /// </summary>
    private const float LeftWidth = 520f;
    private const float RightWidth = 540f;
    private const float WindowHeight = 820f;
    private static readonly Color Orange = new Color(1f, 0.63f, 0.24f);

    /// <summary>
    /// Static, so the page last shown is kept when the screen closes and opens again.
    /// </summary>
    private static Page _page = Page.Local;

    /// <summary>
    /// The one outlined material shared by every styled text, made on first use by Style.
    /// </summary>
    private static Material _styled;
    private static GameObject _background;
    private static RawImage _backgroundImage;
    private static RenderTexture _still;
    /// <summary>
    /// Unscaled time at which TakeStill should run; 0 means no still is pending. Hide and TakeStill
    /// both reset it.
    /// </summary>
    private static float _stillAt;
    private static GameObject _logo;
    private static TextMeshProUGUI _version;
    /// <summary>
    /// The one open dialog, if any; Dialog replaces it and CloseDialogs destroys it.
    /// </summary>
    private static RectTransform _dialog;

    /// <summary>
    /// Only the left window's own active flag counts, so a window under an inactive parent still
    /// reads as visible.
    /// </summary>
    internal static bool Visible =>
        _window != null && _window.gameObject.activeSelf;

    /// <summary>
    /// With no characters at all the game's own menu is left in place, since this screen would have
    /// nothing to pick.
    /// </summary>
    internal static void OnMenuReady()
    {
      if (!HlidskjalfPlugin.OpenOnStart.Value)
        return;
      if (SaveSystem.GetAllPlayerProfiles().Count == 0)
        return;
      Open(null);
    }

    /// <summary>
    /// Preselects the character whose file name equals chooseFile. With no match, the first profile
    /// in Profiles order is taken, which is the most recently played; with no characters the choice
    /// is null.
    /// </summary>
    internal static void Open(string chooseFile)
    {
      FejdStartup startup = FejdStartup.instance;
      if (startup == null || !Runeskald.UI.GameUI.ControlsAvailable)
        return;
      if (_window == null)
        Build();
      // Build can leave no window when the UI library can't make one, so the check is repeated.
      if (_window == null)
        return;

      startup.m_mainMenu.SetActive(false);
      // The server lists are read fresh on every opening and disposed again in Hide.
      OpenServerLists();

      var profiles = Profiles();
      _chosen =
          profiles.Select(p => p.Profile)
              .FirstOrDefault(p => p.GetFilename() == chooseFile)
          ?? (profiles.Count > 0 ? profiles[0].Profile : null);

      FillCharacters(profiles);
      FillRight();
      ShowBackground();
      if (_logo != null)
      {
        Image logo = _logo.GetComponent<Image>();
        // The sprite may not have been loaded when Build ran, so it is looked up again; the logo
        // stays hidden if it still isn't found.
        if (logo.sprite == null)
          logo.sprite = LogoSprite();
        _logo.SetActive(logo.sprite != null);
      }
      if (_version != null)
      {
        _version.text = VersionText();
        _version.gameObject.SetActive(true);
      }

      _window.gameObject.SetActive(true);
      _rightWindow.gameObject.SetActive(true);
      // Shown only when OpenOnStart is off: with it on, Watcher would reopen this screen as soon
      // as the game's main menu became active.
      if (_back != null)
        _back.gameObject.SetActive(!HlidskjalfPlugin.OpenOnStart.Value);
      CharacterPreview.Show(_chosen);
    }

    /// <summary>
    /// Turns off everything Open turned on and releases the server lists. It doesn't bring back the
    /// game's main menu, so each caller shows whatever comes next.
    /// </summary>
    private static void Hide()
    {
      CloseDialogs();
      if (_window != null)
        _window.gameObject.SetActive(false);
      if (_background != null)
        _background.SetActive(false);
      if (_logo != null)
        _logo.SetActive(false);
      if (_version != null)
        _version.gameObject.SetActive(false);
      // Cancels a still that was scheduled but not yet taken.
      _stillAt = 0;
      if (_rightWindow != null)
        _rightWindow.gameObject.SetActive(false);
      // The preview stops rendering once the screen is closed.
      CharacterPreview.Film(false);
      CloseServerLists();
    }

    // Layout --------------------------------------------------------

    private static void Build()
    {
      // Creates every element once; later openings only refill the lists. Positions are offsets
      // from each window's centre, set through Place.
      _window = Runeskald.UI.GameUI.CreateWindow(
          "HlidskjalfCharacters", new Vector2(LeftWidth, WindowHeight),
          "Choose your character", false);
      Dock(_window, left: true);
      // The ticker sits on the left window, so Unity calls its Update only while that window is
      // active.
      _window.gameObject.AddComponent<ScreenTicker>();

      var stage =
          CharacterPreview.CreateView(_window, new Vector2(480f, 380f));
      Place((RectTransform)stage.transform, new Vector2(0f, 160f));

      _left = Runeskald.UI.GameUI.CreateScrollList(_window,
          new Vector2(480f, 260f));
      Place(_left.parent.parent as RectTransform, new Vector2(0f, -170f));

      // Three buttons share 480 px with two 10 px gaps: each is about 153.3 px wide, centred at
      // -163.3, 0 and 163.3.
      float third = (480f - 20f) / 3f;
      Button newCharacter = Runeskald.UI.GameUI.CreateButton(_window, "New character",
          () => { Hide(); CharacterPreview.Clear(); GameStart.NewCharacter(); },
          new Vector2(third, 44f));
      Place(newCharacter.transform as RectTransform, new Vector2(-third - 10f, -370f));
      Button deleteCharacter = Runeskald.UI.GameUI.CreateButton(_window, "Delete",
          AskDeleteCharacter, new Vector2(third, 44f));
      Place(deleteCharacter.transform as RectTransform, new Vector2(0f, -370f));
      Button characterSaves = Runeskald.UI.GameUI.CreateButton(_window,
          "Cloud saves",
          () => ManageSaves(SaveDataType.Character), new Vector2(third, 44f));
      Place(characterSaves.transform as RectTransform, new Vector2(third + 10f, -370f));
      Runeskald.UI.GameUI.AddTooltip(characterSaves.gameObject, "Cloud saves",
          "The game's save manager: move characters between Steam Cloud and this PC, restore backups.");

      _rightWindow = Runeskald.UI.GameUI.CreateWindow("HlidskjalfWhereTo",
          new Vector2(RightWidth, WindowHeight), null, false);
      Dock(_rightWindow, left: false);

      _rightTitle = Runeskald.UI.GameUI.CreateText(_rightWindow, "",
          26f, GameFont.Bold, TextAlignmentOptions.Center);
      _rightTitle.color = Orange;
      _rightTitle.rectTransform.sizeDelta = new Vector2(500f, 40f);
      Place(_rightTitle.rectTransform, new Vector2(0f, 378f));

      // Two tabs of 245 px centred at -127.5 and 127.5, leaving a 10 px gap between them.
      float tab = (500f - 10f) / 2f;
      _tabLocal = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Local worlds",
          () => ShowPage(Page.Local), new Vector2(tab, 42f));
      Place(_tabLocal.transform as RectTransform, new Vector2(-tab / 2f - 5f, 326f));
      _tabServers = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Servers",
          () => ShowPage(Page.Servers), new Vector2(tab, 42f));
      Place(_tabServers.transform as RectTransform, new Vector2(tab / 2f + 5f, 326f));

      _right = Runeskald.UI.GameUI.CreateScrollList(_rightWindow,
          new Vector2(500f, 520f));
      Place(_right.parent.parent as RectTransform, new Vector2(0f, 40f));

      // The same three-across split for the 500 px right side: 160 px buttons centred at -170, 0
      // and 170.
      float wider = (500f - 20f) / 3f;
      _go = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Start",
          Confirm, new Vector2(wider, 48f));
      Place(_go.transform as RectTransform, new Vector2(-wider - 10f, -262f));
      _newWorld = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Create world",
          Middle, new Vector2(wider, 48f));
      Place(_newWorld.transform as RectTransform, new Vector2(0f, -262f));
      _delete = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Delete",
          AskDelete, new Vector2(wider, 48f));
      Place(_delete.transform as RectTransform, new Vector2(wider + 10f, -262f));

      // Where passwords can't be stored the row stays, with the choice
      // switched off.
      _rememberRow = new GameObject("RememberRow", typeof(RectTransform));
      _rememberRow.transform.SetParent(_rightWindow, false);
      var rememberRt = _rememberRow.transform as RectTransform;
      rememberRt.sizeDelta = new Vector2(540f, 40f);
      Place(rememberRt, new Vector2(0f, -318f));
      // Flipping the toggle stores the setting and redraws the server lines at once.
      _remember = Runeskald.UI.GameUI.CreateToggle(rememberRt,
          HlidskjalfPlugin.RememberPasswords.Value,
          on => { HlidskjalfPlugin.RememberPasswords.Value = on; RefreshServerLabels(); });
      if (_remember != null)
        Place(_remember.transform as RectTransform, new Vector2(-239f, 0f));
      TextMeshProUGUI rememberLabel = Runeskald.UI.GameUI.CreateText(rememberRt,
          PasswordStore.Available
              ? "Remember passwords"
              : "Remember passwords (Windows only)",
          18f, GameFont.Regular, TextAlignmentOptions.Left);
      rememberLabel.rectTransform.sizeDelta = new Vector2(460f, 30f);
      Place(rememberLabel.rectTransform, new Vector2(10f, 0f));
      if (!PasswordStore.Available && _remember != null)
        _remember.interactable = false;

      // Sits at the same spot as the remember row; FillRight shows only one of the two, depending
      // on the page.
      _worldSaves = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Cloud saves",
          () => ManageSaves(SaveDataType.World), new Vector2(wider, 44f));
      Place(_worldSaves.transform as RectTransform, new Vector2(0f, -318f));
      Runeskald.UI.GameUI.AddTooltip(_worldSaves.gameObject, "Cloud saves",
          "The game's save manager: move worlds between Steam Cloud and this PC, restore backups.");
      Button opts = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Options",
          () => { Hide(); CharacterPreview.Clear(); GameStart.Options(); }, new Vector2(wider, 44f));
      Place(opts.transform as RectTransform, new Vector2(-wider - 10f, -370f));
      _back = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Game menu",
          () =>
          {
            Hide();
            CharacterPreview.Clear();
            FejdStartup.instance.m_mainMenu.SetActive(true);
          }, new Vector2(wider, 44f));
      Place(_back.transform as RectTransform, new Vector2(0f, -370f));
      Runeskald.UI.GameUI.AddTooltip(_back.gameObject, "Game menu",
          "The game's own start menu (OpenOnStart is off in the settings of this mod).");
      Button quit = Runeskald.UI.GameUI.CreateButton(_rightWindow, "Quit",
          () => GameStart.Quit(), new Vector2(wider, 44f));
      Place(quit.transform as RectTransform, new Vector2(wider + 10f, -370f));

      // Styling runs after all texts exist, because Style only reaches texts already under the
      // window.
      Style(_window);
      Style(_rightWindow);
      // The canvas that holds the windows also takes the background, logo and version text.
      MakeBackground(_window.parent);
      MakeLogoAndVersion(_window.parent);
    }

    /// <summary>
    /// A background behind the windows, filling the screen; off until it has
    /// a picture.
    /// </summary>
    private static void MakeBackground(Transform canvas)
    {
      _background = new GameObject("HlidskjalfBackground",
          typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
      _background.transform.SetParent(canvas, false);
      // First sibling, so it draws behind everything else on the canvas; with raycastTarget off,
      // clicks pass through to what is on top.
      _background.transform.SetAsFirstSibling();
      var rt = _background.transform as RectTransform;
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = rt.offsetMax = Vector2.zero;
      _backgroundImage = _background.GetComponent<RawImage>();
      _backgroundImage.raycastTarget = false;
      AspectRatioFitter fit = _background.GetComponent<AspectRatioFitter>();
      // EnvelopeParent keeps the picture's aspect ratio while covering the whole canvas, cropping
      // what overflows.
      fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
      _background.SetActive(false);
    }

    /// <summary>
    /// The Deep North logo up top and the version bottom left, the way the
    /// game's own menu has them.
    /// </summary>
    private static void MakeLogoAndVersion(Transform canvas)
    {
      Sprite logo = LogoSprite();
      if (logo != null)
      {
        _logo = new GameObject("HlidskjalfLogo",
            typeof(RectTransform), typeof(Image));
        _logo.transform.SetParent(canvas, false);
        // Placed just above the background and below the windows, or first when there is no
        // background.
        _logo.transform.SetSiblingIndex(
            _background != null ? _background.transform.GetSiblingIndex() + 1 : 0);
        Image image = _logo.GetComponent<Image>();
        image.sprite = logo;
        image.preserveAspect = true;
        image.raycastTarget = false;
        var rt = _logo.transform as RectTransform;
        // The logo fills the gap between the two docked windows. On a 1920 px canvas: 1920 - 560 -
        // 580 - 60 = 720, under the 760 cap, so it is 720 px wide and the height follows the
        // sprite's aspect ratio. A canvas not yet laid out reports width 0, so 1920 is assumed.
        float canvasWidth = ((RectTransform)canvas).rect.width > 0
            ? ((RectTransform)canvas).rect.width : 1920f;
        float width = Mathf.Min(canvasWidth - (LeftWidth + 40f) - (RightWidth + 40f) - 60f, 760f);
        float height = width * logo.rect.height / logo.rect.width;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(-10f, -24f);
        _logo.SetActive(false);
      }
      _version = Runeskald.UI.GameUI.CreateText(canvas, "",
          17f, GameFont.Bold, TextAlignmentOptions.BottomLeft);
      _version.gameObject.name = "HlidskjalfVersion";
      RectTransform vrt = _version.rectTransform;
      vrt.anchorMin = vrt.anchorMax = vrt.pivot = new Vector2(0f, 0f);
      vrt.sizeDelta = new Vector2(700f, 30f);
      vrt.anchoredPosition = new Vector2(44f, 14f);
      Style(vrt);
      _version.gameObject.SetActive(false);
    }

    /// <summary>
    /// Searches all loaded sprites, including ones not in the scene, for the first name and falls
    /// back to the second; null if neither is loaded.
    /// </summary>
    private static Sprite LogoSprite()
    {
      Sprite[] all = Resources.FindObjectsOfTypeAll<Sprite>();
      Sprite s = all.FirstOrDefault(x => x != null && x.name == "Valheim_DeepNorth_Logo");
      return s ?? all.FirstOrDefault(x => x != null && x.name == "Logo2_menu_highres");
    }

    /// <summary>
    /// Prefers the text of the game's own version label and otherwise builds one from the game's
    /// version string. Either way the "Version " prefix is stripped and the game's name is put in
    /// front.
    /// </summary>
    private static string VersionText()
    {
      FejdStartup menu = FejdStartup.instance;
      string version = menu != null && menu.m_versionLabel != null
          && !string.IsNullOrEmpty(menu.m_versionLabel.text)
          ? menu.m_versionLabel.text
          : "Version " + Version.GetVersionString();
      return "Valheim " + version.Replace("Version ", "");
    }

    /// <summary>
    /// The game's own save manager for worlds or characters; this screen
    /// opens again when it closes.
    /// </summary>
    private static void ManageSaves(SaveDataType type)
    {
      FejdStartup startup = FejdStartup.instance;
      if (startup == null || startup.m_manageSavesMenu == null)
        return;
      // The save menu opens with the picked world or the chosen character preselected; either may
      // be null when nothing is picked.
      string selected = type == SaveDataType.World
          ? _pickedWorld?.m_name
          : _chosen?.GetFilename();
      // The chosen character's file name is kept before Hide so the reopened screen can select it
      // again.
      string keep = _chosen?.GetFilename();
      Hide();
      CharacterPreview.Clear();
      startup.m_mainMenu.SetActive(false);
      // The first callback runs when the save menu closes and reopens this screen. The second
      // receives a list type and drops only that type's cache.
      startup.m_manageSavesMenu.Open(type, selected, () =>
      {
        // A transferred save has to be read again and the pieces on the
        // screen rebuilt from what is on it now.
        SaveSystem.ClearWorldListCache(true);
        SaveSystem.InvalidateCache(SaveDataType.Character);
        Open(keep);
      }, list =>
      {
        if (list == SaveDataType.World)
          SaveSystem.ClearWorldListCache(true);
        else
          SaveSystem.InvalidateCache(SaveDataType.Character);
      });
    }

    /// <summary>
    /// Reads the Background setting. "LoadingArt" shows the loading picture, "Live" shows no
    /// picture so the menu scene stays visible, and any other value schedules a still that
    /// ScreenTicker takes a second later.
    /// </summary>
    private static void ShowBackground()
    {
      if (_background == null)
        return;
      string choice = HlidskjalfPlugin.Background.Value;
      if (choice == "LoadingArt")
      {
        Sprite art = Resources.FindObjectsOfTypeAll<Sprite>()
            .FirstOrDefault(x => x != null && x.name == "load_bkg");
        if (art == null)
        {
          _background.SetActive(false);
          return;
        }
        _backgroundImage.texture = art.texture;
        // The sprite may be a region of a larger texture. Dividing its rect by the texture size
        // gives the 0..1 UV window: a 1024-wide region at x 512 in a 2048-wide texture gives x
        // 0.25 and width 0.5.
        Rect uv = art.textureRect;
        _backgroundImage.uvRect = new Rect(
            uv.x / art.texture.width, uv.y / art.texture.height,
            uv.width / art.texture.width, uv.height / art.texture.height);
        _backgroundImage.color = Color.white;
        _background.GetComponent<AspectRatioFitter>().aspectRatio =
            uv.width / uv.height;
        _background.SetActive(true);
        return;
      }
      if (choice == "Live")
      {
        _background.SetActive(false);
        return;
      }

      // Anything else: a still of the menu scene, taken a second from now.
      _stillAt = Time.unscaledTime + 1f;
    }

    /// <summary>
    /// Renders the menu camera once into a screen-sized texture and shows it as the background. It
    /// does nothing if the camera or background is missing or the screen was closed. _stillAt is
    /// cleared first, so a failure is not retried every frame.
    /// </summary>
    private static void TakeStill()
    {
      _stillAt = 0f;
      FejdStartup startup = FejdStartup.instance;
      Camera cam = startup != null && startup.m_mainCamera != null
          ? startup.m_mainCamera.GetComponent<Camera>() : null;
      if (cam == null || _background == null || !Visible)
        return;

      // The texture is reused unless the screen size changed, and the old one is released before a
      // new one is made.
      if (_still == null || _still.width != Screen.width
          || _still.height != Screen.height)
      {
        if (_still != null)
          _still.Release();
        // The native size, so only the one picture at a time uses memory.
        _still = new RenderTexture(Screen.width, Screen.height, 24,
            RenderTextureFormat.ARGB32);
        _still.name = "HlidskjalfStill";
      }

      // The preview figure stays out of the picture.
      CharacterPreview.HideFromScene();
      // The camera's own target is put back in finally, even after a failed render. On failure the
      // background is left as it was.
      RenderTexture before = cam.targetTexture;
      try
      {
        cam.targetTexture = _still;
        cam.Render();
      }
      catch (Exception e)
      {
        HlidskjalfPlugin.Log.LogWarning($"Background picture: {e.Message}");
        return;
      }
      finally
      {
        cam.targetTexture = before;
      }

      _backgroundImage.texture = _still;
      _backgroundImage.uvRect = new Rect(0f, 0f, 1f, 1f);
      // Tinted a little warmer.
      _backgroundImage.color = new Color(1f, 0.95f, 0.88f);
      // The screen's aspect, for example 1920 / 1080 = 1.78, so the still covers the screen
      // without stretching.
      _background.GetComponent<AspectRatioFitter>().aspectRatio =
          (float)Screen.width / Screen.height;
      _background.SetActive(true);
    }

    /// <summary>
    /// The letters with a thin black edge and a soft shadow, so they read on
    /// the moving background.
    /// </summary>
    private static void Style(Transform root)
    {
      // Gives every text under root, inactive ones included, the bold font and the shared outlined
      // material. Nothing changes if root is null or the bold font can't be found.
      if (root == null)
        return;
      TMP_FontAsset font = Runeskald.UI.GameUI.Font(GameFont.Bold);
      if (font == null)
        return;
      if (_styled == null)
      {
        // A copy of the font's material, so the game's own texts that use that material keep their
        // look.
        _styled = new Material(font.material);
        _styled.name = "HlidskjalfNorseOutlined";
        _styled.EnableKeyword("OUTLINE_ON");
        _styled.SetFloat(ShaderUtilities.ID_FaceDilate, 0.18f);
        _styled.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.16f);
        _styled.SetColor(ShaderUtilities.ID_OutlineColor, new Color32(0, 0, 0, 235));
        _styled.EnableKeyword("UNDERLAY_ON");
        _styled.SetColor(ShaderUtilities.ID_UnderlayColor, new Color32(0, 0, 0, 170));
        _styled.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
        _styled.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
        _styled.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.4f);
      }
      foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
      {
        t.font = font;
        t.fontSharedMaterial = _styled;
      }
    }

    /// <summary>
    /// Pins a window to the middle of the left or right screen edge, 40 px in, with the pivot on
    /// that edge so it extends inward.
    /// </summary>
    private static void Dock(RectTransform rt, bool left)
    {
      float side = left ? 0f : 1f;
      rt.anchorMin = rt.anchorMax = new Vector2(side, 0.5f);
      rt.pivot = new Vector2(side, 0.5f);
      rt.anchoredPosition = new Vector2(left ? 40f : -40f, 0f);
    }

    /// <summary>
    /// Centres anchors and pivot so pos is an offset from the parent's centre. Null is ignored, so
    /// callers can pass the result of an as-cast directly.
    /// </summary>
    private static void Place(RectTransform rt, Vector2 pos)
    {
      if (rt == null)
        return;
      rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
      rt.anchoredPosition = pos;
    }

    /// <summary>
    /// Destroys every child of the list, walking from the last index down.
    /// </summary>
    private static void Clear(RectTransform list)
    {
      for (int i = list.childCount - 1; i >= 0; i--)
        Object.Destroy(list.GetChild(i).gameObject);
    }

    /// <summary>
    /// One choice, as wide as the list so the name has room; what doesn't
    /// fit on the line ends in an ellipsis.
    /// </summary>
    private static Button Row(Transform parent, string text,
        Action onClick, float height)
    {
      // Null when the button can't be made; every caller checks for it.
      Button b = Runeskald.UI.GameUI.CreateButton(parent, text, onClick);
      if (b == null)
        return null;
      var le = b.gameObject.AddComponent<LayoutElement>();
      le.preferredHeight = height;
      le.minHeight = height;
      // Fixed height with flexible width lets the list's layout stretch the row to the list's full
      // width.
      le.flexibleWidth = 1f;
      TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
      if (t != null)
      {
        t.richText = true;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.margin = new Vector4(14f, 0f, 10f, 0f);
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
      }
      return b;
    }

    private static void Heading(Transform parent, string text)
    {
      TextMeshProUGUI t = Runeskald.UI.GameUI.CreateText(parent, text,
          19f, GameFont.Bold, TextAlignmentOptions.Left);
      t.color = Orange;
      // Fixed heights keep the line's slot steady inside a layout list.
      LayoutElement le = t.gameObject.AddComponent<LayoutElement>();
      le.preferredHeight = 30f;
      le.minHeight = 30f;
    }

    /// <summary>
    /// A dimmed line that takes a list slot, used for the empty-list messages.
    /// </summary>
    private static void Note(Transform parent, string text)
    {
      TextMeshProUGUI t = Runeskald.UI.GameUI.CreateText(parent, text,
          15f, GameFont.Regular, TextAlignmentOptions.Left);
      t.color = new Color(1f, 1f, 1f, 0.6f);
      LayoutElement le = t.gameObject.AddComponent<LayoutElement>();
      le.preferredHeight = 24f;
      le.minHeight = 24f;
    }

    // The chosen row carries the orange.
    private static void Mark(Button b, bool on)
    {
      if (b == null)
        return;
      TMP_Text text = b.GetComponentInChildren<TMP_Text>(true);
      if (text != null)
        text.color = on ? Orange : Color.white;
      // Color tags inside a label win over this text color, which is why RefreshServerLabels
      // leaves the picked server's name untagged. The frame tint shows the pick either way.
      Image frame = b.GetComponent<Image>();
      if (frame != null)
        frame.color = on ? new Color(1f, 0.85f, 0.6f) : Color.white;
    }

    /// <summary>
    /// The game's own list of characters, with the play time the game keeps
    /// in each character's known worlds and the last time it was played.
    /// </summary>
    private static List<ProfileInfo> Profiles()
    {
      // Built from the game's profile list; each character's total play time and last date are
      // computed here once per fill.
      var list = new List<ProfileInfo>();
      foreach (PlayerProfile p in SaveSystem.GetAllPlayerProfiles())
      {
        list.Add(new ProfileInfo
        {
          Profile = p,
          Seconds = PlayedSeconds(p, null),
          LastPlayedUtc = LastPlayed(p)
        });
      }
      // Undated profiles sort as DateTime.MinValue and so come last. On equal dates, true sorts
      // before false in descending order, so the game's last selected profile comes first.
      string lastSelected = PlatformPrefs.GetString("profile", "") ?? "";
      // The most recently played first, then the one the game last selected.
      return list
          .OrderByDescending(i => i.LastPlayedUtc ?? DateTime.MinValue)
          .ThenByDescending(i => i.Profile.GetFilename() == lastSelected)
          .ToList();
    }

    /// <summary>
    /// Reads play seconds per world from the first stats entry. With a world name it returns that
    /// world's time or 0; with null it sums all worlds, so 3600 and 1800 give 5400. Missing stats
    /// give 0.
    /// </summary>
    private static double PlayedSeconds(PlayerProfile p, string world)
    {
      PlayerProfile.PlayerStats stats =
          p.m_playerStats != null && p.m_playerStats.Length > 0
              ? p.m_playerStats[0] : null;
      if (stats == null || stats.m_knownWorlds == null)
        return 0;
      if (world != null)
        return stats.m_knownWorlds.TryGetValue(world, out float one) ? one : 0f;
      double all = 0;
      foreach (float v in stats.m_knownWorlds.Values)
        all += v;
      return all;
    }

    /// <summary>
    /// The last time a character was saved, from the game's own save list,
    /// else from the file's date.
    /// </summary>
    private static DateTime? LastPlayed(PlayerProfile p)
    {
      // The save list is searched first, then the profile file's write time, and null is returned
      // when neither gives a date.
      try
      {
        foreach (SaveWithBackups save in
            SaveSystem.GetSavesByType(SaveDataType.Character))
        {
          SaveFile file = save?.PrimaryFile;
          // A save counts only if it comes from the same storage as the profile, has the same name
          // ignoring case and carries a real date. Local times are turned into UTC so all dates
          // compare alike.
          if (file != null && file.m_source == p.m_fileSource
              && file.LastModified != DateTime.MinValue
              && string.Equals(save.Name, p.GetFilename(),
                  StringComparison.OrdinalIgnoreCase))
          {
            return file.LastModified.Kind == DateTimeKind.Utc
                ? file.LastModified
                : file.LastModified.ToUniversalTime();
          }
        }
      }
      catch (Exception e)
      {
        // A failing save list is only logged at debug level, and the file date is tried next.
        HlidskjalfPlugin.Log.LogDebug($"Save list: {e.Message}");
      }
      // Otherwise the file's own date.
      try
      {
        string path = p.GetPath();
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
          return File.GetLastWriteTimeUtc(path);
      }
      catch
      {
      }
      return null;
    }

    private static void FillCharacters(List<ProfileInfo> profiles)
    {
      Clear(_left);
      for (int i = 0; i < profiles.Count; i++)
      {
        ProfileInfo info = profiles[i];
        // An undated row reads "no date known" when the character has play time and "not played
        // yet" otherwise.
        string when = info.LastPlayedUtc != null
            ? Ago(info.LastPlayedUtc.Value)
            : info.Seconds > 0 ? "no date known" : "not played yet";
        // Only the first row, the newest after Profiles' ordering, gets the prefix, as in "last
        // played 3 h ago".
        if (i == 0 && info.LastPlayedUtc != null)
          when = "last played " + when;
        if (Cloud(info.Profile.m_fileSource))
          when += "  -  cloud";
        string label = $"<size=22>{Escape(info.Profile.GetName())}</size>"
            + $"\n<size=16><color=#E6D8B8>{Duration(info.Seconds)} played  -  {when}</color></size>";
        // A fresh local per iteration, so each click handler selects its own character.
        PlayerProfile profile = info.Profile;
        Button b = Row(_left, label, () =>
        {
          _chosen = profile;
          MarkChosen();
          FillRight();
          CharacterPreview.Show(profile);
        }, 66f);
        // The row name carries the file name, and MarkChosen finds rows by it.
        if (b != null)
          b.gameObject.name = "Character:" + profile.GetFilename();
      }
      MarkChosen();
      Style(_left);
    }

    /// <summary>
    /// Rows are matched by name rather than by kept references. Children without the prefix are
    /// left alone.
    /// </summary>
    private static void MarkChosen()
    {
      for (int i = 0; i < _left.childCount; i++)
      {
        GameObject go = _left.GetChild(i).gameObject;
        if (go.name.StartsWith("Character:"))
          Mark(go.GetComponent<Button>(),
              _chosen != null && go.name == "Character:" + _chosen.GetFilename());
      }
    }

    private static void ShowPage(Page page)
    {
      _page = page;
      FillRight();
      var scroll = _right != null
          ? _right.GetComponentInParent<ScrollRect>() : null;
      // 1 is the top of the vertical range, so a newly shown page starts scrolled up.
      if (scroll != null)
        scroll.verticalNormalizedPosition = 1f;
    }

    private static void SetTab(Button b, string text, bool on)
    {
      if (b == null)
        return;
      TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
      if (t != null)
      {
        t.text = text;
        t.color = on ? Orange : new Color(1f, 1f, 1f, 0.7f);
      }
    }

    /// <summary>
    /// Rebuilds the right side for the chosen character and the current page. Picks are cleared
    /// because their rows are destroyed, so after any refill Start, Join, Delete and Remove stay
    /// disabled until the player picks again.
    /// </summary>
    private static void FillRight()
    {
      if (_right == null)
        return;
      Clear(_right);
      _serverRows.Clear();
      _worldRows.Clear();
      _pickedWorld = null;
      _pickedServer = null;

      var servers = SavedServers();
      SetTab(_tabLocal, "Local worlds", _page == Page.Local);
      // The server count is shown on the tab even while the local page is open.
      SetTab(_tabServers, "Servers (" + servers.Count + ")", _page == Page.Servers);
      // The password choice only matters for servers.
      _rememberRow.SetActive(_page == Page.Servers);
      _worldSaves.gameObject.SetActive(_page == Page.Local);

      // With no character chosen, the title is empty and no list is filled. Only the buttons
      // remain, and on the local page only Create world is enabled.
      _rightTitle.text = _chosen != null
          ? Escape(_chosen.GetName()) + " - where to?" : "";
      if (_chosen != null)
      {
        if (_page == Page.Local)
          FillWorlds(_chosen);
        else
          FillServers(servers);
      }
      Style(_right);
      UpdateButtons();
    }

    private static void FillWorlds(PlayerProfile profile)
    {
      // Worlds this character has played longest come first, then the rest by name ignoring case.
      // Null or nameless entries are dropped.
      List<World> worlds = SaveSystem.GetWorldList()
          .Where(w => w != null && !string.IsNullOrEmpty(w.m_name))
          .OrderByDescending(w => PlayedSeconds(profile, w.m_name))
          .ThenBy(w => w.m_name, StringComparer.OrdinalIgnoreCase)
          .ToList();
      if (worlds.Count == 0)
        Note(_right, "No local worlds");
      foreach (World w in worlds)
      {
        double seconds = PlayedSeconds(profile, w.m_name);
        string line = (seconds > 0 ? Duration(seconds) + " played" : "new");
        // A world with a data error is still listed and can be picked; only a note is added.
        if (w.m_dataError != World.SaveDataError.None)
          line += "  -  the game will check this world";
        if (Cloud(w.m_fileSource))
          line += "  -  cloud";
        // b is declared before the call so the click lambda captures the variable and sees the
        // button once Row returns.
        Button b = null;
        b = Row(_right, $"<size=20>{Escape(w.m_name)}</size>"
            + $"\n<size=16><color=#E6D8B8>{line}</color></size>",
            () => PickWorld(w, b), 60f);
        if (b != null)
        {
          b.gameObject.name = "World:" + w.m_name;
          _worldRows.Add(b);
        }
      }
    }

    private static void PickWorld(World w, Button b)
    {
      // b may be null when the lookup after creating a world finds no row. Then no row is marked,
      // but the world is still picked.
      _pickedWorld = w;
      foreach (Button other in _worldRows)
        Mark(other, other == b);
      UpdateButtons();
    }

    private static void FillServers(List<ServerJoinData> servers)
    {
      if (servers.Count == 0)
        Note(_right, "No saved servers");
      foreach (ServerJoinData server in servers)
      {
        var row = new ServerRow { Server = server, Name = ServerName(server) };
        // The label starts empty; RefreshServerLabels writes it at the end of this method and
        // again every second.
        row.Button = Row(_right, "", () => PickServer(row), 84f);
        if (row.Button != null)
        {
          row.Button.gameObject.name = "Server:" + server.ToString();
          row.Label = row.Button.GetComponentInChildren<TMP_Text>(true);
          _serverRows.Add(row);
        }
      }
      // Resetting the throttle makes the new rows ask for cards at once rather than waiting out
      // the 15 s window.
      _nextCardAsk = 0f;
      AskCards();
      RefreshServerLabels();
    }

    private static void PickServer(ServerRow row)
    {
      _pickedServer = row;
      foreach (ServerRow other in _serverRows)
        Mark(other.Button, other == row);
      UpdateButtons();
      // Relabelling drops the white tag from the picked name so Mark's orange shows, and puts it
      // back on the other names.
      RefreshServerLabels();
    }

    /// <summary>
    /// The three right-side buttons change meaning with the page: Start or Join, Create world or
    /// Forget password, Delete world or Remove. The middle one is always enabled on the local page.
    /// On the servers page it is enabled only when a password is stored for the picked server.
    /// </summary>
    private static void UpdateButtons()
    {
      bool worlds = _page == Page.Local;
      SetButton(_go, worlds ? "Start" : "Join",
          worlds ? _pickedWorld != null : _pickedServer != null);
      SetButton(_delete, worlds ? "Delete world" : "Remove",
          worlds ? _pickedWorld != null : _pickedServer != null);
      SetButton(_newWorld, worlds ? "Create world" : "Forget password",
          worlds || (_pickedServer != null && PasswordStore.Has(_pickedServer.Server)));
    }

    private static void SetButton(Button b, string text, bool on)
    {
      if (b == null)
        return;
      b.interactable = on;
      TMP_Text label = b.GetComponentInChildren<TMP_Text>(true);
      if (label != null)
      {
        label.text = text;
        label.alpha = on ? 1f : 0.45f;
      }
    }

    /// <summary>
    /// Handler of the middle button, dispatching by page the same way UpdateButtons labels it.
    /// </summary>
    private static void Middle()
    {
      if (_page == Page.Local)
      {
        AskNewWorld();
        return;
      }
      if (_pickedServer == null)
        return;
      PasswordStore.Forget(_pickedServer.Server);
      UpdateButtons();
      RefreshServerLabels();
    }

    /// <summary>
    /// The picks are copied before Hide, which closes the server lists and clears the rows. The
    /// stored password, if there is one, is passed on with the join.
    /// </summary>
    private static void Confirm()
    {
      PlayerProfile profile = _chosen;
      if (profile == null)
        return;
      if (_page == Page.Local && _pickedWorld != null)
      {
        World world = _pickedWorld;
        Hide();
        GameStart.StartWorld(profile, world);
        return;
      }
      if (_page == Page.Servers && _pickedServer != null)
      {
        ServerJoinData server = _pickedServer.Server;
        Hide();
        GameStart.JoinServer(profile, server, PasswordStore.Get(server));
      }
    }

    // Dialogs -------------------------------------------------------

    private static void CloseDialogs()
    {
      if (_dialog != null)
      {
        Object.Destroy(_dialog.gameObject);
        _dialog = null;
      }
    }

    /// <summary>
    /// Only one dialog exists at a time: opening a new one destroys the old one. Escape closes it
    /// through the UI library.
    /// </summary>
    private static RectTransform Dialog(string name, string title, float height)
    {
      CloseDialogs();
      _dialog = Runeskald.UI.GameUI.CreateWindow(name, new Vector2(560f, height), title, false);
      Runeskald.UI.GameUI.CloseOnEscape(_dialog.gameObject);
      _dialog.gameObject.SetActive(true);
      return _dialog;
    }

    private static void AskNewWorld()
    {
      RectTransform d = Dialog("HlidskjalfNewWorld", "Create world", 380f);
      TextMeshProUGUI nameLabel = Runeskald.UI.GameUI.CreateText(d, "Name",
          18f, GameFont.Regular, TextAlignmentOptions.Left);
      nameLabel.rectTransform.sizeDelta = new Vector2(120f, 30f);
      Place(nameLabel.rectTransform, new Vector2(-200f, 70f));
      TMP_InputField name = Runeskald.UI.GameUI.CreateInputField(d, "", null,
          new Vector2(340f, 40f));
      Place(name.transform as RectTransform, new Vector2(50f, 70f));
      name.characterLimit = 20;
      name.gameObject.name = "WorldName";
      // Returning '\0' rejects the character, so only letters and digits can be typed.
      name.onValidateInput = (text, index, c) => char.IsLetterOrDigit(c) ? c : '\0';

      TextMeshProUGUI seedLabel = Runeskald.UI.GameUI.CreateText(d, "Seed",
          18f, GameFont.Regular, TextAlignmentOptions.Left);
      seedLabel.rectTransform.sizeDelta = new Vector2(120f, 30f);
      Place(seedLabel.rectTransform, new Vector2(-200f, 15f));
      TMP_InputField seed = Runeskald.UI.GameUI.CreateInputField(d,
          World.GenerateSeed(), null, new Vector2(250f, 40f));
      Place(seed.transform as RectTransform, new Vector2(5f, 15f));
      seed.characterLimit = 10;
      seed.gameObject.name = "WorldSeed";
      Button roll = Runeskald.UI.GameUI.CreateButton(d, "Random",
          () => seed.text = World.GenerateSeed(), new Vector2(84f, 40f));
      Place(roll.transform as RectTransform, new Vector2(182f, 15f));

      // The cloud choice defaults to on when cloud saving is supported and enabled, and can't be
      // changed otherwise.
      bool supported = FileHelpers.CloudStorageSupportedAndEnabled;
      bool cloud = supported;
      Toggle box = Runeskald.UI.GameUI.CreateToggle(d, cloud, on => cloud = on);
      if (box != null)
      {
        box.gameObject.name = "CloudToggle";
        Place(box.transform as RectTransform, new Vector2(-200f, -35f));
        box.interactable = supported;
      }
      TextMeshProUGUI cloudLabel = Runeskald.UI.GameUI.CreateText(d,
          supported ? "Save in Steam Cloud" : "Save in Steam Cloud (off in the game)",
          17f, GameFont.Regular, TextAlignmentOptions.Left);
      cloudLabel.rectTransform.sizeDelta = new Vector2(380f, 30f);
      Place(cloudLabel.rectTransform, new Vector2(0f, -35f));

      TextMeshProUGUI note = Runeskald.UI.GameUI.CreateText(d, "",
          15f, GameFont.Regular, TextAlignmentOptions.Center);
      note.rectTransform.sizeDelta = new Vector2(520f, 26f);
      note.color = new Color(1f, 1f, 1f, 0.7f);
      Place(note.rectTransform, new Vector2(0f, -80f));

      // ok is declared first so check can capture it; check only runs after the button has been
      // assigned.
      Button ok = null;
      Action check = () =>
      {
        string n = name.text.Trim();
        // Valid means at least 5 characters after trimming, a non-empty seed and no existing world
        // of that name. For example, "Home" is too short, and "Midgard" passes if no world has
        // that name.
        bool taken = n.Length >= 5 && World.HaveWorld(n);
        bool valid = n.Length >= 5 && seed.text.Trim().Length > 0 && !taken;
        ok.interactable = valid;
        note.text = taken ? "A world with this name exists already."
            : n.Length < 5 ? "The name needs at least 5 letters or digits." : "";
      };

      ok = Runeskald.UI.GameUI.CreateButton(d, "Create",
          () =>
          {
            string n = name.text.Trim();
            // The local page is rebuilt and the new world's row is found by name and picked. When
            // CreateWorld returns null, the list is only refreshed.
            World made = GameStart.CreateWorld(n, seed.text.Trim(), cloud);
            CloseDialogs();
            _page = Page.Local;
            FillRight();
            if (made != null)
            {
              Button row = _worldRows.FirstOrDefault(
                  r => r.gameObject.name == "World:" + made.m_name);
              PickWorld(made, row);
            }
          }, new Vector2(200f, 46f));
      Place(ok.transform as RectTransform, new Vector2(-110f, -135f));
      Button no = Runeskald.UI.GameUI.CreateButton(d, "Cancel", CloseDialogs,
          new Vector2(200f, 46f));
      Place(no.transform as RectTransform, new Vector2(110f, -135f));

      // Any edit to either field runs the check again; the first call sets the state before the
      // player types.
      name.onValueChanged.AddListener(_ => check());
      seed.onValueChanged.AddListener(_ => check());
      check();
      Style(d);
      name.ActivateInputField();
    }

    private static void AskDeleteCharacter()
    {
      PlayerProfile p = _chosen;
      if (p == null)
        return;
      Ask("Delete character",
          $"Delete the character <color=#FFA13D>{Escape(p.GetName())}</color>"
          + (Cloud(p.m_fileSource) ? " (Steam Cloud)" : "") + "?\n"
          + "The game's own automatic backups of it are kept.",
          "Delete", () =>
          {
            GameStart.DeleteCharacter(p);
            // The list is read again and its first profile, the most recently played, becomes the
            // choice; with none left the preview is cleared.
            var profiles = Profiles();
            _chosen = profiles.Count > 0 ? profiles[0].Profile : null;
            FillCharacters(profiles);
            FillRight();
            if (_chosen != null)
              CharacterPreview.Show(_chosen);
            else
              CharacterPreview.Clear();
          });
    }

    /// <summary>
    /// Asks before deleting the picked world or removing the picked server, depending on the page.
    /// With nothing picked, nothing happens.
    /// </summary>
    private static void AskDelete()
    {
      if (_page == Page.Local && _pickedWorld != null)
      {
        World w = _pickedWorld;
        Ask("Delete world",
            $"Delete the world <color=#FFA13D>{Escape(w.m_name)}</color>"
            + (Cloud(w.m_fileSource) ? " (Steam Cloud)" : "") + "?\n"
            + "The game's own automatic backups of it are kept.",
            "Delete", () =>
            {
              GameStart.DeleteWorld(w);
              FillRight();
            });
        return;
      }
      if (_page == Page.Servers && _pickedServer != null)
      {
        // The server is taken out of the row now, so the confirm handler acts on the server picked
        // when the dialog opened.
        ServerJoinData server = _pickedServer.Server;
        Ask("Remove server",
            $"Remove <color=#FFA13D>{Escape(_pickedServer.Name)}</color> from your "
            + "saved servers (favourites and recent)?"
            + (PasswordStore.Has(server) ? "\nIts saved password is forgotten too." : ""),
            "Remove", () =>
            {
              RemoveServer(server);
              FillRight();
            });
      }
    }

    /// <summary>
    /// A confirm dialog. The yes button closes the dialog before running onYes, so onYes can open
    /// another dialog without it being destroyed.
    /// </summary>
    private static void Ask(string title, string text, string yes, Action onYes)
    {
      RectTransform d = Dialog("HlidskjalfConfirm", title, 260f);
      TextMeshProUGUI t = Runeskald.UI.GameUI.CreateText(d, text,
          18f, GameFont.Regular, TextAlignmentOptions.Center);
      t.rectTransform.sizeDelta = new Vector2(500f, 90f);
      t.richText = true;
      Place(t.rectTransform, new Vector2(0f, 20f));
      Button ok = Runeskald.UI.GameUI.CreateButton(d, yes,
          () => { CloseDialogs(); onYes(); }, new Vector2(200f, 46f));
      Place(ok.transform as RectTransform, new Vector2(-110f, -80f));
      Button no = Runeskald.UI.GameUI.CreateButton(d, "Cancel", CloseDialogs,
          new Vector2(200f, 46f));
      Place(no.transform as RectTransform, new Vector2(110f, -80f));
      Style(d);
    }

    /// <summary>
    /// Removes the server from each list that holds it and writes that list back. A failed write is
    /// logged, and the other list is still handled. The stored password is forgotten in every case.
    /// </summary>
    private static void RemoveServer(ServerJoinData s)
    {
      foreach (LocalServerList list in new[] { _favorites, _recent })
      {
        if (list != null && list.Contains(s))
        {
          list.Remove(s);
          try { list.Save(false); }
          catch (Exception e)
          {
            HlidskjalfPlugin.Log.LogWarning($"Server list could not be saved: {e.Message}");
          }
        }
      }
      PasswordStore.Forget(s);
    }

    /// <summary>
    /// Favourites come first, then recent entries. Invalid entries are skipped, as are entries
    /// whose password-store key was already seen, so a server in both lists appears once, at its
    /// favourite position. Either list may be null when reading failed.
    /// </summary>
    private static List<ServerJoinData> SavedServers()
    {
      var seen = new HashSet<string>();
      var list = new List<ServerJoinData>();
      foreach (LocalServerList source in new[] { _favorites, _recent })
      {
        if (source == null)
          continue;
        for (int i = 0; i < source.Count; i++)
        {
          ServerJoinData s = source[i];
          if (!s.IsValid)
            continue;
          if (seen.Add(PasswordStore.KeyOf(s)))
            list.Add(s);
        }
      }
      return list;
    }

    /// <summary>
    /// Falls back to the address text when matchmaking returns no name or throws.
    /// </summary>
    private static string ServerName(ServerJoinData s)
    {
      try
      {
        string name = MultiBackendMatchmaking.GetServerName(s);
        if (!string.IsNullOrEmpty(name))
          return name;
      }
      catch
      {
      }
      return s.ToString();
    }

    /// <summary>
    /// Asks every listed server for its card, at most once every 15 seconds.
    /// </summary>
    internal static void AskCards()
    {
      // Only the servers page of an open screen is asked for cards.
      if (_page != Page.Servers || !Visible || Time.unscaledTime < _nextCardAsk)
        return;
      _nextCardAsk = Time.unscaledTime + 15f;

      // A copy is walked, so the loop isn't affected if the row list changes during a request.
      foreach (ServerRow row in _serverRows.ToArray())
      {
        try
        {
          ServerCards.Request(row.Server, answer =>
          {
            // An answer for a row from an earlier FillRight is dropped, since that row is no
            // longer shown.
            if (_serverRows.Contains(row))
            {
              row.Card = answer;
              RefreshServerLabels();
            }
          });
        }
        catch (Exception e)
        {
          HlidskjalfPlugin.Log.LogWarning($"Server card: {e.Message}");
          // After one failing request the rest are skipped until the next 15 s window.
          break;
        }
      }
    }

    /// <summary>
    /// Who is online and what each server's card says, from the matchmaking
    /// data and the cards. Runs every second from the ticker below.
    /// </summary>
    internal static void RefreshServerLabels()
    {
      // Remembered fills visitedUtc by reference when it returns a card, and the date shown is
      // whatever it holds after that call.
      DateTime visitedUtc = default;
      foreach (ServerRow row in _serverRows)
      {
        if (row.Label == null)
          continue;
        ServerMatchmakingData data = MultiBackendMatchmaking.GetServerMatchmakingData(row.Server);
        // A card the server published itself means it is up.
        bool heardFromIt = row.Card != null && row.Card.Source == CardSource.Published;
        string state;
        // The status is chosen in this order: online in the matchmaking data with a player count,
        // online because the server published its card, the last time it was seen online, the last
        // visit from a remembered card, and finally offline or still checking while matchmaking
        // has no valid data.
        if (data.IsValid && data.m_onlineStatus.IsOnline())
        {
          // Each sighting is recorded, so "last seen online" can be shown later when the server is
          // down.
          ServerSeen.Online(row.Server);
          if (!string.IsNullOrEmpty(data.m_serverName))
            row.Name = data.m_serverName;
          state = "<color=#7CFC7C>online now</color>  -  "
              + Players((int)data.m_playerCount, (int)data.m_playerLimit);
        }
        else if (heardFromIt)
        {
          ServerSeen.Online(row.Server);
          state = "<color=#7CFC7C>online now</color>";
        }
        else if (ServerSeen.LastOnline(row.Server, out DateTime onlineUtc))
          state = "last seen online " + Ago(onlineUtc);
        else if (ServerCards.Remembered(row.Server, ref visitedUtc) != null)
          state = "last visited " + Ago(visitedUtc);
        else
          state = data.IsValid ? "offline" : "checking...";
        if (PasswordStore.Has(row.Server))
          state += "  -  password saved";
        // The picked row's name keeps the orange it was marked with.
        string label = row == _pickedServer ? Escape(row.Name) : "<color=#FFFFFF>" + Escape(row.Name) + "</color>";
        row.Label.text = $"<size=20>{label}</size>"
            + $"   <size=16><color=#FFFFFF>{state}</color></size>"
            + $"\n<size=16><color=#E6D8B8>{CardLine(row.Card)}</color></size>";
      }
      // The Forget password button depends on the stored password, so it is refreshed along with
      // the labels.
      if (_page == Page.Servers)
        UpdateButtons();
    }

    /// <summary>
    /// For example, 1 and 10 give "1 player online (1/10)"; a limit of 0 or less leaves out the
    /// bracket.
    /// </summary>
    private static string Players(int count, int limit)
    {
      string who = count == 1 ? "1 player online" : count + " players online";
      return limit > 0 ? who + $" ({count}/{limit})" : who;
    }

    /// <summary>
    /// Joins the parts the card has, in this order: the message (in its own color if one is given),
    /// the day, bosses out of the known ones, two text lines, the mod check and a last-visit mark.
    /// A missing card gives an empty line.
    /// </summary>
    private static string CardLine(ServerCardAnswer a)
    {
      if (a == null || a.Card == null)
        return "";
      ServerCard c = a.Card;
      var bits = new List<string>();
      if (!string.IsNullOrEmpty(c.Message))
        bits.Add(!string.IsNullOrEmpty(c.Color)
            ? "<color=" + c.Color + ">" + Escape(c.Message) + "</color>"
            : Escape(c.Message));
      if (c.Day != null)
        bits.Add("day " + c.Day.Value);
      if (c.Bosses != null)
        bits.Add(c.Bosses.Count + " of " + ServerCards.KnownBosses.Count + " bosses");
      // Two of the publisher's own description lines are enough for a row.
      foreach (Runeskald.Pure.CardLine line in c.Lines.Take(2))
        bits.Add(Escape(line.Text));
      // With incompatible mods, one problem is shown in full and several are reduced to a count,
      // for example "3 mod problems".
      if (a.Verdict == CardVerdict.Compatible)
        bits.Add("<color=#7CFC7C>your mods fit</color>");
      else if (a.Verdict == CardVerdict.Incompatible)
        bits.Add("<color=#FF7060>"
            + (a.Problems.Count == 1
                ? Escape(a.Problems[0].Message)
                : a.Problems.Count + " mod problems") + "</color>");
      if (a.Source == CardSource.Remembered)
        bits.Add("last visit");
      return string.Join("  -  ", bits.ToArray());
    }

    /// <summary>
    /// Closes any lists still open, then opens both. If reading fails, the fields not yet set stay
    /// null, and the code that uses them checks for null.
    /// </summary>
    private static void OpenServerLists()
    {
      CloseServerLists();
      try
      {
        _favorites = new LocalServerList("$menu_favorite",
            ServerListGui.GetServerListLocations("favorite"));
        _recent = new LocalServerList("$menu_recent",
            ServerListGui.GetServerListLocations("recent"));
      }
      catch (Exception e)
      {
        HlidskjalfPlugin.Log.LogWarning($"Saved servers could not be read: {e.Message}");
      }
    }

    /// <summary>
    /// Disposes both lists and clears the rows built from them. ServerSeen.Flush runs here too, so
    /// it runs each time the screen closes and each time the lists are reopened.
    /// </summary>
    private static void CloseServerLists()
    {
      if (_favorites != null)
      {
        _favorites.Dispose();
        _favorites = null;
      }
      if (_recent != null)
      {
        _recent.Dispose();
        _recent = null;
      }
      _serverRows.Clear();
      ServerSeen.Flush();
    }

    /// <summary>
    /// Under a minute reads "0 min", under an hour whole minutes, and otherwise whole hours plus
    /// the remaining minutes: 3725 s gives "1 h 2 min".
    /// </summary>
    private static string Duration(double seconds)
    {
      if (seconds < 60)
        return "0 min";
      TimeSpan span = TimeSpan.FromSeconds(seconds);
      if (span.TotalHours < 1)
        return (int)span.TotalMinutes + " min";
      return (int)span.TotalHours + " h " + span.Minutes + " min";
    }

    /// <summary>
    /// Turns the time since utc into words: under 2 min "just now", 90 min "1 h ago", 36 h
    /// "yesterday", 10 days "10 days ago", and 30 days or more the local date. A date in the future
    /// gives a negative span and reads "just now".
    /// </summary>
    private static string Ago(DateTime utc)
    {
      TimeSpan since = DateTime.UtcNow - utc;
      if (since.TotalMinutes < 2)
        return "just now";
      if (since.TotalHours < 1)
        return (int)since.TotalMinutes + " min ago";
      if (since.TotalDays < 1)
        return (int)since.TotalHours + " h ago";
      if (since.TotalDays < 2)
        return "yesterday";
      if (since.TotalDays < 30)
        return (int)since.TotalDays + " days ago";
      return utc.ToLocalTime().ToString("d MMM yyyy");
    }

    private static bool Cloud(FileHelpers.FileSource source)
    {
      return source == FileHelpers.FileSource.Cloud;
    }

    // Names can't open rich text tags of their own.
    private static string Escape(string s)
    {
      // A zero-width space after each '<' keeps the text looking the same, while the tag parser no
      // longer sees a tag, so "<b>" is shown as typed.
      return (s ?? "").Replace("<", "<\u200B");
    }

    /// <summary>
    /// Checked every frame. It opens this screen when the game's menu or character select would
    /// otherwise show, as long as OpenOnStart is on, controls are available and the screen isn't
    /// already open.
    /// </summary>
    internal sealed class Watcher : MonoBehaviour
    {
      private void Update()
      {
        FejdStartup startup = FejdStartup.instance;
        if (startup == null || Visible || !HlidskjalfPlugin.OpenOnStart.Value
            || !Runeskald.UI.GameUI.ControlsAvailable)
          return;
        // The main menu is only replaced when there is a character to show, as in OnMenuReady.
        if (startup.m_mainMenu.activeSelf)
        {
          if (SaveSystem.GetAllPlayerProfiles().Count > 0)
            Open(null);
        }
        else if (startup.m_characterSelectScreen.activeSelf
            && startup.m_selectCharacterPanel.activeSelf
            && !startup.m_newCharacterPanel.activeSelf)
        {
          // The game's own character select is up without its new-character panel, so the
          // character picked there is carried over and the game's screen is turned off.
          string picked = GameStart.SelectedProfileName();
          startup.m_characterSelectScreen.SetActive(false);
          Open(picked);
        }
      }
    }

    /// <summary>
    /// Runs while the screen is open: takes the still picture when it's
    /// time, asks for server cards and keeps the server rows current.
    /// </summary>
    private sealed class ScreenTicker : MonoBehaviour
    {
      /// <summary>
      /// Unscaled time of the next status refresh.
      /// </summary>
      private float _next;

      private void Update()
      {
        // The still and the card requests are checked every frame; AskCards limits itself to once
        // every 15 seconds.
        if (_stillAt > 0f && Time.unscaledTime >= _stillAt)
          TakeStill();
        AskCards();
        if (Time.unscaledTime < _next)
          return;
        _next = Time.unscaledTime + 1f;
        try
        {
          // Ticking keeps both lists' server data current.
          if (_favorites != null)
            _favorites.Tick();
          if (_recent != null)
            _recent.Tick();
          RefreshServerLabels();
        }
        catch (Exception e)
        {
          HlidskjalfPlugin.Log.LogWarning($"Server status: {e.Message}");
          // After an error the refresh waits 10 s instead of 1 s, so a failing call isn't repeated
          // every second.
          _next = Time.unscaledTime + 10f;
        }
      }
    }
  }
}
