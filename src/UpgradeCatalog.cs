/*
 * Holds the upgrade trees as static in-memory lists of UpgradeNode entries: one general list
 * shared by every class, fixed lists for Warrior, Shooter and Mage, and lists created on demand
 * for any other PlayerClass value. Reads go through ForTree, which picks the general list or a
 * class list, and Find then scans that list for a matching Id. RegisterNode writes into the same
 * list objects, either adding a node or replacing one that has the same Id. Read-only views handed
 * out earlier therefore see those changes. Nodes point to each other by id strings, not object
 * references, so a node may name one listed after it or one registered later.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Static class, so all the state below lives for the whole process and is shared by every
    /// caller. Nothing here resets or clears the lists.
    /// </summary>
    internal static class UpgradeCatalog
    {
        /// <summary>
        /// General tree, returned for every class. In each entry the string after
        /// UpgradeTree.General names another node's id in this list. The only entries with null
        /// there are health_growth, attack_power, defense_armor and mobility_speed. A later string
        /// slot can name a second id, as health_parasite does with health_lifesteal_reserve. Find
        /// matches by id alone, and list order does not follow these links: defense_block_duration
        /// names defense_block, which comes after it.
        /// </summary>
        private static readonly List<UpgradeNode> GeneralNodes = new List<UpgradeNode>
        {
            new UpgradeNode("health_growth", "Крепкое здоровье", "+10% максимального здоровья за уровень.", 1, 5, UpgradeEffect.HealthGrowth, UpgradeTree.General, null, 0, UpgradeCategory.Health, 0, -76, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_lifesteal", "Кровопускание", "+15% кражи жизни за уровень.", 2, 5, UpgradeEffect.HealthLifeSteal, UpgradeTree.General, "health_growth", 1, UpgradeCategory.Health, -70, -118, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_lifesteal_damage", "Жажда охоты", "+7,5% кражи жизни и +2,5% урона за уровень.", 2, 5, UpgradeEffect.HealthDamageLifeSteal, UpgradeTree.General, "health_lifesteal", 1, UpgradeCategory.Health, -110, -160, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_lifesteal_reserve", "Кровавый запас", "+7,5% кражи жизни и +5% максимального здоровья за уровень.", 2, 5, UpgradeEffect.HealthReserveLifeSteal, UpgradeTree.General, "health_lifesteal", 1, UpgradeCategory.Health, -35, -160, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_parasite", "Паразит", "Попадания заражают цель и наносят периодический урон 4 секунды. +20% здоровья, +50% кражи жизни и +10% урона.", 5, 1, UpgradeEffect.HealthParasite, UpgradeTree.General, "health_lifesteal_damage", 1, UpgradeCategory.Health, -175, -200, PlayerClass.None, null, null, "health_lifesteal_reserve", 1, null, 0, null, null, null),
            new UpgradeNode("health_regen", "Восстановление", "+0,5% максимального здоровья в секунду за уровень.", 2, 5, UpgradeEffect.HealthRecovery, UpgradeTree.General, "health_growth", 1, UpgradeCategory.Health, 70, -118, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_regen_health", "Живучесть", "+20% максимального здоровья за уровень.", 2, 3, UpgradeEffect.HealthReserve, UpgradeTree.General, "health_regen", 1, UpgradeCategory.Health, 35, -160, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_regen_reserve", "Здоровый запас", "+0,3% регенерации в секунду и +5% максимального здоровья за уровень.", 2, 3, UpgradeEffect.HealthRegenReserve, UpgradeTree.General, "health_regen", 1, UpgradeCategory.Health, 110, -160, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("health_standing_regen", "Покой", "Стоя на месте, регенерация удваивается. +30% максимального здоровья и +5% регенерации в секунду.", 5, 1, UpgradeEffect.HealthStandingRegen, UpgradeTree.General, "health_regen_health", 1, UpgradeCategory.Health, 175, -200, PlayerClass.None, null, null, "health_regen_reserve", 1, null, 0, null, null, null),
            new UpgradeNode("health_extra_life", "Extra life", "Постоянное улучшение: +1 дополнительное возрождение каждый раунд. Покупка не расходуется при использовании.", 10, 1, UpgradeEffect.HealthSecondWind, UpgradeTree.General, "health_parasite", 1, UpgradeCategory.Health, 0, -245, PlayerClass.None, null, null, "health_standing_regen", 1, null, 0, null, null, null),
            new UpgradeNode("attack_power", "Урон +5%", "+5% урона за уровень.", 1, 5, UpgradeEffect.AttackPower, UpgradeTree.General, null, 0, UpgradeCategory.Attack, -76, 0, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_projectile_speed", "Скорость пуль +10%", "Снаряды летят на 10% быстрее за уровень.", 2, 5, UpgradeEffect.AttackProjectileSpeed, UpgradeTree.General, "attack_power", 1, UpgradeCategory.Attack, -150, -60, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_projectile_size", "Размер атаки +10%", "Размер снаряда и его зона попадания увеличиваются на 10% за уровень.", 2, 5, UpgradeEffect.AttackProjectileSize, UpgradeTree.General, "attack_power", 1, UpgradeCategory.Attack, -150, 60, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_speed", "Скорострельность +10%", "Оружие атакует на 10% чаще за уровень.", 2, 5, UpgradeEffect.AttackSpeed, UpgradeTree.General, "attack_projectile_speed", 1, UpgradeCategory.Attack, -215, -115, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_bounce", "Рикошет +1", "+1 отскок снаряда за уровень.", 2, 5, UpgradeEffect.AttackBounce, UpgradeTree.General, "attack_projectile_speed", 1, UpgradeCategory.Attack, -215, -5, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_damage_size", "Урон и размер", "+5% урона и +5% размера атаки за уровень.", 2, 5, UpgradeEffect.AttackDamageSize, UpgradeTree.General, "attack_projectile_size", 1, UpgradeCategory.Attack, -255, 40, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_cooldown_size", "Размер и перезарядка", "Перезарядка атаки на 5% короче и размер атаки на 5% больше за уровень.", 2, 5, UpgradeEffect.AttackCooldownSize, UpgradeTree.General, "attack_projectile_size", 1, UpgradeCategory.Attack, -315, 110, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("attack_rapid_fire", "Шквал", "Особое свойство: скорострельность +1000%, +12 патронов и −50% урона.", 5, 1, UpgradeEffect.AttackRapidFire, UpgradeTree.General, "attack_speed", 1, UpgradeCategory.Attack, -330, -150, PlayerClass.None, null, null, "attack_bounce", 1, null, 0, null, null, null),
            new UpgradeNode("attack_homing", "Самонаведение", "Особое свойство: снаряды преследуют ближайшего противника и наносят +15% урона.", 5, 1, UpgradeEffect.AttackHoming, UpgradeTree.General, "attack_damage_size", 1, UpgradeCategory.Attack, -385, 180, PlayerClass.None, null, null, "attack_cooldown_size", 1, null, 0, null, null, null),
            new UpgradeNode("attack_bounce_mastery", "Мастер рикошета", "Уникальное свойство: +5 рикошетов, +10% урона и +80% базового урона за каждый отскок.", 10, 1, UpgradeEffect.AttackBounceMastery, UpgradeTree.General, "attack_rapid_fire", 1, UpgradeCategory.Attack, -385, 0, PlayerClass.None, null, null, "attack_homing", 1, null, 0, null, null, null),
            new UpgradeNode("defense_armor", "Защита", "Получаемый урон ниже на 4% за уровень.", 1, 5, UpgradeEffect.DefenseArmor, UpgradeTree.General, null, 0, UpgradeCategory.Defense, 0, 76, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_block_duration", "Длительный блок", "Действие щита длится на 0,1 секунды дольше за уровень.", 2, 5, UpgradeEffect.DefenseBlockDuration, UpgradeTree.General, "defense_block", 1, UpgradeCategory.Defense, -180, 140, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_block", "Быстрый щит", "Перезарядка щита быстрее на 5% за уровень.", 2, 5, UpgradeEffect.DefenseBlock, UpgradeTree.General, "defense_armor", 1, UpgradeCategory.Defense, -60, 140, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_evade", "Уклонение", "Шанс полностью избежать попадания выше на 2% за уровень.", 2, 5, UpgradeEffect.DefenseEvasion, UpgradeTree.General, "defense_armor", 1, UpgradeCategory.Defense, 60, 140, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_resistance", "Снижение урона", "Получаемый урон ниже ещё на 8% за уровень.", 2, 5, UpgradeEffect.DefenseResistance, UpgradeTree.General, "defense_armor", 1, UpgradeCategory.Defense, 180, 140, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_block_health", "Закалённый щит", "Перезарядка щита быстрее на 2,5% и +5% максимального здоровья за уровень.", 2, 5, UpgradeEffect.DefenseBlockHealth, UpgradeTree.General, "defense_block", 1, UpgradeCategory.Defense, -120, 180, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_evade_resistance", "Уклончивая защита", "Шанс уклонения выше на 1% и получаемый урон ниже на 4% за уровень.", 2, 5, UpgradeEffect.DefenseEvasionResistance, UpgradeTree.General, "defense_evade", 1, UpgradeCategory.Defense, 120, 180, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("defense_bulwark", "Восстанавливающий щит", "Особое свойство: блок восстанавливает 2,5% максимального здоровья, длится ещё 0,5 секунды и перезаряжается на 10% быстрее.", 5, 1, UpgradeEffect.DefenseBulwark, UpgradeTree.General, "defense_block_duration", 1, UpgradeCategory.Defense, -240, 215, PlayerClass.None, null, null, "defense_block_health", 1, null, 0, null, null, null),
            new UpgradeNode("defense_damage_over_time", "Распределённый урон", "Принятый урон распределяется на 4 секунды. Щит не отменяет оставшиеся тики.", 5, 1, UpgradeEffect.DefenseDamageOverTime, UpgradeTree.General, "defense_evade_resistance", 1, UpgradeCategory.Defense, 240, 215, PlayerClass.None, null, null, "defense_resistance", 1, null, 0, null, null, null),
            new UpgradeNode("defense_aegis", "Extra shield", "Особое свойство: второй отдельный заряд щита с собственным восстановлением.", 10, 1, UpgradeEffect.DefenseAegis, UpgradeTree.General, "defense_bulwark", 1, UpgradeCategory.Defense, 0, 245, PlayerClass.None, null, null, "defense_damage_over_time", 1, null, 0, null, null, null),
            new UpgradeNode("mobility_speed", "Подвижность", "+5% скорости передвижения за уровень.", 1, 5, UpgradeEffect.MobilitySpeed, UpgradeTree.General, null, 0, UpgradeCategory.Mobility, 76, 0, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mobility_jump", "Прыжок", "+8% высоты прыжка за уровень.", 2, 5, UpgradeEffect.MobilityJump, UpgradeTree.General, "mobility_speed", 2, UpgradeCategory.Mobility, 150, -45, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mobility_agility", "Лёгкость", "Ещё +8% скорости передвижения за уровень.", 2, 5, UpgradeEffect.MobilityAgility, UpgradeTree.General, "mobility_speed", 2, UpgradeCategory.Mobility, 150, 45, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mobility_double_jump", "Двойной прыжок", "Особое свойство: даёт дополнительный прыжок в воздухе.", 5, 1, UpgradeEffect.MobilityDoubleJump, UpgradeTree.General, "mobility_jump", 2, UpgradeCategory.Mobility, 235, -100, PlayerClass.None, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mobility_dash", "Стремительный рывок", "Особое свойство: +25% скорости и дополнительный прыжок.", 10, 1, UpgradeEffect.MobilityDash, UpgradeTree.General, "mobility_double_jump", 1, UpgradeCategory.Mobility, 320, -100, PlayerClass.None, null, null, null, 0, null, 0, null, null, null)
        };

        /// <summary>
        /// Warrior tree. Three entries use UpgradeEffect.WarriorSubclass, carry no link id and each
        /// carry one WarriorSwordStyle (Short, Balanced, Long). Every other styled entry links
        /// back, directly or through another entry of that style, to the subclass node with the
        /// same style. The unstyled entries chain from warrior_core_damage. Effect values repeat
        /// (WarriorSwordSize is used by three entries, WarriorDamage by two), so only Id tells
        /// entries apart.
        /// </summary>
        private static readonly List<UpgradeNode> WarriorNodes = new List<UpgradeNode>
        {
            new UpgradeNode("warrior_core_damage", "Урон меча +5%", "+5% урона меча за уровень.", 1, 5, UpgradeEffect.WarriorEdge, UpgradeTree.Class, null, 0, UpgradeCategory.Attack, 0, -65, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_core_sword_size", "Размер меча +5%", "+5% длины и радиуса попадания меча за уровень.", 2, 5, UpgradeEffect.WarriorSwordSize, UpgradeTree.Class, "warrior_core_damage", 1, UpgradeCategory.Attack, -90, -125, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_core_rotation", "Следование меча за мышью +10%", "+10% скорости, с которой меч поворачивается вслед за мышью, за уровень.", 2, 5, UpgradeEffect.WarriorRotationSpeed, UpgradeTree.Class, "warrior_core_damage", 1, UpgradeCategory.Attack, 90, -125, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_common_damage", "Урон меча +10%", "+10% урона за уровень.", 2, 5, UpgradeEffect.WarriorDamage, UpgradeTree.Class, "warrior_core_sword_size", 1, UpgradeCategory.Attack, -190, -50, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_common_movement", "Скорость +5%", "+5% скорости передвижения за уровень.", 2, 5, UpgradeEffect.WarriorMovement, UpgradeTree.Class, "warrior_core_rotation", 1, UpgradeCategory.Attack, 190, -50, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_lunge", "Выпад", "При атаке клинок выдвигается вперёд: +65% дальности и +25% урона. Воин остаётся на месте.", 5, 1, UpgradeEffect.WarriorLunge, UpgradeTree.Class, "warrior_core_sword_size", 1, UpgradeCategory.Attack, 0, -185, PlayerClass.Warrior, null, null, "warrior_core_rotation", 1, null, 0, null, null, null),
            new UpgradeNode("warrior_slow", "Замедление цели", "Попадания мечом замедляют цель на 35% на 1,25 секунды. Повторное попадание обновляет время действия.", 10, 1, UpgradeEffect.WarriorSlow, UpgradeTree.Class, "warrior_lunge", 1, UpgradeCategory.Attack, 0, -260, PlayerClass.Warrior, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("warrior_subclass_short", "Короткий меч", "+40% скорости атак, −30% урона и −40% размера меча.", 5, 1, UpgradeEffect.WarriorSubclass, UpgradeTree.Class, null, 0, UpgradeCategory.Attack, -320, 70, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Short, null, null),
            new UpgradeNode("warrior_short_attack", "Скорость атак +10%", "+10% скорости атак мечом за уровень.", 2, 5, UpgradeEffect.WarriorTempo, UpgradeTree.Class, "warrior_subclass_short", 1, UpgradeCategory.Attack, -355, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Short, null, null),
            new UpgradeNode("warrior_short_movement", "Скорость бега +10%", "+10% скорости передвижения за уровень.", 2, 5, UpgradeEffect.WarriorStride, UpgradeTree.Class, "warrior_subclass_short", 1, UpgradeCategory.Attack, -285, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Short, null, null),
            new UpgradeNode("warrior_short_dash", "Рывок от блока", "При активации щита воин резко ускоряется в направлении меча.", 5, 1, UpgradeEffect.WarriorDash, UpgradeTree.Class, "warrior_short_attack", 1, UpgradeCategory.Attack, -320, 230, PlayerClass.Warrior, null, null, "warrior_short_movement", 1, null, 0, WarriorSwordStyle.Short, null, null),
            new UpgradeNode("warrior_subclass_standard", "Стандартный меч", "+10% урона меча.", 5, 1, UpgradeEffect.WarriorSubclass, UpgradeTree.Class, null, 0, UpgradeCategory.Attack, 0, 70, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Balanced, null, null),
            new UpgradeNode("warrior_standard_size", "Размер меча +5%", "+5% длины и радиуса попадания меча за уровень.", 2, 5, UpgradeEffect.WarriorSwordSize, UpgradeTree.Class, "warrior_subclass_standard", 1, UpgradeCategory.Attack, -120, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Balanced, null, null),
            new UpgradeNode("warrior_standard_attack", "Скорость атак +5%", "+5% скорости атак мечом за уровень.", 2, 5, UpgradeEffect.WarriorTempoSmall, UpgradeTree.Class, "warrior_subclass_standard", 1, UpgradeCategory.Attack, 0, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Balanced, null, null),
            new UpgradeNode("warrior_standard_damage", "Урон меча +10%", "+10% урона за уровень.", 2, 5, UpgradeEffect.WarriorDamage, UpgradeTree.Class, "warrior_subclass_standard", 1, UpgradeCategory.Attack, 120, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Balanced, null, null),
            new UpgradeNode("warrior_subclass_heavy", "Большой меч", "+40% урона и размера, −20% скорости атак и −45% скорости следования меча за мышью.", 5, 1, UpgradeEffect.WarriorSubclass, UpgradeTree.Class, null, 0, UpgradeCategory.Attack, 320, 70, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Long, null, null),
            new UpgradeNode("warrior_heavy_size", "Размер меча +10%", "+10% длины и радиуса попадания меча за уровень.", 2, 5, UpgradeEffect.WarriorSwordSize, UpgradeTree.Class, "warrior_subclass_heavy", 1, UpgradeCategory.Attack, 250, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Long, null, null),
            new UpgradeNode("warrior_heavy_damage", "Урон меча +20%", "+20% урона за уровень.", 2, 5, UpgradeEffect.WarriorDamageLarge, UpgradeTree.Class, "warrior_subclass_heavy", 1, UpgradeCategory.Attack, 390, 150, PlayerClass.Warrior, null, null, null, 0, null, 0, WarriorSwordStyle.Long, null, null),
            new UpgradeNode("warrior_heavy_overhead", "Рубящий замах", "Пока меч движется вниз, он наносит на 20% больше урона и на 50% быстрее следует за прицелом.", 10, 1, UpgradeEffect.WarriorOverhead, UpgradeTree.Class, "warrior_heavy_size", 1, UpgradeCategory.Attack, 320, 230, PlayerClass.Warrior, null, null, "warrior_heavy_damage", 1, null, 0, WarriorSwordStyle.Long, null, null)
        };

        /// <summary>
        /// Shooter tree of four entries. Only shooter_burst links to another node
        /// (shooter_magazine); the rest have a null link. All of them use zero for both integers
        /// after the category, unlike the general and warrior entries.
        /// </summary>
        private static readonly List<UpgradeNode> ShooterNodes = new List<UpgradeNode>
        {
            new UpgradeNode("shooter_rate", "Быстрый спуск", "Скорость выстрелов +12% за уровень.", 2, 3, UpgradeEffect.ShooterRate, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Shooter, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("shooter_magazine", "Расширенный магазин", "+2 патрона в магазине за уровень.", 2, 3, UpgradeEffect.ShooterMagazine, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Shooter, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("shooter_burst", "Очередь", "+1 снаряд за выстрел; требуется расширенный магазин.", 3, 2, UpgradeEffect.ShooterBurst, UpgradeTree.Class, "shooter_magazine", 1, UpgradeCategory.Utility, 0, 0, PlayerClass.Shooter, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("shooter_reload", "Быстрая перезарядка", "Перезарядка на 15% быстрее за уровень.", 2, 3, UpgradeEffect.ShooterReload, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Shooter, null, null, null, 0, null, 0, null, null, null)
        };

        /// <summary>
        /// Mage tree of three unlinked entries with the same zero integer pair as the shooter list.
        /// </summary>
        private static readonly List<UpgradeNode> MageNodes = new List<UpgradeNode>
        {
            new UpgradeNode("mage_power", "Сила стихии", "+15% урона магических пуль и эффектов за уровень.", 2, 3, UpgradeEffect.MagePower, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Mage, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mage_duration", "Долгое эхо", "+20% длительности эффекта за уровень.", 2, 3, UpgradeEffect.MageDuration, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Mage, null, null, null, 0, null, 0, null, null, null),
            new UpgradeNode("mage_control", "Зона влияния", "+20% радиуса взрыва и кислотного облака за уровень.", 3, 3, UpgradeEffect.MageControl, UpgradeTree.Class, null, 0, UpgradeCategory.Utility, 0, 0, PlayerClass.Mage, null, null, null, 0, null, 0, null, null, null)
        };

        /// <summary>
        /// Lists for PlayerClass values other than Warrior, Shooter and Mage. Each is created empty
        /// on first request by ForClass or GetMutableClassNodes and then kept. A key that nothing
        /// is ever registered for still gets an entry once it has been looked up.
        /// </summary>
        private static readonly Dictionary<PlayerClass, List<UpgradeNode>> ExtensionClassNodes = new Dictionary<PlayerClass, List<UpgradeNode>>();

        /// <summary>
        /// Any tree value other than UpgradeTree.General is treated as the class tree, so
        /// playerClass matters only outside the general tree. Example: ForTree(UpgradeTree.General,
        /// PlayerClass.Warrior) yields GeneralNodes, while ForTree(UpgradeTree.Class,
        /// PlayerClass.Warrior) yields WarriorNodes.
        /// </summary>
        internal static IReadOnlyList<UpgradeNode> ForTree(UpgradeTree tree, PlayerClass playerClass)
        {
            return tree == UpgradeTree.General ? GeneralNodes : ForClass(playerClass);
        }

        /// <summary>
        /// Exposes the same list instance that ForTree returns for UpgradeTree.General, so
        /// RegisterNode additions to the general tree show up here too.
        /// </summary>
        internal static IReadOnlyList<UpgradeNode> General
        {
            get { return GeneralNodes; }
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller holding it sees later RegisterNode
        /// changes for that class. For a class outside the three built-in ones this is not a pure
        /// read, because it stores a new empty list in ExtensionClassNodes.
        /// </summary>
        internal static IReadOnlyList<UpgradeNode> ForClass(PlayerClass playerClass)
        {
            // The three built-in classes return their fixed lists directly and never touch
            // ExtensionClassNodes, so an extension entry can never shadow them.
            switch (playerClass)
            {
                case PlayerClass.Warrior:
                    return WarriorNodes;
                case PlayerClass.Shooter:
                    return ShooterNodes;
                case PlayerClass.Mage:
                    return MageNodes;
                default:
                    // First request for this class creates and stores the list, so later calls and
                    // RegisterNode share the same instance. PlayerClass.None lands here as well
                    // and gets its own empty list.
                    if (!ExtensionClassNodes.TryGetValue(playerClass, out List<UpgradeNode> extension))
                    {
                        extension = new List<UpgradeNode>();
                        ExtensionClassNodes[playerClass] = extension;
                    }
                    return extension;
            }
        }

        /// <summary>
        /// Scans the list chosen by ForTree in order and returns the first node whose Id equals id
        /// by ordinal string comparison, or the default UpgradeNode when none matches. RegisterNode
        /// keeps ids unique within a list, so the first match is the only one. Because ForTree may
        /// call ForClass, looking up an unknown class also creates its empty list.
        /// </summary>
        internal static UpgradeNode Find(UpgradeTree tree, PlayerClass playerClass, string id)
        {
            return ForTree(tree, playerClass).FirstOrDefault(node => node.Id == id);
        }

        /// <summary>
        /// Adds node to the list picked by its own Tree and ClassId, or overwrites an existing node
        /// with the same Id. Returns false only when an id match exists and replaceExisting is
        /// false, leaving the list unchanged; otherwise returns true. Example: a node with Id
        /// attack_power and Tree General matches index 10 of GeneralNodes. With replaceExisting
        /// false the call returns false; with true the new node takes index 10.
        /// </summary>
        internal static bool RegisterNode(UpgradeNode node, bool replaceExisting)
        {
            // ClassId is ignored for general nodes. Every other Tree value goes to a class list,
            // which is created on demand for classes outside the three built-in ones.
            var nodes = node.Tree == UpgradeTree.General ? GeneralNodes : GetMutableClassNodes(node.ClassId);
            // Ids are compared only within the chosen list, so the same id can exist in the
            // general list and in a class list at the same time without conflict.
            var existingIndex = nodes.FindIndex(existing => existing.Id == node.Id);
            if (existingIndex >= 0)
            {
                if (!replaceExisting)
                {
                    return false;
                }
                // Replacement keeps the original position, so list order and any index a caller
                // already holds stay valid.
                nodes[existingIndex] = node;
                return true;
            }
            // New ids are appended after the built-in entries, so ForTree lists them last and Find
            // reaches them only after scanning everything before.
            nodes.Add(node);
            return true;
        }

        /// <summary>
        /// Makes the same selection as ForClass but returns the writable List type, and is private
        /// so only RegisterNode mutates the catalog. Both methods read and fill the same
        /// ExtensionClassNodes dictionary, so they must keep agreeing on which list belongs to
        /// which class.
        /// </summary>
        private static List<UpgradeNode> GetMutableClassNodes(PlayerClass playerClass)
        {
            switch (playerClass)
            {
                case PlayerClass.Warrior:
                    return WarriorNodes;
                case PlayerClass.Shooter:
                    return ShooterNodes;
                case PlayerClass.Mage:
                    return MageNodes;
                default:
                    // Creating the list here means a class first seen through RegisterNode gets
                    // the very instance that a later ForClass or Find call returns, so registered
                    // nodes are visible there.
                    if (!ExtensionClassNodes.TryGetValue(playerClass, out List<UpgradeNode> extension))
                    {
                        extension = new List<UpgradeNode>();
                        ExtensionClassNodes[playerClass] = extension;
                    }
                    return extension;
            }
        }
    }
}
