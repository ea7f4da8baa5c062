/*
 * Asset, created from the RID/Tools menu, holding a read-only list of menu panel prefabs.
 */
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;

[CreateAssetMenu(fileName = "CachedMenus", menuName = "RID/Tools/CachedMenus")]
public class CachedMenus : ScriptableObject
{
    [ReadOnly, SerializeField]
    public List<UIPanel> menuPrefabs;
}
