/*
 * Turns hits from mage and parasite projectiles into elemental effects. A hook component on each
 * projectile reports one hit from the caster's machine, either through the NetworkBridge broadcast
 * or, when there is no bridge, straight to MageRuntime.ReceiveImpact. ReceiveImpact scales the
 * damage and picks an effect for the element: a damage-over-time entry kept per target by
 * MageStatusController, a stun through StunHandler, a radial explosion, or a MageAcidCloud object
 * that ticks on its own. Damage-over-time ticks, stuns and cloud damage hit only players owned on
 * the local machine, while explosion damage is dealt only on the caster's machine. DrawAreaMarker
 * draws the circles shown for explosions and clouds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal sealed class MageProjectileEffectHook : MonoBehaviour
    {
        private ProjectileHit _projectileHit;
        private Player _caster;
        private MageElement _element;
        private float _damage;
        /// <summary>
        /// Set on the first reported hit, whatever it struck, so one projectile yields at most one
        /// impact even if more hit callbacks arrive.
        /// </summary>
        private bool _hasHit;

        internal void Initialize(Player caster, MageElement element, float damage, ProjectileHit projectileHit)
        {
            _caster = caster;
            _element = element;
            _damage = damage;
            _projectileHit = projectileHit;
            // With no ProjectileHit the hook registers nothing and stays inert.
            if (_projectileHit)
            {
                _projectileHit.AddHitActionWithData(OnHit);
            }
        }

        private void OnHit(HitInfo info)
        {
            // Only the machine that owns the caster reports the hit, so the impact is sent once
            // and not once per client.
            if (_hasHit || !_caster || !SkillTreeRuntime.IsLocallyOwned(_caster))
            {
                return;
            }

            _hasHit = true;
            Player target = info.transform
                ? info.transform.GetComponentInParent<Player>()
                : null;
            // A hit on no player, or on the caster, gives -1 as the target id. Explosion and acid
            // cloud still act at info.point, while the damage-over-time and stun cases need a
            // target.
            int targetId = target && target != _caster
                ? target.playerID
                : -1;
            SkillTreeRuntime.GetProgress(_caster.playerID);
            NetworkBridge bridge = CardChoice.instance
                ? NetworkBridge.Ensure(CardChoice.instance)
                : null;
            // When no bridge is available, the impact is applied only on this machine.
            if (bridge)
            {
                // Power is fixed at 1 here. The duration and area multipliers come from the
                // caster's skill progress and scale the effect's time and radius in ReceiveImpact.
                bridge.BroadcastMageImpact(_caster.playerID, targetId, _element,
                    _damage, 1f, SkillTreeRuntime.GetMageDurationMultiplier(_caster.playerID),
                    SkillTreeRuntime.GetMageAreaMultiplier(_caster.playerID),
                    info.point.x, info.point.y);
            }
            else
            {
                MageRuntime.ReceiveImpact(_caster.playerID, targetId,
                    _element, _damage, 1f, SkillTreeRuntime.GetMageDurationMultiplier(_caster.playerID),
                    SkillTreeRuntime.GetMageAreaMultiplier(_caster.playerID), info.point);
            }
        }
    }

    internal sealed class ParasiteProjectileEffectHook : MonoBehaviour
    {
        private ProjectileHit _projectileHit;
        private Player _caster;
        private float _damage;
        private bool _hasHit;

        internal void Initialize(Player caster, float damage, ProjectileHit projectileHit)
        {
            _caster = caster;
            _damage = damage;
            _projectileHit = projectileHit;
            if (_projectileHit)
            {
                _projectileHit.AddHitActionWithData(OnHit);
            }
        }

        private void OnHit(HitInfo info)
        {
            if (_hasHit || !_caster || !SkillTreeRuntime.IsLocallyOwned(_caster))
            {
                return;
            }

            Player target = info.transform
                ? info.transform.GetComponentInParent<Player>()
                : null;
            // The parasite needs an enemy player, so hits on walls, the caster or teammates return
            // before _hasHit is set.
            if (!target || target == _caster || target.teamID == _caster.teamID)
            {
                return;
            }

            // Setting the flag only now lets a projectile that first struck a wall or an ally
            // still infect a later enemy.
            _hasHit = true;
            MageRuntime.ApplyParasite(_caster, target, _damage, info.point);
        }
    }

    internal sealed class MageStatusController : MonoBehaviour
    {
        /// <summary>
        /// One running damage-over-time entry. NextTick and Expires are absolute Time.time values.
        /// </summary>
        private sealed class DotEffect
        {
            internal MageElement Element;
            internal int CasterId;
            internal float DamagePerTick;
            internal float Interval;
            internal float NextTick;
            internal float Expires;
        }

        /// <summary>
        /// Holds at most one entry per caster and element pair, because ApplyDot merges into a
        /// matching entry.
        /// </summary>
        private readonly List<DotEffect> _effects = new List<DotEffect>();
        private Player _target;

        /// <summary>
        /// Returns the player's controller, adding the component on first use. A null player gives
        /// null.
        /// </summary>
        internal static MageStatusController For(Player player)
        {
            if (!player)
            {
                return null;
            }

            MageStatusController controller = player.GetComponent<MageStatusController>();
            if (!controller)
            {
                controller = player.gameObject.AddComponent<MageStatusController>();
            }

            // Set again on each call, so the target is known before Update runs.
            controller._target = player;
            return controller;
        }

        internal void ApplyDot(int casterId, MageElement element, float damagePerTick, float interval, float duration)
        {
            float now = Time.time;
            foreach (DotEffect existing in _effects)
            {
                // When the pair already exists, the merge keeps the larger damage, the shorter
                // interval and the later expiry, and leaves NextTick alone. Example: an entry of 5
                // per 0.5 s expiring at 10, refreshed at 9.5 with 3 per 0.4 s for 2 s, becomes 5
                // per 0.4 s expiring at 11.5.
                if (existing.CasterId == casterId && existing.Element == element)
                {
                    existing.DamagePerTick = Mathf.Max(existing.DamagePerTick, damagePerTick);
                    existing.Interval = Mathf.Min(existing.Interval, interval);
                    existing.Expires = Mathf.Max(existing.Expires, now + duration);
                    return;
                }
            }

            // The first tick comes one interval after the effect is applied, not at once.
            _effects.Add(new DotEffect
            {
                CasterId = casterId,
                Element = element,
                DamagePerTick = damagePerTick,
                Interval = interval,
                NextTick = now + interval,
                Expires = now + duration
            });
        }

        private void Update()
        {
            if (!_target)
            {
                _target = GetComponent<Player>();
            }
            // Ticks run only on the machine that owns the target, so each client damages only its
            // own players.
            if (!_target || !_target.data || !SkillTreeRuntime.IsLocallyOwned(_target))
            {
                return;
            }

            // Iterates backwards so that RemoveAt does not skip the following entry.
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                DotEffect effect = _effects[i];
                // Expiry is checked before the dead check, so effects still run out while the
                // target is dead. A live target first takes the ticks still due before expiry.
                if (Time.time >= effect.Expires && (effect.NextTick >= effect.Expires || _target.data.dead || !_target.data.healthHandler))
                {
                    _effects.RemoveAt(i);
                    continue;
                }
                if (_target.data.dead || !_target.data.healthHandler)
                {
                    continue;
                }
                // Catches up on every tick that is due after a long frame. Example: with interval
                // 0.5, NextTick at 10 and Time.time at 11.1, it ticks for 10, 10.5 and 11 and
                // leaves NextTick at 11.5.
                while (Time.time >= effect.NextTick && effect.NextTick < effect.Expires)
                {
                    // The caster is looked up on each tick and passed as the damaging player, so
                    // the damage is credited to them.
                    Player caster = SkillTreeRuntime.FindPlayer(effect.CasterId);
                    _target.data.healthHandler.CallTakeDamage(
                        Vector2.up * effect.DamagePerTick,
                        _target.transform.position,
                        null,
                        caster,
                        true);
                    effect.NextTick += effect.Interval;
                }
            }
        }
    }

    internal sealed class MageAcidCloud : MonoBehaviour
    {
        private int _casterId;
        private float _damage;
        private float _radius;
        private float _nextTick;
        private float _expires;

        internal static void Spawn(int casterId, Vector2 position, float damage, float radius, float duration)
        {
            GameObject cloud = new GameObject("GPT RPG Acid Cloud");
            cloud.transform.position = new Vector3(position.x, position.y, 0f);
            MageAcidCloud controller = cloud.AddComponent<MageAcidCloud>();
            controller._casterId = casterId;
            controller._damage = damage;
            controller._radius = radius;
            // The first tick comes 0.35 s after spawning.
            controller._nextTick = Time.time + 0.35f;
            controller._expires = Time.time + duration;
            MageRuntime.DrawAreaMarker(cloud.transform.position, radius,
                new Color(0.45f, 1f, 0.24f, 0.4f), duration);
        }

        private void Update()
        {
            if (Time.time >= _expires)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time < _nextTick)
            {
                return;
            }
            // The next tick is timed from the current time, not from the old _nextTick, so
            // lateness from frame timing adds up across ticks.
            _nextTick = Time.time + 0.6f;
            Player caster = SkillTreeRuntime.FindPlayer(_casterId);
            // Without the caster no damage is dealt, but _nextTick has already moved on, so the
            // cloud keeps checking every 0.6 s until it expires.
            if (!caster || !PlayerManager.instance || PlayerManager.instance.players == null)
            {
                return;
            }
            foreach (Player player in PlayerManager.instance.players)
            {
                // Hits only living players of another team who are within _radius of the cloud's
                // centre and owned on this machine.
                if (player && player.data && !player.data.dead && player.teamID != caster.teamID
                    && player.data.healthHandler && SkillTreeRuntime.IsLocallyOwned(player)
                    && Vector2.Distance(transform.position, player.transform.position) <= _radius)
                {
                    // Each tick deals 16% of the impact damage. A 3.2 s cloud ticks at about 0.35,
                    // 0.95, 1.55, 2.15 and 2.75 s, which is five ticks and about 80% of the damage
                    // in all.
                    player.data.healthHandler.CallTakeDamage(Vector2.up * (_damage * 0.16f),
                        transform.position, null, caster, true);
                }
            }
        }
    }

    internal static class MageRuntime
    {
        internal static void AttachParasite(Player caster, GameObject projectile, float damage)
        {
            // Does nothing for a missing caster or projectile, or for a projectile without
            // ProjectileHit.
            if (!caster || !projectile)
            {
                return;
            }
            ProjectileHit projectileHit = projectile.GetComponent<ProjectileHit>();
            if (!projectileHit)
            {
                return;
            }
            ParasiteProjectileEffectHook hook = projectile.GetComponent<ParasiteProjectileEffectHook>();
            if (!hook)
            {
                // Reuses a hook the projectile already has instead of adding a second one.
                hook = projectile.AddComponent<ParasiteProjectileEffectHook>();
            }
            hook.Initialize(caster, damage, projectileHit);
        }

        internal static void ApplyParasite(Player caster, Player target, float damage, Vector2 point)
        {
            // Refuses the caster and teammates, the same rule as in the hook.
            if (!caster || !target || target == caster || target.teamID == caster.teamID)
            {
                return;
            }

            NetworkBridge bridge = CardChoice.instance
                ? NetworkBridge.Ensure(CardChoice.instance)
                : null;
            if (bridge)
            {
                // Parasite impacts ignore the caster's duration and area multipliers and always
                // send 1.
                bridge.BroadcastMageImpact(caster.playerID, target.playerID,
                    MageElement.Parasite, damage, 1f, 1f, 1f, point.x, point.y);
                return;
            }
            ReceiveImpact(caster.playerID, target.playerID, MageElement.Parasite,
                damage, 1f, 1f, 1f, point);
        }

        internal static void AttachProjectile(Gun gun, GameObject projectile, MageElement element, float damageMultiplier)
        {
            ProjectileHit projectileHit = projectile.GetComponent<ProjectileHit>();
            if (!projectileHit)
            {
                return;
            }

            // Max with 1 means a multiplier below 1 leaves the damage unchanged. For example, 1.5
            // turns 20 into 30, and 0.8 keeps 20.
            projectileHit.damage *= Mathf.Max(1f, damageMultiplier);
            MageProjectileEffectHook hook = projectile.GetComponent<MageProjectileEffectHook>();
            if (!hook)
            {
                hook = projectile.AddComponent<MageProjectileEffectHook>();
            }
            // The hook stores the multiplied damage as the base for the elemental effect.
            hook.Initialize(gun.player, element, projectileHit.damage, projectileHit);
        }

        internal static void SetProjectileColor(Player player, MageElement element)
        {
            if (!player)
            {
                return;
            }
            Color color = ColorFor(element);
            // Colours every Gun under the player, whether or not it is the one held.
            foreach (Gun gun in player.GetComponentsInChildren<Gun>())
            {
                if (gun)
                {
                    gun.projectileColor = color;
                }
            }
        }

        internal static Color ColorFor(MageElement element)
        {
            switch (element)
            {
                case MageElement.Fire: return new Color(1f, 0.3f, 0.08f, 1f);
                case MageElement.Poison: return new Color(0.35f, 0.95f, 0.18f, 1f);
                case MageElement.Ice: return new Color(0.3f, 0.8f, 1f, 1f);
                case MageElement.Explosion: return new Color(1f, 0.65f, 0.12f, 1f);
                case MageElement.Stun: return new Color(0.8f, 0.35f, 1f, 1f);
                case MageElement.AcidCloud: return new Color(0.6f, 1f, 0.22f, 1f);
                // Parasite and any other element not listed get white.
                default: return Color.white;
            }
        }

        internal static void ReceiveImpact(int casterId, int targetId, MageElement element, float damage, float power, float duration, float area, Vector2 point)
        {
            Player caster = SkillTreeRuntime.FindPlayer(casterId);
            Player target = SkillTreeRuntime.FindPlayer(targetId);
            // Negative damage or power gives 0.
            float scaledDamage = Mathf.Max(0f, damage * power);
            switch (element)
            {
                case MageElement.Fire:
                    // Example: damage 50 gives 6 per tick every 0.5 s for 2 s at duration 1. That
                    // is ticks at 0.5, 1.0 and 1.5 s, 18 in all, because a tick falling exactly at
                    // expiry is not dealt.
                    ApplyDot(target, casterId, element, scaledDamage * 0.12f, 0.5f, 2f * duration);
                    break;
                case MageElement.Poison:
                    ApplyDot(target, casterId, element, scaledDamage * 0.07f, 0.4f, 2.8f * duration);
                    break;
                case MageElement.Parasite:
                    ApplyDot(target, casterId, element, scaledDamage * 0.04f, 0.5f, 4f * duration);
                    break;
                case MageElement.Ice:
                    // Ice stuns for 0.42 s and Stun for 0.82 s, each times the duration
                    // multiplier.
                    ApplyStun(target, 0.42f * duration);
                    break;
                case MageElement.Stun:
                    ApplyStun(target, 0.82f * duration);
                    break;
                case MageElement.Explosion:
                    // Damage is dealt only where the caster is owned, while the marker is drawn on
                    // every machine that runs this.
                    if (caster && SkillTreeRuntime.IsLocallyOwned(caster))
                    {
                        Explode(caster, point, scaledDamage, 1.65f * area);
                    }
                    DrawAreaMarker(new Vector3(point.x, point.y, 0f), 1.65f * area, new Color(1f, 0.54f, 0.13f, 0.8f), 0.25f);
                    break;
                case MageElement.AcidCloud:
                    // Spawned on each machine that runs this, but each cloud damages only the
                    // players owned there.
                    MageAcidCloud.Spawn(casterId, point, scaledDamage, 1.85f * area, 3.2f * duration);
                    break;
            }
        }

        internal static void DrawAreaMarker(Vector3 center, float radius, Color color, float duration)
        {
            GameObject marker = new GameObject("GPT RPG Area Effect");
            LineRenderer line = marker.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // Uses 25 points with loop on, so the last point joins the first and closes the
            // circle.
            line.positionCount = 25;
            line.startWidth = 0.08f;
            line.endWidth = 0.025f;
            line.loop = true;
            line.sortingOrder = 11;
            line.startColor = color;
            line.endColor = color;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader)
            {
                Material material = new Material(shader);
                line.material = material;
                // The material goes with the marker.
                UnityEngine.Object.Destroy(material, duration);
            }
            // Shifts the ring 0.08 to a lower z than the given centre.
            center.z -= 0.08f;
            for (int i = 0; i < line.positionCount; i++)
            {
                // Points are spaced 360/25 = 14.4 degrees apart.
                float angle = i / (float)line.positionCount * Mathf.PI * 2f;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
            // The marker removes itself after duration seconds.
            UnityEngine.Object.Destroy(marker, duration);
        }

        private static void ApplyDot(Player target, int casterId, MageElement element, float damagePerTick, float interval, float duration)
        {
            if (!target)
            {
                return;
            }
            // For is never null here because target was checked.
            MageStatusController.For(target).ApplyDot(casterId, element, damagePerTick, interval, duration);
        }

        private static void ApplyStun(Player target, float duration)
        {
            // Stuns, like damage-over-time ticks, apply only on the machine that owns the target.
            // A player without StunHandler is not stunned.
            if (!target || !target.data || !SkillTreeRuntime.IsLocallyOwned(target))
            {
                return;
            }
            StunHandler stunHandler = target.GetComponent<StunHandler>();
            if (stunHandler)
            {
                stunHandler.AddStun(duration);
            }
        }

        private static void Explode(Player caster, Vector2 point, float damage, float radius)
        {
            if (!PlayerManager.instance || PlayerManager.instance.players == null)
            {
                return;
            }
            foreach (Player player in PlayerManager.instance.players)
            {
                // Skips dead players, the caster and the caster's teammates.
                if (!player || !player.data || player.data.dead || player == caster
                    || player.teamID == caster.teamID || !player.data.healthHandler)
                {
                    continue;
                }
                Vector2 offset = (Vector2)player.transform.position - point;
                float distance = offset.magnitude;
                if (distance > radius)
                {
                    continue;
                }
                // Damage falls off linearly to 65% at the edge. Example: damage 40, radius 1.65
                // and distance 0.825 give falloff 0.825 and 40 × 0.55 × 0.825 = 18.15.
                float falloff = 1f - 0.35f * Mathf.Clamp01(distance / radius);
                float rescaledDamage = damage * 0.55f * falloff;
                // A player at the blast point has no defined direction, so the vector points up.
                Vector2 direction = distance > 0.001f ? offset / distance : Vector2.up;
                // The vector points away from the blast, and its length carries the damage.
                player.data.healthHandler.CallTakeDamage(direction * rescaledDamage, point, null, caster, true);
            }
        }
    }
}
