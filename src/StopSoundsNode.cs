/*
 * Fades an actor's sound volume to a target after a delay and then stops its sounds with the
 * chosen stop mode. Both the delay and the fade are timed with the avatar's scaled delta time.
 */
using System.Collections;
using FMOD.Studio;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class StopSoundsNode : CutsceneNode
{
    [SerializeField] [SearchableEnum] private PoolableActorType actorType;
    [SerializeField] [SearchableEnum] private SpawnTag spawnTag;
    [SerializeField] private float volume;
    [SerializeField] private STOP_MODE stopMode;
    [SerializeField] private float delay;
    [SerializeField] private float fadeTime;

    protected override IEnumerator RunNode()
    {
        if (TryGetAvatar(out var avatar))
        {
            var t = 0f;
            while (t < delay && delay > 0)
            {
                t += avatar.ScaledDeltaTime;
                yield return null;
            }

            t = 0f;
            var initialVolume = avatar.GetSoundVolume();
            // Interpolates linearly; for example, fading from 1 to 0 over 2 seconds gives 0.75 at
            // 0.5 s. A fadeTime of zero or less skips the fade, and the volume is set to its
            // target straight away.
            while (t < fadeTime && fadeTime > 0)
            {
                t += avatar.ScaledDeltaTime;
                avatar.SetSoundVolume(Mathf.Lerp(initialVolume, volume, t / fadeTime));
                yield return null;
            }

            avatar.SetSoundVolume(volume);
            avatar.StopSounds(stopMode);
        }
    }

    private bool TryGetAvatar(out Avatar avatar)
    {
        avatar = null;
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out var actor, spawnTag)) avatar = actor.Avatar;
        return avatar != null;
    }

    /// <summary>
    /// Stops sounds immediately and leaves the volume unchanged.
    /// </summary>
    public override void Skip()
    {
        if (TryGetAvatar(out var avatar))
            avatar.StopSounds(STOP_MODE.IMMEDIATE);
    }

    public override string ToString()
    {
        return $"Stopping sound for {spawnTag} {actorType} over {fadeTime} with {delay} delay";
    }
}
