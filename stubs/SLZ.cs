// Stand-in for BONELAB's own assemblies (Il2CppSLZ.Graphics2.VRS, Il2CppSLZ.Marrow.SaveData,
// Il2CppSLZ.Bonelab.SaveData): VRS settings and resources, and the graphics settings the game's
// menu changes.
using UnityEngine;

namespace Il2CppSLZ.Graphics2.VRS {
    public record struct VRSRadii {
        public float RDMInnerRadius, RDMOuterRadius;
        public float VRSInnerElipseMajorRadius, VRSInnerElipseMinorRadius;
        public float VRSOuterElipseMajorRadius, VRSOuterElipseMinorRadius;
    }

    public class CameraVRSOverride : UnityEngine.Object {
        public VRSRadii radii { get => Get<VRSRadii>(); set => Set(value); }
    }

    public sealed class VRSCameraSettings {
        public bool hasOverride;
        public CameraVRSOverride? overrideSettings;
    }

    public sealed class VRSOverrides {
        public readonly Dictionary<Camera, CameraVRSOverride> Cameras = [];

        public VRSCameraSettings GetVRSSettings(Camera camera) {
            bool found = Cameras.TryGetValue(camera, out var settings);
            return new() { hasOverride = found, overrideSettings = settings };
        }
    }

    // Hardware VRS: a texture of one byte a tile, each an index into LUTTable's shading sizes.
    public sealed class ShadingRateResource {
        public nint SRRViewPtr;
        public RenderTexture? shadingRateTexture;
        public Vector2Int[] LUTTable = [new(1, 1), new(1, 2), new(2, 1), new(2, 2), new(2, 4), new(4, 2), new(4, 4)];
        public int maxShadingRate = 6;

        // The game's own map: full rate in the inner ellipse around each view's middle, 2x2 to
        // the outer ellipse, 4x4 beyond.
        internal void Regenerate(VRSRadii radii) {
            var texture = shadingRateTexture!;
            int full = Array.IndexOf(LUTTable, new Vector2Int(1, 1));
            int half = Array.IndexOf(LUTTable, new Vector2Int(2, 2));
            int quarter = Array.IndexOf(LUTTable, new Vector2Int(4, 4));
            for (int slice = 0; slice < texture.volumeDepth; slice++) {
                var tiles = texture.Element(slice);
                for (int i = 0; i < tiles.Length; i++) {
                    float u = (i % texture.width + 0.5f) / texture.width - 0.5f;
                    float v = (i / texture.width + 0.5f) / texture.height - 0.5f;
                    tiles[i] = (byte)(Within(u, v, radii.VRSInnerElipseMajorRadius,
                        radii.VRSInnerElipseMinorRadius) ? full
                        : Within(u, v, radii.VRSOuterElipseMajorRadius,
                            radii.VRSOuterElipseMinorRadius) ? half : quarter);
                }
            }
        }

        private static bool Within(float u, float v, float major, float minor) =>
            u * u / (major * major) + v * v / (minor * minor) <= 1;
    }
}

namespace Il2CppSLZ.Marrow.SaveData {
    public enum FoveatedRenderingMode { RadialDensityMask, FixedFoveatedRendering }

    public enum FoveatedPresets { Off, Dynamic, Static }

    public sealed class GraphicsData {
        public FoveatedRenderingMode FoveatedRenderingModeSetting;
        public bool EnableFoveatedRenderingMenu;
        public FoveatedPresets FoveatedPresetSetting = FoveatedPresets.Dynamic;
    }
}

namespace Il2CppSLZ.Bonelab.SaveData {
    using Il2CppSLZ.Marrow.SaveData;

    public static class GraphicsManager {
        public static GraphicsData? graphicsSettings { get; set; }
        public static bool Visualizing { get; private set; }

        public static void SetFoveatedRenderingMode(FoveatedRenderingMode mode) =>
            graphicsSettings!.FoveatedRenderingModeSetting = mode;

        public static bool ToggleFoveatedVisualization() => Visualizing = !Visualizing;

        public static void DisableFoveatedVisualization() => Visualizing = false;
    }
}
