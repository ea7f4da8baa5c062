/*
 * Holds health and revive restore percentages for the inspector. The constructor clamps both
 * values to 0–100, so 150 becomes 100.
 */
using UnityEngine;


[System.Serializable]
public struct RefreshData
{
    [SerializeField, HideInInspector]
    string editorName;

    [Range(0, 100)]
    public float healthRestoreAmount;
    [Range(0, 100)]
    public float reviveRestoreAmount;

    public RefreshData(string _editorName, float hpPer, float revivePer)
    {
        editorName = _editorName;
        healthRestoreAmount = Mathf.Clamp(hpPer, 0, 100);
        reviveRestoreAmount = Mathf.Clamp(revivePer, 0, 100);
    }
}
