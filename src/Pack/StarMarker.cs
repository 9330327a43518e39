/*
 * Creates short-lived markers as bare GameObjects carrying one point light, either parented to a
 * target or left at a world position. Create schedules the destruction itself, so callers never
 * clean up.
 */
using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// 星の印。対象に付いて回る印と、置いた場所に残る印。どちらも時間が来ると消える。
    /// </summary>
    internal static class StarMarker
    {
        internal static void Attach(Transform target, float height, Color color, float duration, float size)
        {
            // Parented to the target so the mark follows it, and goes with it if it dies.
            var marker = Create(color, duration, size);
            marker.transform.SetParent(target, false);
            // Height is in the target's local space; passing false to SetParent keeps the local
            // values instead of preserving the world position.
            marker.transform.localPosition = Vector3.up * height;
        }

        internal static void Place(Vector3 position, Color color, float duration, float size)
        {
            Create(color, duration, size).transform.position = position;
        }

        private static GameObject Create(Color color, float duration, float size)
        {
            var go = new GameObject("StarlightMarker");
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            // size is used as the light's range in world units.
            light.range = size;
            light.intensity = 2f;
            // The marker is destroyed after duration seconds, or sooner if it is parented and its
            // target is destroyed first.
            Object.Destroy(go, duration);
            return go;
        }
    }
}
