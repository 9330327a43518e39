/*
 * Drives the loadout panel and the four spell slots H, J, K and L with simulated key presses,
 * button clicks and console commands. Pressing U opens the panel, and it blocks game input while
 * open, so spell keys do nothing until U, Escape or taking damage closes it. Clicking a slot
 * button and then a spell or "Clear slot" rewrites that slot. The loadout is stored in the
 * character's custom data, so a respawned player gets it back. The unblock command recovers input
 * from both the panel and an outside block.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using World = Host.World;

namespace StarlightMagic.Tests;

[Collection("World")]
public class LoadoutPanelTests
{
    /// <summary>
    /// Returns the visible button labels in the order World gives them, so the assertions below
    /// also check the panel's layout: four slot buttons, each learned spell, then "Clear slot" and
    /// "Close".
    /// </summary>
    private static List<string> Buttons() =>
        World.VisibleButtons().Select(b => b.GetComponentInChildren<Text>().text).ToList();

    [Fact]
    public void U_opens_the_panel_and_blocks_input_until_U_or_Escape_closes_it()
    {
        Player player = Play.Fresh("starlight.haste");
        World.Press(KeyCode.U);
        Assert.True(LoadoutPanel.IsOpen && GUIManager.InputBlocked);
        // H holds Radiance, which applies SE_StarlightHaste. The effect being absent shows that
        // the open panel swallowed the key.
        World.Press(KeyCode.H);
        Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarlightHaste"));
        World.Press(KeyCode.U);
        Assert.False(LoadoutPanel.IsOpen || GUIManager.InputBlocked);
        Assert.Empty(World.VisibleButtons());

        World.Press(KeyCode.U);
        World.Press(KeyCode.Escape);
        Assert.False(LoadoutPanel.IsOpen || GUIManager.InputBlocked);

        World.Press(KeyCode.U);
        // A 100 slash hit lands while the panel is open. After one frame the panel must have
        // closed and released the input block.
        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f } });
        World.Frame();
        Assert.False(LoadoutPanel.IsOpen || GUIManager.InputBlocked);
    }

    [Fact]
    public void The_panel_puts_any_learned_spell_into_any_slot_or_clears_a_slot()
    {
        Player player = Play.Fresh("starlight.haste", "starlight.might");
        // A spell learned by console command appears among the choices but does not fill an empty
        // slot, so K and L stay "(empty)".
        World.Type("starlight_read travel.feather");
        World.Press(KeyCode.U);
        List<string> buttons = Buttons();
        Assert.Equal(new[] { "H: Radiance", "J: Undying Body", "K: (empty)", "L: (empty)", "Radiance", "Undying Body", "Star Feather", "Clear slot", "Close" }, buttons);

        // Choosing takes two clicks, a slot and then a spell or "Clear slot". Here L gets Star
        // Feather and H is cleared, and pressing H afterwards casts nothing.
        Assert.True(World.Click("L: (empty)"));
        Assert.True(World.Click("Star Feather"));
        Assert.True(World.Click("H: Radiance"));
        Assert.True(World.Click("Clear slot"));
        Assert.Contains("H: (empty)", Buttons());
        Assert.Contains("L: Star Feather", Buttons());
        Assert.True(World.Click("Close"));
        Assert.False(GUIManager.InputBlocked);

        World.Press(KeyCode.H);
        World.Press(KeyCode.L);
        Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarlightHaste"));
        Assert.True(player.GetSEMan().HaveStatusEffect("SE_StarFeather"));
    }

    [Fact]
    public void A_new_character_starts_with_the_default_spells_it_has_learned_and_the_loadout_is_restored()
    {
        Play.Fresh();
        Player player = World.SpawnPlayer(new Dictionary<string, string> { ["starlightmagic.progress"] = "starlight.bolt=1|starlight.might=2" });
        World.Frame();
        // The progress string lists bolt at level 1 and might at level 2. Only learned spells are
        // placed: bolt goes to slot 0, might to slot 2, and slots 1 and 3 stay null.
        Assert.Equal(new[] { "starlight.bolt", null, "starlight.might", null }, Enumerable.Range(0, 4).Select(i => SpellLoadout.Get(i)?.Id));

        SpellLoadout.Set(1, SpellRegistry.Find("starlight.bolt"));
        // The respawn uses a copy of the first player's custom data, which now holds the edited
        // loadout. Slot 1 must therefore come back as bolt and not revert to null.
        World.SpawnPlayer(new Dictionary<string, string>(player.m_customData));
        World.Frame();
        Assert.Equal(new[] { "starlight.bolt", "starlight.bolt", "starlight.might", null }, Enumerable.Range(0, 4).Select(i => SpellLoadout.Get(i)?.Id));
    }

    [Fact]
    public void Unblock_closes_the_panel_and_frees_the_hotbar_from_every_block()
    {
        Play.Fresh();
        Play.Cheats(false);
        // Only the second call, made with cheats on, should give anything. Alpha1 uses the first
        // hotbar slot, and the spell stays unlearned while both the panel and BlockInput(true)
        // hold input.
        World.Type("starlight_givetome starlight.bolt");
        Play.Cheats(true);
        World.Type("starlight_givetome starlight.bolt");
        Play.Cheats(false);
        World.Press(KeyCode.U);
        GUIManager.BlockInput(true);
        World.Press(KeyCode.Alpha1);
        Assert.False(SpellProgress.IsLearned("starlight.bolt"));

        int mark = Play.Mark();
        // One command clears both the panel's block and the separate BlockInput call, then logs a
        // console line. After that, Alpha1 reaches the hotbar and the spell is learned.
        World.Type("starlight_unblock");
        Assert.Contains("[Console] Input is unblocked.", Play.Since(mark));
        Assert.False(LoadoutPanel.IsOpen || GUIManager.InputBlocked);
        World.Press(KeyCode.Alpha1);
        Assert.True(SpellProgress.IsLearned("starlight.bolt"));
        // Cheats are turned back on, so tests that run later in the shared collection do not
        // inherit cheats off.
        Play.Cheats(true);
    }
}
