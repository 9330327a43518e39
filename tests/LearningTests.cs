/*
 * Checks how spells are learned and found: translated texts, reading tomes from the hotbar, rank
 * growth and its effect on cost and damage, progress kept in the player's custom data, tome drops
 * from creatures, chests and the trader, and the cheat console commands. Loot-chance tests raise a
 * bound config entry to 1 and put it back to 0.02 in finally, because that entry is shared by
 * every test in the World collection.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Host;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;
using Xunit;

namespace StarlightMagic.Tests;

[Collection("World")]
public class LearningTests
{
    /// <summary>
    /// Binding the same section and key returns the entry the plugin already bound, so setting
    /// Value changes the live drop chance. The 0 default matters only if the entry is new.
    /// </summary>
    private static ConfigEntry<float> CreatureChance(int tier) => Plugin.Instance.Config.Bind("Loot", $"Tier{tier}CreatureChance", 0f);

    /// <summary>
    /// Sums stack sizes over every inventory item with that shared name, so a tome split across
    /// several stacks is still counted in full.
    /// </summary>
    private static int Tomes(Player player, string name) =>
        player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    [Fact]
    public void Texts_come_from_the_translation_file_in_words()
    {
        Assert.Equal("Star Bolt", SpellRegistry.Find("starlight.bolt").DisplayName);
        Assert.Equal("Unknown spell: x", Loc.T("starlight_cmd_unknown_spell", "x"));
        Assert.Equal("no_such_key", Loc.T("no_such_key"));
        Assert.Equal("Radiance: You move faster.", Localization.instance.Localize("$starlight_se_haste: $starlight_se_haste_tooltip"));
        Assert.Equal("Star Sentinel", Localization.instance.Localize("$summon_creature_sentinel"));
        // A display name equal to its key, or lore that translates to its own key, means the
        // translation file lacks that text, as the no_such_key case shows.
        Assert.DoesNotContain(SpellRegistry.All, s => s.DisplayName == s.NameKey || Loc.T(s.LoreKey) == s.LoreKey);
    }

    [Fact]
    public void Using_a_tome_from_the_hotbar_reads_it_into_a_free_slot()
    {
        Player player = Play.Fresh();
        Assert.Equal(17, ObjectDB.instance.m_items.Count(i => i.name.StartsWith("StarlightTome_")));
        ItemDrop.ItemData.SharedData tome = ObjectDB.instance.GetItemPrefab("StarlightTome_starlight_bolt").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("Tome: Star Bolt", Localization.instance.Localize(tome.m_name));
        Assert.StartsWith("Hurls a bolt of starlight", Localization.instance.Localize(tome.m_description));

        World.Type("starlight_givetome starlight.bolt 2");
        Assert.Equal(2, Tomes(player, tome.m_name));
        int mark = Play.Mark();
        // Alpha1 uses the first hotbar item, the tome, which reads one of the two copies.
        World.Press(KeyCode.Alpha1);

        Assert.Equal(1, SpellProgress.Rank("starlight.bolt"));
        Assert.Equal("starlight.bolt", SpellLoadout.GetUsable(0)?.Id);
        Assert.Equal(1, Tomes(player, tome.m_name));
        Assert.Contains("[Message Center] You read about Star Bolt (rank 1).", Play.Since(mark));
    }

    [Fact]
    public void More_reads_raise_the_rank_and_a_higher_rank_casts_stronger_and_cheaper()
    {
        Player player = Play.Fresh("starlight.bolt");
        Character goblin = Play.Enemy("Goblin", new Vector3(0f, 0f, 8f));
        World.Aim(goblin.GetCenterPoint());

        float before = player.GetEitr();
        World.Press(KeyCode.H);
        float rank1Cost = before - player.GetEitr();
        World.Wait(1f);
        float rank1Damage = goblin.GetMaxHealth() - goblin.GetHealth();

        World.Type("starlight_read starlight.bolt 3");
        // Three reads added to the one read from Fresh make four, and four reads give rank 2. The
        // progress test below shows the same result.
        Assert.Equal(2, SpellProgress.Rank("starlight.bolt"));
        player.SetEitr(30f);
        World.Press(KeyCode.H);
        float rank2Cost = 30f - player.GetEitr();
        World.Wait(1f);

        // Eitr comes back at one a second, 0.05 in the cast's frame.
        Assert.InRange(rank1Cost, 9.9f, 10f);
        Assert.InRange(rank2Cost, 9.4f, 9.5f);
        // Worked example: rank 1 costs 10 and deals 25. Rank 2 costs 9.5 (10 × 0.95) and deals
        // 28.75 (25 × 1.15), which is measured as total damage minus the first hit.
        Assert.Equal(25f, rank1Damage, 3);
        Assert.Equal(25f + 28.75f, goblin.GetMaxHealth() - goblin.GetHealth(), 3);
    }

    [Fact]
    public void Progress_is_kept_in_custom_data_and_loaded_for_a_new_player_object()
    {
        Player player = Play.Fresh("travel.light");
        World.Type("starlight_read travel.light 3");
        // Copied before respawning because the new player object gets its own custom data. The
        // empty dictionary spawned first shows that nothing carries over by itself.
        var save = new Dictionary<string, string>(player.m_customData);

        World.SpawnPlayer(new Dictionary<string, string>());
        World.Frame();
        Assert.False(SpellProgress.IsLearned("travel.light"));

        World.SpawnPlayer(save);
        World.Frame();
        Assert.Equal(4, SpellProgress.Reads("travel.light"));
        Assert.Equal(2, SpellProgress.Rank("travel.light"));
        // An empty spell id must not count as learned.
        Assert.False(SpellProgress.IsLearned(""));
    }

    [Fact]
    public void A_killed_tier_one_creature_drops_a_tier_one_tome_when_its_chance_is_one()
    {
        Play.Fresh();
        CreatureChance(1).Value = 1f;
        try
        {
            Character greydwarf = Play.Enemy("Greydwarf", new Vector3(20f, 0f, 20f));
            greydwarf.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
            World.Frame();

            // Any in-scene object that maps to a spell counts as a dropped tome. Exactly one must
            // be present, of tier 1, alongside the greydwarf's own resin drop.
            List<SpellDefinition> dropped = Engine.Objects.Where(go => go.InScene).Select(SpellTomes.SpellOf).Where(s => s != null).ToList();
            Assert.Single(dropped);
            Assert.Equal(1, dropped[0].Tier);
            Assert.Single(Play.Scene("Resin(Clone)"));
        }
        finally
        {
            CreatureChance(1).Value = 0.02f;
        }
    }

    [Fact]
    public void Each_tiers_chests_carry_that_tiers_tomes_sharing_the_chest_weight()
    {
        foreach ((string chest, int tier) in new[] { ("TreasureChest_forestcrypt", 1), ("TreasureChest_sunkencrypt", 2), ("TreasureChest_plains_stone", 3) })
        {
            List<DropTable.DropData> tomes = PrefabManager.Cache.GetPrefab<GameObject>(chest).GetComponent<Container>().m_defaultItems.m_drops
                .Where(d => SpellTomes.SpellOf(d.m_item) != null).ToList();
            int count = SpellRegistry.All.Count(s => s.Tier == tier);
            Assert.Equal(count, tomes.Count);
            Assert.All(tomes, d => Assert.Equal(tier, SpellTomes.SpellOf(d.m_item).Tier));
            // The tomes share a weight of 0.3 equally, so a tier with 4 spells would give each
            // tome 0.075.
            Assert.All(tomes, d => Assert.Equal(0.3f / count, d.m_weight, 5));
        }
    }

    [Fact]
    public void The_trader_offers_every_tome_at_its_tiers_price()
    {
        List<Trader.TradeItem> offers = PrefabManager.Cache.GetPrefab<GameObject>("Haldor").GetComponent<Trader>().m_items
            .Where(t => SpellTomes.SpellOf(t.m_prefab.gameObject) != null).ToList();
        Assert.Equal(17, offers.Count);
        // The price is looked up at tier minus one, so a tier-2 tome must cost 400.
        Assert.All(offers, o => Assert.Equal(new[] { 150, 400, 900 }[SpellTomes.SpellOf(o.m_prefab.gameObject).Tier - 1], o.m_price));
    }

    [Fact]
    public void Cheat_commands_wait_for_devcommands_and_refuse_unknown_spells()
    {
        Play.Fresh();
        Play.Cheats(false);
        int mark = Play.Mark();
        World.Type("starlight_read starlight.bolt");
        Assert.False(SpellProgress.IsLearned("starlight.bolt"));
        Assert.Contains("[Console] Cheats are not enabled: type devcommands first", Play.Since(mark));

        Play.Cheats(true);
        World.Type("starlight_read nosuch 2");
        Assert.Contains("[Console] Unknown spell: nosuch", Play.Since(mark));
        Assert.Equal(0, SpellProgress.Reads("nosuch"));

        World.Type("starlight_read all 2");
        Assert.All(SpellRegistry.All, s => Assert.Equal(2, SpellProgress.Reads(s.Id)));
        // Star Sight at 2 reads is still rank 1, while the tests above show that 4 reads reach
        // rank 2.
        Assert.Contains("[Console] Star Sight: 2 reads, rank 1", Play.Since(mark));
        World.Type("starlight_forget");
        // starlight_forget must clear every spell so that none stays learned.
        Assert.DoesNotContain(SpellRegistry.All, s => SpellProgress.IsLearned(s.Id));
    }

    [Fact]
    public void Lootroll_tallies_a_creatures_tome_drops_and_names_creatures_that_drop_none()
    {
        Play.Fresh();
        CreatureChance(2).Value = 1f;
        try
        {
            int mark = Play.Mark();
            World.Type("starlight_lootroll Draugr 50");
            World.Type("starlight_lootroll Skeleton_Friendly");
            List<string> lines = Play.Since(mark);
            Assert.Contains("[Console] Draugr (tier 2): 50 tomes in 50 kills (100.0%)", lines);
            // Per-spell tally lines carry two extra spaces after the prefix and their count after
            // ": ". The counts must add up to 50, because a chance of 1 drops a tome on every
            // kill.
            Assert.Equal(50, lines.Where(l => l.StartsWith("[Console]   ")).Sum(l => int.Parse(l.Split(": ")[1])));
            // A creature that drops no tome is reported by name with no tally.
            Assert.Contains("[Console] Skeleton_Friendly drops no tomes", lines);
        }
        finally
        {
            CreatureChance(2).Value = 0.02f;
        }
    }
}
