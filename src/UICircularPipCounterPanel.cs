/*
 * Draws a counter as an arc. Pips are placed around the panel's position, and two radial fill
 * images cover the depleted part of the arc. SetMaxValue grows the pip pool, lays the pips out and
 * then calls SetValue, which sizes both fills. A potential mod shifts one fill, and OnLateUpdate
 * pulses that fill's alpha. The pip template is the first child of pipParent, taken in
 * OnCounterAwake.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class UICircularPipCounterPanel : UIPipCounterPanel
{
    public int maxVal;
    public Image backgroundCircle;
    public Image depletionCircle;
    public Image modDepletionCircle;
    public float maxDegrees = 180;
    public bool clockwise = true;
    [SerializeField]
    private CommonGraphic backgroundColorGraphic = CommonGraphic.UIBackground;
    public Transform pipParent;


    public int modValue = 0;

    Color backgroundColor;

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        // Both depletion fills and the new pips use the colour of the configured common graphic.
        backgroundColor = CommonGraphics.Inst.GetData(backgroundColorGraphic).baseColor;
        depletionCircle.color = backgroundColor;
        modDepletionCircle.color = backgroundColor;
    }

    protected override void OnCounterAwake()
    {
        pipTemplate = pipParent.GetChild(0).GetComponent<UIPip>();
    }

    protected override void OnLateUpdate()
    {
        // The alpha oscillates between 0.15 and 0.45.
        float t = 0.3f + Mathf.Sin(Time.timeSinceLevelLoad * 4) * 0.15f;
        modDepletionCircle.color = modDepletionCircle.color.RepA(t);
    }

    public override void SetValue(int value)
    {
        currentDisplayedValue = value;
        // A negative mod lowers modVal and a positive mod raises realVal, while the other stays at
        // value. Example: value 6 and mod -2 give modVal 4 and realVal 6.
        float modVal = value + Mathf.Min(modValue, 0), realVal = value + Mathf.Max(modValue, 0);
        // The fill is the depleted fraction of the arc as a share of a full circle. With maxVal 10
        // and maxDegrees 180, modVal 4 gives (1-0.4)*180/360 = 0.3 and realVal 6 gives 0.2, so the
        // pulsing fill shows the extra 0.1.
        modDepletionCircle.fillAmount = (1f - modVal / maxVal) * maxDegrees / 360f;
        depletionCircle.fillAmount = (1f - realVal / maxVal) * maxDegrees / 360f;
    }

    public void Set01Value(float value)
    {
        // Rounds to the nearest step. For example, 0.46 with maxVal 10 gives (int)5.1 = 5.
        int intValue = (int)(value * maxVal + 0.5f);
        SetValue(intValue);
    }

    public override void SetPotentialMod(int mod)
    {
        modValue = mod;
        SetValue(currentDisplayedValue);
    }
    public override void AddPotentialMod(int mod)
    {
        modValue += mod;
        SetValue(currentDisplayedValue);
    }

    public override void SetMaxValue(int maxValue, int currentValue)
    {
        maxVal = maxValue;
        // There is one pip per step from 0 to maxValue inclusive, so maxValue+1 pips. The pool
        // only grows, and spare pips are hidden by the loop below.
        if (maxValue >= pipPool.Count)
        {
            for (int i = pipPool.Count; i <= maxValue; i++)
            {
                UIPip pip = GameObject.Instantiate(pipTemplate, pipParent);
                pip.SetColor(backgroundColor);
                pipPool.Add(pip);
            }
        }
        for (int i = 0; i < pipPool.Count; i++)
        {
            pipPool[i].gameObject.SetActive(i < maxValue + 1);
        }
        // Each pip is reset to the template's pose and then rotated about the panel's forward
        // axis. With maxDegrees 180 and maxValue 4, pips land at 0, 45, 90, 135 and 180 degrees.
        // The angles are negated when the counter is not clockwise.
        float increment = (maxDegrees / maxValue) * (clockwise ? 1: -1);
        for (int i = 0; i <= maxValue; i++)
        {
            pipPool[i].transform.localRotation = pipTemplate.transform.localRotation;
            pipPool[i].transform.localPosition = pipTemplate.transform.localPosition;
            pipPool[i].transform.RotateAround(transform.position, transform.forward, i * increment);
        }
        SetValue(currentValue);
    }
    public override void SetPipColor(Color pipColor)
    {
        backgroundCircle.color = pipColor;
    }
}
