// The example host: loads SturdyFloors as BepInEx does, then plays one level for each line read
// from standard input, so each setting can be seen at work.
using System;
using UnityEngine;

// Adding the component is what loads the plugin, as BepInEx would, before any level exists.
new GameObject("BepInEx_Manager").AddComponent<SturdyFloors.Plugin>();

RunManager run = new GameObject("RunManager").AddComponent<RunManager>();
run.levels.Add(new Level { name = "Level - Warehouse", NarrativeName = "Rusty Warehouse", HasEnemies = true });
run.levels.Add(new Level { name = "Level - Desert", NarrativeName = "Sunstone Valley Resort", HasEnemies = true });

Console.WriteLine("Enter plays the next level; the settings in BepInEx/config/melretix.SturdyFloors.cfg apply from the next level.");
while (Console.ReadLine() != null)
{
    // Each pass picks the run's level first and then generates it, the same order NewLevel uses in
    // the tests.
    run.SetRunLevel();
    var level = new GameObject("Level");
    LevelGenerator generator = level.AddComponent<LevelGenerator>();
    generator.Generate();

    BreakableFloor floor = null;
    // Each room gets a floor nested as Level, then room, then Planks. After the loop, floor holds
    // the Pool Deck one, and that is the floor the impulse is sent to.
    foreach (string room in new[] { "Lobby", "Pool Deck" })
    {
        var module = new GameObject(room + "(Clone)");
        module.transform.parent = level.transform;
        module.AddComponent<Module>();
        var planks = new GameObject("Planks");
        planks.transform.parent = module.transform;
        floor = planks.AddComponent<BreakableFloor>();
    }
    var playerObject = new GameObject("Player");
    playerObject.transform.parent = level.transform;
    PlayerTumble player = playerObject.AddComponent<PlayerTumble>();

    floor.TriggerImpulse();
    Console.WriteLine($"Level {run.levelsCompleted + 1}: {run.levelCurrent.NarrativeName}, monsters: {generator.EnemiesSpawned}, " +
                      $"floor: {floor.state}, player tumbled: {player.isTumbling}, landing damage: {player.landingDamage}");

    // The count is advanced by hand so the next line shows the next level number. The level is
    // destroyed so its floor and player do not carry over.
    run.levelsCompleted++;
    UnityEngine.Object.Destroy(level);
}
