/*
 * Adds options that stop breakable floors from breaking, or soften what happens when they do, and
 * testing options that force the Sunstone level, skip ahead in level number and turn off monsters.
 * Awake binds every option to a static config entry and then applies each Harmony patch class on
 * its own. The patch classes read those static entries each time a patched game method runs, so a
 * value changed in the config file takes effect at the next check. Config is re-read before the
 * run picks a level and before the level is generated.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SturdyFloors
{
    /// <summary>
    /// BepInEx creates this component and calls Awake once at load, which must finish before the
    /// patches below read Log or the config entries.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony ID, so every patch here is registered under this one owner.
        /// </summary>
        public const string Guid = "melretix.SturdyFloors";
        public const string Name = "SturdyFloors";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Kept so the static ReloadConfig can reach this instance's Config.
        /// </summary>
        internal static Plugin Instance;

        internal static ConfigEntry<bool> UnbreakableFloors;
        internal static ConfigEntry<bool> BreakTumblesPlayers;
        internal static ConfigEntry<bool> BreakDamagesPlayers;
        internal static ConfigEntry<bool> SunstoneOnly;
        internal static ConfigEntry<int> TestStartLevel;
        internal static ConfigEntry<bool> NoMonsters;
        internal static ConfigEntry<bool> LogFloors;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            UnbreakableFloors = Config.Bind(
                "Floors", "UnbreakableFloors", true,
                "When true, breakable floors (the wooden planks in Sunstone Valley Resort) never break. Set to false to let floors break, " +
                "and use the [Floor Breaks] settings to soften what happens.");

            BreakTumblesPlayers = Config.Bind(
                "Floor Breaks", "BreakTumblesPlayers", true,
                "Only used when UnbreakableFloors = false. When false, players on a breaking floor just drop through instead of being knocked into a tumble " +
                "(which also means no landing damage).");

            BreakDamagesPlayers = Config.Bind(
                "Floor Breaks", "BreakDamagesPlayers", true,
                "Only used when UnbreakableFloors = false. When false, the tumble from a breaking floor does no damage when you land (normally 10 HP).");

            SunstoneOnly = Config.Bind(
                "Levels", "SunstoneOnly", false,
                "When true, every run level is Sunstone Valley Resort (the shop and arena are unchanged).");

            TestStartLevel = Config.Bind(
                "Testing", "TestStartLevel", 0,
                "For testing: if above 0, the run jumps straight to at least this level number. " +
                "Later levels are bigger and have more of the rooms with breakable floors (10-20 is good). Monsters and loot scale up too, " +
                "and the save keeps the higher level, so use a spare save. Set back to 0 for normal play.");

            NoMonsters = Config.Bind(
                "Testing", "NoMonsters", false,
                "For testing: if true, no monsters spawn in run levels. Applies from the next level that loads.");

            LogFloors = Config.Bind(
                "Testing", "LogFloors", false,
                "Write a line to the BepInEx log for every breakable floor in a level (with its room name), each time one is stopped from breaking, " +
                "and when one breaks under a player.");

            var harmony = new Harmony(Guid);
            // Patch each class separately: one bad patch (say, after a game update) should
            // take its own feature offline, not stop the rest from loading.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                // Only classes marked with HarmonyPatch are processed, so Plugin itself and
                // untagged types are passed over.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception e)
                {
                    // GetBaseException unwraps any inner exception, so the log shows the
                    // underlying cause rather than a wrapper.
                    Log.LogError($"Patch {type.Name} failed; that feature is off. {e.GetBaseException().Message}");
                }
            }
            Log.LogInfo($"{Name} {Version} loaded. Unbreakable floors: {UnbreakableFloors.Value}, Sunstone only: {SunstoneOnly.Value}, " +
                        $"test start level: {TestStartLevel.Value}, no monsters: {NoMonsters.Value}");
        }

        /// <summary>
        /// Called from the SetRunLevel and Generate prefixes so that edits made to the file during
        /// a run apply from the next level. A read error only logs a warning and does not stop the
        /// patched game method.
        /// </summary>
        internal static void ReloadConfig()
        {
            try { Instance.Config.Reload(); }
            catch (System.Exception e) { Log.LogWarning($"Could not re-read config: {e.Message}"); }
        }
    }

    // Skipping TriggerImpulse keeps breakable floors from breaking.
    [HarmonyPatch(typeof(BreakableFloor), nameof(BreakableFloor.TriggerImpulse))]
    internal static class TriggerImpulsePatch
    {
        /// <summary>
        /// Instance IDs of floors already reported, so each floor is logged once no matter how
        /// often something tries to break it; the set is never cleared.
        /// </summary>
        private static readonly HashSet<int> Reported = new HashSet<int>();

        private static bool Prefix(BreakableFloor __instance)
        {
            // Returning true lets the game's TriggerImpulse run as normal; returning false below
            // skips it entirely.
            if (!Plugin.UnbreakableFloors.Value) return true;
            if (Plugin.LogFloors.Value && Reported.Add(__instance.GetInstanceID()))
                Plugin.Log.LogInfo($"BLOCKED a floor from breaking in room '{FloorSpawnPatch.RoomName(__instance)}'.");
            return false;
        }
    }

    // Backstop: while unbreakable, only StateSet(0) runs; any other state is skipped.
    [HarmonyPatch(typeof(BreakableFloor), nameof(BreakableFloor.StateSet))]
    internal static class StateSetPatch
    {
        private static bool Prefix(object[] __args)
        {
            if (!Plugin.UnbreakableFloors.Value) return true;
            // The first argument is converted to an int whatever its declared type, so StateSet(0)
            // goes through while StateSet(2), for example, is skipped.
            return System.Convert.ToInt32(__args[0]) == 0;
        }
    }

    // When a floor breaks under a player, StunColliderLogic knocks them into a tumble and
    // deals damage as they land. These options only matter when
    // UnbreakableFloors = false; when false, the player just drops through instead.
    // Rewiring the game's five tumble/damage calls is more precise than scattering gates
    // over the other tumble code, which runs for lots of unrelated reasons.
    [HarmonyPatch(typeof(BreakableFloor), "StunColliderLogic")]
    internal static class FloorBreakEffectsPatch
    {
        /// <summary>
        /// Walks the IL of StunColliderLogic and, for each call to a PlayerTumble method, looks for
        /// a static method here named after it plus "Hook". For example, TumbleForce is matched
        /// with TumbleForceHook. The original receiver is already on the stack ahead of the
        /// arguments, so it becomes the hook's first parameter unchanged. PlayerTumble calls that
        /// have no matching hook are left as they are.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (var ci in instructions)
            {
                MethodInfo m = ci.operand as MethodInfo;
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && m != null
                    && m.DeclaringType == typeof(PlayerTumble))
                {
                    MethodInfo hook = AccessTools.Method(typeof(FloorBreakEffectsPatch), m.Name + "Hook");
                    if (hook != null)
                    {
                        // The hooks are static, so Callvirt must become a plain Call.
                        ci.opcode = OpCodes.Call;
                        ci.operand = hook;
                        replaced++;
                    }
                }
                yield return ci;
            }
            // Runs only after every instruction has been yielded. A wrong count only warns;
            // whatever calls did match stay rewired.
            if (replaced != 5)
                Plugin.Log.LogWarning($"Floor break tumble/damage options: expected 5 game calls, found {replaced}. The game may have changed.");
        }

        private static bool Tumble => Plugin.BreakTumblesPlayers.Value;
        /// <summary>
        /// Landing damage also needs tumbling on, so turning tumbling off removes the damage as
        /// well.
        /// </summary>
        private static bool Damage => Plugin.BreakTumblesPlayers.Value && Plugin.BreakDamagesPlayers.Value;

        /// <summary>
        /// The log line is placed in this hook because TumbleRequest is the call that marks a floor
        /// giving way under a player.
        /// </summary>
        internal static void TumbleRequestHook(PlayerTumble t, bool isTumbling, bool playerInput)
        {
            if (Plugin.LogFloors.Value)
                Plugin.Log.LogInfo($"A floor broke under a player. Tumble: {(Tumble ? "on" : "off")}, landing damage: {(Damage ? "on" : "off")}.");
            if (Tumble) t.TumbleRequest(isTumbling, playerInput);
        }
        internal static void TumbleForceHook(PlayerTumble t, Vector3 force)    { if (Tumble) t.TumbleForce(force); }
        internal static void TumbleTorqueHook(PlayerTumble t, Vector3 torque)  { if (Tumble) t.TumbleTorque(torque); }
        internal static void TumbleOverrideTimeHook(PlayerTumble t, float time){ if (Tumble) t.TumbleOverrideTime(time); }
        /// <summary>
        /// The time and damage values pass through untouched when damage is on.
        /// </summary>
        internal static void ImpactHurtSetHook(PlayerTumble t, float time, int damage) { if (Damage) t.ImpactHurtSet(time, damage); }
    }

    // Runs when the run picks its next level, before it generates. Used both for
    // the SunstoneOnly option and for jumping ahead in testing.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.SetRunLevel))]
    internal static class SetRunLevelPatch
    {
        /// <summary>
        /// Re-reading here means the Postfix below sees the current file values.
        /// </summary>
        private static void Prefix() => Plugin.ReloadConfig();

        private static void Postfix(RunManager __instance)
        {
            // TestStartLevel: raise the counter.
            // levelsCompleted is zero based, so "level 12" is levelsCompleted = 11.
            int want = Plugin.TestStartLevel.Value;
            // With want = 12 and levelsCompleted = 3, the counter becomes 11. If it is already 11
            // or more, it is left alone, so the counter is only ever raised.
            if (want > 0 && __instance.levelsCompleted < want - 1)
            {
                Plugin.Log.LogInfo($"Testing: jumping from level {__instance.levelsCompleted + 1} to level {want}.");
                __instance.levelsCompleted = want - 1;
            }

            // Runs after the counter change, and replaces the levelCurrent that the game's own
            // SetRunLevel chose.
            if (!Plugin.SunstoneOnly.Value) return;
            Level pick = FindSunstone(__instance.levels);
            if (ReferenceEquals(pick, null))
            {
                Plugin.Log.LogWarning("Sunstone Valley Resort not found in the level list; leaving the game's pick.");
                return;
            }
            __instance.levelCurrent = pick;
        }

        // Matches by narrative name first, then by the asset name "Level - Desert".
        internal static Level FindSunstone(List<Level> levels)
        {
            // A null list yields null, which leads the caller to warn and keep the game's pick.
            if (levels == null) return null;
            foreach (Level l in levels)
            {
                if (ReferenceEquals(l, null)) continue;
                // The first level whose narrative name contains "Sunstone" in any letter case
                // wins. The asset-name loop runs only when none match.
                if (l.NarrativeName != null && l.NarrativeName.IndexOf("Sunstone", System.StringComparison.OrdinalIgnoreCase) >= 0) return l;
            }
            foreach (Level l in levels)
            {
                if (ReferenceEquals(l, null)) continue;
                // Exact, case-sensitive comparison of the asset name.
                if (l.name == "Level - Desert") return l;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(BreakableFloor), "Awake")]
    internal static class FloorSpawnPatch
    {
        private static void Postfix(BreakableFloor __instance)
        {
            if (!Plugin.LogFloors.Value) return;
            // Counts every BreakableFloor loaded at this moment, this one included, so the number
            // is a running total as floors appear rather than a fixed index.
            int n = Object.FindObjectsByType<BreakableFloor>(FindObjectsSortMode.None).Length;
            Plugin.Log.LogInfo($"Breakable floor #{n} on this level, in room '{RoomName(__instance)}'.");
        }

        // module rooms are prefab instances, so the "(Clone)" suffix is dropped
        internal static string RoomName(Component c)
        {
            // Uses the nearest Module above the floor, or the root object's name when there is
            // none. For example, "Hall A(Clone)" becomes "Hall A".
            Module m = c.GetComponentInParent<Module>();
            string name = m != null ? m.gameObject.name : c.transform.root.gameObject.name;
            return name.Replace("(Clone)", string.Empty).Trim();
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Generate))]
    internal static class NoMonstersPatch
    {
        /// <summary>
        /// The triple underscore has Harmony inject the generator's private DebugNoEnemy field by
        /// reference, so the assignment below writes to the real field. When the option is off, the
        /// field is left as it was.
        /// </summary>
        private static void Prefix(ref bool ___DebugNoEnemy)
        {
            Plugin.ReloadConfig();
            if (!Plugin.NoMonsters.Value) return;
            ___DebugNoEnemy = true;
            Level cur = ReferenceEquals(RunManager.instance, null) ? null : RunManager.instance.levelCurrent;
            // The message is logged only for levels that would otherwise have had enemies.
            if (!ReferenceEquals(cur, null) && cur.HasEnemies)
                Plugin.Log.LogInfo("Testing: no monsters will spawn on this level.");
        }
    }
}
