/*
 * Holds the fixed description of one upgrade: its texts, cost, level cap, effect, tree, category,
 * graph position, class, up to three prerequisite id/level pairs, an optional sword-style branch
 * and two optional callbacks. The constructor copies each argument into a get-only property
 * without checking it, so values cannot change after creation.
 */
namespace Calvario.RoundsRpgMod
{
    internal sealed class UpgradeNode
    {
        /// <summary>
        /// Only the first six arguments are required; left out, the rest give the General tree, the
        /// Utility category, position (0, 0), PlayerClass.None, no prerequisites and null callbacks
        /// and English texts.
        /// </summary>
        internal UpgradeNode(
            string id,
            string title,
            string description,
            int cost,
            int maxLevel,
            UpgradeEffect effect,
            UpgradeTree tree = UpgradeTree.General,
            string prerequisiteId = null,
            int prerequisiteLevel = 0,
            UpgradeCategory category = UpgradeCategory.Utility,
            int graphX = 0,
            int graphY = 0,
            PlayerClass classId = PlayerClass.None,
            System.Action<Player, int> applyLevel = null,
            System.Func<int, float> runtimeMultiplier = null,
            string secondaryPrerequisiteId = null,
            int secondaryPrerequisiteLevel = 0,
            string thirdPrerequisiteId = null,
            int thirdPrerequisiteLevel = 0,
            WarriorSwordStyle? warriorBranch = null,
            string englishTitle = null,
            string englishDescription = null)
        {
            Id = id;
            Title = title;
            Description = description;
            Cost = cost;
            MaxLevel = maxLevel;
            Effect = effect;
            Tree = tree;
            // A null prerequisite id leaves its level at whatever was passed, 0 by default.
            PrerequisiteId = prerequisiteId;
            PrerequisiteLevel = prerequisiteLevel;
            Category = category;
            GraphX = graphX;
            GraphY = graphY;
            ClassId = classId;
            // Both delegates may be null, since their defaults are null and nothing here replaces
            // them.
            ApplyLevel = applyLevel;
            RuntimeMultiplier = runtimeMultiplier;
            SecondaryPrerequisiteId = secondaryPrerequisiteId;
            SecondaryPrerequisiteLevel = secondaryPrerequisiteLevel;
            ThirdPrerequisiteId = thirdPrerequisiteId;
            ThirdPrerequisiteLevel = thirdPrerequisiteLevel;
            WarriorBranch = warriorBranch;
            EnglishTitle = englishTitle;
            EnglishDescription = englishDescription;
        }

        /// <summary>
        /// Every property has only a getter, so an instance is fixed once its constructor returns.
        /// </summary>
        internal string Id { get; }
        internal string Title { get; }
        internal string Description { get; }
        internal int Cost { get; }
        internal int MaxLevel { get; }
        internal UpgradeEffect Effect { get; }
        internal UpgradeTree Tree { get; }
        internal string PrerequisiteId { get; }
        internal int PrerequisiteLevel { get; }
        internal UpgradeCategory Category { get; }
        internal int GraphX { get; }
        internal int GraphY { get; }
        internal PlayerClass ClassId { get; }
        internal System.Action<Player, int> ApplyLevel { get; }
        internal System.Func<int, float> RuntimeMultiplier { get; }
        /// <summary>
        /// The second and third prerequisite slots use the same id-plus-level pairing as the first.
        /// </summary>
        internal string SecondaryPrerequisiteId { get; }
        internal int SecondaryPrerequisiteLevel { get; }
        internal string ThirdPrerequisiteId { get; }
        internal int ThirdPrerequisiteLevel { get; }
        /// <summary>
        /// Nullable, so a node passed no branch keeps null here rather than a default style.
        /// </summary>
        internal WarriorSwordStyle? WarriorBranch { get; }
        internal string EnglishTitle { get; }
        internal string EnglishDescription { get; }
    }
}
