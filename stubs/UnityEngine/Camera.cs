// Stand-in for the engine's camera (UnityEngine.Camera): projection between world, viewport and screen space.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> s_Enabled = new List<Camera>();
        internal static Camera s_Main;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        private float m_Aspect = -1f;

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / Math.Max(1, pixelHeight);
            set => m_Aspect = value;
        }

        public int pixelWidth => Math.Max(1, (int)(Screen.width * rect.width));
        public int pixelHeight => Math.Max(1, (int)(Screen.height * rect.height));
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);

        /// <summary>The first enabled camera tagged "MainCamera" (or the one the host set).</summary>
        public static Camera main
        {
            get
            {
                if (s_Main != null && s_Main.isActiveAndEnabled) return s_Main;
                foreach (Camera c in s_Enabled)
                {
                    if (!c.m_Destroyed && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
            // Unity's Camera.main has no setter. In this stub, a camera set here wins for as long
            // as it is active and enabled.
            set => s_Main = value;
        }

        internal override void EngineOnEnable()
        {
            if (!s_Enabled.Any(c => ReferenceEquals(c, this))) s_Enabled.Add(this);
        }

        internal override void EngineOnDisable() => EngineHost.RemoveRef(s_Enabled, this);

        internal override void EngineOnDestroy() => EngineHost.RemoveRef(s_Enabled, this);

        // ---- projection ----

        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            float z = l.z;
            float halfH, halfW;
            if (orthographic)
            {
                halfH = orthographicSize;
                halfW = halfH * aspect;
                return new Vector3(0.5f + l.x / (2f * halfW), 0.5f + l.y / (2f * halfH), z);
            }
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float d = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            halfH = tan * d;
            halfW = halfH * aspect;
            return new Vector3(0.5f + l.x / (2f * halfW), 0.5f + l.y / (2f * halfH), z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
    }
}
