using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Video;

// The story mission's intro cutscene in its plainest form: one node of each of the 31 node types,
// on the host's units (Bumblebee, Windblade, Megatron, Grimlock; see Missions.Spawners for where
// they start). Blocking nodes hold the sequence until they end; the others run alongside it.
// The three lines wait for the player's press (SelectWorld); the video may be ended by it too.
public static class CutsceneIntro
{
    // The scene object the cutscene looks up by name (CutsceneMissions.BuildScene makes it).
    public const string Credits = "CreditsRunway";

    public const int Line1Key = 22010;
    public const int Line2Key = 22011;
    public const int Line3Key = 22012;
    public const string EngineSound = "Engine";

    public static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { Line1Key, "Autobots! This city belongs to the Decepticons now." },
        { Line2Key, "Not while we stand. Autobots, roll out!" },
        { Line3Key, "Decepticons, attack!" },
    };

    public static Cutscene Make()
    {
        Actors.Unit bumblebee = Actors.Units.Find(u => u.type == PoolableActorType.Bumblebee);
        Actors.Unit megatron = Actors.Units.Find(u => u.type == PoolableActorType.Megatron1);

        Cutscene cutscene = Build.Asset<Cutscene>("IntroCutscene");
        List<CutsceneNode> nodes = cutscene.CutsceneNodes;
        // Fade in from black and start the music and the engine sound (kept for the parameter node).
        nodes.Add(Node<CameraFadeNode>(true, "fadeTime", 0.5f, "fadeColor", new Color(0, 0, 0, 0)));
        nodes.Add(Node<MusicNode>(true, "stepType", MusicStep.MusicStepType.PLAY_BIOME_MUSIC));
        nodes.Add(Node<PlaySoundNode>(false, "soundsToPlay", new[] { new PlaySoundNode.SoundData { sound = Sound("event:/SFX/Cutscene/Engine", "5f0c3a52-9d1e-4b7a-8e2f-000000000001"), cache = true, cacheKey = EngineSound } }));
        nodes.Add(Node<SFXParameterNode>(true, "sfxParameters", new[] { new SFXParameterNode.SFXParameters { cacheKey = EngineSound, parameterName = "RPM", parameterValue = 1f } }));
        // The camera pans to Megatron, who idles menacingly, and the background blurs.
        nodes.Add(Node<CameraMoveNode>(true, "action", CutsceneCam.CameraAction.Pan, "targetPosition", Missions.Spawners[2] + new Vector3(0, 4, -4), "targetRotation", new Vector3(45, 0, 0), "time", 0.5f));
        nodes.Add(Node<DepthOfFieldNode>(true, "depthOfFieldEnable", true));
        nodes.Add(Node<CinematicIdleNode>(false, "actorType", megatron.type, "idleClip", Actors.AttackClip));
        // Windblade comes out of a portal behind her cell and runs to it.
        CinematicMoveThroughPortalNode portal = Node<CinematicMoveThroughPortalNode>(true, "hologramStartDelay", 0f);
        Build.Item(portal, "actorPortalDatas", "actorType", PoolableActorType.Windblade, "originPosition", new Vector3Int(3, 0, -2), "targetPosition", Missions.Spawners[1]);
        nodes.Add(portal);
        // The first two lines: Megatron's, then Role1's (Windblade's, cast by the mission).
        nodes.Add(Node<DialogueNode>(true, "actor", megatron.type, "characterName", new DisplayString(megatron.nameKey), "dialogue", new DisplayString(Line1Key), "emotion", CutsceneEmotion.Menacing));
        // (Made without OnValidate: the editor's check reads CommonMission, not loaded yet.)
        VariableDialogueNode variable = ScriptableObject.CreateInstance<VariableDialogueNode>();
        Build.Fill(variable, 0);
        variable.isBlocking = true;
        variable.role = DialogueRole.Role1;
        Build.Item(variable, "dialogueInfos", "_editorName", "Windblade", "actorType", PoolableActorType.Windblade, "name", new DisplayString(20002), "dialogue", new DisplayString(Line2Key), "emotion", CutsceneEmotion.Stern);
        nodes.Add(variable);
        // The Autobots take their places: Bumblebee turns and runs up, Windblade teleports, shows
        // her vehicle form and back; an effect bursts where she stands.
        nodes.Add(Node<CinematicLookAtNode>(true, "actorType", bumblebee.type, "coord", Missions.Spawners[2]));
        nodes.Add(Node<CinematicMoveNode>(true, "actorType", bumblebee.type, "coord", new Vector3Int(1, 0, 3)));
        nodes.Add(Node<CinematicTeleportNode>(true, "actorType", PoolableActorType.Windblade, "coord", new Vector3Int(4, 0, 2)));
        nodes.Add(Node<TransformNode>(true, "actorType", PoolableActorType.Windblade, "targetForm", TransformerAvatar.Form.Vehicle, "immediate", true));
        nodes.Add(Node<TransformNode>(true, "actorType", PoolableActorType.Windblade, "targetForm", TransformerAvatar.Form.Bot, "immediate", true));
        PlayPFXNode effect = Node<PlayPFXNode>(false);
        object burst = Activator.CreateInstance(typeof(PlayPFXNode).GetNestedType("CutscenePFXData", BindingFlags.NonPublic));
        Build.Set(burst, "particleType", ParticleType.VFXHandler_SoundPulse_1);
        Build.Set(burst, "loopDuration", 0.5f);
        Build.Item(effect, "pfxToPlay", "cutscenePFXData", burst, "position", new Vector3(4, 0, 2));
        nodes.Add(effect);
        // Megatron's order (it stays up until the player's press), his portrait shaking with the
        // camera while Grimlock strikes and Megatron fires at Bumblebee.
        nodes.Add(Node<DialogueNode>(false, "actor", megatron.type, "characterName", new DisplayString(megatron.nameKey), "dialogue", new DisplayString(Line3Key), "emotion", CutsceneEmotion.Angry));
        nodes.Add(Node<AnimateNode>(false, "position", CutscenePosition.Left, "animation", AnimateNode.AnimType.Shake, "animFrequency", 8f, "animStrength", 4f, "loop", true));
        nodes.Add(Node<CameraShakeNode>(false, "indefinite", true));
        nodes.Add(Node<CinematicAnimateNode>(false, "actorType", PoolableActorType.Grimlock, "animClips", new List<AnimClip> { Actors.AttackClip }));
        nodes.Add(Node<UseAbilityNode>(true, "actorType", megatron.type, "ability", megatron.attack, "targetActorType", bumblebee.type));
        nodes.Add(Node<StopAnimationNode>(true, "position", CutscenePosition.Left));
        nodes.Add(Node<StopCameraShakeNode>(true));
        // Bumblebee's answer is in range; Grimlock's engine dies as he falls back (removed from
        // the fight) and Bumblebee's comes up.
        nodes.Add(Node<ShowAbilityRangeNode>(true, "actor", bumblebee.type, "ability", bumblebee.attack));
        nodes.Add(Node<StopSoundsNode>(true, "actorType", PoolableActorType.Grimlock, "fadeTime", 0.2f));
        nodes.Add(Node<RemoveActorNode>(true, "actorType", new[] { PoolableActorType.Grimlock }, "hologramTime", 0.5f));
        nodes.Add(Node<FadeInSoundsNode>(true, "actorType", bumblebee.type, "fadeTime", 0.2f));
        nodes.Add(Node<ActorVisibleNode>(true, "actorsToMakeVisible", new[] { new ActorSearchData { actorType = PoolableActorType.Windblade } }, "showOverheadUI", true));
        // A short video (the press may end it), then the credits roll; their runway is put away after.
        VideoClip clip = new VideoClip { name = "IntroVideo", length = 2 };
        nodes.Add(Node<PlayVideoNode>(true, "videoClip", clip, "canClickToSkip", true));
        nodes.Add(Node<CreditsNode>(true));
        nodes.Add(Node<ActivateGameObjectNode>(true, "gameObjectName", Credits, "isActive", false));
        // Back to the fight: every HUD panel shown, the blur off, a beat before play resumes.
        nodes.Add(Node<HideHudNode>(true, "hidePanels", (UIM.HideHUD)0));
        nodes.Add(Node<DepthOfFieldNode>(true, "depthOfFieldEnable", false));
        nodes.Add(Node<WaitForSecondsNode>(true, "seconds", 0.5f));
        return cutscene;
    }

    private static T Node<T>(bool blocking, params object[] fields) where T : CutsceneNode
    {
        T node = Build.Asset<T>(typeof(T).Name, fields);
        node.isBlocking = blocking;
        return node;
    }

    // An FMOD event: its path and id (the FMOD stand-in plays any valid id).
    private static FMODSoundAsset Sound(string path, string guid)
    {
        object sound = new FMODSoundAsset { eventPath = path };
        Build.Set(sound, "_eventGuidStr", guid);
        return (FMODSoundAsset)sound;
    }
}
