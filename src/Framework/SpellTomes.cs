/*
 * Turns each registered spell into a book item cloned from a vanilla item. Each book is mapped
 * both from spell Id and from prefab name, so that a used inventory item leads back to its spell.
 * The Harmony prefix on Player.UseItem catches a used tome: it removes one, counts a read in
 * SpellProgress, lets SpellLoadout place the spell, and skips the game's handler, while other
 * items pass through. Init must run before Register for the icon to be attached, and RegisterTexts
 * supplies the $ tokens that the item config names.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法の書。魔法1つにつき1冊のアイテムで、持ち物から使うと読んだことになる。
/// </summary>
public static class SpellTomes
{
    /// <summary>書の元にするバニラのアイテム</summary>
    private const string BaseItem = "Crystal";
    private const string Prefix = "StarlightTome_";

    /// <summary>
    /// Null when the icon could not be loaded; tomes then get no icon of their own.
    /// </summary>
    private static Sprite _icon;
    /// <summary>
    /// Spell Id to tome prefab, used by Prefab and therefore the trader.
    /// </summary>
    private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// Prefab name to spell, used by SpellOf to recognise tomes.
    /// </summary>
    private static readonly Dictionary<string, SpellDefinition> _spellByPrefab = new Dictionary<string, SpellDefinition>();

    /// <summary>プラグインのフォルダから書のアイコンを読む。</summary>
    public static void Init(string dir)
    {
        string path = Path.Combine(dir, "Assets", "tome.png");
        // A 2×2 placeholder; LoadImage resizes it to the image it reads.
        Texture2D texture = new Texture2D(2, 2) { name = "starlight_tome" };
        if (!File.Exists(path) || !ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
        {
            Plugin.Warn("魔法書のアイコンが読めない: " + path);
            return;
        }

        // The sprite covers the whole texture with a centred pivot.
        _icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Example: Id "fire.bolt" gives "StarlightTome_fire_bolt". Ids that differ only in . versus _
    /// give the same name.
    /// </summary>
    public static string PrefabName(SpellDefinition spell)
    {
        // Dots are replaced because prefab names end up in item tokens.
        return Prefix + spell.Id.Replace('.', '_');
    }

    private static string Token(SpellDefinition spell)
    {
        // The same Id gives "starlight_tome_fire_bolt", and the description token adds "_desc".
        return "starlight_tome_" + spell.Id.Replace('.', '_');
    }

    /// <summary>書の名前と説明をゲームの翻訳に渡す。</summary>
    public static void RegisterTexts()
    {
        foreach (SpellDefinition spell in SpellRegistry.All)
        {
            // The name wraps the display name; the description is the spell's LoreKey translated.
            Localization.instance.AddWord(Token(spell), Loc.T("starlight_tome_name", spell.DisplayName));
            Localization.instance.AddWord(Token(spell) + "_desc", Loc.T(spell.LoreKey));
        }
    }

    /// <summary>魔法ごとに書のアイテムを作って登録する。</summary>
    public static void Register()
    {
        foreach (SpellDefinition spell in SpellRegistry.All)
        {
            // A repeated call adds only spells registered since the last one.
            if (_prefabs.ContainsKey(spell.Id))
            {
                continue;
            }

            CustomItem item = new CustomItem(PrefabName(spell), BaseItem, new ItemConfig
            {
                Name = "$" + Token(spell),
                Description = "$" + Token(spell) + "_desc",
                Icons = _icon != null ? new[] { _icon } : null,
            });
            ItemManager.Instance.AddItem(item);
            _prefabs[spell.Id] = item.ItemPrefab;
            _spellByPrefab[PrefabName(spell)] = spell;
        }

        Plugin.Log($"魔法書: {_prefabs.Count} 冊を登録");
    }

    public static GameObject Prefab(SpellDefinition spell)
    {
        // Null for a null spell or one that has no tome registered.
        return spell != null && _prefabs.TryGetValue(spell.Id, out GameObject prefab) ? prefab : null;
    }

    /// <summary>書（Prefab でも置かれた物でも）が教える魔法。書でなければ <c>null</c>。</summary>
    public static SpellDefinition SpellOf(GameObject tome)
    {
        // Matching is by prefab name, so any object whose prefab name is a tome name counts.
        return tome != null && _spellByPrefab.TryGetValue(Utils.GetPrefabName(tome), out SpellDefinition spell) ? spell : null;
    }

    /// <summary>書を1冊使って読む。書でなければ何もせず <c>false</c>。</summary>
    private static bool Read(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        // Items without a drop prefab give null here and fall through to the game.
        SpellDefinition spell = SpellOf(item.m_dropPrefab);
        if (spell == null)
        {
            return false;
        }

        // Only one book of a stack is consumed per use.
        inventory.RemoveItem(item, 1);
        // The read is counted before placing, so PlaceIfFree already sees the spell as learned.
        SpellProgress.AddRead(spell.Id);
        SpellLoadout.PlaceIfFree(spell);
        player.Message(MessageHud.MessageType.Center,
            Loc.T("starlight_msg_tome_read", spell.DisplayName, SpellProgress.Rank(spell.Id)));
        return true;
    }

    /// <summary>持ち物から書を使った時に読む。書以外はゲームの処理に任せる。</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseItem))]
    private static class UseItemPatch
    {
        /// <summary>
        /// Harmony runs the original UseItem only when a prefix returns true, so tomes skip it and
        /// every other item reaches it.
        /// </summary>
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            return !Read(__instance, inventory, item);
        }
    }
}
