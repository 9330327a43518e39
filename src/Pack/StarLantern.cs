using UnityEngine;

namespace StarlightMagic.Pack
{
    /// <summary>
    /// 星の灯。プレイヤーに付いて回る光で、灯の状態効果が切れると消える。
    /// </summary>
    public class StarLantern : MonoBehaviour
    {
        private Player _player;
        private StatusEffect _effect;

        public void Setup(Player player, StatusEffect effect, float range)
        {
            _player = player;
            _effect = effect;

            var light = new GameObject("light").AddComponent<Light>();
            light.transform.SetParent(transform, false);
            light.transform.localPosition = Vector3.up * 2.2f;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.92f, 0.7f);
            light.range = range;
            light.intensity = 1.5f;
        }

        private void Update()
        {
            // The lantern lives as long as its status effect, so a recast keeps it and expiry
            // removes it.
            if (_player == null || _player.IsDead() || !_player.GetSEMan().HaveStatusEffect(_effect.name))
                Object.Destroy(gameObject);
        }
    }
}
