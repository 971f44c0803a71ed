// Stand-in for Unity's object model (Object, GameObject, Component, Transform, MonoBehaviour, ScriptableObject): a plain working replacement, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only HideAndDontSave is defined in this stub, while Unity's HideFlags also has None,
    /// HideInHierarchy, DontSave and the other flags.
    /// </summary>
    public enum HideFlags { HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { }
    /// <summary>
    /// The header text is ignored in this stub, unlike Unity, where HeaderAttribute keeps it in a
    /// public header field for the Inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    /// <summary>
    /// This stub takes no argument, unlike Unity, whose attribute also has a constructor that takes
    /// a RuntimeInitializeLoadType to pick when the method runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    /// <summary>
    /// This stub lacks the order property that Unity's CreateAssetMenuAttribute has for sorting the
    /// menu entry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public class Object
    {
        internal bool m_destroyed;
        string m_name = string.Empty;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            StandIn.s_objects.Add(this);
        }

        public static bool operator ==(Object lhs, Object rhs)
        {
            bool lhsNull = lhs is null || lhs.m_destroyed, rhsNull = rhs is null || rhs.m_destroyed;
            return lhsNull || rhsNull ? lhsNull && rhsNull : ReferenceEquals(lhs, rhs);
        }

        public static bool operator !=(Object lhs, Object rhs) => !(lhs == rhs);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace);

        /// <summary>
        /// This stub destroys the object at once, the same as DestroyImmediate, so OnDisable and
        /// OnDestroy run before the call returns. In Unity, Destroy only marks the object, and the
        /// actual destruction is delayed until after the current Update loop, so the object stays
        /// usable for the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
                return;
            }
            obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject()
        {
            StandIn.s_objects.Remove(this);
            m_destroyed = true;
        }

        /// <summary>
        /// In this stub, any Object that is not a GameObject, a Component or a ScriptableObject
        /// throws NotSupportedException when passed to Instantiate. Unity can also clone other
        /// assets this way, such as materials and meshes.
        /// </summary>
        internal virtual Object CloneAsset() => throw new NotSupportedException($"Instantiate of {GetType().Name}");

        static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = CopyHierarchy(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component component && !(component is Transform))
                {
                    CopySerialized(component, pair.Value, typeof(Component), map);
                }
            }

            clone.name = source.name + "(Clone)";
            var t = clone.transform;
            if (worldSpace)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
                t.localScale = source.transform.lossyScale;
            }
            t.SetParent(parent, worldSpace);
            return original is GameObject ? clone : map[original];
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { layer = source.layer, m_activeSelf = source.m_activeSelf };
            var from = source.transform;
            var to = clone.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = clone;
            map[from] = to;
            foreach (var component in source.m_components)
            {
                if (!(component is Transform))
                {
                    map[component] = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
                }
            }
            foreach (var child in from.m_children)
            {
                CopyHierarchy(child.gameObject, map).transform.Reparent(to);
            }
            return clone;
        }

        // Copies what Unity would serialize: public or [SerializeField] fields, not [NonSerialized] ones,
        // references to objects of the copied hierarchy remapped to their copies.
        internal static void CopySerialized(object source, object target, Type stopAt, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null && type != stopAt; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsDefined(typeof(NonSerializedAttribute)) && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                    }
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(CopyValue(item, map));
                    }
                    return listCopy;
            }

            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false))
            {
                return value;
            }
            var result = Activator.CreateInstance(type, true);
            CopySerialized(value, result, null, map);
            return result;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_isAsset;

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null ? !m_isAsset : transform.parent.gameObject.activeInHierarchy);
        internal bool activeInChain => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInChain);

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        internal Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            RefreshActive();
        }

        internal void RefreshActive()
        {
            foreach (var component in m_components.ToArray())
            {
                (component as MonoBehaviour)?.UpdateState();
            }
            foreach (var child in transform.m_children.ToArray())
            {
                child.gameObject.RefreshActive();
            }
        }

        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType, true));
            (component as MonoBehaviour)?.UpdateState();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => ComponentsInChildren(includeInactive).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => ComponentsInChildren(includeInactive).OfType<T>().ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(ComponentsInChildren(includeInactive).OfType<T>());
        }

        IEnumerable<Component> ComponentsInChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInChain)
            {
                yield break;
            }
            foreach (var component in m_components.ToArray())
            {
                yield return component;
            }
            foreach (var child in transform.m_children.ToArray())
            {
                foreach (var component in child.gameObject.ComponentsInChildren(includeInactive))
                {
                    yield return component;
                }
            }
        }

        internal override void OnDestroyObject()
        {
            transform.Reparent(null);
            DestroyTree();
        }

        // Behaviours first, while their transform and children are still alive, as in Unity's OnDestroy.
        void DestroyTree()
        {
            foreach (var component in m_components.ToArray())
            {
                if (!(component is Transform))
                {
                    component.OnDestroyObject();
                }
            }
            foreach (var child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            transform.OnDestroyObject();
            base.OnDestroyObject();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);

        internal override void OnDestroyObject()
        {
            m_gameObject.m_components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                m_enabled = value;
                (this as MonoBehaviour)?.UpdateState();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        bool m_awoken;
        internal bool m_live;
        internal bool m_started;

        // Awake on the first activation, then OnEnable / OnDisable as enabled and activeInHierarchy change.
        internal void UpdateState()
        {
            if (m_destroyed)
            {
                return;
            }
            var active = gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                StandIn.Send(this, "Awake");
            }
            var live = active && enabled && m_awoken && !m_destroyed;
            if (live != m_live)
            {
                m_live = live;
                StandIn.Send(this, live ? "OnEnable" : "OnDisable");
            }
        }

        internal override void OnDestroyObject()
        {
            if (m_live)
            {
                m_live = false;
                StandIn.Send(this, "OnDisable");
            }
            if (m_awoken)
            {
                StandIn.Send(this, "OnDestroy");
            }
            base.OnDestroyObject();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the instance and does not send Awake or OnEnable. In Unity,
        /// ScriptableObject.CreateInstance calls both on the new object before returning it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);

        internal override Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopySerialized(this, copy, typeof(ScriptableObject), new Dictionary<Object, Object>());
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            Reparent(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            gameObject.RefreshActive();
        }

        internal void Reparent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public Transform Find(string path)
        {
            var result = this;
            foreach (var name in path.Split('/'))
            {
                result = result?.m_children.Find(child => child.name == name);
            }
            return result;
        }
    }
}
