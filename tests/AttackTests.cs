/*
 * Exercises the mod's attacks end to end on the stub engine. Each test resets the game with
 * TestHost.Fresh for a number of players, grants a class or buys skill-tree nodes, places players
 * and sets their aim. It then steps frames and checks health, bullet velocities, ammo and slows
 * against figures worked out in the asserts. Buy, Fire and UntilHit are the shared steps: Buy
 * proves each purchase lands, Fire retries the gun until it is ready, and UntilHit waits for
 * damage. Frame counts stand for durations, since the asserts treat one frame as the stub's 0.02 s
 * deltaTime, so 50 frames make one second.
 */
using System.Collections.Generic;
using System.Linq;
using Calvario.RoundsRpgMod;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Projectiles, the warrior, shooter and mage attacks, and the parasite infection.</summary>
    public class AttackTests
    {
        private static Player P(int id) => TestHost.Player(id);
        private static Gun Gun(int id) => P(id).GetComponentInChildren<Gun>();
        /// <summary>
        /// Any live object carrying a MoveTransform counts as a bullet; tests destroy spent
        /// bullets, which the stub does at once, so a later Single() sees only the newest shot.
        /// </summary>
        private static List<MoveTransform> Bullets() => Engine.Objects.Select(o => o.GetComponent<MoveTransform>()).Where(b => b).ToList();
        /// <summary>
        /// Degrees counterclockwise from +x, between −180 and 180: aim (1, 1) gives 45 and (1, −1)
        /// gives −45.
        /// </summary>
        private static float Angle(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
        private static void Place(int id, float x, float y) => P(id).transform.position = new Vector3(x, y, 0f);

        /// <summary>
        /// Grants 100 points first so no purchase fails for want of points, then asserts that every
        /// purchase raises the node's level by exactly one; a node listed twice, like
        /// shooter_burst, must therefore reach level 2.
        /// </summary>
        private static void Buy(int id, UpgradeTree tree, params string[] nodes)
        {
            SkillTreeRuntime.AddPoints(id, 100);
            foreach (string node in nodes)
            {
                int before = SkillTreeRuntime.GetProgress(id).GetLevel(tree, node);
                SkillTreeRuntime.ReceivePurchase(id, tree, node);
                Assert.Equal(before + 1, SkillTreeRuntime.GetProgress(id).GetLevel(tree, node));
            }
        }

        /// <summary>The player presses fire until the gun's cooldown and reload let it attack.</summary>
        private static void Fire(int id)
        {
            // Attack is tried before any frame runs, so a ready gun fires without time passing;
            // otherwise one frame (0.02 s) passes per try, and 200 tries (4 s) fail the test.
            for (int frame = 0; !Gun(id).Attack(1f); frame++)
            {
                Assert.True(frame < 200, "the gun never fired");
                TestHost.Frames(1);
            }
        }

        /// <summary>Runs frames until the target loses health.</summary>
        private static void UntilHit(Player target)
        {
            float health = target.data.health;
            // Only a drop below the starting health counts, and it must come within 30 frames (0.6
            // s).
            for (int frame = 0; target.data.health >= health; frame++)
            {
                Assert.True(frame < 30, "the target was never hit");
                TestHost.Frames(1);
            }
        }

        [Fact]
        public void ProjectileNodesMakeBulletsFasterLargerBouncingAndHoming()
        {
            TestHost.Fresh(2);
            Buy(0, UpgradeTree.General, "attack_power", "attack_projectile_speed", "attack_projectile_size", "attack_speed", "attack_bounce",
                "attack_damage_size", "attack_cooldown_size", "attack_rapid_fire", "attack_homing", "attack_bounce_mastery");
            Player enemy = P(1);
            // A dead enemy cannot draw or take the first bullet, so that bullet flies straight up.
            enemy.data.dead = true;
            P(0).data.input.aim = Vector3.up;
            TestHost.Frames(1);

            Fire(0);
            MoveTransform bullet = Bullets().Single();
            float damage = bullet.GetComponent<ProjectileHit>().damage;
            // Six bounces: one plus five from the nodes, set on the bullet's RayHitReflect while
            // Gun.reflects stays 0.
            Assert.Equal(1 + 5, bullet.GetComponent<RayHitReflect>().reflects);
            Assert.Equal(0, Gun(0).reflects);
            // 1.1 × 1.05 × 1.05 = 1.21275, checked to three decimals.
            Assert.Equal(1.1f * 1.05f * 1.05f, bullet.transform.localScale.x, 3);
            TestHost.Frames(1);
            // After one frame the bullet climbs at 30 × 1.1 = 33 units/s.
            Assert.Equal(30f * 1.1f, bullet.velocity.y, 2);
            // Up to the wall at y = 20 and back down, 80% of the damage richer.
            TestHost.Frames(35);
            // 35 frames are 0.7 s of flight; a downward vertical speed shows that the bounce has
            // happened.
            Assert.True(bullet.velocity.y < 0f);
            Assert.Equal(damage * 1.8f, bullet.GetComponent<ProjectileHit>().damage, 2);
            // Removed so that it can neither hit the revived enemy nor be counted with the next
            // shot.
            Object.Destroy(bullet.gameObject);

            // Fired straight up, the next bullet turns toward the enemy off to the right.
            enemy.data.dead = false;
            Place(1, 10f, 0f);
            Fire(0);
            UntilHit(enemy);
        }

        [Fact]
        public void WarriorSwingsItsSwordInsteadOfShooting()
        {
            TestHost.Fresh(4);
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Warrior);
            Player enemy = P(1), aside = P(2), mate = P(3);
            Gun gun = Gun(0);
            GunAmmo ammo = gun.GetComponent<GunAmmo>();
            // The sword is drawn as a line: at least one LineRenderer under the gun is on, and no
            // SpriteRenderer is, inactive ones included.
            Assert.Contains(gun.GetComponentsInChildren<LineRenderer>(), line => line.enabled);
            Assert.DoesNotContain(gun.GetComponentsInChildren<SpriteRenderer>(true), sprite => sprite.enabled);

            // Aiming up and right: the enemy is 45° off the swing, the other one 135°, the teammate 45°.
            mate.teamID = 0;
            Place(2, 0f, -2f);
            Place(3, 0f, 2f);
            P(0).data.input.aim = new Vector3(1f, 1f, 0f);
            TestHost.Frames(1);
            Fire(0);
            // One swing costs the enemy 15 × 1.3 = 19.5, leaving 80.5; the others are untouched,
            // no bullet exists, and the magazine still holds 3.
            Assert.Equal(100f - 15f * 1.3f, enemy.data.health, 3);
            Assert.Equal(100f, aside.data.health);
            Assert.Equal(100f, mate.data.health);
            Assert.Empty(Bullets());
            Assert.Equal(3, ammo.currentAmmo);

            // A new aim 90° away: the arm turns 540°/s, 10.8° a frame.
            P(0).data.input.aim = new Vector3(1f, -1f, 0f);
            TestHost.Frames(1);
            // After one frame the aim has moved 10.8°, from 45° to 34.2°; the 90° turn needs 90 /
            // 10.8 ≈ 8.3 frames, so eleven frames leave it settled at −45°.
            Assert.Equal(45f - 10.8f, Angle(P(0).data.aimDirection), 2);
            TestHost.Frames(10);
            Assert.Equal(-45f, Angle(P(0).data.aimDirection), 2);

            // The lunge thrusts the blade to an enemy beyond its reach, once, and the slow holds 1.25 s.
            Buy(0, UpgradeTree.Class, "warrior_core_damage", "warrior_core_sword_size", "warrior_core_rotation", "warrior_lunge", "warrior_slow");
            // The enemy sits on the −45° aim line, 3.2 × √2 ≈ 4.53 units away.
            Place(1, 3.2f, -3.2f);
            float health = enemy.data.health;
            Fire(0);
            UntilHit(enemy);
            Assert.Equal(0.35f, enemy.GetComponent<CharacterStatModifiers>().GetSlow(), 3);
            TestHost.Frames(20);
            // Twenty frames later exactly one hit has landed: the base 19.5 times gun.damage and
            // 1.25.
            Assert.Equal(health - gun.damage * 15f * 1.3f * 1.25f, enemy.data.health, 3);
            // The slow is still 0.35 at 61 frames (1.22 s) after the hit frame and gone at 64
            // (1.28 s), which brackets 1.25 s.
            TestHost.Frames(41);
            Assert.Equal(0.35f, enemy.GetComponent<CharacterStatModifiers>().GetSlow(), 3);
            TestHost.Frames(3);
            Assert.Equal(0f, enemy.GetComponent<CharacterStatModifiers>().GetSlow());
        }

        [Fact]
        public void WarriorSubclassesChopHarderDownwardAndDashFromTheShield()
        {
            TestHost.Fresh(3);
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Warrior);
            Buy(0, UpgradeTree.Class, "warrior_subclass_heavy", "warrior_heavy_size", "warrior_heavy_damage", "warrior_heavy_overhead");
            SkillTreeRuntime.ReceiveClassChoice(1, PlayerClass.Warrior);
            Buy(1, UpgradeTree.Class, "warrior_subclass_short", "warrior_short_attack", "warrior_short_movement", "warrior_short_dash");
            Player enemy = P(2);
            Place(1, -8f, 0f);
            Place(2, 4f, 0f);
            P(0).data.input.aim = Vector3.up;
            P(1).data.input.aim = Vector3.up;
            TestHost.Frames(1);

            // Turning down, the large sword follows 1.5 × 540 × 0.55 °/s and hits 20% harder.
            P(0).data.input.aim = new Vector3(1f, -1f, 0f);
            TestHost.Frames(1);
            // 540 × 0.55 × 1.5 = 445.5 °/s, or 8.91° in one 0.02 s frame, which puts the aim at
            // 81.09°.
            Assert.Equal(90f - 540f * 0.55f * 1.5f * 0.02f, Angle(P(0).data.aimDirection), 2);
            TestHost.Frames(5);
            Fire(0);
            // The heavy chop costs 15 × 1.3 × 1.2 = 23.4 per unit of Gun(0).damage.
            Assert.Equal(100f - Gun(0).damage * 15f * 1.3f * 1.2f, enemy.data.health, 3);
            Assert.True(enemy.GetComponent<Rigidbody2D>().velocity.sqrMagnitude > 0f);

            P(1).data.block.TryBlock();
            // Blocking while aiming up sends player 1 straight up at 20 units/s; the stub's
            // Vector2 == passes only if the squared difference is below 1e−10.
            Assert.Equal(new Vector2(0f, 20f), P(1).GetComponent<Rigidbody2D>().velocity);
        }

        [Fact]
        public void ShooterBurstSpreadsOver14DegreesWithALargerMagazineAndFasterReload()
        {
            TestHost.Fresh(2);
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Shooter);
            Buy(0, UpgradeTree.Class, "shooter_magazine", "shooter_burst", "shooter_burst", "shooter_reload");
            GunAmmo ammo = Gun(0).GetComponent<GunAmmo>();
            P(0).data.input.aim = Vector3.up;
            TestHost.Frames(1);
            Assert.Equal(5, ammo.currentAmmo);

            Fire(0);
            Fire(0);
            // Two bursts of three, aimed at 90°, give bullets at 83°, 90° and 97° each time, 14°
            // end to end, rounded to 0.1°.
            Assert.Equal(new[] { 83f, 83f, 90f, 90f, 97f, 97f },
                Bullets().Select(b => Mathf.RoundToInt(Angle(b.velocity) * 10f) / 10f).OrderBy(a => a));
            // Five bursts in all empty the 5-round magazine, so each burst costs one round.
            for (int shot = 2; shot < 5; shot++) Fire(0);
            Assert.Equal(0, ammo.currentAmmo);
            // Empty, it reloads after 2 s × 0.85.
            TestHost.Frames(80);
            Assert.Equal(0, ammo.currentAmmo);
            TestHost.Frames(10);
            Assert.Equal(5, ammo.currentAmmo);
        }

        [Fact]
        public void MageBulletsCarryTheElementScaledByPowerDurationAndArea()
        {
            TestHost.Fresh(3);
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Mage);
            Buy(0, UpgradeTree.Class, "mage_power", "mage_duration", "mage_control");
            Player target = P(1), bystander = P(2);
            // 1.8 from where the bullet meets the target: outside a 1.65 blast, inside 1.65 × 1.2.
            Place(2, 2f, 1.8f);
            // The base 55 scaled by 1.15 gives 63.25 per hit.
            float hit = 55f * 1.15f;

            // Fire: 12% of the hit every 0.5 s for 2 s × 1.2, four ticks.
            SkillTreeRuntime.ReceiveMageElement(0, MageElement.Fire);
            Fire(0);
            Assert.Equal(MageRuntime.ColorFor(MageElement.Fire), Bullets().Single().GetComponent<ProjectileHit>().projectileColor);
            UntilHit(target);
            Assert.Equal(100f - hit, target.data.health, 3);
            TestHost.Frames(150);
            // 150 frames are 3 s, past the 2.4 s burn: 100 − 63.25 − 4 × 7.59 = 6.39.
            Assert.Equal(100f - hit - 4 * hit * 0.12f, target.data.health, 3);

            SkillTreeRuntime.ReceiveMageElement(0, MageElement.Ice);
            target.data.health = 100f;
            Fire(0);
            UntilHit(target);
            // 0.42 × 1.2 = 0.504 s of stun remains in the frame of the hit.
            Assert.Equal(0.42f * 1.2f, target.GetComponent<StunHandler>().RemainingStun, 3);

            SkillTreeRuntime.ReceiveMageElement(0, MageElement.Explosion);
            target.data.health = 100f;
            Fire(0);
            UntilHit(target);
            // The target takes the hit plus 90% to 100% of a 0.55 × 63.25 ≈ 34.79 blast; the
            // bystander takes 65% to 75% of that blast.
            Assert.InRange(100f - target.data.health, hit + hit * 0.55f * 0.9f, hit + hit * 0.55f);
            Assert.InRange(100f - bystander.data.health, hit * 0.55f * 0.65f, hit * 0.55f * 0.75f);

            // The acid cloud's first tick, 0.35 s after the hit, reaches both.
            SkillTreeRuntime.ReceiveMageElement(0, MageElement.AcidCloud);
            target.data.health = bystander.data.health = 100f;
            Fire(0);
            UntilHit(target);
            // 20 frames are 0.4 s, past the first tick at 0.35 s.
            TestHost.Frames(20);
            // One tick is 16% of 63.25, or 10.12, for each of them.
            Assert.Equal(100f - hit - hit * 0.16f, target.data.health, 3);
            Assert.Equal(100f - hit * 0.16f, bystander.data.health, 3);
        }

        [Fact]
        public void ParasiteInfectsWhatABulletOrASwordHitsFor4Seconds()
        {
            TestHost.Fresh(3);
            // Only player 2 is a warrior, so player 0 shoots while player 2 swings; both buy the
            // health chain that ends in the parasite.
            SkillTreeRuntime.ReceiveClassChoice(2, PlayerClass.Warrior);
            foreach (int id in new[] { 0, 2 })
                Buy(id, UpgradeTree.General, "health_growth", "health_lifesteal", "health_lifesteal_damage", "health_lifesteal_reserve", "health_parasite");
            Player target = P(1);
            // The warrior at x = 4 holds its sword up and left, clear of everyone.
            P(2).data.input.aim = new Vector3(-1f, 1f, 0f);
            TestHost.Frames(1);

            foreach (int attacker in new[] { 0, 2 })
            {
                // Each attacker starts against full health, and the previous infection has run its
                // course by then.
                float health = target.data.health = 100f;
                Fire(attacker);
                // A swing lands inside Fire while a bullet needs frames to arrive, so the test
                // waits only when nothing has landed yet.
                if (target.data.health == health) UntilHit(target);
                float hit = health - target.data.health;
                // A bullet hits for 55 × Gun(0).damage and a swing for Gun(2).damage × 15 × 1.3.
                Assert.Equal(attacker == 0 ? 55f * Gun(0).damage : Gun(2).damage * 15f * 1.3f, hit, 3);
                // 4% of the hit every 0.5 s, for 4 s.
                TestHost.Frames(100);
                Assert.True(target.data.health < health - hit);
                TestHost.Frames(110);
                // After 210 frames (4.2 s) seven ticks of 4% have landed, and the 50 frames that
                // follow add none, so the infection is over.
                Assert.Equal(health - hit - 7 * hit * 0.04f, target.data.health, 3);
                TestHost.Frames(50);
                Assert.Equal(health - hit - 7 * hit * 0.04f, target.data.health, 3);
            }
        }

        [Fact]
        public void SpreadTurnsEachProjectileOnceAcrossTheWholeAngle()
        {
            TestHost.Fresh(1);
            var bullets = new List<MoveTransform>();
            for (int index = 0; index < 5; index++)
            {
                MoveTransform bullet = new GameObject("Bullet").AddComponent<MoveTransform>();
                // The last one has no velocity yet: it is turned on the first step that it has one.
                bullet.velocity = index < 4 ? new Vector3(10f, 0f, 0f) : Vector3.zero;
                // Index 0 to 4 of 5 spread across 40°: −20 + index × 40 / 4 gives −20, −10, 0, 10
                // and 20.
                ProjectileSpreadRuntime.Apply(bullet.gameObject, index, 5, 40f);
                bullets.Add(bullet);
            }
            bullets[4].velocity = new Vector3(10f, 0f, 0f);
            TestHost.Frames(3);
            // Three frames later each bullet still shows its single offset, so none was turned
            // twice, and every speed is still 10.
            Assert.Equal(new[] { -20f, -10f, 0f, 10f, 20f }, bullets.Select(b => Mathf.RoundToInt(Angle(b.velocity) * 100f) / 100f));
            Assert.All(bullets, b => Assert.Equal(10f, b.velocity.magnitude, 3));
            foreach (MoveTransform bullet in bullets) Object.Destroy(bullet.gameObject);
        }

        [Fact]
        public void StatusEffectsMergeOnePerCasterAndElement()
        {
            TestHost.Fresh(3);
            Player target = P(1);
            MageStatusController status = MageStatusController.For(target);
            // Fire from player 0 twice: one effect, the stronger tick, the shorter interval, the later end.
            status.ApplyDot(0, MageElement.Fire, 2f, 0.5f, 1.1f);
            status.ApplyDot(0, MageElement.Fire, 5f, 1f, 2.1f);
            // Poison from player 0 and fire from player 2 are effects of their own.
            status.ApplyDot(0, MageElement.Poison, 1f, 0.5f, 2.1f);
            status.ApplyDot(2, MageElement.Fire, 0.25f, 0.5f, 2.1f);
            // 115 frames are 2.3 s, past every 2.1 s end: four ticks at 0.5 s, 4 × (5 + 1 + 0.25)
            // = 25, leaving 75.
            TestHost.Frames(115);
            Assert.Equal(100f - 4 * (5f + 1f + 0.25f), target.data.health, 3);
        }

        [Fact]
        public void ExplosionFallsOffToTwoThirdsAtItsEdgeAndSparesTheCastersTeam()
        {
            TestHost.Fresh(6);
            P(5).teamID = 0;
            Place(0, 0f, 0.3f);
            Place(1, 0f, 0f);
            Place(2, 0.825f, 0f);
            Place(3, 1.6f, 0f);
            Place(4, 0f, 1.7f);
            Place(5, 0f, -0.5f);
            MageRuntime.ReceiveImpact(0, -1, MageElement.Explosion, 100f, 1f, 1f, 1f, Vector2.zero);
            // The caster at 0.3 and the teammate at 0.5 lose nothing; at the centre a player loses
            // 55, at 0.825 away 45.375 (0.825 of that), at 1.6 away 36.333 (about 0.66 of it), and
            // at 1.7 the player is out of the blast.
            Assert.Equal(new[] { 100f, 45f, 54.625f, 63.667f, 100f, 100f },
                Enumerable.Range(0, 6).Select(id => Mathf.RoundToInt(P(id).data.health * 1000f) / 1000f));
        }

        [Fact]
        public void MeleePathIsBlockedBySolidCollidersOfOthers()
        {
            TestHost.Fresh(3);
            Player attacker = P(0), target = P(1), other = P(2);
            Place(1, 3f, 0f);
            // Checks the straight path from (0, 0) to the target at (3, 0); the first assert shows
            // that the attacker's and target's own colliders do not block it.
            bool Clear() => CombatRuntime.HasClearMeleePath(attacker, target, Vector2.zero, new Vector2(3f, 0f));
            Place(2, 1.5f, 2f);
            Assert.True(Clear());
            Place(2, 1.5f, 0f);
            // Player 2, two units off the line, leaves the path clear; on the line at (1.5, 0) it
            // blocks.
            Assert.False(Clear());
            other.GetComponent<CircleCollider2D>().isTrigger = true;
            // A trigger collider does not block, but a plain object with a solid CircleCollider2D
            // does.
            Assert.True(Clear());
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(1.5f, 0f, 0f);
            wall.AddComponent<CircleCollider2D>();
            Assert.False(Clear());
            Object.Destroy(wall);
        }

        [Fact]
        public void SwingHitsInsideTheReachAndTheArcWidenedByTheTargetsRadius()
        {
            TestHost.Fresh(5);
            SkillTreeRuntime.ReceiveClassChoice(0, PlayerClass.Warrior);
            P(0).data.aimDirection = Vector3.right;
            void Polar(int id, float degrees, float distance) =>
                Place(id, Mathf.Cos(degrees * Mathf.Deg2Rad) * distance, Mathf.Sin(degrees * Mathf.Deg2Rad) * distance);
            // Reach 3.15 to the centre; arc 88°, so 44° plus atan(0.5 / distance) each side.
            Polar(1, 40f, 3.1f);
            Polar(2, -55f, 2f);
            Polar(3, 65f, 2f);
            Polar(4, 0f, 3.3f);
            // Player 1 at 40° and 3.1 is inside both 44° and 3.15, so it loses 15 × 1.3 = 19.5;
            // player 2 at −55° fits within 44° + atan(0.5 / 2) ≈ 58.04°; player 3 at 65° lies
            // beyond that; player 4 at 3.3 is out of reach.
            CombatRuntime.Swing(Gun(0), 15f);
            Assert.Equal(new[] { 80.5f, 80.5f, 100f, 100f }, Enumerable.Range(1, 4).Select(id => Mathf.RoundToInt(P(id).data.health * 1000f) / 1000f));
        }

        [Fact]
        public void BounceMasteryAddsFourFifthsOfTheFirstDamageEachBounce()
        {
            TestHost.Fresh(1);
            var bullet = new GameObject("Bullet");
            ProjectileHit hit = bullet.AddComponent<ProjectileHit>();
            hit.damage = 50f;
            bullet.AddComponent<MoveTransform>().velocity = new Vector3(0f, 10f, 0f);
            RayHitReflect reflect = bullet.AddComponent<RayHitReflect>();
            reflect.reflects = 3;
            reflect.dmgM = 0.5f;
            bullet.AddComponent<ProjectileRicochetMastery>();
            // The wall's normal points down, against the bullet's upward flight.
            var wall = new HitInfo { normal = new Vector2(0f, -1f) };
            var damage = new List<float>();
            // 50 × 0.5 + 40 = 65; 65 × 0.5 + 40 + 20 = 92.5; 92.5 × 0.5 + 40 + 40 = 126.25; the
            // fourth call finds the three reflects spent and leaves 126.25.
            for (int bounce = 0; bounce < 4; bounce++)
            {
                reflect.DoHitEffect(wall);
                damage.Add(hit.damage);
            }
            // Halved by the game, then +40, plus half of what earlier bounces added.
            Assert.Equal(new[] { 65f, 92.5f, 126.25f, 126.25f }, damage);
            Object.Destroy(bullet);
        }
    }
}
