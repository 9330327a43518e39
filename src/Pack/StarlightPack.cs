/*
 * Defines a starter set of seven spells (a bolt, three self buffs, a heal, an area burst and the
 * ion cannon) and wires them into the spell registry. Register runs first: it binds every tuning
 * value to the config file and registers a SpellDefinition whose OnCast points at a cast method
 * here or at IonCannon. SetupAssets runs later, once vanilla prefabs exist. It builds the buff
 * status effects and a star-coloured bolt from a vanilla staff projectile. The cast methods read
 * config values at cast time, scale them by the cast's Magnitude or Extent, and return false when
 * a check fails.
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
    /// スターライトパック基本セット: 魔弾 / 光輝 / 不滅の身体 / イオンキャノン。
    /// </summary>
    internal static class StarlightPack
    {
        /// <summary>
        /// Ids under which each spell is registered with SpellRegistry.
        /// </summary>
        internal const string BoltId = "starlight.bolt";
        internal const string HasteId = "starlight.haste";
        internal const string MightId = "starlight.might";
        internal const string IonId = "starlight.ioncannon";

        // 追加スペル: 輝光の結界 / 癒光 / 光輝爆
        internal const string WardId = "starlight.ward";
        internal const string HealId = "starlight.heal";
        internal const string BurstId = "starlight.burst";

        // 弾道に流用するバニラ魔法弾
        private const string BorrowStaff = "StaffFireball";

        /// <summary>
        /// Bound in Register. The cast methods read .Value on every cast, so each cast uses
        /// whatever value the entry holds at that moment.
        /// </summary>
        internal static ConfigEntry<float> StarBoltDamage;
        internal static ConfigEntry<float> HasteSpeed, HasteDuration;
        internal static ConfigEntry<float> MightDamage, MightDuration;
        internal static ConfigEntry<float> WardDuration;
        internal static ConfigEntry<float> HealAmount;
        internal static ConfigEntry<float> BurstDamage, BurstRadius, BurstRange;
        internal static ConfigEntry<float> IonDamage, IonRadius, IonChargeTime, IonRange, IonSoundDistance;
        internal static ConfigEntry<bool> IonDamageBuildings;
        internal static ConfigEntry<float> IonBeamWidth;
        internal static ConfigEntry<string> IonChargeSounds, IonImpactSounds;
        /// <summary>
        /// Created in SetupAssets and reused for every cast. Each cast overwrites their duration
        /// and strength fields just before applying, so the values set by the latest cast are the
        /// ones passed to the caster's status effect manager.
        /// </summary>
        private static SE_Stats _haste, _might, _ward;
        /// <summary>
        /// Stays null if the vanilla staff projectile can't be found, which makes CastStarBolt
        /// refuse to cast.
        /// </summary>
        private static GameObject _boltProjectile;
        private static EffectList _boltStartEffect;
        /// <summary>
        /// Layer mask cached by AimMask; zero means it has not been computed yet.
        /// </summary>
        private static int _aimMask;
        /// <summary>
        /// Fallback speed, replaced by the staff attack's projectile velocity in SetupStarBolt.
        /// </summary>
        private static float _boltVelocity = 20f;

        /// <summary>
        /// Read-only access to the bolt prefab and speed prepared by SetupStarBolt.
        /// </summary>
        internal static GameObject BoltPrefab => _boltProjectile;
        internal static float BoltVelocity => _boltVelocity;

        /// <summary>
        /// Each spell's config entries are bound before its SpellDefinition is built. EitrCost and
        /// Cooldown hold the ConfigEntry objects themselves rather than copied values.
        /// </summary>
        internal static void Register(ConfigFile config)
        {
            // Default 25 fire damage per bolt, multiplied by Magnitude in CastStarBolt.
            StarBoltDamage = config.Bind("StarBolt", "Damage", 25f,
                Loc.Cfg("starlight_cfg_bolt_damage"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = BoltId, NameKey = "starlight_spell_bolt", LoreKey = "starlight_lore_bolt",
                School = SpellSchool.Attack, Growth = SpellGrowth.Attack,
                EitrCost = Cost(config, "StarBolt", 10f),
                Cooldown = Cooldown(config, "StarBolt", 0.4f),
                OnCast = CastStarBolt
            });

            // SpeedBonus becomes the speed modifier times Magnitude, and Duration (seconds) is
            // multiplied by Extent in CastHaste.
            HasteSpeed = config.Bind("Haste", "SpeedBonus", 0.25f,
                Loc.Cfg("starlight_cfg_haste_speed"));
            HasteDuration = config.Bind("Haste", "Duration", 60f,
                Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = HasteId, NameKey = "starlight_spell_haste", LoreKey = "starlight_lore_haste",
                School = SpellSchool.Buff, Growth = SpellGrowth.Buff,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(0.5f, 0.85f, 1f),
                EitrCost = Cost(config, "Haste", 15f),
                Cooldown = Cooldown(config, "Haste", 1.0f),
                OnCast = CastHaste
            });

            // DamageBonus is added to 1 to form the damage multiplier, so the default 0.25 at
            // Magnitude 2 yields 1.5.
            MightDamage = config.Bind("Might", "DamageBonus", 0.25f,
                Loc.Cfg("starlight_cfg_might_damage"));
            MightDuration = config.Bind("Might", "Duration", 60f,
                Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = MightId, NameKey = "starlight_spell_might", LoreKey = "starlight_lore_might",
                School = SpellSchool.Buff, Growth = SpellGrowth.Buff,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(1f, 0.45f, 0.35f),
                EitrCost = Cost(config, "Might", 15f),
                Cooldown = Cooldown(config, "Might", 1.0f),
                OnCast = CastMight
            });

            // Ion cannon tuning is bound here, while its casting goes through IonCannon.Cast.
            IonDamage = config.Bind("IonCannon", "Damage", 400f, Loc.Cfg("starlight_cfg_ion_damage"));
            IonRadius = config.Bind("IonCannon", "Radius", 10f, Loc.Cfg("starlight_cfg_radius"));
            IonChargeTime = config.Bind("IonCannon", "ChargeTime", 2.5f,
                Loc.Cfg("starlight_cfg_ion_charge"));
            IonRange = config.Bind("IonCannon", "Range", 150f, Loc.Cfg("starlight_cfg_range"));
            IonDamageBuildings = config.Bind("IonCannon", "DamageBuildings", false,
                Loc.Cfg("starlight_cfg_ion_buildings"));
            IonBeamWidth = config.Bind("IonCannon", "BeamWidth", 6f,
                Loc.Cfg("starlight_cfg_ion_beam_width"));
            IonChargeSounds = config.Bind("IonCannon", "ChargeSounds", "",
                Loc.Cfg("starlight_cfg_ion_charge_sounds"));
            IonImpactSounds = config.Bind("IonCannon", "ImpactSounds", "",
                Loc.Cfg("starlight_cfg_ion_impact_sounds"));
            IonSoundDistance = config.Bind("IonCannon", "SoundDistance", 400f,
                Loc.Cfg("starlight_cfg_ion_sound_distance"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = IonId, NameKey = "starlight_spell_ioncannon", LoreKey = "starlight_lore_ioncannon",
                School = SpellSchool.Attack, Growth = SpellGrowth.Attack,
                Tier = 3,
                EitrCost = Cost(config, "IonCannon", 25f),
                Cooldown = Cooldown(config, "IonCannon", 3f),
                OnCast = IonCannon.Cast
            });
            IonCannon.RegisterNet();

            // The ward's resistances are fixed in SetupAssets; only its duration is configurable,
            // and it scales with Extent.
            WardDuration = config.Bind("Ward", "Duration", 30f, Loc.Cfg("starlight_cfg_ward_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = WardId, NameKey = "starlight_spell_ward", LoreKey = "starlight_lore_ward",
                School = SpellSchool.Buff, Growth = SpellGrowth.Buff, Tier = 2,
                Vfx = SpellVfxKind.Ring, VfxColor = new Color(0.85f, 0.7f, 0.35f),
                EitrCost = Cost(config, "Ward", 20f),
                Cooldown = Cooldown(config, "Ward", 1.0f),
                OnCast = CastWard
            });

            // The default 40 health is multiplied by Magnitude in CastHeal.
            HealAmount = config.Bind("Heal", "Amount", 40f, Loc.Cfg("starlight_cfg_heal_amount"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = HealId, NameKey = "starlight_spell_heal", LoreKey = "starlight_lore_heal",
                School = SpellSchool.Heal, Growth = SpellGrowth.Heal,
                Vfx = SpellVfxKind.Pillar, VfxColor = new Color(1f, 0.85f, 0.55f),
                EitrCost = Cost(config, "Heal", 20f),
                Cooldown = Cooldown(config, "Heal", 2f),
                OnCast = CastHeal
            });

            // Burst picks a point up to Range away and damages around it over Radius times Extent.
            BurstDamage = config.Bind("Burst", "Damage", 60f, Loc.Cfg("starlight_cfg_burst_damage"));
            BurstRadius = config.Bind("Burst", "Radius", 4f, Loc.Cfg("starlight_cfg_radius"));
            BurstRange = config.Bind("Burst", "Range", 40f, Loc.Cfg("starlight_cfg_range"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = BurstId, NameKey = "starlight_spell_burst", LoreKey = "starlight_lore_burst",
                School = SpellSchool.Attack, Growth = SpellGrowth.Attack, Tier = 2,
                EitrCost = Cost(config, "Burst", 20f),
                Cooldown = Cooldown(config, "Burst", 1f),
                OnCast = CastBurst
            });
        }

        /// <summary>
        /// Both helpers give every spell the same EitrCost and Cooldown keys under its own section,
        /// differing only in the default passed in.
        /// </summary>
        private static ConfigEntry<float> Cost(ConfigFile config, string section, float value)
            => config.Bind(section, "EitrCost", value, Loc.Cfg("starlight_cfg_eitr_cost"));

        private static ConfigEntry<float> Cooldown(ConfigFile config, string section, float value)
            => config.Bind(section, "Cooldown", value, Loc.Cfg("starlight_cfg_cooldown"));

        /// <summary>
        /// Builds the three buff status effects, then the bolt assets. Vanilla prefabs must already
        /// be loaded because icons and the staff projectile are looked up in PrefabManager.Cache.
        /// </summary>
        internal static void SetupAssets()
        {
            // Unsubscribing first makes this handler run only once per subscription. Each run
            // creates and registers new status effect instances.
            PrefabManager.OnVanillaPrefabsAvailable -= SetupAssets;

            _haste = CreateBuff("SE_StarlightHaste", "haste", "Feathers");

            _might = CreateBuff("SE_StarlightMight", "might", "TrophyForestTroll");
            // Setting the skill to All lets the damage multiplier from CastMight apply regardless
            // of attack skill.
            _might.m_modifyAttackSkill = Skills.SkillType.All;

            _ward = CreateBuff("SE_StarlightWard", "ward", "ShieldWood");
            // Resistant to the three physical damage types. This list replaces whatever mods the
            // new instance held.
            _ward.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant }
            };

            SetupStarBolt();
        }

        /// <summary>
        /// Creates a fresh SE_Stats and builds its localisation tokens from key. For example, haste
        /// yields $starlight_se_haste and $starlight_se_haste_tooltip. It then registers the effect
        /// through Jotunn's ItemManager.
        /// </summary>
        private static SE_Stats CreateBuff(string id, string key, string iconItem)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = id;
            se.m_name = "$starlight_se_" + key;
            se.m_tooltip = "$starlight_se_" + key + "_tooltip";
            se.m_icon = FindIcon(iconItem);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            return se;
        }

        /// <summary>バニラの魔法弾を複製し、星色に染めて魔弾に使う</summary>
        private static void SetupStarBolt()
        {
            // The prefab, its ItemDrop and the attack projectile may each be missing, so the
            // null-conditional chain ends in a single check below.
            var staff = PrefabManager.Cache
                .GetPrefab<GameObject>(BorrowStaff)?.GetComponent<ItemDrop>();
            var attack = staff?.m_itemData.m_shared.m_attack;
            if (attack?.m_attackProjectile == null)
            {
                Plugin.Warn($"{BorrowStaff} の弾が見つからない。星の弾は使えない");
                return;
            }

            var color = Plugin.StarColor.Value;
            // Gives the bolt the same speed as the staff attack it is taken from.
            _boltVelocity = attack.m_projectileVel;

            // The projectile, its hit and water-hit effects, any spawn-on-hit object and the cast
            // effect each go through StarVisuals with the configured star colour and their own
            // name.
            _boltProjectile = StarVisuals.CloneRecolored(attack.m_attackProjectile,
                "StarlightBolt_projectile", color);
            // A Projectile component is optional. Without one, the hit effects keep what
            // CloneRecolored returned, and IonCannon.SetupAssets receives null.
            var projectile = _boltProjectile.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.m_hitEffects = StarVisuals.RecolorEffects(projectile.m_hitEffects,
                    "StarlightBolt_hit", color);
                projectile.m_hitWaterEffects = StarVisuals.RecolorEffects(
                    projectile.m_hitWaterEffects, "StarlightBolt_hitwater", color);
                // Replaced only when the vanilla projectile spawns something on hit.
                if (projectile.m_spawnOnHit != null)
                {
                    projectile.m_spawnOnHit = StarVisuals.CloneRecolored(projectile.m_spawnOnHit,
                        "StarlightBolt_burst", color);
                }
            }

            _boltStartEffect = StarVisuals.RecolorEffects(attack.m_startEffect, "StarlightBolt_cast", color);

            // Ion cannon assets and sounds are set up only on this path, because the early return
            // above skips them when the staff projectile is missing.
            IonCannon.SetupAssets(projectile, color);
            IonSounds.Setup();
        }

        /// <summary>
        /// Because || short-circuits, a missing bolt asset returns false before TrySpend, so no
        /// eitr is spent.
        /// </summary>
        private static bool CastStarBolt(Player player, SpellCast cast)
        {
            if (_boltProjectile == null || !cast.TrySpend()) return false;

            // Spawns 0.6 units ahead of the eye, clear of the player's head. From there it aims
            // toward the point under the crosshair.
            var origin = player.m_eye.position + player.m_eye.forward * 0.6f;
            var direction = AimDirection(origin);
            var rotation = Quaternion.LookRotation(direction);

            _boltStartEffect?.Create(origin, rotation);

            var proj = Object.Instantiate(_boltProjectile, origin, rotation);
            var projectile = proj.GetComponent<IProjectile>();
            // Eitr is already spent at this point, so a prefab without IProjectile still counts as
            // a successful cast.
            if (projectile == null) return true;

            var hit = new HitData();
            // For example, 25 damage at Magnitude 1.2 becomes 30 fire damage.
            hit.m_damage.m_fire = StarBoltDamage.Value * cast.Magnitude;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_pushForce = 10f;
            hit.SetAttacker(player);

            // Velocity is the unit aim direction times the staff's projectile speed.
            projectile.Setup(player, direction * _boltVelocity, -1f, hit, null, null);
            return true;
        }

        /// <summary>
        /// The null check comes before ApplyBuff, so no eitr is spent if SetupAssets hasn't run.
        /// For example, Extent 1.5 gives 90 seconds and Magnitude 2 gives a 0.5 speed bonus.
        /// </summary>
        private static bool CastHaste(Player player, SpellCast cast)
        {
            if (_haste == null) return false;
            _haste.m_ttl = HasteDuration.Value * cast.Extent;
            _haste.m_speedModifier = HasteSpeed.Value * cast.Magnitude;
            return ApplyBuff(player, cast, _haste, "Feathers");
        }

        /// <summary>
        /// For example, Extent 2 gives 120 seconds, and Magnitude 1 gives a 1.25 damage multiplier.
        /// </summary>
        private static bool CastMight(Player player, SpellCast cast)
        {
            if (_might == null) return false;
            _might.m_ttl = MightDuration.Value * cast.Extent;
            _might.m_damageModifier = 1f + MightDamage.Value * cast.Magnitude;
            return ApplyBuff(player, cast, _might, "TrophyForestTroll");
        }

        private static bool CastWard(Player player, SpellCast cast)
        {
            if (_ward == null) return false;
            _ward.m_ttl = WardDuration.Value * cast.Extent;
            return ApplyBuff(player, cast, _ward, "ShieldWood");
        }

        /// <summary>
        /// Shared path for the three buffs: spend eitr first, retry the icon lookup if it failed
        /// during setup, then add the effect to the caster.
        /// </summary>
        private static bool ApplyBuff(Player player, SpellCast cast, SE_Stats se, string iconItem)
        {
            if (!cast.TrySpend()) return false;
            if (se.m_icon == null) se.m_icon = FindIcon(iconItem);
            player.GetSEMan().AddStatusEffect(se, true);
            return true;
        }

        /// <summary>
        /// Refuses at full health before spending, so a heal that would do nothing costs no eitr.
        /// </summary>
        private static bool CastHeal(Player player, SpellCast cast)
        {
            if (player.GetHealth() >= player.GetMaxHealth())
            {
                cast.Fail(Loc.T("starlight_msg_full_health"));
                return false;
            }
            if (!cast.TrySpend()) return false;

            player.Heal(HealAmount.Value * cast.Magnitude, true);
            // Reuses the bolt's cast effect at the body centre. The null-conditional skips it if
            // SetupStarBolt found no staff projectile.
            _boltStartEffect?.Create(player.GetCenterPoint(), Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Needs a target point within BurstRange and fails without spending otherwise. For
        /// example, Extent 1.5 gives radius 6, a visual burst of size 2 and camera shake out to 24
        /// units.
        /// </summary>
        private static bool CastBurst(Player player, SpellCast cast)
        {
            if (!IonCannon.TryGetTarget(BurstRange.Value, out var point))
            {
                cast.Fail(Loc.T("starlight_msg_no_target"));
                return false;
            }
            if (!cast.TrySpend()) return false;

            float radius = BurstRadius.Value * cast.Extent;
            IonCannon.SpawnBurst(point, radius / 3f);
            GameCamera.instance?.AddShake(point, radius * 4f, 1f, false);
            IonCannon.DamageArea(player, point, radius, BurstDamage.Value * cast.Magnitude,
                false, false, 30f, 1.5f, "burst");
            return true;
        }

        /// <summary>照準線が当たった先を狙う。何もなければ届く限り遠くを狙う</summary>
        private static Vector3 AimDirection(Vector3 origin)
        {
            var cam = GameCamera.instance.transform;
            var aim = cam.position + cam.forward * 100f;
            // Trigger colliders are ignored, so they don't stop the aim ray.
            if (Physics.Raycast(cam.position, cam.forward, out var hit, 100f,
                    AimMask(), QueryTriggerInteraction.Ignore))
            {
                aim = hit.point;
            }
            return (aim - origin).normalized;
        }

        /// <summary>
        /// Built on first use from world geometry, building piece, terrain, character, hitbox and
        /// vehicle layers.
        /// </summary>
        private static int AimMask()
        {
            if (_aimMask == 0)
            {
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "character", "character_net", "character_ghost",
                    "hitbox", "vehicle");
            }
            return _aimMask;
        }

        /// <summary>
        /// Uses an item's inventory icon as a status effect icon. It warns and returns null if the
        /// item prefab isn't in the cache.
        /// </summary>
        private static Sprite FindIcon(string itemName)
        {
            var item = PrefabManager.Cache.GetPrefab<GameObject>(itemName)?.GetComponent<ItemDrop>();
            if (item == null) Plugin.Warn($"アイコン用のアイテム {itemName} が見つからない");
            return item != null ? item.m_itemData.GetIcon() : null;
        }
    }
}
