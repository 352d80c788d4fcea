// Stand-in for the Unity engine's renderers, 2D physics and UI widgets (UnityEngine, UnityEngine.UI,
// UnityEngine.Events, TMPro): they keep their state for the host to show; 2D physics answers segment casts
// against circle colliders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// This never gives null, unlike Unity's Shader.Find, which gives null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { name = shader ? shader.name : string.Empty; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices, numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity;
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        public Vector2 Center => transform.TransformPoint(offset);
        public float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point;
    }

    public static class Physics2D
    {
        /// <summary>Every enabled circle collider that the segment from start to end crosses, nearest first.</summary>
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end)
        {
            var hits = new List<(float Distance, RaycastHit2D Hit)>();
            foreach (GameObject gameObject in Engine.Objects.Where(o => o.activeInHierarchy).ToList())
                foreach (CircleCollider2D circle in gameObject.components.OfType<CircleCollider2D>().Where(c => c && c.enabled))
                {
                    // Only circle colliders are tested, and the hit point is the segment's nearest
                    // point to the centre, not the point where the segment first enters the circle
                    // as Unity reports.
                    Vector2 nearest = ClosestPoint(start, end, circle.Center);
                    if ((nearest - circle.Center).sqrMagnitude <= circle.WorldRadius * circle.WorldRadius)
                        hits.Add(((nearest - start).magnitude, new RaycastHit2D { collider = circle, point = nearest }));
                }
            return hits.OrderBy(h => h.Distance).Select(h => h.Hit).ToArray();
        }

        public static Vector2 ClosestPoint(Vector2 start, Vector2 end, Vector2 point)
        {
            Vector2 segment = end - start;
            float lengthSqr = segment.sqrMagnitude;
            if (lengthSqr < 1e-8f) return start;
            return start + segment * Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSqr);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.UI
{
    /// <summary>A whole-number slider between its bounds; a slide is refused while it isn't interactable.</summary>
    public sealed class Slider : MonoBehaviour
    {
        public bool interactable = true;
        public float minValue, maxValue = 1f, value;
        public bool wholeNumbers;
        public Events.UnityAction<float> onValueChanged;

        public bool Slide(float newValue)
        {
            if (!interactable) return false;
            newValue = Mathf.Clamp(newValue, minValue, maxValue);
            value = wholeNumbers ? Mathf.RoundToInt(newValue) : newValue;
            // This is invoked even when the value did not change, unlike Unity's slider, which
            // raises no change event for an unchanged value.
            onValueChanged?.Invoke(value);
            return true;
        }
    }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = string.Empty;
    }
}
