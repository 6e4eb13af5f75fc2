// Stand-ins for the game's own classes that SturdyFloors patches: plain versions with only the
// members the plugin and the example host use.
using System.Collections.Generic;
using UnityEngine;

public class BreakableFloor : MonoBehaviour
{
    public enum State { Whole, Broken }

    public State state;

    private void Awake() => state = State.Whole;

    // A weight lands on the floor and it breaks.
    public void TriggerImpulse() => StateSet(State.Broken);

    public void StateSet(State newState)
    {
        state = newState;
        if (newState == State.Broken) StunColliderLogic();
    }

    // Knocks the players on the floor (here: every player) into a tumble that hurts as they land.
    private void StunColliderLogic()
    {
        foreach (PlayerTumble player in FindObjectsByType<PlayerTumble>(FindObjectsSortMode.None))
        {
            player.TumbleRequest(true, false);
            player.TumbleForce(new Vector3(0f, -5f, 0f));
            player.TumbleTorque(new Vector3(1f, 0f, 0f));
            player.TumbleOverrideTime(2f);
            player.ImpactHurtSet(2f, 10);
        }
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public int landingDamage;

    public void TumbleRequest(bool isTumbling, bool playerInput) => this.isTumbling = isTumbling;
    public void TumbleForce(Vector3 force) { }
    public void TumbleTorque(Vector3 torque) { }
    public void TumbleOverrideTime(float time) { }
    public void ImpactHurtSet(float time, int damage) => landingDamage = damage;
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public bool HasEnemies;
}

// A room.
public class Module : MonoBehaviour { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;

    private void Awake() => instance = this;

    public void SetRunLevel() => levelCurrent = levels[levelsCompleted % levels.Count];
}

public class LevelGenerator : MonoBehaviour
{
    public bool DebugNoEnemy;
    public int EnemiesSpawned;

    // Later levels have more monsters.
    public void Generate()
    {
        RunManager run = RunManager.instance;
        EnemiesSpawned = DebugNoEnemy || !run.levelCurrent.HasEnemies ? 0 : run.levelsCompleted + 1;
    }
}
