// Stand-in for the Unity engine (UnityEngine): Camera; holds its settings and projects points with a plain
// perspective (or orthographic) model of its transform.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public int targetDisplay { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        // The enabled, active camera tagged MainCamera (lowest depth first), else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera best = null;
                Camera first = null;
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (!camera.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (first == null)
                    {
                        first = camera;
                    }
                    if (camera.CompareTag("MainCamera") && (best == null || camera.depth < best.depth))
                    {
                        best = camera;
                    }
                }
                // Unity's Camera.main gives null when no enabled camera is tagged MainCamera; this
                // stub falls back to the first enabled camera.
                return best != null ? best : first;
            }
        }

        /// <summary>
        /// Unity also scales by the camera's viewport rect, which this stub does not model, so a
        /// camera always covers the whole screen here.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : (Screen.width > 0 ? Screen.width : 1920);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (Screen.height > 0 ? Screen.height : 1080);
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>
        /// An empty body in this stub, unlike Unity, which renders the camera's view.
        /// </summary>
        public void Render()
        {
        }

        // Half extents of the view at distance 1 (perspective) or at any distance (orthographic).
        private Vector2 HalfExtents()
        {
            float halfHeight = orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtents();
            float scale = orthographic ? 1f : (local.z != 0f ? 1f / local.z : 0f);
            float nx = local.x * scale / half.x;
            float ny = local.y * scale / half.y;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents();
            float nx = position.x / pixelWidth * 2f - 1f;
            float ny = position.y / pixelHeight * 2f - 1f;
            float scale = orthographic ? 1f : position.z;
            Vector3 local = new Vector3(nx * half.x * scale, ny * half.y * scale, position.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, direction);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            return ScreenPointToRay(new Vector3(pos.x * pixelWidth, pos.y * pixelHeight, pos.z));
        }
    }
}
