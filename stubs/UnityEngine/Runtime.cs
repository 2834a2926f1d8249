// Stand-in for the Unity engine's runtime services (Input, Time, Debug, PlayerPrefs, JsonUtility,
// WaitForSeconds, AsyncOperation and the serialization attributes). Input is set by the host between
// frames (Player.SetMouse, Player.SetKey); PlayerPrefs live in a JSON file so that a save survives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum KeyCode
    {
        Escape,
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Ended,
        Canceled,
    }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 position;
    }

    public static class Input
    {
        internal static bool mouseButton;
        private static bool mouseButtonBefore;
        private static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysBefore = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        // This host has no touch screen.
        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// Only the left button (0) is tracked; in Unity, buttons 1 and 2 report real presses, but
        /// here they always read false.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseButton;

        public static bool GetMouseButtonDown(int button) => button == 0 && mouseButton && !mouseButtonBefore;

        public static bool GetMouseButtonUp(int button) => button == 0 && !mouseButton && mouseButtonBefore;

        public static bool GetKeyDown(KeyCode key) => keys.Contains(key) && !keysBefore.Contains(key);

        internal static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                keys.Add(key);
            }
            else
            {
                keys.Remove(key);
            }
        }

        internal static void EndFrame()
        {
            mouseButtonBefore = mouseButton;
            keysBefore.Clear();
            keysBefore.UnionWith(keys);
        }

        internal static void Reset()
        {
            mouseButton = false;
            keys.Clear();
            EndFrame();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        /// <summary>
        /// Adds a text prefix and writes to the console, while Unity logs the message unchanged
        /// with a warning type.
        /// </summary>
        public static void LogWarning(object message) => Log("Warning: " + message);

        public static void LogError(object message) => Log("Error: " + message);

        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogException(Exception exception) => Log("Exception: " + exception);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values = new Dictionary<string, string>();
        private static string file;

        public static string GetString(string key, string defaultValue = "") =>
            values.TryGetValue(key, out var value) ? value : defaultValue;

        /// <summary>
        /// Each call rewrites the whole JSON file at once, whereas Unity keeps changes in memory
        /// until PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetString(string key, string value)
        {
            values[key] = value;
            if (file != null)
            {
                File.WriteAllText(file, JsonSerializer.Serialize(values));
            }
        }

        internal static void Load(string prefsFile)
        {
            file = prefsFile;
            values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
        }
    }

    // Unity's JsonUtility writes and reads public fields, and no DateTime; System.Text.Json does the work.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { WithoutDateTime } },
        };

        private static void WithoutDateTime(JsonTypeInfo info)
        {
            foreach (var property in info.Properties.Where(p => p.PropertyType == typeof(DateTime)).ToList())
            {
                info.Properties.Remove(property);
            }
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// Empty here; Unity's AsyncOperation has members such as isDone and progress.
    /// </summary>
    public class AsyncOperation
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }
}
