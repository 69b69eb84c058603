// Stand-in for Unity's object model: Object (a registry of live objects, Unity's null test, Instantiate,
// Destroy), Component, Behaviour, MonoBehaviour, ScriptableObject and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every created, not yet destroyed object, in creation order.
        private static readonly List<Object> live = new();
        private bool destroyed;
        private string objectName = "";

        public Object() => live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null and tests false.
        public static bool operator ==(Object a, Object b) => a is null || b is null ? !Alive(a ?? b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => (other is null || other is Object) && this == other as Object;
        public override int GetHashCode() => base.GetHashCode();
        private static bool Alive(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.Discard(); }
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Discard()
        {
            destroyed = true;
            live.Remove(this);
        }

        internal static T[] Live<T>() => live.OfType<T>().ToArray();

        // No frames run here on their own: this is the stand-in's way for a caller to move one frame. Time moves on by
        // deltaTime, then Update and then LateUpdate are sent to every live, enabled behaviour active in the hierarchy.
        public static void StepFrame(float deltaTime)
        {
            (Time.time, Time.unscaledTime, Time.unscaledDeltaTime) = (Time.time + deltaTime, Time.unscaledTime + deltaTime, deltaTime);
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour behaviour in Live<Behaviour>())
                    if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Send(message);
        }

        // Scene objects only: components and game objects that are active in the hierarchy.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>()
            .Where(o => (o as GameObject ?? (o as Component)?.gameObject) is GameObject g && g.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Copy(original, parent, true, out GameObject root);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.Wake();
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Copy(original, parent, worldPositionStays, out GameObject root);
            root?.Wake();
            return copy;
        }

        // Copies a game object with its children and components (or a lone object) member-wise. References to objects
        // of the copied hierarchy are pointed at their copies, and lists, arrays and dictionaries are copied, not shared.
        private static T Copy<T>(T original, Transform parent, bool worldPositionStays, out GameObject root) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            foreach (Object o in source?.Hierarchy() ?? new Object[] { original })
            {
                Object clone = (Object)o.MemberwiseClone();
                live.Add(clone);
                if (clone is Component component) component.awoken = false;
                map[o] = clone;
            }

            foreach (Object clone in map.Values) Remap(clone, map);
            Object top = map[(Object)source ?? original];
            top.name = top.name + "(Clone)";
            root = top as GameObject;
            if (root != null)
            {
                // The copy starts with the original's local values; with worldPositionStays it takes its world place.
                Transform copy = root.transform;
                copy.parentLink = null;
                if (worldPositionStays) copy.position = source.transform.position;
                if (worldPositionStays) copy.rotation = source.transform.rotation;
                copy.Attach(parent, worldPositionStays);
            }

            return (T)map[original];
        }

        private static object Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    if (value is Array array)
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Mapped(copy.GetValue(i), map), i);
                        field.SetValue(target, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(Mapped(item, map));
                        field.SetValue(target, copy);
                    }
                    else if (value is IDictionary dictionary && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    {
                        IDictionary copy = (IDictionary)Activator.CreateInstance(value.GetType());
                        foreach (DictionaryEntry entry in dictionary) copy.Add(Mapped(entry.Key, map), Mapped(entry.Value, map));
                        field.SetValue(target, copy);
                    }
                    else if (value is Object || Serialized(value))
                    {
                        field.SetValue(target, Mapped(value, map));
                    }
                }
            }
            return target;
        }

        // As Unity does, an instance of a [Serializable] class of the game's own is copied, not shared.
        private static object Mapped(object value, Dictionary<Object, Object> map) =>
            value is Object o ? (map.TryGetValue(o, out Object copy) ? copy : value)
            : Serialized(value) ? Remap(memberwiseClone.Invoke(value, null), map) : value;

        private static bool Serialized(object value) => value != null && value.GetType().IsClass
            && value.GetType().IsDefined(typeof(SerializableAttribute), false) && value.GetType().Assembly != typeof(object).Assembly;

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Runs a message method such as Awake, declared at any access level on the object's class or a base class.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Discard()
        {
            gameObject?.components.Remove(this);
            base.Discard();
        }

        // Awake runs once, when the component is first on an object that is active in the hierarchy.
        internal void Awaken()
        {
            if (awoken || !this) return;
            awoken = true;
            Send("Awake");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.Send("Awake");
            return instance;
        }
    }

    public static class Resources
    {
        // Every live object of the type, including inactive ones, prefabs and assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
