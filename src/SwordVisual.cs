/*
 * Draws a sword for a Gun as three local-space line renderers (blade, guard and grip) and lets it
 * deal melee damage. Configure with a style hides the gun's sprites and shows the sword; a null
 * style restores the sprites. Each Update while the player is alive animates any thrust started by
 * BeginThrust. On the client where SkillTreeRuntime.IsLocallyOwned holds, it also tests every
 * enemy's circle against the blade segment and damages hits through the health handler. Contact
 * hits are rate-limited per target by _nextTouchDamageTime, while a thrust hits each target only
 * once, tracked in _thrustTargets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Replaces a warrior's weapon sprites with procedural line renderers that draw a sword.
    /// </summary>
    internal sealed class SwordVisual : MonoBehaviour
    {
        /// <summary>
        /// ThrustExtension is the fraction of reach the sword moves forward at its peak, and it is
        /// also the blade's end-width taper in CreateLine. The thrust goes out in 0.075 s, holds
        /// for 0.045 s and returns in the remaining 0.12 s of its 0.24 s.
        /// </summary>
        private const float ThrustExtension = 0.65f;
        private const float ThrustOutTime = 0.075f;
        private const float ThrustHoldTime = 0.045f;
        private const float ThrustDuration = 0.24f;
        private Gun? _gun;
        private WarriorSwordStyle? _configuredStyle;
        private SpriteRenderer[]? _weaponSprites;
        /// <summary>
        /// Captured once, in the first EnsureRenderers, so RestoreWeaponSprites returns each sprite
        /// to its state before it was hidden.
        /// </summary>
        private bool[]? _spriteWasEnabled;
        private LineRenderer? _blade;
        private LineRenderer? _guard;
        private LineRenderer? _grip;
        private float _reach;
        private float _thrustAge;
        private float _thrustDamage;
        private bool _thrusting;
        /// <summary>
        /// For each target player id, the earliest Time.time at which contact damage may land
        /// again.
        /// </summary>
        private readonly Dictionary<int, float> _nextTouchDamageTime = new Dictionary<int, float>();
        /// <summary>
        /// Player ids already hit by the current thrust; BeginThrust clears the set.
        /// </summary>
        private readonly HashSet<int> _thrustTargets = new HashSet<int>();

        internal bool IsConfigured => _configuredStyle.HasValue;

        /// <summary>
        /// May be called repeatedly: the renderers are created once, and any running thrust is
        /// cancelled and the sword reset to its rest offset.
        /// </summary>
        internal void Configure(WarriorSwordStyle? style, float reach)
        {
            EnsureRenderers();
            _gun = GetComponent<Gun>();
            _configuredStyle = style;
            _reach = reach;
            EndThrust();

            if (!style.HasValue)
            {
                RestoreWeaponSprites();
                SetSwordRenderersEnabled(false);
                return;
            }

            HideWeaponSprites();
            SetSwordRenderersEnabled(true);
            // The blade runs along local up from just below the hand to reach, the guard crosses
            // it, and the grip extends downward.
            _blade!.SetPosition(0, new Vector3(0f, -0.18f, 0f));
            _blade.SetPosition(1, new Vector3(0f, reach, 0f));
            _guard!.SetPosition(0, new Vector3(-0.25f, -0.05f, 0f));
            _guard.SetPosition(1, new Vector3(0.25f, -0.05f, 0f));
            _grip!.SetPosition(0, new Vector3(0f, -0.12f, 0f));
            _grip.SetPosition(1, new Vector3(0f, -0.55f, 0f));
        }

        /// <summary>
        /// A damage of 0 or less makes Update skip hit tests for the whole thrust.
        /// </summary>
        internal void BeginThrust(float damage)
        {
            _thrusting = true;
            _thrustAge = 0f;
            _thrustDamage = damage;
            _thrustTargets.Clear();
        }

        private void EndThrust()
        {
            _thrusting = false;
            SetSwordOffset(0f);
        }

        private void SetSwordOffset(float distance)
        {
            var offset = Vector3.up * distance;
            _blade!.transform.localPosition = offset;
            _guard!.transform.localPosition = offset;
            _grip!.transform.localPosition = offset;
        }

        private void AnimateThrust()
        {
            if (!_thrusting)
            {
                return;
            }

            // When the frame that crosses ThrustOutTime is long, the age is clamped to exactly
            // ThrustOutTime, so full extension is shown at least once. Example: age 0.05 with
            // delta 0.1 gives an effective age of 0.075 and an extension of 1.
            var previousAge = _thrustAge;
            _thrustAge += Time.deltaTime;
            var effectiveAge = previousAge < ThrustOutTime
                ? Mathf.Min(ThrustOutTime, _thrustAge)
                : _thrustAge;
            if (effectiveAge >= ThrustDuration)
            {
                EndThrust();
                return;
            }

            const float ThrustInTime = ThrustDuration - ThrustOutTime - ThrustHoldTime;
            float extension;
            if (effectiveAge <= ThrustOutTime)
            {
                extension = Mathf.SmoothStep(0f, 1f, effectiveAge / ThrustOutTime);
            }
            else
            {
                // During the hold the SmoothStep parameter is negative, and Mathf.SmoothStep
                // clamps it, so the extension stays at 1. At age 0.18 the parameter is 0.5, giving
                // an extension of 0.5. With reach 2 the peak offset is 2 * 0.65 = 1.3.
                extension = Mathf.SmoothStep(
                    1f,
                    0f,
                    (effectiveAge - ThrustOutTime - ThrustHoldTime) / ThrustInTime);
            }
            SetSwordOffset(_reach * ThrustExtension * extension);
        }

        private void Update()
        {
            // Does nothing while the sword is unconfigured or its blade is disabled.
            if (!_configuredStyle.HasValue || !_blade || !_blade.enabled || !_gun || !_gun.player)
            {
                return;
            }

            var gun = _gun!;
            var player = gun.player!;
            // A dead player, or one not playing, cancels a running thrust so the sword returns to
            // rest.
            if (!player.data || !player.data.isPlaying || player.data.dead)
            {
                if (_thrusting)
                {
                    EndThrust();
                }
                return;
            }

            AnimateThrust();
            // Animation runs on every client, but damage is dealt only on the owning client.
            if (!SkillTreeRuntime.IsLocallyOwned(player) || !PlayerManager.instance || (_thrusting && _thrustDamage <= 0f))
            {
                return;
            }

            var players = PlayerManager.instance.players;
            if (players == null)
            {
                return;
            }
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            // The 1.2 overhead factor only affects contact damage, not thrust damage.
            float overheadMultiplier = WarriorAimTracker.HasOverheadBonus(player, progress) ? 1.2f : 1f;
            var bladeStart = _blade!.transform.TransformPoint(_blade.GetPosition(0));
            var bladeEnd = _blade.transform.TransformPoint(_blade.GetPosition(1));
            // During a thrust the clear-path check starts from the blade's rest position under
            // this transform, not from the extended blade.
            var thrustStart = _thrusting ? transform.TransformPoint(_blade.GetPosition(0)) : bladeStart;
            // The radius is half the wider line width, scaled by the larger world-scale axis.
            var bladeRadius = Mathf.Max(_blade.startWidth, _blade.endWidth)
                              * Mathf.Max(Mathf.Abs(_blade.transform.lossyScale.x), Mathf.Abs(_blade.transform.lossyScale.y))
                              * 0.5f;
            // Example: attackSpeed 1 gives 0.25 s between contact hits, and attackSpeed 0.1 is
            // clamped up to 0.06 s.
            var touchInterval = Mathf.Clamp(0.25f * gun.attackSpeed, 0.06f, 0.6f);
            var now = Time.time;

            for (var index = 0; index < players.Count; index++)
            {
                var target = players[index];
                // Skips self, teammates, dead players and players without a health handler.
                if (!target || target == player || !target.data || target.data.dead || target.teamID == player.teamID
                    || !target.data.healthHandler)
                {
                    continue;
                }

                // A thrust checks only its once-per-target set and ignores the contact cooldown;
                // contact hits check only the cooldown.
                if (_thrusting ? _thrustTargets.Contains(target.playerID) : _nextTouchDamageTime.TryGetValue(target.playerID, out var nextDamageTime) && now < nextDamageTime)
                {
                    continue;
                }

                var collider = target.GetComponent<CircleCollider2D>();
                // Without a CircleCollider2D the target's transform position is used with a fixed
                // 0.45 radius.
                var targetCenter = collider ? collider.transform.TransformPoint(collider.offset) : target.transform.position;
                var targetRadius = collider
                    ? collider.radius * Mathf.Max(Mathf.Abs(collider.transform.lossyScale.x), Mathf.Abs(collider.transform.lossyScale.y))
                    : 0.45f;
                var nearestPoint = ClosestPointOnSegment(bladeStart, bladeEnd, targetCenter);
                var touchDistance = targetRadius + bladeRadius;
                // The squared-distance comparison avoids a square root. A hit also needs a clear
                // melee path from the hilt to the target.
                if ((targetCenter - nearestPoint).sqrMagnitude > touchDistance * touchDistance
                    || !CombatRuntime.HasClearMeleePath(player, target, thrustStart, targetCenter))
                {
                    continue;
                }

                if (_thrusting)
                {
                    _thrustTargets.Add(target.playerID);
                }

                // Example for contact damage: gun.damage 1 gives 15 * 1.3 = 19.5, or 23.4 with the
                // overhead bonus.
                var touchDamage = _thrusting
                    ? _thrustDamage
                    : Mathf.Max(0f, gun.damage * 15f) * 1.3f * overheadMultiplier;
                // Points from player to target; when the two nearly coincide, the sword's up
                // direction is used instead.
                var direction = (Vector2)(targetCenter - player.transform.position);
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = transform.up;
                }
                else
                {
                    direction.Normalize();
                }

                target.data.healthHandler.CallTakeDamage(
                    direction * touchDamage,
                    targetCenter,
                    gun.gameObject,
                    player,
                    true);

                if (progress.GetLevel(UpgradeTree.General, "health_parasite") > 0)
                {
                    MageRuntime.ApplyParasite(player, target, touchDamage, targetCenter);
                }

                // The cooldown is recorded after thrust hits too, so contact damage to that target
                // waits a full interval after a thrust.
                _nextTouchDamageTime[target.playerID] = now + touchInterval;
            }
        }

        /// <summary>
        /// Projects the point onto the segment with t clamped to 0 to 1; a near-zero segment
        /// returns its start.
        /// </summary>
        private static Vector3 ClosestPointOnSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            var segment = end - start;
            var lengthSqr = segment.sqrMagnitude;
            if (lengthSqr < 0.0001f)
            {
                return start;
            }

            var t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSqr);
            return start + segment * t;
        }

        private void EnsureRenderers()
        {
            if (_weaponSprites == null)
            {
                // Includes inactive children and runs before the sword lines are created.
                _weaponSprites = GetComponentsInChildren<SpriteRenderer>(true);
                _spriteWasEnabled = new bool[_weaponSprites.Length];
                for (var index = 0; index < _weaponSprites.Length; index++)
                {
                    _spriteWasEnabled[index] = _weaponSprites[index] && _weaponSprites[index].enabled;
                }
            }

            // The line renderers are created only once; later calls return here.
            if (_blade)
            {
                return;
            }

            _blade = CreateLine("GPT RPG Sword Blade", 0.15f, new Color(0.78f, 0.9f, 1f, 1f));
            _guard = CreateLine("GPT RPG Sword Guard", 0.12f, new Color(0.8f, 0.57f, 0.2f, 1f));
            _grip = CreateLine("GPT RPG Sword Grip", 0.1f, new Color(0.24f, 0.16f, 0.1f, 1f));
            _blade.positionCount = 2;
            _guard.positionCount = 2;
            _grip.positionCount = 2;
        }

        /// <summary>
        /// Each line sits on a child object at the local origin and uses local-space positions, so
        /// the sword follows the gun's transform. Sprites/Default is used as the material when that
        /// shader is found.
        /// </summary>
        private LineRenderer CreateLine(string objectName, float width, Color color)
        {
            var child = new GameObject(objectName);
            child.transform.SetParent(transform, false);
            var line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.startWidth = width;
            line.endWidth = width * ThrustExtension;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.sortingOrder = 10;
            line.startColor = color;
            line.endColor = color;
            var shader = Shader.Find("Sprites/Default");
            if (shader)
            {
                line.material = new Material(shader);
            }
            return line;
        }

        private void HideWeaponSprites()
        {
            for (var index = 0; index < _weaponSprites!.Length; index++)
            {
                // Destroyed sprites are skipped.
                if (_weaponSprites[index])
                {
                    _weaponSprites[index].enabled = false;
                }
            }
        }

        private void RestoreWeaponSprites()
        {
            for (var index = 0; index < _weaponSprites!.Length; index++)
            {
                if (_weaponSprites[index])
                {
                    _weaponSprites[index].enabled = _spriteWasEnabled![index];
                }
            }
        }

        private void SetSwordRenderersEnabled(bool enabled)
        {
            if (_blade)
            {
                _blade.enabled = enabled;
            }
            if (_guard)
            {
                _guard.enabled = enabled;
            }
            if (_grip)
            {
                _grip.enabled = enabled;
            }
        }
    }
}
