/*
 * Starts the dedicated game server. The JSON config is loaded first, then an optional overlay
 * file, then command-line options, so each later layer overrides the earlier one. After that it
 * sizes the player limit, sets up logging and starts the server, adding any initial bots only once
 * startup has succeeded. Ctrl+C, POSIX signals and process exit all route to the same Stop. A
 * background console thread feeds stdin lines into the server's command queue while Run blocks the
 * main thread until the server stops.
 */
using DorviTec.Bots;
using DorviTec.Server;
using System.Runtime.InteropServices;

// RoyaleServer: the dedicated server host. Starts with the mode from its config or --mode: solo, duo, quad or team.
class Program
{
    /// <summary>
    /// Returns 0 after help or a normal shutdown, and 1 when the settings overlay cannot be applied
    /// or the server fails to start.
    /// </summary>
    static int Main(string[] args)
    {
        // ProcessPath can be null, so the app base directory is the fallback; by default the
        // config is server.json beside the executable.
        string exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        string configPath = Path.Combine(exeDir, "server.json");

        // Returns the token after the first occurrence of name, or null if the option is absent or
        // is the last token: with args {"--port","7777"}, Arg("--port") gives "7777", with
        // {"--port"} it gives null. The next token is taken as is, even if it starts with "--".
        string? Arg(string name)
        {
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length)
            {
                return null;
            }

            return args[i + 1];
        }

        // Help is checked anywhere in args and returns before the config is loaded, so it needs no
        // config file.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine("RoyaleServer [--config server.json] [--port N] [--mode solo|duo|quad|team] [--map file.map|procedural:size:seed] " +
                              "[--name text] [--max N] [--min N] [--bots N] [--fill-bots N] [--bot-difficulty easy|medium|hard|mixed] [--password text] [--admin-password text] [--zone-speed X] [--countdown S] [--public 0|1] [--description text] [--settings overlay.json] [--quiet]");
            Console.WriteLine("commands:\n" +
                              "  status                      server, match and performance summary\n" +
                              "  players                     list players (id, name, team, state, ping)\n" +
                              "  kick <id|name> [reason]     disconnect a player\n" +
                              "  ban <id|name>               ban a player's identity (data/bans.txt)\n" +
                              "  say <text>                  announce to everyone\n" +
                              "  start                       start the match now (skips the countdown)\n" +
                              "                              with manual_start: starts the countdown; 'start now' skips it, 'start cancel' stops it\n" +
                              "  manualstart [on|off]        matches start only when an admin says so (config: manual_start)\n" +
                              "  end                         end the running match\n" +
                              "  mode <solo|duo|quad|team>   change the game mode (lobby only; also for the next match)\n" +
                              "  map <file.map|procedural:size:seed>  load another map (lobby only, clients reconnect)\n" +
                              "  bots <n>                    add n bot players (in-process, same rules as players; up to 999)\n" +
                              "  bots off                    remove all bots\n" +
                              "  bots status                 what the bots are doing, their totals and think time\n" +
                              "  bots find <doing>           a bot doing that now (cover, healing ...): its id, for watch\n" +
                              "  zone                        show the zone schedule state\n" +
                              "  zone skip <seconds>         advance the zone clock (testing)\n" +
                              "  give <id> <item> [amount]   give an item (short name, see 'items')\n" +
                              "  items                       list item short names\n" +
                              "  forest                      the forest density (forest_density, read when the map loads) and what it did\n" +
                              "  animal <type> [id] [dist]   an animal in front of a player (boar, wolf, bear, polarbear, stag, chicken); 'animal list' counts them\n" +
                              "  oil <id> barrel|refinery|list   test: an oil barrel / a placed Small Oil Refinery in front of a player; list the refineries\n" +
                              "  heal <id> / kill <id>       testing helpers\n" +
                              "  god <id> [on|off]           no damage, no hunger or thirst (toggles without on/off)\n" +
                              "  time [hour|default]         the time of day, 0-24 or 14:30 (default: the game's usual daylight); alone: show it\n" +
                              "  weather [name]              auto, clear, overcast, fog, rain or storm; alone: show it\n" +
                              "  daylength [minutes]         minutes a whole day takes (0: the clock stands)\n" +
                              "  esp <id> [on|off]           admin ESP for that admin: every player and building, drawn in the game\n" +
                              "  watch <id> <target|off>     see through another player's eyes (their camera, aim and surroundings)\n" +
                              "  noclip <id> [on|off]        fly through everything (WASD, Space up, Ctrl down, Shift fast)\n" +
                              "  vanish <id> [on|off]        an admin invisible to every player and bot (no collision, no damage; they can only watch)\n" +
                              "  stamina <id> [on|off]       an admin's stamina never runs out\n" +
                              "  tp <id> <x> <z> [y]         teleport a player on foot (testing; y: onto a floor at that height)\n" +
                              "  perf                        tick timing and bandwidth\n" +
                              "  save                        write stats now\n" +
                              "  plugins [reload [name]|load <file>|unload <name>]   server mods (plugins folder)\n" +
                              "  quit                        stop the server");
            return 0;
        }

        string? cfgArg = Arg("--config");
        if (cfgArg != null)
        {
            // A full path matters because the config's directory later becomes the base directory
            // handed to GameServer.
            configPath = Path.GetFullPath(cfgArg);
        }

        // Load reports through created whether defaults were used; that flag only shows up in the
        // startup log line.
        ServerConfig cfg = ServerConfig.Load(configPath, out bool created);
        string? settingsArg = Arg("--settings");
        if (settingsArg != null)
        {
            // The overlay is applied before the individual options below, so those options still
            // win; an unreadable or invalid overlay aborts with exit code 1 and the message on
            // stderr.
            try
            {
                cfg = ServerConfig.Overlay(cfg, File.ReadAllText(settingsArg));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"--settings {settingsArg}: {e.Message}");
                return 1;
            }
        }
        // a is reused for every option; each value found replaces what the config and overlay set.
        string? a;
        if ((a = Arg("--port")) != null)
        {
            cfg.Port = int.Parse(a);
        }

        if ((a = Arg("--mode")) != null)
        {
            cfg.Mode = a;
        }

        if ((a = Arg("--map")) != null)
        {
            cfg.Map = a;
        }

        if ((a = Arg("--name")) != null)
        {
            cfg.ServerName = a;
        }

        if ((a = Arg("--max")) != null)
        {
            // Limited to 1..999 here, and again after all options for values that came from the
            // config or overlay.
            cfg.MaxPlayers = Math.Clamp(int.Parse(a), 1, 999);
        }

        if ((a = Arg("--min")) != null)
        {
            cfg.MinPlayers = int.Parse(a);
        }

        if ((a = Arg("--manual-start")) != null)
        {
            // Boolean options accept exactly "1", "true" or "yes" (case-sensitive); any other
            // value, "TRUE" included, turns the setting off.
            cfg.ManualStart = a == "1" || a == "true" || a == "yes";
        }

        if ((a = Arg("--mission")) != null)
        {
            cfg.Mission = a;
        }

        if ((a = Arg("--bots")) != null)
        {
            cfg.Bots = int.Parse(a);
        }

        if ((a = Arg("--fill-bots")) != null)
        {
            cfg.FillBotsTo = int.Parse(a);
        }

        if ((a = Arg("--bot-difficulty")) != null)
        {
            // Only a value BotDifficultyRules accepts is stored, trimmed and lowercased; otherwise
            // a hint is printed, the configured difficulty stays, and startup continues.
            if (BotDifficultyRules.TryParse(a, out _))
            {
                cfg.BotDifficulty = a.Trim().ToLowerInvariant();
            }
            else
            {
                Console.WriteLine($"--bot-difficulty: {a}? easy, medium, hard or mixed");
            }
        }

        if ((a = Arg("--admin-password")) != null)
        {
            cfg.AdminPassword = a;
        }

        if ((a = Arg("--password")) != null)
        {
            cfg.Password = a;
        }

        if ((a = Arg("--zone-speed")) != null)
        {
            // Invariant culture makes "1.5" parse the same on any system locale.
            cfg.Zone.Speed = float.Parse(a, System.Globalization.CultureInfo.InvariantCulture);
        }

        if ((a = Arg("--public")) != null)
        {
            cfg.Public = a == "1" || a == "true" || a == "yes";
        }

        if ((a = Arg("--description")) != null)
        {
            cfg.Description = a;
        }

        if ((a = Arg("--master-url")) != null)
        {
            cfg.MasterUrl = a;
        }

        if ((a = Arg("--countdown")) != null)
        {
            cfg.LobbyCountdown = float.Parse(a, System.Globalization.CultureInfo.InvariantCulture);
        }

        if ((a = Arg("--time")) != null)       // start time of day
        {
            cfg.TimeOfDay = float.Parse(a, System.Globalization.CultureInfo.InvariantCulture);
        }

        if ((a = Arg("--weather")) != null)    // start weather
        {
            cfg.Weather = a;
        }

        if ((a = Arg("--minimap")) != null)    // a minimap on every client's HUD
        {
            cfg.Minimap = a == "1" || a == "true" || a == "yes";
        }

        if ((a = Arg("--forest")) != null)
        {
            cfg.ForestDensity = int.Parse(a);
        }

        if ((a = Arg("--host-token")) != null)
        {
            cfg.HostToken = a;
        }

        // Covers a player limit that came from the file or overlay rather than --max: 0 becomes 1,
        // 5000 becomes 999.
        cfg.MaxPlayers = Math.Clamp(cfg.MaxPlayers, 1, 999);
        // Set before anything is logged, so quiet mode applies from the first line.
        Log.Quiet = args.Contains("--quiet");
        // Logging is initialised after the server exists because the log directory is resolved
        // through server.PathIn against the server's base directory.
        var server = new GameServer(cfg, Path.GetDirectoryName(configPath) ?? exeDir);
        Log.Init(server.PathIn(cfg.LogDir));
        Log.Info($"DorviTec dedicated server (protocol 42, 30 Hz) - config {configPath}{(created ? " (created with defaults)" : "")}");
        try
        {
            // Any exception during startup is logged with its message, then in full, and the
            // process exits with 1 without running the server.
            server.Start();
        }
        catch (Exception e)   // port taken, content missing: say so instead of dumping an unhandled exception
        {
            Log.Error($"startup failed: {e.Message}");
            Log.Info(e.ToString());
            return 1;
        }

        // Bots are added only after a successful Start.
        if (cfg.Bots > 0)
        {
            server.AddBots(cfg.Bots);
        }

        // Ctrl+C / Ctrl+Break: stop the server cleanly instead of killing the process.
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive, so Stop can run and Run below returns
            // normally.
            e.Cancel = true;
            Log.Info((e.SpecialKey == ConsoleSpecialKey.ControlBreak ? "Ctrl+Break" : "Ctrl+C") + ": stopping");
            server.Stop();
        };
        // SIGHUP/SIGTERM/SIGQUIT stop the server cleanly; on Windows a closed console window arrives as SIGHUP.
        var signalRegs = new System.Collections.Generic.List<PosixSignalRegistration>();
        foreach (PosixSignal sig in new[] { PosixSignal.SIGHUP, PosixSignal.SIGTERM, PosixSignal.SIGQUIT })
        {
            try
            {
                // After such a handler returns, the runtime goes on with the signal's default
                // termination, so the handler waits for ShutDown itself.
                signalRegs.Add(PosixSignalRegistration.Create(sig, ctx =>
                {
                    string what = OperatingSystem.IsWindows() && ctx.Signal == PosixSignal.SIGHUP ? "the console window was closed" : ctx.Signal.ToString();
                    Log.Info(what + ": stopping");
                    server.Stop();
                    server.ShutDown.Wait(4000);            // cleanup fits inside Windows' ~5 s grace
                }));
            }
            catch (PlatformNotSupportedException) { }   // signal not supported on this platform
        }
        // Covers an exit that bypasses the handlers above, giving cleanup up to 3 seconds.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            server.Stop();
            server.ShutDown.Wait(3000);
        };

        // The console thread reads stdin: 'quit', 'kick 1' and friends.
        var console = new Thread(() =>
        {
            try
            {
                // At an interactive console the loop never ends on its own; with redirected input
                // it ends once the server stops running.
                while (server.Running || !Console.IsInputRedirected)
                {
                    string? line = Console.ReadLine();
                    // A null line means end of input; redirected input then ends the thread while
                    // the server keeps running, while an interactive console retries every 200 ms.
                    if (line == null)
                    {
                        if (Console.IsInputRedirected)
                        {
                            break;   // stdin closed (detached/container run): just keep running
                        }

                        Thread.Sleep(200);
                        continue;
                    }

                    if (line.Trim().Length > 0)
                    {
                        // Blank lines are dropped; commands are queued for the server to handle,
                        // and replies come back through the callback onto the console.
                        server.EnqueueCommand(line, s => Console.WriteLine(s));
                    }
                }
            }
            catch { }
        })
        {
            IsBackground = true, Name = "console"
        };
        console.Start();

        Log.Info("type 'help' for commands");
        // Blocks the main thread until the server stops, after which Main returns 0.
        server.Run();
        return 0;
    }
}
