/*
 * Stores AI tuning values in a shared asset and makes two chance rolls that depend on difficulty.
 * CanTakeKillShot and CanPassCube read the current difficulty from GM.Inst and roll an integer
 * from 0 to 99 against a chance for that difficulty. SetAlwaysTakeKillShot can make every
 * kill-shot roll succeed. OnValidate keeps the three speed-score arrays at four entries each. A
 * second asset type, for environment settings, uses the same singleton base.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CommonAI", menuName = "RID/Tools/Common AI", order = 1)]
public class CommonAI : CommonBase<CommonAI>
{
    public enum UltimateRule
    {
        TakeOutTarget,
        HealCommander,
        HealNamedGrunt,
        HitMultipleEnemies,
        HealMultipleAllies,
        CaptureFlag,
        MAX
    }

    [Header("Ultimate Settings")]
    public UltimateRule[] ultimateRules = new UltimateRule[(int)UltimateRule.MAX];

    [Header("Turn Speed Settings")]
    [Tooltip("If AI's HP is below limit, speed points are reduced by matching healthScorePoint")]
    public SpeedScoreMod[] healthMod = new SpeedScoreMod[4];
    [Tooltip("If target HP is below limit, speed points are increasd by matching targetHealthScorePoints")]
    public SpeedScoreMod[] targetHealthMod = new SpeedScoreMod[4];
    [Tooltip("If target distance is below, speed points are increase by matching distanceScorePoints")]
    public SpeedScoreMod[] targetDistanceMod = new SpeedScoreMod[4];

    [Tooltip("If actor is holding a flag")]
    public int flagHolderMod = 10;

    [Header("Animation")]
    [Tooltip("Delay from aim animation to shooting")]
    public float postAimDelay = 1f;

    [Header("Abilities")]
    public int tacticalRetreatRange = 5;
    [Tooltip("Threshold for grunt to use abilities such as DistanceBarrier on Bosses")]
    [Range(0, 1)]
    public float bossHealThreshold = 0.8f;
    [Tooltip("Threshold for grunt to use abilities such as DistanceBarrier on Grunts")]
    [Range(0, 1)]
    public float gruntHealThreshold = 0.5f;
    [Tooltip("Any opponents in this range will block detonation and require a jump")]
    public int detonationThreatRange = 5;

    [Header("Difficulty")]
    public int easyKillChance = 30;
    public int mediumKillChance = 60;

    [System.Serializable]
    public struct NamedChance
    {
        [SerializeField, HideInInspector]
        string name;
        [Range(0, 100)]
        public int chance;

        public NamedChance(string _name, int _chance)
        {
            name = _name;
            chance = _chance;
        }
    }

    public NamedChance[] cubePassChances = new NamedChance[]
    {
        new NamedChance("Easy", 30),
        new NamedChance("Medium", 60),
        new NamedChance("Hard", 90)
    };

    public Ability.PFXData malfunctionPFXData;

    [System.Serializable]
    public struct SpeedScoreMod
    {
        public int limit;
        public int point;
    }

    [SerializeField, HideInInspector]
    bool alwaysTakeKillShot;

    public bool CanTakeKillShot(string targetName)
    {
        // When this flag is set, the difficulty roll is skipped entirely.
        if (alwaysTakeKillShot)
        {
            return true;
        }

        // Any difficulty other than Easy or Medium keeps 100, and since every roll is below 100,
        // the shot is always taken.
        int chance = 100;

        switch (GM.Inst.currentDifficulty)
        {
            case Difficulty.Easy:
                chance = easyKillChance;
                break;
            case Difficulty.Medium:
                chance = mediumKillChance;
                break;
        }

        // The integer overload of Random.Range excludes the maximum, so the roll is 0 to 99. With
        // chance 30, rolls 0 to 29 succeed, which is 30 outcomes out of 100.
        int roll = Random.Range(0, 100);

        Util.ConditionalDebugLog($"DYNAMIC DIFF: Killshot target: {targetName} value {roll} chance: {chance}");

        return roll < chance;
    }

    public void SetAlwaysTakeKillShot(bool takeTheShot)
    {
        alwaysTakeKillShot = takeTheShot;
    }

    public bool CanPassCube()
    {
        // The difficulty's integer value is used as the array index, so cubePassChances must
        // follow the order of the Difficulty enum and have an entry for every value that is
        // reached, or this line throws.
        int cubeChance = cubePassChances[(int)GM.Inst.currentDifficulty].chance;
        int roll = Random.Range(0, 100);

        if (roll > cubeChance) { Util.ConditionalDebugLog($"Failed pass chance"); }

        // This test is at-or-below, unlike CanTakeKillShot, so with chance 30 any roll from 0
        // through 30 passes.
        return (roll <= cubeChance);
    }

    /// <summary>
    /// Unity calls this in the editor when the asset is loaded or changed. Resizing drops entries
    /// past the fourth, or adds SpeedScoreMod entries with limit and point set to zero.
    /// </summary>
    public void OnValidate()
    {
        ClampArraySize(ref healthMod, 4);
        ClampArraySize(ref targetHealthMod, 4);
        ClampArraySize(ref targetDistanceMod, 4);
    }

    void ClampArraySize(ref SpeedScoreMod[] array, int limit)
    {
        if (array.Length != limit) { System.Array.Resize(ref array, limit); } //Enforce the correct number of items in the array for our enums so we always know there's enough
    }
}

/// <summary>
/// Holds environment tuning values through the same singleton base as CommonAI and adds no logic of
/// its own.
/// </summary>
[CreateAssetMenu(fileName = "CommonEnvironment", menuName = "RID/Tools/Common Environment", order = 1)]
public class CommonEnvironment : CommonBase<CommonEnvironment>
{
    [Header("General")]
    public int defaultMaxReactions = 3;
    
    [Header("Bushes")]
    public int bushMaxReactions = 3;
    public float bushOnEnterDissolveTime = 1.5f;
    public float bushOnHitDissolveTime = 1.0f;

    [Header("Barrier")]
    public float defaultBarrierOpacity = 0.13f;
    public float defaultFogOpacity = 1.0f;
    public float fadeTime = 1.0f;

    [Header("Physics")]
    public float explosionForce = 10.0f;
}
