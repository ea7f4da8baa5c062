/*
 * Keeps one side's respawn state for the zone-capture mode: its spawn entries, a pool of entry
 * indices free at this difficulty, and queued respawns counting down by round. Initialize must run
 * first, since it creates the pool and the queue. A kill reserves a random free index with
 * GetSpawnIndex and queues it with AddRespawn. Each UpdateRespawns call counts every queued
 * respawn down, spawns those that reach zero in one injected action, and returns their indices to
 * the pool. Being a struct, it must be used through its owning field so these changes persist.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
struct ZoneBase
{
    public Vector3Int depositCoord;
    public List<SpawnInfo> spawnInfos;
    /// <summary>
    /// Indices into spawnInfos, not coordinates; an index is out of the pool while a respawn holds
    /// it.
    /// </summary>
    public List<int> availableSpawns;
    List<RespawnData> respawnDatas;

    public void Initialize()
    {
        respawnDatas = new List<RespawnData>();
        availableSpawns = new List<int>();

        // Set up Available spawns based on difficulty
        for (int i = 0; i < spawnInfos.Count; i++)
        {
            // Entries disabled for the current difficulty never enter the pool.
            if (spawnInfos[i].enabledDifficulties.Contains(GM.Inst.currentDifficulty))
            {
                availableSpawns.Add(i);
            }
        }
    }

    // Returns randomly selected availble spawn then removes it from the availbleSpawns list.
    public int GetSpawnIndex()
    {
        if (availableSpawns.Count > 0)
        {
            // Uniform pick; Random.Range with ints excludes the upper bound, so any pool slot can
            // be chosen. An empty pool logs an error and yields index 0.
            int availableListIdx = UnityEngine.Random.Range(0, availableSpawns.Count);
            int spawnIdx = availableSpawns[availableListIdx];
            availableSpawns.RemoveAt(availableListIdx);
            return spawnIdx;
        }

        Debug.LogError("No free spawns");
        return 0;
    }

    // Stores respawngroup for Respawning on Round end. 
    public void AddRespawn(RespawnData data)
    {
        respawnDatas.Add(data);
    }

    // Updates respawn data and spawns actors with RoundsRemaining == 0
    public void UpdateRespawns(Icon teamIcon)
    {
        // Respawn actors
        ActionData spawnAction = ActionData.Create(null, default(Vector3Int), default(Vector3Int));
        ActionStep spawnStep = null;
        // Iterates backwards so RemoveAt(i) does not shift entries not yet visited.
        for (int i = respawnDatas.Count - 1; i >= 0; i--)
        {
            RespawnData data = respawnDatas[i];
            data.roundsRemaining--;

            // Spawn actor
            if (data.roundsRemaining == 0)
            {
                SpawnInfo info = spawnInfos[data.spawnIdx];
                info.actorType = data.actorType;
                info.spawnTeam = data.team;
                ActionStep lastAddedStep;
                // Spawns chain after the previous success in this call; the index returns to the
                // pool and the entry leaves the queue only on success.
                StepAddResult addResult = ActionStep.TryAddSpawnStep(info, data.coord, spawnAction, spawnStep, out lastAddedStep, null, 0f, 0f, false, true);
                if (addResult == StepAddResult.Success)
                {
                    spawnStep = lastAddedStep;
                    availableSpawns.Add(data.spawnIdx);
                    respawnDatas.RemoveAt(i);
                }
                UIM.Inst.UIGridIcons.DrawIcon(data.coord, Icon.CountZero, 2, true, null, data.team.Is(Team.Player) ? CommonGraphic.Autobot : CommonGraphic.Decepticon, 1f, 0.15f, UIGridIcons.LifeSpan.EndOfTurn, new UIGridIcons.IconAnimData(), IconEffect.None);
                continue;
            }

            // Update Icon
            Icon spawnCountIcon = Icon.Contested;
            // Example: a timer of 3 at the kill shows CountTwo after the first update, CountOne
            // after the second and spawns on the third. Other values log an error and keep
            // Contested.
            switch (data.roundsRemaining)
            {
                case 3:
                    spawnCountIcon = Icon.CountThree;
                    break;
                case 2:
                    spawnCountIcon = Icon.CountTwo;
                    break;
                case 1:
                    spawnCountIcon = Icon.CountOne;
                    break;
                default: Debug.LogError(string.Format("Counter not set up for {0}", data.roundsRemaining)); break;
            }

            UIM.Inst.UIGridIcons.DrawIcon(data.coord, spawnCountIcon, 2, true, null, data.team.Is(Team.Player) ? CommonGraphic.Autobot : CommonGraphic.Decepticon, 1f, 0.15f, UIGridIcons.LifeSpan.EndOfTurn, new UIGridIcons.IconAnimData(), IconEffect.None);

            UIGridIcons.IconAnimData animData = new UIGridIcons.IconAnimData()
            {
                isLooping = true,
                floatArg0 = 3f,
                v3Arg0 = data.coord + Vector3.up,
                v3Arg1 = new Vector3(0f, 0.3f, 0f),
                iconAnim = UIGridIcons.IconAnim.Bounce,
                billboard = UIGridIcons.Billboard.ToCamera
            };
            CommonGraphic graphic = teamIcon == Icon.Decepticon ? CommonGraphic.Decepticon : CommonGraphic.Autobot;
            UIM.Inst.UIGridIcons.DrawOverheadIcon(data.coord, teamIcon, null, 1.5f, 0.5f, 90, 100, false, null, graphic, 1, 0.15f, UIGridIcons.LifeSpan.UntilSpawn, animData);

            respawnDatas[i] = data;
        }

        // Inject action
        GM.Inst.InjectAction(spawnAction);
    }
}
