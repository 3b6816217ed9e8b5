using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

// Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded by the example's host in a fresh folder, with its console output captured; Dispose unloads it.</summary>
sealed class Loaded : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "bss-" + Guid.NewGuid().ToString("N"));
    public readonly List<BaseUnityPlugin> Plugins;
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    /// <summary>Writes each (file name, text) into the config folder before the plug-in loads.</summary>
    public Loaded(params (string file, string text)[] configFiles)
    {
        Directory.CreateDirectory(ConfigDir);
        foreach (var (file, text) in configFiles) File.WriteAllText(Path.Combine(ConfigDir, file), text);
        // The legacy config cache lives for the process, as in the game; each test is a new install.
        ((Dictionary<string, ConfigFile>)typeof(BetterSolarSystem.Plugin).Assembly.GetType("BetterSolarSystem.ConfigMigration")
            .GetField("LegacyFiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        Console.SetOut(output);
        Plugins = Host.LoadPlugins(Dir);
    }

    /// <summary>A plug-in config that selects this preset, plus any further lines.</summary>
    public static (string, string) Preset(string preset, string more = "")
        => ("elvilix.BetterSolarSystem.cfg", $"[Balance / 平衡]\nPreset / 预设 = {preset}\n{more}");

    public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
    public ConfigFile Config => Plugins[0].Config;
    public string Output => output.ToString();

    public void Dispose()
    {
        foreach (var plugin in Plugins) Host.Call(plugin, "OnDestroy");
        Console.SetOut(console);
        Directory.Delete(Dir, true);
    }
}
