/*
 * Validates content registrations from other mods and forwards them to the mod's class registry
 * and upgrade catalog. Class registration passes straight to PlayerClasses.Register. The four node
 * methods all funnel into the private RegisterNode: general nodes pass class id 0, and class nodes
 * first check that the id is positive and already registered. RegisterNode rejects bad input,
 * builds an UpgradeNode with no built-in effect and hands it to UpgradeCatalog.RegisterNode
 * together with replaceExisting. A class therefore has to be registered before its nodes, or the
 * class-node calls return false.
 */
using System;

namespace Calvario.RoundsRpg.Api
{
    /// <summary>
    /// Host-facing API for inserting RPG classes and upgrade nodes from another loaded BepInEx mod.
    /// Translated titles and descriptions use this mod's language preference. Each valid registration
    /// returns true; otherwise it returns false.
    /// </summary>
    public static class RpgContentApi
    {
        /// <summary>
        /// Performs no checks of its own, so the result is whatever PlayerClasses.Register returns;
        /// no English texts are passed.
        /// </summary>
        public static bool RegisterClass(int id, string title, string weapon, string passive, Action<Player>? applyBase)
        {
            return RoundsRpgMod.PlayerClasses.Register(id, title, weapon, passive, applyBase);
        }

        /// <summary>
        /// Same registry call as RegisterClass, with the three English strings appended as trailing
        /// arguments; nothing is validated in this layer.
        /// </summary>
        public static bool RegisterClassLocalized(
            int id,
            string title,
            string weapon,
            string passive,
            string englishTitle,
            string englishWeapon,
            string englishPassive,
            Action<Player>? applyBase)
        {
            return RoundsRpgMod.PlayerClasses.Register(
                id,
                title,
                weapon,
                passive,
                applyBase,
                englishTitle,
                englishWeapon,
                englishPassive);
        }

        /// <summary>
        /// Inserts a node into the shared upgrade tree. The graph fields place the node in the tree's matrix.
        /// </summary>
        public static bool RegisterGeneralNode(
            string id,
            string title,
            string description,
            int cost,
            int maxLevel,
            UpgradeCategory category,
            int graphX,
            int graphY,
            Action<Player, int>? applyLevel,
            string? prerequisiteId = null,
            int prerequisiteLevel = 0,
            bool replaceExisting = false,
            Func<int, float>? runtimeMultiplier = null)
        {
            // Class id 0 makes RegisterNode place the node in UpgradeTree.General, and the two
            // trailing nulls leave the node without English text.
            return RegisterNode(
                0,
                id,
                title,
                description,
                cost,
                maxLevel,
                category,
                graphX,
                graphY,
                applyLevel,
                prerequisiteId,
                prerequisiteLevel,
                replaceExisting,
                runtimeMultiplier,
                null,
                null);
        }

        /// <summary>
        /// Inserts a class-specific node. Call RegisterClass first, then pass its id.
        /// </summary>
        public static bool RegisterClassNode(
            int classId,
            string id,
            string title,
            string description,
            int cost,
            int maxLevel,
            UpgradeCategory category,
            int graphX,
            int graphY,
            Action<Player, int>? applyLevel,
            string? prerequisiteId = null,
            int prerequisiteLevel = 0,
            bool replaceExisting = false,
            Func<int, float>? runtimeMultiplier = null)
        {
            // Id 0 is reserved for general nodes in RegisterNode, so without this check a class
            // node with id 0 would land in the general tree. Negative ids and ids not yet known to
            // PlayerClasses are rejected before any node is built.
            if (classId <= 0
                || RoundsRpgMod.PlayerClasses.Find((RoundsRpgMod.PlayerClass)classId) is null)
            {
                return false;
            }

            return RegisterNode(
                classId,
                id,
                title,
                description,
                cost,
                maxLevel,
                category,
                graphX,
                graphY,
                applyLevel,
                prerequisiteId,
                prerequisiteLevel,
                replaceExisting,
                runtimeMultiplier,
                null,
                null);
        }

        /// <summary>
        /// Inserts a node whose title and description have matching Russian and English text.
        /// A null English argument uses the Russian text for that part of the node.
        /// </summary>
        public static bool RegisterGeneralNodeLocalized(
            string id,
            string title,
            string description,
            string? englishTitle,
            string? englishDescription,
            int cost,
            int maxLevel,
            UpgradeCategory category,
            int graphX,
            int graphY,
            Action<Player, int>? applyLevel,
            string? prerequisiteId = null,
            int prerequisiteLevel = 0,
            bool replaceExisting = false,
            Func<int, float>? runtimeMultiplier = null)
        {
            return RegisterNode(
                0,
                id,
                title,
                description,
                cost,
                maxLevel,
                category,
                graphX,
                graphY,
                applyLevel,
                prerequisiteId,
                prerequisiteLevel,
                replaceExisting,
                runtimeMultiplier,
                englishTitle,
                englishDescription);
        }

        /// <summary>
        /// Inserts a class-specific node with separate Russian and English text. Pass the id used
        /// by RegisterClassLocalized.
        /// </summary>
        public static bool RegisterClassNodeLocalized(
            int classId,
            string id,
            string title,
            string description,
            string? englishTitle,
            string? englishDescription,
            int cost,
            int maxLevel,
            UpgradeCategory category,
            int graphX,
            int graphY,
            Action<Player, int>? applyLevel,
            string? prerequisiteId = null,
            int prerequisiteLevel = 0,
            bool replaceExisting = false,
            Func<int, float>? runtimeMultiplier = null)
        {
            // Same class check as RegisterClassNode: the id must be positive and already
            // registered, or nothing is built.
            if (classId <= 0
                || RoundsRpgMod.PlayerClasses.Find((RoundsRpgMod.PlayerClass)classId) is null)
            {
                return false;
            }

            return RegisterNode(
                classId,
                id,
                title,
                description,
                cost,
                maxLevel,
                category,
                graphX,
                graphY,
                applyLevel,
                prerequisiteId,
                prerequisiteLevel,
                replaceExisting,
                runtimeMultiplier,
                englishTitle,
                englishDescription);
        }

        /// <summary>
        /// Shared path for all four public node methods. The description may be null and is stored
        /// as an empty string, but the title may not be blank.
        /// </summary>
        private static bool RegisterNode(
            int classId,
            string id,
            string title,
            string? description,
            int cost,
            int maxLevel,
            UpgradeCategory category,
            int graphX,
            int graphY,
            Action<Player, int>? applyLevel,
            string? prerequisiteId,
            int prerequisiteLevel,
            bool replaceExisting,
            Func<int, float>? runtimeMultiplier,
            string? englishTitle = null,
            string? englishDescription = null)
        {
            // Any one failure rejects the node, for example cost 0, maxLevel 0 or
            // prerequisiteLevel -1. A prerequisiteLevel of 0 passes, and prerequisiteId is not
            // checked against existing nodes here.
            if (string.IsNullOrWhiteSpace(id)
                || string.IsNullOrWhiteSpace(title)
                || cost < 1
                || maxLevel < 1
                || applyLevel is null
                || prerequisiteLevel < 0
                || !TryConvertCategory(category, out RoundsRpgMod.UpgradeCategory converted))
            {
                return false;
            }

            // Every nonzero class id selects the class tree, and the same id is cast to
            // PlayerClass and stored on the node.
            var tree = classId == 0 ? RoundsRpgMod.UpgradeTree.General : RoundsRpgMod.UpgradeTree.Class;
            // The effect is UpgradeEffect.None because behaviour comes from the applyLevel
            // callback. The null and 0 arguments fill constructor slots this API does not expose.
            // Duplicate handling with replaceExisting is left to the catalog, whose result is
            // returned.
            return RoundsRpgMod.UpgradeCatalog.RegisterNode(
                new RoundsRpgMod.UpgradeNode(
                    id,
                    title,
                    description ?? string.Empty,
                    cost,
                    maxLevel,
                    RoundsRpgMod.UpgradeEffect.None,
                    tree,
                    prerequisiteId,
                    prerequisiteLevel,
                    converted,
                    graphX,
                    graphY,
                    (RoundsRpgMod.PlayerClass)classId,
                    applyLevel,
                    runtimeMultiplier,
                    null,
                    0,
                    null,
                    0,
                    null,
                    englishTitle,
                    englishDescription),
                replaceExisting);
        }

        /// <summary>
        /// Maps the public enum to the mod's internal enum member by member, so adding a public
        /// member requires adding a case here.
        /// </summary>
        private static bool TryConvertCategory(UpgradeCategory category, out RoundsRpgMod.UpgradeCategory converted)
        {
            switch (category)
            {
                case UpgradeCategory.Health:
                    converted = RoundsRpgMod.UpgradeCategory.Health;
                    return true;
                case UpgradeCategory.Attack:
                    converted = RoundsRpgMod.UpgradeCategory.Attack;
                    return true;
                case UpgradeCategory.Defense:
                    converted = RoundsRpgMod.UpgradeCategory.Defense;
                    return true;
                case UpgradeCategory.Mobility:
                    converted = RoundsRpgMod.UpgradeCategory.Mobility;
                    return true;
                case UpgradeCategory.Utility:
                    converted = RoundsRpgMod.UpgradeCategory.Utility;
                    return true;
                // An undefined value, such as an int cast to the enum, returns false; Utility is
                // assigned only because an out parameter must be set.
                default:
                    converted = RoundsRpgMod.UpgradeCategory.Utility;
                    return false;
            }
        }
    }
}
