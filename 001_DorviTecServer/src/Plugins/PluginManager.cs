using System.Runtime.Loader;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace DorviTec.Server.Plugins;

/// <summary>
/// Compiles the plugins folder's .cs files with Roslyn and runs their <see cref="RoyalePlugin"/>s.
/// Each file lives in its own collectible load context, so it can be unloaded and loaded again
/// while the server runs; a file that doesn't compile is reported and the rest load on.
/// </summary>
public sealed class PluginManager
{
    // one loaded file: its load context and the plugins created from it
    sealed class PluginFile
    {
        public string Path = "";
        public AssemblyLoadContext Context = null!;
        public List<RoyalePlugin> Plugins = new();
    }

    readonly Func<RoyalePlugin, IServer> _api;
    readonly List<PluginFile> _files = new();
    static List<MetadataReference>? _refs;
    // the same implicit usings the server itself is built with, so plugin code reads like it
    static readonly SyntaxTree _usings = CSharpSyntaxTree.ParseText(
        "global using System; global using System.Collections.Generic; global using System.IO; global using System.Linq; global using System.Net.Http; global using System.Threading; global using System.Threading.Tasks;");

    /// <summary>The plugins folder; each plugin's config/ and data/ live below it.</summary>
    public string Folder { get; }
    /// <summary>Every loaded plugin.</summary>
    public IEnumerable<RoyalePlugin> All => _files.SelectMany(f => f.Plugins);
    /// <summary>Raised for each plugin just before it is dropped, so the server can drop what it registered.</summary>
    public event Action<RoyalePlugin>? Unloading;

    /// <param name="api">Gives each new plugin its server API.</param>
    public PluginManager(string folder, Func<RoyalePlugin, IServer> api)
    {
        Folder = Path.GetFullPath(folder);
        _api = api;
    }

    /// <summary>Loads every .cs file in the folder, creating the folder (and its config/) when missing.</summary>
    public void LoadAll()
    {
        // ServerApi writes each plugin's settings into config/ without creating it
        Directory.CreateDirectory(Path.Combine(Folder, "config"));
        foreach (var f in SourceFiles())
        {
            string reply = Load(f, out bool ok);
            if (ok) Log.Info(reply); else Log.Error(reply);
        }
    }

    /// <summary>Runs a hook on every plugin; a plugin that throws is logged and the others still run.</summary>
    public void Call(Action<RoyalePlugin> hook)
    {
        // a copy: a hook may load or unload plugins through RunCommand
        foreach (var p in All.ToList())
        {
            try { hook(p); }
            catch (Exception ex) { Log.Error($"plugin {p.Name}: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    /// <summary>Asks every plugin; false as soon as one refuses. A plugin that throws doesn't refuse.</summary>
    public bool Allow(Func<RoyalePlugin, bool> hook)
    {
        foreach (var p in All.ToList())
        {
            try { if (!hook(p)) return false; }
            catch (Exception ex) { Log.Error($"plugin {p.Name}: {ex.GetType().Name}: {ex.Message}"); }
        }
        return true;
    }

    /// <summary>Reloads the plugin (or file) of that name, or with null everything: files that were
    /// deleted are dropped and new ones loaded. Returns the console's reply.</summary>
    public string Reload(string? name)
    {
        if (name != null)
            return Load(Find(name)?.Path ?? Path.Combine(Folder, name + ".cs"));
        foreach (var f in _files.ToList()) Unload(f);
        var sb = new StringBuilder();
        foreach (var f in SourceFiles()) sb.AppendLine(Load(f));
        return sb.Length == 0 ? $"no plugins in {Folder}" : sb.ToString().TrimEnd();
    }

    /// <summary>Compiles and loads one .cs file, replacing what it loaded before. Returns the console's reply:
    /// what was loaded, or the compile errors.</summary>
    public string Load(string path) => Load(path, out _);

    /// <summary>Unloads the plugin of that name (with the others from its file). Returns the console's reply.</summary>
    public string UnloadByName(string name)
    {
        var f = Find(name);
        if (f == null) return $"no plugin '{name}' loaded";
        Unload(f);
        return $"unloaded {Names(f)} ({System.IO.Path.GetFileName(f.Path)})";
    }

    /// <summary>The loaded plugins, one a line, for the console.</summary>
    public string List()
    {
        if (_files.Count == 0) return $"no plugins loaded ({Folder})";
        var sb = new StringBuilder($"plugins in {Folder}:");
        foreach (var f in _files)
            foreach (var p in f.Plugins) sb.Append($"\n  {p.Name} ({System.IO.Path.GetFileName(f.Path)})");
        return sb.ToString();
    }

    string Load(string path, out bool ok)
    {
        ok = false;
        path = Path.GetFullPath(path);
        string file = Path.GetFileName(path);
        // loading a file again replaces what it loaded before
        var old = _files.FirstOrDefault(f => f.Path == path);
        if (old != null) Unload(old);
        if (!File.Exists(path)) return old != null ? $"{file}: file is gone, {Names(old)} unloaded" : $"{file}: no such file";

        var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: path);
        var comp = CSharpCompilation.Create("plugin." + Path.GetFileNameWithoutExtension(path), new[] { tree, _usings }, References(),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        using var ms = new MemoryStream();
        var result = comp.Emit(ms);
        if (!result.Success)
        {
            var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            return $"{file}: {errors.Count} compile error(s), not loaded\n  " + string.Join("\n  ", errors);
        }
        ms.Position = 0;
        var loaded = new PluginFile { Path = path, Context = new AssemblyLoadContext("plugin " + file, isCollectible: true) };
        _files.Add(loaded);
        try
        {
            var asm = loaded.Context.LoadFromStream(ms);
            foreach (var t in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(RoyalePlugin)) && !t.IsAbstract))
            {
                var p = (RoyalePlugin)Activator.CreateInstance(t)!;
                p.Server = _api(p);
                loaded.Plugins.Add(p);
            }
            foreach (var p in loaded.Plugins) p.OnLoad();
        }
        catch (Exception ex)
        {
            // whatever the file registered before failing is dropped with it
            Unload(loaded);
            var inner = ex is System.Reflection.TargetInvocationException { InnerException: { } ie } ? ie : ex;
            return $"{file}: failed to start, not loaded: {inner.GetType().Name}: {inner.Message}";
        }
        if (loaded.Plugins.Count == 0)
        {
            Unload(loaded);
            return $"{file}: no RoyalePlugin class in it";
        }
        ok = true;
        return $"loaded {Names(loaded)} ({file})";
    }

    void Unload(PluginFile f)
    {
        foreach (var p in f.Plugins) Unloading?.Invoke(p);
        _files.Remove(f);
        f.Context.Unload();
    }

    // by plugin name first, then by file name
    PluginFile? Find(string name) =>
        _files.FirstOrDefault(f => f.Plugins.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        ?? _files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Path).Equals(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));

    static string Names(PluginFile f) => string.Join(", ", f.Plugins.Select(p => p.Name));

    IEnumerable<string> SourceFiles() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.cs").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();

    // the framework's assemblies and every one the server has loaded (its own included), one per name,
    // so a plugin compiles against the very types the server hands it
    static List<MetadataReference> References() => _refs ??=
        ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location))
            .Append(typeof(RoyalePlugin).Assembly.Location)
            .Where(File.Exists)
            .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Select(g => (MetadataReference)MetadataReference.CreateFromFile(g.First()))
            .ToList();
}
