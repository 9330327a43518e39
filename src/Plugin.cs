/*
 * Sets up the mod once at load and then drives spell input every frame. Awake loads localization
 * and tome data from the plugin's folder before any Config.Bind call that takes a Loc.Cfg
 * description. It then binds config, registers the spell packs and helpers, sets the default
 * loadout, queues asset setup until vanilla prefabs exist, and applies every Harmony patch in the
 * assembly. Update does nothing but close the panel until a live local player exists, then sends
 * keys either to the loadout panel or to the spell slots. A Harmony postfix adds the configured
 * base eitr to the player's food totals.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using StarlightMagic.Framework;
using StarlightMagic.Pack;
using UnityEngine;

namespace StarlightMagic
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "starlightmagic";
        public const string Name = "StarlightMagic";
        public const string Version = "1.1.2";

        /// <summary>
        /// Set in Awake. Log and Warn dereference it, so they must not run before Awake.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Read by BaseEitrPatch on every GetTotalFoodValue call, so a changed value applies
        /// without a restart.
        /// </summary>
        internal static ConfigEntry<float> BaseEitr;
        internal static ConfigEntry<Color> StarColor;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;

            var dir = Path.GetDirectoryName(Info.Location);
            Loc.Load(dir);
            SpellTomes.Init(dir);

            BaseEitr  = Config.Bind("General", "BaseEitr", 30f,
                Loc.Cfg("starlight_cfg_base_eitr"));
            StarColor = Config.Bind("General", "StarColor", new Color(0.55f, 0.75f, 1.0f, 1f),
                Loc.Cfg("starlight_cfg_star_color"));

            StarlightPack.Register(Config);
            StatusPack.Register(Config);
            SummonPack.Register(Config);
            TravelPack.Register(Config);
            SpellProgress.Bind(Config);
            SpellGrowthTable.Bind(Config);
            SpellVfx.Bind(Config);
            SpellLoot.Bind(Config);
            SpellTrader.Bind(Config);
            SpellCommands.Register();
            SpellSlots.Bind(Config, new[] { KeyCode.H, KeyCode.J, KeyCode.K, KeyCode.L }, KeyCode.U);
            SpellTomes.RegisterTexts();

            SpellLoadout.SetDefaults(
                "starlight.bolt",
                "starlight.haste",
                "starlight.might",
                "starlight.ioncannon");

            // Multicast handlers run in subscription order, so the four packs set up their assets
            // before RegisterTomes runs.
            PrefabManager.OnVanillaPrefabsAvailable += StarlightPack.SetupAssets;
            PrefabManager.OnVanillaPrefabsAvailable += StatusPack.SetupAssets;
            PrefabManager.OnVanillaPrefabsAvailable += SummonPack.SetupAssets;
            PrefabManager.OnVanillaPrefabsAvailable += TravelPack.SetupAssets;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterTomes;

            _harmony = new Harmony(Guid);
            _harmony.PatchAll();

            // Runs after every Bind above, so entries the packs bound count as known, and only
            // entries no code claimed are dropped before the file is saved.
            CleanupConfig();

            Logger.LogInfo($"{Name} {Version} loaded ({SpellRegistry.All.Count} spells)");
        }

        private void CleanupConfig()
        {
            // OrphanedEntries is non-public and is reached through reflection. If the property is
            // absent, prop is null and only Save runs.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

            var orphaned = prop?.GetValue(Config) as System.Collections.IDictionary;
            if (orphaned != null && orphaned.Count > 0)
            {
                Logger.LogInfo($"Removed {orphaned.Count} unused config entries");
                orphaned.Clear();
            }
            Config.Save();
        }

        private static void RegisterTomes()
        {
            // Unsubscribes itself, so tomes, loot and trader entries are applied once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterTomes;
            SpellTomes.Register();
            SpellLoot.Apply();
            SpellTrader.Apply();
        }

        private void Update()
        {
            // ポータル遷移後など Player が差し替わったら、UI が消えたオブジェクトを掴んで落ちる
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                LoadoutPanel.Close();
                return;
            }

            SpellProgress.EnsureLoaded(p);
            SpellLoadout.EnsureLoaded(p);
            // Runs every frame before the panel check, whether the panel is open or not.
            LoadoutPanel.ReleaseStuckInput();

            // パネル表示中はメニューキーか Esc で閉じる
            if (LoadoutPanel.IsOpen)
            {
                if (SpellSlots.MenuKeyDown() || Input.GetKeyDown(KeyCode.Escape))
                    LoadoutPanel.Close();
                // Returning here keeps slot keys from casting while the panel is open.
                return;
            }
            // Checked before the menu key, so the panel cannot open while chat, the console, the
            // inventory or a similar UI is up.
            if (!CanUseInput()) return;

            if (SpellSlots.MenuKeyDown())
            {
                LoadoutPanel.Open();
                return;
            }

            SpellSlots.Update(p);
        }

        // 文字入力中や UI 表示中は発動を止める
        private static bool CanUseInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            return true;
        }

        internal static void Log(string msg) => Instance.Logger.LogInfo(msg);
        internal static void Warn(string msg) => Instance.Logger.LogWarning(msg);
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class BaseEitrPatch
    {
        /// <summary>
        /// Postfix on the out parameter eitr after vanilla has summed food. For example, 20 food
        /// eitr plus the default 30 gives 50.
        /// </summary>
        private static void Postfix(ref float eitr) =>
            eitr += Plugin.BaseEitr.Value;
    }
}
