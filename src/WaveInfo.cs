using System;
using System.Collections.Generic;

/// <summary>
/// One horde wave entry: it applies from wave waveIdx on, until a later entry takes over. The
/// arrays are indexed by Difficulty.
/// </summary>
[Serializable]
public class WaveInfo
{
    /// <summary>
    /// An actor that may spawn in this wave, and the difficulties it spawns on.
    /// </summary>
    [Serializable]
    public class WaveActor
    {
        public PoolableActorType actor = PoolableActorType.None;
        public List<Difficulty> difficulties = new List<Difficulty>();
    }

    public int waveIdx;
    public List<WaveActor> actors = new List<WaveActor>();
    /// <summary>
    /// Whether a commander comes with the wave; null or empty means never.
    /// </summary>
    public bool[] commanderWave;
    /// <summary>
    /// Most actors spawned in the wave.
    /// </summary>
    public int[] maxActors = new int[(int)Difficulty.MAX];
}
