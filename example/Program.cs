// The start: does the mod loader's part (adds Plugin to a GameObject) and the game's part.
using System;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("== Load: the loader adds Plugin to a GameObject ==");
        PPR.Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<PPR.Plugin>();
        Console.WriteLine($"Settings from {plugin.Config.ConfigFilePath}: effect {PPR.PPRConfig.VFXPrefab.Value}, parry window {PPR.PPRConfig.ParryWindow.Value}s");
        new GameObject("_GameMain").AddComponent<Game>();
    }
}
