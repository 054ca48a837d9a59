// Stand-in for the game engine's UnityEngine API (not the engine): only the members the mod calls,
// with plain working behaviour. Input keys are held by the host; JsonUtility hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, F = 102, K = 107, M = 109, Delete = 127,
        F1 = 282, F2 = 283, F8 = 289, RightShift = 303, LeftShift = 304
    }

    public enum EventType { KeyDown, KeyUp, Repaint, Used }

    /// <summary>The host sets <see cref="current"/> to hand a key press to the drawing window.</summary>
    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    /// <summary>Keys are held and released by the host.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static void Hold(KeyCode key) => held.Add(key);
        public static void Release(KeyCode key) => held.Remove(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Unity's systemCopyBuffer reads and writes the system clipboard; here it is only a string
        /// in memory that starts empty.
        /// </summary>
        public static string systemCopyBuffer = string.Empty;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also writes public properties and dictionaries, which Unity's JsonUtility
        /// leaves out, so the same object can give different JSON here than in the game.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);

        public static T FromJson<T>(string json)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                // The engine reports bad JSON as an ArgumentException.
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
        }
    }
}
