/*
 * Fades a pooled actor's sound volume from startVolume to endVolume after an optional delay, as a
 * cutscene step. Timing uses the avatar's scaled delta time, and Skip jumps straight to endVolume.
 */
using UnityEngine;

public class FadeInSoundsNode : CutsceneNode
{
    [SerializeField]
    [RoboRyanTron.SearchableEnum.SearchableEnum]
    private PoolableActorType actorType;
    [SerializeField]
    [RoboRyanTron.SearchableEnum.SearchableEnum]
    private SpawnTag spawnTag;
    [SerializeField]
    private float startVolume;
    [SerializeField]
    private float endVolume = 1;
    [SerializeField]
    private float delay;
    [SerializeField]
    private float fadeTime;

    protected override System.Collections.IEnumerator RunNode()
    {
        Avatar avatar;
        if(TryGetAvatar(out avatar))
        {
            avatar.SetSoundVolume(startVolume);
            float t = 0;
            while(t < delay && delay > 0)
            {
                t += avatar.ScaledDeltaTime;
                yield return null;
            }

            t = 0;
            while (t < fadeTime && fadeTime > 0)
            {
                t += avatar.ScaledDeltaTime;
                // t / fadeTime can exceed 1 on the last frame. Lerp clamps it, so with fadeTime
                // 0.5 and t 0.52 the result is endVolume.
                avatar.SetSoundVolume(Mathf.Lerp(startVolume, endVolume, t / fadeTime));
                yield return null;
            }

            // Sets endVolume exactly, which also covers a fadeTime of zero or less, where the loop
            // never runs.
            avatar.SetSoundVolume(endVolume);
        }
    }

    private bool TryGetAvatar(out Avatar avatar)
    {
        avatar = null;
        Actor actor;
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out actor, spawnTag))
        {
            avatar = actor.Avatar;
        }
        // False when no actor is found or the actor has no avatar.
        return avatar != null;
    }

    public override void Skip()
    {
        Avatar avatar;
        if (TryGetAvatar(out avatar))
        {
            avatar.SetSoundVolume(endVolume);
        }
    }
}
