/*
 * Holds spells in registration order; menus, tomes and the trader read All, and Find matches Id
 * exactly.
 */
using System.Collections.Generic;

namespace StarlightMagic.Framework;

/// <summary>
/// 登録済みの魔法。登録した順に並ぶ。
/// </summary>
public static class SpellRegistry
{
    private static readonly List<SpellDefinition> _all = new List<SpellDefinition>();

    public static IReadOnlyList<SpellDefinition> All => _all;

    public static void Register(SpellDefinition spell)
    {
        // There is no duplicate check: a second spell with the same Id is listed too, and Find
        // returns the first one.
        _all.Add(spell);
    }

    /// <summary>ID で魔法を引く。未登録か空の ID なら <c>null</c>。</summary>
    public static SpellDefinition Find(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        return _all.Find(s => s.Id == id);
    }
}
