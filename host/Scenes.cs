using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

// Stands where the engine's scene files would be: one builder per scene name the game loads, making
// the objects, components and serialized values the game's code looks up or binds.
public static partial class Scenes
{
    // The boot scene (build index 0): its name appears nowhere in the game's code.
    public const string Boot = "SC_Boot";

    public static void Register()
    {
        Data.Make();
        SceneManager.RegisterBuilder(Boot, BuildBoot);
        SceneManager.RegisterBuilder(LM.GLOBAL_SCENE_NAME, BuildGlobal);
        SceneManager.RegisterBuilder(LM.CUTSCENE_SCENE_NAME, BuildCutscene);
        SceneManager.RegisterBuilder(LM.HUB_SCENE_NAME, BuildHub);
        Missions.Register();
        // Mission scenes (MissionData.SceneName) are registered here, one builder each.
    }

    // Boot: the platform manager and the splash that starts it and loads SC_Global.
    private static void BuildBoot()
    {
        CPM cpm = Build.Add<CPM>(Build.Go("CPM", null, false), Data.Platform());
        GameObject canvas = Build.Go("IntroCanvas");
        Build.Add<Canvas>(canvas);
        Build.Add<UIIntroScrawl>(canvas, "corePlatformManager", cpm);
    }

    // SC_Global: LM and the managers on one object, the UI canvas, loggers, camera rig, event system.
    private static void BuildGlobal()
    {
        GameObject managers = Build.Go("LM", null, false);
        UIConfirmationPanel globalConfirm;
        BuildUI(out globalConfirm);

        Build.Add<LM>(managers, "allCommonAssets", Data.CommonAssets(), "globalConfirmationPanel", globalConfirm, "mission", null);
        Build.Add<GM>(managers, "aiTeams", new List<Team> { Team.Computer_1, Team.Computer_2 });
        Build.Add<SLM>(managers);
        Build.Add<IM>(managers, "promptDatas", Data.Prompts());
        Build.Add<TM>(managers);
        Build.Add<LCM>(managers);
        Build.Add<DM>(managers);
        Build.Add<AAnims>(managers);
        Build.Add<PSM>(managers);
        Build.Add<CamM>(managers);
        Build.Add<BM>(managers);
        Build.Add<AM>(managers);

        GameObject loggers = Build.Go("Loggers", null, false);
        Build.Add<InputLogger>(loggers);
        Build.Add<AnimationLogger>(loggers);
        Build.Add<MissionLogger>(loggers);

        GameObject rig = Build.Go("CameraRig", null, false);
        GameObject mainCamera = Build.Go("Main Camera", rig.transform, false);
        mainCamera.tag = "MainCamera";
        Build.Add<Camera>(mainCamera);
        Build.Add<PostProcessVolume>(mainCamera);
        Build.Add<GameCam>(rig);
        Build.Add<ActionCam>(rig);
        Build.Add<CutsceneCam>(rig);
        Build.Add<DebugCam>(rig);

        // The input module on the UI actions, for the end-turn question: UIM.Update leaves it to the
        // event system and its panel answers only the keyboard. (UIM.Update answers the other menus
        // but the HUD, played with its own actions, and the confirmation, which answers the pad itself.)
        Build.Add<EventSystem>(Build.Go("EventSystem", null, false), "m_HorizontalAxis", RewiredConsts.Action.UISelectAxisX,
            "m_VerticalAxis", RewiredConsts.Action.UISelectAxisY, "m_SubmitButton", RewiredConsts.Action.UISelect);
        EventSystem.LeftToInputModule = () => UIM.Inst.TryGetTopOfStack(out UIMenu top) && top == UIMenu.EndTurn && !UIM.Inst.UIControllerDisconnectPanel.IsShown;
        Missions.Fill(managers);
    }

    // SC_Cutscene: CM with its canvas, dialogue box, video panel, skip panel and stage positions.
    private static void BuildCutscene()
    {
        UIActorPortraitPanel portrait = Engine.BuildPrefab(() => Build.Add<UIActorPortraitPanel>(Build.Go("P_CutscenePortrait")));
        GameObject cutscene = Build.Go("CM");
        Build.Add<Canvas>(cutscene);
        // The dialogue box: its one position's (Left's) name panel shows with every line, and holds
        // the speaker's name and the line.
        GameObject dialogue = Build.Go("DialogueBox", cutscene.transform);
        UIPanel speaker = Build.Child<UIPanel>(dialogue.transform, "Speaker");
        Build.Add<CutsceneDialogueBox>(dialogue, "namePanelLeft", speaker, "nameTextLeft", Build.Child<UILocalisedTMPTextBox>(speaker.transform, "Name"),
            "dialogueText", Build.Child<UILocalisedTMPTextBox>(speaker.transform, "Line"));
        Prompt(dialogue.transform, "ContinuePrompt");
        UIVideoPanel video = Build.Child<UIVideoPanel>(cutscene.transform, "VideoPanel");
        Build.Add<Image>(video.gameObject);
        Build.Child<VideoPlayer>(video.transform, "VideoPlayer").targetTexture = new RenderTexture(1920, 1080, 0);
        Prompt(video.transform, "SkipPrompt");
        Build.Child<CutscenePositionData>(cutscene.transform, "Left", "cutscenePosition", CutscenePosition.Left);
        // A portrait (a blank sprite per emotion) for each of the host's units.
        List<CutscenePortraitData> portraits = new List<CutscenePortraitData>();
        foreach (Actors.Unit unit in Actors.Units)
        {
            List<Sprite> sprites = new List<Sprite>();
            for (CutsceneEmotion emotion = 0; emotion < CutsceneEmotion.MAX; emotion++)
            {
                sprites.Add(new Sprite { name = unit.type + " " + emotion });
            }
            portraits.Add(Build.Asset<CutscenePortraitData>(unit.type + "Portrait", "actor", unit.type, "sprites", sprites));
        }
        Build.Add<CM>(cutscene, "templateCutscenePortrait", portrait, "cutscenePortaitDatas", portraits);
    }

    // A button prompt: the icon of the action that continues or skips (SelectWorld) on its image.
    private static void Prompt(Transform parent, string name)
    {
        UIButtonPrompt prompt = Build.Child<UIButtonPrompt>(parent, name);
        prompt.action = RewiredConsts.Action.SelectWorld;
        Build.Add<Image>(prompt.gameObject);
    }

    // SC_Hub: loaded when a mission is unloaded; the game looks nothing up in it.
    private static void BuildHub()
    {
        Build.Go("Hub", null, false);
    }
}
