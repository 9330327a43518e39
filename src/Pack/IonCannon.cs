/*
 * The spell aims with a camera raycast, spends its cost, shows a beam on every client within
 * range, and deals area damage on the caster's client only. Cast starts two coroutines. Fire (run
 * through Play, either locally or from the network handler) draws a growing beam, places
 * explosions and fades the beam out. DealDamage waits the same charge time, then hits everything
 * in the sphere. The static _busy flag blocks new casts until damage plus the fade time has
 * passed. SetupAssets and IonSounds.Setup fill the burst and sound lists beforehand; while those
 * lists are empty, explosions and sounds produce nothing.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using StarlightMagic.Framework;
using UnityEngine;

namespace StarlightMagic.Pack;

/// <summary>
/// イオンカノン。狙った場所に光の柱を立て、ダメージを与え爆発を起こす。
///
/// 光の柱と地面の輪はスクリプトで描く。爆発は矢の当たりエフェクトのコピーを
/// 数か所に置いて行う。
/// </summary>
internal static class IonCannon
{
    /// <summary>
    /// The beam cylinders are centred at half this height, so they rise from the hit point up to
    /// this height.
    /// </summary>
    private const float BeamHeight = 150f;
    /// <summary>
    /// Base material, created lazily; each cylinder gets its own copy of it.
    /// </summary>
    private static Material _beamMaterial;
    /// <summary>
    /// Set by Cast and cleared by DealDamage, so it only guards casts on the caster's own client;
    /// remote visuals never touch it.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Stripped clones filled by SetupAssets; SpawnBurst instantiates every one of them at each
    /// explosion point.
    /// </summary>
    private static readonly List<GameObject> _burstPrefabs = new();

    /// <summary>矢の当たりエフェクトを元に爆発を用意する。</summary>
    /// <remarks>
    /// イオンカノンは矢から撃たれたのではないので、当たり判定やネットワーク部品を
    /// 外したコピーを元に爆発を用意しておく。
    /// </remarks>
    internal static void SetupAssets(Projectile boltProjectile, Color tint)
    {
        // Clearing first keeps a repeated setup from stacking duplicates; with no projectile the
        // list stays empty and explosions only shake the camera and play sound.
        _burstPrefabs.Clear();
        if (boltProjectile == null) return;

        // 矢が当たった時に出すものを爆発として使う
        if (boltProjectile.m_spawnOnHit != null)
            AddBurst(boltProjectile.m_spawnOnHit, "IonCannon_burst", tint);

        // Each non-null effect prefab is cloned, and its index goes into the name so the clone
        // names differ.
        if (boltProjectile.m_hitEffects?.m_effectPrefabs is { } fx)
        {
            for (int i = 0; i < fx.Length; i++)
            {
                if (fx[i]?.m_prefab != null) AddBurst(fx[i].m_prefab, $"IonCannon_hit_{i}", tint);
            }
        }

        Plugin.Log($"イオンカノン: 爆発エフェクト {_burstPrefabs.Count} 個を用意");
    }

    private static void AddBurst(GameObject source, string name, Color tint)
    {
        // Cloning leaves the projectile's own hit effects untouched while the copy is stripped
        // below.
        var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
        // 爆発の当たり判定とネットワーク同期を外し、音と見た目は残す
        foreach (var aoe in clone.GetComponentsInChildren<Aoe>(true)) Object.DestroyImmediate(aoe);
        // Without a ZNetView, each client's burst stays local; every client spawns its own through
        // Play.
        foreach (var z in clone.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(z);
        foreach (var c in clone.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        // 親の拡大率に合わせて粒の大きさが変わるようにする
        foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The main module is a handle, so setting its property writes through to the particle
            // system. Hierarchy scaling lets the localScale set in SpawnBurst resize the
            // particles.
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        _burstPrefabs.Add(clone);
    }

    /// <summary>
    /// A cast fails without spending when the spell is busy or nothing is in aim; it returns true
    /// only after the cost is paid.
    /// </summary>
    internal static bool Cast(Player player, SpellCast cast)
    {
        if (_busy)
        {
            cast.Fail(Loc.T("starlight_msg_ion_busy"));
            return false;
        }

        if (!TryGetTarget(StarlightPack.IonRange.Value, out Vector3 target))
        {
            cast.Fail(Loc.T("starlight_msg_no_target"));
            return false;
        }
        if (!cast.TrySpend()) return false;

        // Extent and Magnitude scale only radius and damage; for example, IonRadius 6 with Extent
        // 1.5 gives radius 9. Width and charge come straight from config.
        float radius = StarlightPack.IonRadius.Value * cast.Extent;
        float damage = StarlightPack.IonDamage.Value * cast.Magnitude;
        float width = StarlightPack.IonBeamWidth.Value;
        float charge = StarlightPack.IonChargeTime.Value;

        // The three floats ride in one Vector3 (x radius, y width, z charge). If the broadcast
        // doesn't go out, the visuals play locally instead.
        if (!SpellNet.Broadcast(VisualKey, target, new Vector3(radius, width, charge)))
            Play(target, radius, width, charge);

        _busy = true;
        Plugin.Instance.StartCoroutine(DealDamage(player, target, damage, radius, charge));
        return true;
    }

    internal const string VisualKey = "ioncannon";
    /// <summary>
    /// Clients farther than this from the target skip the visuals; with no local player they always
    /// play.
    /// </summary>
    private const float VisualDistance = 600f;

    internal static void RegisterNet()
    {
        // Unpacks x, y and z in the order Cast packed them.
        SpellNet.Handle(VisualKey, (pos, v) => Play(pos, v.x, v.y, v.z));
    }

    /// <summary>各クライアントでの演出。遠すぎる場合は省く。</summary>
    private static void Play(Vector3 target, float radius, float width, float charge)
    {
        var me = Player.m_localPlayer;
        if (me != null && Vector3.Distance(me.transform.position, target) > VisualDistance) return;
        Plugin.Instance.StartCoroutine(Fire(target, radius, width, charge));
    }

    /// <summary>着弾に合わせてダメージを与える。溜め時間の後に撃つ。</summary>
    private static System.Collections.IEnumerator DealDamage(Player caster, Vector3 target, float damage, float radius, float charge)
    {
        // This matches the charge loop in Fire, so damage lands about when the explosion appears.
        // The two coroutines run separately and are not frame-locked.
        yield return new WaitForSeconds(charge);
        // With friendlyFire true, the caster and allies inside the radius are hit too.
        DamageArea(caster, target, radius, damage, friendlyFire: true,
            buildings: StarlightPack.IonDamageBuildings.Value, push: 80f, stagger: 3f, label: VisualKey);
        // This matches the fade length in Fire, so the next cast can't start while the beam is
        // still visible.
        yield return new WaitForSeconds(0.6f);
        _busy = false;
    }

    /// <summary>
    /// 狙いの地点。カメラの視線の先で地形や建物に当たった地点を取る。
    /// 届く範囲で当たらなければ失敗とする。
    /// </summary>
    internal static bool TryGetTarget(float range, out Vector3 point)
    {
        var cam = GameCamera.instance.transform;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(cam.position, cam.forward, out var hit, range, mask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }
        // On a miss the point is zero; Cast checks the return value before using it.
        point = Vector3.zero;
        return false;
    }

    private static System.Collections.IEnumerator Fire(Vector3 target, float radius, float width, float charge)
    {
        var tint = Plugin.StarColor.Value;
        var root = new GameObject("StarlightIonCannon");
        root.transform.position = target;

        // The marker is a flat disc 0.05 tall that lies on the ground ring.
        var marker = CreateCylinder(root.transform, "marker", new Color(tint.r, tint.g, tint.b, 0.35f));
        var beam = CreateCylinder(root.transform, "beam", new Color(tint.r, tint.g, tint.b, 0.55f));
        var core = CreateCylinder(root.transform, "core", new Color(1f, 1f, 1f, 0.8f));

        // 柱の根本を照らす光
        var lightObj = new GameObject("light");
        lightObj.transform.SetParent(root.transform, false);
        lightObj.transform.localPosition = Vector3.up * 3f;
        var light = lightObj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = tint;
        light.range = radius * 2.5f;
        light.intensity = 0f;

        IonSounds.PlayCharge(target);

        // 溜め
        float t = 0f;
        while (t < charge)
        {
            // f runs from 0 toward 1, and f*f eases the width in. With width 4 at half charge: 0.3
            // + 3.7 × 0.25 = 1.225.
            float f = t / charge;
            // 地面の輪を脈打たせる
            float pulse = 1f + Mathf.Sin(t * 12f) * 0.05f;
            SetCylinder(marker, radius * 2f * pulse, 0.05f, 0.05f);
            SetCylinder(beam, Mathf.Lerp(0.3f, width, f * f), BeamHeight, BeamHeight / 2f);
            SetCylinder(core, Mathf.Lerp(0.1f, width * 0.35f, f * f), BeamHeight, BeamHeight / 2f);
            light.intensity = Mathf.Lerp(0.5f, 4f, f);
            GameCamera.instance?.AddShake(target, radius * 4f, f * 0.6f, false);
            yield return null;
            // Time advances after the yield. A charge of zero or less skips the loop, so the
            // explosion comes at once.
            t += Time.deltaTime;
        }

        // 着弾して爆発を置く
        Explode(target, radius);

        // 光の柱がほどける
        t = 0f;
        while (t < 0.6f)
        {
            // f falls from 1 to 0 over 0.6 s. The beam first flares to 2.5× its width, then
            // shrinks; the 0.01 keeps the scale above zero.
            float f = 1f - t / 0.6f;
            SetCylinder(beam, width * 2.5f * f + 0.01f, BeamHeight, BeamHeight / 2f);
            SetCylinder(core, width * 1.2f * f + 0.01f, BeamHeight, BeamHeight / 2f);
            // The marker goes back to its unpulsed size while its alpha fades.
            SetCylinder(marker, radius * 2f, 0.05f, 0.05f);
            SetAlpha(marker, 0.35f * f);
            // The light flashes to 12 at impact, well above the 4 reached while charging, then
            // fades out.
            light.intensity = 12f * f;
            yield return null;
            t += Time.deltaTime;
        }

        // The cylinders' material copies are not destroyed with the root, so they go with it here.
        foreach (var r in new[] { marker, beam, core }) Object.Destroy(r.sharedMaterial);
        // Destroying the root also removes the child cylinders and the light.
        Object.Destroy(root);
    }

    /// <summary>範囲に合わせて大きくした爆発を中心と周囲6か所に置く。</summary>
    private static void Explode(Vector3 center, float radius)
    {
        GameCamera.instance?.AddShake(center, radius * 6f, 3f, false);
        IonSounds.PlayImpact(center);

        // Scale is radius / 3. At radius 9 the centre burst is 3× its prefab size and the six ring
        // bursts are 1.5×.
        float scale = radius / 3f;
        SpawnBurst(center, scale);
        for (int i = 0; i < 6; i++)
        {
            // Six points 60° apart, at 0.6 of the radius from the centre.
            float angle = i * Mathf.PI / 3f;
            var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.6f;
            SpawnBurst(center + offset, scale * 0.5f);
        }
    }

    /// <summary>用意した爆発を大きさを変えて置く。</summary>
    internal static void SpawnBurst(Vector3 pos, float scale)
    {
        foreach (var prefab in _burstPrefabs)
        {
            // With N prepared prefabs, one Explode spawns 7N objects.
            var fx = Object.Instantiate(prefab, pos, Quaternion.identity);
            fx.transform.localScale = prefab.transform.localScale * scale;
            // A Light's range doesn't follow the transform scale, so it is scaled by hand.
            foreach (var light in fx.GetComponentsInChildren<Light>(true)) light.range *= scale;
            Object.Destroy(fx, 10f);
        }
    }

    /// <summary>
    /// 範囲内のキャラクターと物体に球状のダメージを与える。
    /// </summary>
    internal static void DamageArea(Player caster, Vector3 center, float radius, float damage,
        bool friendlyFire, bool buildings, float push, float stagger, string label)
    {
        // The sets make sure a target with several colliders is damaged once.
        var characters = new HashSet<Character>();
        var pieces = new HashSet<IDestructible>();
        // Every layer is searched and triggers are included, so trigger colliders can also produce
        // hits.
        foreach (var col in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide))
        {
            var ch = col.GetComponentInParent<Character>();
            if (ch != null)
            {
                // The set entry is added before the filter, so later colliders of a skipped
                // character are skipped as well.
                if (!characters.Add(ch)) continue;
                if (!friendlyFire && (ch == caster || !BaseAI.IsEnemy(caster, ch))) continue;
                var hit = BuildHit(ch.GetCenterPoint(), center, radius, damage, push, stagger);
                // Players are hit without an attacker set; everything else records the caster.
                if (ch is not Player) hit.SetAttacker(caster);
                ch.Damage(hit);
            }
            else
            {
                var piece = col.GetComponentInParent<IDestructible>();
                if (piece == null || !pieces.Add(piece)) continue;
                // Building pieces are spared unless the buildings setting is on.
                if (piece is WearNTear && !buildings) continue;
                var hit = BuildHit(ClosestPoint(col, center), center, radius, damage, push, stagger);
                hit.m_toolTier = 4;
                hit.SetAttacker(caster);
                piece.Damage(hit);
            }
        }
        // These counts include targets that were found but skipped by the filters.
        Plugin.Log($"{label}: キャラクター {characters.Count} / 物体 {pieces.Count} が範囲内");
    }

    /// <summary>
    /// 物体の上で中心に最も近い点を打撃位置にする。凸でないメッシュコライダーは
    /// 形の上に点を取れないため外接箱の上の点を取る。
    /// </summary>
    private static Vector3 ClosestPoint(Collider col, Vector3 point)
    {
        // Collider.ClosestPoint supports only convex mesh colliders, so for other meshes the
        // bounding box gives the point.
        if (col is MeshCollider mesh && !mesh.convex) return col.bounds.ClosestPoint(point);
        return col.ClosestPoint(point);
    }

    /// <summary>爆発の中心から放射状に作った打撃情報。中心から離れるほど弱まる。</summary>
    private static HitData BuildHit(Vector3 pos, Vector3 center, float radius, float damage,
        float push, float stagger)
    {
        float dist = Vector3.Distance(pos, center);
        // Damage falls linearly from full at the centre to 35% at the edge. Damage 100, radius 10,
        // distance 5 gives 0.675, so 67.5 dealt.
        float falloff = Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(dist / radius));
        float dealt = damage * falloff;
        // The hit points outward from the centre; a point within 0.1 of the centre gets straight
        // up instead.
        var hit = new HitData { m_point = pos, m_dir = (pos - center).sqrMagnitude > 0.01f ? (pos - center).normalized : Vector3.up };
        // Dealt damage splits 40/30/30 into blunt, fire and lightning, while chop and pickaxe each
        // get the full amount.
        hit.m_damage.m_blunt = dealt * 0.4f;
        hit.m_damage.m_fire = dealt * 0.3f;
        hit.m_damage.m_lightning = dealt * 0.3f;
        hit.m_damage.m_chop = dealt;
        hit.m_damage.m_pickaxe = dealt;
        // Push weakens with distance; stagger stays constant.
        hit.m_pushForce = push * falloff;
        hit.m_staggerMultiplier = stagger;
        hit.m_blockable = false;
        hit.m_dodgeable = false;
        hit.m_skill = Skills.SkillType.ElementalMagic;
        return hit;
    }

    // ----- 仮の造形 -------------------------------------------------------

    private static Renderer CreateCylinder(Transform parent, string name, Color color)
    {
        // Unity's primitive cylinder is 1 wide and 2 tall. The collider is removed so the beam
        // doesn't catch raycasts or overlaps.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        var r = go.GetComponent<Renderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // A per-renderer copy lets SetAlpha fade the marker alone; Fire destroys these copies.
        r.sharedMaterial = new Material(BeamMaterial()) { color = color };
        return r;
    }

    private static Material BeamMaterial()
    {
        if (_beamMaterial == null) _beamMaterial = new Material(Shader.Find("Sprites/Default"));
        return _beamMaterial;
    }

    /// <summary>直径と高さと中心の高さを指定して円柱を置く。</summary>
    private static void SetCylinder(Renderer r, float diameter, float height, float centerY)
    {
        // The y scale is half the height because the primitive is 2 units tall; a centre at
        // height/2 puts the base at the root.
        r.transform.localScale = new Vector3(diameter, height * 0.5f, diameter);
        r.transform.localPosition = Vector3.up * centerY;
    }

    private static void SetAlpha(Renderer r, float alpha)
    {
        // This edits the renderer's own copied material, so other cylinders keep their alpha.
        var c = r.sharedMaterial.color;
        c.a = alpha;
        r.sharedMaterial.color = c;
    }
}

/// <summary>
/// 効果音。ゲームに入っている音を当てるだけで新しい音は作らない。
/// どれがどの音か確かめられるよう、ログに名前と候補を出す。
/// </summary>
internal static class IonSounds
{
    /// <summary>
    /// Filled by Setup and played by PlayCharge and PlayImpact; an empty list stays silent.
    /// </summary>
    private static readonly List<GameObject> _charge = new();
    private static readonly List<GameObject> _impact = new();

    /// <summary>
    /// Preferred names are used only when every one of them was found.
    /// </summary>
    private static readonly string[] ChargePreferred = { "sfx_staff_lightning_charge" };
    private static readonly string[] ImpactPreferred = { "sfx_distant thunder", "sfx_blobLava_explosion", "sfx_fader_meteor_impact" };
    private static readonly string[] ChargeHints = { "lightning", "charge", "beam", "magic" };
    private static readonly string[] ImpactHints = { "thunder", "explo", "meteor", "boom" };

    /// <summary>登録済みの中から音源のある効果音を探して記録する。</summary>
    internal static void Setup()
    {
        var sounds = new List<string>();
        // Only prefabs named with the sfx_ prefix that carry an AudioSource count as usable
        // sounds.
        foreach (var entry in PrefabManager.Cache.GetPrefabs(typeof(GameObject)))
        {
            if (!entry.Key.StartsWith("sfx_")) continue;
            if (entry.Value is GameObject go && go.GetComponentInChildren<AudioSource>(true) != null) sounds.Add(entry.Key);
        }
        // Sorting makes the hint fallback pick the alphabetically first match, the same way each
        // run.
        sounds.Sort();

        // 名前に手掛かりになる語が入っているものを候補としてログに出す
        var candidates = sounds.Where(n =>
            ChargeHints.Concat(ImpactHints).Any(h => n.ToLowerInvariant().Contains(h))).ToList();
        Plugin.Log($"イオンカノン: 音の候補 {candidates.Count} 件 / 効果音全体 {sounds.Count} 件: {string.Join(", ", candidates)}");

        // The hint fallback picks at most one charge sound and three impact sounds.
        Resolve(StarlightPack.IonChargeSounds.Value, sounds, ChargePreferred, ChargeHints, 1, _charge, "charge");
        Resolve(StarlightPack.IonImpactSounds.Value, sounds, ImpactPreferred, ImpactHints, 3, _impact, "impact");
    }

    /// <summary>
    /// A name list comes from the config first, then the preferred list, then the hints, and each
    /// name is looked up in the prefab cache.
    /// </summary>
    private static void Resolve(string configured, List<string> candidates, string[] preferred,
        string[] hints, int autoCount, List<GameObject> into, string label)
    {
        into.Clear();
        var names = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Names are split on commas, trimmed, and empty ones dropped: "a, b,," gives a and b.
            // Configured names skip the AudioSource check and are looked up directly.
            names.AddRange(configured.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0));
        }
        else if (preferred.All(candidates.Contains))
        {
            // 確かめ済みのゲーム内の音を使う
            names.AddRange(preferred);
        }
        else
        {
            // 手掛かりになる語を持つ音から拾う
            foreach (var hint in hints)
            {
                // Each hint, in order, adds the first unused name containing it, and the loop
                // stops at autoCount. For impact: thunder, explo, meteor; "boom" is reached only
                // if an earlier hint found nothing.
                var hit = candidates.FirstOrDefault(n => n.ToLowerInvariant().Contains(hint) && !names.Contains(n));
                if (hit != null) names.Add(hit);
                if (names.Count >= autoCount) break;
            }
        }

        foreach (var name in names)
        {
            var go = PrefabManager.Cache.GetPrefab<GameObject>(name);
            // A name with no prefab is warned about and left out.
            if (go != null) into.Add(go);
            else Plugin.Warn("イオンカノン: 効果音 " + name + " が見つからない");
        }

        Plugin.Log("イオンカノン: " + label + " の音 = " + string.Join(", ", into.Select(p => p.name)));
    }

    internal static void PlayCharge(Vector3 pos) => Play(_charge, pos);
    internal static void PlayImpact(Vector3 pos) => Play(_impact, pos);

    /// <summary>聞こえる距離の設定に合わせて鳴らす。</summary>
    private static void Play(List<GameObject> prefabs, Vector3 pos)
    {
        float distance = StarlightPack.IonSoundDistance.Value;
        foreach (var prefab in prefabs)
        {
            var go = Object.Instantiate(prefab, pos, Quaternion.identity);
            foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
            {
                // Ranges are only ever raised, never lowered, so quieter settings don't cut a
                // sound's own range.
                src.maxDistance = Mathf.Max(src.maxDistance, distance);
                src.minDistance = Mathf.Max(src.minDistance, distance * 0.15f);
                // Spatial blend is capped at 0.6, keeping part of the sound 2D so it stays audible
                // at a distance.
                src.spatialBlend = Mathf.Min(src.spatialBlend, 0.6f);
                src.volume = 1f;
            }
            // Each sound instance is destroyed after 15 s, whatever the clip length.
            Object.Destroy(go, 15f);
        }
    }
}
