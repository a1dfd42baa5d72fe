/*
 * Defines the SE_Satisfied status effect and applies reward packets to the local player, each
 * token at most once. Queue filters incoming packets and keeps one pending reward stamped with its
 * receipt time. Tick drops the reward on death or expiry. While the player is asleep or in bed it
 * waits. Otherwise it writes ttl and multipliers onto both the ObjectDB template and the active
 * effect instance. Applied tokens stay in a set until Reset clears it.
 */
using System.Collections.Generic;
using UnityEngine;
using WhySleepAlone.Network;

namespace WhySleepAlone.StatusEffects
{
    public sealed class SatisfiedStatusEffect : SE_Stats
    {
    }

    internal sealed class RewardService
    {
        internal const string EffectName = "SE_Satisfied";
        /// <summary>
        /// One stable hash identifies the effect in ObjectDB and in the player's status effect
        /// manager.
        /// </summary>
        static readonly int Hash = EffectName.GetStableHashCode();
        readonly Plugin _plugin;
        Packet _pending;
        double _received;
        bool _warned;
        /// <summary>
        /// Holds tokens already applied or forfeited on death, so a resent packet is ignored.
        /// </summary>
        readonly HashSet<string> _applied = new HashSet<string>();

        internal RewardService(Plugin p) { _plugin = p; }

        internal void Reset()
        {
            _pending = null;
            _applied.Clear();
            _warned = false;
            _plugin.Visuals.Reset();
        }

        internal void Register(ObjectDB db)
        {
            // Idempotent: a null or destroyed db, or any existing effect with this hash, skips
            // creation. The defaults set here are overwritten when a reward is applied.
            if (!db || db.GetStatusEffect(Hash)) return;
            var effect = ScriptableObject.CreateInstance<SatisfiedStatusEffect>();
            effect.name = EffectName;
            effect.m_name = _plugin.Messages.Get("name");
            effect.m_tooltip = _plugin.Messages.Get("tooltip");
            effect.m_ttl = 3600;
            effect.m_healthRegenMultiplier = 1.1f;
            effect.m_staminaRegenMultiplier = 1.1f;
            effect.m_eitrRegenMultiplier = 1.1f;
            db.m_StatusEffects.Add(effect);
        }

        internal void Queue(Packet packet)
        {
            if (packet.World != _plugin.Network.World || string.IsNullOrEmpty(packet.Token) ||
                _applied.Contains(packet.Token) || packet.Remaining <= 0 || packet.Remaining > 86401) return;
            // A duplicate of the pending token keeps its original receipt time, so the ttl
            // countdown is not restarted.
            if (_pending?.Token == packet.Token) return;
            _pending = packet;
            _received = _plugin.Network.Now;
        }

        internal void Tick()
        {
            if (_pending == null || !Player.m_localPlayer || !ObjectDB.instance) return;
            var player = Player.m_localPlayer;
            // Death forfeits the reward by marking its token applied without granting it.
            if (player.IsDead())
            {
                _applied.Add(_pending.Token);
                _pending = null;
                return;
            }
            // Waiting here keeps the reward pending while elapsed time still counts. For example,
            // Remaining 3600 received at Now 100 and applied at Now 160 gives a ttl of 3540.
            if (player.IsSleeping() || player.InBed()) return;
            float remaining = _pending.Remaining - (float)(_plugin.Network.Now - _received);
            if (remaining <= 0)
            {
                _pending = null;
                return;
            }
            Register(ObjectDB.instance);
            var effect = ObjectDB.instance.GetStatusEffect(Hash) as SatisfiedStatusEffect;
            // The cast fails when another effect holds the same hash, so the reward is dropped
            // with a single warning.
            if (!effect)
            {
                if (!_warned)
                {
                    _warned = true;
                    _plugin.Warn("SE_Satisfied name conflicts with another effect; reward disabled.");
                }
                _pending = null;
                return;
            }
            effect.m_name = _plugin.Messages.Get("name");
            effect.m_tooltip = _plugin.Messages.Get("tooltip");
            // If the icon fails, the previous icon is kept. The shared _warned flag limits logging
            // to one warning.
            try { effect.m_icon = _plugin.Visuals.Icon(); }
            catch (System.Exception exception)
            {
                if (!_warned) { _warned = true; _plugin.Warn("Icon fallback: " + exception.Message); }
            }
            effect.m_ttl = remaining;
            effect.m_healthRegenMultiplier = _pending.Health;
            effect.m_staminaRegenMultiplier = _pending.Stamina;
            effect.m_eitrRegenMultiplier = _pending.Eitr;
            var man = player.GetSEMan();
            man.AddStatusEffect(Hash, true, 0, 0, -1);
            var instance = man.GetStatusEffect(Hash) as SatisfiedStatusEffect;
            // With no instance returned, _pending is kept and the next Tick tries again.
            if (!instance) return;
            instance.m_ttl = remaining;
            instance.ResetTime();
            instance.m_icon = effect.m_icon;
            instance.m_name = effect.m_name;
            instance.m_healthRegenMultiplier = _pending.Health;
            instance.m_staminaRegenMultiplier = _pending.Stamina;
            instance.m_eitrRegenMultiplier = _pending.Eitr;
            // Token and action are read before _pending is cleared.
            string token = _pending.Token;
            bool wake = _pending.Action == "wake";
            _applied.Add(token);
            _pending = null;
            if (wake)
            {
                string text = _plugin.Messages.Wake(token);
                _plugin.Visuals.Wake(text);
            }
            _plugin.Debug("Satisfied awarded once: " + token);
        }
    }
}
