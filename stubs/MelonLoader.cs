// Stand-in for MelonLoader, the mod loader, which can't be had here: the mod base class that
// stubs/Host drives frame by frame, its console logger and the attribute that registers a mod.
namespace MelonLoader;

public abstract class MelonMod {
    public MelonLogger.Instance LoggerInstance { get; }

    protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Name);

    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger {
    /// <summary>Writes each message as one console line, tagged with the mod's name.</summary>
    public sealed class Instance {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Warning(string text) => Console.WriteLine($"[{_name}] Warning: {text}");
        public void Error(string text) => Console.WriteLine($"[{_name}] Error: {text}");
    }
}

/// <summary>Names the mod's type in its assembly, so the loader can find and create it.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute {
    public MelonInfoAttribute(Type type, string name, string version, string author) {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}
