/*
 * Drives the world host with key presses, waits and console or chat focus to check casting from
 * loadout slots. The tests cover the effect being applied, eitr being spent, the ring visual being
 * shown and then removed, refusals for cooldown and for low eitr, and input being ignored while
 * the console or chat has focus. Each test starts from Play.Fresh with the named spells, and
 * message checks look only at log lines written after a Play.Mark.
 */
using System.Linq;
using StarlightMagic.Framework;
using UnityEngine;
using Xunit;
using World = Host.World;

namespace StarlightMagic.Tests;

[Collection("World")]
public class CastingTests
{
    [Fact]
    public void A_slot_key_casts_its_spell_for_eitr_shows_its_ring_and_then_cools_down()
    {
        Player player = Play.Fresh("starlight.haste");
        World.Press(KeyCode.H);
        Assert.True(player.GetSEMan().HaveStatusEffect("SE_StarlightHaste"));
        // The range 14.9 to 15 allows the cast's cost to be reduced slightly by the eitr that
        // regenerates within the same frame.
        Assert.InRange(30f - player.GetEitr(), 14.9f, 15f);
        Renderer ring = Assert.Single(Play.Scene("StarlightVfx_Ring")).GetComponent<Renderer>();
        Play.Near(new Color(0.5f, 0.85f, 1f, 0.5f), ring.sharedMaterial.color);

        int mark = Play.Mark();
        float eitr = player.GetEitr();
        World.Press(KeyCode.H);
        Assert.Contains(Play.Since(mark), l => l.StartsWith("[Message Center] Radiance is not ready ("));
        // Eitr only rising shows that the refused cast spent nothing.
        Assert.True(player.GetEitr() > eitr);
        World.Wait(1.5f);
        Assert.Empty(Play.Scene("StarlightVfx_Ring"));
    }

    [Fact]
    public void Too_little_eitr_refuses_the_cast_with_a_message()
    {
        Player player = Play.Fresh("starlight.might");
        player.SetEitr(5f);
        int mark = Play.Mark();
        World.Press(KeyCode.H);
        Assert.Contains("[Message Center] Not enough eitr.", Play.Since(mark));
        Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarlightMight"));
        Assert.Empty(Play.Scene("StarlightVfx_Ring"));
    }

    [Fact]
    public void Nothing_is_cast_while_the_console_or_chat_has_the_keys()
    {
        Player player = Play.Fresh("starlight.ward");
        World.Press(KeyCode.F5);
        World.Press(KeyCode.H);
        World.Press(KeyCode.F5);
        Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarlightWard"));
        Chat.instance.Focus = true;
        World.Press(KeyCode.H);
        Chat.instance.Focus = false;
        Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarlightWard"));
        World.Press(KeyCode.H);
        Assert.True(player.GetSEMan().HaveStatusEffect("SE_StarlightWard"));
    }

    [Fact]
    public void An_empty_or_unlearned_slot_casts_nothing()
    {
        Player player = Play.Fresh("starlight.heal");
        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } });
        SpellLoadout.Set(1, SpellRegistry.Find("starlight.burst"));
        World.Press(KeyCode.J);
        World.Press(KeyCode.K);
        // Eitr still being about 30 shows that neither J nor K cast anything, although burst sits
        // in slot 1 without being learned.
        Assert.InRange(player.GetEitr(), 29.9f, 30f);
        World.Press(KeyCode.H);
        // The heal on H must then bring health to 25 after the 10-point slash hit.
        Assert.Equal(25f, player.GetHealth());
    }
}
