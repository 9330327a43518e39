using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace StarlightMagic.Framework;

/// <summary>
/// 発動時の演出。魔法の <see cref="SpellDefinition.Vfx"/> に従い、足元の輪か光の柱を
/// <see cref="SpellDefinition.VfxColor"/> の色で少しの間だけ出す。
/// </summary>
public static class SpellVfx
{
    private const float Lifetime = 1.2f;

    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Visuals", "CastEffects", true, Loc.Cfg("starlight_cfg_vfx"));
    }

    public static void Play(SpellDefinition spell, Player player)
    {
        if (!_enabled.Value || spell.Vfx == SpellVfxKind.None)
        {
            return;
        }

        bool pillar = spell.Vfx == SpellVfxKind.Pillar;
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = "StarlightVfx_" + spell.Vfx;
        Object.Destroy(go.GetComponent<Collider>());
        // The primitive cylinder is 2 units tall: a ring is a flat disc at the feet, a pillar a
        // 4 m column centred on the caster.
        go.transform.position = player.transform.position + Vector3.up * (pillar ? 2f : 0.05f);
        go.transform.localScale = pillar ? new Vector3(1.2f, 2f, 1.2f) : new Vector3(3f, 0.02f, 3f);
        Renderer renderer = go.GetComponent<Renderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        Color c = spell.VfxColor;
        renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(c.r, c.g, c.b, 0.5f) };
        Object.Destroy(renderer.sharedMaterial, Lifetime);
        Object.Destroy(go, Lifetime);
    }
}
