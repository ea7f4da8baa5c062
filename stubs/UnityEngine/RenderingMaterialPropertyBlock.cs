// Stand-in for the Unity engine (UnityEngine): MaterialPropertyBlock, per-renderer property overrides held in a table.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        // Instantiate copies fields one by one; a copy takes its own table on first use.
        private Dictionary<int, object> m_Values;
        private object m_Owner;

        private Dictionary<int, object> Values
        {
            get
            {
                if (m_Owner != this)
                {
                    m_Values = m_Values != null ? new Dictionary<int, object>(m_Values) : new Dictionary<int, object>();
                    m_Owner = this;
                }
                return m_Values;
            }
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values = new Dictionary<int, object>(other.Values);
            m_Owner = this;
        }

        private T Get<T>(int id)
        {
            return Values.TryGetValue(id, out object value) && value is T t ? t : default(T);
        }

        public void Clear() => Values.Clear();
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => Values[nameID] = value;
    }
}
