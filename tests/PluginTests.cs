using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Harmony patches and the plugin's settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the plugin once, as the example host does, in a folder of its own, then plays levels
// with the settings each test writes to the config file.
public class PluginTests
{
    private static readonly StringWriter Log = new StringWriter();
    private static readonly string LoadLog, ConfigPath, Defaults;
    private static readonly RunManager Run;
    private static readonly Level Warehouse = new Level { name = "Level - Warehouse", NarrativeName = "Rusty Warehouse", HasEnemies = true };
    private static readonly Level Sunstone = new Level { name = "Level - Desert", NarrativeName = "Sunstone Valley Resort", HasEnemies = true };
    private static GameObject level;

    static PluginTests()
    {
        // A fresh folder per run means the plugin writes its config anew under BepInEx/config and
        // reads nothing left by an earlier run.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("sturdyfloors").FullName);
        // The stub logger writes to the console, so redirecting it first lets LoadLog keep the
        // messages printed while the plugin loads.
        Console.SetOut(Log);
        new GameObject("BepInEx_Manager").AddComponent<SturdyFloors.Plugin>();
        LoadLog = Log.ToString();
        ConfigPath = Path.GetFullPath("BepInEx/config/melretix.SturdyFloors.cfg");
        // NewLevel always starts from this text, so a setting written by one test never carries
        // into the next.
        Defaults = File.ReadAllText(ConfigPath);
        Run = new GameObject("RunManager").AddComponent<RunManager>();
    }

    // Writes the default config with the given "Key = value" settings, then starts a level.
    private static LevelGenerator NewLevel(params string[] settings)
    {
        string text = Defaults;
        // The key is the setting's first word, and (?m) makes ^ and $ match single lines. For
        // example, "NoMonsters = true" replaces the line "NoMonsters = False". A key that is not
        // in the file leaves the text unchanged.
        foreach (string s in settings) text = Regex.Replace(text, $"(?m)^{s.Split(' ')[0]} = .*$", s);
        File.WriteAllText(ConfigPath, text);
        if (level != null) UnityEngine.Object.Destroy(level);
        // Clearing the log here means assertions on Log.ToString() see only what this level
        // printed.
        Log.GetStringBuilder().Clear();
        Run.SetRunLevel();
        level = new GameObject("Level");
        LevelGenerator generator = level.AddComponent<LevelGenerator>();
        generator.Generate();
        return generator;
    }

    private static T Add<T>(string name, GameObject parent) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent.transform;
        return gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Builds the nesting Level, then "room(Clone)" with a Module, then Planks with the floor. The
    /// LogFloors test reads the room name through this nesting.
    /// </summary>
    private static BreakableFloor Floor(string room) =>
        Add<BreakableFloor>("Planks", Add<Module>(room + "(Clone)", level).gameObject);

    public PluginTests()
    {
        // The fallback test removes Sunstone from the shared list, so the list and the completed
        // count are restored before each test.
        Run.levels.Clear();
        Run.levels.Add(Warehouse);
        Run.levels.Add(Sunstone);
        Run.levelsCompleted = 0;
    }

    [Fact]
    public void Loading_WritesTheSevenDefaultsAndLogsLoaded()
    {
        string[] expected = { "UnbreakableFloors = True", "BreakTumblesPlayers = True", "BreakDamagesPlayers = True",
            "SunstoneOnly = False", "TestStartLevel = 0", "NoMonsters = False", "LogFloors = False" };
        // Only "key = value" lines that do not start with # are counted, which skips section
        // headers and "## " descriptions. The order checked is the order in which the file was
        // written.
        Assert.Equal(expected, Defaults.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Contains("SturdyFloors 1.0.0 loaded.", LoadLog);
    }

    [Fact]
    public void UnbreakableFloors_KeepsTheFloorWholeAndOnlyStateZeroRuns()
    {
        NewLevel();
        BreakableFloor floor = Floor("Lobby");
        PlayerTumble player = Add<PlayerTumble>("Player", level);
        floor.TriggerImpulse();
        Assert.Equal(BreakableFloor.State.Whole, floor.state);
        Assert.False(player.isTumbling);

        // With floors unbreakable, StateSet(Broken) leaves the floor Whole, yet StateSet(Whole)
        // still restores a floor whose state was set to Broken directly.
        floor.StateSet(BreakableFloor.State.Broken);
        Assert.Equal(BreakableFloor.State.Whole, floor.state);
        floor.state = BreakableFloor.State.Broken;
        floor.StateSet(BreakableFloor.State.Whole);
        Assert.Equal(BreakableFloor.State.Whole, floor.state);
    }

    [Theory]
    [InlineData("true", "true", true, 10)]
    [InlineData("true", "false", true, 0)]
    [InlineData("false", "true", false, 0)]
    public void BreakingFloor_TumbleAndDamageFollowTheirSettings(string tumbles, string damages, bool tumbled, int damage)
    {
        NewLevel("UnbreakableFloors = false", "BreakTumblesPlayers = " + tumbles, "BreakDamagesPlayers = " + damages);
        BreakableFloor floor = Floor("Lobby");
        PlayerTumble player = Add<PlayerTumble>("Player", level);
        floor.TriggerImpulse();
        Assert.Equal(BreakableFloor.State.Broken, floor.state);
        Assert.Equal(tumbled, player.isTumbling);
        Assert.Equal(damage, player.landingDamage);
    }

    [Fact]
    public void SunstoneOnly_PicksSunstoneValleyResort()
    {
        NewLevel("SunstoneOnly = true");
        Assert.Same(Sunstone, Run.levelCurrent);
    }

    [Fact]
    public void SunstoneOnly_FallsBackToTheAssetNameThenToTheGamesPick()
    {
        // The replacement keeps the asset name "Level - Desert" under another narrative name, so
        // it can only be found through the fallback. Once it is removed, Warehouse, the game's own
        // pick, stays and "not found" is logged.
        var desert = new Level { name = "Level - Desert", NarrativeName = "Desert Resort" };
        Run.levels[1] = desert;
        NewLevel("SunstoneOnly = true");
        Assert.Same(desert, Run.levelCurrent);

        Run.levels.RemoveAt(1);
        NewLevel("SunstoneOnly = true");
        Assert.Same(Warehouse, Run.levelCurrent);
        Assert.Contains("Sunstone Valley Resort not found", Log.ToString());
    }

    [Theory]
    [InlineData(4, 11)]
    [InlineData(20, 20)]
    public void TestStartLevel_RaisesTheLevelButNeverLowersIt(int completed, int completedAfter)
    {
        Run.levelsCompleted = completed;
        NewLevel("TestStartLevel = 12");
        Assert.Equal(completedAfter, Run.levelsCompleted);
    }

    [Fact]
    public void NoMonsters_SpawnsNone()
    {
        Assert.Equal(0, NewLevel("NoMonsters = true").EnemiesSpawned);
        Assert.Contains("no monsters will spawn", Log.ToString());
    }

    [Fact]
    public void LogFloors_NamesEachFloorsRoomAndEachBlockOnce()
    {
        NewLevel("LogFloors = true");
        BreakableFloor lobby = Floor("Lobby");
        // This floor sits straight under the level with no Module, so its room is logged as
        // 'Level'. Two impulses on the lobby floor must still give only one BLOCKED line.
        Add<BreakableFloor>("Planks", level);
        lobby.TriggerImpulse();
        lobby.TriggerImpulse();
        string log = Log.ToString();
        Assert.Contains("Breakable floor #1 on this level, in room 'Lobby'.", log);
        Assert.Contains("Breakable floor #2 on this level, in room 'Level'.", log);
        Assert.Single(Regex.Matches(log, "BLOCKED a floor from breaking in room 'Lobby'"));
    }

    [Fact]
    public void LiveConfig_AnEditAppliesAtTheNextLevel_AndAnUnreadableOneIsIgnored()
    {
        NewLevel();
        Assert.Equal(1, Run.levelsCompleted + 1);
        NewLevel("TestStartLevel = 12");
        Assert.Equal(12, Run.levelsCompleted + 1);

        // "lots" cannot be read as a boolean, so the whole reload fails. TestStartLevel stays at
        // 12 rather than becoming 15.
        NewLevel("TestStartLevel = 15", "NoMonsters = lots");
        Assert.Contains("Could not re-read config", Log.ToString());
        Assert.Equal(12, Run.levelsCompleted + 1);
    }
}
