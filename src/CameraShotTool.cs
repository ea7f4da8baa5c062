/*
 * Editor asset that records camera shots captured from the running game into its serialized shots
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewCameraShotTool", menuName = "RID/Tools/Camera Shot Tool", order = -1)]
public class CameraShotTool : ScriptableObject
{
    public static CamM.Shot shotClipboard;
    [SerializeField] private int shotsTaken = 0;
    public List<CamM.Shot> shots = new List<CamM.Shot>();
    
    public void SaveCurrentShot()
    {
        // Capturing needs play mode with a level running. Otherwise only an error is logged and
        // the list is unchanged.
        if (!Application.isPlaying || GM.Inst == null || !GM.Inst.IsPlayingLevel)
        {
            Debug.LogError("Can't save Camera Shots unless the game is running");
        }
        else
        {
            CamM.Shot shot = CamM.Inst.GetCurrentCameraShot();
            shots.Add(shot);
        }
    }
}
