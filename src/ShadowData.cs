using System;
using UnityEngine;

/// <summary>
/// Shadow settings of one scene (CommonGraphics.allSceneShadows).
/// </summary>
[Serializable]
public class ShadowData
{
    public string sceneName;
    public Color shadowColor = Color.black;
    /// <summary>
    /// One detail in this many is shown on a switch; 1 shows every one.
    /// </summary>
    public int showOneDetailInXOnSwitch = 1;
}
