/*
 * Holds one clip's playable, its handle, mixer port and loop flag. Destroy nulls animationInfo
 * first, so a second call returns early.
 */
using UnityEngine.Animations;

public class AnimationData
{
    public AnimationInfo animationInfo;
    public AnimationClipPlayable playable;
    public AnimationHandle handle;
    public int mixerPort;
    public bool loop;

    public void Destroy()
    {
        if (animationInfo == null)
        {
            return;
        }

        animationInfo = null;
        if (playable.IsValid())
        {
            playable.Destroy();
        }

        if (handle.Setup)
        {
            handle.Destroy();
        }
    }
}
