/*
 * Turns a spell's rank into multipliers. Bind creates one config entry per rate in the "Growth"
 * section. Magnitude, Extent, CooldownScale and CostScale each combine a rate with Steps(rank)
 * linearly, and the cost and heal cooldown curves stop at a floor. Bind must run before any
 * multiplier is requested, because the entries are read directly.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 修得度が効果の大きさに変える割合の表。
/// 修得度 r（<see cref="SpellProgress.Rank"/>）における係数は <c>1 + rate × (r - 1)</c> で、
/// r=1 が 1.0。
/// </summary>
public static class SpellGrowthTable
{
    private static ConfigEntry<float> _attackMain;
    private static ConfigEntry<float> _attackSub;
    private static ConfigEntry<float> _buffMain;
    private static ConfigEntry<float> _buffSub;
    private static ConfigEntry<float> _healMain;
    private static ConfigEntry<float> _healCooldown;
    private static ConfigEntry<float> _costReduction;

    private const float MinCost = 0.5f;
    private const float MinCooldown = 0.3f;

    public static void Bind(ConfigFile config)
    {
        _attackMain = Bind(config, "AttackDamagePerRank", 0.15f, "starlight_cfg_growth_attack_main");
        _attackSub = Bind(config, "AttackAreaPerRank", 0.05f, "starlight_cfg_growth_attack_sub");
        _buffMain = Bind(config, "BuffPowerPerRank", 0.1f, "starlight_cfg_growth_buff_main");
        _buffSub = Bind(config, "BuffDurationPerRank", 0.1f, "starlight_cfg_growth_buff_sub");
        _healMain = Bind(config, "HealAmountPerRank", 0.15f, "starlight_cfg_growth_heal_main");
        _healCooldown = Bind(config, "HealCooldownPerRank", 0.08f, "starlight_cfg_growth_heal_cooldown");
        _costReduction = Bind(config, "EitrCostReductionPerRank", 0.05f, "starlight_cfg_growth_cost");
    }

    private static ConfigEntry<float> Bind(ConfigFile config, string key, float value, string descKey)
    {
        // The acceptable range limits every rate to 0..1, and the description is translated at
        // bind time.
        return config.Bind("Growth", key, value, new ConfigDescription(Loc.T(descKey), new AcceptableValueRange<float>(0f, 1f)));
    }

    // ランク1が基準。
    private static float Steps(int rank)
    {
        // Rank 1 or lower counts as zero steps, so rank 0 or a negative rank still gives 1.0.
        return Mathf.Max(0, rank - 1);
    }

    /// <summary>効果の大きさの倍率。修得度で決まる。</summary>
    public static float Magnitude(SpellGrowth growth, int rank)
    {
        switch (growth)
        {
            // For example, an attack spell at rank 3 with the default rate 0.15 gives 1 + 0.15 × 2
            // = 1.3.
            case SpellGrowth.Attack: return 1f + _attackMain.Value * Steps(rank);
            case SpellGrowth.Buff: return 1f + _buffMain.Value * Steps(rank);
            case SpellGrowth.Heal: return 1f + _healMain.Value * Steps(rank);
            default: return 1f;
        }
    }

    /// <summary>効果の及ぶ範囲の倍率。修得度で広がる。</summary>
    public static float Extent(SpellGrowth growth, int rank)
    {
        switch (growth)
        {
            case SpellGrowth.Attack: return 1f + _attackSub.Value * Steps(rank);
            case SpellGrowth.Buff: return 1f + _buffSub.Value * Steps(rank);
            // Heal and any other growth kind keep their area at 1.0.
            default: return 1f;
        }
    }

    /// <summary>治しの再使用不可の倍率。修得度で短くなる（連打防止の下限つき）。</summary>
    public static float CooldownScale(SpellGrowth growth, int rank)
    {
        // Only heal cooldowns shrink. With the default 0.08, rank 6 gives 1 − 0.4 = 0.6. At rank
        // 10, 1 − 0.72 = 0.28 is raised to the 0.3 floor.
        return growth == SpellGrowth.Heal ? Mathf.Max(MinCooldown, 1f - _healCooldown.Value * Steps(rank)) : 1f;
    }

    /// <summary>必要エーテル量の倍率（1.0 で変わらず、0.5 で半分）。修得度で下がる。</summary>
    public static float CostScale(int rank)
    {
        // This applies to every growth kind. With the default 0.05, rank 11 (10 steps) reaches the
        // 0.5 floor.
        return Mathf.Max(MinCost, 1f - _costReduction.Value * Steps(rank));
    }
}
