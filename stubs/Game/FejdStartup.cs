/*
 * Stand-in for the game's start screen, its save manager and its network (FejdStartup,
 * ManageSavesMenu, ZNet): not the game, only the members the plug-in calls or looks up by
 * reflection, each doing the plain thing it names so the host can see where a call landed. The host
 * lays out the GameObjects; starting a world only records it, and joining runs the handshake with a
 * GameServer the host declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_startGamePanel;
    public GameObject m_createWorldPanel;
    public GameObject m_settingsPanel;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public TMP_Text m_versionLabel;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public TMP_InputField m_newWorldName;
    public TMP_InputField m_newWorldSeed;
    public GameObject m_mainCamera;
    public Transform m_characterPreviewPoint;
    public ManageSavesMenu m_manageSavesMenu;

    public static string ServerPassword { get; private set; }

    private ServerJoinData m_queuedJoinServer = ServerJoinData.None;
    private World m_world;
    private List<PlayerProfile> m_profiles;
    private int m_profileIndex = -1;
    private GameObject m_playerInstance;

    /// <summary>What OnWorldStart started, for the host to read.</summary>
    public World StartedWorld { get; private set; }
    public PlayerProfile StartedProfile { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }

    private PlayerProfile Selected() { return m_profiles != null && m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null; }

    private void SetSelectedProfile(string filename)
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = m_profiles.FindIndex(p => p.GetFilename() == filename);
        PlatformPrefs.SetString("profile", filename);
    }

    private void SelectCharacter(string filename, FileHelpers.FileSource source)
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = m_profiles.FindIndex(p => p.GetFilename() == filename && p.m_fileSource == source);
    }

    public void OnWorldStart()
    {
        PlayerProfile profile = Selected();
        if (m_world == null || profile == null) return;
        StartedWorld = m_world;
        StartedProfile = profile;
        Debug.Log($"Starting world {m_world.m_name} with {profile.GetName()}");
    }

    public void SetServerToJoin(ServerJoinData server) { m_queuedJoinServer = server; }

    public void JoinServer()
    {
        if (m_queuedJoinServer == null || !m_queuedJoinServer.IsValid || Selected() == null) return;
        ZNet.Connect(m_queuedJoinServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = ZNet.GetConnectionStatus().ToString();
    }

    public void OnNewWorldDone(bool forceLocal)
    {
        var source = forceLocal || !FileHelpers.CloudStorageSupportedAndEnabled ? FileHelpers.FileSource.Local : FileHelpers.FileSource.Cloud;
        m_world = new World(m_newWorldName.text, m_newWorldSeed.text, source);
        SaveSystem.Add(m_world, DateTime.Now);
        m_createWorldPanel.SetActive(false);
        m_startGamePanel.SetActive(true);
    }

    public void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
        m_selectCharacterPanel.SetActive(true);
    }

    public void OnCharacterNew()
    {
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterPanel.SetActive(true);
    }

    public void OnButtonSettings() { m_settingsPanel.SetActive(true); }
    public void OnAbort() { Application.Quit(); }

    /// <summary>A plain model with a body and a light, standing at the preview point.</summary>
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        m_playerInstance = new GameObject("Player:" + profile.GetName());
        new GameObject("Body", typeof(Renderer)).transform.SetParent(m_playerInstance.transform, false);
        new GameObject("Light", typeof(Light)).transform.SetParent(m_playerInstance.transform, false);
        m_playerInstance.transform.position = m_characterPreviewPoint.position;
    }

    private void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
    }
}

/// <summary>The game's save manager: shows one kind of save, moves saves, calls back on close.</summary>
public class ManageSavesMenu : MonoBehaviour
{
    private Action m_onClose;
    private Action<SaveDataType> m_onListChanged;
    public SaveDataType ShownType { get; private set; }
    public string Selected { get; private set; }

    public void Open(SaveDataType type, string selected, Action onClose, Action<SaveDataType> onListChanged)
    {
        ShownType = type;
        Selected = selected;
        m_onClose = onClose;
        m_onListChanged = onListChanged;
        gameObject.SetActive(true);
    }

    /// <summary>Moves the selected save between this PC and the cloud.</summary>
    public void MoveSelected()
    {
        SaveWithBackups save = SaveSystem.Live(ShownType).FirstOrDefault(s => s.Name == Selected);
        if (save == null) return;
        SaveSystem.Move(save);
        m_onListChanged?.Invoke(ShownType);
    }

    public void Close()
    {
        gameObject.SetActive(false);
        m_onClose?.Invoke();
    }
}

/// <summary>The game's network: a join runs the handshake with the declared GameServer.</summary>
public class ZNet
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorFull }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus;
    private GameServer m_server;

    /// <summary>Raised once a join has connected; the menu library remembers the server's card.</summary>
    public static event Action<GameServer> Connected;

    /// <summary>The host's view: the password the handshake sent, and whether the game asked for one.</summary>
    public string SentPassword { get; private set; }
    public bool PasswordAsked { get; private set; }

    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    internal static void Connect(ServerJoinData join)
    {
        instance = new ZNet { m_server = GameServers.Find(join) };
        m_connectionStatus = ConnectionStatus.Connecting;
        if (instance.m_server == null || !instance.m_server.Online)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            FejdStartup.instance.ShowConnectError();
            return;
        }
        instance.RPC_ClientHandshake(!string.IsNullOrEmpty(instance.m_server.Password));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClientHandshake(bool needPassword)
    {
        if (!needPassword) SendPeerInfo("");
        else if (!string.IsNullOrEmpty(FejdStartup.ServerPassword)) SendPeerInfo(FejdStartup.ServerPassword);
        else PasswordAsked = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPasswordEntered(string pwd)
    {
        PasswordAsked = false;
        SendPeerInfo(pwd);
    }

    private void SendPeerInfo(string password)
    {
        SentPassword = password;
        if (!string.IsNullOrEmpty(m_server.Password) && password != m_server.Password)
        {
            m_connectionStatus = ConnectionStatus.ErrorPassword;
            FejdStartup.instance.ShowConnectError();
            return;
        }
        m_connectionStatus = ConnectionStatus.Connected;
        Connected?.Invoke(m_server);
    }

    public static void Reset() { instance = null; m_connectionStatus = ConnectionStatus.None; }
}
