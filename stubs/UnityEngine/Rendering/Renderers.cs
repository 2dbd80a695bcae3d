// Stand-in for the Unity engine (UnityEngine): rendering data - Renderer, MeshFilter, MeshRenderer, SkinnedMeshRenderer, LineRenderer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    /// <summary>Settings only; nothing is drawn. isVisible is "enabled on an active object".</summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;
        [SerializeField] private ReflectionProbeUsage m_ReflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        private HashSet<Material> m_Owned; // the per-renderer copies the materials getters made

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public LightProbeUsage lightProbeUsage { get => m_LightProbeUsage; set => m_LightProbeUsage = value; }
        public ReflectionProbeUsage reflectionProbeUsage { get => m_ReflectionProbeUsage; set => m_ReflectionProbeUsage = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        private Material Own(int i)
        {
            Material m = m_Materials[i];
            if (m == null) return null;
            if (m_Owned == null) m_Owned = new HashSet<Material>();
            if (m_Owned.Contains(m)) return m;
            m = new Material(m) { name = m.name + " (Instance)" };
            m_Owned.Add(m);
            return m_Materials[i] = m;
        }

        /// <summary>World-space box of the drawn mesh (a point at the transform when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 w = BoundsTransform().localToWorldMatrix;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var r = new Bounds(w.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    r.Encapsulate(w.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return r;
            }
        }

        /// <summary>
        /// With no mesh, as for a LineRenderer, bounds is a point at the transform, whereas Unity's
        /// LineRenderer bounds enclose the drawn line.
        /// </summary>
        internal virtual Mesh BoundsMesh() => null;
        internal virtual Transform BoundsTransform() => transform;
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }

        internal override Mesh BoundsMesh() => m_Mesh;
        internal override Transform BoundsTransform() => m_RootBone != null ? m_RootBone : transform;
    }

    /// <summary>Keeps its points, widths and colours; nothing is drawn. Starts with two points, as the engine's does.</summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] private float m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] private Color m_StartColor = Color.white, m_EndColor = Color.white;
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private LineAlignment m_Alignment = LineAlignment.View;
        [SerializeField] private LineTextureMode m_TextureMode = LineTextureMode.Stretch;
        [SerializeField] private int m_NumCapVertices, m_NumCornerVertices;

        public int positionCount
        {
            get => m_Positions.Length;
            set { if (value < 0) value = 0; Array.Resize(ref m_Positions, value); }
        }

        /// <summary>Sets the first positionCount points (set positionCount first, as with the engine).</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public Color startColor { get => m_StartColor; set { m_StartColor = value; } }
        public Color endColor { get => m_EndColor; set { m_EndColor = value; } }

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public LineAlignment alignment { get => m_Alignment; set => m_Alignment = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }
        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = value; }
        public int numCornerVertices { get => m_NumCornerVertices; set => m_NumCornerVertices = value; }
    }
}
