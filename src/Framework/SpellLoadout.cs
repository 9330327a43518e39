/*
 * Holds the four equipped spell ids for one player in static state and saves them as a '|'-joined
 * string in the player's custom data. EnsureLoaded must run for a player first, because Set and
 * PlaceIfFree do nothing while no owner is set. It reloads only when the player changes, and every
 * Set writes the whole list back.
 */
namespace StarlightMagic.Framework;

/// <summary>
/// 装備中の魔法リスト（最大4つ）。プレイヤーのカスタムデータに保存する。
/// </summary>
public static class SpellLoadout
{
    private const string DataKey = "starlightmagic.loadout";
    private const char Separator = '|';
    public const int SlotCount = 4;

    private static Player _owner;
    private static readonly string[] _ids = new string[SlotCount];
    /// <summary>
    /// EnsureLoaded reads this array up to SlotCount, so SetDefaults is expected to pass at least
    /// four ids.
    /// </summary>
    private static string[] _defaults = new string[SlotCount];

    public static void SetDefaults(params string[] ids)
    {
        _defaults = ids;
    }

    /// <summary>プレイヤーが変わった時に保存済みのリストを読み込む。保存が無ければ既定のリストから修得済みの魔法だけを置く。</summary>
    public static void EnsureLoaded(Player player)
    {
        if (player == null || player == _owner)
        {
            return;
        }

        _owner = player;
        string[] saved = null;
        if (player.m_customData.TryGetValue(DataKey, out string value))
        {
            // Saved data is used even when it has fewer than four entries, and the missing slots
            // become empty.
            saved = value.Split(Separator);
        }

        for (int i = 0; i < SlotCount; i++)
        {
            string id = saved != null
                ? (i < saved.Length ? saved[i] : "")
                : _defaults[i];
            // Ids that are no longer registered become empty, whether they came from saved data or
            // from the defaults.
            _ids[i] = SpellRegistry.Find(id) != null ? id : "";
            // Only default spells are filtered by learned state. Saved slots keep unlearned
            // spells, which GetUsable then hides.
            if (saved == null && !SpellProgress.IsLearned(_ids[i]))
            {
                _ids[i] = "";
            }
        }
    }

    /// <summary>まだ置いていない魔法を、空いている枠か未修得の魔法がある枠に置く。</summary>
    public static void PlaceIfFree(SpellDefinition spell)
    {
        if (_owner == null || spell == null)
        {
            return;
        }

        for (int i = 0; i < SlotCount; i++)
        {
            // A spell already in any slot is not placed again.
            if (_ids[i] == spell.Id)
            {
                return;
            }
        }

        for (int i = 0; i < SlotCount; i++)
        {
            // The first slot that is empty or holds an unlearned spell is replaced. When all four
            // hold learned spells, nothing changes.
            if (Get(i) == null || !SpellProgress.IsLearned(_ids[i]))
            {
                Set(i, spell);
                return;
            }
        }
    }

    public static SpellDefinition Get(int slot)
    {
        return SpellRegistry.Find(_ids[slot]);
    }

    /// <summary>枠の魔法のうち、修得済みで使えるもの。</summary>
    public static SpellDefinition GetUsable(int slot)
    {
        SpellDefinition spell = Get(slot);
        if (spell == null || !SpellProgress.IsLearned(spell.Id))
        {
            return null;
        }

        return spell;
    }

    public static void Set(int slot, SpellDefinition spell)
    {
        if (_owner == null)
        {
            return;
        }

        _ids[slot] = spell?.Id ?? "";
        _owner.m_customData[DataKey] = string.Join(Separator.ToString(), _ids);
    }
}
