/*
 * Compiles plugin sources that the harness writes into a fresh server's plugins folder before
 * start, then checks them through console commands and a connected client. The Greeter source
 * keeps its own state, the names of joined players and a tick count, and shows it through the
 * console commands it registers; the tests unload, load and reload it, watch its hooks fire, and
 * see a file that fails to compile reported while the others still load.
 */
using DorviTec;
using DorviTec.Net;
using Xunit;

namespace DorviTec.Tests;

/// <summary>Plugins written into the server's plugins/ folder, driven through its console and a client.</summary>
public class PluginTests
{
    /// <summary>
    /// Held as source text and compiled by the server; the "seen" command is the only way these
    /// tests read its list and counter.
    /// </summary>
    const string Greeter = """
        using DorviTec.Server.Plugins;
        public class Greeter : RoyalePlugin
        {
            readonly List<string> _seen = new();
            int _ticks;
            public override void OnLoad()
            {
                Server.AddConsoleCommand(this, "hello", a => "hi " + string.Join(" ", a));
                Server.AddConsoleCommand(this, "seen", a => "seen " + string.Join(",", _seen) + " ticks " + _ticks);
                Server.AddChatCommand(this, "greet", (p, a) => p.Message("greetings " + p.Name));
            }
            public override void OnTick() => _ticks++;
            public override void OnPlayerConnected(IPlayer p) => _seen.Add(p.Name);
            public override void OnPlayerDamage(DamageInfo d) => d.Cancel = true;
        }
        """;

    /// <summary>
    /// The files callback runs right after the harness makes its temporary folder, so every plugin
    /// is on disk before the server is built; with MinPlayers at 1 a lone client is enough for the
    /// match to reach Playing.
    /// </summary>
    static ServerHarness Start(params (string File, string Code)[] plugins) => new(setup: cfg => { cfg.Mode = "training"; cfg.MinPlayers = 1; cfg.LoadWaitMax = 0; }, files: dir =>
    {
        Directory.CreateDirectory(Path.Combine(dir, "plugins"));
        foreach (var (f, code) in plugins) File.WriteAllText(Path.Combine(dir, "plugins", f), code);
    });

    [Fact]
    public void PluginLoadsAtStartAnswersUnloadsAndComesBack()
    {
        using var h = Start(("Greeter.cs", Greeter));
        string list = h.Command("plugins");
        Assert.Contains("Greeter (Greeter.cs)", list);
        Assert.Contains("hello", list);
        Assert.Equal("hi a b", h.Command("hello a b"));

        // The lowercase name still finds Greeter.
        Assert.Contains("unloaded Greeter", h.Command("plugins unload greeter"));
        Assert.DoesNotContain("Greeter", h.Command("plugins"));
        // The server's reply to an unknown command holds no "hi", so this passes only once the
        // handler has gone with the plugin.
        Assert.DoesNotContain("hi", h.Command("hello x"));

        Assert.Contains("loaded Greeter", h.Command("plugins load Greeter"));
        Assert.Equal("hi y", h.Command("hello y"));
        Assert.Contains("loaded Greeter", h.Command("plugins reload"));
        Assert.Equal("hi z", h.Command("hello z"));
    }

    [Fact]
    public void HooksRunAndTheChatCommandAnswers()
    {
        using var h = Start(("Greeter.cs", Greeter));
        var c = h.Connect("Bob", s => s.Match.Phase == MatchPhase.Playing, 8000);
        // Needs Bob among the joined and a tick count past zero, so both the connect hook and the
        // tick hook have run.
        Assert.True(ServerHarness.Wait(() => h.Command("seen").Contains("seen Bob ticks ") && !h.Command("seen").EndsWith(" 0"), 10000));

        string? notice = null;
        c.Notice += n => { if (n.StartsWith("greetings")) notice = n; };
        c.Chat("/greet", false);
        Assert.True(ServerHarness.Pump(c, _ => notice != null, 10000));
        Assert.Equal("greetings Bob", notice);

        // the plugin cancels every hit, so a heavy one leaves Bob on his feet
        Assert.Equal(MatchPhase.Playing, c.Match.Phase);
        Assert.Equal("Bob: Walk", h.Command("down Bob"));
    }

    [Fact]
    public void ACompileErrorIsReportedAndTheServerGoesOn()
    {
        // Assigning a string to an int field is error CS0029; Greeter comes second to show that
        // one failing file stops no other.
        using var h = Start(("Bad.cs", "public class Bad : DorviTec.Server.Plugins.RoyalePlugin { int X = \"text\"; }"), ("Greeter.cs", Greeter));
        string reply = h.Command("plugins reload");
        Assert.Contains("Bad.cs: 1 compile error(s)", reply);
        Assert.Contains("CS0029", reply);
        Assert.Contains("loaded Greeter", reply);
        Assert.Equal("hi ok", h.Command("hello ok"));
    }
}
