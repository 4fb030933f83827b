/*
 * Drives the mod through a Host harness: each test sets up the preferences file, loads the mod,
 * feeds gaze as hand-built OSC packets over loopback UDP, advances frames, then reads results from
 * shader globals, render-feature radii, the menu's shown text and the captured console log. Start,
 * Send, Follow, Vrc and Refresh form the shared path from input to frame. Timing matters: after
 * each send the thread sleeps so the receiver has the sample before the next frame, and Refresh
 * waits out the status interval. Tests that change static settings, such as the requested
 * peripheral rate or the shorten step, set them back before returning.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Graphics2.VRS;
using Il2CppSLZ.Marrow.SaveData;
using OscCore;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// Loads the mod as the example does, with gaze sent as OSC over UDP. The mod's state is static
// and its ports are fixed, so the tests share one class and run one at a time.
public sealed class FrameFoveationTests {
    /// <summary>
    /// The constructor deletes this file, so each test starts from defaults unless it writes its
    /// own section before loading.
    /// </summary>
    private const string Prefs = "UserData/MelonPreferences.cfg";
    private const string SteamAddress = "/tracking/eye/CenterVecFull";
    /// <summary>
    /// xUnit builds a new instance per test, so log assertions see only what was written during
    /// that test.
    /// </summary>
    private readonly StringWriter log = new();

    public FrameFoveationTests() {
        Directory.CreateDirectory("UserData");
        // File.Delete does not throw when the file is absent, so a first run needs no check.
        File.Delete(Prefs);
        Console.SetOut(log);
        // Bound before each load, so the mod's first update picks it up and clears old samples.
        OscServer.GetOrCreate(9000);
    }

    /// <summary>
    /// An existing preferences file is left as it is unless vrc is false, which overwrites it. One
    /// frame runs after Load so the mod's first update has happened before any test input.
    /// </summary>
    private static Host Start(bool vrc = true, bool nvidia = false, bool multipass = false) {
        if (!vrc) File.WriteAllText(Prefs, "[FrameFoveation]\nUseVRCFaceTracking = false\n");
        var host = new Host(nvidia, multipass);
        host.Load();
        host.Frames(1);
        return host;
    }

    /// <summary>
    /// Builds one OSC message by hand. For SteamAddress, 27 ASCII characters plus padding make 28
    /// bytes, and the tag ",fff" makes 8, followed by 12 bytes of big-endian floats.
    /// </summary>
    private static void Send(int port, string address, params float[] values) {
        var packet = new List<byte>();
        void Text(string text) {
            packet.AddRange(Encoding.ASCII.GetBytes(text));
            // The do-while always adds at least one NUL, so a string whose length is already a
            // multiple of four still gets its terminator.
            do packet.Add(0); while (packet.Count % 4 != 0);
        }
        Text(address);
        Text("," + new string('f', values.Length));
        foreach (float value in values) {
            var bytes = new byte[4];
            BinaryPrimitives.WriteSingleBigEndian(bytes, value);
            packet.AddRange(bytes);
        }
        using var udp = new UdpClient();
        // A new client is opened and disposed for each packet, so nothing is held between sends.
        udp.Send([.. packet], packet.Count, "127.0.0.1", port);
    }

    // Frames with a Steam Link sample before each; the default spans a status refresh.
    private static void Follow(Host host, float x, float y, float z, int frames = 30) {
        // The 3 ms pause gives the receiving server time to take the packet before the frame that
        // should use it.
        for (int i = 0; i < frames; i++) {
            Send(9015, SteamAddress, x, y, z);
            Thread.Sleep(3);
            host.Frames(1);
        }
    }

    /// <summary>
    /// Each axis goes in its own one-float message; the 30 ms pause lets all three arrive before
    /// the caller's next frame.
    /// </summary>
    private static void Vrc(float left, float y, float right) {
        Send(9000, "/avatar/parameters/v2/EyeLeftX", left);
        Send(9000, "/avatar/parameters/v2/EyeY", y);
        Send(9000, "/avatar/parameters/v2/EyeRightX", right);
        Thread.Sleep(30);
    }

    // Waits out the 250 ms status cadence, then runs one frame.
    private static void Refresh(Host host) {
        Thread.Sleep(260);
        host.Frames(1);
    }

    private static string[] Lines() {
        // Single() throws unless the root has exactly one page and that page exactly one subpage,
        // so the result is the top page's lines followed by its subpage's.
        var page = Page.Root!.Pages.Single();
        return [.. page.Elements.Concat(page.Pages.Single().Elements).Select(e => e.Shown)];
    }

    // Selects an element; a negative count steps a slider down.
    private static void Press(string name, int times = 1) {
        // A name that matches nothing fails here with a null reference; the negative path only
        // works on integer sliders.
        var element = Host.Find(name)!;
        for (int i = 0; i < Math.Abs(times); i++)
            if (times < 0) ((IntElement)element).Step(-1);
            else element.Select();
    }

    private static void AssertCenters(float lx, float ly, float rx, float ry) {
        // Rounding to three decimals makes the comparison exact, in the order left x, left y,
        // right x, right y.
        var centers = Shader.GetGlobalVector(VRSRenderFeature.EyeCenterProp);
        Assert.Equal(new[] { lx, ly, rx, ry }, new[] {
            MathF.Round(centers.x, 3), MathF.Round(centers.y, 3),
            MathF.Round(centers.z, 3), MathF.Round(centers.w, 3) });
    }

    /// <summary>
    /// Captures what read returns while a camera is rendering, so tests can see values the mod puts
    /// in place only for that call. If several cameras render, the last one's value wins; if none
    /// does, the default is returned.
    /// </summary>
    private static VRSRadii DuringCamera(Host host, Func<VRSRadii> read) {
        VRSRadii seen = default;
        Il2CppSystem.Action<ScriptableRenderContext, Camera> watch =
            (Action<ScriptableRenderContext, Camera>)((_, _) => seen = read());
        RenderPipelineManager.beginCameraRendering += watch;
        host.Frames(1);
        // Unsubscribing keeps later frames from overwriting the captured value.
        RenderPipelineManager.beginCameraRendering -= watch;
        return seen;
    }

    [Fact]
    public void LoadClampsTheSavedWindowHooksRenderingAndWaitsOnVrcPort() {
        // A saved 90 is shown as 70 after loading.
        File.WriteAllText(Prefs, "[FrameFoveation]\nSharpWindowPercent = 90\n");
        using var host = Start();
        Refresh(host);
        Assert.Contains("Waiting for VRCFaceTracking gaze on EyeTracking port 9000.", log.ToString());
        Assert.Contains("Sharp window size (%): 70", Lines());
        Assert.Contains("Renderer: waiting for RDM mask and reconstruction", Lines());
    }

    [Fact]
    public void SteamLinkGazeArrivesOnPort9015() {
        using var host = Start(vrc: false);
        Follow(host, 0.3f, 0.1f, 1);
        Assert.Contains("Waiting for Steam Link gaze on port 9015.", log.ToString());
        Assert.Contains("Steam: 0.30, 0.10, 1.00", Lines());
    }

    [Fact]
    public void SteamLinkIgnoresOtherCountsAndGoesStaleAtTheEyePlane() {
        using var host = Start(vrc: false);
        Follow(host, 0.3f, 0.1f, 1, frames: 3);
        // Four floats at the same address; the centres checked next match the three-float sample,
        // so this message changes nothing.
        Send(9015, SteamAddress, 0.9f, 0.9f, 0.9f, 0.9f);
        Thread.Sleep(20);
        host.Frames(1);
        AssertCenters(0.639f, 0.542f, 0.612f, 0.542f);
        // The next refresh comes 60 ms after this sample, well within its 200 ms lifetime.
        Refresh(host);
        Thread.Sleep(200);
        // A z of 0.001 puts the gaze point at the eye plane; the status still reads stale although
        // this sample is only 60 ms old, so such a sample does not count as fresh gaze. OnUpdate
        // runs the status refresh without rendering a frame.
        Send(9015, SteamAddress, 0.3f, 0.1f, 0.001f);
        Thread.Sleep(60);
        host.Mod.OnUpdate();
        Assert.Contains("Steam Link: stale", Lines());
    }

    [Fact]
    public void VrcFaceTrackingGazeArrivesOnTheSharedServer() {
        using var host = Start();
        Vrc(0.2f, -0.1f, 0.1f);
        host.Frames(1);
        // Left x 0.2 and right x 0.1 give different x centres, and each eye's y is checked
        // separately.
        AssertCenters(0.586f, 0.457f, 0.542f, 0.458f);
    }

    [Fact]
    public void VrcGazeNeedsAllThreeAxesWithinRange() {
        using var host = Start();
        // A right x of 1.5 is out of range and NaN follows it, so the status must still be waiting
        // after the refresh.
        Vrc(0.2f, -0.1f, 1.5f);
        Send(9000, "/avatar/parameters/v2/EyeRightX", float.NaN);
        Refresh(host);
        Assert.Contains("VRCFT: waiting on 9000", Lines());
        Send(9000, "/avatar/parameters/v2/EyeRightX", 0.1f);
        Thread.Sleep(20);
        Refresh(host);
        Assert.Contains("VRCFT: Lx 0.20  Rx 0.10  Y -0.10", Lines());
    }

    [Fact]
    public void RdmEyeCentersFollowTheProjectedGaze() {
        using var host = Start(vrc: false);
        Follow(host, 0.3f, 0.1f, 1);
        AssertCenters(0.639f, 0.542f, 0.612f, 0.542f);
        Assert.Contains("Renderer: gaze applied to RDM", Lines());
    }

    [Fact]
    public void MultiPassTakesThePassOwnEye() {
        // Each eye's own axis: the last pass is the right eye's.
        using var host = Start(multipass: true);
        Vrc(0.2f, -0.1f, 0.1f);
        host.Frames(1);
        // A right x of 0.1 gives 0.542, the same as the right-eye entry in the single-pass test,
        // and it fills both halves.
        AssertCenters(0.542f, 0.458f, 0.542f, 0.458f);
    }

    [Fact]
    public void ProjectionClampsToTheViewAndRejectsGazeBehindTheEyes() {
        using var host = Start(vrc: false);
        // An x of 5 projects past the view edge, so the x centres clamp to 1 while y keeps its
        // projected value.
        Follow(host, 5, 0.1f, 1, frames: 3);
        AssertCenters(1, 0.542f, 1, 0.542f);
        // The head turned around: the gaze point is now behind both eyes.
        host.Camera.transform.localToWorldMatrix =
            new(new(-1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, -1, 0), new(0, 0, 0, 1));
        Follow(host, 0.3f, 0.1f, 1, frames: 3);
        // With the gaze rejected, the centres fall back to 0.5 in both eyes.
        AssertCenters(0.5f, 0.5f, 0.5f, 0.5f);
    }

    /// <summary>
    /// Runs a callback inside the pass, before the base work, so a test can inject events or delays
    /// in the middle of rendering.
    /// </summary>
    private sealed class NestedWork(Action before) : VRSSetGlobalsPass {
        public override void Execute(ScriptableRenderContext context) {
            before();
            base.Execute(context);
        }
    }

    [Fact]
    public void CentersAreSubstitutedOnlyForTheGazeCameraWhileFresh() {
        using var host = Start(vrc: false);
        var other = new Camera();
        // Raising another camera's begin-render from inside the pass leaves the 0.5 defaults in
        // the globals, not the gaze centres.
        host.Feature.setGlobalsPass = new NestedWork(
            () => RenderPipelineManager.beginCameraRendering!.Invoke(default, other));
        Follow(host, 0.3f, 0.1f, 1, frames: 3);
        AssertCenters(0.5f, 0.5f, 0.5f, 0.5f);
        // Each pass now stalls for 120 ms before its work, and the centres read afterwards are
        // again the defaults.
        host.Feature.setGlobalsPass = new NestedWork(() => Thread.Sleep(120));
        Follow(host, 0.3f, 0.1f, 1, frames: 2);
        AssertCenters(0.5f, 0.5f, 0.5f, 0.5f);
        UnityEngine.Object.Destroy(other);
    }

    /// <summary>
    /// Quality is pressed from its start position and shorten stepped up; the inner radius stays at
    /// 0.16 in every case.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0.36f)] // the game's own 0.2 transition
    [InlineData(1, 0, 0.28f)] // Balanced
    [InlineData(2, 2, 0.19f)] // Performance, half of it
    [InlineData(2, 4, 0.161f)] // all of it: the 0.001 minimum
    public void SharpWindowSetsRdmRadiiForTheCallOnly(int quality, int shorten, float outer) {
        using var host = Start();
        Press("Peripheral quality", quality);
        Press("Shorten", shorten);
        host.Frames(1);
        Assert.Equal(0.16f, host.Feature.fakeMaskPass.radii.RDMInnerRadius, 3);
        Assert.Equal(outer, host.Feature.fakeMaskPass.radii.RDMOuterRadius, 3);
        // The override's stored radii stay the game's after the frame, so the mod's values are in
        // force only during the render call.
        Assert.Equal(Host.GameRadii, host.Override.radii);
        // Without a per-camera override the game takes the feature's own radii.
        VRSRenderFeature.PerCameraOverride!.Cameras.Clear();
        host.Frames(1);
        Assert.Equal(outer, host.Feature.fakeMaskPass.radii.RDMOuterRadius, 3);
        Assert.Equal(Host.GameRadii, host.Feature.radii);
        // Pressing (3 - quality) % 3 more times cycles back to the start; for quality 1 that is
        // two presses, three in all.
        Press("Peripheral quality", (3 - quality) % 3);
        Press("Shorten", -shorten);
    }

    [Fact]
    public void HardwareTileMapFollowsGazeAndIsDroppedWhenGazeStops() {
        using var host = Start(vrc: false, nvidia: true);
        Press("Rendering method");
        // Looks up an eye's tile map at row y, column x, then maps the stored index through the
        // resource's table to a shading rate.
        Vector2Int Rate(int eye, int x, int y) => host.Resource.LUTTable[host.Map(eye)[y * Host.Tiles + x]];
        // Gaze far right centres the left eye's window near tile (54, 32).
        Follow(host, 0.8f, 0, 1);
        // Full rate at the gaze tile, coarse 2x2 in the opposite corner of the other eye.
        Assert.Equal(new(1, 1), Rate(0, 54, 32));
        Assert.Equal(new(2, 2), Rate(1, 0, 0));
        Assert.Contains("On: following your eyes", Lines());
        Assert.StartsWith("Tile map: 2x2", Lines()[^2]);
        Press("Peripheral quality", 2);
        Follow(host, 0.8f, 0, 1, frames: 2);
        Assert.Equal(new(4, 4), Rate(1, 0, 0));
        // No samples are sent during this wait, so the next frame runs without fresh gaze.
        Refresh(host);
        // The tile at the old gaze point is no longer full rate once gaze has stopped.
        Assert.Equal(new(2, 2), Rate(0, 54, 32));
        Assert.Equal("Tiles: no recent tile centers", PeripheralMap.HardwareCenters(Environment.TickCount64));
        // One more press completes the cycle of three quality options from the two pressed above.
        Press("Peripheral quality");
    }

    [Fact]
    public void HardwareVrsUnavailableWithoutASupportingFeature() {
        // The feature is told it lacks VRS before loading; the using block disposes the host right
        // after Load.
        var host = new Host(nvidia: true) { Feature = { SupportsVRS = false } };
        using (host) host.Load();
        Assert.Contains("Hardware VRS unavailable", log.ToString());
    }

    [Fact]
    public void TileMapTakesRatesFromTheTableWithinItsLimit() {
        using var host = Start(nvidia: true);
        // Set directly on the static; the last line of the test puts the preset back.
        PeripheralMap.Requested = PeripheralRate.Performance;
        var centers = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
        Vector2Int Rate(int x) => host.Resource.LUTTable[host.Map(0)[32 * Host.Tiles + x]];
        PeripheralMap.Prepare(host.Resource, centers, 0);
        // Tile 42 lies 0.164 from the centre: just outside the 0.16 window, in the ring to 0.22
        // until shortening removes it.
        Assert.Equal(new Vector2Int[] { new(1, 1), new(2, 2), new(4, 4) }, new[] { Rate(32), Rate(42), Rate(0) });
        Assert.StartsWith("Tile map: 4x4", PeripheralMap.Status);
        // Passing 100 instead of 0 removes the ring, so tile 42 drops to the coarsest rate.
        PeripheralMap.Prepare(host.Resource, centers, 100);
        Assert.Equal(new(4, 4), Rate(42));
        // Lowering maxShadingRate to 3 caps the corner tile at 2x2 instead of 4x4.
        host.Resource.maxShadingRate = 3;
        PeripheralMap.Prepare(host.Resource, centers, 0);
        Assert.Equal(new(2, 2), Rate(0));
        Assert.StartsWith("Tile map: 2x2", PeripheralMap.Status);
        Assert.StartsWith("Tiles L 0.50,0.50", PeripheralMap.HardwareCenters(Environment.TickCount64));
        // Invalidating the resource's view clears the recorded centres, as the next status shows.
        PeripheralMap.Invalidate(host.Resource.SRRViewPtr);
        Assert.Equal("Tiles: no recent tile centers", PeripheralMap.HardwareCenters(Environment.TickCount64));
        PeripheralMap.Requested = PeripheralRate.Preset;
    }

    [Fact]
    public void ShorteningNarrowsVrsFeaturesForTheCameraOnly() {
        using var host = Start();
        host.Feature.SupportsVRS = true;
        // The outer major radius of 0.1 lies inside the inner ellipse, and the check below shows
        // shortening leaves it as it is.
        var inverted = new VRSRenderFeature {
            SupportsVRS = true, radii = Host.GameRadii with { VRSOuterElipseMajorRadius = 0.1f },
        };
        Press("Shorten");
        var seen = DuringCamera(host, () => host.Feature.radii);
        // 25% off the 0.25..0.45 and 0.2..0.35 transitions.
        Assert.Equal(0.4f, seen.VRSOuterElipseMajorRadius, 3);
        Assert.Equal(0.3125f, seen.VRSOuterElipseMinorRadius, 3);
        Assert.Equal(0.1f, DuringCamera(host, () => inverted.radii).VRSOuterElipseMajorRadius);
        // Outside the camera callback the feature holds the game's radii again.
        Assert.Equal(Host.GameRadii, host.Feature.radii);
        Press("Shorten", -1);
        UnityEngine.Object.Destroy(inverted);
    }

    [Fact]
    public void MenuTogglesAndSavedSettingsSurviveARestart() {
        using (var host = Start()) {
            // The menu shows twelve lines across the page and its subpage.
            Assert.Equal(12, Lines().Length);
            Press("Enable");
            Refresh(host);
            Assert.Equal("Off", Lines()[0]);
            Press("Enable");
            // These presses are saved, so the restarted host shows a window of 34 and listens on
            // port 9015.
            Press("Sharp window");
            Press("Use VRCFaceTracking");
        }
        using var restarted = Start();
        Assert.Contains("Sharp window size (%): 34", Lines());
        Assert.Contains("Waiting for Steam Link gaze on port 9015.", log.ToString());
    }

    [Fact]
    public void RenderingMethodStaysOnRdmOffNvidia() {
        using var host = Start();
        // On a host without the hardware path, pressing this leaves the game on the radial density
        // mask.
        Press("Rendering method");
        Assert.Equal(FoveatedRenderingMode.RadialDensityMask,
            GraphicsManager.graphicsSettings!.FoveatedRenderingModeSetting);
    }

    [Fact]
    public void StatusLogsChangesAndTheFirstInputOnce() {
        using var host = Start(vrc: false);
        Follow(host, 0.3f, 0.1f, 1);
        Assert.Contains("On: following your eyes", Lines());
        Assert.Contains("Shader L 0.64,0.54  R 0.61,0.54", Lines());
        // Thirty samples arrive, but the first-input message is logged exactly once.
        Assert.Single(Regex.Matches(log.ToString(), "Received Steam Link gaze on port 9015"));
        // The leading bracket shows these status lines are written to the log with a prefix.
        Assert.Contains("] Renderer: gaze applied to RDM", log.ToString());
        Assert.Contains("] Peripheral shading: radial density mask", log.ToString());
    }

    [Fact]
    public void GamePresetChangesSetTheWindowAfterTheFirstRead() {
        // Built without Start, so the preset can be set before the mod's first frame reads it.
        using var host = new Host();
        host.Load();
        var settings = GraphicsManager.graphicsSettings!;
        settings.FoveatedPresetSetting = FoveatedPresets.Static;
        host.Frames(1);
        Assert.Contains("Sharp window size (%): 32", Lines());
        Assert.True(settings.EnableFoveatedRenderingMenu);
        // A later preset change also moves the window, and the new value is written to the
        // preferences file.
        settings.FoveatedPresetSetting = FoveatedPresets.Off;
        Refresh(host);
        Assert.Contains("Sharp window size (%): 20", Lines());
        Assert.Contains("SharpWindowPercent = 20", File.ReadAllText(Prefs));
    }

    [Fact]
    public void SceneLoadResetsRenderStateAndRefreshesFeatures() {
        using var host = Start();
        Vrc(0.2f, -0.1f, 0.1f);
        host.Frames(1);
        Refresh(host);
        Assert.Equal("On: following your eyes", Lines()[0]);
        Press("Shorten");
        var added = new VRSRenderFeature { SupportsVRS = true, radii = Host.GameRadii };
        // Scene initialisation resets render state; the status refresh needs the 260 ms wait
        // before OnUpdate.
        host.Mod.OnSceneWasInitialized(1, "Scene");
        Thread.Sleep(260);
        host.Mod.OnUpdate();
        Assert.Equal("Waiting for radial density mask", Lines()[0]);
        // The feature created after load gets the shortened radius during the camera call, the
        // same 0.4 as in the earlier test.
        Assert.Equal(0.4f, DuringCamera(host, () => added.radii).VRSOuterElipseMajorRadius, 3);
        Press("Shorten", -1);
        UnityEngine.Object.Destroy(added);
    }

    [Fact]
    public void UnloadUndoesWhatTheModSetUp() {
        using var host = Start(vrc: false);
        Press("Show / hide");
        Assert.True(GraphicsManager.Visualizing);
        // Unloading turns the visualiser off, removes the menu pages and frees the OSC address so
        // a probe can claim it.
        host.Mod.OnDeinitializeMelon();
        Assert.False(GraphicsManager.Visualizing);
        Assert.Empty(Page.Root!.Pages);
        Action<OscMessageValues> probe = _ => { };
        Assert.True(OscServer.GetOrCreate(9015).TryAddMethod(SteamAddress, probe));
        OscServer.GetOrCreate(9015).RemoveMethod(SteamAddress, probe);
        host.Frames(1);
        // After unload, a frame leaves the mask pass with the game's own radii.
        Assert.Equal(Host.GameRadii, host.Feature.fakeMaskPass.radii);
    }
}
