// Stand-in for the Unity engine's scene: objects, components, transforms, physics queries,
// meshes, cameras and the frame loop. Plain: no rendering, rotation or scale; it lets the
// plug-in run outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>Destroys at once (the engine waits for the end of the frame); runs OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyTree();
                return;
            }
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Kill();
                return;
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// sortMode is ignored, so results come in the order objects were created and components
        /// added. Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.live)
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (gameObject is T self)
                {
                    found.Add(self);
                }
                foreach (Component component in gameObject.components)
                {
                    if (component is T match)
                    {
                        found.Add(match);
                    }
                }
            }
            return found.ToArray();
        }
    }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        /// <summary>
        /// Any string is accepted. Unity throws when a tag is set that is not defined in the
        /// project.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes. Unity calls OnEnable or OnDisable on the object's behaviours
            // when it becomes active or inactive; no such call runs here.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Runs Awake at once, as the engine does for an active object.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // Only Awake runs. This stub never calls OnEnable or Start, which Unity runs on an
                // active object's new behaviour, Start just before its first Update.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        /// <summary>Depth first, this object first.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    result.Add(match);
                }
            }
            foreach (Transform child in transform)
            {
                child.gameObject.GetComponentsInChildren(includeInactive, result);
            }
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component component in components.ToArray())
            {
                component.Kill();
            }
            transform.SetParent(null);
            live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component component in gameObject.components)
            {
                if (component is T match)
                {
                    result.Add(match);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.GetComponent<T>();
                if (found != null && (includeInactive || node.gameObject.activeInHierarchy))
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal void Kill()
        {
            destroyed = true;
            if (this is MonoBehaviour behaviour)
            {
                behaviour.Call("OnDestroy");
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            info?.Invoke(this, null);
        }

        /// <summary>
        /// The stand-in's frame, called by the host: Update, then OnGUI, on every live, enabled
        /// behaviour of an active object. GUI draws and key presses last one frame.
        /// </summary>
        public static void RunFrame()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (behaviour.enabled)
                {
                    behaviours.Add(behaviour);
                }
            }
            behaviours.ForEach(behaviour => behaviour.Call("Update"));
            GUI.drawn.Clear();
            // OnGUI runs once per frame here. Unity calls it several times a frame, once for
            // layout, once for repaint and once for each input event.
            behaviours.ForEach(behaviour => behaviour.Call("OnGUI"));
            Input.EndFrame();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition;
        /// <summary>
        /// Starts with all four components zero. Unity starts a transform at the identity rotation.
        /// </summary>
        public Quaternion localRotation;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        /// <summary>Without rotation or scale, a local point is only offset.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            return position + point;
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }

        internal Transform[] Children()
        {
            return children.ToArray();
        }
    }

    public class Collider : Component
    {
    }

    public static class Physics
    {
        /// <summary>Active colliders whose position lies within the radius, as many as fit.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored, and only the collider's transform
            // position is tested. Unity tests the collider's own shape against the sphere.
            int count = 0;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (count < results.Length && (collider.transform.position - position).sqrMagnitude <= radius * radius)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private int[] triangleArray = new int[0];

        public Bounds bounds { get; private set; }

        /// <summary>Copies in and out, and sets the bounds, as the engine does.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set
            {
                vertexArray = (Vector3[])value.Clone();
                Vector3 min = vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero;
                Vector3 max = min;
                foreach (Vector3 vertex in vertexArray)
                {
                    min = new Vector3(Math.Min(min.x, vertex.x), Math.Min(min.y, vertex.y), Math.Min(min.z, vertex.z));
                    max = new Vector3(Math.Max(max.x, vertex.x), Math.Max(max.y, vertex.y), Math.Max(max.z, vertex.z));
                }
                // Only the center is kept. Unity's bounds also carry the extents of the box.
                bounds = new Bounds { center = (min + max) * 0.5f };
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { normalArray = (Vector3[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])triangleArray.Clone(); }
            set { triangleArray = (int[])value.Clone(); }
        }

        public int vertexCount
        {
            get { return vertexArray.Length; }
        }
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Always returns a new shader under the given name. Unity returns null for a shader it
            // cannot find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Camera : Behaviour
    {
        public float depth;
        public float fieldOfView = 60f;

        public static Camera main
        {
            get { return Array.Find(allCameras, camera => camera.gameObject.tag == "MainCamera"); }
        }

        public static Camera[] allCameras
        {
            get { return Array.FindAll(FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None), camera => camera.enabled); }
        }

        /// <summary>
        /// Perspective projection for a camera looking along +z: x right, y up, origin bottom
        /// left, z the distance along the view, negative behind.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width * 0.5f + offset.x * focal / offset.z,
                Screen.height * 0.5f + offset.y * focal / offset.z, offset.z);
        }
    }
}
