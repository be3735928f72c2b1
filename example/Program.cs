// The start: does the host's part. It loads the plugin as BepInEx does, starts the world, then
// reads console lines from standard input until end of input or "quit".
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

public static class Host
{
    // Loads the plugin from the given location, with the settings under the working folder.
    public static TelneRex.Plugin Load(string location)
    {
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        var plugin = BepInEx.Bootstrap.Chainloader.LoadPlugin<TelneRex.Plugin>(location);
        GameWorld.Start();
        return plugin;
    }

    private static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

    // Runs one console line: a host line, else a registered console command.
    public static void Run(string line)
    {
        var a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        var player = GameWorld.Player;
        switch (a[0])
        {
            case "spawn":
                var prefab = ZNetScene.instance.GetPrefab(a[1]);
                if (prefab == null) { Terminal.Print("spawn: no prefab " + a[1]); break; }
                var pos = a.Length >= 5 ? new Vector3(F(a[2]), F(a[3]), F(a[4])) : player.transform.position + player.transform.forward * 3f;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, a.Length >= 6 ? F(a[5]) : 0f, 0f));
                Terminal.Print("Spawned " + go.name + " at " + go.transform.position.ToString("F2"));
                break;
            case "wait":
                Loop.Advance(F(a[1]));
                break;
            default:
                GameWorld.Terminal.TryRunCommand(line);
                break;
        }
        Loop.RunStarts();
    }
}

public static class Program
{
    public static void Main()
    {
        Host.Load(typeof(TelneRex.Plugin).Assembly.Location);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Host.Run(line);
    }
}
