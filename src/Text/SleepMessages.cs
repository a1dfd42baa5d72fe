/*
 * Produces all player-facing text: fixed bilingual UI strings, link and hover lines, dreams and
 * wake lines. English and Spanish lines come from embedded key=value resources loaded once per
 * instance, and a custom text file in the BepInEx config folder is reloaded on each config reload.
 * A dream is prepared for a sleep session and consumed later by session id, while a wake line's
 * bucket comes from a hash of a token. Two fixed-size histories keep dreams and wake lines from
 * repeating, and a per-key last index does the same for the shorter pools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WhySleepAlone.Model;

namespace WhySleepAlone.Text
{
    internal sealed class SleepMessages
    {
        readonly Plugin _plugin;
        /// <summary>
        /// A key repeated in a resource collects several lines. Narrative and Get use only the
        /// first, while Pick chooses among all of them.
        /// </summary>
        readonly Dictionary<string, List<string>> _es = Load("es"), _en = Load("en");
        /// <summary>
        /// Last index Pick returned per key, used to avoid showing the same line twice in a row.
        /// </summary>
        readonly Dictionary<string, int> _last = new Dictionary<string, int>();
        /// <summary>
        /// The sizes 10 and 4 match the AvoidImmediateRepeats description: the last 10 dreams and
        /// the last 4 wake lines.
        /// </summary>
        readonly DreamHistory _dreamHistory = new DreamHistory(10), _wakeHistory = new DreamHistory(4);
        readonly PendingDreamSession _pendingDream = new PendingDreamSession();
        CustomTextBank _custom = new CustomTextBank();
        bool _customWarned;
        /// <summary>
        /// Cache for OneOccupant so hover text stays fixed while the language, tone and intensity
        /// are unchanged.
        /// </summary>
        string _oneKey = "", _oneText = "";
        static readonly Dictionary<string, string[]> NarrativeKeys = BuildNarrativeKeys();
        static readonly string[] ComfortNeutral = { "sleep.Neutral.01", "sleep.Neutral.06", "sleep.Neutral.17" };
        static readonly string[] ComfortRomantic = { "sleep.Romantic.04", "sleep.Romantic.11", "sleep.Romantic.17" };

        /// <summary>
        /// Yields 8 entries. For example, "sleep.Neutral" maps to "sleep.Neutral.01" through
        /// "sleep.Neutral.20", and "wake.Bawdy Spicy" maps to "wake.Bawdy Spicy.01" through
        /// "wake.Bawdy Spicy.05".
        /// </summary>
        static Dictionary<string, string[]> BuildNarrativeKeys()
        {
            var d = new Dictionary<string, string[]>();
            foreach (var category in new[] { "sleep", "wake" })
            foreach (var b in new[] { "Neutral", "Romantic", "Bawdy Mild", "Bawdy Spicy" })
            {
                var keys = new string[category == "sleep" ? 20 : 5];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = category + "." + b + "." + (i + 1).ToString("00", CultureInfo.InvariantCulture);
                d[category + "." + b] = keys;
            }
            return d;
        }

        string Bucket(int roll)
        {
            return DreamSelection.Bucket(_plugin.Settings.Tone.Value, _plugin.Settings.Intensity.Value, roll);
        }

        string Narrative(string category, string bucket, DreamHistory history)
        {
            var custom = category == "sleep" ? _custom.Dreams : _custom.Wake;
            string tone = _plugin.Settings.Tone.Value;
            // The roll is drawn only for Mixed with custom text enabled. Every other case passes
            // 100 to UseCustom together with the size of the custom pool.
            int roll = tone == "Mixed" && _plugin.Settings.IncludeCustomInMixed.Value
                ? UnityEngine.Random.Range(0, 100) : 100;
            if (CustomTextBank.UseCustom(tone, _plugin.Settings.IncludeCustomInMixed.Value, roll, custom.Length))
            {
                string customKey = history.Pick(custom, n => UnityEngine.Random.Range(0, n), _plugin.Settings.AvoidRepeat.Value);
                return _custom.Text[customKey];
            }
            // Custom tone reaches this point only when UseCustom declined, so the Neutral keys
            // stand in and a warning is logged once per reload.
            if (tone == "Custom")
            {
                bucket = "Neutral";
                WarnCustomOnce("Custom " + category + " bank empty; Neutral fallback / Banco personalizado vacio; se usa Neutral.");
            }
            var keys = NarrativeKeys[category + "." + bucket];
            // At comfort 12 or more there is a one-in-four chance to use the three comfort entries
            // for the Neutral or Romantic bucket. With AvoidRepeat on, the swap is skipped when
            // all three are already in history, so Pick still has an unseen choice.
            if (category == "sleep" && _plugin.Settings.Context.Value
                && Player.m_localPlayer && Player.m_localPlayer.GetComfortLevel() >= 12 && UnityEngine.Random.Range(0, 4) == 0)
            {
                var contextual = bucket == "Neutral" ? ComfortNeutral : bucket == "Romantic" ? ComfortRomantic : null;
                if (contextual != null && (!_plugin.Settings.AvoidRepeat.Value || contextual.Any(key => !history.Contains(key))))
                    keys = contextual;
            }
            var key = history.Pick(keys, n => UnityEngine.Random.Range(0, n), _plugin.Settings.AvoidRepeat.Value);
            List<string> values;
            // Tries the current language first, then English. A key missing from both throws
            // instead of showing a raw key.
            if ((Spanish ? _es : _en).TryGetValue(key, out values) || _en.TryGetValue(key, out values))
                return values[0];
            throw new InvalidDataException("Missing narrative translation: " + key);
        }

        void WarnCustomOnce(string warning)
        {
            // An empty warning is ignored without using up the once-per-reload flag.
            if (_customWarned || warning.Length == 0) return;
            _customWarned = true;
            _plugin.Warn(warning);
        }

        internal SleepMessages(Plugin p)
        {
            _plugin = p;
            ReloadCustomText();
        }

        internal void ReloadCustomText()
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "WhySleepAlone_CustomText.txt");
            _custom = CustomTextBank.Load(path);
            _customWarned = false;
            string warning = _custom.Warning;
            // A missing-dreams notice is added only when custom text could actually be requested,
            // either through the Custom tone or through Mixed inclusion.
            if ((_plugin.Settings.Tone.Value == "Custom" || _plugin.Settings.IncludeCustomInMixed.Value) && _custom.Dreams.Length == 0)
                warning += (warning.Length == 0 ? "" : " ")
                    + "No custom dreams; Neutral fallback / Sin suenos personalizados; se usa Neutral.";
            WarnCustomOnce(warning);
            _plugin.Debug("Loaded custom text: dreams=" + _custom.Dreams.Length + ", wake=" + _custom.Wake.Length);
        }

        internal bool Spanish
        {
            get
            {
                // Reads false until Localization exists, so early text is English.
                return Localization.instance != null
                    && Localization.instance.GetSelectedLanguage().StartsWith("Spanish", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Each line splits at its first '=', so values may contain '='. Lines without '=' are
        /// skipped, and a missing resource yields an empty map rather than an error.
        /// </summary>
        static Dictionary<string, List<string>> Load(string language)
        {
            var values = new Dictionary<string, List<string>>();
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("WhySleepAlone.Text.Resources." + language + ".txt"))
            {
                if (stream == null) return values;
                using (var r = new StreamReader(stream))
                while (!r.EndOfStream)
                {
                    var line = r.ReadLine();
                    var i = line.IndexOf('=');
                    if (i >= 0)
                    {
                        var key = line.Substring(0, i);
                        List<string> v;
                        if (!values.TryGetValue(key, out v)) values[key] = v = new List<string>();
                        v.Add(line.Substring(i + 1));
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Fixed UI strings are hard-coded in both languages. The tooltip varies by tone, and any
        /// other key falls back to the first resource line or the key itself.
        /// </summary>
        internal string Get(string key)
        {
            if (key == "server") return Spanish ? "El servidor debe tener Why Sleep Alone y terminar la sincronización." : "The server needs Why Sleep Alone; wait for synchronization.";
            if (key == "characterpending") return Spanish ? "El servidor todavía no puede validar tu personaje. Consulta el log de Why Sleep Alone." : "The server cannot validate your character yet. Check the Why Sleep Alone log.";
            if (key == "claim") return Spanish ? "Reclama primero la cama con Usar." : "Claim this bed with Use first.";
            if (key == "waiting") return Spanish ? "Esperando respuesta de la cama…" : "Waiting for the bed…";
            if (key == "timeout") return Spanish ? "Sin respuesta. Inténtalo de nuevo." : "No response. Please try again.";
            if (key == "stale" || key == "invalid") return Spanish ? "La cama o el vínculo ya no son válidos." : "The bed or link is no longer valid.";
            if (key == "open") return Spanish ? "Cama abierta para compartir. Tu compañero puede vincularse con la tecla indicada en la cama." : "Bed open to sharing. Your companion can link using the key shown on the bed.";
            if (key == "closed") return Spanish ? "Esta cama no está abierta para compartir." : "This bed is not open for sharing.";
            if (key == "unlinked") return Spanish ? "Vínculo compartido retirado." : "Shared bed link removed.";
            if (key == "full" || key == "occupied") return Spanish ? "Esta cama ya tiene dos vikingos vinculados." : "This bed already has two linked Vikings.";
            if (key == "savefailed") return Spanish ? "No se pudo guardar el vínculo. Consulta el log del servidor." : "The link could not be saved. Check the server log.";
            if (key == "selected") return Spanish ? "Punto de aparición compartido establecido." : "Shared spawn point set.";
            if (key == "invite") return Spanish ? "Abrir cama para compartir" : "Open bed for sharing";
            if (key == "closeinvite") return Spanish ? "Cerrar invitación" : "Close invitation";
            if (key == "unlinkpair") return Spanish ? "Retirar vínculo compartido" : "Remove shared link";
            if (key == "unlink") return Spanish ? "Dejar de compartir cama" : "Leave shared bed";
            if (key == "join") return Spanish ? "Vincularse a esta cama" : "Link to this bed";
            if (key == "sleepaction") return Spanish ? "Dormir juntos" : "Sleep together";
            if (key == "selectaction") return Spanish ? "Elegir punto de aparición" : "Set spawn point";
            if (key == "name") return Spanish ? "Satisfecho" : "Satisfied";
            if (key == "tooltip")
            {
                if (_plugin.Settings.Tone.Value == "Romantic") return Spanish ? "Algunas noches dejan algo más que buenos recuerdos." : "Some nights leave more than fond memories.";
                if (_plugin.Settings.Tone.Value == "Bawdy" || _plugin.Settings.Tone.Value == "Mixed") return Spanish ? "Has dormido excepcionalmente bien. No hace falta entrar en detalles." : "You slept exceptionally well. No further details needed.";
                return Spanish ? "Has compartido una noche especialmente reparadora." : "You shared an especially restful night.";
            }
            var v = Spanish ? _es : _en;
            List<string> values;
            return v.TryGetValue(key, out values) ? values[0] : key;
        }

        internal string Tone(string token = "")
        {
            string tone = _plugin.Settings.Tone.Value;
            // With a token, the stable hash modulo 3 gives the same tone for the same token each
            // time. An empty token picks at random. Only Mixed is resolved, so Custom is returned
            // unchanged.
            if (tone == "Mixed") tone = new[] { "Neutral", "Romantic", "Bawdy" }[token.Length == 0 ? UnityEngine.Random.Range(0, 3) : (int)((uint)token.GetStableHashCode() % 3u)];
            return tone;
        }

        string PickKey(string category, string tone)
        {
            // For example, category "one" with tone "Bawdy" and intensity "Spicy" gives "one.Bawdy
            // Spicy". Any other tone gives "one.Neutral" or "one.Romantic".
            return category + "." + (tone == "Bawdy" ? "Bawdy " + _plugin.Settings.Intensity.Value : tone);
        }

        string Pick(string category, string tone)
        {
            var map = Spanish ? _es : _en;
            string key = PickKey(category, tone);
            List<string> values;
            // The fallback chain is the intensity key, then the plain tone key, then Neutral, then
            // Get(category), which returns the category itself when no line exists.
            if (!map.TryGetValue(key, out values) && !map.TryGetValue(category + "." + tone, out values) && !map.TryGetValue(category + ".Neutral", out values)) return Get(category);
            int i = UnityEngine.Random.Range(0, values.Count);
            int previous;
            // A repeated index moves forward one place and wraps. With 3 lines and a previous
            // index of 2, a roll of 2 becomes 0. History is stored under the first key even when a
            // fallback list supplied the lines.
            if (_plugin.Settings.AvoidRepeat.Value && values.Count > 1 && _last.TryGetValue(key, out previous) && previous == i) i = (i + 1) % values.Count;
            _last[key] = i;
            return values[i];
        }

        internal string OneOccupant()
        {
            string tone = Tone("hover");
            // Concatenating the bool gives keys such as "TrueNeutralMild". Switching language
            // therefore also forces a fresh pick.
            string key = Spanish + tone + _plugin.Settings.Intensity.Value;
            if (key != _oneKey) { _oneKey = key; _oneText = Pick("one", tone); }
            return _oneText;
        }

        internal void Show(string key)
        {
            // "linked" draws a random link line in the resolved tone. Every other key goes through
            // Get.
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, key == "linked" ? Pick("link", Tone("")) : Get(key));
        }

        internal void PrepareDream(long session)
        {
            // Nothing is prepared without a local player, for session 0, or when CanPrepare
            // rejects the session.
            if (!Player.m_localPlayer || session == 0 || !_pendingDream.CanPrepare(session)) return;
            string bucket = Bucket(UnityEngine.Random.Range(0, 100));
            _pendingDream.Prepare(session, Narrative("sleep", bucket, _dreamHistory));
        }

        internal bool TryConsumeDream(long session, out string text)
        {
            return _pendingDream.TryConsume(session, out text);
        }

        internal void ClearPendingDream(long session = 0)
        {
            _pendingDream.Clear(session);
        }

        internal string Wake(string token)
        {
            // The same token always maps to the same bucket from 0 to 99. The line is suppressed
            // during a cinematic, but the tone is still returned for the heart effects.
            var bucket = Bucket((int)((uint)token.GetStableHashCode() % 100u));
            if (Player.m_localPlayer && !CinematicsManager.IsStartedPlaying())
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Narrative("wake", bucket, _wakeHistory));
            return DreamSelection.Tone(bucket);
        }
    }
}
