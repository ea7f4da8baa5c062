/*
 * Gives each asset type T one shared instance. LoadCommonAssetInstance asks LM.Inst for the asset,
 * stores it in the static field that Inst returns, and then runs the subclass's Initialise hook.
 * Inst is null until that load has run.
 */
using UnityEngine;

public class CommonBase<T> : ScriptableObject where T : CommonBase<T>
{
    public const string RESOURCE_PATH = "CommonAssets/";

    static T _instance;
    public static T Inst { get { return _instance; }    }

    public static
       void LoadCommonAssetInstance()
    {
        T asset = LM.Inst.TryGetCommonAssetOfType<T>();

        if (asset == null)
        {
            Util.ConditionalDebugLog("Failed to load commmon asset from resources at path " + RESOURCE_PATH + typeof(T).Name);
            asset = default(T);
        }

        Init(asset);
    }

    static void Init(T instance)
    {
        _instance = instance;
        _instance.Initialise();
    }

    protected virtual void Initialise() { }
}
