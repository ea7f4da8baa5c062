/*
 * Holds a serialized resource path shown read-only in the inspector; subclasses can override
 * requiresResourceFolder, which defaults to true.
 */
using NaughtyAttributes;
using UnityEngine;

namespace Syvebex.Common
{
    public class Serializer_Prefab : MonoBehaviour
    {
        [ReadOnly]
        [SerializeField]
        string _resourcePath;
        public string resourcePath { get { return _resourcePath; } }

        protected virtual bool requiresResourceFolder { get { return true; } }
    }
}
