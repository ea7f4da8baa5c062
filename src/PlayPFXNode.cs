/*
 * Plays a list of particle effects as one cutscene step and holds the cutscene until they finish.
 * RunNode asks TryPlay to start each entry and keeps every particle that started in activePFX,
 * then polls that list once per frame. The normal end of RunNode, Skip and StopInternal all call
 * StopAllEvents, which stops each tracked particle.
 */
using System.Collections;
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class PlayPFXNode : CutsceneNode
{
    /// <summary>
    /// Holds only the particles RunNode managed to start; the wait loop and StopAllEvents read it.
    /// </summary>
    private List<ParticlePrefab> activePFX = new List<ParticlePrefab>();

    [SerializeField] private List<CutscenePFXWrapper> pfxToPlay = new List<CutscenePFXWrapper>();

    /// <summary>
    /// In actor mode nothing plays, and false comes back with a null particle, when the type is
    /// None or no active pooled actor with that type and tag exists. Both branches pass the
    /// negation of loop as their last argument.
    /// </summary>
    private bool TryPlay(CutscenePFXWrapper cutscenePFX, out ParticlePrefab playedParticle)
    {
        playedParticle = null;
        var played = false;
        if (cutscenePFX.playFromActor)
        {
            if (cutscenePFX.actor != PoolableActorType.None &&
                GM.Inst.Grid.TryFindPooledActor(cutscenePFX.actor, State.Active, out var actor,
                    cutscenePFX.actorTag))
                played = cutscenePFX.GetPFXData().TryPlay(actor, out playedParticle, cutscenePFX.actorOffset, false,
                    !cutscenePFX.loop);
        }
        else
        {
            played = cutscenePFX.GetPFXData().TryPlay(cutscenePFX.position, out playedParticle, !cutscenePFX.loop);
        }

        return played;
    }

    protected override IEnumerator RunNode()
    {
        foreach (var pfx in pfxToPlay)
            if (TryPlay(pfx, out var playedParticle))
                activePFX.Add(playedParticle);

        // Stops scanning at the first non-null particle that is still playing, so one live
        // particle is enough to keep waiting. If nothing started, the list is empty and the loop
        // exits on its first pass without yielding.
        while (true)
        {
            var anyStillPlaying = false;
            for (var i = 0; i < activePFX.Count; i++)
            {
                var particle = activePFX[i];

                if (particle != null && particle.isPlaying)
                {
                    anyStillPlaying = true;
                    break;
                }
            }

            if (!anyStillPlaying)
                break;

            yield return null;
        }

        StopAllEvents();
    }

    public override void Skip()
    {
        StopAllEvents();
    }

    protected override void StopInternal()
    {
        StopAllEvents();
    }

    private void StopAllEvents()
    {
        if (activePFX == null)
            return;
        foreach (var particle in activePFX)
            if (particle != null)
                particle.StopParticles(-1, true, -1, false);
    }

    public override string LocalToString()
    {
        var header = "Plays: ";
        var sounds = "";
        foreach (var cutscenePFX in pfxToPlay)
            sounds += cutscenePFX.cutscenePFXData.particleType.ToString() + ", ";

        if (string.IsNullOrEmpty(sounds)) sounds = "NONE";

        return header + sounds;
    }

    [System.Serializable]
    private struct CutscenePFXWrapper
    {
        public CutscenePFXData cutscenePFXData;
        private Ability.PFXData pfxData;

        public bool playFromActor;

        [SearchableEnum] public PoolableActorType actor;
        [ConditionalHide("playFromActor")] public SpawnTag actorTag;
        [ConditionalHide("playFromActor", Inverse = true)] public Vector3 position;

        [ConditionalHide("playFromActor")] public Vector3 actorOffset;

        public bool loop;

        /// <summary>
        /// Copies the five serialized settings into pfxData and returns it; since this is a struct,
        /// the caller gets a copy.
        /// </summary>
        public Ability.PFXData GetPFXData()
        {
            pfxData.particleType = cutscenePFXData.particleType;
            pfxData.anchorPoint = cutscenePFXData.anchorPoint;
            pfxData.postEventDelay = cutscenePFXData.postEventDelay;
            pfxData.loopDuration = cutscenePFXData.loopDuration;
            pfxData.attachToAnchor = cutscenePFXData.attachToAnchor;
            return pfxData;
        }
    }

    [System.Serializable]
    private struct CutscenePFXData
    {
        [SearchableEnum] public ParticleType particleType;
        public Avatar.AnchorPoint anchorPoint;
        [Tooltip("In seconds")] public float postEventDelay;
        [Tooltip("IN SECONDS!")] public float loopDuration;
        public bool attachToAnchor;
    }
}
