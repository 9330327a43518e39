/*
 * Deals m_damagePerSecond poison to the affected character once per second of accumulated update
 * time. The timer keeps its remainder past one second, and nothing happens while the character is
 * missing or dead.
 */
namespace StarlightMagic.Pack
{
    /// <summary>
    /// 毎秒、毒ダメージを与える状態効果。
    /// </summary>
    public class SE_StarVenom : StatusEffect
    {
        public float m_damagePerSecond = 5f;

        private float _timer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || m_character.IsDead()) return;

            _timer += dt;
            if (_timer < 1f) return;
            _timer -= 1f;

            var hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_poison = m_damagePerSecond;
            m_character.Damage(hit);
        }
    }
}
