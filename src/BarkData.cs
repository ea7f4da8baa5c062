/*
 * Holds voice-line "barks" for one actor type, with its variants, biomes and gender, split into
 * seven BarkSets by category. OnLMAwake must run before RequestBark. It builds each set's
 * filteredBarks, which maps a subtype integer to the dialogue keys tagged with it; that dictionary
 * is not serialized by Unity and is null until built. RequestBark rolls against a chance, picks
 * the set for the category, and returns a random dialogue key for the requested subtype, or -1
 * when the roll fails or nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;
using System.Linq;

[CreateAssetMenu(fileName = "BarkData", menuName = "RID/Bark Data", order = 500)]
public class BarkData : ScriptableObject
{
    [Serializable]
    public struct Bark : IEquatable<Bark>
    {
        public AttackBarkType attBarkType;
        public DefendBarkType defBarkType;
        public MoveBarkType movBarkType;
        public ObjectiveBarkType objBarkType;
        public BuffBarkType buffBarkType;
        public TeamBarkType teamBarkType;
        public SpecialBarkType specBarkType;
        public int dialogueKey;

        /// <summary>
        /// Returns the first subtype that is not Invalid, checked in field order from attack to
        /// special, so a bark with several subtypes set is filed only under the first. Returns -1
        /// when every subtype is Invalid. Values from different enums can coincide, so the result
        /// only has meaning inside the set that owns the bark.
        /// </summary>
        public int GetBarkTypeInt()
        {
            if (attBarkType != AttackBarkType.Invalid)
            {
                return (int) attBarkType;
            }
            else if (defBarkType != DefendBarkType.Invalid)
            {
                return (int)defBarkType;
            }
            else if (movBarkType != MoveBarkType.Invalid)
            {
                return (int)movBarkType;
            }
            else if (objBarkType != ObjectiveBarkType.Invalid)
            {
                return (int)objBarkType;
            }
            else if (buffBarkType != BuffBarkType.Invalid)
            {
                return (int)buffBarkType;
            }
            else if (teamBarkType != TeamBarkType.Invalid)
            {
                return (int)teamBarkType;
            }
            else if (specBarkType != SpecialBarkType.Invalid)
            {
                return (int)specBarkType;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Equality uses dialogueKey alone, so two barks with the same key but different subtypes
        /// compare equal.
        /// </summary>
        public bool Equals(Bark other)
        {
            return this.dialogueKey == other.dialogueKey;
        }
    }

    [Serializable]
    public struct BarkSet
    {
        public List<Bark> barks;
        public Dictionary<int, List<int>> filteredBarks;

        /// <summary>
        /// A null list becomes an empty one, so InitialiseDictionary does not take its error
        /// branch.
        /// </summary>
        public static BarkSet Create(List<Bark> barkList = null)
        {
            return new BarkSet
            {
                barks = barkList == null ? new List<Bark>() : barkList
            };
        }

        public void InitialiseDictionary()
        {
            // Recreated on each call, so a rebuild discards earlier contents.
            filteredBarks = new Dictionary<int, List<int>>();
            if (barks == null)
            {
                Debug.LogError("Barks not create for BarkSet");
                return;
            }

            for (int i = 0; i < barks.Count; i++)
            {
                Bark bark = barks[i];
                int barkIdx = bark.GetBarkTypeInt();
                List<int> stringIdxs;
                // Example: barks with subtypes 3, 3 and 5 and keys k1, k2 and k3 give {3: [k1,
                // k2], 5: [k3]}.
                if (filteredBarks.TryGetValue(barkIdx, out stringIdxs))
                {
                    stringIdxs.Add(bark.dialogueKey);
                }
                else
                {
                    // Barks with no subtype (-1) are left out, so -1 is never a key.
                    if (barkIdx >= 0)
                    {
                        filteredBarks.Add(barkIdx, new List<int> { bark.dialogueKey });
                    }
                }
            }
        }
    }

    [SerializeField]
    [SearchableEnum]
    private BaseActorType actor;
    [SerializeField]
    [SearchableEnum]
    private BaseActorType[] actorVariants;
    [SerializeField]
    private Biome[] biomes;
    [SerializeField]
    private Gender gender;

    public BaseActorType ActorType { get { return actor; } }
    public BaseActorType[] ActorTypeVariants { get { return actorVariants; } }
    public Biome[] Biomes { get { return biomes; } }
    public Gender Gender { get { return gender; } }

    public string Editor_CharacterFilter;

    [SerializeField]
    private BarkSet attackBarkSet;
    [SerializeField]
    private BarkSet defendBarkSet;
    [SerializeField]
    private BarkSet moveBarkSet;
    [SerializeField]
    private BarkSet objectiveBarkSet;
    [SerializeField]
    private BarkSet buffBarkSet;
    [SerializeField]
    private BarkSet teamBarkSet;
    [SerializeField]
    private BarkSet specialBarkSet;

    public void OnLMAwake()
    {
        BuildAllDictionaries();
    }

    private void BuildAllDictionaries()
    {
        attackBarkSet.InitialiseDictionary();
        defendBarkSet.InitialiseDictionary();
        moveBarkSet.InitialiseDictionary();
        objectiveBarkSet.InitialiseDictionary();
        buffBarkSet.InitialiseDictionary();
        teamBarkSet.InitialiseDictionary();
        specialBarkSet.InitialiseDictionary();
    }

    /// <summary>
    /// BarkSet is a struct, so a copy is returned, but the copy shares the filteredBarks reference
    /// that was built on the field.
    /// </summary>
    private BarkSet GetBarkSet(BarkType barkType)
    {
        switch (barkType)
        {
            case BarkType.Attack:
                return attackBarkSet;
            case BarkType.Defend:
                return defendBarkSet;
            case BarkType.Move:
                return moveBarkSet;
            case BarkType.Objective:
                return objectiveBarkSet;
            case BarkType.Buff:
                return buffBarkSet;
            case BarkType.Team:
                return teamBarkSet;
            case BarkType.Special:
                return specialBarkSet;
            default:
                Debug.LogError(string.Format("No barks for type {0}!", barkType), this);
                return new BarkSet();
        }
    }

    public int RequestBark(BarkType barkType, int barkIdx = -1, int barkChance = 100)
    {
        // Random.Range with integer bounds excludes the maximum, so the roll is 0 to 100 and the
        // bark goes ahead when roll ≤ barkChance. A chance of 100 always passes; a chance of 30
        // passes on 31 of 101 rolls; a chance of 0 still passes on a roll of 0.
        if (barkChance < (UnityEngine.Random.Range(0, 101)))
        {
            return -1;
        }

        List<int> barkIdxs;
        // The default barkIdx of -1 is never a key, so a call without a subtype returns -1.
        if (GetBarkSet(barkType).filteredBarks.TryGetValue(barkIdx, out barkIdxs))
        {
            if (barkIdxs != null && barkIdxs.Count > 0)
            {
                int idxInList = UnityEngine.Random.Range(0, barkIdxs.Count);
                return barkIdxs[idxInList];
            }
            else
            {
                Util.ConditionalDebugLog(string.Format("No barks found for type {0}.", barkType), this);
            }
        }
        return -1;
    }
}
