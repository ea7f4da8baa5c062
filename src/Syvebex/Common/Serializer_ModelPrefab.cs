/*
 * Keeps a read-only path in the inspector; Awake destroys this component immediately, including
 * asset instances.
 */
using NaughtyAttributes;
using UnityEngine;

namespace Syvebex.Common
{
    public class Serializer_ModelPrefab : MonoBehaviour
    {
        [ReadOnly]
        public string path;

        private void Awake()
        {
            DestroyImmediate(this, true);
        }
    }
}
