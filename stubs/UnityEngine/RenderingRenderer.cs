// Stand-in for the Unity engine (UnityEngine): Renderer, an inert holder of materials, property block, bounds and order.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_SharedMaterials = new Material[0];
        private bool m_Instanced;
        private readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        private Bounds m_Bounds;
        private bool m_HasBounds;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public Bounds bounds
        {
            // Unless bounds have been set, this gives a zero-size box at the transform's position,
            // where Unity computes the world-space bounds from the rendered geometry.
            get => m_HasBounds ? m_Bounds : new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
            set
            {
                m_Bounds = value;
                m_HasBounds = true;
            }
        }

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set
            {
                if (m_SharedMaterials.Length == 0)
                {
                    m_SharedMaterials = new Material[1];
                }
                m_SharedMaterials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set => m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // The engine gives each renderer its own copies of its materials on first access.
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    for (int i = 0; i < m_SharedMaterials.Length; i++)
                    {
                        if (m_SharedMaterials[i] != null)
                        {
                            m_SharedMaterials[i] = new Material(m_SharedMaterials[i]);
                        }
                    }
                    m_Instanced = true;
                }
                return (Material[])m_SharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = value;
                m_Instanced = true;
            }
        }

        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set
            {
                sharedMaterial = value;
                m_Instanced = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_Block.Clear();
            }
            else
            {
                m_Block.CopyFrom(properties);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null)
            {
                throw new ArgumentNullException(nameof(dest));
            }
            dest.CopyFrom(m_Block);
        }
    }
}
