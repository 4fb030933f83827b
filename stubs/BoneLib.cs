// Stand-in for BoneLib's BoneMenu: pages of elements that a person selects. Pages keep their
// elements and sub-pages so that a host can list them.
using UnityEngine;

namespace BoneLib.BoneMenu {
    public abstract class Element(string name, Color color) {
        public string ElementName { get; set; } = name;
        public Color ElementColor { get; set; } = color;
        public string ElementTooltip { get; set; } = "";
        public virtual string Shown => ElementName;
        public abstract void Select();
    }

    public sealed class FunctionElement(string name, Color color, Action? callback)
        : Element(name, color) {
        public override void Select() => callback?.Invoke();
    }

    public sealed class BoolElement(string name, Color color, bool value, Action<bool> callback)
        : Element(name, color) {
        public bool Value { get; set; } = value;
        public override string Shown => $"{ElementName}: {(Value ? "on" : "off")}";
        public override void Select() => callback(Value = !Value);
    }

    public sealed class IntElement(
        string name, Color color, int value, int increment, int min, int max, Action<int> callback)
        : Element(name, color) {
        public int Value { get; set; } = value;
        public override string Shown => $"{ElementName}: {Value}";
        public override void Select() => Step(1);
        public void Step(int direction) =>
            callback(Value = Math.Clamp(Value + direction * increment, min, max));
    }

    public sealed class EnumElement(string name, Color color, Enum value, Action<Enum> callback)
        : Element(name, color) {
        public Enum Value { get; private set; } = value;
        public override string Shown => $"{ElementName}: {Value}";

        // Moves to the next value, after the last back to the first.
        public override void Select() {
            var values = Enum.GetValues(Value.GetType());
            int next = (Array.IndexOf(values, Value) + 1) % values.Length;
            callback(Value = (Enum)values.GetValue(next)!);
        }
    }

    public sealed class Page(string name, Color color) {
        public static Page? Root { get; set; }
        public string Name { get; } = name;
        public Color Color { get; } = color;
        public List<Element> Elements { get; } = [];
        public List<Page> Pages { get; } = [];

        public Page CreatePage(string name, Color color) => Add(Pages, new Page(name, color));

        public FunctionElement CreateFunction(string name, Color color, Action? callback) =>
            Add(Elements, new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(Elements, new BoolElement(name, color, value, callback));

        public IntElement CreateInt(string name, Color color, int value, int increment,
            int min, int max, Action<int> callback) =>
            Add(Elements, new IntElement(name, color, value, increment, min, max, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
            Add(Elements, new EnumElement(name, color, value, callback));

        public void RemovePage(Page page) => Pages.Remove(page);

        private static T Add<T, TList>(List<TList> list, T item) where T : TList {
            list.Add(item);
            return item;
        }
    }
}
