/*
 * Holds the data for one spell: its id and translation keys, school, growth kind, tier, visual
 * effect settings, config-backed cost and cooldown, and the OnCast handler.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法の定義。<see cref="SpellRegistry"/> に登録して使う。
/// </summary>
public sealed class SpellDefinition
{
    public string Id;

    // 名前と説明は翻訳キーで持つ
    public string NameKey;
    public string LoreKey;

    public SpellSchool School;
    public SpellGrowth Growth;                      // ランクで性能が伸びる種類（SpellGrowthTable を参照）
    public int Tier = 1;                            // 入手段階（1=初級 / 2=中級 / 3=上級。段階ごとの敵・宝箱の対応は SpellLoot）
    public SpellVfxKind Vfx;
    public Color VfxColor;

    /// <summary>
    /// Either entry may be null, and SpellCast then treats that cost or cooldown as 0.
    /// </summary>
    public ConfigEntry<float> EitrCost;
    public ConfigEntry<float> Cooldown;

    public SpellCastHandler OnCast;

    /// <summary>
    /// Uses the raw Id when no name key is set.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(NameKey) ? Id : Loc.T(NameKey);
}

/// <summary>魔法が発動したときに呼ばれる実処理。発動できたら <c>true</c>。</summary>
public delegate bool SpellCastHandler(Player player, SpellCast cast);
