// Stand-in for MelonLoader, the mod's host: the mod base class, logging to the console,
// preferences kept in UserData/MelonPreferences.cfg, and native hooks.
using System.Globalization;
using System.Runtime.InteropServices;

namespace MelonLoader {
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute {
        /// <summary>
        /// The arguments are dropped here, while MelonLoader's attribute keeps them as properties
        /// such as Name and Version.
        /// </summary>
        public MelonInfoAttribute(
            Type type, string name, string version, string author, string? downloadLink) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute {
        public MelonGameAttribute(string developer, string name) { }
    }

    public abstract class MelonMod {
        public MelonLogger.Instance LoggerInstance => new(GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger {
        public static void Msg(string text) => Write("", text);
        public static void Warning(string text) => Write("[Warning] ", text);
        public static void Error(string text) => Write("[Error] ", text);

        private static void Write(string level, string text) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {level}{text}");

        public sealed class Instance(string name) {
            public void Msg(string text) => MelonLogger.Msg($"[{name}] {text}");
        }
    }

    public static class MelonPreferences {
        private static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);

        // "[Category]" lines, each followed by its "Key = value" lines.
        internal static Dictionary<string, Dictionary<string, string>> Read() {
            var file = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return file;
            var section = new Dictionary<string, string>();
            foreach (var line in File.ReadLines(FilePath).Select(l => l.Trim())) {
                if (line.StartsWith('[')) file[line[1..^1]] = section = [];
                else if (line.Split('=', 2) is [var key, var value]) section[key.Trim()] = value.Trim();
            }
            return file;
        }

        internal static void Write(string category, string key, string value) {
            var file = Read();
            if (!file.TryGetValue(category, out var section)) file[category] = section = [];
            section[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Values are written unquoted through Convert.ToString, so a string entry is not valid
            // TOML, the format MelonLoader uses for this file.
            File.WriteAllLines(FilePath, file.SelectMany(s =>
                s.Value.Select(e => $"{e.Key} = {e.Value}").Prepend($"[{s.Key}]")));
        }
    }

    public sealed class MelonPreferences_Category(string identifier) {
        public MelonPreferences_Entry<T> CreateEntry<T>(string entry, T defaultValue) {
            string? saved = MelonPreferences.Read().GetValueOrDefault(identifier)?.GetValueOrDefault(entry);
            return new(identifier, entry, saved is null ? defaultValue
                : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    public sealed class MelonPreferences_Entry<T>(string category, string identifier, T value) {
        public T Value { get; set; } = value;
        public void Save() => MelonPreferences.Write(
            category, identifier, Convert.ToString(Value, CultureInfo.InvariantCulture)!);
    }
}

namespace MelonLoader.NativeUtils {
    // Code at an address is modelled as a slot holding the function pointer that runs there:
    // attaching writes the detour into it, and the trampoline runs what was there before.
    public sealed class NativeHook<T>(nint target, nint detour) where T : Delegate {
        private nint original;
        public T Trampoline { get; private set; } = null!;
        public bool IsHooked { get; private set; }

        public void Attach() {
            if (IsHooked) return;
            original = Marshal.ReadIntPtr(target);
            // .NET hands back the managed delegate behind a pointer that it made itself.
            var code = Marshal.GetDelegateForFunctionPointer(original, typeof(T));
            Trampoline = code as T ?? (T)Delegate.CreateDelegate(typeof(T), code.Target, code.Method);
            Marshal.WriteIntPtr(target, detour);
            IsHooked = true;
        }

        public void Detach() {
            if (!IsHooked) return;
            Marshal.WriteIntPtr(target, original);
            IsHooked = false;
        }
    }
}
