/*
 * Drives the skill-tree shop the way a player would, through the test host's frames, clicks and
 * button presses. It then checks both what is drawn and what the shop stores. Each test starts
 * with TestHost.Fresh. A pick is usually opened by starting the game's CardChoice.DoPick coroutine
 * and letting frames run, so the shop's windows replace the game's own card pick. The later tests
 * call SkillTreeRuntime directly to check purchase rules, the order of pickers and when the pick
 * completes. Text is matched exactly against the draws recorded by the last repaint.
 */
using System;
using System.IO;
using System.Linq;
using Calvario.RoundsRpgMod;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ShopTests
    {
        /// <summary>
        /// True when any draw recorded in the last repaint has exactly this text; labels with
        /// spacing or symbols must match character for character.
        /// </summary>
        private static bool Drawn(string text) => GUI.LastRepaint.Any(d => d.Text == text);
        /// <summary>
        /// Returns the first recorded draw with this text, so its rect and colour can be used;
        /// First throws if nothing matches, which fails the test.
        /// </summary>
        private static GUI.Drawn Find(string text) => GUI.LastRepaint.First(d => d.Text == text);

        /// <summary>A pick for player 0 and the class chosen through the class window.</summary>
        private static PlayerProgress PickClass(string className)
        {
            // Starts a pick for player 0 and lets one frame pass so the class window is drawn
            // before the presses look for its buttons.
            CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
            TestHost.Frames(1);
            // Press returns false when no matching button is found, so asserting on it fails early
            // if the window did not open.
            Assert.True(TestHost.Press(className));
            Assert.True(TestHost.Press("Confirm selection"));
            TestHost.Frames(1);
            // Returns the progress object itself, so later asserts see purchases made after this
            // call.
            return SkillTreeRuntime.GetProgress(0);
        }

        [Fact]
        public void PickOpensTheShopWithTheConfiguredPointsAndTheGamesOwnPickDoesNotRun()
        {
            TestHost.Fresh();
            // Console output is captured so the test can show that the game's own pick never wrote
            // its message.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
                TestHost.Frames(3);
            }
            finally
            {
                // Restored in finally so a failing frame does not leave the console redirected for
                // later tests.
                Console.SetOut(console);
            }
            // Three points come from the configured points per card choice, which this test leaves
            // unchanged.
            Assert.Equal(3, SkillTreeRuntime.GetProgress(0).Points);
            // The game still counts as picking while the shop is open; the shop, not the game's
            // pick, ends it.
            Assert.True(CardChoice.instance.IsPicking);
            Assert.DoesNotContain("the game's card pick ran", output.ToString());
            Assert.True(Drawn("Class Selection"));
        }

        [Fact]
        public void ClassWindowPreviewsThenConfirmSetsTheClassAndItsBase()
        {
            TestHost.Fresh();
            CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
            TestHost.Frames(1);
            GUI.Drawn shooter = Find("Shooter");
            // Clicking inside the Shooter entry only previews it: the description is drawn but the
            // selected class stays None until a confirm.
            TestHost.Click(shooter.Rect.x + 10f, shooter.Rect.y + 10f);
            TestHost.Frames(1);
            Assert.True(Drawn("The tree improves fire rate, magazine size, burst fire, and reload speed."));
            Assert.Equal(PlayerClass.None, SkillTreeRuntime.GetProgress(0).SelectedClass);

            // Pressing another class after the preview, then confirming, makes the last choice
            // win.
            Assert.True(TestHost.Press("Warrior"));
            Assert.True(TestHost.Press("Confirm selection"));
            TestHost.Frames(1);
            Player player = TestHost.Player(0);
            Gun gun = player.GetComponentInChildren<Gun>();
            Assert.Equal(PlayerClass.Warrior, SkillTreeRuntime.GetProgress(0).SelectedClass);
            // Choosing Warrior turns the gun into a sword: recoil is zeroed, every gun sprite
            // (inactive ones included) is hidden, and the named blade LineRenderer is shown.
            Assert.Equal(0f, gun.recoil);
            Assert.All(gun.GetComponentsInChildren<SpriteRenderer>(true), sprite => Assert.False(sprite.enabled));
            Assert.Contains(gun.GetComponentsInChildren<LineRenderer>(), line => line.name == "GPT RPG Sword Blade" && line.enabled);
            Assert.True(Drawn("Skill Tree"));
            Assert.True(Drawn("Large Sword"));
        }

        [Fact]
        public void GeneralGraphSelectsBuysPansAndTheCentreEndsThePick()
        {
            TestHost.Fresh();
            PlayerProgress progress = PickClass("Shooter");
            Assert.True(TestHost.Press("General skills"));
            TestHost.Frames(1);
            // The graph centre is derived from the rect of the × glyph drawn there; the offsets
            // below are measured from this point.
            Vector2 centre = Find("×").Rect.position + new Vector2(12.32f, 12.32f);

            // The node straight above the centre is Toughness. Buying one level spends 1 of the 3
            // points and raises max health from 100 to 110.
            TestHost.Click(centre.x, centre.y - 68.4f);
            TestHost.Frames(1);
            Assert.True(Drawn("Toughness  —  0/5"));
            Assert.True(TestHost.Press("Buy · 1"));
            Assert.Equal(1, progress.GetLevel(UpgradeTree.General, "health_growth"));
            Assert.Equal(2, progress.Points);
            Assert.Equal(110f, TestHost.Player(0).data.maxHealth, 3);

            // This node needs Damage +5% at level 1, which is not bought, so its Buy button cannot
            // be pressed.
            TestHost.Click(centre.x - 150f, centre.y - 54f);
            TestHost.Frames(1);
            Assert.True(Drawn("Requires: Damage +5% 1"));
            Assert.False(TestHost.Press("Buy · 2"));

            // A drag that starts on a node pans and never selects it; one on empty space pans too.
            Engine.GuiEvents(new UnityEngine.Event { type = UnityEngine.EventType.MouseDown, mousePosition = new Vector2(centre.x, centre.y + 68.4f) });
            Engine.GuiEvents(new UnityEngine.Event { type = UnityEngine.EventType.MouseDrag, mousePosition = new Vector2(centre.x + 30f, centre.y + 68.4f) });
            Engine.GuiEvents(new UnityEngine.Event { type = UnityEngine.EventType.MouseUp, mousePosition = new Vector2(centre.x + 30f, centre.y + 68.4f) });
            TestHost.Frames(1);
            // The drag started on the node below the centre, yet its details are not drawn, so the
            // drag did not select it.
            Assert.False(Drawn("Defense  —  0/5"));
            centre.x += 30f;
            // The drag moved the whole graph 30 px right, so the × glyph shifts by the same amount
            // and centre is moved to match.
            Assert.Equal(centre.x - 12.32f, Find("×").Rect.x, 2);

            // Clicking the centre closes the shop and ends the pick, leaving the 2 remaining
            // points unspent.
            TestHost.Click(centre.x, centre.y);
            TestHost.Frames(1);
            Assert.False(SkillTreeRuntime.IsPickActive);
            Assert.False(Drawn("Skill Tree"));
            Assert.Equal(2, progress.Points);
        }

        [Fact]
        public void ClassTabsBuyLockBranchesChooseElementsAndDoneEndsThePick()
        {
            TestHost.Fresh();
            // Twenty points per pick give enough for the 5-point sword-style purchase below.
            MainPlugin.PointsPerCardChoice.Value = 20;
            PlayerProgress warrior = PickClass("Warrior");
            // The sword-style cards are buttons with no text; the one right of x 1200 is taken as
            // the last such card. Buying it sets the Long style.
            GUI.Drawn large = GUI.LastRepaint.Last(d => d.Kind == "Button" && d.Rect.x > 1200f && d.Text == "");
            TestHost.Click(large.Rect.x + 60f, large.Rect.y + 20f);
            Assert.True(TestHost.Press("Buy · 5 pts"));
            Assert.Equal(WarriorSwordStyle.Long, warrior.SwordStyle);
            // After one style is bought, clicking the first style card shows the locked-branch
            // message instead of a Buy button.
            GUI.Drawn shortSword = GUI.LastRepaint.First(d => d.Kind == "Button" && d.Text == "");
            TestHost.Click(shortSword.Rect.x + 60f, shortSword.Rect.y + 20f);
            TestHost.Frames(1);
            Assert.True(Drawn("Branch locked: another subclass was selected."));

            // Each scenario starts from Fresh, so class, points and window state do not carry
            // over.
            TestHost.Fresh();
            PickClass("Shooter");
            Assert.False(GUI.LastRepaint.Single(d => d.Text == "Buy\n3 pts").Enabled);
            // A purchase arriving through ReceivePurchase, as from the network, updates the shown
            // current value on the next frame.
            SkillTreeRuntime.ReceivePurchase(0, UpgradeTree.Class, "shooter_reload");
            TestHost.Frames(1);
            Assert.True(Drawn("Current: reload time -15%"));

            TestHost.Fresh();
            PlayerProgress mage = PickClass("Mage");
            Assert.True(TestHost.Press("Ice"));
            TestHost.Frames(1);
            Assert.Equal(MageElement.Ice, mage.SelectedElement);
            // The chosen element's button is tinted; the other elements keep white.
            Assert.NotEqual(Color.white, Find("Ice").Color);
            Assert.Equal(Color.white, Find("Fire").Color);
            // Done ends both the shop's pick and the game's picking, and the remaining points stay
            // with the player.
            Assert.True(TestHost.Press("Done — keep remaining points and continue"));
            Assert.False(SkillTreeRuntime.IsPickActive);
            Assert.False(CardChoice.instance.IsPicking);
        }

        [Fact]
        public void WindowsSpeakRussian()
        {
            TestHost.Fresh();
            // Setting the interface language before the pick opens makes both windows draw Russian
            // labels, including node titles with their level counters.
            MainPlugin.InterfaceLanguage.Value = "ru";
            CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
            TestHost.Frames(1);
            Assert.True(Drawn("Выбор класса"));
            Assert.True(TestHost.Press("Маг"));
            Assert.True(TestHost.Press("Подтвердить выбор"));
            TestHost.Frames(1);
            Assert.True(Drawn("Древо прокачки"));
            Assert.True(Drawn("Кислота"));
            Assert.True(Drawn("Сила стихии  —  0/3"));
        }

        [Fact]
        public void CanPurchaseNeedsPointsLevelsPrerequisitesAndOneWarriorBranch()
        {
            TestHost.Fresh();
            PlayerProgress progress = SkillTreeRuntime.GetProgress(0);
            UpgradeNode growth = UpgradeCatalog.Find(UpgradeTree.General, PlayerClass.None, "health_growth");
            UpgradeNode parasite = UpgradeCatalog.Find(UpgradeTree.General, PlayerClass.None, "health_parasite");
            UpgradeNode extraLife = UpgradeCatalog.Find(UpgradeTree.General, PlayerClass.None, "health_extra_life");
            // CanPurchase needs free points, the node's own tree (the General node fails under
            // Class) and a level below the maximum of 5.
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, growth));
            progress.AddPoints(50);
            Assert.True(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, growth));
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class, growth));
            progress.SetLevel(UpgradeTree.General, "health_growth", 5);
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, growth));

            // The parasite node needs both lifesteal nodes; one of them is not enough.
            progress.SetLevel(UpgradeTree.General, "health_lifesteal_damage", 1);
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, parasite));
            progress.SetLevel(UpgradeTree.General, "health_lifesteal_reserve", 1);
            Assert.True(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, parasite));
            // Extra life needs the parasite and standing regeneration.
            progress.SetLevel(UpgradeTree.General, "health_parasite", 1);
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, extraLife));
            progress.SetLevel(UpgradeTree.General, "health_standing_regen", 1);
            Assert.True(SkillTreeRuntime.CanPurchase(0, UpgradeTree.General, extraLife));

            UpgradeNode shortSword = UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Warrior, "warrior_subclass_short");
            UpgradeNode heavySize = UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Warrior, "warrior_heavy_size");
            // Warrior subclass nodes need the Warrior class. Once the heavy branch is bought, the
            // short one is locked, heavy nodes open and standard-branch nodes stay closed.
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class, shortSword));
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Warrior);
            Assert.True(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class, shortSword));
            SkillTreeRuntime.ReceivePurchase(0, UpgradeTree.Class, "warrior_subclass_heavy");
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class, shortSword));
            Assert.True(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class, heavySize));
            Assert.False(SkillTreeRuntime.CanPurchase(0, UpgradeTree.Class,
                UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Warrior, "warrior_standard_size")));
        }

        [Fact]
        public void PickersChoicesAndCompletionFollowTheirRules()
        {
            TestHost.Fresh(3);
            // Three players pick in the order 1, 0, 2. The first in that order picks a class
            // first.
            SkillTreeRuntime.OpenShop(CardChoice.instance, new[] { 1, 0, 2 }, new int[0], 0);
            Assert.Equal(1, SkillTreeRuntime.ActiveClassPickerPlayerId);
            SkillTreeRuntime.ReceiveClassChoice(1, PlayerClass.Mage);
            // After player 1 chooses, no class picker is active while player 1 stays in the shop;
            // switching the host to master mode passes class picking to player 0.
            Assert.Null(SkillTreeRuntime.ActiveClassPickerPlayerId);
            Assert.Equal(1, SkillTreeRuntime.ActiveShopPlayerId);
            Host_Net("master");
            Assert.Equal(0, SkillTreeRuntime.ActiveClassPickerPlayerId);

            // A class cannot be changed once chosen. An element can be changed from Stun to
            // Poison, but the Parasite choice is refused and Poison stays.
            Assert.False(SkillTreeRuntime.GetProgress(1).ChooseClass(PlayerClass.Warrior));
            Assert.Equal(PlayerClass.Mage, SkillTreeRuntime.GetProgress(1).SelectedClass);
            Assert.True(SkillTreeRuntime.GetProgress(1).ChooseElement(MageElement.Stun));
            Assert.True(SkillTreeRuntime.GetProgress(1).ChooseElement(MageElement.Poison));
            Assert.False(SkillTreeRuntime.GetProgress(1).ChooseElement(MageElement.Parasite));
            Assert.Equal(MageElement.Poison, SkillTreeRuntime.GetProgress(1).SelectedElement);

            // The game's pick ends only after every listed picker completes, whatever the order.
            SkillTreeRuntime.CompletePick(1);
            SkillTreeRuntime.CompletePick(0);
            Assert.True(CardChoice.instance.IsPicking);
            SkillTreeRuntime.CompletePick(2);
            Assert.False(CardChoice.instance.IsPicking);
        }

        /// <summary>
        /// Runs a host network command such as "net master" through the example host's console.
        /// </summary>
        private static void Host_Net(string mode) => Example.Host.Execute("net " + mode);
    }
}
