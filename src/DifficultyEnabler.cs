using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps its scene object (and any actors under it) only on the listed difficulties. Grid calls
/// Setup before it gathers the scene's actors.
/// </summary>
public class DifficultyEnabler : MonoBehaviour
{
    [SerializeField] private List<Difficulty> enabledOn = new List<Difficulty>();

    public void Setup()
    {
        gameObject.SetActive(enabledOn.Contains(GM.Inst.currentDifficulty));
    }
}
