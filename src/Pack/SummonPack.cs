/*
 * Registers two summon spells with their config and handles their casts. For the sentinel,
 * SetupAssets runs once vanilla prefabs are available and resolves which creature prefab to use.
 * CastSentinel then spawns tamed, following, non-persistent copies at the aimed point or at the
 * caster's feet. These are tracked oldest-first in _summoned, and each leaves on a coroutine timer
 * or when MaxAlive is exceeded. CastMotes replaces any StarMotes holder on the player with a new
 * one built from config values scaled by the cast's Extent and Magnitude. Both casts check
 * availability before TrySpend, so a cast that cannot happen spends nothing.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// SUMMON系の呪文。2種。
    /// ・星の従者(Sentinel): 生き物を呼び出して従わせる。一定時間で消え、同時に出せる数に上限がある。
    /// ・星のしずく(Star Motes): 星の周りを回る小さな発光体。近くの敵に向けて魔弾を撃つ。
    /// </summary>
    internal static class SummonPack
    {
        /// <summary>習得・呪文タブのID</summary>
        internal const string SentinelId = "summon.sentinel";
        internal const string MotesId = "summon.motes";

        private static ConfigEntry<string> _creature;
        private static ConfigEntry<int> _sentinelCount;
        private static ConfigEntry<int> _sentinelMax;
        private static ConfigEntry<float> _sentinelDuration;
        private static ConfigEntry<float> _sentinelRange;

        private static ConfigEntry<int> _motesCount;
        private static ConfigEntry<float> _motesDamage;
        private static ConfigEntry<float> _motesDuration;
        private static ConfigEntry<float> _motesInterval;
        private static ConfigEntry<float> _motesRange;

        // 星の従者(Sentinel)は設定から召喚できる生き物を差し替えられる。
        // 未設定(空欄)なら下の候補から最初に見つかったもの。
        private static readonly string[] CreatureCandidates =
        {
            "Skeleton_Friendly", "Skeleton", "Greyling"
        };

        /// <summary>
        /// Prefab name picked by ResolveCreature. It stays null until SetupAssets runs, or when
        /// nothing usable exists, and a null here makes CastSentinel fail.
        /// </summary>
        private static string _creatureName;

        internal static void Register(ConfigFile config)
        {
            _creature = config.Bind("Sentinel", "Creature", "", Loc.Cfg("starlight_cfg_summon_creature"));
            _sentinelCount = config.Bind("Sentinel", "Count", 1, Loc.Cfg("starlight_cfg_summon_count"));
            // MaxAlive is clamped to at least 1 in TrimOldest.
            _sentinelMax = config.Bind("Sentinel", "MaxAlive", 4, Loc.Cfg("starlight_cfg_summon_max"));
            _sentinelDuration = config.Bind("Sentinel", "Duration", 60f,
                Loc.Cfg("starlight_cfg_duration"));
            _sentinelRange = config.Bind("Sentinel", "Range", 30f,
                Loc.Cfg("starlight_cfg_range"));

            SpellRegistry.Register(new SpellDefinition
            {
                Id = SentinelId,
                NameKey = "summon_spell_sentinel",
                LoreKey = "summon_lore_sentinel",
                School = SpellSchool.Summon,
                Growth = SpellGrowth.Buff,
                Tier = 3,
                Vfx = SpellVfxKind.Pillar,
                VfxColor = new Color(0.7f, 0.85f, 1f),
                EitrCost = Cost(config, "Sentinel", 30f),
                Cooldown = Cooldown(config, "Sentinel", 10f),
                OnCast = CastSentinel
            });

            _motesCount = config.Bind("Motes", "Count", 3, Loc.Cfg("starlight_cfg_motes_count"));
            _motesDamage = config.Bind("Motes", "Damage", 12f, Loc.Cfg("starlight_cfg_motes_damage"));
            _motesDuration = config.Bind("Motes", "Duration", 30f, Loc.Cfg("starlight_cfg_duration"));
            _motesInterval = config.Bind("Motes", "Interval", 1.2f, Loc.Cfg("starlight_cfg_motes_interval"));
            _motesRange = config.Bind("Motes", "Range", 25f, Loc.Cfg("starlight_cfg_range"));

            SpellRegistry.Register(new SpellDefinition
            {
                Id = MotesId,
                NameKey = "summon_spell_motes",
                LoreKey = "summon_lore_motes",
                School = SpellSchool.Summon,
                Growth = SpellGrowth.Attack,
                Tier = 2,
                Vfx = SpellVfxKind.Ring,
                VfxColor = new Color(0.6f, 0.8f, 1f),
                EitrCost = Cost(config, "Motes", 25f),
                Cooldown = Cooldown(config, "Motes", 8f),
                OnCast = CastMotes
            });

        }

        /// <summary>
        /// Each spell section gets its own EitrCost and Cooldown keys, so the same helper serves
        /// both spells.
        /// </summary>
        private static ConfigEntry<float> Cost(ConfigFile config, string section, float value) =>
            config.Bind(section, "EitrCost", value, Loc.Cfg("starlight_cfg_eitr_cost"));

        private static ConfigEntry<float> Cooldown(ConfigFile config, string section, float value) =>
            config.Bind(section, "Cooldown", value, Loc.Cfg("starlight_cfg_cooldown"));

        internal static void SetupAssets()
        {
            // Unsubscribes itself, so the creature is resolved only once, after vanilla prefabs
            // are available.
            PrefabManager.OnVanillaPrefabsAvailable -= SetupAssets;
            _creatureName = ResolveCreature();
        }

        private static string ResolveCreature()
        {
            // A configured name wins only if the prefab cache has it. Otherwise it warns and falls
            // back to the candidates in order, returning null if none exist.
            if (!string.IsNullOrEmpty(_creature.Value))
            {
                if (PrefabManager.Cache.GetPrefab<GameObject>(_creature.Value) != null) return _creature.Value;
                Plugin.Warn("召喚する生き物 " + _creature.Value + " が見つからない。候補から選び直す");
            }

            foreach (var c in CreatureCandidates)
            {
                if (PrefabManager.Cache.GetPrefab<GameObject>(c) != null)
                {
                    Plugin.Log("星の従者: " + c + " を使う");
                    return c;
                }
            }

            Plugin.Warn("召喚に使える生き物が見つからない。星の従者は使えない");
            return null;
        }

        // ---------- 星の従者(Sentinel) ----------

        private static bool CastSentinel(Player player, SpellCast cast)
        {
            // Both availability checks come before TrySpend, so a cast with no usable creature
            // costs nothing. A missing prefab here fails without a message.
            if (_creatureName == null)
            {
                cast.Fail(Loc.T("summon_msg_unavailable"));
                return false;
            }
            var prefab = PrefabManager.Cache.GetPrefab<GameObject>(_creatureName);
            if (prefab == null) return false;

            // 印で地点を指したならそこへ、さもなくば足元へ
            if (!IonCannon.TryGetTarget(_sentinelRange.Value, out var origin)) origin = player.transform.position;

            if (!cast.TrySpend()) return false;

            // Count and lifetime scale with cast.Extent; the count never drops below one, e.g.
            // Count 1 at Extent 1.4 rounds to 1, and Count 3 at Extent 1.5 gives 4, as
            // RoundToInt rounds 4.5 to the even 4.
            int count = Mathf.Max(1, Mathf.RoundToInt(_sentinelCount.Value * cast.Extent));
            // Lifetime uses the same factor, e.g. Duration 60 at Extent 1.5 gives 90 seconds.
            float life = _sentinelDuration.Value * cast.Extent;
            for (int i = 0; i < count; i++)
            {
                // 複数体は輪を描いて横に並ぶ。同じ場所に固まると押し合う
                float ang = i * Mathf.PI * 2f / count;
                // With several creatures, each stands 1.5 units from the origin at equal angles,
                // e.g. four at 0, 90, 180 and 270 degrees. A single one spawns on the origin
                // itself, and all are lifted 0.5 up.
                var offset = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (count > 1 ? 1.5f : 0f);
                Spawn(player, prefab, origin + offset + Vector3.up * 0.5f, life);
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("summon_msg_sentinel", count), 0, null);
            return true;
        }

        // 呼び出した従者。古い順に並ぶ
        private static readonly List<GameObject> _summoned = new List<GameObject>();

        /// <summary>
        /// Turns a fresh instance into a temporary companion. It is tamed and renamed when it has a
        /// Character and set to follow the caster when it has a MonsterAI. Every CharacterDrop is
        /// removed, and its network view and ZDO are marked non-persistent.
        /// </summary>
        private static void Spawn(Player player, GameObject prefab, Vector3 position, float ttl)
        {
            var go = Object.Instantiate(prefab, position, Quaternion.identity);
            var creature = go.GetComponent<Character>();
            if (creature != null)
            {
                creature.SetTamed(true);
                creature.m_name = "$summon_creature_sentinel";
            }

            var ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(player.gameObject);
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
            }

            // ドロップを消して素材を増やさない
            foreach (var drops in go.GetComponentsInChildren<CharacterDrop>(true))
                Object.Destroy(drops);

            var zn = go.GetComponent<ZNetView>();
            if (zn != null)
            {
                zn.m_persistent = false;
                if (zn.GetZDO() != null) zn.GetZDO().Persistent = false;
            }

            // The new creature is added before trimming, so the limit can dismiss creatures from
            // this same cast. Six spawns against MaxAlive 4 leave only the last four.
            _summoned.Add(go);
            TrimOldest();
            // The expiry timer runs as a coroutine on the plugin instance.
            Plugin.Instance.StartCoroutine(Expire(go, ttl));
        }

        private static void TrimOldest()
        {
            // Entries already destroyed elsewhere compare equal to null in Unity, and they are
            // dropped first so they don't use up the limit.
            _summoned.RemoveAll(g => g == null);
            // Index 0 is always the oldest, since Spawn appends.
            while (_summoned.Count > Mathf.Max(1, _sentinelMax.Value))
            {
                var victim = _summoned[0];
                _summoned.RemoveAt(0);
                Dismiss(victim);
            }
        }

        private static IEnumerator Expire(GameObject go, float ttl)
        {
            yield return new WaitForSeconds(ttl);
            // Removing an object that was already trimmed changes nothing, and Dismiss returns
            // early for one already destroyed.
            _summoned.Remove(go);
            Dismiss(go);
        }

        private static void Dismiss(GameObject go)
        {
            if (go == null) return;
            // A small burst marks where the creature vanished.
            IonCannon.SpawnBurst(go.transform.position + Vector3.up * 0.8f, 0.4f);
            // ZNetScene があればネットワーク上の実体ごと壊す。無ければ Object.Destroy
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            else Object.Destroy(go);
        }

        // ---------- 星のしずく(Star Motes) ----------

        private static bool CastMotes(Player player, SpellCast cast)
        {
            // The bolt prefab must exist before any eitr is spent.
            if (StarlightPack.BoltPrefab == null)
            {
                cast.Fail(Loc.T("summon_msg_unavailable"));
                return false;
            }
            if (!cast.TrySpend()) return false;

            // 唱え直すと作り直す
            var old = player.GetComponentInChildren<StarMotes>();
            if (old != null) Object.Destroy(old.gameObject);

            // The count rounds like the sentinel count, e.g. 3 at Extent 1.4 gives 4.2, which
            // rounds to 4.
            int count = Mathf.Max(1, Mathf.RoundToInt(_motesCount.Value * cast.Extent));
            var holder = new GameObject("StarlightMotes");
            holder.transform.SetParent(player.transform, false);
            // Magnitude scales only the per-bolt fire damage, while Extent scales the count and
            // the lifetime. Interval and range pass through unscaled.
            holder.AddComponent<StarMotes>().Setup(player, count,
                _motesDamage.Value * cast.Magnitude, _motesDuration.Value * cast.Extent,
                _motesInterval.Value, _motesRange.Value);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("summon_msg_motes", count), 0, null);
            return true;
        }
    }
}
