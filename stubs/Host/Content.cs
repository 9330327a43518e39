// Stand-in for the game's vanilla content, made in code: the prefabs the plug-in names (the fire
// staff and its projectile, icon items, creatures and chests of each loot tier, the trader,
// sounds, shaders, the summoned skeleton) and the ones the world start places.
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host
{
    internal static class Content
    {
        private static readonly Color Fire = new Color(1f, 0.45f, 0.1f, 1f);

        internal static void Load()
        {
            Shader.Create("Standard", ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
            Shader.Create("Sprites/Default", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
            Shader.Create("Custom/Particles/Gradient Mapped", ("_MainTex", ShaderPropertyType.Texture), ("_GradientTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
            Shader.Create("Legacy Shaders/Particles/Additive", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));

            foreach (string icon in new[] { "Feathers", "TrophyForestTroll", "ShieldWood", "Crystal", "Ooze", "TrophySkeleton", "Root", "Torch", "CapeFeather", "Resin", "Coins", "Amber", "BoneFragments" })
            {
                Item(icon);
            }
            foreach (string sfx in new[] { "sfx_staff_lightning_charge", "sfx_distant thunder", "sfx_blobLava_explosion", "sfx_fader_meteor_impact", "sfx_fireball_explode" })
            {
                Prefab(sfx).AddComponent<AudioSource>().spatialBlend = 1f;
            }
            MakeStaff();

            Creature("Player", Character.Faction.Players, 25f, null);
            Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, "Resin");
            Creature("Draugr", Character.Faction.Undead, 100f, "BoneFragments");
            Creature("Goblin", Character.Faction.PlainsMonsters, 175f, "Coins");
            Creature("Skeleton_Friendly", Character.Faction.Players, 40f, null);
            // Every chest tier gets the same table of coins and amber here, while the game's
            // chests from different dungeons carry different loot.
            foreach (string chest in new[] { "TreasureChest_forestcrypt", "TreasureChest_sunkencrypt", "TreasureChest_plains_stone" })
            {
                Container c = Prefab(chest).AddComponent<Container>();
                c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Find("Coins"), m_stackMin = 5, m_stackMax = 10, m_weight = 1f });
                c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Find("Amber"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            }
            // Haldor sells only a torch for 20 here, while the game's trader has a much longer
            // list of goods.
            Prefab("Haldor").AddComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = Find("Torch").GetComponent<ItemDrop>(), m_price = 20 });

            GameObject rock = Prefab("rock4_copper", "static_solid");
            rock.AddComponent<MineRock>();
            Box(rock, new Vector3(2f, 2f, 2f));
            GameObject wall = Prefab("stone_wall_4x2", "piece");
            wall.AddComponent<WearNTear>();
            Box(wall, new Vector3(4f, 2f, 0.5f));
        }

        internal static GameObject Find(string name) => PrefabManager.Cache.GetPrefab<GameObject>(name);

        private static GameObject Prefab(string name, string layer = "Default")
        {
            var go = new GameObject(name) { m_isPrefab = true, layer = LayerMask.NameToLayer(layer) };
            go.AddComponent<ZNetView>();
            PrefabManager.Cache.Add(go);
            ZNetScene.Prefabs[name] = go;
            return go;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static void Box(GameObject go, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y / 2f, 0f);
        }

        private static GameObject Item(string name)
        {
            GameObject go = Prefab(name, "item");
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        private static GameObject Creature(string name, Character.Faction faction, float health, string drop)
        {
            GameObject go = Prefab(name, "character");
            Box(go, new Vector3(0.8f, 1.8f, 0.8f));
            go.AddComponent<Rigidbody>();
            Character c;
            if (name == "Player")
            {
                var player = go.AddComponent<Player>();
                player.m_eye = Child(go, "EyePos").transform;
                player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
                player.m_body = go.GetComponent<Rigidbody>();
                c = player;
            }
            else
            {
                c = go.AddComponent<Character>();
                go.AddComponent<MonsterAI>();
            }
            c.m_name = name;
            c.m_faction = faction;
            c.m_health = health;
            if (drop != null) go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(drop), m_chance = 1f });
            return go;
        }

        private static Gradient FireGradient()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f), new GradientColorKey(new Color(0.9f, 0.2f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        private static GameObject Effect(string name)
        {
            GameObject go = Prefab(name);
            GameObject particles = Child(go, "particles");
            ParticleSystem ps = particles.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Fire);
            var mat = new Material(Shader.Find("Custom/Particles/Gradient Mapped")) { name = name + "_mat" };
            mat.SetColor("_Color", Fire);
            particles.AddComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            Light light = Child(go, "light").AddComponent<Light>();
            light.color = Fire;
            light.range = 6f;
            return go;
        }

        private static EffectList Effects(params GameObject[] prefabs) =>
            new EffectList { m_effectPrefabs = Array.ConvertAll(prefabs, p => new EffectList.EffectData { m_prefab = p }) };

        /// <summary>The fire staff: its attack fires a projectile with particles, a light, a trail and a core.</summary>
        private static void MakeStaff()
        {
            GameObject projectile = Effect("staff_fireball_projectile");
            Projectile p = projectile.AddComponent<Projectile>();
            ParticleSystem ps = projectile.GetComponentInChildren<ParticleSystem>();
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(FireGradient());
            ParticleSystem.TrailModule trails = ps.trails;
            trails.enabled = true;
            trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(Fire, new Color(0.6f, 0.1f, 0f));
            Child(projectile, "trail").AddComponent<TrailRenderer>().colorGradient = FireGradient();
            GameObject core = Child(projectile, "core");
            core.transform.localScale = Vector3.one * 0.3f;
            var coreMat = new Material(Shader.Find("Standard")) { name = "fireball_core" };
            coreMat.SetColor("_Color", Fire);
            coreMat.SetColor("_EmissionColor", new Color(0.8f, 0.3f, 0.05f));
            core.AddComponent<MeshRenderer>().sharedMaterial = coreMat;

            GameObject aoe = Effect("staff_fireball_aoe");
            aoe.AddComponent<Aoe>();
            aoe.AddComponent<BoxCollider>().isTrigger = true;
            p.m_spawnOnHit = aoe;
            p.m_hitEffects = Effects(Effect("fx_fireball_staff_explosion"), Find("sfx_fireball_explode"));

            ItemDrop staff = Item("StaffFireball").GetComponent<ItemDrop>();
            staff.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            staff.m_itemData.m_shared.m_attack = new Attack
            {
                m_attackProjectile = projectile,
                m_projectileVel = 25f,
                m_startEffect = Effects(Effect("fx_StaffFireball_cast")),
            };
        }
    }
}
