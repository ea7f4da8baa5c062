/*
 * Shared actor data, built into lookups by Initialise. The first lookup maps each
 * PoolableActorType alias to a BaseActorType by matching enum names. The second maps ActorClass to
 * its colour, sprite and display name. Per-game-mode actor lists are searched directly. OnValidate
 * refreshes the inspector labels of both arrays.
 */
using UnityEngine;
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;

[CreateAssetMenu(fileName = "CommonActor", menuName = "RID/Tools/Common Actor", order = 1)]
public class CommonActor : CommonBase<CommonActor>
{
    [System.Serializable]
    public class ActorsAvailableForMode
    {
        [HideInInspector]
        [SerializeField]
        public string _editorName;
        public GameMode mode;
        [SearchableEnum]
        public PoolableActorType[] actors;
    }

    [SerializeField]
    private ActorsAvailableForMode[] actorsAvailableForModes;

    private Dictionary<PoolableActorType, BaseActorType> aliasToBaseDict = new Dictionary<PoolableActorType, BaseActorType>();

    public bool TryGetBaseType(PoolableActorType actorType, out BaseActorType baseType)
    {
        return aliasToBaseDict.TryGetValue(actorType, out baseType);
    }

    [System.Serializable]
    public struct ClassData
    {
        [HideInInspector]
        [SerializeField]
        public string _editorName;
        public ActorClass actorClass;
        public Color col;
        public Sprite sprite;
        public DisplayString displayName;
    }

    [SerializeField]
    private ClassData[] classDatas;
    private Dictionary<ActorClass, ClassData> classDataDict = new Dictionary<ActorClass, ClassData>();

    protected override void Initialise()
    {
        // Base initialisation runs first, then the two lookups are rebuilt from scratch.
        base.Initialise();
        PopulateAliases();
        PopulateClasses();
    }

    public bool TryGetAvailableActorsForMode(GameMode mode, out ActorsAvailableForMode actorsAvailableForMode)
    {
        // The first entry for the mode wins; with no match, the out value is null.
        foreach (ActorsAvailableForMode item in actorsAvailableForModes)
        {
            if(item.mode == mode)
            {
                actorsAvailableForMode = item;
                return true;
            }
        }

        actorsAvailableForMode = null;
        return false;
    }

    public bool TryGetClassData(ActorClass actorClass, out ClassData classData)
    {
        return classDataDict.TryGetValue(actorClass, out classData);
    }

    public void OnValidate()
    {
        foreach(ActorsAvailableForMode mode in actorsAvailableForModes)
        {
            // ActorsAvailableForMode is a class, so assigning through the foreach variable changes
            // the array element; ClassData is a struct, which is why the next loop writes by
            // index.
            mode._editorName = mode.mode + " Mode";
        }

        for (int i = 0; i < classDatas.Length; i++)
        {
            classDatas[i]._editorName = classDatas[i].actorClass.ToString();
        }
    }

    private void PopulateAliases()
    {
        string[] allPoolableActorString = System.Enum.GetNames(typeof(PoolableActorType));

        aliasToBaseDict.Clear();
        // Casts each integer 0 through 30 to BaseActorType and collects its aliases.
        for (int i = 0; i < 31; i++)
        {
            BaseActorType baseActorType = (BaseActorType)i;
            int numAliassesForBase = 0;
            string baseNameString = "";
            foreach (string possibleAliasName in allPoolableActorString)
            {
                PoolableActorType testActorType;
                // Case-insensitive prefix match: a PoolableActorType whose name starts with the
                // base type's name is its alias. TryParse only converts the name, which came from
                // GetNames, back to a value. If one base name is a prefix of another, an alias of
                // the longer one also matches the shorter. Whichever base is processed first
                // (lower integer) keeps it, and the later attempt logs the error below.
                if (possibleAliasName.ToLower().StartsWith(baseActorType.ToString().ToLower()) && System.Enum.TryParse(possibleAliasName, out testActorType))
                {
                    BaseActorType testEnum;
                    if (aliasToBaseDict.TryGetValue(testActorType, out testEnum))
                    {
                        Debug.LogError("Dictionary already contained " + testActorType.ToString() + " with value " + testEnum.ToString() + ", trying to add " + baseActorType.ToString());
                    }
                    else
                    {
                        aliasToBaseDict.Add(testActorType, baseActorType);
                        baseNameString += "\n" + testActorType.ToString();
                        numAliassesForBase++;
                    }
                }
            }

            Util.ConditionalDebugLog("COMMONACTOR: Added " + numAliassesForBase + " entries to " + baseActorType.ToString() + baseNameString);
        }
    }

    private void PopulateClasses()
    {
        classDataDict.Clear();

        for (int i = 0; i < classDatas.Length; i++)
        {
            // Dictionary.Add throws ArgumentException if two entries share an actorClass; the
            // Clear above is what lets Initialise run again.
            classDataDict.Add(classDatas[i].actorClass, classDatas[i]);
        }
    }
}
