/*
 * Binds one configurable key per slot plus a menu key, and each Update casts whatever
 * SpellLoadout.GetUsable returns for every slot key pressed this frame. Cooldowns are keyed by
 * spell Id in _readyAt, so one spell in two slots shares its cooldown and moving it between slots
 * does not reset it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 4つの枠のキー。キーを押すとその枠の魔法を唱える。再使用不可の時間は魔法ごとに数える。
/// </summary>
public static class SpellSlots
{
    /// <summary>
    /// An empty array rather than null, so Update before Bind loops zero times.
    /// </summary>
    private static ConfigEntry<KeyCode>[] _keys = new ConfigEntry<KeyCode>[0];
    private static ConfigEntry<KeyCode> _menuKey;
    private static readonly Dictionary<string, float> _readyAt = new Dictionary<string, float>();

    public static void Bind(ConfigFile config, KeyCode[] keys, KeyCode menuKey)
    {
        _keys = new ConfigEntry<KeyCode>[keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            _keys[i] = config.Bind("Hotkeys", $"Slot{i + 1}", keys[i], Loc.Cfg("starlight_cfg_slot_key", i + 1));
        }

        _menuKey = config.Bind("Hotkeys", "Loadout", menuKey, Loc.Cfg("starlight_cfg_menu_key"));
    }

    public static KeyCode Key(int slot)
    {
        // The slot must be below the number of bound keys, or the index throws.
        return _keys[slot].Value;
    }

    public static bool MenuKeyDown()
    {
        return Input.GetKeyDown(_menuKey.Value);
    }

    public static void Update(Player player)
    {
        for (int i = 0; i < _keys.Length; i++)
        {
            // Several keys pressed in one frame each cast, in slot order.
            if (!Input.GetKeyDown(_keys[i].Value))
            {
                continue;
            }

            SpellDefinition spell = SpellLoadout.GetUsable(i);
            if (spell != null)
            {
                Cast(player, spell);
            }
        }
    }

    private static void Cast(Player player, SpellDefinition spell)
    {
        // No entry means the spell was never cast successfully. The message shows the time left to
        // one decimal, for example ready at 12 and now 9.7 gives 2.3.
        if (_readyAt.TryGetValue(spell.Id, out float readyAt) && Time.time < readyAt)
        {
            player.Message(MessageHud.MessageType.Center,
                Loc.T("starlight_msg_cooldown", spell.DisplayName, (readyAt - Time.time).ToString("0.0")));
            return;
        }

        SpellCast cast = new SpellCast(spell, player);
        // A failed cast starts no cooldown, so the player can try again at once.
        if (spell.OnCast == null || !spell.OnCast(player, cast))
        {
            return;
        }

        // Cooldown is read from cast after OnCast returns, so the value it holds then is the one
        // used; effects play only on success.
        _readyAt[spell.Id] = Time.time + cast.Cooldown;
        SpellVfx.Play(spell, player);
    }
}
