/*
 * Adds content through the content API as a second plug-in. When it wakes, it registers a knight
 * class with a start effect, a node in that class's tree, and a node in the general tree. It then
 * logs the three booleans those calls return.
 */
using BepInEx;
using Calvario.RoundsRpg.Api;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The one short example of the content API: a second plug-in that adds a class with a node of its own,
    /// and a node in the general tree.
    /// </summary>
    [BepInDependency("com.calvario.roundsrpg")]
    [BepInPlugin("com.example.roundsrpg.knight", "RPG knight example", "1.0.0")]
    public sealed class ExamplePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both the class registration and the class-node registration use this id, which ties the
        /// plate node to the knight class, so the two calls must share the value.
        /// </summary>
        public const int KnightClassId = 4;

        /// <summary>
        /// BepInDependency makes BepInEx load the named plug-in before this one, so the content API
        /// exists when Awake registers content.
        /// </summary>
        private void Awake()
        {
            // The Russian title, weapon and passive texts come before their English counterparts,
            // matching the Russian-first order of the localization helpers.
            bool knight = RpgContentApi.RegisterClassLocalized(KnightClassId,
                "Рыцарь", "Оружие ROUNDS и тяжёлые латы.", "Начинает с +25% максимального здоровья.",
                "Knight", "The ROUNDS weapon and heavy plate.", "Starts with +25% max health.",
                player =>
                {
                    // The start effect multiplies rather than adds: a maximum of 100 becomes 125.
                    player.data.maxHealth *= 1.25f;
                    // The heal amount is the new maximum, 125 in the example above, taken after
                    // the increase on the line before.
                    player.data.healthHandler.Heal(player.data.maxHealth);
                });
            // As in the class call, the Russian title and description come before the English
            // pair; the numbers and category that follow are passed through unchanged.
            bool plate = RpgContentApi.RegisterClassNodeLocalized(KnightClassId, "knight_plate",
                "Латы", "−10% скорости передвижения и +2 к блоку лечения за уровень.",
                "Plate", "−10% movement speed and +2 block healing per level.",
                2, 3, UpgradeCategory.Defense, 0, 0,
                (player, level) =>
                {
                    // Each run scales the current movement speed by 0.9, so two runs give 0.9 ×
                    // 0.9 = 0.81 of the starting value.
                    player.GetComponent<CharacterStatModifiers>().movementSpeed *= 0.9f;
                    // Unlike the speed change, this is additive: every run adds a flat 2 to block
                    // healing.
                    player.data.block.healing += 2f;
                    Logger.LogInfo("Plate level " + level + " applied to player " + player.playerID);
                });
            // This node passes a single title and description, with no separate English pair.
            bool sprint = RpgContentApi.RegisterGeneralNode("example_sprint", "Sprint", "+10% movement speed per level.",
                1, 3, UpgradeCategory.Mobility, 260, 60,
                (player, level) => player.GetComponent<CharacterStatModifiers>().movementSpeed *= 1.1f);
            Logger.LogInfo("Registered the knight class: " + knight + ", its plate node: " + plate + ", the sprint node: " + sprint);
        }
    }
}
