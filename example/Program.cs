// Plays the loader's and the game's part, so that the mod runs here as it does in the game:
//   solo --round S --warning S        a round of S seconds, the game's warning S seconds before its end
//   host --port N --round S --warning S   the same round, served to the clients on 127.0.0.1:N
//   client --port N --seconds S       joins the host on 127.0.0.1:N for S seconds, no round of its own
// and in each: --set "<entry label>=<value>" (repeatable) as in the config menu, --debug.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppGame.Gameplay;
using MelonLoader;
using POGMods.Config;
using Unity.Netcode;
using UnityEngine;

var mode = args.FirstOrDefault();
if (mode is not ("solo" or "host" or "client"))
{
    Console.Error.WriteLine("usage: solo|host|client [--port N] [--round S] [--warning S] [--seconds S] [--set \"label=value\"]... [--debug]");
    return 2;
}
float Option(string name, float fallback)
{
    var i = Array.IndexOf(args, name);
    return i < 0 ? fallback : float.Parse(args[i + 1], CultureInfo.InvariantCulture);
}
MelonDebug.Enabled = args.Contains("--debug");

// The loader: finds the mod through its MelonInfo, creates it, gives it its logger and starts it.
var info = Assembly.Load("POGTimer").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.LoggerInstance = new MelonLogger.Instance(info.Name);
mod.OnInitializeMelon();
try
{
    Menu.ShowAndSet(info.Name, args.Where((_, i) => i > 0 && args[i - 1] == "--set"));
}
catch (FileNotFoundException)
{
    Console.WriteLine("No config menu: POGMods.Config is not loaded.");
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

// The game: its network session and its round, which starts after a second.
NetworkManager? network = null;
if (mode != "solo")
{
    network = new NetworkManager();
    if (mode == "host")
        network.StartHost((int)Option("--port", 7777));
    else
        network.StartClient((int)Option("--port", 7777));
}
var round = mode == "client" ? null : new GameMode_Round { RoundTime = Option("--round", 60) };
GameMode_Round.Instance = round;
var warning = Option("--warning", 30);
var end = round == null ? Option("--seconds", 30) : 1 + round.RoundTime + 2;

// The engine: about 30 frames a second in real time; each change of what is drawn is printed.
var clock = Stopwatch.StartNew();
var last = 0.0;
var shown = "";
while (last < end)
{
    Thread.Sleep(33);
    var now = clock.Elapsed.TotalSeconds;
    if (round != null && now >= 1)
    {
        round.m_gameStarted = true;
        round.ElapsedGameTime = Math.Min((float)now - 1, round.RoundTime);
        round.m_playedWarning |= round.RoundTime - round.ElapsedGameTime <= warning;
    }
    Engine.RunFrame((float)(now - last));
    last = now;
    mod.OnUpdate();

    var drawn = string.Join(" | ", Engine.Drawn.Select(d => $"\"{d.Text}\" {d.Rect.x},{d.Rect.y} {d.Color}"));
    if (drawn != shown)
        Console.WriteLine($"[{now,6:0.00}s] {(drawn == "" ? "nothing drawn" : drawn)}");
    shown = drawn;
}
network?.Shutdown();
return 0;

static class Menu
{
    /// <summary>Kept apart so that a missing POGMods.Config fails here, where it is caught.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowAndSet(string modName, IEnumerable<string> sets)
    {
        var page = POGConfig.Pages[modName];
        foreach (var set in sets)
        {
            var i = set.LastIndexOf('=');
            if (i < 0)
                throw new ArgumentException($"--set \"{set}\": expected \"<entry label>=<value>\"");
            page.Set(set[..i], set[(i + 1)..]);
        }
        Console.WriteLine(page);
    }
}
