// Stand-in for the Unity engine (UnityEngine): effects data - Light and Animator (settings kept, nothing lit or animated).
using System;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f, m_Range = 10f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        [SerializeField] private string m_Name = "";
        [SerializeField] private AnimatorControllerParameterType m_Type = AnimatorControllerParameterType.Float;

        public string name { get => m_Name; set => m_Name = value; }
        public AnimatorControllerParameterType type { get => m_Type; set => m_Type = value; }
    }

    /// <summary>Keeps its parameter list (settable here, stand-in only); triggers set on it are not kept.</summary>
    public class Animator : Behaviour
    {
        [SerializeField] private AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];

        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])m_Parameters.Clone();
            set => m_Parameters = value == null ? new AnimatorControllerParameter[0] : (AnimatorControllerParameter[])value.Clone();
        }

        /// <summary>
        /// Ignored here; Unity sets the named trigger parameter until a transition uses it up.
        /// </summary>
        public void SetTrigger(string name) { }
    }
}
