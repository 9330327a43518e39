/*
 * Defines four area spells that place a status effect on enemies around a targeted point: a slow,
 * a damage-over-time effect, weakness to six damage types and a near-total root. Register binds
 * the config entries and registers each spell. SetupAssets creates the four status effects that
 * the cast lambdas write into, so it has to run before any cast. Every cast goes through CastArea,
 * which finds the point, spends eitr, shows a burst and runs the spell's lambda once for each
 * enemy that SpellArea reports.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// 基本属性魔法: 霜の結界 / 星屑の毒 / 翳し / 縫い止め。
    /// </summary>
    internal static class StatusPack
    {
        internal const string ChillId = "status.chill";
        internal const string VenomId = "status.venom";
        internal const string WeakenId = "status.weaken";
        internal const string RootId = "status.root";

        /// <summary>
        /// Range is shared by all four spells; each spell has its own section for radius, duration
        /// and strength.
        /// </summary>
        private static ConfigEntry<float> _range, _chillRadius, _chillSlow, _chillDuration,
            _venomRadius, _venomDamage, _venomDuration, _weakenRadius, _weakenDuration,
            _rootRadius, _rootDuration;

        /// <summary>
        /// Created in SetupAssets. For every target, the lambda sets this cast's values on the same
        /// instance and then passes it to that target.
        /// </summary>
        private static SE_Stats _chill, _weaken, _root;
        private static SE_StarVenom _venom;

        internal static void Register(ConfigFile config)
        {
            // A single Status/Range entry limits how far away any of the four spells can target.
            _range = config.Bind("Status", "Range", 40f, Loc.Cfg("starlight_cfg_range"));

            _chillRadius = config.Bind("Chill", "Radius", 6f, Loc.Cfg("starlight_cfg_radius"));
            // SlowAmount is multiplied by Magnitude and clamped to at most 0.9 in CastChill.
            _chillSlow = config.Bind("Chill", "SlowAmount", 0.35f, Loc.Cfg("starlight_cfg_chill_slow"));
            _chillDuration = config.Bind("Chill", "Duration", 8f, Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = ChillId, NameKey = "status_spell_chill", LoreKey = "status_lore_chill",
                School = SpellSchool.Status, Growth = SpellGrowth.Buff, Tier = 1,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(0.6f, 0.9f, 1f),
                EitrCost = Cost(config, "Chill", 15f),
                Cooldown = Cooldown(config, "Chill", 3f),
                OnCast = CastChill
            });

            _venomRadius = config.Bind("Venom", "Radius", 5f, Loc.Cfg("starlight_cfg_radius"));
            // DamagePerSecond times Magnitude is written to the venom effect's m_damagePerSecond.
            // Its duration is not scaled by Extent.
            _venomDamage = config.Bind("Venom", "DamagePerSecond", 6f, Loc.Cfg("starlight_cfg_venom_damage"));
            _venomDuration = config.Bind("Venom", "Duration", 8f, Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = VenomId, NameKey = "status_spell_venom", LoreKey = "status_lore_venom",
                School = SpellSchool.Status, Growth = SpellGrowth.Attack, Tier = 2,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(0.55f, 1f, 0.55f),
                EitrCost = Cost(config, "Venom", 20f),
                Cooldown = Cooldown(config, "Venom", 4f),
                OnCast = CastVenom
            });

            _weakenRadius = config.Bind("Weaken", "Radius", 6f, Loc.Cfg("starlight_cfg_radius"));
            _weakenDuration = config.Bind("Weaken", "Duration", 12f, Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = WeakenId, NameKey = "status_spell_weaken", LoreKey = "status_lore_weaken",
                School = SpellSchool.Status, Growth = SpellGrowth.Buff, Tier = 2,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(0.8f, 0.55f, 1f),
                EitrCost = Cost(config, "Weaken", 20f),
                Cooldown = Cooldown(config, "Weaken", 6f),
                OnCast = CastWeaken
            });

            _rootRadius = config.Bind("Root", "Radius", 5f, Loc.Cfg("starlight_cfg_radius"));
            _rootDuration = config.Bind("Root", "Duration", 3f, Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = RootId, NameKey = "status_spell_root", LoreKey = "status_lore_root",
                School = SpellSchool.Status, Growth = SpellGrowth.Buff, Tier = 3,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(1f, 0.9f, 0.6f),
                EitrCost = Cost(config, "Root", 25f),
                Cooldown = Cooldown(config, "Root", 12f),
                OnCast = CastRoot
            });
        }

        /// <summary>
        /// Same key scheme as the starlight pack: EitrCost and Cooldown sit under each spell's own
        /// section.
        /// </summary>
        private static ConfigEntry<float> Cost(ConfigFile config, string section, float value)
            => config.Bind(section, "EitrCost", value, Loc.Cfg("starlight_cfg_eitr_cost"));

        private static ConfigEntry<float> Cooldown(ConfigFile config, string section, float value)
            => config.Bind(section, "Cooldown", value, Loc.Cfg("starlight_cfg_cooldown"));

        /// <summary>
        /// Icons come from item prefabs, so they resolve only once vanilla prefabs are in
        /// PrefabManager.Cache.
        /// </summary>
        internal static void SetupAssets()
        {
            _chill = Buff<SE_Stats>("SE_StarChill", "chill", "Crystal");
            _venom = Buff<SE_StarVenom>("SE_StarVenom", "venom", "Ooze");
            _weaken = Buff<SE_Stats>("SE_StarWeaken", "weaken", "TrophySkeleton");
            _root = Buff<SE_Stats>("SE_StarRoot", "root", "Root");

            // Weak to three physical and three elemental damage types.
            _weaken.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Weak }
            };
        }

        /// <summary>
        /// Generic so that SE_StarVenom is created as its own type. Tokens follow $status_se_ plus
        /// key; for example, chill gives $status_se_chill and $status_se_chill_tooltip.
        /// </summary>
        private static T Buff<T>(string id, string key, string iconItem) where T : StatusEffect
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = id;
            se.m_name = "$status_se_" + key;
            se.m_tooltip = "$status_se_" + key + "_tooltip";
            se.m_icon = FindIcon(iconItem);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            return se;
        }

        /// <summary>
        /// Returns null without any warning when the item prefab is missing.
        /// </summary>
        private static Sprite FindIcon(string itemName)
        {
            var item = PrefabManager.Cache.GetPrefab<GameObject>(itemName)?.GetComponent<ItemDrop>();
            return item != null ? item.m_itemData.GetIcon() : null;
        }

        /// <summary>
        /// Radius and duration scale with Extent, and the slow scales with Magnitude. For example,
        /// 0.35 at Magnitude 3 is 1.05, which is clamped to 0.9 and stored as -0.9.
        /// </summary>
        private static bool CastChill(Player player, SpellCast cast)
        {
            return CastArea(player, cast, _chillRadius.Value * cast.Extent, target =>
            {
                _chill.m_ttl = _chillDuration.Value * cast.Extent;
                _chill.m_speedModifier = -Mathf.Clamp(_chillSlow.Value * cast.Magnitude, 0f, 0.9f);
                Apply(target, _chill);
            });
        }

        private static bool CastVenom(Player player, SpellCast cast)
        {
            return CastArea(player, cast, _venomRadius.Value * cast.Extent, target =>
            {
                // Duration stays at the configured value regardless of Extent.
                _venom.m_ttl = _venomDuration.Value;
                _venom.m_damagePerSecond = _venomDamage.Value * cast.Magnitude;
                Apply(target, _venom);
            });
        }

        private static bool CastWeaken(Player player, SpellCast cast)
        {
            return CastArea(player, cast, _weakenRadius.Value * cast.Extent, target =>
            {
                // Duration scales with Extent; the weakness list itself is fixed in SetupAssets.
                _weaken.m_ttl = _weakenDuration.Value * cast.Extent;
                Apply(target, _weaken);
            });
        }

        /// <summary>
        /// The speed modifier is fixed at -0.95, independent of Magnitude.
        /// </summary>
        private static bool CastRoot(Player player, SpellCast cast)
        {
            return CastArea(player, cast, _rootRadius.Value * cast.Extent, target =>
            {
                _root.m_ttl = _rootDuration.Value * cast.Extent;
                _root.m_speedModifier = -0.95f;
                Apply(target, _root);
            });
        }

        /// <summary>
        /// Same status effect manager call the starlight buffs make on the caster, here applied to
        /// an enemy.
        /// </summary>
        private static void Apply(Character target, StatusEffect se)
        {
            target.GetSEMan().AddStatusEffect(se, true);
        }

        /// <summary>
        /// 照準線の先に影響を広げる。効いた数をプレイヤーに知らせる。
        /// </summary>
        private static bool CastArea(Player player, SpellCast cast, float radius,
            System.Action<Character> effect)
        {
            // Fails before spending if nothing is hit within the shared range.
            if (!IonCannon.TryGetTarget(_range.Value, out var point))
            {
                cast.Fail(Loc.T("starlight_msg_no_target"));
                return false;
            }
            if (!cast.TrySpend()) return false;

            // The visual burst is a fifth of the effect radius, so radius 6 gives 1.2.
            IonCannon.SpawnBurst(point, radius / 5f);

            // Counts the enemies affected. A cast that reaches none still spends eitr and reports
            // zero.
            int hit = 0;
            SpellArea.ForEachEnemy(player, point, radius, c =>
            {
                effect(c);
                hit++;
            });

            // Shows the spell's display name and the count in the top-left message area.
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("status_msg_applied", cast.Spell.DisplayName, hit), 0, null);
            return true;
        }
    }
}
