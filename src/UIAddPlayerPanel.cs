/*
 * Shows a join slot for one player. Before selection it shows the add and press-any-button texts
 * under a faintly pulsing highlight. After selection it shows the selected text, plus a keyboard
 * hint for keyboard players and an optional quit button. OnLMAwake must run first, because it
 * builds the scale animation that Ping starts and LateUpdate advances.
 */
using Syvebex.Common;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIAddPlayerPanel : UIPanel
{
    [SerializeField]
    private Image activeImage;

    [SerializeField]
    private Image inactiveImage;

    [SerializeField]
    private Image background;

    [SerializeField]
    private UILocalisedTMPTextBox addText;

    [SerializeField]
    private UILocalisedTMPTextBox selectedText;

    [SerializeField]
    private Color selectedColor;

    [SerializeField]
    private UILocalisedTMPTextBox pressAnyButtonText;

    [SerializeField]
    private UILocalisedTMPTextBox keyboardButtonText;

    [SerializeField]
    private UIButton quitButton;

    [SerializeField]
    private FMODSoundAsset onSelectSFX;

    private Vector2 pulseRange;
    private AnimValue<float> scaleAnim;
    private bool selected;

    public override void OnLMAwake()
    {
        addText.OnLMAwake();
        selectedText.OnLMAwake();
        selectedText.SetTextColor(selectedColor);
        pressAnyButtonText.OnLMAwake();
        pressAnyButtonText.DisplayString.ChangeKey(2547);
        // The panel starts unselected. The quit button is then hidden again explicitly after its
        // own awake.
        SetStatus(false, false);
        quitButton.OnLMAwake();
        quitButton.gameObject.SetActive(false);
        scaleAnim = new AnimValue<float>((t) => { transform.localScale = Vector3.one * t; });
        base.OnLMAwake();
    }

    public void AssignQuitButton(UnityEngine.Events.UnityAction action)
    {
        quitButton.AssignOnClick(action);
    }

    public void SetStatus(bool selected, bool isKeyboard, bool showQuitButton = true)
    {
        this.selected = selected;
        // This is the alpha range the active image swings through: 0 to 0.25 while waiting, and a
        // steady 1 once selected, since both ends are equal.
        pulseRange = selected ? new Vector2(1f, 1f) : new Vector2(0f, 0.25f);
        this.addText.gameObject.SetActive(!selected);
        this.selectedText.gameObject.SetActive(selected);
        this.pressAnyButtonText.gameObject.SetActive(!selected);
        // The keyboard hint needs both a selected slot and a keyboard player.
        this.keyboardButtonText.gameObject.SetActive(selected && isKeyboard);
        this.quitButton.gameObject.SetActive(selected && showQuitButton);
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        // Only the alpha channel changes. Sin of four times the level time is remapped from -1..1
        // by MathfX.Percent and used as the lerp factor across pulseRange.
        activeImage.color = ColorX.RepA(activeImage.color, Mathf.Lerp(pulseRange.x, pulseRange.y, MathfX.Percent(-1f, 1f, Mathf.Sin(Time.timeSinceLevelLoad * 4f))));
        AnimValue<float>.Update(scaleAnim);
    }

    public void Ping()
    {
        onSelectSFX.TryPlay();
        // Pops the panel from 1.1 scale back to 1 over the shared transition time, easing out.
        scaleAnim.Play(1.1f, 1f, UIPANEL_TRANSITION_TIME, AnimValue<float>.Curve.EaseOut);
    }
}
