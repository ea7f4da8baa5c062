/*
 * Awake destroys this instance immediately, with asset destruction allowed.
 */
namespace Syvebex.Common
{
    public class Serializer_ModelPrefabList : ScriptableResource
    {
        private void Awake()
        {
            DestroyImmediate(this, true);
        }
    }
}
