using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Keeps the warrior's sword aim, which turns toward the desired aim at a limited speed.
    /// </summary>
    internal sealed class WarriorAimTracker : MonoBehaviour
    {
        private const float OverheadFollowMultiplier = 1.5f;
        private Vector2 _aim;
        private bool _hasAim;
        private bool _movingDown;

        /// <summary>
        /// Turns the tracked aim toward desired by at most maxDegrees. While canChop and the turn moves
        /// the sword downward, it may turn 50% further.
        /// </summary>
        internal Vector2 Follow(Vector2 desired, float maxDegrees, bool canChop)
        {
            desired = desired.normalized;
            if (!_hasAim)
            {
                _aim = desired;
                _hasAim = true;
                _movingDown = false;
                return _aim;
            }
            Vector2 turned = Turn(desired, maxDegrees);
            _movingDown = canChop && turned.y < _aim.y - 0.0001f;
            if (_movingDown) turned = Turn(desired, maxDegrees * OverheadFollowMultiplier);
            _aim = turned;
            return _aim;
        }

        private Vector2 Turn(Vector2 desired, float maxDegrees)
        {
            float current = Mathf.Atan2(_aim.y, _aim.x) * Mathf.Rad2Deg;
            float target = Mathf.Atan2(desired.y, desired.x) * Mathf.Rad2Deg;
            float angle = Mathf.MoveTowardsAngle(current, target, Mathf.Max(0f, maxDegrees)) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// Only a warrior with the Long subclass and warrior_heavy_overhead chops.
        /// </summary>
        internal static bool CanChop(Player player, PlayerProgress progress)
        {
            return player && progress != null && progress.SelectedClass == PlayerClass.Warrior &&
                progress.WarriorSubclassChosen && progress.SwordStyle == WarriorSwordStyle.Long &&
                progress.GetLevel(UpgradeTree.Class, "warrior_heavy_overhead") > 0;
        }

        /// <summary>
        /// The 20% overhead bonus holds while the sword of a player who can chop moves downward.
        /// </summary>
        internal static bool HasOverheadBonus(Player player, PlayerProgress progress)
        {
            if (!CanChop(player, progress)) return false;
            WarriorAimTracker tracker = player.GetComponent<WarriorAimTracker>();
            return tracker && tracker._movingDown;
        }

        internal void Reset()
        {
            _hasAim = false;
            _movingDown = false;
        }
    }

    internal static class WarriorMovement
    {
        private const float ShieldDashSpeed = 20f;

        /// <summary>
        /// The sword points along the player's aim; without one, along the gun's up axis.
        /// </summary>
        internal static Vector2 SwordDirection(Player player, Gun gun)
        {
            Vector2 aim = player && player.data ? (Vector2)player.data.aimDirection : Vector2.zero;
            if (aim.sqrMagnitude < 0.001f && gun) aim = gun.transform.up;
            return aim.sqrMagnitude < 0.001f ? Vector2.up : aim.normalized;
        }

        /// <summary>
        /// Launches the player in the sword's direction (warrior_short_dash).
        /// </summary>
        internal static void DashFromShield(Player player)
        {
            Rigidbody2D body = player ? player.GetComponent<Rigidbody2D>() : null;
            if (!body) return;
            Holding holding = player.GetComponent<Holding>();
            Gun gun = holding && holding.holdable ? holding.holdable.GetComponent<Gun>() : player.GetComponentInChildren<Gun>();
            body.velocity = SwordDirection(player, gun) * ShieldDashSpeed;
        }
    }

    /// <summary>
    /// The warrior_slow effect on a hit player: 1.25 s, refreshed by another hit. WarriorSlowMovementPatch
    /// applies the 35%.
    /// </summary>
    internal sealed class WarriorSlowHook : MonoBehaviour
    {
        private const float Duration = 1.25f;
        private float _until;

        internal static void Apply(Player player)
        {
            if (!player) return;
            WarriorSlowHook hook = player.GetComponent<WarriorSlowHook>();
            if (!hook) hook = player.gameObject.AddComponent<WarriorSlowHook>();
            hook._until = Time.time + Duration;
        }

        internal static bool IsActive(Player player)
        {
            WarriorSlowHook hook = player ? player.GetComponent<WarriorSlowHook>() : null;
            return hook && Time.time < hook._until;
        }

        internal void Reset()
        {
            _until = 0f;
        }
    }
}
