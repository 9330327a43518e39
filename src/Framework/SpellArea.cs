/*
 * Both methods scan every character the game lists and skip the dead and anything BaseAI.IsEnemy
 * does not count as an enemy of owner. Distance is measured from center to each character's
 * transform position, not from the owner.
 */
using System;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 範囲内の敵を探す。敵かどうかはゲームの <see cref="BaseAI.IsEnemy"/> で決める。
/// </summary>
public static class SpellArea
{
    /// <summary>中心から <paramref name="range"/> 以内で最も近い、生きている敵。</summary>
    public static bool TryGetNearestEnemy(Character owner, Vector3 center, float range, out Character target)
    {
        target = null;
        // Starting at range means nothing farther ever wins. Because the test is <=, a character
        // exactly at range counts, and on a tie the later character in the list replaces the
        // earlier one.
        float best = range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !BaseAI.IsEnemy(owner, c))
            {
                continue;
            }

            float distance = Vector3.Distance(center, c.transform.position);
            if (distance <= best)
            {
                best = distance;
                target = c;
            }
        }

        // Nothing in range, or a negative range, gives false with target left null.
        return target != null;
    }

    /// <summary>範囲内の生きている敵それぞれに <paramref name="action"/> を行い、その数を返す。</summary>
    public static int ForEachEnemy(Character owner, Vector3 center, float radius, Action<Character> action)
    {
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            // The radius is inclusive as well; action runs once per match, in list order.
            if (c.IsDead() || !BaseAI.IsEnemy(owner, c) || Vector3.Distance(center, c.transform.position) > radius)
            {
                continue;
            }

            action(c);
            count++;
        }

        return count;
    }
}
