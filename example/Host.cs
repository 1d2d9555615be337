/*
 * The start: does the host's part for the plugin, what BepInEx's loader and Unity's player loop
 * do. It runs in the current folder as the game's root, creates the plugin, sends Awake, runs the
 * given number of frames at 90 a second, prints the globals the plugin published for shaders, then
 * sends OnDestroy. The optional globals file stands for the other plugins that write the globals
 * the bridge forwards: each line `frame name x y z w [x y z w ...]` sets, at the start of that
 * frame, a global vector, or with more than four values a global vector array.
 *   usage: TrueThroughSharedBridge.Start FRAMES [GLOBALS_FILE]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Host
{
    public static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: TrueThroughSharedBridge.Start FRAMES [GLOBALS_FILE]"); return 2; }
        int frames = int.Parse(args[0], CultureInfo.InvariantCulture);
        string[] globals = args.Length > 1 ? File.ReadAllLines(args[1]) : new string[0];

        TrueThroughSharedBridge plugin = Load();
        Stopwatch clock = Stopwatch.StartNew();
        for (int frame = 1; frame <= frames; frame++)
        {
            RunFrame(plugin, frame, globals);
            int wait = (int)(frame * 1000L / 90 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }

        foreach (string name in new[] { "_TTBridgeState", "_TTBridgeTick", "_TTBridgeHands", "_TTBridgeHeadPos", "_TTBridgeHeadRot" })
            Console.WriteLine(name + " = " + Shader.GetGlobalVector(name));
        List<Vector4> joints = new List<Vector4>();
        Shader.GetGlobalVectorArray("_TTBridgeJoints", joints);
        for (int i = 0; i < joints.Count; i++)
            if (!joints[i].Equals(new Vector4(0, 0, 0, -1))) Console.WriteLine("_TTBridgeJoints[" + i + "] = " + joints[i]);
        Send(plugin, "OnDestroy");
        Console.WriteLine("after OnDestroy: _TTBridgeState = " + Shader.GetGlobalVector("_TTBridgeState"));
        return 0;
    }

    /// <summary>Creates the plugin as the loader does and sends it Awake.</summary>
    public static TrueThroughSharedBridge Load()
    {
        TrueThroughSharedBridge plugin = new TrueThroughSharedBridge();
        Send(plugin, "Awake");
        return plugin;
    }

    /// <summary>Unity calls a plugin's messages by name, private ones included.</summary>
    public static void Send(object plugin, string message)
    {
        plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(plugin, null);
    }

    /// <summary>Sets the frame number, applies that frame's globals lines, then sends the frame's messages.</summary>
    public static void RunFrame(object plugin, int frame, IEnumerable<string> globals)
    {
        Time.frameCount = frame;
        foreach (string line in globals)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#") || int.Parse(parts[0], CultureInfo.InvariantCulture) != frame) continue;
            float[] v = parts.Skip(2).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Vector4[] vectors = new Vector4[v.Length / 4];
            for (int i = 0; i < vectors.Length; i++) vectors[i] = new Vector4(v[i * 4], v[i * 4 + 1], v[i * 4 + 2], v[i * 4 + 3]);
            if (vectors.Length == 1) Shader.SetGlobalVector(parts[1], vectors[0]);
            else Shader.SetGlobalVectorArray(parts[1], vectors);
        }
        Send(plugin, "FixedUpdate");
        Send(plugin, "Update");
        Send(plugin, "LateUpdate");
    }
}
