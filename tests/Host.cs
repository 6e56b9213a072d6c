// Loads the plugin once for the run, as the example does, and builds the game objects tests use.
using System;
using System.IO;
using BepInEx.Configuration;
using PPR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    public static Plugin Plugin { get; private set; }
    public static string LoadLog { get; }

    static Host()
    {
        LoadLog = Capture(() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        new GameObject("_GameMain").AddComponent<Game>();
    }

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Runs the action with the entry set to the value, then puts the old value back.</summary>
    public static void With<T>(ConfigEntry<T> entry, T value, Action action)
    {
        T old = entry.Value;
        entry.Value = value;
        try { action(); }
        finally { entry.Value = old; }
    }
}
