/*
 * Builds star-coloured copies of vanilla effect prefabs. RecolorEffects copies an EffectList entry
 * by entry and, for each prefab with particles, lights or renderers, calls CloneRecolored.
 * CloneRecolored clones the prefab through Jotunn, runs Recolor on it and registers networked
 * clones. Recolor re-tints particle colours, lights, trail and line gradients, and every colour
 * property of per-renderer material copies. Gradient-mapped particle materials are moved to an
 * additive shader that is found once and cached; if none is found, their renderer is disabled.
 * Tint keeps each colour's brightest channel and its alpha but takes its hue from the tint.
 */
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace StarlightMagic
{
    /// <summary>
    /// バニラのエフェクトを複製して星色に塗り替えるヘルパー
    /// </summary>
    internal static class StarVisuals
    {
        /// <summary>
        /// プレハブを複製して色を塗り替える。ZNetView 付きなら登録する
        /// </summary>
        internal static GameObject CloneRecolored(GameObject source, string name, Color tint)
        {
            // The clone gets the given name. RecolorEffects builds these names from its prefix
            // plus the entry index.
            var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            Recolor(clone, tint);
            // Only clones that carry a ZNetView are added to PrefabManager; purely local effect
            // clones are just returned.
            if (clone.GetComponent<ZNetView>() != null)
                PrefabManager.Instance.AddPrefab(clone);
            return clone;
        }

        /// <summary>
        /// 元のエフェクトリストの複製。見た目を持つプレハブは色替えしたものに差し替える
        /// </summary>
        internal static EffectList RecolorEffects(EffectList source, string namePrefix, Color tint)
        {
            // A null list or a null entry array is returned as the same object, not copied.
            if (source?.m_effectPrefabs == null) return source;
            // The new list has the same length and copies every field of each entry, so the source
            // EffectList is never changed.
            var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[source.m_effectPrefabs.Length] };
            for (var i = 0; i < source.m_effectPrefabs.Length; i++)
            {
                var d = source.m_effectPrefabs[i];
                var copy = new EffectList.EffectData
                {
                    m_enabled = d.m_enabled, m_variant = d.m_variant, m_attach = d.m_attach, m_follow = d.m_follow,
                    m_inheritParentRotation = d.m_inheritParentRotation, m_inheritParentScale = d.m_inheritParentScale,
                    m_multiplyParentVisualScale = d.m_multiplyParentVisualScale, m_randomRotation = d.m_randomRotation,
                    m_scale = d.m_scale, m_childTransform = d.m_childTransform, m_prefab = d.m_prefab
                };
                // Prefabs without visual components, such as audio-only ones, keep pointing at the
                // original prefab. With prefix "star_hit", entry 2 becomes a clone named
                // "star_hit_2".
                if (d.m_prefab != null && HasVisuals(d.m_prefab))
                    copy.m_prefab = CloneRecolored(d.m_prefab, $"{namePrefix}_{i}", tint);
                list.m_effectPrefabs[i] = copy;
            }
            return list;
        }

        /// <summary>
        /// The true argument includes inactive children, so visuals that are switched off in the
        /// prefab still count.
        /// </summary>
        private static bool HasVisuals(GameObject go) =>
            go.GetComponentInChildren<ParticleSystem>(true) != null ||
            go.GetComponentInChildren<Light>(true) != null ||
            go.GetComponentInChildren<Renderer>(true) != null;

        /// <summary>
        /// 明るさは残して、赤を星色に作り変える
        /// </summary>
        private static void Recolor(GameObject go, Color tint)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Module structs are handles onto the ParticleSystem, so assigning through the
                // local copy changes the system itself.
                main.startColor = Tint(main.startColor, tint);
                var col = ps.colorOverLifetime;
                // Colour-over-lifetime and trail colours are only rewritten when their module is
                // enabled.
                if (col.enabled) col.color = Tint(col.color, tint);
                var trails = ps.trails;
                if (trails.enabled) trails.colorOverLifetime = Tint(trails.colorOverLifetime, tint);
            }
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                light.color = Tint(light.color, tint);
            foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
                tr.colorGradient = Tint(tr.colorGradient, tint);
            foreach (var lr in go.GetComponentsInChildren<LineRenderer>(true))
                lr.colorGradient = Tint(lr.colorGradient, tint);

            // ParticleSystemRenderer is also a Renderer, so particle materials go through this
            // loop as well.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Each slot gets a fresh Material and the array is assigned back at the end, so
                // the vanilla shared materials stay untouched.
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var mat = new Material(mats[i]);
                    // パーティクルの SpriteGradMapped 系は勾配テクスチャで色を塗り替えるシェーダーで、
                    // 色プロパティを直しても画面には出ない。加算で作り直して白グラデーションで見せる
                    if (r is ParticleSystemRenderer && mat.shader.name.Contains("Gradient Mapped") && !MakeAdditive(mat))
                    {
                        // With no additive shader available, the whole renderer is hidden and this
                        // slot keeps its original material.
                        r.enabled = false;
                        continue;
                    }
                    var sh = mat.shader;
                    // Every Color-typed shader property is tinted, whatever its name.
                    for (var p = 0; p < sh.GetPropertyCount(); p++)
                    {
                        if (sh.GetPropertyType(p) != ShaderPropertyType.Color) continue;
                        var name = sh.GetPropertyName(p);
                        mat.SetColor(name, Tint(mat.GetColor(name), tint));
                    }
                    mats[i] = mat;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// 色を塗り替えない加算シェーダーの候補。上から順に名前で引く
        /// </summary>
        private static readonly string[] AdditiveShaders =
        {
            "Legacy Shaders/Particles/Additive",
            "Mobile/Particles/Additive",
            "Particles/Standard Unlit"
        };

        /// <summary>
        /// Marks that the shader search has run. It stays true even when the search found nothing,
        /// so a failed lookup is not repeated and its warning logs once.
        /// </summary>
        private static bool _additiveSearched;
        private static Shader _additive;

        /// <summary>
        /// 名前から引けない時は、読み込み済みシェーダー(シーン外のも含む)から加算用を捜す。
        /// </summary>
        private static Shader FindAdditiveShader()
        {
            if (_additiveSearched) return _additive;
            _additiveSearched = true;

            foreach (var name in AdditiveShaders)
            {
                // Shader.Find is tried first, then an exact-name scan of all loaded shaders. The
                // first candidate name that resolves wins.
                var sh = Shader.Find(name) ?? FindLoadedShader(name);
                if (sh == null) continue;
                _additive = sh;
                Plugin.Log($"加算用シェーダー: {sh.name}");
                return _additive;
            }
            // Runs only when none of the three named shaders can be found.
            _additive = FindAnyAdditiveShader();
            if (_additive != null)
                Plugin.Warn($"バニラの加算シェーダーが見つからない。代わりに {_additive.name} を使う（他Mod由来の可能性）");
            else
                Plugin.Warn("加算シェーダーが見つからない。炎の粒子は表示しない");
            return _additive;
        }

        private static Shader FindLoadedShader(string name)
        {
            foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
                if (sh != null && sh.name == name) return sh;
            return null;
        }

        /// <summary>
        /// A shader with "additive" in its name returns at once. Otherwise the first particle
        /// shader that has both _SrcBlend and _DstBlend is kept. Gradient-mapped shaders are
        /// skipped because they would ignore the colours again.
        /// </summary>
        private static Shader FindAnyAdditiveShader()
        {
            Shader blend = null;
            foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (sh == null || sh.name.Contains("Gradient Mapped")) continue;
                var nm = sh.name;
                if (nm.IndexOf("additive", System.StringComparison.OrdinalIgnoreCase) >= 0) return sh;
                if (blend == null && nm.IndexOf("particle", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    HasBlendProps(sh)) blend = sh;
            }
            return blend;
        }

        private static bool HasBlendProps(Shader shader)
        {
            var src = false;
            var dst = false;
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                if (name == "_SrcBlend") src = true;
                if (name == "_DstBlend") dst = true;
            }
            return src && dst;
        }

        private static bool MakeAdditive(Material mat)
        {
            var sh = FindAdditiveShader();
            if (sh == null) return false;
            // The main texture is read before the shader swap and written back after, so the
            // sprite carries over to the new shader.
            var tex = mat.mainTexture;
            mat.shader = sh;
            mat.mainTexture = tex;
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 4f); // Unity の Additive
            // SrcAlpha with One adds colour times alpha onto the background. ZWrite is off so
            // overlapping particles do not hide each other.
            if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", (int)BlendMode.One);
            if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
            // Legacy additive particle shaders multiply by twice _TintColor, so 0.5 grey leaves
            // colours unchanged.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            // 3000 is Unity's Transparent queue, so these particles draw after opaque geometry.
            mat.renderQueue = 3000;
            return true;
        }

        // --- 調査用 ------------------------------------------------------

        /// <summary>
        /// プレハブの粒子・ライト・マテリアルの構成をログに出す
        /// </summary>
        internal static void Dump(GameObject go)
        {
            // Logs every particle system, light and material of a prefab, including inactive
            // children, with each colour and texture property. It does not modify anything.
            Plugin.Log($"[dump] {go.name}");
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                Plugin.Log($"[dump]  PS {Path(ps.transform, go.transform)} start={m.startColor.mode} " +
                           $"col={ps.colorOverLifetime.enabled} trails={ps.trails.enabled}");
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                Plugin.Log($"[dump]  Light {Path(l.transform, go.transform)} {l.color}");
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in r.sharedMaterials)
                {
                    if (mat == null) continue;
                    var sb = new StringBuilder();
                    var sh = mat.shader;
                    for (var i = 0; i < sh.GetPropertyCount(); i++)
                    {
                        var t = sh.GetPropertyType(i);
                        var name = sh.GetPropertyName(i);
                        if (t == ShaderPropertyType.Color) sb.Append($" {name}={mat.GetColor(name)}");
                        else if (t == ShaderPropertyType.Texture)
                            sb.Append($" {name}=tex:{(mat.GetTexture(name) != null ? mat.GetTexture(name).name : "-")}");
                    }
                    Plugin.Log($"[dump]  {r.GetType().Name} {Path(r.transform, go.transform)} mat={mat.name} shader={sh.name}{sb}");
                }
            }
        }

        private static string Path(Transform t, Transform root)
        {
            // Builds a "root/child/leaf" path by walking parents. If t is not under root, the walk
            // stops at the scene's top object.
            var s = t.name;
            while (t != root && t.parent != null) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        private static Color Tint(Color c, Color tint)
        {
            // The brightest channel sets the intensity. For example, c=(0.5,0.2,0,1) with the
            // default tint (0.55,0.75,1) gives m=0.5 and the result (0.275,0.375,0.5,1). HDR
            // values above 1 keep their boost.
            var m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(tint.r * m, tint.g * m, tint.b * m, c.a);
        }

        private static Gradient Tint(Gradient g, Color tint)
        {
            if (g == null) return null;
            // colorKeys returns a copy, and a new Gradient is built with the original alpha keys
            // and mode, so the input gradient is unchanged.
            var keys = g.colorKeys;
            for (var i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color, tint);
            var r = new Gradient { mode = g.mode };
            r.SetKeys(keys, g.alphaKeys);
            return r;
        }

        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient m, Color tint)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(m.color, tint));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(m.colorMin, tint), Tint(m.colorMax, tint));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(m.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(m.gradientMin, tint), Tint(m.gradientMax, tint));
                // The gradient constructor sets Gradient mode, so RandomColor is restored
                // afterwards. Any other mode is returned unchanged by the default case.
                case ParticleSystemGradientMode.RandomColor: return new ParticleSystem.MinMaxGradient(Tint(m.gradient, tint)) { mode = ParticleSystemGradientMode.RandomColor };
                default: return m;
            }
        }
    }
}
