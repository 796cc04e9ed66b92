/*
 * Stand-in for the game's save system (SaveSystem, PlayerProfile, World, FileHelpers,
 * PlatformPrefs, Version): not the game, only what the plug-in calls. The host lays out the
 * characters and worlds with their save dates; the profile and world lists are cached, as the
 * game's are, until InvalidateCache or ClearWorldListCache drops them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class FileHelpers
{
    public enum FileSource { Local, Cloud, Legacy }

    /// <summary>A setting of the stand-in, set by the host.</summary>
    public static bool CloudStorageSupportedAndEnabled { get; set; }
}

public enum SaveDataType { World, Character }

public class SaveFile
{
    public FileHelpers.FileSource m_source;
    public DateTime LastModified;
}

public class SaveWithBackups
{
    public string Name { get; internal set; }
    public SaveFile PrimaryFile { get; internal set; }
    public bool IsDeleted { get; internal set; }
    internal SaveDataType Type;
    internal object Data;
}

public static class SaveSystem
{
    /// <summary>Where the game keeps its saves; a profile's path lies under it.</summary>
    public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "saves");

    private static readonly List<SaveWithBackups> Saves = new List<SaveWithBackups>();
    private static List<PlayerProfile> _profiles;
    private static List<World> _worlds;

    /// <summary>The host lays out a character; DateTime.MinValue leaves its save undated.</summary>
    public static void Add(PlayerProfile profile, DateTime lastModified) { Add(SaveDataType.Character, profile.GetFilename(), profile.m_fileSource, lastModified, profile); }

    public static void Add(World world, DateTime lastModified) { Add(SaveDataType.World, world.m_name, world.m_fileSource, lastModified, world); }

    private static void Add(SaveDataType type, string name, FileHelpers.FileSource source, DateTime date, object data)
    {
        Saves.Add(new SaveWithBackups { Name = name, Type = type, Data = data, PrimaryFile = new SaveFile { m_source = source, LastModified = date } });
        InvalidateCache(type);
    }

    public static void Clear() { Saves.Clear(); _profiles = null; _worlds = null; }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        return _profiles ??= Live(SaveDataType.Character).Select(s => (PlayerProfile)s.Data).ToList();
    }

    public static List<World> GetWorldList()
    {
        return _worlds ??= Live(SaveDataType.World).Select(s => (World)s.Data).ToList();
    }

    public static SaveWithBackups[] GetSavesByType(SaveDataType type) { return Saves.Where(s => s.Type == type).ToArray(); }

    internal static IEnumerable<SaveWithBackups> Live(SaveDataType type) { return Saves.Where(s => s.Type == type && !s.IsDeleted); }

    public static bool Delete(SaveFile file)
    {
        SaveWithBackups save = Saves.FirstOrDefault(s => s.PrimaryFile == file && !s.IsDeleted);
        if (save == null) return false;
        save.IsDeleted = true;
        return true;
    }

    public static void InvalidateCache(SaveDataType type)
    {
        if (type == SaveDataType.World) _worlds = null;
        else _profiles = null;
    }

    public static void ClearWorldListCache(bool reload) { _worlds = null; }

    /// <summary>Moves a save between this PC and the cloud, as the save manager does.</summary>
    internal static void Move(SaveWithBackups save)
    {
        var to = save.PrimaryFile.m_source == FileHelpers.FileSource.Cloud ? FileHelpers.FileSource.Local : FileHelpers.FileSource.Cloud;
        save.PrimaryFile.m_source = to;
        if (save.Data is PlayerProfile p) p.m_fileSource = to;
        if (save.Data is World w) w.m_fileSource = to;
    }
}

public class PlayerProfile
{
    public class PlayerStats
    {
        /// <summary>Seconds played in each world, by world name.</summary>
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
    }

    private readonly string m_filename;
    private readonly string m_playerName;
    public FileHelpers.FileSource m_fileSource;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public PlayerProfile(string filename, string playerName, FileHelpers.FileSource source)
    {
        m_filename = filename;
        m_playerName = playerName;
        m_fileSource = source;
    }

    public string GetFilename() { return m_filename; }
    public string GetName() { return m_playerName; }
    public string GetPath() { return Path.Combine(SaveSystem.Folder, "characters", m_filename + ".fch"); }
}

public class World
{
    public enum SaveDataError { None, BadVersion, LoadError, Corrupt }

    private static readonly Random Dice = new Random();
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public SaveDataError m_dataError = SaveDataError.None;

    public World(string name, string seedName, FileHelpers.FileSource source)
    {
        m_name = name;
        m_seedName = seedName;
        m_fileSource = source;
    }

    public static void RemoveWorld(string name, FileHelpers.FileSource source)
    {
        SaveWithBackups save = SaveSystem.Live(SaveDataType.World).FirstOrDefault(s => s.Name == name && s.PrimaryFile.m_source == source);
        if (save != null) SaveSystem.Delete(save.PrimaryFile);
    }

    public static bool HaveWorld(string name) { return SaveSystem.Live(SaveDataType.World).Any(s => s.Name == name); }

    /// <summary>A random seed of up to 10 letters and digits.</summary>
    public static string GenerateSeed()
    {
        const string signs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var seed = new char[10];
        lock (Dice) for (int i = 0; i < seed.Length; i++) seed[i] = signs[Dice.Next(signs.Length)];
        return new string(seed);
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> Prefs = new Dictionary<string, string>();
    public static string GetString(string key, string defaultValue) { return Prefs.TryGetValue(key, out string v) ? v : defaultValue; }
    public static void SetString(string key, string value) { Prefs[key] = value; }
    public static void Clear() { Prefs.Clear(); }
}

public static class Version
{
    /// <summary>Set by the host; the game's own version text.</summary>
    public static string Current { get; set; } = "0.0.0";
    public static string GetVersionString() { return Current; }
}
