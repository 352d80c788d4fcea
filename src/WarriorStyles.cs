/*
 * Sword parameters for the warrior: one SwordStyleInfo per WarriorSwordStyle, plus a neutral set
 * for before a subclass is chosen. Each set holds reach, damage and attack cooldown multipliers,
 * movement, arm rotation speed and the swing arc in degrees. The neutral set matches the standard
 * sword except for a damage of 1 instead of 1.1.
 */
namespace Calvario.RoundsRpgMod
{
    internal sealed class SwordStyleInfo
    {
        internal SwordStyleInfo(string title, string description, float reach, float damage,
            float attackCooldown, float movement, float aimRotationSpeed, float arcDegrees)
        {
            Title = title;
            Description = description;
            Reach = reach;
            Damage = damage;
            AttackCooldown = attackCooldown;
            Movement = movement;
            AimRotationSpeed = aimRotationSpeed;
            ArcDegrees = arcDegrees;
        }

        internal string Title { get; }
        internal string Description { get; }
        internal float Reach { get; }
        internal float Damage { get; }
        internal float AttackCooldown { get; }
        internal float Movement { get; }
        internal float AimRotationSpeed { get; }
        internal float ArcDegrees { get; }
    }

    /// <summary>
    /// The values are scaled from the standard sword. Reach 1.89 is 3.15 × 0.6 and 4.41 is 3.15 ×
    /// 1.4. A cooldown of 0.7143 ≈ 1/1.4 gives 40% faster attacks, and 1.25 = 1/0.8 gives 20%
    /// slower ones.
    /// </summary>
    internal static class WarriorStyles
    {
        // Стили в порядке WarriorSwordStyle: короткий, стандартный, большой.
        internal static readonly SwordStyleInfo[] All =
        {
            new SwordStyleInfo("Короткий меч", "+40% скорости атак, −30% урона и −40% размера меча.", 1.89f, 0.7f, 0.7143f, 1f, 1f, 110f),
            new SwordStyleInfo("Стандартный меч", "+10% урона меча; сбалансированная длина и скорость поворота руки.", 3.15f, 1.1f, 1f, 1f, 1f, 88f),
            new SwordStyleInfo("Большой меч", "+40% урона и размера, −20% скорости атак и −45% скорости следования меча за мышью.", 4.41f, 1.4f, 1.25f, 1f, 0.55f, 72f)
        };

        // Параметры до выбора подкласса.
        internal static readonly SwordStyleInfo Neutral = new SwordStyleInfo(
            "Без подкласса", "Стандартные параметры до выбора подкласса.",
            3.15f, 1f, 1f, 1f, 1f, 88f);

        /// <summary>
        /// Styles are looked up by array index, not by searching, so the entries in All must follow
        /// the order of the enum values.
        /// </summary>
        internal static SwordStyleInfo Get(WarriorSwordStyle style)
        {
            int index = (int)style;
            // An out-of-range style falls back to the standard sword.
            return index >= 0 && index < All.Length ? All[index] : All[(int)WarriorSwordStyle.Balanced];
        }
    }
}
