/*
 * Requires the three baker components and remembers the last source folder.
 */
using UnityEngine;

[RequireComponent(typeof(MB3_BatchPrefabBaker), typeof(MB3_TextureBaker), typeof(MB3_MeshBaker))]
public class AtlasHandler : MonoBehaviour
{
    [HideInInspector]
    public string lastSourceAssetFolder;
}
