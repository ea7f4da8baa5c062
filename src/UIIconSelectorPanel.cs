/*
 * Builds a menu of icon buttons grouped under headed sections, where each section is a pooled copy
 * of a template section and each button is a pooled copy of a button prefab. Callers add options
 * with AddOption, each tagged with a section key that picks or activates a section. They must then
 * call OnOptionAddingComplete so the active buttons are laid out as one flat grid for controller
 * navigation before WaitForSelection. Clicking a button records the option's data as the selection
 * and runs the option's callback. Clear hides every section and button and forgets the key, order
 * and button-to-option maps so the pools can be refilled.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIIconSelectorPanel : UISelectorPanel
{
    /// <summary>
    /// One headed group of buttons; Clone builds further copies that find their parts by hierarchy
    /// lookup instead of serialized references.
    /// </summary>
    [Serializable]
    public class Section
    {
        [SerializeField, HideInInspector] public int sectionLocKey;
        [SerializeField] public Transform sectionAnchor;
        [SerializeField, HideInInspector] public Transform buttonAnchor;
        [SerializeField] public UILocalisedTMPTextBox header;
        [SerializeField] public UIButton buttonPrefab;
        [SerializeField] public GridLayoutGroup buttonGrid;
        [SerializeField] public ContentSizeFitter buttonFitter; 
        [SerializeField, HideInInspector] public VerticalLayoutGroup verticalLayoutGroup;
        [SerializeField, HideInInspector] public ContentSizeFitter fitter;
        [SerializeField, HideInInspector] public List<UIButton> buttonPool = new List<UIButton>(4);
        public bool IsActive { get => sectionAnchor.gameObject.activeSelf; set => sectionAnchor.gameObject.SetActive(value); }

        /// <summary>
        /// The template is switched on while copying because Instantiate of an inactive object
        /// yields an inactive copy, and GetComponentInChildren without includeInactive skips
        /// inactive objects, so the header and grid lookups below would return null; both are
        /// switched off again at the end.
        /// </summary>
        public Section Clone()
        {
            Section clone = new Section();
            IsActive = true;
            clone.sectionAnchor = UnityEngine.Object.Instantiate(this.sectionAnchor, this.sectionAnchor.parent);
            // Transform.Find needs a child named "Buttons" directly under the section root.
            clone.buttonAnchor = clone.sectionAnchor.Find("Buttons");
            clone.header = clone.sectionAnchor.GetComponentInChildren<UILocalisedTMPTextBox>();
            clone.header.OnLMAwake();
            clone.buttonPrefab = this.buttonPrefab;
            // Fills the new pool with as many buttons as the list's initial capacity of 4, then
            // hides them until AddButton uses them.
            Util.PopulateListWithButtons(clone.buttonPool, buttonPrefab, clone.buttonAnchor, clone.buttonPool.Capacity, true, false);
            for(int i = 0; i < clone.buttonPool.Count; i++) { clone.buttonPool[i].gameObject.SetActive(false); }
            clone.buttonGrid = clone.sectionAnchor.GetComponentInChildren<GridLayoutGroup>();
            clone.buttonFitter = clone.buttonGrid.transform.GetComponent<ContentSizeFitter>();
            clone.verticalLayoutGroup = clone.sectionAnchor.GetComponent<VerticalLayoutGroup>();
            clone.fitter = clone.sectionAnchor.GetComponent<ContentSizeFitter>();
            clone.IsActive = false;
            IsActive = false;
            return clone;
        }

        public void SetLocKey(int locKey)
        {
            sectionLocKey = locKey;
            header.DisplayString.ChangeKey(locKey);
        }

        /// <summary>
        /// Reuses the first hidden button and grows the pool by one only when all are in use, so
        /// visible buttons always form a prefix of the pool, which GetRootButton and
        /// OnOptionAddingComplete depend on.
        /// </summary>
        public UIButton AddButton(UISelectorPanel.Option newOption, UnityEngine.Events.UnityAction callback)
        {
            UIButton home = null;
            foreach(var btn in buttonPool)
            {
                if(btn.gameObject.activeSelf) { continue; }
                home = btn;
                break;
            }
            if (home == null) 
            {
                Util.PopulateListWithButtons(buttonPool, buttonPrefab, buttonAnchor, 1, false, false);
                home = buttonPool[buttonPool.Count - 1];
            }

            home.gameObject.SetActive(true);
            home.SetSprite(newOption.sprite);
            home.SetDisplayString(newOption.name);
            home.ClearOnClick(false);
            home.AssignOnClick(callback);
            return home;
        }

        public void Clear()
        {
            foreach (var btn in buttonPool)
            {
                btn.gameObject.SetActive(false);
            }
            IsActive = false;
        }

        /// <summary>
        /// Because buttons are taken from the front of the pool, index 0 is visible exactly when
        /// the section holds any button; an empty section gives null.
        /// </summary>
        public UIButton GetRootButton()
        {
            if (buttonPool[0].gameObject.activeSelf)
            {
                return buttonPool[0];
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Set by AddOption and cleared by OnOptionAddingComplete; WaitForSelection only logs while it
    /// is set.
    /// </summary>
    public bool IsNavigationDirty { get; private set; }

    [SerializeField] private VerticalLayoutGroup verticalLayoutGroup;
    [SerializeField] private ContentSizeFitter fitter;

    [SerializeField] private Section sectionTemplate;

    /// <summary>
    /// The initial capacity of 4 is how many sections OnLMAwake creates up front; AddOption appends
    /// more copies when all are in use.
    /// </summary>
    private List<Section> sectionPool = new List<Section>(4);
    /// <summary>
    /// activeSectionsDict finds a section by its key; activeSectionsInOrder keeps the order in
    /// which sections were first used, which is also their on-screen sibling order and the row
    /// order of the navigation grid.
    /// </summary>
    private Dictionary<int, Section> activeSectionsDict = new Dictionary<int, Section>();
    private List<Section> activeSectionsInOrder = new List<Section>();
    private Dictionary<UIButton, Option> buttonOptions = new Dictionary<UIButton, Option>(32);
    /// <summary>
    /// Flat row-major list of active buttons with null gaps, handed to the grid navigation setup.
    /// </summary>
    private List<UIButton> buttonGrid = new List<UIButton>(32);

    public override void OnLMAwake()
    {
        PopulateSectionPool(sectionPool.Capacity);
        base.OnLMAwake();
    }

    /// <summary>
    /// Hides the template afterwards so only the copies are shown.
    /// </summary>
    private void PopulateSectionPool(int count)
    {
        for(int i = 0; i < count; i++)
        {
            sectionPool.Add(sectionTemplate.Clone());
        }
        sectionTemplate.IsActive = false;
    }

    /// <summary>
    /// The first option with an unseen key claims an inactive pooled section, or a new copy, sets
    /// that key as its header and moves it to the end of the sibling order, so sections appear in
    /// first-use order; later options with the same key reuse it.
    /// </summary>
    public void AddOption(UISelectorPanel.Option newOption, int sectionLocKey)
    {
        IsNavigationDirty = true;

        Section home = null;
        if (!activeSectionsDict.TryGetValue(sectionLocKey, out home))
        {
            foreach (var sect in sectionPool)
            {
                if (sect.IsActive) { continue; }
                home = sect;
                home.IsActive = true;
                break;
            }
            if(home == null) 
            {
                home = sectionTemplate.Clone();
                home.IsActive = true;
                sectionPool.Add(home);
            } 
            home.SetLocKey(sectionLocKey);
            activeSectionsDict.Add(sectionLocKey, home);
            activeSectionsInOrder.Add(home);
            home.sectionAnchor.SetAsLastSibling();
        }

        // The click handler records the option in LastSelection, which ends the base selection
        // wait, before running the option's own callback.
        var newBtn = home.AddButton(newOption, () => { AddToLastSelection(newOption); newOption.callback?.Invoke(); });
        // Dictionary.Add throws on a button already present; Clear empties this map as it hides
        // every button.
        buttonOptions.Add(newBtn, newOption);
    }

    /// <summary>
    /// Must run after the last AddOption and before WaitForSelection.
    /// </summary>
    public void OnOptionAddingComplete()
    {
        IsNavigationDirty = false;

        if (activeSectionsInOrder.Count == 0) { return; }  
        buttonGrid.Clear();
        for(int i = 0; i < activeSectionsInOrder.Count; i++)
        {
            Section currSection = activeSectionsInOrder[i];
            // Stops at the first hidden button, since active buttons are a prefix of each pool.
            for (int j = 0; (j < currSection.buttonPool.Count) && (currSection.buttonPool[j].gameObject.activeSelf); j++)
            {
                buttonGrid.Add(currSection.buttonPool[j]);
            }

            // Pads each section to whole rows with nulls so the next section starts on a new row:
            // with 4 columns and 6 buttons, two nulls bring the count to 8. Every section is
            // padded by the first active section's column count, and the counter stops after at
            // most 101 nulls and logs an error.
            int ensureGridSize = 100;
            while((ensureGridSize >= 0) && (buttonGrid.Count % activeSectionsInOrder[0].buttonGrid.constraintCount != 0))
            {
                ensureGridSize--;
                buttonGrid.Add(null);
            }
            if(ensureGridSize < 0) { Debug.LogError("Got stuck filling out a button grid for navigation purposes in " + base.name, gameObject); }
        }

        Util.SetupNavigationForGrid(buttonGrid, activeSectionsInOrder[0].buttonGrid.constraintCount);
    }

    public override WaitWhile WaitForSelection()
    {
        if(IsNavigationDirty)
        {
            Debug.LogError("Tried waiting for a selection from " + base.name + " while navigation was dirty, call OnOptionAddingComplete()", gameObject);
        }

        return base.WaitForSelection();
    }

    /// <summary>
    /// Walks sectionPool in pool order, not display order, and returns the first visible button of
    /// the first active section; GetRootButton below does the same without the out parameter.
    /// </summary>
    public override bool TryGetDefaultButton(out UIButton defaultButton)
    {
        foreach (var sect in sectionPool)
        {
            UIButton home = sect.GetRootButton();
            if (sect.IsActive && home)
            {
                defaultButton = home;
                return true;
            }
        }

        defaultButton = null;
        return false;
    }


    public virtual UIButton GetRootButton()
    {
        foreach (var sect in sectionPool)
        {
            UIButton home = sect.GetRootButton();
            if (sect.IsActive && home)
            {
                return home;
            }
        }

        return null;
    }

    public bool TryGetOptionForButton(UIButton button, out Option option)
    {
        return buttonOptions.TryGetValue(button, out option);
    }

    /// <summary>
    /// buttonGrid is left as is here; OnOptionAddingComplete rebuilds it.
    /// </summary>
    public override void Clear()
    {
        foreach (Section section in sectionPool)
        {
            section.Clear();
        }
        buttonOptions.Clear();
        activeSectionsDict.Clear();
        activeSectionsInOrder.Clear();
        base.Clear();
    }

    /// <summary>
    /// Recomputes vertical layout at once, innermost first: each section's grid and its fitter,
    /// then the section's own group and fitter, then the panel's group and fitter, so every outer
    /// size is taken from already updated inner sizes.
    /// </summary>
    public void ForceResize()
    {
        for (int i = 0; i < activeSectionsInOrder.Count; i++)
        {
            Section section = activeSectionsInOrder[i];
            section.buttonGrid.CalculateLayoutInputVertical();
            section.buttonGrid.SetLayoutVertical();
            section.buttonFitter.SetLayoutVertical();
            section.verticalLayoutGroup.CalculateLayoutInputVertical();
            section.verticalLayoutGroup.SetLayoutVertical();
            section.fitter.SetLayoutVertical();
        }
        verticalLayoutGroup.CalculateLayoutInputVertical();
        verticalLayoutGroup.SetLayoutVertical();
        fitter.SetLayoutVertical();
    }
}
