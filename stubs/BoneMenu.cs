// Stand-in for BoneLib's BoneMenu, the in-game menu, which can't be had here: pages keep their
// sub-pages and elements by name, and an element is set from text or pressed as a player would.
// Dialogs are written to the console.
using UnityEngine;

namespace BoneLib.BoneMenu;

public sealed class Page {
    public static Page Root { get; } = new();

    private Page() { }

    public Dictionary<string, Page> Pages { get; } = new();
    public Dictionary<string, Element> Elements { get; } = new();

    public Page CreatePage(string name, Color color, int maxElements, bool createLink) => Pages[name] = new Page();

    public Element CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
        Add(new ValueElement(name, text => callback(
            Enum.GetValues(value.GetType()).Cast<Enum>().FirstOrDefault(v => v.ToString().Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"{text} is not a {value.GetType().Name}."))));

    public Element CreateString(string name, Color color, string value, Action<string> callback) =>
        Add(new ValueElement(name, callback));

    public Element CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
        Add(new ValueElement(name, text => callback(Math.Clamp(int.Parse(text), min, max))));

    public Element CreateFunction(string name, Color color, Action action) => Add(new FunctionElement(name, action));

    private Element Add(Element element) => Elements[element.Name] = element;
}

public abstract class Element {
    protected Element(string name) => Name = name;

    public string Name { get; }
    public virtual void Set(string text) => throw new InvalidOperationException($"{Name} takes no value.");
    public virtual void Press() => throw new InvalidOperationException($"{Name} is not a function.");
}

internal sealed class ValueElement : Element {
    private readonly Action<string> _set;
    public ValueElement(string name, Action<string> set) : base(name) => _set = set;
    public override void Set(string text) => _set(text);
}

internal sealed class FunctionElement : Element {
    private readonly Action _action;
    public FunctionElement(string name, Action action) : base(name) => _action = action;
    public override void Press() => _action();
}

public static class Menu {
    /// <summary>
    /// This stub only prints the title and message: the icon goes unused and neither confirm nor
    /// cancel is ever called. BoneLib instead shows an in-game dialog whose buttons run them.
    /// </summary>
    public static void DisplayDialog(string title, string message, Texture2D? icon, Action? confirm, Action? cancel) =>
        Console.WriteLine($"{title}: {message}");
}
