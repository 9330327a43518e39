namespace StarlightMagic.Framework;

/// <summary>魔法の系統。</summary>
public enum SpellSchool
{
    Attack,
    Buff,
    Heal,
    Status,
    Summon,
    Utility,
}

/// <summary>修得度で伸びる性能の種類。<see cref="SpellGrowthTable"/> が倍率を決める。</summary>
public enum SpellGrowth
{
    Attack,
    Buff,
    Heal,
}

/// <summary>
/// 発動時の演出。None が既定なので、Vfx を設定しない魔法は何も出さない。
/// </summary>
public enum SpellVfxKind
{
    None,
    Ring,
    Pillar,
}
