// Stand-in for the game's start and a player's hands and eyes: loads the content and the plug-in,
// raises OnVanillaPrefabsAvailable, starts the Game, builds a small world, and then runs frames,
// presses keys, aims the camera, clicks buttons, types console lines and prints the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>Everything the game shows or logs, printed as it happens and kept for tests.</summary>
    public static class Output
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        public static void Print(string line)
        {
            Lines.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }
    }

    public static class World
    {
        /// <summary>
        /// Every frame advances exactly 0.05 s here, while Unity's frame time varies with the real
        /// frame rate.
        /// </summary>
        public const float FrameTime = 0.05f;
        private static bool _started;

        /// <summary>Starts the world once: content, plug-in, vanilla prefabs event, Game, then the scene.</summary>
        public static void Start(string pluginAssembly = "StarlightMagic")
        {
            if (_started) return;
            _started = true;
            Engine.Error = line => Output.Print("[Error] " + line);

            var main = new GameObject("_GameMain");
            ObjectDB.instance = main.AddComponent<ObjectDB>();
            ZNetScene.instance = main.AddComponent<ZNetScene>();
            MessageHud.instance = main.AddComponent<MessageHud>();
            Hud.instance = main.AddComponent<Hud>();
            global::Console.instance = main.AddComponent<global::Console>();
            Chat.instance = main.AddComponent<Chat>();
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");
            Content.Load();

            Chainloader.LoadPlugins(Assembly.Load(pluginAssembly));
            PrefabManager.RaiseVanillaPrefabsAvailable();
            new GameObject("Game").AddComponent<Game>();
            Frame();

            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(400f, 1f, 400f);
            box.center = new Vector3(0f, -0.5f, 0f);
            GameCamera.instance = new GameObject("GameCamera").AddComponent<GameCamera>();
            SpawnPlayer(new Dictionary<string, string>());
            Spawn("Greydwarf", new Vector3(0f, 0f, 8f));
            Spawn("Draugr", new Vector3(-3f, 0f, 10f));
            Spawn("Goblin", new Vector3(3f, 0f, 10f));
            Spawn("rock4_copper", new Vector3(8f, 0f, 4f));
            Spawn("stone_wall_4x2", new Vector3(0f, 0f, 25f));
            Spawn("Haldor", new Vector3(-6f, 0f, -15f));
            Spawn("TreasureChest_forestcrypt", new Vector3(2f, 0f, -15f));
            Spawn("TreasureChest_sunkencrypt", new Vector3(4f, 0f, -15f));
            Spawn("TreasureChest_plains_stone", new Vector3(6f, 0f, -15f));
            Frame();
        }

        public static GameObject Spawn(string prefab, Vector3 position) =>
            UnityEngine.Object.Instantiate(Content.Find(prefab), position, Quaternion.identity);

        /// <summary>A player object loaded with the given save data replaces the local one, at the start, facing the world.</summary>
        public static Player SpawnPlayer(Dictionary<string, string> customData)
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player player = Spawn("Player", Vector3.zero).GetComponent<Player>();
            player.m_customData = new Dictionary<string, string>(customData);
            Player.m_localPlayer = player;
            GameCamera.instance.transform.position = player.m_eye.position;
            GameCamera.instance.transform.rotation = Quaternion.identity;
            return player;
        }

        public static void Frame() => Engine.Step(FrameTime);

        public static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Frame();
        }

        /// <summary>The key is down for one frame.</summary>
        public static void Press(KeyCode key)
        {
            Input.Pressed.Add(key);
            Frame();
        }

        public static void Aim(Vector3 target)
        {
            Transform cam = GameCamera.instance.transform;
            if (Player.m_localPlayer != null) cam.position = Player.m_localPlayer.m_eye.position;
            cam.rotation = Quaternion.LookRotation(target - cam.position);
        }

        public static void Type(string line)
        {
            global::Console.instance.TryRunCommand(line);
            Frame();
        }

        public static bool Click(string text)
        {
            Button button = VisibleButtons().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == text);
            if (button == null)
            {
                Output.Print($"No visible button \"{text}\"");
                return false;
            }
            button.onClick.Invoke();
            Frame();
            return true;
        }

        public static IEnumerable<Button> VisibleButtons() =>
            Engine.Objects.Where(go => go.InScene && go.activeInHierarchy).SelectMany(go => go.GetComponents<Button>()).ToList();

        /// <summary>Runs one line of the start's input.</summary>
        public static void Act(string line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "":
                    return;
                case "press" when Enum.TryParse(rest, true, out KeyCode key):
                    Press(key);
                    return;
                case "wait" when float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s):
                    Wait(s);
                    return;
                case "aim":
                    float[] v = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    Aim(new Vector3(v[0], v[1], v[2]));
                    return;
                case "click":
                    Click(rest);
                    return;
                case "screen":
                    Output.Print(Screen());
                    return;
                default:
                    Type(line.Trim());
                    return;
            }
        }

        private static string Localize(string text) => Localization.instance.Localize(text);

        /// <summary>What a player would see: own bars and effects, the characters, the inventory, visible objects and the open panel.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder("== screen ==\n");
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                sb.AppendLine($"You at {p.transform.position}: health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}");
                foreach (StatusEffect se in p.GetSEMan().GetStatusEffects()) sb.AppendLine("  effect " + Describe(se));
                sb.AppendLine("Inventory: " + string.Join(", ", p.GetInventory().GetAllItems().Select(i => $"[{i.m_gridPos.x + 1}] {Localize(i.m_shared.m_name)} x{i.m_stack}")));
            }
            sb.AppendLine("Characters:");
            foreach (Character c in Character.GetAllCharacters().Where(c => c != p))
            {
                sb.AppendLine($"  {Localize(c.m_name)}{(c.IsTamed() ? " (tamed)" : "")} at {c.transform.position}: health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#}");
                foreach (StatusEffect se in c.GetSEMan().GetStatusEffects()) sb.AppendLine("    effect " + Describe(se));
            }
            IEnumerable<GameObject> placed = Engine.Objects.Where(g => g.InScene && g.transform.parent == null).ToList();
            sb.AppendLine("Items on the ground:");
            foreach (ItemDrop item in placed.Select(g => g.GetComponent<ItemDrop>()).Where(i => i != null))
            {
                sb.AppendLine($"  {Localize(item.m_itemData.m_shared.m_name)} x{item.m_itemData.m_stack} at {item.transform.position}");
            }
            foreach (Container chest in placed.Select(g => g.GetComponent<Container>()).Where(c => c != null))
            {
                sb.AppendLine($"Chest {Utils.GetPrefabName(chest.gameObject)} at {chest.transform.position}: " +
                    string.Join(", ", chest.GetInventory().GetAllItems().Select(i => $"{Localize(i.m_shared.m_name)} x{i.m_stack}")));
            }
            foreach (Trader trader in placed.Select(g => g.GetComponent<Trader>()).Where(t => t != null))
            {
                sb.AppendLine($"Trader {Utils.GetPrefabName(trader.gameObject)} at {trader.transform.position} sells: " +
                    string.Join(", ", trader.m_items.Select(t => $"{Localize(t.m_prefab.m_itemData.m_shared.m_name)} x{t.m_stack} for {t.m_price}")));
            }
            sb.AppendLine("Visible:");
            foreach (GameObject go in Engine.Objects.Where(g => g.InScene && g.activeInHierarchy))
            {
                List<string> what = go.m_components.Select(c => c switch
                {
                    Light l => $"light {l.color} range {l.range:0.##}",
                    ParticleSystem ps => $"particles {Describe(ps.main.startColor)}",
                    Renderer r when r.enabled && r.sharedMaterial != null => $"{r.GetType().Name} {Describe(r.sharedMaterial)}",
                    _ => null,
                }).Where(w => w != null).ToList();
                if (what.Count > 0) sb.AppendLine($"  {Path(go.transform)} at {go.transform.position} size {go.transform.lossyScale}: {string.Join("; ", what)}");
            }
            List<Text> texts = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().ToList();
            if (texts.Count > 0) sb.AppendLine("Panel: " + string.Join(" | ", texts.Select(t => t.GetComponentInParent<Button>() != null ? $"[{t.text}]" : t.text)));
            return sb.ToString().TrimEnd();
        }

        private static string Describe(Material m) =>
            $"shader {m.shader.name}" + string.Concat(Enumerable.Range(0, m.shader.GetPropertyCount())
                .Where(i => m.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                .Select(i => $" {m.shader.GetPropertyName(i)} {m.GetColor(m.shader.GetPropertyName(i))}"));

        private static string Path(Transform t) => t.parent == null ? t.gameObject.name : Path(t.parent) + "/" + t.gameObject.name;

        private static string Describe(ParticleSystem.MinMaxGradient g) =>
            g.mode == ParticleSystemGradientMode.Color ? g.color.ToString() : g.mode == ParticleSystemGradientMode.TwoColors ? $"{g.colorMin}..{g.colorMax}" : g.mode.ToString();

        private static string Describe(StatusEffect se)
        {
            var values = new List<string>();
            if (se is SE_Stats s)
            {
                if (s.m_speedModifier != 0f) values.Add($"speed {s.m_speedModifier:+0.##;-0.##}");
                if (s.m_damageModifier != 1f) values.Add($"damage x{s.m_damageModifier:0.##}");
                if (s.m_modifyAttackSkill != Skills.SkillType.None) values.Add($"skill {s.m_modifyAttackSkill}");
                if (s.m_mods.Count > 0) values.Add(string.Join(" ", s.m_mods.Select(m => $"{m.m_type}:{m.m_modifier}")));
                if (s.m_maxMaxFallSpeed != 0f) values.Add($"max fall speed {s.m_maxMaxFallSpeed:0.##}");
                if (s.m_fallDamageModifier != 0f) values.Add($"fall damage {s.m_fallDamageModifier:+0.##;-0.##}");
            }
            foreach (FieldInfo f in se.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(f => f.DeclaringType != typeof(SE_Stats)))
            {
                values.Add($"{f.Name} {f.GetValue(se)}");
            }
            return $"{Localize(se.m_name)}: {se.GetRemaningTime():0.#}s left" + (values.Count > 0 ? ", " + string.Join(", ", values) : "");
        }
    }
}
