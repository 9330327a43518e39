/*
 * Checks what plugin start-up leaves in the shared world: the written config file and its
 * comments, the log lines about cleanup and spell count, the registered console commands, the base
 * eitr given to a player with no food, and the status effects and star-coloured bolt built from
 * vanilla prefabs. Every class in the "World" collection shares one loaded game, so these tests do
 * not run in parallel. A test that changes a setting puts the default back in a finally block, so
 * later tests still see the values asserted here.
 */
using System.IO;
using System.Linq;
using Host;
using Jotunn.Managers;
using StarlightMagic.Pack;
using UnityEngine;
using Xunit;

namespace StarlightMagic.Tests;

[Collection("World")]
public class LoadTests
{
    [Fact]
    public void Load_writes_every_setting_drops_leftover_entries_and_reports_the_spells()
    {
        // The file is read as load left it. Each default setting must have been written, and its
        // description is written as a "##" comment. OldSetting being absent, together with the
        // "Removed 1" log line, shows that exactly one stale entry was pruned.
        string cfg = File.ReadAllText(Play.ConfigPath);
        Assert.Contains("BaseEitr = 30", cfg);
        Assert.Contains("StarColor = 8CBFFFFF", cfg);
        Assert.Contains("Tier3CreatureChance = 0.02", cfg);
        Assert.Contains("Slot4 = L", cfg);
        Assert.Contains("Tier2Price = 400", cfg);
        Assert.DoesNotContain("OldSetting", cfg);
        Assert.Contains("## Eitr a player has on top of what food gives.", cfg);
        Assert.Contains("[Info   :StarlightMagic] Removed 1 unused config entries", Output.Lines);
        Assert.Contains("[Info   :StarlightMagic] StarlightMagic 1.1.2 loaded (17 spells)", Output.Lines);
        // The keys are sorted before the comparison, so the order of registration does not matter.
        // Any extra or missing command fails the test.
        Assert.Equal(new[] { "starlight_forget", "starlight_givetome", "starlight_lootroll", "starlight_read", "starlight_unblock" },
            CommandManager.Instance.Commands.Keys.OrderBy(k => k));
    }

    [Fact]
    public void A_player_with_no_food_has_the_base_eitr_setting()
    {
        Player player = Play.Fresh();
        // With no food eaten, max eitr equals BaseEitr exactly, which defaults to 30. The next
        // step shows that a changed value applies to the same player without a respawn.
        Assert.Equal(30f, player.GetMaxEitr());
        Plugin.BaseEitr.Value = 45f;
        try
        {
            Assert.Equal(45f, player.GetMaxEitr());
        }
        finally
        {
            // This runs even when the assertion fails, because the shared plugin instance must
            // read 30 for later tests.
            Plugin.BaseEitr.Value = 30f;
        }
    }

    [Fact]
    public void Vanilla_prefabs_bring_the_status_effects_and_a_star_coloured_bolt()
    {
        Assert.Subset(ObjectDB.instance.m_StatusEffects.Select(s => s.name).ToHashSet(), new[]
        {
            "SE_StarlightHaste", "SE_StarlightMight", "SE_StarlightWard", "SE_StarChill", "SE_StarVenom",
            "SE_StarWeaken", "SE_StarRoot", "SE_StarLantern", "SE_StarFeather",
        }.ToHashSet());

        GameObject bolt = StarlightPack.BoltPrefab;
        Color star = Plugin.StarColor.Value;
        Assert.Equal("StarlightBolt_projectile", bolt.name);
        // The staff's fire has brightness 1, so its tint is the star colour itself; the trail's
        // end key (0.9, 0.2, 0.05) keeps its brightness of 0.9.
        Play.Near(star, bolt.GetComponentInChildren<ParticleSystem>().main.startColor.color);
        Play.Near(star, bolt.GetComponentInChildren<Light>().color);
        Play.Near(new Color(star.r * 0.9f, star.g * 0.9f, star.b * 0.9f), bolt.GetComponentInChildren<TrailRenderer>().colorGradient.colorKeys[1].color);
        Assert.Equal("Legacy Shaders/Particles/Additive", bolt.GetComponentInChildren<ParticleSystemRenderer>().sharedMaterial.shader.name);
        Play.Near(star, bolt.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_Color"));
        // The staff's own projectile keeps its fire.
        GameObject staff = PrefabManager.Cache.GetPrefab<GameObject>("staff_fireball_projectile");
        // The recolouring must leave the vanilla staff projectile alone, so its light keeps the
        // orange (1, 0.45, 0.1).
        Play.Near(new Color(1f, 0.45f, 0.1f), staff.GetComponentInChildren<Light>().color);

        // These ion cannon set-up lines, including the names of the charge and impact sounds, are
        // matched exactly. Changing the message text or the sound prefabs it picks fails this
        // test.
        Assert.Contains("[Info   :StarlightMagic] イオンカノン: 爆発エフェクト 3 個を用意", Output.Lines);
        Assert.Contains("[Info   :StarlightMagic] イオンカノン: charge の音 = sfx_staff_lightning_charge", Output.Lines);
        Assert.Contains("[Info   :StarlightMagic] イオンカノン: impact の音 = sfx_distant thunder, sfx_blobLava_explosion, sfx_fader_meteor_impact", Output.Lines);
    }
}
