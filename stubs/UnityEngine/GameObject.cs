// Stand-in for Unity's GameObject, Transform and RectTransform: objects hold their components, their parent and
// children, and their local position, rotation and scale; world values are computed through the parents.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = components.Any(NeedsRect) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(this.transform = transform);
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentLink == null || transform.parentLink.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent here, to components not yet awake; Unity also sends OnEnable to
            // components on an object that becomes active, and OnDisable when it goes inactive,
            // and this stub sends neither, here or from AddComponent and SetParent.
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (NeedsRect(componentType) && transform is not RectTransform) transform.ReplaceBy(new RectTransform());
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Hierarchy()
            .OfType<Component>().Where(c => includeInactive || c.gameObject.activeInHierarchy).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentLink)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        // This object, its components, then the same for each child, depth first.
        internal IEnumerable<Object> Hierarchy() => components.Prepend<Object>(this)
            .Concat(transform.children.SelectMany(child => child.gameObject.Hierarchy())).ToArray();

        // UI components need a RectTransform, which then takes the place of the plain Transform.
        private static bool NeedsRect(Type type) => typeof(RectTransform).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type);

        internal void UseTransform(Transform transform) => this.transform = transform;

        // Runs Awake on every component not yet awake, once this object is active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray()) component.Awaken();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        internal override void Discard()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Discard();
            // No OnDestroy message is sent to the components removed here, unlike Unity, which
            // calls OnDestroy on each destroyed component whose object had been active.
            foreach (Component component in components.ToArray()) component.Discard();
            transform.parentLink?.children.Remove(transform);
            base.Discard();
        }
    }

    public class Transform : Component
    {
        internal Transform parentLink;
        internal List<Transform> children = new();
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parentLink == null ? localScale : Vector3.Scale(parentLink.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentLink == null ? Local : parentLink.TransformPoint(Local);
            set => Local = parentLink == null ? value : parentLink.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentLink == null ? localRotation : parentLink.rotation * localRotation;
            set => localRotation = parentLink == null ? value : Quaternion.Inverse(parentLink.rotation) * value;
        }

        // The position in the parent's space.
        internal virtual Vector3 Local { get => localPosition; set => localPosition = value; }

        internal Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        internal Vector3 InverseTransformPoint(Vector3 point) => Unscale(Quaternion.Inverse(rotation) * (point - position), lossyScale);
        private static Vector3 Unscale(Vector3 v, Vector3 scale) => new(v.x / scale.x, v.y / scale.y, v.z / scale.z);

        public Transform GetChild(int index) => children[index];

        // Finds a direct child by name, or a descendant by a path of names joined with '/'.
        public Transform Find(string n)
        {
            Transform found = this;
            foreach (string part in n.Split('/'))
                if ((found = found.children.FirstOrDefault(child => child.name == part)) == null) return null;
            return found;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Attach(parent, worldPositionStays);
            gameObject.Wake();
        }

        internal void Attach(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentLink?.children.Remove(this);
            parentLink = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            localScale = parent == null ? worldScale : Unscale(worldScale, parent.lossyScale);
        }

        // Puts another transform in this one's place: same object, parent, children and local values.
        internal void ReplaceBy(Transform other)
        {
            other.gameObject = gameObject;
            other.localRotation = localRotation;
            other.localScale = localScale;
            other.parentLink = parentLink;
            other.children = children;
            other.Local = Local;
            if (parentLink != null) parentLink.children[parentLink.children.IndexOf(this)] = other;
            foreach (Transform child in children) child.parentLink = other;
            gameObject.components[gameObject.components.IndexOf(this)] = other;
            gameObject.UseTransform(other);
            gameObject = null;
            Destroy(this);
        }
    }

    // The rect is laid out in the parent's rect as Unity does: anchors pick a point or area of the parent's rect,
    // anchoredPosition places the pivot from the anchors, sizeDelta adds to the anchored area's size.
    public class RectTransform : Transform
    {
        private float depth;

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Rect rect
        {
            get
            {
                Rect area = ParentRect;
                Vector2 size = Vector2.Scale(new(area.width, area.height), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        private Rect ParentRect => parentLink is RectTransform parent ? parent.rect : default;

        // The point in the parent's rect that anchoredPosition is measured from.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                Vector2 at = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new(area.x + area.width * at.x, area.y + area.height * at.y);
            }
        }

        internal override Vector3 Local
        {
            get => new(AnchorPoint.x + anchoredPosition.x, AnchorPoint.y + anchoredPosition.y, depth);
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint;
                depth = value.z;
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new(r.xMax, r.yMin, 0f));
        }
    }
}
