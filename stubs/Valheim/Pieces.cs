// Stand-in for the game's build pieces and what happens to them: pieces, wear and damage with the
// saved health, destructibles, hits and resistances, wards, ships and the material manager that
// updates a piece's renderers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel; public bool m_recover = true; }

    public string m_name = "";

    /// <summary>The stand-in piece keeps no registry of its own; the plugin patches these.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_chop + m_damage.m_pickaxe + m_damage.m_fire;
    /// <summary>Scales each damage type by the target's modifier; reports the strongest one met.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier strongest = DamageModifier.Normal;
        float Scale(float damage, DamageModifier modifier)
        {
            if (damage > 0f && modifier != DamageModifier.Normal && modifier != DamageModifier.Ignore) strongest = modifier;
            return damage * modifier switch { DamageModifier.Resistant => .5f, DamageModifier.VeryResistant => .25f, DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, _ => 1f };
        }
        m_damage.m_blunt = Scale(m_damage.m_blunt, modifiers.m_blunt); m_damage.m_slash = Scale(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = Scale(m_damage.m_pierce, modifiers.m_pierce); m_damage.m_chop = Scale(m_damage.m_chop, modifiers.m_chop);
        m_damage.m_pickaxe = Scale(m_damage.m_pickaxe, modifiers.m_pickaxe); m_damage.m_fire = Scale(m_damage.m_fire, modifiers.m_fire);
        significantModifier = strongest;
    }
    /// <summary>
    /// The owner applies the hit to the saved health, after resistances and the tool tier; an
    /// object whose saved health is already spent ignores it. True when this hit spends it.
    /// </summary>
    internal bool Lowers(ZNetView view, float maxHealth, DamageModifiers modifiers, int minToolTier, bool alwaysAllowTierZero)
    {
        if (!view || !view.IsValid() || !view.IsOwner()) return false;
        float health = view.GetZDO().GetFloat(ZDOVars.s_health, maxHealth);
        if (health <= 0f) return false;
        HitData damage = Clone();
        damage.ApplyResistance(modifiers, out _);
        if (!damage.CheckToolTier(minToolTier, alwaysAllowTierZero)) return false;
        health -= damage.GetTotalDamage();
        view.GetZDO().Set(ZDOVars.s_health, health);
        return health <= 0f;
    }
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) => m_toolTier >= minToolTier || alwaysAllowTierZero && minToolTier <= 0;
    /// <summary>The character behind the hit, found by its network id.</summary>
    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, Marble }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public Renderer m_snow, m_snowWorn, m_snowBroken;
    public GameObject m_wet;
    private ZNetView m_nview;
    private float m_highlightUntil = -1f;
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (!m_nview) m_nview = GetComponent<ZNetView>(); }
    private void Update() { if (m_highlightUntil >= 0f && Time.time >= m_highlightUntil) { m_highlightUntil = -1f; ResetHighlight(); } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }

    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { if (hit.Lowers(m_nview, m_health, m_damages, m_minToolTier, true)) Destroy(hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        // hitData and blockDrop are ignored and no resources drop. The game's WearNTear drops the
        // piece's resources unless blockDrop is set.
        RPC_CreateFragments(ZNet.LocalPeer);
        ZNetScene.instance.Destroy(gameObject);
    }
    /// <summary>The broken piece's fragments; the stand-in has no fragment meshes to spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CreateFragments(long peer) { }

    /// <summary>Lights the piece up for a moment through the material manager.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight()
    {
        if (MaterialMan.instance) MaterialMan.instance.SetValue(gameObject, EmissionColor, new Color(.6f, .8f, 1f));
        m_highlightUntil = Time.time + .2f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetHighlight()
    {
        if (MaterialMan.instance) MaterialMan.instance.ResetValue(gameObject, EmissionColor);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { if (hit.Lowers(m_nview, m_health, m_damages, m_minToolTier, false)) Destroy(hit); }
    /// <summary>
    /// Only removes the object here. The game's destructible also plays its destroy effects and
    /// spawns whatever it leaves behind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null) => ZNetScene.instance.Destroy(gameObject);
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    /// <summary>
    /// Access here depends only on this one owner id, and flash and wardCheck are ignored. The
    /// game's ward also lets its permitted players through and flashes its shield when flash is
    /// set.
    /// </summary>
    public long m_owner = ZNet.OtherPeer;
    /// <summary>False where a ward of another player covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
        => !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(area => area.isActiveAndEnabled && area.m_owner != ZNet.LocalPeer && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}

public class Ship : MonoBehaviour
{
    public readonly List<Player> m_players = new();
    public bool CanBeRemoved() => m_players.Count == 0;
}

/// <summary>Keeps shader values that the game sets on a whole object and writes them to its renderers.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, PropertyContainer> m_blocks = new();
    private void Awake() { instance = this; }

    public void SetValue(GameObject go, int nameId, Color value) => Container(go).Set(nameId, value);
    public void ResetValue(GameObject go, int nameId) => Container(go).Reset(nameId);
    private PropertyContainer Container(GameObject go)
    {
        if (!m_blocks.TryGetValue(go, out PropertyContainer container) || container.Stale) m_blocks[go] = container = new PropertyContainer(go);
        return container;
    }

    private class PropertyContainer
    {
        private readonly GameObject m_go;
        private readonly List<Renderer> m_assignedRenderers;
        private readonly Dictionary<int, Color> m_values = new();
        private readonly MaterialPropertyBlock m_block = new();
        internal PropertyContainer(GameObject go) { m_go = go; m_assignedRenderers = go.GetComponentsInChildren<Renderer>(true).ToList(); }
        internal bool Stale => !m_go;
        internal void Set(int nameId, Color value) { m_values[nameId] = value; UpdateBlock(); }
        internal void Reset(int nameId) { m_values.Remove(nameId); UpdateBlock(); }
        /// <summary>Writes the kept values as the renderer's own property block.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBlock()
        {
            foreach (Renderer renderer in m_assignedRenderers)
            {
                if (!renderer) continue;
                m_block.Clear();
                foreach (var pair in m_values) m_block.SetColor(pair.Key, pair.Value);
                renderer.SetPropertyBlock(m_block);
            }
        }
    }
}
