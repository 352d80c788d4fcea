/*
 * Fans out a volley of projectiles by rotating each projectile's velocity by an angle taken from
 * its place in the volley. ProjectileSpreadRuntime.Apply adds a ProjectileSpreadHook or reuses an
 * existing one, then configures it. The hook tries the rotation at once and then on every
 * FixedUpdate until some velocity is non-zero. On the FixedUpdate after the rotation lands, the
 * hook removes itself.
 */
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// Поворачивает вектор скорости снаряда (MoveTransform и Rigidbody2D) ровно один раз.
    /// </summary>
    internal sealed class ProjectileSpreadHook : MonoBehaviour
    {
        private MoveTransform _moveTransform;
        private Rigidbody2D _body;
        private float _angle;
        private bool _applied;

        internal void Configure(int index, int count, float totalSpreadDegrees)
        {
            _moveTransform = GetComponent<MoveTransform>();
            _body = GetComponent<Rigidbody2D>();
            if (!_body) _body = GetComponentInChildren<Rigidbody2D>();
            // Offsets are centred on the middle index, and the outermost projectiles land at plus
            // or minus half the total spread. For example, count 3 with 30° gives -15°, 0° and
            // 15°.
            float offset = index - (count - 1) * 0.5f;
            _angle = count > 1 ? offset / (count - 1) * totalSpreadDegrees : 0f;
            TryApplySpread();
        }

        private void FixedUpdate()
        {
            // The component is destroyed one physics step after the rotation, not within the same
            // call.
            if (_applied) { Destroy(this); return; }
            TryApplySpread();
        }

        // Если скорость ещё не задана, поворот повторяется в следующем FixedUpdate.
        private void TryApplySpread()
        {
            if (!_moveTransform) _moveTransform = GetComponent<MoveTransform>();
            if (!_body) _body = GetComponent<Rigidbody2D>();
            if (!_body) _body = GetComponentInChildren<Rigidbody2D>();

            // A squared magnitude of at least 0.01 means a speed of at least 0.1. MoveTransform
            // takes priority, and the body is rotated along with it when the body also moves. The
            // body alone is used only when MoveTransform is missing or still at rest.
            if (_moveTransform && _moveTransform.velocity.sqrMagnitude >= 0.01f)
            {
                _moveTransform.velocity = Rotate(_moveTransform.velocity, _angle);
                if (_body && _body.velocity.sqrMagnitude >= 0.01f)
                    _body.velocity = Rotate(_body.velocity, _angle);
                _applied = true;
            }
            else if (_body && _body.velocity.sqrMagnitude >= 0.01f)
            {
                _body.velocity = Rotate(_body.velocity, _angle);
                _applied = true;
            }
        }

        private static Vector2 Rotate(Vector2 velocity, float angle)
        {
            float radians = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            // A counter-clockwise 2D rotation: for example, (10, 0) at 90° becomes (0, 10). The
            // Vector3 overload leaves z unchanged.
            return new Vector2(velocity.x * cos - velocity.y * sin,
                velocity.x * sin + velocity.y * cos);
        }

        private static Vector3 Rotate(Vector3 velocity, float angle)
        {
            float radians = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vector3(velocity.x * cos - velocity.y * sin,
                velocity.x * sin + velocity.y * cos, velocity.z);
        }
    }

    internal static class ProjectileSpreadRuntime
    {
        internal static void Apply(GameObject projectile, int index, int count, float totalSpreadDegrees)
        {
            // A single projectile or an empty volley gets no hook, so nothing is added to it.
            if (!projectile || count < 2)
                return;

            ProjectileSpreadHook hook = projectile.GetComponent<ProjectileSpreadHook>();
            if (!hook) hook = projectile.AddComponent<ProjectileSpreadHook>();
            hook.Configure(index, count, totalSpreadDegrees);
        }
    }
}
