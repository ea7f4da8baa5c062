/*
 * Test avatar that switches between two forms, each with its own Animator, AnimationSet and
 * AnimationController. OnLevelStart builds both controllers after the base setup and then selects
 * the bot form. Inspector buttons either swap forms, by toggling the GameObjects and repointing
 * CurrentAnimationSet and CurrentController, or play one of three chosen clips at the set speed.
 * LateUpdate advances whichever controller is current.
 */
using UnityEngine;

public class DebugAvatar : Avatar {
    [Header("Setup")]
    [SerializeField]
    private GameObject botForm;
    [SerializeField]
    private GameObject altForm;

    [SerializeField]
    private AnimationSet botAnimationSet;
    [SerializeField]
    private AnimationSet altAnimationSet;

    /// <summary>
    /// Created in OnLevelStart and null until then, so switching forms before level start leaves no
    /// controller.
    /// </summary>
    AnimationController botController;
    AnimationController altController;

    [Header("Test Values")]
    [SerializeField]
    private AnimClip testClipOne;
    [SerializeField]
    private AnimClip testClipTwo;
    [SerializeField]
    private AnimClip testClipThree;
    [SerializeField]
    private float speed = 1f;

    public override void OnLevelStart(Actor owner) {
        base.OnLevelStart(owner);

        Animator botAnimator = botForm.GetComponent<Animator>();
        Animator altAnimator = altForm.GetComponent<Animator>();

        botController = new AnimationController(botAnimator);
        botAnimationSet.PopulateAnimDictionary();
        // Both sets are populated here because the base OnLevelStart fills only the set that is
        // current at that moment, and there is none until SetBotForm runs.
        botController.AddAnimationLayer(botAnimationSet.GetAllAnimationInfos());

        altController = new AnimationController(altAnimator);
        altAnimationSet.PopulateAnimDictionary();
        altController.AddAnimationLayer(altAnimationSet.GetAllAnimationInfos());

        SetBotForm();
    }

    #region Animation Testing
    [NaughtyAttributes.Button("Play Test Clip One")]
    public void PlayTestOne() {
        PlayTest(testClipOne);
    }

    [NaughtyAttributes.Button("Play Test Clip Two")]
    public void PlayTestTwo() {
        PlayTest(testClipTwo);
    }

    [NaughtyAttributes.Button("Play Test Clip Three")]
    public void PlayTestThree() {
        PlayTest(testClipThree);
    }

    /// <summary>
    /// Goes through the base TryPlay, so it returns silently when the current set lacks the clip.
    /// </summary>
    void PlayTest(AnimClip animClip) {
        if (Application.isPlaying) {
            TryPlay(animClip, out AnimationHandle animHandle, speed: speed);
        }
        else {
            Debug.LogError("Can't play Animations Tests unless Game is running");
        }
    }

    [NaughtyAttributes.Button("Set Bot Form")]
    void SetBotForm() {
        botForm.gameObject.SetActive(true);
        altForm.gameObject.SetActive(false);
        CurrentAnimationSet = botAnimationSet;
        CurrentController = botController;
    }
    [NaughtyAttributes.Button("Set Alt Form")]
    void SetAltForm() {
        botForm.gameObject.SetActive(false);
        altForm.gameObject.SetActive(true);
        CurrentAnimationSet = altAnimationSet;
        CurrentController = altController;
    }

    #endregion

    /// <summary>
    /// Runs after Update each frame so the current controller drives its Animator; switching forms
    /// switches which controller is advanced.
    /// </summary>
    protected void LateUpdate() {
        if (CurrentController != null) {


            CurrentController.UpdateAnimator();
        }
    }
}
