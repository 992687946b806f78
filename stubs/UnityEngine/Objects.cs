// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// behaviours, with Instantiate's deep copy and the Awake/OnEnable/OnDisable/OnDestroy messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { return a ? ReferenceEquals(a, b) : !b; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static GameObject Instantiate(GameObject original) { return Instantiate(original, null); }
        /// <summary>
        /// Copies the whole tree and its components. References into the copied tree point at the
        /// copies; assets stay shared. An active copy gets Awake and OnEnable.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(map);
            copy.name = original.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var component in map.Values.OfType<Component>())
                foreach (var field in Fields(component.GetType()))
                    field.SetValue(component, Remap(field.GetValue(component), map));
            if (copy.activeInHierarchy)
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour.gameObject.activeInHierarchy) { behaviour.Send("Awake"); if (behaviour.enabled) behaviour.Send("OnEnable"); }
            return copy;
        }
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object copy;
            var single = value as Object;
            if (single != null) return map.TryGetValue(single, out copy) ? copy : value;
            var array = value as Array;
            if (array == null || !typeof(Object).IsAssignableFrom(array.GetType().GetElementType())) return value;
            var result = (Array)array.Clone();
            for (int i = 0; i < result.Length; i++) result.SetValue(Remap(result.GetValue(i), map), i);
            return result;
        }

        /// <summary>Destroys at once; a destroyed game object's behaviours get OnDestroy and it leaves its parent.</summary>
        public static void Destroy(Object target)
        {
            // Unity defers destruction to the end of the frame, so there the target still tests
            // true and keeps its place until then; here it is gone at once.
            if (!target) return;
            var gameObject = target as GameObject;
            var component = target as Component;
            if (gameObject != null)
            {
                // Unity sends OnDisable before OnDestroy to enabled scripts on active objects, and
                // OnDestroy only to scripts on objects that were once active; this stub sends
                // OnDestroy alone, to every script in the tree, inactive ones too.
                foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Send("OnDestroy");
                foreach (var child in gameObject.GetComponentsInChildren<Transform>(true)) { child.gameObject.destroyed = true; foreach (var c in child.gameObject.components) c.destroyed = true; }
                gameObject.transform.SetParent(null, false);
                GameObject.roots.Remove(gameObject);
            }
            else if (component != null)
            {
                var behaviour = component as MonoBehaviour;
                // Only OnDestroy here; Unity first sends OnDisable to an enabled script on an
                // active object.
                if (behaviour != null) behaviour.Send("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }
        /// <summary>Keeps a root game object alive when SceneManager.LoadScene replaces the scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var component = target as Component;
            var gameObject = component != null ? component.gameObject : target as GameObject;
            // Any object is marked here, even a child, where Unity honours this only for root
            // objects and logs a warning otherwise.
            if (gameObject != null) gameObject.persistent = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        private bool active = true;
        public int layer;
        public Transform transform { get; private set; }
        public bool activeSelf { get { return active; } }
        internal bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            roots.Add(this);
        }
        /// <summary>
        /// Unlike Unity, switching an object on or off here sends no Awake, OnEnable or OnDisable
        /// to its scripts, so a script added while inactive never gets Awake.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType, true));
            var behaviour = component as MonoBehaviour;
            if (behaviour != null && activeInHierarchy) { behaviour.Send("Awake"); behaviour.Send("OnEnable"); }
            return component;
        }
        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        /// <summary>This object's components and its descendants', depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !gameObject.activeSelf) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in gameObject.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, active = active };
            map.Add(this, copy);
            map.Add(transform, copy.transform);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                Component clone;
                if (component is MonoBehaviour)
                {
                    // Like the engine's serialisation, a script copy gets its public fields only.
                    clone = (Component)Activator.CreateInstance(component.GetType(), true);
                    // Unity also copies private fields marked SerializeField and gives serialised
                    // lists and arrays their own copies; here private fields keep their defaults
                    // and a copied list stays shared with the original, while arrays of engine
                    // objects are cloned only later, by the remapping in Instantiate.
                    foreach (var field in Fields(component.GetType()).Where(f => f.IsPublic)) field.SetValue(clone, field.GetValue(component));
                    ((Behaviour)clone).isEnabled = ((Behaviour)component).isEnabled;
                }
                else clone = component.Clone();
                map.Add(component, copy.Attach(clone));
            }
            foreach (var child in transform.children) child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        internal Component Clone() { var copy = (Component)MemberwiseClone(); copy.destroyed = false; return copy; }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        /// <summary>Switching a script on or off in an active object sends it OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                var behaviour = this as MonoBehaviour;
                if (behaviour != null && gameObject.activeInHierarchy) behaviour.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the script's own parameterless method of that name, if it has one.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var local = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parent == null ? local : local * parent.worldToLocalMatrix;
            }
        }
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null) parent.children.Remove(this);
            else GameObject.roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            else GameObject.roots.Add(gameObject);
            // Only world position and rotation are kept; Unity also adjusts localScale to keep the
            // world scale when worldPositionStays is true.
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }
        /// <summary>Follows a slash-separated path of child names, one level per name.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
                if ((current = current.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return current;
        }
        public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }
        public Vector3 InverseTransformPoint(Vector3 point) { return worldToLocalMatrix.MultiplyPoint3x4(point); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public void LookAt(Vector3 target) { rotation = Quaternion.LookRotation(target - position, Vector3.up); }
    }
}
