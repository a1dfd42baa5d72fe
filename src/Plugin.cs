/*
 * Binds the mod's BepInEx settings and runs the plugin's lifecycle. ModConfig turns the
 * gameplay-related entries into a cached Gameplay snapshot, and any change to a setting clears
 * that cache. Awake builds the services in a fixed order, sets Instance and applies every Harmony
 * patch in the assembly. Update polls join input every frame but ticks the network and reward
 * services only four times per second. An exception in Awake or Update sets a failure flag that
 * stops all further updates, unpatches Harmony and clears Instance until the game restarts.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WhySleepAlone.Beds;
using WhySleepAlone.Network;
using WhySleepAlone.StatusEffects;
using WhySleepAlone.Text;
using WhySleepAlone.Visuals;

namespace WhySleepAlone
{
    internal sealed class ModConfig
    {
        /// <summary>
        /// Other services read these entries directly. Gameplay values reach them only through
        /// Export.
        /// </summary>
        internal ConfigEntry<bool> Enabled, DebugLogging, Buff, HealthOn, StaminaOn, EitrOn, Hearts, Context, AvoidRepeat, IncludeCustomInMixed;
        internal ConfigEntry<float> Duration, Health, Stamina, Eitr, HeartInterval;
        internal ConfigEntry<string> Tone, Intensity, Icon, AdditionalDoubleBeds;
        internal ConfigEntry<int> RomanticBursts, BawdyBursts;
        internal ConfigEntry<KeyboardShortcut> JoinKey;
        /// <summary>
        /// Six offsets per array, ordered slot A X, Y, Z and then slot B X, Y, Z. The constructor
        /// loop fills them and Export reads them by index.
        /// </summary>
        readonly ConfigEntry<float>[] _sleep = new ConfigEntry<float>[6];
        readonly ConfigEntry<float>[] _spawn = new ConfigEntry<float>[6];
        /// <summary>
        /// Cached result of Export. Null means the next Export call rebuilds it.
        /// </summary>
        Gameplay _export;

        internal ModConfig(ConfigFile c)
        {
            // Without clearing the cache on every setting change, Export would keep returning the
            // snapshot built from older values.
            c.SettingChanged += (_, __) => _export = null;
            Enabled = c.Bind("General", "Enabled", true, "Enable shared Dragon Beds. Gameplay settings come from the server.");
            DebugLogging = c.Bind("General", "DebugLogging", false, "Log link and sleep lifecycle, never each frame.");
            JoinKey = c.Bind("Controls", "JoinBedKey", new KeyboardShortcut(KeyCode.E),
                "Tecla para unirse a una cama abierta / Key to join an open shared bed. Local setting; E selects the vanilla Use action (also supports remapped Use/gamepad). Other keys use a custom shortcut. The owner must invite you first.");
            Buff = c.Bind("Status Effect", "Enabled", true, "Award Satisfied after a valid shared night.");
            Duration = Number(c, "Status Effect", "DurationSeconds", 3600f, 1f, 86400f);
            HealthOn = c.Bind("Status Effect", "HealthRegenEnabled", true, "");
            StaminaOn = c.Bind("Status Effect", "StaminaRegenEnabled", true, "");
            EitrOn = c.Bind("Status Effect", "EitrRegenEnabled", true, "");
            Health = Number(c, "Status Effect", "HealthRegenMultiplier", 1.10f, 1f, 10f);
            Stamina = Number(c, "Status Effect", "StaminaRegenMultiplier", 1.10f, 1f, 10f);
            Eitr = Number(c, "Status Effect", "EitrRegenMultiplier", 1.10f, 1f, 10f);
            Tone = c.Bind("Text", "SharedSleepTone", "Neutral", new ConfigDescription("Local presentation tone.", new AcceptableValueList<string>("Neutral", "Romantic", "Bawdy", "Mixed", "Custom")));
            IncludeCustomInMixed = c.Bind("Text", "IncludeCustomInMixed", false, "Include local custom text in Mixed (10% when available) / Incluir textos propios en Mixed (10% si existen). Reload config or restart after editing the UTF-8 file / Recarga la configuracion o reinicia tras editar el archivo.");
            AdditionalDoubleBeds = c.Bind("Compatibility", "AdditionalDoubleBeds", "", "Exact additional bed prefab names, comma-separated; host authoritative / Prefabs exactos de camas adicionales, separados por comas; manda el anfitrion. Requires Bed, ZNetView and spawn point / Requiere Bed, ZNetView y punto de aparicion. Uses existing global position settings / Usa las posiciones globales existentes.");
            Intensity = c.Bind("Text", "BawdyIntensity", "Mild", new ConfigDescription("", new AcceptableValueList<string>("Mild", "Spicy")));
            Context = c.Bind("Text", "EnableContextualMessages", true, "");
            AvoidRepeat = c.Bind("Text", "AvoidImmediateRepeats", true, "Exclude the last 10 distinct dreams and last 4 wake lines when alternatives exist. Local history resets on restart.");
            Icon = c.Bind("Visual", "StatusIcon", "Auto", new ConfigDescription("Vanilla icon source.", new AcceptableValueList<string>("Auto", "bed02", "potion_pheromones", "rested")));
            Hearts = c.Bind("Visual", "EnableHeartWakeVFX", true, "");
            RomanticBursts = c.Bind("Visual", "RomanticHeartBursts", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 3)));
            BawdyBursts = c.Bind("Visual", "BawdyHeartBursts", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 3)));
            HeartInterval = Number(c, "Visual", "HeartBurstIntervalSeconds", 0.35f, 0.15f, 2f);
            string[] names = { "A_X", "A_Y", "A_Z", "B_X", "B_Y", "B_Z" };
            // Default sleep slots sit 0.45 units either side of the bed's centre. Default respawn
            // slots sit 0.65 units out and 0.3 up. The ranges are clamped to ±2 for sleep slots
            // and ±3 for respawn slots.
            float[] sleep = { -0.45f, 0f, 0f, 0.45f, 0f, 0f }, spawn = { -0.65f, 0.3f, 0f, 0.65f, 0.3f, 0f };
            for (int i = 0; i < 6; i++)
            {
                _sleep[i] = Number(c, "Sleep Slots", "Sleep" + names[i], sleep[i], -2f, 2f);
                _spawn[i] = Number(c, "Respawn Slots", "Respawn" + names[i], spawn[i], -3f, 3f);
            }
        }

        /// <summary>
        /// Wraps every numeric entry in an AcceptableValueRange, so out-of-range values are
        /// constrained to lo..hi. All numeric entries share one description.
        /// </summary>
        static ConfigEntry<float> Number(ConfigFile c, string s, string k, float d, float lo, float hi)
        {
            return c.Bind(s, k, d, new ConfigDescription("Server-authoritative for gameplay; local for visuals.", new AcceptableValueRange<float>(lo, hi)));
        }

        /// <summary>
        /// Builds the snapshot lazily and caches the normalized object until a setting changes. A
        /// regen toggled off exports a neutral multiplier: with HealthOn false and Health 1.5,
        /// Health exports as 1.
        /// </summary>
        internal Gameplay Export()
        {
            return _export ?? (_export = new Gameplay
            {
                AdditionalDoubleBeds = AdditionalDoubleBeds.Value,
                Enabled = Enabled.Value,
                Buff = Buff.Value,
                Duration = Duration.Value,
                Health = HealthOn.Value ? Health.Value : 1f,
                Stamina = StaminaOn.Value ? Stamina.Value : 1f,
                Eitr = EitrOn.Value ? Eitr.Value : 1f,
                SleepAX = _sleep[0].Value, SleepAY = _sleep[1].Value, SleepAZ = _sleep[2].Value,
                SleepBX = _sleep[3].Value, SleepBY = _sleep[4].Value, SleepBZ = _sleep[5].Value,
                SpawnAX = _spawn[0].Value, SpawnAY = _spawn[1].Value, SpawnAZ = _spawn[2].Value,
                SpawnBX = _spawn[3].Value, SpawnBY = _spawn[4].Value, SpawnBZ = _spawn[5].Value
            }.Normalize());
        }
    }

    [BepInPlugin("BrameRio.WhySleepAlone", "Why Sleep Alone?", "1.0.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance { get; private set; }
        internal ModConfig Settings { get; private set; }
        internal SharedBeds Beds { get; private set; }
        internal SharedNetwork Network { get; private set; }
        internal SleepMessages Messages { get; private set; }
        internal VanillaVisuals Visuals { get; private set; }
        internal RewardService Rewards { get; private set; }
        Harmony _harmony;
        float _nextTick;
        bool _failed;

        /// <summary>
        /// The order matters because SleepMessages calls ReloadCustomText in its constructor, which
        /// reads Settings. Instance is set only after every service exists and before patching, so
        /// patched code never sees a half-built plugin.
        /// </summary>
        void Awake()
        {
            try
            {
                Settings = new ModConfig(Config);
                Messages = new SleepMessages(this);
                Visuals = new VanillaVisuals(this);
                // A config reload re-reads the custom text file. SettingChanged, handled in
                // ModConfig, only clears the gameplay cache.
                Config.ConfigReloaded += OnConfigReloaded;
                Rewards = new RewardService(this);
                Beds = new SharedBeds(this);
                Network = new SharedNetwork(this);
                Instance = this;
                _harmony = new Harmony("BrameRio.WhySleepAlone");
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Why Sleep Alone 1.0.3: shared Dragon Beds, server links, dual slots and Satisfied. Target Valheim 1.0.37.");
            }
            catch (System.Exception e)
            {
                // Undoes any patches already applied and leaves _failed set, so Update never runs
                // the services.
                _harmony?.UnpatchSelf();
                Instance = null;
                _failed = true;
                Logger.LogError("Plugin initialization failed: " + e);
            }
        }

        /// <summary>
        /// Join input is read every frame so a key press is not missed. The heavier ticks use real
        /// time, so game time scaling or pausing does not change their 0.25 s cadence.
        /// </summary>
        void Update()
        {
            if (_failed) return;
            try
            {
                Beds.UpdateJoinInput();
                if (Time.realtimeSinceStartup < _nextTick) return;
                _nextTick = Time.realtimeSinceStartup + .25f;
                Network.Tick();
                Rewards.Tick();
            }
            catch (System.Exception e)
            {
                // The failure is permanent for the session. The network is reset and the patches
                // are removed so no hooks keep calling into the stopped services.
                _failed = true;
                Logger.LogError("Shared-bed update stopped after an unexpected failure; restart after inspecting this error: " + e);
                Network.Reset();
                _harmony?.UnpatchSelf();
                Instance = null;
            }
        }

        /// <summary>
        /// Bed identification runs only when debug logging is on, so ordinary play skips the lookup
        /// entirely.
        /// </summary>
        internal void ObserveBed(Bed bed)
        {
            ZDO z;
            if (Settings.DebugLogging.Value && DragonBedDetector.TryIdentify(bed, out z))
                Debug("Dragon Bed identified: " + z.m_uid);
        }

        internal void Debug(string text)
        {
            if (Settings.DebugLogging.Value)
                Logger.LogInfo(text);
        }

        internal void Warn(string text)
        {
            Logger.LogWarning(text);
        }

        void OnConfigReloaded(object sender, System.EventArgs e)
        {
            Messages.ReloadCustomText();
        }

        /// <summary>
        /// Only the registered instance resets the network and clears Instance. Unsubscribing and
        /// unpatching always happen.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this)
            {
                Network?.Reset();
                Instance = null;
            }
            Config.ConfigReloaded -= OnConfigReloaded;
            _harmony?.UnpatchSelf();
        }
    }
}
