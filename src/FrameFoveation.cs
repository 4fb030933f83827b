/*
 * Moves the game's foveated shading center to follow an incoming eye-gaze sample, for both the
 * radial density mask (RDM) path and the hardware VRS path. Gaze arrives on OSC callbacks, which
 * store it under SampleLock. A native hook on the VRS feature's AddRenderPasses projects that gaze
 * into each XR eye's viewport and writes the result to the set-globals pass, the shading-rate
 * resources and, through the SetGlobalVector prefix, the shader's eye-center vector.
 * Camera-rendering callbacks temporarily shrink VRS radii and restore them afterwards. OnUpdate
 * rebinds the OSC source when needed, builds the menu once, and refreshes status text every 250 ms
 * from timestamps that the render code sets.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BlobHandles;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Graphics2.VRS;
using Il2CppSLZ.Marrow.SaveData;
using MelonLoader;
using MelonLoader.NativeUtils;
using OscCore;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using VRSRenderFeature = UnityEngine.Rendering.Universal.VRSRenderFeature;

[assembly: MelonInfo(typeof(FrameFoveation), "FrameFoveation", "1.0.0", "peldelix", null)]
[assembly: MelonGame("Stress Level Zero", "ProtoMartinez")]

// Moves BONELAB's foveated rendering to follow the tracked eye gaze.
public sealed class FrameFoveation : MelonMod {
    /// <summary>
    /// OSC address of the three-float gaze vector that Receive handles when useVrc is off.
    /// </summary>
    private const string Address = "/tracking/eye/CenterVecFull";
    /// <summary>
    /// Guards target, vrcAxes, vrcMask, receivedAny and received, which the OSC callbacks write and
    /// the render hook and OnUpdate read.
    /// </summary>
    private static readonly object SampleLock = new();
    /// <summary>
    /// True only when graphics settings exist and the selected mode is the radial density mask; any
    /// other mode, or no settings, counts as the hardware VRS path.
    /// </summary>
    private static bool UsingRdm {
        get {
            var settings = GraphicsManager.graphicsSettings;
            return settings is not null &&
                   settings.FoveatedRenderingModeSetting ==
                   FoveatedRenderingMode.RadialDensityMask;
        }
    }
    /// <summary>
    /// Latest gaze sample from Receive, used as a point in the camera's local space.
    /// </summary>
    private static Vector3 target;
    /// <summary>
    /// Latest per-axis values from ReceiveVrc: x holds left-eye X, y holds the shared Y, and z
    /// holds right-eye X, each within -1..1.
    /// </summary>
    private static Vector3 vrcAxes;
    /// <summary>
    /// Bit set of which vrcAxes components have arrived; it must reach 7, meaning all three bits,
    /// before a sample counts as received.
    /// </summary>
    private static int vrcMask;
    private static bool useVrc;
    private MelonPreferences_Entry<bool> sourcePreference;
    /// <summary>
    /// Last projected gaze in 0..1 viewport units, with the left eye in x,y and the right eye in
    /// z,w.
    /// </summary>
    private static Vector4 projected;
    private FunctionElement centersStatus;
    private FunctionElement mapStatus;
    private FunctionElement summary;
    private MelonPreferences_Entry<int> windowSize;
    private IntElement? windowControl;
    /// <summary>
    /// Null until the first sync, so that a preset seen at startup does not override the saved
    /// window size.
    /// </summary>
    private FoveatedPresets? lastPreset;
    /// <summary>
    /// Whether the previous hardware pass had gaze; used to log changes only.
    /// </summary>
    private static bool tracking;
    /// <summary>
    /// Kept so the same delegate instances can be unsubscribed in OnDeinitializeMelon.
    /// </summary>
    private Il2CppSystem.Action<ScriptableRenderContext, Camera>? beginCamera;
    private Il2CppSystem.Action<ScriptableRenderContext, Camera>? endCamera;
    /// <summary>
    /// Camera between the begin and end rendering callbacks; null outside them.
    /// </summary>
    private static Camera? renderingCamera;
    private static bool receivedAny;
    private bool reportedInput;
    private Page? page;
    private FunctionElement methodButton;
    private static bool nvidiaHardware;
    private FunctionElement gazeStatus;
    private FunctionElement renderStatus;
    private long nextStatus;
    private static int peripheralReduction;
    private static bool overlay;
    private OscServer? server;
    /// <summary>
    /// Camera whose pass last received projected centers; the shader prefix substitutes values only
    /// while this camera is rendering.
    /// </summary>
    private static Camera? centerCamera;
    /// <summary>
    /// Millisecond TickCount64 stamps; the negative starting values make every freshness window
    /// read as expired until the first real event.
    /// </summary>
    private static long submitted = -1000, received = -1000, lastRdm = -2000;
    private static long lastCenters = -1000;
    private static long lastResource = -1000;
    private static bool enabled = true;
    /// <summary>
    /// VRS features found by RefreshFeatures and scanned in BeginCamera; refreshed only when the
    /// shorten slider is non-zero.
    /// </summary>
    private static VRSRenderFeature[] features = [];
    /// <summary>
    /// Radii that BeginCamera replaced, per feature, so RestoreRadii can put them back; its entries
    /// also tell the hook that shading was altered this frame.
    /// </summary>
    private static readonly Dictionary<VRSRenderFeature, VRSRadii> originals = [];
    /// <summary>
    /// Native signature of the hooked AddRenderPasses: feature instance, renderer, a pointer to the
    /// RenderingData passed by reference, and a trailing method argument that is forwarded
    /// unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AddPasses(
        nint feature, nint renderer, nint renderingData, nint method);

    // Replaces the eye center vector the VRS feature writes to its command buffer.
    [HarmonyPatch(
        typeof(CommandBuffer),
        nameof(CommandBuffer.SetGlobalVector),
        [typeof(int), typeof(Vector4)])]
    private static class ShaderCenterPatch {
        /// <summary>
        /// Runs only when enabled, centers exist and were set within the last 100 ms, no other
        /// camera is rendering, and the property id is the eye-center id; otherwise the game's
        /// value passes through unchanged.
        /// </summary>
        private static void Prefix(int __0, ref Vector4 __1) {
            if (!enabled || !centerCamera ||
                renderingCamera &&
                renderingCamera != centerCamera ||
                Environment.TickCount64 - lastCenters > 100 ||
                __0 != VRSRenderFeature.EyeCenterProp)
                return;
            // Replaces the outgoing vector by reference and stamps submitted, which the status
            // text uses to report that gaze reached the shader.
            __1 = projected;
            submitted = Environment.TickCount64;
        }
    }
    /// <summary>
    /// Hooks the VRS feature's native AddRenderPasses so that gaze is injected for XR cameras while
    /// the original method still runs on every call.
    /// </summary>
    private static class RenderPatch {
        /// <summary>
        /// Static reference keeps the managed delegate alive, as the function pointer handed to
        /// native code requires.
        /// </summary>
        private static readonly AddPasses Callback = AddRenderPasses;
        private static NativeHook<AddPasses> detour;
        /// <summary>
        /// Byte offsets from the RenderingData pointer to its CameraData camera and xr fields, read
        /// with raw pointer loads.
        /// </summary>
        private static int cameraOffset, xrOffset;
        internal static bool Failed;
        // Whether the last prepared surface carried gaze.
        private static bool modifiedTexture;
        /// <summary>
        /// TickCount64 before which setup work is skipped after an exception; one second of
        /// backoff.
        /// </summary>
        private static long retrySetupAt;
        /// <summary>
        /// Looks up a field's native offset and subtracts two pointer sizes, the object header that
        /// IL2CPP counts in field offsets, to get an offset inside the unboxed struct; a missing
        /// field or a negative result throws.
        /// </summary>
        private static int ValueFieldOffset<T>(string field) {
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            nint native = IL2CPP.il2cpp_class_get_field_from_name(
                Il2CppClassPointerStore<T>.NativeClassPtr, field);
            if (native == 0) throw new MissingFieldException(
                typeof(T).Name, field);
            int offset = checked((int)
                IL2CPP.il2cpp_field_get_offset(native) - 2 * IntPtr.Size);
            if (offset < 0) throw new InvalidOperationException(
                "Invalid field offset: " + field);
            return offset;
        }

        /// <summary>
        /// Computes the struct offsets, finds the native AddRenderPasses pointer through the
        /// generated method-info field, and attaches the detour; any failure sets Failed so the
        /// hook body and status text skip the feature.
        /// </summary>
        internal static void Install() {
            try {
                int cameraData = ValueFieldOffset<RenderingData>("cameraData");
                // The camera field lives inside the nested cameraData struct, so the two offsets
                // are added together.
                cameraOffset = cameraData + ValueFieldOffset<CameraData>("camera");
                xrOffset = cameraData + ValueFieldOffset<CameraData>("xr");
                Type feature = typeof(VRSRenderFeature);
                RuntimeHelpers.RunClassConstructor(feature.TypeHandle);
                FieldInfo infoField = feature.GetField(
                    "NativeMethodInfoPtr_AddRenderPasses_Public_Virtual_Void_" +
                    "ScriptableRenderer_byref_RenderingData_0",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (infoField is null) throw new MissingMethodException(
                    feature.Name, "AddRenderPasses");
                // The first pointer in the method info is the native function address; a zero
                // there aborts before hooking.
                nint info = (nint)infoField.GetValue(null)!;
                if (info == 0 || (nint)Marshal.ReadIntPtr(info) == 0)
                    throw new InvalidOperationException(
                        "Missing native VRS method.");
                detour = new NativeHook<AddPasses>(
                    Marshal.ReadIntPtr(info),
                    Marshal.GetFunctionPointerForDelegate(Callback));
                detour.Attach();
                // PeripheralMap is installed only on the hardware path that OnInitializeMelon
                // detected, which is why that detection runs before Install. A failure here only
                // warns, so RDM keeps working.
                if (nvidiaHardware) {
                    try { PeripheralMap.Install(); }
                    catch (Exception exception) {
                        MelonLogger.Warning(
                            "Hardware VRS unavailable. RDM remains available. " +
                            exception.Message);
                    }
                }
            }
            catch (Exception exception) {
                // Failed is never cleared, so the hook body stays inert for the rest of the
                // session.
                Failed = true;
                MelonLogger.Error(exception.ToString());
            }
        }

        internal static void Uninstall() {
            // Detaches only when the hook is attached, so it does nothing after a failed Install.
            if (detour?.IsHooked == true) detour.Detach();
        }

        /// <summary>
        /// Works in two phases. Before the original call, it widens RDM radii to the sharp window.
        /// After the original call, it inspects the queued passes, projects gaze, and updates
        /// centers or shading-rate resources. An exception in either phase starts the one-second
        /// backoff instead of disabling the hook.
        /// </summary>
        private static void AddRenderPasses(
            nint instance, nint renderer, nint data, nint method) {
            VRSRenderFeature? restoreFeature = null;
            CameraVRSOverride? restoreOverride = null;
            VRSRadii restoreRadii = default, restoreOverrideRadii = default;
            bool restoreMain = false, restorePerCamera = false;
            // Temporarily apply the sharp window radii for this pass,
            // then restore the feature and per-camera override.
            try {
                // RDM radii are swapped only for single- or two-view XR passes, and only outside
                // the backoff window.
                if (!Failed && enabled &&
                    Environment.TickCount64 >= retrySetupAt && UsingRdm &&
                    data != 0) {
                    nint xrPointer = Marshal.ReadIntPtr(data, xrOffset);
                    nint cameraPointer = Marshal.ReadIntPtr(data, cameraOffset);
                    if (xrPointer != 0 && cameraPointer != 0) {
                        var xr = new XRPass(xrPointer);
                        if (xr.enabled && xr.xrSdkEnabled &&
                            xr.viewCount >= 1 && xr.viewCount <= 2) {
                            restoreFeature = new VRSRenderFeature(instance);
                            restoreRadii = restoreFeature.radii;
                            restoreFeature.radii = WindowRadii(restoreRadii);
                            restoreMain = true;
                            // A per-camera override would supersede the feature radii, so it gets
                            // the same widened window and is restored separately.
                            var settings = VRSRenderFeature.PerCameraOverride
                                ?.GetVRSSettings(new Camera(cameraPointer));
                            if (settings is not null && settings.hasOverride &&
                                settings.overrideSettings) {
                                restoreOverride = settings.overrideSettings;
                                restoreOverrideRadii = restoreOverride.radii;
                                restoreOverride.radii =
                                    WindowRadii(restoreOverrideRadii);
                                restorePerCamera = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception) {
                // Warns only when not already backing off, which limits repeated messages to about
                // one per second.
                if (Environment.TickCount64 >= retrySetupAt)
                    MelonLogger.Warning(exception.Message);
                retrySetupAt = Environment.TickCount64 + 1000;
            }
            try {
                // The original always runs, and finally restores both sets of radii even if it
                // throws, so widened values never outlive this call.
                detour.Trampoline(instance, renderer, data, method);
            }
            finally {
                if (restorePerCamera && restoreOverride)
                    restoreOverride.radii = restoreOverrideRadii;
                if (restoreMain && restoreFeature)
                    restoreFeature.radii = restoreRadii;
            }
            // Also skips the second phase when the first phase has just failed and started a
            // backoff.
            if (Failed || Environment.TickCount64 < retrySetupAt) return;
            try {
                // Stamped before the XR checks, so status can tell "no feature call" apart from
                // "no XR camera".
                LastFeature = Environment.TickCount64;
                if (data == 0 || renderer == 0) return;
                nint cameraPointer = Marshal.ReadIntPtr(data, cameraOffset);
                if (cameraPointer == 0) return;
                var camera = new Camera(cameraPointer);
                nint xrPointer = Marshal.ReadIntPtr(data, xrOffset);
                if (xrPointer == 0) return;
                var xr = new XRPass(xrPointer);
                if (!xr.enabled || !xr.xrSdkEnabled ||
                    xr.viewCount < 1 || xr.viewCount > 2) return;
                // Cleared first so the shader prefix makes no substitution unless this pass sets
                // new centers below.
                centerCamera = null;
                LastXR = LastFeature;
                var feature = new VRSRenderFeature(instance);
                var queued = new ScriptableRenderer(renderer).activeRenderPassQueue;
                var initialize = feature.initPass;
                var setGlobals = feature.setGlobalsPass;
                var fakeMask = feature.fakeMaskPass;
                var fakeReconstruct = feature.fakeReconstructPass;
                // The RDM path counts as active only when both the mask pass and the reconstruct
                // pass are queued on this renderer.
                bool publishesRdm = fakeMask is not null &&
                                    fakeReconstruct is not null &&
                                    queued.Contains(fakeMask) &&
                                    queued.Contains(fakeReconstruct);
                bool usesCenters = setGlobals is not null &&
                                    queued.Contains(setGlobals);
                bool handlesHardware =
                    initialize is not null && queued.Contains(initialize);
                var reEnable = feature.enableAfterBlitPass;
                bool handlesReEnable =
                    reEnable is not null && queued.Contains(reEnable);
                // Nothing to drive when none of the relevant passes is queued for this camera.
                if (!handlesHardware && !handlesReEnable &&
                    !usesCenters && !publishesRdm) return;
                // Gaze is computed even when stale so that hardware surfaces can be invalidated
                // with hasGaze false.
                bool hasGaze = ProjectGaze(camera, xr, out var gaze);
                if (usesCenters && hasGaze) {
                    projected = gaze;
                    setGlobals!.eyeCoords = gaze;
                    centerCamera = camera;
                    lastCenters = Environment.TickCount64;
                }
                // RDM frames end here; lastRdm records only frames whose centers came from gaze.
                if (publishesRdm) {
                    if (usesCenters && hasGaze) lastRdm = LastFeature;
                    return;
                }
                // Radeon and other non-supporting hardware stay on RDM.
                if (!nvidiaHardware) return;
                // The initial and re-enable passes can hold separate shading-rate resources, and
                // each one is updated.
                ShadingRateResource? main = handlesHardware
                    ? initialize!.SRR : null;
                ShadingRateResource? reentry = handlesReEnable
                    ? reEnable!.SRR : null;
                bool prepared = UpdateSurface(main, gaze, hasGaze);
                // Skips the re-enable resource when it shares a view with the main one, so the
                // same surface is not prepared twice.
                if (reentry is not null && (main is null ||
                    reentry.SRRViewPtr != main.SRRViewPtr)) {
                    prepared |= UpdateSurface(reentry, gaze, hasGaze);
                }
                // With no usable resource, the timestamps stay old and status reports the resource
                // as unavailable.
                if (!prepared) return;
                LastInit = lastResource = LastFeature;
                if (handlesHardware) {
                    // Regeneration is also requested once after gaze is lost (modifiedTexture) or
                    // while radii are altered, so that the resource is rebuilt without gaze.
                    if (hasGaze || originals.Count > 0 || modifiedTexture)
                        initialize!.regenSRR = true;
                }
                modifiedTexture = hasGaze;
                if (tracking != hasGaze)
                    MelonLogger.Msg(hasGaze
                        ? "Steam Frame gaze driving BONELAB VRS."
                        : "Steam Frame gaze lost. Restoring BONELAB eye centers.");
                tracking = hasGaze;
            }
            catch (Exception exception) {
                // One invalid setup pass cannot disable the main patch.
                retrySetupAt = Environment.TickCount64 + 1000;
                centerCamera = null;
                MelonLogger.Warning("Retrying headset pass after transient setup failure: " +
                                    exception.Message);
            }
        }

        // The sharp window size sets the inner radius; the shorten slider
        // narrows only the transition outside it.
        private static VRSRadii WindowRadii(VRSRadii radii) {
            // Example: WindowPercent 32 gives an inner radius of 0.16. Balanced gives a transition
            // of 0.12, and peripheralReduction 50 gives an outer radius of 0.16 + 0.12 × 0.5 =
            // 0.22. At 100 the transition collapses, and the floor keeps the outer radius at inner
            // + 0.001.
            float inner = PeripheralMap.WindowPercent / 200f;
            // Preset keeps the game's own transition width, with a floor of 0.001; Performance
            // uses 0.06; any other requested rate uses 0.12.
            float original = PeripheralMap.Requested == PeripheralRate.Preset
                ? Math.Max(0.001f, radii.RDMOuterRadius - radii.RDMInnerRadius)
                : PeripheralMap.Requested == PeripheralRate.Performance
                    ? 0.06f
                    : 0.12f;
            radii.RDMInnerRadius = inner;
            radii.RDMOuterRadius = Math.Max(
                inner + 0.001f,
                inner + original * (1 - peripheralReduction / 100f));
            return radii;
        }

        /// <summary>
        /// Prepares the resource with gaze when the sample is fresh, and otherwise invalidates its
        /// view. It returns false only when there is no resource or view, which keeps the
        /// timestamps unset.
        /// </summary>
        private static bool UpdateSurface(
            ShadingRateResource? resource, Vector4 gaze, bool fresh) {
            if (resource is null || resource.SRRViewPtr == 0) return false;
            if (fresh) PeripheralMap.Prepare(
                resource, gaze, peripheralReduction);
            else PeripheralMap.Invalidate(resource.SRRViewPtr);
            return true;
        }

        /// <summary>
        /// Returns false, with gaze left at default, when disabled, when no sample has arrived, or
        /// when the sample is older than SampleLifetime; it also fails if either eye's point cannot
        /// be projected in front of that eye.
        /// </summary>
        private static bool ProjectGaze(Camera camera, XRPass xr, out Vector4 gaze) {
            gaze = default;
            Vector3 requested;
            lock (SampleLock) {
                if (!enabled || !receivedAny ||
                    Environment.TickCount64 - received > SampleLifetime) return false;
                // Read the latest sample under the lock.
                requested = useVrc ? vrcAxes : target;
            }
            // In useVrc mode each eye gets its own X with the shared Y; otherwise both eyes aim at
            // the same point.
            Vector3 leftSource = useVrc
                ? EyeDirection(requested.x, requested.y) : requested;
            Vector3 rightSource = useVrc
                ? EyeDirection(requested.z, requested.y) : requested;
            // With one view, both TryCenter calls use eye 0 and the same source, chosen by
            // multipassId; with two views they use eyes 0 and 1.
            int eyeCount = xr.viewCount;
            if (eyeCount == 1) {
                // In multi-pass rendering, use the eye of the current pass.
                leftSource = xr.multipassId == 1 ? rightSource : leftSource;
                rightSource = leftSource;
            }
            if (!TryCenter(camera, xr, 0, leftSource, out var left) ||
                !TryCenter(camera, xr, eyeCount - 1, rightSource,
                    out var right)) return false;
            gaze = new Vector4(left.x, left.y, right.x, right.y);
            return true;
        }

        /// <summary>
        /// Brings the ray into the eye's view space, projects it, and maps clip-space x/w and y/w
        /// from -1..1 to 0..1. For example, x/w = -0.5 gives 0.25.
        /// </summary>
        private static bool TryCenter(
            Camera camera, XRPass xr, int eye, Vector3 ray,
            out Vector2 center) {
            Matrix4x4 view = xr.GetViewMatrix(eye);
            // A useVrc ray is a direction, so translation is ignored; a Receive sample is a point
            // local to the camera.
            Vector3 eyeSpace = useVrc
                ? view.MultiplyVector(camera.transform.TransformDirection(ray))
                : view.MultiplyPoint3x4(camera.transform.TransformPoint(ray));
            center = default;
            // Unity view space looks down negative z, so a z at or above -0.001 means the point is
            // behind or level with the eye.
            if (eyeSpace.z >= -0.001f) return false;
            Vector4 clip = xr.GetProjMatrix(eye) *
                           new Vector4(eyeSpace.x, eyeSpace.y, eyeSpace.z, 1);
            // A w at or below 0.001 would make the divide unstable or flip the sign, so the eye
            // yields no center.
            if (clip.w <= 0.001f) return false;
            // Keep Unity's samples inside the displayed XR view.
            center = new Vector2(0.5f + 0.5f * clip.x / clip.w,
                                 0.5f + 0.5f * clip.y / clip.w);
            // Clamping happens before the finiteness check, so NaN is still rejected here as
            // non-finite.
            center.x = Mathf.Clamp01(center.x);
            center.y = Mathf.Clamp01(center.y);
            return float.IsFinite(center.x) && float.IsFinite(center.y);
        }

        /// <summary>
        /// Millisecond stamps for the last feature call, the last XR pass, and the last prepared
        /// hardware resource; status compares each against a one-second window.
        /// </summary>
        internal static long LastFeature = -2000, LastXR = -2000, LastInit = -2000;
    }

    /// <summary>
    /// Reads the preferences, sets up the gaze listener, subscribes the camera callbacks, detects
    /// hardware support and then installs the hook. Hardware detection must come before Install.
    /// </summary>
    public override void OnInitializeMelon() {
        var category = MelonPreferences.CreateCategory("FrameFoveation");
        sourcePreference = category.CreateEntry(
            "UseVRCFaceTracking", true);
        windowSize = category.CreateEntry("SharpWindowPercent", 32);
        // The slider range is 10..70, so a preference edited outside that range is clamped here;
        // the stored value itself is left unchanged.
        PeripheralMap.WindowPercent = Math.Clamp(windowSize.Value, 10, 70);
        useVrc = sourcePreference.Value;
        // In useVrc mode no server is created here; OnUpdate attaches to the port 9000 server once
        // one exists.
        if (!useVrc) {
            // Listen for Steam Link gaze directly when VRCFaceTracking is not used.
            server = OscServer.GetOrCreate(9015);
            if (!server.TryAddMethod(Address, Receive))
                throw new InvalidOperationException(
                    "Unable to register Steam Link eye-gaze listener.");
        }
        // The casts produce the delegate instances that are both subscribed and later removed.
        beginCamera = (Action<ScriptableRenderContext, Camera>)BeginCamera;
        endCamera = (Action<ScriptableRenderContext, Camera>)EndCamera;
        RenderPipelineManager.beginCameraRendering += beginCamera;
        RenderPipelineManager.endCameraRendering += endCamera;
        // Hardware VRS is used only when this vendor ID and Direct3D 11 both match; every other
        // combination stays on RDM.
        nvidiaHardware = SystemInfo.graphicsDeviceVendorID == 0x10de &&
                         SystemInfo.graphicsDeviceType ==
                         GraphicsDeviceType.Direct3D11;
        RenderPatch.Install();
        LoggerInstance.Msg(useVrc
            ? "Waiting for VRCFaceTracking gaze on EyeTracking port 9000."
            : "Waiting for Steam Link gaze on port 9015.");
    }

    /// <summary>
    /// Restores radii and detaches the hook before tearing down the map and the menu, so that no
    /// render pass keeps modified state.
    /// </summary>
    public override void OnDeinitializeMelon() {
        RestoreRadii();
        RenderPatch.Uninstall();
        PeripheralMap.Dispose();
        if (overlay) GraphicsManager.DisableFoveatedVisualization();
        if (page is not null) Page.Root.RemovePage(page);
        if (beginCamera is not null)
            RenderPipelineManager.beginCameraRendering -= beginCamera;
        if (endCamera is not null)
            RenderPipelineManager.endCameraRendering -= endCamera;
        // The unregister call matches how the listener was attached: a monitor callback for
        // useVrc, or an address method otherwise.
        if (useVrc) server?.RemoveMonitorCallback(ReceiveVrc);
        else server?.RemoveMethod(Address, Receive);
        server = null;
    }

    /// <summary>
    /// First undoes any radii left from a previous camera, then records this camera for the shader
    /// prefix.
    /// </summary>
    private static void BeginCamera(ScriptableRenderContext context, Camera camera) {
        RestoreRadii();
        renderingCamera = camera;
        // Radii change only for enabled stereo cameras with a non-zero shorten value.
        if (!enabled || peripheralReduction == 0 || !camera || !camera.stereoEnabled)
            return;
        foreach (var candidate in features) {
            if (!candidate || !candidate.SupportsVRS) continue;
            VRSRadii radii = candidate.radii;
            originals[candidate] = radii;
            // Example: a shorten value of 25 keeps 0.75 of the gap between the inner and outer
            // ellipse on both axes.
            float fraction = 1 - peripheralReduction / 100f;
            radii.VRSOuterElipseMajorRadius = Outer(
                radii.VRSInnerElipseMajorRadius,
                radii.VRSOuterElipseMajorRadius, fraction);
            radii.VRSOuterElipseMinorRadius = Outer(
                radii.VRSInnerElipseMinorRadius,
                radii.VRSOuterElipseMinorRadius, fraction);
            candidate.radii = radii;
        }
    }

    /// <summary>
    /// Example: inner 0.2, outer 0.6 and fraction 0.75 give 0.5. When outer is already at or inside
    /// inner, it is returned unchanged.
    /// </summary>
    private static float Outer(float inner, float outer, float fraction) {
        return outer <= inner ? outer : inner + (outer - inner) * fraction;
    }

    /// <summary>
    /// Skips features that Unity has destroyed, then forgets all saved entries.
    /// </summary>
    private static void RestoreRadii() {
        foreach (var item in originals)
            if (item.Key) item.Key.radii = item.Value;
        originals.Clear();
    }

    /// <summary>
    /// Clears both camera references so the shader prefix stops substituting between cameras.
    /// </summary>
    private static void EndCamera(ScriptableRenderContext context, Camera camera) {
        RestoreRadii();
        renderingCamera = null;
        centerCamera = null;
    }

    /// <summary>
    /// Searches every loaded VRS feature, including inactive ones; it runs on scene load and on
    /// slider changes only.
    /// </summary>
    private static void RefreshFeatures() {
        features = Resources.FindObjectsOfTypeAll<VRSRenderFeature>();
    }

    /// <summary>
    /// New scenes can bring new renderer features, so the timestamps reset and the feature list is
    /// refreshed when shortening is active.
    /// </summary>
    public override void OnSceneWasInitialized(int index, string name) {
        ResetRenderState();
        if (peripheralReduction != 0) RefreshFeatures();
    }

    // Clear the per-frame render state and reset the peripheral map.
    private static void ResetRenderState(PeripheralRate? quality = null) {
        centerCamera = null;
        // Setting the timestamps to -2000 makes every status freshness check fail until new render
        // events arrive.
        submitted = lastRdm = lastCenters = lastResource = -2000;
        PeripheralMap.Reset(quality);
    }

    /// <summary>
    /// Updates the map's window, mirrors the value in the slider when it differs, and saves the
    /// preference only on a real change.
    /// </summary>
    private void SetWindowSize(int value) {
        PeripheralMap.WindowPercent = value;
        if (windowControl is not null && windowControl.Value != value)
            windowControl.Value = value;
        if (windowSize.Value == value) return;
        windowSize.Value = value;
        windowSize.Save();
    }

    /// <summary>
    /// Keeps the game's foveated menu enabled. When the graphics preset changes after the first
    /// sync, it picks a matching starting window size.
    /// </summary>
    private void SyncGraphicsPreset() {
        var settings = GraphicsManager.graphicsSettings;
        if (settings is null) return;
        if (!settings.EnableFoveatedRenderingMenu)
            settings.EnableFoveatedRenderingMenu = true;
        var preset = settings.FoveatedPresetSetting;
        // Only Off, Dynamic and Static map to sizes; any other preset leaves the window unchanged.
        if (lastPreset.HasValue && lastPreset != preset) {
            switch (preset) {
                case FoveatedPresets.Off: SetWindowSize(20); break;
                case FoveatedPresets.Dynamic: SetWindowSize(32); break;
                case FoveatedPresets.Static: SetWindowSize(50); break;
            }
        }
        lastPreset = preset;
    }

    /// <summary>
    /// Builds the menu once; the status function elements created here are renamed by OnUpdate.
    /// </summary>
    private void CreateMenu() {
        page = Page.Root.CreatePage(
            "Steam Frame Foveation", Color.cyan);
        summary = page.CreateFunction("Waiting for eye tracking", Color.white, null);
        page.CreateBool("Enable foveated rendering", Color.white, enabled,
            value => {
                enabled = value;
            });
        methodButton = page.CreateFunction(
            "Rendering method", Color.white, () => {
                var settings = GraphicsManager.graphicsSettings;
                // Leaving RDM is blocked on hardware without VRS support; switching back to RDM is
                // always allowed.
                if (settings is null || UsingRdm && !nvidiaHardware) return;
                GraphicsManager.SetFoveatedRenderingMode(UsingRdm
                    ? FoveatedRenderingMode.FixedFoveatedRendering
                    : FoveatedRenderingMode.RadialDensityMask);
                ResetRenderState();
            });
        methodButton.ElementTooltip =
            "Select BONELAB's radial density mask for Radeon, or hardware VRS on supported NVIDIA PCs.";
        // The slider uses a step of 2 within 10..70, the same range as the startup clamp.
        windowControl = page.CreateInt(
            "Sharp window size (%)", Color.white, PeripheralMap.WindowPercent,
            2, 10, 70, SetWindowSize);
        windowControl.ElementTooltip =
            "Fine-tune the sharp width for each eye. Changing the BONELAB graphics preset selects a new starting size.";
        // A quality change resets render state so the peripheral map rebuilds at the new rate.
        var quality = page.CreateEnum(
            "Peripheral quality", Color.white, PeripheralMap.Requested, value => {
                ResetRenderState((PeripheralRate)value);
            });
        quality.ElementTooltip =
            "In RDM, Performance narrows the transition outside the sharp window. In hardware VRS, Balanced requests 2x2 shading and Performance requests 4x4. Window size comes from the graphics preset or the BoneMenu slider.";
        // Stores the toggle result so teardown can turn the visualization off.
        page.CreateFunction("Show / hide shading overlay", Color.white, () => {
            overlay = GraphicsManager.ToggleFoveatedVisualization();
        });
        var advanced = page.CreatePage("Tracking details", Color.white);
        // Only the saved preference changes here; useVrc is read once at startup.
        advanced.CreateBool(
            "Use VRCFaceTracking (restart required)", Color.white, useVrc,
            value => { sourcePreference.Value = value; sourcePreference.Save(); });
        gazeStatus = advanced.CreateFunction(
            "Waiting for eye input", Color.white, null);
        renderStatus = advanced.CreateFunction(
            "Waiting for rendering", Color.white, null);
        centersStatus = advanced.CreateFunction(
            "Waiting for shader coordinates", Color.white, null);
        mapStatus = advanced.CreateFunction(
            "Waiting for peripheral shading", Color.white, null);
        advanced.CreateInt(
            "Shorten edge transition (%)", Color.white,
            peripheralReduction, 25, 0, 100,
            value => {
                peripheralReduction = value;
                // The feature list is refreshed when the slider becomes non-zero, since
                // BeginCamera scans it only then.
                if (value != 0) RefreshFeatures();
            }).ElementTooltip =
            "Higher values start the coarsest shading closer to your gaze. The full-quality center keeps its size. Zero uses the game preset.";
    }

    public override void OnUpdate() {
        // VRCFaceTracking may bind the shared loopback server after this mod.
        if (useVrc && OscServer.PortToServer.TryGetValue(9000, out var vrcServer) &&
            vrcServer != server) {
            // When switching servers, the freshness state and the axis mask reset, so a sample
            // from the new source needs all three axes again.
            server?.RemoveMonitorCallback(ReceiveVrc);
            lock (SampleLock) {
                received = -2000;
                vrcMask = 0;
                receivedAny = false;
            }
            vrcServer.AddMonitorCallback(ReceiveVrc);
            server = vrcServer;
        }
        // Page.Root can be null early on, so the menu is built on the first update where it
        // exists.
        if (page is null && Page.Root is not null) CreateMenu();
        long now = Environment.TickCount64;
        // Status work runs at most every 250 ms.
        if (page is null || now < nextStatus) return;
        nextStatus = now + 250;
        SyncGraphicsPreset();
        bool rdm = UsingRdm;
        string method = rdm
            ? "Rendering method: radial density mask"
            : "Rendering method: hardware VRS";
        if (methodButton.ElementName != method)
            methodButton.ElementName = method;
        // The sample is copied under the lock, then formatted without it.
        Vector3 sample;
        bool any, fresh;
        lock (SampleLock) {
            sample = useVrc ? vrcAxes : target;
            any = receivedAny;
            fresh = any && now - received <= SampleLifetime;
        }
        if (!reportedInput && any) {
            LoggerInstance.Msg(useVrc
                ? "Received VRCFT eye parameters on port 9000."
                : "Received Steam Link gaze on port 9015.");
            reportedInput = true;
        }
        string source = useVrc ? "VRCFT" : "Steam Link";
        // Reports waiting when nothing has arrived, stale once a sample has aged beyond
        // SampleLifetime, and the live values otherwise.
        string eye = !fresh ? !any
            ? $"{source}: waiting on {(useVrc ? 9000 : 9015)}"
            : $"{source}: stale"
            : useVrc
                ? $"VRCFT: Lx {sample.x:F2}  Rx {sample.z:F2}  Y {sample.y:F2}"
                : $"Steam: {sample.x:F2}, {sample.y:F2}, {sample.z:F2}";
        string parameters = now - submitted <= 500
            ? $"Shader L {projected.x:F2},{projected.y:F2}  R {projected.z:F2},{projected.w:F2}"
            : "Shader: no recent center command";
        // In hardware mode the centers line comes from the peripheral map instead of the shader
        // substitution.
        if (!rdm) parameters = PeripheralMap.HardwareCenters(now);
        if (centersStatus.ElementName != parameters)
            centersStatus.ElementName = parameters;
        // The first failing check, from top to bottom, decides the message, so each line names the
        // earliest missing step in the chain.
        string renderer = !enabled ? "Renderer: add-on off"
            : RenderPatch.Failed
                ? "Renderer: hook unavailable (see log)"
            : now - RenderPatch.LastFeature > 1000
                ? "Renderer: no VRS feature call"
            : now - RenderPatch.LastXR > 1000
                ? "Renderer: no XR camera in VRS feature"
            : rdm
                ? now - lastRdm <= 500
                    ? "Renderer: gaze applied to RDM"
                    : "Renderer: waiting for RDM mask and reconstruction"
            : !nvidiaHardware
                ? "Renderer: select radial density mask"
            : now - RenderPatch.LastInit > 1000
                ? "Renderer: no queued hardware VRS pass"
            : now - lastResource > 1000
                ? "Renderer: shading resource unavailable"
            : !fresh
                ? "Renderer: VRS ready, waiting for gaze"
            : now - lastCenters > 500
                ? "Renderer: waiting for gaze centers"
            : now - submitted > 500
                ? "Renderer: centers queued"
                : "Renderer: gaze sent to shader";
        // Map status is shown only while enabled with fresh gaze and a map attempt in the last
        // second.
        string map = rdm
            ? "Peripheral shading: radial density mask"
            : enabled && fresh && now - PeripheralMap.LastAttempt <= 1_000
                ? PeripheralMap.Status
                : "Tile map: idle";
        // In hardware mode, "following" depends on the map status text starting with a 2x2 or 4x4
        // tile rate.
        string summaryText = !enabled ? "Off"
            : !fresh ? "Waiting for eye tracking"
            : rdm
                ? now - lastRdm <= 500
                    ? "On: following your eyes"
                    : "Waiting for radial density mask"
            : map.StartsWith("Tile map: 2x2") || map.StartsWith("Tile map: 4x4")
                ? "On: following your eyes"
                : "Eye tracking ready; waiting for shading";
        if (summary.ElementName != summaryText)
            summary.ElementName = summaryText;
        // Map and renderer changes are logged only when the text changes, so the log records
        // transitions rather than every refresh.
        if (mapStatus.ElementName != map) {
            mapStatus.ElementName = map;
            LoggerInstance.Msg(map);
        }
        if (gazeStatus.ElementName != eye) gazeStatus.ElementName = eye;
        if (renderStatus.ElementName != renderer) {
            renderStatus.ElementName = renderer;
            LoggerInstance.Msg(renderer);
        }
    }

    /// <summary>
    /// Gaze is treated as stale after 1000 ms in useVrc mode and after 200 ms otherwise.
    /// </summary>
    private static int SampleLifetime => useVrc ? 1000 : 200;

    /// <summary>
    /// Accepts single-value messages on the three eye parameters; values must be finite and within
    /// -1..1.
    /// </summary>
    private static void ReceiveVrc(BlobString address, OscMessageValues message) {
        int length = address.Handle.Length;
        // The length check rejects most other addresses before converting to a string. The three
        // accepted names are 26, 30 and 31 characters long.
        if (message.ElementCount != 1 || length < 26 || length > 32) return;
        int index = address.ToString() switch
        {
            "/avatar/parameters/v2/EyeLeftX" => 0,
            "/avatar/parameters/v2/EyeY" => 1,
            "/avatar/parameters/v2/EyeRightX" => 2,
            _ => -1,
        };
        if (index < 0) return;
        float value = message.ReadFloatElement(0);
        if (!float.IsFinite(value) || Math.Abs(value) > 1) return;
        lock (SampleLock) {
            if (index == 0) vrcAxes.x = value;
            else if (index == 1) vrcAxes.y = value;
            else vrcAxes.z = value;
            // The mask is not cleared after a full set, so once all three axes have arrived, any
            // later single axis refreshes received.
            vrcMask |= 1 << index;
            if (vrcMask != 7) return;
            receivedAny = true;
            received = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Builds a unit-length direction. For example, x 0.6 and y 0 give z 0.8. When x² + y² reaches
    /// or exceeds 1, z floors at 0.01.
    /// </summary>
    private static Vector3 EyeDirection(float x, float y) {
        return new Vector3(
            x, y, MathF.Sqrt(MathF.Max(0.0001f, 1 - x * x - y * y)));
    }

    /// <summary>
    /// Accepts only three-float messages; a sample that is invalid, or whose z is at or below
    /// 0.001, marks the data stale.
    /// </summary>
    private static void Receive(OscMessageValues message) {
        if (message.ElementCount != 3) return;
        float x = message.ReadFloatElement(0);
        float y = message.ReadFloatElement(1);
        float z = message.ReadFloatElement(2);
        lock (SampleLock) {
            // Setting received to -1000 while leaving receivedAny true makes status report a stale
            // sample rather than waiting.
            if (!float.IsFinite(x) || !float.IsFinite(y) ||
                !float.IsFinite(z) || z <= 0.001f) {
                received = -1000;
                return;
            }
            receivedAny = true;
            target = new Vector3(x, y, z);
            received = Environment.TickCount64;
        }
    }
}
