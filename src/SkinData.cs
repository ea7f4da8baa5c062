/*
 * Describes the skins available for one actor type, including their materials, unlock and DLC
 * flags, plus a shared outline material. In the editor, OnValidate keeps each entry's hidden name
 * in step with its DLC state.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SkinData", menuName = "RID/Skin Data", order = 1)]
public class SkinData : ScriptableObject
{
    [System.Serializable]
    public struct SkinMaterialData
    {
        [HideInInspector] public string name;

        public DisplayString skinName;
        public DisplayString skinDesc;

        public Material[] botMaterials;
        public Material[] altMaterials;
        public bool unlockedByDefault;
        public bool isDLC;
        [ConditionalHide(nameof(isDLC))] public DLCID dlcID;
    }

    public BaseActorType actor;
    public SkinMaterialData[] skins;
    public Material outlineMaterial;

    private void OnValidate()
    {
        int count = 1;
        for (int i = 0; i < skins.Length; ++i)
        {
            var matData = skins[i];
            // DLC entries take the name of their dlcID, and others get "Default " plus count, for
            // example "Default 1".
            string skinName = matData.isDLC ? matData.dlcID.ToString() : "Default " + count;

            if (!matData.name.Equals(skinName))
            {
                matData.name = skinName;
                // matData is a copy of the struct, so the new name reaches the array only when it
                // is stored back.
                skins[i] = matData;
            }
        }
    }
}
