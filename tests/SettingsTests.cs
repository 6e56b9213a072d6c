/*
 * Tests PPRConfig binding: defaults after load, values read from a ConfigFile and clamped, and a
 * fresh file written with every entry. Tests that point PPRConfig at another file call Init with
 * the plugin's Config in finally, so later tests see the defaults again.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using PPR;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void LoadBindsDefaultsAndLogs()
    {
        Assert.Contains("PPR v1.2.6 loaded.", Host.LoadLog);
        Assert.True(PPRConfig.Enable.Value);
        Assert.Equal(0.1f, PPRConfig.ParryWindow.Value);
        Assert.Equal("vfx_blocked", PPRConfig.VFXPrefab.Value);
        Assert.Equal(2f, PPRConfig.NormalParryReflectDamageMult.Value);
    }

    [Fact]
    public void FileValueIsUsedAndKeptInRange()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "[Perfect Parry]\n(Parry) Detection Window (sec) = 0.5\n\n" +
            "[Perfect Parry - Damage Reduction]\n# a comment\n(Damage Reduction) Reduction Rate (%) = 30\n");
        try
        {
            PPRConfig.Init(new ConfigFile(path, true));
            Assert.Equal(30f, PPRConfig.DamageReductionPercent.Value);
            // The file's 0.5 is held in range at 0.24, while the absent counter window falls back
            // to its default of 1.
            Assert.Equal(0.24f, PPRConfig.ParryWindow.Value);
            Assert.Equal(1f, PPRConfig.CounterWindow.Value);
        }
        finally
        {
            PPRConfig.Init(Host.Plugin.Config);
            File.Delete(path);
        }
        Assert.Equal(0.1f, PPRConfig.ParryWindow.Value);
    }

    [Fact]
    public void MissingFileIsWrittenWithEveryEntry()
    {
        // The random directory does not exist yet, so the file and its directory are both expected
        // to be created.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "PPR.cfg");
        try
        {
            PPRConfig.Init(new ConfigFile(path, true));
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(4, lines.Count(l => l.StartsWith("[")));
            // Four section headers and 18 entries are expected, with blank and comment lines
            // skipped.
            Assert.Equal(18, lines.Count(l => l.Length > 0 && l[0] != '#' && l[0] != '['));
            Assert.Contains("(Effect) Custom Color (Hex) = #4DB8FF", lines);
        }
        finally
        {
            PPRConfig.Init(Host.Plugin.Config);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
