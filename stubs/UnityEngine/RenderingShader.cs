// Stand-in for the Unity engine (UnityEngine): Shader (named shaders, property ids, global values held in a table).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Any non-null name gives a shader here, made on first request and reused after,
            // whereas Unity returns null for a name that matches no shader.
            if (!s_Shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader();
                shader.name = name;
                s_Shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_Ids.Count + 1;
                s_Ids[name] = id;
            }
            return id;
        }

        private static T GetGlobal<T>(int id)
        {
            return s_Globals.TryGetValue(id, out object value) && value is T t ? t : default(T);
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static float GetGlobalFloat(int nameID) => GetGlobal<float>(nameID);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_Globals[nameID] = values;
    }
}
