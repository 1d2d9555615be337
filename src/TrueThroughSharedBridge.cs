/*
 * Relays tracking data between a native VR runtime and Unity shader globals, and keeps a status
 * file of what it did. Awake checks the native bridge version and seeds the global arrays. Only if
 * that succeeds does the ready flag let the update methods work. FixedUpdate and Update copy new
 * hand and head frames into shader globals. LateUpdate reads globals that other code writes
 * (contact anchors, scene lights, smart occlusion contacts), sends each to the native side once
 * per new stamp, and rewrites the status file every two seconds. Any failure goes through Disable,
 * which zeroes the state vector so shader readers see the bridge as inactive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

/*
 * Reads the hand/head frame directly from openvr_api.dll and republishes it
 * for the plugins that run in Unity: no TrueThrough-HandState.json, no file
 * I/O, no JSON parsing. The JSON files stay in place as fallback, so deleting
 * this plugin (or disabling it in the BepInEx config) restores the previous
 * behaviour untouched.
 */
[BepInPlugin("truethrough.sharedbridge", "True Through Shared Bridge", "0.1.1")]
public sealed class TrueThroughSharedBridge : BaseUnityPlugin
{
    const int BridgeVersion = 1;
    const int HeaderInts = 6;
    /// <summary>
    /// Floats per frame is 7 + 2 + 130 + 130 = 269. The first 7 are head position (3) and rotation
    /// quaternion (4). Then come the left hand's age and its 26 joints of 5 floats each (a valid
    /// flag plus four values), then the right hand's age and joints.
    /// </summary>
    const int FrameFloats = 7 + 2 + 5 * JointCount + 5 * JointCount;
    const int JointCount = 26;
    const int MaxLights = 8;
    /// <summary>
    /// Each light packs into 14 floats, so the buffer for 8 lights holds 112 floats.
    /// </summary>
    const int LightFloats = 4 * 3 + 2;

    static readonly int StateId = Shader.PropertyToID("_TTBridgeState");
    static readonly int TickId = Shader.PropertyToID("_TTBridgeTick");
    static readonly int HandsId = Shader.PropertyToID("_TTBridgeHands");
    static readonly int HeadPosId = Shader.PropertyToID("_TTBridgeHeadPos");
    static readonly int HeadRotId = Shader.PropertyToID("_TTBridgeHeadRot");
    static readonly int JointsId = Shader.PropertyToID("_TTBridgeJoints");
    static readonly int AnchorMetaId = Shader.PropertyToID("_TTBridgeAnchorMeta");
    static readonly int AnchorLeftId = Shader.PropertyToID("_TTBridgeAnchorL");
    static readonly int AnchorRightId = Shader.PropertyToID("_TTBridgeAnchorR");
    static readonly int LightsMetaId = Shader.PropertyToID("_TTBridgeLightsMeta");
    static readonly int AmbientId = Shader.PropertyToID("_TTBridgeAmbient");
    static readonly int LightCountId = Shader.PropertyToID("_TTBridgeLightCount");
    static readonly int LightsId = Shader.PropertyToID("_TTBridgeLights");

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_GetSharedBridgeVersion();

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_ReadHandFrame(int[] header, int headerCount, float[] data, int dataCount);

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_SetContactAnchors(uint sourceTick, int leftContact, float leftX, float leftY, float leftZ,
                                           int rightContact, float rightX, float rightY, float rightZ);

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_SetSceneLights(uint tick, int active, float ambientR, float ambientG, float ambientB,
                                        float[] lights, int lightCount);

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_GetSharedBridgeStats(int[] stats, int count);

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    static extern int TT_SetSmartOcclusionContacts(uint tick, int revision, float[] contacts, int count);

    // 64 contacts/flags, 3 origin values, and a quaternion.
    readonly List<Vector4> smartVectors = new List<Vector4>(64);
    /// <summary>
    /// This buffer holds 263 floats: 7 head values, then 64 vectors of 4 floats each starting at
    /// index 7.
    /// </summary>
    readonly float[] smartFloats = new float[64 * 4 + 7];
    /// <summary>
    /// The stamps start at -1 so that the first real stamp always counts as new.
    /// </summary>
    float lastSmartStamp = -1;
    /// <summary>
    /// This is cleared for the rest of the session when the native library lacks the smart
    /// occlusion entry point.
    /// </summary>
    bool smartAvailable = true;
    int smartForwarded, smartRejected, smartActiveContacts;

    readonly int[] header = new int[HeaderInts];
    readonly float[] frame = new float[FrameFloats];
    /// <summary>
    /// Slots 0 to 25 hold the left hand and slots 26 to 51 the right hand. A joint that is not
    /// valid is stored as (0,0,0,-1).
    /// </summary>
    readonly Vector4[] joints = new Vector4[JointCount * 2];
    readonly List<Vector4> lightVectors = new List<Vector4>(MaxLights * 4);
    readonly float[] lightFloats = new float[MaxLights * LightFloats];
    readonly int[] nativeStats = new int[8];

    int lastSequence = -1;
    float lastAnchorStamp = -1, lastLightsStamp = -1;
    ConfigEntry<bool> enabledConfig;
    bool ready;
    int framesPublished, anchorsForwarded, lightsForwarded, lightsRejected;
    float nextStatus;
    string statusFile;
    string disabledReason = "";

    void Awake()
    {
        enabledConfig = Config.Bind("General", "Enabled", true,
            "Relay hand frames, contact anchors and scene lights in memory. When false, everything uses the JSON files as before.");
        statusFile = System.IO.Path.Combine(Paths.GameRootPath, "TrueThrough-SharedBridge-Status.txt");

        if (!enabledConfig.Value) { Disable("disabled in BepInEx config"); return; }

        try
        {
            // A missing library or entry point throws here, and any exception disables the bridge
            // rather than crashing the plugin.
            int version = TT_GetSharedBridgeVersion();
            if (version != BridgeVersion) { Disable("native bridge version " + version + ", expected " + BridgeVersion); return; }
        }
        catch (Exception e) { Disable("native runtime has no shared bridge (" + e.GetType().Name + ")"); return; }

        // Unity keeps the length of a global vector array from its first set, so every array is
        // seeded at its full size before any real data arrives.
        Shader.SetGlobalVectorArray(JointsId, joints);
        Shader.SetGlobalVectorArray(LightsId, new Vector4[MaxLights * 4]);
        Shader.SetGlobalVectorArray("_TTSmartContacts", new Vector4[64]);
        Shader.SetGlobalVector(StateId, Vector4.zero);
        ready = true;
        Logger.LogInfo("True Through Shared Bridge 0.1.1 ready (native bridge v" + BridgeVersion + ").");
    }

    /// <summary>
    /// Once ready is false no update method does any work, so the bridge stays off until the plugin
    /// is loaded again. The status file is written at once so the reason is visible.
    /// </summary>
    void Disable(string reason)
    {
        disabledReason = reason;
        ready = false;
        Shader.SetGlobalVector(StateId, Vector4.zero);
        Logger.LogInfo("Shared bridge inactive: " + reason + ". Plugins keep using the JSON files.");
        WriteStatus();
    }

    /*
     * Two update points, on purpose: the hand frame is read in both FixedUpdate
     * and Update. It is only republished when the native sequence has advanced.
     */
    void FixedUpdate()
    {
        if (ready) PublishHandFrame();
    }

    void Update()
    {
        if (ready) PublishHandFrame();
    }

    void LateUpdate()
    {
        if (!ready) return;
        ForwardContactAnchors();
        ForwardSceneLights();
        ForwardSmartOcclusion();
        // nextStatus starts at 0, so the first LateUpdate writes the status file, and later writes
        // follow every 2 seconds of real time.
        if (Time.realtimeSinceStartup >= nextStatus) { nextStatus = Time.realtimeSinceStartup + 2; WriteStatus(); }
    }

    /// <summary>
    /// A negative result means the native layout disagrees with the sizes passed in, so the bridge
    /// is disabled. A result of 0, or a header whose first value is not 1, means no frame is
    /// available, and the globals from the last frame stay as they are.
    /// </summary>
    void PublishHandFrame()
    {
        int result;
        try { result = TT_ReadHandFrame(header, HeaderInts, frame, FrameFloats); }
        catch (Exception e) { Disable("TT_ReadHandFrame failed: " + e.Message); return; }
        if (result < 0) { Disable("hand frame layout mismatch"); return; }
        if (result == 0 || header[0] != 1) return;
        if (header[1] == lastSequence) return; // nothing new since the last run
        lastSequence = header[1];

        uint tick = (uint)header[2];
        int f = 7;
        float leftAge = frame[f]; f++;
        for (int i = 0; i < JointCount; i++, f += 5)
            joints[i] = frame[f] > 0.5f ? new Vector4(frame[f + 1], frame[f + 2], frame[f + 3], frame[f + 4]) : new Vector4(0, 0, 0, -1);
        float rightAge = frame[f]; f++;
        for (int i = 0; i < JointCount; i++, f += 5)
            joints[JointCount + i] = frame[f] > 0.5f ? new Vector4(frame[f + 1], frame[f + 2], frame[f + 3], frame[f + 4]) : new Vector4(0, 0, 0, -1);

        Shader.SetGlobalVectorArray(JointsId, joints);
        Shader.SetGlobalVector(HandsId, new Vector4(header[4], header[5], leftAge, rightAge));
        Shader.SetGlobalVector(HeadPosId, new Vector4(frame[0], frame[1], frame[2], 0));
        Shader.SetGlobalVector(HeadRotId, new Vector4(frame[3], frame[4], frame[5], frame[6]));
        // Floats hold whole numbers exactly only up to 2^24, so the tick is split into high and
        // low 16 bits. For example, tick 70000 becomes (1, 4464).
        Shader.SetGlobalVector(TickId, new Vector4(tick >> 16, tick & 0xFFFF, 0, 0));
        // x = 1 marks the bridge as active. The sequence is masked to 24 bits for the same float
        // precision reason.
        Shader.SetGlobalVector(StateId, new Vector4(1, Time.frameCount, header[1] & 0xFFFFFF, header[3]));
        framesPublished++;
    }

    /// <summary>
    /// This rebuilds a tick from the z (high) and w (low) halves of a meta vector. For example, (z
    /// = 1, w = 4464) gives 70000.
    /// </summary>
    static uint Tick(Vector4 meta) { return (uint)((Mathf.RoundToInt(meta.z) << 16) | (Mathf.RoundToInt(meta.w) & 0xFFFF)); }

    void ForwardContactAnchors()
    {
        Vector4 meta = Shader.GetGlobalVector(AnchorMetaId);
        // The channel is forwarded only when meta.x rounds to 1 and the stamp in meta.y differs
        // from the last one sent.
        if (Mathf.RoundToInt(meta.x) != 1 || meta.y == lastAnchorStamp) return;
        lastAnchorStamp = meta.y;
        Vector4 left = Shader.GetGlobalVector(AnchorLeftId), right = Shader.GetGlobalVector(AnchorRightId);
        // A hand's contact flag comes from w > 0.5. The counter only rises when the native call
        // returns 1.
        if (TT_SetContactAnchors(Tick(meta), left.w > 0.5f ? 1 : 0, left.x, left.y, left.z, right.w > 0.5f ? 1 : 0, right.x, right.y, right.z) == 1)
            anchorsForwarded++;
    }


    void ForwardSmartOcclusion()
    {
        if (!smartAvailable) return;
        Vector4 meta = Shader.GetGlobalVector("_TTSmartMeta");
        // Besides needing a new stamp, the stamp must be within 3 Unity frames of the current
        // frame. Data left behind by a writer that has stopped is therefore never sent.
        if (meta.x != 1 || meta.y == lastSmartStamp || Time.frameCount - meta.y > 3) return;
        lastSmartStamp = meta.y;
        smartVectors.Clear();
        Shader.GetGlobalVectorArray("_TTSmartContacts", smartVectors);
        // Only a full array of 64 vectors is accepted. Anything else skips this stamp.
        if (smartVectors.Count != 64) return;
        Vector4 head = Shader.GetGlobalVector("_TTSmartHeadPos"), rot = Shader.GetGlobalVector("_TTSmartHeadRot");
        Vector4 revision = Shader.GetGlobalVector("_TTSmartRevision");
        smartFloats[0]=head.x; smartFloats[1]=head.y; smartFloats[2]=head.z;
        smartFloats[3]=rot.x; smartFloats[4]=rot.y; smartFloats[5]=rot.z; smartFloats[6]=rot.w;
        smartActiveContacts = 0;
        for (int i=0;i<64;i++)
        {
            // When revision.y is not above 0.5, all 64 vectors are sent as zeros.
            Vector4 value = revision.y > 0.5f ? smartVectors[i] : Vector4.zero;
            // Only even-numbered entries with a positive w count as active contacts in the status
            // report.
            if (i % 2 == 0 && value.w > 0) smartActiveContacts++;
            // Vector i goes to offset 7 + 4i. For example, i = 1 fills indices 11 to 14.
            int o=7+i*4; smartFloats[o]=value.x; smartFloats[o+1]=value.y; smartFloats[o+2]=value.z; smartFloats[o+3]=value.w;
        }
        try
        {
            if (TT_SetSmartOcclusionContacts(Tick(meta), Mathf.RoundToInt(revision.x), smartFloats, smartFloats.Length) == 1)
                smartForwarded++; else smartRejected++;
        }
        catch (EntryPointNotFoundException)
        {
            // Only a missing entry point turns this channel off. Hands, anchors and lights keep
            // running.
            smartAvailable = false;
            Logger.LogInfo("Smart occlusion unavailable in this renderer; existing bridge channels remain active.");
        }
    }

    void ForwardSceneLights()
    {
        Vector4 meta = Shader.GetGlobalVector(LightsMetaId);
        if (Mathf.RoundToInt(meta.x) != 1 || meta.y == lastLightsStamp) return;
        lastLightsStamp = meta.y;
        Vector4 ambient = Shader.GetGlobalVector(AmbientId);
        // The declared count is clamped to between 0 and MaxLights.
        int count = Mathf.Clamp(Mathf.RoundToInt(Shader.GetGlobalVector(LightCountId).x), 0, MaxLights);
        lightVectors.Clear();
        Shader.GetGlobalVectorArray(LightsId, lightVectors);
        // The count shrinks to the number of whole lights actually present. For example, a
        // declared 5 with only 18 vectors gives 4.
        if (lightVectors.Count < count * 4) count = lightVectors.Count / 4;

        /*
         * Four vectors per light are packed into LightFloats floats: all of the
         * first, xyz of the second and third, then the w of the second and
         * third, then x and y of the fourth.
         */
        for (int i = 0; i < count; i++)
        {
            Vector4 p = lightVectors[i * 4], v = lightVectors[i * 4 + 1], d = lightVectors[i * 4 + 2], q = lightVectors[i * 4 + 3];
            // Light i starts at i * 14. For example, light 2 fills indices 28 to 41.
            int o = i * LightFloats;
            lightFloats[o] = p.x; lightFloats[o + 1] = p.y; lightFloats[o + 2] = p.z;
            lightFloats[o + 3] = p.w;
            lightFloats[o + 4] = v.x; lightFloats[o + 5] = v.y; lightFloats[o + 6] = v.z;
            lightFloats[o + 7] = d.x; lightFloats[o + 8] = d.y; lightFloats[o + 9] = d.z;
            lightFloats[o + 10] = v.w; lightFloats[o + 11] = d.w;
            lightFloats[o + 12] = q.x; lightFloats[o + 13] = q.y;
        }
        // Ambient w above 0.5 sets the active flag. The native side receives count, which says how
        // many of the packed lights are in use.
        if (TT_SetSceneLights(Tick(meta), ambient.w > 0.5f ? 1 : 0, ambient.x, ambient.y, ambient.z, lightFloats, count) == 1)
            lightsForwarded++;
        else lightsRejected++;
    }

    /// <summary>
    /// Native statistics are added only while the bridge is ready, and only when the call fills all
    /// 8 values.
    /// </summary>
    void WriteStatus()
    {
        StringBuilder s = new StringBuilder();
        s.AppendLine("True Through Shared Bridge 0.1.1");
        s.AppendLine("UTC: " + DateTime.UtcNow.ToString("o"));
        s.AppendLine("Active: " + (ready ? "yes" : "no" + (disabledReason.Length > 0 ? " (" + disabledReason + ")" : "")));
        s.AppendLine("Unity frame: " + Time.frameCount);
        s.AppendLine("Hand frames published to Unity: " + framesPublished + ", last native sequence: " + lastSequence);
        s.AppendLine("Contact anchors forwarded: " + anchorsForwarded);
        s.AppendLine("Smart occlusion: available=" + smartAvailable + ", active contacts=" + smartActiveContacts + ", forwarded=" + smartForwarded + ", rejected=" + smartRejected);
        s.AppendLine("Scene light packets forwarded: " + lightsForwarded + ", rejected: " + lightsRejected);
        if (ready)
        {
            try
            {
                if (TT_GetSharedBridgeStats(nativeStats, nativeStats.Length) == nativeStats.Length)
                    s.AppendLine("Native: framesPublished=" + nativeStats[0] + " framesRead=" + nativeStats[1]
                                 + " anchorsFromMemory=" + nativeStats[2] + " anchorsFromFile=" + nativeStats[3]
                                 + " lightsFromMemory=" + nativeStats[4] + " lightsFromFile=" + nativeStats[5]
                                 + " lightsRejected=" + nativeStats[6] + " readerActive=" + nativeStats[7]);
            }
            catch (Exception e) { s.AppendLine("Native stats unavailable: " + e.Message); }
        }
        // The file is written as UTF-8 without a byte order mark. IO and access errors are ignored
        // so that a locked file never stops the relay.
        try { System.IO.File.WriteAllText(statusFile, s.ToString(), new UTF8Encoding(false)); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void OnDestroy()
    {
        // Zeroing the state on teardown keeps shaders from treating the last published frame as
        // live.
        Shader.SetGlobalVector(StateId, Vector4.zero);
        ready = false;
    }
}
