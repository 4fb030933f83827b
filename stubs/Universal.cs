// Stand-in for BONELAB's Universal Render Pipeline (UnityEngine.Rendering.Universal) with its VRS
// render feature: renders a camera by raising the camera events, calling the feature's native
// AddRenderPasses and running the queued passes. The passes draw nothing.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Graphics2.VRS;
using Il2CppSLZ.Marrow.SaveData;

namespace UnityEngine.Rendering.Universal {
    [StructLayout(LayoutKind.Sequential)]
    public struct CameraData {
        public nint camera, xr;
        static CameraData() => Il2CppClasses.Register<CameraData>();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RenderingData {
        public nint cullResults;
        public CameraData cameraData;
        static RenderingData() => Il2CppClasses.Register<RenderingData>();
    }

    public class XRPass : Il2CppSystem.Object {
        public XRPass() { }
        public XRPass(nint pointer) : base(pointer) { }
        public bool enabled { get => Get<bool>(); set => Set(value); }
        public bool xrSdkEnabled { get => Get<bool>(); set => Set(value); }
        public int multipassId { get => Get<int>(); set => Set(value); }
        public Matrix4x4[] views { get => Get<Matrix4x4[]>(); set => Set(value); }
        public Matrix4x4[] projections { get => Get<Matrix4x4[]>(); set => Set(value); }
        public int viewCount => views.Length;
        public Matrix4x4 GetViewMatrix(int view) => views[view];
        public Matrix4x4 GetProjMatrix(int view) => projections[view];
    }

    public class ScriptableRenderPass : Il2CppSystem.Object {
        /// <summary>
        /// URP's ScriptableRenderPass.Execute also takes the RenderingData by reference, while this
        /// one receives only the context.
        /// </summary>
        public virtual void Execute(ScriptableRenderContext context) { }
    }

    public class ScriptableRenderer : Il2CppSystem.Object {
        public ScriptableRenderer() {
            activeRenderPassQueue = [];
            rendererFeatures = [];
        }
        public ScriptableRenderer(nint pointer) : base(pointer) { }
        public List<ScriptableRenderPass> activeRenderPassQueue {
            get => Get<List<ScriptableRenderPass>>(); set => Set(value);
        }
        public List<VRSRenderFeature> rendererFeatures {
            get => Get<List<VRSRenderFeature>>(); set => Set(value);
        }
    }

    public sealed class VRSInitPass : ScriptableRenderPass {
        public ShadingRateResource? SRR;
        public bool regenSRR = true;
    }

    public class VRSSetGlobalsPass : ScriptableRenderPass {
        public Vector4 eyeCoords;

        // The game takes its own centers, the middle of each view, again at every execution.
        public override void Execute(ScriptableRenderContext context) {
            eyeCoords = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
            new CommandBuffer().SetGlobalVector(VRSRenderFeature.EyeCenterProp, eyeCoords);
        }
    }

    public sealed class VRSFakeMaskPass : ScriptableRenderPass {
        public VRSRadii radii;
    }

    public sealed class VRSEnableAfterBlitPass : ScriptableRenderPass {
        public ShadingRateResource? SRR;
    }

    public class VRSRenderFeature : Object {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AddRenderPassesNative(
            nint feature, nint renderer, nint renderingData, nint method);

        // The game's code for AddRenderPasses, at an address a hook can rewrite: that address
        // holds the function pointer that runs.
        private static readonly AddRenderPassesNative Code = AddRenderPasses;
        private static readonly nint NativeMethodInfoPtr_AddRenderPasses_Public_Virtual_Void_ScriptableRenderer_byref_RenderingData_0 =
            MethodInfo();
        public static int EyeCenterProp { get; } = 0x5e7e;
        public static VRSOverrides? PerCameraOverride { get; set; }

        public VRSRenderFeature() {
            initPass = new VRSInitPass();
            setGlobalsPass = new VRSSetGlobalsPass();
            fakeMaskPass = new VRSFakeMaskPass();
            fakeReconstructPass = new ScriptableRenderPass();
            enableAfterBlitPass = new VRSEnableAfterBlitPass();
        }
        public VRSRenderFeature(nint pointer) : base(pointer) { }
        public VRSRadii radii { get => Get<VRSRadii>(); set => Set(value); }
        public bool SupportsVRS { get => Get<bool>(); set => Set(value); }
        public VRSInitPass initPass { get => Get<VRSInitPass>(); set => Set(value); }
        public VRSSetGlobalsPass setGlobalsPass { get => Get<VRSSetGlobalsPass>(); set => Set(value); }
        public VRSFakeMaskPass fakeMaskPass { get => Get<VRSFakeMaskPass>(); set => Set(value); }
        public ScriptableRenderPass fakeReconstructPass {
            get => Get<ScriptableRenderPass>(); set => Set(value);
        }
        public VRSEnableAfterBlitPass enableAfterBlitPass {
            get => Get<VRSEnableAfterBlitPass>(); set => Set(value);
        }

        private static nint MethodInfo() {
            nint address = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(address, Marshal.GetFunctionPointerForDelegate(Code));
            nint info = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(info, address);
            return info;
        }

        // Calls whatever runs at the method's address now, as the engine's virtual call would.
        internal unsafe void CallAddRenderPasses(ScriptableRenderer renderer, nint renderingData) {
            nint info = NativeMethodInfoPtr_AddRenderPasses_Public_Virtual_Void_ScriptableRenderer_byref_RenderingData_0;
            var code = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(info));
            code(Pointer, renderer.Pointer, renderingData, info);
        }

        // The game's own: queues the passes of the current mode, with the camera's radii.
        private static void AddRenderPasses(nint self, nint renderer, nint data, nint method) {
            var feature = new VRSRenderFeature(self);
            var queue = new ScriptableRenderer(renderer).activeRenderPassQueue;
            var camera = new Camera(Marshal.PtrToStructure<RenderingData>(data).cameraData.camera);
            var settings = PerCameraOverride?.GetVRSSettings(camera);
            VRSRadii radii = settings is not null && settings.hasOverride && settings.overrideSettings
                ? settings.overrideSettings!.radii : feature.radii;
            if (GraphicsManager.graphicsSettings?.FoveatedRenderingModeSetting ==
                FoveatedRenderingMode.RadialDensityMask) {
                feature.fakeMaskPass.radii = radii;
                queue.AddRange([feature.setGlobalsPass, feature.fakeMaskPass, feature.fakeReconstructPass]);
            }
            else if (feature.SupportsVRS) {
                var init = feature.initPass;
                if (init.regenSRR) init.SRR?.Regenerate(radii);
                init.regenSRR = false;
                queue.AddRange([init, feature.setGlobalsPass, feature.enableAfterBlitPass]);
            }
        }
    }

    public static class UniversalRenderPipeline {
        // One camera, rendered once for each XR pass (two with multi-pass, one with single pass).
        public static void RenderCamera(ScriptableRenderer renderer, Camera camera, params XRPass[] passes) {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.beginCameraRendering?.Invoke(context, camera);
            nint data = Marshal.AllocHGlobal(Marshal.SizeOf<RenderingData>());
            try {
                foreach (var xr in passes) {
                    Marshal.StructureToPtr(new RenderingData {
                        cameraData = new CameraData { camera = camera.Pointer, xr = xr.Pointer },
                    }, data, false);
                    renderer.activeRenderPassQueue.Clear();
                    foreach (var feature in renderer.rendererFeatures)
                        feature.CallAddRenderPasses(renderer, data);
                    foreach (var pass in renderer.activeRenderPassQueue) pass.Execute(context);
                }
            }
            finally {
                Marshal.FreeHGlobal(data);
            }
            RenderPipelineManager.endCameraRendering?.Invoke(context, camera);
        }
    }
}
