/*
 * Tests the settings menu, the shop-points value shared through the Photon room, and the RPCs that
 * carry shop choices. They also check the waiting notice for remote pickers and the language
 * lookup with its fallback order for English text. NetHost is a helper that the game mode tests
 * use as well. It runs text commands on the host and returns everything they printed, which the
 * tests then search for log lines. Its Restore method undoes the room, config and coroutine state
 * that these tests change.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Calvario.RoundsRpgMod;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Runs host commands and returns what they printed.</summary>
    internal static class NetHost
    {
        /// <summary>
        /// The room custom property the tests read and remove to see what the master has published.
        /// </summary>
        internal const string ShopPointsProperty = "com.calvario.roundsrpg.shopPoints";

        /// <summary>
        /// Console.Out is redirected only while the commands run and is always put back in finally,
        /// so an exception in one command still leaves the console as it was.
        /// </summary>
        internal static string Run(params string[] commands)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (string command in commands) Host.Execute(command);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        internal static bool Drawn(string text) => GUI.LastRepaint.Any(d => d.Text == text);

        /// <summary>Stops the game modes' pick loops and puts the settings, their file and the room back.</summary>
        internal static void Restore()
        {
            Host.ArmsRace.StopAllCoroutines();
            Host.Rwf.StopAllCoroutines();
            // Without this, a value the master published could still be in the room and be read by
            // the next test.
            PhotonNetwork.CurrentRoom.CustomProperties.Remove(ShopPointsProperty);
            MainPlugin.InterfaceLanguage.Value = "en";
            MainPlugin.PointsPerCardChoice.Value = 3;
            // Saving writes the restored values to the config file, which other tests read
            // directly.
            MainPlugin.Instance.Config.Save();
        }
    }

    public class NetworkTests
    {
        private static string Config => File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.calvario.roundsrpg.cfg"));
        private static object RoomPoints => PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(NetHost.ShopPointsProperty, out object value) ? value : null;

        [Fact]
        public void SettingsMenuSwitchesLanguageSavesPointsAndTheMasterPublishesThem()
        {
            TestHost.Fresh();
            try
            {
                string menu = NetHost.Run("menu");
                // The menu is printed as indented lines, each with its widget kind, and every
                // check includes the two leading spaces and the newline.
                foreach (string line in new[] { "SKILL TREE RPG OPTIONS (text)", "LANGUAGE: English (button)", "[X] English (button)",
                    "[ ] Russian (button)", "POINTS PER SHOP: 3 (slider 3)", "THE LOBBY HOST SETS SHOP POINTS (text)" })
                    Assert.Contains("  " + line + "\n", menu);

                menu = NetHost.Run("menu press [ ] Russian");
                Assert.Contains("  LANGUAGE: Russian (button)\n", menu);
                Assert.Contains("  [ ] English (button)\n  [X] Russian (button)\n", menu);
                // The language choice is saved to the config file as soon as it is pressed.
                Assert.Contains("Language = ru", Config);

                menu = NetHost.Run("net master", "menu", "menu slide 7");
                Assert.Contains("  POINTS PER SHOP: 7 (slider 7)\n", menu);
                Assert.Contains("PointsPerCardChoice = 7", Config);
                Assert.Equal(7, RoomPoints);
                // After the property is removed, one frame is enough for the master to publish 7
                // again.
                PhotonNetwork.CurrentRoom.CustomProperties.Remove(NetHost.ShopPointsProperty);
                TestHost.Frames(1);
                Assert.Equal(7, RoomPoints);
                NetHost.Run("pick 0");
                // A pick gives the published 7 points, not the default 3.
                Assert.Equal(7, SkillTreeRuntime.GetProgress(0).Points);

                menu = NetHost.Run("net client", "menu", "menu slide 4");
                Assert.Contains("the slider is locked", menu);
                // On a client the slider is locked and shows the room's value, 7, and the 4 is
                // written neither to the shown value nor to the config.
                Assert.Contains("  POINTS PER SHOP: 7 (slider 7, locked)\n", menu);
                Assert.Equal(7, MainPlugin.PointsPerCardChoice.Value);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void EffectivePointsPerShopIsClampedAndAClientTakesTheRoomValue()
        {
            TestHost.Fresh();
            try
            {
                MainPlugin.PointsPerCardChoice.Value = 25;
                // The value is capped at 20, so 25 gives 20.
                Assert.Equal(20, NetworkBridge.EffectivePointsPerShop);

                MainPlugin.PointsPerCardChoice.Value = 5;
                Host.Execute("net master");
                PhotonNetwork.CurrentRoom.CustomProperties[NetHost.ShopPointsProperty] = 9;
                // The master always uses its own setting and ignores the room value of 9.
                Assert.Equal(5, NetworkBridge.EffectivePointsPerShop);
                Host.Execute("net client");
                Assert.Equal(9, NetworkBridge.EffectivePointsPerShop);
                PhotonNetwork.CurrentRoom.CustomProperties[NetHost.ShopPointsProperty] = 30;
                // A client takes the room value, capped at 20 in the same way. When the room has
                // no value, the client falls back to its own setting of 5.
                Assert.Equal(20, NetworkBridge.EffectivePointsPerShop);
                PhotonNetwork.CurrentRoom.CustomProperties.Remove(NetHost.ShopPointsProperty);
                Assert.Equal(5, NetworkBridge.EffectivePointsPerShop);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void WaitingNoticeNamesTheRemotePicker()
        {
            TestHost.Fresh();
            Host.Execute("net master");
            NetHost.Run("pick 1");
            TestHost.Frames(1);
            // The notice shows the remote picker's nickname, and this machine does not open the
            // class window for that player.
            Assert.True(NetHost.Drawn("Waiting for upgrades\nActor2"));
            Assert.False(NetHost.Drawn("Class Selection"));

            PhotonNetwork.CurrentRoom.Players[2].NickName = " ";
            TestHost.Frames(1);
            // A blank nickname of a single space falls back to "Player" plus the actor number.
            Assert.True(NetHost.Drawn("Waiting for upgrades\nPlayer 2"));
        }

        [Fact]
        public void InARoomShopChoicesAndImpactsGoThroughRpcsAndALeaversPickIsCompleted()
        {
            TestHost.Fresh();
            try
            {
                string output = NetHost.Run("net master", "start", "frame", "press Mage", "press Confirm selection", "frame",
                    "press Buy 2 pts", "press Acid Cloud", "frame", "press Done — keep remaining points and continue", "frame");
                // In order, the expected log lines are: opening the shop, choosing the class,
                // buying mage_power, choosing element 5, and finishing the pick. The last argument
                // of each is the pick loop number, 1.
                Assert.Contains("[Photon] RPC RpcOpenParallelShop(1, [0,1], [0,1], 3) to AllViaServer", output);
                Assert.Contains("[Photon] RPC RpcSelectClass(0, 3, 1) to AllViaServer", output);
                Assert.Contains("[Photon] RPC RpcPurchase(0, 1, mage_power, 1) to AllViaServer", output);
                Assert.Contains("[Photon] RPC RpcChooseMageElement(0, 5, 1) to AllViaServer", output);
                Assert.Contains("[Photon] RPC RpcFinishPick(0, 1) to AllViaServer", output);
                PlayerProgress progress = SkillTreeRuntime.GetProgress(0);
                Assert.Equal(PlayerClass.Mage, progress.SelectedClass);
                Assert.Equal(1, progress.GetLevel(UpgradeTree.Class, "mage_power"));
                // The player started with 3 points and bought one 2-point level, which leaves 1.
                Assert.Equal(1, progress.Points);
                Assert.Equal(MageElement.AcidCloud, progress.SelectedElement);
                Assert.True(NetHost.Drawn("Waiting for upgrades\nActor2"));

                // Once player 1 leaves, its open pick is completed for it, the round starts, and a
                // shot from player 0 sends a mage impact with element 5 and creates an acid cloud
                // object.
                output = NetHost.Run("leave 1", "frame 2", "aim 0 1 0", "shoot 0", "frame 10");
                Assert.Empty(SkillTreeRuntime.PlayersStillPicking);
                Assert.Contains("[Arms Race] the game plays: round 1", output);
                Assert.Contains("[Photon] RPC RpcMageImpact(0, 1, 5, ", output);
                Assert.Contains(Engine.Objects, o => o.GetComponent<MageAcidCloud>());
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void ShopRpcsAreRefusedForAWrongPhaseOrASenderWhoDoesNotControlThePlayer()
        {
            TestHost.Fresh();
            try
            {
                NetHost.Run("net master", "start");
                NetworkBridge bridge = CardChoice.instance.GetComponent<NetworkBridge>();
                // Player 0 is controlled by the local actor and player 1 by actor 2, so each
                // message info is allowed to act for one player only.
                var local = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
                var remote = new PhotonMessageInfo(PhotonNetwork.CurrentRoom.Players[2]);
                PlayerProgress mine = SkillTreeRuntime.GetProgress(0), theirs = SkillTreeRuntime.GetProgress(1);

                // These three calls are refused: the first has the wrong loop number 2, the second
                // comes from an actor that does not control player 0, and the third has no sender.
                bridge.RpcSelectClass(0, (int)PlayerClass.Mage, 2, local);
                bridge.RpcSelectClass(0, (int)PlayerClass.Mage, 1, remote);
                bridge.RpcSelectClass(0, (int)PlayerClass.Mage, 1, default);
                Assert.Equal(PlayerClass.None, mine.SelectedClass);
                bridge.RpcSelectClass(0, (int)PlayerClass.Mage, 1, local);
                bridge.RpcSelectClass(1, (int)PlayerClass.Shooter, 1, remote);
                Assert.Equal(PlayerClass.Mage, mine.SelectedClass);
                Assert.Equal(PlayerClass.Shooter, theirs.SelectedClass);

                bridge.RpcChooseMageElement(0, (int)MageElement.Ice, 0, local);
                bridge.RpcChooseMageElement(0, (int)MageElement.Ice, 1, remote);
                // Both element choices are refused (loop 0, then the wrong sender), so player 0
                // keeps the default Fire.
                Assert.Equal(MageElement.Fire, mine.SelectedElement);
                bridge.RpcPurchase(1, (int)UpgradeTree.Class, "shooter_rate", 2, remote);
                bridge.RpcPurchase(1, (int)UpgradeTree.Class, "shooter_rate", 1, local);
                Assert.Equal(0, theirs.GetLevel(UpgradeTree.Class, "shooter_rate"));
                bridge.RpcFinishPick(1, 0, remote);
                bridge.RpcFinishPick(1, 1, local);
                // Finishing is refused for the wrong loop number and for the wrong sender, so
                // player 1 is still picking.
                Assert.True(SkillTreeRuntime.IsPlayerPicking(1));

                bridge.RpcFinishPick(1, 1, remote);
                bridge.RpcPurchase(1, (int)UpgradeTree.Class, "shooter_rate", 1, remote);
                Assert.False(SkillTreeRuntime.IsPlayerPicking(1));
                // After player 1 has finished, a purchase that is otherwise valid is refused,
                // because the player is no longer picking.
                Assert.Equal(0, theirs.GetLevel(UpgradeTree.Class, "shooter_rate"));
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void FindLanguageIgnoresCaseAndSetLanguageStoresTheListedCode()
        {
            TestHost.Fresh();
            try
            {
                Assert.Equal("ru", Localization.FindLanguage("RU").Code);
                Assert.Null(Localization.FindLanguage("de"));
                // Setting a language stores the code as it is listed, "ru", not the "RU" that was
                // passed, and an unknown code such as "de" leaves the setting unchanged.
                Localization.SetLanguage("RU");
                Assert.Equal("ru", MainPlugin.InterfaceLanguage.Value);
                Assert.True(Localization.IsRussian);
                Localization.SetLanguage("de");
                Assert.Equal("ru", MainPlugin.InterfaceLanguage.Value);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void EnglishTextComesFromTheEnglishFieldThenTheTableThenTheRussianText()
        {
            TestHost.Fresh();
            var own = new UpgradeNode("attack_power", "Свой", "Своё описание", 1, 1, UpgradeEffect.AttackPower, englishTitle: "Own", englishDescription: "Own text");
            var listed = new UpgradeNode("attack_power", "Урон", "Описание", 1, 1, UpgradeEffect.AttackPower);
            var unlisted = new UpgradeNode("attack_unlisted", "Безымянный", "Без перевода", 1, 1, UpgradeEffect.AttackPower);
            var extension = new UpgradeNode("attack_power", "Расширение", "Своё действие", 1, 1, UpgradeEffect.AttackPower, applyLevel: (player, level) => { });
            // English titles are taken from the node's own English field first, then from the
            // table by node id, then the Russian text is used. A node with its own applyLevel does
            // not take the table entry even though its id is attack_power.
            Assert.Equal(new[] { "Own", "Damage +5%", "Безымянный", "Расширение" }, new[] { own, listed, unlisted, extension }.Select(Localization.NodeTitle));
            Assert.Equal(new[] { "Own text", "+5% damage per level.", "Без перевода", "Своё действие" }, new[] { own, listed, unlisted, extension }.Select(Localization.NodeDescription));
            var warrior = new PlayerClassInfo(PlayerClass.Warrior, "Воин", "Меч", "Ветви");
            var knight = new PlayerClassInfo((PlayerClass)40, "Рыцарь", "Копьё", "Латы", null, "Knight");
            var squire = new PlayerClassInfo((PlayerClass)41, "Оруженосец", "Щит", "Служба");
            // Class titles follow the same order: the built-in Warrior comes from the table, the
            // Knight uses its English argument, and the squire falls back to its Russian title.
            Assert.Equal(new[] { "Warrior", "Knight", "Оруженосец" }, new[] { warrior, knight, squire }.Select(Localization.ClassTitle));
            Assert.Equal("Ice", Localization.ElementTitle(MageElements.Find(MageElement.Ice)));

            MainPlugin.InterfaceLanguage.Value = "ru";
            Assert.Equal("Свой", Localization.NodeTitle(own));
            Assert.Equal("Рыцарь", Localization.ClassTitle(knight));
            Assert.Equal("Лёд", Localization.ElementTitle(MageElements.Find(MageElement.Ice)));
            // The language is set back by hand here because this test does not call
            // NetHost.Restore.
            MainPlugin.InterfaceLanguage.Value = "en";
        }
    }
}
