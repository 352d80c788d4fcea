/*
 * Checks the numeric effects of upgrades on player stats, health, shields and jumps, using host
 * console commands (hit, block, reset, vel) and frame steps to drive the game. Buy grants points
 * and purchases levels through SkillTreeRuntime, as a shop purchase would. Several tests call
 * "reset 0" to show that stats are reapplied from the stored levels after a full reset rather than
 * added again. Others set levels directly on PlayerProgress to test formula caps without spending
 * points.
 */
using Calvario.RoundsRpgMod;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StatsTests
    {
        /// <summary>Buys the node's levels for player 0 as the shop does, with points given for them.</summary>
        internal static void Buy(string nodeId, int levels = 1, UpgradeTree tree = UpgradeTree.General, int player = 0)
        {
            // Ten points are added before every level, so a purchase never fails for lack of
            // points. The final assert expects the node to start at level 0.
            for (int i = 0; i < levels; i++)
            {
                SkillTreeRuntime.AddPoints(player, 10);
                SkillTreeRuntime.ReceivePurchase(player, tree, nodeId);
            }
            Assert.Equal(levels, SkillTreeRuntime.GetProgress(player).GetLevel(tree, nodeId));
        }

        private static Player Shooter()
        {
            // Sets the Shooter class directly, without the class window, so class nodes can be
            // bought.
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Shooter);
            return TestHost.Player(0);
        }

        [Fact]
        public void UpgradesChangeStatsAndReapplyAfterFullResetWithoutStacking()
        {
            TestHost.Fresh();
            Player player = Shooter();
            Buy("health_growth", 2);
            Buy("attack_power");
            Buy("shooter_magazine", 1, UpgradeTree.Class);
            Gun gun = player.GetComponentInChildren<Gun>();
            var stats = player.GetComponent<CharacterStatModifiers>();
            // Two Toughness levels compound from 100: 100 × 1.1 × 1.1 = 121. One attack level
            // gives damage 1.05, and the magazine node gives 5 ammo.
            Assert.Equal(121f, player.data.maxHealth, 3);
            Assert.Equal(1.05f, gun.damage, 4);
            Assert.Equal(5, gun.GetComponent<GunAmmo>().maxAmmo);
            // After the full reset the same values come back once, not stacked, and health is
            // refilled to the new maximum.
            Host.Execute("reset 0");
            Assert.Equal(121f, player.data.maxHealth, 3);
            Assert.Equal(121f, player.data.health, 3);
            Assert.Equal(1.05f, gun.damage, 4);
            Assert.Equal(5, gun.GetComponent<GunAmmo>().maxAmmo);
            Assert.Equal(1f, stats.movementSpeed);
        }

        [Fact]
        public void DefenseReducesEvadesExtendsTheShieldChargesAgainSpreadsDamageAndHeals()
        {
            TestHost.Fresh();
            Player player = Shooter();
            Buy("defense_armor", 3);
            Host.Execute("hit 0 100");
            // Three armor levels turn a 100-point hit into 88 damage, leaving 12.
            Assert.Equal(12f, player.data.health, 3);

            Host.Execute("reset 0");
            Buy("defense_block");
            Buy("defense_block_duration");
            // With block duration bought, a hit 17 frames after blocking is still absorbed, so
            // health stays at 100.
            Host.Execute("block 0");
            TestHost.Frames(17);
            Host.Execute("hit 0 10");
            Assert.Equal(100f, player.data.health, 3);

            Buy("defense_block_health");
            Buy("defense_bulwark");
            Host.Execute("reset 0");
            player.data.health = 50f;
            TestHost.Frames(300);
            Host.Execute("block 0");
            // With block health and bulwark, a block heals 2.5% of max health.
            Assert.Equal(50f + player.data.maxHealth * 0.025f, player.data.health, 1);

            Buy("defense_evade");
            Buy("defense_resistance");
            Buy("defense_evade_resistance");
            Buy("defense_damage_over_time");
            Buy("defense_aegis");
            Host.Execute("reset 0");
            // With aegis bought, the block is on cooldown right after a reset. The first block
            // still goes through (sinceBlock 0), and a second one 30 frames later does not.
            Assert.True(player.data.block.IsOnCD());
            float before = player.data.health;
            Host.Execute("block 0");
            Assert.Equal(0f, player.data.block.sinceBlock);
            TestHost.Frames(30);
            Host.Execute("block 0");
            Assert.True(player.data.block.sinceBlock > 0f);

            float health = player.data.health;
            // The damage-over-time node spreads the 40-point hit, so nothing is taken at once.
            // After 210 frames the whole hit has landed, scaled by the damage-taken multiplier,
            // even though the player blocked in between.
            Host.Execute("hit 0 40");
            Assert.Equal(health, player.data.health);
            TestHost.Frames(100);
            Host.Execute("block 0");
            TestHost.Frames(110);
            Assert.Equal(health - 40f * SkillTreeRuntime.GetDamageTakenMultiplier(0), player.data.health, 1);
        }

        [Fact]
        public void HealthRegeneratesFasterStandingComesBackOnceStealsAndParasiteGrows()
        {
            TestHost.Fresh();
            Player player = Shooter();
            Buy("health_growth");
            Buy("health_regen");
            Buy("health_regen_health");
            Buy("health_regen_reserve");
            Buy("health_standing_regen");
            Host.Execute("hit 0 100");
            float hurt = player.data.health;
            TestHost.Frames(50);
            float standing = player.data.health - hurt;
            Host.Execute("vel 0 5 0");
            TestHost.Frames(50);
            float moving = player.data.health - hurt - standing;
            // Standing still regenerates about twice as fast as moving; the 1.8–2.2 range allows
            // for frame timing.
            Assert.InRange(standing, 1.8f * moving, 2.2f * moving);

            Buy("health_lifesteal");
            Buy("health_lifesteal_damage");
            Buy("health_lifesteal_reserve");
            float maxHealth = player.data.maxHealth;
            float damage = player.GetComponentInChildren<Gun>().damage;
            Buy("health_parasite");
            // The parasite multiplies max health by 1.2 and damage by 1.1, and lifesteal adds up
            // to 0.8.
            Assert.Equal(maxHealth * 1.2f, player.data.maxHealth, 2);
            Assert.Equal(damage * 1.1f, player.GetComponentInChildren<Gun>().damage, 4);
            Assert.Equal(0.15f + 0.075f + 0.075f + 0.5f, player.GetComponent<CharacterStatModifiers>().lifeSteal, 4);
            player.data.health = 10f;
            Host.Execute("hit 1 20 0");
            // A 20-point hit on player 1 heals player 0 by 20 × 0.8 = 16, from 10 to 26.
            Assert.Equal(10f + 20f * 0.8f, player.data.health, 2);

            Buy("health_extra_life");
            Host.Execute("reset 0");
            // The extra life absorbs the first lethal hit, leaving full health. It is used up, so
            // the second lethal hit kills.
            Host.Execute("hit 0 1000");
            Assert.False(player.data.dead);
            Assert.Equal(player.data.maxHealth, player.data.health);
            Host.Execute("hit 0 1000");
            Assert.True(player.data.dead);
        }

        [Fact]
        public void MobilityRaisesSpeedJumpAndExtraJumpsThatResetDoesNotStack()
        {
            TestHost.Fresh();
            Player player = Shooter();
            Buy("mobility_speed", 2);
            Buy("mobility_jump", 2);
            Buy("mobility_agility");
            Buy("mobility_double_jump");
            Buy("mobility_dash");
            var stats = player.GetComponent<CharacterStatModifiers>();
            // Checked before and after a reset: the multipliers and the jump count must not grow
            // on reapplication.
            for (int round = 0; round < 2; round++)
            {
                Assert.Equal(1.05f * 1.05f * 1.08f * 1.25f, stats.movementSpeed, 4);
                Assert.Equal(1.08f * 1.08f * 1.25f, stats.jump, 4);
                Assert.Equal(3, player.data.jumps);
                Host.Execute("reset 0");
            }
        }

        [Fact]
        public void DefenseFormulasFloorCapAndExtend()
        {
            TestHost.Fresh();
            PlayerProgress progress = SkillTreeRuntime.GetProgress(0);
            progress.SetLevel(UpgradeTree.General, "defense_armor", 5);
            progress.SetLevel(UpgradeTree.General, "defense_resistance", 5);
            progress.SetLevel(UpgradeTree.General, "defense_evade_resistance", 5);
            // Maxing armor, resistance and evade resistance gives a damage-taken multiplier of
            // 0.35.
            Assert.Equal(0.35f, SkillTreeRuntime.GetDamageTakenMultiplier(0), 4);
            progress.SetLevel(UpgradeTree.General, "defense_evade", 30);
            // Evasion is capped at 0.5 even with 30 levels.
            Assert.Equal(0.5f, SkillTreeRuntime.GetEvasionChance(0), 4);
            progress.SetLevel(UpgradeTree.General, "defense_block_duration", 3);
            // Three block-duration levels give a 0.3 shield extension, and bulwark adds 0.5 for
            // 0.8.
            Assert.Equal(0.3f, SkillTreeRuntime.GetShieldActionExtension(0), 4);
            progress.SetLevel(UpgradeTree.General, "defense_bulwark", 1);
            Assert.Equal(0.8f, SkillTreeRuntime.GetShieldActionExtension(0), 4);

            int evaded = 0;
            Player player = TestHost.Player(0);
            // At 50% evasion, about 100 of 200 hits should leave health untouched; 60–140 allows
            // for randomness.
            for (int i = 0; i < 200; i++)
            {
                player.data.health = 100f;
                Host.Execute("hit 0 10");
                if (player.data.health == 100f) evaded++;
            }
            Assert.InRange(evaded, 60, 140);
        }

        [Fact]
        public void ExtraJumpsAddOnlyTheDifference()
        {
            TestHost.Fresh();
            Player player = TestHost.Player(0);
            // SetBonus sets the bonus rather than adding to it: bonus 1 twice gives 2 jumps, bonus
            // 3 gives 4, and bonus 0 returns to the base of 1. Current jumps are lowered to match.
            ExtraJumpRuntime.SetBonus(player, 1);
            ExtraJumpRuntime.SetBonus(player, 1);
            Assert.Equal(2, player.data.jumps);
            ExtraJumpRuntime.SetBonus(player, 3);
            Assert.Equal(4, player.data.jumps);
            ExtraJumpRuntime.SetBonus(player, 0);
            Assert.Equal(1, player.data.jumps);
            Assert.Equal(1, player.data.currentJumps);
        }

        [Fact]
        public void OnlyTheDelayedHitsRoutineIgnoresTheBlock()
        {
            TestHost.Fresh();
            Player player = Shooter();
            SkillTreeRuntime.GetProgress(0).SetLevel(UpgradeTree.General, "defense_damage_over_time", 1);
            Host.Execute("reset 0");
            Host.Execute("hit 0 40");
            // The last argument marks this direct damage-over-time call as ignoring the block. It
            // runs beside the spread 40-point hit, and after 13 frames 5 points have been taken.
            player.GetComponent<DamageOverTime>().TakeDamageOverTime(Vector2.up * 40f, Vector2.zero, 4f, 0.25f, Color.white, null, null, true);
            TestHost.Frames(13);
            Assert.Equal(95f, player.data.health, 2);
            for (int i = 0; i < 20; i++)
            {
                // Holding sinceBlock at 0 keeps the player blocking for 200 frames. The final
                // health shows the full 40 from the spread hit but only 2.5 from the direct
                // damage-over-time call.
                player.data.block.sinceBlock = 0f;
                TestHost.Frames(10);
            }
            Assert.Equal(100f - 40f - 2.5f, player.data.health, 2);
        }

        [Fact]
        public void RegenerationHealsInWholePoints()
        {
            TestHost.Fresh();
            Player player = Shooter();
            Buy("health_growth");
            Buy("health_regen");
            player.data.health = 90f;
            // Regeneration adds whole points: after 60 frames health is still 90, and after 120
            // frames it has risen by exactly 1.
            TestHost.Frames(60);
            Assert.Equal(90f, player.data.health);
            TestHost.Frames(60);
            Assert.Equal(91f, player.data.health);
        }
    }
}
