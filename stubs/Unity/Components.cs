// Stand-in for Unity (engine): colliders with real ray casts, the rigidbody, camera, animator, materials and renderers.
// No physics engine and no renderer: these keep the values the add-on sets and reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether a cast hits trigger colliders.</summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// A shape that casts can hit, or a trigger.
    /// </summary>
    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// Casts a sphere of the radius (0: a ray) along the ray. A ray that starts inside the shape does not hit it.
        /// </summary>
        internal abstract bool Cast(Ray ray, float radius, out RaycastHit hit);
    }

    /// <summary>
    /// A sphere around the GameObject's position.
    /// </summary>
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Ray ray, float castRadius, out RaycastHit hit)
        {
            hit = default;
            var toOrigin = ray.origin - transform.position;
            var reach = radius + castRadius;
            var b = Vector3.Dot(toOrigin, ray.direction);
            var c = toOrigin.sqrMagnitude - reach * reach;
            var discriminant = b * b - c;
            if (c <= 0 || b > 0 || discriminant < 0) {
                return false;
            }
            hit.distance = -b - MathF.Sqrt(discriminant);
            hit.normal = (ray.GetPoint(hit.distance) - transform.position).normalized;
            hit.point = ray.GetPoint(hit.distance) - hit.normal * castRadius;
            return true;
        }
    }

    /// <summary>
    /// A box of the given size around its centre, turned with the GameObject.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);

        internal override bool Cast(Ray ray, float radius, out RaycastHit hit)
        {
            hit = default;
            // Work in the box's space, the box grown by the cast's radius.
            var inverse = Quaternion.Inverse(transform.rotation);
            var origin = inverse * (ray.origin - transform.position);
            var direction = inverse * ray.direction;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] half = { size.x / 2 + radius, size.y / 2 + radius, size.z / 2 + radius };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var axis = -1;
            var sign = 0f;
            for (int i = 0; i < 3; ++i) {
                if (Math.Abs(d[i]) < 1e-8f) {
                    if (Math.Abs(o[i]) > half[i]) {
                        return false;
                    }
                    continue;
                }
                var t1 = (-half[i] - o[i]) / d[i];
                var t2 = (half[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > enter) {
                    enter = Math.Min(t1, t2);
                    axis = i;
                    sign = d[i] > 0 ? -1 : 1;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (axis < 0 || enter < 0 || enter > exit) {
                return false;
            }
            var localNormal = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            hit.normal = transform.rotation * localNormal;
            hit.distance = enter;
            hit.point = ray.GetPoint(enter) - hit.normal * radius;
            return true;
        }
    }

    /// <summary>
    /// Casts against the colliders of the scene.
    /// </summary>
    public static class Physics
    {
        /// <summary>
        /// Is there a collider between the two points?
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var line = end - start;
            return Cast(new Ray(start, line), 0, line.magnitude, layerMask, queryTriggerInteraction, out _);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        /// <summary>
        /// The nearest hit within the distance of an active collider in the layer mask.
        /// </summary>
        private static bool Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, out RaycastHit nearest)
        {
            nearest = default;
            var found = false;
            foreach (var gameObject in GameObject.s_GameObjects) {
                if (!gameObject.activeInHierarchy || (layerMask & (1 << gameObject.layer)) == 0) {
                    continue;
                }
                foreach (var component in gameObject.Components) {
                    if (component is Collider collider && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) &&
                        collider.Cast(ray, radius, out var hit) && hit.distance <= maxDistance && (!found || hit.distance < nearest.distance)) {
                        nearest = hit;
                        found = true;
                    }
                }
            }
            return found;
        }
    }

    /// <summary>
    /// The physical body of a GameObject. Its rotation is the GameObject's.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Quaternion rotation => transform.rotation;
    }

    /// <summary>How a camera renders.</summary>
    public enum RenderingPath { UsePlayerSettings, Forward, DeferredShading }

    /// <summary>
    /// A camera's settings.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public RenderingPath renderingPath { get; set; }
    }

    /// <summary>The ears of the scene.</summary>
    public class AudioListener : Behaviour { }

    /// <summary>
    /// The asset that drives an animator.
    /// </summary>
    public class RuntimeAnimatorController : Object { }

    /// <summary>
    /// Holds the animation parameters of a GameObject.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> m_Integers = new Dictionary<string, int>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetInteger(string name, int value) => m_Integers[name] = value;
        public int GetInteger(string name) => m_Integers.TryGetValue(name, out var value) ? value : 0;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var value) ? value : 0;
    }

    /// <summary>
    /// A colour and shader properties.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, int> m_Integers = new Dictionary<string, int>();

        public Color color { get; set; } = Color.white;

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            foreach (var pair in source.m_Integers) {
                m_Integers[pair.Key] = pair.Value;
            }
        }

        public void SetInt(string name, int value) => m_Integers[name] = value;
    }

    /// <summary>
    /// Draws a GameObject with its own material.
    /// </summary>
    public class Renderer : Component
    {
        private Material m_Material;

        public Material material { get { return m_Material ??= new Material(); } set { m_Material = value; } }
    }

    /// <summary>
    /// Draws a line through its points.
    /// </summary>
    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();

        public int positionCount
        {
            get { return m_Positions.Count; }
            set {
                while (m_Positions.Count > value) {
                    m_Positions.RemoveAt(m_Positions.Count - 1);
                }
                while (m_Positions.Count < value) {
                    m_Positions.Add(Vector3.zero);
                }
            }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }
}
