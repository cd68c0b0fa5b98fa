using System.Reflection;
using DorviTec.Server.Plugins;
using Xunit;

namespace DorviTec.Tests;

/// <summary>Stands in for the server's API: records the console commands plugins add; every other call does nothing.</summary>
public class RecordingServer : DispatchProxy
{
    public readonly Dictionary<string, Func<string[], string>> ConsoleCmds = new();
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == nameof(IServer.AddConsoleCommand)) ConsoleCmds[(string)args![1]!] = (Func<string[], string>)args[2]!;
        return null;
    }
}

public class PluginTests
{
    const string Greeter = """
        using DorviTec.Server.Plugins;
        public class Greeter : RoyalePlugin
        {
            public override void OnLoad() => Server.AddConsoleCommand(this, "hello", a => "hi " + string.Join(" ", a));
            public override void OnPlayerDamage(DamageInfo d) => d.Damage *= MUL;
        }
        """;

    [Fact]
    public void PluginLoadsRunsHooksAnswersReloadsAndUnloads()
    {
        string dir = Directory.CreateTempSubdirectory("plugins-").FullName;
        string file = Path.Combine(dir, "Greeter.cs");
        File.WriteAllText(file, Greeter.Replace("MUL", "2"));
        var api = DispatchProxy.Create<IServer, RecordingServer>();
        var mgr = new PluginManager(dir, _ => api);
        var unloaded = new List<string>();
        mgr.Unloading += p => unloaded.Add(p.Name);

        mgr.LoadAll();
        Assert.Equal("Greeter", Assert.Single(mgr.All).Name);
        var info = new DamageInfo { Damage = 10 };
        mgr.Call(p => p.OnPlayerDamage(info));
        Assert.Equal(20, info.Damage);
        Assert.Equal("hi Bob", ((RecordingServer)(object)api).ConsoleCmds["hello"](new[] { "Bob" }));

        // loading the edited file replaces the old plugin with the new code
        File.WriteAllText(file, Greeter.Replace("MUL", "3"));
        Assert.Contains("loaded Greeter", mgr.Load(file));
        info.Damage = 10;
        mgr.Call(p => p.OnPlayerDamage(info));
        Assert.Equal(30, info.Damage);
        Assert.Single(mgr.All);

        Assert.Contains("unloaded Greeter", mgr.UnloadByName("greeter"));
        Assert.Empty(mgr.All);
        Assert.Equal(new[] { "Greeter", "Greeter" }, unloaded);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CompileErrorIsReportedAndTheOtherPluginsStillLoad()
    {
        string dir = Directory.CreateTempSubdirectory("plugins-").FullName;
        File.WriteAllText(Path.Combine(dir, "Bad.cs"), "public class Bad : DorviTec.Server.Plugins.RoyalePlugin { int X = \"text\"; }");
        File.WriteAllText(Path.Combine(dir, "Good.cs"), "public class Good : DorviTec.Server.Plugins.RoyalePlugin { }");
        var mgr = new PluginManager(dir, _ => DispatchProxy.Create<IServer, RecordingServer>());

        string reply = mgr.Reload(null);
        Assert.Contains("Bad.cs", reply);
        Assert.Contains("CS0029", reply);
        Assert.Contains("loaded Good", reply);
        Assert.Equal("Good", Assert.Single(mgr.All).Name);
        Directory.Delete(dir, true);
    }
}
