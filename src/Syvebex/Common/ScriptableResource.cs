using UnityEngine;

namespace Syvebex.Common
{
    /// <summary>
    /// Base for a ScriptableObject asset that is kept in a Resources folder.
    /// </summary>
    public abstract class ScriptableResource : ScriptableObject
    {
    }
}
