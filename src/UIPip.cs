/*
 * One pip of a counter: a background image and a pip image whose visibility, colour, alpha and
 * scale can be set.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIPip : MonoBehaviour
{
    Vector3 defaultScale = Vector3.one;

    public Image Pip => pip;
    public Image Background => background;
    [SerializeField]
    Image background;
    [SerializeField]
    Image pip;

    public void Initialise()
    {
        // Records the current scale as the base for SetScaleMod. Before this call, the base is
        // one.
        defaultScale = transform.localScale;
    }

    public void SetFilled(bool filled)
    {
        pip.gameObject.SetActive(filled);
    }
    public void SetColor(Color col)
    {
        pip.color = col;
    }
    public bool IsActive()
    {
        // Active here means the pip colour's alpha is above zero, whether or not the pip object is
        // shown.
        return pip.color.a > 0;
    }

    public void SetScaleMod(float scaleMod)
    {
        transform.localScale = defaultScale * scaleMod;
    }

    public void ColRepA(float val)
    {
        pip.color = pip.color.RepA(val);
    }
    public void ColKeepA(Color col)
    {
        // Takes the RGB of col while keeping the pip's current alpha.
        pip.color = col.RepA(pip.color.a);
    }
}
