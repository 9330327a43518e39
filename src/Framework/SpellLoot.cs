/*
 * Adds spell tomes to creature drops and chest contents, one tier at a time. Bind creates the
 * per-tier config. Apply runs once when enabled: it groups registered tomes by their spell's Tier,
 * maps the configured creature names to that tier, and appends tome entries to the configured
 * chests' default item tables. When a creature dies, the GenerateDropList postfix calls
 * RollCreatureDrop, which checks the tier's chance and picks a tome at random. The lootroll
 * console command uses the same roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法書の入手先。段階ごとに、魔法書を落とす敵と、魔法書が入る宝箱を設定で決める。
/// 敵を倒した時の落とし物には <see cref="RollCreatureDrop"/> の結果を足し、宝箱は初期アイテムの表に魔法書を加える。
/// </summary>
public static class SpellLoot
{
    public const int TierCount = 3;

    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Keeps Apply from extending chest tables twice, and makes RollCreatureDrop return nothing
    /// before the tables are built.
    /// </summary>
    private static bool _applied;

    private static readonly TierConfig[] _tiers = new TierConfig[TierCount];
    /// <summary>
    /// Maps creature prefab name to tier. A name listed in several tiers keeps the last tier
    /// registered.
    /// </summary>
    private static readonly Dictionary<string, int> _creatureTier = new Dictionary<string, int>();
    /// <summary>
    /// The entry stays null for a tier that has no tomes.
    /// </summary>
    private static readonly List<GameObject>[] _tomesByTier = new List<GameObject>[TierCount];

    /// <summary>段階ごとの既定の敵（Prefab 名をカンマ区切り）</summary>
    private static readonly string[] DefaultCreatures =
    {
        "Greydwarf, Greydwarf_Elite, Greydwarf_Shaman, Troll, Skeleton, Skeleton_Poison, Ghost",
        "Draugr, Draugr_Elite, Draugr_Ranged, Blob, BlobElite, Wraith, Abomination, Wolf, Fenring, Fenring_Cultist, StoneGolem, Hatchling, Ulv",
        "Goblin, GoblinArcher, GoblinBrute, GoblinShaman, Deathsquito, Seeker, SeekerBrute, Gjall, Tick, Dverger, DvergerMage",
    };

    /// <summary>段階ごとの既定の宝箱（Prefab 名をカンマ区切り）</summary>
    private static readonly string[] DefaultChests =
    {
        "TreasureChest_forestcrypt, TreasureChest_forestcrypt_hildir, TreasureChest_fCrypt, TreasureChest_blackforest, TreasureChest_trollcave",
        "TreasureChest_sunkencrypt, TreasureChest_swamp, TreasureChest_mountaincave, TreasureChest_mountaincave_hildir, TreasureChest_mountains",
        "TreasureChest_plains_stone, TreasureChest_heath, TreasureChest_heath_hildir, TreasureChest_plainsfortress_hildir, TreasureChest_dvergrtown, TreasureChest_dvergrtower, TreasureChest_dvergr_loose_stone, TreasureChest_ashland_stone, TreasureChest_charredfortress, TreasureChest_morkhalla, Morkhalla_ChestAncient, TreasureChest_deepnorth_village",
    };

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Loot", "Enabled", true, Loc.Cfg("starlight_cfg_loot_enabled"));
        for (int i = 0; i < TierCount; i++)
        {
            // Config keys are numbered from 1, as in Tier1Creatures.
            int tier = i + 1;
            _tiers[i] = new TierConfig
            {
                Creatures = config.Bind("Loot", $"Tier{tier}Creatures", DefaultCreatures[i],
                    Loc.Cfg("starlight_cfg_loot_creatures", tier)),
                CreatureChance = config.Bind("Loot", $"Tier{tier}CreatureChance", 0.02f,
                    new ConfigDescription(Loc.Cfg("starlight_cfg_loot_creature_chance", tier), new AcceptableValueRange<float>(0f, 1f))),
                Chests = config.Bind("Loot", $"Tier{tier}Chests", DefaultChests[i],
                    Loc.Cfg("starlight_cfg_loot_chests", tier)),
                ChestWeight = config.Bind("Loot", $"Tier{tier}ChestWeight", 0.3f,
                    new ConfigDescription(Loc.Cfg("starlight_cfg_loot_chest_weight", tier), new AcceptableValueRange<float>(0f, 10f))),
            };
        }
    }

    public static void Apply()
    {
        // Enabled is read on each call, so a call made while disabled builds nothing and leaves a
        // later call free to apply.
        if (_applied || !_enabled.Value)
        {
            return;
        }

        _applied = true;
        LogChestCandidates();

        for (int i = 0; i < TierCount; i++)
        {
            int tier = i + 1;
            List<GameObject> tomes = SpellRegistry.All
                .Where(s => s.Tier == tier)
                .Select(s => SpellTomes.Prefab(s))
                .Where(p => p != null)
                .ToList();
            // A tier without tomes registers neither creatures nor chest entries, so its creatures
            // never drop tomes.
            if (tomes.Count == 0)
            {
                continue;
            }

            _tomesByTier[i] = tomes;
            int creatures = RegisterCreatures(_tiers[i], tier);
            int chests = AddChestLoot(_tiers[i], tomes, tier);
            Plugin.Log($"魔法書の入手先 段階{tier}: 魔法書 {tomes.Count} 種 / 敵 {creatures} 種 / 宝箱 {chests} 種");
        }
    }

    private static int RegisterCreatures(TierConfig cfg, int tier)
    {
        int count = 0;
        foreach (string name in SplitNames(cfg.Creatures.Value))
        {
            // Only names that resolve to a prefab with CharacterDrop are mapped. Others get a
            // warning and are skipped.
            if (PrefabManager.Cache.GetPrefab<GameObject>(name)?.GetComponent<CharacterDrop>() == null)
            {
                Plugin.Warn($"魔法書 段階{tier}: 敵 {name} が見つからない（または落とし物を持たない）");
                continue;
            }

            _creatureTier[name] = tier;
            count++;
        }

        return count;
    }

    /// <summary>
    /// 敵を1体倒した時の魔法書の落とし物を決める。落とさない時は <c>null</c>。
    /// <paramref name="tier"/> は敵の段階（魔法書を落とさない敵なら 0）。
    /// </summary>
    public static GameObject RollCreatureDrop(string creatureName, out int tier)
    {
        tier = 0;
        // tier stays 0 for unknown names, because TryGetValue also writes 0 when the lookup fails.
        if (!_applied || creatureName == null || !_creatureTier.TryGetValue(creatureName, out tier))
        {
            return null;
        }

        List<GameObject> tomes = _tomesByTier[tier - 1];
        if (tomes == null || tomes.Count == 0)
        {
            return null;
        }

        // With the default 0.02, about 2 kills in 100 drop a tome. A chance of 0 never drops,
        // because Random.value is never negative.
        if (UnityEngine.Random.value >= _tiers[tier - 1].CreatureChance.Value)
        {
            return null;
        }

        // The integer Range excludes its upper bound, so each tome in the tier is equally likely.
        return tomes[UnityEngine.Random.Range(0, tomes.Count)];
    }

    private static int AddChestLoot(TierConfig cfg, List<GameObject> tomes, int tier)
    {
        // 段階の重みを魔法書の種類数で分ける
        float weight = cfg.ChestWeight.Value / tomes.Count;
        // For example, a weight of 0.3 with 3 tomes gives each tome 0.1. A weight of zero adds no
        // entries at all.
        if (weight <= 0f)
        {
            return 0;
        }

        int count = 0;
        foreach (string name in SplitNames(cfg.Chests.Value))
        {
            Container container = PrefabManager.Cache.GetPrefab<GameObject>(name)?.GetComponent<Container>();
            // A chest prefab without a default item table gets a warning and is skipped.
            if (container?.m_defaultItems?.m_drops == null)
            {
                Plugin.Warn($"魔法書 段階{tier}: 宝箱 {name} が見つからない（または初期アイテムを持たない）");
                continue;
            }

            foreach (GameObject tome in tomes)
            {
                // Each tome is added as its own entry with a stack of exactly 1.
                container.m_defaultItems.m_drops.Add(new DropTable.DropData
                {
                    m_item = tome,
                    m_stackMin = 1,
                    m_stackMax = 1,
                    m_weight = weight,
                    m_dontScale = true,
                });
            }

            count++;
        }

        return count;
    }

    private static IEnumerable<string> SplitNames(string value)
    {
        // Null gives no names. Names are trimmed and blank entries dropped, so "A, ,B" yields A
        // and B.
        return (value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0);
    }

    /// <summary>初期アイテムを持つ入れ物の一覧をログに出す（宝箱の設定の参考用）。</summary>
    private static void LogChestCandidates()
    {
        var names = new List<string>();
        foreach (KeyValuePair<string, UnityEngine.Object> entry in PrefabManager.Cache.GetPrefabs(typeof(GameObject)))
        {
            GameObject go = entry.Value as GameObject;
            Container container = go != null ? go.GetComponent<Container>() : null;
            // Only containers whose default item table has at least one entry are listed.
            if (container?.m_defaultItems?.m_drops != null && container.m_defaultItems.m_drops.Count > 0)
            {
                names.Add(entry.Key);
            }
        }

        names.Sort();
        Plugin.Log($"魔法書: 初期アイテムを持つ入れ物 {names.Count} 種: {string.Join(", ", names)}");
    }

    private sealed class TierConfig
    {
        public ConfigEntry<string> Creatures;
        public ConfigEntry<float> CreatureChance;
        public ConfigEntry<string> Chests;
        public ConfigEntry<float> ChestWeight;
    }

    /// <summary>敵の落とし物の一覧に魔法書を1つ足す。</summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class GenerateDropListPatch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Adds at most one tome per kill, on top of the drops the game already chose.
            if (__result == null)
            {
                return;
            }

            // Looks up the tier by the prefab name of the dying object, the same key
            // RegisterCreatures stored.
            GameObject tome = RollCreatureDrop(Utils.GetPrefabName(__instance.gameObject), out _);
            if (tome != null)
            {
                __result.Add(new KeyValuePair<GameObject, int>(tome, 1));
            }
        }
    }
}
