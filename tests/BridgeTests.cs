/*
 * Tests drive the plugin in-process through Host.Load, Host.RunFrame and Host.Send, and one test
 * launches the built start program as a child process instead. Each test gets a fresh temporary
 * folder as the current directory, so config, hand-frames.txt and the status file never carry over
 * between tests. The constructor zeroes the three meta globals so that stamps left by an earlier
 * test are not seen as new. The helpers build hand-frame lines, force a status write, pull native
 * counters out of the status text and read single joint slots.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Drives the plugin as the start does, in a new folder as the game's root. Shader globals and the
// native stand-in are process-wide, so the tests share one class and run one at a time.
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own folder under the temp
    /// path, named with this prefix.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("ttbridge").FullName;

    public BridgeTests()
    {
        // Paths.GameRootPath is the current directory, so the config path and the status file both
        // resolve inside this folder.
        Directory.SetCurrentDirectory(root);
        // No other plugin writes anything until a test says so.
        foreach (string meta in new[] { "_TTBridgeAnchorMeta", "_TTBridgeLightsMeta", "_TTSmartMeta" })
            Shader.SetGlobalVector(meta, Vector4.zero);
    }

    public void Dispose()
    {
        // Step out of the folder first, so the folder being deleted is no longer the current
        // directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(root, true);
    }

    /// <summary>A frame line: header ints, head at (0, headY, 0) facing (0, 0, 0, 1), left hand age
    /// 0.25 with joint 0 valid and joint 1 not, right hand age 0.5 with joint 0 valid.</summary>
    static string Frame(string header, float headY = 1.5f)
    {
        // The size follows the layout: 7 floats of head (position 0..2, rotation 3..6), then per
        // hand one age float and 26 joints of 5 floats (valid flag, x, y, z, w). That is 131
        // floats a hand, so the right hand starts at 7 + 131 = 138 and the line ends at 138 + 131
        // = 269.
        float[] data = new float[269];
        data[1] = headY; data[6] = 1;
        data[7] = 0.25f;
        // Joint 1 carries 9s but a zero valid flag, so the tests expect it to come out as (0, 0,
        // 0, -1) rather than the 9s.
        new float[] { 1, 0.1f, 0.2f, 0.3f, 0.4f, 0, 9, 9, 9, 9 }.CopyTo(data, 8);
        data[138] = 0.5f;
        new float[] { 1, 0.5f, 0.6f, 0.7f, 0.8f }.CopyTo(data, 139);
        // Invariant culture keeps '.' as the decimal point whatever the machine's locale.
        return header + " " + string.Join(" ", data.Select(f => f.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Every frame gets the same globals lines, but RunFrame applies a line only on the frame its
    /// first number names.
    /// </summary>
    static TrueThroughSharedBridge Run(int frames, params string[] globals)
    {
        TrueThroughSharedBridge plugin = Host.Load();
        for (int frame = 1; frame <= frames; frame++) Host.RunFrame(plugin, frame, globals);
        return plugin;
    }

    // LateUpdate rewrites the status file every 2 s of real time; the tests ask for the rewrite
    // rather than wait.
    static string Status(TrueThroughSharedBridge plugin)
    {
        // WriteStatus is reached by name through reflection, as Unity would, whether or not it is
        // private.
        Host.Send(plugin, "WriteStatus");
        return File.ReadAllText("TrueThrough-SharedBridge-Status.txt");
    }

    /// <summary>
    /// With no match the captured group is empty and int.Parse throws, so a missing counter fails
    /// the test.
    /// </summary>
    static int Native(string status, string name) { return int.Parse(Regex.Match(status, name + "=(\\d+)").Groups[1].Value); }

    /// <summary>
    /// Throws if the joints array was never published, since the list is then empty.
    /// </summary>
    static Vector4 Joint(int slot)
    {
        var joints = new System.Collections.Generic.List<Vector4>();
        Shader.GetGlobalVectorArray("_TTBridgeJoints", joints);
        return joints[slot];
    }

    [Fact]
    public void StartRunsTheBridgeAndForwardsWhatOtherPluginsWrite()
    {
        File.WriteAllText("hand-frames.txt", Frame("1 3 9 2 1 1"));
        File.WriteAllLines("globals.txt", new[] {
            "# one anchor, one light, one smart packet",
            "1 _TTBridgeAnchorL 0.1 0.2 0.3 1", "1 _TTBridgeAnchorMeta 1 1 0 5",
            "2 _TTBridgeLightCount 1 0 0 0", "2 _TTBridgeLights 1 2 3 4  5 6 7 8  9 10 11 12  13 14 15 16",
            "2 _TTBridgeAmbient 0.5 0.5 0.5 1", "2 _TTBridgeLightsMeta 1 2 0 6",
            "3 _TTSmartRevision 4 1 0 0", "3 _TTSmartContacts 0 0 0 0  0 0 0 0  1 2 3 1", "3 _TTSmartMeta 1 3 0 7" });
        // The working directory is the test folder, so the child process finds hand-frames.txt and
        // writes its status file there.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TrueThroughSharedBridge.Start.dll"));
        start.ArgumentList.Add("4");
        start.ArgumentList.Add("globals.txt");
        using Process process = Process.Start(start);
        // Reading all output before waiting keeps the child from blocking on a full output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("True Through Shared Bridge 0.1.1 ready (native bridge v1).", output);
        Assert.Contains("anchors tick=5 left=1 (0.1, 0.2, 0.3) right=0 (0, 0, 0)", output);
        // 14 floats a light: all of the first vector, xyz of the second and third, their w, xy of the fourth.
        Assert.Contains("lights tick=6 active=1 ambient=(0.5, 0.5, 0.5) count=1 [1 2 3 4 5 6 7 9 10 11 8 12 13 14]", output);
        Assert.Contains("smart tick=7 revision=4 head=(0, 0, 0) rot=(0, 0, 0, 0) 2:(1, 2, 3, 1)", output);
        Assert.Contains("_TTBridgeState = (1, 1, 3, 2)", output);
        Assert.Contains("after OnDestroy: _TTBridgeState = (0, 0, 0, 0)", output);
        Assert.Contains("Active: yes", File.ReadAllText(Path.Combine(root, "TrueThrough-SharedBridge-Status.txt")));
    }

    [Fact]
    public void EnabledFalseInConfigLeavesTheBridgeInactive()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/truethrough.sharedbridge.cfg", "[General]\n# relay off\nEnabled = false\n");
        File.WriteAllText("hand-frames.txt", Frame("1 1 1 1 1 1"));
        TrueThroughSharedBridge plugin = Run(2);

        string status = Status(plugin);
        Assert.Contains("Active: no (disabled in BepInEx config)", status);
        Assert.Contains("Hand frames published to Unity: 0,", status);
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_TTBridgeState"));
    }

    [Fact]
    public void HandFrameIsPublishedAsShaderGlobals()
    {
        File.WriteAllText("hand-frames.txt", Frame("1 7 70000 3 1 0"));
        Run(2);

        Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 0.4f), Joint(0));
        Assert.Equal(new Vector4(0, 0, 0, -1), Joint(1)); // valid flag off
        Assert.Equal(new Vector4(0.5f, 0.6f, 0.7f, 0.8f), Joint(26));
        Assert.Equal(new Vector4(1, 0, 0.25f, 0.5f), Shader.GetGlobalVector("_TTBridgeHands"));
        Assert.Equal(new Vector4(0, 1.5f, 0, 0), Shader.GetGlobalVector("_TTBridgeHeadPos"));
        Assert.Equal(new Vector4(0, 0, 0, 1), Shader.GetGlobalVector("_TTBridgeHeadRot"));
        Assert.Equal(new Vector4(1, 4464, 0, 0), Shader.GetGlobalVector("_TTBridgeTick")); // 70000 = 1 << 16 | 4464
        Assert.Equal(new Vector4(1, 1, 7, 3), Shader.GetGlobalVector("_TTBridgeState")); // published at frame 1 only
    }

    [Fact]
    public void RepeatedSequenceOrAbsentFrameIsNotPublished()
    {
        File.WriteAllText("hand-frames.txt", Frame("1 7 1 1 1 1"));
        TrueThroughSharedBridge plugin = Run(1);
        File.WriteAllText("hand-frames.txt", Frame("1 7 1 1 1 1", 2));
        Host.RunFrame(plugin, 2, new string[0]);
        File.WriteAllText("hand-frames.txt", Frame("0 8 1 1 1 1", 3));
        Host.RunFrame(plugin, 3, new string[0]);

        Assert.Equal(new Vector4(0, 1.5f, 0, 0), Shader.GetGlobalVector("_TTBridgeHeadPos"));
        Assert.Contains("Hand frames published to Unity: 1, last native sequence: 7", Status(plugin));
    }

    [Fact]
    public void ContactAnchorsAreForwardedOncePerStamp()
    {
        TrueThroughSharedBridge plugin = Run(1);
        int before = Native(Status(plugin), "anchorsFromMemory");
        // Frames 2 and 3 carry the same stamp 2 and frame 4 carries stamp 4; frame 5 has no line,
        // so the meta keeps stamp 4. That gives two distinct stamps and two forwards.
        string[] globals = { "2 _TTBridgeAnchorMeta 1 2 0 1", "3 _TTBridgeAnchorMeta 1 2 0 1", "4 _TTBridgeAnchorMeta 1 4 0 1" };
        for (int frame = 2; frame <= 5; frame++) Host.RunFrame(plugin, frame, globals);

        string status = Status(plugin);
        Assert.Contains("Contact anchors forwarded: 2", status);
        Assert.Equal(before + 2, Native(status, "anchorsFromMemory"));
    }

    [Fact]
    public void SceneLightsAreForwardedWithTheCountClampedToEight()
    {
        TrueThroughSharedBridge plugin = Run(1);
        int before = Native(Status(plugin), "lightsFromMemory");
        // 48 vectors make 12 lights at 4 vectors a light, while the count is clamped to 8, and the
        // test still expects one packet forwarded and none rejected.
        string lights = string.Join(" ", Enumerable.Repeat("1 1 1 1", 48));
        Host.RunFrame(plugin, 2, new[] { "2 _TTBridgeLightCount 12 0 0 0", "2 _TTBridgeLights " + lights, "2 _TTBridgeLightsMeta 1 2 0 3" });

        string status = Status(plugin);
        Assert.Contains("Scene light packets forwarded: 1, rejected: 0", status);
        Assert.Equal(before + 1, Native(status, "lightsFromMemory"));
    }

    [Fact]
    public void FreshSmartOcclusionContactsAreForwarded()
    {
        // All three globals are set at frame 2, and the meta stamp 2 matches that frame.
        TrueThroughSharedBridge plugin = Run(2, "2 _TTSmartRevision 3 1 0 0", "2 _TTSmartContacts 0 0 0 1  0 0 0 1  0 0 0 1", "2 _TTSmartMeta 1 2 0 8");

        Assert.Contains("Smart occlusion: available=True, active contacts=2, forwarded=1, rejected=0", Status(plugin));
    }

    [Fact]
    public void StaleSmartDataIsNotSentAndRevisionOffSendsZeros()
    {
        TrueThroughSharedBridge plugin = Run(5, "5 _TTSmartContacts 0 0 0 1  0 0 0 0", "5 _TTSmartMeta 1 1 0 8");
        Assert.Contains("forwarded=0", Status(plugin)); // stamp 1 seen at frame 5

        // Here the second revision component is 0.5 rather than 1, and with stamp 6 at frame 6 the
        // test expects one packet forwarded with zero active contacts.
        Host.RunFrame(plugin, 6, new[] { "6 _TTSmartRevision 3 0.5 0 0", "6 _TTSmartMeta 1 6 0 8" });
        Assert.Contains("active contacts=0, forwarded=1", Status(plugin));
    }

    [Fact]
    public void StatusFileCarriesCountersAndNativeStatistics()
    {
        // Two frame lines with blank lines around them: the native side counts both as published,
        // but Unity publishes only one, with the later sequence 6.
        File.WriteAllText("hand-frames.txt", "\n" + Frame("1 5 1 1 1 1") + "\n" + Frame("1 6 1 1 1 1") + "\n");
        Run(1, "1 _TTBridgeAnchorMeta 1 1 0 1");

        // No Status call here, so this relies on the status file the first LateUpdate wrote.
        string status = File.ReadAllText("TrueThrough-SharedBridge-Status.txt"); // written by the first LateUpdate
        Assert.Contains("Unity frame: 1", status);
        Assert.Contains("Hand frames published to Unity: 1, last native sequence: 6", status);
        Assert.Contains("Contact anchors forwarded: 1", status);
        Assert.Matches("Native: framesPublished=2 framesRead=\\d+ anchorsFromMemory=\\d+ anchorsFromFile=0 .* readerActive=1", status);
    }

    [Fact]
    public void OnDestroyZeroesTheState()
    {
        File.WriteAllText("hand-frames.txt", Frame("1 9 1 1 1 1"));
        TrueThroughSharedBridge plugin = Run(1);
        // Header "1 9 1 1 1 1" puts 1 in the state's x after one frame, which OnDestroy must
        // clear.
        Assert.Equal(1, Shader.GetGlobalVector("_TTBridgeState").x);

        Host.Send(plugin, "OnDestroy");
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_TTBridgeState"));
    }
}
