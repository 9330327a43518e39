/*
 * Walks every cached GameObject prefab that has a Trader component and appends one offer per tome
 * to its m_items, priced by the spell's tier from config. It must run after SpellTomes.Register,
 * because spells without a tome prefab are skipped.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 商人の品揃えに魔法書を加える。値段は段階ごとに設定で決める。
/// </summary>
public static class SpellTrader
{
    /// <summary>
    /// Indexed by tier minus one; Bind reads one default per SpellLoot.TierCount, so this needs at
    /// least that many values.
    /// </summary>
    private static readonly int[] DefaultPrices = { 150, 400, 900 };
    private static readonly ConfigEntry<int>[] _prices = new ConfigEntry<int>[SpellLoot.TierCount];
    private static bool _applied;

    public static void Bind(ConfigFile config)
    {
        for (int i = 0; i < SpellLoot.TierCount; i++)
        {
            _prices[i] = config.Bind("Trader", $"Tier{i + 1}Price", DefaultPrices[i],
                Loc.Cfg("starlight_cfg_trader_price", i + 1));
        }
    }

    public static void Apply()
    {
        // The trader's list is changed in place, so the tomes are added only once.
        if (_applied)
        {
            return;
        }

        // Set before the scan, so even a run that finds no traders is not repeated.
        _applied = true;
        int offers = 0;
        foreach (KeyValuePair<string, Object> entry in PrefabManager.Cache.GetPrefabs(typeof(GameObject)))
        {
            // The cache is filtered to GameObject, so the cast holds.
            Trader trader = ((GameObject)entry.Value).GetComponent<Trader>();
            if (trader == null)
            {
                continue;
            }

            foreach (SpellDefinition spell in SpellRegistry.All)
            {
                GameObject tome = SpellTomes.Prefab(spell);
                if (tome == null)
                {
                    continue;
                }

                // Prices are copied when Apply runs, so later config changes do not alter offers
                // already added.
                trader.m_items.Add(new Trader.TradeItem
                {
                    m_prefab = tome.GetComponent<ItemDrop>(),
                    m_stack = 1,
                    m_price = _prices[spell.Tier - 1].Value,
                });
                // Counts across all traders, for example 2 traders × 5 tomes gives 10.
                offers++;
            }
        }

        Plugin.Log($"商人: 魔法書 {offers} 件を品揃えに追加");
    }
}
