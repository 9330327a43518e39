/*
 * Wraps a single cast of a spell. The constructor takes the spell and the caster and fixes the
 * caster's current rank from SpellProgress. The derived properties then turn that rank into effect
 * size, area, eitr cost and cooldown through SpellGrowthTable. TrySpend charges eitr at most once
 * per cast, using Spent as the guard, and Fail shows the reason as a centered message to the
 * caster.
 */
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法が発動したときに <see cref="SpellDefinition.OnCast"/> のハンドラへ渡る文脈。
/// 発動は即時で、連打は<see cref="SpellDefinition.Cooldown"/>で抑える。効果の大きさは
/// 修得度（<see cref="Rank"/>）から <see cref="SpellGrowthTable"/> で定まる。
/// </summary>
public sealed class SpellCast
{
    public SpellDefinition Spell { get; }
    public Player Caster { get; }

    /// <summary>発動した瞬間の修得度。</summary>
    public int Rank { get; }

    public bool Spent { get; private set; }

    internal SpellCast(SpellDefinition spell, Player caster)
    {
        Spell = spell;
        Caster = caster;
        // Rank is read once here, so every property below uses the rank from the moment of
        // casting, even if progress changes while the handler runs.
        Rank = SpellProgress.Rank(spell.Id);
    }

    /// <summary>効果の大きさ。修得度で決まる。</summary>
    public float Magnitude => SpellGrowthTable.Magnitude(Spell.Growth, Rank);

    /// <summary>効果の及ぶ範囲。修得度で広がる。</summary>
    public float Extent => SpellGrowthTable.Extent(Spell.Growth, Rank);

    /// <summary>今回必要になるエーテル。修得度で下がる。</summary>
    public float EitrCost => (Spell.EitrCost?.Value ?? 0f) * SpellGrowthTable.CostScale(Rank);

    /// <summary>今回の再使用不可の時間。治しはランクで短くなる。</summary>
    public float Cooldown => (Spell.Cooldown?.Value ?? 0f) * SpellGrowthTable.CooldownScale(Spell.Growth, Rank);

    /// <summary>
    /// エーテルを消費する。足りない場合は理由を表示して <c>false</c>。
    /// 一度消費した後の呼び出しは何もせず <c>true</c> を返す。
    /// </summary>
    public bool TrySpend()
    {
        // Once spent, later calls succeed without charging again, so a handler may call TrySpend
        // more than once.
        if (Spent)
        {
            return true;
        }

        float cost = EitrCost;
        // A cost of zero, including a spell with no cost entry, skips the eitr check, so such
        // spells never fail here.
        if (cost > 0f)
        {
            if (!Caster.HaveEitr(cost))
            {
                Hud.instance?.EitrBarEmptyFlash();
                Fail(Loc.T("starlight_msg_no_eitr"));
                return false;
            }

            Caster.UseEitr(cost);
        }

        Spent = true;
        return true;
    }

    public void Fail(string message)
    {
        Caster.Message(MessageHud.MessageType.Center, message);
    }
}
