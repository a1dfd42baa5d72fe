/*
 * Supplies vanilla assets for the Satisfied effect: a status icon chosen from settings, falling
 * back to the Rested icon, and heart bursts taken from the Boar's pet effect. The heart effect is
 * looked up once and lazily, then emitted by a coroutine running on the plugin. Any failure clears
 * the effect and marks it resolved, so hearts stay off until Reset, and each warning is logged at
 * most once.
 */
using System.Collections;
using UnityEngine;

namespace WhySleepAlone.Visuals
{
    internal sealed class VanillaVisuals
    {
        readonly Plugin _plugin;
        EffectList _hearts;
        /// <summary>
        /// _resolved records that the Boar lookup has run. Warn also sets it, so a failed lookup is
        /// not retried.
        /// </summary>
        bool _resolved, _warned, _iconWarned;

        internal VanillaVisuals(Plugin p) { _plugin = p; }
        internal void Reset() { _hearts = null; _resolved = false; _warned = false; _iconWarned = false; }

        /// <summary>
        /// Returns null until ObjectDB exists. "Auto" means bed02 for the Neutral tone and the
        /// pheromone potion for every other tone.
        /// </summary>
        internal Sprite Icon()
        {
            var db = ObjectDB.instance;
            if (!db) return null;
            var id = _plugin.Settings.Icon.Value;
            if (id == "Auto") id = _plugin.Settings.Tone.Value == "Neutral" ? "bed02" : "potion_pheromones";
            Sprite s = null;
            if (id == "bed02" && ZNetScene.instance)
            {
                var bed = ZNetScene.instance.GetPrefab("piece_bed02");
                if (bed) s = bed.GetComponent<Piece>()?.m_icon;
            }
            if (id == "potion_pheromones")
            {
                var bottle = db.GetItemPrefab("MeadTrollPheromones");
                var icons = bottle ? bottle.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0) s = icons[0];
                // When the item prefab has no icon, the pheromone status effect's icon is used
                // instead.
                if (!s) s = db.GetStatusEffect("Potion_TrollPheromones".GetStableHashCode())?.m_icon;
            }
            // The explicit "rested" choice is not warned about, because Rested is its direct
            // source.
            if (!s && id != "rested" && !_iconWarned)
            {
                _iconWarned = true;
                _plugin.Warn("Preferred Satisfied icon unavailable; using Rested if present.");
            }
            if (!s) s = db.GetStatusEffect("Rested".GetStableHashCode())?.m_icon;
            return s;
        }

        internal void Wake(string tone)
        {
            // The Neutral tone never shows hearts.
            if (tone == "Neutral" || !_plugin.Settings.Hearts.Value || !Player.m_localPlayer || !ZNetScene.instance) return;
            try
            {
                if (!_resolved)
                {
                    _resolved = true;
                    var boar = ZNetScene.instance.GetPrefab("Boar");
                    _hearts = boar ? boar.GetComponent<Tameable>()?.m_petEffect : null;
                }
                if (_hearts == null || !_hearts.HasEffects())
                {
                    Warn("Boar pet effects unavailable; hearts disabled.");
                    return;
                }
                // Bawdy uses its own count, and every other tone uses the Romantic count.
                // Mathf.Min keeps the count at 3 or below.
                int b = tone == "Bawdy" ? _plugin.Settings.BawdyBursts.Value : _plugin.Settings.RomanticBursts.Value;
                // Capturing the current world id lets the coroutine stop when the world changes.
                _plugin.StartCoroutine(Emit(Player.m_localPlayer, Mathf.Min(3, b), _plugin.Network.World));
            }
            catch (System.Exception e) { Warn("Hearts disabled: " + e.Message); }
        }

        IEnumerator Emit(Player player, int bursts, long world)
        {
            for (int i = 0; i < bursts; i++)
            {
                // Checked before every burst, so a despawned or dead player, or a world change,
                // ends the sequence early.
                if (!player || player.IsDead() || world != _plugin.Network.World) yield break;
                bool failed = false;
                try
                {
                    _hearts.Create(player.transform.position + Vector3.up, player.transform.rotation, null);
                }
                catch (System.Exception e)
                {
                    Warn("Hearts disabled: " + e.Message);
                    failed = true;
                }
                if (failed) yield break;
                yield return new WaitForSeconds(_plugin.Settings.HeartInterval.Value);
            }
        }

        /// <summary>
        /// Clearing _hearts with _resolved set makes later Wake calls stop at the null check, and
        /// their repeated warnings are suppressed.
        /// </summary>
        void Warn(string message)
        {
            _hearts = null;
            _resolved = true;
            if (!_warned)
            {
                _warned = true;
                _plugin.Warn(message);
            }
        }
    }
}
