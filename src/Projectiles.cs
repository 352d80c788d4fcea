/*
 * Changes player-fired projectiles in three ways. A per-projectile component scales the
 * projectile's size when it is attached and multiplies its speed once, on the first tick it is
 * moving. If homing is enabled, that component then steers the projectile toward the nearest
 * living enemy at a capped turn rate, but only on the shooter's own machine. A Harmony patch
 * around Gun.ApplyProjectileStats raises the gun's reflect count by the player's bounce upgrades
 * just for that call, and tags the projectile with a mastery component. A second patch on
 * RayHitReflect.DoHitEffect takes a snapshot of the damage before each bounce, then lets the
 * mastery component add bonus damage after a bounce that continues.
 */
using HarmonyLib;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal sealed class ProjectileAttackHook : MonoBehaviour
    {
        private const float HomingTurnDegreesPerSecond = 720f;
        // Avoid correcting the fresh post-ricochet vector in the same fixed tick as the wall hit.
        private const float TimeToClearBounceSurface = 0.08f;

        private Player _owner;
        private MoveTransform _move;
        private Rigidbody2D _body;
        private RayHitReflect _reflect;
        private float _speedMultiplier = 1f;
        private bool _homing;
        private bool _speedApplied;

        /// <summary>
        /// Returns without touching the projectile when no option would change it. An existing hook
        /// is reused instead of adding a second component.
        /// </summary>
        internal static void Attach(Player owner, GameObject projectile, int speedLevels, int sizeTenPercentLevels, int sizeFivePercentLevels, bool homing)
        {
            if (!owner || !projectile || speedLevels == 0 && sizeTenPercentLevels == 0 && sizeFivePercentLevels == 0 && !homing)
            {
                return;
            }

            ProjectileAttackHook hook = projectile.GetComponent<ProjectileAttackHook>();
            if (!hook)
            {
                hook = projectile.AddComponent<ProjectileAttackHook>();
            }

            hook.Initialize(owner, speedLevels, sizeTenPercentLevels, sizeFivePercentLevels, homing);
        }

        private void Initialize(Player owner, int speedLevels, int sizeTenPercentLevels, int sizeFivePercentLevels, bool homing)
        {
            _owner = owner;
            _move = GetComponent<MoveTransform>();
            // A Rigidbody2D is looked up only when there is no MoveTransform, so FixedUpdate
            // drives exactly one of the two.
            _body = _move ? null : GetComponentInChildren<Rigidbody2D>();
            _reflect = GetComponent<RayHitReflect>();
            // Negative levels clamp to zero, giving 1; for example, 3 levels gives 1.1^3 ≈ 1.331.
            _speedMultiplier = Mathf.Pow(1.1f, Mathf.Max(0, speedLevels));
            _homing = homing;
            // The two size kinds multiply together: 2 ten-percent and 1 five-percent levels give
            // 1.21 × 1.05 ≈ 1.27. The scale is left alone when the product is within 0.001 of 1.
            float sizeMultiplier = Mathf.Pow(1.1f, Mathf.Max(0, sizeTenPercentLevels))
                * Mathf.Pow(1.05f, Mathf.Max(0, sizeFivePercentLevels));
            if (Mathf.Abs(sizeMultiplier - 1f) > 0.001f)
            {
                transform.localScale = transform.localScale * sizeMultiplier;
            }
        }

        private void FixedUpdate()
        {
            // Only the machine that owns the shooter changes velocity, so steering is not computed
            // by several clients at once.
            if (!_owner || !SkillTreeRuntime.IsLocallyOwned(_owner))
            {
                return;
            }

            if (_move)
            {
                _move.velocity = AdjustVelocity(_move.velocity);
            }
            else if (_body)
            {
                _body.velocity = AdjustVelocity(_body.velocity);
            }
        }

        private Vector3 AdjustVelocity(Vector3 velocity)
        {
            // Below a speed of 0.1 nothing happens, so the one-time speed boost is not used up on
            // a projectile that has not started moving.
            if (((Vector2)velocity).sqrMagnitude < 0.01f)
            {
                return velocity;
            }

            // The flag makes the multiplier apply once; without it, the speed would compound every
            // physics tick.
            if (!_speedApplied)
            {
                velocity *= _speedMultiplier;
                _speedApplied = true;
            }

            // With a 0.02 s fixed step and a time scale of 1, the 720 degree-per-second cap allows
            // 14.4 degrees of turn per tick.
            float dt = Time.fixedDeltaTime * TimeHandler.timeScale;
            if (!_homing || dt <= 0f || _reflect && Time.time < _reflect.timeOfBounce + TimeToClearBounceSurface)
            {
                return velocity;
            }

            Player target = FindTarget();
            if (!target)
            {
                return velocity;
            }

            Vector2 toTarget = target.transform.position - transform.position;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                return velocity;
            }

            // Only the XY direction is rotated. The 2D speed and the z component are kept, so
            // homing never changes the speed.
            float current = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
            float desired = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
            float steered = Mathf.MoveTowardsAngle(current, desired, HomingTurnDegreesPerSecond * dt) * Mathf.Deg2Rad;
            float magnitude = ((Vector2)velocity).magnitude;
            return new Vector3(Mathf.Cos(steered) * magnitude, Mathf.Sin(steered) * magnitude, velocity.z);
        }

        /// <summary>
        /// Picks the closest player by squared 2D distance, skipping the owner, dead players,
        /// players without data and teammates. Returns null when no player qualifies.
        /// </summary>
        private Player FindTarget()
        {
            var players = PlayerManager.instance ? PlayerManager.instance.players : null;
            if (players == null)
            {
                return null;
            }

            Player best = null;
            float bestSqrDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (!player || player == _owner || !player.data || player.data.dead
                    || player.teamID == _owner.teamID)
                {
                    continue;
                }

                float sqrDistance = ((Vector2)player.transform.position - (Vector2)transform.position).sqrMagnitude;
                if (sqrDistance < bestSqrDistance)
                {
                    bestSqrDistance = sqrDistance;
                    best = player;
                }
            }

            return best;
        }
    }

    [HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
    internal static class ProjectileRicochetSpawnPatch
    {
        /// <summary>
        /// A null state tells Postfix and Finalizer that the reflect count was not changed.
        /// Otherwise the state holds the gun's original value. Mastery adds 5 bounces, so level 2
        /// plus mastery adds 7 on top of max(0, reflects).
        /// </summary>
        private static void Prefix(Gun __instance, out int? __state)
        {
            __state = null;
            if (!__instance.player)
            {
                return;
            }

            PlayerProgress progress = SkillTreeRuntime.GetProgress(__instance.player.playerID);
            if (progress.SelectedClass == PlayerClass.Warrior)
            {
                return;
            }

            int bounces = progress.GetLevel(UpgradeTree.General, "attack_bounce");
            if (progress.GetLevel(UpgradeTree.General, "attack_bounce_mastery") > 0)
            {
                bounces += 5;
            }

            if (bounces <= 0)
            {
                return;
            }

            __state = __instance.reflects;
            __instance.reflects = Mathf.Max(0, __instance.reflects) + bounces;
        }

        /// <summary>
        /// __0 is the first argument, the projectile object. The mastery component is added only to
        /// projectiles that can reflect, and never twice.
        /// </summary>
        private static void Postfix(Gun __instance, GameObject __0, int? __state)
        {
            if (__state == null || !__0 || !__instance.player)
            {
                return;
            }

            if (SkillTreeRuntime.GetProgress(__instance.player.playerID)
                    .GetLevel(UpgradeTree.General, "attack_bounce_mastery") > 0
                && __0.GetComponent<RayHitReflect>()
                && !__0.GetComponent<ProjectileRicochetMastery>())
            {
                __0.AddComponent<ProjectileRicochetMastery>();
            }
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws. This keeps the raised
        /// reflect count from staying on the gun.
        /// </summary>
        private static void Finalizer(Gun __instance, int? __state)
        {
            if (__state != null)
            {
                __instance.reflects = __state.Value;
            }
        }
    }

    internal sealed class ProjectileRicochetMastery : MonoBehaviour
    {
        private int _reflections;
        private float _damagePerReflection;

        /// <summary>
        /// The per-reflection bonus is fixed at the first bounce as 80% of the damage before that
        /// bounce. Each call adds that bonus plus the earlier bonuses scaled by (1 −
        /// nativeMultiplier). With 100 damage, the first bounce adds 80. The second adds 80 + 80 ×
        /// (1 − m), which is just 80 when m is 1.
        /// </summary>
        internal void OnReflection(ProjectileHit hit, float originalDamage, float nativeMultiplier)
        {
            if (_reflections == 0)
            {
                _damagePerReflection = originalDamage * 0.80f;
            }

            float accumulated = _damagePerReflection * _reflections++;
            hit.damage += _damagePerReflection + accumulated * (1f - nativeMultiplier);
        }
    }

    [HarmonyPatch(typeof(RayHitReflect), "DoHitEffect")]
    internal static class ProjectileRicochetDamagePatch
    {
        /// <summary>
        /// The values are captured before the original method runs, so Postfix sees the damage and
        /// multiplier from before this bounce. Damage defaults to 0 when there is no ProjectileHit.
        /// </summary>
        private static void Prefix(RayHitReflect __instance, ProjectileHit ___projHit,
            out (float Damage, float Multiplier) __state)
        {
            __state = (___projHit ? ___projHit.damage : 0f, __instance.dmgM);
        }

        private static void Postfix(RayHitReflect __instance, ProjectileHit ___projHit,
            HasToReturn __result, (float Damage, float Multiplier) __state)
        {
            // Bonus damage is added only when the hit effect reports that the projectile
            // continues.
            if (__result != HasToReturn.canContinue || !___projHit)
            {
                return;
            }

            ProjectileRicochetMastery mastery = __instance.GetComponent<ProjectileRicochetMastery>();
            if (mastery)
            {
                mastery.OnReflection(___projHit, __state.Damage, __state.Multiplier);
            }
        }
    }
}
