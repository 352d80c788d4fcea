/*
 * A component on a Gun that subscribes to the gun's ShootPojectileAction and, for each spawned
 * projectile, attaches the upgrades bought by the gun's player. Attach adds the component or
 * reuses an existing one, Bind moves the subscription to the given gun, and OnDestroy removes it.
 * The component also keeps per-gun counters so that ApplyShooterSpread can give each projectile in
 * a Shooter's multi-projectile shot its own index for ProjectileSpreadRuntime.
 */
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal sealed class GunCombatHook : MonoBehaviour
    {
        private Gun? _gun;
        /// <summary>
        /// Index for the next projectile of the current shot, cycling over _spreadProjectileCount.
        /// </summary>
        private int _shooterSpreadIndex;
        private int _spreadProjectileCount;

        internal static void Attach(Gun? gun)
        {
            if (!gun)
            {
                return;
            }

            var hook = gun.GetComponent<GunCombatHook>();
            if (!hook)
            {
                hook = gun.gameObject.AddComponent<GunCombatHook>();
            }
            hook.Bind(gun);
        }

        private void Bind(Gun gun)
        {
            // Rebinding the same gun would add a second handler and apply every effect twice per
            // projectile.
            if (_gun == gun)
            {
                return;
            }

            // Unsubscribes from the previous gun before switching to the new one.
            if (_gun)
            {
                _gun.ShootPojectileAction -= OnProjectileSpawned;
            }
            _gun = gun;
            _gun.ShootPojectileAction += OnProjectileSpawned;
        }

        private void OnProjectileSpawned(GameObject projectile)
        {
            if (!_gun || !_gun.player || !projectile)
            {
                return;
            }

            var progress = SkillTreeRuntime.GetProgress(_gun.player.playerID);
            // Levels are read again on every shot, so upgrades take effect on the next projectile.
            // The damage-size and cooldown-size levels are summed into a single argument.
            ProjectileAttackHook.Attach(
                _gun.player,
                projectile,
                progress.GetLevel(UpgradeTree.General, "attack_projectile_speed"),
                progress.GetLevel(UpgradeTree.General, "attack_projectile_size"),
                progress.GetLevel(UpgradeTree.General, "attack_damage_size")
                    + progress.GetLevel(UpgradeTree.General, "attack_cooldown_size"),
                progress.GetLevel(UpgradeTree.General, "attack_homing") > 0);
            if (progress.SelectedClass == PlayerClass.Mage)
            {
                // The multiplier grows as 1.15 to the power of the level: level 0 gives 1, level 2
                // gives 1.3225.
                var damageMultiplier = Mathf.Pow(1.15f, progress.GetLevel(UpgradeTree.Class, "mage_power"));
                MageRuntime.AttachProjectile(_gun, projectile, progress.SelectedElement, damageMultiplier);
            }

            if (progress.GetLevel(UpgradeTree.General, "health_parasite") > 0)
            {
                // The parasite uses the projectile's damage at spawn time and is skipped when
                // there is no ProjectileHit.
                var projectileHit = projectile.GetComponent<ProjectileHit>();
                if (projectileHit)
                {
                    MageRuntime.AttachParasite(
                        _gun.player,
                        projectile,
                        projectileHit.damage);
                }
            }
        }

        private void OnDestroy()
        {
            if (_gun)
            {
                _gun.ShootPojectileAction -= OnProjectileSpawned;
            }
        }

        /// <summary>
        /// Runs once per projectile created by a shooter's attack. The attached component holds
        /// the shot index used to spread the projectiles.
        /// </summary>
        internal static void ApplyShooterSpread(Gun gun, GameObject projectile, int usedNumberOfProjectiles)
        {
            // Returns before any hook is created unless the player's class is Shooter.
            if (!gun || !gun.player || !projectile
                || SkillTreeRuntime.GetProgress(gun.player.playerID).SelectedClass != PlayerClass.Shooter)
            {
                return;
            }

            var hook = gun.GetComponent<GunCombatHook>();
            if (!hook)
            {
                Attach(gun);
                hook = gun.GetComponent<GunCombatHook>();
            }
            if (hook)
            {
                hook.ApplyShooterSpread(projectile, usedNumberOfProjectiles);
            }
        }

        internal void ApplyShooterSpread(GameObject projectile, int usedNumberOfProjectiles)
        {
            if (!_gun || !projectile)
            {
                return;
            }

            // Uses the caller's count, falls back to gun.numberOfProjectiles when that count is 0
            // or less, and clamps the result to between 1 and 32.
            var projectilesInShot = Mathf.Clamp(
                usedNumberOfProjectiles > 0 ? usedNumberOfProjectiles : _gun.numberOfProjectiles,
                1,
                32);
            // A change in count restarts the cycle, so the index always stays within the new
            // count.
            if (_spreadProjectileCount != projectilesInShot)
            {
                _spreadProjectileCount = projectilesInShot;
                _shooterSpreadIndex = 0;
            }

            if (projectilesInShot <= 1)
            {
                _shooterSpreadIndex = 0;
                return;
            }

            // With 3 projectiles, successive spawns get indices 0, 1 and 2, then the counter wraps
            // to 0 for the next shot.
            var spawnIndex = _shooterSpreadIndex;
            _shooterSpreadIndex++;
            if (_shooterSpreadIndex >= projectilesInShot)
            {
                _shooterSpreadIndex = 0;
            }
            ProjectileSpreadRuntime.Apply(projectile, spawnIndex, projectilesInShot, 14f);
        }
    }
}
