/*
 * Registers four utility spells and implements their cast handlers. Each spell has config entries
 * for its own settings plus EitrCost and Cooldown. SetupAssets runs once vanilla prefabs are
 * available and builds and registers the two SE_Stats effects that the light and feather spells
 * apply; until then those casts return false without spending. Where a handler has preconditions,
 * it checks them before cast.TrySpend, so a refused cast costs nothing, and durations, the blink
 * range and the sight radius scale by cast.Extent. Blink and Sight query physics with one cached
 * layer mask: Blink through a ray, sphere and capsule search, and Sight through an overlap sphere
 * matched against configured name keywords.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// TRAVEL と UTILITY の呪文。4種。
    /// ・星の灯(Starlight Lantern): 暗闇を照らす持続光
    /// ・星の羽(Star Feather): 一定時間、落下を和らげ、落下ダメージを受けない
    /// ・星の瞬き(Starlight Blink): 目の前へ瞬間移動する
    /// ・星の観測(Star Sight): 周囲の敵と鉱脈に印を付ける
    /// </summary>
    internal static class TravelPack
    {
        /// <summary>習得・呪文タブのID</summary>
        internal const string LightId = "travel.light";
        internal const string FeatherId = "travel.feather";
        internal const string BlinkId = "travel.blink";
        internal const string SightId = "travel.sight";

        private static ConfigEntry<float> _lightDuration;
        private static ConfigEntry<float> _lightRange;
        private static ConfigEntry<float> _featherDuration;
        private static ConfigEntry<float> _blinkRange;
        private static ConfigEntry<float> _sightRadius;
        private static ConfigEntry<float> _sightDuration;
        private static ConfigEntry<string> _sightTargets;

        /// <summary>
        /// Shared effect assets, created once; each cast rewrites their m_ttl before applying them.
        /// </summary>
        private static SE_Stats _lantern;
        private static SE_Stats _feather;

        // ---------- 衝突判定に使うレイヤ ----------

        private static int _mask;

        private static int Mask()
        {
            // Zero means the mask is not built yet, so it is computed on first use and reused
            // after that.
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                    "vehicle");
            return _mask;
        }

        // -------------------------------------------------------- 登録

        /// <summary>呪文4種の登録</summary>
        internal static void Register(ConfigFile config)
        {
            _lightDuration = config.Bind("Light", "Duration", 300f, Loc.Cfg("starlight_cfg_duration"));
            _lightRange = config.Bind("Light", "LightRange", 18f, Loc.Cfg("starlight_cfg_light_range"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = LightId,
                NameKey = "travel_spell_light",
                LoreKey = "travel_lore_light",
                School = SpellSchool.Utility,
                Growth = SpellGrowth.Buff,
                Tier = 1,
                Vfx = SpellVfxKind.Ring,
                VfxColor = new Color(1f, 0.92f, 0.7f),
                EitrCost = Cost(config, "Light", 10f),
                Cooldown = Cooldown(config, "Light", 1f),
                OnCast = CastLight
            });

            _featherDuration = config.Bind("Feather", "Duration", 60f, Loc.Cfg("starlight_cfg_duration"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = FeatherId,
                NameKey = "travel_spell_feather",
                LoreKey = "travel_lore_feather",
                School = SpellSchool.Utility,
                Growth = SpellGrowth.Buff,
                Tier = 1,
                Vfx = SpellVfxKind.Ring,
                VfxColor = new Color(0.85f, 0.95f, 1f),
                EitrCost = Cost(config, "Feather", 10f),
                Cooldown = Cooldown(config, "Feather", 1f),
                OnCast = CastFeather
            });

            _blinkRange = config.Bind("Blink", "Range", 20f, Loc.Cfg("starlight_cfg_range"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = BlinkId,
                NameKey = "travel_spell_blink",
                LoreKey = "travel_lore_blink",
                School = SpellSchool.Utility,
                Growth = SpellGrowth.Buff,
                Tier = 2,
                EitrCost = Cost(config, "Blink", 20f),
                Cooldown = Cooldown(config, "Blink", 4f),
                OnCast = CastBlink
            });

            _sightRadius = config.Bind("Sight", "Radius", 40f, Loc.Cfg("starlight_cfg_radius"));
            _sightDuration = config.Bind("Sight", "Duration", 10f, Loc.Cfg("starlight_cfg_duration"));
            // Comma-separated name fragments. Keywords trims and lowercases them, and an empty
            // list skips the deposit scan.
            _sightTargets = config.Bind("Sight", "Deposits", "copper, tin, silver, mudpile, obsidian, flametal, meteorite",
                Loc.Cfg("starlight_cfg_sight_targets"));
            SpellRegistry.Register(new SpellDefinition
            {
                Id = SightId,
                NameKey = "travel_spell_sight",
                LoreKey = "travel_lore_sight",
                School = SpellSchool.Utility,
                Growth = SpellGrowth.Buff,
                Tier = 3,
                Vfx = SpellVfxKind.Ring,
                VfxColor = new Color(0.75f, 0.6f, 1f),
                EitrCost = Cost(config, "Sight", 25f),
                Cooldown = Cooldown(config, "Sight", 20f),
                OnCast = CastSight
            });
        }

        private static ConfigEntry<float> Cost(ConfigFile config, string section, float value) =>
            config.Bind(section, "EitrCost", value, Loc.Cfg("starlight_cfg_eitr_cost"));

        private static ConfigEntry<float> Cooldown(ConfigFile config, string section, float value) =>
            config.Bind(section, "Cooldown", value, Loc.Cfg("starlight_cfg_cooldown"));

        /// <summary>星の灯と星の羽の状態効果を作って登録する</summary>
        internal static void SetupAssets()
        {
            // Unsubscribes itself so the effects are built and registered only once.
            PrefabManager.OnVanillaPrefabsAvailable -= SetupAssets;

            // アイコンは既存アイテムから取る。存在しない材料を候補にすると空欄になるので順に試す
            _lantern = Buff("SE_StarLantern", "light", "Torch");
            _feather = Buff("SE_StarFeather", "feather", "CapeFeather", "Feathers");
            // Only the feather effect gets stat changes set here.
            _feather.m_maxMaxFallSpeed = 5f;     // この速さ以上には落ちない
            _feather.m_fallDamageModifier = -1f; // 落下ダメージを受けない

        }

        private static SE_Stats Buff(string id, string key, params string[] iconItems)
        {
            // Builds an SE_Stats whose name and tooltip are localization tokens made from key,
            // e.g. key "light" gives $travel_se_light and $travel_se_light_tooltip.
            var e = ScriptableObject.CreateInstance<SE_Stats>();
            e.name = id;
            e.m_name = "$travel_se_" + key;
            e.m_tooltip = "$travel_se_" + key + "_tooltip";
            // The first candidate that has an ItemDrop supplies the icon. If none does, the effect
            // keeps no icon and a warning lists the candidates.
            foreach (var item in iconItems)
            {
                var drop = PrefabManager.Cache.GetPrefab<GameObject>(item)?.GetComponent<ItemDrop>();
                if (drop == null) continue;
                e.m_icon = drop.m_itemData.GetIcon();
                break;
            }
            if (e.m_icon == null)
                Plugin.Warn(id + " のアイコンが見つからない（候補: " + string.Join(", ", iconItems) + "）");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(e, false));
            return e;
        }

        // ---------- 詠唱 ----------

        private static bool CastLight(Player player, SpellCast cast)
        {
            // The null check comes first, so nothing is spent before SetupAssets has run.
            if (_lantern == null || !cast.TrySpend()) return false;
            // Overwriting the shared asset's lifetime before adding it gives this cast its own
            // length, e.g. 300s at Extent 2 gives 600s.
            _lantern.m_ttl = _lightDuration.Value * cast.Extent;
            player.GetSEMan().AddStatusEffect(_lantern, true);
            // The light holder is made only once per player; later casts only re-add the effect.
            if (player.GetComponentInChildren<StarLantern>() == null)
            {
                var holder = new GameObject("StarlightLantern");
                holder.transform.SetParent(player.transform, false);
                holder.AddComponent<StarLantern>().Setup(player, _lantern, _lightRange.Value);
            }
            return true;
        }

        private static bool CastFeather(Player player, SpellCast cast)
        {
            if (_feather == null || !cast.TrySpend()) return false;
            _feather.m_ttl = _featherDuration.Value * cast.Extent;
            player.GetSEMan().AddStatusEffect(_feather, true);
            return true;
        }

        /// <summary>
        /// 星の瞬き(Starlight Blink)。見ている方向へ瞬間移動する。
        /// </summary>
        private static bool CastBlink(Player player, SpellCast cast)
        {
            // 乗り物・転送中・回避中は使えない
            if (player.IsAttached() || player.IsTeleporting() || player.InDodge())
            {
                cast.Fail(Loc.T("travel_msg_blink_busy"));
                return false;
            }

            // Range is scaled by Extent, e.g. 20 at Extent 1.5 allows 30. TrySpend comes after the
            // search, so a blocked blink costs nothing.
            if (!TryFindBlinkDestination(player, _blinkRange.Value * cast.Extent, out var dest))
            {
                cast.Fail(Loc.T("travel_msg_blink_blocked"));
                return false;
            }

            if (!cast.TrySpend()) return false;

            var before = player.transform.position;
            // Bursts appear at both the departure and the arrival point, 1 unit above each.
            IonCannon.SpawnBurst(before + Vector3.up * 1f, 0.35f);

            // 速度をためない — 着いた先で弾かれないように
            player.m_body.velocity = Vector3.zero;
            // Rigidbody も動かす。transform だけだと物理ステップで元の位置に戻される
            player.m_body.position = dest;
            player.transform.position = dest;
            // The recorded airborne height is reset to the landing height so the height before the
            // blink does not carry over.
            player.m_maxAirAltitude = dest.y;

            IonCannon.SpawnBurst(dest + Vector3.up * 1f, 0.35f);
            return true;
        }

        /// <summary>
        /// 今見ている方向へ、届く範囲でいちばん遠い立てる地点。
        /// 壁の手前まで・その下の床・体が収まる隙間を、この順に見る。
        /// </summary>
        private static bool TryFindBlinkDestination(Player player, float range, out Vector3 dest)
        {
            // dest stays zero on every failure path.
            dest = Vector3.zero;

            var camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (camera == null) return false;

            // 見ている先の「地点」。何も無いところを見ていたら、その方向の遠くを地点と見る
            var aimed = camera.position + camera.forward * (range + 10f);
            // The probe reaches 10 units past the range, so aiming slightly beyond still yields a
            // point in that direction. The distance is clamped to the range below.
            if (Physics.Raycast(camera.position, camera.forward, out var seen, range + 10f, Mask(),
                    QueryTriggerInteraction.Ignore))
                aimed = seen.point;

            // 間を遮るものが無いかを見る
            var feet = player.transform.position + Vector3.up * 1f;
            // Distance is measured from a point 1 unit above the player's origin, not from the
            // camera.
            var toward = aimed - feet;
            // Example: an aimed point 35 away with range 20 gives 20, and one 8 away gives 8.
            var dist = Mathf.Min(toward.magnitude, range);
            if (dist < 0.01f) return false;
            toward /= toward.magnitude;

            // A sphere of radius 0.4 sweeps the path, and on a hit the stop point backs off 0.3
            // from the contact, e.g. a wall at 6 gives 5.7.
            if (Physics.SphereCast(feet, 0.4f, toward, out var wall, dist, Mask(), QueryTriggerInteraction.Ignore))
                dist = wall.distance - 0.3f;
            if (dist < 1.5f) return false; // 目の前が壁。瞬いてもくっつくだけで得がない

            // This is where the floor search starts: the ray begins 0.5 above this point and
            // reaches 60 down. With no floor, the point drops 1 unit, undoing the feet offset.
            var ahead = feet + toward * dist;

            // その先の「床」
            if (Physics.Raycast(ahead + Vector3.up * 0.5f, Vector3.down, out var floor, 60f, Mask(),
                    QueryTriggerInteraction.Ignore))
                ahead = floor.point;
            else
                ahead -= Vector3.up * 1f;

            // 体が収まる高さを、少しずつ上げながら探す
            for (int pass = 0; pass < 3; pass++)
            {
                // Three tries lift the spot by 0.05, 0.55 and 1.05.
                var spot = ahead + Vector3.up * (0.05f + pass * 0.5f);
                // The capsule's end spheres are centered 0.5 and 1.5 above the spot with radius
                // 0.35, so the check covers 0.15 to 1.85 above it.
                if (!Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.5f, 0.35f, Mask(),
                        QueryTriggerInteraction.Ignore))
                {
                    dest = spot;
                    return true;
                }
            }

            return false;
        }

        // ---------- 観測(Star Sight) ----------

        /// <summary>星の観測 — 周囲の敵と鉱脈に印を付ける</summary>
        private static bool CastSight(Player player, SpellCast cast)
        {
            // Eitr is spent before any search, so a cast that finds nothing still costs its price.
            if (!cast.TrySpend()) return false;

            var center = player.transform.position;
            // Radius and mark duration both scale with Extent, e.g. 40 at Extent 1.25 gives 50.
            float radius = _sightRadius.Value * cast.Extent;
            float duration = _sightDuration.Value * cast.Extent;

            // 敵には付いて回る印
            int enemies = SpellArea.ForEachEnemy(player, center, radius, e =>
                StarMarker.Attach(e.transform, e.GetHeight() + 0.6f, new Color(1f, 0.45f, 0.4f), duration, 3f));

            // 鉱脈には置いた場所の印
            int deposits = 0;
            var keywords = Keywords();
            if (keywords.Count > 0)
            {
                // Several colliders can belong to one object. Its root, the ZNetView owner or else
                // the transform root, is matched and marked only once.
                var seen = new HashSet<GameObject>();
                foreach (var col in Physics.OverlapSphere(center, radius, Mask(), QueryTriggerInteraction.Ignore))
                {
                    var netView = col.GetComponentInParent<ZNetView>();
                    var root = netView != null ? netView.gameObject : col.transform.root.gameObject;
                    if (!seen.Add(root) || !IsDeposit(root.name, keywords)) continue;

                    StarMarker.Place(root.transform.position, new Color(1f, 0.85f, 0.4f), duration, 20f);
                    // Deposit marks stop at 60, and the reported count stops with them.
                    if (++deposits >= 60) break; // 上限
                }
            }

            // The message reports how many enemies and deposits were marked.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("travel_msg_sight", enemies, deposits), 0, null);
            return true;
        }

        private static List<string> Keywords()
        {
            var list = new List<string>();
            // Example: "Copper, , TIN" yields copper and tin, and the blank entry is dropped.
            foreach (var part in _sightTargets.Value.Split(','))
            {
                var word = part.Trim().ToLowerInvariant();
                if (word.Length > 0) list.Add(word);
            }

            return list;
        }

        private static bool IsDeposit(string name, List<string> keywords)
        {
            // Case-insensitive substring match, e.g. an object named "CopperVein" becomes
            // "coppervein" and matches copper.
            var lower = name.ToLowerInvariant();
            foreach (var key in keywords)
                if (lower.Contains(key)) return true;
            return false;
        }
    }
}
