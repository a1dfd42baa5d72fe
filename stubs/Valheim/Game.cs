// Stand-in for Valheim's game (not the real game): Game (spawning, beds as spawn points, the sleep
// that skips the night), PlayerProfile, EnvMan (day, night, time skip), dreams, cinematics,
// localization and messages, and GameHost, the executable's part: starting and quitting a game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // Own stable 32-bit FNV-1a hash of the string's UTF-16 units.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public sealed class PlayerProfile
{
    readonly string _path;
    long m_playerID;
    string m_playerName;
    bool m_haveSpawn;
    Vector3 m_spawn;

    // Loads the profile saved at path, or makes a new player with that name.
    public PlayerProfile(string path, string name)
    {
        _path = path; m_playerName = name;
        m_playerID = 1 + (long)(new System.Random().NextDouble() * int.MaxValue);
        if (!File.Exists(path)) return;
        var f = File.ReadAllLines(path);
        m_playerID = long.Parse(f[0], CultureInfo.InvariantCulture);
        m_haveSpawn = f[1] == "1";
        var v = f[2].Split(' ').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        m_spawn = new Vector3(v[0], v[1], v[2]);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllLines(_path, new[] { m_playerID.ToString(CultureInfo.InvariantCulture), m_haveSpawn ? "1" : "0",
            string.Join(" ", new[] { m_spawn.x, m_spawn.y, m_spawn.z }.Select(x => x.ToString("R", CultureInfo.InvariantCulture))) });
    }

    public long GetPlayerID() { return m_playerID; }
    public string GetName() { return m_playerName; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomSpawnPoint(Vector3 point) { m_spawn = point; m_haveSpawn = true; }
    public Vector3 GetCustomSpawnPoint() { return m_spawn; }
    public bool HaveCustomSpawnPoint() { return m_haveSpawn; }
    public void ClearCustomSpawnPoint() { m_haveSpawn = false; }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    PlayerProfile m_playerProfile;
    bool m_sleeping;
    bool m_respawn;
    float m_respawnAt;
    public Vector3 m_startPoint = new Vector3(0, 0, -5);

    void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    internal void SetProfile(PlayerProfile profile, bool spawn) { m_playerProfile = profile; if (spawn) RequestRespawn(0); }

    public void RequestRespawn(float delay) { m_respawn = true; m_respawnAt = Time.time + delay; }

    void Update()
    {
        var net = ZNet.instance;
        UpdateSleeping();
        if (!m_respawn || m_playerProfile == null || Time.time < m_respawnAt) return;
        if (!net.IsServer() && (net.GetServerPeer() == null || !net.GetServerPeer().IsReady())) return;
        if (!FindSpawnPoint(out var point, out _, Time.deltaTime)) return;
        m_respawn = false;
        if (Player.m_localPlayer) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        var player = ZNetScene.instance.Spawn("Player", point, Quaternion.identity).GetComponent<Player>();
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, m_playerProfile.GetPlayerID());
        zdo.Set(ZDOVars.s_playerName, m_playerProfile.GetName());
        Player.m_localPlayer = player;
        net.SetCharacterID(zdo.m_uid);
        Console.WriteLine("[Spawn] " + m_playerProfile.GetName() + " at " + point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        if (m_playerProfile.HaveCustomSpawnPoint())
        {
            var bed = FindBedNearby(m_playerProfile.GetCustomSpawnPoint(), 1f);
            if (bed) { point = bed.GetSpawnPoint(); return true; }
            m_playerProfile.ClearCustomSpawnPoint();
        }
        point = m_startPoint;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    Bed FindBedNearby(Vector3 point, float maxDistance)
    {
        return UnityEngine.Object.FindObjectsOfType<Bed>().Where(b => b.IsMine() && Vector3.Distance(b.GetSpawnPoint(), point) < maxDistance)
            .OrderBy(b => Vector3.Distance(b.GetSpawnPoint(), point)).FirstOrDefault();
    }

    // The server starts the night's sleep when every player lies in bed, and ends it when the skip is over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSleeping()
    {
        if (!ZNet.instance.IsServer()) return;
        if (m_sleeping)
        {
            if (EnvMan.instance.IsTimeSkipping()) return;
            m_sleeping = false;
            ZNet.instance.SendSleep(false);
            SleepStop();
        }
        else if (EnvMan.CanSleep() && !EnvMan.instance.IsTimeSkipping() && EverybodyIsTryingToSleep())
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            ZNet.instance.SendSleep(true);
            SleepStart();
        }
    }

    bool EverybodyIsTryingToSleep()
    {
        int playerPrefab = "Player".GetStableHashCode();
        var players = ZDOMan.instance.GetAll().Where(z => z.GetPrefab() == playerPrefab).ToList();
        return players.Count > 0 && players.All(z => z.GetBool(ZDOVars.s_inBed));
    }

    internal void SleepStart()
    {
        var player = Player.m_localPlayer;
        if (!player || !player.InBed()) return;
        player.SetSleeping(true);
        SleepText.instance.ShowDreamText();
    }

    internal void SleepStop()
    {
        var player = Player.m_localPlayer;
        if (!player || !player.IsSleeping()) return;
        player.SetSleeping(false);
        player.AttachStop();
        player.Message(MessageHud.MessageType.Center, "Good morning");
    }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public const double DayLength = 1800, SkipSeconds = 3;
    internal double m_time = DayLength * 0.3;
    bool m_skipping;
    double m_skipFrom, m_skipTo, m_skipElapsed;

    void Awake() { instance = this; }

    public int GetDay() { return (int)(m_time / DayLength); }
    public float GetDayFraction() { return (float)(m_time % DayLength / DayLength); }
    public bool IsNight() { var f = GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool CanSleep() { return instance && instance.IsNight(); }
    public bool IsTimeSkipping() { return m_skipping; }

    public void SkipToMorning()
    {
        double day = Math.Floor(m_time / DayLength) + (GetDayFraction() > 0.5f ? 1 : 0);
        m_skipFrom = m_time; m_skipTo = day * DayLength + DayLength * 0.26; m_skipElapsed = 0; m_skipping = true;
    }

    // Moves the clock to this day's evening (or leaves a night as it is).
    public void SetNight() { if (!IsNight()) m_time = Math.Floor(m_time / DayLength) * DayLength + DayLength * 0.8; }

    internal void SetServerTime(double time, bool skipping) { m_time = time; m_skipping = skipping; }

    void Update()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        if (!m_skipping) { m_time += Time.deltaTime; return; }
        m_skipElapsed += Time.deltaTime;
        m_time = m_skipFrom + (m_skipTo - m_skipFrom) * Math.Min(1, m_skipElapsed / SkipSeconds);
        if (m_skipElapsed >= SkipSeconds) m_skipping = false;
    }
}

public sealed class DreamTexts
{
    public sealed class DreamText
    {
        public string m_text = "";
        public float m_chanceToDream = 0.5f;
        public List<string> m_trueKeys = new List<string>();
        public List<string> m_falseKeys = new List<string>();
    }

    public List<DreamText> m_texts = Enumerable.Range(1, 17).Select(i => new DreamText { m_text = "$dream_random" + i.ToString("00") }).ToList();

    // One dream at random, which comes true by its chance; null when none does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DreamText GetRandomDreamText()
    {
        // This stub never checks m_trueKeys and m_falseKeys. The game only offers a dream whose
        // global keys match them.
        var dream = m_texts[UnityEngine.Random.Range(0, m_texts.Count)];
        return UnityEngine.Random.value <= dream.m_chanceToDream ? dream : null;
    }
}

public sealed class SleepText : MonoBehaviour
{
    public static SleepText instance;
    public DreamTexts m_dreamTexts = new DreamTexts();

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDreamText()
    {
        var dream = m_dreamTexts.GetRandomDreamText();
        if (dream != null) Console.WriteLine("[Dream] " + Localization.instance.Localize(dream.m_text));
    }
}

public sealed class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
#pragma warning disable CS0414 // read by the plug-in through reflection
    static string m_dreamCinematic = "";
#pragma warning restore CS0414

    void Awake() { s_instance = this; m_dreamCinematic = ""; }
    public static bool IsStartedPlaying() { return false; }
    public static bool IsPlaying() { return false; }
}

public sealed class Localization
{
    public static Localization instance { get; private set; } = new Localization("English");
    readonly string _language;
    Localization(string language) { _language = language; }
    public static void SetLanguage(string language) { instance = new Localization(language); }
    public string GetSelectedLanguage() { return _language; }
    /// <summary>
    /// Only these two tokens are replaced in this stub, and every other $ token comes back as
    /// written. The game looks each token up in the selected language.
    /// </summary>
    public string Localize(string text) { return text.Replace("$KEY_Use", "E").Replace("$KEY_AltPlace", "Shift + E"); }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// The game executable's part: builds the scene of a game in a folder and quits it.
public static class GameHost
{
    static string s_dir;

    public static void Start(ZNet.Role role, string dir, string name, string address, int port, string language = "English")
    {
        s_dir = dir;
        Localization.SetLanguage(language);
        var scene = new GameObject("_GameMain");
        var net = scene.AddComponent<ZNet>();
        scene.AddComponent<EnvMan>();
        net.Open(role, address, port);
        if (net.IsServer()) net.LoadWorld(Path.Combine(dir, "worlds", "world.db"), name + "'s world");
        scene.AddComponent<ZNetScene>();
        scene.AddComponent<ObjectDB>();
        scene.AddComponent<CinematicsManager>();
        scene.AddComponent<SleepText>();
        var game = scene.AddComponent<Game>();
        game.SetProfile(new PlayerProfile(Path.Combine(dir, "characters", "profile.txt"), name), role != ZNet.Role.Server);
    }

    public static void Quit()
    {
        var net = ZNet.instance;
        if (!net) return;
        if (net.IsServer()) net.SaveWorld(Path.Combine(s_dir, "worlds", "world.db"));
        Game.instance.GetPlayerProfile()?.Save();
        ZNetScene.instance.Shutdown();
        net.Close();
        Loop.Clear();
        ZNet.instance = null; ZNetScene.instance = null; ZDOMan.instance = null; Game.instance = null;
        EnvMan.instance = null; ObjectDB.instance = null; Player.m_localPlayer = null;
    }
}
