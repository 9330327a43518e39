/*
 * Orbiting lights that fire bolts. SummonPack creates a holder under the player and calls Setup,
 * which stores the settings and builds count glowing spheres as children. Each Update keeps the
 * holder on the owner and lays the orbs out evenly on a turning circle with a small bob. On a
 * countdown it fires one StarBolt from the next orb in turn at the nearest enemy in range. The
 * holder destroys itself when the owner is gone or dead or its lifetime runs out, and OnDestroy
 * then frees the per-orb materials.
 */
using System.Collections.Generic;
using StarlightMagic.Framework;
using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// 星のしずく。プレイヤーの周りを回る小さな光が、近くの敵に魔弾を撃つ。
    /// </summary>
    public class StarMotes : MonoBehaviour
    {
        private Player _owner;
        private float _damage;
        private float _life;
        private float _interval;
        private float _range;
        private float _age;
        private float _shotTimer;
        /// <summary>
        /// Round-robin counter, taken modulo the orb count to pick the firing orb and advanced only
        /// when a shot is actually aimed.
        /// </summary>
        private int _next;

        private readonly List<Transform> _orbs = new List<Transform>();
        private readonly List<Material> _materials = new List<Material>();

        private const float OrbitRadius = 1.3f;
        private const float OrbitHeight = 1.7f;
        private const float OrbitSpeed = 70f; // 度/秒

        public void Setup(Player owner, int count, float damage, float life, float interval, float range)
        {
            _owner = owner;
            _damage = damage;
            _life = life;
            _interval = interval;
            _range = range;

            var color = Plugin.StarColor.Value;
            for (int i = 0; i < count; i++) _orbs.Add(MakeOrb(color));
        }

        private Transform MakeOrb(Color color)
        {
            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(orb.GetComponent<Collider>());
            orb.transform.SetParent(transform, false);
            orb.transform.localScale = Vector3.one * 0.28f;

            var r = orb.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Each orb gets its own material instance in the star colour at 0.9 alpha, recorded
            // below so OnDestroy can free it.
            r.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(color.r, color.g, color.b, 0.9f) };
            _materials.Add(r.sharedMaterial);

            var light = new GameObject("light").AddComponent<Light>();
            light.transform.SetParent(orb.transform, false);
            light.type = LightType.Point;
            light.color = color;
            light.range = 4f;
            light.intensity = 1.6f;
            return orb.transform;
        }

        // The orbs' materials are not destroyed with the holder, so they go with it.
        private void OnDestroy()
        {
            foreach (var material in _materials) Object.Destroy(material);
        }

        private void Update()
        {
            // Destroying the holder also removes the child orbs and lights and runs OnDestroy.
            if (_owner == null || _owner.IsDead())
            {
                Object.Destroy(gameObject);
                return;
            }

            _age += Time.deltaTime;
            // The lifetime is the configured duration already scaled by the caster, e.g. 30s at
            // Extent 1.2 gives 36s.
            if (_age >= _life)
            {
                Object.Destroy(gameObject);
                return;
            }

            // 回転は持ち主の向きによらず一定に保つ
            transform.position = _owner.transform.position;
            transform.rotation = Quaternion.identity;

            // Example: at age 2s the circle has turned 140 degrees, so three orbs spaced 360/3 =
            // 120 degrees apart sit at 140, 260 and 380 degrees.
            float baseAngle = _age * OrbitSpeed;
            for (int i = 0; i < _orbs.Count; i++)
            {
                float a = (baseAngle + i * 360f / _orbs.Count) * Mathf.Deg2Rad;
                _orbs[i].localPosition = new Vector3(
                    Mathf.Cos(a) * OrbitRadius,
                    OrbitHeight + Mathf.Sin(_age * 2f + i) * 0.12f, // 上下にふわふわ動く
                    Mathf.Sin(a) * OrbitRadius);
            }

            // The timer starts at zero, so the first shot check happens on the first frame. After
            // that it restarts at the full interval whether or not Shoot finds a target.
            _shotTimer -= Time.deltaTime;
            if (_shotTimer > 0f) return;
            _shotTimer = _interval;

            // 1球ずつ交代で撃つ
            Shoot();
        }

        // 星のしずくが撃つ1発 — 星の魔弾(StarBolt)
        private void Shoot()
        {
            if (_orbs.Count == 0) return;
            if (!SpellArea.TryGetNearestEnemy(_owner, _owner.transform.position, _range,
                    out var target)) return;

            // 球は消さず、順番に発射点にする
            var orb = _orbs[_next % _orbs.Count];
            _next++;
            var from = orb.position;

            // The bolt is aimed from the firing orb's world position toward the target's center
            // point and is spawned already facing that way.
            var dir = (target.GetCenterPoint() - from).normalized;
            var go = Object.Instantiate(StarlightPack.BoltPrefab, from, Quaternion.LookRotation(dir));
            var proj = go.GetComponent<IProjectile>();
            if (proj == null) return;

            var hit = new HitData();
            hit.m_damage.m_fire = _damage;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_pushForce = 5f;
            hit.SetAttacker(_owner);

            proj.Setup(_owner, dir * StarlightPack.BoltVelocity, -1f, hit, null, null);
        }
    }
}
