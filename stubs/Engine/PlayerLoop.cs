// Stand-in for Unity's player loop: component messages, coroutines, deferred destroys and the simulated clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator routine;
        internal object waitFor;
        internal bool stopped, done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; stack.Push(routine); }
    }

    /// <summary>The engine's frame driver; the host calls Frame() once per frame.</summary>
    public static class PlayerLoop
    {
        public const float FrameTime = 1f / 60f;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Component> awake = new List<Component>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly List<Component> toStart = new List<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), Action<object>> senders = new Dictionary<(Type, string), Action<object>>();
        internal static readonly List<Type> MessageTypes = new List<Type>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<Object> AllObjects() =>
            objects.ToArray().Where(g => !g.destroyed).SelectMany(g => new Object[] { g }.Concat(g.components.Where(c => !c.destroyed)));
        internal static bool IsAwake(Component c) => awoken.Contains(c);

        internal static void Awaken(Component c)
        {
            if (!awoken.Add(c))
                return;
            awake.Add(c);
            Send(c, "Awake");
            if (c.destroyed)
                return;
            if (!(c is Behaviour b) || b.enabled)
                Send(c, "OnEnable");
            toStart.Add(c);
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed || c is Transform)
                    continue;
                if (nowActive)
                {
                    if (!awoken.Contains(c))
                        Awaken(c);
                    else if (!(c is Behaviour b) || b.enabled)
                        Send(c, "OnEnable");
                }
                else if (awoken.Contains(c))
                {
                    if (!(c is Behaviour b) || b.enabled)
                        Send(c, "OnDisable");
                    if (c is MonoBehaviour mb)
                        StopCoroutines(mb, null);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf)
                    ActivationChanged(child.gameObject, nowActive);
        }

        /// <summary>Calls a message method if the component's type has one, as Unity does; an exception goes to the log handler.</summary>
        public static void Send(Component c, string message)
        {
            Action<object> call = Sender(c.GetType(), message);
            call?.Invoke(c);
        }

        private static Action<object> Sender(Type type, string message)
        {
            if (senders.TryGetValue((type, message), out var call))
                return call;
            MethodInfo m = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                    break;
            }
            if (m != null)
            {
                // The dispatcher is named after the message method, so the outermost frame of a
                // caught exception's trace names the component's method, as in Unity's log.
                var dm = new DynamicMethod(type.FullName + "." + message, null, new[] { typeof(object) }, type.Module, true);
                ILGenerator il = dm.GetILGenerator();
                il.BeginExceptionBlock();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, type);
                il.Emit(OpCodes.Ldftn, m);
                il.EmitCalli(OpCodes.Calli, CallingConventions.HasThis, m.ReturnType, Type.EmptyTypes, null);
                if (m.ReturnType != typeof(void))
                    il.Emit(OpCodes.Pop);
                il.BeginCatchBlock(typeof(Exception));
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, typeof(PlayerLoop).GetMethod(nameof(Report), BindingFlags.NonPublic | BindingFlags.Static));
                il.EndExceptionBlock();
                il.Emit(OpCodes.Ret);
                call = (Action<object>)dm.CreateDelegate(typeof(Action<object>));
                if (m.ReturnType == typeof(IEnumerator) && message == "Start")
                    call = o => { try { ((MonoBehaviour)o).StartCoroutine((IEnumerator)m.Invoke(o, null)); } catch (TargetInvocationException e) { Report(e.InnerException, o); } };
            }
            senders[(type, message)] = call;
            return call;
        }

        private static void Report(Exception e, object context) => Debug.unityLogger.logHandler.LogException(e, context as Object);

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.done = true;
                return co;
            }
            coroutines.Add(co);
            Step(co, null);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines)
                if (co.owner == (object)owner && (routine == null || co.routine == routine))
                    co.stopped = true;
        }

        // Runs a coroutine until its next wait; phase is the point in the frame it is resumed from.
        private static void Step(Coroutine co, string phase)
        {
            while (!co.stopped && !co.done)
            {
                if (co.owner.destroyed)
                {
                    co.stopped = true;
                    return;
                }
                if (co.waitFor != null && !Ready(co.waitFor, phase))
                    return;
                co.waitFor = null;
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e, co.owner);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                        co.done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitFor = y ?? Next;
                if (y is WaitForSeconds w)
                    w.until = Time.time + w.seconds;
                else if (y is WaitForSecondsRealtime r)
                    r.until = Time.realtimeSinceStartup + r.seconds;
                return;
            }
        }

        private static readonly object Next = new object();
        private static int frameOfWait;

        private static bool Ready(object wait, string phase)
        {
            switch (wait)
            {
                case Coroutine c: return c.done || c.stopped;
                case WaitForEndOfFrame _: return phase == "end";
                case WaitForFixedUpdate _: return phase == "fixed";
                case WaitForSeconds w: return phase == "update" && Time.time >= w.until;
                case WaitForSecondsRealtime r: return phase == "update" && Time.realtimeSinceStartup >= r.until;
                case CustomYieldInstruction cy: return phase == "update" && !cy.keepWaiting;
                case AsyncOperation op: return phase == "update" && op.isDone;
                default: return phase == "update";
            }
        }

        private static void RunCoroutines(string phase)
        {
            foreach (Coroutine co in coroutines.ToArray())
                if (co.waitFor != null && !co.stopped && !co.done)
                    Step(co, phase);
            coroutines.RemoveAll(c => c.stopped || c.done);
        }

        internal static void ScheduleDestroy(Object obj, float t) => doomed.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
                return;
            Physics2D.Version++;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray())
                    DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.MarkDestroyed();
                objects.Remove(go);
            }
            else if (obj is Transform tr)
                DestroyNow(tr.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.go.components.Remove(c);
            }
            else
                obj.MarkDestroyed();
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed)
                return;
            if (awoken.Contains(c))
            {
                if (c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                    Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            c.MarkDestroyed();
            awoken.Remove(c);
        }

        /// <summary>Copies a component's serialized fields onto its clone, pointing references inside the cloned tree at the clones.</summary>
        internal static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) && t != typeof(Behaviour))
                        continue;
                    // Delegates and dictionaries are not serialized: the clone keeps its own initial value.
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(IDictionary).IsAssignableFrom(f.FieldType))
                        continue;
                    // Values that are neither engine objects, arrays nor List<T> are copied as
                    // they stand, so a field holding a plain class instance is shared by the
                    // source and the clone. Unity's Instantiate gives the clone its own copy of
                    // such serialized data.
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case Array a:
                    var copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l)
                        list.Add(Remap(e, map));
                    return list;
                default: return v;
            }
        }

        /// <summary>One frame: clock, Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Frame()
        {
            Time.Advance(FrameTime);
            Input.NextFrame();
            foreach (Component c in toStart.ToArray())
            {
                if (started.Contains(c) || c.destroyed || !c.gameObject.activeInHierarchy || c is Behaviour b && !b.enabled)
                    continue;
                started.Add(c);
                toStart.Remove(c);
                Send(c, "Start");
            }
            // FixedUpdate runs exactly once per frame, whereas Unity runs it zero or more times
            // per frame to keep pace with its fixed timestep.
            Broadcast("FixedUpdate");
            RunCoroutines("fixed");
            Broadcast("Update");
            RunCoroutines("update");
            Broadcast("LateUpdate");
            // OnGUI is called once per frame with a Repaint event only, unlike Unity, which also
            // calls it for Layout and input events.
            Event.current = new Event { type = EventType.Repaint };
            GUI.BeginFrame();
            Broadcast("OnGUI");
            RunCoroutines("end");
            foreach (var d in doomed.ToArray())
                if (d.at <= Time.time)
                {
                    doomed.Remove(d);
                    DestroyNow(d.obj);
                }
            awake.RemoveAll(c => c.destroyed);
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in awake.ToArray())
                if (started.Contains(c) && !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                    Send(c, message);
        }

        /// <summary>Sends OnApplicationQuit to every live component and raises Application.quitting.</summary>
        public static void Quit()
        {
            // Only OnApplicationQuit is sent and no object is torn down, whereas Unity goes on to
            // unload the scene, sending OnDisable and OnDestroy to its objects.
            foreach (Component c in awake.ToArray())
                if (!c.destroyed)
                    Send(c, "OnApplicationQuit");
            Application.RaiseQuitting();
        }
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> handlers;
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove { handlers -= value; }
        }
        protected void Complete() { isDone = true; handlers?.Invoke(this); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
