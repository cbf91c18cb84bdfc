// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private static readonly Dictionary<int, Object> byId = new Dictionary<int, Object>();
        private readonly int id;
        private string objectName;
        internal bool destroyed;

        public Object()
        {
            id = ++nextId;
            lock (byId) byId[id] = this;
        }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        internal static Object FromId(int id) { lock (byId) return byId.TryGetValue(id, out var o) && !o.destroyed ? o : null; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) PlayerLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) PlayerLoop.DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub, whereas Unity moves the object into its own scene so that
        /// loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (byId) byId.Remove(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            // Any original that is neither a Component nor a GameObject fails this cast with
            // InvalidCastException, whereas Unity also clones other objects such as
            // ScriptableObjects.
            GameObject go = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = go.CloneTree(null, map);
            clone.name = go.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.Wake(map);
            return map[original];
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = Instantiate(original, position, rotation);
            Transform t = clone is Component c ? c.transform : ((GameObject)(Object)clone).transform;
            t.SetParent(parent, true);
            return clone;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            Transform src = original is Component c ? c.transform : ((GameObject)(Object)original).transform;
            T clone = Instantiate(original, src.position, src.rotation);
            Transform t = clone is Component cc ? cc.transform : ((GameObject)(Object)clone).transform;
            t.SetParent(parent, false);
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) =>
            PlayerLoop.AllObjects().Where(o => type.IsInstanceOfType(o) && (o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy)).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform tr;
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            PlayerLoop.Register(this);
            tr = (Transform)Attach(typeof(Transform));
            foreach (Type t in components)
                AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        internal int sceneHandle = 1;
        public SceneManagement.Scene scene => new SceneManagement.Scene(destroyed ? 0 : transform.root.gameObject.sceneHandle);

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is Collider2D)
                Physics2D.Version++;
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(tr is RectTransform))
                {
                    var rt = (RectTransform)Attach(typeof(RectTransform));
                    rt.CopyFrom(tr);
                    components.Remove(rt);
                    components[components.IndexOf(tr)] = rt;
                    tr.MarkDestroyed();
                    tr = rt;
                }
                return tr;
            }
            Component c = Attach(type);
            if (activeInHierarchy)
                PlayerLoop.Awaken(c);
            return c;
        }

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy)
                PlayerLoop.ActivationChanged(this, !before);
        }

        public T GetComponent<T>() => tr.GetComponent<T>();
        public Component GetComponent(Type type) => tr.GetComponent(type);
        public T[] GetComponents<T>() => tr.GetComponents<T>();
        public T GetComponentInChildren<T>() => tr.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => tr.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => tr.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => tr.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => tr.GetComponentInParent<T>();
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Only an exact name match counts here, whereas Unity treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            PlayerLoop.AllObjects().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { active = active, tag = tag, layer = layer };
            map[this] = clone;
            if (tr is RectTransform)
                clone.AddComponent(typeof(RectTransform));
            map[tr] = clone.transform;
            clone.transform.localPosition = tr.localPosition;
            clone.transform.localRotation = tr.localRotation;
            clone.transform.localScale = tr.localScale;
            clone.transform.SetParent(parent, false);
            foreach (Component c in components)
                if (!(c is Transform) && !c.destroyed)
                    map[c] = clone.Attach(c.GetType());
            foreach (Transform child in tr.children.ToArray())
                child.gameObject.CloneTree(clone.transform, map);
            return clone;
        }

        internal void Wake(Dictionary<Object, Object> map)
        {
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform))
                    PlayerLoop.CopyFields(src, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform) && c.gameObject.activeInHierarchy)
                    PlayerLoop.Awaken(c);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        /// <summary>As in Unity, a destroyed component's game object and transform can no longer be reached.</summary>
        public GameObject gameObject => !destroyed ? go : throw new MissingReferenceException(
            "The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        public Transform transform => gameObject.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;

        private IEnumerable<Component> Own() => go.components.Where(c => !c.destroyed);
        private static bool Fits<T>(Component c) => c is T;

        public T GetComponent<T>() { foreach (var c in Own()) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => Own().FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Own().OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type) => Tree(false).Where(type.IsInstanceOfType).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Tree(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy || t == transform)
                    foreach (var c in t.Own()) if (c is T r) return r;
            return default;
        }
        /// <summary>
        /// This walk takes components from inactive ancestors too. Unity's parameterless overload
        /// leaves out components on inactive GameObjects unless includeInactive is passed as true.
        /// </summary>
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                list.AddRange(t.Own().OfType<T>());
            return list.ToArray();
        }

        private IEnumerable<Component> Tree(bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
                yield break;
            foreach (var c in Own())
                yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (var c in child.Tree(includeInactive))
                    yield return c;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                on = value;
                if (gameObject.activeInHierarchy && PlayerLoop.IsAwake(this))
                    PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutines(this, routine);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, null);
        public void Invoke(string method, float time) => StartCoroutine(InvokeLater(method, time));
        private IEnumerator InvokeLater(string method, float time)
        {
            yield return new WaitForSeconds(time);
            PlayerLoop.Send(this, method);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTr;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void CopyFrom(Transform t)
        {
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
            parentTr = t.parentTr;
            if (parentTr != null)
                parentTr.children[parentTr.children.IndexOf(t)] = this;
            children.AddRange(t.children);
            foreach (Transform c in children)
                c.parentTr = this;
            t.children.Clear();
        }

        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public Transform root => parentTr == null ? this : parentTr.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentTr == null ? 0 : parentTr.children.IndexOf(this);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetSiblingIndex(int index)
        {
            if (parentTr == null)
                return;
            parentTr.children.Remove(this);
            parentTr.children.Insert(Math.Min(index, parentTr.children.Count), this);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// With worldPositionStays true, only world position and rotation are restored, so world
        /// scale changes under a scaled parent. Unity also adjusts localScale to keep lossyScale
        /// the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTr?.children.Remove(this);
            parentTr = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (wasActive != gameObject.activeInHierarchy)
                PlayerLoop.ActivationChanged(gameObject, !wasActive);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null)
                    return null;
            }
            return t;
        }
        public Transform FindChild(string path) => Find(path);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTr) if (t == p) return true; return false; }

        public Quaternion rotation
        {
            get => parentTr == null ? localRotation : parentTr.rotation * localRotation;
            set => localRotation = parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value;
        }
        public Vector3 lossyScale => parentTr == null ? localScale : Vector3.Scale(parentTr.lossyScale, localScale);
        public Vector3 position
        {
            get => parentTr == null ? localPosition : parentTr.TransformPoint(localPosition);
            set => localPosition = parentTr == null ? value : parentTr.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Translate(Vector3 v) => position += v;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor, whereas Unity's CreateInstance also sends Awake and
        /// OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Anchors start at zero here, whereas a new Unity RectTransform has both anchors at (0.5,
        /// 0.5). offsetMin and offsetMax are plain fields here, while Unity derives them from
        /// anchors, pivot, sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition, offsetMin, offsetMax;
        /// <summary>
        /// The rect always starts at (0, 0) and takes its size from sizeDelta alone. Unity places
        /// it at minus pivot times size and sizes it from the anchors as well.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }
}
