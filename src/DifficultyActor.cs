/*
 * Serializable pairing of a pooled actor type with a list of difficulties. The parameterized
 * constructor fills the list, while a default-constructed struct leaves it null.
 */
using UnityEngine;
using System.Collections.Generic;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;
using System;


[System.Serializable]
public struct DifficultyActor
{
    [SearchableEnum]
    public PoolableActorType actor;
    public List<Difficulty> difficulties;

    public DifficultyActor(PoolableActorType a)
    {
        actor = a;
        difficulties = new List<Difficulty>();
        // The default constructor includes every difficulty below MAX, starting at 0.
        for (int i = 0; i < (int)Difficulty.MAX; ++i)
        {
            difficulties.Add((Difficulty)i);
        }
    }
}
