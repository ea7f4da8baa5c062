/*
 * Sound asset for FMOD references used across the game, per-event FMOD parameter values, bark
 * chances and per-character theme music. Initialise turns the serialized lists into two
 * dictionaries, one from SFXEventType to its parameter set and one from BaseActorType to its
 * theme, and the TryGet methods read only those dictionaries, so they depend on Initialise having
 * run first. GenerateParameterEnum is an editor button that checks the parameters array for
 * repeated names and hands it to Util.GenerateEnum.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonSounds", menuName = "RID/Tools/Common Sounds", order = 1)]
public class CommonSounds : CommonBase<CommonSounds>
{
    [Serializable]
    public struct SFXEventParameters
    {
        [HideInInspector]
        public string name;
        public SFXEventType eventType;
        public List<SFXEventParameterValue> parameterValues;

        /// <summary>
        /// Starts with an empty parameter list and a display name taken from the event type's enum
        /// name.
        /// </summary>
        public SFXEventParameters(SFXEventType eventType)
        {
            this.eventType = eventType;
            name = eventType.ToString();
            parameterValues = new List<SFXEventParameterValue>();
        }
    }

    [Serializable]
    public struct CharacterTheme
    {
        [HideInInspector]
        public string name;
        [HideInInspector]
        public BaseActorType actorType;
        public FMODSoundAsset soundAsset;
    }

    [Serializable]
    public struct SFXEventParameterValue
    {
        public EventParameter parameter;
        public float value;
        [HideInInspector]
        public string parameterName;
    }

    [Header("Ambience")]
    public FMODSoundAsset defaultAmbience;

    [Header("Music")]
    public FMODSoundAsset suburbMusic;
    public FMODSoundAsset desertMusic;
    public FMODSoundAsset forestMusic;
    public FMODSoundAsset cybertronMusic;
    public FMODSoundAsset menuMusic;
    public FMODSoundAsset creditsMusic;

    [Header("Default Avatar Sounds")]
    public FMODSoundAsset footstepAsset;
    public FMODSoundAsset genericTransformIn;
    public FMODSoundAsset genericTransformOut;

    [Header("Default Effect Sounds")]
    public FMODSoundAsset defaultHologramSFX;
    public FMODSoundAsset portalTraverseSFX;

    [Header("UI Sounds")]
    public FMODSoundAsset switchingAbility;
    public FMODSoundAsset ultimateCharged;
    public FMODSoundAsset characterSwitch;
    public FMODSoundAsset autobotTurnStart;
    public FMODSoundAsset decpticonTurnStart;
    public FMODSoundAsset endTurnSelect;
    public FMODSoundAsset endTurnCancel;
    public FMODSoundAsset movementRangeChange;
    public FMODSoundAsset switchToMovementMode;
    public FMODSoundAsset switchToAttackMode;
    public FMODSoundAsset enterCover;
    public FMODSoundAsset aimedAtTarget;
    public FMODSoundAsset menuBackSound;
    public FMODSoundAsset energonGainSound;
    public FMODSoundAsset changeNode;
    public FMODSoundAsset moveCamera;
    public FMODSoundAsset highlightDestination;

    [Header("Awareness")]
    public FMODSoundAsset awarenessDeployed;
    public FMODSoundAsset awarenessTriggered;

    [Header("Time")]
    public FMODSoundAsset slowMotion;
    public FMODSoundAsset fastForward;
    public FMODSoundAsset pause;

    public float ImpactVolumeMultiplier = 1.0f;
    [Header("Arcade")]
    public FMODSoundAsset deactivated;
    public FMODSoundAsset dropItem;
    public FMODSoundAsset pickUpItem;
    public FMODSoundAsset returnItem;
    public FMODSoundAsset newRound;
    public FMODSoundAsset teamScore;

    [Header("Character Themes")]
    public List<CharacterTheme> characterThemes;

    [HideInInspector]
    [SerializeField]
    public List<SFXEventParameters> commonEventParameters = new List<SFXEventParameters>();

    /// <summary>
    /// Percent chances; Range only limits Inspector editing, and HideInInspector hides these from
    /// the default Inspector while they are still saved.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    [Range(0, 100)]
    public int moveStartBarkChance = 90;
    [SerializeField]
    [HideInInspector]
    [Range(0, 100)]
    public int sturdyCoverBarkChance = 50;
    [SerializeField]
    [HideInInspector]
    [Range(0, 100)]
    public int weakDestCoverBarkChance = 70;
    [SerializeField]
    [HideInInspector]
    [Range(0, 100)]
    public int customCubePassBarkChance = 20;

    [Header("Physics Explosion")]
    public FMODSoundAsset genericExplosion;

    [Header("Energon Storm")]
    public FMODSoundAsset mainStormLoop;
    public FMODSoundAsset movingStormLoop;

    [Header("FMOD Parameters")]
    public string[] parameters;

    private Dictionary<SFXEventType, SFXEventParameters> sfxEventTypeDict;
    private Dictionary<EventParameter, string> eventNames;
    private Dictionary<BaseActorType, FMODSoundAsset> characterThemeDict;

    /// <summary>
    /// Display names are written into the list before each entry is added to the dictionary, so the
    /// struct copies stored in sfxEventTypeDict already carry them.
    /// </summary>
    protected override void Initialise()
    {
        base.Initialise();

        sfxEventTypeDict = new Dictionary<SFXEventType, SFXEventParameters>();

        // generate names
        for (int i = 0; i < commonEventParameters.Count; i++)
        {
            for (int p = 0; p < commonEventParameters[i].parameterValues.Count; p++)
            {
                // List indexers return a copy of a struct, so the value is changed locally and
                // written back; editing in place would not compile. Underscores become spaces, so
                // A_B shows as A B.
                SFXEventParameterValue eventValue = commonEventParameters[i].parameterValues[p];
                string niceName = eventValue.parameter.ToString();
                niceName = niceName.Replace("_", " ");
                eventValue.parameterName = niceName;
                commonEventParameters[i].parameterValues[p] = eventValue;
            }

            // Add throws ArgumentException if two entries share an event type.
            sfxEventTypeDict.Add(commonEventParameters[i].eventType, commonEventParameters[i]);
        }

        characterThemeDict = new Dictionary<BaseActorType, FMODSoundAsset>();
        foreach (CharacterTheme theme in characterThemes)
        {
            // Uses the indexer rather than Add, so a repeated actor type overwrites the earlier
            // theme instead of throwing.
            characterThemeDict[theme.actorType] = theme.soundAsset;
        }
    }

    /// <summary>
    /// Can return false if no SFX event type found
    /// </summary>
    public bool TryGetSFXEventType(SFXEventType eventType, out SFXEventParameters eventParams)
    {
        return sfxEventTypeDict.TryGetValue(eventType, out eventParams);
    }

    /// <summary>
    /// Generates a c# enum containing the sound names for easy access
    /// <para>Can only be called from editor</para>
    /// </summary>
    [NaughtyAttributes.Button("Generate Parameters Enum")]
    public void GenerateParameterEnum()
    {
        if (parameters.Length == 0)
        {
            Debug.LogError("No Parameters to generate enum from!!!!");
            return;
        }

        // Set to true when a duplicate is found; a true value stops generation.
        bool successful = false;

        // check duplicates
        for (int i = parameters.Length - 1; i >= 0; i--)
        {
            string parameterName = parameters[i];

            for (int j = 0; j < i; j++)
            {
                if (parameterName == parameters[j])
                {
                    successful = true;
                    Debug.LogError(string.Format("Duplcate parameter name found {0} at {1} and {2}", parameterName, j, i));
                }
            }
        }

        if (successful)
        {
            return;
        }

        // Rewrites the EventParameter enum that SFXEventParameterValue.parameter uses, so changing
        // this array changes which parameters can be chosen.
        Util.GenerateEnum("Utility/EventParameter.cs", "EventParameter", parameters);
    }

    public bool TryGetBotTheme(BaseActorType actorType, out FMODSoundAsset soundAsset)
    {
        return characterThemeDict.TryGetValue(actorType, out soundAsset);
    }
}
