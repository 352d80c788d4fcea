/*
 * Runs the warrior melee, delayed damage, extra jumps, extra shield charges and regeneration on
 * top of the game's Player, Gun, HealthHandler and Block types. A warrior swing checks that the
 * player is local, draws or broadcasts an arc, then damages each enemy that is inside reach and
 * arc and has a clear line; any lunge level turns the swing into a thrust instead. Three Harmony
 * patches work together: TakeDamage's call to TakeDamageOverTime is routed through
 * DelayedDamageRuntime.Schedule, a postfix captures the routine that call starts, and each tick's
 * DoDamage call asks IgnoreBlock whether that routine was captured. Jump, shield-charge and
 * regeneration state is kept per player in weak tables or in components added to the player
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Short-lived sword arc: a LineRenderer sweeps from one edge of the style's arc toward the
    /// other over a time set by rotation speed, then the object destroys itself.
    /// </summary>
    internal sealed class SwordSlashEffect : MonoBehaviour
    {
        /// <summary>
        /// Shared by all slashes and created on first use; if the sprite shader cannot be found it
        /// stays null and lines keep their default material.
        /// </summary>
        private static Material _material;
        private LineRenderer _line;
        private Vector3 _origin;
        private float _startAngle;
        private float _arcDegrees;
        private float _reach;
        private float _duration;
        private float _elapsed;

        /// <summary>
        /// Places the effect at the player's position; a missing player spawns nothing.
        /// </summary>
        internal static void Spawn(Player player, float angle, WarriorSwordStyle style, float reach, float rotationSpeed)
        {
            if (!player) return;
            var info = WarriorStyles.Get(style);
            var go = new GameObject("GPT RPG Sword Slash");
            go.transform.position = player.transform.position;
            go.AddComponent<SwordSlashEffect>().Initialize(player, angle, style, reach, rotationSpeed, info);
        }

        private void Initialize(Player player, float angle, WarriorSwordStyle style, float reach, float rotationSpeed, SwordStyleInfo info)
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            // Eighteen points give seventeen segments along the arc.
            _line.positionCount = 18;
            _line.startWidth = 0.16f;
            _line.endWidth = 0.06f;
            _line.numCapVertices = 3;
            _line.numCornerVertices = 3;
            _line.sortingOrder = 15;
            var color = style == WarriorSwordStyle.Long
                ? new Color(1f, 0.75f, 0.32f, 0.95f)
                : new Color(0.70f, 0.92f, 1f, 0.95f);
            _line.startColor = color;
            _line.endColor = new Color(color.r, color.g, color.b, 0.35f);
            if (!_material)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader) _material = new Material(shader);
            }
            if (_material) _line.material = _material;
            _origin = player.transform.position;
            _origin.z -= 0.1f;
            // The arc is centred on the aim angle: for a 90 degree style and angle 30, it runs
            // from -15 to 75 degrees.
            _startAngle = angle - info.ArcDegrees * 0.5f;
            _arcDegrees = info.ArcDegrees;
            _reach = reach;
            // Faster rotation shortens the sweep; speed is floored at 0.25, so the duration never
            // exceeds 0.88 seconds. At speed 1.5 (an overhead swing) it lasts about 0.147 seconds.
            _duration = 0.22f / Mathf.Max(0.25f, rotationSpeed);
            // Draws a sliver at once so the line is not empty before the first Update.
            DrawArc(0.02f);
        }

        private void Update()
        {
            if (!_line) return;
            _elapsed += Time.deltaTime;
            // Progress runs from 0 to 1 over _duration; at 1 the full arc is drawn once more
            // before the object is destroyed.
            var progress = Mathf.Clamp01(_elapsed / _duration);
            DrawArc(progress);
            if (progress >= 1f) Destroy(gameObject);
        }

        private void DrawArc(float progress)
        {
            // Only the swept part of the arc is drawn, never less than 2% of it, so the points
            // never all land on one spot.
            var used = _arcDegrees * Mathf.Max(0.02f, progress);
            for (var i = 0; i < _line.positionCount; i++)
            {
                // Spreads the points evenly from the arc start (0) to the current end of the sweep
                // (1).
                var ratio = i / (float)(_line.positionCount - 1);
                var angle = (_startAngle + used * ratio) * Mathf.Deg2Rad;
                var offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * _reach;
                _line.SetPosition(i, _origin + offset);
            }
        }
    }

    /// <summary>
    /// Warrior melee logic: sword setup, reach and aim-turn speed from class upgrades, limited arm
    /// aim, the swing hit test, and slow, slash and thrust effects sent through the network bridge
    /// when one exists.
    /// </summary>
    internal static class CombatRuntime
    {
        /// <summary>
        /// Turning speed of the aimed arm at a rotation multiplier of 1, before frame time is
        /// applied.
        /// </summary>
        private const float BaseArmRotationDegreesPerSecond = 540f;
        private const float SwordThrustDamageMultiplier = 1.25f;

        /// <summary>
        /// A null style passes reach 0, which configures the sword visual without a style.
        /// </summary>
        internal static void ConfigureSword(Player player, WarriorSwordStyle? style = null)
        {
            if (!player) return;
            var gun = FindGun(player);
            if (!gun) return;
            var visual = gun.GetComponent<SwordVisual>();
            if (!visual) visual = gun.gameObject.AddComponent<SwordVisual>();
            var reach = style.HasValue ? GetSwordReach(player) : 0f;
            visual.Configure(style, reach);
        }

        internal static void ShowSwordSlash(int playerId, float angle, WarriorSwordStyle style, bool overhead)
        {
            var player = SkillTreeRuntime.FindPlayer(playerId);
            if (!player) return;
            // Overhead slashes animate 1.5 times faster.
            var speed = overhead ? 1.5f : 1f;
            SwordSlashEffect.Spawn(player, angle, style, GetSwordReach(player), speed);
        }

        /// <summary>
        /// Replays a thrust broadcast by another client; the locally owned player already began its
        /// own thrust in Swing, so it is skipped here. The replay passes zero damage, while the
        /// owner's thrust carries the computed damage.
        /// </summary>
        internal static void ShowRemoteSwordThrust(int playerId)
        {
            var player = SkillTreeRuntime.FindPlayer(playerId);
            if (!player || SkillTreeRuntime.IsLocallyOwned(player)) return;
            if (SkillTreeRuntime.GetProgress(playerId).SelectedClass != PlayerClass.Warrior) return;
            var gun = FindGun(player);
            if (gun) BeginSwordThrust(player, gun, 0f);
        }

        private static void BeginSwordThrust(Player player, Gun gun, float damage)
        {
            var visual = gun.GetComponent<SwordVisual>();
            if (!visual) visual = gun.gameObject.AddComponent<SwordVisual>();
            // Configures on demand with the player's saved style, so a thrust can begin even if
            // ConfigureSword never ran.
            if (!visual.IsConfigured)
                visual.Configure(
                    SkillTreeRuntime.GetProgress(player.playerID).SwordStyle,
                    GetSwordReach(player));
            visual.BeginThrust(damage);
        }

        internal static float GetSwordReach(Player player)
        {
            if (!player) return WarriorStyles.Neutral.Reach;
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            // Each level of the two size upgrades multiplies reach by 1.05 and each heavy level by
            // 1.10; with 2, 1 and 1 levels the factor is 1.05^3 × 1.10 ≈ 1.273.
            var growth =
                Mathf.Pow(1.05f, progress.GetLevel(UpgradeTree.Class, "warrior_core_sword_size") +
                                 progress.GetLevel(UpgradeTree.Class, "warrior_standard_size"))
                * Mathf.Pow(1.10f, progress.GetLevel(UpgradeTree.Class, "warrior_heavy_size"));
            return WarriorStyles.Get(progress.SwordStyle).Reach * growth;
        }

        internal static float GetSwordAimRotationSpeed(Player player)
        {
            if (!player) return 1f;
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            // Until a subclass is chosen, the neutral style's speed applies whatever SwordStyle
            // holds.
            var style = progress.WarriorSubclassChosen ? WarriorStyles.Get(progress.SwordStyle) : WarriorStyles.Neutral;
            var controlSpeed = style.AimRotationSpeed * Mathf.Pow(1.10f,
                progress.GetLevel(UpgradeTree.Class, "warrior_core_rotation"));
            // Each rotation level compounds by 10%; the result is clamped to 0.35–3.5.
            return Mathf.Clamp(controlSpeed, 0.35f, 3.50f);
        }

        internal static void UpdateWarriorArmAim(Player player)
        {
            if (!player || !player.data) return;
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            if (progress.SelectedClass != PlayerClass.Warrior ||
                !SkillTreeRuntime.IsLocallyOwned(player)) return;

            var input = player.data.input;
            if (!input) return;
            var desired = input.aimDirection;
            // Falls back to the movement stick only when the left-stick-aim option is on and no
            // aim is given; with neither input, the aim is left unchanged.
            if (desired.sqrMagnitude < 0.001f && Optionshandler.leftStickAim)
                desired = input.direction;
            if (desired.sqrMagnitude < 0.001f) return;

            var tracker = player.GetComponent<WarriorAimTracker>();
            if (!tracker) tracker = player.gameObject.AddComponent<WarriorAimTracker>();
            // At multiplier 1 and 60 frames per second the arm turns at most 9 degrees per frame.
            var maximumDegrees = BaseArmRotationDegreesPerSecond
                * GetSwordAimRotationSpeed(player)
                * Time.deltaTime;
            var aimDirection = tracker.Follow(desired, maximumDegrees,
                WarriorAimTracker.CanChop(player, progress));
            // Writes the limited direction to both the input and the character data so later reads
            // of either see the same aim.
            input.aimDirection = aimDirection;
            player.data.aimDirection = aimDirection;
        }

        internal static void ApplyWarriorSlow(Player attacker, Player target)
        {
            if (!attacker || !target || !SkillTreeRuntime.IsLocallyOwned(attacker)) return;
            var progress = SkillTreeRuntime.GetProgress(attacker.playerID);
            if (progress.SelectedClass != PlayerClass.Warrior ||
                progress.GetLevel(UpgradeTree.Class, "warrior_slow") <= 0) return;
            // With a bridge the slow is only broadcast; without one it is applied locally.
            var bridge = CardChoice.instance ? NetworkBridge.Ensure(CardChoice.instance) : null;
            if (bridge)
            {
                bridge.BroadcastWarriorSlow(target.playerID);
                return;
            }
            WarriorSlowHook.Apply(target);
        }

        /// <summary>
        /// Any solid collider on the line that belongs to neither player blocks the hit, including
        /// geometry with no Player parent; trigger colliders are ignored.
        /// </summary>
        internal static bool HasClearMeleePath(Player attacker, Player target, Vector2 start, Vector2 end)
        {
            if (!attacker || !target) return false;
            var hits = Physics2D.LinecastAll(start, end);
            for (var i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;
                if (!collider || collider.isTrigger) continue;
                var owner = collider.GetComponentInParent<Player>();
                if (owner != attacker && owner != target) return false;
            }
            return true;
        }

        internal static void Swing(Gun gun, float projectileDamage)
        {
            if (!gun || !gun.player) return;
            var player = gun.player;
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            if (progress.SelectedClass != PlayerClass.Warrior ||
                !player.data || !player.data.isPlaying || player.data.dead ||
                !SkillTreeRuntime.IsLocallyOwned(player)) return;
            var style = WarriorStyles.Get(progress.SwordStyle);
            var direction = WarriorMovement.SwordDirection(player, gun);
            var overhead = WarriorAimTracker.HasOverheadBonus(player, progress);
            var overheadMultiplier = overhead ? 1.2f : 1f;
            // Swing damage is projectile damage plus 30%, then times 1.2 when overhead: 50 becomes
            // 65, or 78 overhead. Negative damage is floored to 0.
            var damage = Mathf.Max(0f, projectileDamage) * (1f + 0.3f) * overheadMultiplier;
            var bridge = CardChoice.instance ? NetworkBridge.Ensure(CardChoice.instance) : null;
            // Any lunge level makes the swing a thrust at 1.25 times the damage and skips the arc
            // hit test below.
            if (progress.GetLevel(UpgradeTree.Class, "warrior_lunge") > 0)
            {
                BeginSwordThrust(player, gun, damage * SwordThrustDamageMultiplier);
                if (bridge) bridge.BroadcastSwordThrust(player.playerID);
                return;
            }
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // When a bridge exists the slash is only sent through it; otherwise it is drawn
            // directly here.
            if (bridge)
                bridge.BroadcastSwordSlash(player.playerID, angle, (int)progress.SwordStyle, overhead);
            else
                ShowSwordSlash(player.playerID, angle, progress.SwordStyle, overhead);
            var players = PlayerManager.instance ? PlayerManager.instance.players : null;
            if (players == null) return;
            for (var i = 0; i < players.Count; i++)
            {
                var target = players[i];
                // Skips self, dead players, players without data, and teammates.
                if (!target || target == player || !target.data || target.data.dead || target.teamID == player.teamID) continue;
                var delta = (Vector2)(target.transform.position - player.transform.position);
                var distance = delta.magnitude;
                var collider = target.GetComponent<CircleCollider2D>();
                // The body radius follows the collider's world scale; without a CircleCollider2D,
                // 0.45 is assumed.
                var radius = collider ? collider.radius * Mathf.Abs(target.transform.lossyScale.x) : 0.45f;
                if (distance > GetSwordReach(player)) continue;
                // The allowed angle widens by the angle the target's body covers: with a 90 degree
                // arc, radius 0.5 at distance 2 gives 45 + 14.0 = 59.0 degrees.
                var contactAngle = style.ArcDegrees * 0.5f + Mathf.Atan2(radius, distance) * Mathf.Rad2Deg;
                if (Vector2.Angle(direction, delta) > contactAngle) continue;
                if (target.data.healthHandler && HasClearMeleePath(player, target, player.transform.position, target.transform.position))
                {
                    target.data.healthHandler.CallTakeDamage(direction * damage, target.transform.position, gun.gameObject, player, true);
                    // Overhead hits also push the target with a small impulse along the swing.
                    if (overhead)
                    {
                        var health = target.data.healthHandler;
                        if (health) health.CallTakeForce(direction * 1.5f, ForceMode2D.Impulse, false, true, 0.1f);
                    }
                    // Parasite uses the same damage value as the hit.
                    if (progress.GetLevel(UpgradeTree.General, "health_parasite") > 0)
                        MageRuntime.ApplyParasite(player, target, damage, target.transform.position);
                }
            }
        }

        /// <summary>
        /// Prefers the gun in the held item, then falls back to any Gun in the player's children.
        /// </summary>
        private static Gun FindGun(Player player)
        {
            if (!player) return null;
            var holding = player.GetComponent<Holding>();
            var gun = holding && holding.holdable ? holding.holdable.GetComponent<Gun>() : null;
            return gun ? gun : player.GetComponentInChildren<Gun>();
        }
    }

    /// <summary>
    /// Marks damage-over-time routines that should bypass blocking. Schedule flags a health handler
    /// for the length of one TakeDamageOverTime call, Capture records the routine started during
    /// that call, and IgnoreBlock answers on each tick.
    /// </summary>
    internal static class DelayedDamageRuntime
    {
        /// <summary>
        /// The same value is stored for every key; lookups only test whether a key exists.
        /// </summary>
        private static readonly object Committed = new object();
        /// <summary>
        /// Weak keys let finished routines be collected without being removed explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<IEnumerator, object> CommittedRoutines =
            new ConditionalWeakTable<IEnumerator, object>();
        /// <summary>
        /// Thread-static, so a schedule on one thread cannot mark routines started on another;
        /// Schedule saves and restores it, so nested calls leave the outer value in place.
        /// </summary>
        [System.ThreadStatic] private static HealthHandler _schedulingFor;

        internal static void Schedule(HealthHandler health, Vector2 damage, Vector2 position,
            float time, float interval, Color color, GameObject weapon, Player attacker, bool lethal)
        {
            var character = health.GetComponent<CharacterData>();
            var owner = character ? character.player : null;
            // Only players with the defense_damage_over_time upgrade get committed routines;
            // others schedule with the flag cleared.
            var commit = owner &&
                SkillTreeRuntime.GetProgress(owner.playerID).GetLevel(UpgradeTree.General, "defense_damage_over_time") > 0;
            var previous = _schedulingFor;
            _schedulingFor = commit ? health : null;
            try
            {
                // Runs in place of the original call inside TakeDamage, so the arguments arrive
                // exactly as TakeDamage passed them.
                health.TakeDamageOverTime(damage, position, time, interval, color, weapon, attacker, lethal);
            }
            finally
            {
                _schedulingFor = previous;
            }
        }

        internal static void Capture(HealthHandler health, IEnumerator routine)
        {
            // Only the first routine started for the flagged handler during a Schedule call is
            // recorded; the flag is cleared before Add so no later routine in the same call is
            // captured.
            if (!_schedulingFor || _schedulingFor != health || routine == null) return;
            _schedulingFor = null;
            CommittedRoutines.Add(routine, Committed);
        }

        /// <summary>
        /// Keeps the call's own value when it is true; otherwise returns true only for captured
        /// routines.
        /// </summary>
        internal static bool IgnoreBlock(bool original, IEnumerator routine)
        {
            return original || CommittedRoutines.TryGetValue(routine, out _);
        }
    }

    /// <summary>
    /// Rewrites TakeDamage so each call to TakeDamageOverTime goes to Schedule instead.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage), new[] {
        typeof(Vector2), typeof(Vector2), typeof(Color), typeof(GameObject), typeof(Player), typeof(bool), typeof(bool)
    })]
    internal static class ScheduleDelayedDamagePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var schedule = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.TakeDamageOverTime));
            var replacement = AccessTools.Method(typeof(DelayedDamageRuntime), nameof(DelayedDamageRuntime.Schedule));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(schedule))
                {
                    // Schedule is static, takes the handler as its first parameter and then the
                    // same arguments, so the values already on the stack fit unchanged; the opcode
                    // becomes Call because there is no virtual dispatch.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// The postfix receives the routine DoDamageOverTime returned and the component's health field,
    /// which ties the routine to the handler that Schedule flagged.
    /// </summary>
    [HarmonyPatch(typeof(DamageOverTime), "DoDamageOverTime")]
    internal static class CaptureDelayedDamageRoutinePatch
    {
        private static void Postfix(HealthHandler ___health, IEnumerator __result)
        {
            DelayedDamageRuntime.Capture(___health, __result);
        }
    }

    /// <summary>
    /// Patches the MoveNext of the DoDamageOverTime iterator, where each tick calls DoDamage.
    /// </summary>
    [HarmonyPatch]
    internal static class ApplyDelayedDamageTickPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(DamageOverTime), "DoDamageOverTime"));
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var applyDamage = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.DoDamage));
            var ignoreBlock = AccessTools.Method(typeof(DelayedDamageRuntime), nameof(DelayedDamageRuntime.IgnoreBlock));
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(applyDamage))
                {
                    yield return instruction;
                    continue;
                }
                // At the DoDamage call all arguments are already on the stack. The rewrite pushes
                // the routine, calls IgnoreBlock(original, routine) to replace the last argument,
                // then makes the original call, so DoDamage's last parameter must be the bool that
                // IgnoreBlock combines. Reusing the call instruction as the load keeps any labels
                // on it pointing at the new sequence.
                var callOpcode = instruction.opcode;
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction; // the DamageOverTime coroutine state machine
                // The iterator instance loaded here is the object DoDamageOverTime returned, so
                // the lookup matches what Capture stored.
                yield return new CodeInstruction(OpCodes.Call, ignoreBlock);
                yield return new CodeInstruction(callOpcode, applyDamage);
            }
        }
    }

    /// <summary>
    /// Adds a per-character number of extra jumps to the game's count and remembers what it added,
    /// so later calls change the count only by the difference.
    /// </summary>
    internal static class ExtraJumpRuntime
    {
        private sealed class JumpBonus
        {
            /// <summary>
            /// Extra jumps currently added to this character's data.
            /// </summary>
            internal int Applied;
        }

        private static readonly ConditionalWeakTable<CharacterData, JumpBonus> Bonuses =
            new ConditionalWeakTable<CharacterData, JumpBonus>();

        internal static void SetBonus(Player player, int extraJumps)
        {
            if (!player || !player.data) return;
            var data = player.data;
            if (!Bonuses.TryGetValue(data, out var bonus))
            {
                // Zero with nothing applied does nothing and creates no entry.
                if (extraJumps == 0) return;
                bonus = Bonuses.GetValue(data, _ => new JumpBonus());
            }
            // Applies only the change: going from 1 to 3 adds 2 jumps, and from 3 to 0 removes 3.
            var delta = extraJumps - bonus.Applied;
            if (delta == 0) return;
            data.jumps += delta;
            // The available jumps move by the same delta, counting a negative value as 0 and never
            // exceeding the new total.
            data.currentJumps = Mathf.Clamp(Mathf.Max(0, data.currentJumps) + delta, 0, data.jumps);
            // Returning to zero drops the entry, so the table holds only characters with a bonus.
            if (extraJumps == 0)
            {
                Bonuses.Remove(data);
                return;
            }
            bonus.Applied = extraJumps;
        }
    }

    /// <summary>
    /// Gives aegis players one extra block while their normal block is on cooldown, and recharges
    /// it on the block's own cooldown.
    /// </summary>
    internal sealed class ExtraShieldChargeHook : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Time.time from which the extra charge is available again; 0 means ready.
        /// </summary>
        private float _extraChargeReadyAt;

        internal static void Attach(Player player)
        {
            if (!player) return;
            var hook = player.GetComponent<ExtraShieldChargeHook>();
            if (!hook) hook = player.gameObject.AddComponent<ExtraShieldChargeHook>();
            hook._player = player;
        }

        internal static void ResetCharge(Player player)
        {
            if (!player) return;
            var hook = player.GetComponent<ExtraShieldChargeHook>();
            if (hook) hook._extraChargeReadyAt = 0f;
        }

        /// <summary>
        /// Returns true when the caller should carry on as usual, and false when the block is on
        /// cooldown and the extra charge was either spent here or not yet ready. Example: with a
        /// cooldown of 4 at time 10, an extra block fires and the next one is allowed at 14.
        /// </summary>
        internal static bool TryUseExtraCharge(Block block)
        {
            if (!block) return true;
            var player = FindPlayer(block);
            if (!player || !SkillTreeRuntime.IsLocallyOwned(player) ||
                SkillTreeRuntime.GetProgress(player.playerID).GetLevel(UpgradeTree.General, "defense_aegis") <= 0)
                return true;
            Attach(player);
            var hook = player.GetComponent<ExtraShieldChargeHook>();
            if (!hook || !block.IsOnCD()) return true;
            if (Time.time < hook._extraChargeReadyAt) return false;
            // Floored at 0.15 seconds, so a tiny cooldown cannot allow an extra block every frame.
            hook._extraChargeReadyAt = Time.time + Mathf.Max(0.15f, block.Cooldown());
            block.CallDoBlock(true, true, BlockTrigger.BlockTriggerType.Default, Vector3.zero, false);
            return false;
        }

        /// <summary>
        /// Looks up the block's player through the hierarchy first, then by matching each player's
        /// block component.
        /// </summary>
        private static Player FindPlayer(Block block)
        {
            var player = block.GetComponentInParent<Player>();
            if (player) return player;
            var players = PlayerManager.instance ? PlayerManager.instance.players : null;
            if (players == null) return null;
            for (var i = 0; i < players.Count; i++)
            {
                var candidate = players[i];
                if (candidate && candidate.data && candidate.data.block == block)
                    return candidate;
            }
            return null;
        }
    }

    /// <summary>
    /// Turns regeneration upgrades into a per-second fraction of maximum health and keeps the hook
    /// component only while that rate is positive.
    /// </summary>
    internal static class HealthRuntime
    {
        internal static void ConfigureRegeneration(Player player)
        {
            if (!player) return;
            var progress = SkillTreeRuntime.GetProgress(player.playerID);
            var baseRegeneration = progress.GetLevel(UpgradeTree.General, "health_regen");
            var reserve = progress.GetLevel(UpgradeTree.General, "health_regen_reserve");
            var standing = progress.GetLevel(UpgradeTree.General, "health_standing_regen");
            // 2 regen levels and 1 reserve level give 0.013 per second; the standing upgrade adds
            // a flat 0.05 at any level.
            var rate = baseRegeneration * 0.005f + reserve * 0.003f + (standing > 0 ? 0.05f : 0f);
            var existing = player.GetComponent<StandingRegenerationHook>();
            if (rate <= 0f)
            {
                if (existing) Object.Destroy(existing);
                return;
            }
            if (!existing) existing = player.gameObject.AddComponent<StandingRegenerationHook>();
            existing.Configure(player, rate, standing > 0);
        }
    }

    /// <summary>
    /// Heals the locally owned player over time, doubling the rate while the player is nearly still
    /// if that option is enabled.
    /// </summary>
    internal sealed class StandingRegenerationHook : MonoBehaviour
    {
        private Player _player;
        private float _rate;
        private bool _doublesWhileStanding;
        /// <summary>
        /// Fractional healing carried between frames, so only whole points are healed.
        /// </summary>
        private float _pendingHeal;

        internal void Configure(Player player, float rate, bool doublesWhileStanding)
        {
            _player = player;
            _rate = Mathf.Max(0f, rate);
            _doublesWhileStanding = doublesWhileStanding;
        }

        private void Update()
        {
            // Falls back to the Player on this object if Configure has not set one.
            if (!_player) _player = GetComponent<Player>();
            if (!_player || !_player.data || _player.data.dead || _rate <= 0f ||
                !SkillTreeRuntime.IsLocallyOwned(_player) || !_player.data.healthHandler) return;
            var body = _player.GetComponent<Rigidbody2D>();
            if (!body) body = _player.GetComponentInChildren<Rigidbody2D>();
            // Standing means a speed of at most 0.2 units per second; without a body the player
            // never counts as standing.
            var standing = body && body.velocity.sqrMagnitude <= 0.04f;
            var multiplier = _doublesWhileStanding && standing ? 2f : 1f;
            var maximumHealth = _player.data.maxHealth;
            if (maximumHealth <= 0f) return;
            // At full health the pending fraction is discarded, so healing does not build up while
            // the player is topped up.
            if (_player.data.health >= maximumHealth - 0.001f)
            {
                _pendingHeal = 0f;
                return;
            }
            // With rate 0.013 and 100 maximum health, 1.3 points accrue per second, so 1 point is
            // healed about every 0.77 seconds and the remainder is kept.
            _pendingHeal += _rate * multiplier * maximumHealth * Time.deltaTime;
            var whole = Mathf.Floor(_pendingHeal);
            if (whole < 1f) return;
            _pendingHeal -= whole;
            _player.data.healthHandler.Heal(whole);
        }
    }
}
