// Stand-in for Unity's engine (UnityEngine, UnityEngine.Rendering) as the game's Il2Cpp build
// exposes it: the math is real, the GPU is plain memory.
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public record struct Vector2(float x, float y);

    public record struct Vector2Int(int x, int y);

    /// <summary>
    /// Equality here is exact, field by field, while Unity's Vector3 == treats vectors within about
    /// 1e-5 of each other as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z);

    public record struct Vector4(float x, float y, float z, float w);

    // Four columns, as Unity's.
    public readonly record struct Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3) {
        public static Matrix4x4 identity => new(
            new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0), new(0, 0, 0, 1));

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
            m.c0.x * v.x + m.c1.x * v.y + m.c2.x * v.z + m.c3.x * v.w,
            m.c0.y * v.x + m.c1.y * v.y + m.c2.y * v.z + m.c3.y * v.w,
            m.c0.z * v.x + m.c1.z * v.y + m.c2.z * v.z + m.c3.z * v.w,
            m.c0.w * v.x + m.c1.w * v.y + m.c2.w * v.z + m.c3.w * v.w);

        public Vector3 MultiplyPoint3x4(Vector3 p) {
            var r = this * new Vector4(p.x, p.y, p.z, 1);
            return new(r.x, r.y, r.z);
        }

        public Vector3 MultiplyVector(Vector3 d) {
            var r = this * new Vector4(d.x, d.y, d.z, 0);
            return new(r.x, r.y, r.z);
        }
    }

    public static class Mathf {
        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }

    /// <summary>
    /// There is no alpha here, while Unity's Color has an a component, and its white and cyan have
    /// alpha 1.
    /// </summary>
    public record struct Color(float r, float g, float b) {
        public static Color white => new(1, 1, 1);
        public static Color cyan => new(0, 1, 1);
    }

    // True while alive; == compares native pointers, and a destroyed object equals null.
    public class Object : Il2CppSystem.Object {
        private static readonly List<Object> Created = [];

        public Object() => Created.Add(this);

        public Object(nint pointer) : base(pointer) { }

        public static implicit operator bool(Object? o) => o is not null && o.Alive;

        public static bool operator ==(Object? a, Object? b) =>
            (bool)a ? (bool)b && a!.Pointer == b!.Pointer : !(bool)b;

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This frees the object at once, while Unity's Object.Destroy puts off the destruction
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) {
            o.Free();
            Created.Remove(o);
        }

        internal static T[] FindAll<T>() => Created.OfType<T>().ToArray();
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class Transform : Object {
        public Transform() => localToWorldMatrix = Matrix4x4.identity;
        public Matrix4x4 localToWorldMatrix { get => Get<Matrix4x4>(); set => Set(value); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => localToWorldMatrix.MultiplyVector(d);
    }

    public class Camera : Object {
        public Camera() => transform = new Transform();
        public Camera(nint pointer) : base(pointer) { }
        public Transform transform { get => Get<Transform>(); set => Set(value); }
        public bool stereoEnabled { get => Get<bool>(); set => Set(value); }
    }

    public static class SystemInfo {
        public static int graphicsDeviceVendorID { get; set; }
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; }
    }

    public static class Shader {
        internal static readonly Dictionary<int, Vector4> Globals = [];
        public static Vector4 GetGlobalVector(int id) => Globals.GetValueOrDefault(id);
    }

    public enum TextureFormat { R8 }

    // A texture's memory on the GPU, one byte a texel and one array per element (slice).
    public class Texture : Object {
        private readonly byte[][] elements;
        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height, int count) {
            this.width = width;
            this.height = height;
            elements = Enumerable.Range(0, count).Select(_ => new byte[width * height]).ToArray();
        }

        internal byte[] Element(int index) => elements[index];
    }

    public sealed class RenderTexture : Texture {
        public RenderTexture(int width, int height, int volumeDepth)
            : base(width, height, volumeDepth) => this.volumeDepth = volumeDepth;
        public int volumeDepth { get; }
    }

    // Its CPU and GPU copies are one here, so Apply has nothing to upload.
    public sealed class Texture2D : Texture {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
            : base(width, height, 1) { }

        public void LoadRawTextureData(byte[] data) => data.CopyTo(Element(0), 0);

        public void Apply() { }

        public byte[] GetRawTextureData() => (byte[])Element(0).Clone();
    }

    public static class Graphics {
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) {
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("CopyTexture needs textures of one size.");
            src.Element(srcElement).CopyTo(dst.Element(dstElement), 0);
        }
    }
}

namespace UnityEngine.Rendering {
    public enum GraphicsDeviceType { Null, Direct3D11 }

    public struct ScriptableRenderContext { }

    public class CommandBuffer {
        // Stores the global at once, as if the buffer ran; the mod patches this method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.Globals[nameID] = value;
    }

    public static class RenderPipelineManager {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? beginCameraRendering;
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera>? endCameraRendering;
    }
}
