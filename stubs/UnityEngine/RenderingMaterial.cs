// Stand-in for the Unity engine (UnityEngine): Material, an inert holder of its shader, keywords and property values.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        // Instantiate copies fields one by one; a copy takes its own tables on first use.
        private Dictionary<int, object> m_Values;
        private HashSet<string> m_Keywords;
        private object m_Owner;

        private Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            m_Values = new Dictionary<int, object>(source.Values);
            m_Keywords = new HashSet<string>(source.Keywords);
            m_Owner = this;
        }

        private Dictionary<int, object> Values
        {
            get
            {
                Own();
                return m_Values;
            }
        }

        private HashSet<string> Keywords
        {
            get
            {
                Own();
                return m_Keywords;
            }
        }

        private void Own()
        {
            if (m_Owner != this)
            {
                m_Values = m_Values != null ? new Dictionary<int, object>(m_Values) : new Dictionary<int, object>();
                m_Keywords = m_Keywords != null ? new HashSet<string>(m_Keywords) : new HashSet<string>();
                m_Owner = this;
            }
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// A property that was never set reads as default(T), which for a Color is all zeros, and
        /// nothing is checked against the shader. Unity logs an error when the material's shader
        /// lacks the property.
        /// </summary>
        private T Get<T>(int id)
        {
            return Values.TryGetValue(id, out object value) && value is T t ? t : default(T);
        }
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }
}
