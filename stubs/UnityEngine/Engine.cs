// Stand-in for Unity's engine API (not Unity): the player loop behind the object model. It keeps
// every live object, calls the scripts' message methods in Unity's order and runs deferred destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
#pragma warning disable CS0649 // set by reflection in Bind
        /// <summary>Closed delegates for the message methods one script declares.</summary>
        internal sealed class Messages
        {
            internal Action Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
            internal Action<Collision> OnCollisionEnter, OnCollisionStay, OnCollisionExit;
        }
#pragma warning restore CS0649

        private struct PendingDestroy
        {
            internal Object Target;
            internal double Time;
        }

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<PendingDestroy> _pending = new List<PendingDestroy>();

        internal static IEnumerable<GameObject> Objects() => _objects.ToArray();
        internal static IEnumerable<MonoBehaviour> Behaviours() => _behaviours.ToArray();

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.destroyed) return null;
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.components.Any(c => type.IsInstanceOfType(c)))
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!go.components.Any(c => req.type.IsInstanceOfType(c))) AddComponent(go, req.type);
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = go;
            go.components.Add(component);
            if (component is MonoBehaviour mb)
            {
                mb.messages = Bind(mb);
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                mb.executionOrder = order != null ? order.order : 0;
                // Kept sorted by execution order, creation order within one order.
                int at = _behaviours.FindLastIndex(b => b.executionOrder <= mb.executionOrder) + 1;
                // Only this stub fixes scripts that share an execution order to the order they
                // were added in; Unity guarantees no order among them.
                _behaviours.Insert(at, mb);
                if (go.activeInHierarchy) Wake(mb);
            }
            return component;
        }

        private static Messages Bind(MonoBehaviour mb)
        {
            var m = new Messages();
            foreach (FieldInfo field in typeof(Messages).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                MethodInfo method = FindMessage(mb.GetType(), field.Name, field.FieldType == typeof(Action) ? Type.EmptyTypes : new[] { typeof(Collision) });
                if (method != null) field.SetValue(m, Delegate.CreateDelegate(field.FieldType, mb, method));
            }
            return m;
        }

        private static MethodInfo FindMessage(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                // Only methods returning void are bound, so a Start declared as IEnumerator is
                // never called here. Unity runs such a Start as a coroutine.
                if (m != null && m.ReturnType == typeof(void)) return m;
            }
            return null;
        }

        internal static void Call(Action message)
        {
            if (message == null) return;
            try { message(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Call(Action<Collision> message, Collision collision)
        {
            if (message == null) return;
            try { message(collision); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Awake once, then OnEnable if enabled, for a script whose object is active.</summary>
        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb.messages.Awake);
            }
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb.messages.OnEnable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Wake(mb);
            else Call(mb.messages.OnDisable);
        }

        /// <summary>The object just became active in the hierarchy: wake it and its active children.</summary>
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy) Wake(mb);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        /// <summary>The object just became inactive: disable its scripts and stop their coroutines.</summary>
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) Disable(mb);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        /// <summary>A script on an object that stops being active: its coroutines end, then OnDisable.</summary>
        private static void Disable(MonoBehaviour mb)
        {
            foreach (Coroutine co in mb.coroutines) co.done = true;
            mb.coroutines.Clear();
            if (mb.awoken && mb.enabled) Call(mb.messages.OnDisable);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            _pending.Add(new PendingDestroy { Target = obj, Time = Time.timeAsDouble + Math.Max(0f, delay) });
        }

        /// <summary>End of frame: destroy everything whose delay has run out.</summary>
        internal static void RunPendingDestroys()
        {
            double now = Time.timeAsDouble;
            PendingDestroy[] due = _pending.Where(p => p.Time <= now + 1e-9).ToArray();
            _pending.RemoveAll(p => p.Time <= now + 1e-9);
            foreach (PendingDestroy p in due) DestroyNow(p.Target);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    go.transform.parentInternal?.children.Remove(go.transform);
                    go.transform.parentInternal = null;
                    break;
                case Transform _:
                    Debug.LogWarning("Destroying a Transform is not allowed; destroy its GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        // On an inactive object the coroutines already ended with its deactivation.
                        if (c.gameObject.activeInHierarchy) Disable(mb);
                        if (mb.awoken) Call(mb.messages.OnDestroy);
                        _behaviours.Remove(mb);
                    }
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken) Call(mb.messages.OnDestroy);
                    _behaviours.Remove(mb);
                }
                c.destroyed = true;
            }
            go.destroyed = true;
            _objects.Remove(go);
        }

        /// <summary>
        /// Copies a GameObject with its children and components. Fields that point into the
        /// copied hierarchy are pointed at the copies; the copies wake as new objects do.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, null, map);
            foreach (Object value in map.Values)
            {
                if (value is Component c && !(c is Transform)) CopyFields(c, c, map);
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name, while Unity's Instantiate names the copied root
            // with a "(Clone)" suffix.
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            // The root stays inactive while it is filled, so nothing wakes half-built.
            copy.SetActive(parent != null && original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform) continue;
                // A RequireComponent on an earlier copy may already have added this one.
                Component clone = copy.components.Find(x => x.GetType() == c.GetType() && !map.ContainsValue(x))
                    ?? AddComponent(copy, c.GetType());
                CopyFields(c, clone, null);
                if (c is Behaviour b) ((Behaviour)clone).enabled = b.enabled;
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Copies the script's own fields; with a map, remaps references into the copy.</summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    // Every declared field is copied as is, including private and non-serialized
                    // ones, and a list or array field ends up shared with the original. Unity's
                    // Instantiate copies only serialized fields and gives the copy its own lists
                    // and arrays.
                    if (map == null) f.SetValue(to, value);
                    else if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(to, mapped);
                }
            }
        }

        /// <summary>
        /// One frame: Start for new scripts, fixed steps (FixedUpdate, then physics), Update,
        /// coroutines, LateUpdate, OnGUI (Layout, then Repaint), then the destroys that are due.
        /// </summary>
        internal static void RunFrame(float delta)
        {
            Time.BeginFrame(delta);
            Input.BeginFrame();
            RunStarts();
            while (Time.NextFixedStep())
            {
                foreach (MonoBehaviour mb in Behaviours())
                    if (mb.started && mb.isActiveAndEnabled) Call(mb.messages.FixedUpdate);
                Physics.Simulate(Time.fixedDeltaTime);
            }
            RunStarts();
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Call(mb.messages.Update);
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                foreach (Coroutine co in mb.coroutines.ToArray())
                    if (co.Due) co.Advance();
            }
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Call(mb.messages.LateUpdate);
            GUI.drawnText.Clear();
            // Only a Layout pass and a Repaint pass run, once each per frame. Unity also calls
            // OnGUI for input events such as mouse and keyboard events.
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                foreach (MonoBehaviour mb in Behaviours())
                {
                    if (!mb.started || !mb.isActiveAndEnabled || mb.messages.OnGUI == null) continue;
                    GUI.ResetState();
                    Call(mb.messages.OnGUI);
                }
            }
            Event.current = null;
            RunPendingDestroys();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Call(mb.messages.Start);
            }
        }

        internal static void Clear()
        {
            foreach (GameObject go in _objects.ToArray())
                if (go.transform.parentInternal == null) DestroyNow(go);
            _objects.Clear();
            _behaviours.Clear();
            _pending.Clear();
        }
    }
}
