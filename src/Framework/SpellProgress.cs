/*
 * Keeps read counts per spell in memory for one player at a time and mirrors them into that
 * player's m_customData under a single key, as "id=count|id=count". EnsureLoaded must run for the
 * current player before the counts mean anything, and every change calls Save, which rewrites the
 * whole map. Rank depends on the ReadsPerRank setting, so Bind must come first.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法を読んだ回数と修得度。プレイヤーのカスタムデータに保存する。
/// 1回読めば修得（修得度1）、その後は設定の回数ごとに修得度が上がる。
/// </summary>
public static class SpellProgress
{
    private const string DataKey = "starlightmagic.progress";
    private const char Separator = '|';
    private const char Pair = '=';

    /// <summary>
    /// Null until Bind; Rank dereferences it.
    /// </summary>
    private static ConfigEntry<int> _readsPerRank;
    /// <summary>
    /// The player whose custom data the counts are written to.
    /// </summary>
    private static Player _owner;
    private static readonly Dictionary<string, int> _reads = new Dictionary<string, int>();

    public static void Bind(ConfigFile config)
    {
        _readsPerRank = config.Bind("Progress", "ReadsPerRank", 3,
            new ConfigDescription(Loc.Cfg("starlight_cfg_reads_per_rank"), new AcceptableValueRange<int>(1, 100)));
    }

    /// <summary>プレイヤーが変わった時に保存済みの回数を読み込む。</summary>
    public static void EnsureLoaded(Player player)
    {
        // As in SpellLoadout, the data is read only when the player object changes.
        if (player == null || player == _owner)
        {
            return;
        }

        _owner = player;
        // Cleared before parsing, so a player with no saved entry starts at zero instead of
        // inheriting the previous player's counts.
        _reads.Clear();
        if (!player.m_customData.TryGetValue(DataKey, out string value))
        {
            return;
        }

        foreach (string entry in value.Split(Separator))
        {
            string[] parts = entry.Split(Pair);
            // An entry is kept only if it splits into exactly two parts and the count parses;
            // anything else is dropped, and a repeated id keeps its last value.
            if (parts.Length == 2 && int.TryParse(parts[1], out int reads))
            {
                _reads[parts[0]] = reads;
            }
        }
    }

    public static void AddRead(string id)
    {
        // A missing id yields 0, so the first read stores 1.
        _reads.TryGetValue(id, out int reads);
        _reads[id] = reads + 1;
        // Before any EnsureLoaded there is no owner, so the count stays in memory only.
        Save();
    }

    public static int Reads(string id)
    {
        return !string.IsNullOrEmpty(id) && _reads.TryGetValue(id, out int reads) ? reads : 0;
    }

    /// <summary>修得度。未修得は0、1回目で1、以後 ReadsPerRank 回ごとに1上がる。</summary>
    public static int Rank(string id)
    {
        int reads = Reads(id);
        // Example with ReadsPerRank 3: reads 1–3 give rank 1, reads 4–6 give rank 2, and read 7
        // gives rank 3. The config range of 1–100 keeps the divisor above zero.
        return reads == 0 ? 0 : 1 + (reads - 1) / _readsPerRank.Value;
    }

    public static bool IsLearned(string id)
    {
        return Reads(id) > 0;
    }

    public static void ResetAll()
    {
        _reads.Clear();
        Save();
    }

    private static void Save()
    {
        if (_owner == null)
        {
            return;
        }

        // After ResetAll this writes an empty string, which loads back as no entries.
        _owner.m_customData[DataKey] = string.Join(Separator.ToString(), _reads.Select(r => r.Key + Pair + r.Value));
    }
}
