/*
 * Registers five console commands with Jotunn's CommandManager. Each command is a private nested
 * ConsoleCommand whose Run parses its own arguments and reports through Print. Read and forget
 * change read counts through SpellProgress. Givetome puts tome prefabs into the local player's
 * inventory. Lootroll simulates drops through SpellLoot. Unblock closes LoadoutPanel and releases
 * GUIManager input blocks. None of the commands exists until Register has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// テスト用のコンソールコマンド。魔法の読み込み・魔法書の入手・ドロップ確率の確認・修得状況の初期化に使う。
/// starlight_unblock 以外は Cheat 専用なので、コマンドを許可していないプレイヤーには使われない。
///
/// <list type="bullet">
///   <item><term><c>starlight_read &lt;spell|all&gt; [回数]</c></term><description>魔法を読む＝読んだ回数を進める</description></item>
///   <item><term><c>starlight_givetome &lt;spell|all&gt; [個数]</c></term><description>魔法の書のアイテムを手元に出す</description></item>
///   <item><term><c>starlight_lootroll &lt;敵の Prefab 名&gt; [回数]</c></term><description>魔法の書のドロップを指定回数（既定 1000 回）まで回して結果を報告する。判定には
///         <see cref="SpellLoot.RollCreatureDrop"/> を使う</description></item>
///   <item><term><c>starlight_forget</c></term><description>修得状況を初期状態に戻す</description></item>
/// </list>
/// </summary>
public static class SpellCommands
{
    public static void Register()
    {
        var commands = CommandManager.Instance;
        commands.AddConsoleCommand(new ReadCommand());
        commands.AddConsoleCommand(new ForgetCommand());
        commands.AddConsoleCommand(new GiveTomeCommand());
        commands.AddConsoleCommand(new LootRollCommand());
        commands.AddConsoleCommand(new UnblockCommand());
    }

    private static void Print(string text)
    {
        // When Console.instance is null, the text is dropped instead of printed.
        Console.instance?.Print(text);
    }

    // --- starlight_read ---
    private sealed class ReadCommand : ConsoleCommand
    {
        public override string Name => "starlight_read";
        public override bool IsCheat => true;
        public override string Help => Loc.T("starlight_cmd_read_help");

        public override void Run(string[] args)
        {
            // Without a local player or a spell argument, only the help text is printed.
            if (Player.m_localPlayer == null || args.Length == 0)
            {
                Print(Help);
                return;
            }

            // The count defaults to 1 when it is absent or not an integer. A zero or negative
            // count adds no reads but still prints the current reads and rank.
            int count = args.Length > 1 && int.TryParse(args[1], out int parsed) ? parsed : 1;
            // "all" expands to every registered spell. Any other word goes through Find, giving a
            // one-element list that can hold null.
            List<SpellDefinition> targets = args[0] == "all"
                ? SpellRegistry.All.ToList()
                : new List<SpellDefinition> { SpellRegistry.Find(args[0]) };

            // If the name is unknown, the command stops before any read is added.
            if (targets.Any(t => t == null))
            {
                Print(Loc.T("starlight_cmd_unknown_spell", args[0]));
                return;
            }

            foreach (SpellDefinition spell in targets)
            {
                for (int i = 0; i < count; i++)
                {
                    // Reads are added one at a time, so a count of 5 makes five AddRead calls per
                    // spell.
                    SpellProgress.AddRead(spell.Id);
                }

                // Both values are read after all the reads for this spell are added.
                Print(Loc.T("starlight_cmd_read_done", spell.DisplayName,
                    SpellProgress.Reads(spell.Id), SpellProgress.Rank(spell.Id)));
            }
        }

        public override List<string> CommandOptionList()
        {
            // Autocomplete offers "all" first, followed by every registered spell id.
            return new List<string> { "all" }.Concat(SpellRegistry.All.Select(s => s.Id)).ToList();
        }
    }

    // --- starlight_givetome ---
    private sealed class GiveTomeCommand : ConsoleCommand
    {
        public override string Name => "starlight_givetome";
        public override bool IsCheat => true;
        public override string Help => Loc.T("starlight_cmd_givetome_help");

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length == 0)
            {
                Print(Help);
                return;
            }

            // The count is the stack amount passed to AddItem for each spell and defaults to 1.
            int count = args.Length > 1 && int.TryParse(args[1], out int parsed) ? parsed : 1;
            List<SpellDefinition> targets = args[0] == "all"
                ? SpellRegistry.All.ToList()
                : new List<SpellDefinition> { SpellRegistry.Find(args[0]) };

            if (targets.Any(t => t == null))
            {
                Print(Loc.T("starlight_cmd_unknown_spell", args[0]));
                return;
            }

            foreach (SpellDefinition spell in targets)
            {
                // The tome prefab is found by name in ObjectDB. A spell whose tome is not found is
                // reported and skipped, and the other spells still get their tomes.
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(SpellTomes.PrefabName(spell));
                if (prefab == null)
                {
                    Print(Loc.T("starlight_cmd_givetome_missing", spell.DisplayName));
                    continue;
                }

                player.GetInventory().AddItem(prefab, count);
                Print(Loc.T("starlight_cmd_givetome_done", spell.DisplayName, count));
            }
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "all" }.Concat(SpellRegistry.All.Select(s => s.Id)).ToList();
        }
    }

    // --- starlight_lootroll ---
    private sealed class LootRollCommand : ConsoleCommand
    {
        public override string Name => "starlight_lootroll";
        public override bool IsCheat => true;
        public override string Help => Loc.T("starlight_cmd_lootroll_help");

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Print(Help);
                return;
            }

            // Trials default to 1000, and a parsed value is clamped to 1..100000, so "0" becomes 1
            // and "500000" becomes 100000.
            int trials = args.Length > 1 && int.TryParse(args[1], out int parsed) ? Mathf.Clamp(parsed, 1, 100000) : 1000;

            var tally = new Dictionary<string, int>();
            int killTier = 0;
            for (int i = 0; i < trials; i++)
            {
                // killTier is overwritten by every roll. It stays 0 when the creature has no tier
                // or loot has not been applied, and the check after the loop relies on that.
                GameObject tome = SpellLoot.RollCreatureDrop(args[0], out killTier);
                if (tome == null)
                {
                    continue;
                }

                // Results are grouped by the spell's display name, falling back to the prefab name
                // when SpellOf finds no spell.
                string label = SpellTomes.SpellOf(tome)?.DisplayName ?? tome.name;
                tally.TryGetValue(label, out int n);
                tally[label] = n + 1;
            }

            // A creature without a tier reports that it drops no tomes, instead of a zero result.
            if (killTier == 0)
            {
                Print(Loc.T("starlight_cmd_lootroll_none", args[0]));
                return;
            }

            int drops = tally.Values.Sum();

            // The rate is drops over trials as a percentage, so 20 drops in 1000 trials prints
            // 2.0.
            Print(Loc.T("starlight_cmd_lootroll_result", args[0], killTier, trials, drops,
                (100f * drops / trials).ToString("0.0")));
            foreach (KeyValuePair<string, int> entry in tally.OrderBy(x => x.Key))
            {
                Print("  " + entry.Key + ": " + entry.Value);
            }
        }
    }

    // --- starlight_unblock ---
    // 準備画面が開きっぱなしで入力が固定された時の復帰用（通常は準備画面を閉じれば解除される）
    private sealed class UnblockCommand : ConsoleCommand
    {
        public override string Name => "starlight_unblock";
        public override string Help => Loc.T("starlight_cmd_unblock_help");

        public override void Run(string[] args)
        {
            // The loadout panel is closed first, then the input blocks are released.
            LoadoutPanel.Close();

            // ブロックは重ね掛けできるので、想定量を超えて解除して確実に NoBlock にする
            for (int i = 0; i < 8; i++)
            {
                GUIManager.BlockInput(false);
            }

            Print(Loc.T("starlight_cmd_unblock_done"));
        }
    }

    // --- starlight_forget ---
    private sealed class ForgetCommand : ConsoleCommand
    {
        public override string Name => "starlight_forget";
        public override bool IsCheat => true;
        public override string Help => Loc.T("starlight_cmd_forget_help");

        public override void Run(string[] args)
        {
            // With no local player, nothing is reset or printed.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Any arguments are ignored.
            SpellProgress.ResetAll();
            Print(Loc.T("starlight_cmd_forget_done"));
        }
    }
}
