// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform and RectTransform, with the messages Unity sends and one frame call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        // Unity's equality treats a destroyed object as null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left);
            bool rightNull = IsNull(right);
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object value)
        {
            return !IsNull(value);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here, while
        /// Unity's Equals treats a destroyed object like null, as == does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object value)
        {
            return ReferenceEquals(value, null) || value.m_destroyed;
        }

        public static void Destroy(Object value)
        {
            // Destroys the object at once through DestroyImmediate, unlike Unity, where Destroy
            // waits until the end of the current frame; here OnDestroy runs and the object
            // compares equal to null before this call returns.
            DestroyImmediate(value);
        }

        public static void DestroyImmediate(Object value)
        {
            if (IsNull(value))
            {
                return;
            }

            if (value is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (value is Component component && !(component is Transform))
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                // A Transform passed here is only flagged as destroyed, while Unity refuses to
                // destroy a Transform component and logs an error.
                value.m_destroyed = true;
            }
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // worldPositionStays is ignored in this stub: the copy keeps the original's local
            // values under the new parent, as Unity does only when it is false; with true, Unity
            // keeps the world position instead.
            return Copy(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Copy(original, null, position, rotation);
        }

        private static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                throw new ArgumentException("only game objects and components can be instantiated");
            }

            GameObject copy = source.CloneTree(parent, source.name + "(Clone)");
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation.Value;
            }

            copy.SendActivation(true);
            if (original is GameObject)
            {
                return copy as T;
            }

            return copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no sorting here; the order is roots, then
        /// each root's children, while Unity sorts by instance ID for that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject root in GameObject.Roots.ToArray())
            {
                if (root.activeSelf)
                {
                    found.AddRange(root.GetComponentsInChildren<T>(false));
                }
            }

            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Roots.Add(this);
            foreach (Type type in components)
            {
                if (GetComponent(type) == null)
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }

            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy)
            {
                SendActivation(!was);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is Behaviour behaviour)
            {
                behaviour.Wake();
            }

            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            if (component is Transform transform)
            {
                this.transform = transform;
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour && activeInHierarchy)
            {
                behaviour.Sleep();
            }

            (component as MonoBehaviour)?.Send("OnDestroy");
            component.m_destroyed = true;
            m_components.Remove(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            return m_components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        // Awake on first activation, then OnEnable; OnDisable when the object leaves the active hierarchy.
        internal void SendActivation(bool active)
        {
            if (m_activeSelf == false || (transform.parent != null && !transform.parent.gameObject.activeInHierarchy))
            {
                return;
            }

            foreach (Behaviour behaviour in m_components.OfType<Behaviour>().ToArray())
            {
                if (active)
                {
                    behaviour.Wake();
                }
                else
                {
                    behaviour.Sleep();
                }
            }

            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.SendActivation(active);
            }
        }

        internal void DestroyTree()
        {
            if (m_destroyed)
            {
                return;
            }

            if (activeInHierarchy)
            {
                SendActivation(false);
            }

            MarkDestroyed();
            transform.SetParent(null, false);
            Roots.Remove(this);
        }

        private void MarkDestroyed()
        {
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.MarkDestroyed();
            }

            foreach (MonoBehaviour behaviour in m_components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.Send("OnDestroy");
            }

            foreach (Component component in m_components)
            {
                component.m_destroyed = true;
            }

            m_destroyed = true;
        }

        // Copies the object with its children and components, as Instantiate does; references keep pointing at what the original pointed at.
        internal GameObject CloneTree(Transform parent, string cloneName)
        {
            var copy = new GameObject(cloneName, (Transform)transform.CloneFor(null)) { m_activeSelf = m_activeSelf };
            foreach (Component component in m_components)
            {
                if (!(component is Transform))
                {
                    copy.Attach(component.CloneFor(copy));
                }
            }

            if (parent == null)
            {
                Roots.Add(copy);
            }
            else
            {
                copy.transform.SetParent(parent, false);
            }

            foreach (Transform child in transform.m_children)
            {
                child.gameObject.CloneTree(copy.transform, child.gameObject.name);
            }

            return copy;
        }

        // Runs one message on every enabled behaviour of every active object, children after their parent.
        internal static void Broadcast(string message)
        {
            foreach (GameObject root in Roots.ToArray())
            {
                if (root.activeSelf)
                {
                    foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(false))
                    {
                        if (behaviour.m_live && !behaviour.m_destroyed)
                        {
                            behaviour.Send(message);
                        }
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awake;
        internal bool m_live;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }

                m_enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        Wake();
                    }
                    else
                    {
                        Sleep();
                    }
                }
            }
        }

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                Send("Awake");
            }

            if (m_enabled && !m_live && !m_destroyed)
            {
                m_live = true;
                Send("OnEnable");
            }
        }

        internal void Sleep()
        {
            if (m_live)
            {
                m_live = false;
                Send("OnDisable");
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Behaviour)base.CloneFor(owner);
            copy.m_awake = false;
            copy.m_live = false;
            return copy;
        }

        internal virtual void Send(string message)
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal override void Send(string message)
        {
            MethodInfo method;
            (Type, string) key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type type = GetType(); type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_messages[key] = method;
            }

            method?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        // Positions add up along the parents; rotation and scale are not composed.
        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored: localPosition is kept, so the world position moves with
        /// the new parent, unlike Unity, which keeps the world position when it is true; no
        /// OnEnable or OnDisable is sent when the move changes activeInHierarchy, though Unity
        /// sends them.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_parent == parent)
            {
                return;
            }

            m_parent?.m_children.Remove(this);
            if (m_parent == null)
            {
                GameObject.Roots.Remove(gameObject);
            }

            m_parent = parent;
            if (parent == null)
            {
                if (!gameObject.m_destroyed)
                {
                    GameObject.Roots.Add(gameObject);
                }
            }
            else
            {
                parent.m_children.Add(this);
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Transform)CopyValues();
            copy.gameObject = owner;
            return copy;
        }

        protected virtual Transform CopyValues()
        {
            return new Transform { localPosition = localPosition, rotation = rotation, localScale = localScale };
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offsetMax = this.offsetMax;
                sizeDelta = offsetMax - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offsetMin = this.offsetMin;
                sizeDelta = value - offsetMin;
                anchoredPosition = offsetMin + Vector2.Scale(sizeDelta, pivot);
            }
        }

        // Without a layout engine the rectangle is the size delta around the pivot.
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        protected override Transform CopyValues()
        {
            return new RectTransform
            {
                localPosition = localPosition, rotation = rotation, localScale = localScale, anchorMin = anchorMin,
                anchorMax = anchorMax, pivot = pivot, anchoredPosition = anchoredPosition, sizeDelta = sizeDelta
            };
        }
    }

    /// <summary>Stand-in for the engine's player loop: the host calls RunFrame once a frame.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Only Update and LateUpdate are sent, and Start and FixedUpdate never run in this stub,
        /// while Unity calls Start once before a behaviour's first Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            GameObject.Broadcast("Update");
            GameObject.Broadcast("LateUpdate");
            ZInput.EndFrame();
        }

        /// <summary>Destroys every object, as quitting the game does.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject root in GameObject.Roots.ToArray())
            {
                Object.Destroy(root);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
