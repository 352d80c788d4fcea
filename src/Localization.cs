/*
 * Picks the interface language from the plug-in's config entry and returns node, class and element
 * texts in that language. Only "ru" gives Russian, and then the stored Russian text is returned
 * unchanged. Every other code gets English, resolved in this order: an explicit English field
 * where the type has one, then the table or switch keyed by id, then the Russian text. SetLanguage
 * writes only listed codes and saves the config when the plug-in instance exists. The class and
 * element lookups turn a null object into an empty string.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Russian text is stored on the node, class and element objects. English comes from an
    /// explicit English field first, then these tables, and otherwise falls back to the Russian
    /// text.
    /// </summary>
    internal static class Localization
    {
        /// <summary>
        /// Pairs the code kept in config with the name shown to players.
        /// </summary>
        internal sealed class LanguageOption
        {
            internal string Code { get; }
            internal string DisplayName { get; }

            internal LanguageOption(string code, string displayName)
            {
                Code = code;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// The order matters: SelectedLanguage falls back to index 0. A code added here is accepted
        /// by FindLanguage and SetLanguage, but Text still returns English for it, because only
        /// "ru" selects Russian.
        /// </summary>
        private static readonly List<LanguageOption> SupportedLanguageList =
            new List<LanguageOption>
            {
                new LanguageOption("en", "English"),
                new LanguageOption("ru", "Russian")
            };

        /// <summary>
        /// Read-only view of the same list, so callers cannot add or remove languages.
        /// </summary>
        internal static IReadOnlyList<LanguageOption> Languages => SupportedLanguageList;
        /// <summary>
        /// Until the config entry is bound, the language is English.
        /// </summary>
        internal static string LanguageCode => MainPlugin.InterfaceLanguage == null
            ? "en"
            : MainPlugin.InterfaceLanguage.Value;
        /// <summary>
        /// An unknown stored code shows as the first entry, English. IsEnglish and IsRussian are
        /// then both false, and Text returns the English string.
        /// </summary>
        internal static LanguageOption SelectedLanguage => FindLanguage(LanguageCode) ?? SupportedLanguageList[0];
        /// <summary>
        /// The comparison is exact and case-sensitive, which is why SetLanguage always stores the
        /// listed lower-case code.
        /// </summary>
        internal static bool IsEnglish => LanguageCode == "en";
        internal static bool IsRussian => LanguageCode == "ru";
        /// <summary>
        /// The Russian argument comes first.
        /// </summary>
        internal static string Text(string russian, string english) => IsRussian ? russian : english;

        /// <summary>
        /// Linear search over the list: "RU" returns the Russian option, and an unlisted or null
        /// code returns null.
        /// </summary>
        internal static LanguageOption FindLanguage(string code)
        {
            for (int i = 0; i < SupportedLanguageList.Count; i++)
            {
                // The match is case-insensitive, but SetLanguage stores the listed code. That
                // keeps the exact comparisons in IsEnglish and IsRussian working.
                if (string.Equals(SupportedLanguageList[i].Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    return SupportedLanguageList[i];
                }
            }
            return null;
        }

        internal static void SetLanguage(string code)
        {
            // A null entry means the config has not been bound yet.
            ConfigEntry<string> entry = MainPlugin.InterfaceLanguage;
            LanguageOption language = FindLanguage(code);
            // Unknown codes, or a config that isn't bound, leave the setting unchanged.
            if (entry == null || language == null)
            {
                return;
            }

            // Stores the listed code, so SetLanguage("EN") writes "en".
            entry.Value = language.Code;
            // The config is saved to disk only when the plugin instance exists.
            if (MainPlugin.Instance)
            {
                // If the plug-in instance does not exist, the new value is set but not written to
                // disk.
                MainPlugin.Instance.Config.Save();
            }
        }

        /// <summary>
        /// Keyed by node id. It is consulted only when the language is not Russian, the node has no
        /// English title and the node has no ApplyLevel; an id missing here falls back to the
        /// node's Russian title.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishNodeTitles =
            new Dictionary<string, string>
            {
                ["health_growth"] = "Toughness",
                ["health_lifesteal"] = "Bloodletting",
                ["health_lifesteal_damage"] = "Hunting Thirst",
                ["health_lifesteal_reserve"] = "Blood Reserve",
                ["health_parasite"] = "Parasite",
                ["health_regen"] = "Recovery",
                ["health_regen_health"] = "Vitality",
                ["health_regen_reserve"] = "Healthy Reserve",
                ["health_standing_regen"] = "Stillness",
                ["health_extra_life"] = "Extra life",
                ["attack_power"] = "Damage +5%",
                ["attack_projectile_speed"] = "Bullet Speed +10%",
                ["attack_projectile_size"] = "Attack Size +10%",
                ["attack_speed"] = "Fire Rate +10%",
                ["attack_bounce"] = "Bounce +1",
                ["attack_damage_size"] = "Damage and Size",
                ["attack_cooldown_size"] = "Size and Cooldown",
                ["attack_rapid_fire"] = "Barrage",
                ["attack_homing"] = "Homing",
                ["attack_bounce_mastery"] = "Bounce Master",
                ["defense_armor"] = "Defense",
                ["defense_block_duration"] = "Extended Shield",
                ["defense_block"] = "Fast Shield",
                ["defense_evade"] = "Evasion",
                ["defense_resistance"] = "Damage Reduction",
                ["defense_block_health"] = "Hardened Shield",
                ["defense_evade_resistance"] = "Evasive Defense",
                ["defense_bulwark"] = "Restorative Shield",
                ["defense_damage_over_time"] = "Delayed Damage",
                ["defense_aegis"] = "Extra shield",
                ["mobility_speed"] = "Mobility",
                ["mobility_jump"] = "Jump",
                ["mobility_agility"] = "Agility",
                ["mobility_double_jump"] = "Double Jump",
                ["mobility_dash"] = "Swift Dash",
                ["warrior_core_damage"] = "Sword Damage +5%",
                ["warrior_core_sword_size"] = "Sword Size +5%",
                ["warrior_core_rotation"] = "Mouse Follow +10%",
                ["warrior_common_damage"] = "Sword Damage +10%",
                ["warrior_common_movement"] = "Movement Speed +5%",
                ["warrior_lunge"] = "Lunge",
                ["warrior_slow"] = "Slow Target",
                ["warrior_subclass_short"] = "Short Sword",
                ["warrior_short_attack"] = "Attack Rate +10%",
                ["warrior_short_movement"] = "Run Speed +10%",
                ["warrior_short_dash"] = "Shield Dash",
                ["warrior_subclass_standard"] = "Standard Sword",
                ["warrior_standard_size"] = "Sword Size +5%",
                ["warrior_standard_attack"] = "Attack Rate +5%",
                ["warrior_standard_damage"] = "Sword Damage +10%",
                ["warrior_subclass_heavy"] = "Large Sword",
                ["warrior_heavy_size"] = "Sword Size +10%",
                ["warrior_heavy_damage"] = "Sword Damage +20%",
                ["warrior_heavy_overhead"] = "Overhead Swing",
                ["shooter_rate"] = "Quick Trigger",
                ["shooter_magazine"] = "Extended Magazine",
                ["shooter_burst"] = "Burst Fire",
                ["shooter_reload"] = "Quick Reload",
                ["mage_power"] = "Elemental Power",
                ["mage_duration"] = "Echo Duration",
                ["mage_control"] = "Area of Effect"
            };

        /// <summary>
        /// Uses the same node ids as the title table. NodeDescription reads it under the same
        /// conditions, and a missing id falls back to the Russian description.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishNodeDescriptions =
            new Dictionary<string, string>
            {
                ["health_growth"] = "+10% max health per level.",
                ["health_lifesteal"] = "Steal 15% of damage dealt as health per level.",
                ["health_lifesteal_damage"] = "+7.5% life steal and +2.5% damage per level.",
                ["health_lifesteal_reserve"] = "+7.5% life steal and +5% max health per level.",
                ["health_parasite"] = "Hits infect the target and deal damage over 4 seconds. +20% health, +50% life steal and +10% damage.",
                ["health_regen"] = "Regenerate 0.5% max health per second per level.",
                ["health_regen_health"] = "+20% max health per level.",
                ["health_regen_reserve"] = "+0.3% regeneration per second and +5% max health per level.",
                ["health_standing_regen"] = "Regeneration doubles while standing still. +30% max health and +5% regeneration per second.",
                ["health_extra_life"] = "Permanent upgrade: +1 extra respawn each round. This purchase is not consumed when used.",
                ["attack_power"] = "+5% damage per level.",
                ["attack_projectile_speed"] = "Projectiles fly 10% faster per level.",
                ["attack_projectile_size"] = "Projectile size and hitbox increase by 10% per level.",
                ["attack_speed"] = "The weapon attacks 10% more often per level.",
                ["attack_bounce"] = "+1 projectile bounce per level.",
                ["attack_damage_size"] = "+5% damage and +5% attack size per level.",
                ["attack_cooldown_size"] = "Attack cooldown is 5% shorter and attack size 5% larger per level.",
                ["attack_rapid_fire"] = "Special: fire rate +1000%, +12 ammo and −50% damage.",
                ["attack_homing"] = "Special: projectiles seek the nearest enemy and deal +15% damage.",
                ["attack_bounce_mastery"] = "Unique: +5 bounces, +10% damage and +80% base damage per bounce.",
                ["defense_armor"] = "Damage received is reduced by 4% per level.",
                ["defense_block_duration"] = "Shield action lasts 0.1 seconds longer per level.",
                ["defense_block"] = "Shield cooldown is 5% shorter per level.",
                ["defense_evade"] = "Chance to completely dodge a hit increases by 2% per level.",
                ["defense_resistance"] = "Damage received is reduced by an additional 8% per level.",
                ["defense_block_health"] = "Shield cooldown is 2.5% shorter and max health is 5% higher per level.",
                ["defense_evade_resistance"] = "Dodge chance +1% and damage received −4% per level.",
                ["defense_bulwark"] = "Special: blocking restores 2.5% max health, lasts 0.5 seconds longer and recharges 10% faster.",
                ["defense_damage_over_time"] = "Damage received is spread over 4 seconds. Blocking does not cancel the remaining ticks.",
                ["defense_aegis"] = "Special: gain a separate second shield charge with its own recharge.",
                ["mobility_speed"] = "+5% movement speed per level.",
                ["mobility_jump"] = "+8% jump height per level.",
                ["mobility_agility"] = "+8% movement speed per level.",
                ["mobility_double_jump"] = "Special: gain one extra mid-air jump.",
                ["mobility_dash"] = "Special: +25% movement speed and one extra jump.",
                ["warrior_core_damage"] = "+5% sword damage per level.",
                ["warrior_core_sword_size"] = "+5% sword length and hitbox radius per level.",
                ["warrior_core_rotation"] = "+10% speed at which the sword follows the mouse per level.",
                ["warrior_common_damage"] = "+10% sword damage per level.",
                ["warrior_common_movement"] = "+5% movement speed per level.",
                ["warrior_lunge"] = "Attack thrusts the blade forward for +65% reach and +25% damage without pushing your character.",
                ["warrior_slow"] = "Sword hits slow the target by 35% for 1.25 seconds. Another hit refreshes the duration.",
                ["warrior_subclass_short"] = "+40% attack rate, −30% damage and −40% sword size.",
                ["warrior_short_attack"] = "+10% sword attack rate per level.",
                ["warrior_short_movement"] = "+10% movement speed per level.",
                ["warrior_short_dash"] = "Activating the shield launches you in the direction of the sword.",
                ["warrior_subclass_standard"] = "+10% sword damage.",
                ["warrior_standard_size"] = "+5% sword length and hitbox radius per level.",
                ["warrior_standard_attack"] = "+5% sword attack rate per level.",
                ["warrior_standard_damage"] = "+10% sword damage per level.",
                ["warrior_subclass_heavy"] = "+40% damage and sword size, −20% attack rate and −45% sword mouse-follow speed.",
                ["warrior_heavy_size"] = "+10% sword length and hitbox radius per level.",
                ["warrior_heavy_damage"] = "+20% sword damage per level.",
                ["warrior_heavy_overhead"] = "While the sword moves downward, it deals 20% more damage and follows your aim 50% faster.",
                ["shooter_rate"] = "Fire rate +12% per level.",
                ["shooter_magazine"] = "+2 rounds per magazine per level.",
                ["shooter_burst"] = "+1 projectile per shot; requires Extended Magazine.",
                ["shooter_reload"] = "Reload 15% faster per level.",
                ["mage_power"] = "+15% damage for magic bullets and effects per level.",
                ["mage_duration"] = "+20% effect duration per level.",
                ["mage_control"] = "+20% explosion and acid cloud radius per level."
            };

        /// <summary>
        /// Keyed by element id. This table is the only English source for element titles, because
        /// ElementTitle checks no English field.
        /// </summary>
        private static readonly Dictionary<MageElement, string> EnglishElementTitles =
            new Dictionary<MageElement, string>
            {
                [MageElement.Fire] = "Fire",
                [MageElement.Poison] = "Poison",
                [MageElement.Ice] = "Ice",
                [MageElement.Explosion] = "Explosion",
                [MageElement.Stun] = "Stun",
                [MageElement.AcidCloud] = "Acid Cloud",
                [MageElement.Parasite] = "Parasite"
            };

        /// <summary>
        /// The only English source for element descriptions; ElementDescription falls back to the
        /// Russian text for elements not listed.
        /// </summary>
        private static readonly Dictionary<MageElement, string> EnglishElementDescriptions =
            new Dictionary<MageElement, string>
            {
                [MageElement.Fire] = "Sets the target on fire and deals damage over time.",
                [MageElement.Poison] = "Poisons the target with a series of small hits.",
                [MageElement.Ice] = "Briefly immobilizes the target.",
                [MageElement.Explosion] = "Damages players around the point of impact.",
                [MageElement.Stun] = "Stuns the target briefly.",
                [MageElement.AcidCloud] = "Leaves a cloud that damages players standing in it.",
                [MageElement.Parasite] = "Infects the target and deals damage over time."
            };

        /// <summary>
        /// Checks run in a fixed order: null, Russian, explicit English title, ApplyLevel, id
        /// table, Russian title.
        /// </summary>
        internal static string NodeTitle(UpgradeNode node)
        {
            // Null yields an empty string. In Russian, the stored Title is returned as is.
            if (node == null || IsRussian) return node == null ? string.Empty : node.Title;
            // An English title that is empty or only whitespace counts as missing.
            if (!string.IsNullOrWhiteSpace(node.EnglishTitle)) return node.EnglishTitle;
            // Nodes with their own ApplyLevel skip the Id table and show their Russian title
            // unless an English title is set.
            if (node.ApplyLevel != null) return node.Title;
            return EnglishNodeTitles.TryGetValue(node.Id, out string title) ? title : node.Title;
        }

        /// <summary>
        /// Follows the same order as NodeTitle, using the description fields and the description
        /// table.
        /// </summary>
        internal static string NodeDescription(UpgradeNode node)
        {
            if (node == null || IsRussian) return node == null ? string.Empty : node.Description;
            if (!string.IsNullOrWhiteSpace(node.EnglishDescription)) return node.EnglishDescription;
            // As in NodeTitle, nodes with ApplyLevel never use the Id table.
            if (node.ApplyLevel != null) return node.Description;
            return EnglishNodeDescriptions.TryGetValue(node.Id, out string description)
                ? description
                : node.Description;
        }

        /// <summary>
        /// Falls back in the same way as the node lookups, except that the fixed texts come from a
        /// switch on the class id instead of a table; a whitespace-only English title counts as
        /// missing.
        /// </summary>
        internal static string ClassTitle(PlayerClassInfo info)
        {
            if (info == null || IsRussian) return info?.Title ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(info.EnglishTitle)) return info.EnglishTitle;
            // Classes without an English field use these texts; unlisted ids fall back to the
            // Russian text.
            switch (info.Id)
            {
                case PlayerClass.Warrior: return "Warrior";
                case PlayerClass.Shooter: return "Shooter";
                case PlayerClass.Mage: return "Mage";
                default: return info.Title;
            }
        }

        /// <summary>
        /// Same order as ClassTitle: explicit English weapon text, then the fixed text for Warrior,
        /// Shooter and Mage, then the Russian weapon text.
        /// </summary>
        internal static string ClassWeapon(PlayerClassInfo info)
        {
            if (info == null || IsRussian) return info?.Weapon ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(info.EnglishWeapon)) return info.EnglishWeapon;
            switch (info.Id)
            {
                case PlayerClass.Warrior: return "Sword. Choose the short, standard, or large subclass in the skill tree.";
                case PlayerClass.Shooter: return "Standard ROUNDS weapon with no starting penalties.";
                case PlayerClass.Mage: return "Bullets gain the selected elemental effect.";
                default: return info.Weapon;
            }
        }

        /// <summary>
        /// Same order again for the passive text, with the same three fixed classes.
        /// </summary>
        internal static string ClassPassive(PlayerClassInfo info)
        {
            if (info == null || IsRussian) return info?.Passive ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(info.EnglishPassive)) return info.EnglishPassive;
            switch (info.Id)
            {
                case PlayerClass.Warrior: return "Choosing one sword subclass locks the other two branches.";
                case PlayerClass.Shooter: return "The tree improves fire rate, magazine size, burst fire, and reload speed.";
                case PlayerClass.Mage: return "Choose fire, poison, ice, explosion, stun, or acid cloud.";
                default: return info.Passive;
            }
        }

        /// <summary>
        /// Elements have no explicit English field here, so the table is the only English source
        /// before the Russian fallback.
        /// </summary>
        internal static string ElementTitle(MageElementInfo element)
        {
            if (element == null || IsRussian) return element?.Title ?? string.Empty;
            // Elements missing from the table keep their Russian title.
            return EnglishElementTitles.TryGetValue(element.Id, out string title)
                ? title
                : element.Title;
        }

        /// <summary>
        /// Same path as ElementTitle, using the description table and the description field.
        /// </summary>
        internal static string ElementDescription(MageElementInfo element)
        {
            if (element == null || IsRussian) return element?.Description ?? string.Empty;
            return EnglishElementDescriptions.TryGetValue(element.Id, out string description)
                ? description
                : element.Description;
        }
    }
}
