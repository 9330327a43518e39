// Stand-in for Jotunn: the prefab cache and cloning, status effects and items handed to the
// game's ObjectDB, console commands, and the GUI manager's input block and buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomStatusEffect
    {
        /// <summary>
        /// The fixReference argument is ignored; Jotunn uses it to resolve mock references in the
        /// effect once it is added.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
        public StatusEffect StatusEffect { get; }
    }

    public sealed class CustomItem
    {
        /// <summary>Clones the base item's prefab under a new name and applies the config to its shared data.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject source = Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop.ItemData.SharedData shared = ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            shared.m_icons = itemConfig.Icons ?? shared.m_icons;
        }

        public GameObject ItemPrefab { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host side: the game's prefabs are loaded.</summary>
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = (GameObject)Engine.Clone(baseObject, true, null, null);
            clone.name = name;
            Cache.Add(clone);
            return clone;
        }

        /// <summary>Registers a networked prefab with the game's scene.</summary>
        public void AddPrefab(GameObject prefab)
        {
            Cache.Add(prefab);
            ZNetScene.Prefabs[prefab.name] = prefab;
        }

        public static class Cache
        {
            private static readonly Dictionary<string, UnityEngine.Object> Prefabs = new Dictionary<string, UnityEngine.Object>();

            internal static void Add(UnityEngine.Object prefab) => Prefabs[prefab.name] = prefab;

            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                name != null && Prefabs.TryGetValue(name, out UnityEngine.Object o) && o is T t && t != null ? t : null;

            public static Dictionary<string, UnityEngine.Object> GetPrefabs(Type type) =>
                Prefabs.Where(p => type.IsInstanceOfType(p.Value) && p.Value != null).ToDictionary(p => p.Key, p => p.Value);
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// The effect goes into ObjectDB at once and true is always returned, with no duplicate
        /// check, while Jotunn refuses a duplicate and returns false.
        /// </summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }

        /// <summary>
        /// Items likewise go into ObjectDB and ZNetScene at once, and true is always returned.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.Prefabs[customItem.ItemPrefab.name] = customItem.ItemPrefab;
            return true;
        }
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        internal readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

        /// <summary>
        /// A command with an existing name replaces the old one here; Jotunn rejects a name already
        /// registered.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd) => Commands[cmd.Name] = cmd;
    }

    public sealed class GUIManager
    {
        private static int _blocks;

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Front canvas that mod panels are parented to.</summary>
        public static GameObject CustomGUIFront { get; internal set; }

        internal static bool InputBlocked => _blocks > 0;

        /// <summary>Blocks stack: each true needs its own false.</summary>
        public static void BlockInput(bool block) => _blocks = Math.Max(0, _blocks + (block ? 1 : -1));

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// Anchors, size and draggable are ignored and no wood image is added, whereas Jotunn
        /// builds a sized, styled panel; CreateText and CreateButton below also drop their styling
        /// and size arguments.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = new GameObject("Woodpanel");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(position.x, position.y, 0f);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(position.x, position.y, 0f);
            go.AddComponent<Text>().text = text;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = new GameObject("Button");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(position.x, position.y, 0f);
            go.AddComponent<Button>();
            var label = new GameObject("Text");
            label.transform.SetParent(go.transform, false);
            label.AddComponent<Text>().text = text;
            return go;
        }
    }
}
