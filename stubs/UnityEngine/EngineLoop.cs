// Stand-in for UnityEngine, written for this plug-in: the frame loop and object registry that the engine runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// The host drives the stand-in engine with RunFrame. Each frame: Time advances; Start runs on behaviours
    /// not yet started; FixedUpdate (as many fixed steps as the scaled time allows) and WaitForFixedUpdate;
    /// Update; coroutines waiting on null, WaitForSeconds, custom instructions, other coroutines or async
    /// operations; Invoke timers; LateUpdate; GUI.BeginFrame then OnGUI; WaitForEndOfFrame; then the
    /// destroys of the frame take effect and the one-frame input flags clear.
    /// </summary>
    public static class EngineLoop
    {
        internal enum Msg
        {
            Awake,
            OnEnable,
            Start,
            FixedUpdate,
            Update,
            LateUpdate,
            OnGUI,
            OnDisable,
            OnDestroy,
            OnApplicationQuit,
            Count,
        }

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Name;
            public MethodInfo Method;
            public float Time;
            public float Rate;
            public bool Cancelled;
        }

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] s_Sorted;
        private static readonly ConditionalWeakTable<Object, object> s_Assets = new ConditionalWeakTable<Object, object>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> s_DelayedDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();
        private static readonly Dictionary<Type, MethodInfo[]> s_MessageMethods = new Dictionary<Type, MethodInfo[]>();
        private static readonly Dictionary<Type, int> s_ExecutionOrder = new Dictionary<Type, int>();
        private static readonly HashSet<Object> s_Destroying = new HashSet<Object>();
        private static float s_FixedAccumulator;
        private static bool s_InFrame;

        /// <summary>True once Application.Quit was called; the host ends its loop.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Runs one frame of deltaTime seconds (unscaled).</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            if (s_InFrame) throw new InvalidOperationException("RunFrame called from inside a frame.");
            s_InFrame = true;
            try
            {
                Time.BeginFrame(deltaTime);
                foreach (MonoBehaviour mb in Sorted())
                {
                    if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled)
                    {
                        mb.m_Started = true;
                        Send(mb, Msg.Start);
                    }
                }

                s_FixedAccumulator += Time.deltaTime;
                int steps = 0;
                // At most 16 fixed steps run in one frame, and any time left over after the 16th
                // is dropped. Unity has no such count; it bounds catch-up through
                // Time.maximumDeltaTime. For example, a 0.5 s frame with a fixed step of 0.02 s
                // runs 16 steps here and discards the other 0.18 s.
                while (s_FixedAccumulator >= Time.fixedDeltaTime && steps < 16)
                {
                    s_FixedAccumulator -= Time.fixedDeltaTime;
                    steps++;
                    Time.EnterFixedStep();
                    try
                    {
                        SendAll(Msg.FixedUpdate);
                        Rigidbody.Simulate(Time.fixedDeltaTime);
                        ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                    }
                    finally
                    {
                        Time.LeaveFixedStep();
                    }
                }
                if (steps == 16) s_FixedAccumulator = 0f;

                SendAll(Msg.Update);
                ResumeCoroutines(Coroutine.Wait.NextFrame);
                RunInvokes();
                SendAll(Msg.LateUpdate);
                PollPending();
                try
                {
                    GUI.BeginFrame();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                // OnGUI runs once per frame here. Unity calls it once for each GUI event, so every
                // frame gets at least a layout pass and a repaint pass.
                SendAll(Msg.OnGUI);
                ResumeCoroutines(Coroutine.Wait.EndOfFrame);

                for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                {
                    if (Time.time >= s_DelayedDestroy[i].Value)
                    {
                        QueueDestroy(s_DelayedDestroy[i].Key);
                        s_DelayedDestroy.RemoveAt(i);
                    }
                }
                ProcessDestroyQueue();
            }
            finally
            {
                Input.EndFrame();
                s_InFrame = false;
            }
        }

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static void RegisterAsset(Object o)
        {
            s_Assets.AddOrUpdate(o, null);
        }

        internal static GameObject[] LiveGameObjects()
        {
            return s_GameObjects.Where(g => !g.m_Destroyed).ToArray();
        }

        internal static int RootIndex(GameObject go)
        {
            int n = 0;
            foreach (GameObject g in s_GameObjects)
            {
                if (g == go) return n;
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null) n++;
            }
            return 0;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') < 0)
            {
                foreach (GameObject go in s_GameObjects)
                {
                    if (!go.m_Destroyed && go.m_Name == name && go.activeInHierarchy) return go;
                }
                return null;
            }
            bool rootOnly = name.StartsWith("/");
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? "" : path.Substring(slash + 1);
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || go.m_Name != first || !go.activeInHierarchy) continue;
                if (rootOnly && go.m_Transform.m_Parent != null) continue;
                Transform t = go.m_Transform.Find(rest);
                if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }

        /// <summary>Live objects of a type: objects and components in the scene, then other objects (assets).</summary>
        internal static List<Object> Collect(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> list = new List<Object>();
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go))
                {
                    list.Add(go);
                    if (firstOnly) return list;
                }
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        list.Add(c);
                        if (firstOnly) return list;
                    }
                }
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) return list;
            foreach (KeyValuePair<Object, object> kv in (IEnumerable<KeyValuePair<Object, object>>)s_Assets)
            {
                if (!kv.Key.m_Destroyed && type.IsInstanceOfType(kv.Key))
                {
                    list.Add(kv.Key);
                    if (firstOnly) return list;
                }
            }
            return list;
        }

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            List<Object> list = Collect(type, includeInactive, true);
            return list.Count > 0 ? list[0] : null;
        }

        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            return Collect(typeof(T), includeInactive, false).Cast<T>().ToArray();
        }

        internal static Object[] FindAll(Type type, bool includeInactive)
        {
            return Collect(type, includeInactive, false).ToArray();
        }

        // ---- messages ----

        private static MethodInfo[] MessageMethods(Type type)
        {
            MethodInfo[] found;
            if (s_MessageMethods.TryGetValue(type, out found)) return found;
            found = new MethodInfo[(int)Msg.Count];
            for (int i = 0; i < found.Length; i++) found[i] = FindMethod(type, ((Msg)i).ToString(), 0);
            s_MessageMethods[type] = found;
            return found;
        }

        /// <summary>Instance method by name and parameter count, any visibility, declared in the type or a base below the engine's own classes.</summary>
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == parameterCount) return mi;
                }
            }
            return null;
        }

        private static Action[] BuildMessages(MonoBehaviour mb)
        {
            MethodInfo[] methods = MessageMethods(mb.GetType());
            Action[] actions = new Action[methods.Length];
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo mi = methods[i];
                if (mi == null) continue;
                if (mi.ReturnType == typeof(void)) actions[i] = (Action)Delegate.CreateDelegate(typeof(Action), mb, mi);
                else if (typeof(IEnumerator).IsAssignableFrom(mi.ReturnType))
                {
                    actions[i] = () =>
                    {
                        IEnumerator routine = (IEnumerator)Call(mi, mb);
                        if (routine != null && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, routine, mi.Name);
                    };
                }
                else actions[i] = () => Call(mi, mb);
            }
            return actions;
        }

        private static object Call(MethodInfo mi, object target)
        {
            try
            {
                return mi.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }

        private static void Send(MonoBehaviour mb, Msg msg)
        {
            if (mb.m_Messages == null) mb.m_Messages = BuildMessages(mb);
            Action a = mb.m_Messages[(int)msg];
            if (a == null) return;
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e, mb);
            }
        }

        /// <summary>Calls a message on a non-behaviour object (a ScriptableObject).</summary>
        internal static void SendTo(Object target, Msg msg)
        {
            MethodInfo mi = MessageMethods(target.GetType())[(int)msg];
            if (mi == null) return;
            try
            {
                Call(mi, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
        }

        private static MonoBehaviour[] Sorted()
        {
            if (s_Sorted == null)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Sorted = s_Behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ToArray();
            }
            return s_Sorted;
        }

        private static int ExecutionOrder(Type type)
        {
            int order;
            if (!s_ExecutionOrder.TryGetValue(type, out order))
            {
                // Order comes only from DefaultExecutionOrder, with 0 when it is absent, and
                // OrderBy keeps registration order for ties. Unity also applies the Script
                // Execution Order set in the project settings.
                DefaultExecutionOrder a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                order = a != null ? a.order : 0;
                s_ExecutionOrder[type] = order;
            }
            return order;
        }

        private static void SendAll(Msg msg)
        {
            foreach (MonoBehaviour mb in Sorted())
            {
                if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, msg);
            }
        }

        /// <summary>A behaviour was added (AddComponent): register it, then Awake and OnEnable if its object is active.</summary>
        internal static void AddedBehaviour(MonoBehaviour mb)
        {
            RegisterBehaviour(mb);
            if (mb.m_GameObject.activeInHierarchy) Wake(mb);
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
            s_Sorted = null;
        }

        /// <summary>Awake (once) then OnEnable when enabled, on an object that is active in the hierarchy.</summary>
        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, Msg.Awake);
            }
            if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Send(mb, Msg.OnEnable);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled)
            {
                if (!mb.m_Awoken) Wake(mb);
                else Send(mb, Msg.OnEnable);
            }
            else if (mb.m_Awoken) Send(mb, Msg.OnDisable);
        }

        /// <summary>The object's activeInHierarchy changed: wake or enable, or disable and stop coroutines, down the hierarchy.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            List<GameObject> affected = new List<GameObject>();
            CollectActiveSelf(go, affected);
            foreach (GameObject g in affected)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || mb.m_Destroyed) continue;
                    if (nowActive)
                    {
                        if (g.activeInHierarchy) Wake(mb);
                    }
                    else
                    {
                        if (mb.m_Awoken && mb.m_Enabled) Send(mb, Msg.OnDisable);
                        StopAllCoroutines(mb);
                    }
                }
            }
        }

        private static void CollectActiveSelf(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.m_Transform.m_Children)
            {
                if (c.m_GameObject.m_ActiveSelf) CollectActiveSelf(c.m_GameObject, into);
            }
        }

        internal static void ApplicationQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (MonoBehaviour mb in Sorted())
            {
                if (!mb.m_Destroyed && mb.m_Awoken) Send(mb, Msg.OnApplicationQuit);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine();
            c.m_Owner = owner;
            c.m_Routine = routine;
            c.m_MethodName = methodName;
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Step(Coroutine c)
        {
            c.m_LastStepFrame = Time.frameCount;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0)
                {
                    c.m_Done = true;
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    c.m_Done = true;
                    Debug.LogException(e, c.m_Owner);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y == null)
                {
                    c.m_Wait = Coroutine.Wait.NextFrame;
                    return;
                }
                WaitForSeconds ws = y as WaitForSeconds;
                if (ws != null)
                {
                    c.m_Wait = Coroutine.Wait.Seconds;
                    c.m_Until = Time.time + ws.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    c.m_Wait = Coroutine.Wait.EndOfFrame;
                    return;
                }
                if (y is WaitForFixedUpdate)
                {
                    c.m_Wait = Coroutine.Wait.FixedUpdate;
                    return;
                }
                Coroutine other = y as Coroutine;
                if (other != null)
                {
                    if (other.m_Done) continue;
                    c.m_Wait = Coroutine.Wait.Coroutine;
                    c.m_WaitCoroutine = other;
                    return;
                }
                AsyncOperation op = y as AsyncOperation;
                if (op != null)
                {
                    if (op.isDone) continue;
                    c.m_Wait = Coroutine.Wait.Async;
                    c.m_WaitAsync = op;
                    return;
                }
                IEnumerator nested = y as IEnumerator;
                if (nested != null)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                c.m_Wait = Coroutine.Wait.NextFrame;
                return;
            }
        }

        private static void ResumeCoroutines(Coroutine.Wait phase)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed)
                {
                    c.m_Done = true;
                    continue;
                }
                bool ready;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.EndOfFrame:
                    case Coroutine.Wait.FixedUpdate:
                        ready = phase == c.m_Wait;
                        break;
                    case Coroutine.Wait.Seconds:
                        ready = phase == Coroutine.Wait.NextFrame && c.m_LastStepFrame < Time.frameCount && Time.time >= c.m_Until;
                        break;
                    case Coroutine.Wait.Coroutine:
                        ready = phase == Coroutine.Wait.NextFrame && c.m_WaitCoroutine.m_Done;
                        break;
                    case Coroutine.Wait.Async:
                        ready = phase == Coroutine.Wait.NextFrame && c.m_WaitAsync.isDone;
                        break;
                    default:
                        ready = phase == Coroutine.Wait.NextFrame && c.m_LastStepFrame < Time.frameCount;
                        break;
                }
                if (!ready) continue;
                c.m_WaitCoroutine = null;
                c.m_WaitAsync = null;
                Step(c);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine, Coroutine coroutine, string methodName)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (c.m_Owner != owner || c.m_Done) continue;
                if ((routine != null && c.m_Routine == routine) || (coroutine != null && c == coroutine) || (methodName != null && c.m_MethodName == methodName)) c.m_Done = true;
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (c.m_Owner == owner) c.m_Done = true;
            }
        }

        // ---- invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            MethodInfo mi = FindMethod(owner.GetType(), methodName, 0);
            if (mi == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            InvokeEntry e = new InvokeEntry();
            e.Owner = owner;
            e.Name = methodName;
            e.Method = mi;
            e.Time = Time.time + Math.Max(0f, time);
            e.Rate = repeatRate;
            s_Invokes.Add(e);
        }

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            foreach (InvokeEntry e in s_Invokes)
            {
                if (e.Owner == owner && (methodName == null || e.Name == methodName)) e.Cancelled = true;
            }
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.Cancelled || e.Owner.m_Destroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (Time.time < e.Time) continue;
                if (e.Rate > 0f) e.Time += e.Rate;
                else e.Cancelled = true;
                try
                {
                    Call(e.Method, e.Owner);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex, e.Owner);
                }
            }
            s_Invokes.RemoveAll(e => e.Cancelled);
        }

        // ---- async operations ----

        internal static void AddPending(AsyncOperation op)
        {
            lock (s_Pending) s_Pending.Add(op);
        }

        private static void PollPending()
        {
            AsyncOperation[] ops;
            lock (s_Pending) ops = s_Pending.ToArray();
            foreach (AsyncOperation op in ops)
            {
                bool done;
                try
                {
                    done = op.isDone;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                }
                if (done)
                {
                    lock (s_Pending) s_Pending.Remove(op);
                }
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o)
        {
            if (o.m_DestroyQueued) return;
            o.m_DestroyQueued = true;
            s_DestroyQueue.Add(o);
        }

        internal static void DestroyLater(Object o, float t)
        {
            s_DelayedDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + t));
        }

        private static void ProcessDestroyQueue()
        {
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed || !s_Destroying.Add(o)) return;
            try
            {
                GameObject go = o as GameObject;
                Component comp = o as Component;
                if (go != null) DestroyGameObject(go);
                else if (comp != null)
                {
                    if (comp is Transform && comp.m_GameObject != null && comp.m_GameObject.m_Transform == comp)
                    {
                        Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                        o.m_DestroyQueued = false;
                        return;
                    }
                    bool active = comp.m_GameObject != null && comp.m_GameObject.activeInHierarchy;
                    MonoBehaviour mb = comp as MonoBehaviour;
                    if (mb != null)
                    {
                        if (mb.m_Awoken && mb.m_Enabled && active) Send(mb, Msg.OnDisable);
                        if (mb.m_Awoken) Send(mb, Msg.OnDestroy);
                    }
                    Forget(comp);
                    if (comp.m_GameObject != null) comp.m_GameObject.m_Components.Remove(comp);
                }
                else
                {
                    if (o is ScriptableObject)
                    {
                        SendTo(o, Msg.OnDisable);
                        SendTo(o, Msg.OnDestroy);
                    }
                    o.m_Destroyed = true;
                    s_Assets.Remove(o);
                }
            }
            finally
            {
                s_Destroying.Remove(o);
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> all = new List<GameObject>();
            go.CollectHierarchy(all, true);
            Dictionary<GameObject, bool> active = new Dictionary<GameObject, bool>();
            foreach (GameObject g in all) active[g] = g.activeInHierarchy;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_Destroyed && mb.m_Awoken && mb.m_Enabled && active[g]) Send(mb, Msg.OnDisable);
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_Destroyed && mb.m_Awoken) Send(mb, Msg.OnDestroy);
                }
            }
            Transform parent = go.m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(go.m_Transform);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components) Forget(c);
                g.m_Destroyed = true;
            }
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
        }

        /// <summary>Marks a component destroyed and drops its behaviour entry, coroutines and invokes.</summary>
        private static void Forget(Component c)
        {
            c.m_Destroyed = true;
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb == null) return;
            s_Sorted = null;
            StopAllCoroutines(mb);
            CancelInvoke(mb, null);
        }
    }
}
