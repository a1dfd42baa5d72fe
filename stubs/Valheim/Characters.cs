// Stand-in for Valheim's characters and things (not the real game): Character, Humanoid, Player
// (attach to a bed, sleep, die, messages, hover), status effects, ObjectDB, pieces, items, tameables,
// effect lists and the vanilla Bed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Stands in for the game's characters and the objects near them: a Player reads and writes its
/// position, bed and death state through the ZDO of its ZNetView, SEMan keeps timed copies of the
/// effects ObjectDB holds, and Bed claims ownership, sets the profile's spawn point or attaches the
/// player to sleep. Only the local player writes its own position to its ZDO, ticks its effects and
/// prints messages, while other players copy their position from their ZDO.
/// </summary>
public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_seman = new SEMan(); }

    public ZDOID GetZDOID() { return m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public bool IsDead() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead); }
    public SEMan GetSEMan() { return m_seman; }

    // What the player would see on screen, printed one line each.
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer) Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));
    }
}

public class Humanoid : Character { }

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    Transform m_attachPoint;
    bool m_sleeping;
    GameObject m_hovering;
    public int m_comfort;

    void Update()
    {
        if (!m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (this != m_localPlayer) { transform.position = zdo.GetPosition(); return; }
        if (m_attachPoint) transform.position = m_attachPoint.position;
        zdo.SetPosition(transform.position);
        m_seman.Update(Time.deltaTime);
    }

    public string GetPlayerName() { return m_nview.GetZDO().GetString(ZDOVars.s_playerName); }
    public int GetComfortLevel() { return m_comfort; }
    public GameObject GetHoverObject() { return m_hovering; }
    public void SetHoverObject(GameObject go) { m_hovering = go; }
    public bool InBed() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed); }
    public bool IsSleeping() { return m_sleeping; }

    // Uses what the player looks at, as the Use key (alt: the alternative use).
    public void Interact(GameObject go, bool hold, bool alt)
    {
        var bed = go ? go.GetComponentInParent<Bed>() : null;
        if (bed) bed.Interact(this, hold, alt);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
        m_nview.GetZDO().Set(ZDOVars.s_inBed, isBed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (m_sleeping || !m_attachPoint) return;
        transform.position = m_attachPoint.position + new Vector3(0, 0.5f, 0);
        m_attachPoint = null;
        m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        Message(MessageHud.MessageType.Center, sleep ? "You fall asleep" : "You wake up");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_sleeping = false;
        AttachStop();
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        Message(MessageHud.MessageType.Center, "You died");
        Game.instance.RequestRespawn(10);
    }
}

public sealed class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    // Adds a copy of ObjectDB's effect, or restarts the one already there.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0, int variant = -1)
    {
        var existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        var template = ObjectDB.instance.GetStatusEffect(nameHash);
        if (!template) return null;
        var effect = UnityEngine.Object.Instantiate(template);
        effect.ResetTime();
        m_statusEffects.Add(effect);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.FirstOrDefault(x => x.NameHash() == nameHash); }
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    internal void Update(float dt)
    {
        foreach (var e in m_statusEffects) e.m_time += dt;
        m_statusEffects.RemoveAll(e => e.m_ttl > 0 && e.m_time >= e.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public int NameHash() { return name.GetStableHashCode(); }
    public void ResetTime() { m_time = 0; }
    public float GetRemainingTime() { return m_ttl - m_time; }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1, m_staminaRegenMultiplier = 1, m_eitrRegenMultiplier = 1;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        // The game's ObjectDB lists all of its status effects and items, while this stub holds
        // just these two effects, each lasting 600 seconds, and one item prefab.
        m_StatusEffects.Add(Effect("Rested", "rested"));
        m_StatusEffects.Add(Effect("Potion_TrollPheromones", "potion_pheromones"));
        var mead = new GameObject("MeadTrollPheromones");
        mead.SetActive(false);
        mead.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite("MeadTrollPheromones") };
        m_items.Add(mead);
    }

    static StatusEffect Effect(string name, string icon)
    {
        var e = ScriptableObject.CreateInstance<SE_Stats>();
        e.name = name; e.m_name = name; e.m_icon = new Sprite(icon); e.m_ttl = 600;
        return e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_items = new List<GameObject>(other.m_items);
    }

    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.FirstOrDefault(x => x.NameHash() == nameHash); }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(x => x.name == name); }
}

public sealed class Piece : MonoBehaviour { public Sprite m_icon; }

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public sealed class SharedData { public Sprite[] m_icons = new Sprite[0]; }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public sealed class Tameable : MonoBehaviour { public EffectList m_petEffect = new EffectList(); }

public sealed class EffectList
{
    public string[] m_effectPrefabs = new string[0];
    public bool HasEffects() { return m_effectPrefabs.Length > 0; }

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent)
    {
        foreach (var prefab in m_effectPrefabs) Console.WriteLine("[Effect] " + prefab + " at " + basePos);
    }
}

public sealed class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { m_nview = GetComponent<ZNetView>(); }

    public Vector3 GetSpawnPoint() { return m_spawnPoint.position; }
    public long GetOwner() { return m_nview.GetZDO().GetLong(ZDOVars.s_owner); }
    public string GetOwnerName() { return m_nview.GetZDO().GetString(ZDOVars.s_ownerName); }
    public bool IsMine() { return Game.instance.GetPlayerProfile() != null && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrent()
    {
        var profile = Game.instance.GetPlayerProfile();
        return IsMine() && profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (GetOwner() == 0) return "Bed (unclaimed)\n[E] Claim";
        if (!IsMine()) return GetOwnerName() + "'s bed";
        return GetOwnerName() + "'s bed\n[E] " + (IsCurrent() ? "Sleep" : "Set spawn point");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        var player = human as Player;
        var profile = Game.instance.GetPlayerProfile();
        if (repeat || !player) return false;
        if (GetOwner() == 0)
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, profile.GetPlayerID());
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, profile.GetName());
        }
        else if (!IsMine()) { human.Message(MessageHud.MessageType.Center, "This is not your bed"); return false; }
        else if (IsCurrent())
        {
            // Before letting a player sleep the game also checks for things such as a roof, a
            // nearby fire and enemies, while this stub checks only that it is night.
            if (!EnvMan.CanSleep()) { human.Message(MessageHud.MessageType.Center, "You can only sleep at night"); return false; }
            player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0, 0.5f, 0));
            return false;
        }
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        human.Message(MessageHud.MessageType.Center, "Spawn point set");
        return true;
    }
}
