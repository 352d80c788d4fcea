/*
 * Tests for the content API: a class and nodes registered by the example plugin must appear in the
 * class and skill windows and change player stats. Bad registrations must be refused and leave the
 * catalogs unchanged. A replacement node's runtime multiplier must take over the mage duration
 * value. Each test starts from TestHost.Fresh, and any test that replaces a built-in node puts the
 * original back in a finally block so later tests see the normal catalog.
 */
using System;
using System.Linq;
using Calvario.RoundsRpg.Api;
using Calvario.RoundsRpgMod;
using UpgradeCategory = Calvario.RoundsRpg.Api.UpgradeCategory;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ContentApiTests
    {
        /// <summary>
        /// Apply callback that does nothing, for registrations where only the result or the catalog
        /// contents are checked.
        /// </summary>
        private static readonly Action<Player, int> Nothing = (player, level) => { };

        [Fact]
        public void RegisteredClassAndNodesShowInTheWindowsAndApply()
        {
            TestHost.Fresh();
            // Six points leave room for two 2-point Plate purchases and one 1-point General
            // purchase later in the test.
            MainPlugin.PointsPerCardChoice.Value = 6;
            CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
            TestHost.Frames(1);
            // Class buttons are picked out by their 54-pixel height, so the order of the built-in
            // classes and the registered Knight is checked as well as their presence.
            Assert.Equal(new[] { "Warrior", "Shooter", "Mage", "Knight" },
                GUI.LastRepaint.Where(d => d.Kind == "Button" && d.Rect.height == 54f).Select(d => d.Text));
            Assert.True(TestHost.Press("Knight"));
            Assert.True(TestHost.Press("Confirm selection"));
            TestHost.Frames(1);
            Player player = TestHost.Player(0);
            // Against the default of 100 that player 0 has after a new game in GameModeTests, 125
            // shows the Knight's class bonus was applied when the choice was confirmed.
            Assert.Equal(125f, player.data.maxHealth);
            Assert.Contains(GUI.LastRepaint, d => d.Text == "Plate  —  0/3");

            Assert.True(TestHost.Press("Buy 2 pts"));
            Assert.True(TestHost.Press("Buy 2 pts"));
            var stats = player.GetComponent<CharacterStatModifiers>();
            Assert.Equal(0.81f, stats.movementSpeed, 4);
            Assert.Equal(4f, player.data.block.healing);
            // The expected speed and health after this reset are the same as before it.
            Host.Execute("reset 0");
            Assert.Equal(0.81f, stats.movementSpeed, 4);
            Assert.Equal(125f, player.data.maxHealth);

            Assert.True(TestHost.Press("General skills"));
            TestHost.Frames(1);
            // The click target is worked out from the centre diamond's rectangle, so the test
            // follows the graph layout; the offset is where the test expects the example_sprint
            // node to sit.
            Vector2 centre = GUI.LastRepaint.First(d => d.Text == "×").Rect.position + new Vector2(12.32f, 12.32f);
            TestHost.Click(centre.x + 260f, centre.y + 54f);
            Assert.True(TestHost.Press("Buy · 1"));
            // The sprint level multiplies the speed that Plate left: 0.81 × 1.1 = 0.891.
            Assert.Equal(0.81f * 1.1f, stats.movementSpeed, 4);
            Assert.Equal(1, SkillTreeRuntime.GetProgress(0).GetLevel(UpgradeTree.General, "example_sprint"));
        }

        /// <summary>
        /// Each refused call must leave both the node catalog and the class list the same size.
        /// </summary>
        [Fact]
        public void BadRegistrationsReturnFalseAndChangeNothing()
        {
            TestHost.Fresh();
            int general = UpgradeCatalog.General.Count;
            int classes = PlayerClasses.All.Count;
            // The refused cases, in order: a blank node id, class id 9, the Knight's class id
            // registered a second time, and an existing node id without replaceExisting.
            Assert.False(RpgContentApi.RegisterGeneralNode(" ", "Title", "", 1, 1, UpgradeCategory.Health, 0, 0, Nothing));
            Assert.False(RpgContentApi.RegisterClassNode(9, "test_node", "Title", "", 1, 1, UpgradeCategory.Health, 0, 0, Nothing));
            Assert.False(RpgContentApi.RegisterClass(ExamplePlugin.KnightClassId, "Title", "", "", null));
            Assert.False(RpgContentApi.RegisterGeneralNode("example_sprint", "Title", "", 1, 1, UpgradeCategory.Health, 0, 0, Nothing));
            Assert.Equal(general, UpgradeCatalog.General.Count);
            Assert.Equal(classes, PlayerClasses.All.Count);

            // Kept so the finally block can register the original Plate node again.
            UpgradeNode plate = UpgradeCatalog.Find(UpgradeTree.Class, (PlayerClass)ExamplePlugin.KnightClassId, "knight_plate");
            try
            {
                Assert.True(RpgContentApi.RegisterClassNode(ExamplePlugin.KnightClassId, "knight_plate", "Replaced", "", 1, 1,
                    UpgradeCategory.Defense, 0, 0, Nothing, replaceExisting: true));
                UpgradeNode replaced = UpgradeCatalog.ForClass((PlayerClass)ExamplePlugin.KnightClassId)[0];
                Assert.Equal("Replaced", replaced.Title);
                // Replacing by the same id swaps the Knight's node in place instead of adding a
                // second one.
                Assert.Single(UpgradeCatalog.ForClass((PlayerClass)ExamplePlugin.KnightClassId));
            }
            finally
            {
                UpgradeCatalog.RegisterNode(plate, true);
            }
        }

        [Fact]
        public void RegisteredNodesRuntimeMultiplierReplacesTheBuiltInFormula()
        {
            TestHost.Fresh();
            UpgradeNode duration = UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Mage, "mage_duration");
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Mage);
            SkillTreeRuntime.GetProgress(0).SetLevel(UpgradeTree.Class, "mage_duration", 2);
            // The built-in formula gives 1.44 at level 2.
            Assert.Equal(1.44f, SkillTreeRuntime.GetMageDurationMultiplier(0), 4);
            try
            {
                Assert.True(RpgContentApi.RegisterClassNode((int)PlayerClass.Mage, "mage_duration", "Echo", "", 2, 3,
                    UpgradeCategory.Utility, 0, 0, Nothing, replaceExisting: true, runtimeMultiplier: level => 1f + level));
                Assert.Equal(3f, SkillTreeRuntime.GetMageDurationMultiplier(0));
                Assert.True(RpgContentApi.RegisterClassNode((int)PlayerClass.Mage, "mage_duration", "Echo", "", 2, 3,
                    UpgradeCategory.Utility, 0, 0, Nothing, replaceExisting: true));
                // Registering again without a multiplier gives 1, not the built-in 1.44, so the
                // built-in formula is not restored for the replaced node.
                Assert.Equal(1f, SkillTreeRuntime.GetMageDurationMultiplier(0));
            }
            finally
            {
                UpgradeCatalog.RegisterNode(duration, true);
            }
        }
    }
}
