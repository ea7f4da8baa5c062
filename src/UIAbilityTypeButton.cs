/*
 * Shows a row of icons cloned from a hidden template and tints the icon at the equipped index
 * differently from the others. SetColors has to be called before SetEquipped, because colours are
 * only applied in SetEquipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIAbilityTypeButton : UIButton {
    List<Image> icons = new List<Image>();
    [SerializeField] Image iconTemplate = null;

    public int equippedIdx { get; private set; }
    Color equippedCol;
    Color unusedCol;

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        // The template stays hidden so that only its clones appear.
        iconTemplate.gameObject.SetActive(false);
    }
    public void AddIcon(Sprite sprite) {
        // The template is turned on just for cloning, so the new icon starts active, and is then
        // hidden again.
        iconTemplate.gameObject.SetActive(true);
        Image newIcon = Instantiate(iconTemplate, iconTemplate.transform.parent);
        newIcon.sprite = sprite;
        icons.Add(newIcon);
        iconTemplate.gameObject.SetActive(false);
    }

    public void SetEquipped(int idx) {
        equippedIdx = idx;
        for(int i = 0; i < icons.Count; ++i) {
            icons[i].color = i == equippedIdx ? equippedCol : unusedCol;
        }
    }

    public void SetColors(Color equipped, Color unused) {
        equippedCol = equipped;
        unusedCol = unused;
    }
}
