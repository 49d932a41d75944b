/*
 * Stand-in for the Unity engine, written only so the mod can be built and tested without the
 * game. It is not the real engine: it keeps plain managed state (object names, ids, a destroyed
 * flag, a game object hierarchy, components and active flags) and has no native side, no
 * rendering and no messages such as Awake, OnEnable or Update. This file holds the object model:
 * Object, GameObject, Component, Behaviour and Transform.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. It carries a name and a unique instance id, and it can be
    /// destroyed. A destroyed object compares equal to null with == and != and converts to false,
    /// while the reference itself stays non-null (so ?. and ?? still see it).
    /// </summary>
    public class Object
    {
        private static int lastInstanceId;

        private readonly int instanceId;
        private string objectName = string.Empty;

        /// <summary>Creates a live object with the next free instance id.</summary>
        public Object()
        {
            instanceId = Interlocked.Increment(ref lastInstanceId);
        }

        /// <summary>
        /// The object's name. On a component this is the name of its game object, as in the
        /// engine.
        /// </summary>
        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        /// <summary>True once <see cref="Destroy"/> has been called on this object.</summary>
        internal bool IsDestroyed { get; private set; }

        /// <summary>Returns the id given at creation; no two objects share one.</summary>
        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Destroys the object at once (the engine waits for the end of the frame). A game object
        /// takes its components and all of its children with it and leaves its parent. A component
        /// is removed from its game object; a Transform cannot be destroyed on its own, which is
        /// logged as an error. Null and already destroyed objects are ignored.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            obj.OnDestroyRequested();
        }

        /// <summary>Engine-style null test: true for a null reference or a destroyed object.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xMissing = x is null;
            bool yMissing = y is null;
            if (xMissing && yMissing)
            {
                return true;
            }

            if (yMissing)
            {
                return x.IsDestroyed;
            }

            if (xMissing)
            {
                return y.IsDestroyed;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        /// <summary>False for a null reference or a destroyed object.</summary>
        public static implicit operator bool(Object exists)
        {
            return !(exists == null);
        }

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return this == null;
            }

            return other is Object otherObject && this == otherObject;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        internal virtual string GetObjectName()
        {
            return objectName;
        }

        internal virtual void SetObjectName(string value)
        {
            objectName = value ?? string.Empty;
        }

        /// <summary>Does the type-specific part of <see cref="Destroy"/>.</summary>
        internal virtual void OnDestroyRequested()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            IsDestroyed = true;
        }
    }

    /// <summary>
    /// A named node of the scene. It owns a list of components, the first of which is always its
    /// <see cref="Transform"/>, and an active flag.
    /// </summary>
    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        /// <summary>Creates an active, parentless game object with the engine's default name.</summary>
        public GameObject()
            : this("New Game Object")
        {
        }

        /// <summary>Creates an active, parentless game object that has only a Transform.</summary>
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>The game object's Transform, its first component.</summary>
        public Transform transform => (Transform)components[0];

        /// <summary>The object's own active flag, whatever its parents say.</summary>
        public bool activeSelf { get; private set; } = true;

        /// <summary>True when this object and every ancestor are active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>Sets <see cref="activeSelf"/>.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Creates a component of type T, attaches it to this object and returns it. A second
        /// Transform is refused.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                throw new InvalidOperationException("A game object already has a Transform.");
            }

            var component = new T();
            Attach(component);
            return component;
        }

        /// <summary>Returns the first component of this object that is a T, or null.</summary>
        public T GetComponent<T>()
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T match)
                {
                    return match;
                }
            }

            return default;
        }

        /// <summary>
        /// Returns the first T on this object or below it, searched depth first. Without
        /// includeInactive, objects that are not active in the hierarchy are skipped.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }

            return FindFirstBelow<T>(this, includeInactive);
        }

        /// <summary>
        /// Returns every T on this object and below it, depth first, this object first. Without
        /// includeInactive, objects that are not active in the hierarchy are skipped.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                CollectBelow(this, includeInactive, found);
            }

            return found.ToArray();
        }

        /// <summary>
        /// Returns the first T on this object or its ancestors, nearest first. Without
        /// includeInactive, objects that are not active in the hierarchy are skipped.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                GameObject owner = t.gameObject;
                if (!includeInactive && !owner.activeInHierarchy)
                {
                    continue;
                }

                T match = owner.GetComponent<T>();
                if (match != null)
                {
                    return match;
                }
            }

            return default;
        }

        /// <summary>Removes a destroyed component from the list.</summary>
        internal void Detach(Component component)
        {
            components.Remove(component);
        }

        internal override void OnDestroyRequested()
        {
            transform.SetParent(null, false);
            DestroyTree(this);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        private static void DestroyTree(GameObject node)
        {
            foreach (Transform child in node.transform.Children)
            {
                DestroyTree(child.gameObject);
            }

            foreach (Component component in node.components)
            {
                component.MarkDestroyed();
            }

            node.MarkDestroyed();
        }

        private static T FindFirstBelow<T>(GameObject node, bool includeInactive)
        {
            T match = node.GetComponent<T>();
            if (match != null)
            {
                return match;
            }

            foreach (Transform child in node.transform.Children)
            {
                if (!includeInactive && !child.gameObject.activeSelf)
                {
                    continue;
                }

                match = FindFirstBelow<T>(child.gameObject, includeInactive);
                if (match != null)
                {
                    return match;
                }
            }

            return default;
        }

        private static void CollectBelow<T>(GameObject node, bool includeInactive, List<T> found)
        {
            foreach (Component component in node.components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in node.transform.Children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    CollectBelow(child.gameObject, includeInactive, found);
                }
            }
        }
    }

    /// <summary>
    /// Something attached to a game object. Subclasses need a public parameterless constructor so
    /// that <see cref="GameObject.AddComponent{T}"/> can create them.
    /// </summary>
    public class Component : Object
    {
        /// <summary>The game object this component is attached to; null if it was made with new.</summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>The Transform of the game object, or null without one.</summary>
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>()
        {
            return gameObject is null ? default : gameObject.GetComponent<T>();
        }

        /// <inheritdoc cref="GameObject.GetComponentInChildren{T}(bool)"/>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject is null ? default : gameObject.GetComponentInChildren<T>(includeInactive);
        }

        /// <inheritdoc cref="GameObject.GetComponentsInChildren{T}(bool)"/>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject is null ? new T[0] : gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <inheritdoc cref="GameObject.GetComponentInParent{T}(bool)"/>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return gameObject is null ? default : gameObject.GetComponentInParent<T>(includeInactive);
        }

        internal override string GetObjectName()
        {
            return gameObject is null ? base.GetObjectName() : gameObject.name;
        }

        internal override void SetObjectName(string value)
        {
            if (gameObject is null)
            {
                base.SetObjectName(value);
            }
            else
            {
                gameObject.name = value;
            }
        }

        internal override void OnDestroyRequested()
        {
            MarkDestroyed();
            gameObject?.Detach(this);
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        /// <summary>The component's own on/off switch; true when created.</summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Position and place in the hierarchy of a game object. Positions are translations only: the
    /// stand-in has no rotation or scale, so the world position is the sum of the local positions
    /// up the parent chain.
    /// </summary>
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>The parent, or null at the root. Setting it keeps the world position.</summary>
        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        /// <summary>Number of direct children.</summary>
        public int childCount => children.Count;

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }

        /// <summary>Position in the world.</summary>
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform is null ? value : value - parentTransform.position;
        }

        internal IReadOnlyList<Transform> Children => children;

        /// <summary>Moves this transform under a new parent (null for the root), keeping its world position.</summary>
        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        /// <summary>
        /// Moves this transform under a new parent, appended after its last child. With
        /// worldPositionStays the world position is kept, otherwise the local position is.
        /// Parenting a transform to itself or to one of its descendants is refused.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!(parent is null) && parent.IsChildOf(this))
            {
                throw new InvalidOperationException("A transform cannot be parented under itself or its descendants.");
            }

            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        /// <summary>Returns the direct child at the given index.</summary>
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds.");
            }

            return children[index];
        }

        /// <summary>
        /// Finds a direct child by name, or follows a path such as "a/b" one child level per part.
        /// Inactive children are found too. Returns null when any part has no match.
        /// </summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                throw new ArgumentNullException(nameof(n));
            }

            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (string.Equals(child.name, part, StringComparison.Ordinal))
                    {
                        next = child;
                        break;
                    }
                }

                if (next is null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>True when this transform is <paramref name="parent"/> or lies below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.parentTransform)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }

            return false;
        }

        internal override void OnDestroyRequested()
        {
            Debug.LogError("Destroying the Transform component is not allowed; destroy the game object instead.");
        }
    }
}
