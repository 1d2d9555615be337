/*
 * Stand-in for the Unity engine (UnityEngine), which is a host program and is not rebuilt here. It
 * holds only the members the plugin calls: shader globals live in process-wide tables, and the
 * frame number is set by whatever drives the frames (the start and the tests).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Vector4 zero { get { return new Vector4(0, 0, 0, 0); } }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ", " + w + ")"; }
    }

    public static class Mathf
    {
        // Math.Round rounds halves to even, as Unity does.
        public static int RoundToInt(float f) { return (int)Math.Round(f); }

        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Time
    {
        static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup { get { return (float)(DateTime.Now - started).TotalSeconds; } }

        public static int frameCount { get; set; }
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        static readonly Dictionary<int, Vector4[]> arrays = new Dictionary<int, Vector4[]>();

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) { vectors[nameID] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { SetGlobalVector(PropertyToID(name), value); }

        public static Vector4 GetGlobalVector(int nameID)
        {
            Vector4 value;
            return vectors.TryGetValue(nameID, out value) ? value : Vector4.zero;
        }
        public static Vector4 GetGlobalVector(string name) { return GetGlobalVector(PropertyToID(name)); }

        // The first set fixes the array's length: a longer array is cut to it, and a shorter one
        // overwrites only its own part.
        public static void SetGlobalVectorArray(int nameID, Vector4[] values)
        {
            Vector4[] stored;
            if (!arrays.TryGetValue(nameID, out stored)) arrays[nameID] = stored = new Vector4[values.Length];
            Array.Copy(values, stored, Math.Min(values.Length, stored.Length));
        }
        public static void SetGlobalVectorArray(string name, Vector4[] values) { SetGlobalVectorArray(PropertyToID(name), values); }

        public static void GetGlobalVectorArray(int nameID, List<Vector4> values)
        {
            values.Clear();
            Vector4[] stored;
            if (arrays.TryGetValue(nameID, out stored)) values.AddRange(stored);
        }
        public static void GetGlobalVectorArray(string name, List<Vector4> values) { GetGlobalVectorArray(PropertyToID(name), values); }
    }
}
