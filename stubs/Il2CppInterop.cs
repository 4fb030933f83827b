// Stand-in for Il2CppInterop (Il2CppInterop.Runtime and Il2CppSystem), which MelonLoader generates
// for the game: class pointers with their field offsets, and wrapper objects over native pointers.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime {
    public static class Il2CppClassPointerStore<T> {
        public static nint NativeClassPtr;
    }

    public static class IL2CPP {
        internal static readonly List<Type> Classes = [];
        private static readonly List<FieldInfo> Fields = [];

        // A class pointer is one past its index in Classes; a field pointer likewise in Fields.
        public static nint il2cpp_class_get_field_from_name(nint klass, string name) {
            var field = klass > 0 && klass <= Classes.Count
                ? Classes[(int)klass - 1].GetField(name) : null;
            if (field is null) return 0;
            if (!Fields.Contains(field)) Fields.Add(field);
            return Fields.IndexOf(field) + 1;
        }

        // Offsets count from the start of the boxed object, after its two-pointer header.
        public static uint il2cpp_field_get_offset(nint field) {
            var info = Fields[(int)field - 1];
            return (uint)((int)Marshal.OffsetOf(info.DeclaringType!, info.Name) +
                          2 * IntPtr.Size);
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime {
    public static class Il2CppClasses {
        // Called from a value type's static constructor, as the generated assemblies do.
        public static void Register<T>() {
            IL2CPP.Classes.Add(typeof(T));
            Il2CppClassPointerStore<T>.NativeClassPtr = IL2CPP.Classes.Count;
        }
    }
}

namespace Il2CppSystem {
    // A wrapper over a native object. The object's fields live in native memory, modelled as a
    // table per pointer, so every wrapper made from one pointer sees the same state.
    public class Object {
        private static readonly Dictionary<nint, Dictionary<string, object?>> Heap = [];
        private static nint next = 0x10000;
        public nint Pointer { get; }

        public Object() {
            Pointer = next += 0x40;
            Heap[Pointer] = [];
        }

        public Object(nint pointer) => Pointer = pointer;

        internal bool Alive => Heap.ContainsKey(Pointer);

        internal void Free() => Heap.Remove(Pointer);

        protected T Get<T>([CallerMemberName] string field = "") =>
            Heap[Pointer].TryGetValue(field, out var value) ? (T)value! : default!;

        protected void Set<T>(T value, [CallerMemberName] string field = "") =>
            Heap[Pointer][field] = value;

        public override bool Equals(object? other) =>
            other is Object native && native.Pointer == Pointer;

        public override int GetHashCode() => Pointer.GetHashCode();
    }

    // Il2Cpp's delegate type, made from a managed delegate and combined with + and -.
    public sealed class Action<T1, T2> {
        private readonly System.Action<T1, T2>? invoke;

        private Action(System.Action<T1, T2>? invoke) => this.invoke = invoke;

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) =>
            new(action);

        public static Action<T1, T2> operator +(Action<T1, T2>? a, Action<T1, T2>? b) =>
            new((System.Action<T1, T2>?)Delegate.Combine(a?.invoke, b?.invoke));

        public static Action<T1, T2> operator -(Action<T1, T2>? a, Action<T1, T2>? b) =>
            new((System.Action<T1, T2>?)Delegate.Remove(a?.invoke, b?.invoke));

        public void Invoke(T1 first, T2 second) => invoke?.Invoke(first, second);
    }
}
