/*
 * Casts each spell of the pack in the shared world and checks the outcome: damage numbers, status
 * effect values, objects spawned in the scene, and the messages shown. Spells are learned through
 * Play.Fresh and cast with H, J, K and L. Each cast spends eitr, so tests refill it before casting
 * again. A refused cast must leave eitr within 0.1 of 30, which shows the refusal comes before the
 * cost. Cooldowns and durations are shortened for speed and restored in finally blocks to the
 * values the shared plugin expects.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using StarlightMagic.Framework;
using StarlightMagic.Pack;
using UnityEngine;
using Xunit;
using World = Host.World;

namespace StarlightMagic.Tests;

[Collection("World")]
public class SpellTests
{
    /// <summary>
    /// The default of 0 is never used, because the section and key are already bound. Bind then
    /// returns the existing entry with its current value, which lets a test change a spell's
    /// setting.
    /// </summary>
    private static ConfigEntry<float> Setting(string section, string key) => Plugin.Instance.Config.Bind(section, key, 0f);

    /// <summary>
    /// Single throws if the effect is missing or present twice, so this also checks that a cast
    /// applied it exactly once.
    /// </summary>
    private static T Effect<T>(Character c, string name) where T : StatusEffect =>
        (T)c.GetSEMan().GetStatusEffects().Single(e => e.name == name);

    private static void CastAll(Player player)
    {
        foreach (KeyCode key in new[] { KeyCode.H, KeyCode.J, KeyCode.K, KeyCode.L })
        {
            // Eitr is refilled to 30 before each key, so every spell can pay for its cast whatever
            // the previous spell cost.
            player.SetEitr(30f);
            World.Press(key);
        }
    }

    [Fact]
    public void Bolt_flies_star_coloured_to_the_aim_and_burns_the_creature_there()
    {
        Play.Fresh("starlight.bolt");
        Character goblin = Play.Enemy("Goblin", new Vector3(2f, 0f, 10f));
        World.Aim(goblin.GetCenterPoint());
        World.Press(KeyCode.H);
        GameObject bolt = Assert.Single(Play.Scene("StarlightBolt_projectile(Clone)"));
        Play.Near(Plugin.StarColor.Value, bolt.GetComponentInChildren<Light>().color);
        World.Wait(1f);
        // A goblin starts at 175 health, so the bolt dealt 25 within one second of flight. After
        // that, the projectile must be gone from the scene.
        Assert.Equal(150f, goblin.GetHealth(), 3);
        Assert.Empty(Play.Scene("StarlightBolt_projectile(Clone)"));
    }

    [Fact]
    public void Haste_might_ward_and_feather_put_their_values_on_the_player()
    {
        Player player = Play.Fresh("starlight.haste", "starlight.might", "starlight.ward", "travel.feather");
        CastAll(player);

        SE_Stats haste = Effect<SE_Stats>(player, "SE_StarlightHaste");
        Assert.Equal(0.25f, haste.m_speedModifier, 3);
        // The remaining time sits just under the 60 s duration, because a little time passes
        // between the cast and this check.
        Assert.InRange(haste.GetRemaningTime(), 59f, 60f);
        SE_Stats might = Effect<SE_Stats>(player, "SE_StarlightMight");
        Assert.Equal(1.25f, might.m_damageModifier, 3);
        Assert.Equal(Skills.SkillType.All, might.m_modifyAttackSkill);
        SE_Stats ward = Effect<SE_Stats>(player, "SE_StarlightWard");
        Assert.InRange(ward.GetRemaningTime(), 29f, 30f);
        // Exactly these three types, in this order, must be Resistant.
        Assert.Equal(new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce },
            ward.m_mods.Where(m => m.m_modifier == HitData.DamageModifier.Resistant).Select(m => m.m_type));
        SE_Stats feather = Effect<SE_Stats>(player, "SE_StarFeather");
        Assert.Equal(5f, feather.m_maxMaxFallSpeed);
        Assert.Equal(-1f, feather.m_fallDamageModifier);

        // The ward's Resistant slash halves a 10 slash hit to 5, taking the player from 25 to 20.
        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } });
        Assert.Equal(20f, player.GetHealth(), 3);
    }

    [Fact]
    public void The_lantern_follows_the_player_while_its_effect_lasts()
    {
        // The short duration lets the test wait for the lantern to expire. It is restored to 300
        // afterwards.
        ConfigEntry<float> duration = Setting("Light", "Duration");
        duration.Value = 2f;
        try
        {
            Player player = Play.Fresh("travel.light");
            World.Press(KeyCode.H);
            Light light = Assert.Single(Play.Scene("StarlightLantern")).GetComponentInChildren<Light>();
            Assert.Equal(18f, light.range);
            player.transform.position = new Vector3(5f, 0f, 0f);
            World.Frame();
            // One frame after the player moves to x = 5, the light is at x = 5 too, so the lantern
            // follows the player and does not stay where it was cast.
            Assert.Equal(5f, light.transform.position.x, 3);
            World.Wait(2.1f);
            Assert.False(player.GetSEMan().HaveStatusEffect("SE_StarLantern"));
            // When the status effect ends, the lantern object goes with it.
            Assert.Empty(Play.Scene("StarlightLantern"));
        }
        finally
        {
            duration.Value = 300f;
        }
    }

    [Fact]
    public void Heal_restores_health_and_refuses_at_full_health_for_free()
    {
        Player player = Play.Fresh("starlight.heal");
        int mark = Play.Mark();
        World.Press(KeyCode.H);
        Assert.Contains("[Message Center] You are already at full health.", Play.Since(mark));
        Assert.InRange(player.GetEitr(), 29.9f, 30f);

        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 20f } });
        World.Press(KeyCode.H);
        // After a 20 slash hit, one heal brings health back to 25 and spawns exactly one pillar
        // effect.
        Assert.Equal(25f, player.GetHealth());
        Assert.Single(Play.Scene("StarlightVfx_Pillar"));
    }

    [Fact]
    public void Burst_harms_enemies_around_the_aim_less_toward_its_edge_and_needs_a_target()
    {
        Player player = Play.Fresh("starlight.burst");
        // Aiming 100 m up into empty sky gives no point to hit, so the cast is refused without
        // spending eitr.
        World.Aim(new Vector3(0f, 100f, 10f));
        int mark = Play.Mark();
        World.Press(KeyCode.H);
        Assert.Contains("[Message Center] Nothing to aim at.", Play.Since(mark));
        Assert.InRange(player.GetEitr(), 29.9f, 30f);

        Character center = Play.Enemy("Goblin", new Vector3(0f, 0f, 10f));
        Character edge = Play.Enemy("Goblin", new Vector3(3f, 0f, 10f));
        Character outside = Play.Enemy("Goblin", new Vector3(0f, 0f, 16f));
        World.Aim(new Vector3(0f, 0f, 10f));
        World.Press(KeyCode.H);
        // 0.9 m from the centre (its centre point): 60 × (1 − 0.65 × 0.9 / 4).
        Assert.Equal(175f - 51.225f, center.GetHealth(), 2);
        // The edge goblin is farther from the aim point, so it loses less, but still at least 1
        // health. The goblin 6 m away is outside the radius of 4 and takes nothing.
        Assert.InRange(edge.GetHealth(), center.GetHealth() + 1f, 174f);
        Assert.Equal(175f, outside.GetHealth());
    }

    [Fact]
    public void Ion_cannon_strikes_after_its_charge_plays_its_beam_once_through_the_rpc_and_is_busy_meanwhile()
    {
        SpellDefinition ion = SpellRegistry.Find("starlight.ioncannon");
        // With no cooldown, an immediate second cast can only be refused because the charge is
        // still running. Damage is set to 100 for the numbers below.
        ion.Cooldown.Value = 0f;
        StarlightPack.IonDamage.Value = 100f;
        try
        {
            Player player = Play.Fresh("starlight.ioncannon");
            Character center = Play.Enemy("Goblin", new Vector3(0f, 0f, 14f));
            Character side = Play.Enemy("Goblin", new Vector3(6f, 0f, 14f));
            Character outside = Play.Enemy("Goblin", new Vector3(20f, 0f, 14f));
            World.Aim(new Vector3(0f, 0f, 14f));
            int mark = Play.Mark();
            World.Press(KeyCode.H);
            // The beam object exists straight after the cast, during the charge and before any
            // damage.
            Assert.Single(Play.Scene("StarlightIonCannon"));

            player.SetEitr(30f);
            World.Press(KeyCode.H);
            Assert.Contains("[Message Center] The ion cannon is still charging.", Play.Since(mark));
            Assert.InRange(player.GetEitr(), 29.9f, 30f);
            Assert.Equal(175f, center.GetHealth());

            World.Wait(2.6f);
            // After 2.6 s the centre goblin has lost 94.15 of the 100 damage. The goblin 6 m to
            // the side loses less, and the one 20 m out is untouched.
            Assert.Equal(175f - 94.15f, center.GetHealth(), 1);
            Assert.InRange(side.GetHealth(), center.GetHealth() + 1f, 174f);
            Assert.Equal(175f, outside.GetHealth());
            // The strike's log line is matched exactly, including its counts 2 and 0.
            Assert.Contains("[Info   :StarlightMagic] ioncannon: キャラクター 2 / 物体 0 が範囲内", Play.Since(mark));
            World.Wait(1f);
            // About a second after the strike, the beam object has been removed.
            Assert.Empty(Play.Scene("StarlightIonCannon"));

            // Another peer's cast arrives through the same RPC and plays only the beam.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "StarlightMagic_ioncannon", new Vector3(0f, 0f, 40f), new Vector3(5f, 3f, 1f));
            // The received beam is placed at the first vector sent, not at the player.
            Assert.Equal(new Vector3(0f, 0f, 40f), Assert.Single(Play.Scene("StarlightIonCannon")).transform.position);
            // While the received beam plays, a local cast at empty sky gets "Nothing to aim at"
            // and not "still charging". So the RPC plays only visuals and does not mark the local
            // cannon as busy.
            World.Aim(new Vector3(0f, 100f, 14f));
            World.Press(KeyCode.H);
            Assert.Contains("[Message Center] Nothing to aim at.", Play.Since(mark));
            // Waits out the remote beam, so it does not linger into another test.
            World.Wait(2f);
        }
        finally
        {
            ion.Cooldown.Value = 3f;
            StarlightPack.IonDamage.Value = 400f;
        }
    }

    [Fact]
    public void Status_spells_reach_every_enemy_in_the_aimed_area_and_count_them()
    {
        Player player = Play.Fresh("status.chill", "status.venom", "status.weaken", "status.root");
        Character a = Play.Enemy("Goblin", new Vector3(0f, 0f, 10f));
        Character b = Play.Enemy("Goblin", new Vector3(2f, 0f, 10f));
        Character outside = Play.Enemy("Goblin", new Vector3(12f, 0f, 10f));
        World.Aim(new Vector3(0f, 0f, 10f));
        int mark = Play.Mark();
        CastAll(player);

        List<string> lines = Play.Since(mark);
        foreach (string name in new[] { "Frost Ward", "Stardust Venom", "Shroud", "Binding" })
        {
            // Each spell reports 2: a and b are inside the aimed area, and the goblin 12 m from
            // the aim is not.
            Assert.Contains($"[Message TopLeft] {name}: 2 enemies affected.", lines);
        }
        foreach (Character c in new[] { a, b })
        {
            Assert.Equal(-0.35f, Effect<SE_Stats>(c, "SE_StarChill").m_speedModifier, 3);
            Assert.Equal(6f, Effect<SE_StarVenom>(c, "SE_StarVenom").m_damagePerSecond);
            Assert.Equal(6, Effect<SE_Stats>(c, "SE_StarWeaken").m_mods.Count(m => m.m_modifier == HitData.DamageModifier.Weak));
            Assert.Equal(-0.95f, Effect<SE_Stats>(c, "SE_StarRoot").m_speedModifier, 3);
        }
        // The goblin outside carries no status effect at all, not just none of these four.
        Assert.Empty(outside.GetSEMan().GetStatusEffects());

        World.Wait(2f);
        // Venom deals 6 per second, so over 2 s it takes 12 from a.
        Assert.Equal(175f - 12f, a.GetHealth(), 3);
    }

    [Fact]
    public void Sentinels_are_tamed_follow_the_player_stay_under_the_cap_and_leave_in_time()
    {
        SpellDefinition sentinel = SpellRegistry.Find("summon.sentinel");
        ConfigEntry<float> duration = Setting("Sentinel", "Duration");
        sentinel.Cooldown.Value = 0f;
        // With no cooldown, five casts can go in a row. A 5 s duration lets the test watch the
        // sentinels leave.
        duration.Value = 5f;
        try
        {
            Player player = Play.Fresh("summon.sentinel");
            World.Aim(new Vector3(0f, 0f, 6f));
            int mark = Play.Mark();
            for (int i = 0; i < 5; i++)
            {
                player.SetEitr(30f);
                World.Press(KeyCode.H);
            }
            List<Character> summons = Character.GetAllCharacters().Where(c => c.name == "Skeleton_Friendly(Clone)").ToList();
            // Five casts leave four sentinels, so the cap stops a further one. The message shows
            // each cast calls one sentinel.
            Assert.Equal(4, summons.Count);
            Assert.All(summons, s => Assert.True(s.IsTamed() && !BaseAI.IsEnemy(player, s)));
            Assert.Equal("Star Sentinel", Localization.instance.Localize(summons[0].m_name));
            Assert.Contains("[Message TopLeft] 1 sentinels answer your call.", Play.Since(mark));

            player.transform.position = new Vector3(10f, 0f, 0f);
            World.Wait(3f);
            // 3 s after the player moves 10 m away, every sentinel is within 3.5 m, so they
            // follow.
            Assert.All(summons, s => Assert.InRange(Vector3.Distance(s.transform.position, player.transform.position), 0f, 3.5f));
            World.Wait(2.5f);
            // At about 5.5 s, past the 5 s duration, every sentinel is gone.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name == "Skeleton_Friendly(Clone)");
        }
        finally
        {
            sentinel.Cooldown.Value = 10f;
            duration.Value = 60f;
        }
    }

    [Fact]
    public void Motes_circle_the_player_and_shoot_the_nearest_enemy_each_interval()
    {
        Play.Fresh("summon.motes");
        Character near = Play.Enemy("Goblin", new Vector3(0f, 0f, 6f));
        Character farther = Play.Enemy("Goblin", new Vector3(0f, 0f, 15f));
        World.Press(KeyCode.H);
        World.Frame();
        Transform holder = Assert.Single(Play.Scene("StarlightMotes")).transform;
        MeshRenderer[] orbs = holder.GetComponentsInChildren<MeshRenderer>();
        Assert.Equal(3, orbs.Length);
        foreach (MeshRenderer orb in orbs)
        {
            Vector3 offset = orb.transform.position - holder.position;
            // The distance is measured in the horizontal plane, so each of the three orbs sits on
            // a 1.3 m circle around the holder whatever its height.
            Assert.Equal(1.3f, new Vector3(offset.x, 0f, offset.z).magnitude, 3);
        }

        World.Wait(2f);
        // Within 2 s the goblin at 6 m lost 24 and the one at 15 m nothing, so each shot picks the
        // nearest enemy.
        Assert.Equal(175f - 24f, near.GetHealth(), 3);
        Assert.Equal(175f, farther.GetHealth());
    }

    [Fact]
    public void Blink_moves_toward_the_aim_stops_short_of_a_wall_and_refuses_when_blocked()
    {
        SpellDefinition blink = SpellRegistry.Find("travel.blink");
        blink.Cooldown.Value = 0f;
        try
        {
            Player player = Play.Fresh("travel.blink");
            World.Aim(new Vector3(0f, 1f, 25f));
            World.Press(KeyCode.H);
            // The first blink from the origin toward z = 25 ends at z = 20, so its distance is
            // capped at 20.
            Assert.Equal(20f, player.transform.position.z, 2);

            player.SetEitr(30f);
            World.Aim(new Vector3(0f, 1f, 25f));
            World.Press(KeyCode.H);
            // The second blink ends between 23.5 and 24.4, short of the point the aim hit at z =
            // 25.
            Assert.InRange(player.transform.position.z, 23.5f, 24.4f);

            Vector3 before = player.transform.position;
            player.SetEitr(30f);
            int mark = Play.Mark();
            World.Aim(new Vector3(0f, 1f, 25f));
            World.Press(KeyCode.H);
            // With no room left, the cast is refused: the position is unchanged and no eitr is
            // spent.
            Assert.Contains("[Message Center] Something blocks the way.", Play.Since(mark));
            Assert.Equal(before, player.transform.position);
            Assert.InRange(player.GetEitr(), 29.9f, 30f);
        }
        finally
        {
            blink.Cooldown.Value = 4f;
        }
    }

    [Fact]
    public void Sight_marks_enemies_and_deposits_within_its_radius_and_counts_both()
    {
        Play.Fresh("travel.sight");
        Character a = Play.Enemy("Greydwarf", new Vector3(0f, 0f, 10f));
        Play.Enemy("Draugr", new Vector3(5f, 0f, 5f));
        Play.Enemy("Goblin", new Vector3(60f, 0f, 0f));
        Host.World.Spawn("rock4_copper", new Vector3(-8f, 0f, 4f));
        Host.World.Spawn("rock4_copper", new Vector3(-50f, 0f, 4f));
        World.Frame();
        // The expected deposit count is read from the scene within 40 m of the origin. This leaves
        // out the rock at x = -50 and includes any deposits already there.
        int deposits = Play.Scene("rock4_copper(Clone)").Count(d => d.transform.position.magnitude < 40f);

        int mark = Play.Mark();
        World.Press(KeyCode.H);
        Assert.Contains($"[Message TopLeft] Marked 2 enemies and {deposits} deposits.", Play.Since(mark));
        List<GameObject> markers = Play.Scene("StarlightMarker");
        Assert.Equal(2 + deposits, markers.Count);
        // A marker on an enemy is its child, so moving a moves the marker. A deposit's marker sits
        // at the deposit's own position.
        Transform onA = Assert.Single(markers, m => m.transform.parent == a.transform).transform;
        a.transform.position = new Vector3(1f, 0f, 10f);
        Assert.Equal(1f, onA.position.x, 3);
        Assert.Contains(markers, m => m.transform.position == new Vector3(-8f, 0f, 4f));

        World.Wait(10.1f);
        // All markers are gone after about 10 s.
        Assert.Empty(Play.Scene("StarlightMarker"));
    }
}
