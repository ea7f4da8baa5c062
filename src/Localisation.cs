using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class LocalisationCategoryAttribute : Attribute {
    public string Category { get; private set; }

    public LocalisationCategoryAttribute(string category) {
        this.Category = category;
    }
}

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class LocalisationKeyAttribute : PropertyAttribute {

    public LocalisationKeyAttribute() {
    }
}

/// <summary>
/// Data for any strings that we will display on the UI.
/// Uses a string identifier, which is then looked up in the current localisation data to get a specific string.
/// </summary>
[Serializable]
public class DisplayString {

    const string STRING_0 = "[0]";
    const string STRING_1 = "[1]";
    const string STRING_2 = "[2]";

    [LocalisationKey]
    [SerializeField]
    int localisationKey;
    public int LocalisationKey {
        get {
            return localisationKey;
        }
    }

    string value0 = "";
    public string Value0 {
        get {
            return value0;
        }
        set {
            value0 = value;
            OnLocalisedValueChangedCallback();
        }
    }

    string value1 = "";
    public string Value1 {
        get {
            return value1;
        }
        set {
            value1 = value;
            OnLocalisedValueChangedCallback();
        }
    }

    string value2 = "";
    public string Value2 {
        get {
            return value2;
        }
        set {
            value2 = value;
            OnLocalisedValueChangedCallback();
        }
    }

    Dictionary<string, string> formattedValues = new Dictionary<string, string>();

    /// <summary>
    /// Language index 0 is read as English.
    /// </summary>
    string RawEnglishString {
        get {
            return LCM.Inst.GetLocalisedTextInLanguage(localisationKey, 0);
        }
    }

    string RawLocalisedString {
        get {
            return LCM.Inst.GetLocalisedText(localisationKey);
        }
    }

    Action onLocalisedValueChanged;


    ///<summary>
    /// Create a display string without a defined key. You will need to assign a loc key before use.
    /// </summary>
    public DisplayString() {
        this.localisationKey = -1;
    }
    /// <summary>
    /// Pre-assign a loc key so we can just instantiate the DisplayString without requiring an input now down the line
    /// </summary>
    public DisplayString(int defaultKey) {
        this.localisationKey = defaultKey;
    }
    /// <summary>
    /// The finaliser unregisters from the language manager so a collected string does not stay
    /// referenced by its callback list.
    /// </summary>
    ~DisplayString() {
        if(LCM.Inst != null) {
            LCM.Inst.DeregisterLanguageChangedCallback(OnLocalisedValueChangedCallback);
        }
        onLocalisedValueChanged = null;
        formattedValues.Clear();
        formattedValues = null;
    }
    /// <summary>
    /// Assigns a new key to this display string and updates it's value accordingly
    /// </summary>
    public void ChangeKey(int newKey) {
        this.localisationKey = newKey;
        OnLocalisedValueChangedCallback();
    }
    /// <summary>
    /// Allows editor scripts to change the key without altering anything else
    /// </summary>
    public void _ChangeKeyEditor(int newKey) {
        this.localisationKey = newKey;
    }
    /// <summary>
    /// Copies the localisation key and formatting values of the passed in DisplayString into this DisplayString
    /// </summary>
    public void CopyLocFrom(DisplayString copyKey) {
        localisationKey = copyKey.LocalisationKey;
        value0 = copyKey.Value0;
        value1 = copyKey.Value1;
        value2 = copyKey.Value2;
        // Copied, so later SetFormatValues or a clear on either string leaves the other alone.
        formattedValues = new Dictionary<string, string>(copyKey.formattedValues);
        OnLocalisedValueChangedCallback();
    }

    public void SetFormatValues(string key,string value)
    {
        formattedValues[key] = value;
        OnLocalisedValueChangedCallback();
    }

    public void ApplyCustomFormatting(Ability ability)
    {
        CommonUI.Inst.ApplyCustomFormatting(ability, this);
    }

    /// <summary>
    /// Removes all replacement values.
    /// </summary>
    public void ClearReplacementValues()
    {
        formattedValues.Clear();
        OnLocalisedValueChangedCallback();
    }

    /// <summary>
    /// Allows you to register callbacks to be triggered when this DisplayString value is changed.
    /// </summary>
    public void RegisterLocalisedValueChangedCallback(Action callback) {
        // Hooks into language changes only the first time a callback is added.
        if(onLocalisedValueChanged == null && callback != null) {
            LCM.Inst.RegisterLanguageChangedCallback(OnLocalisedValueChangedCallback);
        }
        // Removing before adding keeps one copy of a callback that is registered twice.
        onLocalisedValueChanged -= callback;
        onLocalisedValueChanged += callback;
    }

    public void UnregisterLocalisedValueChangedCallback(Action callback) {
        onLocalisedValueChanged -= callback;
        // Unhooks from language changes once the last callback is gone, so the string can be
        // collected.
        if(onLocalisedValueChanged == null && LCM.Inst != null) {
            LCM.Inst.DeregisterLanguageChangedCallback(OnLocalisedValueChangedCallback);
        }
    }

    void OnLocalisedValueChangedCallback() {
        if(onLocalisedValueChanged != null) {
            onLocalisedValueChanged.Invoke();
        }
    }

    public string ToString(bool forceEnglish) {
        // Custom keys are replaced first, then [0] to [2]; empty values leave their placeholder in
        // the text.
        string formattedString = forceEnglish ? this.RawEnglishString : this.RawLocalisedString;
        
        foreach(var format in formattedValues.Keys)
            formattedString = formattedString.Replace(format, formattedValues[format]);
        
        if(!string.IsNullOrEmpty(value0)) {
            formattedString = formattedString.Replace(STRING_0, value0);
        }

        if(!string.IsNullOrEmpty(value1)) {
            formattedString = formattedString.Replace(STRING_1, value1);
        }

        if(!string.IsNullOrEmpty(value2)) {
            formattedString = formattedString.Replace(STRING_2, value2);
        }
        return formattedString;
    }

    public override string ToString() {
        return ToString(false);
    }
}

[Serializable]
public class LocalisationData : ScriptableObject {
    [HideInInspector]
    public string sheetID;
    [HideInInspector]
    public bool requiresDelayedLoad;
    [HideInInspector]
    public string[] EDITOR_NAMES;
    [HideInInspector]
    public List<int> EDITOR_VALUES;
    [HideInInspector]
    public string[] EDITOR_UNIQUE_CATEGORIES;
    [HideInInspector]
    public List<string> EDITOR_FULL_CATEGORY_LIST;

    public List<LocalisationObject> localisationObjects = new List<LocalisationObject>();

    public List<int> languageIDs = new List<int>();
    public List<string> languageConstNames = new List<string>();
    public string[] sheetNames = new string[0];
}
