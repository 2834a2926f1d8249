// Stand-in for the Unity player loop: the host's side of the engine stand-in. Not a Unity API: the program
// that plays the Unity player's part (example/) resets the world, sets the input and runs frames through it.
// A frame: Start for new behaviours, Update, coroutines, then the destroys and the scene load that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Advertisements;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Holds the world's root objects, running coroutines and delayed destroys as static state, and
    /// Frame moves time forward through them. Unity's lifecycle messages come from Frame, Enable,
    /// ActivationChanged, the destroy queue and scene unloads, and all of them go through Send,
    /// which finds each method by reflection and caches it per type and name.
    /// </summary>
    public static class Player
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public double resumeAt;
            public int startFrame;
        }

        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly List<(Object target, double time)> destroyQueue = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static string pendingScene;
        internal static double time;
        private static int frame;

        // A new start of the game: every object goes, and the saved PlayerPrefs are read from the file.
        public static void Reset(string prefsFile)
        {
            Unload(roots.ToList());
            routines.Clear();
            destroyQueue.Clear();
            pendingScene = null;
            SceneManager.activeScene = new Scene();
            time = 0;
            Time.deltaTime = 0;
            Input.Reset();
            Advertisement.Reset();
            UnityPurchasing.Reset();
            Social.Reset();
            PlayerPrefs.Load(prefsFile);
        }

        public static void SetMouse(Vector3 screenPosition, bool pressed)
        {
            Input.mousePosition = screenPosition;
            Input.mouseButton = pressed;
        }

        public static void SetKey(KeyCode key, bool pressed) => Input.SetKey(key, pressed);

        // Every object alive, depth first from the roots.
        private static IEnumerable<GameObject> Objects() => roots.ToList().SelectMany(Tree);

        internal static IEnumerable<GameObject> ActiveObjects() => Objects().Where(gameObject => gameObject.activeInHierarchy);

        public static void Frame(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            time += deltaTime;

            var behaviours = Behaviours();
            foreach (var behaviour in behaviours.Where(behaviour => !behaviour.started))
            {
                if (Runs(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            // Frame sends only Start and Update, while Unity's own loop also sends LateUpdate and
            // FixedUpdate each frame.
            foreach (var behaviour in behaviours.Where(behaviour => behaviour.started))
            {
                if (Runs(behaviour))
                {
                    Send(behaviour, "Update");
                }
            }
            foreach (var routine in routines.ToList())
            {
                if (routines.Contains(routine) && routine.startFrame < frame && time >= routine.resumeAt - 1e-6)
                {
                    Step(routine);
                }
            }

            foreach (var due in destroyQueue.Where(entry => entry.time <= time + 1e-6).ToList())
            {
                destroyQueue.Remove(due);
                DestroyNow(due.target);
            }
            if (pendingScene != null)
            {
                var sceneName = pendingScene;
                pendingScene = null;
                Unload(roots.Where(root => !root.keepOnLoad).ToList());
                SceneManager.Loaded(sceneName);
            }
            Input.EndFrame();
        }

        private static bool Runs(MonoBehaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> Behaviours() =>
            ActiveObjects().SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToList();

        private static IEnumerable<GameObject> Tree(GameObject gameObject) =>
            new[] { gameObject }.Concat(gameObject.transform.children.ToList().SelectMany(child => Tree(child.gameObject)));

        // Calls the script's method of that name (any access, no arguments) as Unity sends its messages.
        internal static void Send(MonoBehaviour behaviour, string methodName)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, methodName), out var method))
            {
                for (var declaring = type; method == null && declaring != typeof(MonoBehaviour); declaring = declaring.BaseType)
                {
                    method = declaring.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, methodName)] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Step(routine);
            return new Coroutine();
        }

        private static void Step(Routine routine)
        {
            bool more;
            try
            {
                more = routine.body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                routines.Remove(routine);
                return;
            }
            routine.startFrame = frame;
            // Only WaitForSeconds delays the next step. Any other yielded value, including a
            // nested Coroutine, resumes the routine on the next frame in this stub, whereas Unity
            // waits for a yielded Coroutine to finish.
            routine.resumeAt = time + (routine.body.Current is WaitForSeconds wait ? wait.seconds : 0);
        }

        // Awake once when first active in the hierarchy, then OnEnable while enabled.
        internal static void Enable(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
            {
                Send(behaviour, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject gameObject, bool before)
        {
            var after = gameObject.activeInHierarchy;
            if (before == after || !gameObject)
            {
                return;
            }
            foreach (var child in Reached(gameObject).ToList())
            {
                foreach (var component in child.components.ToList())
                {
                    if (after)
                    {
                        Enable(component);
                    }
                    else if (component is MonoBehaviour behaviour && behaviour.awoken)
                    {
                        routines.RemoveAll(routine => routine.owner == behaviour);
                        if (behaviour.enabled)
                        {
                            Send(behaviour, "OnDisable");
                        }
                    }
                }
            }
        }

        // The object and what under it is active on its own: what its activation reaches.
        private static IEnumerable<GameObject> Reached(GameObject gameObject) =>
            new[] { gameObject }.Concat(gameObject.transform.children.Where(child => child.gameObject.activeSelf).SelectMany(child => Reached(child.gameObject)));

        internal static void Destroy(Object target, float delay)
        {
            if (target)
            {
                destroyQueue.Add((target, time + delay));
            }
        }

        // The scripts destroy whole objects: OnDisable and OnDestroy, then the tree leaves its parent.
        private static void DestroyNow(Object target)
        {
            // A component passed to Destroy is left in place in this stub, unlike Unity, which
            // removes that component from its object.
            if (!(target is GameObject gameObject) || !gameObject)
            {
                return;
            }
            var tree = Tree(gameObject).ToList();
            Farewell(tree);
            if (gameObject.transform.parent == null)
            {
                roots.Remove(gameObject);
            }
            else
            {
                gameObject.transform.parent.children.Remove(gameObject.transform);
            }
            MarkDestroyed(tree);
        }

        // A scene's objects go at once: all are dead before any hears of it.
        private static void Unload(List<GameObject> dying)
        {
            var tree = dying.SelectMany(Tree).ToList();
            foreach (var root in dying)
            {
                roots.Remove(root);
            }
            MarkDestroyed(tree);
            Farewell(tree);
        }

        private static void Farewell(List<GameObject> tree)
        {
            foreach (var behaviour in tree.SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToList())
            {
                if (!behaviour.awoken)
                {
                    continue;
                }
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, "OnDisable");
                }
                Send(behaviour, "OnDestroy");
            }
        }

        private static void MarkDestroyed(List<GameObject> tree)
        {
            foreach (var gameObject in tree)
            {
                gameObject.destroyed = true;
                gameObject.components.ForEach(component => component.destroyed = true);
            }
            routines.RemoveAll(routine => !routine.owner);
        }

        // Copies the object tree with its components' serialized fields; references inside the tree point to the copy.
        internal static T Instantiate<T>(T original) where T : Object
        {
            var source = original is GameObject gameObject ? gameObject : ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(source, map, true);
            foreach (var pair in map.Where(pair => pair.Key is Component && !(pair.Key is Transform)))
            {
                CopyFields((Component)pair.Key, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            copy.transform.localPosition = source.transform.position;
            ActivationChanged(copy, false);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, bool atRoot)
        {
            var copy = new GameObject(source.name, atRoot) { tag = source.tag };
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Where(component => !(component is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                clone.gameObject = copy;
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)clone).enabled = behaviour.enabled;
                }
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map, false);
                childCopy.transform.parent = copy.transform;
                childCopy.transform.localPosition = child.localPosition;
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
                    if (serialized && !field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var copy) ? copy : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(Remap(item, map));
                    }
                    return listCopy;
                // Only arrays and generic lists are copied. Any other object in a field, such as a
                // serializable class or a dictionary, is shared with the original here, whereas
                // Unity deep-copies serializable classes and does not copy fields whose types it
                // cannot serialize.
                default:
                    return value;
            }
        }
    }
}
