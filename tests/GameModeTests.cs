/*
 * Tests how the skill shop fits into the game modes. At the start of an Arms Race match and at
 * each round end, one shop opens for all players together, and the match waits until every player
 * has finished. In RWF, points are paid only to the teams that did not win the round. In a Photon
 * room, each pick loop opens the shop through a single RpcOpenParallelShop call. New games and
 * rematches clear player progress, and a missing RPC falls back to RWF's own handler. Most tests
 * drive the host through NetHost.Run and call NetHost.Restore in finally, because the pick loops
 * and room state outlive a single test.
 */
using System;
using System.Linq;
using Calvario.RoundsRpgMod;
using Example;
using HarmonyLib;
using UnboundLib;
using Xunit;

namespace Tests
{
    public class GameModeTests
    {
        /// <summary>
        /// Ids of the players whose shop is still open, copied so later changes don't alter the
        /// array.
        /// </summary>
        private static int[] Picking => SkillTreeRuntime.PlayersStillPicking.ToArray();
        /// <summary>
        /// Unspent points of players 0 to players-1, in id order.
        /// </summary>
        private static int[] Points(int players) => Enumerable.Range(0, players).Select(id => SkillTreeRuntime.GetProgress(id).Points).ToArray();

        /// <summary>
        /// The first pending picker chooses a class when it has none, then leaves the shop with Done, or with the
        /// centre diamond of the warrior's graph.
        /// </summary>
        private static void FinishFirstPick(string className = "Shooter")
        {
            if (SkillTreeRuntime.ActiveClassPickerPlayerId.HasValue)
            {
                Assert.True(TestHost.Press(className));
                Assert.True(TestHost.Press("Confirm selection"));
                TestHost.Frames(1);
            }
            UnityEngine.GUI.Drawn centre = UnityEngine.GUI.LastRepaint.FirstOrDefault(drawn => drawn.Text == "×");
            // The 14-pixel offset puts the click inside the diamond's rectangle.
            if (centre != null) TestHost.Click(centre.Rect.x + 14f, centre.Rect.y + 14f);
            else Assert.True(TestHost.Press("Done — keep remaining points and continue"));
            TestHost.Frames(1);
        }

        /// <summary>Player 0 with a class, a bought level and points left.</summary>
        private static PlayerProgress Progressed()
        {
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Shooter);
            // Four points pay for the two purchases below, so the progress has a class, bought
            // levels and possibly points left over.
            SkillTreeRuntime.AddPoints(0, 4);
            SkillTreeRuntime.ReceivePurchase(0, UpgradeTree.Class, "shooter_rate");
            SkillTreeRuntime.ReceivePurchase(0, UpgradeTree.General, "health_growth");
            return SkillTreeRuntime.GetProgress(0);
        }

        /// <summary>
        /// A cleared player gets a new progress object, so a reference kept from before still shows
        /// the old levels and the identity check is what proves the reset.
        /// </summary>
        private static void AssertCleared(PlayerProgress old)
        {
            Assert.NotSame(old, SkillTreeRuntime.GetProgress(0));
            Assert.Equal(PlayerClass.None, SkillTreeRuntime.GetProgress(0).SelectedClass);
            Assert.Equal(0, SkillTreeRuntime.GetProgress(0).GetLevel(UpgradeTree.Class, "shooter_rate"));
        }

        [Fact]
        public void ArmsRaceStartAndRoundEndOpenOneShopForAllAndTheGameWaitsForEveryone()
        {
            TestHost.Fresh(3);
            try
            {
                string output = NetHost.Run("start", "frame");
                Assert.DoesNotContain("the game's card pick ran", output);
                Assert.Equal(new[] { 0, 1, 2 }, Picking);
                // Every player starts with the default of 3 points per shop that NetHost.Restore
                // sets.
                Assert.Equal(new[] { 3, 3, 3 }, Points(3));
                // Player 0 is a warrior: its sword spares player 1 beside it while the shops run, not once the round plays.
                for (int id = 0; id < 3; id++)
                {
                    Assert.False(GameManager.instance.isPlaying);
                    // Shops open one at a time in player id order, and the match stays paused
                    // until the last one is done.
                    Assert.Equal(id, SkillTreeRuntime.ActiveClassPickerPlayerId);
                    Assert.True(NetHost.Drawn("Class Selection"));
                    FinishFirstPick(id == 0 ? "Warrior" : "Shooter");
                    if (id > 0) continue;
                    // Fifty frames with player 1 still at full health show that the warrior's
                    // sword does no damage while the other shops are open.
                    TestHost.Frames(50);
                    Assert.Equal(100f, TestHost.Player(1).data.health);
                }
                TestHost.Frames(1);
                Assert.True(GameManager.instance.isPlaying);
                // One frame after the last shop closes the round is running, and the same sword
                // now hurts player 1.
                Assert.True(TestHost.Player(1).data.health < 100f);
                Assert.Equal(1, Host.ArmsRace.round);

                NetHost.Run("round 0", "frame");
                Assert.Equal(new[] { 0, 1, 2 }, Picking);
                // Player 0 won round 0 and so gets nothing more. Players 1 and 2 kept the 3 points
                // they left unspent and get 3 more, which makes 6.
                Assert.Equal(new[] { 3, 6, 6 }, Points(3));
                for (int id = 0; id < 3; id++)
                {
                    // The round number only moves to 2 once every player has closed their
                    // round-end shop.
                    Assert.Equal(1, Host.ArmsRace.round);
                    FinishFirstPick();
                }
                Assert.Equal(2, Host.ArmsRace.round);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void RwfRoundEndPaysOnlyTheTeamsThatDidNotWin()
        {
            TestHost.Fresh(3);
            try
            {
                NetHost.Run("game rwf", "start", "frame");
                for (int id = 0; id < 3; id++) FinishFirstPick();
                Assert.Equal(1, Host.Rwf.round);
                NetHost.Run("round 0 2", "frame");
                Assert.Equal(new[] { 0, 1, 2 }, Picking);
                // With players 0 and 2 named as winners, only player 1 goes from 3 to 6.
                Assert.Equal(new[] { 3, 6, 3 }, Points(3));
                for (int id = 0; id < 3; id++) FinishFirstPick();
                Assert.Equal(2, Host.Rwf.round);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void InARoomEachPickLoopOpensOneShopThroughTheRpc()
        {
            TestHost.Fresh(3);
            try
            {
                string output = NetHost.Run("net master", "start", "frame");
                FinishFirstPick();
                // Players 1 and 2 leave before the next frames, so the first loop can finish with
                // only player 0's choice.
                output += NetHost.Run("leave 1", "leave 2", "frame 2");
                Assert.Contains("[Arms Race] the game plays: round 1", output);
                // Exactly one line names the RPC: the whole loop opens one shared shop, not one
                // per player.
                Assert.Single(output.Split('\n'), line => line.Contains("RpcOpenParallelShop"));
                Assert.Contains("[Photon] RPC RpcOpenParallelShop(1, [0,1,2], [0,1,2], 3) to AllViaServer", output);
                Assert.DoesNotContain("the game's card pick ran", output);

                output = NetHost.Run("round 0", "frame");
                Assert.Single(output.Split('\n'), line => line.Contains("RpcOpenParallelShop"));
                // The first argument has moved from 1 to 2. The third list drops winner 0, so only
                // 1 and 2 are paid, and since they have left, only player 0 is still picking.
                Assert.Contains("[Photon] RPC RpcOpenParallelShop(2, [0,1,2], [1,2], 3) to AllViaServer", output);
                Assert.Equal(new[] { 0 }, Picking);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void ANewMatchEndsTheRunningPhase()
        {
            TestHost.Fresh();
            try
            {
                NetHost.Run("net client", "start", "frame 2");
                // As a client the local game starts no pick phase of its own.
                Assert.False(SkillTreeRuntime.IsPickActive);
                Host.ArmsRace.ResetMatch();
                NetHost.Run("frame 2");
                Assert.Equal(1, Host.ArmsRace.round);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void NewGameClearsProgressAndRwfChoicesGoThroughNetworkingManager()
        {
            TestHost.Fresh();
            try
            {
                PlayerProgress old = Progressed();
                NetHost.Run("start");
                AssertCleared(old);
                Assert.Equal(100f, TestHost.Player(0).data.maxHealth);
                // Stops the pick loop that "start" began, so it cannot change progress in the next
                // steps.
                Host.ArmsRace.StopAllCoroutines();
                old = Progressed();
                Assert.Contains("[Arms Race] match reset", NetHost.Run("choose REMATCH"));
                AssertCleared(old);

                NetHost.Run("game rwf");
                old = Progressed();
                GameManager.instance.isPlaying = true;
                NetHost.Run("start");
                // In RWF a start while the game is playing keeps the progress; only a start while
                // it is not playing clears it.
                Assert.Same(old, SkillTreeRuntime.GetProgress(0));
                GameManager.instance.isPlaying = false;
                NetHost.Run("start");
                AssertCleared(old);
                Host.Rwf.StopAllCoroutines();

                old = Progressed();
                string output = NetHost.Run("choose CONTINUE", "game arms");
                // A direct RWF rematch call made while Arms Race is the selected mode must not
                // reset the progress.
                RWF.RoundEndHandler.OnGameOverChoose("REMATCH");
                Assert.Contains("[RWF] Continue: the match goes on", output);
                Assert.DoesNotContain("handled by RWF's own menu code", output);
                Assert.Same(old, SkillTreeRuntime.GetProgress(0));
                output = NetHost.Run("game rwf", "choose REMATCH", "choose QUIT");
                Assert.Contains("[RWF] Rematch", output);
                AssertCleared(old);
                Assert.Contains("[RWF] match reset", output);
                // QUIT is not handled here; it goes to RWF's own menu code.
                Assert.Contains("[RWF] game-over choice QUIT handled by RWF's own menu code", output);
            }
            finally
            {
                NetHost.Restore();
            }
        }

        [Fact]
        public void GameOverChoiceFallsBackToRwfsOwnHandlerWhenTheRpcIsMissing()
        {
            TestHost.Fresh();
            // The Harmony id is only used to remove this patch again in finally, so other tests
            // run with the real RPC.
            var harmony = new Harmony("tests.missing-rpc");
            var rpc = AccessTools.Method(typeof(NetworkingManager), nameof(NetworkingManager.RPC));
            harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(GameModeTests), nameof(MissingRpc)));
            try
            {
                // The choice has to fall back to RWF's own handler, and the mod's Continue message
                // must not appear.
                string output = NetHost.Run("game rwf", "choose CONTINUE");
                Assert.Contains("[RWF] game-over choice CONTINUE handled by RWF's own menu code", output);
                Assert.DoesNotContain("[RWF] Continue", output);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }

        /// <summary>
        /// Harmony binds a prefix parameter to the original's argument with the same name. Throwing
        /// here makes every NetworkingManager.RPC call act as if the target method did not exist.
        /// </summary>
        private static bool MissingRpc(string methodName) => throw new MissingMethodException("RWF.RoundEndHandler", methodName);
    }
}
