/*
 * Enumerations only; any member without an explicit value takes the next number after the one
 * before it, counting from 0.
 */
namespace Calvario.RoundsRpgMod
{
    internal enum PlayerClass
    {
        None = 0,
        /// <summary>
        /// Shares 0 with None, so the two are one value: a zeroed field equals both, no comparison
        /// can tell them apart, and ToString gives only one of the two names.
        /// </summary>
        Unselected = 0,
        Warrior = 1,
        Shooter = 2,
        Mage = 3
    }

    internal enum UpgradeTree
    {
        General,
        Class
    }

    internal enum UpgradeCategory
    {
        Health,
        Attack,
        Defense,
        Mobility,
        Utility
    }

    internal enum WarriorSwordStyle
    {
        Short,
        Balanced,
        Long
    }

    internal enum MageElement
    {
        Fire,
        Poison,
        Ice,
        Explosion,
        Stun,
        AcidCloud,
        Parasite
    }

    /// <summary>
    /// The values come from position alone, so inserting or reordering a member renumbers every
    /// member after it.
    /// </summary>
    internal enum UpgradeEffect
    {
        None,
        Foundation, Damage, Vitality, Mobility, Guard,
        HealthGrowth, HealthReserve, HealthRecovery, HealthRegeneration, HealthSecondWind,
        HealthLifeSteal, HealthDamageLifeSteal, HealthReserveLifeSteal, HealthRegenReserve,
        HealthParasite, HealthStandingRegen,
        AttackPower, AttackProjectileSpeed, AttackProjectileSize, AttackSpeed, AttackBounce,
        AttackDamageSize, AttackCooldownSize, AttackRapidFire, AttackHoming, AttackBounceMastery,
        DefenseArmor, DefenseBlockDuration, DefenseBlock, DefenseEvasion, DefenseResistance,
        DefenseBlockHealth, DefenseEvasionResistance, DefenseBulwark, DefenseDamageOverTime,
        DefenseAegis,
        MobilitySpeed, MobilityJump, MobilityAgility, MobilityDoubleJump, MobilityDash,
        WarriorEdge, WarriorSwordSize, WarriorRotationSpeed, WarriorDamage, WarriorMovement,
        WarriorLunge, WarriorSlow, WarriorSubclass, WarriorTempo, WarriorStride, WarriorDash,
        WarriorTempoSmall, WarriorDamageLarge, WarriorOverhead,
        ShooterRate, ShooterMagazine, ShooterBurst, ShooterReload,
        MagePower, MageDuration, MageControl
    }
}

namespace Calvario.RoundsRpg.Api
{
    /// <summary>
    /// A separate public type with the same members in the same order as the internal
    /// UpgradeCategory; a cast between the two goes by number, so names stay paired only while both
    /// lists stay in step.
    /// </summary>
    public enum UpgradeCategory
    {
        Health,
        Attack,
        Defense,
        Mobility,
        Utility
    }
}
