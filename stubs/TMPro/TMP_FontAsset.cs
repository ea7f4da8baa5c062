// Stand-in for TextMesh Pro (TMPro): a font asset; only its identity is used here.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }
}
