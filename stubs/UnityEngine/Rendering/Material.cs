// Stand-in for the Unity engine (UnityEngine): rendering data - Shader (a short list of built-ins) and Material.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            // The game's lit shader.
            { "Standard", new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Metallic", "_Glossiness" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Particles/Standard Unlit", new[] { "_MainTex", "_Color", "_EmissionColor" } },
        };
        private static readonly Dictionary<string, Shader> Made = new Dictionary<string, Shader>();

        internal readonly string[] properties;

        private Shader(string name, string[] properties) { this.name = name; this.properties = properties; }

        /// <summary>The built-in shader of that name, or null when there is none.</summary>
        public static Shader Find(string name)
        {
            // Only these three names are found; Unity's Shader.Find also finds other shaders in
            // the project or build.
            if (name == null || !Known.TryGetValue(name, out string[] props)) return null;
            if (!Made.TryGetValue(name, out Shader s) || s == null) Made[name] = s = new Shader(name, props);
            return s;
        }
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex];
        public int FindPropertyIndex(string propertyName) => Array.IndexOf(properties, propertyName);
    }

    /// <summary>Keeps property values by name; HasProperty answers from its shader's property list.</summary>
    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private List<string> m_Keywords = new List<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            CopyPropertiesFromMaterial(source);
            m_Keywords = new List<string>(source.m_Keywords);
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.FindPropertyIndex(name) >= 0;

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        /// <summary>
        /// Unset colours follow this fixed rule whatever the shader; in Unity they read back as the
        /// shader's declared defaults.
        /// </summary>
        public Color GetColor(string name) =>
            m_Colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : name == "_EmissionColor" ? Color.black : default;

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        /// <summary>
        /// Keywords are not copied here, so the copy constructor and CloneAsset copy them
        /// separately; Unity's CopyPropertiesFromMaterial also copies shader keywords.
        /// </summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Textures = new Dictionary<string, Texture>(mat.m_Textures);
            m_Colors = new Dictionary<string, Color>(mat.m_Colors);
            m_Floats = new Dictionary<string, float>(mat.m_Floats);
            m_RenderQueue = mat.m_RenderQueue;
        }

        internal override Object CloneAsset()
        {
            var m = (Material)base.CloneAsset();
            m.CopyPropertiesFromMaterial(this);
            m.m_Keywords = new List<string>(m_Keywords);
            return m;
        }
    }
}
