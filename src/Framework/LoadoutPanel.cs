/*
 * Shows a modal wood panel for filling the spell slots. A click on a slot stores it in _selected,
 * and a later click on a learned spell or on the clear button writes into that slot through
 * SpellLoadout.Set. Every click destroys and rebuilds the whole panel, so the slot labels and the
 * prompt always match the current loadout. Open blocks game input through GUIManager and Close
 * lifts it. The _blocking flag keeps the unblock to one call per Open, and ReleaseStuckInput lifts
 * a block that outlived the panel.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StarlightMagic.Framework;

/// <summary>
/// 装備する魔法を選ぶ画面。枠を選んでから修得済みの魔法か「空にする」を選ぶ。
/// 開いている間はゲームの入力を止める。
/// </summary>
public static class LoadoutPanel
{
    private const float RowHeight = 34f;

    /// <summary>
    /// Null means closed; the panel object is the only open state, and Build replaces it on every
    /// rebuild.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// True only between an Open and its release, so BlockInput(false) is never sent for a block
    /// this panel did not set.
    /// </summary>
    private static bool _blocking;
    /// <summary>
    /// Survives rebuilds and closing, so reopening keeps the last chosen slot; it starts at 0, the
    /// first slot.
    /// </summary>
    private static int _selected;

    public static bool IsOpen => _root != null;

    public static void Open()
    {
        if (IsOpen)
        {
            return;
        }

        Build();
        GUIManager.BlockInput(true);
        _blocking = true;
    }

    /// <summary>閉じて、画面が掛けた入力の停止を一度だけ解く。</summary>
    public static void Close()
    {
        if (_root != null)
        {
            // Hidden at once, since Destroy only takes effect at the end of the frame.
            _root.SetActive(false);
            Object.Destroy(_root);
            _root = null;
        }

        Release();
    }

    /// <summary>閉じているのに入力の停止が残っていれば解く。</summary>
    public static void ReleaseStuckInput()
    {
        if (!IsOpen)
        {
            Release();
        }
    }

    private static void Release()
    {
        if (!_blocking)
        {
            return;
        }

        _blocking = false;
        GUIManager.BlockInput(false);
    }

    /// <summary>
    /// Called only while open, because it needs _root; Build then assigns a fresh one.
    /// </summary>
    private static void Refresh()
    {
        _root.SetActive(false);
        Object.Destroy(_root);
        Build();
    }

    private static void Build()
    {
        GUIManager gui = GUIManager.Instance;
        int learned = 0;
        foreach (SpellDefinition spell in SpellRegistry.All)
        {
            if (SpellProgress.IsLearned(spell.Id))
            {
                learned++;
            }
        }

        // There is one row per slot and per learned spell, plus title, prompt, clear and close,
        // plus one spare row that is split into margins. Example: 4 slots and 2 learned spells
        // give (4 + 2 + 5) × 34 = 374.
        float height = (SpellLoadout.SlotCount + learned + 5) * RowHeight;
        _root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, 420f, height, false);
        _root.name = "StarlightLoadoutPanel";
        // Positions are row centres relative to the panel centre, so the first row sits one row
        // below the top edge. With a height of 374 that is 153, and the last row ends up one row
        // above the bottom edge.
        float y = height / 2f - RowHeight;
        AddText(Loc.T("starlight_ui_title"), ref y);

        for (int i = 0; i < SpellLoadout.SlotCount; i++)
        {
            // All iterations of a for loop share one variable, so each lambda needs its own copy
            // of the slot.
            int slot = i;
            SpellDefinition spell = SpellLoadout.Get(slot);
            string label = Loc.T("starlight_ui_slot", SpellSlots.Key(slot), spell != null ? spell.DisplayName : Loc.T("starlight_ui_empty"));
            AddButton(label, ref y, () => _selected = slot);
        }

        AddText(Loc.T("starlight_ui_pick", SpellSlots.Key(_selected)), ref y);
        // Only learned spells are offered; a slot can still hold an unlearned one from a save.
        foreach (SpellDefinition spell in SpellRegistry.All)
        {
            if (SpellProgress.IsLearned(spell.Id))
            {
                SpellDefinition chosen = spell;
                // _selected is read at click time, so the spell goes into whichever slot was
                // picked last.
                AddButton(spell.DisplayName, ref y, () => SpellLoadout.Set(_selected, chosen));
            }
        }

        AddButton(Loc.T("starlight_ui_clear"), ref y, () => SpellLoadout.Set(_selected, null));
        AddButton(Loc.T("starlight_ui_close"), ref y, Close);
    }

    private static void AddText(string text, ref float y)
    {
        GUIManager.Instance.CreateText(text, _root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, y), GUIManager.Instance.AveriaSerifBold, 18, Color.white, true, Color.black, 380f, RowHeight, false);
        y -= RowHeight;
    }

    private static void AddButton(string text, ref float y, System.Action onClick)
    {
        // Buttons are 4 units shorter than a row, which leaves a gap between them.
        GameObject button = GUIManager.Instance.CreateButton(text, _root.transform, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), new Vector2(0f, y), 380f, RowHeight - 4f);
        // When onClick was Close, _root is already null, so no rebuild happens.
        button.GetComponent<Button>().onClick.AddListener(() =>
        {
            onClick();
            // The panel is rebuilt after every choice so the slot labels show the new loadout.
            if (IsOpen)
            {
                Refresh();
            }
        });
        y -= RowHeight;
    }
}
