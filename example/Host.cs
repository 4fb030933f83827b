using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Graphics2.VRS;
using Il2CppSLZ.Marrow.SaveData;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// Does MelonLoader's and BONELAB's part, through the stand-ins in stubs/: sets the game up, loads
// the mod, renders the headset camera and lets BoneMenu's elements be selected.
public sealed class Host : IDisposable {
    // 1024 pixels an eye in tiles of 16.
    public const int Tiles = 64;
    public static readonly VRSRadii GameRadii = new() {
        RDMInnerRadius = 0.3f, RDMOuterRadius = 0.5f,
        VRSInnerElipseMajorRadius = 0.25f, VRSInnerElipseMinorRadius = 0.2f,
        VRSOuterElipseMajorRadius = 0.45f, VRSOuterElipseMinorRadius = 0.35f,
    };
    public readonly FrameFoveation Mod = new();
    public readonly VRSRenderFeature Feature = new() { radii = GameRadii };
    public readonly CameraVRSOverride Override = new() { radii = GameRadii };
    public readonly Camera Camera = new() { stereoEnabled = true };
    public readonly ScriptableRenderer Renderer = new();
    public readonly ShadingRateResource Resource = new() {
        SRRViewPtr = 0x5a0, shadingRateTexture = new RenderTexture(Tiles, Tiles, 2),
    };
    public readonly XRPass[] Passes;
    private readonly Harmony harmony = new("FrameFoveation");

    public Host(bool nvidia = false, bool multipass = false) {
        SystemInfo.graphicsDeviceVendorID = nvidia ? 0x10de : 0x1002;
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
        GraphicsManager.graphicsSettings = new GraphicsData();
        Feature.SupportsVRS = nvidia;
        Feature.initPass.SRR = Feature.enableAfterBlitPass.SRR = Resource;
        VRSRenderFeature.PerCameraOverride = new();
        VRSRenderFeature.PerCameraOverride.Cameras[Camera] = Override;
        Renderer.rendererFeatures.Add(Feature);
        Matrix4x4[] views = [View(-0.032f), View(0.032f)];
        Passes = multipass ? [Pass(views[..1], 0), Pass(views[1..], 1)] : [Pass(views, 0)];
    }

    // World to eye for an eye beside the head, looking down -z as Unity's view space does.
    private static Matrix4x4 View(float eye) =>
        new(new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, -1, 0), new(-eye, 0, 0, 1));

    private static XRPass Pass(Matrix4x4[] views, int id) {
        // A symmetric projection of 100 degrees, near 0.01 and far 1000.
        float f = 1 / MathF.Tan(50 * MathF.PI / 180), near = 0.01f, far = 1000;
        var projection = new Matrix4x4(new(f, 0, 0, 0), new(0, f, 0, 0),
            new(0, 0, -(far + near) / (far - near), -1), new(0, 0, -2 * far * near / (far - near), 0));
        return new XRPass {
            enabled = true, xrSdkEnabled = true, multipassId = id, views = views,
            projections = [.. views.Select(_ => projection)],
        };
    }

    public void Load() {
        harmony.PatchAll(typeof(FrameFoveation).Assembly);
        Mod.OnInitializeMelon();
        Page.Root = new Page("BoneMenu", Color.white);
        Mod.OnSceneWasInitialized(0, "Hub");
    }

    // Each frame updates the mod, then renders the headset camera, about 11 ms apart.
    public void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Mod.OnUpdate();
            UniversalRenderPipeline.RenderCamera(Renderer, Camera, Passes);
            Thread.Sleep(11);
        }
    }

    // The first element on any page whose name starts with the given text.
    public static Element? Find(string name, Page? page = null) {
        page ??= Page.Root;
        return page?.Elements.FirstOrDefault(e => e.ElementName.StartsWith(name))
               ?? page?.Pages.Select(p => Find(name, p)).FirstOrDefault(e => e is not null);
    }

    // Each eye's tile map, one byte a tile: an index into the resource's rate table.
    public byte[] Map(int eye) {
        var texture = new Texture2D(Tiles, Tiles, TextureFormat.R8, false);
        Graphics.CopyTexture(Resource.shadingRateTexture!, eye, texture, 0);
        byte[] tiles = texture.GetRawTextureData();
        UnityEngine.Object.Destroy(texture);
        return tiles;
    }

    // Unloads the mod, then the game closes.
    public void Dispose() {
        Mod.OnDeinitializeMelon();
        harmony.UnpatchAll(harmony.Id);
        UnityEngine.Object.Destroy(Feature);
        UnityEngine.Object.Destroy(Override);
        UnityEngine.Object.Destroy(Camera);
    }
}
